using System;
using System.Globalization;
using System.Windows.Data;

namespace TalveLor.App.Controls;

/// Decides how many cards the side rail gets, from the width the rail actually has.
public sealed class SideColumns : IValueConverter
{
    public static readonly SideColumns Instance = new();

    /// Below this the rail cannot hold two readable cards next to each other.
    public const double TwoColumnMin = 400;

    public static int For(double width)
    {
        // Before layout (NaN or 0), the rail shows one column.
        if (double.IsNaN(width) || width <= 0) return 1;
        // Examples: 399 gives 1 and 400 gives 2. No width yields more than two.
        if (width < TwoColumnMin) return 1;
        return 2;
    }

    /// <summary>
    /// A value that isn't a double falls back to a single column.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is double w ? For(w) : 1;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
