/*
 * Draws a tier badge as a vector image: a gradient shield, an inner outline, five dots, an
 * optional caption and the tier's badge text. Shapes are laid out in a 100-unit square and scaled
 * by size / 100. Brushes and the drawing group are frozen before the DrawingImage is returned.
 */
using System;
using System.Windows;
using System.Windows.Media;
using TalveLor.Core.Certification;

namespace TalveLor.App;

/// <summary>
/// 배지를 코드로 그린다.
/// </summary>
internal static class BadgePaint
{
    /// <summary>
    /// Shield outline in 100-unit design space; InnerPath sits 6 units inside it and is only
    /// stroked.
    /// </summary>
    private const string ShieldPath = "M50 4 L88 16 V52 Q88 78 50 96 Q12 78 12 52 V16 Z";
    private const string InnerPath = "M50 10 L82 20 V52 Q82 73 50 89 Q18 73 18 52 V20 Z";

    /// <param name="top">방패 위쪽에 쓰는 글자. 비우면 쓰지 않는다.</param>
    public static ImageSource Render(CertTier tier, double size, string top = "STABILITY")
    {
        var p = CertTiers.For(tier);
        var brand = (Color)ColorConverter.ConvertFromString(p.Color);
        // Design-to-output scale: size 48 gives k = 0.48.
        double k = size / 100.0;

        var group = new DrawingGroup();
        using (var dc = group.Open())
        {
            // 본체. 위아래가 조금 옅은 그러데이션 면.
            var fill = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0.35, 1),
                GradientStops =
                {
                    new GradientStop(Tint(brand, 0.92), 0.0),
                    new GradientStop(brand, 0.48),
                    new GradientStop(Tint(brand, 0.78), 1.0),
                },
            };
            fill.Freeze();
            dc.DrawGeometry(fill, null, Scaled(ShieldPath, k));

            var ink = new SolidColorBrush(Color.FromArgb(0x8C, 0xFF, 0xFF, 0xFF));
            ink.Freeze();
            dc.DrawGeometry(null, new Pen(ink, 1.1 * k), Scaled(InnerPath, k));

            // 별. 획득한 별만 짙은 살, 나머지는 같은 색의 흐린 살.
            var starOn = new SolidColorBrush(Color.FromArgb(0xF2, 0xFF, 0xFF, 0xFF));
            var starOff = new SolidColorBrush(Color.FromArgb(0x52, 0xFF, 0xFF, 0xFF));
            starOn.Freeze(); starOff.Freeze();
            // A tier value of 0 lights one dot, and values of 4 or more light all five.
            int earned = (int)tier + 1;
            for (int i = 0; i < 5; i++)
            {
                // Dots centre on x = 50, 7.4 units apart, so i = 0 gives 35.2 and i = 4 gives
                // 64.8; lit dots have radius 2.5 and unlit ones 1.7.
                double cx = (50 + (i - 2) * 7.4) * k;
                double cy = 40 * k;
                double s = (i < earned ? 2.5 : 1.7) * k;
                dc.DrawEllipse(i < earned ? starOn : starOff, null, new Point(cx, cy), s, s);
            }

            var subBrand = new SolidColorBrush(Color.FromArgb(0xE0, 0xFF, 0xFF, 0xFF));
            subBrand.Freeze();
            // The caption sits at y = 26, above the dots at y = 40.
            if (top.Length > 0) Text(dc, top, 7.4 * k, 50 * k, 26 * k, subBrand, FontWeights.Bold);

            // 글자 수에 맞춰 줄인다.
            double fs = p.Badge.Length switch { <= 4 => 17.0, <= 6 => 14.5, <= 7 => 12.8, _ => 11.2 };
            var label = new SolidColorBrush(Colors.White);
            label.Freeze();
            Text(dc, p.Badge, fs * k, 50 * k, 60 * k, label, FontWeights.ExtraBold);
        }
        group.Freeze();
        return new DrawingImage(group);
    }

    /// <summary>
    /// Keeps the RGB and replaces the alpha, so opacity 0.92 becomes alpha 235.
    /// </summary>
    private static Color Tint(Color c, double opacity) => Color.FromArgb((byte)Math.Round(255 * opacity), c.R, c.G, c.B);

    private static Geometry Scaled(string path, double k)
    {
        // CloneCurrentValue yields a modifiable copy so its Transform can be set.
        var g = Geometry.Parse(path).CloneCurrentValue();
        g.Transform = new ScaleTransform(k, k);
        return g;
    }

    private static void Text(DrawingContext dc, string text, double size, double cx, double cy, Brush brush, FontWeight weight)
    {
        if (string.IsNullOrEmpty(text) || size <= 0) return;
        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Pretendard, Segoe UI, Arial"), FontStyles.Normal, weight, FontStretches.Condensed),
            size, brush, 1.0);
        // Half the measured width and height are subtracted so the text centres on (cx, cy).
        dc.DrawText(ft, new Point(cx - ft.Width / 2, cy - ft.Height / 2));
    }
}
