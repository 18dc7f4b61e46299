using System;
using System.Globalization;
using System.Windows.Data;

namespace TalveLor.App.Controls;

/// Picks how many chart columns the 계측 board can spare for its width.
public sealed class ChartColumns : IValueConverter
{
    public static readonly ChartColumns Instance = new();

    /// Two columns below this content width; three at and above it.
    public const double ThreeColumnMin = 1150;

    /// Five columns once the window is wide enough for the top row (3 gauges) and the
    /// bottom row (5 strip charts) to each get a readable slice.
    public const double FiveColumnMin = 1750;

    public static int For(double width)
    {
        // Before layout the width is NaN or 0, so three columns is the default.
        if (double.IsNaN(width) || width <= 0) return 3;
        // Examples: 1149 gives 2, 1150 gives 3, 1749 gives 3 and 1750 gives 5. Four columns is
        // never returned.
        if (width < ThreeColumnMin) return 2;
        if (width < FiveColumnMin) return 3;
        return 5;
    }

    // Relative weights of the gauge row and the strip-chart row: 6 : 4 at five
    // columns, 5 : 6 otherwise.
    public static (double Gauges, double Strips) RowSplit(int columns) =>
        columns >= 5 ? (6, 4) : (5, 6);

    /// <summary>
    /// A value that isn't a double, such as null or UnsetValue, falls back to 3 columns.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double w ? For(w) : 3;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
