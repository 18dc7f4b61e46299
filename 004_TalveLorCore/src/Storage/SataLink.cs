namespace TalveLor.Core.Storage;

/// <summary>
/// SATA 연결 속도 — 지금 연결된 속도와 장치가 지원하는 최고 속도.
///
/// <para><b>데이터의 출처</b> — ATA IDENTIFY DEVICE, 워드 76(SATA 기능)·77(SATA 설정).
/// 장치 자체가 보고하는 값입니다. 추정하는 값이 아닙니다.</para>
/// </summary>
public sealed record SataLink(double? CurrentGbps, double? MaxGbps)
{
    public static SataLink None { get; } = new(null, null);

    /// <summary>현재 속도가 이 장치가 지원하는 최고 속도보다 낮은 경우. 둘 중 하나라도 모르면 null.</summary>
    public bool? Downgraded =>
        CurrentGbps is { } cur && MaxGbps is { } max ? cur < max - 0.01 : null;

    public string Describe()
    {
        if (CurrentGbps is not { } a) return "확인하지 못했습니다";
        return MaxGbps is { } b && a < b - 0.01
            ? $"{a:0.#}Gbps 로 연결됨 (이 장치는 {b:0.#}Gbps 까지 됩니다)"
            : $"{a:0.#}Gbps 로 연결됨";
    }

    /// <summary>둘 다 못 읽었습니다.</summary>
    public bool Unknown => CurrentGbps is null && MaxGbps is null;

    /// <summary>워드 77 의 현재 속도 비트. 숫자를 다듬지 않습니다.</summary>
    internal static double? SpeedOf(int bits) => bits switch
    {
        2 => 1.5, 4 => 3.0, 6 => 6.0, _ => null,
    };

    /// <summary>
    /// Checks the highest speed bit first, so a drive that supports several generations reports its
    /// fastest; for example w76 = 0x0E gives 6.0.
    /// </summary>
    internal static double? MaxOf(int w76) =>
        (w76 & 8) != 0 ? 6.0 :
        (w76 & 4) != 0 ? 3.0 :
        (w76 & 2) != 0 ? 1.5 : null;

    /// <summary>IDENTIFY DEVICE 의 512바이트. 워드 76·77 을 읽습니다.</summary>
    public static SataLink Parse(ReadOnlySpan<byte> identify)
    {
        // Word 77 ends at byte 156, so a shorter buffer cannot hold both words.
        if (identify.Length < 156) return None;
        var w76 = Word(identify, 76);
        var w77 = Word(identify, 77);
        // Word 76 set to 0 or 0xFFFF means the device does not report SATA capabilities.
        if (w76 == 0 || w76 == 0xFFFF) return None;        // 보고 없음
        // Bits 3:1 of word 77 hold the current speed; the mask keeps only those, so 0b0100 gives
        // 3.0 Gbps.
        return new SataLink(SpeedOf(w77 & 0b1110), MaxOf(w76));
    }

    /// <summary>
    /// ATA words are little-endian: the low byte comes first.
    /// </summary>
    private static int Word(ReadOnlySpan<byte> b, int index) => b[index * 2] | b[index * 2 + 1] << 8;
}

/// <summary>
/// 장치에 IDENTIFY DEVICE 를 보냅니다(SMART_RCV_DRIVE_DATA) — 매체에 쓰지 않습니다.
/// </summary>
public static class SataLinkProbe
{
    public static SataLink Read(int driveIndex)
    {
        // 장치 IOCTL 이라 윈도우에서만 됩니다.
        if (!OperatingSystem.IsWindows()) return SataLink.None;

        var h = DeviceIo.Open(driveIndex);
        // Both a zero handle and the value -1 count as failure to open.
        if (h == IntPtr.Zero || h == new IntPtr(-1)) return SataLink.None;
        try
        {
            // 출력: SENDCMDOUTPARAMS 머리 16바이트 + IDENTIFY 512바이트.
            const int size = 16 + 512;
            // The input buffer is sized 16 bytes beyond the output, which gives room for the
            // command header placed in front.
            var apt = new byte[size + 16];                                 // SENDCMDINPARAMS
            apt[0] = 512 & 0xFF;                                           // cBufferSize = 512
            apt[1] = 512 >> 8;
            apt[4] = 0;                                                    // bFeaturesReg
            apt[5] = 1;                                                    // bSectorCountReg
            apt[6] = 1;                                                    // bSectorNumberReg
            apt[7] = 0;                                                    // bCylLowReg
            apt[8] = 0;                                                    // bCylHighReg
            // 0xA0 selects the master device in the drive/head register.
            apt[9] = 0xA0;                                                 // bDriveHeadReg
            apt[10] = 0xEC;                                                // bCommandReg = IDENTIFY DEVICE
            apt[12] = 0;                                                   // bDriveNumber

            const uint SMART_RCV_DRIVE_DATA = 0x0007C088;
            var back = new byte[size];
            if (!DeviceIo.DeviceIoControl(h, SMART_RCV_DRIVE_DATA, apt, apt.Length, back, back.Length, out var ret, IntPtr.Zero))
                return SataLink.None;

            // Anything shorter than the header plus 512 bytes would leave the IDENTIFY data partly
            // unread, so it is treated as unknown.
            if (ret < size) return SataLink.None;

            // The IDENTIFY data begins after the 16-byte output header.
            return SataLink.Parse(back.AsSpan(16, 512));
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is UnauthorizedAccessException || e is IOException)
        { return SataLink.None; }
        finally { DeviceIo.Close(h); }
    }
}
