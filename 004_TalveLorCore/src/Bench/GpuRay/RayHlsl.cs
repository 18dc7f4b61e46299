/*
 * Assembles the HLSL source for the GPU ray benchmark as one string: the fixed cbuffer header,
 * then scene tables generated from RayScene.All, then the shared shader body. Every scene is
 * flattened into parallel constant arrays, and the shader's SceneId picks one scene's slot at
 * render time. The pixel shader seeds a per-pixel random state from the pixel index and Seed,
 * averages Samples jittered camera rays, and follows each ray's bounces through hitScene and
 * trace. VSMain covers the screen with one triangle, so the shader needs no vertex buffer.
 */
using TalveLor.Core.Bench.Ray;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>The HLSL the GPU ray benchmark renders, plus the scene build.</summary>
public static class RayHlsl
{
    // The scene constants below are generated from RayScene so the CPU and
    // GPU benchmarks always render the SAME picture.

    private const string Header = """
        // TalveLor GPU ray-tracing benchmark. Scene constants are generated from RayScene.cs
        // so the CPU and GPU benchmarks always render the SAME picture. ASCII only.
        cbuffer Params : register(b0)
        {
            uint Width;
            uint Height;
            uint Samples;
            uint Seed;

            // scene index for this round (0..NSCENE-1); 0 = the single-scene era
            uint SceneId;
            uint _pad0;
            uint _pad1;
            uint _pad2;
        };

        """;

    /// <summary>
    /// hashSeed ORs in 1 so the xorshift state in nextFloat is never zero, since a zero state would
    /// stay zero forever; nextFloat keeps the top 24 bits, giving a value in [0, 1). hitScene keeps
    /// the nearest root above 1e-3, and trace moves each bounce origin 1e-4 along the normal, so a
    /// ray does not hit the sphere it just left. trace multiplies albedos into color and returns
    /// black when it runs out of bounces or a metal reflection points into the surface.
    /// </summary>
    private const string Body = @"
// ---- random ---------------------------------------------------------------
uint hashSeed(uint x)
{
    x ^= x >> 16; x *= 0x7feb352du;
    x ^= x >> 15; x *= 0x846ca68bu;
    x ^= x >> 16;
    return x | 1u;
}

float nextFloat(inout uint s)
{
    s ^= s << 13; s ^= s >> 17; s ^= s << 5;
    return (s >> 8) * (1.0 / 16777216.0);
}

float3 randomUnit(inout uint s)
{
    float z = nextFloat(s) * 2.0 - 1.0;
    float a = nextFloat(s) * 2.0 * 3.14159265;
    float r = sqrt(max(0.0, 1.0 - z * z));
    return float3(r * cos(a), r * sin(a), z);
}

// ---- scene ----------------------------------------------------------------
bool hitScene(float3 origin, float3 dir, out float t, out float3 normal, out int idx)
{
    t = 3.402823e38;
    normal = float3(0, 1, 0);
    idx = -1;

    // jump to this scene slot; all scenes are flattened into one array
    int base = (int)SceneId * NSPH;

    [loop] for (int i = 0; i < NSPH; i++)
    {
        float3 center = SphGeom[base + i].xyz;
        float radius = SphGeom[base + i].w;
        float3 oc = origin - center;

        float a = dot(dir, dir);
        float halfB = dot(oc, dir);
        float c = dot(oc, oc) - radius * radius;

        float disc = halfB * halfB - a * c;
        if (disc < 0.0) continue;

        float sq = sqrt(disc);
        float root = (-halfB - sq) / a;
        if (root < 1e-3) root = (-halfB + sq) / a;
        if (root < 1e-3 || root >= t) continue;

        t = root;
        idx = base + i;
        normal = (origin + root * dir - center) / radius;
    }
    return idx >= 0;
}

float3 sky(float3 dir)
{
    float a = 0.5 * (dir.y + 1.0);
    return (1.0 - a) * float3(1, 1, 1) + a * float3(0.42, 0.60, 0.92);
}

float3 trace(float3 origin, float3 dir, inout uint seed)
{
    float3 color = float3(1, 1, 1);

    [loop] for (int i = 0; i < MaxDepth; i++)
    {
        float t; float3 n; int idx;
        if (!hitScene(origin, dir, t, n, idx)) return color * sky(dir);

        float3 at = origin + t * dir;
        float4 mat = SphMat[idx];
        float fuzz = mat.w;

        if (fuzz >= 0.0)
        {
            float3 reflected = reflect(dir, n);
            if (fuzz > 0.0) reflected = normalize(reflected + fuzz * randomUnit(seed));
            if (dot(reflected, n) <= 0.0) return float3(0, 0, 0);
            dir = reflected;
        }
        else
        {
            float3 scattered = n + randomUnit(seed);
            dir = dot(scattered, scattered) < 1e-8 ? n : normalize(scattered);
        }

        color *= mat.xyz;
        origin = at + n * 1e-4;
    }
    return float3(0, 0, 0);
}

float3 rayDir(float u, float v)
{
    float theta = FovA[SceneId] * 3.14159265 / 180.0;
    float h = tan(theta / 2.0);

    float aspect = (float)Width / (float)Height;
    float vh = 2.0 * h;
    float vw = aspect * vh;

    float3 w = normalize(LookFromA[SceneId] - LookAtA[SceneId]);
    float3 uu = normalize(cross(float3(0, 1, 0), w));
    float3 vv = cross(w, uu);

    float3 horizontal = vw * uu;
    float3 vertical = vh * vv;
    float3 lowerLeft = LookFromA[SceneId] - horizontal / 2.0 - vertical / 2.0 - w;

    return normalize(lowerLeft + u * horizontal + (1.0 - v) * vertical - LookFromA[SceneId]);
}

// ---- entry points ---------------------------------------------------------
float4 VSMain(uint vid : SV_VertexID) : SV_Position
{
    // full-screen triangle, no vertex buffer
    float2 p = float2((vid << 1) & 2, vid & 2);
    return float4(p * float2(2, -2) + float2(-1, 1), 0, 1);
}

float4 PSMain(float4 pos : SV_Position) : SV_Target
{
    int x = (int)pos.x;
    int y = (int)pos.y;

    uint seed = hashSeed(((uint)(y * (int)Width + x)) * 2654435761u + Seed);
    float3 sum = float3(0, 0, 0);

    [loop] for (uint s = 0; s < Samples; s++)
    {
        float u = (x + nextFloat(seed)) / (float)(Width - 1);
        float v = (y + nextFloat(seed)) / (float)(Height - 1);
        sum += trace(LookFromA[SceneId], rayDir(u, v), seed);
    }

    return float4(sum / (float)Samples, 1.0);
}";

