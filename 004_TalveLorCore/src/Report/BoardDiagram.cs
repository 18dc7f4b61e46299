using System.Globalization;

namespace TalveLor.Core.Report;

/// <summary>
/// 보고서 Conclusion 줄 아래 들어가는 메인보드 배치도 — <b>수집된 사실만</b>에서만 만든다.
/// 틀은 style/diagram-sample.svg의 시안을 따른다. PV-39, v13.
/// </summary>
internal static class BoardDiagram
{
    /// <summary>범례 표 한 줄.</summary>
    public sealed record LegendRow(int No, string Part, string Where, string What, bool Warn = false);

    /// <summary>
    /// The canvas is 720×420. The board occupies x 40 to 560, leaving the right strip from x 600
    /// for the drive bays and power supply, which sit outside the board.
    /// </summary>
    private const int W = 720, H = 420;

    /// <summary>
    /// The board spans y 40 to 380. The lower PCIe slot ends at 346+22 = 368, and the power supply
    /// ends at 296+84 = 380, level with the board's bottom edge.
    /// </summary>
    private const int BoardX = 40, BoardY = 40, BoardW = 520, BoardH = 340;

    // CPU 패키지 — 120,80 92×92.
    private const int CpuX = 120, CpuY = 80, CpuS = 92;

    // 메모리 슬롯 — x=250부터 26 간격, y=62 16×146.
    private const int RamX0 = 250, RamY = 62, RamW = 16, RamH = 146, RamPitch = 26;

    // M.2 슬롯 — 390,96 150×22, 세로 40.
    private const int M2X = 390, M2W = 150, M2H = 22, M2Y0 = 96, M2Pitch = 40;

    // 칩 — 300,262 36×36.
    private const int ChipX = 300, ChipY = 262, ChipS = 36;

    // PCIe 슬롯 — 100,300 380×22 와 100,346 380×22.
    private const int PcieX = 100, PcieW = 380;
    /// <summary>
    /// The two PCIe rows are 46 apart. With a height of 22 that leaves a 24 gap between them.
    /// </summary>
    private const int X16Y = 300, X1Y = 346;

    // 드라이브 베이 — 600,60 92×34, 세로 40 간격.
    private const int BayX = 600, BayW = 92, BayY0 = 60, BayH = 34, BayPitch = 40;

    // 전원 공급 장치 — 600,296 92×84.
    private const int PsuX = 600, PsuY = 296, PsuW = 92, PsuH = 84;

    // 기본 색 — sample.
    private const string Ink = "#1F1E1C", Ink2 = "#504C46", Ink3 = "#6F6A62";
    /// <summary>
    /// These colors repeat the values of the sample; Bad matches the .warn row color in Css.
    /// </summary>
    private const string Line = "#B9B3AA", Soft = "#E7E4DE";
    private const string Ac = "#0E8A7E", AcSoft = "#EEF6F5";
    private const string Bad = "#A32020", BadSoft = "#FAE9E9";

    /// <summary>배치도 전용 색·표 CSS — sample의 속성을 그대로 여기에만 녹인다.</summary>
    internal const string Css =
        ".diaglegend{width:100%;border-collapse:collapse;font-size:12.5px;margin-top:8px}\r\n" +
        ".diaglegend th{font-size:10.5px;color:var(--ink3);text-align:left;padding:5px 8px;border-bottom:1px solid var(--bd)}\r\n" +
        ".diaglegend td{padding:5px 8px;border-bottom:1px solid var(--bd);vertical-align:top}\r\n" +
        ".diaglegend td.part{font-weight:700;white-space:nowrap}\r\n" +
        ".diaglegend tr.warn td{color:#A32020}\r\n" +
        ".dnum{display:inline-block;width:18px;height:18px;border-radius:50%;background:var(--ink);color:#fff;" +
        "font:700 10px/18px Consolas,ui-monospace,monospace;text-align:center}";

    // ---------- 내부 요소 ----------

    private static string Rect(double x, double y, double w, double h, double rx, string fill, string stroke, double sw, bool dashed = false, double opacity = 1) =>
        $"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"{F(rx)}\" fill=\"{fill}\" stroke=\"{stroke}\" stroke-width=\"{F(sw)}\"" +
        (dashed ? " stroke-dasharray=\"3 3\"" : "") + (opacity < 1 ? " opacity=\"" + F(opacity) + "\"" : "") + "/>";

    private static string Circle(double cx, double cy, double r, string fill, string stroke, double sw) =>
        $"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"{F(r)}\" fill=\"{fill}\" stroke=\"{stroke}\" stroke-width=\"{F(sw)}\"/>";

    /// <summary>
    /// The text is lowered by 3.5 so that a 10px digit sits visually centred in the r=9 badge.
    /// </summary>
    private static string Callout(double x, double y, int n) =>
        $"<circle cx=\"{F(x)}\" cy=\"{F(y)}\" r=\"9\" fill=\"{Ink}\"/><text x=\"{F(x)}\" y=\"{F(y + 3.5)}\" font-size=\"10\" font-weight=\"700\" fill=\"#fff\" text-anchor=\"middle\">{n}</text>";

    /// <summary>
    /// The text goes through SvgPlot.Esc so that part names with &lt; or &amp; do not break the SVG
    /// markup.
    /// </summary>
    private static string Label(double x, double y, string t, string fill) =>
        $"<text x=\"{F(x)}\" y=\"{F(y)}\" font-size=\"9\" fill=\"{fill}\" text-anchor=\"middle\">{SvgPlot.Esc(t)}</text>";

    /// <summary>
    /// Invariant culture keeps the decimal point as "." in every locale. The format allows at most
    /// one decimal, for example 12.25 becomes "12.3".
    /// </summary>
    private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>중심·반지름·각도(도)로 원 위의 한 점을 구한다.</summary>
    private static (double X, double Y) Pt(double cx, double cy, double r, double deg)
    {
        double rad = deg * Math.PI / 180;
        // Angles are in degrees and run clockwise on screen, because SVG's y axis points down.
        return (cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }
}
