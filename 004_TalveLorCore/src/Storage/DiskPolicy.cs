namespace TalveLor.Core.Storage;

/// <summary>
/// 장치의 쓰기 캐시 정책 — 꺼져 있으면 쓰기 속도가 제 값보다 낮게 나온다. 모르면 null.
/// <see cref="OpenCommand"/> 는 이 장치의 속성 창을 바로 여는 명령(장치 ID 를 알 때만).
/// </summary>
public sealed record DiskPolicy(bool? WriteCacheOn, (string File, string Args)? OpenCommand = null)
{
    public static DiskPolicy Unknown { get; } = new((bool?)null);

    /// <summary>쓰기 캐시가 꺼져 속도가 억눌렸는지. 모르면 아니라고 본다(추정하지 않는다).</summary>
    public bool SpeedHeldBack => WriteCacheOn == false;
}

/// <summary>쓰기 캐시 정책을 읽고, 억눌렸을 때 무엇을 어디서 바꾸는지 말한다.</summary>
public static class DiskPolicyGuide
{
    /// <summary>장치 관리자를 여는 명령 — 장치를 특정할 수 없을 때.</summary>
    public static (string File, string Args) DeviceManager { get; } = ("devmgmt.msc", "");

    /// <summary>바꿀 것과 바꾸는 자리.</summary>
    public static IReadOnlyList<(string What, string How)> Items { get; } =
    [
        ("장치에 쓰기 캐시 사용", "장치 관리자 → 디스크 드라이브 → 이 장치 → 속성 → 정책 탭에서 켭니다"),
    ];

    /// <summary>물리 드라이브 번호의 정책을 읽는다. <paramref name="deviceId"/>(PnP 장치 ID)를 주면 속성 창을 여는 명령도 붙인다.</summary>
    public static DiskPolicy Read(int driveIndex, string? deviceId)
        => new(WriteCachePolicy.IsOn(driveIndex), string.IsNullOrWhiteSpace(deviceId) ? null
            : ("rundll32.exe", "devmgr.dll,DeviceProperties_RunDLL /DeviceID " + deviceId));

    public static string Say(DiskPolicy p) => p.WriteCacheOn switch
    {
        false => "이 장치는 「장치에 쓰기 캐시 사용」이 꺼져 있어 쓰기 속도가 제 값보다 낮게 나옵니다. 켜고 다시 재 보십시오.",
        true => "장치의 쓰기 캐시가 켜져 있습니다.",
        null => "쓰기 캐시 설정을 읽지 못했습니다 — 관리자 권한이 필요하거나 장치가 알려 주지 않습니다.",
    };
}
