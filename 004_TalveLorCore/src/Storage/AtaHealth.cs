using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Storage;

/// <summary>
/// ATA SMART 속성 하나. <paramref name="Current"/>/<paramref name="Threshold"/> 는 「값이 낮을수록 나쁨」
/// 방향의 정규화값이고, <paramref name="Raw"/> 는 제조사가 자체 단위로 매긴 원시값이어서 모델마다 의미가 다르다.
/// </summary>

public sealed record SmartAttribute(byte Id, byte Current, byte Worst, byte Threshold, long Raw)
{
    /// <summary>
    /// 정규화값이 제조사 임계값 아래로 내려갔는가. <see cref="Threshold"/> 가 0이면 제조사가 임계값을 정하지
    /// 않은 속성이므로 참조하지 않는다 — 이 경우를 「불량」으로 오판하는 것을 막는다.
    /// </summary>
    public bool BelowThreshold => Threshold > 0 && Current > 0 && Current <= Threshold;
}

/// <summary>
/// 저장장치가 스스로 보고한 건강 상태. 성능 표본으로는 잡히지 않는 고장 — 매체 불량,
/// CRC 만 늘어나는 케이블 문제 — 를 잡는다.
///
/// 원시값은 제조사마다 해석이 갈리므로 우리 말로 번역해 과장하지 않는다. 몇 가지 표준 속성의 기록 유무와
/// 제조사가 정한 임계값(Threshold)을 지났는지만 보고한다.
/// </summary>
public sealed record AtaHealth(IReadOnlyList<SmartAttribute> Attributes, string? Unreadable = null)
{
    /// <summary>
    /// Health is readable only when no reason for failure was recorded.
    /// </summary>
    public bool Ok => Unreadable == null;

    /// <summary>
    /// An unreadable result has no attributes, so every lookup returns null and Findings is empty.
    /// </summary>
    public static AtaHealth Cannot(string why) => new(System.Array.Empty<SmartAttribute>(), why);

    /// <summary>
    /// Takes the first attribute with that ID; a duplicate ID later in the list is ignored. Returns
    /// null when the attribute is absent, which differs from a recorded zero.
    /// </summary>
    public long? Raw(byte id) =>
        Attributes.FirstOrDefault(a => a.Id == id)?.Raw;

    // 표준 ATA 속성 ID — 제조사와 무관하게 이 번호의 「위치」는 고정이다.
    public long? CrcErrors => Raw(199);
    public long? PendingSectors => Raw(197);
    public long? UncorrectableSectors => Raw(198);
    public long? ReallocatedSectors => Raw(5);
    public long? ReportedUncorrectable => Raw(187);
    public long? CommandTimeouts => Raw(188);

    /// <summary>SSD 수명 정규화값(231=SSD Life Left 또는 233=Media Wearout). 0이 되면 수명 종료.</summary>
    public long? SsdLifeLeftPercent =>
        Attributes.FirstOrDefault(a => a.Id is 231 or 233)?.Current;

    /// <summary>제조사 임계값 아래로 내려간 속성들 — 「이 부품은 제조사 기준상 불량」을 말할 수 있는 유일한 근거.</summary>
    public IReadOnlyList<SmartAttribute> AtThreshold => Attributes.Where(a => a.BelowThreshold).ToList();

    /// <summary>읽어 낸 속성에서 확정적으로 말할 수 있는 발견 사항만 모은다. 원시값 해석이 모호한 항목은 넣지 않는다.</summary>
    public IReadOnlyList<AtaFinding> Findings
    {
        get
        {
            var list = new List<AtaFinding>();
            // An unreadable drive reports no findings instead of implying it is healthy.
            if (!Ok) return list;

            // Only counts above zero are reported; an absent attribute gives null, which fails
            // this pattern the same as zero.
            if (CrcErrors is > 0 and var crc)
                list.Add(new AtaFinding(AtaIssue.CableCrc,
                    $"SATA 통신 오류(CRC) {crc:N0}회가 기록돼 있습니다.",
                    "저장장치 불량이 아니라 **케이블·포트 접촉 문제**인 경우가 대부분입니다. 케이블을 다시 꽂거나 교체하고, 다른 포트로 옮겨 보세요."));

            if (PendingSectors is > 0 and var pending)
                list.Add(new AtaFinding(AtaIssue.PendingSector,
                    $"읽기에 실패해 처리를 기다리는 섹터가 {pending:N0}개 있습니다.",
                    "데이터 손실로 이어질 수 있습니다. **교환 대상**으로 보고 유통사에 접수하세요."));

            if (UncorrectableSectors is > 0 and var uncorrect)
                list.Add(new AtaFinding(AtaIssue.Uncorrectable,
                    $"복구할 수 없는 섹터가 {uncorrect:N0}개 있습니다.",
                    "이미 데이터가 손상된 자리입니다. **교환 대상**입니다."));

            if (ReallocatedSectors is > 0 and var realloc)
                list.Add(new AtaFinding(AtaIssue.Reallocated,
                    $"재할당된 섹터가 {realloc:N0}개 있습니다.",
                    "매체 불량이 있어 예비 영역으로 옮긴 흔적입니다. **새 제품이라면 0 이어야 합니다.**"));

            if (ReportedUncorrectable is > 0 and var repunc)
                list.Add(new AtaFinding(AtaIssue.ReportedUncorrectable,
                    $"복구 불가 오류가 {repunc:N0}회 보고됐습니다.",
                    "교환 검토 대상입니다."));

            // 177(Wear Leveling Count)·173(Average Erase Count)은 SSD 마다 단위가 달라 기준으로 쓰지 않는다 —
            // 임의의 횟수 초과를 「위험」으로 판정하지 않는다.
            if (CommandTimeouts is > 0 and var to)
                list.Add(new AtaFinding(AtaIssue.CommandTimeout,
                    $"명령 시간초과가 {to:N0}회 있었습니다.",
                    "전원·케이블 문제일 수도, 저장장치 문제일 수도 있습니다. 케이블을 먼저 확인하세요."));

            // 제조사 임계값을 지난 속성 — 「이것 때문에 불량입니다」를 말할 수 있는 유일한 기준이다.
            foreach (var a in AtThreshold)
                list.Add(new AtaFinding(AtaIssue.BelowThreshold,
                    $"속성 {a.Id} 이(가) 제조사 임계값에 닿았습니다 " +
                    $"(현재 {a.Current} / 임계 {a.Threshold}).",
                    "**제조사가 정한 기준**으로 이미 불량 판정 범위입니다. 교환 대상입니다."));

            return list;
        }
    }
}
