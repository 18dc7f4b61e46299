using System;
using System.IO;
using System.Threading;

namespace TalveLor.Core.Safety;

/// <summary>
/// 검사 도중의 <b>멈춤</b>을 본다.
///
/// 부하 검사는 temps.jsonl·run.log 에 기록을 쓴다. 그 파일들이 <b>정해진 시간 동안 늘지 않으면</b>
/// 검사가 멈춘 것으로 보고 한 번 알린다. 기록 파일이 아직 없으면 검사가 시작되지 않은
/// 것이므로 아무것도 하지 않는다.
/// </summary>
public sealed class StallWatchdog : IDisposable
{
    /// <summary>기록이 이만큼 늘지 않으면 멈춘 것으로 본다.</summary>
    static public readonly TimeSpan Quiet = TimeSpan.FromMinutes(12);

    /// <summary>기록 파일을 확인하는 간격.</summary>
    private static readonly TimeSpan Every = TimeSpan.FromSeconds(30);

    private readonly string _runDir;            // 비우면 감시하지 않음
    private readonly Action<string> _onStall;   // null 이면 아무 일도 하지 않음
    private readonly Thread _thread;
    private int _fired;                         // 원자적으로 맞바꿔 한 번만 알린다

    /// <summary>멈춤을 감지한 시각.</summary>
    public DateTime? StalledAt { get; private set; }
    public string? Why { get; private set; }

    public StallWatchdog(string runDir, Action<string> onStall)
    {
        _runDir = runDir ?? "";
        _onStall = onStall ?? (static _ => { });
        _thread = new Thread(Loop) { IsBackground = true, Name = "TalveLor 멈춤 감시" };
        _thread.Start();
    }

    private void Loop()
    {
        // An empty run directory makes the thread exit at once.
        if (_runDir.Length == 0) return;
        while (!_stop.IsCancellationRequested)
        {
            // WaitOne returns true on cancellation, which exits the loop. The first check comes
            // only after one interval of 30 s.
            try { if (_stop.Token.WaitHandle.WaitOne(Every)) return; }
            catch (ObjectDisposedException) { return; }
            // File-access errors are swallowed, and the next round tries again.
            try { Check(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }

    private void Check()
    {
        // The stall is reported at most once per instance. The Exchange below settles any race.
        if (_fired != 0) return;

        var newest = DateTime.MinValue;
        bool any = false;
        foreach (var f in new[] { "temps.jsonl", "run.log" })
        {
            var p = Path.Combine(_runDir, f);
            if (!File.Exists(p)) continue;
            any = true;
            // Local write times are compared against DateTime.Now, so both sides use the same
            // clock basis.
            var t = File.GetLastWriteTime(p);
            if (t > newest) newest = t;
        }
        if (!any) return; // 아직 검사가 시작되지 않았다 — 이것은 멈춤이 아니다

        var quiet = DateTime.Now - newest;
        // The newest of the two files must be idle for at least 12 minutes.
        if (quiet < Quiet) return;

        if (Interlocked.Exchange(ref _fired, 1) != 0) return;

        StalledAt = DateTime.Now;
        Why = $"검사 기록이 {quiet.TotalMinutes:0}분째 늘지 않았습니다 — " +
              $"마지막 기록 {newest:HH:mm:ss}";
        // Exceptions thrown by the callback, other than out-of-memory, are dropped.
        try { _onStall.Invoke(Why); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private readonly CancellationTokenSource _stop = new();
    private bool _disposed;

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try { _stop.Cancel(); } catch (ObjectDisposedException) { }
        // Join waits at most 2 s, so a slow callback can still be running after Dispose returns.
        try { _thread.Join(TimeSpan.FromSeconds(2)); } catch (ThreadStateException) { }
        _stop.Dispose();
    }
}
