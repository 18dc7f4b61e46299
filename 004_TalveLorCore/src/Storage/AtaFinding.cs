namespace TalveLor.Core.Storage;

/// <summary>ATA 속성 1건에서 나온 평가 — 항목 하나만으로 결정되는 것.</summary>
public sealed record AtaFinding(AtaIssue Issue, string Detail, string Fix);
