namespace TalveLor.Core.Report;

/// <summary>
/// 온도 검사 입력 조건 (R71).
///
/// 온도는 홀로 서지 않는다 — '실내 23°C 에서 이 쿨러로 84°C' 와 '실내 5°C 에서
/// 이 쿨러로 84°C' 가 같은 성적일 수 없다. 그래서 수집 전에 **묻고**,
/// 빠진 항목은 Missing 으로 드러낸다.
/// </summary>
public sealed record TestConditions(
    double? AmbientC = null,          // 측정 당시 실내 온도(°C)
    string CoolerModel = "",          // "쿨러의 Model명" — 공랭/수랭/AIO 판별의 근거
    string ThermalPaste = "",         // 써멀그리스
    int? CaseFanCount = null          // 케이스팬 수
) {
    /// <summary>조건이 주어지지 않은 상태 — null 대신 명시된 빈 값.</summary>
    public static TestConditions Empty { get; } = new(null, "", "", null);

    /// <summary>입력창이 받는 상·하한 — 케이스팬 수, 실내온도(°C).</summary>
    public const int MaxCaseFans = 20;
    /// <summary>
    /// Ambient values outside this range make Complete false and are listed in Missing, even though
    /// a value was entered.
    /// </summary>
    public const double MinAmbientC = -10, MaxAmbientC = 50;

    /// <summary>쿨러 모델명에서 방식을 가른다. 모르면 null — 첫걸음(R58)의 같은 원칙. pure function — 외부 I/O 의존 없음.</summary>
    public bool? IsLiquidCooler {
        get {
            // The null-coalesce guards against a with-expression that sets CoolerModel to null,
            // which the record does not block.
            var m = (CoolerModel ?? "").Trim();
            if (m.Length == 0) return null;
            // Substrings are checked in order and liquid wins first. Bare radiator sizes such as
            // "240" or "360" count as liquid, so any model name containing those digits is taken
            // as liquid.
            string[] liquid = ["수냉","일체형","AIO","Liquid","Kraken","Freezer III","H100","H150","MasterLiquid","Galahad","Eisbaer","Silent Loop","라디에이터","240","280","360","420"];
            if (liquid.Any(k => m.Contains(k, StringComparison.OrdinalIgnoreCase))) return true;
            string[] air = ["공랭","Air","NH-","D15","U12","AK620","PA120","Hyper"];
            if (air.Any(k => m.Contains(k, StringComparison.OrdinalIgnoreCase))) return false;
            return null;   // 첫걸음(R58) 원칙: 모르면 모른다.
        }
    }

    /// <summary>판정의 전제가 갖춰졌는지 (범위 안의 실내온도 + 쿨러 + 써멀 모두).</summary>
    public bool Complete =>
        AmbientC is { } a && a >= MinAmbientC && a <= MaxAmbientC
        && CoolerModel.Trim().Length > 0 && ThermalPaste.Trim().Length > 0;

    /// <summary>부족한 항목 — 어떤 이유로 판정할 수 없는지 숨기지 않는다.
    /// 범위를 벗어난 값을 **'입력됨'** 으로 세면, 실제로는 다른 숫자를 뜻하는데
    /// 보고서가 실내온도가 있는 것처럼 보인다.
    /// </summary>
    public IReadOnlyList<string> Missing {
        get {
            var missing = new List<string>();
            if (AmbientC is not { } ambient) {
                missing.Add("실내온도");
            } else if (ambient < MinAmbientC || ambient > MaxAmbientC) {
                // An out-of-range value is listed with the number that was typed, so the report
                // shows why it was not accepted.
                missing.Add($"실내온도 (입력값 {AmbientC:0.#}°C — {MinAmbientC:0}~{MaxAmbientC:0}°C 사이여야 합니다)");
            }
            if (CoolerModel.Trim().Length == 0) missing.Add("쿨러 모델명");
            if (ThermalPaste.Trim().Length == 0) missing.Add("써멀그리스 종류");
            return missing;
        }
    }

    /// <summary>보고서에 한 줄로 적을 맥락. 비어 있으면 검사 자체가 말이 안 된다.</summary>
    public string Describe() {
        // 조건이 통째로 비어 있으면 적을 근거가 없다.
        if (!Complete && AmbientC is null && CoolerModel.Length == 0 && ThermalPaste.Length == 0)
            return "검사 조건이 입력되지 않았습니다 — 온도 판정의 전제가 빠져 있습니다";
        var parts = new List<string>();
        // An ambient value is printed even when it is out of range. Only Missing marks it as
        // unusable.
        parts.Add(AmbientC is { } a ? $"실내 {a:0.#}°C" : "실내온도 미입력");
        parts.Add(CoolerModel.Trim().Length > 0 ? CoolerModel.Trim() : "쿨러 미입력");
        parts.Add(ThermalPaste.Trim().Length > 0 ? ThermalPaste.Trim() : "써멀 미입력");
        return string.Join(" · ", parts);
    }

    /// <summary>입력창 문자열 → 실내온도. 해석하지 못하면 null(=미입력) — 가짜 기본값을 넣지 않는다.</summary>
    public static double? ParseAmbient(string? raw) {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // The degree sign, "도" and a C in either case are stripped, so "23°C", "23도" and "23c" all
        // parse to 23. Any other text fails the parse and gives null.
        var s = raw.Trim().Replace("°", "").Replace("도", "").Replace("C","", StringComparison.OrdinalIgnoreCase).Trim();
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
    }
}
