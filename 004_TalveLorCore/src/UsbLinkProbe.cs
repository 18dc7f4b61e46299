using System.Buffers.Binary;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TalveLor.Core;

/// <summary>USB 포트에 꽂힌 장치 하나의 연결.</summary>
/// <param name="Speed">허브가 보고한 속도: 0 저속, 1 전속(12Mbps), 2 고속(480Mbps), 3 슈퍼스피드 이상.</param>
/// <param name="SuperSpeedCapable">장치가 USB 3 으로 붙을 수 있다고 알린다.</param>
public sealed record UsbLinkDevice(ushort VendorId, ushort ProductId, bool IsHub, int Speed, bool SuperSpeedCapable)
{
    /// <summary>USB 3 장치가 USB 2 이하로 붙었다.</summary>
    public bool Downgraded => SuperSpeedCapable && Speed < 3;

    public string DeclaredText => SuperSpeedCapable ? "USB 3 (5Gbps 이상)" : SpeedText;

    public string SpeedText => Speed switch
    {
        0 => "USB 1.x (1.5Mbps)",
        1 => "USB 1.x (12Mbps)",
        2 => "USB 2.0 (480Mbps)",
        3 => "USB 3 (5Gbps 이상)",
        _ => "알 수 없는 속도",
    };
}

/// <summary>허브 하나의 포트에 꽂힌 장치들.</summary>
public sealed record UsbHubScan(IReadOnlyList<UsbLinkDevice> Devices);

/// <summary>
/// USB 허브마다 포트에 꽂힌 장치의 연결 속도를 묻는다. 허브 목록은 <c>Win32_USBHub</c> 에서 읽고,
/// 연결 속도는 WMI 가 주지 않아 허브 드라이버에 직접 묻는다.
/// </summary>
public static class UsbLinkProbe
{
    private const uint IoctlConnectionInfoEx = 0x220448, IoctlConnectionInfoExV2 = 0x22045C;
    private const string HubInterface = "{f18a0e88-c30c-11d0-8815-00a0c906bed8}"; // GUID_DEVINTERFACE_USB_HUB

    public static IReadOnlyList<UsbHubScan> Read()
    {
        var list = new List<UsbHubScan>();
        if (!OperatingSystem.IsWindows()) return list;
        try
        {
            using var s = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_USBHub");
            foreach (ManagementObject mo in s.Get().Cast<ManagementObject>())
            using (mo)
            {
                if (mo["PNPDeviceID"] is string id && Hub(id) is { } hub) list.Add(hub);
            }
        }
        catch (Exception e) when (e is ManagementException or UnauthorizedAccessException or COMException) { }
        return list;
    }

    private static UsbHubScan? Hub(string instanceId)
    {
        // A hub's interface path is its instance ID with '#' for '\', under the hub interface class.
        using var h = CreateFileW(@"\\?\" + instanceId.Replace('\\', '#') + "#" + HubInterface,
            0x40000000 /* GENERIC_WRITE */, 2 /* FILE_SHARE_WRITE */, IntPtr.Zero, 3 /* OPEN_EXISTING */, 0, IntPtr.Zero);
        // Win32_USBHub lists other USB devices too; those have no hub interface to open.
        if (h.IsInvalid) return null;
        var devices = new List<UsbLinkDevice>();
        var info = new byte[512];
        // Ports count from 1; the hub refuses the first number past its last port.
        for (uint port = 1; port < 256; port++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(info, port);
            if (!DeviceIoControl(h, IoctlConnectionInfoEx, info, info.Length, info, info.Length, out _, IntPtr.Zero)) break;
            // USB_NODE_CONNECTION_INFORMATION_EX, packed: idVendor at 12, idProduct at 14, Speed at 23,
            // DeviceIsHub at 24, ConnectionStatus at 31 (1 = a device is connected).
            if (BinaryPrimitives.ReadInt32LittleEndian(info.AsSpan(31)) != 1) continue;
            devices.Add(new UsbLinkDevice(BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(12)),
                BinaryPrimitives.ReadUInt16LittleEndian(info.AsSpan(14)), info[24] != 0, info[23], SuperSpeedCapable(h, port)));
        }
        return new UsbHubScan(devices);
    }

    private static bool SuperSpeedCapable(SafeFileHandle h, uint port)
    {
        // USB_NODE_CONNECTION_INFORMATION_EX_V2: ConnectionIndex, Length, SupportedUsbProtocols
        // (asking about 1.1, 2.0 and 3.0), Flags (bit 1 = DeviceIsSuperSpeedCapableOrHigher).
        var v2 = new byte[16];
        BinaryPrimitives.WriteUInt32LittleEndian(v2, port);
        BinaryPrimitives.WriteUInt32LittleEndian(v2.AsSpan(4), 16);
        BinaryPrimitives.WriteUInt32LittleEndian(v2.AsSpan(8), 7);
        return DeviceIoControl(h, IoctlConnectionInfoExV2, v2, 16, v2, 16, out _, IntPtr.Zero) && (v2[12] & 2) != 0;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
        IntPtr sa, uint creation, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code,
        byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);
}
