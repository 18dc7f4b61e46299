/*
 * Turns text into a frozen vector image of its QR matrix. A white n×n square is laid down first,
 * one unit per cell. Each run of dark cells in a row then becomes a rectangle, gathered in one
 * geometry group and painted near-black on top. Returns null when the matrix builder returns null.
 */
using TalveLor.Core.Report;
using System.Windows;
using System.Windows.Media;

namespace TalveLor.App.Views;

/// <summary>
/// QR 코드 행렬(<see cref="QrSvg.Matrix"/>)을 벡터 이미지로 그린다.
/// 셀 하나가 1단위이고, 가로로 이어진 검은 칸은 사각형 하나로 묶는다.
/// </summary>
public static class QrImage
{
    public static ImageSource? For(string text)
    {
        var m = QrSvg.Matrix(text);
        if (m is null)
        {
            return null;
        }
        var n = m.GetLength(0);
        var group = new DrawingGroup();
        group.Children.Add(new GeometryDrawing(
            Brushes.White, null, new RectangleGeometry(new Rect(0, 0, n, n))));
        var geo = new GeometryGroup();
        for (var y = 0; y < n; y++)
        {
            var x = 0;
            while (x < n)
            {
                if (!m[y, x])
                {
                    x++;
                    continue;
                }
                int start = x;
                // Extends the run to its end, so a row 0111010 yields a rectangle at x=1 of width
                // 3 and one at x=5 of width 1.
                while (x < n && m[y, x])
                {
                    x++;
                }
                geo.Children.Add(new RectangleGeometry(new Rect(start, y, x - start, 1)));
            }
        }
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(0x11, 0x11, 0x11)), null, geo));
        var image = new DrawingImage(group);
        image.Freeze();
        return image;
    }
}
