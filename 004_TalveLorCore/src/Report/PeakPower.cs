namespace TalveLor.Core.Report;

/// <summary>
/// 피크 소비전력 후보에서 순간값을 제외한다.
///
/// 전력 샘플의 최대값은 센서의 순간 튐 한 건에도 크게 부풀 수 있다.
/// 그래서 각 샘플을 앞뒤 샘플의 중앙값과 비교하고, 그보다
/// <see cref="SpikeFactor"/> 배 넘게 큰 값은 순간값으로 보고 뺀다.
/// </summary>
public static class PeakPower
{
    /// <summary>이보다 짧으면 분포를 판단할 표본으로 보지 않는다.</summary>
    public const int MinSamples = 5;

    /// <summary>지역 판정에 쓰는 이동창 폭.</summary>
    public const int Window = 3;

    /// <summary>
    /// 값이 이동창 중앙값의 이 배수를 넘으면 순간값으로 본다.
    ///
    /// 기준을 낮게 두면 전력이 오르내리는 장면을 순간값으로 낸다.
    /// </summary>
    public const double SpikeFactor = 1.5;

    /// <summary>
    /// 표본의 중앙값. 유한하지 않은 값은 뺀다.
    ///
    /// 평균이나 최댓값과 달리, 튀는 값이 몇 건 섞여도 정상값을 낸다.
    ///
    /// 제자리 정렬은 호출부의 원본 목록을 바꾸므로 복사본에서 한다.
    /// </summary>
    public static float? Median(IEnumerable<float?>? samples)
    {
        if (samples is null) return null;
        // Null, NaN and infinite samples are dropped; zero and negative values are kept here,
        // unlike in Sustained.
        var v = samples.Where(v => v is float x && float.IsFinite(x))
                       .Select(v => v!.Value)
                       .OrderBy(v => v)
                       .ToList();
        if (v.Count == 0) return null;
        // Even counts average the two middle values: {1,2,3,4} gives 2.5.
        return v.Count % 2 == 1 ? v[v.Count / 2]
                                : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2f;
    }

    /// <summary>
    /// 순간값을 제외한 채 가장 큰 샘플.
    ///
    /// 제외 기준은 판독값만으로 정한다.
    /// </summary>
    public static float? Sustained(IEnumerable<float?>? samples)
    {
        if (samples is null) return null;
        var clean = new List<float>();
        foreach (var v in samples)
            if (v is float f && float.IsFinite(f) && f > 0) clean.Add(f);

        // 표본이 너무 적으면 판단하지 않고 null 을 반환한다.
        if (clean.Count < MinSamples) return null;

        float? best = null;
        for (var i = 0; i < clean.Count; i++)
        {
            // The window is clamped inside the list: for 5 samples, i=0 uses 0..2 and i=4 uses
            // 2..4.
            var from = Math.Max(0, Math.Min(i - Window / 2, clean.Count - Window));
            var local = clean.GetRange(from, Math.Min(Window, clean.Count));
            local.Sort();
            // With Window 3 this is the middle of three values, e.g. {100,400,110} gives 110, and
            // 400 > 165 marks a spike.
            var median = local[local.Count / 2];

            // 앞뒤 샘플의 중앙값보다 크게 튄 값은 후보에서 뺀다.
            var isSpike = median > 0 && clean[i] > median * SpikeFactor;
            // Values flagged as spikes never become best, but they stay in the list and still
            // shape their neighbours' medians.
            if (!isSpike && (best is null || clean[i] > best)) best = clean[i];
        }
        return best;
    }

    /// <summary>
    /// 최대값이 순간값을 뺀 값보다 크게 튀었을 때 성적서에 덧붙일 설명.
    /// 튐이 없으면 null.
    /// </summary>
    public static string? SpikeNote(IEnumerable<float?>? samples)
    {
        if (samples is null) return null;
        var clean = new List<float>();
        foreach (var v in samples)
            if (v is float f && float.IsFinite(f) && f > 0) clean.Add(f);
        if (clean.Count < MinSamples) return null;

        var max = clean.Max();
        var sustained = Sustained(clean.Select(v => (float?)v));
        // The note appears only when the raw maximum is at least 1.5 times the sustained value,
        // the same ratio as SpikeFactor.
        if (sustained is not float s || max < s * 1.5f) return null;

        return $"전력 판독 한 표본이 {max:0}W 까지 튀었습니다 — " +
               $"이어진 값들과 크게 달라 성적서에는 {s:0}W 로 적었습니다. " +
               "센서가 순간적으로 잘못 읽은 것으로 보며, 부품 이상이라는 뜻이 아닙니다.";
    }
}
