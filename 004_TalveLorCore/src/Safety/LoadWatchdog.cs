using System.Threading;

namespace TalveLor.Core.Safety;

/// <summary>
/// 검사하는 동안 계속 켜 두는 감시자. 중단 조건을 만족하면 읽기를 멈추고 알린다.
///
/// 부하를 끄는 쪽은 여기가 아니라 호출 측이다 — 감시자는 CPU·GPU 부하를 직접 다루지 않는다.
/// </summary>
public sealed class LoadWatchdog : IDisposable
{
    /// <summary>검사하는 동안 1 초마다 읽고 판정한다.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(1);

    private readonly CancellationTokenSource _quit;
    private readonly Thread _thread;
    private int _checks;
    private volatile string? _abortReason;

    /// <summary>감시 중 멈춘 사유. 멈추지 않았으면 <c>null</c>.</summary>
    public string? AbortReason => _abortReason;

    /// <summary>몇 번 읽었나 — "돌지 않았다" 와 "오래 돌았다" 를 구분하는 대상은 이 값이다.</summary>
    public int Checks => Volatile.Read(ref _checks);

    private LoadWatchdog(Thread thread, CancellationTokenSource quit)
    {
        _thread = thread;
        _quit = quit;
    }

    /// <summary>
    /// <paramref name="read"/>: 그때의 온도·팬. 부하는 건드리지 않는다.
    /// <paramref name="judge"/>: 읽은 값을 판정에 넘긴다.
    /// <paramref name="onAbort"/>: 중단 조건을 만났을 때 한 번 부르고, 감시 스레드는 끝난다.
    /// </summary>
    public static LoadWatchdog Start(Func<SafetyReadings> read, Func<SafetyReadings, GuardVerdict> judge,
        Action<string> onAbort, TimeSpan? interval = null)
    {
        ArgumentNullException.ThrowIfNull(read);
        ArgumentNullException.ThrowIfNull(judge);
        ArgumentNullException.ThrowIfNull(onAbort);

        var every = interval ?? DefaultInterval;
        // A zero or negative interval would make WaitOne return at once and spin the loop, so it
        // falls back to 1 s.
        if (every <= TimeSpan.Zero) every = DefaultInterval;

        // 스레드를 먼저 만들고, 감시자 객체를 만든 뒤에 시작한다 — 스레드는 시작된 뒤에야 dog 를 읽는다.
        LoadWatchdog? dog = null;
        var quit = new CancellationTokenSource();
        var stopSignal = quit.Token.WaitHandle;

        var thread = new Thread(() =>
        {
            // This is safe because dog is assigned before thread.Start, and starting a thread
            // publishes earlier writes to it.
            var me = dog!;
            // The wait doubles as the stop check. Cancelling sets the handle, so the loop leaves
            // within one wait without another read.
            while (!stopSignal.WaitOne(every))
            {
                SafetyReadings? readings;
                try { readings = read(); }
                catch (Exception ex) when (ex is not OperationCanceledException) { continue; }
                if (readings is null) continue;   // 이 주기에 읽은 값이 없으면 판정하지 않고 다음 주기로 넘어간다

                GuardVerdict verdict;
                try { verdict = judge(readings); }
                catch (Exception ex) when (ex is not OperationCanceledException) { continue; }

                // A cycle is counted only when both read and judge succeed, so Checks tells "never
                // judged" apart from "ran a long time".
                Interlocked.Increment(ref me._checks);

                if (verdict.State == GuardState.Aborted)
                {
                    // The reason is written before onAbort runs, so a callback that reads
                    // AbortReason sees it.
                    me._abortReason = verdict.Reason ?? "안전 한계 도달";
                    // A throwing callback cannot crash the background thread. The thread still
                    // ends after the first abort, so onAbort runs only once.
                    try { onAbort(me._abortReason); }
                    catch (Exception ex) when (ex is not OperationCanceledException) { }
                    return;
                }
            }
        })
        {
            // As a background thread it does not keep the process alive when the app exits.
            IsBackground = true,
            Name = "talvelor-guard",
            Priority = ThreadPriority.AboveNormal,
        };

        dog = new LoadWatchdog(thread, quit);
        thread.Start();
        return dog;
    }

    public void Dispose()
    {
        _quit.Cancel();
        // 스레드가 멈춘 뒤에만 폐기한다 — 스레드가 아직 WaitHandle 을 기다리는 중에 폐기하면 안 된다.
        // 제한 시간 안에 멈추지 않으면 폐기하지 않는다.
        if (_thread.Join(TimeSpan.FromSeconds(3)))
            _quit.Dispose();
    }
}
