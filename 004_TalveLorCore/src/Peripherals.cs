/*
 * Reads peripheral hardware through WMI queries and turns each result row into small records:
 * wired adapter error counters, wireless and Bluetooth devices, physical wired ports, display
 * modes, sound devices and USB controllers. Every query method returns an empty list off Windows.
 * Each filters rows with the shared helpers IsSoftwareDevice, IsWireless and IsBluetooth, or by
 * trimmed name. Each swallows WMI, access and COM errors, so a failed query yields whatever rows
 * were gathered before it failed. Most of these methods also return an empty array when
 * FeatureGate.CanScanConfiguration is false, but NetworkStats and Displays do not consult it. Two
 * NetStats snapshots can be subtracted with Minus to get the growth between readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using Microsoft.Win32;

namespace TalveLor.Core;

/// <summary>
/// All members are static and the class holds no fields, so each call runs its WMI queries afresh.
/// </summary>
public static class Peripherals
{
    /// <summary>
    /// 이 장치가 <b>프로그램 안에서만 존재하는 가짜 장치</b>인지 가른다. 장치 관리자가 만드는
    /// 관리자 ID(<c>ROOT\</c>)와 PnP 소프트웨어 장치(<c>SWD\</c>)가 그렇다.
    /// </summary>
    internal static bool IsSoftwareDevice(string? pnpDeviceId)
    {
        // A null ID becomes empty and so counts as a hardware device; leading whitespace is
        // removed so the prefix test still matches an indented ID.
        var id = (pnpDeviceId ?? "").TrimStart();
        return id.StartsWith("ROOT\\",   StringComparison.OrdinalIgnoreCase) ||
               id.StartsWith("SWD\\",    StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 네트워크 어댑터가 지금까지 쌓은 <b>누적</b> 오류·폐기 건수.
    /// <para><b>왜 누적인가</b>: 누적값은 <b>한 번이라도</b> 끊긴 사실을 기록으로 남기므로,
    /// 필요한 것은 「0보다 큰가」뿐이다.</para>
    /// <para>출처는 CIM <c>root\StandardCimv2\MSFT_NetAdapterStatisticsSettingData</c>.</para>
    /// </summary>
    public static IReadOnlyList<NetStats> NetworkStats()
    {
        var list = new List<NetStats>();
        // Off Windows the empty list is returned before any WMI type is touched.
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            // This class lives in root\StandardCimv2 rather than the default namespace, so the
            // scope is given explicitly.
            using var s = new ManagementObjectSearcher(
                new ManagementScope(@"\\.\root\StandardCimv2"),
                new ObjectQuery("SELECT Name, ReceivedPacketErrors, OutboundPacketErrors, ReceivedDiscardedPackets, OutboundDiscardedPackets FROM MSFT_NetAdapterStatisticsSettingData"));
            // Each ManagementObject is disposed at the end of its own iteration by the using that
            // wraps the loop body.
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                // The name is trimmed first, so a whitespace-only name counts as empty and the row
                // is skipped.
                var name = (mo["Name"] as string ?? "").Trim();
                if (name.Length == 0) continue;

                // 유선 포트만 센다 — 무선·블루투스·가상 스위치(vEthernet)·가상 랜·루프백은 뺀다.
                if (IsWireless(name) || IsBluetooth(name) ||
                    name.StartsWith("vEthernet", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Virtual",  StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Loopback", StringComparison.OrdinalIgnoreCase)) continue;

                // Num maps a missing property to 0, so a counter the adapter does not report reads
                // as no errors.
                list.Add(new NetStats(name,
                    Num(mo["ReceivedPacketErrors"]),   Num(mo["OutboundPacketErrors"]),
                    Num(mo["ReceivedDiscardedPackets"]), Num(mo["OutboundDiscardedPackets"])));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        // If the query throws partway, the adapters added before the exception are still returned.
        return list;
    }

    /// <summary>
    /// 값이 비어 있으면 <b>0</b>으로 본다.
    /// </summary>
    internal static long Num(object? v) => v is null ? 0L : Convert.ToInt64(v);

    // ── 와이파이·블루투스 유무 ──
    internal static bool IsWireless(string name) =>
        name.Contains("Wi-Fi",    StringComparison.OrdinalIgnoreCase) ||
        name.Contains("WiFi",     StringComparison.OrdinalIgnoreCase) ||
        name.Contains("Wireless", StringComparison.OrdinalIgnoreCase) ||
        name.Contains("802.11",   StringComparison.Ordinal)           ||
        name.Contains("WLAN",     StringComparison.OrdinalIgnoreCase);

    internal static bool IsBluetooth(string name) =>
        name.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 무선 장치가 꽂혀 <b>있기는 한가</b>. 연결 여부는 묻지 않는다.
    /// <para>존재는 <c>Win32_PnPEntity</c> 의 <c>Net</c>·<c>Bluetooth</c> 클래스에서 읽는다.</para>
    /// </summary>
    public static IReadOnlyList<WirelessDevice> Wireless()
    {
        // The gate is checked before the platform, so a closed gate returns a shared empty array
        // without allocating a list.
        if (!FeatureGate.CanScanConfiguration) return Array.Empty<WirelessDevice>();

        var list = new List<WirelessDevice>();
        if (!OperatingSystem.IsWindows()) return list;

        // 같은 장치가 여러 번 들어올 수 있다.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity " +
                "WHERE PNPClass = 'Net' OR PNPClass = 'Bluetooth'");
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                var name = (mo["Name"] as string ?? "").Trim();
                if (name.Length == 0) continue;
                // 관리자 ID(ROOT\)·소프트웨어 장치(SWD\) 는 이 기기에 대해 사실을 전하지 않는다 — 가려낸다.
                if (IsSoftwareDevice(mo["PNPDeviceID"] as string)) continue;

                string? category = null;
                // Wireless is tested first, so a name matching both tests is classed as wireless
                // LAN. Names matching neither test, such as plain wired adapters in the Net class,
                // are dropped at the next check.
                if      (IsWireless(name))    category = "무선랜";
                else if (IsBluetooth(name))   category = "블루투스";
                if (category is null) continue;
                // Duplicates are judged by name, ignoring case, so a second device with the same
                // name is dropped even if its PNPDeviceID differs. Only names that passed the
                // category filter enter the set.
                if (!seen.Add(name)) continue;

                // 이 장치의 오류 코드(0 = 정상).
                var errorCode = mo["ConfigManagerErrorCode"] as uint?;

                // The error code stays null when WMI gives no uint value, instead of being read as
                // 0.
                list.Add(new WirelessDevice(name, category, errorCode));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return list;
    }

    // ── 유선 랜 ──

    public static IReadOnlyList<NetworkPort> Networks()
    {
        if (!FeatureGate.CanScanConfiguration) return Array.Empty<NetworkPort>();

        var list = new List<NetworkPort>();
        if (!OperatingSystem.IsWindows()) return list;

        try
        {
            // The query already keeps only physical adapters, yet software-enumerated IDs and the
            // name filters below are still applied.
            using var s = new ManagementObjectSearcher(
                "SELECT Name, Speed, NetEnabled, NetConnectionStatus, PhysicalAdapter, ConfigManagerErrorCode," +
                " PNPDeviceID," +
                " AdapterTypeId" +
                " FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE");
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                // 소프트웨어 관리 장치(ROOT\, SWD\)는 하드웨어 어댑터가 아니다.
                if (IsSoftwareDevice(mo["PNPDeviceID"] as string)) continue;

                // Here the software-device check runs before the name check, the reverse of
                // Wireless; either order drops the same rows.
                var name = (mo["Name"] as string ?? "").Trim();
                if (name.Length == 0) continue;
                // 무선·블루투스·가상·VPN·루프백은 유선 포트로 치지 않는다.
                if (IsWireless(name) || IsBluetooth(name) ||
                    name.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("VPN",     StringComparison.OrdinalIgnoreCase) ||
                    name.Contains("Loopback",StringComparison.OrdinalIgnoreCase)) continue;

                // NetConnectionStatus: 2 = 연결됨.
                bool up = mo["NetConnectionStatus"] is ushort st && st == 2;

                // 속도는 연결된 포트에서만 읽는다.
                long?  speedMbps = up && mo["Speed"] is ulong r && r > 0 ? (long?)(r / 1_000_000) : null;

                // The speed above is in bits per second, divided with integer division:
                // 1_000_000_000 gives 1000 Mbps, and a nonzero value under 1_000_000 gives 0, not
                // null. A port whose status is not 2 always gets null speed.
                var errorCode = mo["ConfigManagerErrorCode"] as uint?;

                list.Add(new NetworkPort(name, speedMbps, up, errorCode));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return list;
    }

    // ── 화면 ──

    public static IReadOnlyList<DisplayInfo> Displays()
    {
        var list = new List<DisplayInfo>();
        if (!OperatingSystem.IsWindows()) return list;

        try
        {
            // The maker is fetched once before the loop, so every display row carries the same
            // maker, or null.
            using var s = new ManagementObjectSearcher(
                "SELECT Name, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate" +
                " FROM Win32_VideoController");
            // 제조사는 Win32_VideoController 가 잘 말하지 않는다 — 모니터 쪽이 알고 있다.
            string? maker = MonitorMaker();
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                // A resolution that is not a uint becomes null, and the check below then skips the
                // row.
                uint? w = mo["CurrentHorizontalResolution"] as uint?;
                uint? h = mo["CurrentVerticalResolution"] as uint?;
                // 아직 화면에 물리지 않은 가상 어댑터는 해상도가 비어 있다.
                if (w is null or 0 || h is null or 0) continue;
                // 0 이면 건네줄 값이 없다.
                int? hz = mo["CurrentRefreshRate"] is uint r && r > 0 ? (int)r : null;
                // Unlike the other queries, an empty adapter name is kept here.
                list.Add(new DisplayInfo(
                    (mo["Name"] as string ?? "").Trim(),
                    maker,
                    (int)w.Value, (int)h.Value,
                    hz));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return list;
    }

    /// <summary>
    /// Returns the first non-empty MonitorManufacturer among all desktop monitors, or null when
    /// none has one or the query fails. It does not check the platform itself and relies on
    /// Displays having done so.
    /// </summary>
    static string? MonitorMaker()
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT MonitorManufacturer FROM Win32_DesktopMonitor");
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                if (mo["MonitorManufacturer"] is string m && m.Length > 0) return m;
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return null;
    }

    // ── 오디오 ──

    public static IReadOnlyList<AudioDevice> AudioDevices()
    {
        if (!FeatureGate.CanScanConfiguration) return Array.Empty<AudioDevice>();

        var list = new List<AudioDevice>();
        if (!OperatingSystem.IsWindows()) return list;

        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, Status, ConfigManagerErrorCode FROM Win32_SoundDevice");
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                var name = (mo["Name"] as string ?? "").Trim();
                if (name.Length == 0) continue;
                var errorCode = mo["ConfigManagerErrorCode"] as uint?;
                // Only empty names are dropped here; sound devices get no software-device or
                // wireless filtering.
                list.Add(AudioDevice.From(name, errorCode));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return list;
    }

    // ── USB ──

    public static IReadOnlyList<UsbController> UsbControllers()
    {
        if (!FeatureGate.CanScanConfiguration) return Array.Empty<UsbController>();

        var list = new List<UsbController>();
        if (!OperatingSystem.IsWindows()) return list;

        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_USBController");
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                var name = (mo["Name"] as string ?? "").Trim();
                if (name.Length == 0) continue;

                // ROOT\ 와 SWD\ 는 물리적으로 꽂힌 장치가 아니라 운영체제가
                // 프로그램 안에서만 만들어 낸 가짜 장치이다. 빼지 않고 그렇다고 밝힌다.
                if (IsSoftwareDevice(mo["PNPDeviceID"] as string))
                {
                    // Software devices get a fixed label instead of a generation, and the continue
                    // skips the name-based guess below.
                    list.Add(new UsbController(name, "가상 (프로그램이 만든 장치)"));
                    continue;
                }

                list.Add(new UsbController(name, GenerationOf(name)));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (System.Runtime.InteropServices.COMException) { }
        return list;
    }

    /// <summary>
    /// 이름에 적힌 규격으로 세대를 가른다.
    /// 이름으로 알 수 없으면 <c>null</c> — 짐작하지 않는다.
    /// </summary>
    /// <remarks>
    /// <c>Win32_USBController</c> 에는 세대를 말하는 칸이 없다.
    /// </remarks>
    public static string? GenerationOf(string name)
    {
        // Null is tolerated, and the name is lowercased once so every substring test below ignores
        // case.
        var n = (name ?? "").ToLowerInvariant();
        if (n.Length == 0) return null;

        // Order matters because the newest standard is tested first. A name holding both
        // "Thunderbolt" and "3.0" gets the USB4 label. A name holding "xhci" or "extensible" maps
        // to 3.x even without a version number.
        if (n.Contains("usb4") || n.Contains("thunderbolt"))              return "USB4 / 썬더볼트";
        if (n.Contains("3.2") || n.Contains("3.1") || n.Contains("3.0") ||
            n.Contains("xhci") || n.Contains("extensible"))               return "USB 3.x";
        // A name holding "ehci" or "enhanced" maps to 2.0, and a name matching nothing returns
        // null instead of a guess.
        if (n.Contains("2.0") || n.Contains("ehci") || n.Contains("enhanced")) return "USB 2.0";
        return null;
    }

    /// <summary>
    /// 어댑터 하나의 누적 오류·폐기 건수.
    /// </summary>
    public sealed record NetStats(string Name, long RxErrors, long TxErrors, long RxDiscards, long TxDiscards)
    {
        /// <summary>
        /// These sums work on any snapshot, including a delta from Minus. If RxErrors goes from 3
        /// to 10, Minus gives 7. If a counter falls from 10 to 3, Minus gives 0 rather than -7.
        /// </summary>
        public long Total    => RxErrors + TxErrors + RxDiscards + TxDiscards;
        public long Faults   => RxErrors + TxErrors;
        public long Discards => RxDiscards + TxDiscards;

        /// <summary>앞선 측정 이후 늘어난 건수. 줄어든 칸은 0으로 본다.</summary>
        public NetStats Minus(NetStats before) => new(Name,
            Math.Max(0L, RxErrors   - before.RxErrors),
            Math.Max(0L, TxErrors   - before.TxErrors),
            Math.Max(0L, RxDiscards - before.RxDiscards),
            Math.Max(0L, TxDiscards - before.TxDiscards));

        /// <summary>
        /// Lists only the nonzero error counts, receive before send, joined by " · "; when both
        /// counts are zero it returns an empty string.
        /// </summary>
        public string DescribeFaults()
        {
            var parts = new List<string>();
            if (RxErrors > 0) parts.Add($"수신 오류 {RxErrors}건");
            if (TxErrors > 0) parts.Add($"송신 오류 {TxErrors}건");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Same pattern as DescribeFaults, applied to the two discard counters.
        /// </summary>
        public string DescribeDiscards()
        {
            var parts = new List<string>();
            if (RxDiscards > 0) parts.Add($"수신 폐기 {RxDiscards}건");
            if (TxDiscards > 0) parts.Add($"송신 폐기 {TxDiscards}건");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Combines all four counters in a fixed order: receive errors, send errors, receive
        /// discards, send discards. With RxErrors 2 and TxDiscards 5 it yields "수신 오류 2건 · 송신 폐기
        /// 5건".
        /// </summary>
        public string Describe()
        {
            var parts = new List<string>();
            if (RxErrors   > 0) parts.Add($"수신 오류 {RxErrors}건");
            if (TxErrors   > 0) parts.Add($"송신 오류 {TxErrors}건");
            if (RxDiscards > 0) parts.Add($"수신 폐기 {RxDiscards}건");
            if (TxDiscards > 0) parts.Add($"송신 폐기 {TxDiscards}건");
            return string.Join(" · ", parts);
        }
    }
}
