namespace TalveLor.Core.Bench.Ray;

/// <summary>Ray가 결과 파일에 남기는 지표. 광선/초는 gfx와 같은 단위가 아니므로 성능 합성에 넣지 않는다.</summary>
public static class RayMetrics
{
    /// <summary>
    /// These names are the keys stored in result files, so renaming them breaks reading existing
    /// results.
    /// </summary>
    public const string Single = "ray.single";
    public const string Multi = "ray.multi";

    /// <summary>점수를 지표 목록으로 담는다. 못 쟀으면 비운다(거짓으로 채우지 않는다).</summary>
    public static IReadOnlyList<(string Name, double Value)> Of(RayScore score)
    {
        // An unusable score yields an empty list so that no placeholder values are written to the
        // results.
        if (!score.Usable) return Array.Empty<(string, double)>();
        return new[]
        {
            (Single, score.SingleRaysPerSec!.Value),
            (Multi, score.MultiRaysPerSec!.Value),
        };
    }
}
