using System;
using System.Runtime.InteropServices;

namespace TalveLor.Core.Storage;

/// <summary>
/// 물리 드라이브의 「쓰기 캐시 사용(디바이스)」 실제 값을 읽는 창구(읽기 전용)입니다.
/// 알 수 없으면 알 수 없는 채 두고 추정하지 않습니다.
/// </summary>
public static class WriteCachePolicy
{
    // IOCTL_DISK_GET_CACHE_INFORMATION = CTL_CODE(FILE_DEVICE_DISK, 0x35, METHOD_BUFFERED, FILE_READ_ACCESS)
    internal const uint IoctlDiskGetCacheInformation = 475348; // 0x000740D4

    /// <summary>
    /// <c>\\.\PHYSICALDRIVE{n}</c> 의 디바이스 쓰기 캐시 상태. 읽기 전용이며 읽기에도 핸들이 필요합니다.
    /// 판단할 근거가 없으면 <c>null</c> (추정하지 않습니다).
    /// </summary>
    public static bool? IsOn(int driveIndex)
    {
        if (!OperatingSystem.IsWindows()) return null;

        IntPtr handle = IntPtr.Zero;
        try
        {
            handle = DeviceIo.Open(driveIndex);
            // Both a zero handle and -1 (INVALID_HANDLE_VALUE) count as failure to open.
            if (handle == IntPtr.Zero || handle == new IntPtr(-1))
                return null;

            // DISK_CACHE_INFORMATION:
            //   +0 ParametersSavable (BOOLEAN)
            //   +1 ReadCacheEnabled  (BOOLEAN) — 읽기 캐시, 별개 상태
            //   +2 WriteCacheEnabled (BOOLEAN)
            // 바이트 블롭으로 받아 필요한 필드만 읽습니다.
            byte[] output = new byte[64];
            // The IOCTL needs no input buffer, so it is passed as null with length 0; the 64-byte
            // buffer is larger than the three fields that are read.
            bool ok = DeviceIo.DeviceIoControl(
                handle, IoctlDiskGetCacheInformation,
                null, 0, output, output.Length, out int got, IntPtr.Zero);

            // A failed call returns null rather than false, so "off" always comes from a real
            // reading.
            return ok ? Parse(output, got) : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException
                                    or UnauthorizedAccessException or System.IO.IOException)
        {
            // 플랫폼 호출이 불가능한 환경 — 추정하지 않고 알 수 없음으로 둡니다.
            return null;
        }
        finally
        {
            // Close runs only when a non-zero handle came back; a -1 handle is still passed to
            // Close.
            if (handle != IntPtr.Zero) DeviceIo.Close(handle);
        }
    }

    /// <summary>순수 해석. 오프셋 2 가 WriteCacheEnabled.</summary>
    internal static bool? Parse(byte[] buf, int got)
    {
        // At least three bytes must be returned to reach offset 2; a shorter reply is unknown, not
        // off.
        if (buf is null || got < 3) return null;
        // C 의 BOOLEAN 처럼 0 이 아니면 켜짐으로 해석합니다.
        return buf[2] != 0;
    }
}
