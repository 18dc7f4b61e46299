namespace TalveLor.Core.Trade;

/// <summary>
/// 거래 성적서의 판 방패 — 무료판(럭스체크)에서는 거래 성적서를 만들지 않습니다.
/// 화면은 이 판이 아님을 보여 주고, 안내문(<see cref="RefusalText"/>)을 펼칩니다.
/// </summary>
public static class TradeEditionGate
{
    /// <summary>거래 성적서를 만들려 할 때 보일 안내문 — 화면은 안내를 펼칠 뿐, 성적서를 쓰지 않습니다.</summary>
    public const string RefusalText = "거래 성적서는 유료판(TalveLor)에서만 만들 수 있습니다. 무료판(럭스체크)의 결과는 중고 거래의 근거로 쓰이지 않습니다.";

    /// <summary>거래 성적서를 쓸 수 있는 판인지 — 유료판(TalveLor)만입니다.</summary>
    public static bool Allowed(Edition e) => e == Edition.Paid;
}
