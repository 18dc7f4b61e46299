namespace TalveLor.Core.Storage;

/// <summary>ATA SMART 가 드러내는 이상.</summary>
public enum AtaIssue
{
    Reallocated, PendingSector, Uncorrectable, ReportedUncorrectable,
    CommandTimeout, CableCrc, CableCorrupting, BelowThreshold,
}
