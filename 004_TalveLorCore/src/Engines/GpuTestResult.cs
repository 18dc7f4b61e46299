/*
 * Result record returned by both GPU tests, with an optional note.
 */
namespace TalveLor.Core.Engines
{
    public sealed record GpuTestResult(
        bool Passed,
        long ErrorCount,
        long FirstErrorIndex,
        double VramTestedMb,
        long Dispatches,
        TimeSpan Elapsed,
        string? Note = null);
}
