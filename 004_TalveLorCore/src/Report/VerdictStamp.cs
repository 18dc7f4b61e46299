/*
 * Builds a round verdict stamp as an SVG string. For turns a Verdict into a Spec holding the two
 * texts, one color and an icon, and it cleans up the optional bottom text. Svg then draws the
 * stamp in a 100×100 viewBox centred on (50,50), all inside one group tilted by Metrics.Rotate.
 * The drawing has three rings, hatched bands traced by AnnulusPath, the triangle icon from
 * IconSvg, and the centre and sub texts sized by Fit. If the Spec has bottom text, Arc places it
 * letter by letter along the lower edge. Every number is written with the invariant culture, so
 * decimals always use a dot whatever the machine locale is.
 */
using System.Globalization;
using System.Text;

namespace TalveLor.Core.Report;

/// <summary>
/// 판정(PASS · FAIL · 조건부 등) 원형 인증 스탬프를 SVG 로 만든다.
///
/// 형태: −7° 기울인 3중 링 + 링 사이 빗금 띠 + 상단 삼각형 상태 아이콘 + 중앙 판정 문구와
/// 보조 문구 + 하단 아크 텍스트(선택). 색은 판정 톤 하나만 쓴다.
/// </summary>
public static class VerdictStamp
{
    /// <summary>판정 톤별 스탬프 색.</summary>
    private const string Ok = "#12703F", Bad = "#B4242A", Mid = "#C9741A", Gray = "#6B665E";

    /// <summary>
    /// Bottom is uppercased and cut to 26 characters when For builds the Spec; when it is empty,
    /// Svg draws no arc text.
    /// </summary>
    public sealed record Spec(
        string Center, string Sub, string Bottom, string Color, string Tone, Icon Mark);

    /// <summary>
    /// Check and Cross have their own paths in IconSvg, and any other value falls through to the
    /// Bang drawing.
    /// </summary>
    public enum Icon { Check, Cross, Bang }

    /// <summary>
    /// Radii, widths and font sizes are in viewBox units around the centre (50,50); angles are in
    /// degrees.
    /// </summary>
    public static class Metrics
    {
        public const double OuterR = 47.0;
        public const double OuterW = 3.0;
        public const double SecondR = 42.6;
        public const double SecondW = 1.5;
        public const double HatchIn = 33.6;
        public const double HatchOut = 41.2;
        public const double InnerR = 34.2;
        public const double InnerW = 1.3;
        public const double ArcTextR = 38.2;
        /// <summary>
        /// SVG's y axis points down, so a negative rotate turns the whole stamp counter-clockwise
        /// on screen.
        /// </summary>
        public const double Rotate = -7.0;
        public const double CenterY = 56.0;
        public const double SubY = 66.0;
        /// <summary>
        /// ArcStep is the default angle between bottom-text letters in degrees, and Arc may narrow
        /// it for long text.
        /// </summary>
        public const double ArcStep = 6.9;
        public const double ArcFont = 3.9;
        public const double TriW = 2.2;
        public const double MarkW = 4.0;
        /// <summary>
        /// The triangle's apex is at (50,21) and its base at y=41; the mark paths sit inside it.
        /// </summary>
        public const string TrianglePath = "M50 21L64.5 41H35.5Z";
        public const string CheckPath = "M41.4 31.4L47.6 38.2L60.6 18.6";
        public const string CrossPath = "M43.4 27.6L56.6 37.4M56.6 27.6L43.4 37.4";
        public const string BangPath = "M50 28.5V34.5";
        public const double BangDotY = 37.8;
        public const double BangDotR = 1.35;
        public const double BangW = 2.5;
    }

    /// <summary>빗금 띠 구간(시작각, 끝각).</summary>
    public static readonly (double, double)[] HatchBands = { (170.0, 300.0), (350.0, 120.0) };

