namespace TalveLor.Core.Bench;

/// <summary>대조표 한 게임의 해상도별 예상 fps — 무엇이 막았는지와 메모리 반영 문구를 함께 든다.</summary>
public sealed record GameFpsRow(string Name, string Genre, IReadOnlyList<double> Fps, string LimitedBy, string? RamNote)
{
    /// <summary>i 번째 해상도의 fps. 그 칸이 없으면 NaN — 0 으로 적지 않는다.</summary>
    public double At(int i) => i >= 0 && i < Fps.Count ? Fps[i] : double.NaN;
}
