/*
 * Builds one HTML fragment: an inline SVG of a motherboard layout, followed by a numbered legend
 * table. Render draws fixed-coordinate boxes inside the viewBox. The CPU, chipset, both PCIe rows
 * and the power supply are always drawn; memory slots, M.2 drives and drive bays depend on the
 * scan data. Parts backed by scan data also get a numbered callout through the local Mark helper.
 * Mark appends to the legend list in call order, so callout numbers follow drawing order. The Css
 * constant styles the table, the warn rows and the number badges.
 */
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
    /// ViewBox size; every coordinate below is in these units.
    /// </summary>
    private const int W = 720, H = 420;

    /// <summary>
    /// The board spans x 40 to 560, so the drive bays and power supply at x=600 sit outside its
    /// outline.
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
    /// Both PCIe rows are drawn 22 units high using a literal in Render.
    /// </summary>
    private const int X16Y = 300, X1Y = 346;

    // 드라이브 베이 — 600,60 92×34, 세로 40 간격.
    private const int BayX = 600, BayW = 92, BayY0 = 60, BayH = 34, BayPitch = 40;

    // 전원 공급 장치 — 600,296 92×84.
    private const int PsuX = 600, PsuY = 296, PsuW = 92, PsuH = 84;

    // 기본 색 — sample.
    private const string Ink = "#1F1E1C", Ink2 = "#504C46", Ink3 = "#6F6A62";
    private const string Line = "#B9B3AA", Soft = "#E7E4DE";
    /// <summary>
    /// Ac fills occupied memory slots; Bad and BadSoft mark degraded PCIe cards in the drawing.
    /// </summary>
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

    /// <summary>
    /// 보드 배치도 SVG 와 번호별 범례 표. 스캔이 찾은 것만 그린다 — CPU, 메모리 슬롯(빈 칸은 점선), NVMe 는 M.2 자리,
    /// 그 밖의 내장 드라이브는 베이, 카드는 PCIe 자리. 최대보다 좁거나 느리게 붙은 카드는 빨갛게 칠하고 범례에도 표시한다.
    /// </summary>
    internal static string Render(SystemSnapshot s, IReadOnlyList<PcieLink> links)
    {
        // Row numbers come from legend.Count+1, so the order of Mark calls fixes the numbering.
        var legend = new List<LegendRow>();
        var g = new System.Text.StringBuilder();
        // The board caption is manufacturer and product joined by a space and trimmed; it is empty
        // if both are empty.
        g.Append($"<svg viewBox=\"0 0 {W} {H}\" xmlns=\"http://www.w3.org/2000/svg\" role=\"img\" aria-label=\"메인보드 배치도\" font-family=\"sans-serif\">")
         .Append(Rect(BoardX, BoardY, BoardW, BoardH, 10, AcSoft, Line, 1.2))
         .Append(Label(BoardX + BoardW / 2.0, BoardY + 14, (s.Board.Manufacturer + " " + s.Board.Product).Trim(), Ink3));
        // The row is added before Callout runs, so legend.Count equals the new row's number. The
        // badge sits on the part's top-left corner.
        void Mark(double x, double y, string part, string where, string what, bool warn = false)
        {
            legend.Add(new LegendRow(legend.Count + 1, part, where, what, warn));
            g.Append(Callout(x, y, legend.Count));
        }

        g.Append(Rect(CpuX, CpuY, CpuS, CpuS, 6, "#fff", Ink, 1.5))
         .Append(Label(CpuX + CpuS / 2.0, CpuY + CpuS / 2.0 + 3, HtmlReport.Trim(HtmlReport.CpuShortName(s.Cpu.Name), 16), Ink));
        Mark(CpuX, CpuY, "CPU", "소켓", s.Cpu.Name);

        // Slots to the right of x = M2X would run into the M.2 column, so at most five are drawn.
        var cells = SlotPlacement.Plan(s.Memory, s.MemorySlotsTotal, SlotLabels.For(s.Memory)).Cells
            .Take((M2X - RamX0) / RamPitch).ToList();
        // Slot i sits at x=250+26i. The fifth slot starts at 354 and ends at 370, short of the M.2
        // column at 390.
        for (int i = 0; i < cells.Count; i++)
        {
            double x = RamX0 + i * RamPitch;
            // A cell counts as filled when a module was mapped to it; empty cells are white with a
            // dashed outline.
            bool filled = cells[i].ModuleIndex is not null;
            g.Append(Rect(x, RamY, RamW, RamH, 3, filled ? Ac : "#fff", filled ? Ac : Line, 1, dashed: !filled))
             .Append(Label(x + RamW / 2.0, RamY + RamH + 12, HtmlReport.Trim(cells[i].Label, 4), Ink2));
        }
        // The memory callout appears only when modules exist. Its location lists only the labels
        // of drawn cells, so a module mapped beyond the fifth cell is not named.
        if (s.Memory.Count > 0)
            Mark(RamX0, RamY, "메모리", string.Join(" · ", cells.Where(c => c.ModuleIndex is not null).Select(c => c.Label)),
                Bench.MemoryTheory.Describe(s.Memory));

        // External disks never appear in the drawing.
        var internalDisks = s.Storage.Where(d => !d.IsExternal).ToList();
        // Matches NVMe disks case-insensitively and keeps at most four, at y=96, 136, 176 and 216.
        // The last one ends at 238.
        var nvme = internalDisks.Where(d => string.Equals(d.BusType, "NVMe", StringComparison.OrdinalIgnoreCase)).Take(4).ToList();
        for (int i = 0; i < nvme.Count; i++)
        {
            int y = M2Y0 + i * M2Pitch;
            g.Append(Rect(M2X, y, M2W, M2H, 3, "#fff", Ink2, 1))
             .Append(Label(M2X + M2W / 2.0, y + M2H / 2.0 + 3, HtmlReport.Trim(nvme[i].Model, 26), Ink));
            Mark(M2X, y, "저장장치", "M.2", $"{nvme[i].Model} · {nvme[i].SizeGb:0}GB");
        }
        // Takes the remaining internal disks, capped at (296-60)/40=5 by integer division, so the
        // last bay at y=220 ends at 254, above the power supply at 296. LINQ Except also drops
        // repeated entries.
        var bays = internalDisks.Except(nvme).Take((PsuY - BayY0) / BayPitch).ToList();
        for (int i = 0; i < bays.Count; i++)
        {
            int y = BayY0 + i * BayPitch;
            g.Append(Rect(BayX, y, BayW, BayH, 4, "#fff", Ink2, 1))
             .Append(Label(BayX + BayW / 2.0, y + BayH / 2.0 + 3, HtmlReport.Trim(bays[i].Model, 16), Ink));
            Mark(BayX, y, "저장장치", $"베이 · {bays[i].BusType}", $"{bays[i].Model} · {bays[i].SizeGb:0}GB");
        }

        // The chipset box is drawn without a callout or legend row.
        g.Append(Rect(ChipX, ChipY, ChipS, ChipS, 4, Soft, Ink3, 1))
         .Append(Label(ChipX + ChipS / 2.0, ChipY + ChipS / 2.0 + 3, "칩셋", Ink2));

        // The graphics card takes the x16 row; the next card, if any, the x1 row.
        var cards = PcieSlotMap.OnePerCard(links)
            .OrderByDescending(l => s.Gpus.Any(x => string.Equals(x.Name, l.Device, StringComparison.OrdinalIgnoreCase)))
            .Take(2).ToList();
        // Because the cards were ordered by a bool, descending, devices named like a known GPU
        // come first. The stable sort keeps the original order otherwise, so card 0 takes y=300
        // and card 1 takes y=346.
        int[] rows = [X16Y, X1Y];
        for (int i = 0; i < rows.Length; i++)
        {
            // A row with no card is drawn as a dashed empty slot and gets no legend entry.
            if (i >= cards.Count)
            {
                g.Append(Rect(PcieX, rows[i], PcieW, 22, 3, "#fff", Line, 1, dashed: true));
                continue;
            }
            var l = cards[i];
            // A warned card gets a red fill, a thicker stroke, red text, and a legend row with the
            // warn class.
            bool warn = l.WidthDegraded || l.SpeedBelowMax;
            string name = GpuNaming.DisplayFor(s.Gpus, l.Device);
            g.Append(Rect(PcieX, rows[i], PcieW, 22, 3, warn ? BadSoft : "#fff", warn ? Bad : Ink2, warn ? 1.5 : 1))
             .Append(Label(PcieX + PcieW / 2.0, rows[i] + 14, HtmlReport.Trim(name, 40) + " · " + l.Describe(), warn ? Bad : Ink));
            Mark(PcieX, rows[i], "확장 카드", "PCIe", $"{name} · {l.Describe()}", warn);
        }

        // The power supply is always drawn dashed, with two centered captions 12 units apart and
        // no callout.
        g.Append(Rect(PsuX, PsuY, PsuW, PsuH, 6, Soft, Ink3, 1, dashed: true))
         .Append(Label(PsuX + PsuW / 2.0, PsuY + PsuH / 2.0, "파워", Ink2))
         .Append(Label(PsuX + PsuW / 2.0, PsuY + PsuH / 2.0 + 12, "(통신 없음)", Ink3))
         .Append("</svg>");

        // The legend follows the SVG. The Part, Where and What texts are escaped; the numeric No
        // is written as is.
        g.Append("<table class=\"diaglegend\"><thead><tr><th>번호</th><th>부품</th><th>자리</th><th>내용</th></tr></thead><tbody>");
        foreach (var r in legend)
            g.Append(r.Warn ? "<tr class=\"warn\">" : "<tr>").Append("<td><span class=\"dnum\">").Append(r.No)
             .Append("</span></td><td class=\"part\">").Append(SvgPlot.Esc(r.Part)).Append("</td><td>").Append(SvgPlot.Esc(r.Where))
             .Append("</td><td>").Append(SvgPlot.Esc(r.What)).Append("</td></tr>");
        return g.Append("</tbody></table>").ToString();
    }

    // ---------- 내부 요소 ----------

    private static string Rect(double x, double y, double w, double h, double rx, string fill, string stroke, double sw, bool dashed = false, double opacity = 1) =>
        $"<rect x=\"{F(x)}\" y=\"{F(y)}\" width=\"{F(w)}\" height=\"{F(h)}\" rx=\"{F(rx)}\" fill=\"{fill}\" stroke=\"{stroke}\" stroke-width=\"{F(sw)}\"" +
        (dashed ? " stroke-dasharray=\"3 3\"" : "") + (opacity < 1 ? " opacity=\"" + F(opacity) + "\"" : "") + "/>";

    private static string Circle(double cx, double cy, double r, string fill, string stroke, double sw) =>
        $"<circle cx=\"{F(cx)}\" cy=\"{F(cy)}\" r=\"{F(r)}\" fill=\"{fill}\" stroke=\"{stroke}\" stroke-width=\"{F(sw)}\"/>";

    /// <summary>
    /// Adding 3.5 to the text baseline centres the 10px number inside the radius-9 badge.
    /// </summary>
    private static string Callout(double x, double y, int n) =>
        $"<circle cx=\"{F(x)}\" cy=\"{F(y)}\" r=\"9\" fill=\"{Ink}\"/><text x=\"{F(x)}\" y=\"{F(y + 3.5)}\" font-size=\"10\" font-weight=\"700\" fill=\"#fff\" text-anchor=\"middle\">{n}</text>";

    /// <summary>
    /// Text is escaped and centred horizontally on x, and y is the text baseline.
    /// </summary>
    private static string Label(double x, double y, string t, string fill) =>
        $"<text x=\"{F(x)}\" y=\"{F(y)}\" font-size=\"9\" fill=\"{fill}\" text-anchor=\"middle\">{SvgPlot.Esc(t)}</text>";

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator in SVG attributes, and whole numbers
    /// lose the fraction: 300.0 becomes "300".
    /// </summary>
    private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>중심·반지름·각도(도)로 원 위의 한 점을 구한다.</summary>
    private static (double X, double Y) Pt(double cx, double cy, double r, double deg)
    {
        double rad = deg * Math.PI / 180;
        return (cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }
}
