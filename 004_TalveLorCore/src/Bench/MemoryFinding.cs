namespace TalveLor.Core.Bench;

/// <param name="Issue">문제의 종류.</param>
/// <param name="Detail">문제에 대한 설명.</param>
/// <param name="Fix">권하는 조치.</param>
public sealed record MemoryFinding(MemoryIssue Issue, string Detail, string Fix);
