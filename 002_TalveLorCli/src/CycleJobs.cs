using TalveLor.Core;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Storage;

namespace TalveLor.Cli;

partial class Program
{
    private const string PowerStage = "power";

    /// <summary>
    /// --cycle-test·--sleep-only (·--resumed): 부하 없이 재부팅·절전 사이클만 도는 검사 세션.
    /// 재부팅 뒤 자동 시작으로 뜨면 기록된 세션을 이어 끝까지 간다.
    /// </summary>
    static int CycleTest(string[] args)
    {
        // The reboot cycle belongs to the shop certification, whose grade is also the settings' default.
        var grade = GradeProfile.For(GradeProfile.ParseGrade(StrArg(args, "--grade")) ?? CheckGrade.Certified);
        grade = Has(args, "--sleep-only")
            ? grade with { RebootCycle = false, SleepCycle = true }
            : GradeProfile.WithOptIn(grade with { RebootCycle = true }, Has(args, "--with-sleep"));

        SensorHub? hub = null;
        try { hub = new SensorHub(); }
        catch (Exception e) when (e is InvalidOperationException or System.Management.ManagementException) { }
        using (hub)
        {
            var now = DateTime.Now;
            bool byResume = AutoStart.StartedByResume(args);
            var start = CheckSession.Decide(Paths.Runs, now, () => new JournalState
            {
                Serial = DocumentNumber.For(null, now),
                Grade = grade.DisplayName,
                GradeKey = grade.Grade.ToString(),
                StartedAt = now,
                IdleTempBaseline = CpuPeakTemp(hub),
                Stages = [new StageRecord { Id = PowerStage, Title = "재부팅·절전 사이클" }],
            }, AutoStart.ClearResume, byResume, CheckSession.BootedAt(now));

            Console.WriteLine($"[재부팅·절전 검사] {grade.DisplayName} — 부하 검사 없이 전원 사이클만");
            if (CheckSession.ShouldQuitSilently(start, byResume))
            {
                // Started by the resume entry with nothing to continue: no new check is begun.
                Warn("이어 갈 검사가 없어 끝냅니다" + (start.Refused is { } why ? " — " + why : ""));
                return 0;
            }
            var journal = CheckSession.Open(start);
            Console.WriteLine($"  기록: {start.Directory}");
            if (start.Resumed)
                Ok($"재부팅 {journal.State.BootCount}회 뒤 이어받았습니다 — 시리얼 {journal.State.Serial}");
            if (start.Refused is { } refused)
                Warn(refused);
            if (start.AutoStartFailed)
                Warn(CheckSession.AutoStartFailedMessage);

            journal.BeginStage(PowerStage);
            var outcome = new RunOutcome(Completed: true, LoadWasRun: false, "부하 검사 없이 전원 사이클만 확인했습니다",
                Findings: [], Temps: [], Unmeasured: []);
            var result = RunPowerCycle(journal, grade, args, outcome);
            journal.EndStage(PowerStage, result.Result == CycleResult.Done ? StageStatus.Passed : StageStatus.Skipped, result.Note);
            journal.Log("INFO", "cycle", "전원 사이클 검사 끝 — " + result.Note);
            journal.Close();

            Console.WriteLine();
            if (result.MustDisclose) Warn("결과: " + result.Note);
            else Ok("결과: " + result.Note);
            RunFinish(FinishFrom(args), journal.State.IdleTempBaseline, hub);
        }
        return 0;
    }

    /// <summary>
    /// --finish-reboot·--finish-shutdown·--finish-uninstall: 검사(또는 --cycle-test)가 끝났을 때의 뒤처리 —
    /// 전원을 고르면 검사 전 온도(<paramref name="baselineC"/>)까지 식힌 뒤 삭제 예약·재시작·종료.
    /// </summary>
    internal static void RunFinish(FinishActions finish, double? baselineC, SensorHub? hub)
    {
        if (!finish.Uninstall && !finish.WantsPower) return;
        Console.WriteLine();
        Console.WriteLine("[뒤처리]");
        FinishRunner.RunAsync(finish, baselineC, () => CpuPeakTemp(hub),
            (level, msg) => { if (level == "WARN") Warn(msg); else Ok(msg); }).GetAwaiter().GetResult();
    }

    /// <summary>명령줄이 고른 뒤처리 — --no-pdf, --finish-uninstall, --finish-reboot·--finish-shutdown.</summary>
    internal static FinishActions FinishFrom(string[] args) => new(
        PdfReport: !Has(args, "--no-pdf"),
        Uninstall: Has(args, "--finish-uninstall"),
        Power: Has(args, "--finish-reboot") ? FinishPower.Reboot
            : Has(args, "--finish-shutdown") ? FinishPower.Shutdown : FinishPower.None);

    /// <summary>--ready: 재부팅·절전 검사를 걸어 두고 자리를 비워도 되는지 사전 점검. 막는 항목이 있으면 1.</summary>
    static int ShowReadiness()
    {
        var checks = CertifiedReadiness.Check(Environment.ProcessPath ?? "", Paths.Runs);
        Console.WriteLine("[사전 점검] 재부팅 뒤에도 검사가 이어지는지");
        foreach (var c in checks)
        {
            var line = $"{c.Item}: {c.Detail}" + (c.Blocking ? "" : " (참고)");
            if (c.Ok) Ok(line); else Warn(line);
        }
        bool canStart = CertifiedReadiness.CanStart(checks);
        Console.WriteLine();
        Console.WriteLine(canStart ? "  시작할 수 있습니다." : "  막는 항목이 있어 시작할 수 없습니다.");
        return canStart ? 0 : 1;
    }

    /// <summary>--probe-elevation 표식파일: 사전 점검이 작업 스케줄러로 띄운 시험 실행 — 권한을 표식 파일에 적고 끝낸다.</summary>
    static int ProbeElevation(string[] args)
    {
        var marker = StrArg(args, "--probe-elevation");
        if (marker.Length == 0) return 2;
        File.WriteAllText(marker, IsAdministrator() ? "ELEVATED" : "LIMITED");
        return 0;
    }

    /// <summary>--cleanup: 끊긴 검사가 남긴 자동 재시작 등록·바꿔 둔 자동 로그인·쓰기 검사 임시 파일을 치운다.</summary>
    static int Cleanup()
    {
        Console.WriteLine("[정리] 끊긴 검사가 남긴 것");
        Ok(AutoStart.ClearResume() ? "자동 재시작 등록을 지웠습니다" : "자동 재시작 등록은 없습니다");

        var (dir, state) = CheckSession.FindLatest(Paths.Runs);
        // Only a journal that records an auto-logon it switched on is reopened, so no other journal is rewritten.
        if (dir is not null && state?.AutoLogon is { WeSet: true })
        {
            if (AutoLogonSwitch.Restore(new CheckJournal(dir, state))) Ok("검사 동안 켜 둔 자동 로그인을 원래대로 되돌렸습니다");
            else Warn($"자동 로그인을 되돌리지 못했습니다 — {Path.Combine(dir, "run.log")}");
        }
        else Ok("검사가 바꿔 둔 자동 로그인은 없습니다");

        var roots = DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed)
            .SelectMany(d => TempFileJanitor.LikelyRoots(d.RootDirectory.FullName));
        var swept = TempFileJanitor.SweepAll(roots);
        if (swept.Failed > 0) Warn(swept.Note!);
        else Ok(swept.Note ?? "남은 쓰기 검사 임시 파일은 없습니다");
        return 0;
    }
}