    /// <summary>
    /// Any Verdict value not listed falls to REVIEW in gray; Aborted is drawn gray but keeps the
    /// "mid" tone.
    /// </summary>
    public static Spec For(Verdict v, string? arcText = null)
    {
        var (c, s, color, tone, mark) = v switch
        {
            Verdict.Passed      => ("PASS", "APPROVED / SUCCESS", Ok, "ok", Icon.Check),
            Verdict.Failed      => ("FAIL", "REJECTED / CRITICAL", Bad, "bad", Icon.Cross),
            Verdict.Conditional => ("CONDITIONAL", "PARTIAL / CAUTIONARY", Mid, "mid", Icon.Bang),
            Verdict.ConfigLimit => ("BY DESIGN", "CONFIG LIMIT / NOT A FAULT", Mid, "mid", Icon.Bang),
            Verdict.Aborted     => ("STOPPED", "INCOMPLETE / NO VERDICT", Gray, "mid", Icon.Bang),
            _                   => ("REVIEW", "NEEDS CHECK", Gray, "mid", Icon.Bang),
        };
        var clean = Clean(arcText);
        // The text is cut by raw length, so a 30-character label keeps its first 26 characters; "
        // lab 3\nrun " becomes "LAB 3 RUN".
        string t = clean.Length > 0 ? Trim(clean.ToUpperInvariant(), 26) : "";
        return new(c, s, t, color, tone, mark);
    }

