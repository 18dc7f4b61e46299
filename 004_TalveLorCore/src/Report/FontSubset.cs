/*
 * Builds a smaller TrueType font that holds only the glyphs needed for a given set of code points,
 * plus glyph 0 and every component glyph those glyphs reference, and renames the font to a family
 * chosen by the caller. Subset parses the sfnt table directory and reads the character map, loca
 * and metrics of the input. It then computes the glyph closure and renumbers the kept glyphs in
 * ascending old-ID order, and rebuilds glyf, loca, hmtx, cmap, name, post and an optional gvar
 * around that one old-to-new mapping. The helpers below share no state: each one reads the input
 * bytes or the lists Subset passes in and returns fresh arrays. Subset writes the header, the
 * sorted table directory and the 4-byte-padded tables, and patches the head checksum adjustment
 * last, once every other byte is final.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace TalveLor.Core.Report;

public static class FontSubset
{
    /// <summary>
    /// Returns a complete font file as a new array and leaves ttf unchanged, since every rebuilt
    /// table is a copy. The input must use glyf/loca outlines, and each malformed structure that is
    /// checked raises InvalidDataException instead of producing partial output. Code points missing
    /// from the font's cmap are dropped without error, so an empty or wholly unmapped set yields a
    /// font whose only glyph is glyph 0.
    /// </summary>
    public static byte[] Subset(byte[] ttf, IEnumerable<int> codepoints, string familyName)
    {
        if (ttf == null) throw new ArgumentNullException(nameof(ttf));
        if (codepoints == null) throw new ArgumentNullException(nameof(codepoints));
        if (familyName == null) throw new ArgumentNullException(nameof(familyName));

        // Duplicates are removed here so that each code point produces one cmap mapping later;
        // BuildNewCmap reuses this list.
        var cps = codepoints.Distinct().ToList();

        // The offset table is 12 bytes, the table count sits at bytes 4–5 and each directory
        // record is 16 bytes, so a font with 10 tables needs at least 12 + 160 = 172 bytes.
        if (ttf.Length < 12) throw new InvalidDataException("sfnt header too short");
        var sfntVer = BinaryPrimitives.ReadUInt32BigEndian(ttf.AsSpan(0, 4));
        // Only the 0x00010000 sfnt version with TrueType outlines is accepted, so other outline
        // flavours are rejected before any table is read.
        if (sfntVer != 0x00010000) throw new InvalidDataException("Invalid sfntVersion");
        var numTables = BinaryPrimitives.ReadUInt16BigEndian(ttf.AsSpan(4, 2));
        if (ttf.Length < 12 + numTables * 16) throw new InvalidDataException("Table directory too short");

        // Maps each 4-byte tag to its offset and length; if a tag repeats, its last record wins.
        var tables = new Dictionary<string, (int off, int len)>();
        for (int i = 0; i < numTables; i++)
        {
            int p = 12 + i * 16;
            string tag = Encoding.ASCII.GetString(ttf, p, 4);
            uint off = BinaryPrimitives.ReadUInt32BigEndian(ttf.AsSpan(p + 8, 4));
            uint len = BinaryPrimitives.ReadUInt32BigEndian(ttf.AsSpan(p + 12, 4));
            // The sum is done in long so that a huge offset plus length cannot wrap before the
            // comparison.
            if ((long)off + len > ttf.Length) throw new InvalidDataException("Table out of bounds");
            tables[tag] = ((int)off, (int)len);
        }

        // Required tables
        string[] required = new[] { "head", "hhea", "maxp", "hmtx", "cmap", "loca", "glyf", "post", "name" };
        // Subset reads from every one of these tables, so a missing one is reported here instead
        // of failing at a dictionary lookup later.
        foreach (var t in required)
            if (!tables.ContainsKey(t)) throw new InvalidDataException($"Missing required table: {t}");

        // Preserved tables (kept as-is)
        string[] preserveTags = new[] { "OS/2", "fvar", "STAT", "avar", "cvt ", "fpgm", "prep", "gasp" };
        // These tables are copied byte for byte into the output. Tables that are in neither list
        // and are not gvar are left out of the result.
        var passthrough = new Dictionary<string, byte[]>();
        foreach (var t in preserveTags)
            if (tables.ContainsKey(t))
            {
                var (o, l) = tables[t];
                passthrough[t] = ttf.AsSpan(o, l).ToArray();
            }

        // Parse cmap to get mapping cp → old_glyph_id
        var (cmapOff, cmapLen) = tables["cmap"];
        // ReadCmap returns only the code points that map to a nonzero glyph.
        var cmapMap = ReadCmap(ttf.AsSpan(cmapOff, cmapLen));

        // head for indexToLocFormat
        var (headOff, headLen) = tables["head"];

        // maxp numGlyphs
        var (maxpOff, maxpLen) = tables["maxp"];
        // numGlyphs sits at byte 4 of maxp. It sets the length of the loca array and limits which
        // cmap glyph IDs are accepted.
        ushort numGlyphs = BinaryPrimitives.ReadUInt16BigEndian(ttf.AsSpan(maxpOff + 4, 2));

        // Parse loca and glyf for glyph subsetting
        var (locaOff, locaLen) = tables["loca"];
        var (glyfOff, glyfLen) = tables["glyf"];
        var (hheaOff, hheaLen) = tables["hhea"];
        var (hmtxOff, hmtxLen) = tables["hmtx"];

        // Read loca format from head
        short indexToLocFormat = BinaryPrimitives.ReadInt16BigEndian(ttf.AsSpan(headOff + 50, 2));

        // Read loca values
        var locaValues = ReadLoca(ttf, locaOff, locaLen, indexToLocFormat, numGlyphs);
        // ReadLoca returns numGlyphs + 1 offsets into glyf, and a long-format value at or above
        // 2^31 turns negative after the int cast, which this first check catches. The loop then
        // requires the offsets to be non-decreasing and within glyf, so every glyph slice taken
        // from glyfSpan later is in range.
        if (locaValues[0] < 0) throw new InvalidDataException("loca offset out of bounds");
        for (int i = 0; i < numGlyphs; i++)
        {
            if (locaValues[i + 1] < locaValues[i] || locaValues[i + 1] > glyfLen)
                throw new InvalidDataException("loca offset out of bounds");
        }

        // Glyph closure: components + .notdef (glyph 0)
        var glyfSpan = ttf.AsSpan(glyfOff, glyfLen);
        var keepSet = new SortedSet<int> { 0 }; // .notdef always first

        // For each requested code point, the mapped glyph is added, and for composites its
        // components are added recursively. Because keepSet is sorted, the new glyph order follows
        // the old glyph IDs, so glyph 0 stays glyph 0.
        foreach (var cp in cps)
        {
            // Glyph 0 is already in the set, and IDs at or beyond numGlyphs have no loca entry, so
            // both are skipped.
            if (cmapMap.TryGetValue(cp, out int gid) && gid != 0 && gid < numGlyphs)
                AddCompositeDependencies(glyfSpan, locaValues, gid, keepSet);
        }

        // Build old→new glyph mapping
        var oldToNew = new Dictionary<int, int>();
        // newOrder[new] gives the old ID and oldToNew gives the reverse. For example, keepSet {0,
        // 3, 7, 12} gives 0→0, 3→1, 7→2, 12→3. Every table rebuilt below uses this pair.
        var newOrder = new List<int>();
        foreach (var gid in keepSet)
        {
            oldToNew[gid] = newOrder.Count;
            newOrder.Add(gid);
        }
        int newCount = newOrder.Count;

        // Rebuild glyf and loca
        var newGlyfBuf = new List<byte>();
        // newLoca holds newCount + 1 byte offsets in long form. Entry i + 1 minus entry i is glyph
        // i's padded length, and an empty glyph gets two equal adjacent entries.
        var newLoca = new uint[newCount + 1];
        newLoca[0] = 0;

        for (int i = 0; i < newCount; i++)
        {
            int oldGid = newOrder[i];
            int gOff = locaValues[oldGid];
            int gLen = locaValues[oldGid + 1] - gOff;

            // A zero-length glyph, such as one with no outline, contributes no bytes but still
            // gets a loca entry.
            if (gLen > 0)
            {
                var glyphBytes = glyfSpan.Slice(gOff, gLen).ToArray();
                // Composite glyphs name their components by old glyph ID, so those IDs are
                // rewritten to new IDs before the bytes are stored.
                if (IsComposite(glyphBytes))
                    glyphBytes = RewriteComposite(glyphBytes, oldToNew);
                newGlyfBuf.AddRange(glyphBytes);
            }

            // Pad to 4-byte alignment
            int pos = newGlyfBuf.Count;
            // pos 5 gives pad (4 - 1) % 4 = 3, and pos 8 gives (4 - 0) % 4 = 0, so the outer % 4
            // leaves data that is already aligned without padding.
            int pad = (4 - pos % 4) % 4;
            for (int p = 0; p < pad; p++) newGlyfBuf.Add(0);

            newLoca[i + 1] = (uint)newGlyfBuf.Count;
        }

        var newGlyf = newGlyfBuf.ToArray();

        // Build new loca table — indexToLocFormat=1 (long)
        var newLocaBytes = new byte[(newCount + 1) * 4];
        // The output loca is always written as 32-bit byte offsets, which is why head is switched
        // to format 1 below.
        for (int i = 0; i <= newCount; i++)
            BinaryPrimitives.WriteUInt32BigEndian(newLocaBytes.AsSpan(i * 4, 4), newLoca[i]);

        // Build new head — set indexToLocFormat=1
        var newHead = ttf.AsSpan(headOff, headLen).ToArray();
        // Byte 50 of head is indexToLocFormat and bytes 8–11 are checkSumAdjustment. The
        // adjustment is zeroed so that both the head directory checksum and the whole-file sum are
        // computed with it at zero; it is patched at the end.
        BinaryPrimitives.WriteInt16BigEndian(newHead.AsSpan(50, 2), 1); // long format
        BinaryPrimitives.WriteUInt32BigEndian(newHead.AsSpan(8, 4), 0); // checkSumAdj

        // Build new hhea+hmtx
        ushort numLMetrics = BinaryPrimitives.ReadUInt16BigEndian(ttf.AsSpan(hheaOff + 34, 2));

        // Build new hhea (update numLMetrics)
        var newHhea = ttf.AsSpan(hheaOff, hheaLen).ToArray();
        // Byte 34 of hhea is numberOfHMetrics. Every kept glyph gets a full advance-width/bearing
        // pair below, so the count equals newCount and no trailing bearing-only array is written.
        BinaryPrimitives.WriteUInt16BigEndian(newHhea.AsSpan(34, 2), (ushort)newCount);

        // Build new maxp
        var newMaxp = ttf.AsSpan(maxpOff, maxpLen).ToArray();
        // numGlyphs at byte 4 of maxp becomes the kept count; the other maxp fields are copied
        // unchanged from the input font.
        BinaryPrimitives.WriteUInt16BigEndian(newMaxp.AsSpan(4, 2), (ushort)newCount);

        // Build new hmtx (include all metrics, including fill)
        var newHmtxBuf = new List<byte>();
        for (int i = 0; i < newCount; i++)
        {
            int oldGid = newOrder[i];
            ushort advanceWidth;
            short leftSideBearing;

            // Glyphs below the input's numberOfHMetrics have a 4-byte record. Later glyphs reuse
            // the last record's advance width and have only a 2-byte bearing in the array after
            // the records. For numberOfHMetrics 3 and old glyph 5, the advance comes from offset 8
            // and the bearing from 3 * 4 + (5 - 3) * 2 = 16.
            if (oldGid < numLMetrics)
            {
                int recOff = hmtxOff + oldGid * 4;
                advanceWidth = BinaryPrimitives.ReadUInt16BigEndian(ttf.AsSpan(recOff, 2));
                leftSideBearing = BinaryPrimitives.ReadInt16BigEndian(ttf.AsSpan(recOff + 2, 2));
            }
            else
            {
                // Fill glyph — use last advance width
                int lastRecOff = hmtxOff + (numLMetrics - 1) * 4;
                advanceWidth = BinaryPrimitives.ReadUInt16BigEndian(ttf.AsSpan(lastRecOff, 2));
                int lsbOff = hmtxOff + numLMetrics * 4 + (oldGid - numLMetrics) * 2;
                leftSideBearing = BinaryPrimitives.ReadInt16BigEndian(ttf.AsSpan(lsbOff, 2));
            }

            U16(newHmtxBuf, advanceWidth);
            // Masking to 16 bits writes the signed bearing as its two's-complement pattern, so -20
            // becomes 0xFFEC.
            U16(newHmtxBuf, (ushort)(leftSideBearing & 0xFFFF));
        }
        var newHmtx = newHmtxBuf.ToArray();

        // Build new cmap
        var newCmap = BuildNewCmap(cps, cmapMap, oldToNew);

        // Build new gvar subset if present
        byte[]? newGvar = null;
        // gvar is rebuilt only when the input has one, so that its per-glyph variation data
        // follows the renumbered glyphs.
        if (tables.ContainsKey("gvar"))
        {
            var (gvarOff, gvarLen) = tables["gvar"];
            newGvar = BuildNewGvar(ttf, gvarOff, gvarLen, newOrder, newCount);
        }

        // Build new post (version 3)
        var (postOff, postLen) = tables["post"];
        // post version 3.0 keeps just the 32-byte header and drops glyph names, so no name list
        // has to be renumbered. The input must have at least that header.
        if (postLen < 32) throw new InvalidDataException("post table too short");
        var newPost = new byte[32];
        Array.Copy(ttf, postOff, newPost, 0, 32);
        BinaryPrimitives.WriteUInt32BigEndian(newPost.AsSpan(0, 4), 0x00030000);

        // Rebuild name table family entries
        var newName = BuildNewName(ttf, tables["name"].off, tables["name"].len, familyName);

        // Assemble all tables
        var finalTables = new Dictionary<string, byte[]>();
        // The required tables come from the rebuilt arrays, and the passthrough and gvar entries
        // are added after them. The preserved tags do not overlap the required ones, so no rebuilt
        // table is overwritten.
        finalTables["head"] = newHead;
        finalTables["hhea"] = newHhea;
        finalTables["maxp"] = newMaxp;
        finalTables["hmtx"] = newHmtx;
        finalTables["cmap"] = newCmap;
        finalTables["loca"] = newLocaBytes;
        finalTables["glyf"] = newGlyf;
        finalTables["post"] = newPost;
        finalTables["name"] = newName;

        foreach (var kv in passthrough)
            finalTables[kv.Key] = kv.Value;

        if (newGvar != null)
            finalTables["gvar"] = newGvar;

        // Sort tags alphabetically (C# ordinal)
        var sortedTags = finalTables.Keys.OrderBy(t => t, StringComparer.Ordinal).ToList();
        int textSize = sortedTags.Count;
        // The directory must be sorted by tag for binary search, and the header fields follow from
        // the table count. With 12 tables, entrySelector is 3 because 8 is the largest power of
        // two not above 12, searchRange is 16 * 8 = 128 and rangeShift is 12 * 16 - 128 = 64.
        int entrySelector = 0;
        while ((1 << (entrySelector + 1)) <= textSize) entrySelector++;
        int searchRange = 16 * (1 << entrySelector);
        int rangeShift = textSize * 16 - searchRange;

        var outFull = new byte[12];
        BinaryPrimitives.WriteUInt32BigEndian(outFull.AsSpan(0, 4), 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(outFull.AsSpan(4, 2), (ushort)textSize);
        BinaryPrimitives.WriteUInt16BigEndian(outFull.AsSpan(6, 2), (ushort)searchRange);
        BinaryPrimitives.WriteUInt16BigEndian(outFull.AsSpan(8, 2), (ushort)entrySelector);
        BinaryPrimitives.WriteUInt16BigEndian(outFull.AsSpan(10, 2), (ushort)rangeShift);

        var dir = new List<byte>();
        // Table data starts right after the 12-byte header and the 16-byte-per-table directory.
        // offset then grows by each padded length, so every table begins on a 4-byte boundary.
        int offset = 12 + textSize * 16;
        var tableBytes = new List<byte[]>();
        var tableOffsets = new List<int>();

        foreach (var tag in sortedTags)
        {
            var data = finalTables[tag];
            tableOffsets.Add(offset);

            // Pad to 4-byte alignment
            var padded = new byte[(data.Length + 3) / 4 * 4];
            // padded is zero-filled past data.Length, so 45 bytes become 48. The checksum uses the
            // padded copy, while the directory records the true, unpadded length.
            Array.Copy(data, padded, data.Length);
            tableBytes.Add(padded);
            offset += padded.Length;

            // 16-byte directory entry
            var entry = new byte[16];
            Array.Copy(Encoding.ASCII.GetBytes(tag), 0, entry, 0, 4);
            uint checksum = CalculateChecksum(padded);
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(4, 4), checksum);
            // offset has already been advanced, so subtracting the padded length gives this
            // table's start.
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(8, 4), (uint)(offset - padded.Length));
            BinaryPrimitives.WriteUInt32BigEndian(entry.AsSpan(12, 4), (uint)data.Length);
            dir.AddRange(entry);
        }

        // Assemble final TTF
        var result = new List<byte>();
        result.AddRange(outFull);
        result.AddRange(dir);
        foreach (var tb in tableBytes)
            result.AddRange(tb);

        var finalTtf = result.ToArray();

        // Fix head checkSumAdjustment
        int newHeadOff = tableOffsets[sortedTags.IndexOf("head")];
        uint totalCs = CalculateChecksum(finalTtf);
        uint magic = 0xB1B0AFBA;
        // The adjustment is the TrueType constant minus the checksum of the whole file with the
        // field at zero, so the file's total sum then equals that constant. uint arithmetic wraps
        // here, which the checksum relies on.
        uint adj = magic - totalCs;
        BinaryPrimitives.WriteUInt32BigEndian(finalTtf.AsSpan(newHeadOff + 8, 4), adj);

        return finalTtf;
    }

    // ─── Helpers ────────────────────────────────────────────────────────────

    static void U16(List<byte> b, int v) { b.Add((byte)(v >> 8)); b.Add((byte)v); }
    /// <summary>
    /// Appends v as four big-endian bytes. U16 above does the same with the low two bytes of an
    /// int, which is how negative deltas and bearings end up stored as unsigned patterns.
    /// </summary>
    static void U32(List<byte> b, uint v) { b.Add((byte)(v >> 24)); b.Add((byte)(v >> 16)); b.Add((byte)(v >> 8)); b.Add((byte)v); }

    /// <summary>
    /// Parse cmap table, returning codepoint → glyph_id mapping.
    /// Prefers Windows Unicode full (format 12), then Windows Unicode BMP (format 4),
    /// then the first Unicode subtable in format 4 or 12.
    /// </summary>
    static Dictionary<int, int> ReadCmap(ReadOnlySpan<byte> cmapSpan)
    {
        if (cmapSpan.Length < 4) throw new InvalidDataException("cmap too short");
        // nSub encoding records of 8 bytes each follow the 4-byte header: platform, encoding, and
        // a 32-bit offset from the start of cmap.
        ushort nSub = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[2..]);
        if (cmapSpan.Length < 4 + nSub * 8) throw new InvalidDataException("cmap subtable list too short");

        // chosenOffset stays null until a pass finds a matching record, so each later pass runs
        // only when every earlier pass found nothing. Within a pass, the first match in record
        // order wins.
        int? chosenOffset = null;
        int chosenFormat = 0;

        // Priority: platformID=3, encodingID=10 (Win Unicode full) format 12
        for (int i = 0; i < nSub; i++)
        {
            int p = 4 + i * 8;
            ushort platform = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[p..]);
            ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(p + 2)..]);
            uint off = BinaryPrimitives.ReadUInt32BigEndian(cmapSpan[(p + 4)..]);

            if (platform == 3 && encoding == 10 && cmapSpan.Length >= (int)(4u + off + 2u))
            {
                // The first two bytes of every subtable are its format number, which is checked
                // before the subtable is chosen.
                ushort fmt = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(int)off..]);
                if (fmt == 12) { chosenOffset = (int)off; chosenFormat = 12; break; }
            }
        }

        // Priority: platformID=3, encodingID=1 (Win BMP) format 4
        if (chosenOffset == null)
        {
            for (int i = 0; i < nSub; i++)
            {
                int p = 4 + i * 8;
                ushort platform = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[p..]);
                ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(p + 2)..]);
                uint off = BinaryPrimitives.ReadUInt32BigEndian(cmapSpan[(p + 4)..]);

                if (platform == 3 && encoding == 1 && cmapSpan.Length >= (int)(4u + off + 2u))
                {
                    ushort fmt = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(int)off..]);
                    if (fmt == 4) { chosenOffset = (int)off; chosenFormat = 4; break; }
                }
            }
        }

        // Priority: platformID=0 (Unicode) format 4 or 12
        if (chosenOffset == null)
        {
            for (int i = 0; i < nSub; i++)
            {
                int p = 4 + i * 8;
                ushort platform = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[p..]);
                uint off = BinaryPrimitives.ReadUInt32BigEndian(cmapSpan[(p + 4)..]);

                if (platform == 0 && cmapSpan.Length >= (int)(4u + off + 2u))
                {
                    ushort fmt = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(int)off..]);
                    // Unicode-platform subtables are accepted in either format, and the first one
                    // in record order is taken whatever its encoding ID.
                    if (fmt == 12 || fmt == 4)
                    {
                        chosenOffset = (int)off;
                        chosenFormat = fmt;
                        break;
                    }
                }
            }
        }

        if (chosenOffset == null)
            throw new InvalidDataException("No suitable cmap subtable found");

        var map = new Dictionary<int, int>();
        if (chosenFormat == 4)
            ReadCmapFormat4(cmapSpan, chosenOffset.Value, map);
        else
            ReadCmapFormat12(cmapSpan, chosenOffset.Value, map);

        return map;
    }

    /// <summary>
    /// Fills map from a segment-based subtable. Each segment covers startCode..endCode and maps its
    /// codes either by adding idDelta modulo 65536 or through a glyph-ID array reached by
    /// idRangeOffset. Codes that map to glyph 0 are left out.
    /// </summary>
    static void ReadCmapFormat4(ReadOnlySpan<byte> cmapSpan, int offset, Dictionary<int, int> map)
    {
        if (cmapSpan.Length < offset + 14) throw new InvalidDataException("cmap format 4 too short");

        ushort segCountX2 = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(offset + 6)..]);
        int segCount = segCountX2 / 2;

        int endOffset = offset + 14;
        int startOffset = endOffset + segCount * 2;
        int deltaOffset = startOffset + segCount * 2;
        int rangeOffset = deltaOffset + segCount * 2;

        for (int i = 0; i < segCount; i++)
        {
            ushort endCode = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(endOffset + i * 2)..]);
            // Any segment ending at 0xFFFF is skipped whole, which includes the closing segment
            // the format requires.
            if (endCode == 0xFFFF) continue;

            ushort startCode = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(startOffset + i * 2)..]);
            short idDelta = BinaryPrimitives.ReadInt16BigEndian(cmapSpan[(deltaOffset + i * 2)..]);
            ushort idRangeOffset = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[(rangeOffset + i * 2)..]);

            for (int c = startCode; c <= endCode; c++)
            {
                if (c == 0xFFFF) continue;

                int gid;
                if (idRangeOffset == 0)
                {
                    // For example, c = 0x41 with idDelta -64 gives (65 - 64) & 0xFFFF = 1. The
                    // mask makes the addition wrap modulo 65536.
                    gid = (c + idDelta) & 0xFFFF;
                }
                else
                {
                    int glyphIdAddr = rangeOffset + i * 2 + idRangeOffset + 2 * (c - startCode);
                    // An address past the end of the table gives no mapping for that code instead
                    // of an exception.
                    if (glyphIdAddr + 2 > cmapSpan.Length) continue;
                    ushort glyphIdValue = BinaryPrimitives.ReadUInt16BigEndian(cmapSpan[glyphIdAddr..]);
                    // A zero entry in the glyph-ID array means the missing glyph. Any other entry
                    // also gets idDelta added modulo 65536.
                    if (glyphIdValue == 0) gid = 0;
                    else gid = (glyphIdValue + idDelta) & 0xFFFF;
                }

                if (gid != 0) map[c] = gid;
            }
        }
    }

    /// <summary>
    /// Fills map from a group-based subtable. Each 12-byte group maps startChar..endChar to
    /// consecutive glyphs starting at startGlyph, so 0x41–0x43 with startGlyph 5 gives 5, 6, 7.
    /// </summary>
    static void ReadCmapFormat12(ReadOnlySpan<byte> cmapSpan, int offset, Dictionary<int, int> map)
    {
        if (cmapSpan.Length < offset + 16) throw new InvalidDataException("cmap format 12 too short");

        uint nGroups = BinaryPrimitives.ReadUInt32BigEndian(cmapSpan[(offset + 12)..]);

        int groupsOffset = offset + 16;
        uint nextChar = 0;
        for (uint i = 0; i < nGroups; i++)
        {
            // Computed in long so that a huge nGroups cannot overflow the position. The loop stops
            // at the first group that does not fit in the table.
            long gBaseLong = groupsOffset + (long)i * 12;
            if (gBaseLong + 12 > cmapSpan.Length) break;
            int gBase = (int)gBaseLong;

            uint startChar = BinaryPrimitives.ReadUInt32BigEndian(cmapSpan[gBase..]);
            uint endChar = BinaryPrimitives.ReadUInt32BigEndian(cmapSpan[(gBase + 4)..]);
            uint startGlyph = BinaryPrimitives.ReadUInt32BigEndian(cmapSpan[(gBase + 8)..]);

            // Groups are sorted and non-overlapping, within the Unicode range
            if (startChar < nextChar || startChar > endChar || startChar > 0x10FFFF) continue;
            // The line above skips groups that go backwards, overlap an earlier group, are
            // inverted or start beyond U+10FFFF. A group that runs past U+10FFFF is cut there, and
            // nextChar records where the next group may start.
            if (endChar > 0x10FFFF) endChar = 0x10FFFF;
            nextChar = endChar + 1;

            for (int c = (int)startChar; c <= (int)endChar; c++)
            {
                int gid = (int)(startGlyph + (c - startChar));
                if (gid != 0) map[c] = gid;
            }
        }
    }

    /// <summary>
    /// Read loca table into array of glyph offsets.
    /// indexToLocFormat: 0 = short (offsets divided by 2), 1 = long
    /// </summary>
    static int[] ReadLoca(byte[] ttf, int locaOff, int locaLen, short indexToLocFormat, ushort numGlyphs)
    {
        // Both formats store numGlyphs + 1 entries, and the last entry marks the end of the final
        // glyph. Short entries are 2 bytes and long entries are 4.
        if (indexToLocFormat == 0) // short
        {
            if (locaLen < (numGlyphs + 1) * 2) throw new InvalidDataException("loca table too short");
        }
        else // long
        {
            if (locaLen < (numGlyphs + 1) * 4) throw new InvalidDataException("loca table too short");
        }

        var result = new int[numGlyphs + 1];
        if (indexToLocFormat == 0)
        {
            for (int i = 0; i <= numGlyphs; i++)
            {
                ushort val = BinaryPrimitives.ReadUInt16BigEndian(ttf.AsSpan(locaOff + i * 2, 2));
                // Short entries hold half the byte offset, so 0x0010 means byte 32.
                result[i] = val * 2;
            }
        }
        else
        {
            for (int i = 0; i <= numGlyphs; i++)
            {
                uint val = BinaryPrimitives.ReadUInt32BigEndian(ttf.AsSpan(locaOff + i * 4, 4));
                // Values at or above 2^31 become negative here, and the loca checks in Subset
                // reject them.
                result[i] = (int)val;
            }
        }
        return result;
    }

    /// <summary>
    /// A glyph header starts with a signed contour count, and a negative count marks a composite
    /// glyph. Data shorter than two bytes is treated as a simple glyph.
    /// </summary>
    static bool IsComposite(byte[] glyphBytes)
    {
        if (glyphBytes.Length < 2) return false;
        short numberOfContours = BinaryPrimitives.ReadInt16BigEndian(glyphBytes.AsSpan(0, 2));
        return numberOfContours < 0;
    }

    /// <summary>
    /// Adds gid to keepSet, and for a composite glyph walks its component records and recurses into
    /// each referenced glyph, so nested composites pull in every glyph they are built from.
    /// </summary>
    static void AddCompositeDependencies(ReadOnlySpan<byte> glyfSpan, int[] locaValues, int gid, SortedSet<int> keepSet)
    {
        if (gid < 0 || gid >= locaValues.Length - 1) return;
        // Because the glyph is added before recursing, a glyph reached again through a shared
        // component or a reference loop is visited only once.
        if (!keepSet.Add(gid)) return; // Already processed (cycle prevention)
        int gOff = locaValues[gid];
        int gLen = locaValues[gid + 1] - gOff;
        if (gLen == 0) return;

        var glyphData = glyfSpan.Slice(gOff, gLen);
        if (!IsComposite(glyphData.ToArray())) return;

        // Component records start after the 10-byte header, which holds the contour count and
        // bounding box. Each record begins with 2-byte flags and a 2-byte glyph index.
        int p = 10; // skip glyph header
        while (p + 4 <= gLen)
        {
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(glyphData[p..]);
            ushort childGid = BinaryPrimitives.ReadUInt16BigEndian(glyphData[(p + 2)..]);
            p += 4;

            // With flag bit 0 set the two arguments are 16-bit values, 4 bytes in all; otherwise
            // they are single bytes, 2 bytes in all.
            if ((flags & 1) != 0) p += 4; else p += 2;

            if ((flags & 8) != 0) p += 2;       // WE_HAVE_A_SCALE
            else if ((flags & 64) != 0) p += 4; // WE_HAVE_AN_X_AND_Y_SCALE
            else if ((flags & 128) != 0) p += 8; // WE_HAVE_A_TWO_BY_TWO

            if (childGid != 0) AddCompositeDependencies(glyfSpan, locaValues, childGid, keepSet);
            // Flag value 32 says another component follows; without it, this record was the last.
            if ((flags & 32) == 0) break;
        }
    }

    /// <summary>
    /// Returns a copy of a composite glyph with its component glyph indices replaced by their new
    /// IDs. It steps through the records with the same size rules as AddCompositeDependencies, and
    /// leaves any index that has no entry in oldToNew as it is.
    /// </summary>
    static byte[] RewriteComposite(byte[] glyphBytes, Dictionary<int, int> oldToNew)
    {
        var result = (byte[])glyphBytes.Clone();
        int p = 10;
        int len = result.Length;
        while (p + 4 <= len)
        {
            ushort flags = BinaryPrimitives.ReadUInt16BigEndian(result.AsSpan(p, 2));
            ushort childOld = BinaryPrimitives.ReadUInt16BigEndian(result.AsSpan(p + 2, 2));

            if (oldToNew.TryGetValue(childOld, out int childNew))
                BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(p + 2, 2), (ushort)childNew);

            p += 4;
            if ((flags & 1) != 0) p += 4; else p += 2;
            if ((flags & 8) != 0) p += 2;
            else if ((flags & 64) != 0) p += 4;
            else if ((flags & 128) != 0) p += 8;
            if ((flags & 32) == 0) break;
        }
        return result;
    }

    /// <summary>Build new cmap table containing only subset cps → new glyph IDs.</summary>
    static byte[] BuildNewCmap(List<int> cpList, Dictionary<int, int> cmapMap, Dictionary<int, int> oldToNew)
    {
        // Build (cp, newGid) pairs sorted by cp
        var mappings = new List<(int cp, int newGid)>();
        // Only code points whose glyph was kept get a mapping. cmapMap holds only nonzero glyphs,
        // so the result never maps to glyph 0.
        foreach (int cp in cpList)
        {
            if (cmapMap.TryGetValue(cp, out int oldGid) &&
                oldToNew.TryGetValue(oldGid, out int newGid))
            {
                mappings.Add((cp, newGid));
            }
        }
        // Both subtable builders need ascending code points so that consecutive runs can merge.
        mappings.Sort((a, b) => a.cp.CompareTo(b.cp));

        bool hasHighChars = mappings.Any(m => m.cp > 0xFFFF);

        // The format 4 subtable gets only BMP code points, while format 12 receives every mapping,
        // BMP ones included.
        var sub4 = BuildFormat4(mappings.Where(m => m.cp <= 0xFFFF).ToList());
        var sub12 = BuildFormat12(mappings);

        // cmap v0: header (4 bytes) + encoding records
        var cmap = new List<byte>();
        U16(cmap, 0);                          // version
        // A second encoding record is written only when some code point lies above U+FFFF.
        // Otherwise sub12 is built but not used.
        U16(cmap, hasHighChars ? 2 : 1);       // numTables

        if (!hasHighChars)
        {
            // With one record, the subtable starts at 4 + 8 = 12 bytes.
            U16(cmap, 3); U16(cmap, 1); U32(cmap, 12);
            cmap.AddRange(sub4);
        }
        else
        {
            // Offset to sub-table 2 = header (4 bytes) + 2 encoding records (8 bytes each) = 20
            U16(cmap, 3); U16(cmap, 1); U32(cmap, 20);
            // The format 12 subtable follows the format 4 one, so its offset is 20 plus sub4's
            // length.
            U16(cmap, 3); U16(cmap, 10); U32(cmap, (uint)(20 + sub4.Length));
            cmap.AddRange(sub4);
            cmap.AddRange(sub12);
        }

        return cmap.ToArray();
    }

    /// <summary>
    /// Encodes BMP mappings as segments that use only idDelta with a zero idRangeOffset. Each
    /// segment must therefore be a run where the code point and glyph ID both rise by one.
    /// </summary>
    static byte[] BuildFormat4(List<(int cp, int newGid)> mappings)
    {
        // Build segments: each segment covers a contiguous run with constant delta
        var segs = new List<(int start, int end, int delta)>();
        for (int i = 0; i < mappings.Count; i++)
        {
            int sStart = mappings[i].cp;
            int sEnd = sStart;
            // For example, 'A' (65) → new glyph 1 gives delta -64. A following 66 → 2 extends the
            // segment, while 66 → 5 or 68 → 2 starts a new one.
            int sDelta = mappings[i].newGid - mappings[i].cp; // idDelta

            // Extend segment while cp and newGid both increase by 1 (same delta)
            while (i + 1 < mappings.Count)
            {
                int nextCp = mappings[i + 1].cp;
                int nextGid = mappings[i + 1].newGid;
                if (nextCp != sEnd + 1 || nextGid != mappings[i].newGid + 1) break;
                sEnd = nextCp;
                i++;
            }
            segs.Add((sStart, sEnd, sDelta));
        }

        // Sentinel segment 0xFFFF
        segs.Add((0xFFFF, 0xFFFF, 1));

        // The closing 0xFFFF segment is required by the format. Its delta of 1 makes 0xFFFF map to
        // (0xFFFF + 1) & 0xFFFF = 0, the missing glyph.
        int segCount = segs.Count;
        int segCountX2 = segCount * 2;
        int eraseChar = 0;
        while ((1 << (eraseChar + 1)) <= segCount) eraseChar++;

        // eraseChar is the largest exponent with 2^e <= segCount and is written as entrySelector.
        // For 3 segments e = 1, searchRange = 4 and rangeShift = 6 - 4 = 2.
        int searchRange = 2 * (1 << eraseChar);
        int rangeShift = segCountX2 - searchRange;

        // Compute exact subtable length: header(14) + endCode + reservedPad + startCode + idDelta + idRangeOffset
        int subLen = 14 + segCountX2 + 2 + segCountX2 + segCountX2 + segCountX2;

        var sub = new List<byte>();
        U16(sub, 4);                           // format
        // subLen works out to 16 + 4 * segCountX2, so 3 segments give 40 bytes.
        U16(sub, subLen);                      // length
        U16(sub, 0);                           // language
        U16(sub, segCountX2);                  // segCountX2
        U16(sub, searchRange);                 // searchRange
        U16(sub, eraseChar);                   // entrySelector
        U16(sub, rangeShift);                  // rangeShift

        // endCode array
        foreach (var s in segs) U16(sub, s.end);

        // reservedPad
        U16(sub, 0);

        // startCode array
        foreach (var s in segs) U16(sub, s.start);

        // idDelta array (signed 16-bit, stored as unsigned)
        foreach (var s in segs)
        {
            // A negative delta such as -64 is stored as its 16-bit pattern 0xFFC0, and readers add
            // it modulo 65536.
            short delta = (short)(s.delta & 0xFFFF);
            U16(sub, (ushort)delta);
        }

        // idRangeOffset array — all zeros (we never offset into glyph array)
        for (int i = 0; i < segCount; i++) U16(sub, 0);

        return sub.ToArray();
    }

    /// <summary>
    /// Encodes every mapping as sequential groups. Runs merge under the same rule as BuildFormat4,
    /// but each group stores its first glyph ID instead of a delta.
    /// </summary>
    static byte[] BuildFormat12(List<(int cp, int newGid)> mappings)
    {
        var groups = new List<(int start, int end, int startGid)>();
        for (int i = 0; i < mappings.Count; i++)
        {
            int gStart = mappings[i].cp;
            int gEnd = gStart;
            int gStartGid = mappings[i].newGid;

            while (i + 1 < mappings.Count)
            {
                int nextCp = mappings[i + 1].cp;
                int nextGid = mappings[i + 1].newGid;
                if (nextCp != gEnd + 1 || nextGid != mappings[i].newGid + 1) break;
                gEnd = nextCp;
                i++;
            }
            groups.Add((gStart, gEnd, gStartGid));
        }

        int nGroups = groups.Count;
        var sub = new List<byte>();
        U16(sub, 12);                          // format
        U16(sub, 0);                           // reserved
        // length = 16 + nGroups * 12
        int len = 16 + 12 * nGroups;
        // The header is 16 bytes and each group 12 bytes, so 2 groups give 40. Format 12 uses
        // 32-bit length and language fields.
        U32(sub, (uint)len);
        U32(sub, 0);                           // language
        U32(sub, (uint)nGroups);               // nGroups

        foreach (var g in groups)
        {
            U32(sub, (uint)g.start);
            U32(sub, (uint)g.end);
            U32(sub, (uint)g.startGid);
        }

        return sub.ToArray();
    }

    /// <summary>
    /// Build new gvar table containing only the subset glyph IDs, in the new glyph order.
    /// Shared tuples and each glyph's variation data are copied unchanged.
    /// </summary>
    static byte[]? BuildNewGvar(byte[] ttf, int gvarOff, int gvarLen, List<int> newOrder, int newCount)
    {
        // Copies the header fields and shared tuples, then lays out the per-glyph variation data
        // in new glyph order with 32-bit offsets. The new layout is the 20-byte header, newCount +
        // 1 offsets, the shared tuples and then the data; newCount 3 gives 20 + 16 = 36 bytes
        // before the shared tuples.
        ReadOnlySpan<byte> span = ttf.AsSpan(gvarOff, gvarLen);
        ushort majorVersion = BinaryPrimitives.ReadUInt16BigEndian(span[0..]);
        ushort minorVersion = BinaryPrimitives.ReadUInt16BigEndian(span[2..]);
        ushort axisCount = BinaryPrimitives.ReadUInt16BigEndian(span[4..]);
        ushort sharedCount = BinaryPrimitives.ReadUInt16BigEndian(span[6..]);
        uint sharedOff = BinaryPrimitives.ReadUInt32BigEndian(span[8..]);
        ushort glyphCount = BinaryPrimitives.ReadUInt16BigEndian(span[12..]);
        ushort flags = BinaryPrimitives.ReadUInt16BigEndian(span[14..]);
        uint glyphOff = BinaryPrimitives.ReadUInt32BigEndian(span[16..]);

        // Each shared tuple has one 2-byte coordinate per axis, so 4 tuples on 2 axes take 16
        // bytes.
        int sharedSize = sharedCount * axisCount * 2;
        byte[] sharedTuples = span.Slice((int)sharedOff, sharedSize).ToArray();

        var buf = new List<byte>();
        // Header
        U16(buf, majorVersion);
        U16(buf, minorVersion);
        U16(buf, axisCount);
        U16(buf, sharedCount);
        uint newGvarHeaderSize = (uint)(20 + 4 * (newCount + 1)); // header + glyph offset entries
        U32(buf, newGvarHeaderSize);
        U16(buf, newCount);
        U16(buf, 1); // long (32-bit) offsets
        // Glyph data starts after the shared tuples, so with 36 bytes before them and 16 bytes of
        // tuples it begins at 52.
        uint newGlyphOff = (uint)(newGvarHeaderSize + sharedSize);
        U32(buf, newGlyphOff);

        var newGlyphOffsets = new uint[newCount + 1];
        int dataPos = 0;

        // This first pass only measures each glyph's data to build cumulative offsets, because the
        // offsets must be written before the data. The second pass below copies the same slices in
        // the same order.
        for (int i = 0; i < newCount; i++)
        {
            int oldGid = newOrder[i];
            // Input offsets are relative to the input's data array, so glyphOff is added to make
            // them relative to the start of gvar.
            int gStart = (int)(glyphOff + ReadGvarOffset(span, oldGid, flags, glyphCount));
            int gEnd = (int)(glyphOff + ReadGvarOffset(span, oldGid + 1, flags, glyphCount));
            int gLen = gEnd - gStart;

            newGlyphOffsets[i] = (uint)dataPos;
            dataPos += gLen;
        }
        newGlyphOffsets[newCount] = (uint)dataPos;

        for (int i = 0; i <= newCount; i++) U32(buf, newGlyphOffsets[i]);
        buf.AddRange(sharedTuples);

        // Now append the actual glyph variation data
        for (int i = 0; i < newCount; i++)
        {
            int oldGid = newOrder[i];
            int gStart = (int)(glyphOff + ReadGvarOffset(span, oldGid, flags, glyphCount));
            int gEnd = (int)(glyphOff + ReadGvarOffset(span, oldGid + 1, flags, glyphCount));
            int gLen = gEnd - gStart;
            if (gLen > 0) buf.AddRange(span.Slice(gStart, gLen));
        }

        return buf.ToArray();
    }

    /// <summary>
    /// Read gvar glyph variation data offset at given index.
    /// If flags & 1 (long offsets), reads uint32. Otherwise reads uint16 and doubles it.
    /// </summary>
    static uint ReadGvarOffset(ReadOnlySpan<byte> gvarSpan, int index, ushort flags, ushort glyphCount)
    {
        // Offset entries start right after the 20-byte header, and the entry at oldGid + 1 marks
        // the end of glyph oldGid's data.
        int baseOff = 20; // header size
        if ((flags & 1) != 0) // long offsets
        {
            return BinaryPrimitives.ReadUInt32BigEndian(gvarSpan[(baseOff + index * 4)..]);
        }
        else
        {
            // Short entries store half the offset, so 0x0040 means 128 bytes.
            return BinaryPrimitives.ReadUInt16BigEndian(gvarSpan[(baseOff + index * 2)..]) * 2u;
        }
    }

    /// <summary>
    /// Build new name table keeping only Windows platform records (platform=3).
    /// Sets family names to the given family and PostScript names to the family without spaces.
    /// </summary>
    static byte[] BuildNewName(byte[] ttf, int nameOff, int nameLen, string familyName)
    {
        // Reads only Windows-platform records into decoded strings, rewrites the family-related
        // ones, then re-encodes them into a new table with fresh string offsets. Records for other
        // platforms are dropped.
        var src = ttf.AsSpan(nameOff, nameLen);
        ushort count = BinaryPrimitives.ReadUInt16BigEndian(src[2..]);
        ushort stringOffset = BinaryPrimitives.ReadUInt16BigEndian(src[4..]);

        var existing = new List<(ushort platform, ushort encoding, ushort language, ushort nameID, string value)>();
        for (int i = 0; i < count; i++)
        {
            // Records are 12 bytes each and follow the 6-byte header, and their string offsets are
            // relative to stringOffset.
            int rec = 6 + i * 12;
            ushort platform = BinaryPrimitives.ReadUInt16BigEndian(src[rec..]);
            if (platform != 3) continue;

            ushort encoding = BinaryPrimitives.ReadUInt16BigEndian(src[(rec + 2)..]);
            ushort language = BinaryPrimitives.ReadUInt16BigEndian(src[(rec + 4)..]);
            ushort nameID = BinaryPrimitives.ReadUInt16BigEndian(src[(rec + 6)..]);
            ushort length = BinaryPrimitives.ReadUInt16BigEndian(src[(rec + 8)..]);
            ushort strOff = BinaryPrimitives.ReadUInt16BigEndian(src[(rec + 10)..]);

            int start = stringOffset + strOff;
            byte[] raw = src[start..(start + length)].ToArray();
            // Windows-platform names are decoded as big-endian UTF-16.
            string value = Encoding.BigEndianUnicode.GetString(raw);

            existing.Add((platform, encoding, language, nameID, value));
        }

        // psFamily is the family with its spaces removed, so "My Font" becomes "MyFont".
        string psFamily = familyName.Replace(" ", "");
        string fromFamily = "";
        string fromPs = "";

        // The old family comes from ID 16 if present, else from ID 1. The old PostScript prefix
        // comes from ID 25, else from the part of ID 6 before its first dash, so "OldSans-Bold"
        // gives "OldSans".
        foreach (var r in existing)
            if (r.nameID == 16) { fromFamily = r.value; break; }
        if (fromFamily == "")
            foreach (var r in existing)
                if (r.nameID == 1) { fromFamily = r.value; break; }

        foreach (var r in existing)
            if (r.nameID == 25) { fromPs = r.value; break; }
        if (fromPs == "")
            foreach (var r in existing)
                if (r.nameID == 6)
                {
                    int dash = r.value.IndexOf('-');
                    if (dash > 0) fromPs = r.value[..dash];
                    break;
                }

        var rewritten = new List<(ushort platform, ushort encoding, ushort language, ushort nameID, string value)>();
        foreach (var e in existing)
        {
            string newValue = e.value;
            // IDs 1, 4, 16 and 21 get familyName, IDs 6, 20 and 25 get psFamily, and ID 3 gets
            // psFamily plus ";subset". IDs 0 and 7–14 keep their text, and every other ID has the
            // old family and PostScript prefix replaced within its text.
            if (e.nameID == 1 || e.nameID == 4 || e.nameID == 16 || e.nameID == 21)
                newValue = familyName;
            else if (e.nameID == 6 || e.nameID == 20 || e.nameID == 25)
                newValue = psFamily;
            else if (e.nameID == 3)
                newValue = psFamily + ";subset";
            else if (e.nameID != 0 && e.nameID != 7 && e.nameID != 8 && e.nameID != 9
                  && e.nameID != 10 && e.nameID != 11 && e.nameID != 12 && e.nameID != 13 && e.nameID != 14)
            {
                // The PostScript prefix is replaced first, and the family replacement is skipped
                // when the old family already equals the new one.
                if (fromPs != "") newValue = newValue.Replace(fromPs, psFamily, StringComparison.Ordinal);
                if (fromFamily != "" && fromFamily != familyName)
                    newValue = newValue.Replace(fromFamily, familyName, StringComparison.Ordinal);
            }
            rewritten.Add((e.platform, e.encoding, e.language, e.nameID, newValue));
        }

        // Records are sorted by platform, encoding, language and then name ID, the order the name
        // table format requires.
        rewritten.Sort((a, b) =>
        {
            int c = a.platform.CompareTo(b.platform); if (c != 0) return c;
            c = a.encoding.CompareTo(b.encoding); if (c != 0) return c;
            c = a.language.CompareTo(b.language); if (c != 0) return c;
            return a.nameID.CompareTo(b.nameID);
        });

        // Build string storage and record table
        int newCount = rewritten.Count;
        // Strings start right after the 6-byte header and the 12-byte records, so 10 records give
        // 126. Each record's offset counts from that point.
        int newStringOff = 6 + 12 * newCount;

        var nameBuf = new List<byte>();
        // Table format 0, so no language-tag records follow the name records.
        U16(nameBuf, 0);
        U16(nameBuf, newCount);
        U16(nameBuf, newStringOff);

        int strPos = newStringOff;
        var storage = new List<byte>();
        foreach (var r in rewritten)
        {
            // Each string is re-encoded as big-endian UTF-16 and stored once per record, even when
            // two records share the same text.
            byte[] bytes = Encoding.BigEndianUnicode.GetBytes(r.value);
            U16(nameBuf, r.platform);
            U16(nameBuf, r.encoding);
            U16(nameBuf, r.language);
            U16(nameBuf, r.nameID);
            U16(nameBuf, bytes.Length);
            U16(nameBuf, strPos - newStringOff);
            storage.AddRange(bytes);
            strPos += bytes.Length;
        }
        nameBuf.AddRange(storage);

        return nameBuf.ToArray();
    }

    /// <summary>
    /// Adds the data up as big-endian 32-bit words with wraparound, the checksum the sfnt directory
    /// and head adjustment use. Every caller here passes a length that is a multiple of 4, because
    /// tables are padded and the file is built only from padded parts.
    /// </summary>
    static uint CalculateChecksum(byte[] data)
    {
        uint sum = 0;
        for (int i = 0; i < data.Length; i += 4)
        {
            uint val = 0;
            for (int j = 0; j < 4; j++)
            {
                if (i + j < data.Length)
                    val = (val << 8) | data[i + j];
            }
            sum += val;
        }
        return sum;
    }
}
