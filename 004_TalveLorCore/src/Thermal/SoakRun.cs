using TalveLor.Core.Report;

namespace TalveLor.Core.Thermal;

/// <summary>
/// 발열 시험에서 돌린 시험 한 번의 결과 — 대상과, 그 시간 범위 안에서 읽은 값으로
/// 판정한 결과.
/// </summary>
public sealed record SoakRun(SoakKind Kind, DateTime From, DateTime To, SoakDecision.Verdict V)
{
    /// <summary>표시·보고서에 쓰는 대상 이름.</summary>
    public string Label => Kind switch
    {
        SoakKind.CpuOnly => "CPU 단독",
        SoakKind.GpuOnly => "그래픽카드 단독",
        _ => "CPU · 그래픽카드 동시",
    };

    /// <summary>
    /// 판정에 쓰는 온도 — 그래픽카드 단독 대상은 그래픽카드 온도, 그 밖은 CPU 온도.
    /// 내장 그래픽(<paramref name="integrated"/>)이면 그래픽카드 단독이라도 CPU 온도를 쓴다.
    /// </summary>
    public static Func<TempSample, float?> Sensor(SoakKind kind, bool integrated = false)
        => kind == SoakKind.GpuOnly && !integrated ? static (TempSample t) => t.Gpu : static (TempSample t) => t.Cpu;
}
