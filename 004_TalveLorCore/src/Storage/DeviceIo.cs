using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;

namespace TalveLor.Core.Storage;

/// <summary>
/// 장치에 직접 묻는 창구 — kernel32 의 CreateFile·DeviceIoControl·CloseHandle 과 버퍼 도우미.
/// 윈도우가 아니면 장치를 열지 않는다(0 을 돌려준다).
/// </summary>
public static class DeviceIo
{
    /// <summary>IOCTL_STORAGE_QUERY_PROPERTY — NVMe 식별·로그 조회가 이것을 탄다.</summary>
    public const uint IoctlStorageQueryProperty = 0x2D1400;

    const uint GenericRead = 0x80000000, GenericWrite = 0x40000000;
    const uint ShareReadWrite = 3, OpenExisting = 3;
    // STORAGE_PROPERTY_QUERY head (PropertyId, QueryType) + STORAGE_PROTOCOL_SPECIFIC_DATA (40 bytes).
    const int QueryHead = 8, ProtocolData = 40;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern nint CreateFileW(string path, uint access, uint share,
        nint sec, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool CloseHandle(nint h);

    /// <summary>DeviceIoControl 그대로. 실패하면 false.</summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool DeviceIoControl(nint h, uint code, byte[]? input, int inputSize,
        byte[]? output, int outputSize, out int returned, nint overlapped);

    /// <summary><c>\\.\PhysicalDrive{n}</c> 를 읽기·쓰기 권한으로 연다(SMART 명령에 필요). 열지 못하면 0.</summary>
    public static nint Open(int driveIndex) =>
        Open($@"\\.\PhysicalDrive{driveIndex}", GenericRead | GenericWrite);

    /// <summary>장치 경로를 연다. 실패하거나 윈도우가 아니면 0.</summary>
    internal static nint Open(string path, uint access)
    {
        if (!OperatingSystem.IsWindows()) return 0;
        var h = CreateFileW(path, access, ShareReadWrite, 0, OpenExisting, 0, 0);
        // INVALID_HANDLE_VALUE (-1) is turned into 0, the one failure value callers check.
        return h == -1 ? 0 : h;
    }

    public static void Close(nint h)
    {
        if (h != 0 && h != -1) CloseHandle(h);
    }

    /// <summary>
    /// NVMe 조회 버퍼(STORAGE_PROPERTY_QUERY + STORAGE_PROTOCOL_SPECIFIC_DATA + 데이터 칸).
    /// <paramref name="dataType"/> 1 = 식별(값 = CNS, 보조값 = NSID), 2 = 로그 페이지(값 = 페이지 번호).
    /// </summary>
    public static byte[] NvmeQuery(uint dataType, uint value, uint subValue, int dataLength)
    {
        var q = new byte[QueryHead + ProtocolData + dataLength];
        // Identify goes to the adapter (StorageAdapterProtocolSpecificProperty = 49), log pages to
        // the device (StorageDeviceProtocolSpecificProperty = 50), as Microsoft's NVMe samples do.
        BinaryPrimitives.WriteUInt32LittleEndian(q.AsSpan(0), dataType == 1 ? 49u : 50u);
        var p = q.AsSpan(QueryHead);
        BinaryPrimitives.WriteUInt32LittleEndian(p, 3);                        // ProtocolTypeNvme
        BinaryPrimitives.WriteUInt32LittleEndian(p[4..], dataType);
        BinaryPrimitives.WriteUInt32LittleEndian(p[8..], value);
        BinaryPrimitives.WriteUInt32LittleEndian(p[12..], subValue);
        BinaryPrimitives.WriteUInt32LittleEndian(p[16..], ProtocolData);       // ProtocolDataOffset
        BinaryPrimitives.WriteInt32LittleEndian(p[20..], dataLength);          // ProtocolDataLength
        return q;
    }

    /// <summary>
    /// 응답(STORAGE_PROTOCOL_DATA_DESCRIPTOR)에서 데이터 칸을 꺼낸다. 최대 <paramref name="size"/> 바이트,
    /// 모양이 맞지 않으면 빈 칸.
    /// </summary>
    public static ReadOnlySpan<byte> NvmePayload(byte[] reply, int returned, int size)
    {
        if (returned < QueryHead + ProtocolData || returned > reply.Length) return [];
        // The descriptor is Version and Size (8 bytes) followed by the protocol data, whose
        // offset counts from the start of that protocol data.
        int offset = QueryHead + BinaryPrimitives.ReadInt32LittleEndian(reply.AsSpan(QueryHead + 16));
        int length = Math.Min(BinaryPrimitives.ReadInt32LittleEndian(reply.AsSpan(QueryHead + 20)), size);
        if (offset < QueryHead + ProtocolData || length <= 0 || offset > returned - length) return [];
        return reply.AsSpan(offset, length);
    }

    /// <summary>고정 길이 ASCII 칸 — 인쇄 가능한 글자만 남기고 앞뒤 공백을 뗀다. 범위 밖이면 "".</summary>
    public static string Ascii(ReadOnlySpan<byte> d, int offset, int length)
    {
        if (offset < 0 || length < 0 || offset > d.Length - length) return "";
        var sb = new StringBuilder(length);
        foreach (var b in d.Slice(offset, length))
            if (b is >= 32 and < 127) sb.Append((char)b);
        return sb.ToString().Trim();
    }

    /// <summary>바이트 칸의 소문자 16진 문자열. 전부 0 이거나 범위 밖이면 null.</summary>
    public static string? HexOrNull(ReadOnlySpan<byte> d, int offset, int length) =>
        offset >= 0 && length > 0 && offset <= d.Length - length
        && d.Slice(offset, length).ContainsAnyExcept((byte)0)
            ? Convert.ToHexStringLower(d.Slice(offset, length)) : null;

    /// <summary>32비트 값을 리틀 엔디언으로 적는다.</summary>
    public static void Write32(byte[] buf, int offset, uint value) =>
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(offset), value);
}
