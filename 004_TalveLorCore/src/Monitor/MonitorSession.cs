using System.Threading;

namespace TalveLor.Core.Monitor;

/// <summary>
/// 모니터 창 하나의 컨트롤러.
///
/// 센서를 <see cref="Interval"/>마다 읽어 표본을 내고, WHEA 이벤트를 알림으로 전한다.
/// 틱은 값을 받아 넘기기만 하고, 그리기는 UI 쪽의 몫이다.
///
/// Start/Stop은 닫기 단축키·백그라운드 스레드·창 소유자에게서 겹쳐 올 수 있어
/// 상태 전이만 잠근다.
/// </summary>
public sealed class MonitorSession : IDisposable
{
    /// <summary>표본 틱 간격 (1초).</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(1);

    private readonly SensorHub _sensors;
    private readonly WheaMonitor _whea;
    private readonly bool _ownsHub;
    private readonly Timer _tick;
    private readonly CpuCoreLoad _coreLoad = new();
    // WHEA 이벤트 쪽에서 올리고 틱이 읽는 누계.
    private int _wheaFatal;
    private int _wheaCorrected;
    // 상태 전이만 잠가 센서 열기·닫기와 이벤트 구독은 바깥에서 한다.
    private readonly object _gate = new();
    private bool _running;

    public MonitorSession(SensorHub? sensors = null)
    {
        _ownsHub = sensors is null;
        _sensors = sensors ?? new SensorHub();
        _whea = new WheaMonitor();
        _whea.OnEvent += OnWheaEvent;
        _tick = new Timer(Tick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public DateTime StartedAt { get; private set; }

    public event Action<MonitorSample>? OnSample;
    public event Action<MonitorAlert>? OnAlert;

    public void Start()
    {
        // Only the flag flip is locked, so a concurrent second Start returns at once, while
        // opening the hub and starting WHEA happen outside the lock.
        lock (_gate) { if (_running) return; _running = true; }
        if (_ownsHub) _sensors.Open();
        _whea.Start();
        StartedAt = DateTime.Now;
        // A zero due time gives the first sample immediately, and after that one sample per
        // Interval.
        _tick.Change(TimeSpan.Zero, Interval);
    }

    /// <summary>멈추고 센서와 이벤트 구독을 내려놓는다.</summary>
    public void Stop()
    {
        lock (_gate) { if (!_running) return; _running = false; }
        // Stopping the timer does not wait for a tick already running. That tick rechecks
        // _running, but it can still be reading when a session-owned hub is disposed.
        _tick.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _whea.Stop();
        // 세션이 만든 허브만 내려놓는다 — 받은 허브는 호출자의 것이다.
        if (_ownsHub) _sensors.Dispose();
    }

    private void Tick(object? _)
    {
        // This checks the flag under the same lock, so ticks that fire after Stop exit without
        // touching the sensors.
        lock (_gate) { if (!_running) return; }
        IReadOnlyList<SensorReading> read;
        try { read = _sensors.Read(); }
        catch { return; } // 한 틱 실패가 창을 죽이게 두지 않는다

        var readings = SafetyReadings.From(read);
        var load = _coreLoad.Read();
        OnSample?.Invoke(new MonitorSample(
            DateTime.Now,
            readings,
            read,
            load, _wheaFatal, _wheaCorrected));
    }

    private void OnWheaEvent(WheaEvent e)
    {
        // Counters are raised with Interlocked because WHEA events arrive on a different thread
        // from the timer tick.
        if (e.IsFatal) Interlocked.Increment(ref _wheaFatal);
        else Interlocked.Increment(ref _wheaCorrected);

        OnAlert?.Invoke(new MonitorAlert(
            e.At,
            e.IsFatal ? MonitorAlertKind.Fatal : MonitorAlertKind.Corrected,
            e.Description,
            e.RawXml));
    }

    public void Dispose()
    {
        // Stop runs first so an owned hub is released before the timer and the WHEA monitor are
        // disposed. Calling Dispose twice makes Stop return early.
        Stop();
        _tick.Dispose();
        _whea.Dispose();
    }
}

/// <summary>한 틱의 표본.</summary>
public sealed record MonitorSample(
    DateTime At,
    SafetyReadings Readings,
    IReadOnlyList<SensorReading> Raw,
    IReadOnlyList<double> CoreLoads,
    int WheaFatalSoFar,
    int WheaCorrectedSoFar)
{
    /// <summary>
    /// This guards against a null CoreLoads, so with no cores the average, max and min are all null
    /// instead of throwing.
    /// </summary>
    private IReadOnlyList<double> Loads => CoreLoads ?? [];

    public float? LoadAvg => Loads.Count > 0 ? (float)Loads.Average() : null;
    public float? LoadMax => Loads.Count > 0 ? (float)Loads.Max() : null;
    public float? LoadMin => Loads.Count > 0 ? (float)Loads.Min() : null;
}

/// <summary>WHEA 이벤트 하나의 알림.</summary>
public sealed record MonitorAlert(DateTime At, MonitorAlertKind Kind, string? Message, string? RawXml);
