/*
 * Three jobs print what this machine reports. One lists graphics adapters with a verdict on
 * whether the first GPU's name can be believed. One builds a serial ledger, merges in the newest
 * saved ledger and saves it. One lists software-integrity findings under the current rule pack.
 * Each returns 0, even when nothing is found or the state cannot be read.
 */
using TalveLor.Core;
using TalveLor.Core.Bench;
using TalveLor.Core.Engines;
using TalveLor.Core.Security;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>--gpus: 그래픽 어댑터 목록.</summary>
    static int ListGpus()
    {
        var adapters = GpuAdapters.List();
        Console.WriteLine($"[그래픽 어댑터] {adapters.Count}개");
        if (adapters.Count == 0)
            Console.WriteLine("  Direct3D 어댑터를 찾지 못했습니다 (알 수 없음).");
        foreach (var a in adapters)
            Console.WriteLine($"  #{a.Index} {a.Name} — {a.Describe()}");
        // With no adapter in the scan there is no name to judge.
        var sys = SystemScanner.Scan();
        // The trust verdict needs a scanned GPU, and the scan can find none even when Direct3D
        // listed adapters above.
        if (sys.Gpus.Count == 0) return 0;
        // The judgment also draws on the serial folder. When it passes, only the first scanned
        // GPU's name is printed.
        var trust = GpuNameTrust.JudgeNow(sys, Paths.Serials);
        if (trust.Trusted) Ok($"그래픽카드 이름을 믿을 수 있습니다 — {sys.Gpus[0].DisplayName}");
        else Warn(trust.Why);
        return 0;
    }

    /// <summary>--serials: 이 PC 의 시리얼 대장 — 저장해 둔 최근 판과 합쳐 Paths.Serials 에 남긴다.</summary>
    static int ShowSerials()
    {
        var dir = Paths.Serials;
        Directory.CreateDirectory(dir);
        // The case number holds only today's date, so every run on the same day writes the same
        // file name.
        var caseNo = DocumentNumber.SafeFileName($"LUX-{DateTime.Now:yyMMdd}");
        var path = Path.Combine(dir, caseNo + ".json");
        var sheet = SerialSheet.FromScan(SystemScanner.Scan(), caseNo);
        // The newest .json by write time is merged in. On a second run the same day, that is the
        // very file about to be overwritten.
        var prior = Directory.GetFiles(dir, "*.json").OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
        if (prior is not null && SerialSheet.Load(prior) is { } saved) sheet.MergeFrom(saved);
        sheet.Save(path);

        Console.WriteLine($"[시리얼 대장] {sheet.Serial}");
        foreach (var p in sheet.Parts)
        {
            var model = string.IsNullOrWhiteSpace(p.Model) ? "(모델 알 수 없음)" : p.Model;
            var serial = p.Filled ? p.Serial : "—";
            Console.WriteLine($"  {p.Label,-8} {model}  {serial}  [{p.SourceLabel}]");
        }
        Console.WriteLine();
        Console.WriteLine(sheet.Pending.Count == 0
            ? "  채울 항목이 없습니다."
            : "  남은 항목: " + string.Join(" · ", sheet.Pending.Select(p => p.Label)));
        foreach (var problem in sheet.Validate()) Warn(problem);
        Console.WriteLine($"  저장: {path}");
        return 0;
    }

    /// <summary>--security: 소프트웨어 상태(백신·정품 인증·부팅 보호·hosts·자동 실행).</summary>
    static int CheckSecurity()
    {
        var report = SoftwareIntegrity.Read(RulePackStore.Current());
        Console.WriteLine($"[소프트웨어 상태] 규칙 {report.RulePackVersion}");
        // Even when the state cannot be read, the job still exits 0 after saying why.
        if (!report.Ok)
        {
            Console.WriteLine($"  확인하지 못했습니다 — {report.Unavailable}");
            return 0;
        }
        foreach (var f in report.Findings)
            Console.WriteLine($"  {(f.Level == FindingLevel.Ok ? "OK  " : f.Level == FindingLevel.Note ? "NOTE" : "??  ")} {f.What}: {f.Detail}");
        Console.WriteLine($"  참고 {report.NoteCount}건 · 확인 못 함 {report.UnknownCount}건");
        return 0;
    }
}
