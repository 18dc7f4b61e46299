namespace TalveLor.Core.Storage;

/// <summary>드라이브가 스스로 밝힌 오류 한 줄.</summary>
public sealed record NvmeErrorRecord(
    ulong Count,
    int StatusCodeType,
    int StatusCode,
    ulong? Lba)
{
    /// <summary>기록 매김의 첫 갈래 — 2가 매체 오류다(NVMe 기본 규격).</summary>
    public bool IsMedia => StatusCodeType == 2;

    /// <summary>
    /// 숫자가 무슨 말인지 가늠해 드린다. 매체 오류는 NVMe 기본 규격의 코드(0x80~0x88)에 한해 말해 드리고,
    /// 그 밖의 코드는 "규격에 없거나 제조사 고유"라고만 말한다.
    /// </summary>
    public string Describe()
    {
        // Type 2 names only codes 0x80–0x88; 0x89–0xBF fall to the not-in-spec message and 0xC0
        // and above to the vendor-specific one.
        return StatusCodeType switch
        {
            2 => StatusCode switch
            {
                0x80 => "쓰기에 실패한 자리가 있었습니다",
                0x81 => "읽어 내지 못한 자리가 있었습니다(복구 실패)",
                0x82 => "데이터 보호 검사에 걸렸습니다(가드)",
                0x83 => "데이터 보호 검사에 걸렸습니다(응용 태그)",
                0x84 => "데이터 보호 검사에 걸렸습니다(참조 태그)",
                0x85 => "비교 결과가 달랐습니다",
                0x86 => "접근이 거부됐습니다",
                0x87 => "해제된 자리를 읽었습니다",
                0x88 => "데이터 보호 검사에 걸렸습니다(저장 태그)",
                >= 0xC0 => $"제조사 고유 코드 0x{StatusCode:X2} — 표준 규격으로는 오류 종류를 알 수 없습니다",
                _ => $"규격에 없는 코드 0x{StatusCode:X2} — 표준 규격으로는 오류 종류를 알 수 없습니다",
            },
            0 => $"명령이 거부됐습니다(0x{StatusCode:X2}) — 대개 운영체제가 지원 여부를 확인한 흔적입니다",
            1 => $"이 드라이브가 처리하지 못한 명령입니다(0x{StatusCode:X2})",
            _ => $"오류 갈래 {StatusCodeType} · 코드 0x{StatusCode:X2}",
        };
    }
}
