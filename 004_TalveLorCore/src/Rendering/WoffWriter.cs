using System.Buffers.Binary;
using System.IO.Compression;

namespace TalveLor.Core.Rendering;

/// <summary>
/// sfnt(TrueType/OpenType) 글꼴을 WOFF 1.0 으로 감싼다 — 표마다 zlib 로 눌러 담고, 눌러서 커지는 표는
/// 그대로 둔다(WOFF 1.0 규격). 메타데이터·개인 영역은 쓰지 않는다.
/// </summary>
public static class WoffWriter
{
    private const int HeaderSize = 44, DirEntrySize = 20;

    public static byte[] FromSfnt(byte[] sfnt)
    {
        ArgumentNullException.ThrowIfNull(sfnt);
        if (sfnt.Length < 12) throw new InvalidDataException("sfnt 머리가 모자랍니다");
        int numTables = BinaryPrimitives.ReadUInt16BigEndian(sfnt.AsSpan(4));
        if (sfnt.Length < 12 + 16 * numTables) throw new InvalidDataException("sfnt 표 목록이 모자랍니다");

        var tables = new List<(uint Tag, uint Checksum, byte[] Orig, byte[] Stored)>(numTables);
        for (int i = 0; i < numTables; i++)
        {
            var rec = sfnt.AsSpan(12 + 16 * i, 16);
            uint tag = BinaryPrimitives.ReadUInt32BigEndian(rec);
            uint checksum = BinaryPrimitives.ReadUInt32BigEndian(rec[4..]);
            int offset = checked((int)BinaryPrimitives.ReadUInt32BigEndian(rec[8..]));
            int length = checked((int)BinaryPrimitives.ReadUInt32BigEndian(rec[12..]));
            if (offset < 0 || length < 0 || offset + length > sfnt.Length)
                throw new InvalidDataException("sfnt 표가 파일 밖을 가리킵니다");
            byte[] orig = sfnt.AsSpan(offset, length).ToArray();
            byte[] packed = Zlib(orig);
            tables.Add((tag, checksum, orig, packed.Length < orig.Length ? packed : orig));
        }
        // The directory must be sorted by tag (WOFF 1.0 §5).
        tables.Sort((a, b) => a.Tag.CompareTo(b.Tag));

        long sfntSize = 12 + 16L * numTables + tables.Sum(t => Pad4(t.Orig.Length));
        long total = HeaderSize + (long)DirEntrySize * numTables + tables.Sum(t => Pad4(t.Stored.Length));
        var woff = new byte[checked((int)total)];
        var h = woff.AsSpan();
        BinaryPrimitives.WriteUInt32BigEndian(h, 0x774F4646);                       // 'wOFF'
        BinaryPrimitives.WriteUInt32BigEndian(h[4..], BinaryPrimitives.ReadUInt32BigEndian(sfnt)); // flavor
        BinaryPrimitives.WriteUInt32BigEndian(h[8..], (uint)total);
        BinaryPrimitives.WriteUInt16BigEndian(h[12..], (ushort)numTables);
        BinaryPrimitives.WriteUInt32BigEndian(h[16..], (uint)sfntSize);
        BinaryPrimitives.WriteUInt16BigEndian(h[20..], 1);                          // font version 1.0
        // metaOffset/Length/OrigLength and privOffset/Length stay 0.

        int dataAt = HeaderSize + DirEntrySize * numTables;
        for (int i = 0; i < tables.Count; i++)
        {
            var (tag, checksum, orig, stored) = tables[i];
            var e = h.Slice(HeaderSize + DirEntrySize * i, DirEntrySize);
            BinaryPrimitives.WriteUInt32BigEndian(e, tag);
            BinaryPrimitives.WriteUInt32BigEndian(e[4..], (uint)dataAt);
            BinaryPrimitives.WriteUInt32BigEndian(e[8..], (uint)stored.Length);
            BinaryPrimitives.WriteUInt32BigEndian(e[12..], (uint)orig.Length);
            BinaryPrimitives.WriteUInt32BigEndian(e[16..], checksum);
            stored.CopyTo(woff, dataAt);
            dataAt += Pad4(stored.Length);
        }
        return woff;
    }

    private static int Pad4(int n) => (n + 3) & ~3;

    private static byte[] Zlib(byte[] data)
    {
        using var ms = new MemoryStream();
        using (var z = new ZLibStream(ms, CompressionLevel.SmallestSize, leaveOpen: true)) z.Write(data);
        return ms.ToArray();
    }
}
