using System.Diagnostics.Eventing.Reader;
using System.Runtime.Versioning;

namespace TalveLor.Core;

/// <summary>
/// 검사 창 동안 랜 어댑터·USB 연결이 끊겼다 붙은 이력. 벤치가 도는 사이 네트워크나 외장 저장장치가
/// 한 번 끊기면 결과는 "이상 없음"으로 나오지만 작업은 이미 실패한 상태다.
///
/// 감지는 양쪽 신호를 함께 본다.
///
/// 1) 링크 이벤트 — 랜은 System 로그의 27/32/33, USB는 Kernel-PnP/Configuration 채널의 411/430/441.
/// 2) 부팅 시각 — System 로그의 `Microsoft-Windows-Kernel-Boot` 27/32. 부팅 반경 안의 랜 끊김은 셈에서
///    제외한다.
/// </summary>
[SupportedOSPlatform("windows")]
public static class LinkStability
{
    /// <summary>부팅은 정상 갭이다 — 부팅마다 USB도 내려갔다 다시 올라간다. 이 반경 안의 내려가기는 부팅 것으로 본다.</summary>
    public static readonly TimeSpan BootGuard = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Off Windows both sources are unreadable; otherwise collects boot marks first because the LAN
    /// count filters against them.
    /// </summary>
    public static LinkScan Read(TimeSpan window)
    {
        // Off Windows there is no event log: both sources are reported as unreadable, not as quiet.
        if (!OperatingSystem.IsWindows())
            return new LinkScan(Array.Empty<LinkFlap>(), ["랜 끊김 이력", "USB 끊김 이력"], 0);

        List<LinkFlap> flaps = [];
        List<string> bad = [];
        // The XPath timediff filter takes milliseconds back from now, e.g. a 30-minute window
        // gives 1800000.
        long sinceMs = (long)window.TotalMilliseconds;

        // A failed boot read leaves the list empty, so LAN flaps are then counted without the boot
        // exclusion.
        List<DateTime> boots = ReadBootMarks(sinceMs, out bool bootsOk);
        if (!bootsOk) bad.Add("재부팅 시각");

        Collect(flaps, bad, "랜", "System",
            $"*[System[TimeCreated[timediff(@SystemTime) <= {sinceMs}]]] and " +
            $"*[System[(EventID=27 or EventID=32 or EventID=33)]]",
            "네트워크 어댑터",
            NotNetwork, boots);
        // USB events are passed no provider filter, but events within the boot radius are
        // excluded like LAN ones.
        Collect(flaps, bad, "USB", PnpChannel,
            $"*[System[TimeCreated[timediff(@SystemTime) <= {sinceMs}]]] and " +
            $"*[System[(EventID=411 or EventID=430 or EventID=441)]]",
            "USB 장치", skipNear: boots);

        return new LinkScan(flaps, bad, boots.Count);
    }

    /// <summary>USB 연결 이벤트를 읽는 Kernel-PnP 채널.</summary>
    public const string PnpChannel = "Microsoft-Windows-Kernel-PnP/Configuration";

    /// <summary>검사 창 안의 부팅 시각을 모은다. 읽지 못하면 <paramref name="ok"/>가 false다.</summary>
    private static List<DateTime> ReadBootMarks(long sinceMs, out bool ok)
    {
        List<DateTime> marks = [];
        ok = true;
        try
        {
            using EventLogReader reader = new(new EventLogQuery("System", PathType.LogName,
                $"*[System[TimeCreated[timediff(@SystemTime) <= {sinceMs}]]] and " +
                $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Boot']]] and " +
                $"*[System[(EventID=27 or EventID=32)]]"));
            // Each record is disposed as it is read; records without a timestamp are skipped.
            for (EventRecord? e = reader.ReadEvent(); e != null; e = reader.ReadEvent())
                using (e)
                    if (e.TimeCreated is { } t) marks.Add(t);
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException)
        {
            // Marks read before the failure are still returned alongside ok = false.
            ok = false;
        }
        return marks;
    }

