/*
 * Reads ACPI firmware tables through the kernel32 firmware-table calls and offers three views: the
 * table names Windows lists, Base64 copies of the DSDT, SSDT and FACP tables, and the distinct
 * printable-ASCII strings inside those tables. Each call asks for the size first and then fills a
 * buffer. The exception types in Survivable are caught and turned into an empty list.
 */
namespace TalveLor.Core.Field;

using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// 마더보드 제조사가 ACPI BIOS 에 심어 두는 센서·팬 문자열을 읽는다.
/// </summary>
public static class AcpiSensorNames
{
    private const uint AcpiProvider = 0x41435049;
    /// <summary>
    /// This limit only applies to the Base64 copy in ReadRaw. Table already refuses anything over 8
    /// MiB, so a table between the two limits is read whole but encoded cut short.
    /// </summary>
    private const int MaxTableBytes = 1000 * 1000;
    private static readonly string[] Wanted = { "DSDT", "SSDT", "FACP" };

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint EnumSystemFirmwareTables(uint provider, byte[] buffer, uint size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetSystemFirmwareTable(uint provider, uint tableId, byte[] buffer, uint size);

    public sealed record RawTable(string Table, int Bytes, string Base64);

    /// <summary>표를 Base64 로 돌려준다. MaxTableBytes 를 넘는 부분은 잘린다.</summary>
    public static IReadOnlyList<RawTable> ReadRaw()
    {
        try
        {
            var outv = new List<RawTable>();
            foreach (var name in Wanted)
            {
                var t = Table(name);
                if (t is null || t.Length < 36) continue;
                int take = Math.Min(t.Length, MaxTableBytes);
                // Bytes keeps the full table length even when the Base64 holds only the first
                // MaxTableBytes bytes, so a reader can tell the copy was cut.
                outv.Add(new RawTable(name, t.Length, Convert.ToBase64String(t, 0, take)));
            }
            return outv;
        }
        catch (Exception ex) when (Survivable(ex))
        {
            return Array.Empty<RawTable>();
        }
    }

    /// <summary>Windows 가 지금 올려 둔 ACPI 표 이름 — OEM0, SLIC, SSDT… 다.</summary>
    public static IReadOnlyList<string> TableNames()
    {
        try
        {
            // With no buffer, the call returns the needed size. Zero or more than 4096 bytes is
            // refused.
            uint n = EnumSystemFirmwareTables(AcpiProvider, null!, 0);
            if (n > 4096 || n == 0) return Array.Empty<string>();
            var buf = new byte[(int)n];
            if (EnumSystemFirmwareTables(AcpiProvider, buf, n) == 0) return Array.Empty<string>();
            var outv = new List<string>();
            // The buffer is a packed run of four-byte names, and the i + 3 bound drops a trailing
            // partial name. Ascii returns an empty string for a name with any non-printable byte,
            // and the length check discards it.
            for (int i = 0; i + 3 < buf.Length; i += 4)
            {
                string name = Ascii(buf, i, 4);
                if (name.Length == 4) outv.Add(name);
            }
            return outv;
        }
        catch (Exception ex) when (Survivable(ex))
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>표를 하나도 못 읽었으면 빈 목록. 절대 던지지 않는다.</summary>
    public static IReadOnlyList<string> ReadStrings()
    {
        try
        {
            var outv = new List<string>();
            // Each string is kept once across all three tables, in the order it was first seen.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var name in Wanted)
            {
                var t = Table(name);
                if (t is null) continue;
                foreach (var s in Strings(t))
                    if (seen.Add(s)) outv.Add(s);
            }
            return outv;
        }
        catch (Exception ex) when (Survivable(ex))
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>네이티브 호출과 버퍼 할당에서 날 수 있는 예외를 여기서 받는다.</summary>
    private static bool Survivable(Exception ex) =>
        ex is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException
           or OutOfMemoryException or OverflowException or ArgumentException or InvalidOperationException
           or SEHException;

    private static byte[]? Table(string name)
    {
        if (name.Length != 4) return null;
        // The name is packed little-endian, so in "DSDT" the first 'D' becomes the low byte.
        uint id = (uint)name[0] | ((uint)name[1] << 8) | ((uint)name[2] << 16) | ((uint)name[3] << 24);
        uint n = GetSystemFirmwareTable(AcpiProvider, id, null!, 0);
        if (n > 8 * 1024 * 1024 || n == 0) return null;
        var buf = new byte[(int)n];
        return GetSystemFirmwareTable(AcpiProvider, id, buf, n) == 0 ? null : buf;
    }

    private static IEnumerable<string> Strings(byte[] b)
    {
        var sb = new StringBuilder(64);
        foreach (byte x in b)
        {
            // 인쇄 가능한 ASCII 만 모은다.
            if (x is >= 0x20 and < 0x7F && sb.Length < 190) sb.Append((char)x);
            else
            {
                if (sb.Length >= 4) yield return sb.ToString();
                sb.Clear();
            }
        }
        // This flushes a run that reaches the end of the table.
        if (sb.Length >= 4) yield return sb.ToString();
    }

    private static string Ascii(byte[] b, int at, int len)
    {
        var sb = new StringBuilder(len);
        for (int i = at; i < at + len && i < b.Length; i++)
        {
            byte c = b[i];
            if (c is < 0x20 or >= 0x7F) return "";
            sb.Append((char)c);
        }
        return sb.ToString();
    }
}
