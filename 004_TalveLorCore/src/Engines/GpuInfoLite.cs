/*
 * Holds a GPU's name, dedicated memory and vendor ID, with memory in binary gigabytes and a vendor
 * label, unknown IDs shown as four-digit hex.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace TalveLor.Core.Engines;

public sealed record GpuInfoLite(string Name, ulong DedicatedVramBytes, uint VendorId)
{
    public double VramGb => DedicatedVramBytes / 1024.0 / 1024 / 1024;
    public string VendorName =>
        VendorId switch { 0x10DE => "NVIDIA", 0x1002 or 0x1022 => "AMD", 0x8086 => "Intel", _ => $"0x{VendorId:X4}" };
}
