/*
 * Sums wall time per phase id. Enter closes the open phase and starts a new one, ignores
 * re-entering the open id, and Finish closes without opening another. Callers pass the time in,
 * and a clock that goes backwards counts as zero.
 */
namespace TalveLor.Core;

// 검사가 돌아가는 동안 단계마다 걸린 시간을 잰다 — 같은 단계에 다시 들어오면 더한다.
public sealed class RunClock
{
    readonly Dictionary<string, TimeSpan> _done = new();
    DateTime _since;

    public string? Current { get; private set; }
    public IReadOnlyDictionary<string, TimeSpan> Done => _done;

    public void Enter(string phaseId, DateTime now)
    {
        if (string.IsNullOrEmpty(phaseId) || Current == phaseId) return;
        Close(now);
        Current = phaseId;
        _since = now;
    }
    public void Finish(DateTime now) { Close(now); Current = null; }

    public TimeSpan CurrentElapsed(DateTime now) => Current is null ? TimeSpan.Zero : Max(TimeSpan.Zero, now - _since);

    void Close(DateTime now)
    {
        var id = Current; if (id is null) return;
        var dur = Max(TimeSpan.Zero, now - _since);
        // A repeat visit adds to the earlier total.
        _done[id] = _done.TryGetValue(id, out var prev) ? prev + dur : dur;
    }
    static TimeSpan Max(TimeSpan a, TimeSpan b) => a > b ? a : b;
}
