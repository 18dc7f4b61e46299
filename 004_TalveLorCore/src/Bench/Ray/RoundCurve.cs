using TalveLor.Core.Thermal;

namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// One bench round: its place in the run, when it was taken, its speed, and the scene it drew.
/// </summary>
public sealed record RayRound(int Index, DateTime At, double RaysPerSec, int Scene = 0);

/// <summary>
/// Reads a run of bench rounds: whether the part's speed has come to rest, what it held,
/// what it burst to, and when a round should stop.
///
/// The shape of the rest decision is the soak's, and the slope is taken with the soak's
/// own arithmetic — a moved copy would drift. The curve reads numbers, nothing else.
/// </summary>
public static class RoundCurve
{
      /// <summary>
      /// The most a round may move on its own, as a share of the middle round, before the
      /// rounds are too noisy to decide on. Three fast rounds and three slow ones are a fact
      /// about the part and must not refuse the decision. Noise is the spread WITHIN one lane.
      /// </summary>
      public const double MaxSpreadPercent = 15.0;
    /// <summary>
    /// Rounds one lane needs before ITS OWN trend is the decision. A lane's slope is what
    /// its draw costs right now, and that is true per lane; waiting for all three lanes would
    /// hold a part that has already been refused until the slow lanes play out.
    /// </summary>
    public const int MinPerLane = 3;

    /// <summary>Three full cycles of the scenes.</summary>
    public static readonly int MinRounds = RayScene.Cycle * 3;

    /// <summary>
    /// The score's decision from its rounds. TooFew under <see cref="MinRounds"/>: the first
    /// rounds are warm-up, and a slope taken before the part has settled would refuse a
    /// part that is simply still warm. Too few is the honest "not enough data";
    /// Rested without enough data is a lie.
    /// </summary>
    public static ScoreRest Rest(IReadOnlyList<RayRound> rounds)
    {
        if (rounds == null || rounds.Count < MinRounds) return ScoreRest.TooFew;
        //
        // Rising is proven per lane: a lane whose draw is STILL turning up is answered
        // "will not stop" on its own, and a lane that refuses decides the rest's answer.
        // The all-lanes reading stays for a part whose every lane has already come down —
        // there it cannot be a scene coming around again.
        //
        var lanes = Lanes(rounds).Where(l => l.Count >= MinPerLane).ToList();
        if (lanes.Count > 1)
        {
            var per = lanes.Select(RestOfLane).ToList();
            // The lane verdicts are checked in a fixed order: any lane short of data or too noisy
            // blocks the decision before a falling lane can speak, and a single falling lane
            // outweighs lanes that rest.
            if (per.Any(x => x == ScoreRest.TooFew)) return ScoreRest.TooFew;
            if (per.Any(x => x == ScoreRest.TooNoisy)) return ScoreRest.TooNoisy;
            if (per.Any(x => x == ScoreRest.Falling)) return ScoreRest.Falling;
            if (per.All(x => x == ScoreRest.Rested)) return ScoreRest.Rested;
            // Reached only when no lane is TooFew, TooNoisy or Falling and at least one is not
            // Rested, so at least one lane is still rising.
            return ScoreRest.Rising;
        }
        // With zero or one lane of at least MinPerLane rounds, the pooled rounds are read as one
        // lane.
        return RestOfLane(rounds);
    }

