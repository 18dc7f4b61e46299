/*
 * Reads wear, usage and test history from physical disks through Windows device control calls and
 * parses the returned bytes with pure functions that can be tested without a device. Each public
 * reader checks FeatureGate.CanReadSmart, finds the Windows disk number by matching a StorageInfo
 * against the WMI Win32_DiskDrive list, and opens the device. It sends an NVMe log or identify
 * query, or an ATA SMART command, and closes the handle in a finally block. Failures become a
 * Cannot result, an Empty record or an empty list carrying a Korean reason, so callers get a value
 * instead of an exception.
 */
namespace TalveLor.Core.Storage;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

using System.Management;

/// <summary>
/// 저장장치의 기록 — 몇 년을 썼는지·얼마나 썼는지·지금 읽히는지.
///
/// 먼저 드라이브를 연다 → NVMe 는 로그 02h(수명·온도·오류), ATA 는 SMART 속성(09h·0Ch·F1h·F2h)을
/// 읽어 맞춘다 → 실패하면 사유를 적고 값은 비운다.
/// </summary>
public static class SmartLifeProbe
{
    const uint NvmeLogPageHealth = 2;
    const int NvmeLogSize = 512;
    const uint IoctlStorageQueryProperty = 0x2D1400;
    const uint SmartRcvDriveData = 0x7C088;

    /// <summary>ATA SMART 속성 표(512바이트)를 해석한다 — 임계값 표가 있으면 같은 ID 의 임계값을 붙인다</summary>
    public static IReadOnlyList<SmartAttribute> ParseAtaAttributeTable(ReadOnlySpan<byte> attrs, ReadOnlySpan<byte> thresholds = default)
    {
        var list = new List<SmartAttribute>();
        // A table shorter than 512 bytes yields an empty list rather than a partial parse.
        if (attrs.Length < NvmeLogSize) return list;
        for (int i = 0; i < 30; i++)
        {
            // Entries are 12 bytes after a 2-byte header, so 30 entries end at byte 362 and always
            // fit in the 512-byte table.
            int off = 2 + i * 12;
            if (off + 12 > attrs.Length) break;
            byte id = attrs[off];
            // An ID of 0 marks an unused slot and is skipped, not reported.
            if (id == 0) continue;
            long raw = 0;
            // The raw value is the 6 bytes at entry offsets 5 to 10, little-endian; bytes 10 27 00
            // 00 00 00 give 10000.
            for (int k = 5; k >= 0; k--) raw = (raw << 8) | attrs[off + 5 + k];
            byte threshold = 0;
            // Thresholds are only looked up when a full 512-byte table was supplied; otherwise, or
            // when no entry has the same ID, the threshold stays 0.
            if (thresholds.Length >= NvmeLogSize)
            {
                for (int j = 0; j < 30; j++)
                {
                    int toff = 2 + j * 12;
                    if (toff + 2 > thresholds.Length) break;
                    if (thresholds[toff] == id) { threshold = thresholds[toff + 1]; break; }
                }
            }
            // Bytes 3 and 4 of the entry are the normalized current and worst values in the ATA
            // attribute layout.
            list.Add(new SmartAttribute(id, attrs[off + 3], attrs[off + 4], threshold, raw));
        }
        return list;
    }

