using System.Buffers.Binary;

namespace TalveLor.Core.Crash;

public static partial class DumpReader
{
    /// <summary>
    /// The 32-bit header keeps the bugcheck code at 0x28 and its four 4-byte parameters from 0x2C.
    /// </summary>
    private const int OffBugCheck32 = 0x28, OffP1Of32 = 0x2C;

    /// <summary>커널 덤프 한 개의 헤더. 커널 덤프가 아니거나 잘렸거나 읽지 못하면 null.</summary>
    public static CrashDump? Read(string path)
    {
        var head = new byte[HeaderBytes];
        int got;
        DateTime at;
        try
        {
            using (var f = File.OpenRead(path))
                got = f.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
            at = File.GetLastWriteTime(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }

        uint U32(int off) => BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(off));
        ulong U64(int off) => BinaryPrimitives.ReadUInt64LittleEndian(head.AsSpan(off));
        if (got < 8 || U32(0) != SigPage) return null;

        // A header cut short before its last parameter is not a dump that can be read.
        return U32(4) switch
        {
            Valid64 when got >= OffP1 + 32 => new CrashDump(path, at, U32(OffBugCheck),
                U64(OffP1), U64(OffP1 + 8), U64(OffP1 + 16), U64(OffP1 + 24)),
            Valid32 when got >= OffP1Of32 + 16 => new CrashDump(path, at, U32(OffBugCheck32),
                U32(OffP1Of32), U32(OffP1Of32 + 4), U32(OffP1Of32 + 8), U32(OffP1Of32 + 12)),
            _ => null,
        };
    }
}
