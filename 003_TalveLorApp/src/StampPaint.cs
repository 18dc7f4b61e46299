/*
 * Paints a verdict stamp into a Canvas. All the shapes (a filled disc, three rings, hatched ring
 * bands and a centre icon) are recorded into one frozen DrawingGroup and shown as a single Image.
 * The centre, sub and arc texts are laid over it as separate TextBlocks, each centred on its own
 * point. Coordinates are authored in a 0–100 design box and multiplied by k = size / 100, so one
 * layout serves every size. Because Draw clears the host first, calling it again replaces the
 * previous stamp.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLor.Core.Report;

namespace TalveLor.App;

/// <summary>
/// 판정 도장의 도형 그리기 — 결과 페이지와 인쇄 창이 함께 씁니다.
/// </summary>
internal static class StampPaint
{
    /// <summary>
    /// 도장을 host에 그려요. host는 size×size로 고정됩니다.
    /// 도형은 <see cref="DrawingImage"/> 한 장으로, 글자는 TextBlock으로 얹어요.
    /// </summary>
    public static void Draw(Canvas host, VerdictStamp.Spec spec, double size)
    {
        // Removing old children first makes repeated Draw calls replace the stamp instead of
        // stacking a second one.
        host.Children.Clear();
        host.Width = size;
        host.Height = size;
        // Unclipped, so ring strokes and arc glyphs that reach past the square are not cut off.
        host.ClipToBounds = false;

        // A colour string the converter cannot parse makes this throw before anything is drawn.
        // The brush is frozen and shared by every pen and TextBlock.
        var brush = new SolidColorBrush((Color)System.Windows.Media.ColorConverter.ConvertFromString(spec.Color)); brush.Freeze();
        // With size 200, k is 2, so the 47-unit border ring gets a radius of 94 px and a pen width
        // of 6 px. cx is both the x and y of the centre.
        double k = size / 100.0;
        double cx = size / 2.0;

        // 도형 전부를 DrawingGroup에 담아 한 장으로 뽑아요.
        var dg = new DrawingGroup();
        using (var dc = dg.Open())
        {
            var center = new Point(cx, cx);
            // Ring takes its radius and stroke width in design units and converts both with k.
            void Ring(double s, double w) =>
                dc.DrawEllipse(null, new Pen(brush, w * k), center, s * k, s * k);
            // 바탕 채움(#FBFAF7)
            var panelBrush = new SolidColorBrush(Color.FromRgb(251, 250, 247));
            panelBrush.Freeze();
            dc.DrawEllipse(panelBrush, null, center, 50 * k, 50 * k);
            Ring(47, 3.0);                      // 테두리(지름 94)
            Ring(42.6, 1.5);                    // 안쪽 실선
            Ring(34.2, 1.3);                    // 안쪽 원

            // Each band from VerdictStamp gets its own clipped hatch drawn over the rings.
            foreach (var (from, to) in VerdictStamp.HatchBands)
                Hatch(dc, brush, center, k, from, to);

            Icon(dc, brush, spec.Mark, k, cx);
        }
        // Freezing the finished drawing lets the DrawingImage use it as immutable content.
        dg.Freeze();

        var img = new Image
        {
            Source = new DrawingImage(dg),
            Width = size,
            Height = size,
        };
        Canvas.SetLeft(img, 0);
        Canvas.SetTop(img, 0);
        host.Children.Add(img);

        // Text draws nothing for an empty string or a non-positive font size, so a stamp without
        // centre or sub text simply omits it.
        Text(host, spec.Center, VerdictStamp.CenterFontSize(spec.Center) * k, cx, 56 * k, brush, FontWeights.ExtraBold, 1, 0);
        Text(host, spec.Sub, VerdictStamp.SubFontSize(spec.Sub) * k, cx, 66 * k, brush, FontWeights.Bold, 1, 0);

        // 아래쪽 호를 따라 쓴 글자
        foreach (var ac in VerdictStamp.Arc(spec.Bottom, 38.2, 90, 6.9, true))
            Text(host, ac.Ch.ToString(), 3.9 * k, cx + ac.X * k, cx + ac.Y * k, brush, FontWeights.Bold, 1, ac.Angle);

        // 도장 전체를 조금 기울여요.
        host.RenderTransformOrigin = new Point(0.5, 0.5);
        // Rotates the whole canvas, text included, about its centre, set by the origin (0.5, 0.5)
        // above.
        host.RenderTransform = new RotateTransform(-7);
    }

    /// <summary>
    /// 고리의 한 각도 구간 안에 사선 빗금을 그려요.
    /// </summary>
    private static void Hatch(DrawingContext dc, System.Windows.Media.Brush brush, Point center, double k,
                              double fromDeg, double toDeg)
    {
        // 고리 구간 경로를 클립으로
        var clipGeom = Scaled(VerdictStamp.AnnulusPath(
            center.X / k, center.Y / k, 33.6, 41.2, fromDeg, toDeg), k);
        // The clip is a ring segment between radii 33.6 and 41.2. Its centre is divided back by k
        // because AnnulusPath works in design units and Scaled multiplies it again.
        dc.PushClip(clipGeom);
        var pen = new Pen(brush, 0.5 * k);
        double gap = 2.4 * k;
        double extent = 100.0 * k;
        // Offsets run from -extent up to 2×extent so the slanted lines cover the whole square. At
        // k = 1 that is roughly 125 steps of 2.4.
        for (double off = -extent; off < extent * 2; off += gap)
        {
            // Two lines per offset slope in opposite directions, which forms a cross-hatch.
            dc.DrawLine(pen, new Point(off, 0), new Point(off - extent, extent));
            dc.DrawLine(pen, new Point(off, 0), new Point(off + extent, extent));
        }
        // Pops the clip pushed above, so later drawing (the icon) is not confined to the band.
        dc.Pop();
    }

    private static void Icon(DrawingContext dc, System.Windows.Media.Brush brush,
                             VerdictStamp.Icon mark, double k, double c)
    {
        var outlinePen = new Pen(brush, 2.2 * k) { LineJoin = PenLineJoin.Round };
        // A triangle outline is always drawn; the switch below adds the mark inside it.
        dc.DrawGeometry(null, outlinePen, Scaled("M50 21L64.5 41H35.5Z", k));

        var markPen = new Pen(brush, 4.0 * k)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        switch (mark)
        {
            case VerdictStamp.Icon.Check:
                dc.DrawGeometry(null, markPen, Scaled("M41.4 31.4L47.6 38.2L60.6 18.6", k));
                break;
            case VerdictStamp.Icon.Cross:
                dc.DrawGeometry(null, markPen, Scaled("M43.4 27.6L56.6 37.4M56.6 27.6L43.4 37.4", k));
                break;
            // Any mark other than Check or Cross gets an exclamation stroke and dot.
            default:
                dc.DrawGeometry(null, new Pen(brush, 2.5 * k)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                    Scaled("M50 28.5V34.5", k));
                // The dot is placed with k directly instead of Scaled, applying the same
                // design-to-pixel conversion.
                dc.DrawEllipse(brush, null, new Point(50 * k, 37.8 * k), 1.35 * k, 1.35 * k);
                break;
        }
    }

    private static Geometry Scaled(string path, double k)
    {
        // Parses in design units and scales through a Transform, working on a copy of the parsed
        // geometry.
        var g = Geometry.Parse(path).CloneCurrentValue();
        g.Transform = new ScaleTransform(k, k);
        return g;
    }

    private static void Text(Canvas host, string text, double fontSize,
                             double x, double y, System.Windows.Media.Brush brush,
                             System.Windows.FontWeight weight, double opacity, double rotate = 0)
    {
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
        // Measuring with an infinite size gives the natural text size, which is used to centre the
        // block on (x, y).
        tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Canvas.SetLeft(tb, x - tb.DesiredSize.Width / 2);
        Canvas.SetTop(tb, y - tb.DesiredSize.Height / 2);
        // Rotates each glyph about its own centre, so arc letters turn in place without shifting
        // their position.
        if (rotate != 0) { tb.RenderTransformOrigin = new Point(0.5, 0.5); tb.RenderTransform = new RotateTransform(rotate); }
        host.Children.Add(tb);
    }
}