    public static AtaHealth ReadAtaHealth(StorageInfo disk)
    {
        // NVMe disks are turned away before any WMI lookup or device open, because ATA SMART
        // commands do not apply to them.
        if (!FeatureGate.CanReadSmart) return AtaHealth.Cannot("저장장치 상태 읽기가 서버 설정으로 닫혀 있습니다");
        if ((disk.BusType ?? "").ToLowerInvariant().Contains("nvme")) return AtaHealth.Cannot("NVMe 는 별도 체계입니다 — 위 이력·컨트롤러 항목을 보세요");
        var index = DriveIndexOf(disk);
        if (index is null) return AtaHealth.Cannot("윈도우 목록과 대조되지 않아 조회하지 못했습니다");
        var h = DeviceIo.Open(index.Value);
        if (h == nint.Zero) return AtaHealth.Cannot("장치를 열지 못했습니다");
        try
        {
            // The attribute sector is required, but a failed threshold read still produces a
            // result, with every threshold left at 0.
            var attr = SmartSector(h, 208);                                  // D0h READ ATTRIBUTES
            if (attr is null) return AtaHealth.Cannot("이 컨트롤러는 SMART 속성 조회를 지원하지 않습니다 (USB·일부 RAID)");
            var thr = SmartSector(h, 209);                                   // D1h READ THRESHOLDS
            var list = ParseAtaAttributeTable(attr, thr is null ? ReadOnlySpan<byte>.Empty : thr);
            return list.Count == 0 ? AtaHealth.Cannot("SMART 속성이 비어 있습니다") : new AtaHealth(list, null);
        }
        finally { DeviceIo.Close(h); }
    }

    /// <summary>SMART 읽기 요청 한 섹터(512바이트). 읽기 전용 명령.</summary>
    static byte[]? SmartSector(nint h, byte feature)
    {
        // The input buffer carries a fixed 32-byte command block followed by room for one 512-byte
        // sector.
        const int inputSize = 32 + 512;
        byte[] input = new byte[inputSize];
        // Bytes 0 to 3 hold the buffer size little-endian, so 512 is written as 00 02 00 00.
        input[0] = 0; input[1] = 2;                       // 버퍼 크기 512
        input[4] = feature;                               // features
        input[5] = 1;                                     // sector count
        input[6] = 1;                                     // sector number
        input[7] = 0x4F; input[8] = 0xC2;                 // cylinder low/high — SMART 서명
        input[9] = 0xA0;                                  // drive/head
        input[10] = 0xB0;                                 // ATA_SMART
        input[12] = 0;                                    // drive number

        // The reply has a 16-byte header before the sector, so anything under 528 bytes returned
        // is treated as a failure.
        byte[] output = new byte[16 + 512];
        if (!DeviceIo.DeviceIoControl(h, SmartRcvDriveData, input, input.Length, output, output.Length, out int returned, nint.Zero))
            return null;
        if (returned < 16 + 512) return null;
        var sector = new byte[NvmeLogSize];
        // The 512-byte sector is copied out of the reply after its 16-byte header.
        Array.Copy(output, 16, sector, 0, NvmeLogSize);
        return sector;
    }