    /// <summary>One lane's own reading, and the whole of Rest when a lane stands alone.</summary>
    private static ScoreRest RestOfLane(IReadOnlyList<RayRound> rounds)
    {
        // Several scenes in the list raise the bar to the full MinRounds; a list of one scene only
        // needs MinPerLane rounds. When Rest hands over a single lane, this still counts lanes, so
        // one scene stands alone here.
        int need = Lanes(rounds).Count > 1 ? MinRounds : MinPerLane;
        var rows = rounds.Where(r => double.IsFinite(r.RaysPerSec) && r.RaysPerSec > 0).ToList();
        if (rows.Count < need) return ScoreRest.TooFew;
        double? k = SlopePerMinute(rows);
        if (k is not double slope) return ScoreRest.TooFew;
        double? sigma = Noise(rows);
        // Noise of zero, as when every step between rounds is equal, gives no scale for judging
        // the slope, so the answer is TooFew rather than Rested.
        if (sigma is not { } s || s <= 0) return ScoreRest.TooFew;
        if (NoisePercent(rows) > MaxSpreadPercent) return ScoreRest.TooNoisy;

        // Time runs from the first usable round to the last, so rounds dropped as non-finite or
        // non-positive do not stretch the span.
        double over = (rows[rows.Count - 1].At - rows[0].At).TotalMinutes;
        if (over <= 0) return ScoreRest.TooFew;

        // `<=`, not `<`: a slope that moves exactly the noise across the run rests.
        bool settling = Math.Abs(slope) * over <= s;
        // Example: a slope of -2000 rays/s per minute over 5 minutes moves 10000; with noise 12000
        // the run rests, and with noise 8000 it is Falling.
        if (settling) return ScoreRest.Rested;
        return slope < 0 ? ScoreRest.Falling : ScoreRest.Rising;
    }

    /// <summary>
    /// The part's own slope, in rays per second per minute — negative is a part losing
    /// speed. Measured against the same ruler the soak's SoakDecision.Slope uses, so a hot
    /// part and a cool one are judged by the same arithmetic; only the thing the number is
    /// taken OF differs.
    /// </summary>
    public static double? SlopePerMinute(IReadOnlyList<RayRound> rounds)
    {
        if (rounds == null || rounds.Count < 2) return null;
        var t0 = rounds[0].At;
        // Times are taken as minutes from the first round, so the slope comes out per minute
        // whatever the wall-clock start.
        return SoakDecision.Slope(rounds.Select(r => ((r.At - t0).TotalMinutes, r.RaysPerSec)).ToList());
    }

    /// <summary>
    /// One lane per scene: the usable rounds grouped by scene, lanes in scene order and each
    /// lane in round order.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<RayRound>> Lanes(IReadOnlyList<RayRound>? rounds)
    {
        if (rounds == null || rounds.Count == 0) return Array.Empty<IReadOnlyList<RayRound>>();
        return rounds.Where(r => double.IsFinite(r.RaysPerSec) && r.RaysPerSec > 0)
                     .GroupBy(r => r.Scene)
                     .OrderBy(g => g.Key)
                     .Select(g => (IReadOnlyList<RayRound>)g.OrderBy(r => r.Index).ToList())
                     .Where(g => g.Count > 0)
                     .ToList();
    }

    /// <summary>Median of a number OVER LANES rather than over the pooled rounds: every scene has its own speed.</summary>
    private static double? OverLanes(IReadOnlyList<RayRound> rounds, Func<IReadOnlyList<RayRound>, double?> of)
    {
        var per = new List<double>();
        foreach (var lane in Lanes(rounds))
            if (of(lane) is { } cut && double.IsFinite(cut)) per.Add(cut);
        return per.Count > 0 ? Median(per) : null;
    }

    /// <summary>
    /// How much one round's value moves on its own, as one value: the median of the step
    /// between consecutive rounds, in the same unit the rounds are in.
    /// </summary>
    /// <remarks>
    /// Not the run's spread: the spread grows with every round the run adds, so a longer run
    /// would read noisier than a shorter one.
    ///
    /// Fewer than three rounds: null, and a part that early has not been measured for rest at all.
    /// </remarks>
    public static double? Noise(IReadOnlyList<RayRound>? rounds)
    {
        if (rounds == null || rounds.Count < MinPerLane) return null;
        var steps = new List<double>(rounds.Count - 1);
        for (int i = 1; i < rounds.Count; i++)
            steps.Add(Math.Abs(rounds[i].RaysPerSec - rounds[i - 1].RaysPerSec));
        // Converted to sigma (steps are differences of two readings): 1.4826/sqrt(2) ≈ 1.049.
        return steps.Count == 0 ? null : Median(steps) * 1.4826 / Math.Sqrt(2);
    }

