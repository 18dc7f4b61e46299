using TalveLor.Core.Persistence;

namespace TalveLor.Core.Power;

/// <summary>
/// The next power-cycle step and the note to show with it.
///
/// <see cref="PowerCycleStage"/> decides it from the journal state alone, so the
/// sequencing can be tested without ever rebooting or sleeping.
/// The caller (the runner) is responsible for acting on the result.
/// </summary>
public sealed record CycleStep(CycleAction Action, string Note);

/// <summary>
/// Decides the next step from the journal alone: reboots first until RebootTarget boots, then one
/// sleep, then Done.
/// </summary>
public sealed class PowerCycleStage
{
    public const int RebootTarget = 2;

    public static readonly TimeSpan SleepDuration = TimeSpan.FromSeconds(90);

    readonly bool _wantReboot;
    readonly bool _wantSleep;

    public PowerCycleStage(bool wantReboot, bool wantSleep)
    {
        _wantReboot = wantReboot;
        _wantSleep = wantSleep;
    }

    public CycleStep Next(JournalState state, bool canWake, string? wakeFailReason = null)
    {
        ArgumentNullException.ThrowIfNull(state);

        // Reboots come before sleep; with BootCount 0 the notes read 1/2, then 2/2.
        if (_wantReboot && state.BootCount < RebootTarget)
        {
            var n = state.BootCount + 1;   // the reboot we are about to take
            return new CycleStep(CycleAction.Reboot, $"재부팅 {n}/{RebootTarget}회차 — 부팅 후 이어서 진행합니다");
        }

        if (_wantSleep && !state.SleepCycleDone)
        {
            // No usable wake timer skips the sleep step instead of sleeping with nothing to wake
            // the machine.
            if (!canWake)
                return new CycleStep(CycleAction.Skip,
                    wakeFailReason ?? "기상 타이머를 사용할 수 없어 절전 복귀 검사를 건너뜁니다");
            return new CycleStep(CycleAction.Sleep, "절전 진입 — 잠시 후 자동으로 깨어납니다");
        }

        return new CycleStep(CycleAction.Done, Summary(state));
    }

    string Summary(JournalState state)
    {
        var parts = new List<string>();
        if (_wantReboot) parts.Add($"재부팅 {state.BootCount}회 통과");
        if (_wantSleep && state.SleepCycleDone) parts.Add("절전 복귀 통과");
        // With neither cycle wanted, or only sleep wanted and not yet done, the summary reads "해당
        // 없음".
        return parts.Count > 0 ? string.Join(" · ", parts) : "해당 없음";
    }
}
