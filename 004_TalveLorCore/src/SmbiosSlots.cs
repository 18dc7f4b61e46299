using System.Runtime.InteropServices;
using System.Text;

namespace TalveLor.Core;

/// <summary>PCI 버스·장치·기능 번호.</summary>
public readonly record struct PciAddress(int Bus, int Device, int Function)
{
    /// <summary>
    /// Bus and device are printed in hex and function in decimal. Example: 3:31:2 prints as
    /// "03:1F.2".
    /// </summary>
    public override string ToString() => $"{Bus:X2}:{Device:X2}.{Function}";
}

/// <summary>
/// 확장 슬롯 한 칸의 식별 — SMBIOS 타입 9의 명칭·사용 상태·폭과 꽂힌 장치의 PCI 주소를
/// 한 레코드로 묶는다.
/// 예: "M.2_2", "PCIEX16_1", "PCIE4_LINK1" ↔ 칸에 꽂힌 장치의 PCI 주소.
/// </summary>
public sealed record SmbiosSlot(string Designation, int Usage, int BusWidthCode, PciAddress? Address)
{
    /// <summary>사용 상태 — 3(비어 있음)·4(사용 중)만 판정하고 나머지는 모름(null).</summary>
    public bool? InUse => Usage switch
    {
        3 => false,
        4 => true,
        _ => null,
    };

    /// <summary>슬롯 폭 코드를 문자열로.</summary>
    public string Width => BoardPorts.SlotWidthRaw(BusWidthCode);
}

/// <summary>
/// SMBIOS(메인보드 펌웨어가 내보내는 하드웨어 설명 표) 확장 슬롯 표 판독기.
/// </summary>
public static class SmbiosSlots
{
    /// <summary>
    /// SetLastError keeps the Win32 error code available to Marshal.GetLastWin32Error after a
    /// failed call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern int GetSystemFirmwareTable(
        uint provider, uint tableId, IntPtr buffer, int size);

    /// <summary>현재 PC의 확장 슬롯 표 — 못 읽으면 빈 표.</summary>
    public static IReadOnlyList<SmbiosSlot> Read() =>
        ReadRawTable() is { } raw ? ParseSlots(raw) : Array.Empty<SmbiosSlot>();

    /// <summary>Raw SMBIOS 표(머리말 8바이트를 뗀 구조 데이터) — 못 읽으면 null.</summary>
    internal static byte[]? ReadRawTable()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            const uint RSMB = 0x52534D42;  // 'RSMB' 공급자 서명
            // With a null buffer the call returns the size needed. A result of 8 or less means
            // there is no structure data past the header.
            var size = GetSystemFirmwareTable(RSMB, 0, IntPtr.Zero, 0);
            if (size <= 8) return null;
            var buf = Marshal.AllocHGlobal(size);
            try
            {
                var got = GetSystemFirmwareTable(RSMB, 0, buf, size);
                if (got <= 8) return null;
                var raw = new byte[got];
                Marshal.Copy(buf, raw, 0, got);
                // The returned buffer starts with an 8-byte header whose 32-bit field at offset 4
                // gives the data length. The end is clamped to the bytes actually returned.
                // Example: 1000 bytes returned with a length of 992 gives a 992-byte table.
                var length = BitConverter.ToInt32(raw, 4);
                var end = Math.Min(8 + length, raw.Length);
                if (end <= 8) return null;
                var table = new byte[end - 8];
                Array.Copy(raw, 8, table, 0, table.Length);
                return table;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        catch (EntryPointNotFoundException) { return null; }
        catch (DllNotFoundException) { return null; }
        catch (OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// 표 바이트 열의 순수 해독 — 부작용이 없어 테스트가 가짜 구조로 돌릴 수 있다.
    /// 타입 9(System Slots) 구조에서 칸 이름·사용 상태·폭·PCI 주소를 읽는다.
    /// 불완전한 구조를 만나면 거기서 끝낸다.
    /// </summary>
    internal static IReadOnlyList<SmbiosSlot> ParseSlots(byte[] table)
    {
        // String indexes start at 1, and 0 means the field has no string.
        static string Pick(List<string> strings, byte index) =>
            index < 1 || index > strings.Count ? "" : strings[index - 1];

        var slots = new List<SmbiosSlot>();
        var i = 0;
        while (i + 4 <= table.Length)
        {
            byte type = table[i], length = table[i + 1];
            // A declared length below 4 or one running past the buffer would misplace every later
            // structure, so parsing stops there.
            if (length < 4 || i + length > table.Length) break;      // 잘린 구조
            var (next, strings) = SkipStrings(table, i + length, table.Length);
            if (type == 9)                                            // System Slots
            {
                var name = Pick(strings, table[i + 4]);
                // Slots without a name are left out.
                if (name.Length > 0)
                {
                    var width = table[i + 6];                          // 슬롯 폭 코드
                    var usage = table[i + 7];                          // 슬롯 사용 상태
                    PciAddress? address = null;
                    // Bus·Device/Function 바이트(offset 15·16) — 0xFF는 주소 없음.
                    if (length >= 17 && table[i + 15] != 0xFF && table[i + 16] != 0xFF)
                        address = new PciAddress(table[i + 15], table[i + 16] >> 3, table[i + 16] & 7);
                    slots.Add(new SmbiosSlot(name, usage, width, address));
                }
            }
            // Type 127 marks the end of the table. The next <= i check stops an endless loop on
            // corrupt data.
            if (type == 127 || next <= i) break;                       // 표끝/진행 실패 방지
            i = next;
        }
        return slots;
    }

    private static (int Next, List<string> Strings) SkipStrings(byte[] t, int q, int end)
    {
        var list = new List<string>();
        // A structure with no strings ends in two NUL bytes.
        if (q + 1 < end && t[q] == 0 && t[q + 1] == 0) return (q + 2, list);
        while (q < end)
        {
            var s = q;
            while (q < end && t[q] != 0) q++;
            if (q > s) list.Add(Encoding.ASCII.GetString(t, s, q - s));
            q++; // NUL 건너뛰기
            if (q < end && t[q] == 0) { q++; break; } // 문자열 영역의 끝
            if (q >= end) break;
        }
        return (q, list);
    }

}
