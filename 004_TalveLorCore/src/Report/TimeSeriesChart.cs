using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TalveLor.Core.Report;

/// <summary>
/// 검사 중 온도·전력·회전수의 시간 흐름 — 리포트의 중심 차트.
///
/// 좌축은 온도로 고정한다 — 리포트 전체에서 온도는 항상 같은 자리, 같은 눈금이어야 한다.
/// 전력·회전수는 각자 눈금을 가진다. 섞은 축(같은 y에 %와 rpm)은 검사자를 착각시킨다.
///
/// 평형 구간은 음영으로 표시한다 — 선 끝 숫자가 어느 구간에서 읽힌 값인지 차트에서 바로 보이게 한다.
/// </summary>
public static class TimeSeriesChart
{
    // 절대값으로 쓰인다 — SVG는 CSS 변수를 읽지 못한다.
    public const string Temp1 = "#0E8A7E"; // primary
    public const string Temp2 = "#0B6F66"; // primary-600
    public const string Temp3 = "#5C5852"; // muted
    public const string Power = "#A8661C"; // warn — 온도와 같은 진한 녹색이면 항상 짙은 쪽을 온도로 읽는다
    public const string Rpm = "#45413C"; // label
    public const string Limit = "#D64C4C"; // block
    public const string SoakFill = "#E4F4F1"; // primary-100

    // 우측 여백에는 선 끝의 수치 라벨이 놓인다.
    private const float PadL = 48, PadR = 108, PadT = 14, PadB = 30;
    private const float W = 600; // 그리기 영역 폭(패딩 제외)
    private const float Gap = 10;

    /// <summary>온도가 없으면 그리지 않는다(null) — 빈 축보다 차트 없음이 낫다.</summary>
    public static string? Render(
        IReadOnlyList<TempSample> temps,
        IReadOnlyList<ChartSeries> main,
        ChartSeries? power = null,
        IReadOnlyList<ChartSeries>? rpm = null,
        float? limitC = null,
        (DateTime From, DateTime To)? soak = null,
        float mainHeight = 168)
    {
        if (temps is null || temps.Count < 2) return null;

        var m = main.Where(s => HasData(temps, s)).ToList();
        // Power is dropped when its maximum is not positive, because RightMax would return 0 and
        // the right axis would collapse.
        var p = power is not null && HasData(temps, power) && SeriesMax(temps, power) > 0f ? power : null;
        var r = (rpm ?? Array.Empty<ChartSeries>()).Where(s => HasData(temps, s)).ToList();
        if (m.Count == 0 && p is null && r.Count == 0) return null;

        var t0 = temps[0].At;
        double span = (temps[^1].At - t0).TotalSeconds;
        // This protects every X mapping from division by zero or a negative span, for example when
        // timestamps are unsorted or all equal.
        if (span <= 0) return null;

        float rpmH = r.Count > 0 ? 56 : 0;
        float h = PadT + mainHeight + (rpmH > 0 ? Gap + rpmH : 0) + PadB;

        var (lo, hi, steps) = TempGrid(temps, m, limitC);
        float wMax = p is null ? 0f : RightMax(temps, p, steps);

        var sb = new StringBuilder();
        sb.Append($"<div class=\"chart\"><svg viewBox=\"0 0 {F(W + PadL + PadR)} {F(h)}\" role=\"img\" aria-label=\"검사 중 온도·전력·회전수 변화\">")
          .Append($"<g transform=\"translate({F(PadL)},{F(PadT)})\">");

        // 평형 구간은 온도·전력 공통이다. 여기서 읽힌 값이 두 축 모두의 기준이 된다.
        Shade(sb, soak, t0, span, mainHeight, marksPeak: p is not null && wMax > 0f && PeakPower.Sustained(temps.Select(p.Pick)) is > 0f);
        Grid(sb, lo, hi, steps, mainHeight, wMax, hasPower: p is not null);

        if (limitC is { } lim && lim >= lo && lim <= hi)
        {
            float y = MapY(lim, lo, hi, mainHeight);
            sb.Append($"<line x1=\"0\" y1=\"{F(y)}\" x2=\"{F(W)}\" y2=\"{F(y)}\" stroke=\"{Limit}\" stroke-width=\"1.4\" stroke-dasharray=\"2 3\" opacity=\".8\"/>")
              .Append($"<text x=\"4\" y=\"{F(y - 4)}\" class=\"ax\" fill=\"{Limit}\" style=\"paint-order:stroke;stroke:#FFF;stroke-width:3\">안전 한계 {F(lim, "0")}°C</text>");
        }

        var tips = new List<Tip>();
        foreach (var s in m) if (Line(sb, temps, s, t0, span, lo, hi, mainHeight, soak) is { } tt) tips.Add(tt);
        if (p is not null)
        {
            if (Line(sb, temps, p, t0, span, 0, wMax, mainHeight, soak) is { } pt)
            {
                tips.Add(pt);
                if (PeakMark(sb, temps, p, t0, span, wMax, mainHeight) is { } mark) tips.Add(mark);
            }
        }
        DrawTips(sb, tips, mainHeight);
        sb.Append("</g>");

        if (rpmH > 0)
        {
            float y0 = PadT + mainHeight + Gap;
            sb.Append($"<g transform=\"translate({F(PadL)},{F(y0)})\">")
              .Append($"<rect x=\"0\" y=\"0\" width=\"{F(W)}\" height=\"{F(rpmH)}\" fill=\"none\" stroke=\"#E7E4DE\"/>");
            // The top of the band is shared by all rpm series, so fans stay comparable on one
            // scale.
            float yMax = RpmMax(temps, r);
            // 회전수 띠는 평형 음영을 두지 않는다 — 선 끝 값도 마지막 값이다.
            var tipsR = new List<Tip>();
            // No soak is passed, so the rpm tips always show the last finite value.
            foreach (var s in r) if (Line(sb, temps, s, t0, span, 0, yMax, rpmH) is { } tt) tipsR.Add(tt);
            DrawTips(sb, tipsR, rpmH);
            sb.Append($"<text x=\"-6\" y=\"9\" class=\"ax\" text-anchor=\"end\">{F(yMax, "0")}</text>")
              .Append($"<text x=\"-6\" y=\"{F(rpmH)}\" class=\"ax\" text-anchor=\"end\">0</text>")
              .Append("</g>");
        }

        // 온도 축의 위·아래 눈금과 시간축 양끝 라벨.
        sb.Append($"<text x=\"{F(42)}\" y=\"{F(18)}\" class=\"ax\" text-anchor=\"end\">{F(hi, "0")}</text>")
          .Append($"<text x=\"{F(42)}\" y=\"{F(PadT + mainHeight)}\" class=\"ax\" text-anchor=\"end\">{F(lo, "0")}</text>")
          .Append($"<text x=\"{F(PadL)}\" y=\"{F(h - 8)}\" class=\"ax\">검사 시작</text>")
          .Append($"<text x=\"{F(W + PadL)}\" y=\"{F(h - 8)}\" class=\"ax\" text-anchor=\"end\">검사 종료</text>");

        sb.Append("</svg></div>");
        // The legend is built from the same filtered lists as the lines. A series without drawable
        // data therefore never appears in the legend.
        return Legend(m, p, r) + sb;
    }

