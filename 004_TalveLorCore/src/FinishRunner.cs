/*
 * Runs the end-of-check steps in a fixed order: it waits for cooling if a power action was chosen,
 * then schedules self-uninstall if chosen, then issues a reboot or shutdown. A successful
 * uninstall schedule returns early and receives the power choice, so the reboot and shutdown calls
 * are skipped. Every step reports through Say.
 */
using TalveLor.Core.Power;
using TalveLor.Core.Thermal;

namespace TalveLor.Core;

/// <summary>
/// 검사 마지막 뒤처리.
///
/// 순서는 이렇습니다.
///   1. 전원을 고르셨다면 온도가 검사 전 수준으로 내려올 때까지 기다립니다.
///   2. '프로그램 삭제' 를 골랐다면 삭제를 예약합니다 — 예약되면 전원도 그쪽에 넘기고, 창을 닫으면 진행됩니다.
///   3. 전원을 걸어 둡니다.
/// </summary>
public static class FinishRunner
{
    /// <summary>
    /// Receives a level ("INFO", "OK" or "WARN") and a message meant for the user.
    /// </summary>
    public delegate void Say(string level, string message);

    public const int PowerDelaySeconds = 20;

    /// <summary>
    /// MustExitSoon is true only when uninstall was scheduled, since deletion proceeds once the
    /// window closes.
    /// </summary>
    public sealed record Result(bool CooledDown, bool Uninstalling, bool PowerScheduled, bool MustExitSoon);

    /// <summary>뒤처리를 차례로 합니다. delay·now·uninstall·reboot·shutdown 은 테스트가 바꿔 끼우는 자리입니다.</summary>
    public static async Task<Result> RunAsync(
        FinishActions finish, double? baselineC, Func<double?> readC,
        Say say,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTime>? now = null,
        Func<FinishPower, SelfUninstall.Result>? uninstall = null,
        Func<string, int, bool>? reboot = null,
        Func<string, int, bool>? shutdown = null,
        CancellationToken ct = default)
    {
        // When a test supplies no replacement, the real uninstall and power calls are used.
        uninstall ??= p => SelfUninstall.Schedule(p);
        reboot ??= PowerControl.Reboot;
        shutdown ??= PowerControl.Shutdown;

        // With neither uninstall nor power chosen, nothing runs and every flag is false.
        if (!finish.Uninstall && !finish.WantsPower) return new Result(false, false, false, false);

        var cooled = false;
        if (finish.WantsPower)
        {
            say("INFO", baselineC is { } c0
                ? $"온도가 검사 전({c0:0.0}°C) 수준으로 내려올 때까지 기다립니다 — "
                  + $"최대 {Cooldown.MaxWait.TotalMinutes:0}분"
                : "온도를 읽을 수 없어 잠시만 식히고 진행합니다");
            var r = await Cooldown.WaitAsync(readC, baselineC, delay, now, ct).ConfigureAwait(false);
            cooled = r.Settled;
            // 안 식었다는 것도 보여 드립니다.
            say(r.Settled ? "OK" : "WARN", r.Why);
        }

        if (finish.Uninstall)
        {
            var r = uninstall(finish.Power);
            say(r.Ok ? "OK" : "WARN", r.Why);
            if (r.Ok)
            {
                say("INFO", "결과를 확인하신 뒤 창을 닫으시면 삭제가 진행됩니다.");
                // PowerScheduled here reflects the user's choice; the uninstall step has taken
                // over the power action.
                return new Result(cooled, true, finish.WantsPower, true);
            }
        }

        // Reached when uninstall was not chosen or failed to schedule.
        if (finish.Power == FinishPower.None) return new Result(cooled, false, false, false);

        var isReboot = finish.Power == FinishPower.Reboot;
        var verb = isReboot ? "재시작" : "종료";
        var ok = isReboot
            ? reboot("TalveLor 검사 완료", PowerDelaySeconds)
            : shutdown("TalveLor 검사 완료", PowerDelaySeconds);
        say(ok ? "OK" : "WARN", ok
            ? $"{PowerDelaySeconds}초 뒤 {verb}합니다 — 취소하시려면 명령 프롬프트에서 shutdown /a"
            : verb + "하지 못했습니다 — " + (PowerControl.LastFailure ?? "알 수 없는 이유"));
        // PowerScheduled is true only if the reboot or shutdown call returned true.
        return new Result(cooled, false, ok, false);
    }
}
