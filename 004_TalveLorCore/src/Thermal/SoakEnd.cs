namespace TalveLor.Core.Thermal;

/// <summary>
/// 열평형 부하가 어떻게 끝났는지. 판정 쪽 이름(Ended·ClosedAtClockCap·StillRising)과
/// 보고서 쪽 이름(Equilibrium·Throttled·CapReached)은 같은 값이다.
/// </summary>
public enum SoakEnd
{
    KeepGoing,
    Equilibrium, Ended = Equilibrium,
    CapReached, StillRising = CapReached,
    ClosedAtCap,
    Throttled, ClosedAtClockCap = Throttled,
    Blind,
}

/// <summary>열평형 부하를 건 부품.</summary>
public enum SoakKind { CpuOnly, GpuOnly, Combo }
