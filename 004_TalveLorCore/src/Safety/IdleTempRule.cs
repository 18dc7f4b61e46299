namespace TalveLor.Core.Safety;

/// <summary>
/// 대기 상태에서 CPU 온도가 어떤 범위에 있으면 중단하고, 어떤 범위에 있으면 경고만 하고 진행하는지.
///
/// 기준은 이 CPU 의 Tjmax 다:
///   Tjmax − 5°C 이상 — 막는다
///   Tjmax − 25°C 이상 — 경고만 하고 진행한다
///
/// 막는 이유: CPU 가 스스로 클럭을 낮추는 동안 돌린 결과는 냉각이 아니라 쓰로틀링을 잰다.
/// </summary>
public static class IdleTempRule
{
    /// <summary>이만큼 남으면 쓰로틀링이 코앞이라고 보고 막는다.</summary>
    public const float BlockMargin = 5f;

    /// <summary>이만큼 남으면 경고한다(막지는 않음).</summary>
    public const float WarnMargin = 25f;

    /// <summary>한계를 모를 때의 보수적 임계.</summary>
    public const float UnknownTjmax = 95f;

    /// <summary>
    /// 대기 상태에서 모은 온도 표본으로 판단에 쓸 값을 고른다.
    ///
    /// 평균이 아니라 중앙값이다: 대기 상태에서는 온도가 평평해야 정상이어서, 튀는 값이 끼어
    /// 들어가도 중앙값은 흔들리지 않는다. 반대로 평균은 한 번의 튐을 그대로 끌어안는다.
    /// 표본이 없으면 <c>null</c> — 읽지 못한 상태와 0°C 를 같은 값으로 두지 않는다.
    /// </summary>
    public static float? Sustained(IReadOnlyList<float>? samples)
    {
        // Missing or empty input yields null rather than 0, so an unread sensor never looks like a
        // cold CPU.
        if (samples is null || samples.Count == 0) return null;
        var sorted = samples.OrderBy(x => x).ToArray();
        var mid = sorted.Length / 2;
        // For an even count the two middle values are averaged: samples [40, 41, 42, 90] give
        // 41.5, so the single spike at 90 moves nothing.
        return sorted.Length % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2f;
    }

    /// <summary>대기 온도로 검사를 막을지, 경고할지, 그대로 진행할지 정한다.</summary>
    /// <param name="sustained">대기 상태에서 모은 온도의 중앙값.
    /// 표본 없이 <c>null</c> 이면 읽지 못했다고만 알리고 허용한다 — 읽지 못한 값을 불리하게 해석하지 않는다.</param>
    /// <param name="peak">확인용 순간 최고값. 판정에 쓰지 않고 멘트에만 덧붙인다.</param>
    /// <param name="cpuName">이 PC 의 CPU 모델명. 한계를 찾는 데 쓴다.</param>
    /// <param name="measuredTjmax">CPU 에서 읽은 Tjmax. 없으면 <c>null</c>.</param>
    public static (IdleVerdict Verdict, string Message) Judge(float? sustained, float? peak, string cpuName, float? measuredTjmax = null)
    {
        if (sustained is not { } temp)
            return (IdleVerdict.Fine, "대기 온도를 읽지 못했습니다");

        // 이 CPU 의 한계를 찾는다. 찾지 못하면 보수적 임계로 본다.
        var info = CpuThermal.Combine(cpuName, measuredTjmax);
        // An unknown limit falls back to 95, so with no limit the block threshold is 90 and the
        // warn threshold is 70.
        var limit = info ?? UnknownTjmax;
        var knownLimit = info is not null;

        // The peak is shown only when it beats the sustained value by more than 3°C, so a reading
        // close to the median adds nothing to the message.
        var peakText = peak is { } mx && mx > temp + 3 ? $" (순간 최고 {mx:0.0}°C)" : "";
        var limitLabel = knownLimit ? $"이 CPU 한계 {limit:0}°C" : $"한계를 몰라 {limit:0}°C 로 봄";

        // 쓰로틀링이 코앞이면 아예 시작하지 않는다. 이대로 돌리면 결과가 아니라
        // 쓰로틀링을 측정하는 꼴이 된다.
        if (temp >= limit - BlockMargin)
            return (IdleVerdict.Block,
                $"부하가 없는데도 CPU 온도가 {temp:0.0}°C 로 유지됩니다{peakText} — {limitLabel}에 이미 닿아 스스로 클럭을 낮추는 중입니다. " +
                "이 상태로는 무엇을 재도 냉각이 아니라 쓰로틀링을 재게 되어 부하를 걸지 않습니다");

        // 경고 구간은 경고만 하고 진행한다.
        if (temp >= limit - WarnMargin)
            return (IdleVerdict.Warn,
                $"대기 온도가 높은 편입니다 — {temp:0.0}°C{peakText} ({limitLabel}). " +
                $"검사는 그대로 진행하며, 이 값은 부하 중 온도를 읽을 때의 출발점으로 씁니다");

        // Below limit minus 25 the run goes ahead with no warning. With a known limit of 100, a
        // reading of 74.9 is Fine, 75 is Warn and 95 is Block.
        return (IdleVerdict.Fine, $"대기 온도 {temp:0.0}°C{peakText}");
    }
}
