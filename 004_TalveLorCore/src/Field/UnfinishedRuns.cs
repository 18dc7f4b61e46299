using System.Text.Json;
using TalveLor.Core.Persistence;
using TalveLor.Core.Report;

namespace TalveLor.Core.Field;

/// <summary>
/// 끝맺지 못한 검사 폴더를 현장 리포트로 대기시킨다. 사용자가 창을 닫았거나 Windows 세션이 끝난 검사에는
/// 표시를 남겨, 다음 시작이 까닭을 안다.
/// </summary>
public static class UnfinishedRuns
{
    private const string ClosedByUserFile = "closed-by-user";
    private const string SessionEndedFile = "session-ended";
    private const string SweptFile = "swept";

    /// <summary>지금 돌고 있는 검사의 폴더 — 쓸어 담지 않는다.</summary>
    public static string? ActiveRunDir { get; set; }

    /// <summary>사용자가 검사 중에 창을 닫았다 — 리포트로 보내지 않는다.</summary>
    public static void MarkClosedByUser(string runDir) => Mark(runDir, ClosedByUserFile);

    /// <summary>로그오프·종료로 Windows 세션이 끝났다 — 고장이 아니라 그 까닭으로 보낸다.</summary>
    public static void MarkSessionEnded(string runDir) => Mark(runDir, SessionEndedFile);

    /// <summary>
    /// <paramref name="withinDays"/>일 안에 멈춘 검사 가운데 아직 보내지 않은 것을 <paramref name="outboxDir"/>에
    /// 대기시킨다. 이벤트 로그가 까닭을 증명하면 다음 시작 화면에 보일 알림(<see cref="DeathNotice"/>)도 남긴다.
    /// </summary>
    public static void SweepInto(string runsRoot, string outboxDir, string appVersion, string osVersion,
        DateTime? now = null, int withinDays = 5, Func<DateTime, DeathFacts>? readEvidence = null)
    {
        if (!Directory.Exists(runsRoot)) return;
        var since = (now ?? DateTime.Now).AddDays(-withinDays);
        foreach (var dir in Directory.EnumerateDirectories(runsRoot))
        {
            // Only a run that stopped inside a stage is unfinished; one waiting for its planned
            // reboot belongs to CheckSession.Decide.
            if (SamePath(dir, ActiveRunDir) || Has(dir, SweptFile)) continue;
            if (CheckJournal.Load(dir) is not { RebootExpected: false, Current: { } stage } state
                || state.LastHeartbeat < since) continue;
            if (!Has(dir, ClosedByUserFile))
                Queue(runsRoot, dir, state, stage, outboxDir, appVersion, osVersion, readEvidence ?? DeathEvidenceReader.Read);
            Mark(dir, SweptFile);
        }
    }

    private static void Queue(string runsRoot, string dir, JournalState state, StageRecord stage, string outboxDir,
        string appVersion, string osVersion, Func<DateTime, DeathFacts> readEvidence)
    {
        var samples = ReadSamples(dir);
        var sign = Has(dir, SessionEndedFile) ? null
            : DeathEvidence.Classify(readEvidence(state.LastHeartbeat - DeathEvidence.AppCrashBefore), state.LastHeartbeat);
        var report = new FieldReport
        {
            AppVersion = appVersion,
            OsVersion = osVersion,
            Grade = state.Grade,
            At = state.LastHeartbeat.ToString("yyyy-MM-dd HH:mm:ss"),
            AbortedWhy = Has(dir, SessionEndedFile) ? "Windows 세션이 끝나(로그오프·종료) 검사가 끊겼습니다"
                : sign is not null ? DeathEvidence.Why(sign)
                : $"검사가 「{stage.Title}」 단계에서 끝나지 않은 채 멈췄습니다 — 까닭은 기록에 남지 않았습니다",
        };
        RunFolder.Attach(report, dir);
        report.AddLog(CheckJournal.TailRunLog(dir, FieldReport.MaxLogLines));
        report.AddTimeline(samples, state.StartedAt);
        report.NoteUnreadFiles(dir);
        try { FieldReportQueue.Enqueue(outboxDir, report); }
        catch (ArgumentException) { /* Enqueue refuses a report carrying personal data. */ }

        if (sign is not null)
            DeathNotice.Save(runsRoot, DeathNotice.From(sign.Kind, sign.At, stage.Title,
                samples.LastOrDefault()?.Cpu, samples.LastOrDefault()?.GpuW));
    }

    private static List<TempSample> ReadSamples(string dir)
    {
        var list = new List<TempSample>();
        var path = Path.Combine(dir, "temps.jsonl");
        if (!File.Exists(path)) return list;
        foreach (var line in AtomicFile.ReadAllLinesShared(path))
        {
            // A line cut short by the crash is skipped.
            try { if (JsonSerializer.Deserialize<TempSample>(line) is { } s) list.Add(s); }
            catch (JsonException) { }
        }
        return list;
    }

    private static void Mark(string runDir, string file)
    {
        try { File.WriteAllText(Path.Combine(runDir, file), DateTime.Now.ToString("O")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static bool Has(string runDir, string file) => File.Exists(Path.Combine(runDir, file));

    private static bool SamePath(string a, string? b) =>
        b is not null && string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
}
