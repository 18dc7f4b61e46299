using System.Collections.Generic;
using TalveLor.Core.Report;

namespace TalveLor.Core.Bench;

/// <summary>
/// The product of one timed-check pass: what was measured, what it was judged against,
/// and why nothing was measured when that is what happened.
/// </summary>
public sealed record BenchOutcome(
    BenchSnapshot? Snapshot,
    IReadOnlyDictionary<string, BaselineExpectation>? Expected,
    string? Skipped = null);
