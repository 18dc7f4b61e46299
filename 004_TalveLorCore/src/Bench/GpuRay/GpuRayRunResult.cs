using TalveLor.Core.Bench.Ray;
using TalveLor.Core.Thermal;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>그래픽이 그린 그림을 검사한 결과. WorstDiff는 블록 평균이 기준과 가장 크게 벌어진 값이다.</summary>
public readonly record struct GpuRayCheck(bool Ok, string Why, double WorstDiff);

/// <summary>그래픽 광선 추적을 한 번 잰 결과. Burst는 첫 판, Rounds는 버팀 판들, TempEnd는 온도 쪽 멈춤 사유,
/// ScoreEnd는 점수 쪽 멈춤 사유, Held는 버틴 시간, PeakC는 가장 높았던 카드 온도다.
/// WarmStart는 직전 부하 뒤에 시작했다는 뜻이다.</summary>
public sealed record GpuRayRunResult(
    GpuRayScore Score,
    double? Burst,
    IReadOnlyList<RayRound> Rounds,
    SoakEnd TempEnd,
    ScoreRest ScoreEnd,
    TimeSpan Held,
    double? PeakC,
    RayMode Mode,
    bool WarmStart = false)
{
    /// <summary>
    /// Retention is reported only for a valid score in a mode that repeats rounds; otherwise it is
    /// null, and so is RetainShown.
    /// </summary>
    public double? RetainPercent => Score.Invalid == GpuRayInvalid.None && Mode.Repeats
        ? RoundCurve.RetainPercent(Rounds) : null;

    public double? RetainShown => Score.Invalid == GpuRayInvalid.None && Mode.Repeats
        ? RoundCurve.RetainShown(Rounds) : null;

    /// <summary>버티는 속도를 잰 판인지 — 첫 판 대비 비율을 읽을 수 있을 때.</summary>
    public bool HasSustained => RetainPercent is not null;

    public string Verdict {
        get {
            // An invalid score's reason wins over every other verdict, and a mode that cannot
            // repeat gives its own message next.
            if (Score.Invalid != GpuRayInvalid.None) return Score.Why;
            if (!Mode.Repeats) return Mode.Cannot;

            double? retain = RetainShown;
            // After earlier load the card starts warm, so the cooling cases below are skipped and
            // only the speed ratio is reported.
            if (WarmStart) {
                return retain is { } warm
                    ? $"속도는 첫 판의 {warm:0}% 였습니다. 다만 직전 부하 뒤라 냉각에 대해서는 판단하지 않았습니다."
                    : "직전 부하 뒤라 냉각에 대해서는 판단하지 않았습니다.";
            }

            // Arm order matters: temperature outcomes (throttled, blind, cap) come before the
            // round-count and noise arms, so TooFew or TooNoisy only show when the temperature
            // reached equilibrium or kept going.
            return (TempEnd, ScoreEnd) switch {
                (SoakEnd.Throttled, _) =>
                    "재는 도중 성능이 깎였습니다 — 온도를 맞추려고 스스로 속도를 낮춘 것입니다.",
                (SoakEnd.Blind, _) =>
                    "카드 온도를 읽지 못해 온도가 멈추는 자리는 판단하지 않았습니다."
                    + (retain is { } pct ? $" 속도는 첫 판의 {pct:0}% 였습니다." : ""),
                (SoakEnd.CapReached, _) =>
                    $"{Mins()} 안에는 온도가 멈추는 자리를 확인하지 못했습니다 — 검사 시간의 한계이며 냉각 이상이라는 뜻이 아닙니다."
                    + (retain is { } pct ? $" 그동안 속도는 첫 판의 {pct:0}% 를 지켰습니다." : ""),
                (SoakEnd.Equilibrium, ScoreRest.Rested) when retain is { } ok =>
                    $"{Mins()}에 온도가 멈췄고, 속도는 첫 판의 {ok:0}% 를 지켰습니다.",
                (SoakEnd.Equilibrium, ScoreRest.Falling) when retain is { } slow =>
                    $"온도는 멈췄는데 속도가 첫 판의 {slow:0}% 로 내려갔습니다 — 온도를 맞추려고 성능을 깎은 것입니다.",
                (_, ScoreRest.TooFew) =>
                    $"판을 {RoundCurve.MinRounds}번 채우지 못해 버티는 속도는 재지 않았습니다. 첫 속도만 적습니다.",
                (_, ScoreRest.TooNoisy) =>
                    "판마다 값이 크게 널뛰었습니다 — 다른 프로그램이 돌고 있지 않은지 보시고 다시 재 주십시오.",
                _ => retain is { } rest
                    ? $"속도는 첫 판의 {rest:0}% 였습니다."
                    : "버티는 속도는 재지 않았습니다.",
            };
        }
    }

    /// <summary>
    /// Minutes are truncated, so 95 seconds prints as 1 minute 35 seconds and 45 seconds prints as
    /// seconds only.
    /// </summary>
    private string Mins() =>
        Held.TotalMinutes >= 1
            ? $"{(int)Held.TotalMinutes}분 {Held.Seconds}초"
            : $"{Held.Seconds}초";

    /// <summary>
    /// One-shot result: the burst is the score itself, there are no rounds, and TooFew marks
    /// sustained speed as unmeasured.
    /// </summary>
    public static GpuRayRunResult Single(
        GpuRayScore score,
        RayMode mode,
        double? peakC = null) =>
        new(
            Score: score,
            Burst: score.RaysPerSec,
            Rounds: Array.Empty<RayRound>(),
            TempEnd: SoakEnd.KeepGoing,
            ScoreEnd: ScoreRest.TooFew,
            Held: TimeSpan.Zero,
            PeakC: peakC,
            Mode: mode);
}
