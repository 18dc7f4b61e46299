/*
 * Gets each drive's serial, model, firmware and unique ID by asking the device itself rather than
 * trusting Windows' text. ReadAll walks the Windows disk list, maps each disk to a drive index and
 * calls Read. Read opens one handle, tries NVMe Identify first, falls back to ATA IDENTIFY DEVICE,
 * and otherwise returns an empty identity that carries the reason. The public Parse methods take
 * raw identify buffers, so they can be used without a device.
 */
namespace TalveLor.Core.Storage;

/// <summary>
/// 장치에 직접 묻는 신원 조회.
///
/// <see cref="SmartLifeProbe"/>와 같은 이유입니다 — Windows가 보여주는 시리얼은 컨트롤러마다
/// 공백을 다르게 채워서 리콜 판단에 쓸 수가 없었습니다.
///
/// NVMe 고유ID는 namespace 1의 식별 데이터에서 읽습니다.
/// </summary>
public static class StorageIdentityProbe
{
    private const int IdentifySize = 4096;
    private const int AtaIdentifySize = 512;
    private const uint CnsController = 1;
    private const uint CnsNamespace = 0;
    private const uint SmartRcvDriveData = 0x7C088;
    private const int SendCmdInHeader = 32;
    private const int SendCmdOutHeader = 16;

    /// <summary>
    /// Windows가 알려준 시리얼을 키로, 장치에 직접 물은 신원을 모읍니다.
    /// 시리얼이 없거나 이미 읽은 장치는 건너뜁니다.
    /// </summary>
    public static IReadOnlyDictionary<string, StorageIdentity> ReadAll(
        IReadOnlyList<StorageInfo> disks)
    {
        // Keys are compared ordinally, and a serial already in the map is skipped, so the first
        // disk reporting a given Windows serial wins.
        var result = new Dictionary<string, StorageIdentity>(StringComparer.Ordinal);
        foreach (var d in disks)
        {
            var key = d.Serial ?? "";
            // A disk with no Windows serial has no key to file under, and an empty string counts
            // as no serial.
            if (key.Length == 0 || result.ContainsKey(key)) continue;
            var idx = SmartLifeProbe.DriveIndexOf(d);
            if (idx is null) continue;
            var identity = Read(idx.Value);
            // An identity with neither serial nor unique ID is dropped, so a missing key means
            // nothing usable was read.
            if (identity.HasAnything) result[key] = identity;
        }
        return result;
    }

    public static StorageIdentity Read(int driveIndex)
    {
        var h = DeviceIo.Open(driveIndex);
        if (h == IntPtr.Zero) return Empty(driveIndex, "장치를 열지 못했습니다 (관리자 권한 또는 컨트롤러 제약)");
        try
        {
            // NVMe goes first, and ATA is only tried when NVMe Identify returns nothing; the
            // finally closes the handle on every return path.
            var nvme = TryNvme(h, driveIndex);
            if (nvme is not null) return nvme;
            var ata = TryAta(h, driveIndex);
            if (ata is not null) return ata;
            return Empty(driveIndex, "이 컨트롤러는 신원 조회를 지원하지 않습니다 (USB·일부 RAID)");
        }
        finally { DeviceIo.Close(h); }
    }

    // --- NVMe ---

    private static StorageIdentity? TryNvme(IntPtr h, int idx)
    {
        var ctrl = NvmeIdentify(h, CnsController, 0);
        // An empty controller buffer means the query failed or the data was all zero, so the
        // caller falls through to ATA.
        if (ctrl.Length == 0) return null;
        var id = ParseNvmeController(ctrl, idx);
        // 고유ID는 namespace 1의 식별 데이터에서 읽습니다.
        var chips = NvmeIdentify(h, CnsNamespace, 1);
        // A failed namespace query keeps the controller identity and only leaves the unique ID
        // null.
        var (uniqueId, uniqueIdKind) = chips.Length == 0 ? (null, null) : ParseNvmeNamespace(chips);
        return id with { UniqueId = uniqueId, UniqueIdKind = uniqueIdKind };
    }

    private static byte[] NvmeIdentify(IntPtr h, uint cns, uint nsid)
    {
        var query = DeviceIo.NvmeQuery(1, cns, nsid, IdentifySize);
        var data = new byte[query.Length];
        if (!DeviceIo.DeviceIoControl(h, DeviceIo.IoctlStorageQueryProperty,
            query, query.Length, data, data.Length, out var got, IntPtr.Zero))
            return Array.Empty<byte>();
        var payload = DeviceIo.NvmePayload(data, got, IdentifySize);
        // An all-zero reply is treated the same as a failed call.
        return payload.Length == 0 || !payload.ContainsAnyExcept((byte)0)
            ? Array.Empty<byte>() : payload.ToArray();
    }

