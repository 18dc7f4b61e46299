/*
 * Keeps the active rule pack. Current reads the cached JSON under local application data and falls
 * back to RulePack.Builtin when that file is absent, unreadable, malformed or not Usable.
 * RefreshAsync starts from that same pack, reads a manifest, downloads the body it names and
 * checks the body's SHA-256 against the manifest. It parses the body and only then replaces the
 * cache through AtomicFile. Each refusal, and each caught failure, returns a Refresh with the
 * version already in use and a reason, so the old pack stays in effect.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;

using TalveLor.Core.Persistence;

namespace TalveLor.Core.Security;

/// <summary>
/// 규칙 묶음의 디스크 캐시와, 원격에서 갱신해 오는 일.
/// </summary>
public static class RulePackStore
{
    /// <summary>
    /// 갱신을 받아 오는 안내문 주소.
    /// </summary>
    public const string ManifestUrl = "https://rules.example/talvelor/rules.json";

    public static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalveLor", "rules", "pack.json");

    public static RulePack Current()
    {
        try
        {
            // IO, permission and JSON failures all resolve to the built-in pack instead of
            // throwing.
            if (!File.Exists(CachePath)) return RulePack.Builtin;
            var cached = System.Text.Json.JsonSerializer.Deserialize<RulePack>(File.ReadAllText(CachePath));
            return cached is { Usable: true } ? cached : RulePack.Builtin;
        }
        catch (Exception e) when (e is IOException or System.Text.Json.JsonException or UnauthorizedAccessException)
        {
            return RulePack.Builtin;
        }
    }

    /// <summary>
    /// 갱신한다. 규칙이 진단을 바꾸므로 묶음 전체의 SHA-256 을 안내문에서 받아 확인한 뒤에만 쓴다.
    /// </summary>
    public static async Task<Refresh> RefreshAsync(HttpClient http, CancellationToken ct = default)
    {
        // This is read first so that every early return can report the version still in effect.
        var have = Current();
        try
        {
            if (!ManifestUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new(false, have.Version, "규칙 주소가 https 가 아닙니다");

            var m = await http.GetFromJsonAsync<RulePackManifest>(ManifestUrl, ct).ConfigureAwait(false);
            if (m is null || m.Version.Length == 0 || m.Url.Length == 0)
                return new(false, have.Version, "규칙 안내문을 읽지 못했습니다");
            if (!m.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new(false, have.Version, "규칙 파일 주소가 https 가 아닙니다");
            // A hex SHA-256 is 64 characters long, so any other length, including an empty value,
            // stops before anything is downloaded.
            if (m.Sha256.Length != 64)
                return new(false, have.Version, "규칙 파일의 확인용 해시가 없어 받지 않았습니다");
            // An identical version string means there is nothing to do, and Why stays null because
            // this is not a failure.
            if (string.Equals(m.Version, have.Version, StringComparison.Ordinal))
                return new(false, have.Version, null);

            var body = await http.GetByteArrayAsync(m.Url, ct).ConfigureAwait(false);
            // Both sides are lower-cased, so an upper-case hash in the manifest still matches.
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant(), m.Sha256.ToLowerInvariant(), StringComparison.Ordinal))
                return new(false, have.Version, "규칙 파일이 안내문과 달라 쓰지 않았습니다");

            var pack = System.Text.Json.JsonSerializer.Deserialize<RulePack>(body);
            if (pack is not { Usable: true })
                return new(false, have.Version, "규칙 파일이 비어 있습니다");

            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            // The exact downloaded bytes are stored, so the cache holds the same content whose
            // hash was checked and parsed.
            AtomicFile.WriteAllText(CachePath, Encoding.UTF8.GetString(body));
            return new(true, pack.Version, null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or IOException or UnauthorizedAccessException)
        {
            return new(false, have.Version, $"규칙을 갱신하지 못했습니다 — {e.GetType().Name}");
        }
    }

    /// <summary>갱신 시도의 결과 — 갱신하지 않았으면 그 이유를 같이 싣는다.</summary>
    public sealed record Refresh(bool Updated, string Version, string? Why);
}
