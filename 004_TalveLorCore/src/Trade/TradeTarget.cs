namespace TalveLor.Core.Trade;

/// <summary>거래 인증서의 대상. Computer·GraphicsCard·Memory 는 앱이 쓰는 다른 이름이다.</summary>
public enum TradeTarget
{
    Pc, Computer = Pc,
    Gpu, GraphicsCard = Gpu,
    Ssd,
    Ram, Memory = Ram,
    PlugPower,
    BlankTemplate,
}
