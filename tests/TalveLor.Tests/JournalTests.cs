/*
 * Tests the check journal that is kept on disk across planned reboots. They also cover the
 * start-up decision that reads the journal back and the finish sequence that cools, uninstalls and
 * powers down. CheckSessionTests writes a journal into a temporary runs folder, closes it, and
 * asks CheckSession.Decide what the next start should do; the clock, the boot time and the
 * clearing callback are all passed in. CheckJournalTests round-trips state and logs through the
 * run folder's files. FinishRunnerTests drives FinishRunner with fake delay, clock and power
 * actions, so no real waiting and no real power change happens.
 */
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Report;
using TalveLor.Core.Thermal;

namespace TalveLor.Tests;

public class CheckSessionTests
{
    /// <summary>
    /// Each test gets a new class instance under xUnit, so each test gets its own temporary runs
    /// folder and journals from different tests stay apart.
    /// </summary>
    private readonly string _runs = Directory.CreateTempSubdirectory("talvelor-runs-").FullName;
    private readonly string _dir;
    /// <summary>
    /// Counts calls to the clearing callback given to Decide, so tests can see how often the
    /// start-up entry was cleared.
    /// </summary>
    private int _cleared;

    /// <summary>
    /// The run folder sits directly under the runs folder, which is where Decide looks for a
    /// journal to resume.
    /// </summary>
    public CheckSessionTests() => _dir = Path.Combine(_runs, "20250101-090000");

    /// <summary>Leaves a check cut by a planned reboot an hour ago, then decides as the next start would.</summary>
    private SessionStart Decide(Action<JournalState>? cut = null, bool byResume = true,
        TimeSpan? bootedAgo = null, string? expectedGrade = null)
    {
        // StartedAt is an hour back so the age rule passes by default; one test moves it to four
        // hours to break that rule.
        var state = new JournalState { Serial = "S-1", GradeKey = "Certified", StartedAt = DateTime.Now.AddHours(-1) };
        var journal = new CheckJournal(_dir, state);
        // The mutation is applied before ExpectReboot and Close, so the decision reads the changed
        // state from disk.
        cut?.Invoke(state);
        journal.ExpectReboot();
        journal.Close();
        // One value of now feeds both the decision time and the boot time. With the default
        // bootedAgo of zero, the machine counts as booted after ExpectReboot was called.
        var now = DateTime.Now;
        // The fresh factory uses serial "fresh", so a new check can be told apart from a resumed
        // one; the clearing callback always reports success.
        return CheckSession.Decide(_runs, now, () => new JournalState { Serial = "fresh" },
            () => { _cleared++; return true; }, byResume, now - (bootedAgo ?? TimeSpan.Zero), expectedGrade);
    }

    [Fact]
    public void A_planned_reboot_within_the_rules_resumes_and_clears_the_entry()
    {
        // Lower-case "certified" still matches the journal's "Certified" grade key.
        var start = Decide(expectedGrade: "certified");
        Assert.True(start.Resumed);
        Assert.Equal(_dir, start.Directory);
        Assert.Equal("S-1", start.State.Serial);
        Assert.Equal(ResumeKind.PlannedReboot, start.Verdict.Kind);
        Assert.False(start.AutoStartFailed);
        // A successful resume also clears the entry, exactly once.
        Assert.Equal(1, _cleared);

        // Opening the resumed start counts one boot and writes the reboot-expected flag back as
        // false.
        var journal = CheckSession.Open(start);
        Assert.Equal(1, journal.State.BootCount);
        Assert.False(CheckJournal.Load(_dir)!.RebootExpected);
    }

    [Fact]
    public void Each_broken_rule_starts_fresh_with_its_reason()
    {
        // Four hours since the start breaks the age rule that the default of one hour passes.
        Assert.Contains("시간 전", Decide(s => s.StartedAt = DateTime.Now.AddHours(-4)).Refused);
        // A boot count already at MaxBootCount is refused with the reboot-loop reason.
        Assert.Contains("무한 재부팅", Decide(s => s.BootCount = CheckSession.MaxBootCount).Refused);
        // The refusal names the journal's own grade in parentheses.
        Assert.Contains("다른 등급(Certified)", Decide(expectedGrade: "Basic").Refused);
        // A boot two hours ago comes before the journal even started an hour ago, so no reboot can
        // have followed the journal's request.
        var noReboot = Decide(bootedAgo: TimeSpan.FromHours(2));
        Assert.Contains("재부팅이 실제로 일어나지 않았습니다", noReboot.Refused);
        Assert.False(noReboot.Resumed);
        // A refused start gets a new run folder and the fresh factory's state instead of the old
        // journal.
        Assert.NotEqual(_dir, noReboot.Directory);
        Assert.Equal("fresh", noReboot.State.Serial);
        // Each of the four refused decisions cleared the entry once.
        Assert.Equal(4, _cleared);
    }

