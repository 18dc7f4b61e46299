/*
 * Holds one Ray result: multi-thread and single-thread rays per second, thread count, scene
 * version and an invalid reason, and derives from them the multi/single ratio, whether the score
 * can be used, and the message shown to the user.
 */
namespace TalveLor.Core.Bench.Ray;

/// <summary>Ray 판정. 점수는 광선/초(자체 지표) — gfx만 가진 Ray는 성능/max에 반영하지 않는다.</summary>
public sealed record RayScore(
    double? MultiRaysPerSec,
    double? SingleRaysPerSec,
    int Threads,
    int SceneVersion,
    RayInvalid Invalid = RayInvalid.None)
{
    /// <summary>멀티/싱글. 코어 수에 가까울수록 잘 모인 것이다.</summary>
    public double? Scaling => MultiRaysPerSec is { } a && SingleRaysPerSec is { } b && b > 0 ? a / b : null;

    /// <summary>
    /// Both rates must be strictly above zero, so a null or zero rate makes this false and
    /// RayMetrics.Of writes no metrics.
    /// </summary>
    public bool Usable => Invalid == RayInvalid.None
        && MultiRaysPerSec is > 0 && SingleRaysPerSec is > 0;

    /// <summary>
    /// An explicit invalid reason wins over the rates, and the empty string is returned only when
    /// both rates are positive.
    /// </summary>
    public string Why => Invalid switch
    {
        RayInvalid.Throttled => "검사 중 안전장치가 부하를 줄여 점수를 내지 않았습니다 — 온도가 내려간 뒤 다시 재 주십시오.",
        RayInvalid.Cancelled => "도중에 멈췄습니다.",
        RayInvalid.TimedOut => "시간 안에 다 그리지 못했습니다.",
        RayInvalid.Blind => "재는 도중 온도를 계속 읽지 못해 멈췄습니다 — 지켜보지 못하는 채로 부하를 걸지 않습니다. 센서 프로그램이 함께 돌고 있지 않은지 보시고 다시 재 주십시오.",
        RayInvalid.OnBattery => "배터리로 돌고 있어 되풀이해 재지 않았습니다 — 전원을 꽂으면 제대로 잴 수 있고, 지금 재시려면 「빠르게」를 골라 주십시오.",
        _ when MultiRaysPerSec is null or <= 0 || SingleRaysPerSec is null or <= 0 => "측정하지 못했습니다.",
        _ => ""
    };
}
