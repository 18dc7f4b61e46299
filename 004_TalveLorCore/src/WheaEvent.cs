namespace TalveLor.Core;

/// <summary>Parsed WHEA hardware error from the System log.</summary>
public sealed record WheaEvent(
    DateTime At,
    int EventId,
    WheaSeverity Severity,
    string ProviderName,
    string? ErrorSource,
    string? ApicId,
    string? Description,
    string RawXml)
{
    /// <summary>
    /// Only the Fatal severity counts here; every other severity gives false.
    /// </summary>
    public bool IsFatal => Severity == WheaSeverity.Fatal;
}
