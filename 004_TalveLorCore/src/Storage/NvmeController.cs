/*
 * Holds the identity fields an NVMe controller reports. Cannot builds an empty record whose only
 * meaningful field is the reason it could not be read. Ok depends solely on that reason being
 * null, and both DramLess and Describe check Ok first. VendorName maps known PCI vendor IDs to
 * fixed names, then falls back to PciNames, then to the bare hex ID.
 */
namespace TalveLor.Core.Storage;

/// <summary>
/// NVMe 컨트롤러가 스스로 밝힌 신원.
/// </summary>
public sealed record NvmeController(
    ushort VendorId,
    ushort SubsystemVendorId,
    string SpecVersion,
    string Firmware,
    IReadOnlyList<string> FirmwareSlots,
    int ActiveSlot,
    double HmbPreferredMb,
    double HmbMinimumMb,
    double? TotalCapacityGb,
    double? WarningTempC,
    double? CriticalTempC,
    int PowerStates,
    double? MaxPowerW,
    int Namespaces,
    string? Unreadable = null)
{
    public bool Ok => Unreadable == null;

    /// <summary>
    /// Ok is false for this result, so DramLess gives null and Describe returns why.
    /// </summary>
    public static NvmeController Cannot(string why) =>
        new(0, 0, "", "", Array.Empty<string>(), 0, 0, 0, null, null, null, 0, null, 0, why);

    /// <summary>PCI 장치 밴더 ID를 사람이 읽을 말로 — 주요 제조사는 표에서, 나머지는 PCI 이름표에서, 그래도 없으면 ID 숫자만.</summary>
    public static string VendorName(ushort id) => id switch
    {
        0x144D => "삼성전자",
        0x1C5C => "SK하이닉스",
        0x1344 => "마이크론",
        0x1E0F => "키오시아",
        0x15B7 => "샌디스크 / WD",
        0x1987 => "파이슨(Phison)",
        0x1E4B => "맥시오(MAXIO)",
        0x1D97 => "실리콘모션(SMI)",
        0x1CC1 => "ADATA",
        0x2646 => "킹스톤",
        0x1B4B => "마벨",
        0x8086 => "인텔",
        0x1DEE => "이노그리트(INNOGRIT)",
        0 => "미보고",
        var x => PciNames.VendorName(x) is { } named ? $"{named} (0x{x:X4})" : $"알 수 없음 (0x{x:X4})",
    };

    /// <summary>호스트 메모리(HMB)를 쓰는 구성이면 그 자체가 'DRAM-less'라는 신호다.</summary>
    public bool? DramLess => Ok ? HmbPreferredMb > 0 : null;

    /// <summary>보기 편한 한 줄.</summary>
    public string Describe()
    {
        if (!Ok)
            return Unreadable!;
        var parts = new List<string> { $"컨트롤러 {VendorName(VendorId)}" };
        // The product vendor is shown only when it is nonzero and differs from the controller
        // vendor.
        if (SubsystemVendorId != VendorId && SubsystemVendorId != 0)
            parts.Add($"제품 {VendorName(SubsystemVendorId)}");
        if (Firmware.Length > 0)
            parts.Add($"펌웨어 {Firmware}");
        if (SpecVersion.Length > 0)
            parts.Add($"NVMe {SpecVersion}");
        if (DramLess == true)
            parts.Add($"호스트 메모리 {HmbPreferredMb:0.#}MB 사용 (자체 DRAM 없음)");
        return string.Join(" · ", parts);
    }
}
