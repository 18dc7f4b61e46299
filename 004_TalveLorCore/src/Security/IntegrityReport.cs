namespace TalveLor.Core.Security;

/// <summary>
/// 무결성 확인 결과 — 발견 목록과 확인에 쓴 규칙 묶음의 버전.
/// </summary>
public sealed record IntegrityReport(IReadOnlyList<IntegrityFinding> Findings, string RulePackVersion, string? Unavailable = null)
{
    /// <summary>
    /// Ok means the check ran at all; it stays true even when findings exist.
    /// </summary>
    public bool Ok => Unavailable is null;
    public int NoteCount => Findings.Count(f => f.Level == FindingLevel.Note);
    public int UnknownCount => Findings.Count(f => f.Level == FindingLevel.Unknown);
}

/// <summary>
/// Level decides which of the report's counts a finding adds to.
/// </summary>
public sealed record IntegrityFinding(string Kind, string What, string Detail, FindingLevel Level);
