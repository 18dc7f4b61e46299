namespace TalveLor.Core;

/// <summary>컴퓨터의 소리 기기 — 이름과 Windows가 매긴 상태 번호 하나(0=정상, 22=꺼짐, 그 밖=이상).</summary>
public sealed record AudioDevice(string Name, bool Ok, string? Problem, uint? ErrorCode = 0)
{
    /// <summary>Windows가 장치 오류(코드 10·28·43)를 보고한 경우 — 하드웨어 이상 의심.</summary>
    public bool HardwareSuspect => ErrorCode is 10 or 28 or 43;

    /// <summary>코드 22(사용 안 함으로 표시)로 꺼져 있는 경우.</summary>
    public bool TurnedOff => ErrorCode is 22;

    /// <summary>Windows가 상태를 알려 주지 않은 경우(null).</summary>
    public bool Unknown => ErrorCode is null;

    /// <summary>ConfigManagerErrorCode 값을 사람이 읽을 말로 바꾼다.</summary>
    public static AudioDevice From(string name, uint? code) => code switch
    {
        null => new(name, false, "윈도우가 상태를 알려 주지 않았습니다", code),
        0 => new(name, true, null, code),
        22 => new(name, false, "사용 안 함으로 꺼져 있습니다 (코드 22)", code),
        10 or 28 or 43 => new(name, false, $"윈도우가 오류를 보고합니다 (코드 {code})", code),
        _ => new(name, false, $"윈도우가 상태를 보고합니다 (코드 {code})", code),
    };
}
