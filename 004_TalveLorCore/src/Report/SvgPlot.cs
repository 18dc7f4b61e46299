using System.Globalization;
using System.Text;

namespace TalveLor.Core.Report;

/// <summary>
/// 시계열 SVG 그래프에 쓰는 좌표·범위 계산 (R81).
/// 긴 측정은 화면에 그릴 픽셀보다 샘플이 많으므로 그리기 전에 표시용으로
/// 점 수를 줄인다. 단 구간마다 가장 높은 값은 보존해 최고점을 잃지 않는다.
/// </summary>
public static class SvgPlot {
    /// <summary>한 그래프에 그릴 최대 점 수 — 화면 픽셀보다 클 이유가 없다.</summary>
    public const int MaxPoints = 1000;

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>값을 y 픽셀로. 범위가 0이면 중앙.</summary>
    public static float MapY(float value, float min, float max, float height) {
        // Ranges narrower than 1e-6 count as flat, so the value sits at mid-height instead of
        // dividing by a near-zero span.
        if (Math.Abs(max - min) < 1e-6f) return height / 2f;
        var ratio = (value - min) / (max - min);
        // SVG y grows downward, so the ratio is flipped: min maps to height and max maps to 0.
        return height * (1f - ratio);
    }

    /// <summary>시간축 polyline 좌표 — "x,y x,y ..." 문자열.</summary>
    public static string Polyline(IReadOnlyList<float?> values, float min, float max, float width, float height) {
        if (values.Count < 2) return "";
        // R81 — 아래 Thin 의 최대값 보존 표본으로 그리고, 그 점의
        //        **원래 시각에 놓는다.** 위치를 다시 균등하게 펴지 않으므로
        //        구간이 밀릴 여지가 없다.
        var pts = Thin(values);
        // Thin may return fewer than two points when most values are null, and a single point
        // draws no line.
        if (pts.Count < 2) return "";
        var sb = new StringBuilder();
        var last = values.Count - 1;
        for (int k = 0; k < pts.Count; k++) {
            var (i, v) = pts[k];
            // The x position comes from the original sample index over the full series, so gaps
            // left by nulls keep their real width.
            var sx = width * i / last;
            var sy = MapY(v, min, max, height);
            if (k > 0) sb.Append(' ');
            sb.Append(sx.ToString("0.#", Inv)).Append(',').Append(sy.ToString("0.#", Inv));
        }
        return sb.ToString();
    }

    /// <summary>
    /// R81 — 표시용 표본 줄이기. 샘플에 있던 null(미수집)은 건너뛴다.
    ///
    /// 구간마다 그 구간의 **가장 높은 값을 그 시각 그대로** 남긴다.
    /// 날카로운 피크와 불규칙 스파이크도 유지 — 최고점을 평균으로 뭉개지 않는다.
    /// 원래 시각(Item1)의 오름차순으로 돌려준다.
    /// </summary>
    public static IReadOnlyList<(int I, float V)> Thin(IReadOnlyList<float?> values) {
        var all = new List<(int I, float V)>();
        for (int i = 0; i < values.Count; i++)
            if (values[i] is float f) all.Add((i, f));   // null 은 점이 아니다 — 건너뜀
        // 최대한 보존: 전체가 표시 수 이하면 그대로
        if (all.Count <= MaxPoints) return all;
        var picked = new List<(int I, float V)>(MaxPoints);
        for (int b = 0; b < MaxPoints; b++) {
            // The bucket bounds use long math so b * Count cannot overflow. With 2500 points,
            // bucket 0 covers 0..2 and bucket 1 covers 2..5.
            int from = (int)((long)b * all.Count / MaxPoints);
            int to = (int)((long)(b + 1) * all.Count / MaxPoints);
            // This guards against an empty bucket, which integer division could produce. A bucket
            // with no points adds nothing.
            if (to <= from) continue;
            int hi = from;
            for (int i = from + 1; i < to; i++) {
                if (all[i].V > all[hi].V) hi = i;
            }
            picked.Add(all[hi]);
        }
        // 양 끝점 보존
        if (picked.Count > 0) {
            // The first and last real samples are always kept, so the line covers the full time
            // span. This can push the result to MaxPoints + 2.
            if (picked[0].I != all[0].I) picked.Insert(0, all[0]);
            if (picked[^1].I != all[^1].I) picked.Add(all[^1]);
        }
        return picked;
    }

    /// <summary>데이터 범위를 세로 여백 포함해 nice-ish 하게.</summary>
    public static (float Min, float Max) NiceRange(IEnumerable<float?> values, float padRatio = .1f) {
        float lo = float.MaxValue, hi = float.MinValue;
        var any = false;
        foreach (var v in values) {
            if (v is not float f) continue;
            any = true;
            if (f < lo) lo = f;
            if (f > hi) hi = f;
        }
        // With no non-null values there is nothing to size, so a fixed 0..1 range keeps MapY away
        // from a zero span.
        if (!any) return (0f, 1f);
        if (Math.Abs(hi - lo) < 1e-6f) {
            // 평탄선 — 위아래 여백만 크게
            var pad = Math.Abs(lo) * padRatio; if (pad < 1e-6f) pad = 1f;
            return (lo - pad, hi + pad);
        }
        var p = (hi - lo) * padRatio;
        return (lo - p, hi + p);
    }

    public static string Esc(string? s) =>
        string.IsNullOrEmpty(s) ? "" : s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
    /// <summary>
    /// The invariant culture keeps a dot decimal in SVG attributes whatever the machine locale is.
    /// </summary>
    public static string F(double v, string fmt = "0.#") => v.ToString(fmt, CultureInfo.InvariantCulture);
}
