/*
 * Holds the three identity bytes from the vendor-data reply. IsPmd checks only the vendor byte,
 * and IsPmd2X also requires the matching product byte.
 */
using System.Buffers.Binary;

namespace TalveLor.Core.Power.Pmd;

public readonly record struct PmdVendorData(
    byte VendorId,
    byte ProductId,
    byte FirmwareVersion)
{
    public const byte ExpectedVendorId = 0xEE;
    public const byte ProductPmd2  = 0x15;   // 21
    public const byte ProductPmd2X = 0x17;   // 23

    public bool IsPmd    => VendorId == ExpectedVendorId;
    public bool IsPmd2X  => IsPmd && ProductId == ProductPmd2X;
}