    private static string Legend(IReadOnlyList<ChartSeries> main, ChartSeries? power, IReadOnlyList<ChartSeries> rpm)
    {
        // 표식은 선 자체를 그린다 — 모양을 따로 붙이지 않는다. 범례는 차트와 다르면 안 된다.
        var sb = new StringBuilder("<div class=\"legend\">");
        foreach (var s in main.Concat(power is null ? Array.Empty<ChartSeries>() : new[] { power }).Concat(rpm))
        {
            // viewBox 18×8, 중앙을 그린다. 선 굵기는 최소 2다.
            sb.Append($"<span><svg class=\"lgi\" viewBox=\"0 0 18 8\" aria-hidden=\"true\">")
              .Append($"<line x1=\"0\" y1=\"4\" x2=\"18\" y2=\"4\" stroke=\"{s.Color}\" stroke-width=\"{F((float)Math.Max(s.Width, 2d))}");
            if (s.Dash.Length > 0) sb.Append($"\" stroke-dasharray=\"{s.Dash}");
            sb.Append("\" stroke-linecap=\"butt\"/></svg>")
              .Append(SvgPlot.Esc(s.Label)).Append("</span>");
        }
        return sb.Append("</div>").ToString();
    }

    // ---- 음영 ----

    /// <summary>
    /// 평형 구간. 음영과 라벨로 선 끝 값이 어디에서 읽혔는지 화면에서 바로 보여 준다.
    /// marksPeak: 전력의 「최대」 표식은 이 구간이 아니라 검사 전체에서 구한 값임을 라벨에 덧붙인다.
    /// </summary>
    private static void Shade(StringBuilder sb, (DateTime From, DateTime To)? soak, DateTime t0, double span, float h, bool marksPeak = false)
    {
        // An empty or reversed interval draws nothing. Ends outside the test time are clamped to
        // the plot edges.
        if (soak is not var (from, to) || to <= from) return;

        float x1 = (float)((from - t0).TotalSeconds / span) * W;
        float x2 = (float)((to - t0).TotalSeconds / span) * W;
        (x1, x2) = (Math.Clamp(x1, 0f, W), Math.Clamp(x2, 0f, W));
        // An interval narrower than one unit after clamping would show only the label, so both are
        // skipped.
        if (x2 - x1 < 1f) return; // 픽셀 미만은 음영을 그리지 않는다

        sb.Append($"<rect x=\"{F(x1)}\" y=\"0\" width=\"{F(x2 - x1)}\" height=\"{F(h)}\" fill=\"{SoakFill}\" opacity=\".7\"/>")
          .Append($"<text x=\"{F((x1 + x2) / 2f)}\" y=\"{F(h - 5f)}\" class=\"ax\" text-anchor=\"middle\">")
          .Append("100% 유지 · 여기서 평형을 봅니다 · 선 끝 숫자는 이 구간의 값입니다")
          .Append(marksPeak ? " (「최대」만 검사 전체)" : "")
          .Append("</text>");
    }

