using System.Numerics;

namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// 광선 추적 장면의 구 하나 — 중심, 반지름, 색, 재질(금속 여부와 흐림 정도).
/// </summary>
public readonly record struct Sphere(
    Vector3 Center, float Radius, Vector3 Albedo, bool Metal, float Fuzz);

/// <summary>
/// 광선 추적 장면의 정의 — 카메라 위치와 바라보는 점, 시야각, 구 목록.
/// </summary>
public sealed record RaySceneDef(
    int Id, string Name,
    Vector3 LookFrom, Vector3 LookAt, float FovDegrees,
    IReadOnlyList<Sphere> Spheres)
{
    /// <summary>
    /// Counted fresh on every read by walking the whole sphere list; nothing is cached.
    /// </summary>
    public int Metals => Spheres.Count(s => s.Metal);
}
