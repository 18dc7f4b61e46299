using System.Linq;
using System.Management;
using System.Text;

namespace TalveLor.Core;

/// <summary>고유번호. 값과 <b>종류</b>를 함께 간다.</summary>
/// <param name="Value">고유번호 본문.</param>
/// <param name="Kind">종류.</param>
public sealed record HardwareId(string Value, IdKind Kind);

/// <summary>
/// 기계·프로세서·그래픽의 고유번호를 읽는다.
/// </summary>
public static class HardwareIdentity
{
    /// <summary>펌웨어가 박아 넣는 기본값 — 고유하지 않다.</summary>
    static readonly string[] KnownDefaultUuids =
    [
        "03000200-0400-0500-0006-000700080009",
        "00020003-0004-0005-0006-000700080009",
        "4C4C4544-0000-2010-8020-80C04F202020",
        "00000000-0000-0000-0000-000000000000", // 전부 0
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", // 전부 F
    ];

    /// <summary>
    /// 운영체제가 보는 기계 UUID(<c>Win32_ComputerSystemProduct</c>).
    /// </summary>
    /// <remarks>쓸 수 있는 값이 없거나 WMI 를 읽지 못하면 null.</remarks>
    public static HardwareId Machine()
    {
        try
        {
            using var s = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            // Only the first usable UUID is taken; any further rows are ignored.
            foreach (ManagementObject o in s.Get())
            {
                // A missing or non-string UUID becomes empty text, which the length check then
                // rejects.
                var v = ((o["UUID"] as string) ?? "").Trim();
                if (IsUsableUuid(v)) return new HardwareId(v.ToUpperInvariant(), IdKind.UniqueId);
            }
        }
        catch (ManagementException) { /* WMI가 없거나 막힌 경우 */ }
        catch (System.UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        catch (System.PlatformNotSupportedException) { }
        // Also reached when WMI answers but every row is empty, too short, all zeros, all F or a
        // known firmware default.
        return null;
    }

    /// <summary>쓸 수 있는 UUID 인가 — 16진 숫자가 32자리 이상이고, 전부 0·전부 F·알려진 기본값이 아니어야 한다.</summary>
    static bool IsUsableUuid(string v)
    {
        if (v.Length < 32) return false;
        // Separators are dropped before counting, so the hyphenated 36-character form gives 32 hex
        // digits.
        var compact = new string(v.Where(System.Uri.IsHexDigit).ToArray());
        if (compact.Length < 32) return false;
        if (compact.All(c => c == '0')) return false;
        if (compact.All(c => char.ToUpperInvariant(c) == 'F')) return false;
        // Upper-cased so that a lower-case copy of a known default still matches the table.
        var cmp = string.Join("", compact.Select(char.ToUpperInvariant));
        foreach (var known in KnownDefaultUuids)
        {
            // Table entries go through the same normalising as the input, so hyphen placement
            // never decides a match.
            var k = new string(known.Where(System.Uri.IsHexDigit).Select(char.ToUpperInvariant).ToArray());
            if (cmp == k) return false;
        }
        return true;
    }

    /// <summary>
    /// 프로세서 시리얼 — SMBIOS 타입 4 의 Serial Number(오프셋 0x20) 문자열.
    /// </summary>
    /// <remarks>권한이 없거나 값이 쓰레기면 null.</remarks>
    public static HardwareId Cpu()
    {
        // 32 is offset 0x20 in the type 4 structure, the byte that holds the serial's string
        // number.
        var s = SmbiosType4String(32);
        return IsMeaningful(s) ? new HardwareId(s, IdKind.PrintedSerial) : null;
    }

    /// <summary>
    /// NVIDIA 그래픽의 고유번호를 <c>nvidia-smi</c> 로 읽는다.
    /// </summary>
    /// <param name="gpus">그래픽 목록.</param>
    /// <returns><b>목록 인덱스 → 값</b>. 읽지 못한 장치의 인덱스는 빠진다.</returns>
    /// <remarks>
    /// 한 장이면 이름으로 확인하고, 여러 장이면 PCI 버스 번호(<c>Win32_PnPEntity.DeviceID</c>의 장치 속성)로 짝을 잇는다.
    /// </remarks>
    public static System.Collections.Generic.IReadOnlyDictionary<int, HardwareId> Gpus(
        System.Collections.Generic.IReadOnlyList<GpuInfo> gpus)
    {
        var list = new System.Collections.Generic.Dictionary<int, HardwareId>();
        if (gpus is null || gpus.Count == 0) return list;

        // NVIDIA 가 아닌 것(내장 그래픽 등)은 이 경로의 대상이 아니다.
        var named = gpus.Select((g, i) => (g, i)).Where(x => IsNvidia(x.g.Name)).ToList();
        if (named.Count == 0) return list;

        // 이름·시리얼·UUID·버스 ID 를 한 줄씩 받는다.
        var lines = RunNvidiaSmi("--query-gpu=name,serial,uuid,pci.bus_id --format=csv,noheader");
        if (lines.Count == 0) return list;

        // Name matching is used only when exactly one NVIDIA card meets exactly one output line;
        // any other count goes to bus matching.
        if (named.Count == 1 && lines.Count == 1)
        {
            // 한 장이면 버스 번호 대신 이름으로 같은 카드인지 확인한다.
            var c = lines[0].Split(',', System.StringSplitOptions.TrimEntries);
            // Name, serial and UUID are needed; a missing bus ID does not matter on this path.
            if (c.Length >= 3 && SameCard(c[0], named[0].g.Name))
            {
                var id = GpuIdOf(c[1], c[2]);
                if (id is not null) list[named[0].i] = id;
            }
            return list;
        }

        // Each card is matched by PCI bus number, so the order of nvidia-smi lines has no effect
        // on the result.
        foreach (var (g, i) in named)
        {
            int? bus = PciBusOf(g.PnpDeviceId);
            // Without a bus number the card is skipped rather than guessed, even if only one line
            // is left.
            if (bus is null) continue;                 // 짝을 못 잇는 것을 맞다고 하지 않는다
            foreach (var line in lines)
            {
                var f = line.Split(',', System.StringSplitOptions.TrimEntries);
                if (f.Length < 4) continue;
                var b = BusFromSmi(f[3]);
                // The first line whose bus number matches wins; lines are not consumed, so two
                // cards reporting the same bus would both take it.
                if (b == bus)
                {
                    var id = GpuIdOf(f[1], f[2]);
                    if (id is not null) list[i] = id;
                    break;
                }
            }
        }
        return list;
    }

    /// <summary>단일 GPU 진입점.</summary>
    public static HardwareId Gpu(string gpuName, string pnpDeviceId = null)
        => IsNvidia(gpuName) ? Gpus(new[] { new GpuInfo(gpuName, "NVIDIA", 0, "", pnpDeviceId ?? "", false, false, 0) })
            .GetValueOrDefault(0) : null;

    /// <summary>
    /// A null name throws here; callers pass names from their own GPU list.
    /// </summary>
    static bool IsNvidia(string name) => name.Contains("NVIDIA", System.StringComparison.OrdinalIgnoreCase)
                                      || name.Contains("GeForce", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>nvidia-smi 의 버스 ID(`00000000:2D:00.0`)에서 버스 번호만 꺼낸다.</summary>
    static int? BusFromSmi(string busId)
    {
        // 끝에서 두 번째 묶음을 16진수로 읽는다.
        var parts = busId.Split(':');
        // A value with no colon yields no bus number and therefore never matches.
        if (parts.Length < 2) return null;
        // For example "00000000:2D:00.0" splits into "00000000", "2D" and "00.0"; "2D" read as hex
        // is 45.
        return int.TryParse(parts[^2], System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture, out var b) ? b : null;
    }

    /// <summary>PnP 장치 ID에서 PCI 버스 번호(`DEVPKEY_Device_BusNumber`)를 얻는다.</summary>
    static int? PciBusOf(string pnpDeviceId)
    {
        try
        {
            // 경로의 역슬래시는 WQL 에서도 이스케이프한다.
            using var s = new ManagementObjectSearcher(@"root\CIMV2",
                "SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID='" +
                pnpDeviceId.Replace(@"\", @"\\").Replace("'", "''") + "'");
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    var p = o.GetMethodParameters("GetDeviceProperties");
                    p["devicePropertyKeys"] = new[] { "DEVPKEY_Device_BusNumber" };
                    var res = o.InvokeMethod("GetDeviceProperties", p, null);
                    if (res?["deviceProperties"] is not ManagementBaseObject[] props) continue;
                    foreach (var pr in props)
                        if (pr["Data"] is object d)
                            try { return System.Convert.ToInt32(d); }
                            catch (System.Exception ex) when (ex is System.InvalidCastException
                                                              or System.FormatException or System.OverflowException) { }
                }
        }
        catch (System.Exception ex) when (ex is ManagementException or System.UnauthorizedAccessException
                                              or System.Runtime.InteropServices.COMException
                                              or System.PlatformNotSupportedException) { }
        return null;
    }

    /// <summary>SMI 가 돌려준 이름과 우리가 읽은 이름이 같은 카드인가.</summary>
    static bool SameCard(string live, string wanted)
    {
        // "NVIDIA GeForce RTX 3080" and "GeForce RTX 3080" both become "geforcertx3080".
        static string Norm(string x) => x.Replace("NVIDIA", "", System.StringComparison.OrdinalIgnoreCase)
                                         .Replace(" ", "").Trim().ToLowerInvariant();
        var a = Norm(live);
        var b = Norm(wanted);
        if (a.Length == 0 || b.Length == 0) return false; // 못 읽으면 같다고 하지 않는다
        // Containment in either direction lets a shorter name match a longer one, so "rtx3080"
        // also matches "rtx3080ti".
        return a.Contains(b, System.StringComparison.Ordinal) || b.Contains(a, System.StringComparison.Ordinal);
    }

    /// <summary>SMBIOS 타입 4 의 문자열 필드 하나를 네이티브 호출 없이 꺼낸다(WMI 경유).</summary>
    /// <param name="offset">구조체 안에서 문자열 번호(1~)가 놓인 위치.</param>
    /// <remarks>
    /// <c>MSSmBios_RawSMBiosTables.SMBiosData</c>는 펌웨어의 SMBIOS 표를 그대로 담는다. 필드는 문자열의 번호만 갖고,
    /// 문자열 자체는 구조체 뒤에 따로 온다.
    /// </remarks>
    static string SmbiosType4String(int offset)
    {
        try
        {
            using var s = new ManagementObjectSearcher(@"root\wmi", "SELECT SMBiosData FROM MSSmBios_RawSMBiosTables");
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    if (o["SMBiosData"] is not byte[] raw) continue;
                    var val = FindType4(raw, offset);
                    if (val is not null) return val;
                }
        }
        catch (System.Exception ex) when (ex is ManagementException or System.UnauthorizedAccessException
                                              or System.Runtime.InteropServices.COMException
                                              or System.PlatformNotSupportedException) { }
        return null;
    }

    static string FindType4(byte[] raw, int offset)
    {
        int p = 0;
        // A structure needs at least a type, a length and a two-byte handle before its fields can
        // be read.
        while (p + 4 < raw.Length)
        {
            int type = raw[p], len = raw[p + 1];
            // A formatted area shorter than its 4-byte header would leave p where it is, so the
            // walk stops here.
            if (len < 4) break;                      // 손상된 표 — 여기서 멈춘다(무한 루프 금지)
            int q = p + len;                         // 문자열 영역의 시작(이중 0까지가 구조체 전체)
            var strings = new System.Collections.Generic.List<string>();
            // A structure with no strings ends in two zero bytes at once, so this loop never runs
            // for it.
            while (q + 1 < raw.Length && (raw[q] != 0 || raw[q + 1] != 0))
            {
                int s0 = q;
                while (q < raw.Length && raw[q] != 0) q++;
                if (q > s0) strings.Add(Encoding.ASCII.GetString(raw, s0, q - s0).Trim());
                // The terminating pair is left at q and q+1, so q+2 below lands on the next
                // structure.
                if (q + 1 < raw.Length && raw[q + 1] == 0) break;   // 마지막 문자열 뒤의 이중 0
                q++;                                 // 다음 문자열의 첫 바이트로
            }
            // The first type 4 structure found ends the search, even when its serial field is
            // blank.
            if (type == 4 && len > offset)
            {
                int n = raw[p + offset];             // 문자열 번호는 1부터 센다
                // String number 0 means the field is not set; it comes back as null.
                return n >= 1 && n <= strings.Count ? strings[n - 1] : null;
            }
            p = q + 2;
        }
        return null;
    }

    /// <summary>
    /// 시스템 폴더의 <c>nvidia-smi.exe</c> 를 실행해 출력 줄을 돌려준다. 실패하면 빈 목록.
    /// </summary>
    static System.Collections.Generic.IReadOnlyList<string> RunNvidiaSmi(string args)
    {
        try
        {
            // PATH 에서 찾지 않고 `%SystemRoot%\System32`의 것만 쓴다.
            var exe = System.IO.Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.System), "nvidia-smi.exe");
            if (!System.IO.File.Exists(exe))
                return System.Array.Empty<string>();   // 드라이버가 없는 흔한 경우

            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, args)
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
            });
            if (p is null) return System.Array.Empty<string>();
            var output = p.StandardOutput.ReadToEnd();
            // Both streams are read to the end before waiting, so the process cannot block on a
            // full pipe.
            p.StandardError.ReadToEnd();               // 비우지 않으면 버퍼가 차서 멈춘다
            // 자기 시간제한을 가진다.
            if (!p.WaitForExit(8000)) { try { p.Kill(true); } catch (System.InvalidOperationException) { } return System.Array.Empty<string>(); }
            if (p.ExitCode != 0) return System.Array.Empty<string>();   // 돌았어도 실패하면 빈 목록
            return output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
        }
        catch (System.Exception ex) when (ex is System.ComponentModel.Win32Exception or System.IO.IOException) { return System.Array.Empty<string>(); }
    }

    /// <summary>번호로 쓸 수 있는 값인가.</summary>
    static bool IsMeaningful(string v)
    {
        if (string.IsNullOrWhiteSpace(v)) return false;
        var t = v.Trim();
        if (t.Length < 4) return false;
        var low = t.ToLowerInvariant();
        // Only whole-value matches count; a real serial that merely contains "none" still passes.
        string[] junk = ["unknown", "n/a", "na", "none", "not specified", "to be filled by o.e.m.", "default string", "0", "00000000", "not available"];
        if (junk.Any(j => low == j)) return false;
        return BoardInfo.IsRealSerial(t);               // 가짜·플레이스홀더·문장은 번호가 아니다
    }

    /// <returns>시리얼이 있으면 시리얼, 없으면 UUID. 둘 다 없으면 null.</returns>
    internal static HardwareId GpuIdOf(string serial, string uuid)
    {
        // The printed serial is preferred; the UUID is used only when the serial is junk.
        if (IsMeaningful(serial)) return new HardwareId(serial, IdKind.PrintedSerial);
        if (IsMeaningful(uuid)) return new HardwareId(uuid, IdKind.UniqueId);
        return null;
    }
}