    /// <summary>The step noise as a share of the middle round, in percent.</summary>
    public static double NoisePercent(IReadOnlyList<RayRound> rounds)
    {
        // Each lane's own step is the noise; with several lanes the noisiest one counts. A
        // shared middle across lanes of different speeds would report the lanes' difference
        // rather than what a round did.
        var lanes = Lanes(rounds).Where(l => l.Count >= MinPerLane).ToList();
        // Each lane is recursed on its own, and that call finds a single lane, so it falls through
        // to the single-lane branch below.
        if (lanes.Count > 1) return lanes.Max(NoisePercent);

        // Fewer than MinPerLane rounds reads as 0%, so a short run is never reported as noisy.
        if (Noise(rounds) is not { } sigma) return 0;
        var middle = Median(rounds.Select(r => r.RaysPerSec).ToList());
        return middle > 0 ? sigma / middle * 100 : 0;
    }

    /// <summary>
    /// How much the rounds agree over the whole run, WITHOUT taking a slope: (fastest − slowest) / slowest, in percent.
    /// </summary>
    /// <remarks>
    /// It cannot replace the slope test: a run whose rounds spread widely may still rest, and
    /// one whose rounds spread less may still be falling. What it can be is TOLD when the two
    /// disagree.
    /// </remarks>
    public static double SpreadPercent(IReadOnlyList<RayRound>? rounds)
    {
        if (rounds == null || rounds.Count < 2) return 0;
        double lo = rounds.Min(r => r.RaysPerSec), hi = rounds.Max(r => r.RaysPerSec);
        // Example: rounds of 80 and 100 give 25%. A slowest round of zero or less gives 0 rather
        // than dividing by it.
        return lo > 0 ? (hi - lo) / lo * 100 : 0;
    }

    /// <summary>
    /// The number a part's row records: the median of the <paramref name="window"/> last
    /// rounds, which by default is the last half of the rounds (at least two), taken per lane
    /// when there are several lanes.
    /// </summary>
    public static double? Sustained(IReadOnlyList<RayRound>? rounds, int? window = null)
    {
        if (rounds == null || rounds.Count < MinRounds) return null;
        // Only lanes with at least MinPerLane rounds count toward going per lane; a lone long lane
        // beside short ones is read pooled.
        if (Lanes(rounds).Count(l => l.Count >= MinPerLane) > 1)
            return OverLanes(rounds, l => SustainedOfLane(l, window));
        return SustainedOfLane(rounds, window);
    }

    private static double? SustainedOfLane(IReadOnlyList<RayRound>? rounds, int? window)
    {
        var rows = rounds!.Where(r => double.IsFinite(r.RaysPerSec) && r.RaysPerSec > 0).ToList();
        if (rows.Count < MinPerLane) return null;
        // Example: 9 usable rounds with no window give n = 4, the median of the last 4; a window
        // larger than the count takes every round.
        int n = window ?? Math.Max(2, rows.Count / 2);
        return Median(rows.Skip(Math.Max(0, rows.Count - n)).Select(r => r.RaysPerSec).ToList());
    }

    /// <summary>The boost: the first round, the one a cold part pays for starting. Null when there is no first value to speak of.</summary>
    public static double? Burst(IReadOnlyList<RayRound>? rounds)
    {
        // The first round of each lane: its scene's cold start. Taking rounds[0] of
        // several mingled lanes would name one scene the burst of any run.
        if (Lanes(rounds).Count > 1)
            return OverLanes(rounds, l => l.Count > 0 && l[0].RaysPerSec > 0 ? l[0].RaysPerSec : null);
        // With one lane or none, the burst is the first round as given, before any filtering, so a
        // non-positive first round yields null.
        return rounds is { Count: > 0 } && rounds[0].RaysPerSec > 0 ? rounds[0].RaysPerSec : null;
    }