    /// <summary>
    /// Identify Controller(CNS 01h) 4096바이트 → 공급자 ID·버전·펌웨어 리비전·용량·온도 임계·최대 전력.
    /// 순수 함수 — 장치를 열지 않는다.
    /// </summary>
    public static NvmeController ParseIdentifyController(ReadOnlySpan<byte> id)
    {
        // 520 bytes are the minimum because the last field read here, at bytes 516 to 519, ends
        // there.
        if (id.Length < 520) return NvmeController.Cannot("컨트롤러 정보가 너무 짧습니다");
        // An all-zero block is treated as no answer rather than as a controller with zero values.
        if (!id[..520].ContainsAnyExcept((byte)0)) return NvmeController.Cannot("컨트롤러가 정보를 돌려주지 않았습니다");
        ushort vid = (ushort)(id[0] | (id[1] << 8));
        ushort svid = (ushort)(id[2] | (id[3] << 8));
        uint ver = (uint)(id[80] | (id[81] << 8) | (id[82] << 16) | (id[83] << 24));
        // The major version comes from the upper 16 bits and the minor from bits 8 to 15, so
        // 0x00010400 reads "1.4"; a zero version gives an empty string.
        string verText = ver == 0 ? "" : $"{ver >> 16}.{(ver >> 8) & 0xFF}";
        // Only the low 32 bits of each capacity field are read; each count is multiplied by 4096
        // and divided by 1048576, so 256 gives 1.
        uint tnvmcap = (uint)(id[272] | (id[273] << 8) | (id[274] << 16) | (id[275] << 24));
        uint unvmcap = (uint)(id[276] | (id[277] << 8) | (id[278] << 16) | (id[279] << 24));
        ulong eui = 0;
        // The 8 bytes at 280 to 287 are assembled little-endian and later divided by 1e9; zero
        // becomes null.
        for (int k = 7; k >= 0; k--) eui = (eui << 8) | id[280 + k];
        // The two temperature thresholds are in kelvin and become Celsius below; 343 gives 69.85,
        // and 0 gives null.
        ushort warnK = (ushort)(id[266] | (id[267] << 8));
        ushort critK = (ushort)(id[268] | (id[269] << 8));
        // The port field is zero-based, so a stored 0 means one port.
        int maxPorts = id[263] + 1;

        double? maxPower = null;
        // Power state descriptor 0 starts at byte 2048, so its maximum power is read only when the
        // block reaches that far.
        if (id.Length >= 2048 + 32)
        {
            int p = id[2048] | (id[2049] << 8);
            bool scaled = (id[2051] & 0x01) != 0;
            if (p > 0)
            {
                // Bit 0 of byte 2051 picks the unit: unscaled 825 gives 8.25 W, scaled 825 gives
                // 0.0825 W, which then fails the range test.
                double w = scaled ? p * 0.0001 : p * 0.01;
                // Values outside 0.1 to 30 W are dropped as null instead of being reported.
                if (w is >= 0.1 and <= 30) maxPower = Math.Round(w, 2);
            }
        }
        int vwc = id[516] | (id[517] << 8) | (id[518] << 16) | (id[519] << 24);

        // Firmware slots start empty here; ReadController fills them from a separate log read.
        return new NvmeController(vid, svid, verText, DeviceIo.Ascii(id, 64, 8),
            Array.Empty<string>(), 0,
            tnvmcap * 4096d / 1048576d, unvmcap * 4096d / 1048576d,
            eui <= 0 ? (double?)null : eui / 1e9,
            warnK <= 0 ? (double?)null : warnK - 273.15,
            critK <= 0 ? (double?)null : critK - 273.15,
            maxPorts, maxPower, vwc, null);
    }

