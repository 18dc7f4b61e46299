namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// What one GPU ray run produced: the rate, the adapter it ran on, and why no score was
/// given when none was.
/// </summary>
public sealed record GpuRayScore(double? RaysPerSec, string Adapter, int SceneVersion,
    long Frames = 0, GpuRayInvalid Invalid = GpuRayInvalid.None, string Detail = "")
{
    /// <summary>A finished run with a positive rate.</summary>
    public bool Usable => Invalid == GpuRayInvalid.None && RaysPerSec is > 0;

    /// <summary>The reason shown to the user when there is no score; empty when there is one.</summary>
    public string Why => Invalid switch
    {
        GpuRayInvalid.Throttled =>
            "검사 중 안전장치가 물러서 점수를 내지 않았습니다 — 온도가 내려간 뒤 다시 재 주십시오.",
        GpuRayInvalid.Cancelled =>
            "도중에 멈췄습니다.",
        GpuRayInvalid.Blind =>
            "재는 도중 온도를 계속 읽지 못해 멈췄습니다 — 지켜보지 못하는 채로 부하를 걸지 않습니다. 센서 프로그램이 함께 돌고 있지 않은지 보시고 다시 재 주십시오.",
        GpuRayInvalid.OnBattery =>
            "배터리로 돌고 있어 되풀이해 재지 않았습니다 — 전원을 꽂으면 제대로 잴 수 있고, 지금 재시려면 「빠르게」를 골라 주십시오.",
        GpuRayInvalid.Unavailable =>
            "그래픽을 열지 못해 재지 못했습니다" + (Detail.Length > 0 ? " — " + Detail : "."),
        GpuRayInvalid.WrongImage =>
            "그래픽이 그린 그림이 검사 장면과 달라 점수를 내지 않았습니다 — 그래픽 드라이버를 다시 설치한 뒤 재 주십시오.",
        GpuRayInvalid.Error =>
            "재는 도중 그래픽 오류가 나 마치지 못했습니다" + (Detail.Length > 0 ? " — " + Detail : "."),
        _ => RaysPerSec is not { } r || r <= 0 ? "측정하지 못했습니다." : ""
    };
}
