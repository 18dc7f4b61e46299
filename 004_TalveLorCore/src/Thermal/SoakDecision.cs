using TalveLor.Core.Report;

namespace TalveLor.Core.Thermal;

/// <summary>시간으로 세는 온도 유지를, 온도로 바꿔 읽는 판단.</summary>
/// <remarks>
/// <para><b>왜 시간이 아닌가.</b> 쿨러마다 평형 온도와 평형에 닿는 시간이 다르다.
/// 그래서 같은 기계의 물리량을 잰다 — 온도 기울기 = 발열 − 냉각.</para>
///
/// <para><b>평형의 읽기.</b> 평형 온도가 기계마다 다르기에 "몇 °C 이상이면 실패"로는 판정할 수 없다.
/// 온도 기울기는 평형이 어디쯤이든 0에 수렴한다.</para>
/// </remarks>
public static class SoakDecision
{
    /// <summary>판단 창에 이만큼의 표본이 있어야 기울기를 읽는다.</summary>
    public static int MinWindowSamples => (int)(RunSpans.MinJudgeWindow.TotalSeconds * 0.5);

    /// <summary>두 구간의 기울기로 수렴을 읽으려면 각 구간에 이만큼 있어야 한다.</summary>
    public static int MinHalfSamples => Math.Max(2, MinWindowSamples / 3);
    /// <summary>
    /// A rise of up to 0.3 °C per minute still counts as flat.
    /// </summary>
    public const double RisePerMinuteLimit = 0.3;
    public const double FallPerMinuteLimit = -0.3;
    /// <summary>
    /// The second-half slope must drop below 70% of the first-half slope to count as converging.
    /// </summary>
    public const double ConvergeRatio = 0.7;

    /// <summary>표본이 3개도 모이지 않았을 때, 이 시간까지는 판단을 포기하지 않고 기다린다.</summary>
    public static readonly TimeSpan BlindGrace = TimeSpan.FromSeconds(10);

    /// <summary>최근 판단 창의 온도 기울기로 유지를 계속할지, 어떻게 끝낼지 판단한다.</summary>
    public static Verdict Judge(
        IReadOnlyList<TempSample> samples,
        DateTime now,
        TimeSpan min,
        TimeSpan cap,
        bool throttled,
        DateTime? windowStart = null,
        Func<TempSample, float?>? pick = null)
    {
        Func<TempSample, float?> read = pick ?? (t => t.Cpu);
        var win = (samples ?? Array.Empty<TempSample>()).Where(t => t.At >= now - RunSpans.MinJudgeWindow).ToList();
        // 유지 시작 이후의 경과: 최소·상한은 이 값으로 센다.
        var elapsed = windowStart is { } t0 ? now - t0 : win.Count > 0 ? now - win[0].At : TimeSpan.Zero;
        // With fewer than 3 samples, it waits up to BlindGrace and then closes at the cap without
        // a verdict.
        if (win.Count < 3)
            return elapsed < BlindGrace
                ? new Verdict(SoakEnd.KeepGoing, elapsed, null, null, "온도 표본을 모으는 중")
                : new Verdict(SoakEnd.ClosedAtCap, elapsed, null, null, "온도를 읽지 못해 열평형을 판단하지 않았습니다 — 정해진 시간만 밀었습니다");
        if (elapsed < min)
            return new Verdict(SoakEnd.KeepGoing, elapsed, null, null,
                $"{min.TotalMinutes:0}분까지 유지하는 중");

        var from = now - RunSpans.MinJudgeWindow;
        var recent = win.Where(t => t.At >= from).ToList();
        if (recent.Count < MinWindowSamples)
            return elapsed < cap
                ? new Verdict(SoakEnd.KeepGoing, elapsed, null, null, "표본을 모으는 중")
                : new Verdict(SoakEnd.ClosedAtCap, elapsed, null, null, "표본이 모자라 열평형을 판단하지 않았습니다");

        // The reported span is the time between the first and last samples in the window, not the
        // window's nominal length.
        double span = (recent[^1].At - recent[0].At).TotalMinutes;
        if (Slope(recent, read) is not { } rate)
            return new Verdict(SoakEnd.ClosedAtCap, elapsed, null, null, "기울기를 낼 수 없어 열평형을 판단하지 않았습니다");
        // Slope succeeded, so at least two samples have a reading and Max cannot be null.
        var peak = recent.Max(read)!.Value;

        // 클럭이 내려가고 있으면 평평해 보이는 것은 평형이 아니라 성능을 깎아 버틴 것이다.
        if (throttled && rate <= RisePerMinuteLimit)
            return new Verdict(SoakEnd.ClosedAtClockCap, elapsed, rate, peak,
                $"{span:0}분간 최고 {peak:0.0}°C 에서 온도가 평평하지만 " +
                 "클럭이 함께 내려갔습니다 — 열평형이 아니라 성능을 깎아 버틴 것입니다");

        // A fall steeper than 0.3 °C per minute means heat from the previous stage is still
        // draining, so the soak ends without judging equilibrium.
        if (rate < FallPerMinuteLimit)
            return new Verdict(SoakEnd.ClosedAtCap, elapsed, rate, peak,
                $"직전 구간의 열이 빠지는 중이라 판단하지 않았습니다 (분당 {rate:0.00}°C)");

        // A slope between −0.3 and +0.3 °C per minute counts as equilibrium, wherever the
        // temperature itself sits.
        if (rate <= RisePerMinuteLimit)
        {
            return new Verdict(SoakEnd.Ended, elapsed, rate, peak,
                $"열평형 도달 {Human(elapsed)} · {peak:0.0}°C " +
                $"(최근 {span:0}분 분당 {rate:+0.00;-0.00;0.00}°C) — 냉각이 발열을 받아내고 있습니다");
        }

        // Only a slope still above the rise limit reaches here, so hitting the cap splits it into
        // converging or still rising.
        if (elapsed >= cap)
        {
            var converging = Converging(recent, read);
            if (converging is not null)
                return new Verdict(SoakEnd.ClosedAtCap, elapsed, rate, peak,
                    $"{Human(cap)} 안에는 평형점을 확인하지 못했습니다 — " +
                    $"온도는 계속 수렴하는 중이었고({converging}), 이 등급의 유지 시간으로는 여기까지가 한계입니다");
            return new Verdict(SoakEnd.StillRising, elapsed, rate, peak,
                $"{Human(cap)}까지 밀었지만 온도가 계속 올랐습니다 " +
                $"(최고 {peak:0.0}°C · 분당 +{rate:0.00}°C) — 쿨러 장착·써멀·케이스 통풍을 확인하세요");
        }
        return new Verdict(SoakEnd.KeepGoing, elapsed, rate, peak,
            $"아직 분당 +{rate:0.00}°C 로 오르는 중 (최고 {peak:0.0}°C)");
    }

