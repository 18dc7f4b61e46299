namespace TalveLor.Core.Report;

/// <summary>PDF 만들기 결과 — 이유가 비지 않게 ok와 사유를 함께 든다.</summary>
public sealed record PdfResult(bool Ok, string Path, string Reason);
