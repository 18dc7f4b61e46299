/*
 * Checks the reboot and sleep cycle jobs and the power-cycle runner. Directory-on-PATH commands
 * log each call to a per-test file and keep scheduled tasks as files. Jobs that reboot or relaunch
 * run in a child process of the built console through `Child`, and the rest run in-process through
 * `ConsoleRun`. `LeaveJournalBeforeReboot` and `RebootedOnce` rewrite a journal so it looks
 * written before the current boot, which lets a later `--resumed` run carry the session on. Each
 * test gets its own temp folder through the constructor, which also sets the environment variables
 * the commands and the data home read.
 */
using System.Diagnostics;
using System.Text.Json;
using TalveLor.Cli;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;

namespace TalveLor.Tests;

/// <summary>
/// The reboot and sleep cycle jobs, with stubs/bin on PATH: the stand-ins record what they were asked in a
/// temp folder of this class, and the stand-in schtasks.exe keeps its tasks there.
/// </summary>
[Collection("console")]
public class CycleJobTests
{
    /// <summary>
    /// Found once per process by walking up from the test output folder.
    /// </summary>
    private static readonly string StubBin = FindStubBin();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own log and task folder.
    /// </summary>
    private readonly string _tmp = Directory.CreateTempSubdirectory("talvelor-cycle-").FullName;
    private string Tasks => Path.Combine(_tmp, "tasks");
    /// <summary>
    /// Empty when nothing has been called yet, so `Contains` checks fail cleanly instead of
    /// throwing.
    /// </summary>
    private string Asked => File.Exists(Path.Combine(_tmp, "stub.log")) ? File.ReadAllText(Path.Combine(_tmp, "stub.log")) : "";

