namespace TalveLor.Core.Safety;

/// <summary>
/// 스트레스 부하의 강도를 일정 주기로 바꾼다.
///
/// <para>단계마다 <see cref="Hold"/> 만큼 머물고, 단계를 오르내리는 한 바퀴를
/// 정해진 횟수만큼 돈다. 일정 부하 대신 강도를 바꿔 가며 부하를 건다.</para>
/// </summary>
public sealed class LoadModulator
{
    /// <summary>
    /// 한 바퀴의 강도 배열 — <paramref name="steps"/> 를 끝까지 오른 뒤 양 끝을 빼고 되짚어 내려온다:
    /// <paramref name="steps"/>=[.3,.6,1] → [.3,.6,1,.6].
    /// 다음 바퀴가 첫 단계에서 다시 시작하므로 끝값이 겹치지 않는다.
    /// </summary>
    public static double[] RoundOf(double[] steps)
    {
        ArgumentNullException.ThrowIfNull(steps);
        // 단계가 1개 이하면 오르내릴 게 없다.
        if (steps.Length < 2) return steps;
        // The mirror drops both ends, so [.3,.6,1,.8] becomes [.3,.6,1,.8,.6,1]. An input of
        // length 2 adds nothing and stays [a,b].
        return steps.Concat(steps[1..^1].Reverse()).ToArray();
    }

    public LoadModulator(double[] steps, TimeSpan hold, int rounds)
    {
        ArgumentNullException.ThrowIfNull(steps);
        _levels = RoundOf(steps);
        _hold = hold;
        // A rounds value of zero or below is counted as one round, so Total is never zero because
        // of rounds.
        _rounds = Math.Max(1, rounds);
        // This only happens when steps is empty, because RoundOf hands a short array back
        // unchanged.
        if (_levels.Length == 0) _levels = [1.0];   // 빈 배열로는 Now() 가 Levels[0] 에서 터진다
    }

    private readonly double[] _levels;
    private readonly TimeSpan _hold;
    private readonly int _rounds;
    private DateTime _startedAt;

    /// <summary>
    /// With hold 10 s, four levels and two rounds, Total is 80 s.
    /// </summary>
    public TimeSpan Total => TimeSpan.FromSeconds(_hold.TotalSeconds * _levels.Length * _rounds);
    public TimeSpan Hold => _hold;
    public IReadOnlyList<double> Levels => _levels;

    public void Start(DateTime now) => _startedAt = now;

    public bool Done(DateTime now) => now - _startedAt >= Total;

    public double Now(DateTime now)
    {
        var elapsed = (now - _startedAt).TotalSeconds;
        if (elapsed < 0) return _levels[0];
        // If hold is zero the division gives infinity, or NaN when elapsed is also zero, and the
        // int cast then gives an unspecified value. The clamp and modulo only keep a negative
        // index from being used.
        var step = (int)(elapsed / _hold.TotalSeconds);
        // Past Total the index wraps back to the first level, so callers should stop on Done
        // rather than rely on Now.
        return _levels[Math.Clamp(step, 0, int.MaxValue) % _levels.Length];
    }

    public int Round(DateTime now)
    {
        var elapsed = Math.Max(0, (now - _startedAt).TotalSeconds);
        var span = _hold.TotalSeconds * _levels.Length;
        // A zero span would divide by zero, so it reports round 1. After the last round the value
        // stays at _rounds.
        return span <= 0 ? 1 : Math.Min(_rounds, (int)(elapsed / span) + 1);
    }
}