    [Fact]
    public void A_rebooted_start_not_made_by_the_entry_fails_the_handshake()
    {
        // The journal expects a reboot, but this start was not launched by the resume entry.
        var start = Decide(byResume: false);
        Assert.True(start.AutoStartFailed);
        // A failed handshake is not allowed to end in a silent quit.
        Assert.False(CheckSession.ShouldQuitSilently(start, startedByResume: false));
    }

    [Fact]
    public void Without_an_expected_reboot_nothing_resumes_and_nothing_is_refused()
    {
        // The journal is closed without ExpectReboot, so there is nothing to resume.
        new CheckJournal(_dir, new JournalState { StartedAt = DateTime.Now }).Close();
        var start = CheckSession.Decide(_runs, DateTime.Now, () => new JournalState(), () => true,
            startedByResume: true, bootedAt: DateTime.Now);
        Assert.Equal(ResumeKind.None, start.Verdict.Kind);
        Assert.Null(start.Refused);
        // A start launched by the resume entry that finds nothing to resume quits quietly.
        Assert.True(CheckSession.ShouldQuitSilently(start, startedByResume: true));
    }
}

public class CheckJournalTests
{
    private readonly string _runs = Directory.CreateTempSubdirectory("talvelor-runs-").FullName;

    [Fact]
    public void State_survives_a_reload()
    {
        var dir = Path.Combine(_runs, "a");
        // The state holds plain fields, a shop record and one stage, so the reload covers nested
        // objects as well.
        var journal = new CheckJournal(dir, new JournalState
        {
            Serial = "S-2", Grade = "정밀", Shop = ShopInfo.None, StartedAt = DateTime.Now,
            Stages = [new StageRecord { Id = "cpu", Title = "CPU" }],
        });
        // Beginning and then ending the stage stamps its start and end times, and their order is
        // checked after the reload.
        journal.BeginStage("cpu");
        journal.EndStage("cpu", StageStatus.Passed, "이상 없음");
        journal.MarkSleepSkipped("타이머 없음");
        journal.RememberAutoLogon(new AutoLogonRestore { WeSet = true, PrevDefaultUserName = "kim" });
        // Temperature samples are written to temps.jsonl beside state.json, not into the state
        // itself.
        journal.Sample(new TempSample(DateTime.Now, 55.5f, null, null));
        journal.Close();

        var back = CheckJournal.Load(dir)!;
        Assert.Equal("S-2", back.Serial);
        Assert.Equal(ShopInfo.None.Missing, back.Shop!.Missing);
        var stage = Assert.Single(back.Stages);
        Assert.Equal((StageStatus.Passed, "이상 없음"), (stage.Status, stage.Note));
        Assert.True(stage.EndedAt >= stage.StartedAt);
        Assert.Equal("kim", back.AutoLogon!.PrevDefaultUserName);
        // The heartbeat written at close is the same one that is read back.
        Assert.Equal(journal.State.LastHeartbeat, back.LastHeartbeat);
        Assert.Contains("55.5", File.ReadAllText(Path.Combine(dir, "temps.jsonl")));

        // A corrupt state file makes Load return null instead of throwing.
        File.WriteAllText(Path.Combine(dir, "state.json"), "{ broken");
        Assert.Null(CheckJournal.Load(dir));
    }

    [Fact]
    public void TailLogIn_reads_the_end_of_the_newest_log()
    {
        var old = new CheckJournal(Path.Combine(_runs, "old"), new JournalState());
        old.Log("INFO", "x", "옛 기록");
        old.Close();
        // The older log's write time is pushed an hour back, so "new" is clearly the newest run.
        File.SetLastWriteTimeUtc(Path.Combine(_runs, "old", "run.log"), DateTime.UtcNow.AddHours(-1));
        var dir = Path.Combine(_runs, "new");
        var journal = new CheckJournal(dir, new JournalState());
        // Each line written ends like "[INFO] stage: text", the format the tail assertion checks.
        for (var i = 1; i <= 3; i++) journal.Log("INFO", "stage", $"줄 {i}");
        journal.Close();

        // Takes the last two lines of the newest run.log found under the runs folder.
        var tail = CheckJournal.TailLogIn(_runs, 2);
        Assert.Equal(2, tail.Count);
        Assert.EndsWith("[INFO] stage: 줄 3", tail[1]);
        // TailRunLog reads one run folder directly and returns all three lines.
        Assert.Equal(3, CheckJournal.TailRunLog(dir).Count);
        // A folder that does not exist gives an empty list.
        Assert.Empty(CheckJournal.TailLogIn(Path.Combine(_runs, "none")));
    }
}

