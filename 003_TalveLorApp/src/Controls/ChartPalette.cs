using System.Windows.Media;

namespace TalveLor.App.Controls;

/// Shared colours for the live charts.
public static class ChartPalette
{
    /// The same colour at a light translucency, for the area under a line.
    public static Color Fill(Color c) => Color.FromArgb(34, c.R, c.G, c.B);

    /// <summary>
    /// Fill below uses alpha 34 of 255, about 13 % opacity, over any of these colours.
    /// </summary>
    public static readonly Color Primary = Color.FromRgb(106, 87, 242);
    public static readonly Color Deep = Color.FromRgb(63, 48, 168);
    public static readonly Color Second = Color.FromRgb(14, 138, 126);
    public static readonly Color Coral = Color.FromRgb(224, 97, 47);
    public static readonly Color Gray = Color.FromRgb(138, 132, 124);
    /// <summary>
    /// CoreBusy shares Primary's value, so editing Primary also changes busy cores.
    /// </summary>
    public static readonly Color CoreBusy = Primary;
    public static readonly Color CoreIdle = Color.FromRgb(218, 214, 252);
    public static readonly Color Axis = Color.FromRgb(211, 210, 210);
    public static readonly Color Label = Color.FromRgb(107, 103, 116);
}
