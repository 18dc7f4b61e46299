namespace TalveLor.Core.Power;

/// <summary>작업 스케줄러(schtasks.exe)에 건 예약 작업 — 재부팅 뒤 로그온할 때 검사를 다시 띄운다.</summary>
public static class ResumeTask
{
    private const int TimeoutMs = 15000;

    /// <summary>
    /// Registers (or replaces) a task that runs <paramref name="exe"/> with <paramref name="args"/>
    /// at the highest privileges: at every logon, or once at <paramref name="once"/> when given.
    /// </summary>
    public static bool Register(string name, string exe, string args, DateTime? once = null)
    {
        // schtasks takes the whole command as one /TR value, so its inner quotes are escaped.
        var command = ("\"" + exe + "\" " + args).Trim().Replace("\"", "\\\"");
        var trigger = once is { } at ? $"/SC ONCE /ST {at:HH:mm}" : "/SC ONLOGON";
        return Schtasks($"/Create /F /TN \"{name}\" /TR \"{command}\" {trigger} /RL HIGHEST");
    }

    public static bool Exists(string name) => Schtasks($"/Query /TN \"{name}\"");

    /// <summary>지웠으면 true. 없던 작업은 false.</summary>
    public static bool Remove(string name) => Schtasks($"/Delete /TN \"{name}\" /F");

    public static bool RunNow(string name) => Schtasks($"/Run /TN \"{name}\"");

    private static bool Schtasks(string args) => ConsoleTool.Run("schtasks.exe", args, TimeoutMs).Ok;
}
