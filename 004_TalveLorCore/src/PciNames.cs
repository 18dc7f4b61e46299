using System.Reflection;
using System.Text.RegularExpressions;

namespace TalveLor.Core;

/// <summary>
/// PCI 장치 목록(번들 pci-ids.tsv)에서 제조사·장치·카드 이름을 찾아 준 결과.
///
/// WMI 에 Name 이 없는 기기에서는 장치 이름이 PCI 주소뿐이다 — 그 간극을 여기서 메운다.
///
/// 데이터: 번들 목록을 1차로 삼고, 앱 데이터 폴더의 pci-extra.tsv 가 있으면 그것으로 덮어쓴다.
/// </summary>
public sealed record PciName(string Vendor, string Device, string Card)
{
    /// <summary>이름을 하나라도 얻었는가.</summary>
    public bool Known => Vendor.Length > 0 || Device.Length > 0;

    /// <summary>카드까지 있으면 그것을, 없으면 제조사와 장치 이름.</summary>
    public string Display => Card.Length > 0 ? Card
        : Device.Length > 0 ? (Vendor.Length > 0 ? $"{Vendor} {Device}" : Device)
        : Vendor;
}

public static class PciNames
{
    // 예: "PCI\VEN_10DE&DEV_2D04&SUBSYS_86781462&REV_A1"
    static readonly Regex Id = new(
        @"VEN_(?<v>[0-9A-Fa-f]{4}).*?DEV_(?<d>[0-9A-Fa-f]{4})(.*?SUBSYS_(?<s>[0-9A-Fa-f]{8}))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Lazy cache built with double-checked locking: Map reads it without the lock, and Reload sets
    /// it back to null.
    /// </summary>
    static Dictionary<string, string>? _map;
    static readonly object Lock = new();

    /// <summary>
    /// 번들 목록. 로드 실패(리소스 없음)·파싱 0건이면 빈 사전 — 호출부는 '아는 것이 없음'으로만 다룬다.
    /// </summary>
    static Dictionary<string, string> Map()
    {
        if (_map is not null) return _map;
        lock (Lock)
        {
            // Checked again under the lock so that two threads racing past the first check build
            // the map only once.
            if (_map is not null) return _map;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                // 리소스 이름은 RootNamespace 에 의존한다 — 접미사로 찾는다.
                var name = asm.GetManifestResourceNames().FirstOrDefault(
                    x => x.EndsWith("pci-ids.tsv", StringComparison.Ordinal));
                if (name is not null)
                {
                    // The name came from GetManifestResourceNames, so the stream is expected to
                    // exist.
                    using var s = asm.GetManifestResourceStream(name)!;
                    using var r = new StreamReader(s);
                    string? line;
                    while ((line = r.ReadLine()) is not null)
                    {
                        if (line.Length == 0 || line[0] == '#') continue;
                        var f = line.Split('\t');
                        if (f.Length != 4) continue;                       // 깨진 줄: 조용히 넘김
                        // Key format is vendor/device/subsystem; empty fields give the vendor key
                        // "v//" and the device key "v/d/". A later duplicate line overwrites an
                        // earlier one.
                        d[$"{f[0]}/{f[1]}/{f[2]}"] = f[3];
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or BadImageFormatException or NotSupportedException)
            {
                // 리소스를 못 읽음: 빈 사전 — '모름'으로 처리된다.
            }
            // 앱 데이터 폴더의 추가분을 덮어쓴다 — 바뀐 내용은 Reload 뒤에 반영된다.
            Merge(d, ExtraPath);
            // The map is published only after both sources are merged, so readers never see a
            // partial map.
            _map = d;
            return _map;
        }
    }

    /// <summary>목록이 들어 있는가 — 비어 있으면 호출부는 '정상'이 아니라 '모름'으로 다룬다.</summary>
    public static bool Loaded => Map().Count > 0;

    /// <summary>항목 수(진단용 줄 하나분).</summary>
    public static int Count => Map().Count;

    /// <summary>앱이 쓰는 추가분 파일(번들 목록과 같은 스키마).</summary>
    public static string ExtraPath => Path.Combine(Paths.DataRoot, "pci-extra.tsv");

    /// <summary>파일(탭 구분 4필드: 제조사/장치/서브시스템/이름)을 읽어 합친다. 잘못된 줄은 조용히 넘김.</summary>
    static int Merge(Dictionary<string, string> into, string path)
    {
        var added = 0;
        try
        {
            if (!File.Exists(path)) return 0;
            foreach (var line in File.ReadLines(path))
            {
                if (line.Length == 0 || line[0] == '#') continue;
                var f = line.Split('\t');
                // Unlike the bundle, lines with a blank name are skipped here, so the extra file
                // cannot blank out a bundled name.
                if (f.Length != 4 || f[3].Trim().Length == 0) continue;
                into[$"{f[0]}/{f[1]}/{f[2]}"] = f[3];
                // Counts accepted lines, including ones that overwrite earlier keys, not distinct
                // keys.
                added++;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 추가분을 읽지 못하면 번들만 쓴다.
        }
        return added;
    }

    /// <summary>다음 조회 때 목록과 추가분 파일을 다시 읽게 한다.</summary>
    public static void Reload() { lock (Lock) { _map = null; } }

    /// <summary>추가분 파일의 유효한 줄 수(진단용).</summary>
    public static int ExtraCount => Merge(new Dictionary<string, string>(StringComparer.Ordinal), ExtraPath);

    /// <summary>PNPDeviceID/DeviceID 에서 ID 를 꺼낸다(제조사/장치/서브시스템 — 소문자). 없으면 null.</summary>
    public static (string Vendor, string Device, string Subsys)? Parse(string? pnpId)
    {
        if (string.IsNullOrWhiteSpace(pnpId)) return null;
        var m = Id.Match(pnpId);
        if (!m.Success) return null;
        return (m.Groups["v"].Value.ToLowerInvariant(),
                m.Groups["d"].Value.ToLowerInvariant(),
                m.Groups["s"].Success ? m.Groups["s"].Value.ToLowerInvariant() : "");
    }

    /// <summary>
    /// PNPDeviceID/DeviceID → 이름. 모르면 null. 사전 조회 몇 번으로 끝낸다.
    /// </summary>
    public static PciName? Lookup(string? pnpId)
    {
        if (string.IsNullOrWhiteSpace(pnpId)) return null;
        var m = Id.Match(pnpId);
        if (!m.Success) return null;
        var v = m.Groups["v"].Value.ToLowerInvariant();
        var d = m.Groups["d"].Value.ToLowerInvariant();
        var s = m.Groups["s"].Success ? m.Groups["s"].Value.ToLowerInvariant() : "";
        var map = Map();
        // Each level is looked up on its own, so a known vendor with an unknown device still gives
        // a partial name.
        map.TryGetValue($"{v}//", out var vn);
        map.TryGetValue($"{v}/{d}/", out var dn);
        var cn = "";
        // The regex allows only exactly eight hex digits here; an empty value means no SUBSYS was
        // present.
        if (s.Length == 8)
        {
            // SUBSYS 는 서브장치+서브제조사 순 — 목록 키는 서브제조사+서브장치 순이다.
            var rev = s[4..] + s[..4];
            map.TryGetValue($"{v}/{d}/{rev}", out cn);
        }
        var r = new PciName(vn ?? "", dn ?? "", cn ?? "");
        // Returns null unless a vendor or device name was found; a card name alone does not count
        // as known.
        return r.Known ? r : null;
    }

    /// <summary>제조사 이름만 돌려준다(주소만 있는 장치용). 모르면 null.</summary>
    public static string? VendorName(ushort id)
    {
        var map = Map();
        // x4 gives lowercase hex padded to four digits, which matches the lowercase keys that
        // Lookup builds.
        return map.TryGetValue($"{id:x4}//", out var n) && n.Length > 0 ? n : null;
    }

    /// <summary>PCI ID 는 있는데 목록에 없는 장치인가.</summary>
    public static bool IsUnknown(string? pnpId) =>
        pnpId is { Length: > 0 } && Id.IsMatch(pnpId) && Lookup(pnpId) is null;
}
