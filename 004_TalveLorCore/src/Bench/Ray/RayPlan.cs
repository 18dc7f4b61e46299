namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// The one answer to "what does a CPU ray bench render": its resolution, its
/// sample counts for the multi-core and single-core runs, and its tile size.
/// </summary>
public sealed record RayPlan(
    int Width,
    int Height,
    int MultiSamples,
    int SingleSamples,
    int TileSize)
{
    /// <summary>
    /// This is ceiling division, so a partial edge tile still counts: 1280/40 = 32, 800/40 = 20,
    /// giving 640 tiles.
    /// </summary>
    public int TilesX => (Width + TileSize - 1) / TileSize;
    public int TilesY => (Height + TileSize - 1) / TileSize;
    public int TileCount => TilesX * TilesY;
    /// <summary>
    /// The product is taken in long, since 1280 × 800 × 36 is about 36.9 million and larger plans
    /// could overflow an int.
    /// </summary>
    public long RaysFor(int samples) => (long)Width * Height * samples;

    public static RayPlan Default { get; } = new(1280, 800, 36, 5, 40);
}
