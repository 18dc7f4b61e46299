/*
 * Builds one SystemSnapshot of the machine's hardware. On Windows, Scan asks WMI through Rows for
 * the CPU, board and BIOS, memory modules and slot count, video controllers, physical disks and
 * devices reporting an error code, then splits virtual display adapters off from real GPUs.
 * Everywhere else ScanPortable fills only what .NET itself reports. Rows turns a failed query into
 * an empty list, and Str and Num turn missing properties into null or 0, so a blocked query leaves
 * fields empty or zeroed rather than raising.
 */
using System.Management;
using System.Runtime.Intrinsics.X86;
using System.Text;
using Microsoft.Win32;

namespace TalveLor.Core;

/// <summary>CPU 한 개의 이름과 규모.</summary>
public sealed record CpuInfo(string Name, string Vendor, string Socket,
                             int PhysicalCores, int LogicalCores, int MaxClockMhz);

/// <summary>
/// PC 를 한 번 훑어 <see cref="SystemSnapshot"/> 을 만든다. Windows 에서는 WMI 로 읽고,
/// 다른 OS 에서는 .NET 이 알려 주는 것(CPU 이름·논리 프로세서·설치 메모리·고정 드라이브)만 채운다.
/// 던지지 않으며 Cpu 는 늘 채워진다.
/// </summary>
public static class SystemScanner
{
    public static SystemSnapshot Scan()
    {
        // Off Windows the portable path is taken before any WMI query runs.
        if (!OperatingSystem.IsWindows()) return ScanPortable();
        var gpus = new List<GpuInfo>();
        var virtualDisplays = new List<string>();
        // Each adapter lands in exactly one list; a name matched by IsVirtualDisplay is kept only
        // as a name, so remote-desktop or screen-sharing adapters never count as graphics cards.
        foreach (var g in ReadGpus())
            if (IsVirtualDisplay(g.Name)) virtualDisplays.Add(g.Name);
            else gpus.Add(g);
        // Disks are read once; the same list feeds Storage and, filtered by IsExternal,
        // ExternalDisks.
        var storage = ReadDisks();
        return new SystemSnapshot(
            ReadCpu(), ScanBoard() ?? new BoardInfo(null, null, null, null, null),
            ReadMemory(), gpus, storage, ReadFaultyDevices(), DateTime.Now,
            MemorySlotsTotal: ReadSlotCount(),
            VirtualDisplays: virtualDisplays,
            ExternalDisks: storage.Where(d => d.IsExternal)
                                  .Select(d => new ExternalDisk(d.Model, d.BusType, d.SizeGb)).ToList());
    }

