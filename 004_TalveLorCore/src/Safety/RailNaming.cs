/*
 * RailNaming
 * === Recover the 3.3 / 5 / 12 V rails on boards that don't name them ===
 *
 * On some boards the Super I/O voltage channels are published with no usable name, so a
 * name match finds none of the rails. A rail that cannot be recognised by its NAME can still
 * be recognised by its VALUE landing in the physically plausible range for that rail
 * (12 V ≈ 11.4–12.6, 5 V ≈ 4.75–5.25, 3.3 V ≈ 3.135–3.465).
 *
 * THE RULES
 *
 *  1. NAMED wins. Unnamed-but-plausible is a FALLBACK, never an override. If a channel that
 *     carries a rail keyword reads inside a rail's range, nothing is guessed for that rail.
 *
 *  2. ESTIMATED is disclosed. A guess carries the sensor it came from, and EstimatedNote
 *     states that the rail was inferred from its value.
 *
 *  3. COLLISION skips. If exactly ONE unnamed channel falls in a rail's range, it is that rail
 *     and the guess is offered. If none or TWO OR MORE candidates fall in the range, no guess
 *     is made.
 */
using System.Globalization;

namespace TalveLor.Core.Safety;

public static class RailNaming
{
    /// <summary>Plausible reading range (V) for each rail.</summary>
    public static (float Min, float Max) PlausibleRange(RailKind kind) => kind switch
    {
        RailKind.V3P3 => (3.135f, 3.465f),
        RailKind.V5 => (4.75f, 5.25f),
        RailKind.V12 => (11.4f, 12.6f),
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    /// <summary>True if this channel carries no information about which rail it is. An EMPTY
    /// name counts, and a generic "Voltage..." / "VIN..." label counts too. Eligibility of the
    /// VALUE is decided separately.
    ///
    /// Only names that EXPLICITLY identify a rail are rejected: 12V / 5V / 3.3V / 3V3 / AVCC /
    /// VCC. A name that carries no rail keyword at all is unnamed, whatever its case or wording.</summary>
    public static bool LooksUnnamed(string sensorName)
    {
        // Null, empty and whitespace-only names are all unnamed. They are still eligible if their
        // value lands in range.
        if (string.IsNullOrWhiteSpace(sensorName)) return true;
        var n = sensorName.Trim().ToLowerInvariant();
        // This is a plain substring test, so "vcc" also matches "avcc" and any longer label that
        // contains it. "5v" also matches inside "15v" or "25v", so such names count as named.
        return !(n.Contains("12v") || n.Contains("5v") || n.Contains("3.3v") ||
                 n.Contains("3v3") || n.Contains("avcc") || n.Contains("vcc"));
    }

    /// <summary>The sensor a guessed rail came from and the value it read. <c>(name, value)</c> pairs.</summary>
    public static RailGuess? GuessByValue(RailKind kind,
        IReadOnlyList<(string SensorName, float Value)>? candidates)
    {
        // Null and an empty list both mean there is nothing to guess from, so no rail is offered.
        if (candidates == null || candidates.Count == 0) return null;
        var (lo, hi) = PlausibleRange(kind);
        var inRange = new List<(string Sensor, float Value)>();
        foreach (var (name, v) in candidates)
        {
            // Both bounds are inclusive, so a reading of exactly 4.75 or 5.25 still counts as a 5
            // V candidate.
            if (v < lo || v > hi) continue;
            // A channel in range but WITH a rail name is a named rail — no guess is made.
            if (!LooksUnnamed(name)) return null;
            inRange.Add((name, v));
        }
        // Exactly one → unambiguous. Zero → nothing to guess from. 2+ → COLLISION, skip.
        if (inRange.Count != 1) return null;
        // The guess keeps the raw reading. Checking it against the ±8 % band is left to RailRule.
        var (sensor, value) = inRange[0];
        // An empty name arrives as an empty (or whitespace) string and is shown as "(이름 없음)".
        return new RailGuess(value, string.IsNullOrWhiteSpace(sensor) ? "(이름 없음)" : sensor);
    }

    /// <summary>How many unnamed channels fall in a rail's range. >1 means <see cref="GuessByValue"/>
    /// will decline (COLLISION). Returns 0 when there are no candidates at all.</summary>
    public static int CountInRange(RailKind kind,
        IReadOnlyList<(string SensorName, float Value)>? candidates)
    {
        // Unlike GuessByValue, a named channel in range is skipped here rather than ending the
        // count. A count of 1 therefore does not guarantee that GuessByValue will offer a guess.
        if (candidates == null) return 0;
        var (lo, hi) = PlausibleRange(kind);
        int n = 0;
        foreach (var (name, v) in candidates)
        {
            if (v < lo || v > hi) continue;
            if (!LooksUnnamed(name)) continue;
            n++;
        }
        return n;
    }

    public static string RailLabel(RailKind kind) => kind switch
    {
        RailKind.V3P3 => "3.3V",
        RailKind.V5 => "5V",
        RailKind.V12 => "12V",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    public static string EstimatedNote(RailKind kind, RailGuess guess) =>
        $"{RailLabel(kind)} 전압 {guess.Value.ToString("0.00", CultureInfo.InvariantCulture)}V — " +
        $"보드가 이름을 안 붙여 값으로 추정했습니다({guess.SensorName})";

    /// <summary>Rails whose reading in the most recent run came from a value-range guess
    /// rather than a named channel. Empty for any board that names its rails.</summary>
    public static IReadOnlyList<string> LastGuessed { get; set; } = Array.Empty<string>();
}

/// <summary>
/// RailRule
/// === Evaluate the measured 3.3 / 5 / 12 V rails against their nominal within a flat ±8 % band ===
///
/// WHAT THE THRESHOLD IS
/// A flat ±8 %:  a reading outside [nominal * 0.92, nominal * 1.08] is a concern.
///   3.3 V → allowed span 3.036 V – 3.564 V
///   5   V → allowed span 4.60  V – 5.40  V
///   12  V → allowed span 11.04 V – 12.96 V
///
/// THE SKIP FOR NEGATIVE / ZERO READINGS
/// A rail reading that is negative, zero or not finite is an unreadable / floor reading,
/// not a genuine sag, so no "too low" concern is produced for it.
///
/// HARDWARE-FREE
/// Pure static transform over plain data.
/// </summary>
public static class RailRule
{
    /// <summary>Flat fractional tolerance. A rail more than this fraction off nominal, on
    /// EITHER side, is a concern — except a negative / zero / non-finite reading.</summary>
    public const double Tolerance = 0.08;

    /// <summary>
    /// The ±8 % note for a single measured rail, or null when the rail is absent, unreadable
    /// (negative / zero / non-finite) or sits inside its allowed span [nominal*0.92, nominal*1.08].
    /// </summary>
    public static string? Concern(float? measured, double nominal, string name)
    {
        if (measured is null) return null;                 // unread — not a concern
        var v = measured.Value;
        // NaN fails every comparison, so without the finiteness check it would skip the span test
        // below and be reported as "too high".
        if (!double.IsFinite(v) || v <= 0) return null;    // negative / floor / NaN — not judged

        // For 12 V this gives 11.04 and 12.96. Both bounds are inclusive at the check below.
        double lower = nominal * (1 - Tolerance), upper = nominal * (1 + Tolerance);
        if (v >= lower && v <= upper) return null;          // within ±8 % of nominal — silent

        string dir = v < lower ? "낮습니다" : "높습니다";
        // This is a signed percentage off nominal. For example, 12 V reading 10.8 V gives (10.8 -
        // 12) / 12 * 100 = -10.0 %, shown as "-10.0%".
        double pct = (v - nominal) / nominal * 100.0;
        return $"{name} 전압이 {v:0.00}V 로 규격({nominal:0.#}V)보다 {dir} " +
               $"({pct:+0.0;-0.0}%) — 파워와 연결 상태를 확인해 보시기 바랍니다";
    }

    /// <summary>
    /// Summary line listing the measured rails, or null when there is nothing measured.
    /// </summary>
    public static string? Describe(float? rail3v3, float? rail5v, float? rail12v)
    {
        var parts = new List<string>();
        if (rail3v3 is { } a) parts.Add($"3.3V {a:0.00}V");
        if (rail5v is { } b) parts.Add($"5V {b:0.00}V");
        if (rail12v is { } c) parts.Add($"12V {c:0.00}V");
        // Null, rather than an empty string, means that no rail was measured.
        return parts.Count == 0 ? null : string.Join(" · ", parts);
    }

    /// <summary>
    /// One note per rail that is too far off its nominal, in 3.3 V / 5 V / 12 V order.
    /// </summary>
    public static IReadOnlyList<string> Concerns(float? rail3v3, float? rail5v, float? rail12v)
    {
        var concerns = new List<string>();
        var c33 = Concern(rail3v3, 3.3, "3.3V");
        if (c33 is not null) concerns.Add(c33);

        var c5 = Concern(rail5v, 5.0, "5V");
        if (c5 is not null) concerns.Add(c5);

        var c12 = Concern(rail12v, 12.0, "12V");
        if (c12 is not null) concerns.Add(c12);

        return concerns;
    }
}
