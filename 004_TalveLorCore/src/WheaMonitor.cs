using System.Diagnostics.Eventing.Reader;

namespace TalveLor.Core;

/// <summary>
/// WHEA-Logger 채널 실시간 감시 — System 로그의 하드웨어 오류 이벤트를 수신해 심각도별로 집계한다.
/// FormatDescription은 수신 핸들러 안에서, 레코드를 Dispose하기 전에 호출해 문자열만 추출한다.
/// </summary>
public sealed class WheaMonitor : IDisposable
{
    private const string Provider = "Microsoft-Windows-WHEA-Logger";

    private EventLogWatcher? _watcher;
    // Collected·Fatal·Corrected는 OnRecord(EventLogWatcher의 워커 스레드)에서 갱신된다 — 동시 접근.
    private readonly List<WheaEvent> _collected = new();
    private readonly object _lock = new();

    public event Action<WheaEvent>? OnEvent;
    public int FatalCount { get; private set; }
    public int CorrectedCount { get; private set; }
    public IReadOnlyList<WheaEvent> Collected { get { lock (_lock) return _collected.ToList(); } }

    public void Start()
    {
        // Start is idempotent: a second call while a watcher exists does nothing, so OnRecord is
        // never subscribed twice.
        if (_watcher != null) return;
        // Off Windows there is no event log to watch, so no alert ever comes.
        if (!OperatingSystem.IsWindows()) return;
        const string query = $"*[System[Provider[@Name='{Provider}']]]";
        var q = new EventLogQuery("System", PathType.LogName, query);
        _watcher = new EventLogWatcher(q);
        _watcher.EventRecordWritten += OnRecord;
        _watcher.Enabled = true;
    }

    /// <summary>최근 <paramref name="window"/> 이내 기록(스냅샷) — 시간 창 비교의 현재 측정값.</summary>
    public static IReadOnlyList<WheaEvent> ReadRecent(TimeSpan window)
        => ReadRecentChecked(window).Events;

    /// <summary>읽기 성공 여부 + 결과 — 권한/채널 오류를 "정상 0건"과 구분(시간 창 비교용).</summary>
    public static (bool Ok, IReadOnlyList<WheaEvent> Events) ReadRecentChecked(TimeSpan window)
    {
        // Off Windows the log cannot be read: that is "unknown", not "no errors".
        if (!OperatingSystem.IsWindows()) return (false, Array.Empty<WheaEvent>());
        // The XPath filter compares against UTC system time, so the cutoff is built from UtcNow
        // and written in round-trip "o" format.
        var since = DateTime.UtcNow - window;
        var q = new EventLogQuery("System", PathType.LogName,
            $"*[System[Provider[@Name='{Provider}'] and TimeCreated[@SystemTime>='{since:o}']]]");
        var list = new List<WheaEvent>();
        try
        {
            using var reader = new EventLogReader(q);
            EventRecord? rec;
            while ((rec = reader.ReadEvent()) != null)
            {
                // Each record holds a native handle, so it is disposed right after Parse has
                // pulled out every string it needs.
                using (rec)
                {
                    var parsed = Parse(rec);
                    if (parsed != null) list.Add(parsed);
                }
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException)
        {
            return (false, Array.Empty<WheaEvent>());
        }
        return (true, list);
    }

    private void OnRecord(object? sender, EventRecordWrittenEventArgs e)
    {
        if (e.EventRecord == null) return;
        // The record is disposed when the handler returns; Parse must finish all reads of it
        // before then.
        using var rec = e.EventRecord;
        var parsed = Parse(rec);                 // 핸들러 안에서 문자열 추출(Dispose 전)
        if (parsed == null) return;
        // Counters and the list change together under one lock, so Collected and the counts agree;
        // FatalCount and CorrectedCount are read without it.
        lock (_lock)
        {
            _collected.Add(parsed);
            if (parsed.Severity == WheaSeverity.Fatal) FatalCount++;
            else if (parsed.Severity == WheaSeverity.Corrected) CorrectedCount++;
        }
        // Subscribers run on the watcher thread, outside the lock, so a slow handler cannot block
        // Collected readers.
        OnEvent?.Invoke(parsed);
    }

    private static WheaEvent? Parse(EventRecord rec)
    {
        string xml;
        // A record that cannot be rendered as XML is dropped entirely rather than counted.
        try { xml = rec.ToXml(); }
        catch { return null; }

        string? src = null, apic = null;
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(xml);
            // Data elements live in the event schema namespace; matching on a bare "Data" name
            // would find nothing.
            var ns = doc.Root?.Name.Namespace ?? System.Xml.Linq.XNamespace.None;
            foreach (var d in doc.Descendants(ns + "Data"))
            {
                var name = (string?)d.Attribute("Name");
                if (name == null) continue;
                if (name.Equals("ErrorSource", StringComparison.OrdinalIgnoreCase)) src = d.Value;
                else if (name.Equals("ApicId", StringComparison.OrdinalIgnoreCase)) apic = d.Value;
            }
        }
        catch { /* 속성 파싱 실패 시 오류원·ApicId 없이 진행 */ }

        string desc;
        try { desc = rec.FormatDescription() ?? ""; }
        catch { desc = ""; }   // 설명 서식화 실패 시 빈 문자열

        // A missing TimeCreated falls back to local now, while the query cutoff uses UTC.
        return new WheaEvent(
            rec.TimeCreated ?? DateTime.Now,
            rec.Id,
            SeverityOf(rec),
            rec.ProviderName ?? Provider,
            src, apic, desc, xml);
    }

    /// <summary>
    /// WHEA 이벤트 ID → 심각도 매핑. 18·20은 Fatal, 17·19·46·47은 Corrected.
    /// 그 밖의 ID는 이벤트 Level로 2차 판정한다.
    /// </summary>
    private static WheaSeverity SeverityOf(EventRecord rec)
    {
        var byEvt = rec.Id switch
        {
            18 or 20 => WheaSeverity.Fatal,
            17 or 19 => WheaSeverity.Corrected,
            46 or 47 => WheaSeverity.Corrected,
            _ => WheaSeverity.Unknown
        };
        // A recognised event ID always wins; Level is consulted only for IDs outside the table.
        if (byEvt != WheaSeverity.Unknown) return byEvt;

        // 2차: Level(1=Critical, 2=Error, 3=Warning, 4=Information, 5=Verbose).
        return rec.Level switch
        {
            1 or 2 => WheaSeverity.Fatal,
            3 => WheaSeverity.Corrected,                               // Warning 레벨 — Corrected 범주
            4 or 5 => WheaSeverity.Corrected,                           // Information/Verbose
            _ => WheaSeverity.Unknown
        };
    }

    public void Stop()
    {
        if (_watcher == null) return;
        // The handler is detached before Dispose so no further records reach OnRecord; failures
        // here are swallowed so Stop can always clear the field.
        try { _watcher.Enabled = false; _watcher.EventRecordWritten -= OnRecord; _watcher.Dispose(); }
        catch { /* ignore */ }
        _watcher = null;
    }

    public void Dispose() => Stop();
}
