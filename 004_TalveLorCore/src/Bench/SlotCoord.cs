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

    /// <summary>채널을 안다 — 어느 채널에 꽂혔는지는 진짜다.</summary>
    public bool IsGrouped => Channel is not null;

    /// <summary>채널과 칸 번호를 다 안다 — 기판 위 위치 그대로다.</summary>
    public bool IsPositioned => Channel is not null && Index is not null;
}
