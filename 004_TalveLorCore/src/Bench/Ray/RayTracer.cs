/*
 * Path-traces one pixel colour of a sphere scene. Pixel seeds a random state from the pixel
 * coordinates, so the same pixel, sample count and scene give the same colour, and it passes that
 * state by ref through Trace, NextFloat and RandomUnit. Each sample casts a jittered camera ray
 * from RayOf. Trace then bounces it up to MaxDepth times, using Hit for the nearest sphere and Sky
 * on a miss.
 */
using System.Numerics;

namespace TalveLor.Core.Bench.Ray;

public static class RayTracer
{
    public const int MaxDepth = 8;

    static (Vector3 Origin, Vector3 Dir) RayOf(RaySceneDef sc, float u, float v, int width, int height)
    {
        // vh = 2·tan(fov/2) is the image-plane height at distance 1: 42° gives about 0.768.
        float half = MathF.Tan(FovDegreesToRadians(sc.FovDegrees) / 2);
        float aspect = (float)width / height;
        float vh = 2 * half;
        float vw = aspect * vh;

        var w = Vector3.Normalize(sc.LookFrom - sc.LookAt);
        // LookFrom - LookAt must not be parallel to the Y axis, or this cross product is zero and
        // normalising it yields NaN.
        var u0 = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, w));
        var v0 = Vector3.Cross(w, u0);

        var horizontal = vw * u0;
        var vertical = vh * v0;
        var lowerLeft = sc.LookFrom - horizontal / 2 - vertical / 2 - w;
        // (1 - v) flips the vertical axis so that row 0 is the top of the image.
        var dir = lowerLeft + u * horizontal + (1 - v) * vertical - sc.LookFrom;
        return (sc.LookFrom, Vector3.Normalize(dir));
    }

    static float FovDegreesToRadians(float deg) => deg * MathF.PI / 180f;

    public static Vector3 Pixel(int x, int y, int width, int height, int samples,
        RaySceneDef? scene = null)
    {
        var sc = scene ?? RayScene.Default;
        var sum = Vector3.Zero;
        // The pixel index is multiplied with wraparound and then hashed, so neighbouring pixels
        // start from unrelated seeds.
        uint seed = Hash(unchecked((uint)(y * width + x) * 2654435761u));
        for (int s = 0; s < samples; s++)
        {
            // Width and height must be at least 2 because u and v divide by width - 1 and height -
            // 1, and samples must be positive for the final average.
            float u = (x + NextFloat(ref seed)) / (width - 1);
            float v = (y + NextFloat(ref seed)) / (height - 1);
            var (o, d) = RayOf(sc, u, v, width, height);
            sum += Trace(sc, (o, d), ref seed, MaxDepth);
        }
        return sum / samples;
    }

    static Vector3 Trace(RaySceneDef sc, (Vector3 Origin, Vector3 Dir) ray, ref uint seed, int depth)
    {
        var (origin, dir) = (ray.Origin, ray.Dir);
        var attenuation = Vector3.One;
        for (int bounce = 0; bounce < depth; bounce++)
        {
            if (!Hit(sc, origin, dir, out float t, out var normal, out var hit))
                return attenuation * Sky(dir);

            var point = origin + t * dir;

            if (hit.Metal)
            {
                var reflected = Reflect(dir, normal);
                if (hit.Fuzz > 0)
                    reflected = Vector3.Normalize(reflected + hit.Fuzz * RandomUnit(ref seed));
                if (Vector3.Dot(reflected, normal) <= 0)
                    return Vector3.Zero;                    // 안으로 파고든 빛은 흡수된다 — 재질의 일부
                dir = reflected;
            }
            else
            {
                var diffuse = normal + RandomUnit(ref seed);
                // Normal plus a random unit vector scatters the ray diffusely; if that sum nearly
                // vanishes, the normal is used instead of normalising zero.
                dir = diffuse.LengthSquared() < 1e-8f ? normal : Vector3.Normalize(diffuse);
            }

            attenuation *= hit.Albedo;
            origin = point + normal * 0.0001f;             // 표면 위로 조금 올려 자기 교차를 막는다
        }
        return Vector3.Zero;                               // 깊이를 다 쓰면 흡수로 본다
    }

    static bool Hit(RaySceneDef sc, Vector3 origin, Vector3 dir, out float t,
                    out Vector3 normal, out Sphere hit)
    {
        t = float.MaxValue;
        normal = Vector3.UnitY;
        hit = default;
        bool any = false;
        foreach (var s in sc.Spheres)
        {
            var oc = origin - s.Center;
            float a = Vector3.Dot(dir, dir);
            float hb = Vector3.Dot(oc, dir);
            float c = Vector3.Dot(oc, oc) - s.Radius * s.Radius;
            float disc = hb * hb - a * c;
            if (disc < 0) continue;
            float sq = MathF.Sqrt(disc);
            // This is the half-b ray-sphere quadratic. For example, origin (0,1,5), direction
            // (0,0,-1) and a unit sphere at (0,1,0) give hb = -5, c = 24, disc = 1 and th = 4,
            // which hits (0,1,1) with normal (0,0,1).
            float th = (-hb - sq) / a;
            // When the near root falls below 0.001, the far root is tried, which covers rays that
            // start inside a sphere.
            if (th < 0.001f) th = (-hb + sq) / a;
            if (th < 0.001f || th >= t) continue;
            t = th;
            hit = s;
            normal = (origin + th * dir - s.Center) / s.Radius;
            any = true;
        }
        return any;
    }

    static Vector3 Sky(Vector3 dir)
    {
        // k runs from 0 for a ray pointing straight down to 1 for straight up, blending white into
        // blue.
        float k = 0.5f * (dir.Y + 1f);
        return (1 - k) * Vector3.One + k * new Vector3(0.42f, 0.60f, 0.92f);
    }

    static Vector3 Reflect(Vector3 v, Vector3 n) => v - 2 * Vector3.Dot(v, n) * n;

    static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 0x7feb352d;
        x ^= x >> 15;
        x *= 0x846ca68b;
        x ^= x >> 16;
        return x | 1;    // 상태가 0이면 이후가 전부 0이 된다
    }

    // xorshift32
    static float NextFloat(ref uint seed)
    {
        seed ^= seed << 13;
        seed ^= seed >> 17;
        seed ^= seed << 5;
        return (seed >> 8) * (1f / 16_777_216f);
    }

    static Vector3 RandomUnit(ref uint seed)
    {
        // A uniform z and a uniform angle give a point uniform on the unit sphere; Max keeps
        // rounding from pushing 1 - z² below zero.
        float z = NextFloat(ref seed) * 2f - 1f;
        float a = NextFloat(ref seed) * MathF.PI * 2f;
        float r = MathF.Sqrt(MathF.Max(0f, 1f - z * z));
        return new(r * MathF.Cos(a), r * MathF.Sin(a), z);
    }
}
