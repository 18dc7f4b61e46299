using System.Buffers.Binary;

namespace TalveLor.Core.Storage;

/// <summary>
/// 매체에 쌓인 <b>오류 이력</b> — "지금 나쁜가" 가 자가진단의 몫이라면, 이쪽은 "그동안 매체가
/// 실제로 어땠는가" 입니다. 둘 다 보아야 합니다. 지금은 멀쩡해 보여도 과거에 매체 오류가 있었다면
/// 그 자료를 믿기 어려운 것은 변함이 없고, 반대로 지금 당장은 이상이 없어도 오류 이력이 있으면
/// 앞으로 더 빨리 나빠진다는 신호입니다.
///
/// <para><b>무엇을 읽는가 — NVMe 표준(NVM Express Base Spec), GetLogPage(log=03h) "Error Information".</b>
/// 항목 64바이트가 쌓이고, 비어 있는 항목은 모두 0 입니다. 쓰인 항목(오류 횟수가 0 이
/// 아닌 항목) 안에서 의미가 있는 필드는 셋입니다:</para>
/// <list type="bullet">
///   <item><description><c>ErrorCount</c>(0–7바이트, uint64): 발생 횟수(누적).</description></item>
///   <item><description><c>StatusField</c>(12–13바이트): bits 8:1 = SC, bits 11:9 = SCT 오류 종류.
///   SCT=2 가 <b>매체 및 데이터 무결성 오류</b>(Media and Data Integrity Errors) — 이것이 디스크가
///   죽어가는 신호입니다(데이터가 돌아올 수 없는 상태로 나간 일).</description></item>
///   <item><description><c>LBA</c>(16–23바이트): 오류가 난 논리 블록 주소.
///   전부 F 면 "지정되지 않음".</description></item>
/// </list>
/// </summary>
public sealed record NvmeErrorLog(IReadOnlyList<NvmeErrorRecord> Records, string? Unreadable = null)
{
    /// <summary>NVMe 표준 Error Information 한 항목의 크기.</summary>
    public const int EntrySize = 64;

    public bool Ok => Unreadable is null;

    /// <summary>매체 및 데이터 무결성 오류 — 매체를 의심해야 하는 사유.</summary>
    public IReadOnlyList<NvmeErrorRecord> Media => Records.Where(r => r.IsMedia).ToList();

    /// <summary>
    /// Counts every entry that is not a media error; Summary reports it when there are no media
    /// errors.
    /// </summary>
    public int OtherCount => Records.Count(r => !r.IsMedia);

    /// <summary>못 읽었음. 0 건과 다릅니다 — 0 건이면 "이력 없음" 이라고 보여도 되지만 이쪽은 모릅니다.</summary>
    public static NvmeErrorLog Cannot(string why) => new(Array.Empty<NvmeErrorRecord>(), why);

    /// <summary>사람이 읽는 한 줄. 매체 오류가 있으면 건수와 맨 앞의 것을, 없으면 그 사실을.</summary>
    public string Summary()
    {
        // Unreadable is non-null whenever Ok is false, so the null-forgiving operator holds here.
        if (!Ok) return Unreadable!;
        if (Records.Count == 0) return "기록된 오류가 없습니다";

        var media = Media;
        if (media.Count == 0)
            return $"매체 오류 없음 (그 밖의 기록 {OtherCount}건 — 대개 운영체제가 " +
                   $"지원 여부를 확인한 흔적입니다)";

        return $"매체·데이터 오류 {media.Count}건 — {media[0].Describe()}";
    }

    /// <summary>
    /// 오류 이력 페이지를 해석합니다. 쓰이지 않은 항목을 버리고, 오류 횟수가 큰 순으로 돌려줍니다.
    /// </summary>
    public static IReadOnlyList<NvmeErrorRecord> Parse(ReadOnlySpan<byte> log)
    {
        // A log shorter than one entry, or one that is all zeros, yields an empty list, which
        // reads as "no history" rather than as unreadable.
        if (log.Length < EntrySize || !log.ContainsAnyExcept((byte)0))
            return Array.Empty<NvmeErrorRecord>(); // 이력 없음 — 자랑할 일이 아닙니다, 쓰이지 않았을 뿐입니다

        var list = new List<NvmeErrorRecord>();
        // Only whole 64-byte entries are read; a trailing partial entry is ignored.
        for (var offset = 0; offset + EntrySize <= log.Length; offset += EntrySize)
        {
            var entry = log.Slice(offset, EntrySize);
            var count = BinaryPrimitives.ReadUInt64LittleEndian(entry[0..8]);
            if (count == 0) continue; // 쓰이지 않은 항목

            var status = BinaryPrimitives.ReadUInt16LittleEndian(entry[12..14]);
            // Status bits 8:1 hold the status code, so a shift by one and an 8-bit mask; for
            // example 0x0502 gives SC 0x81 and SCT 2.
            var sc = (status >> 1) & 0xFF;      // Status Code
            var sct = (status >> 9) & 0x07;     // Status Code Type

            var lba = BinaryPrimitives.ReadUInt64LittleEndian(entry[16..24]);
            // An LBA of all ones means no address was given, so it becomes null instead of a huge
            // block number.
            list.Add(new NvmeErrorRecord(count, sct, sc, lba == ulong.MaxValue ? null : lba));
        }
        // Ordered so the most frequent error comes first; Summary describes media[0].
        return list.OrderByDescending(r => r.Count).ToList();
    }
}

/// <summary>한 물리 디스크의 오류 이력.</summary>
public sealed record DiskErrorLog(int DriveIndex, string Model, NvmeErrorLog Log);
