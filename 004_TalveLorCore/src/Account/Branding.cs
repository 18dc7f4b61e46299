namespace TalveLor.Core.Account;

/// <summary>
/// 표시 이름·마크 — 원천은 계정의 매장 설정.
/// </summary>
public static class Branding
{
    public const string DefaultAppName = "TalveLor";

    public const string PoweredBy = "powered by TalveLor";

    /// <summary>매장 이름에서 표식을 얻지 못할 때의 글자 표식.</summary>
    public const string DefaultMark = "L";

    /// <summary>헤더에 들어가는 이름의 길이 상한 — 넘으면 <see cref="NameOf"/> 가 기본값으로 돌아간다.</summary>
    public const int MaxNameLength = 20;

    /// <summary>화면에 적는 이름 — 비었거나 너무 길면 제품 이름.</summary>
    public static string NameOf(ShopInfo? shop)
    {
        // An AppName longer than 20 characters after trimming falls back to the edition name
        // rather than being cut short.
        string? app = shop?.AppName;
        if (string.IsNullOrWhiteSpace(app)) return EditionBrand.Name;
        string s = app.Trim();
        int n = s.Length;
        return n > 0 && n <= MaxNameLength ? s : EditionBrand.Name;
    }

    /// <summary>
    /// 아이콘 폴백 표식 — 이름의 첫 text element. 서로게이트 쌍·조합 문자를 끊지 않는다.
    /// </summary>
    public static string MarkOf(ShopInfo? shop)
    {
        // NameOf never returns blank here unless EditionBrand.Name is blank, so DefaultMark is
        // reached only in that case.
        var e = new System.Globalization.StringInfo(NameOf(shop));
        return e.LengthInTextElements > 0
            ? e.SubstringByTextElements(0, 1)
            : DefaultMark;
    }

    /// <summary>매장 아이콘 — 정방 로고 1, 없으면 2, 둘 다 없으면 null.</summary>
    public static string? IconOf(ShopInfo? shop)
    {
        if (shop is null) return null;
        // The first square logo wins; the second is used only when the first is absent.
        if (shop.HasSquare1) return shop.LogoSq1Png;
        if (shop.HasSquare2) return shop.LogoSq2Png;
        return null;
    }

    /// <summary>창 제목 — <c>이름 버전 — 모드</c>. AppName 이 비면 제품 이름으로.</summary>
    public static string WindowTitleOf(ShopInfo? shop)
    {
        string mode = FeatureGate.Current == Edition.Free ? "무료 PC 점검" : "조립 PC 출고 검사";
        string? app = shop?.AppName?.Trim();
        // 설비 이름과 제품 이름이 같으면(기본값·AppName 미설정) 제품 이름만 적는다.
        string name = string.IsNullOrWhiteSpace(app) || app == DefaultAppName
            ? EditionBrand.Name
            : NameOf(shop);
        return $"{name} 0.1.2608377 — {mode}";
    }
}
