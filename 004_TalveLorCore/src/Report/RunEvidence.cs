using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalveLor.Core.Report;

/// <summary>
/// 이 실행의 지문 — 등급 계획과 실행 파일의 해시.
/// </summary>
public static class RunEvidence
{
    /// <summary>등급 계획의 지문: 직렬화한 JSON 의 SHA-256 앞 12자리.</summary>
    public static string PlanFingerprint(GradeProfile grade)
    {
        ArgumentNullException.ThrowIfNull(grade);
        var canon = JsonSerializer.Serialize(grade, Opts);
        // Hex of 32 bytes gives 64 characters, of which the first 12 are kept; any change in
        // property order or serializer options changes the fingerprint.
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canon))).ToLowerInvariant()[..12];
    }

    /// <summary>파일 내용의 SHA-256 앞 16자리. 없거나 읽지 못하면 null.</summary>
    internal static string? HashOf(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        try
        {
            using var fs = File.OpenRead(path);
            // The hash is read from a stream, so large executables are not loaded into memory at
            // once.
            return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant()[..16];
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>dotnet 호스트로 실행됐으면 진입 어셈블리 경로, 아니면 프로세스 경로.</summary>
    internal static string? ProgramPath(string? processPath, string? entryAssemblyLocation)
    {
        // Under the dotnet host the process path names the host, not the program, so the entry
        // assembly is hashed instead; no fallback to the host path is made.
        if (string.Equals(string.IsNullOrWhiteSpace(processPath) ? null : Path.GetFileNameWithoutExtension(processPath),
                          "dotnet", StringComparison.OrdinalIgnoreCase))
            return string.IsNullOrWhiteSpace(entryAssemblyLocation) ? null : entryAssemblyLocation;
        return !string.IsNullOrWhiteSpace(processPath) ? processPath
             : !string.IsNullOrWhiteSpace(entryAssemblyLocation) ? entryAssemblyLocation : null;
    }

    private static readonly JsonSerializerOptions Opts = new() { WriteIndented = false };

    /// <summary>이 실행 파일의 지문. 처음 물을 때 한 번만 계산한다.</summary>
    public static string? ProgramHash => programHashLazy.Value;

    /// <summary>
    /// Lazy with the default thread-safety mode computes the hash once even if first read from
    /// several threads; a null result is cached too.
    /// </summary>
    private static readonly Lazy<string?> programHashLazy = new(() =>
        HashOf(ProgramPath(Environment.ProcessPath, Assembly.GetEntryAssembly()?.Location)));
}
