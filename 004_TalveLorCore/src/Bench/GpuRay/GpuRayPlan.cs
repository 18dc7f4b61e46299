namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// 한 장면을 어떻게 그릴지의 계획. 측정과 검증이 같은 값을 쓰도록 하나로 모았다.(원칙 2)
/// 장면·표본 수·밴드 크기가 바뀌면 같은 '초당 그림'이 다른 걸 가리키게 된다 — 기록에 반드시 남긴다.(원칙 3)
/// </summary>
public sealed record GpuRayPlan(
    int Width,
    int Height,
    int Samples,
    int BandRows,
    double WarmupSeconds,
    double MeasureSeconds,
    int SceneId = 0)
{
    /// <summary>
    /// 720 rows divided by 36 gives exactly 20 bands, and each frame traces 1280×720×16 =
    /// 14,745,600 rays.
    /// </summary>
    public static GpuRayPlan Default { get; } = new(
        Width: 1280, Height: 720,
        Samples: 16,
        BandRows: 36,
        WarmupSeconds: 2.0,
        MeasureSeconds: 8.0);

    /// <summary>한 프레임을 그리기 위한 밴드 수.</summary>
    public int BandCount => (Height + BandRows - 1) / BandRows;

    /// <summary>밴드 하나의 시작 행.</summary>
    public int BandTop(int band) => band * BandRows;

    /// <summary>밴드 하나의 실제 높이 (마지막 밴드는 남은 만큼).</summary>
    public int BandHeight(int band) => Math.Min(BandRows, Height - BandTop(band));

    /// <summary>밴드 하나가 추적하는 광선 수.</summary>
    public long RaysInBand(int band) => (long)Width * BandHeight(band) * Samples;

    /// <summary>한 프레임의 전체 광선 수.</summary>
    public long RaysPerFrame => (long)Width * Height * Samples;
}
