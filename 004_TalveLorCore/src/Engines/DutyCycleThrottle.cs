using System.Diagnostics;

namespace TalveLor.Core.Engines;

/// <summary>
/// 부하 루프를 N% 로 잠가두는 듀티사이클 조절기.
///
///   부하 루프 안에 `Gate()` 로 한 줄을 넣는다.
///     var throttle = new DutyCycleThrottle();
///     while (!ct.IsCancellationRequested)
///     {
///         throttle.Gate(ct);        // ← 여기
///         DoLoadWork();
///     }
///   부하 작업 자체는 손대지 않는다.
///
///   상한이 아니라 예산으로 운전한다. 창의 목표 비율만큼 일하면, 누적해 일한 시간
///   x(1/부하-1) 에서 이미 쉰 시간을 뺀 만큼 쉰다 — 기본 창에서 20% 부하는 4ms 일하고
///   16ms 쉰다. 누적 예산은 최근 몇 창 분량만 기억한다.
/// </summary>
public sealed class DutyCycleThrottle
{
    /// <summary>
    /// 듀티사이클 창 — 일한 시간 + 쉰 시간 = 이 시간. 기본 20ms.
    /// </summary>
    private readonly double _windowMs;

    /// <summary>
    /// Stopwatch timestamp where the current window began; Gate and RollWindowIfDue reset it after
    /// each window closes.
    /// </summary>
    private long _windowStart;
    private double _workedMs;
    private double _sumWorkedMs;
    private double _sumRestedMs;

    /// <summary>
    ///   누적 일·쉼 예산을 이 창 수 분량까지만 기억한다 — 넘으면 비율을 유지한 채 줄인다.
    /// </summary>
    private const int HorizonWindows = 10;

    /// <summary>한 번에 몰아 쉬는 최대 길이(창 수).</summary>
    private const int MaxRestWindows = 40;

    /// <summary>
    ///   최근 창마다 달성한 부하 비율 — <see cref="MeasuredLoad"/> 가 평균을 낸다.
    /// </summary>
    private readonly double[] _history = new double[8];

    private int _historyIndex;

    /// <summary>
    /// Starts at 1.0 so a throttle nobody configures runs at full load and never rests.
    /// </summary>
    private double _target = 1.0;
    /// <summary>
    /// NaN never equals any target, so the first Gate call always clears the budget and stores the
    /// target.
    /// </summary>
    private double _lastTarget = double.NaN;

    private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

    public DutyCycleThrottle(TimeSpan? window = null)
    {
        _windowMs = (window ?? TimeSpan.FromMilliseconds(20)).TotalMilliseconds;
        if (_windowMs < 1) _windowMs = 1;
        _windowStart = Stopwatch.GetTimestamp();
        // History starts at full load, so MeasuredLoad reads 1.0 until eight windows have been
        // recorded.
        for (var i = 0; i < _history.Length; i++) _history[i] = 1.0;
    }

    /// <summary>
    ///   이 역할의 부하 목표, 0.0~1.0.
    ///
    ///   읽기 쓰기 모두 `Volatile` 로 한다 — 다른 스레드에서 바꿔도 부하 루프가 바로 본다.
    /// </summary>
    public double TargetLoad
    {
        get => Volatile.Read(ref _target);
        set => Volatile.Write(ref _target, Math.Clamp(value, 0.0, 1.0));
    }

    /// <summary>
    ///   이 역할이 실제로 집행한 부하 비율, 0.0~1.0.
    /// </summary>
    public double MeasuredLoad
    {
        get
        {
            var sum = 0.0;
            lock (_history)
            {
                foreach (var v in _history) sum += v;
            }
            return sum / _history.Length;
        }
    }