    // ---- 축 ----

    private static void Grid(StringBuilder sb, float lo, float hi, int steps, float h, float wMax, bool hasPower)
    {
        for (int i = 0; i <= steps; i++)
        {
            float y = h * i / steps;
            sb.Append($"<line x1=\"0\" y1=\"{F(y)}\" x2=\"{F(W)}\" y2=\"{F(y)}\" stroke=\"#E7E4DE\" stroke-width=\"1\" opacity=\".7\"/>");
        }
        if (!hasPower || wMax <= 0f) return;
        // 오른쪽 눈금은 전력 축이다.
        // 색을 달리하고 레이블을 단위까지 적어 두 축을 섞어 읽지 않게 한다.
        sb.Append($"<text x=\"{F(W - 10)}\" y=\"-2\" class=\"ax\" ")
          .Append($"text-anchor=\"end\" fill=\"{Power}\">{F(wMax, "0")}W</text>")
          .Append($"<text x=\"{F(W - 10)}\" y=\"{F(h - 3)}\" class=\"ax\" text-anchor=\"end\" fill=\"{Power}\">0W</text>");
    }

    // ---- 선 ----

    private static Tip? Line(
        StringBuilder sb, IReadOnlyList<TempSample> temps, ChartSeries s,
        DateTime t0, double span, float lo, float hi, float h, (DateTime From, DateTime To)? soak = null)
    {
        var runs = Runs(temps, s, t0, span, lo, hi, h);
        (float X, float Y) last = (0, 0);
        bool any = false;
        foreach (var run in runs)
        {
            // A single isolated point cannot form a polyline and is dropped. If every run has one
            // point, the series draws nothing and gets no tip.
            if (run.Count < 2) continue;
            sb.Append($"<polyline fill=\"none\" stroke=\"{s.Color}\" stroke-width=\"{F((float)s.Width)}\"");
            if (s.Dash.Length > 0) sb.Append($" stroke-dasharray=\"{s.Dash}\"");
            sb.Append(" points=\"");
            for (int i = 0; i < run.Count; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append($"{F(run[i].X)},{F(run[i].Y)}");
            }
            sb.Append("\"/>");
            last = run[^1];
            any = true;
        }

        if (!any) return null;

        // 평형 구간이 있으면 선 끝 값은 그 구간의 중앙값이다 — 음영 라벨과 같은 수치를 보인다.
        // 구간이 없으면 마지막 값을 쓴다.
        float? main = soak is var (f, t) ? PeakPower.Median(temps.Where(x => x.At >= f && x.At <= t).Select(s.Pick)) : null;
        var value = main ?? LastValue(temps, s);
        string text = s.TipLabel + (value is { } v ? " " + F(v, "0") + s.Unit : "");
        // When a soak median exists, the label sits at the median's height rather than at the last
        // point. That keeps it level with the value it prints. If lo equals hi, it falls back to
        // the last point's Y.
        float y = main is { } mv && lo != hi ? MapY(mv, lo, hi, h) : last.Y;
        return new Tip(y, text, s.Color);
    }

