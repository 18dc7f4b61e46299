namespace TalveLor.Core.Report;

/// <summary>
/// 그래픽카드 메모리 검사 범위를 《진단결과》 본문에 알리는 문장 하나.
/// </summary>
public static class VramCoverage
{
    /// <summary>전체 용량 대비 이 비율 이상 검사했으면 전 영역을 본 것으로 친다.</summary>
    public const double FullEnough = 0.95;

    // 전체 용량을 모르면 범위를 알 수 없다고, 충분히 검사했으면 null, 아니면 검사/전체 용량을 알린다.
    public static string? Note(double testedMb, double totalMb)
    {
        // Written as a negated comparison so that NaN as well as zero and negative totals take the
        // unknown-capacity branch.
        if (!(totalMb > 0))
        {
            return "그래픽카드 메모리 전 영역 — " + $"{testedMb:N0}MB 검사 / " +
                   "전체 용량을 읽지 못해 검사 범위를 알 수 없습니다";
        }
        // For example, with 8192 MB total, testing 7782.4 MB or more counts as full coverage and
        // no note is written.
        if (testedMb >= totalMb * FullEnough) return null;

        return "그래픽카드 메모리 전 영역 — " + $"{testedMb:N0}MB 검사 / 전체 {totalMb:N0}MB " +
               "(우리가 요청한 만큼까지 봤습니다. 화면·드라이버가 쓰는 자리는 " +
               "할당이 거부되어 검사할 수 없습니다)";
    }
}
