/*
 * Holds one display-ready row of the comparison card's neighbor list; RankCard sets every field as
 * finished text, weight and brush.
 */
using System.Windows;
using System.Windows.Media;

namespace TalveLor.App.Views;

/// <summary>견주기 카드의 곁 표 한 줄.</summary>
public sealed class RankNearRow
{
    public string Name { get; init; } = "";
    public string Score { get; init; } = "";
    public string Units { get; init; } = "";
    public FontWeight Weight { get; init; } = FontWeights.Normal;
    public Brush Tint { get; init; } = Brushes.Gray;
}
