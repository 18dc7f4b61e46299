namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// One finished block of the picture — tone-mapped to 8-bit RGB, ready for the screen.
/// </summary>
public sealed record RayTile(int X, int Y, int Width, int Height, byte[] Rgb, int Done, int Total, int Worker = 0);