    public static int SceneVersion => 2;

    public static string Build()
    {
        var sb = new System.Text.StringBuilder();
        sb.Append(Header);

        var scenes = RayScene.All;
        // hitScene finds a scene at SceneId * NSPH, so each scene in RayScene.All must supply
        // exactly this many spheres; otherwise later scenes' slots shift.
        const int Nsph = 9;
        sb.Append($"static const int NSPH = {Nsph};\n");
        sb.Append($"static const int NSCENE = {scenes.Count};\n");

        // Spheres are written scene by scene, so scene 1's spheres start at index 9, which matches
        // the base that hitScene computes.
        sb.Append("static const float4 SphGeom[NSCENE * NSPH] = {\n");
        foreach (var scene in scenes)
            foreach (var s in scene.Spheres)
                sb.Append($"  float4({F(s.Center.X)},{F(s.Center.Y)},{F(s.Center.Z)},{F(s.Radius)}),\n");
        sb.Append("};\n");

        // The w component marks the material: a metal stores its Fuzz (0 or more, for a sharp or
        // blurred reflection), while any other sphere stores -1, which trace treats as a diffuse
        // bounce along the normal plus a random unit vector.
        sb.Append("static const float4 SphMat[NSCENE * NSPH] = {\n");
        foreach (var scene in scenes)
            foreach (var s in scene.Spheres)
                sb.Append($"  float4({F(s.Albedo.X)},{F(s.Albedo.Y)},{F(s.Albedo.Z)},{F(s.Metal ? s.Fuzz : -1f)}),\n");
        sb.Append("};\n");

        // The camera arrays hold one entry per scene, in the same order, and rayDir indexes them
        // by SceneId.
        sb.Append("static const float3 LookFromA[NSCENE] = {\n");
        foreach (var scene in scenes)
            sb.Append($"  float3({F(scene.LookFrom.X)},{F(scene.LookFrom.Y)},{F(scene.LookFrom.Z)}),\n");
        sb.Append("};\n");

        sb.Append("static const float3 LookAtA[NSCENE] = {\n");
        foreach (var scene in scenes)
            sb.Append($"  float3({F(scene.LookAt.X)},{F(scene.LookAt.Y)},{F(scene.LookAt.Z)}),\n");
        sb.Append("};\n");

        sb.Append("static const float FovA[NSCENE] = {\n");
        foreach (var scene in scenes)
            sb.Append($"  {F(scene.FovDegrees)},\n");
        sb.Append("};\n");

        // This caps the number of bounces per ray; a path still bouncing after 8 hits adds black
        // to the pixel sum.
        sb.Append($"static const int MaxDepth = {8};\n");
        // Body uses NSPH, NSCENE, the arrays and MaxDepth, so it must be appended after all of
        // them.
        sb.Append(Body);
        return sb.ToString();
    }

    /// <summary>Invariant float literal an HLSL compiler accepts (stable syntax).</summary>
    internal static string F(float v)
    {
        // The "R" format with the invariant culture keeps the full precision and always uses '.'
        // as the decimal point, whatever the machine's locale.
        string s = v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        // A whole number such as 2f formats as "2" and becomes "2.0", so HLSL reads it as a float;
        // "0.5" and exponent forms such as "1E-05" are left as they are.
        if (s.IndexOf('.') < 0 && s.IndexOf('e') < 0 && s.IndexOf('E') < 0) s += ".0";
        return s;
    }
}