    /// <param name="d">NVMe Identify Controller의 4096바이트.</param>
    public static StorageIdentity ParseNvmeController(ReadOnlySpan<byte> d, int idx)
    {
        // Identify Controller layout: serial in bytes 4–23, model in bytes 24–63, firmware in
        // bytes 64–71; whitespace-only text becomes null.
        var serial = DeviceIo.Ascii(d, 4, 20);
        var model = DeviceIo.Ascii(d, 24, 40);
        var fw = DeviceIo.Ascii(d, 64, 8);
        return new(idx, "NVMe", string.IsNullOrWhiteSpace(serial) ? null : serial,
            null, null,
            string.IsNullOrWhiteSpace(model) ? null : model,
            string.IsNullOrWhiteSpace(fw) ? null : fw);
    }

    /// <param name="d">NVMe Identify Namespace의 4096바이트.</param>
    public static (string? Value, string? Kind) ParseNvmeNamespace(ReadOnlySpan<byte> d)
    {
        // NGUID is preferred, and EUI-64 is used only when HexOrNull gives null for the NGUID
        // field.
        var nguid = DeviceIo.HexOrNull(d, 104, 16);
        if (nguid is not null) return (nguid, "NGUID");
        var eui = DeviceIo.HexOrNull(d, 120, 8);
        if (eui is not null) return (eui, "EUI-64");
        return (null, null);
    }

    // --- SATA / ATA ---

    private static StorageIdentity? TryAta(IntPtr h, int idx)
    {
        // IDENTIFY DEVICE를 SMART_RCV_DRIVE_DATA로 보냅니다.
        var taskParams = new byte[SendCmdInHeader + AtaIdentifySize];
        // The input header starts with the expected data size, 512 bytes for one IDENTIFY sector.
        DeviceIo.Write32(taskParams, 0, AtaIdentifySize);
        taskParams[5] = 0x01;              // SectorCount = 1
        taskParams[6] = 0x01;              // SectorNumber = 1
        taskParams[9] = 0xA0;               // DriveHead
        taskParams[10] = 0xEC;              // Command = IDENTIFY DEVICE

        var result = new byte[AtaIdentifySize + SendCmdOutHeader];
        if (!DeviceIo.DeviceIoControl(h, SmartRcvDriveData,
            taskParams, taskParams.Length, result, result.Length, out var got, IntPtr.Zero))
            return null;
        // A short reply is rejected before slicing, so the span past the 16-byte output header is
        // always 512 bytes.
        if (got < AtaIdentifySize + SendCmdOutHeader) return null;
        return ParseAtaIdentify(result.AsSpan(SendCmdOutHeader, AtaIdentifySize), idx);
    }

    /// <param name="d">ATA IDENTIFY DEVICE의 512바이트.</param>
    public static StorageIdentity? ParseAtaIdentify(ReadOnlySpan<byte> d, int idx)
    {
        if (d.Length < AtaIdentifySize) return null;
        // An all-zero IDENTIFY block means the drive gave no real answer.
        if (!d.ContainsAnyExcept((byte)0)) return null;
        var serial = AtaString(d, 10, 20);
        var fw = AtaString(d, 23, 8);
        var model = AtaString(d, 27, 40);
        string? wwn = null;
        if (d.Length >= 224)
        {
            // WWN은 words 108..111, 바이트 순서는 ATA string과 같은 swap 규칙.
            var n = new byte[8];
            for (var w = 0; w < 4; w++)
            {
                // Each word is stored low byte first, so word 108 sits at bytes 216 and 217,
                // giving n[0]=d[217] and n[1]=d[216].
                n[w * 2] = d[(108 + w) * 2 + 1];
                n[w * 2 + 1] = d[(108 + w) * 2];
            }
            if (Array.Exists(n, b => b != 0)) wwn = Convert.ToHexString(n).ToLowerInvariant();
        }
        // With no serial and no WWN this returns null, which makes Read fall back to Empty.
        if (string.IsNullOrWhiteSpace(serial) && wwn is null) return null;
        return new(idx, "SATA", string.IsNullOrWhiteSpace(serial) ? null : serial,
            wwn, wwn is null ? null : "WWN",
            string.IsNullOrWhiteSpace(model) ? null : model,
            string.IsNullOrWhiteSpace(fw) ? null : fw);
    }

    /// <summary>SATA·ATA IDENTIFY 문자열 swap — 바이트 쌍을 뒤집음.</summary>
    private static string AtaString(ReadOnlySpan<byte> d, int wordStart, int byteLen)
    {
        var off = wordStart * 2;
        if (off + byteLen > d.Length) return "";
        var chars = new char[byteLen];
        var n = 0;
        for (var i = 0; i < byteLen; i += 2)
        {
            // ATA text is stored with the two bytes of each word swapped; raw bytes 'B','A' yield
            // "AB". Non-printable bytes are dropped, so n can end up smaller than byteLen.
            foreach (var b in new[] { d[off + i + 1], d[off + i] })
                if (b >= 32 && b < 127) chars[n++] = (char)b;
        }
        return new string(chars, 0, n).Trim();
    }

    /// <summary>
    /// The identity carries no serial or unique ID, so HasAnything is false, and Unreadable holds
    /// the reason.
    /// </summary>
    private static StorageIdentity Empty(int idx, string why)
        => new(idx, "(알 수 없음)", null, null, null, null, null, why);
}
