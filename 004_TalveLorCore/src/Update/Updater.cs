using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Update;

/// <summary>
/// 설치 형태.
/// </summary>
public enum InstallShape
{
    /// <summary>설치 판 — 실행 폴더가 Program Files 밑에 있다.</summary>
    Installed,
    /// <summary>휴대용 — 그 밖의 곳(USB, 다운로드 폴더 등)에서 돈다.</summary>
    Portable,
}

/// <summary>
/// 업데이트 매니페스트.
/// </summary>
public sealed record UpdateManifest
{
    /// <summary>
    /// Defaults are empty rather than null, so a manifest missing a field deserializes to "" or an
    /// empty array. A missing sizeBytes is 0.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; init; } = "";
    [JsonPropertyName("url")] public string Url { get; init; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; init; } = "";
    [JsonPropertyName("notes")] public string[] Notes { get; init; } = Array.Empty<string>();
    [JsonPropertyName("sizeBytes")] public long SizeBytes { get; init; }
}

/// <summary>
/// 업데이트 확인 결과. 새 판이 있으면 <c>Manifest</c> 가 실리고, 실패하면 <c>Why</c> 에 까닭이 담긴다.
/// </summary>
public sealed record UpdateCheck(bool Available, UpdateManifest? Manifest, string? Why)
{
    /// <summary>
    /// Available is false in both factories. A failure differs from up-to-date only by a non-null
    /// Why.
    /// </summary>
    public static UpdateCheck Failed(string why) => new(false, null, why);
    public static UpdateCheck UpToDate() => new(false, null, null);
}
