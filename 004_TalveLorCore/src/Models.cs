/*
 * Records hold hardware facts: board identity, one memory module and one video controller, and
 * derive display text and judgments from their fields on each access. Memory modules reuse the
 * board's serial filter, so a factory placeholder serial is rejected the same way for both. GPU
 * records rank driver trust by checking the device error code first, then the driver-file flags.
 * They decide integrated versus discrete from name patterns, deferring to SystemScanner for
 * virtual display names.
 */
namespace TalveLor.Core;

/// <summary>メインボードの識別情報。</summary>
public sealed record BoardInfo(string? Manufacturer, string? Product, string? BiosVersion,
                               DateTime? BiosDate, string? Serial)
{
    public bool HasRealSerial => IsRealSerial(Serial);

    /// <summary>
    /// With a date this gives the version followed by the date as yyyy-MM-dd in parentheses;
    /// without one it is just BiosVersion, which may itself be null.
    /// </summary>
    public string? BiosText => BiosDate is { } d ? $"{BiosVersion} ({d:yyyy-MM-dd})" : BiosVersion;

    /// <summary>出荷時の初期値でないか。汎用の値が入っている機種があるので弾く。</summary>
    public static bool IsRealSerial(string? v)
    {
        if (string.IsNullOrWhiteSpace(v)) return false;
        var t = v.Trim();
        // Trimmed values under four characters, such as "123", are never treated as real.
        if (t.Length < 4) return false;
        string[] junk =
        {
            "system serial number", "default string", "to be filled by o.e.m.",
            "none", "n/a", "unknown", "not specified", "not applicable",
            "0123456789", "serial", "chassis serial number",
        };
        var low = t.ToLowerInvariant();
        // Matching is by substring on the lowercased text, so a value such as "XYZ-Serial-9" is
        // rejected because it contains "serial".
        if (junk.Any(j => low == j || low.Contains(j))) return false;
        if (t.All(c => c == t[0])) return false; // 0000000 のような埋め
        return true;
    }
}

/// <summary>
/// SMBIOS <c>Memory Device</c> テーブルから読んだメモリ1枚の値。
/// </summary>
public sealed record MemoryModule(string Slot, string? Manufacturer, string? PartNumber,
                                  ulong CapacityBytes, uint ConfiguredClockMhz, uint MaxClockMhz,
                                  string? Serial, string Bank = "", uint SmbiosMemoryType = 0,
                                  uint ConfiguredMilliVolt = 0, uint MinMilliVolt = 0,
                                  uint MaxMilliVolt = 0)
{
    /// <summary>SMBIOS が名乗る世代。</summary>
    public string? GenerationName => SmbiosMemoryType switch
    {
        SmbiosDdr4 => "DDR4",
        SmbiosDdr5 => "DDR5",
        _ => null,
    };

    /// <summary>SMBIOS Type 17 の Memory Type 列挙値 (DSP0134)。</summary>
    public const uint SmbiosDdr4 = 0x1A; // 26
    public const uint SmbiosDdr5 = 0x22; // 34

    /// <summary>
    /// Memory serials pass through the same placeholder filter as board serials.
    /// </summary>
    public bool HasRealSerial => BoardInfo.IsRealSerial(Serial);

    /// <summary>
    /// Binary gigabytes: 8589934592 bytes is 8 × 1024³ and gives 8.0.
    /// </summary>
    public double CapacityGb => CapacityBytes / 1024.0 / 1024 / 1024;

    /// <summary>定格が出ているのに動作クロックがそれを下回っている。</summary>
    public bool RunningBelowRated => MaxClockMhz > 0 && ConfiguredClockMhz > 0
                                     && ConfiguredClockMhz < MaxClockMhz;
}

/// <summary>
/// ビデオコントローラ 1枚。
/// </summary>
public sealed record GpuInfo(string Name, string? Vendor, ulong VramBytes,
                             string? DriverVersion, string PnpDeviceId,
                             bool DriverFilesKnown = false, bool HasDriverFiles = false,
                             uint DeviceErrorCode = 0)
{
    /// <summary>
    /// Same binary conversion as memory capacity, so 4294967296 bytes gives 4.0.
    /// </summary>
    public double VramGb => VramBytes / 1024.0 / 1024 / 1024;

    /// <summary>
    /// ドライバが入っていない機種かどうか。
    /// <para/>
    /// <b>取得に失敗した時は NoDriver にしない</b>。
    /// <c>DriverFilesKnown</c> が偽の時は「分からない」なので、判定できていない機種で
    /// 誤検知を出さない。
    /// </summary>
    public GpuTrust Trust =>
        DeviceErrorCode is 10 or 28 or 43
            ? GpuTrust.DeviceFault      // デバイスが稼働していない
            : !DriverFilesKnown
                ? GpuTrust.Unknown
                : !HasDriverFiles ? GpuTrust.NoDriver : GpuTrust.Ok;

    /// <summary>
    /// Plain negation, so a null or blank Name, which IsIntegratedName rejects, counts as discrete.
    /// </summary>
    public bool IsDiscrete => !IsIntegratedName(Name);

    /// <summary>
    /// 表示名。<c>GpuNaming.Display</c> に委譲する。
    /// </summary>
    public string DisplayName => GpuNaming.Display(this);

    /// <summary>
    /// iGPU かどうか。Intel iGPU は Win32_VideoController.Name に
    /// "30.0.101.xxxx" のようなドライババージョンが連結されて返る
    /// ことがあるため、名前の部分一致と正規表現で判定する。
    /// </summary>
    internal static bool IsIntegratedName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.ToLowerInvariant();

        // Intel iGPU: "Intel UHD/Iris/HD Graphics 630" など
        if (n.Contains("uhd graphics") || n.Contains("hd graphics") || n.Contains("iris"))
            return true;
        // Intel新世代iGPU: "Intel Graphics" (Core Ultra系)
        // ただし "Intel Arc A770" / "B580" などの外部GPUは除外
        if (n.Contains("intel") && n.Contains("graphics")
            && !System.Text.RegularExpressions.Regex.IsMatch(n, @"arc.*[ab]\d{2,3}"))
            return true;

        // AMD iGPU: "RX Vega 8" / "Radeon Graphics" (Ryzen)
        // ただし "RX 5700", "RX Vega 64" など単品 dGPU は除外
        var vegaMatch = System.Text.RegularExpressions.Regex.Match(n, @"rx vega\s*(\d{1,2})\b");
        // Only a one- or two-digit Vega count up to 20 counts as integrated: "rx vega 8" gives 8
        // and returns true, while "rx vega 64" gives 64 and falls through.
        if (vegaMatch.Success && int.TryParse(vegaMatch.Groups[1].Value, out var vegaN)
            && vegaN <= 20)
            return true;
        // "amd radeon graphics" matches here, but "amd radeon rx 6600 graphics" does not, because
        // it contains " rx ".
        if (n.Contains("radeon") && n.Contains("graphics") && !n.Contains(" rx ")
            && !n.Contains("radeon pro"))
            return true;

        // 仮想・リモート系のアダプターも dGPU からは常に除外
        if (n.Contains("basic display") || n.Contains("basic render") || SystemScanner.IsVirtualDisplay(n))
            return true;

        // Names matching none of the patterns above, including unrecognised vendors, count as
        // discrete.
        return false;
    }
}
