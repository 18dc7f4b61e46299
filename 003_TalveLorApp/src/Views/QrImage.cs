using System.Windows;
using System.Windows.Media;
using TalveLor.Core.Report;

namespace TalveLor.App.Views;

/// <summary>
/// 저장한 기록 카드의 QR 을 만든다. 행렬 자체는
/// <see cref="QrSvg.Matrix"/> 가 맡으니 여기는 그 행렬을 그림으로
/// 옮겨 적기만 한다. 칸마다 사각형을 하나씩 두지 않고 한 줄마다
/// 붙어 있는 칸을 묶어 그린다.
/// </summary>
public static class QrImage
{
    public static ImageSource? For(string text)
    {
        bool[,]? m = QrSvg.Matrix(text);
        // No matrix means no image, and callers get null.
        if (m is null) return null;

        int n = m.GetLength(0);
        var group = new DrawingGroup();

        // 바탕(흰 여백)은 그림 영역 전체에 하나.
        group.Children.Add(new GeometryDrawing(
            Brushes.White, null, new RectangleGeometry(new Rect(0, 0, n, n))));

        // 켜진 칸만 모아 한 색으로 그린다. 칸은 정수 격자 위에 맞닿아 놓인다.
        var dark = new GeometryGroup();
        for (int r = 0; r < n; r++)
        {
            // 같은 줄에서 연달아 켜진 칸은 사각형 하나로 합친다.
            int c = 0;
            while (c < n)
            {
                // Skips unlit cells one at a time until a run starts.
                if (!m[r, c]) { c++; continue; }
                int run = c;
                while (c < n && m[r, c]) c++;
                // The rectangle spans columns run to c-1 of row r; e.g. cells 3..5 lit give
                // Rect(3, r, 3, 1).
                dark.Children.Add(new RectangleGeometry(new Rect(run, r, c - run, 1)));
            }
        }
        group.Children.Add(new GeometryDrawing(
            new SolidColorBrush(Color.FromRgb(17, 17, 17)), null, dark));

        var img = new DrawingImage(group);
        // Freezing makes the image read-only so it can be shared and drawn without change
        // tracking.
        img.Freeze();
        return img;
    }
}