    /// <summary>
    ///   부하 루프 한 바퀴마다 부른다. 창의 일할 몫을 채웠으면 예산만큼 쉬고 돌아온다.
    /// </summary>
    public void Gate(CancellationToken ct)
    {
        var target = TargetLoad;
        // Near-full targets skip resting entirely; dividing by a target this close to 1 would owe
        // only a sliver of rest.
        if (target >= 0.999)
        {
            ForgetPast();
            RollWindowIfDue(1.0);
            return;
        }
        // Equals rather than == so a NaN stored target compares cleanly on the first pass.
        if (!_lastTarget.Equals(target))
        {
            // 목표가 바뀌면 예전 예산은 버린다.
            ForgetPast();
            _lastTarget = target;
        }

        var now = Stopwatch.GetTimestamp();
        _workedMs = (now - _windowStart) * MsPerTick;
        // Still inside this window's work share; e.g. 20ms window at 0.2 returns until 4ms have
        // passed.
        if (_workedMs < _windowMs * target) return;

        _sumWorkedMs += _workedMs;
        // Rest owed so the running totals reach the target share: 4ms worked at 0.2 gives 4/0.2 -
        // 4 - 0 = 16ms.
        var owedRestMs = _sumWorkedMs / target - _sumWorkedMs - _sumRestedMs;
        var maxRestMs = _windowMs * MaxRestWindows;
        // Caps one rest at 40 windows (800ms by default), so a long stall in the work does not
        // produce an equally long sleep.
        if (owedRestMs > maxRestMs) owedRestMs = maxRestMs;

        var restedMs = 0.0;
        if (owedRestMs > 0)
        {
            var restStart = Stopwatch.GetTimestamp();
            Rest(owedRestMs, ct);
            // Measures the actual rest, since Sleep can overshoot; the overshoot lowers the next
            // window's owed rest.
            restedMs = (Stopwatch.GetTimestamp() - restStart) * MsPerTick;
        }
        _sumRestedMs += restedMs;

        var totalMs = _sumWorkedMs + _sumRestedMs;
        // With no time recorded yet, the target itself is logged instead of dividing by zero.
        Record(totalMs > 0 ? _sumWorkedMs / totalMs : target);

        var horizonMs = _windowMs * HorizonWindows;
        // Scaling both sums by the same factor keeps their ratio but limits memory to about ten
        // windows, so old debt fades.
        if (totalMs > horizonMs)
        {
            var scale = horizonMs / totalMs;
            _sumWorkedMs *= scale;
            _sumRestedMs *= scale;
        }

        _windowStart = Stopwatch.GetTimestamp();
        _workedMs = 0;
    }

    private void ForgetPast()
    {
        _sumWorkedMs = 0;
        _sumRestedMs = 0;
    }

    /// <summary>쉬지 않는 동안에도 창이 지나면 달성 비율을 기록한다.</summary>
    private void RollWindowIfDue(double achieved)
    {
        var now = Stopwatch.GetTimestamp();
        if ((now - _windowStart) * MsPerTick < _windowMs) return;
        Record(achieved);
        _windowStart = now;
        _workedMs = 0;
    }

    /// <summary>
    ///   지정한 시간만큼 쉰다 — 1.5ms 넘게 남으면 1ms 씩 자고, 나머지는 스핀으로 채운다.
    /// </summary>
    private static void Rest(double ms, CancellationToken ct)
    {
        var until = Stopwatch.GetTimestamp() + (long)(ms / MsPerTick);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var leftMs = (until - Stopwatch.GetTimestamp()) * MsPerTick;
            if (leftMs <= 0) return;
            // Below 1.5ms a 1ms Sleep could overshoot, so the remainder is spun instead.
            if (leftMs <= 1.5) break;
            Thread.Sleep(1);
        }

        var spin = new SpinWait();
        while (until - Stopwatch.GetTimestamp() > 0)
        {
            // Resetting before SpinOnce would yield keeps the wait a pure spin with no context
            // switch.
            if (spin.NextSpinWillYield) spin.Reset();
            spin.SpinOnce();
        }
    }

    private void Record(double achieved)
    {
        lock (_history)
        {
            _history[_historyIndex] = achieved;
            _historyIndex = (_historyIndex + 1) % _history.Length;
        }
    }
}