    /// <summary>
    /// 수렴의 읽기. 창을 앞뒤 둘로 잘라 각 구간의 기울기를 보고,
    /// 앞쪽이 여전히 올라가는데 뒤쪽이 앞쪽의 <see cref="ConvergeRatio"/> 미만이면 "계속은 올라가나,
    /// 냉각이 받아내는 쪽으로 꺾이고 있다"로 읽는다. 꺾이지 않으면 null.
    /// </summary>
    internal static string? Converging(IReadOnlyList<TempSample> win, Func<TempSample, float?> read)
    {
        if (win is null || win.Count < 2) return null;

        // A sample exactly at the midpoint lands in both halves.
        var mid = win[0].At + (win[^1].At - win[0].At) / 2;
        var firstHalf = win.Where(t => t.At <= mid).ToList();
        var secondHalf = win.Where(t => t.At >= mid).ToList();

        if (firstHalf.Count < MinHalfSamples || secondHalf.Count < MinHalfSamples) return null;

        var slopeFirst = Slope(firstHalf, read);
        if (slopeFirst is not { } r1) return null;

        var slopeSecond = Slope(secondHalf, read);
        if (slopeSecond is not { } r2) return null;

        // The first half must still be rising. For example, with r1 = 1.0 the ratio bound is 0.7,
        // so r2 = 0.6 reads as converging and r2 = 0.8 does not.
        if (r1 <= RisePerMinuteLimit) return null;
        if (r2 >= r1 * ConvergeRatio) return null;

        return $"분당 {r1:+0.00;-0.00;0.00} → {r2:+0.00;-0.00;0.00}°C";
    }

    /// <summary>
    /// Minutes are truncated and seconds come from the component. For example, 125 s gives "2분 5초".
    /// </summary>
    static string Human(TimeSpan t) => t.TotalMinutes >= 1
        ? $"{(int)t.TotalMinutes}분 {t.Seconds}초"
        : $"{t.TotalSeconds:0}초";

    public sealed record Verdict(
        SoakEnd End,
        TimeSpan Elapsed,
        double? RatePerMinute,
        double? PeakC,
        string Why)
    {
        public bool KeepGoing => End == SoakEnd.KeepGoing;
    }

    /// <summary>(분, 값) 목록의 최소제곱 기울기(/분). 점이 2개 미만이거나 시간 폭이 없으면 null.</summary>
    public static double? Slope(IReadOnlyList<(double Minutes, double Value)> pts)
    {
        if (pts is null || pts.Count < 2) return null;
        var tm = pts.Average(p => p.Minutes);
        var tv = pts.Average(p => p.Value);
        var b = pts.Sum(p => (p.Minutes - tm) * (p.Minutes - tm));
        // b is zero when every point has the same minute, so there is no time spread and no slope.
        return b <= 0 ? null : pts.Sum(p => (p.Minutes - tm) * (p.Value - tv)) / b;
    }

    /// <summary>표본 목록의 온도 기울기(/분). 값을 읽지 못한 표본은 건너뛴다.</summary>
    public static double? Slope(IReadOnlyList<TempSample> win, Func<TempSample, float?> pick)
    {
        if (win is null || win.Count < 2) return null;
        var t0 = win[0].At;
        // Times are measured from the first sample even if its own value is unreadable. Unreadable
        // samples are dropped afterwards, so fewer than two readings give null.
        return Slope(win.Select(t => ((t.At - t0).TotalMinutes, (double?)pick(t)))
            .Where(p => p.Item2.HasValue)
            .Select(p => (p.Item1, p.Item2!.Value))
            .ToList());
    }
}