    /// <summary>
    /// 전력의 지속 최대값(PeakPower.Sustained)에 ●를 찍는다 — 그 값이 처음 나온 시점에 놓는다.
    /// </summary>
    private static Tip? PeakMark(StringBuilder sb, IReadOnlyList<TempSample> temps, ChartSeries s,
        DateTime t0, double span, float wMax, float h)
    {
        if (wMax <= 0f || span <= 0d) return null;

        var v = PeakPower.Sustained(temps.Select(s.Pick));
        if (v is not > 0f) return null;
        DateTime? at = null;
        foreach (var x in temps)
        {
            var sv = s.Pick(x);
            // The match uses a 0.001 tolerance because the sustained value may not compare exactly
            // equal to a sample. The first match wins. If none matches, no dot and no tip are
            // drawn.
            if (sv is { } d && Math.Abs(d - v.Value) < 0.001f) { at = x.At; break; }
        }
        if (at is not { } pa) return null;
        float cx = Math.Clamp((float)((pa - t0).TotalSeconds / span) * W, 0f, W);
        float cy = MapY(v.Value, 0, wMax, h);
        sb.Append($"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"3.2\" fill=\"{s.Color}\"/>");
        return new Tip(cy, "최대 " + F(v.Value, "0") + s.Unit, s.Color);
    }

    /// <summary>
    /// 선 끝의 수치 라벨. 여러 선이 비슷한 값에 몰리면 라벨이 겹친다.
    /// 겹치는 라벨은 서로 밀어낸다 — X는 선 끝에 고정해 수치의 의미가 바뀌지 않게 한다.
    /// </summary>
    private static void DrawTips(StringBuilder sb, List<Tip> tips, float h)
    {
        if (tips.Count == 0) return;
        var sorted = tips.OrderBy(t => t.Y).ToList();
        var placed = new List<(float Y, Tip T)>(sorted.Count);
        float minY = float.MinValue;
        foreach (var t in sorted)
        {
            // Each label sits at least 11 units below the one above it, in Y order. minY starts at
            // float.MinValue so the first label keeps its own Y.
            float y = Math.Max(t.Y, minY + 11f);
            placed.Add((y, t));
            minY = y;
        }

        // 밀어내면 차트 아래로 나간다 — 맨 아래를 기준으로 다시 올린다.
        float overflow = placed.Count > 0 ? placed[^1].Y - (h - 2f) : 0f;
        // The whole stack shifts up by the overflow, but no label goes above 8. With many labels
        // in a short chart, the top ones can end up on the same Y again.
        if (overflow > 0)
            for (int i = 0; i < placed.Count; i++)
                placed[i] = (Math.Max(8f, placed[i].Y - overflow), placed[i].T);

        foreach (var (y, t) in placed)
            sb.Append($"<text x=\"{F(W + 5)}\" y=\"{F(y + 3f)}\" class=\"ax lbl\" fill=\"{t.Color}\"")
              .Append(" style=\"paint-order:stroke;stroke:#FFF;stroke-width:3\"")
              .Append($">{SvgPlot.Esc(t.Text)}</text>");
    }

    private sealed record Tip(float Y, string Text, string Color);

    // ---- 구간 ----

    private static List<List<(float X, float Y)>> Runs(
        IReadOnlyList<TempSample> temps, ChartSeries s,
        DateTime t0, double span, float lo, float hi, float h)
    {
        double gap = GapLimit(temps);
        var runs = new List<List<(float X, float Y)>>();
        var cur = new List<(float X, float Y)>();
        DateTime? prev = null;
        foreach (var t in temps)
        {
            if (s.Pick(t) is not { } v) continue;
            if (!float.IsFinite(v)) continue;
            // A run is split only when the time since the previous drawn point exceeds the gap
            // limit. Missing or non-finite samples are skipped without splitting, so a short run
            // of nulls is bridged by one segment.
            if (prev is { } p && (t.At - p).TotalSeconds > gap && cur.Count > 0)
            {
                runs.Add(cur);
                cur = new();
            }
            cur.Add(((float)((t.At - t0).TotalSeconds / span) * W, MapY(v, lo, hi, h)));
            prev = t.At;
        }
        if (cur.Count > 0) runs.Add(cur);
        return runs;
    }

