using System.Management;
using System.Runtime.InteropServices;
using System.Text;

namespace TalveLor.Core;

/// <summary>메인보드가 SMBIOS 타입 8 로 신고한 포트 하나.</summary>
/// <param name="Kind">포트 종류("USB", "영상 출력" ...). 보드가 채우지 않았으면 빈 문자열.</param>
/// <param name="External">뒷면(외부 커넥터)인가 — 아니면 보드 위 헤더.</param>
public sealed record BoardPort(string Label, string Kind, bool External);

/// <summary>메인보드가 SMBIOS 타입 9 로 신고한 확장 슬롯 하나.</summary>
/// <param name="Note">슬롯 규격("PCIe 4.0", "M.2" ...). 모르면 빈 문자열.</param>
public sealed record BoardSlot(string Label, string Width, bool? InUse, string Note);

/// <summary>
/// 메인보드 포트·확장 슬롯(SMBIOS 타입 8·9)과 지금 화면이 물린 단자.
/// </summary>
public static class BoardPorts
{
    /// <summary>보드가 신고한 포트 — 못 읽으면 빈 목록.</summary>
    public static IReadOnlyList<BoardPort> Ports() =>
        SmbiosSlots.ReadRawTable() is { } raw ? Parse(raw).Ports : Array.Empty<BoardPort>();

    /// <summary>보드가 신고한 확장 슬롯 — 못 읽으면 빈 목록.</summary>
    public static IReadOnlyList<BoardSlot> Slots() =>
        SmbiosSlots.ReadRawTable() is { } raw ? Parse(raw).Slots : Array.Empty<BoardSlot>();

    /// <summary>지금 켜진 화면이 물린 단자(root\wmi WmiMonitorConnectionParams). 못 읽으면 빈 목록.</summary>
    public static IReadOnlyList<GpuOutput> Displays()
    {
        var list = new List<GpuOutput>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var s = new ManagementObjectSearcher(new ManagementScope(@"\\.\root\wmi"),
                new ObjectQuery("SELECT VideoOutputTechnology FROM WmiMonitorConnectionParams WHERE Active = TRUE"));
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
                if (mo["VideoOutputTechnology"] is uint t && OutputKind(t) is { Length: > 0 } kind)
                    list.Add(new GpuOutput(kind, Connected: true));
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (COMException) { }
        return list;
    }

    /// <summary>
    /// 출력 기술(D3DKMDT_VIDEO_OUTPUT_TECHNOLOGY) → 단자 이름. 영상 단자로 세지 않는 것은 빈 문자열.
    /// </summary>
    public static string OutputKind(uint technology) => technology switch
    {
        0 => "VGA",
        4 => "DVI",
        5 => "HDMI",
        10 => "DisplayPort",
        11 => "DisplayPort(내장)",
        18 => "USB-C",            // DisplayPort tunnelled over USB-C
        _ => "",
    };

    /// <summary>SMBIOS 슬롯 폭 코드(타입 9, offset 6) → "x16" 같은 보드가 신고한 물리 폭. 모르면 빈 문자열.</summary>
    public static string SlotWidthRaw(int code) => code switch
    {
        >= 3 and <= 7 => $"{8 << (code - 3)}비트",
        8 => "x1", 9 => "x2", 10 => "x4", 11 => "x8", 12 => "x12", 13 => "x16", 14 => "x32",
        _ => "",
    };

    /// <summary>
    /// 표 바이트 열의 순수 해독 — 타입 8(포트)과 타입 9(슬롯). 불완전한 구조를 만나면 거기서 끝낸다.
    /// </summary>
    internal static (IReadOnlyList<BoardPort> Ports, IReadOnlyList<BoardSlot> Slots) Parse(byte[] t)
    {
        var ports = new List<BoardPort>();
        var slots = new List<BoardSlot>();
        for (var i = 0; i + 4 <= t.Length;)
        {
            int type = t[i], length = t[i + 1];
            if (length < 4 || i + length > t.Length) break;
            // The strings follow the formatted part, each NUL-terminated; a double NUL ends them.
            var end = i + length;
            while (end + 1 < t.Length && (t[end] != 0 || t[end + 1] != 0)) end++;
            var strings = Encoding.ASCII.GetString(t, i + length, end - i - length).Split('\0');
            string Str(int at) => t[at] is > 0 and var n && n <= strings.Length ? strings[n - 1].Trim() : "";

            if (type == 8 && length >= 9)                                // Port Connector
            {
                // A back-panel port has an external connector type; an on-board header has none.
                var external = t[i + 7] != 0;
                var (mine, other) = external ? (Str(i + 6), Str(i + 4)) : (Str(i + 4), Str(i + 6));
                ports.Add(new BoardPort(mine.Length > 0 ? mine : other, PortKind(t[i + 8]), external));
            }
            else if (type == 9 && length >= 8 && Str(i + 4) is { Length: > 0 } name)   // System Slots
            {
                var slot = new SmbiosSlot(name, t[i + 7], t[i + 6], null);
                slots.Add(new BoardSlot(slot.Designation, slot.Width, slot.InUse, SlotKind(t[i + 5])));
            }
            if (type == 127) break;
            i = end + 2;
        }
        return (ports, slots);
    }

    // SMBIOS port type (type 8, offset 8).
    private static string PortKind(byte type) => type switch
    {
        >= 0x01 and <= 0x05 => "병렬",
        >= 0x06 and <= 0x09 => "직렬(COM)",
        0x0D => "키보드",
        0x0E => "마우스",
        0x10 => "USB",
        0x11 => "FireWire",
        0x1C or 0x22 => "영상 출력",       // video port, multi-function display port
        0x1D => "오디오",
        0x1F => "네트워크",
        0x20 => "SATA",
        0x23 => "Thunderbolt",
        _ => "",
    };

    // SMBIOS slot type (type 9, offset 5).
    private static string SlotKind(byte type) => type switch
    {
        0x06 or 0x0E => "PCI",
        >= 0x14 and <= 0x17 => "M.2",
        >= 0xA5 and <= 0xAA => "PCIe",
        >= 0xAB and <= 0xB0 => "PCIe 2.0",
        >= 0xB1 and <= 0xB6 => "PCIe 3.0",
        >= 0xB8 and <= 0xBD => "PCIe 4.0",
        >= 0xBE and <= 0xC3 => "PCIe 5.0",
        0xC4 => "PCIe 6.0",
        _ => "",
    };
}