    private static string Clean(string? s) => (s ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
    // 날것 길이로 자른다("…" 표식 없음).
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// X and Y are offsets from the circle centre, not absolute coordinates, and Angle is the
    /// rotation in degrees for that letter.
    /// </summary>
    public readonly record struct ArcChar(char Ch, double X, double Y, double Angle);

    /// <summary>
    /// 기준각(centerDeg) 중심으로 문자를 stepDeg 간격으로 호 위에 배치한다.
    /// 전체 폭이 150°를 넘으면 간격을 줄인다.
    /// </summary>
    public static IReadOnlyList<ArcChar> Arc(string text, double radius, double centerDeg, double stepDeg, bool flip)
    {
        var chars = (text ?? "").ToCharArray();
        var list = new List<ArcChar>(chars.Length);
        if (chars.Length == 0) return list;

        // With 26 letters at 6.9°, the spread is 6.9×25 = 172.5° > 150°, so the step becomes
        // 150/25 = 6°; 20 letters spread 131.1° and keep 6.9°.
        if (stepDeg * (chars.Length - 1) > 150.0) stepDeg = 150.0 / Math.Max(1, chars.Length - 1);
        // A negative step runs the letters toward smaller angles; at the bottom of a y-down circle
        // that means left to right, so flipped text reads normally.
        if (flip) stepDeg = -stepDeg;

        // Centres the run on centerDeg; for 3 letters at step −6 around 90°, the letters land at
        // 96°, 90° and 84°.
        double startAngle = centerDeg - stepDeg * (chars.Length - 1) / 2.0;
        for (int i = 0; i < chars.Length; i++)
        {
            // A letter at 90° with flip gets 90+90+180 = 360°, so it stands upright at the very
            // bottom.
            double a = startAngle + stepDeg * i, r = a * Math.PI / 180.0;
            // 접선 방향(+90°), flip 시 180° 뒤집어 원 바깥쪽에서 읽히게 한다.
            list.Add(new ArcChar(chars[i], Math.Cos(r) * radius, Math.Sin(r) * radius, a + 90 + (flip ? 180 : 0)));
        }
        return list;
    }

    /// <summary>
    /// 글자 수에 맞춰 폭 예산 안에 들어가는 글자 크기(최대값 제한, 소수 첫째 자리 반올림).
    /// </summary>
    public static double CenterFontSize(string center) => Fit(center, 20.5, 62.0);
    /// <summary>
    /// Fit gives min(max, budget / (length × 0.58)) rounded to one decimal. "PASS" gives 62/2.32 ≈
    /// 26.7, which is capped at 20.5. "CONDITIONAL" gives 62/6.38 ≈ 9.7. "CONFIG LIMIT / NOT A
    /// FAULT" gives 60/15.08 ≈ 4.0 as a sub font.
    /// </summary>
    public static double SubFontSize(string sub) => Fit(sub, 5.2, 60.0);

    private static double Fit(string text, double max, double widthBudget)
    {
        // An empty or null text counts as length 1, which avoids dividing by zero.
        int len = Math.Max(1, (text ?? "").Length);
        return Math.Round(Math.Min(max, widthBudget / (len * 0.58)), 1);
    }

    #region SVG

    /// <summary>Pretendard 우선, 시스템 산세리프로 폴백.</summary>
    private const string SansFamily = "Pretendard,'Segoe UI',Arial,sans-serif";

    /// <summary>
    /// size only sets the width and height attributes; every coordinate stays in the 100×100
    /// viewBox.
    /// </summary>
    public static string Svg(Spec spec, int size = 100)
    {
        // 100×100 뷰박스 기준 좌표.
        var sb = new StringBuilder(4200);
        var ic = CultureInfo.InvariantCulture;
        string N(double v) => v.ToString("0.##", ic);
        void Ring(double r, double w) =>
            sb.Append("<circle cx=\"50\" cy=\"50\" r=\"").Append(N(r)).Append("\" fill=\"none\" stroke=\"")
              .Append(spec.Color).Append("\" stroke-width=\"").Append(N(w)).Append("\"/>");

        // 빗금 패턴(2.4 간격·45°). 중심 문구와 색으로 패턴 id 를 만든다.
        string id = "lxst" + Math.Abs(System.StringComparer.Ordinal.GetHashCode(spec.Center + spec.Color))
                                .ToString(ic);
        // The pattern id is made from the centre text and color, so two stamps with the same text
        // and color share an id. The string hash also changes between .NET processes, so the id
        // differs from run to run.
        sb.Append("<svg class=\"stampsvg\" viewBox=\"0 0 100 100\" width=\"").Append(size)
          .Append("\" height=\"").Append(size).Append("\" role=\"img\" aria-label=\"")
          .Append(Esc(spec.Center)).Append("\" xmlns=\"http://www.w3.org/2000/svg\">");
        // The strokes reach past the 2.4-unit tile edges so the diagonals join across tiles
        // without gaps.
        sb.Append("<defs><pattern id=\"").Append(id)
          .Append("\" width=\"2.4\" height=\"2.4\" patternUnits=\"userSpaceOnUse\">")
          .Append("<path d=\"M-.6 .6L.6 -.6M0 2.4L2.4 0M1.8 3L3 1.8M-.6 1.8L.6 3M0 0L2.4 2.4M1.8 -.6L3 .6\" stroke=\"")
          .Append(spec.Color).Append("\" stroke-width=\".5\" fill=\"none\"/>").Append("</pattern></defs>");

        // This group is opened once and closed on both return paths, which also rotates the arc
        // text.
        sb.Append("<g transform=\"rotate(").Append(N(Metrics.Rotate)).Append(" 50 50)\">");
        Ring(Metrics.OuterR, Metrics.OuterW);    // 외곽 굵은 링
        Ring(Metrics.SecondR, Metrics.SecondW);    // 바깥 보조선
        Ring(Metrics.InnerR, Metrics.InnerW);    // 안쪽 판정선

        // 빗금 띠 구간을 환형으로 채운다.
        foreach (var (f, t) in HatchBands)
            sb.Append("<path d=\"").Append(AnnulusPath(50, 50, Metrics.HatchIn, Metrics.HatchOut, f, t))
              .Append("\" fill=\"url(#").Append(id).Append(")\" stroke=\"none\"/>");

        // The icon is drawn inside the rotated group, so it tilts with the rings.
        sb.Append(IconSvg(spec.Mark, spec.Color));

        // dominant-baseline central puts the vertical middle of the text on y=56 rather than its
        // baseline.
        sb.Append("<text x=\"50\" y=\"").Append(N(Metrics.CenterY))
          .Append("\" text-anchor=\"middle\" dominant-baseline=\"central\"")
          .Append(" fill=\"").Append(spec.Color).Append("\" font-size=\"")
          .Append(N(CenterFontSize(spec.Center))).Append("\" font-weight=\"800\" font-family=\"")
          .Append(SansFamily).Append("\" font-stretch=\"condensed\" letter-spacing=\"-.35\">")
          .Append(Esc(spec.Center)).Append("</text>");
        sb.Append("<text x=\"50\" y=\"").Append(N(Metrics.SubY))
          .Append("\" text-anchor=\"middle\" dominant-baseline=\"central\"")
          .Append(" fill=\"").Append(spec.Color).Append("\" font-size=\"")
          .Append(N(SubFontSize(spec.Sub))).Append("\" font-weight=\"700\" font-family=\"")
          .Append(SansFamily).Append("\" letter-spacing=\".15\">").Append(Esc(spec.Sub)).Append("</text>");

        // Without bottom text, only the rotation group and the svg need closing.
        if (spec.Bottom.Length == 0) { sb.Append("</g></svg>"); return sb.ToString(); }

        // 하단 아크 텍스트: 90°(아래) 중심, 바깥에서 읽히도록 뒤집는다.
        sb.Append("<g fill=\"").Append(spec.Color).Append("\" font-size=\"").Append(N(Metrics.ArcFont))
          .Append("\" font-weight=\"700\" font-family=\"").Append(SansFamily)
          .Append("\" text-anchor=\"middle\">");
        // The text is centred on 90°, straight below the centre, and flipped so the letters read
        // upright from outside.
        foreach (var ch in Arc(spec.Bottom, Metrics.ArcTextR, 90, Metrics.ArcStep, flip: true))
        {
            // Arc returns offsets, so the centre is added, and each letter is rotated around its
            // own position.
            double cx = 50 + ch.X, cy = 50 + ch.Y;
            sb.Append("<text x=\"").Append(N(cx)).Append("\" y=\"").Append(N(cy))
              .Append("\" transform=\"rotate(").Append(N(ch.Angle)).Append(' ').Append(N(cx)).Append(' ').Append(N(cy))
              .Append(")\" dominant-baseline=\"central\">").Append(Esc(ch.Ch.ToString())).Append("</text>");
        }
        // This closes the arc-text group, the rotation group and the svg, in that order.
        sb.Append("</g></g></svg>");
        return sb.ToString();
    }

    // 두 원호 사이 환형 띠 경로: 바깥 호를 정방향으로, 안쪽 호를 역방향으로 돌아 닫는다.
    public static string AnnulusPath(double cx, double cy, double rIn, double rOut,
        double fromDeg, double toDeg)
    {
        var ic = CultureInfo.InvariantCulture;
        double span = toDeg - fromDeg;
        // Wraps bands that cross 0°: (350,120) gives −230+360 = 130°, and (170,300) also gives
        // 130°.
        if (span < 0) span += 360;
        // The SVG large-arc flag must be 1 only when the band spans more than 180°.
        int large = span > 180 ? 1 : 0;
        string F(double v) => v.ToString("0.###", ic);
        (double x, double y) Pt(double r, double deg)
        {
            double a = deg * Math.PI / 180;
            return (cx + Math.Cos(a) * r, cy + Math.Sin(a) * r);
        }
        // The end point is computed at fromDeg+span, which is the same point as toDeg once span
        // has been wrapped. The outer arc uses sweep 1 and the inner arc returns with sweep 0,
        // which closes the band shape.
        var o1 = Pt(rOut, fromDeg); var o2 = Pt(rOut, fromDeg + span);
        var i2 = Pt(rIn, fromDeg + span); var i1 = Pt(rIn, fromDeg);
        return $"M{F(o1.x)} {F(o1.y)}A{F(rOut)} {F(rOut)} 0 {large} 1 {F(o2.x)} {F(o2.y)}" +
               $"L{F(i2.x)} {F(i2.y)}A{F(rIn)} {F(rIn)} 0 {large} 0 {F(i1.x)} {F(i1.y)}Z";
    }

    /// <summary>
    /// Returns a fragment to append to the stamp: the triangle outline plus one mark, all stroked
    /// in the given color.
    /// </summary>
    private static string IconSvg(Icon mark, string color)
    {
        var ic = CultureInfo.InvariantCulture;
        string N(double v) => v.ToString("0.##", ic);
        var sb = new StringBuilder(420);

        // 상단 삼각형 테두리 안에 상태 기호를 넣는다.
        sb.Append("<path d=\"").Append(Metrics.TrianglePath)
          .Append("\" fill=\"none\" stroke=\"").Append(color)
          .Append("\" stroke-width=\"").Append(N(Metrics.TriW))
          .Append("\" stroke-linejoin=\"round\"/>");

        // The Bang mark is a short vertical stroke plus a filled dot below it at y=37.8.
        sb.Append(mark switch
        {
            Icon.Check => $"<path d=\"{Metrics.CheckPath}\" fill=\"none\" stroke=\"{color}\" " +
                          $"stroke-width=\"{N(Metrics.MarkW)}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>",
            Icon.Cross => $"<path d=\"{Metrics.CrossPath}\" fill=\"none\" stroke=\"{color}\" " +
                          $"stroke-width=\"{N(Metrics.MarkW)}\" stroke-linecap=\"round\"/>",
            _ => $"<path d=\"{Metrics.BangPath}\" fill=\"none\" stroke=\"{color}\" " +
                 $"stroke-width=\"{N(Metrics.BangW)}\" stroke-linecap=\"round\"/>" +
                 $"<circle cx=\"50\" cy=\"{N(Metrics.BangDotY)}\" r=\"{N(Metrics.BangDotR)}\" fill=\"{color}\"/>",
        });
        return sb.ToString();
    }

    /// <summary>
    /// &amp; is replaced first so the entities added afterwards are not escaped a second time;
    /// attributes use double quotes, so those are escaped too.
    /// </summary>
    private static string Esc(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;")
        .Replace(">", "&gt;").Replace("\"", "&quot;");

    #endregion
}
