using System.Runtime.InteropServices;

namespace TalveLor.Core;

/// <summary>
/// 장치와 상위 장치의 PCI 위치.
/// </summary>
/// <param name="Self">자신의 위치. 알려지지 않으면 비어 있다.</param>
/// <param name="Parent">상위 장치의 PCI 위치. 알려지지 않으면 비어 있다.</param>
public sealed record DevicePlace(PciAddress? Self, PciAddress? Parent);

/// <summary>
/// 장치 인스턴스로 PCI 버스 위치를 조회한다.
/// </summary>
public static class DeviceLocation
{
    private const uint CM_DRP_BUSNUMBER = 0x00000016;
    private const uint CM_DRP_ADDRESS = 0x0000001D;

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_Registry_PropertyW(
        uint devInst, uint property, out uint regDataType, IntPtr buffer, ref uint length, uint flags);

    /// <summary>지정한 장치와 상위 장치의 PCI 위치를 조회한다. 알 수 없는 쪽은 비어 있다.</summary>
    public static DevicePlace For(string instanceId)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(instanceId))
            return new DevicePlace(null, null);

        try
        {
            // A nonzero CONFIGRET means the instance ID was not found, so both positions stay
            // unknown.
            if (CM_Locate_DevNodeW(out var node, instanceId, 0) != 0)
                return new DevicePlace(null, null);

            var self = AddressOf(node);

            PciAddress? parent = null;
            // If there is no parent, or the parent has no bus number or address, Parent stays null
            // while Self may still be set.
            if (CM_Get_Parent(out var parentNode, node, 0) == 0)
                parent = AddressOf(parentNode);

            return new DevicePlace(self, parent);
        }
        catch (EntryPointNotFoundException)
        {
            return new DevicePlace(null, null);
        }
        catch (DllNotFoundException)
        {
            return new DevicePlace(null, null);
        }
    }

    /// <summary>버스 번호와 장치·기능 번호로부터 PCI 위치를 만든다.</summary>
    private static PciAddress? AddressOf(uint devInst)
    {
        var bus = Dword(devInst, CM_DRP_BUSNUMBER);
        var address = Dword(devInst, CM_DRP_ADDRESS);
        if (bus is null || address is null)
            return null;

        return new PciAddress(
            (int)bus.Value,
            (int)(address.Value >> 16) & 0xFFFF,
            (int)(address.Value & 0xFFFF));
    }

    private static uint? Dword(uint devInst, uint property)
    {
        // Only 4-byte values are read; a property that fails to fit or is absent yields null.
        uint len = 4;
        var buffer = Marshal.AllocHGlobal(4);
        try
        {
            if (CM_Get_DevNode_Registry_PropertyW(devInst, property, out _, buffer, ref len, 0) != 0)
                return null;
            return (uint)Marshal.ReadInt32(buffer);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
