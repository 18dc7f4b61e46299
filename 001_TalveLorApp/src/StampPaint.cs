/*
 * Draws a verification stamp into a WPF Canvas, using a 100-unit design square that is scaled to
 * the requested pixel size. Draw builds the static parts (three rings, hatched ring bands and the
 * centre icon) into one frozen DrawingGroup shown by an Image. The lettering is added as separate
 * TextBlocks on the same canvas, and the whole canvas is then tilted. Hatch, Icon and Scaled all
 * take the same factor k, so every design coordinate is multiplied by size/100 exactly once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLor.Core.Report;

namespace TalveLor.App;

/// <summary>검증 도장을 VerdictStamp 의 도장 지오메트리로 그린다.</summary>
internal static class StampPaint
{
    /// <summary>호스트 캔버스를 size×size 의 도장으로 채운다. 도장 중심이 호스트 중심에 온다.</summary>
    public static void Draw(Canvas host, VerdictStamp.Spec spec, double size)
    {
        // Clearing first lets Draw be called again on the same host to replace the stamp rather
        // than stack a second one on it.
        host.Children.Clear();
        host.Width = size;
        host.Height = size;
        host.ClipToBounds = false;

        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(spec.Color));
        // Freezing makes the brush read-only, and the frozen DrawingGroup and every TextBlock
        // share this one instance.
        brush.Freeze();
        // k converts design units to pixels and c is the centre in pixels; for size 200, k = 2 and
        // c = 100, so a ring of radius 47 is drawn at 94 px.
        double k = size / 100;
        double c = size / 2;

        var group = new DrawingGroup();
        using (DrawingContext dc = group.Open())
        {
            var center = new Point(c, c);
            // Ring widths are also in design units, so ring stroke thickness grows with the stamp
            // instead of staying a fixed pixel width.
            void Ring(double r, double w) => dc.DrawEllipse(null, new Pen(brush, w * k), center, r * k, r * k);
            Ring(47, 3.0);
            Ring(42.6, 1.5);
            Ring(34.2, 1.3);

            foreach (var (f, t) in VerdictStamp.HatchBands)
                Hatch(dc, brush, center, k, f, t);

            Icon(dc, brush, spec.Mark, k, c);
        }
        // The group is frozen only after the DrawingContext has been disposed, which is what
        // writes the drawing into the group.
        group.Freeze();

        var img = new Image { Source = new DrawingImage(group), Width = size, Height = size };
        Canvas.SetLeft(img, 0);
        Canvas.SetTop(img, 0);
        host.Children.Add(img);

        // Text sizes and positions come from VerdictStamp in design units and pass through toPx,
        // which gives the same scale as the drawing.
        double toPx(double u) => u * k;
        Text(host, spec.Center, toPx(VerdictStamp.CenterFontSize(spec.Center)), c, toPx(56), brush, FontWeights.ExtraBold, 1);
        Text(host, spec.Sub, toPx(VerdictStamp.SubFontSize(spec.Sub)), c, toPx(66), brush, FontWeights.Bold, 1);
        // Each arc character is placed relative to the centre c and rotated by its own Angle, so
        // the bottom text follows the circle at radius 38.2.
        foreach (var ch in VerdictStamp.Arc(spec.Bottom, 38.2, 90, 6.9, below: true))
            Text(host, ch.Ch.ToString(), toPx(3.9), c + toPx(ch.X), c + toPx(ch.Y), brush, FontWeights.Bold, 1, rotate: ch.Angle);

        host.RenderTransformOrigin = new Point(0.5, 0.5);
        // The -7° tilt turns about the canvas centre (origin 0.5, 0.5), so the image and the
        // TextBlocks tilt together as one stamp.
        host.RenderTransform = new RotateTransform(-7);
    }

    /// <summary>엇갈린 대각선 빗금을 링 구간으로 잘라 그린다.</summary>
    private static void Hatch(DrawingContext dc, Brush brush, Point center, double k, double fromDeg, double toDeg)
    {
        // The centre is divided by k to go back to design units, AnnulusPath builds the band
        // there, and Scaled brings it back to pixels.
        Geometry band = Scaled(VerdictStamp.AnnulusPath(center.X / k, center.Y / k, 33.6, 41.2, fromDeg, toDeg), k);
        // Everything drawn until the matching Pop is clipped to this band; without the Pop, the
        // icon drawn after the bands would be clipped too.
        dc.PushClip(band);
        var p = new Pen(brush, 0.5 * k);
        double v = 2.4 * k, start = -100 * k;
        // Line starts run from -100 to just under 200 design units every 2.4 units, so both slope
        // directions still cover the full 0–100 square at its corners.
        for (double x = start; x < 100 * k * 2; x += v)
        {
            dc.DrawLine(p, new Point(x, 0), new Point(x - 100 * k, 100 * k));
            dc.DrawLine(p, new Point(x, 0), new Point(x + 100 * k, 100 * k));
        }
        dc.Pop();
    }

    /// <summary>
    /// Draws an outlined triangle, then an overlay chosen by mark: a check, a cross, or, for any
    /// other value, a short vertical bar with a filled dot.
    /// </summary>
    private static void Icon(DrawingContext dc, Brush brush, VerdictStamp.Icon mark, double k, double c)
    {
        var tri = new Pen(brush, 2.2 * k) { LineJoin = PenLineJoin.Round };
        dc.DrawGeometry(null, tri, Scaled("M50 21L64.5 41H35.5Z", k));

        var cap = new Pen(brush, 4.0 * k) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
        switch (mark)
        {
            case VerdictStamp.Icon.Check:
                dc.DrawGeometry(null, cap, Scaled("M41.4 31.4L47.6 38.2L60.6 18.6", k));
                break;
            case VerdictStamp.Icon.Cross:
                dc.DrawGeometry(null, cap, Scaled("M43.4 27.6L56.6 37.4M56.6 27.6L43.4 37.4", k));
                break;
            default:
                dc.DrawGeometry(null, new Pen(brush, 2.5 * k) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, Scaled("M50 28.5V34.5", k));
                dc.DrawEllipse(brush, null, new Point(50 * k, 37.8 * k), 1.35 * k, 1.35 * k);
                break;
        }
    }

    private static Geometry Scaled(string path, double k)
    {
        // CloneCurrentValue gives a modifiable copy, so the Transform can be set even when the
        // parsed geometry is frozen.
        var g = Geometry.Parse(path).CloneCurrentValue();
        g.Transform = new ScaleTransform(k, k);
        return g;
    }

    private static void Text(Canvas host, string text, double fontSize, double x, double y,
        Brush brush, FontWeight weight, double opacity, double rotate = 0)
    {
        // Empty text or a zero or negative size adds nothing, so a spec with a missing Sub or
        // Bottom simply leaves that line off.
        if (string.IsNullOrEmpty(text) || fontSize <= 0) return;
        var tb = new TextBlock
        {
            Text = text,
            FontSize = fontSize,
            FontWeight = weight,
            Foreground = brush,
            Opacity = opacity,
            FontStretch = FontStretches.Condensed,
        };
        // Measuring with unbounded space yields the text's natural size, which is then used to
        // centre the block on (x, y); for a 20 px wide block at x = 50, Left becomes 40.
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(tb, x - tb.DesiredSize.Width / 2);
        Canvas.SetTop(tb, y - tb.DesiredSize.Height / 2);
        // 회전을 쓰려면 변환 중심이 글자 한가운데여야 경로 중심에서 도는 글자가 된다.
        if (rotate != 0)
        {
            tb.RenderTransformOrigin = new Point(0.5, 0.5);
            tb.RenderTransform = new RotateTransform(rotate);
        }
        host.Children.Add(tb);
    }
}