    /// <summary>
    /// What the part delivered for the first round's money — the boost held, as a percent. Null when there was no burst to retain.
    /// </summary>
    public static double? RetainPercent(IReadOnlyList<RayRound>? rounds)
    {
        if (Burst(rounds) is not { } burst || burst <= 0) return null;
        if (Sustained(rounds) is not { } tail) return null;
        // Example: a burst of 120 and a sustained value of 96 give 80. This may exceed 100 when
        // the part sped up after the first round.
        return tail / burst * 100;
    }

    /// <summary>
    /// The retention the score SAYS: the same measure, clamped at the 100% its own sentence promises. The measured value stays with <see cref="RetainPercent"/>.
    /// </summary>
    public static double? RetainShown(IReadOnlyList<RayRound>? rounds)
    {
        if (RetainPercent(rounds) is not { } retain) return null;
        // Only the display is clamped; a part that sped up shows 100.
        return Math.Min(100.0, retain);
    }

    /// <summary>
    /// What this part's run said, as one sentence for the screen, with no comparison to another part.
    /// </summary>
    public static string Say(IReadOnlyList<RayRound>? rounds)
    {
        return Rest(rounds) switch
        {
            ScoreRest.TooFew =>
                rounds is { Count: > 0 }
                    ? $"{rounds.Count}번째 판 · {MinRounds}판을 채우면 버티는 속도가 나옵니다"
                    : "첫 판을 그리는 중입니다",
            ScoreRest.TooNoisy =>
                        $"판마다 값이 {NoisePercent(rounds):0}% 널뛰고 있습니다 — " +
                        "다른 프로그램이 함께 돌고 있지 않은지 봐 주십시오",
            ScoreRest.Falling =>
                $"판이 갈수록 느려지는 중입니다 — 지금 첫 판의 {RetainShown(rounds):0}%",
            ScoreRest.Rising =>
                "아직 빨라지는 중입니다 — 부스트가 늦게 붙고 있습니다",
            _ =>
                $"속도가 앉았습니다 — 첫 판의 {RetainShown(rounds):0}% 를 지키고 있습니다",
        };
    }

    /// <summary>
    /// Why a soak or a bench round should stop, returning "keep going" while it does not.
    /// Decided here, where the slope exists, not in the caller.
    /// </summary>
    public static SoakEnd Stop(SoakEnd temp, ScoreRest score, TimeSpan held, int rounds, RayMode mode)
    {
        // A fixed-load row does not repeat: it is done whatever the part does.
        if (!mode.Repeats) return SoakEnd.Equilibrium;
        // Both the minimum hold time and MinRounds must be met before any reading may stop the
        // run, so an early rest cannot end it.
        bool heldLongEnough = held >= mode.MinHold && rounds >= MinRounds;
        // The cap is checked before the hold, so it ends the run even when the hold is not yet
        // met.
        if (held >= mode.Cap) return SoakEnd.CapReached;
        if (!heldLongEnough) return SoakEnd.KeepGoing;
        // Once held, throttling stops the run whatever the score says.
        if (temp == SoakEnd.Throttled) return SoakEnd.Throttled;
        // A steady temperature alone does not stop the run; the score must also be Rested.
        if (temp == SoakEnd.Equilibrium && score == ScoreRest.Rested) return SoakEnd.Equilibrium;
        // Blind: no card at all, so the rest stands for the temperature too.
        if (temp == SoakEnd.Blind && score == ScoreRest.Rested) return SoakEnd.Blind;
        return SoakEnd.KeepGoing;
    }

    internal static double Median(List<double> v)
    {
        // An empty list gives NaN; OverLanes only calls this when at least one value was
        // collected.
        if (v.Count == 0) return double.NaN;
        var s = v.OrderBy(x => x).ToList();
        int m = s.Count / 2;
        // For an even count, the two middle values are averaged: 1, 2, 3, 4 gives 2.5.
        return s.Count % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2.0;
    }
}
