using System.Linq;
using System.Numerics;
using TalveLor.Core.Bench.Ray;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// 그래픽이 돌려준 그림이 장면을 따른 그림인지 본다.
/// 몇 군데 블록의 평균 색을 <see cref="RayTracer.Pixel"/>로 계산한 기준과 견준다.
/// </summary>
public static class GpuRayVerify {
    /// <summary>견주는 정사각 블록의 한 변(픽셀).</summary>
    public const int BlockSize = 8;
    /// <summary>기준 그림을 계산할 때 쓰는 표본 수.</summary>
    public const int ReferenceSamples = 96;
    /// <summary>블록 평균이 기준과 채널마다 벌어져도 되는 최대 차이.</summary>
    public const double Tolerance = 0.2;
    /// <summary>그림의 가장 밝은 값과 가장 어두운 값이 적어도 이만큼은 벌어져야 한다.</summary>
    public const double MinSpread = 0.05;

    /// <summary><paramref name="scene"/> 는 그래픽이 그린 장면 — 없으면 기본 장면과 견준다.</summary>
    public static GpuRayCheck Check(IReadOnlyList<float> rgb, int width, int height, RaySceneDef? scene = null) {
        // The multiplication is done in long so that large sizes cannot overflow int; a short
        // buffer fails with the maximum difference of 1.
        if (width <= 0 || height <= 0 || rgb.Count < (long)width * height * 3)
            return new GpuRayCheck(false, "그림을 되읽지 못했습니다", 1);
        float lo = float.MaxValue, hi = float.MinValue;
        // A single NaN or infinity rejects the whole picture before any block is compared.
        foreach (float v in rgb) {
            if (float.IsNaN(v) || float.IsInfinity(v))
                return new GpuRayCheck(false, "그림에 숫자가 아닌 값이 들어 있습니다", 1);
            if (v < lo) lo = v; if (v > hi) hi = v;
        }
        // A nearly flat picture would not show that the scene was drawn, so it fails before any
        // reference work is done.
        if (hi - lo < MinSpread)
            return new GpuRayCheck(false, "그림이 단색입니다 — 그래픽이 장면을 그리지 않았습니다", 1);

        (int bx, int by)[] spots = Spots(width, height);
        double worst = 0;
        // The worst per-channel gap over all blocks decides the result, so one mismatching block
        // fails the check.
        foreach ((int bx, int by) in spots) {
            var g = BlockMean(rgb, width, bx, by);
            var r = ReferenceBlockMean(width, height, bx, by, scene);
            float d = MathF.Max(MathF.Abs(g.X - r.X),
                                MathF.Max(MathF.Abs(g.Y - r.Y), MathF.Abs(g.Z - r.Z)));
            if (d > worst) worst = d;
        }
        return worst <= Tolerance
            ? new GpuRayCheck(true, "", worst)
            : new GpuRayCheck(false, "그린 그림이 검사 장면과 다릅니다", worst);
    }

    /// <summary>견줄 블록의 왼쪽 위 자리. 그림 크기에 대한 비율로 정하고 그림 안으로 잘라 넣는다.</summary>
    internal static (int bx, int by)[] Spots(int width, int height) {
        (double fx, double fy)[] at = {
            (0.5, 0.55),
            (0.25, 0.6),
            (0.75, 0.6),
            (0.5, 0.12),
            (0.5, 0.92),
        };
        int size = BlockSize;
        // Fraction times size, minus half a block, clamped inside the picture: with width 100 and
        // 0.25, 25 - 4 = 21. A picture smaller than a block clamps to 0.
        return at.Select(r => (
                Math.Clamp((int)(r.fx * width) - size / 2, 0, Math.Max(0, width - size)),
                Math.Clamp((int)(r.fy * height) - size / 2, 0, Math.Max(0, height - size))))
            .ToArray();
    }

    /// <summary>
    /// Reads BlockSize rows and columns from the corner, so it assumes the picture is at least
    /// BlockSize on each side.
    /// </summary>
    private static Vector3 BlockMean(IReadOnlyList<float> rgb, int width, int bx, int by) {
        Vector3 sum = Vector3.Zero;
        for (int y = by; y < by + BlockSize; y++) {
            for (int x = bx; x < bx + BlockSize; x++) {
                int i = (y * width + x) * 3;
                sum += new Vector3(rgb[i], rgb[i + 1], rgb[i + 2]);
            }
        }
        return sum / (BlockSize * BlockSize);
    }

    /// <summary>
    /// Recomputes every pixel on the CPU with ReferenceSamples samples, which is costly: five
    /// blocks of 64 pixels at 96 samples each.
    /// </summary>
    private static Vector3 ReferenceBlockMean(int width, int height, int bx, int by, RaySceneDef? scene) {
        Vector3 sum = Vector3.Zero;
        for (int y = by; y < by + BlockSize; y++) {
            for (int x = bx; x < bx + BlockSize; x++)
                sum += RayTracer.Pixel(x, y, width, height, ReferenceSamples, scene);
        }
        return sum / (BlockSize * BlockSize);
    }
}
