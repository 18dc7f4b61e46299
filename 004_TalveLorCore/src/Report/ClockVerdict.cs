namespace TalveLor.Core.Report;

/// <summary>
/// CPU 클럭 실측 판정 (R71).
///
/// 온도가 평평하다는 것이 온도가 가라앉은 것인지 클럭이 내려간 것인지 가른다. 클럭이
/// 내려가서 온도가 평평해 보이는 것은 **성능이 유지된 것이 아니다.**
/// </summary>
/// <param name="EarlyMhz">초반 구간 클럭 중앙값.</param>
/// <param name="LateMhz">후반 구간 클럭 중앙값.</param>
/// <param name="Why">보고서에 그대로 적을 설명.</param>
public sealed record ClockJudgement(
    ClockState State,
    double? EarlyMhz,
    double? LateMhz,
    string Why);

public static class ThermalVerdict {
    /// <summary>클럭이 이 비율(%) 이상 내려가면 '내려갔다'. 자연스러운 요동과 구분하는 선.</summary>
    public const double DropPercent = 20;

    const double Window = .25;     // 앞·뒤 25% 구간을 서로 비교한다
    /// <summary>판정 진입 최소 표본 수.</summary>
    public const int MinSamples = 12;

    /// <summary>코어 간 차이 이유(`R70`) — 표본이 모자라거나 차이가 작으면 문구를 만들지 않는다.</summary>
    public static string? CoreSpreadNote(IEnumerable<float> spreads, bool hybrid) {
        // Negative spreads are treated as unread and dropped, so fewer than five valid values
        // gives no note.
        var xs = spreads.Where(x => x >= 0).ToList();
        if (xs.Count < 5) return null;
        var max = xs.Max();
        // This takes the upper-middle element and does not average on even counts, unlike Median
        // below.
        var med = xs.OrderBy(x => x).ElementAt(xs.Count / 2);
        if (max <= .5f) return null;
        var numbers = $"부하 중 코어 간 온도 차이는 보통 {med:0.0}°C, " +
                      $"가장 벌어졌을 때 {max:0.0}°C 였습니다.";
        if (hybrid)
            return numbers + " 이 CPU 는 성능 코어와 효율 코어가 섞여 있어 <b>코어마다 온도가 다른 것이 정상</b>입니다.";
        if (max >= 15f)
            return numbers + " 코어 사이 차이가 <b>제법 큽니다</b> — 쿨러가 한쪽으로 눌렸거나 써멀이 고르게 발리지 않았을 수 있습니다. " +
                   "<b>불량이라는 뜻은 아니며</b>, 쿨러 체결을 한 번 확인해 보시기를 권합니다.";
        return numbers;
    }

    /// <summary>전체 표본에 대한 판정.</summary>
    public static ClockJudgement Judge(IReadOnlyList<TempSample> temps) {
        var mhz = (temps ?? Array.Empty<TempSample>())
            .Select(t => t.CpuMhz)
            .Where(v => v is { } f && float.IsFinite(f) && f > 100)
            .Select(v => (double)v!.Value)
            .ToList();
        if (mhz.Count < MinSamples)
            return new(ClockState.NotJudged, null, null,
                "클럭을 읽지 못했거나 표본이 모자라 판정하지 않았습니다");
        // The window is 25% of the usable samples. With 12 samples, the first 3 are compared
        // against the last 3, and the two windows never overlap.
        var w = Math.Max(1, (int)(mhz.Count * Window));
        var early = Median(mhz.Take(w).ToList());
        var late = Median(mhz.Skip(mhz.Count - w).ToList());
        if (early <= 0) return new(ClockState.NotJudged, null, null, "초반 클럭을 읽지 못해 판정하지 않았습니다");
        // The drop is measured relative to the early median. For example, 4800 → 3800 is about
        // 20.8%, which counts as Throttled, while 4800 → 3900 is 18.75%, which counts as
        // Sustained.
        var drop = (early - late) / early * 100;
        // A rising clock gives a negative drop, which is also judged Sustained.
        if (drop < DropPercent)
            return new(ClockState.Sustained, early, late,
                $"부하 내내 클럭이 유지됐습니다 ({early:N0} → {late:N0}MHz). " +
                $"온도 평형이 성능을 깎아서 얻은 것이 아닙니다.");
        return new(ClockState.Throttled, early, late,
            $"부하가 이어지는 동안 클럭이 {early:N0}MHz 에서 {late:N0}MHz 로 " +
            $"{drop:0.#}% 내려갔습니다. 온도가 평평해 보여도 " +
            $"**클럭이 내려가서 평평한 것**이라 성능이 유지되지 않습니다.");
    }

    static double Median(IReadOnlyList<double> xs) {
        if (xs.Count == 0) return 0;
        var a = xs.OrderBy(x => x).ToArray();
        return a.Length % 2 == 1 ? a[a.Length / 2] : (a[a.Length / 2 - 1] + a[a.Length / 2]) / 2;
    }
}