    /// <summary>NVMe 컨트롤러 정보와 펌웨어 슬롯을 장치에서 읽는다.</summary>
    public static NvmeController ReadController(StorageInfo disk)
    {
        if (!FeatureGate.CanReadSmart) return NvmeController.Cannot("저장장치 상태 읽기가 서버 설정으로 닫혀 있습니다");
        // Only disks whose bus type contains "nvme" reach the device, so SATA and USB disks get a
        // reason without being opened.
        if (!(disk.BusType ?? "").ToLowerInvariant().Contains("nvme"))
            return NvmeController.Cannot("SATA·USB 저장장치는 이 정보를 제공하지 않습니다");
        var index = DriveIndexOf(disk);
        if (index is null) return NvmeController.Cannot("윈도우 목록과 대조되지 않아 조회하지 못했습니다");
        var h = DeviceIo.Open(index.Value);
        if (h == nint.Zero) return NvmeController.Cannot("장치를 열지 못했습니다");
        try
        {
            var query = DeviceIo.NvmeQuery(1, 1, 0, 4096);                  // Identify, CNS 01h
            var payload = new byte[query.Length];
            if (!DeviceIo.DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, payload, payload.Length, out int returned, nint.Zero))
                return NvmeController.Cannot("컨트롤러 정보를 요청했지만 거부되었습니다");
            // NvmePayload pulls the identify data out of the reply; an empty result means the
            // driver returned nothing usable.
            var data = DeviceIo.NvmePayload(payload, returned, 4096);
            if (data.Length == 0) return NvmeController.Cannot("컨트롤러가 빈 응답을 돌려주었습니다");
            var controller = ParseIdentifyController(data);
            // The firmware slot log is read on the same handle before the finally block closes it.
            var (slots, active) = ReadFirmwareSlots(h);
            return controller with { FirmwareSlots = slots, ActiveSlot = active };
        }
        finally { DeviceIo.Close(h); }
    }

    /// <summary>펌웨어 슬롯 로그(03h) — 슬롯마다 든 리비전과 활성 슬롯 번호. 읽지 못하면 빈 목록.</summary>
    static (IReadOnlyList<string> Slots, int Active) ReadFirmwareSlots(nint h)
    {
        try
        {
            // Log page 03h is requested with the same 512-byte size used for the health log.
            var query = DeviceIo.NvmeQuery(2, 3, 0, NvmeLogSize);
            var payload = new byte[query.Length];
            if (!DeviceIo.DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, payload, payload.Length, out int returned, nint.Zero))
                return (Array.Empty<string>(), 0);
            var log = DeviceIo.NvmePayload(payload, returned, NvmeLogSize);
            // Fewer than 64 bytes cannot hold the header and all seven 8-byte revision fields,
            // which end at byte 64.
            if (log.Length < 64) return (Array.Empty<string>(), 0);
            // The active slot is the low 3 bits of byte 0.
            int active = log[0] & 0x7;
            var slots = new List<string>();
            for (int i = 0; i < 7; i++)
            {
                string revision = DeviceIo.Ascii(log, 8 + i * 8, 8);
                // Blank revisions are skipped, so a list position does not equal a slot number
                // when an earlier slot is empty.
                if (revision.Length > 0) slots.Add(revision);
            }
            return (slots, active);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (Array.Empty<string>(), 0);
        }
    }

    public static IReadOnlyList<SmartLife> Read(IReadOnlyList<StorageInfo> disks)
    {
        // The WMI list is built once for all disks, unlike DriveIndexOf, which runs the query
        // again on every call.
        if (!FeatureGate.CanReadSmart) return Array.Empty<SmartLife>();
        var map = MapDriveIndexes();
        var list = new List<SmartLife>();
        foreach (var d in disks)
        {
            var idx = Match(map, d);
            // Disks that cannot be matched are left out, so the result can be shorter than the
            // input and is not aligned with it by position.
            if (idx != null) list.Add(ReadOne(idx.Value, d.Model, d.Serial));
        }
        return list;
    }

    /// <summary>
    /// 윈도우의 물리 디스크 목록(\\.\PhysicalDriveN)과 StorageInfo 를 잇는 인덱스를 찾는다.
    /// 시리얼이 가장 정확한 열쇠 — 모델명만으로는 같은 제품의 2개 이상을 가리지 못한다.
    /// </summary>
    public static int? DriveIndexOf(StorageInfo disk) => Match(MapDriveIndexes(), disk);

    /// <summary>
    /// NVMe 자체진단 기록. 읽을 수 없는 경우에는 사유를 담아 돌려준다.
    /// </summary>
    public static SelfTestLog ReadSelfTest(StorageInfo disk)
    {
        if (!FeatureGate.CanReadSmart) return SelfTestLog.Cannot("저장장치 상태 읽기가 서버 설정으로 닫혀 있습니다");
        var idx = DriveIndexOf(disk);
        // The disk-number match is checked before the bus type, so an unmatched SATA disk gets the
        // matching reason.
        if (idx is null) return SelfTestLog.Cannot("이 디스크는 윈도우 목록과 대조되지 않아 조회하지 못했습니다");
        if (!(disk.BusType ?? "").ToLowerInvariant().Contains("nvme"))
            return SelfTestLog.Cannot("SATA·USB 저장장치의 자체진단 기록은 아직 읽지 못합니다 — 기록이 없다는 뜻이 아닙니다");
        // ReadSelfTestLog returns an empty list on any device failure, so a null reason with no
        // records does not prove that no test has run.
        return new SelfTestLog(ReadSelfTestLog(idx.Value), null);
    }

    /// <summary>
    /// NVMe 오류 기록(로그 페이지 01h) — 컨트롤러가 직접 쌓아 둔 오류 명세, 64바이트 × 64항목.
    /// </summary>
    public static NvmeErrorLog ReadErrorLog(StorageInfo disk)
    {
        if (!FeatureGate.CanReadSmart) return NvmeErrorLog.Cannot("저장장치 상태 읽기가 서버 설정으로 닫혀 있습니다");
        var idx = DriveIndexOf(disk);
        if (idx is null) return NvmeErrorLog.Cannot("윈도우 목록과 대조되지 않아 조회하지 못했습니다");
        if (!(disk.BusType ?? "").ToLowerInvariant().Contains("nvme"))
            return NvmeErrorLog.Cannot("SATA·USB 저장장치의 오류 기록은 아직 읽지 못합니다 — 기록이 없다는 뜻이 아닙니다");
        var h = DeviceIo.Open(idx.Value);
        if (h == nint.Zero) return NvmeErrorLog.Cannot("장치를 열지 못했습니다");
        try
        {
            // The error log asks for 64 entries of 64 bytes, 4096 bytes in all.
            var query = DeviceIo.NvmeQuery(2, 1, 0, 64 * 64);
            var payload = new byte[query.Length];
            if (!DeviceIo.DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, payload, payload.Length, out int returned, nint.Zero))
                return NvmeErrorLog.Cannot("이 드라이브가 오류 기록 조회를 받아 주지 않습니다");
            var log = DeviceIo.NvmePayload(payload, returned, 64 * 64);
            // Parsing the entries is left to NvmeErrorLog.Parse; only an empty payload becomes a
            // Cannot result here.
            return log.Length == 0 ? NvmeErrorLog.Cannot("오류 기록을 받지 못했습니다") : new NvmeErrorLog(NvmeErrorLog.Parse(log), null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return NvmeErrorLog.Cannot("오류 기록을 읽지 못했습니다"); }
        finally { DeviceIo.Close(h); }
    }

    /// <summary>
    /// NVMe 자체진단 기록(로그 페이지 06h, Device Self-test) — 564바이트, 최근 기록 20건.
    /// 읽지 못하거나 응답이 비면 빈 목록.
    /// </summary>
    public static IReadOnlyList<SelfTestRecord> ReadSelfTestLog(int driveIndex)
    {
        if (!FeatureGate.CanReadSmart) return Array.Empty<SelfTestRecord>();
        var h = DeviceIo.Open(driveIndex);
        if (h == nint.Zero) return Array.Empty<SelfTestRecord>();
        try
        {
            // 564 bytes is the 4-byte header plus 20 records of 28 bytes.
            var query = DeviceIo.NvmeQuery(2, 6, 0, 564);
            var payload = new byte[query.Length];
            if (!DeviceIo.DeviceIoControl(h, IoctlStorageQueryProperty, query, query.Length, payload, payload.Length, out int returned, nint.Zero))
                return Array.Empty<SelfTestRecord>();
            var log = DeviceIo.NvmePayload(payload, returned, 564);
            return log.Length != 0 ? ParseSelfTestLog(log) : Array.Empty<SelfTestRecord>();
        }
        finally { DeviceIo.Close(h); }
    }

    /// <summary>
    /// 로그 페이지 06h 564바이트에서 기록 20건을 추출한다 — 순수 함수.
    /// 오프셋: [헤더 4]·[20 × 28바이트 기록: 상태·코드 1 … 전원 켜진 시간 8(04~11)].
    /// 전부가 0이면 빈 배열이다(진단이 없었던 드라이브).
    /// </summary>
    public static IReadOnlyList<SelfTestRecord> ParseSelfTestLog(ReadOnlySpan<byte> log)
    {
        // An all-zero log means the drive has never run a self-test and gives an empty list.
        if (!log.ContainsAnyExcept((byte)0)) return Array.Empty<SelfTestRecord>();
        var records = new List<SelfTestRecord>();
        for (int i = 0; i < 20; i++)
        {
            int off = 4 + i * 28;
            // This stops at the first record that would run past a shorter buffer instead of
            // reading out of range.
            if (off + 28 > log.Length) break;
            byte status = log[off];
            // The status byte holds the result code in its low nibble and the test type in its
            // high nibble; 0x21 is a long test with code 1.
            int code = status & 0x0F;
            int type = (status >> 4) & 0x0F;
            // Code 15 marks an unused record slot.
            if (code == 15) continue;                                             // 빈 기록
            if (type is not (1 or 2)) continue;                                   // 짧은·긴 검사가 아닌 값
            long tick = 0;
            // The power-on hours for the record are the 8 bytes at record offsets 4 to 11,
            // little-endian.
            for (int k = 7; k >= 0; k--) tick = (tick << 8) | log[off + 4 + k];   // [04-11]
            records.Add(new SelfTestRecord(type == 2 ? "긴 검사" : type == 1 ? "짧은 검사" : $"검사 {type}", code, tick));
        }
        return records;
    }

    public static SmartLife ReadOne(int driveIndex, string model, string serial)
    {
        var h = DeviceIo.Open(driveIndex);
        if (h == nint.Zero) return Empty(driveIndex, model, serial, "장치를 열지 못했습니다 (관리자 권한 또는 컨트롤러 제약)");
        try
        {
            // NVMe is tried first and ATA second on the same open handle, so an NVMe drive never
            // receives the ATA command.
            var nv = TryNvme(h, driveIndex, model, serial);
            if (nv != null) return nv;
            var ata = TryAta(h, driveIndex, model, serial);
            if (ata != null) return ata;
            // Both attempts return null on refusal or on an empty answer, which ends in an Empty
            // record that carries the reason.
            return Empty(driveIndex, model, serial, "이 컨트롤러는 이력 조회를 지원하지 않습니다 (USB·일부 RAID)");
        }
        finally { DeviceIo.Close(h); }
    }

    static SmartLife? TryNvme(nint h, int idx, string model, string serial)
    {
        // Requests log page 02h with a 512-byte transfer.
        var q = DeviceIo.NvmeQuery(2, NvmeLogPageHealth, 0, NvmeLogSize);
        var output = new byte[q.Length];
        if (!DeviceIo.DeviceIoControl(h, IoctlStorageQueryProperty, q, q.Length, output, output.Length, out int returned, nint.Zero))
            return null;
        var log = DeviceIo.NvmePayload(output, returned, NvmeLogSize);
        return log.Length == 0 ? null : ParseNvmeLog(log, idx, model, serial);
    }

    /// <summary>NVMe 건강 로그(512바이트) 해석 — 순수 함수, 장치 없이 테스트 가능</summary>
    public static SmartLife? ParseNvmeLog(ReadOnlySpan<byte> log, int idx, string model, string serial)
    {
        // A short or all-zero log returns null, so TryNvme reports failure and ReadOne goes on to
        // the ATA attempt.
        if (log.Length < NvmeLogSize) return null;
        if (!log.ContainsAnyExcept((byte)0)) return null;
        // The composite temperature is stored in kelvin at bytes 1 and 2; 0 means unreported and
        // becomes null.
        int tempK = log[1] | (log[2] << 8);
        // The 16-byte counters at 32, 48, 112, 128, 144 and 160 pass through U128, so any counter
        // wider than 64 bits becomes null rather than wrapping.
        return new SmartLife(model, serial, idx, "NVMe",
            Long(U128(log, 128)), Long(U128(log, 112)),
            DataUnitsToGb(U128(log, 48)), DataUnitsToGb(U128(log, 32)),
            Long(U128(log, 144)), Long(U128(log, 160)),
            log[5], log[3], null,
            U32(log, 192), U32(log, 196),
            tempK <= 0 ? (double?)null : tempK - 273.15,
            log[0]);
    }

    /// <summary>
    /// Each unit counts as 512000 bytes, so 2000 units give 1.024 GB.
    /// </summary>
    static double? DataUnitsToGb(ulong? units) => units is null ? null : units.Value * 512000d / 1e9;

    static SmartLife? TryAta(nint h, int idx, string model, string serial)
    {
        const int inputSize = 32 + 512;
        byte[] input = new byte[inputSize];
        // Writes the 512 buffer size in host byte order, little-endian on Windows on x86 and Arm,
        // which matches the bytes that SmartSector sets by hand.
        Write32(input, 0, 512);                            // 버퍼 크기
        input[4] = 0xD0;                                   // features: SMART READ DATA
        input[5] = 1;                                      // sector count
        input[6] = 1;                                      // sector number
        input[7] = 0x4F; input[8] = 0xC2;                  // cylinder low/high — SMART 서명
        input[9] = 0xA0;                                   // drive/head
        input[10] = 0xB0;                                  // ATA_SMART
        input[12] = 0;                                     // drive number

        byte[] output = new byte[16 + 512];
        if (!DeviceIo.DeviceIoControl(h, SmartRcvDriveData, input, input.Length, output, output.Length, out int returned, nint.Zero))
            return null;
        // A reply shorter than the 16-byte header plus one sector counts as unsupported, so
        // ReadOne falls back to an Empty record.
        if (returned < 16 + 512) return null;
        return ParseAtaAttributes(output.AsSpan(16, NvmeLogSize), idx, model, serial);
    }

    /// <summary>ATA 속성 표(512바이트) 해석 — 09h/0Ch/F1h/F2h/05h. 09h·0Ch·F1h 가 모두 없으면 null.</summary>
    public static SmartLife? ParseAtaAttributes(ReadOnlySpan<byte> attrs, int idx, string model, string serial)
    {
        if (attrs.Length < NvmeLogSize) return null;           // 속성은 30개×12바이트 + 헤더 — 512에 들어간다
        if (!attrs.ContainsAnyExcept((byte)0)) return null;    // 전부 0 = 응답이 빈 그릇 — 기록이 아니다
        long? hours = AtaRaw(attrs, 0x09), starts = AtaRaw(attrs, 0x0C);
        long? written = AtaRaw(attrs, 0xF1), read = AtaRaw(attrs, 0xF2);
        // At least one of 09h, 0Ch or F1h must be present; a table with only F2h or 05h does not
        // count as usage history.
        if (hours is null && starts is null && written is null) return null;

        return new SmartLife(model, serial, idx, "SATA",
            hours, starts,
            written is null ? null : written.Value * 512.0 / 1e9,   // 512바이트 블록
            read is null ? null : read.Value * 512.0 / 1e9,         // 512바이트 블록
            null, AtaRaw(attrs, 0x05),
            null, null, null,
            null, null,
            null, null);
    }

    /// <summary>속성 표(512바이트)에서 해당 ID 의 48비트 원시값 — 주어지지 않으면 null</summary>
    static long? AtaRaw(ReadOnlySpan<byte> attrs, byte id)
    {
        // Returns the first entry with a matching ID; ID 0 slots never match because no caller
        // searches for 0.
        for (int i = 0; i < 30; i++)
        {
            int off = 2 + i * 12;
            if (off + 12 > attrs.Length) break;
            if (attrs[off] != id) continue;
            long raw = 0;
            for (int k = 5; k >= 0; k--) raw = (raw << 8) | attrs[off + 5 + k];
            return raw;
        }
        return null;
    }

    /// <summary>128비트(16바이트) 값의 아래 8바이트 — 위 8바이트가 0이 아니면 null</summary>
    static ulong? U128(ReadOnlySpan<byte> s, int off)
    {
        // A field that would run past the end of the buffer gives null instead of throwing.
        if (off + 16 > s.Length) return null;
        // 8바이트 초과 분이 있으면 오류 — 비어 있어야 한다
        for (int i = 8; i < 16; i++) if (s[off + i] != 0) return null;
        ulong v = 0;
        // The lower 8 bytes are assembled little-endian into a ulong.
        for (int i = 7; i >= 0; i--) v = (v << 8) | s[off + i];
        return v;
    }

    /// <summary>
    /// Values above long.MaxValue become null instead of turning negative when cast.
    /// </summary>
    static long? Long(ulong? v) => v is null || v.Value > (ulong)long.MaxValue ? null : (long)v.Value;

    static long? U32(ReadOnlySpan<byte> s, int off)
    {
        if (off + 4 > s.Length) return null;
        // Each byte is widened to long before shifting, so FF FF FF FF gives 4294967295 and not a
        // negative number.
        return s[off] | ((long)s[off + 1] << 8) | ((long)s[off + 2] << 16) | ((long)s[off + 3] << 24);
    }

    static void Write32(byte[] buf, int at, uint v) => BitConverter.GetBytes(v).CopyTo(buf, at);

    static SmartLife Empty(int idx, string model, string serial, string why)
        => new(model, serial, idx, "(알 수 없음)", null, null, null, null, null, null, null, null, why, null, null, null, null);

    // ---- 윈도우 디스크 번호·시리얼 매핑 ----

    /// <summary>WMI Win32_DiskDrive 에서 윈도우가 붙인 디스크 번호·모델·시리얼을 읽는다</summary>
    static List<(int Index, string Model, string Serial)> MapDriveIndexes()
    {
        var map = new List<(int, string, string)>();
        try
        {
            // Index, Model and SerialNumber are the only properties that Match needs.
            using var s = new ManagementObjectSearcher("SELECT Index, Model, SerialNumber FROM Win32_DiskDrive");
            foreach (ManagementObject mo in s.Get())
            {
                // Entries without an Index cannot be opened by number and are skipped.
                if (mo["Index"] is null) continue;
                int ord = (int)Convert.ToUInt32(mo["Index"]);
                string model = (mo["Model"] as string ?? "").Trim();
                string serial = (mo["SerialNumber"] as string ?? "").Trim();
                // Model and serial are trimmed, so padding spaces in the WMI strings do not block
                // exact model matches.
                map.Add((ord, model, serial));
            }
        }
        catch (ManagementException) { }
        catch (UnauthorizedAccessException) { }
        catch (COMException) { }
        catch (PlatformNotSupportedException) { }
        // Any of the caught WMI failures leaves the list empty or partial, and every later Match
        // then finds fewer candidates or returns null.
        return map;
    }

    /// <summary>시리얼(정규화) → 모델 → 윈도우 번호 순으로 대조한다</summary>
    static int? Match(List<(int, string, string)> map, StorageInfo d)
    {
        // 시리얼은 영숫자만 남겨 완전일치로 비교한다 — 여러 개가 맞으면 고르지 않는다.
        if (!string.IsNullOrWhiteSpace(d.Serial))
        {
            // The serial is tried first because identical models cannot be told apart by name.
            var bySerial = map.Where(m => SerialEq(m.Item3, d.Serial)).ToList();
            if (bySerial.Count == 1) return bySerial[0].Item1;
            // Several serial matches return null immediately instead of falling back to the model,
            // to avoid guessing the wrong disk.
            if (bySerial.Count > 1) return null;
        }
        // Model matching is exact and case-insensitive and must be unique; two drives of the same
        // model without usable serials give null.
        var byModel = map.Where(m => !string.IsNullOrWhiteSpace(m.Item2)
            && m.Item2.Equals(d.Model, StringComparison.OrdinalIgnoreCase)).ToList();
        return byModel.Count == 1 ? byModel[0].Item1 : null;
    }

    /// <summary>영숫자만 남긴 두 시리얼이 같은지 — 4자 미만은 열쇠로 쓰지 않는다</summary>
    static bool SerialEq(string a, string b)
    {
        // Only letters and digits are kept, so "S4EV-NF0M 1234" and "s4evnf0m1234" compare equal.
        string Normalize(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray());
        string left = Normalize(a);
        string right = Normalize(b);
        // A normalized WMI serial shorter than 4 characters never matches, so weak serials fall
        // through to model matching.
        return left.Length >= 4 && left.Equals(right, StringComparison.OrdinalIgnoreCase);
    }
}
