namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// 표를 나누는 규칙의 세대. <b>키에 실리는 구간 묶음의 버전이지, 기록 형식의 버전이 아니다</b> —
/// 구간 모양을 바꾸면 이것을 올린다.
/// </summary>
public static class RankSchema
{
    /// <summary>현재 세대.</summary>
    public const int Version = 2;

    /// <summary>키에 실을 표시 — 옛 키와 섞이지 않게 한다.</summary>
    public static string Tag => "r" + Version;
}
