namespace TalveLor.Core.Bench;

/// <summary>
/// 메모리 슬롯의 위치(컨트롤러·채널·인덱스). 모르는 값은 null.
/// </summary>
/// <param name="Controller">메모리 컨트롤러 번호.</param>
/// <param name="Channel">채널 문자.</param>
/// <param name="Index">채널 안의 슬롯 번호.</param>
public readonly record struct SlotCoord(int? Controller, char? Channel, int? Index)
{
    /// <summary>컨트롤러(모르면 0)와 채널을 이은 키. 채널을 모르면 null.</summary>
    public string? ChannelKey => Channel is { } c ? $"{Controller ?? 0}{c}" : null;

    /// <summary>컨트롤러를 모르면 0 으로 채운 좌표: Controller, Channel, Index.</summary>
    public (int Controller, char? Channel, int? Index) Cell => (Controller ?? 0, Channel, Index);
}
