namespace TalveLor.Core.Power;

/// <summary>재부팅·절전 사이클 한 번의 결과와 그 한 줄.</summary>
public sealed record CycleOutcome(string Note, CycleResult Result)
{
    /// <summary>재부팅을 요청해 이 프로세스는 곧 끝난다.</summary>
    public bool Restarting => Result == CycleResult.Restarting;

    /// <summary>등급이 원한 사이클을 하지 못해 성적서에 미실시로 밝혀야 한다.</summary>
    public bool MustDisclose => Result is CycleResult.Skipped or CycleResult.NotDone;
}
