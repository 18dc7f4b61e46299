using TalveLor.Core.Thermal;

namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// 광선 추적의 잰 값. 온도는 "서늘하다"가 아니라 <b>"머물렀다"</b>를 묻는다.
/// 온도를 맞추려고 속도를 깎은 게 아니라는 확인이 판정 안에 들어 있다.
///
/// 값은 최고 하나가 아니라 <b>판</b>이다 (<see cref="RayRound"/>). 버티는 값은
/// <b>속도</b>이고, <b>첫 판 대비 몇 %인가</b>가 곧 얼마나 버텼는지다.
/// </summary>
public sealed record RayRunResult(
    RayScore Score,
    double? Burst,
    IReadOnlyList<RayRound> Rounds,
    SoakEnd TempEnd,
    ScoreRest ScoreEnd,
    TimeSpan Held,
    double? PeakC,
    RayMode Mode,
    bool WarmStart = false)
{
    /// <summary>온도가 멈춘 뒤 — 첫 판 대비 마지막 판의 비율, %. 읽을 수 없으면 <c>null</c>.</summary>
    public double? RetainPercent =>
        Score.Invalid == RayInvalid.None && Mode.Repeats ? RoundCurve.RetainPercent(Rounds) : null;

    /// <summary>보이는 숫자 — 읽을 수 없으면 <c>null</c>.</summary>
    public double? RetainShown =>
        Score.Invalid == RayInvalid.None && Mode.Repeats ? RoundCurve.RetainShown(Rounds) : null;

    /// <summary>버티는 속도를 잰 판인지 — 첫 판 대비 비율을 읽을 수 있을 때.</summary>
    public bool HasSustained => RetainPercent is not null;

    /// <summary><b>좋은가.</b> — 버티기 모드에서만. 채점 모드에는 판단이 없다.</summary>
    public string Verdict
    {
        get
        {
            // An invalid score overrides everything else, so its own reason is shown instead of
            // any cooling or speed verdict.
            if (Score.Invalid != RayInvalid.None) return Score.Why;
            // Modes that do not repeat rounds have nothing to compare, so only the mode's
            // explanation is returned.
            if (!Mode.Repeats) return Mode.Cannot;
            var r = RetainShown;

            // 직전 부하 뒤에 돌리면 첫 판부터 이미 덥혀진 상태다.
            // 그래서 냉각에 대한 판단은 하지 않는다.
            if (WarmStart)
                return r is { } w
                    ? $"속도는 첫 판의 {w:0}% 였습니다. " +
                      "다만 직전 부하 뒤라 냉각에 대해서는 판단하지 않았습니다."
                    : "직전 부하 뒤라 냉각에 대해서는 판단하지 않았습니다.";

            // Arm order matters. Throttled, Blind and CapReached win over TooFew and TooNoisy. The
            // Equilibrium arms need a readable percentage; without one they fall through to the
            // later arms.
            return (TempEnd, ScoreEnd) switch
            {
                (SoakEnd.Equilibrium, ScoreRest.Rested) when r is { } v =>
                    $"{Mins()}에 온도가 멈췄고, 속도는 첫 판의 {v:0}% 를 지켰습니다.",
                (SoakEnd.Equilibrium, ScoreRest.Falling) when r is { } v =>
                    $"온도는 멈췄는데 속도가 첫 판의 {v:0}% 로 내려갔습니다 — " +
                    "온도를 맞추려고 성능을 깎은 것입니다.",
                (SoakEnd.Throttled, _) =>
                    "재는 도중 성능이 깎였습니다 — 온도를 맞추려고 스스로 속도를 낮춘 것입니다.",
                (SoakEnd.Blind, _) =>
                    "온도를 읽지 못해 온도가 멈추는 자리는 판단하지 않았습니다." +
                    (r is { } v0 ? $" 속도는 첫 판의 {v0:0}% 였습니다." : ""),
                (SoakEnd.CapReached, _) =>
                    Mins() + " 안에는 온도가 멈추는 자리를 확인하지 못했습니다 — " +
                    "검사 시간의 한계이며 냉각 이상이라는 뜻이 아닙니다." +
                    (r is { } v1 ? $" 그동안 속도는 첫 판의 {v1:0}% 를 지켰습니다." : ""),
                (_, ScoreRest.TooFew) =>
                    $"판을 {RoundCurve.MinRounds}번 채우지 못해 버티는 속도는 재지 않았습니다. " +
                    "첫 속도만 적습니다.",
                (_, ScoreRest.TooNoisy) =>
                    "판마다 값이 크게 널뛰었습니다 — 다른 프로그램이 돌고 있지 않은지 보시고 다시 재 주십시오.",
                _ => r is { } v2
                    ? $"속도는 첫 판의 {v2:0}% 였습니다."
                    : "버티는 속도는 재지 않았습니다.",
            };
        }
    }

    /// <summary>
    /// TotalMinutes is not split into hours. For example, 95 s gives "1분 35초", 3725 s gives "62분
    /// 5초", and 40 s gives just "40초".
    /// </summary>
    private string Mins() =>
        Held.TotalMinutes >= 1 ? $"{(int)Held.TotalMinutes}분 {Held.Seconds}초" : $"{Held.Seconds}초";

    /// <summary>채점 모드의 결과 — 판도, 온도의 판정도 없다.</summary>
    public static RayRunResult Single(RayScore score, RayMode mode, double? peakC = null) =>
        new(score, score.MultiRaysPerSec, [], SoakEnd.KeepGoing, ScoreRest.TooFew, TimeSpan.Zero, peakC, mode);
}
