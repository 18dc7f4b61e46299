using System.Net.Http.Json;
using System.Text.Json;

namespace TalveLor.Core.Update;

/// <summary>
/// 따로 깔 프로그램 수정판(새 버전) 받기 — 정해 둔 공개 주소(JSON)를 읽습니다.
/// <para>
/// 받은 버전이 지금 실행 중인 것보다 높을 때만 가져오고, 가져온 파일은 정해 둔 sha256 과 맞아야 하며,
/// https 가 아니면 받지 않습니다. 사용자의 개인 정보는 보내지 않습니다.
/// </para>
/// </summary>
public sealed class UpdateService
{
    /// <summary>업데이트 정보(JSON)를 읽는 주소.</summary>
    public const string ManifestUrl = "https://vendor.example/talvelor/update.json";

    private readonly HttpClient _http;

    public UpdateService(HttpClient? http = null)
    {
        // A client made here has a 20-second overall timeout; a caller-supplied client keeps its
        // own settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>받은 버전이 지금보다 높은지 알아봅니다 — 실패해도 프로그램이 느려지지 않게 조용히 지나갑니다. 아무것도 보내지 않습니다.</summary>
    public async Task<UpdateCheck> CheckAsync(CancellationToken ct = default)
    {
        UpdateManifest? m;
        try
        {
            m = await _http.GetFromJsonAsync<UpdateManifest>(ManifestUrl, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or UriFormatException)
        {
            return UpdateCheck.Failed("업데이트 서버에 연결하지 못했습니다");
        }

        if (m is null) return UpdateCheck.Failed("업데이트 정보를 읽지 못했습니다");

        // The manifest is validated before its version is trusted, so a failed check never reports
        // an update.
        var problem = Validate(m);
        if (problem is not null) return UpdateCheck.Failed(problem);

        var newer = AppVersion.Parse(m.Version);
        if (newer is null) return UpdateCheck.Failed("업데이트 정보의 버전을 읽지 못했습니다");

        // Only a strictly higher version counts; an equal or lower one reports up to date.
        return newer > AppVersion.Current ? new UpdateCheck(true, m, null) : UpdateCheck.UpToDate();
    }

    /// <summary>
    /// 받은 정보가 안전한 모양인지 — https 이고, 검증값이 있고(길이 64의 16진수), 형식이 실행 파일이거나 창 깔개(MSI)여야 합니다.
    /// 하나라도 벗어나면 쓰지 않습니다.
    /// </summary>
    public static string? Validate(UpdateManifest m)
    {
        if (!Uri.TryCreate(m.Url, UriKind.Absolute, out var uri))
            return "설치 파일 주소가 올바르지 않습니다";
        if (uri.Scheme != Uri.UriSchemeHttps)
            return "설치 파일 주소가 https 가 아닙니다";
        // Exactly 64 hex characters in either case; a shorter, longer or empty value is rejected
        // before anything is downloaded.
        if (m.Sha256.Length != 64 || !m.Sha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F'))
            return "설치 파일 검증값(SHA-256)이 없거나 형식이 맞지 않습니다";
        // The extension comes from the URL path, not the query, so a "?x=.exe" suffix does not
        // qualify.
        var ext = Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
        if (ext is not (".msi" or ".exe"))
            return "설치 파일 형식이 아닙니다";
        return null;
    }

    /// <summary>받은 결과 — <see cref="Path"/> 가 있으면 손에 넣었고, 없으면 <see cref="Why"/> 가 까닭입니다.</summary>
    public sealed record Download(string? Path, string? Why)
    {
        public bool Ok => Path is { Length: > 0 };
    }

    /// <summary>
    /// 설치 파일을 받습니다 — 받은 크기를 알리며, 적어 둔 sha256 과 받은 것의 sha256을 다시 맞춰 봅니다.
    /// 파일 이름은 정해 둔 형식(TalveLor-버전.msi 등) — 멋대로 붙이게 두지 않습니다.
    /// </summary>
    public async Task<Download> DownloadAsync(
        UpdateManifest m,
        string folder,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        // Validation is repeated because the caller may pass a manifest that never went through
        // CheckAsync.
        var problem = Validate(m);
        if (problem is not null) return new Download(null, problem);

        // The file name is built from the version and the URL extension, e.g. version 2.1.0 and
        // ".../setup.MSI" give "TalveLor-2.1.0.MSI".
        var name = "TalveLor-" + m.Version + Path.GetExtension(new Uri(m.Url).AbsolutePath);
        var path = Path.Combine(folder, name);
        try
        {
            Directory.CreateDirectory(folder);
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using var res = await _http.GetAsync(m.Url, HttpCompletionOption.ResponseHeadersRead, ct);
            res.EnsureSuccessStatusCode();

            // The header length is preferred; the manifest size is the fallback, and progress
            // stays silent when neither is positive.
            var total = res.Content.Headers.ContentLength ?? m.SizeBytes;
            await using (var src = await res.Content.ReadAsStreamAsync(ct))
            await using (var dst = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await src.ReadAsync(buffer, ct)) > 0)
                {
                    await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                    done += read;
                    // Clamped because the body may run longer than the declared size, e.g. 120 MB
                    // read against 100 MB reports 1, not 1.2.
                    if (total > 0) progress?.Report(Math.Clamp(done / (double)total, 0, 1));
                }
            }

            // The hash is computed only after both streams are closed, so it covers the fully
            // flushed file.
            if (!string.Equals(HashOf(path), m.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                // 다른 것이면 남겨 두지 않습니다 — 어중간한 파일을 설치하지 않습니다.
                TryDelete(path);
                return new Download(null, "받은 파일이 손상됐거나 올바르지 않습니다 — 설치하지 않았습니다");
            }

            return new Download(path, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            // A partial or failed download is removed so a later install never picks it up.
            TryDelete(path);
            return new Download(null, "설치 파일을 받지 못했습니다 — " + ex.Message);
        }
    }

    /// <summary>받은 파일의 sha256 — 소문자 16진수. 정해 둔 값과 견줍니다.</summary>
    public static string HashOf(string path)
    {
        using var fs = File.OpenRead(path);
        // HashData reads the whole stream; the hex is lowercased, and the comparison above ignores
        // case anyway.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Deletion failures are swallowed; a leftover file only wastes space, since it is rehashed
    /// before any use.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// 받은 파일을 실행합니다 — 새 판이 설치한 뒤 스스로 다시 켭니다. 검사가 도는 동안은 실행하지 않습니다.
    /// <para>
    /// 설치기에 <c>LAUNCHAPP=1</c> 을 넘기고(설치가 끝난 뒤 다시 켭니다), 업데이트 뒤 이어 가도록 표시해 둡니다.
    /// 이 표시는 <c>Installer/*.wxs</c> 의 별도 명령과 같아야 합니다.
    /// </para>
    /// </summary>
    public static (bool Ok, string? Error) Install(string installerPath, bool busy)
    {
        // Refused while a test is running, so the restart cannot interrupt it.
        if (busy) return (false, "검사가 끝난 뒤에 설치할 수 있습니다");
        if (!File.Exists(installerPath)) return (false, "설치 파일을 찾지 못했습니다");

        // 압축을 푼 판은 설치할 곳이 없습니다 — 자기 폴더에서 새 설치를 꺼내지 않습니다.
        if (InstallKind.IsPortable) return (false, "이 판은 압축을 푼 포터블입니다 — 새 포터블 압축을 받아 폴더를 바꿔 주십시오");

        try
        {
            // An .msi goes through msiexec with a passive UI and no reboot; any other file is
            // started directly through the shell.
            var start = Path.GetExtension(installerPath).ToLowerInvariant() == ".msi"
                ? new System.Diagnostics.ProcessStartInfo("msiexec.exe", $"/i \"{installerPath}\" /passive /norestart LAUNCHAPP=1") { UseShellExecute = true }
                : new System.Diagnostics.ProcessStartInfo(installerPath) { UseShellExecute = true };
            try
            {
                // The resume mark is written before the installer starts, because the installer
                // may close this process.
                Account.Elvilin.MarkResumeAfterUpdate();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 표시를 못 남겨도 설치는 시도합니다.
            }
            System.Diagnostics.Process.Start(start);
            return (true, null);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            return (false, "설치를 시작하지 못했습니다 — " + ex.Message);
        }
    }

    /// <summary>받을 곳 — 시스템 임시 폴더.</summary>
    public static string DownloadFolder => Path.Combine(Path.GetTempPath(), "TalveLor-update");
}
