using System.Diagnostics.Eventing.Reader;
using System.Runtime.InteropServices;

namespace TalveLor.Core;

/// <summary>
/// 시스템 로그에서 그래픽 드라이버 복구(TDR, Event 4101) 이벤트를 센다.
/// </summary>
public static class GpuDriverRecovery
{
    public const int TdrEventId = 4101;
    public sealed record Scan(IReadOnlyList<DriverRecovery> Events, string? Unreadable)
    {
        public int Total => Events.Sum(e => e.Count);
    }

    public const int NoisyThreshold = 1;

    /// <summary>이벤트 속성 가운데 드라이버 이름으로 보이는 첫 문자열</summary>
    private static string? DriverName(EventRecord e)
    {
        try
        {
            var props = e.Properties;
            for (var i = 0; i < props.Count; i++)
            {
                // The first trimmed string property of 3 to 39 characters is taken as the name;
                // shorter or longer strings are skipped, and null means none matched.
                if (props[i].Value is string s && (s = s.Trim()).Length is > 2 and < 40) return s;
            }
        }
        catch (Exception ex) when (ex is EventLogException or InvalidOperationException)
        {
            // 속성을 읽지 못하면 이름 없이 센다
        }
        return null;
    }

    /// <summary>지난 window 안의 드라이버 복구 이벤트 (Windows만)</summary>
    public static Scan Read(TimeSpan window)
    {
        // Off Windows there is no event log, so the result is unreadable, not zero events.
        if (!OperatingSystem.IsWindows())
            return new([], "이벤트 로그를 읽지 못했습니다");
        var ms = (long)window.TotalMilliseconds;
        try
        {
            // The query keeps only Display-provider events with ID 4101 whose age in milliseconds
            // is at most the window, e.g. one hour gives timediff <= 3600000.
            var query = new EventLogQuery("System", PathType.LogName,
                $"*[System[TimeCreated[timediff(@SystemTime) <= {ms}]]] and " +
                $"*[System[Provider[@Name='Display']]] and " +
                $"*[System[(EventID={TdrEventId})]]");
            using var reader = new EventLogReader(query);
            // 드라이버 이름별로 횟수와 마지막 시각을 모은다
            var counts = new Dictionary<string, (int Count, DateTime? Last)>(
                StringComparer.OrdinalIgnoreCase);
            // Each record is disposed right after counting, since only the name and time are kept.
            for (var e = reader.ReadEvent(); e is not null; e = reader.ReadEvent())
                using (e)
                {
                    // Events without a usable name are pooled under one shared Korean label rather
                    // than dropped, so the total still counts them.
                    var key = DriverName(e) ?? "그래픽 드라이버";
                    counts.TryGetValue(key, out var prev);
                    // Keeps the latest creation time seen for the key; an event with no time
                    // leaves the previous value unchanged.
                    var last = e.TimeCreated is DateTime t && (prev.Last is null || t > prev.Last)
                        ? t : prev.Last;
                    counts[key] = (prev.Count + 1, last);
                }
            var events = counts.Select(kv => new DriverRecovery(kv.Key, kv.Value.Count, kv.Value.Last))
                .OrderByDescending(x => x.Count).ToArray();
            // A null Unreadable marks a completed read, so an empty list here means no events
            // rather than a failed read.
            return new(events, null);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException
                                        or COMException)
        {
            // 권한·로그 채널 문제 — 없는 것으로 넘어가지 않고 그렇게 남긴다
            return new([], "이벤트 로그를 읽지 못했습니다");
        }
    }

    /// <summary>사용자에게 보여 줄 안내 문구 한 줄</summary>
    public static IReadOnlyList<string> Concerns(Scan scan, bool duringCheck)
    {
        // No events, including a failed read, yield no advice.
        if (scan.Total < 1) return [];
        var names = string.Join(" · ", scan.Events.Select(e => e.Describe()));
        return [duringCheck
            ? $"검사 중에 그래픽 드라이버가 멈췄다 되살아났습니다 ({names}). "
              + "화면이 잠깐 깜빡이는 그 증상입니다 — 그래픽카드 드라이버를 다시 "
              + "설치해 보시고, 그래도 같으면 카드나 전원 공급을 확인해 보시기 바랍니다."
            : $"최근에 그래픽 드라이버가 멈췄다 되살아난 기록이 있습니다 ({names}). "
              + "검사 중에 난 것은 아닙니다 — 이전에 있었던 일입니다."];
    }
}
