/*
 * Runs whichever reboot or sleep step the journal state calls for next and reports it as a
 * CycleOutcome. Run first screens the request: nothing asked for, an earlier failure, or a step
 * that is finished or skipped. Only then does it hand off to DoReboot or DoSleep. DoReboot
 * arranges auto logon, checks where the executable lives and registers resume. It records the
 * expected reboot and closes the journal before asking Windows to restart. DoSleep sets a wake
 * timer, times how long the sleep request takes and judges the wake-up by that time. Every failure
 * path records its reason in the journal as a skipped step.
 */
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Power;

public static class PowerCycleRunner
{
    /// <summary>
    /// Fraction of SleepDuration that counts as a real sleep: with 90 seconds, a sleep request that
    /// returns in under 45 seconds is treated as never having slept.
    /// </summary>
    public const double MinSleptRatio = 0.5;

    /// <summary>
    /// The auto-start failure line always comes first, followed by the cycle line when the outcome
    /// must be disclosed; a blank note falls back to a generic text. A null outcome yields at most
    /// the auto-start line.
    /// </summary>
    public static IReadOnlyList<string> Unmeasured(CycleOutcome outcome, bool autoStartFailed)
    {
        var list = new List<string>();
        if (autoStartFailed) list.Add("재부팅 반복 — 재부팅 후 검사가 이어지지 않았습니다 — 직전 검사가 재부팅 지점에서 끊겼습니다. 자동 재시작 등록이 풀렸거나, 자동 로그인이 꺼져 있어 재부팅 뒤 잠금 화면에서 멈춰 있었을 수 있습니다 (검사 전 사전 점검에서 미리 확인하실 수 있습니다)");
        if (outcome is not null && outcome.MustDisclose)
            list.Add("재부팅·절전 사이클 — " + (string.IsNullOrWhiteSpace(outcome.Note)
                ? "진행하지 못했습니다" : outcome.Note));
        return list;
    }






    /// <summary>
    /// The checks run in a fixed order. `allowed` is only tested after Done and Skip are handled,
    /// so a finished or skipped cycle is still reported even when acting is not permitted.
    /// `beforeAct` fires only just before a real reboot or sleep.
    /// </summary>
    public static CycleOutcome Run(
        CheckJournal journal,
        GradeProfile grade,
        bool allowed,
        bool passed,
        string exePath,
        string resumeArgs,
        Action<string, string, string>? log,
        Action<CycleStep>? beforeAct = null)
    {
        ArgumentNullException.ThrowIfNull(journal);
        ArgumentNullException.ThrowIfNull(grade);

        // `say` writes to both the journal log and the optional callback. DoSleep also receives
        // the raw callback, and some of its warnings go only there.
        Action<string, string, string> say = (lv, tag, msg) => { journal.Log(lv, tag, msg); log?.Invoke(lv, tag, msg); };

        if (!grade.RebootCycle && !grade.SleepCycle)
            return new CycleOutcome("", CycleResult.NotRequired);

        if (!passed)
            return new CycleOutcome("앞 단계에서 이상이 발견돼 전원 사이클을 진행하지 않았습니다", CycleResult.NotDone);

        var stage = new PowerCycleStage(grade.RebootCycle, grade.SleepCycle);
        // The wake-timer check runs on every call, even when the next step is a reboot; Next
        // consults it only when choosing the sleep step.
        bool canWake = SleepControl.CanScheduleWakeup(out var wakeFailReason);
        var step = stage.Next(journal.State, canWake, wakeFailReason);

        if (step.Action is CycleAction.Done or CycleAction.Skip)
        {
            AutoLogonSwitch.Restore(journal);
            say(step.Action == CycleAction.Skip ? "WARN" : "OK", "power", "전원 사이클 — " + step.Note);
            return new CycleOutcome(step.Note, step.Action == CycleAction.Skip ? CycleResult.Skipped : CycleResult.Done);
        }

        if (!allowed)
        {
            say("WARN", "power", "전원 사이클을 건너뜁니다 — " + step.Note);
            return new CycleOutcome("전원 사이클 미실시 — 실행 시 허용되지 않았습니다", CycleResult.NotDone);
        }

        beforeAct?.Invoke(step);

        return step.Action == CycleAction.Reboot
            ? DoReboot(journal, exePath, resumeArgs, say)
            : DoSleep(journal, say, log);
    }







