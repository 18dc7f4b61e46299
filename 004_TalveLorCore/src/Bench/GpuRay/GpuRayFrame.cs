namespace TalveLor.Core.Bench.GpuRay;

/// <summary>One progressive frame (linear RGB, three floats per pixel) handed to the UI.</summary>
public sealed record GpuRayFrame(float[] Rgb, bool Warmup);
