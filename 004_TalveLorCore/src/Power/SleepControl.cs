using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Power;

/// <summary>절전 복귀 검사: 기상 타이머를 걸고, 절전을 요청하고, 타이머를 거둔다.</summary>
public static class SleepControl
{
    private const int ErrorNotSupported = 50;
    private const string NotWindows = "윈도우가 아니라 기상 타이머를 걸 수 없습니다";

    private static SafeWaitHandle? _timer;

    /// <summary>마지막 <see cref="ScheduleWakeup"/> 이 실패한 까닭.</summary>
    public static string? LastFailure { get; private set; }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeWaitHandle CreateWaitableTimerW(nint attributes, bool manualReset, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(SafeWaitHandle timer, ref long dueTime, int period,
        nint completion, nint completionArg, bool resume);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CancelWaitableTimer(SafeWaitHandle timer);

    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState([MarshalAs(UnmanagedType.U1)] bool hibernate,
        [MarshalAs(UnmanagedType.U1)] bool forceCritical, [MarshalAs(UnmanagedType.U1)] bool disableWakeEvent);

    /// <summary>
    /// 기상 타이머가 PC 를 깨울 수 있는가. 전원 옵션의 「절전 해제 타이머 허용」이 꺼져 있으면
    /// 타이머를 걸어도 깨어나지 않는다. 읽지 못하면 막지 않고 실제로 걸 때 판단한다.
    /// </summary>
    public static bool CanScheduleWakeup(out string? why)
    {
        why = null;
        if (!OperatingSystem.IsWindows()) { why = NotWindows; return false; }
        var run = ConsoleTool.Run("powercfg.exe", "/q SCHEME_CURRENT SUB_SLEEP RTCWAKE", 5000);
        // The first hexadecimal index in the output is the AC setting; 0 means wake timers are disabled.
        var ac = run.Ok ? Regex.Match(run.StdOut, @"0x([0-9a-fA-F]{8})") : Match.Empty;
        if (ac.Success && Convert.ToInt32(ac.Groups[1].Value, 16) == 0)
        {
            why = "전원 옵션에서 「절전 해제 타이머 허용」이 꺼져 있습니다";
            return false;
        }
        return true;
    }

    /// <summary>지금부터 <paramref name="after"/> 뒤에 절전에서 깨우는 타이머를 건다.</summary>
    public static bool ScheduleWakeup(TimeSpan after)
    {
        if (!OperatingSystem.IsWindows()) { LastFailure = NotWindows; return false; }
        CancelWakeup();
        var timer = CreateWaitableTimerW(0, true, null);
        if (timer.IsInvalid)
        {
            LastFailure = $"기상 타이머를 만들지 못했습니다 (오류 {Marshal.GetLastPInvokeError()})";
            return false;
        }
        // A negative due time is relative, in 100 ns units.
        long due = -after.Ticks;
        bool set = SetWaitableTimer(timer, ref due, 0, 0, 0, resume: true);
        // Windows sets ERROR_NOT_SUPPORTED even on success when the machine cannot resume on a timer.
        int error = Marshal.GetLastPInvokeError();
        if (!set || error == ErrorNotSupported)
        {
            timer.Dispose();
            LastFailure = error == ErrorNotSupported
                ? "이 PC 는 기상 타이머로 절전에서 깨어나지 못합니다"
                : $"기상 타이머를 걸지 못했습니다 (오류 {error})";
            return false;
        }
        _timer = timer;
        LastFailure = null;
        return true;
    }

    public static void CancelWakeup()
    {
        if (_timer is not { } timer) return;
        CancelWaitableTimer(timer);
        timer.Dispose();
        _timer = null;
    }

    /// <summary>절전(S3)을 요청한다. 깨어난 뒤에 돌아온다. <paramref name="force"/> 면 다른 프로그램에 묻지 않는다.</summary>
    public static bool RequestSleep(bool force)
        => OperatingSystem.IsWindows() && SetSuspendState(false, force, false);
}
