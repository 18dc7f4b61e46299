namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// One part's number, as the ladder reads it: a ray tracing speed, or one real game's FPS.
/// Both are higher-is-better, so per-part ordering and arrow direction are identical across
/// the two kinds. What differs — the unit, the scale — lives with the caller's panel, not here.
/// </summary>
public sealed record LadderEntry(
    string Kind,       // "cpu" | "gpu"
    string Part,       // part key
    string Name,
    string Run,
    string Metric,     // measure id
    double Score,
    string Cond,       // part condition — stock | tuned | unknown
    string MeasuredAt);
