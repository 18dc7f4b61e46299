using TalveLor.Core.Safety;

namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// Ok decides whether the run may go ahead; Warm marks a permitted run whose cooling numbers mean
/// nothing; Why is empty when there is nothing to say.
/// </summary>
public sealed record BenchStart(bool Ok, string Why, bool Warm)
{
    public static BenchStart Clear { get; } = new(true, "", false);
}

/// <summary>
/// One answer for the one question: when may a bench start — for both axes.
/// </summary>
/// <remarks>
/// A start that carries heat from the previous run makes the run look cooler
/// and steadier than it is, so such a start is still permitted but marked warm.
/// </remarks>
public static class BenchStartGate
{
    /// <summary>The two axes that hold one temperature record each.</summary>
    public const string Cpu = "cpu";
    public const string Gpu = "gpu";

    // The lock covers only the check and the record update, never the run that follows.
    private static readonly object Gate = new();

    /// <summary>
    /// The coldest start temperature seen on each axis; an axis is absent until
    /// a reading has been taken on it.
    /// </summary>
    private static readonly Dictionary<string, double> Coldest = new();

    public static double? ColdestOf(string axis)
    {
        lock (Gate)
            return Coldest.TryGetValue(axis, out double c) ? c : null;
    }

    /// <summary>Back to square one: forgets every recorded start temperature.</summary>
    public static void Forget()
    {
        lock (Gate)
            Coldest.Clear();
    }

    /// <summary>
    /// The gate's answer for starting a bench on the given axis. Refuse when the
    /// machine is on battery during a repeat. Otherwise permit the start; when it
    /// is warmer than the coldest recorded start allows, permit it but say plainly
    /// that its numbers indicate nothing about cooling.
    ///
    /// <para>
    /// When the start temperature or the power state cannot be read, the run is
    /// permitted silently rather than blocked by a measurement that isn't there.
    /// </para>
    /// </summary>
    public static BenchStart Judge(
        string axis, double? startTempC, bool? onBattery, bool repeating)
    {
        // A battery refusal is the only one the gate makes, and it applies only to repeated runs.
        if (repeating && onBattery == true)
            return new BenchStart(false,
                "배터리로 돌고 있어 되풀이해 재지 않았습니다 — 전원을 꽂으면 제대로 잴 수 있고, 지금 재시려면 「빠르게」를 골라 주십시오.",
                false);

        // A missing or non-finite temperature also leaves the record untouched, so a bad reading
        // cannot become the coldest start.
        if (startTempC is not double t || !double.IsFinite(t))
            return BenchStart.Clear;

        double? previous;
        lock (Gate)
        {
            // Reading and updating happen under one lock, so two starts at once cannot both see a
            // stale previous value.
            previous = Coldest.TryGetValue(axis, out double prev) ? prev : null;
            if (previous is not double p || t < p)
                Coldest[axis] = t;
        }

        // The first reading on an axis has nothing to compare against and is always clear.
        if (previous is double c)
        {
            // Six degrees of headroom above the coldest recorded start.
            float target = CoolDownRule.Target(c, (float)c + 6f);
            // Example: coldest 40°C allows up to the target derived from 40 and 46; a start at
            // 50°C is marked warm.
            if (t > target)
                return new BenchStart(true,
                    $"직전 부하 뒤라 시작 온도가 {t:0}°C 입니다(가장 찼을 때 {c:0}°C). " +
                    "재기는 하지만, 이번 판으로 냉각을 판단하지는 않습니다 — 잔열 때문에 빨리 안정된 것처럼 보일 수 있습니다.",
                    true);
        }
        return BenchStart.Clear;
    }
}
