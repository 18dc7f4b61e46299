using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using TalveLor.Core.Crash;
using TalveLor.Core.Report;

namespace TalveLor.Core.Safety;

/// <summary>
/// 윈도우 System 로그에 남은 예기치 않은 종료 기록. 성적서의 「지난 30일 기록」과 지난 검사가 끊긴 이유가 읽는다.
/// </summary>
public static class CrashHistory
{
    /// <summary>
    /// 지난 <paramref name="days"/>일의 Kernel-Power 41 기록(최근 것부터)과, System 로그에 남은 가장 오래된 기록의 시각.
    /// 로그를 읽지 못하면 빈 목록과 null — 「기록이 없다」가 아니라 「확인하지 못했다」이다.
    /// </summary>
    public static (IReadOnlyList<CrashEvent> Events, DateTime? OldestSeen) Read(int days = 30)
    {
        if (!OperatingSystem.IsWindows()) return (Array.Empty<CrashEvent>(), null);
        try
        {
            var events = new List<CrashEvent>();
            long ms = (long)TimeSpan.FromDays(days).TotalMilliseconds;
            var query = new EventLogQuery("System", PathType.LogName,
                "*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 " +
                $"and TimeCreated[timediff(@SystemTime)<={ms}]]]") { ReverseDirection = true };
            using (var reader = new EventLogReader(query))
                for (var rec = reader.ReadEvent(); rec != null; rec = reader.ReadEvent())
                    using (rec)
                        if (rec.TimeCreated is { } t)
                            events.Add(new CrashEvent(t.ToLocalTime(), PowerKind(rec), ""));

            // The log is read oldest first, so its first record tells how far back it reaches.
            using var all = new EventLogReader(new EventLogQuery("System", PathType.LogName));
            using var first = all.ReadEvent();
            return (events, first?.TimeCreated?.ToLocalTime());
        }
        catch (Exception ex) when (Survivable(ex))
        {
            return (Array.Empty<CrashEvent>(), null);
        }
    }

    /// <summary>
    /// Kernel-Power 41 이 남긴 종료의 종류. 성적서는 「원인이 기록되지」·「절전」·「전원 버튼」 낱말로 센다.
    /// </summary>
    public static string PowerKind(EventRecord rec)
    {
        // Event data: 0 BugcheckCode, 1-4 its parameters, 5 SleepInProgress, 6 PowerButtonTimestamp.
        try
        {
            var p = rec.Properties;
            ulong At(int i) => p.Count > i && p[i]?.Value is { } v ? Convert.ToUInt64(v) : 0;
            if (At(0) is var code and > 0) return "파란 화면 " + Named((uint)code);
            if (At(5) > 0) return "절전에서 깨어나지 못함";
            if (At(6) > 0) return "전원 버튼을 길게 눌러 끔";
        }
        catch (Exception ex) when (Survivable(ex) || ex is InvalidCastException or FormatException or OverflowException) { }
        return "원인이 기록되지 않은 종료";
    }

    /// <summary>
    /// WER 1001(버그체크 보고)의 코드와 이름. 첫 값에 코드가 없으면 그 값 그대로, 읽지 못하면 빈 문자열.
    /// </summary>
    public static string Safe(EventRecord rec)
    {
        try
        {
            var text = rec.Properties.Count > 0 ? rec.Properties[0]?.Value as string ?? "" : "";
            var m = Regex.Match(text, @"0x(?<hex>[0-9A-Fa-f]{1,8})\b");
            return m.Success ? Named(Convert.ToUInt32(m.Groups["hex"].Value, 16)) : text.Trim();
        }
        catch (Exception ex) when (Survivable(ex)) { return ""; }
    }

    /// <summary>이벤트 로그를 읽다 난 예외 가운데 「읽지 못했다」로 넘길 것.</summary>
    public static bool Survivable(Exception ex) =>
        ex is EventLogException or UnauthorizedAccessException or InvalidOperationException
            or PlatformNotSupportedException;

    private static string Named(uint code)
    {
        var info = BugCheck.Describe(code);
        return $"{info.Hex} {info.Name}";
    }
}