    public CycleJobTests()
    {
        Environment.SetEnvironmentVariable("TALVELOR_STUB_LOG", Path.Combine(_tmp, "stub.log"));
        Environment.SetEnvironmentVariable("TALVELOR_STUB_TASKS", Tasks);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ConsoleRun.DataHome);
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepends the commands folder only once, however many instances run.
        if (!path.Split(Path.PathSeparator).Contains(StubBin))
            Environment.SetEnvironmentVariable("PATH", StubBin + Path.PathSeparator + path);
    }

    private static string FindStubBin()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "bin");
    }

    /// <summary>Runs the built console as a child with this class's folder as its data folder — for the paths that end the process or start it again.</summary>
    private (int Code, string Output) Child(params string[] args)
    {
        // Output is redirected and read before waiting, so a full pipe cannot hang the child.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "TalveLor.Cli")) { RedirectStandardOutput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // These variables apply only to the child, whose data folder is this test's own folder
        // rather than the shared data home.
        psi.Environment["XDG_DATA_HOME"] = _tmp;
        psi.Environment["TALVELOR_NO_ELEVATE"] = "1";
        // The runner refuses to reboot a program that runs from the temp folder; a checkout may sit under /tmp.
        psi.Environment["TMPDIR"] = _tmp;
        // Report copies go to the desktop folder, here one under this class's folder.
        psi.Environment["HOME"] = _tmp;
        Directory.CreateDirectory(Path.Combine(_tmp, "Desktop"));
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output);
    }

    /// <summary>Leaves a cycle test that asked for its second reboot, last written before this machine booted, as a real reboot leaves it.</summary>
    private static string LeaveJournalBeforeReboot()
    {
        var now = DateTime.Now;
        // A new session folder under the shared runs folder, with the idle baseline taken from the
        // current CPU peak reading.
        var dir = CheckSession.NewDirectory(Paths.Runs, now);
        using var hub = new SensorHub();
        var journal = new CheckJournal(dir, new JournalState
        {
            Serial = "S-R", GradeKey = "Certified", StartedAt = now, BootCount = 1, IdleTempBaseline = Program.CpuPeakTemp(hub),
        });
        // Marks the reboot as expected and closes the journal before it is aged.
        journal.ExpectReboot();
        journal.Close();
        RebootedOnce(dir);
        return dir;
    }

    /// <summary>Leaves the journal as the first of two reboots leaves it: one boot counted, last written before this machine booted.</summary>
    private static void RebootedOnce(string dir)
    {
        var state = CheckJournal.Load(dir)!;
        state.BootCount = 1;
        // A heartbeat a minute before this boot is what makes the session look interrupted by a
        // real reboot; `state.json` is written directly, bypassing the journal.
        state.LastHeartbeat = CheckSession.BootedAt(DateTime.Now).AddMinutes(-1);
        File.WriteAllText(Path.Combine(dir, "state.json"), JsonSerializer.Serialize(state));
    }

    [Fact]
    public void Cycle_test_keeps_a_journal_and_says_why_the_reboot_was_skipped()
    {
        // Without permission the cycle is skipped but still journaled as one Skipped stage, and
        // any leftover resume task is deleted.
        var (code, output) = ConsoleRun.Main("--cycle-test");
        Assert.Equal(0, code);
        Assert.Contains("전원 사이클을 건너뜁니다 — 재부팅 1/2회차", output);
        Assert.Contains("--allow-power-cycle 을 붙이세요", output);
        var (dir, state) = CheckSession.FindLatest(Paths.Runs);
        Assert.Contains(dir!, output);
        Assert.Equal(("Certified", StageStatus.Skipped), (state!.GradeKey, state.Stages.Single().Status));
        Assert.Contains("[WARN] power: 전원 사이클을 건너뜁니다", File.ReadAllText(Path.Combine(dir!, "run.log")));
        Assert.Contains("schtasks.exe /Delete /TN TalveLorResume /F", Asked);
    }

    [Fact]
    public void Sleep_only_runs_just_the_sleep_of_the_given_grade()
    {
        // Grade 60 maps to the Precision grade key, and only the sleep part runs.
        var (_, output) = ConsoleRun.Main("--sleep-only", "--grade", "60");
        Assert.Contains("정밀", output);
        Assert.DoesNotContain("재부팅 1/2", output);
        Assert.Contains("기상 타이머", output);
        Assert.Equal("Precision", CheckSession.FindLatest(Paths.Runs).State!.GradeKey);
    }

    [Fact]
    public void Allow_power_cycle_registers_the_resume_entry_then_asks_for_the_reboot()
    {
        // A child runs it because this path asks for a reboot. The stored resume task must end
        // with the same arguments plus `--resumed`, and the journal must expect the reboot.
        var (code, output) = Child("--cycle-test", "--allow-power-cycle");
        Assert.Equal(0, code);
        Assert.Contains("재부팅을 요청했습니다", output);
        Assert.Contains("shutdown.exe /r /t 5", Asked);
        Assert.Matches("TalveLor.Cli\" --resumed --cycle-test --allow-power-cycle$",
            File.ReadAllText(Path.Combine(Tasks, "TalveLorResume")).Trim());
        Assert.True(CheckSession.FindLatest(Path.Combine(_tmp, "TalveLor", "runs")).State!.RebootExpected);
    }

    [Fact]
    public void A_resumed_run_continues_the_session_to_its_end_and_finishes()
    {
        // A resumed run counts the second boot, clears the expected reboot, passes the stage and
        // then asks for a shutdown.
        var dir = LeaveJournalBeforeReboot();
        var (_, output) = ConsoleRun.Main("--resumed", "--cycle-test", "--finish-shutdown");
        Assert.Contains("재부팅 2회 뒤 이어받았습니다 — 시리얼 S-R", output);
        Assert.Contains("결과: 재부팅 2회 통과", output);
        var state = CheckJournal.Load(dir)!;
        Assert.Equal((2, false, StageStatus.Passed), (state.BootCount, state.RebootExpected, state.Stages.Single().Status));
        Assert.Contains("shutdown.exe /s /t 20", Asked);
    }

    [Fact]
    public async Task A_check_that_reboots_resumes_as_the_check_and_ends_with_its_report()
    {
        // Sets the in-process data home to this test's folder so the sign-in is stored where the
        // child looks.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _tmp);
        Environment.SetEnvironmentVariable("TALVELOR_ACCOUNT_BASE", StandIn.Url + "/luxauth");
        try
        {
            Assert.True((await new Elvilin().LoginAsync("shop1", "pw")).Ok);
            Child("--quick", "--check", "link,cycle", "--allow-power-cycle", "--ambient", "24", "--cooler", "Stock", "--paste", "Stock", "--no-pdf");
            var runs = Path.Combine(_tmp, "TalveLor", "runs");
            // Fakes the first reboot on the journal the child just left.
            RebootedOnce(CheckSession.FindLatest(runs).Dir!);
            var stored = File.ReadAllText(Path.Combine(Tasks, "TalveLorResume")).Trim();

            // The resume arguments are everything after the last quote in the stored task, split
            // on spaces.
            var (code, output) = Child(stored[(stored.LastIndexOf('"') + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries));
            Assert.Contains("재부팅에서 이어받음", output);
            Assert.Contains("판정: 합격", output);
            Assert.Equal(0, code);
            Assert.True(File.Exists(Path.Combine(CheckSession.FindLatest(runs).Dir!, "report.html")));
            // Run again by the resume entry, nothing is left to carry on, so no check is begun.
            Assert.Contains("이어 갈 검사가 없어 끝냅니다", Child("--resumed", "--quick", "--no-pdf").Output);
            Assert.Single(Directory.GetDirectories(runs));
        }
        finally
        {
            // Restores the shared data home for the other console tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", ConsoleRun.DataHome);
            Environment.SetEnvironmentVariable("TALVELOR_ACCOUNT_BASE", null);
        }
    }

    [Fact]
    public void With_sleep_adds_the_sleep_after_the_reboots()
    {
        var dir = LeaveJournalBeforeReboot();
        // After the reboots the sleep part runs and is recorded as Skipped.
        var (_, output) = ConsoleRun.Main("--resumed", "--cycle-test", "--with-sleep");
        Assert.Contains("기상 타이머", output);
        Assert.Equal(StageStatus.Skipped, CheckJournal.Load(dir)!.Stages.Single().Status);
    }

    [Fact]
    public void Finish_options_apply_when_the_cycle_test_ends()
    {
        var (_, output) = ConsoleRun.Main("--cycle-test", "--finish-uninstall", "--finish-reboot");
        // This machine is not Windows, so the uninstall is refused and the restart still goes ahead.
        Assert.Contains("WARN 윈도우가 아닙니다", output);
        Assert.Contains("20초 뒤 재시작합니다", output);
        Assert.Contains("shutdown.exe /r /t 20", Asked);
    }

    [Fact]
    public void Ready_lists_its_checks_and_learns_the_rights_through_a_probe_run()
    {
        // The readiness check exits 1 when the probe reports limited rights, and it removes its
        // probe task afterwards.
        var (code, output) = Child("--ready");
        // The probe the stand-in schtasks.exe started wrote LIMITED: here nothing runs as a Windows administrator.
        Assert.Contains("재부팅 후 자동 재시작: 실행은 됐지만 관리자 권한이 아니었습니다", output);
        Assert.Contains("검사 기록 저장", output);
        Assert.Equal(1, code);
        Assert.Contains("schtasks.exe /Run /TN TalveLorReadinessProbe", Asked);
        Assert.False(File.Exists(Path.Combine(Tasks, "TalveLorReadinessProbe")));
    }

    [Fact]
    public void Probe_elevation_writes_its_rights_into_the_marker()
    {
        var marker = Path.Combine(_tmp, "marker.txt");
        // Rights here are limited, so the marker holds LIMITED.
        Assert.Equal(0, ConsoleRun.Main("--probe-elevation", marker).Code);
        Assert.Equal("LIMITED", File.ReadAllText(marker));
    }

    [Fact]
    public void Cleanup_removes_the_resume_entry_and_stale_test_files()
    {
        Directory.CreateDirectory(Tasks);
        // A resume task and a temp file an hour old give the cleanup something to remove.
        File.WriteAllText(Path.Combine(Tasks, "TalveLorResume"), "x --resumed --cycle-test");
        var stale = Path.Combine(Path.GetTempPath(), $"talvelor-write-{Guid.NewGuid():N}.tmp");
        File.WriteAllText(stale, "x");
        File.SetLastWriteTime(stale, DateTime.Now.AddHours(-1));

        var (_, output) = ConsoleRun.Main("--cleanup");
        Assert.Contains("자동 재시작 등록을 지웠습니다", output);
        Assert.Contains("이전 검사가 남긴 임시 파일", output);
        Assert.False(File.Exists(Path.Combine(Tasks, "TalveLorResume")));
        Assert.False(File.Exists(stale));
    }
}