    /// <param name="skipNear">있으면 이 시각들 ±<see cref="BootGuard"/> 안의 것은 셈에서 제외한다.</param>
    private static void Collect(List<LinkFlap> into, List<string> bad, string kind, string log,
        string xpath, string fallbackName, string[]? skipProviders = null, List<DateTime>? skipNear = null)
    {
        try
        {
            using EventLogReader reader = new(
                new EventLogQuery(log, PathType.LogName, xpath));
            // One LinkFlap per kind summarises all surviving events: count, latest time and first
            // readable device name.
            int n = 0;
            DateTime? last = null;
            string? name = null;
            for (EventRecord? e = reader.ReadEvent(); e != null; e = reader.ReadEvent())
                using (e)
                {
                    // Provider names compare case-insensitively against the exclusion list.
                    if (skipProviders != null && e.ProviderName is { } pv
                        && skipProviders.Contains(pv, StringComparer.OrdinalIgnoreCase)) continue;
                    // 부팅 반경 안의 끊김은 정상 갭이다
                    if (skipNear != null && skipNear.Count > 0 && e.TimeCreated is { } ec
                        && skipNear.Any(b => (ec - b).Duration() <= BootGuard)) continue;
                    n++;
                    // Events lacking a timestamp still count but cannot set the latest time.
                    if (e.TimeCreated is { } t && (last == null || t > last)) last = t;
                    name ??= FirstDeviceName(e);
                }
            // Nothing is added when all events were filtered out, so zero-count flaps never
            // appear.
            if (n > 0) into.Add(new LinkFlap(kind, name ?? fallbackName, n, last));
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException
                                       or System.Runtime.InteropServices.COMException)
        {
            // A read failure drops any partial count for this kind and records only the source
            // name.
            bad.Add(kind + " 끊김 이력");
        }
    }

    private static string? FirstDeviceName(EventRecord e)
    {
        // 기기 이름은 이벤트마다 위치가 달라 속성을 훑어 짧은 문자열 하나를 쓴다
        try
        {
            foreach (EventProperty? p in e.Properties)
                if (p.Value is string s)
                {
                    s = s.Trim();
                    // Keeps 4 to 79 characters and rejects device paths with backslashes and
                    // GUID-like strings starting with a brace.
                    if (s.Length is > 3 and < 80
                        && !s.Contains('\\') && !s.StartsWith('{')) return s;
                }
        }
        catch (Exception ex) when (ex is EventLogException or InvalidOperationException)
        {
            // 이벤트 속성을 읽지 못한 건 판정에 치명적이지 않다 — 대체 이름으로 둔다
        }
        return null;
    }

    /// <summary>랜 끊김으로 세지 않는 System 로그 공급자.</summary>
    private static readonly string[] NotNetwork =
    {
        "Microsoft-Windows-Kernel-Boot", "Microsoft-Windows-Kernel-General",
        "Microsoft-Windows-Kernel-Power", "volsnap", "Microsoft-Windows-Kernel-PnP",
        "Microsoft-Windows-FilterManager", "Microsoft-Windows-Ntfs",
    };

    /// <summary>끊김 3건부터 "경고"로 본다.</summary>
    public const int NoisyThreshold = 3;

    /// <summary>유의한 끊김을 안내 문구로.</summary>
    public static IReadOnlyList<string> Concerns(IReadOnlyList<LinkFlap> flaps)
    {
        List<string> c = [];
        // Only flaps with 3 or more events produce a message; empty input gives an empty list.
        foreach (LinkFlap f in flaps)
            if (f.Events >= NoisyThreshold)
                c.Add($"{f.Kind} 연결이 검사 중 {f.Events}회 끊겼다 붙었습니다 — " +
                      "케이블·포트·드라이버를 확인해 보시기 바랍니다");
        return c;
    }
}
