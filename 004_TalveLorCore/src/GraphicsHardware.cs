namespace TalveLor.Core;

/// <summary>모니터 하나 — 이름, 제조사, 가로·세로 화소, 주사율.</summary>
public sealed record DisplayInfo(string Name, string? Manufacturer, int? WidthPx, int? HeightPx, int? RefreshHz);

/// <summary>USB 호스트 컨트롤러 하나 — 이름과 세대.</summary>
public sealed record UsbController(string Name, string Generation);

/// <summary>무선 기기 하나 — 이름, 종류, 상태 번호(Windows는 오류 번호로만 알림).</summary>
public sealed record WirelessDevice(string Name, string Kind, uint? ErrorCode = 0)
{
    /// <summary>Windows가 장치 오류(코드 10·28·43)를 보고한 경우 — 하드웨어 이상 의심.</summary>
    public bool HardwareSuspect => ErrorCode is 10 or 28 or 43;
    /// <summary>코드 22(사용 안 함으로 표시)로 꺼져 있는 경우.</summary>
    public bool TurnedOff => ErrorCode is 22;
    /// <summary>코드 0 = 이상 없음.</summary>
    public bool Ok => ErrorCode is 0;
}