public class PowerCycleRunnerTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("talvelor-cycle-").FullName;
    /// <summary>
    /// The quick grade with sleep off, so only reboots are wanted.
    /// </summary>
    private static readonly GradeProfile Reboots = GradeProfile.Quick() with { SleepCycle = false };

    /// <summary>
    /// Every call writes its journal to the same folder for this test.
    /// </summary>
    private CycleOutcome Run(JournalState state, GradeProfile grade, bool allowed = false, bool passed = true,
        string exe = "/opt/TalveLor/TalveLor.Cli")
        => PowerCycleRunner.Run(new CheckJournal(_dir, state), grade, allowed, passed, exe, "--cycle-test", null);

    [Fact]
    public void It_acts_only_on_a_wanted_cycle_after_a_clean_run()
    {
        // A Basic grade needs no cycle, and a failed run is never cycled even when allowed.
        Assert.Equal(CycleResult.NotRequired, Run(new(), GradeProfile.For(CheckGrade.Basic)).Result);
        var failed = Run(new(), Reboots, allowed: true, passed: false);
        Assert.Equal(CycleResult.NotDone, failed.Result);
        Assert.Contains("이상이 발견돼", failed.Note);
    }

    [Fact]
    public void A_program_in_the_temp_folder_is_not_rebooted_from()
    {
        // A program in the temp folder is refused, and the journal never starts expecting a
        // reboot.
        var r = Run(new(), Reboots, allowed: true, exe: Path.Combine(Path.GetTempPath(), "TalveLor.Cli"));
        Assert.Equal(CycleResult.NotDone, r.Result);
        Assert.Contains("임시 폴더", r.Note);
        Assert.False(CheckJournal.Load(_dir)!.RebootExpected);
    }

    [Fact]
    public void After_waking_up_the_sleep_cycle_is_done()
    {
        // Already woken from sleep with reboots off, the cycle counts as done with nothing to
        // disclose.
        var r = Run(new() { SleepCycleDone = true }, Reboots with { RebootCycle = false, SleepCycle = true });
        Assert.Equal((CycleResult.Done, "절전 복귀 통과"), (r.Result, r.Note));
        Assert.False(r.MustDisclose);
    }
}
