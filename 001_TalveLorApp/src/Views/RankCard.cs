/*
 * Fills the ranking card's controls from a RankStanding, branching three ways. A null standing
 * hides the panel. A standing that is not Enough shows its reason and sample count. An Enough
 * standing shows this PC against the typical value, the compared condition, a bindable RankNearRow
 * list built from Near, and the rank sentence. Row brushes come from application resources, with
 * fixed fallbacks.
 */
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.Ranking;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalveLor.App.Views;

/// <summary>순위 카드 표 한 줄 — 바인딩이 읽는다.</summary>
public sealed class RankNearRow
{
    public string Name { get; init; } = "";
    public string Score { get; init; } = "";
    public string Units { get; init; } = "";
    public FontWeight Weight { get; init; } = FontWeights.Normal;
    public Brush Tint { get; init; } = Brushes.Gray;
}

/// <summary>
/// 다른 PC 와 견준 순위 카드 — 같은 부품·같은 조건으로 검사한 PC 끼리만 줄을 세운다.
/// </summary>
public static class RankCard
{
    private const string Footer = "세계 순위가 아닙니다 — 노바랩 검사에서 모인 것만 줄을 세운 것입니다. "
        + "한 대를 여러 번 잰 것은 한 표로 접습니다.";

    /// <summary>
    /// 순위 카드를 채운다 — 견줄 자료가 모자라면 그 까닭을 적는다.
    /// </summary>
    public static void Fill(
        Border panel,
        TextBlock head,
        TextBlock line,
        TextBlock cond,
        ItemsControl near,
        TextBlock foot,
        RankStanding? st,
        string unit)
    {
        // A null standing collapses the card. A non-null but not-Enough one still shows it, so the
        // user can see why no ranking exists.
        if (st is null || !st.Enough)
        {
            // 오르지 못한 까닭까지 적는다 — 기록이 없는 것과 아직 덜 모인 것은 다르다.
            if (st is null)
            {
                panel.Visibility = Visibility.Collapsed;
                return;
            }
            panel.Visibility = Visibility.Visible;
            head.Text = string.IsNullOrWhiteSpace(st.Name) ? "다른 PC 와 견주기" : st.Name;
            line.Text = st.Why.Length > 0 ? st.Why : "아직 견줄 자료가 모자랍니다";
            // Units above zero means matching PCs exist but are too few. Zero means there is no
            // record for this part at all.
            cond.Text = st.Units > 0
                ? $"같은 부품·같은 조건으로 검사한 PC 가 {st.Units}대뿐입니다. {3}대가 모이면 자동으로 나옵니다."
                : "이 부품으로 검사한 기록이 아직 없습니다.";
            near.ItemsSource = null;
            foot.Text = Footer;
            return;
        }
        panel.Visibility = Visibility.Visible;
        head.Text = $"{st.Name} — {st.Label}";
        line.Text = $"이 PC {BenchScore.RankText(st.Metric, st.Mine, unit)} · 같은 부품 대표값 {BenchScore.RankText(st.Metric, st.Typical, unit)} → {st.VersusTypical}";
        var cnd = string.IsNullOrWhiteSpace(st.Condition) ? "조건 구분 없음" : st.Condition;
        cond.Text = $"견준 조건 : {cnd}   ·   표본 {st.Units}대 · {st.Runs}건";
        // The row flagged IsMine gets the marker suffix, bold weight and accent tint, and every
        // other row uses Ink. ToList hands the binding a finished list.
        near.ItemsSource = st.Near.Select(r => new RankNearRow
        {
            Name = r.IsMine ? r.Name + "  ← 이 PC" : r.Name,
            Score = BenchScore.RankText(st.Metric, r.Score, unit),
            Units = $"{r.Units}대",
            Weight = r.IsMine ? FontWeights.Bold : FontWeights.Normal,
            Tint = r.IsMine ? Accent() : Ink(),
        }).ToList();
        // The rank sentence needs at least three ranked entries; with Of = 2 only the footer is
        // shown.
        foot.Text = st.Of >= 3
            ? $"우리 검사에 오른 {st.Of}종 가운데 {st.Rank}번째입니다. {Footer}"
            : Footer;
    }

    private static string Num(double v) => double.IsFinite(v)
        ? v >= 1000
            ? v.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            : v.ToString("N1", System.Globalization.CultureInfo.CurrentCulture)
        : "—";

    private static Brush Accent() => Look("Accent") ?? new SolidColorBrush(Color.FromRgb(0x0E, 0x8A, 0x7E));
    private static Brush Ink() => Look("Ink") ?? Brushes.Gray;

    /// <summary>
    /// Returns null when there is no current Application, when the key is missing or not a Brush,
    /// or when lookup throws InvalidOperationException. Accent and Ink then fall back to their
    /// fixed brushes.
    /// </summary>
    private static Brush? Look(string key)
    {
        try
        {
            return Application.Current?.TryFindResource(key) as Brush;
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }
}
