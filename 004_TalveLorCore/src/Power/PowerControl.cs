namespace TalveLor.Core.Power;

/// <summary>
/// 재시작·종료 예약과 취소 (shutdown.exe). 예약은 <c>shutdown /a</c> 로 취소할 수 있다.
/// </summary>
public static class PowerControl
{
    private const int TimeoutMs = 10000;

    /// <summary>마지막 요청이 실패한 까닭. 성공하면 null.</summary>
    public static string? LastFailure { get; private set; }

    public static bool Reboot(string reason, int delaySeconds)
        => Ask($"/r /t {delaySeconds} /c \"{reason}\"");

    public static bool Shutdown(string reason, int delaySeconds)
        => Ask($"/s /t {delaySeconds} /c \"{reason}\"");

    /// <summary>걸어 둔 재시작·종료를 취소한다.</summary>
    public static bool CancelReboot() => Ask("/a");

    private static bool Ask(string args)
    {
        var run = ConsoleTool.Run("shutdown.exe", args, TimeoutMs);
        LastFailure = run.Ok ? null
            : !run.Started ? "shutdown.exe 를 실행하지 못했습니다"
            : run.TimedOut ? "shutdown.exe 가 응답하지 않았습니다"
            : $"shutdown.exe 가 거부했습니다 (종료 코드 {run.ExitCode})";
        return run.Ok;
    }
}