    /// <summary>중앙 간격의 5배를 단절로 본다(하한 5초).</summary>
    private static double GapLimit(IReadOnlyList<TempSample> temps)
    {
        // With fewer than three samples there is no reliable median, and a zero median means
        // timestamps are duplicated. In both cases the line never breaks.
        if (temps.Count < 3) return double.MaxValue;
        var gaps = new List<double>(temps.Count - 1);
        for (int i = 1; i < temps.Count; i++)
            gaps.Add((temps[i].At - temps[i - 1].At).TotalSeconds);
        gaps.Sort();
        // This takes the upper median of the gaps. Example: gaps of 1, 1, 2 s give m=1, and the
        // limit becomes max(5, 5)=5 s. With 1 s sampling, a 6 s hole breaks the line.
        double m = gaps[gaps.Count / 2];
        return m > 0 ? Math.Max(m * 5, 5) : double.MaxValue;
    }

    /// <summary>온도 축. 데이터가 비어도 의미 있는 눈금을 돌려준다.</summary>
    private static (float Lo, float Hi, int Steps) TempGrid(
        IReadOnlyList<TempSample> temps, IReadOnlyList<ChartSeries> main, float? limitC)
    {
        float lo = float.MaxValue, hi = float.MinValue;
        bool any = false;
        foreach (var t in temps)
            foreach (var s in main)
                if (s.Pick(t) is { } v && float.IsFinite(v))
                {
                    any = true;
                    if (v < lo) lo = v;
                    if (v > hi) hi = v;
                }

        // With no finite temperature, the axis falls back to 20–100 so the limit line and power
        // still have a frame.
        if (!any) { lo = 20; hi = 100; }

        // 안전 한계도 시야에 넣는다
        if (limitC is { } lim && lim > hi) hi = lim;

        // 20°C 단위 눈금
        float l = 20f * (float)Math.Floor((lo - 3) / 20d), h = 20f * (float)Math.Ceiling((hi + 3) / 20d);
        // This guarantees at least one 20°C step when all values snap to the same multiple.
        if (h - l < 20) h = l + 20;
        return (l, h, Math.Max(1, (int)Math.Round((h - l) / 20d)));
    }

    private static float SeriesMax(IReadOnlyList<TempSample> temps, ChartSeries s)
    {
        float m = 0f;
        foreach (var t in temps)
            if (s.Pick(t) is { } v && float.IsFinite(v) && v > m) m = v;
        return m;
    }

    private static float RightMax(IReadOnlyList<TempSample> temps, ChartSeries power, int steps)
    {
        // 온도 눈금 수에 맞춰 한 칸이 25W의 배수가 되도록 올림한다 — 전력 눈금이 온도 격자선과 겹친다.
        float v = SeriesMax(temps, power);
        // Example: max 230 W with 4 temperature steps gives ceil(230/4/25)=3, so 3×25×4 = 300 W,
        // i.e. 75 W per gridline. Each power step lands on a temperature gridline.
        return v <= 0 ? 0 : (float)(Math.Ceiling(v / steps / 25d) * 25 * steps);
    }

    /// <summary>
    /// 회전수 띠의 상한 — 최소 1200rpm, 300rpm 단위로 올림한다.
    /// </summary>
    private static float RpmMax(IReadOnlyList<TempSample> temps, IReadOnlyList<ChartSeries> rpm)
    {
        float m = 1200;
        foreach (var t in temps)
            foreach (var s in rpm)
                if (s.Pick(t) is { } v && float.IsFinite(v) && v > m) m = v;
        // Example: a peak of 1850 rpm rounds up to 2100. Anything at or below 1200 gives 1200.
        return (float)(Math.Ceiling(m / 300d) * 300);
    }

    // ---- 좌표 ----

    /// <summary>유한한 값이 두 개 이상이면 선을 그릴 수 있다.</summary>
    public static bool HasData(IReadOnlyList<TempSample> temps, ChartSeries s)
    {
        int n = 0;
        foreach (var t in temps)
            if (s.Pick(t) is { } v && float.IsFinite(v) && ++n >= 2) return true;
        return false;
    }

    private static float? LastValue(IReadOnlyList<TempSample> temps, ChartSeries s)
    {
        for (int i = temps.Count - 1; i >= 0; i--)
            if (s.Pick(temps[i]) is { } v && float.IsFinite(v)) return v;
        return null;
    }

    private static float MapY(float v, float lo, float hi, float h)
        => Math.Abs(hi - lo) < 1e-6f ? h / 2 : h * (hi - v) / (hi - lo);

    // SVG에 쓰이는 숫자는 화면 로캘이 아니라 Invariant다.
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    private static string F(float v, string fmt = "0.#") => v.ToString(fmt, Inv);
}