public class FinishRunnerTests
{
    /// <summary>
    /// Side effects in the order they happened: each temperature read, the uninstall, and each
    /// power action with its second argument.
    /// </summary>
    private readonly List<string> _did = [];
    /// <summary>
    /// Each message is recorded as its level, a space, then its text.
    /// </summary>
    private readonly List<string> _said = [];
    /// <summary>
    /// A fake clock that the delay callback advances instead of sleeping, so a full cooldown wait
    /// costs no real time.
    /// </summary>
    private DateTime _now = DateTime.Now;

    /// <summary>
    /// Wraps RunAsync with fakes that record into _did; the reboot and shutdown fakes always report
    /// success.
    /// </summary>
    private Task<FinishRunner.Result> Run(FinishActions finish, double? baselineC, Func<double?> readC, bool uninstallOk)
        => FinishRunner.RunAsync(finish, baselineC,
            () => { _did.Add("read"); return readC(); },
            (lv, msg) => _said.Add(lv + " " + msg),
            delay: (t, _) => { _now += t; return Task.CompletedTask; },
            now: () => _now,
            uninstall: _ => { _did.Add("uninstall"); return new SelfUninstall.Result(uninstallOk, "삭제"); },
            reboot: (_, s) => { _did.Add("reboot " + s); return true; },
            shutdown: (_, s) => { _did.Add("shutdown " + s); return true; });

    [Fact]
    public async Task It_cools_then_uninstalls_then_powers_unless_the_uninstall_took_the_power_over()
    {
        // At 45 °C against a 40 °C baseline one read is enough; the failed uninstall leaves the
        // reboot to the runner.
        var failed = await Run(new FinishActions(Uninstall: true, Power: FinishPower.Reboot), 40, () => 45, uninstallOk: false);
        Assert.Equal(["read", "uninstall", "reboot 20"], _did);
        Assert.Equal(new FinishRunner.Result(true, false, true, false), failed);

        _did.Clear();
        // A successful uninstall takes the power action over, so the runner schedules no shutdown
        // of its own.
        var handed = await Run(new FinishActions(Uninstall: true, Power: FinishPower.Shutdown), 40, () => 45, uninstallOk: true);
        Assert.Equal(["read", "uninstall"], _did);
        Assert.Equal(new FinishRunner.Result(true, true, true, true), handed);

        _did.Clear();
        // Default actions do nothing, not even a temperature read.
        await Run(new FinishActions(), 40, () => 45, uninstallOk: true);
        Assert.Empty(_did);
    }

    [Fact]
    public async Task The_wait_ends_near_the_baseline_or_at_the_cap_and_the_power_still_goes()
    {
        // Reads fall 70, 60, 47 against a 40 baseline. The wait ends at the third read, the first
        // one close enough to the baseline; 60 is still too far.
        var temps = new Queue<double?>([70, 60, 47]);
        var cooled = await Run(new FinishActions(Power: FinishPower.Shutdown), 40, temps.Dequeue, uninstallOk: true);
        Assert.True(cooled.CooledDown);
        Assert.Equal(["read", "read", "read", "shutdown 20"], _did);

        // _did is not cleared here, so the hot run is checked only through the clock, the result
        // and the messages.
        var start = _now;
        var hot = await Run(new FinishActions(Power: FinishPower.Shutdown), 40, () => 70, uninstallOk: true);
        Assert.False(hot.CooledDown);
        Assert.True(hot.PowerScheduled);
        // A temperature stuck at 70 keeps the wait going for exactly Cooldown.MaxWait of fake
        // time.
        Assert.Equal(Cooldown.MaxWait, _now - start);
        // The runner gives up with a warning but still schedules the shutdown.
        Assert.Contains(_said, s => s.StartsWith("WARN") && s.Contains("돌아오지 않았습니다"));
    }
}
