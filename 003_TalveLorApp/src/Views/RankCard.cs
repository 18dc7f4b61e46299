/*
 * Fills a comparison card from a ranking standing, choosing among three layouts. A null standing
 * collapses the panel. A standing without enough data shows a heading, a reason and a sample-count
 * note, and clears the neighbor list. A sufficient standing shows this PC's score against the
 * typical one, the condition, the neighbor rows and a footer, with scores formatted by
 * BenchScore.RankText in the caller's unit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLor.App.Controls;
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.Ranking;

namespace TalveLor.App.Views;

/// <summary>
/// "다른 PC 와 견주기" 카드를 그린다. 견줄 자료가 모자라면
/// 까닭만 적고 줄을 세우지 않는다.
/// </summary>
public static class RankCard
{
    private const string Footer = "세계 순위가 아닙니다 — 모란웍스 검사에서 모인 것만 줄을 세운 것입니다. 한 대를 여러 번 잰 것은 한 표로 접습니다.";

    public static void Fill(Border panel, TextBlock head, TextBlock line,
                            TextBlock cond, ItemsControl near, TextBlock foot,
                            RankStanding? st, string unit)
    {
        if (st is null || !st.Enough)
        {
            if (st is null)
            {
                panel.Visibility = Visibility.Collapsed;
                return;
            }
            panel.Visibility = Visibility.Visible;
            head.Text = string.IsNullOrWhiteSpace(st.Name) ? "다른 PC 와 견주기" : st.Name;
            line.Text = st.Why.Length > 0 ? st.Why : "아직 견줄 자료가 모자랍니다";
            // Units above zero means some matching PCs exist but too few; zero means there are no
            // records at all.
            cond.Text = st.Units > 0
                ? $"같은 부품·같은 조건으로 검사한 PC 가 {st.Units}대뿐입니다. 3대가 모이면 자동으로 나옵니다."
                : "이 부품으로 검사한 기록이 아직 없습니다.";
            near.ItemsSource = null;
            foot.Text = Footer;
            return;
        }

        panel.Visibility = Visibility.Visible;
        head.Text = st.Name + " — " + st.Label;
        line.Text = $"이 PC {BenchScore.RankText(st.Metric, st.Mine, unit)} · 같은 부품 대표값 {BenchScore.RankText(st.Metric, st.Typical, unit)} → {st.VersusTypical}";

        string condition = string.IsNullOrWhiteSpace(st.Condition) ? "조건 구분 없음" : st.Condition;
        cond.Text = $"견준 조건 : {condition}   ·   표본 {st.Units}대 · {st.Runs}건";
        // Each neighbor becomes a display row; the row flagged IsMine gets a marker, bold weight
        // and the accent brush, and the others get the ink brush.
        near.ItemsSource = st.Near.Select(r => new RankNearRow
        {
            Name = r.IsMine ? r.Name + "  ← 이 PC" : r.Name,
            Score = BenchScore.RankText(st.Metric, r.Score, unit),
            Units = $"{r.Units}대",
            Weight = r.IsMine ? FontWeights.Bold : FontWeights.Normal,
            Tint = r.IsMine ? Accent() : Ink(),
        }).ToList();
        // The rank sentence is added only when at least three models are ranked; for example, Of 2
        // leaves just the fixed footer.
        foot.Text = st.Of >= 3
            ? $"우리 검사에 오른 {st.Of}종 가운데 {st.Rank}번째입니다. {Footer}" : Footer;
    }

    private static string Num(double v)
    {
        // Non-finite values show a dash; from 1000 up there are no decimals, and below that one
        // decimal, so 12.34 gives 12.3.
        if (!double.IsFinite(v)) return "—";
        return v >= 1000 ? v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
                         : v.ToString("N1", System.Globalization.CultureInfo.CurrentCulture);
    }

    private static Brush Accent() => Look("Accent", new SolidColorBrush(ChartPalette.Primary));
    private static Brush Ink() => Look("Ink", Brushes.Gray);

    private static Brush Look(string key, Brush fallback)
    {
        // A missing resource, a non-Brush value, no current Application or an
        // InvalidOperationException all yield the fallback brush.
        try { return Application.Current?.TryFindResource(key) as Brush ?? fallback; }
        catch (InvalidOperationException) { return fallback; }
    }
}
