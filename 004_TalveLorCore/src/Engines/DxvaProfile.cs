using System.Reflection;

namespace TalveLor.Core.Engines;

/// <summary>
/// DXVA 프로파일(GUID) 의 이름 — 계열, 한국어 이름, SDK 이름.
/// 표는 어셈블리에 임베드된 `dxva-profiles.tsv` 에서 읽는다.
/// </summary>
public sealed record DxvaProfile(string Family, string Korean, string SdkName);

public static class DxvaProfileNames
{
    private static IReadOnlyDictionary<string, DxvaProfile>? _map;

    /// <summary>
    /// GUID → 프로파일 표. 처음 부를 때 한 번 읽어 둔다. 리소스가 없거나 읽지 못하면 빈 표.
    /// </summary>
    public static IReadOnlyDictionary<string, DxvaProfile>? All()
    {
        // Double-checked: the fast path skips the lock once the table is built.
        if (_map != null) return _map;
        lock (Lock)
        {
            if (_map != null) return _map;
            // Keys ignore case so GUIDs match in any letter case.
            var map = new Dictionary<string, DxvaProfile>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // Matched by suffix because the manifest name carries the assembly's namespace
                // prefix.
                var name = Enumerable
                    .FirstOrDefault(
                        asm.GetManifestResourceNames(),
                        x => x.EndsWith("dxva-profiles.tsv", StringComparison.Ordinal)
                    );
                if (name != null)
                {
                    using var s = asm.GetManifestResourceStream(name);
                    using var r = new StreamReader(s!);
                    string? line;
                    while ((line = r.ReadLine()) is not null)
                    {
                        // Empty lines and lines starting with '#' are skipped as comments.
                        if (line.Length == 0 || line[0] == '#') continue;
                        var f = line.Split('\t');
                        // Rows with fewer than four tab fields are dropped; a repeated GUID keeps
                        // the last row.
                        if (f.Length >= 4)
                            map[f[0].Trim()] = new(f[1].Trim(), f[2].Trim(), f[3].Trim());
                    }
                }
            }
            catch (Exception e) when (
                e is IOException or BadImageFormatException or NotSupportedException
            ) { }
            // Set even when empty or on a caught error, so a missing resource is not searched for
            // again.
            _map = map;
            return map;
        }
    }

    private static readonly object Lock = new();

    /// <summary>GUID 대응 (대소문자 무시). 표에 없으면 null.</summary>
    public static DxvaProfile? Of(string? guid) =>
        guid is { Length: > 0 } g && All()!.TryGetValue(g, out var p) ? p : null;
}
