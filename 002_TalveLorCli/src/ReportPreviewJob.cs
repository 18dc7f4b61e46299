/*
 * Builds a made-up inspection result and renders it into a fresh folder under the data root: the
 * report HTML, a summary when one is produced, and a PDF when asked for. PreviewReport takes the
 * layout and PDF choice from the arguments, stamps the template onto the synthetic data, and
 * writes the files. SyntheticReport supplies a fixed system snapshot, a 30-minute warm-up curve,
 * stage outcomes and a soak window, then adds power-budget rows derived from that data.
 */
using TalveLor.Core;
using TalveLor.Core.Persistence;
using TalveLor.Core.Report;
using TalveLor.Core.Update;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>
    /// --preview-report [--layout classic|a4] [--pdf | --no-pdf]: 합성값으로 만든 성적서·요약본(--pdf 면 PDF 도)을
    /// 새 폴더에 쓰고 그 폴더를 알린다. 측정·관리자 권한·복사·보관은 하지 않는다.
    /// </summary>
    static int PreviewReport(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals("--layout", StringComparison.OrdinalIgnoreCase));
        var tpl = ReportTemplate.Default;
        // With no value after --layout, the classic theme is used. The raw value is then replaced
        // by SafeLayout, so the folder name and the renderer see that property's result, not the
        // typed text.
        tpl.Layout = i >= 0 && i + 1 < args.Length ? args[i + 1] : ReportTheme.Classic;
        tpl.Layout = tpl.SafeLayout;
        // --no-pdf wins when both flags are given; without --pdf no PDF is made at all.
        bool pdf = Has(args, "--pdf") && !Has(args, "--no-pdf");

        var d = SyntheticReport(DateTime.Now) with { Template = tpl };
        var dir = Path.Combine(Paths.DataRoot, "preview", $"{DateTime.Now:yyyyMMdd-HHmmss}-{tpl.Layout}");
        Directory.CreateDirectory(dir);
        var html = Path.Combine(dir, "report.html");
        File.WriteAllText(html, HtmlReport.Render(d));
        Console.WriteLine($"[보고서 미리보기(합성값)] 양식 {tpl.Layout} → {dir}");
        Console.WriteLine($"  성적서  {html}");
        // The summary file is written only when the renderer returns text; a null result just
        // leaves it out.
        if (SummaryHtml.Render(d, new SummaryOptions(true, true, true)) is { } summary)
        {
            var path = Path.Combine(dir, "summary.html");
            File.WriteAllText(path, summary);
            Console.WriteLine($"  요약본  {path}");
        }
        if (!pdf) return 0;
        var r = PdfExport.FromHtmlWithRetry(html);
        Console.WriteLine(r.Ok ? $"  PDF     {r.Path}" : $"  PDF 를 만들지 못했습니다 — {r.Reason}");
        // The exit code is 1 only when a PDF was requested and could not be made.
        return r.Ok ? 0 : 1;
    }

    /// <summary>미리보기용 합성 점검 한 번 — 30분 동안 온도·전력이 올라 평형에 이른 모양.</summary>
    internal static ReportData SyntheticReport(DateTime end)
    {
        // Sixty-one samples 30 s apart cover 0 to 1800 s, so the first sample falls on start and
        // the last exactly on end.
        var start = end.AddMinutes(-30);
        // 1 << 30 is 1,073,741,824 bytes, so 16 * GiB gives 16 GiB modules and 12 * GiB a 12 GiB
        // card.
        const ulong GiB = 1UL << 30;
        var sys = new SystemSnapshot(
            new CpuInfo("AMD Ryzen 7 7800X3D 8-Core Processor", "AuthenticAMD", "AM5", 8, 16, 5050),
            new BoardInfo("ASUS", "TUF GAMING B650-PLUS WIFI", "3024", new DateTime(2025, 3, 1), null),
            [
                new MemoryModule("DIMM_A2", "Samsung", "M323R2GA3DB0-CWM", 16 * GiB, 6000, 6000, null, "P0 CHANNEL A", MemoryModule.SmbiosDdr5),
                new MemoryModule("DIMM_B2", "Samsung", "M323R2GA3DB0-CWM", 16 * GiB, 6000, 6000, null, "P0 CHANNEL B", MemoryModule.SmbiosDdr5),
            ],
            [new GpuInfo("NVIDIA GeForce RTX 4070", "NVIDIA", 12 * GiB, "32.0.15.6094", @"PCI\VEN_10DE&DEV_2786")],
            [new StorageInfo("Samsung SSD 990 PRO 1TB", "", 1_000_204_886_016, "NVMe", "SSD")],
            [], end, MemorySlotsTotal: 4);
        var temps = Enumerable.Range(0, 61).Select(k =>
        {
            // rise is 0 at k=0, about 0.63 at k=8 and about 0.9995 at k=60. So the CPU goes from
            // 45 to near 82 °C, the GPU from 40 to near 71, CPU power from 40 to near 140 W, and
            // the CPU clock from 4800 down toward 4700 MHz.
            float rise = 1 - MathF.Exp(-k / 8f);
            float cpu = 45 + 37 * rise, gpu = 40 + 31 * rise;
            return new TempSample(start.AddSeconds(30 * k), cpu, gpu, 40 + 25 * rise,
                CpuW: 40 + 100 * rise, GpuW: 20 + 190 * rise, CpuMhz: 4800 - 100 * rise, GpuMem: gpu + 6,
                CoreSpread: 6, CpuCoreMax: cpu + 5, CpuFan: 900 + 700 * rise, GpuFan: 1000 + 700 * rise,
                GpuHot: gpu + 12, Chipset: 45 + 7 * rise);
        }).ToList();
        var conditions = new TestConditions(23, "DeepCool AK620", "Arctic MX-6", 3);
        // The soak window is the last ten minutes, from start plus 20 minutes to end.
        var d = new ReportData("PREVIEW-0001", "LUX-PREVIEW-0001", GradeProfile.For(CheckGrade.Standard), RunMode.Factory,
            start, end, "미리보기", AppVersion.Current.ToString(), Verdict.Passed, "모든 부품이 검사를 통과했습니다", sys,
            [
                new StageOutcome("PCIe 연결 확인", StageStatus.Passed, "그래픽카드 Gen4 x16"),
                new StageOutcome("CPU 부하", StageStatus.Passed, "16스레드 10분 — 계산 오류 없음"),
                new StageOutcome("메모리 패턴", StageStatus.Passed, "28GB 쓰고 읽기 — 오류 없음"),
                new StageOutcome("그래픽 부하", StageStatus.Passed, "10분 — 화면 오류 없음"),
                new StageOutcome("CPU·그래픽 동시 부하", StageStatus.Passed, "10분 — 열평형 도달"),
                new StageOutcome("재부팅·절전", StageStatus.Skipped, "이 등급에서는 하지 않습니다"),
            ],
            [], temps, 0, 0, [], true, Soak: (start.AddMinutes(20), end), Conditions: conditions);
        // The power rows read d's peak power and the conditions' fan count and liquid-cooler flag,
        // so they are added by a with-copy once d exists.
        return d with
        {
            PowerItems = PowerBudgetBuilder.Build(sys, d.PeakPowerW, null, conditions.CaseFanCount, conditions.IsLiquidCooler),
            PowerNotCounted = PowerBudgetBuilder.NotCounted(conditions.CaseFanCount, conditions.IsLiquidCooler),
        };
    }
}
