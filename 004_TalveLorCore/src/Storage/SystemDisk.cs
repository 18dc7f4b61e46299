using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core.Storage;

public static class SystemDisk
{
    internal const int ExtentSize = 24;
    internal const int ExtentsOffset = 8;
    // IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS
    const uint IoctlVolumeGetVolumeDiskExtents = 0x560000;

    /// <summary>
    /// 드라이브 루트(예: "C:\")의 볼륨이 걸친 물리 디스크 번호. 윈도우가 아니거나 읽지 못하면 null.
    /// </summary>
    public static IReadOnlyList<int>? NumbersFor(string root)
    {
        if (DriveLetters.LetterOf(root) is not { } letter) return null;
        // The extents query needs no read access, so an unelevated process can ask it.
        var h = DeviceIo.Open($@"\\.\{letter}", 0);
        if (h == 0) return null;
        try
        {
            var buf = new byte[ExtentsOffset + ExtentSize];
            if (DeviceIo.DeviceIoControl(h, IoctlVolumeGetVolumeDiskExtents, null, 0, buf, buf.Length, out int got, 0))
                return Parse(buf, got);
            // A volume over several disks fails with ERROR_MORE_DATA after filling in the extent
            // count, which sizes the second call; any other failure leaves the count 0.
            int need = NeededSize(buf);
            if (need <= buf.Length) return null;
            buf = new byte[need];
            return DeviceIo.DeviceIoControl(h, IoctlVolumeGetVolumeDiskExtents, null, 0, buf, buf.Length, out got, 0)
                ? Parse(buf, got) : null;
        }
        finally { DeviceIo.Close(h); }
    }

    /// <summary>
    /// 볼륨 익스텐트 버퍼에서 볼륨이 걸친 디스크 번호를 중복 없이 오름차순으로 읽습니다.
    /// 모양이 이상하면 null.
    /// </summary>
    internal static IReadOnlyList<int>? Parse(byte[] buf, int got)
    {
        if (buf == null || got < ExtentsOffset || buf.Length < ExtentsOffset) return null;
        // The first four bytes are read as the extent count; bytes 4 to 7 are skipped as padding
        // before the 24-byte extent records.
        int count = (int)BitConverter.ToUInt32(buf, 0);
        if (count <= 0) return null;
        // Caps the count at what the received bytes actually hold, so a truncated buffer parses
        // only the complete records.
        int usable = Math.Min(count, (Math.Min(got, buf.Length) - ExtentsOffset) / ExtentSize);
        if (usable <= 0) return null;
        var disks = new SortedSet<int>();
        for (int i = 0; i < usable; i++)
        {
            uint disk = BitConverter.ToUInt32(buf, ExtentsOffset + i * ExtentSize);
            // A disk number above 4096 marks the whole buffer as malformed instead of skipping
            // that entry.
            if (disk > 4096) return null;
            disks.Add((int)disk);
        }
        return disks.Count > 0 ? disks.ToArray() : null;
    }

    /// <summary>버퍼 머리의 익스텐트 수로 필요한 버퍼 크기를 구합니다. 알 수 없으면 0.</summary>
    internal static int NeededSize(byte[] buf)
    {
        if (buf == null || buf.Length < 4) return 0;
        long count = BitConverter.ToUInt32(buf, 0);
        if (count <= 0 || count > 4096) return 0;
        // For example 3 extents need 8 + 3 × 24 = 80 bytes; the 4096 cap keeps this under int
        // overflow.
        return ExtentsOffset + (int)count * ExtentSize;
    }
}