    /// <summary>메인보드·BIOS (Win32_BaseBoard, Win32_BIOS). 읽지 못하면 null.</summary>
    public static BoardInfo? ScanBoard()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Only the first row of each query is used; a failed or empty query gives null, which Str
        // accepts, yielding null fields.
        var board = Rows("SELECT Manufacturer, Product, SerialNumber FROM Win32_BaseBoard").FirstOrDefault();
        var bios = Rows("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS").FirstOrDefault();
        if (board is null && bios is null) return null;
        DateTime? date = null;
        // ReleaseDate is a CIM datetime string; a malformed one throws
        // ArgumentOutOfRangeException, which leaves the date null while the other fields are still
        // reported.
        if (Str(bios, "ReleaseDate") is { Length: > 0 } d)
            try { date = ManagementDateTimeConverter.ToDateTime(d); }
            catch (ArgumentOutOfRangeException) { }
        return new BoardInfo(Str(board, "Manufacturer"), Str(board, "Product"),
                             Str(bios, "SMBIOSBIOSVersion"), date, Str(board, "SerialNumber"));
    }

    /// <summary>원격 데스크톱·가상 모니터·화면 공유 드라이버의 어댑터인지 — 실물 그래픽카드가 아니다.</summary>
    public static bool IsVirtualDisplay(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        // Lower-casing makes every match case-insensitive: "Microsoft Remote Display Adapter"
        // contains "remote display" and is treated as virtual. A blank name is not.
        var n = name.ToLowerInvariant();
        return n.Contains("remote display") || n.Contains("idd ") || n.Contains("virtual display")
            || n.Contains("mirage") || n.Contains("mirror driver") || n.Contains("teamviewer")
            || n.Contains("anydesk") || n.Contains("rustdesk") || n.Contains("parsec")
            || n.Contains("splashtop") || n.Contains("usb display") || n.Contains("displaylink")
            || n.Contains("meta 가상") || n.Contains("meta virtual");
    }

    static SystemSnapshot ScanPortable()
    {
        // The GC's view of available memory stands as one module; a non-positive figure gives no
        // module rather than a zero-sized one.
        var mem = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
        var memory = mem > 0
            ? new[] { new MemoryModule("", null, null, (ulong)mem, 0, 0, null) }
            : Array.Empty<MemoryModule>();
        var disks = new List<StorageInfo>();
        // Each drive has its own try, because IsReady or TotalSize can throw for one drive; that
        // drive is skipped and the rest are kept.
        foreach (var d in DriveInfo.GetDrives())
            try
            {
                if (d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0)
                    disks.Add(new StorageInfo(d.Name, "", (ulong)d.TotalSize, "", ""));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Physical cores and clock are unknown here, so they are 0.
        return new SystemSnapshot(
            new CpuInfo(BrandString(), "", "", 0, Environment.ProcessorCount, 0),
            new BoardInfo(null, null, null, null, null),
            memory, Array.Empty<GpuInfo>(), disks, Array.Empty<FaultyDevice>(), DateTime.Now);
    }

    /// <summary>.NET 의 CPUID(0x80000002~4)가 알려 주는 프로세서 이름. x86 이 아니면 빈 문자열.</summary>
    static string BrandString()
    {
        // Leaf 0x80000000 reports the highest extended leaf; below 0x80000004 the three brand
        // leaves are not all available.
        if (!X86Base.IsSupported || (uint)X86Base.CpuId(unchecked((int)0x80000000), 0).Eax < 0x80000004) return "";
        var bytes = new List<byte>();
        for (var leaf = 0x80000002; leaf <= 0x80000004; leaf++)
        {
            // Each leaf returns four 32-bit registers, 16 bytes, so three leaves give 48 bytes in
            // EAX, EBX, ECX, EDX order; on x86 BitConverter writes them little-endian, the order
            // the characters are packed.
            var (a, b, c, d) = X86Base.CpuId(unchecked((int)leaf), 0);
            foreach (var r in new[] { a, b, c, d }) bytes.AddRange(BitConverter.GetBytes(r));
        }
        // Trailing NUL padding goes first, then surrounding spaces.
        return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\0').Trim();
    }

    static CpuInfo ReadCpu()
    {
        var rows = Rows("SELECT Name, Manufacturer, SocketDesignation, NumberOfCores, " +
                        "NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor");
        // No rows means the query failed or found nothing; the logical count still comes from the
        // runtime.
        if (rows.Count == 0) return new CpuInfo("", "", "", 0, Environment.ProcessorCount, 0);
        // A board with several sockets lists one row per package; the cores add up.
        var first = rows[0];
        // Name, vendor, socket and clock come from the first package; core counts add up, so two
        // rows of 8 cores and 16 threads give 16 and 32.
        return new CpuInfo(
            (Str(first, "Name") ?? "").Trim(), Str(first, "Manufacturer") ?? "", Str(first, "SocketDesignation") ?? "",
            rows.Sum(r => (int)Num(r, "NumberOfCores")), rows.Sum(r => (int)Num(r, "NumberOfLogicalProcessors")),
            (int)Num(first, "MaxClockSpeed"));
    }

    /// <summary>
    /// A missing property reads as 0 through Num and a missing string as null or empty.
    /// </summary>
    static IReadOnlyList<MemoryModule> ReadMemory() =>
        Rows("SELECT DeviceLocator, Manufacturer, PartNumber, Capacity, ConfiguredClockSpeed, Speed, SerialNumber, " +
             "BankLabel, SMBIOSMemoryType, ConfiguredVoltage, MinVoltage, MaxVoltage FROM Win32_PhysicalMemory")
        .Select(r => new MemoryModule(
            Str(r, "DeviceLocator") ?? "", Str(r, "Manufacturer")?.Trim(), Str(r, "PartNumber")?.Trim(),
            Num(r, "Capacity"), (uint)Num(r, "ConfiguredClockSpeed"), (uint)Num(r, "Speed"),
            Str(r, "SerialNumber")?.Trim(), Str(r, "BankLabel") ?? "", (uint)Num(r, "SMBIOSMemoryType"),
            (uint)Num(r, "ConfiguredVoltage"), (uint)Num(r, "MinVoltage"), (uint)Num(r, "MaxVoltage")))
        .ToList();

    /// <summary>
    /// Slots add up over every memory array: two arrays of 4 give 8; a failed query gives 0.
    /// </summary>
    static int ReadSlotCount() =>
        (int)Rows("SELECT MemoryDevices FROM Win32_PhysicalMemoryArray").Sum(r => (long)Num(r, "MemoryDevices"));

    static IReadOnlyList<GpuInfo> ReadGpus()
    {
        // The registry is read once, before the rows are mapped.
        var vram = RegistryVram();
        return Rows("SELECT Name, AdapterCompatibility, AdapterRAM, DriverVersion, PNPDeviceID, " +
                    "InstalledDisplayDrivers, ConfigManagerErrorCode FROM Win32_VideoController")
            .Select(r =>
            {
                var pnp = Str(r, "PNPDeviceID") ?? "";
                // AdapterRAM is a 32-bit field and stops at 4 GB; the driver's own figure wins.
                var bytes = vram.FirstOrDefault(v => pnp.StartsWith(v.Id, StringComparison.OrdinalIgnoreCase)).Bytes;
                // DriverFilesKnown is true because the row itself was read; HasDriverFiles rests
                // on InstalledDisplayDrivers being non-blank.
                return new GpuInfo((Str(r, "Name") ?? "").Trim(), Str(r, "AdapterCompatibility"),
                    bytes > 0 ? bytes : Num(r, "AdapterRAM"), Str(r, "DriverVersion"), pnp,
                    DriverFilesKnown: true, HasDriverFiles: !string.IsNullOrWhiteSpace(Str(r, "InstalledDisplayDrivers")),
                    DeviceErrorCode: (uint)Num(r, "ConfigManagerErrorCode"));
            }).ToList();
    }

    /// <summary>디스플레이 클래스 드라이버 키의 qwMemorySize — (MatchingDeviceId, 바이트).</summary>
    static List<(string Id, ulong Bytes)> RegistryVram()
    {
        var list = new List<(string, ulong)>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var cls = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            // A missing class key gives an empty list.
            if (cls is null) return list;
            foreach (var sub in cls.GetSubKeyNames())
            {
                using var k = cls.OpenSubKey(sub);
                // Only a string device ID with a positive 64-bit size is kept; a value of another
                // type fails the pattern and is skipped.
                if (k?.GetValue("MatchingDeviceId") is string id
                    && k.GetValue("HardwareInformation.qwMemorySize") is long size && size > 0)
                    list.Add((id, (ulong)size));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        return list;
    }

    /// <summary>
    /// Disks come from the Storage namespace rather than CIMV2, with bus and media numbers turned
    /// into names.
    /// </summary>
    static List<StorageInfo> ReadDisks() =>
        Rows(@"root\Microsoft\Windows\Storage", "SELECT FriendlyName, SerialNumber, Size, BusType, MediaType FROM MSFT_PhysicalDisk")
        .Select(r => new StorageInfo((Str(r, "FriendlyName") ?? "").Trim(), (Str(r, "SerialNumber") ?? "").Trim(),
            Num(r, "Size"), BusName((int)Num(r, "BusType")), MediaName((int)Num(r, "MediaType"))))
        .ToList();

    /// <summary>MSFT_PhysicalDisk.BusType 값의 이름.</summary>
    static string BusName(int v) => v switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "1394", 5 => "SSA", 6 => "Fibre Channel",
        7 => "USB", 8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC",
        15 => "File Backed Virtual", 16 => "Storage Spaces", 17 => "NVMe", 18 => "SCM", 19 => "UFS",
        _ => "Unknown",
    };

    /// <summary>
    /// Any other value, including 0, reads as "Unspecified".
    /// </summary>
    static string MediaName(int v) => v switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Unspecified" };

    /// <summary>
    /// Only devices with a nonzero error code are returned.
    /// </summary>
    static IReadOnlyList<FaultyDevice> ReadFaultyDevices() =>
        Rows("SELECT Name, ConfigManagerErrorCode, PNPDeviceID FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0")
        .Select(r => new FaultyDevice(Str(r, "Name") ?? "", (uint)Num(r, "ConfigManagerErrorCode"), Str(r, "PNPDeviceID") ?? ""))
        .ToList();

    /// <summary>
    /// Queries without a scope run in root\CIMV2.
    /// </summary>
    static List<ManagementBaseObject> Rows(string query) => Rows(@"root\CIMV2", query);

    /// <summary>WMI 한 번 — 막히거나 없으면 빈 목록.</summary>
    internal static List<ManagementBaseObject> Rows(string scope, string query)
    {
        try
        {
            using var s = new ManagementObjectSearcher(scope, query);
            // ToList runs inside the try, so errors raised while enumerating are caught too, and
            // the results are complete before the searcher is disposed.
            return s.Get().Cast<ManagementBaseObject>().ToList();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                      or System.Runtime.InteropServices.COMException or PlatformNotSupportedException)
        {
            return new List<ManagementBaseObject>();
        }
    }

    /// <summary>
    /// A null object or a null property both give null.
    /// </summary>
    static string? Str(ManagementBaseObject? o, string name) => o?[name]?.ToString();

    /// <summary>
    /// Parsing the text form accepts any unsigned CIM integer, including a uint64 carried as a
    /// string; null, negative or non-numeric values give 0.
    /// </summary>
    static ulong Num(ManagementBaseObject o, string name) =>
        o[name] is { } v && ulong.TryParse(v.ToString(), out var n) ? n : 0;
}