    /// <summary>
    /// The temp-folder test is a case-insensitive prefix match on the full path, so any executable
    /// under the temp root is rejected.
    /// </summary>
    internal static (bool Ok, string Reason) ExeSurvivesReboot(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath))
            return (false, "실행 파일 경로를 알 수 없어 재부팅 뒤 이어받을 수 없습니다");

        string full;
        string tempRoot;
        try
        {
            full = Path.GetFullPath(exePath);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return (false, "실행 파일 경로를 읽지 못해 재부팅 뒤 이어받을 수 없습니다");  
        }
        // The trailing separator is trimmed so the temp root matches both the folder itself and
        // paths beneath it.
        tempRoot = Path.GetTempPath().TrimEnd('\\', '/');

        if (full.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase))
            return (false,
                "임시 폴더에서 실행 중입니다 — 재부팅하면 이 프로그램이 사라져 검사가 이어지지 않습니다. " +
                "압축을 푼 뒤 바탕화면처럼 지워지지 않는 폴더에 두고 다시 실행해 주세요");
        return (true, "");
    }

    static CycleOutcome DoReboot(CheckJournal journal, string exePath, string resumeArgs, Action<string, string, string> say)
    {
        // Auto logon is requested for the boots still owed: BootCount 0 gives 2, 1 gives 1, and
        // Math.Max keeps it at 1 or more.
        var arranged = AutoLogonSwitch.Arrange(journal, Math.Max(1, PowerCycleStage.RebootTarget - journal.State.BootCount));
        if (!arranged.CanReboot)
        {
            journal.MarkRebootSkipped(arranged.Note);
            say("WARN", "power", "재부팅 검사를 건너뜁니다 — " + arranged.Note);
            return new CycleOutcome("재부팅 검사 미실시 — " + arranged.Note, CycleResult.NotDone);
        }

        say("INFO", "power", arranged.Note);

        // The executable check comes after Arrange, so each later failure has to restore auto
        // logon before returning.
        var (ok, bad) = ExeSurvivesReboot(exePath);
        if (!ok)
        {
            AutoLogonSwitch.Restore(journal);
            journal.MarkRebootSkipped(bad);
            say("WARN", "power", "재부팅 검사를 건너뜁니다 — " + bad);
            return new CycleOutcome("재부팅 검사 미실시 — " + bad, CycleResult.NotDone);
        }

        if (!AutoStart.RegisterResume(exePath, resumeArgs))
        {
            AutoLogonSwitch.Restore(journal);
            journal.MarkRebootSkipped("자동 재시작을 등록하지 못했습니다");
            return new CycleOutcome("자동 재시작을 등록하지 못해 재부팅 검사를 진행하지 않았습니다", CycleResult.NotDone);
        }

        // The expectation is recorded and the journal closed before the restart request. If the
        // request is refused, the resume entry is cleared and logon restored.
        journal.ExpectReboot();
        journal.Close();

        if (!PowerControl.Reboot("TalveLor 출고 인증 — 재부팅 반복 검사", 5))
        {
            AutoStart.ClearResume();
            AutoLogonSwitch.Restore(journal);
            journal.MarkRebootSkipped("윈도우가 재부팅 요청을 거부했습니다");
            say("WARN", "power", "재부팅 요청이 거부되었습니다 — 기록에 남겼습니다");
            return new CycleOutcome("재부팅을 요청하지 못해 재부팅 검사를 진행하지 않았습니다", CycleResult.NotDone);
        }

        say("INFO", "power", "재부팅을 요청했습니다 — 부팅 후 이어서 진행합니다");
        return new CycleOutcome("재부팅 요청됨 — 부팅 후 이어서 진행", CycleResult.Restarting);
    }

    /// <summary>「절전 복귀 검사가 얼마나 걸리나」에 적어 둘 상한 — 예정 절전 시간(<see cref="PowerCycleStage.SleepDuration"/>)의 3배.</summary>
    public static TimeSpan MaxSleptWindow => PowerCycleStage.SleepDuration * 3;

    public static TimeSpan SleepDurationHalf => PowerCycleStage.SleepDuration * 0.5;

    /// <summary>
    /// With 90 seconds, 44 seconds gives false and 45 seconds gives true.
    /// </summary>
    public static bool ReallySlept(TimeSpan elapsed) =>
        elapsed >= PowerCycleStage.SleepDuration * MinSleptRatio;








    /// <summary>
    /// Returns true with a reason when the probe reports Modern Standby; otherwise `why` is empty.
    /// </summary>
    private static bool CannotCommandSleep(out string why)
    {
        var caps = PowerCapabilityProbe.Read();
        if (caps.ModernStandby)
        {
            why = "이 PC 는 최신 대기 모드(S0 저전력 유휴)라 프로그램이 명령으로 재울 수 없습니다 — " +
                  "화면이 꺼지고 할 일이 없어지면 운영체제가 알아서 들어가는 방식이라, 지금 방식으로는 절전 복귀를 확인할 수 없습니다 (PC 이상이 아닙니다)";
            return true;
        }
        why = "";
        return false;
    }


    static CycleOutcome DoSleep(CheckJournal journal, Action<string, string, string> say, Action<string, string, string>? tell)
    {
        if (CannotCommandSleep(out var unmeasurable))
        {
            journal.MarkSleepSkipped(unmeasurable);
            tell?.Invoke("WARN", "power", unmeasurable);
            return new CycleOutcome("절전 복귀 미실시 — " + unmeasurable, CycleResult.NotDone);
        }

        // The wake timer must be set before sleeping, because without it the PC would not wake
        // itself.
        if (!SleepControl.ScheduleWakeup(PowerCycleStage.SleepDuration))
        {
            var reason = SleepControl.LastFailure ?? "기상 타이머를 걸지 못했습니다";
            journal.MarkSleepSkipped(reason);
            tell?.Invoke("WARN", "power", "기상 타이머를 걸지 못해 절전하지 않습니다 — " + reason);
            return new CycleOutcome("기상 타이머를 걸지 못해 절전 복귀 검사를 진행하지 않았습니다", CycleResult.NotDone);
        }

        journal.ExpectSleep();
        // The time the RequestSleep call takes is the only measure of how long the PC slept.
        var t0 = DateTime.Now;
        bool entered = SleepControl.RequestSleep(force: false);
        var elapsed = DateTime.Now - t0;
        // The wake timer is cancelled on every path once the request returns.
        SleepControl.CancelWakeup();

        if (!entered || !ReallySlept(elapsed))
        {
            var blockers = SleepBlockers.Describe(null);
            journal.MarkSleepSkipped($"{elapsed.TotalSeconds:0}초 만에 돌아옴 — {blockers}");
            tell?.Invoke("WARN", "power", $"절전에 들어가지 못했습니다 ({elapsed.TotalSeconds:0}초 만에 돌아옴) — {blockers}");
            return new CycleOutcome("절전에 들어가지 못해 절전 복귀 검사를 진행하지 못했습니다 — " + blockers, CycleResult.NotDone);
        }

        // Over three times the planned sleep, 270 seconds, the wake is treated as caused by a
        // person rather than the timer.
        if (elapsed > MaxSleptWindow)
        {
            var msg = $"기상 타이머로 스스로 깨어나지 못했습니다 — {elapsed.TotalSeconds:0}초 뒤에 깨어났습니다 " +
                      $"(예정 {PowerCycleStage.SleepDuration.TotalSeconds:0}초). " +
                      "사람이 깨운 것으로 보여 「스스로 복귀」로 적지 않습니다";
            journal.MarkSleepSkipped(msg);
            say("WARN", "power", "절전 복귀 미실시 — " + msg);
            return new CycleOutcome("절전 복귀 미실시 — " + msg, CycleResult.NotDone);
        }

        // This is the only path that marks the wake-up in the journal and reports Done.
        journal.MarkWokeUp();
        say("OK", "power", $"절전 복귀 확인 — {elapsed.TotalSeconds:0}초 만에 깨어났습니다");
        return new CycleOutcome($"절전 복귀 통과 ({elapsed.TotalSeconds:0}초)", CycleResult.Done);
    }
}
