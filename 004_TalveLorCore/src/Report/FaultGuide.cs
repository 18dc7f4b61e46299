/*
 * Turns a free-text failure sentence into fixed advice (which part, why, what to do) by scanning
 * one ordered phrase table and returning the advice of the first phrase found inside the sentence.
 * For, Keys and Count all read the same static array, so its order alone decides which entry wins
 * when several phrases could match. FaultAdvice is the immutable record each entry carries, and
 * every call returns the same shared instance for a given phrase.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Report;

/// <summary>What to check when a test fails, filled in at the point of failure.</summary>
/// <remarks>
/// Matched by containment rather than by name because every sentence a detector produces is
/// assembled from data, so no two read alike. The table is ordered most specific first, and the
/// first phrase that is contained wins; «정수 연산 불일치» has to be tried before «연산 불일치»,
/// since the longer phrase contains the shorter one.
/// An unmatched finding returns null — an invented cause would be worse than a blank.
/// </remarks>
public static class FaultGuide
{
    /// <summary>
    /// Returns the stored FaultAdvice object itself, so two findings that hit the same phrase get
    /// the same instance. For example, "코어 4에서 정수 연산 불일치" also contains the generic "연산 불일치", but
    /// the scan meets "정수 연산 불일치" first and returns the plain CPU advice. "CPU 단독 유지 중 연산 불일치 2회"
    /// skips that entry, because it does not contain the words "정수 연산 불일치", and stops at the
    /// sustained-load CPU entry just after it.
    /// </summary>
    public static FaultAdvice? For(string? finding)
    {
        // A null, empty or whitespace-only finding returns null before the table is touched.
        // Whitespace alone could never contain any phrase anyway.
        if (string.IsNullOrWhiteSpace(finding))
            return null;

        // This is a linear scan that stops at the first hit, so the cost grows with table length
        // and only the earliest matching phrase matters. The comparison is ordinal: it matches
        // exact characters with no culture rules. A phrase spelled with different spacing, or in a
        // different Unicode normalization form, will not match.
        foreach (var (phrase, advice) in Table)
            if (finding.Contains(phrase, StringComparison.Ordinal))
                return advice;

        // Reached only when no phrase occurs anywhere in the finding. The caller gets null rather
        // than a default entry.
        return null;
    }

    /// <summary>The phrases in table order, so the ordering can be checked directly.</summary>
    internal static IEnumerable<string> Keys => Table.Select(t => t.Phrase);

    /// <summary>
    /// The table is fixed at type initialization, so this value never changes while the process
    /// runs.
    /// </summary>
    public static int Count => Table.Length;

    /// <summary>
    /// Each entry is a match phrase plus its advice. Order is the contract: a new entry must go
    /// above any existing shorter phrase that it contains as a substring. Otherwise the shorter
    /// phrase always wins and the new entry can never be returned. Also check the reverse case: a
    /// new short phrase placed early can shadow longer entries further down that contain it. Some
    /// Why texts carry inline &lt;b&gt; tags as part of the string. Each Do text holds all of its
    /// numbered steps in a single string rather than a list.
    /// </summary>
    static readonly (string Phrase, FaultAdvice Advice)[] Table =
    {
        // Memory and CPU.
        ("메모리 오류", new(
            "메모리(램)",
            "램에 써 넣은 값과 다시 읽은 값이 달랐습니다. 램 자체이거나, 램을 너무 빠르게 돌리도록 설정돼 있거나, 슬롯에 덜 꽂힌 경우입니다.",
            "① 램을 뽑았다 다시 꽂아 봅니다 ② BIOS 에서 XMP·EXPO 를 끄고(기본 속도로) 다시 검사합니다 ③ 그래도 나오면 램을 한 개씩만 꽂아 검사해 어느 쪽인지 좁힙니다 ④ 한 개만 꽂아도 나오면 그 램을 교체합니다")),
        ("캐시 계층에서 값이 변질", new(
            "CPU",
            "CPU 안쪽 캐시에 넣어 둔 값이 꺼낼 때 달라졌습니다. 램이 아니라 CPU 내부에서 일어난 일입니다.",
            "① BIOS 를 기본값으로 되돌립니다(오버클럭·전압 조정 해제) ② 쿨러를 다시 장착하고 써멀을 새로 바릅니다 ③ 그래도 나오면 CPU 교체를 검토합니다")),
        ("동시 부하 중 CPU 연산 불일치", new(
            "CPU · 전원(파워)",
            "CPU 와 그래픽카드에 <b>동시에</b> 부하가 걸릴 때만 계산이 틀렸습니다. CPU 혼자서는 멀쩡한데 전력이 함께 몰릴 때 흔들리는 것이라, 파워나 전원부가 못 버티는 경우가 많습니다.",
            "① 파워 용량과 보조전원 케이블 체결을 확인합니다 ② BIOS 를 기본값으로 되돌립니다 ③ 그래도 나오면 파워를 바꿔 검사해 봅니다")),
        ("전체 코어 동시 부하에서 연산 불일치", new(
            "CPU · 냉각 · 전원",
            "코어를 하나씩 돌릴 때는 맞았는데 <b>전부 함께</b> 돌리자 틀렸습니다. 열이나 전력이 모자랄 때 나오는 모습입니다.",
            "① 쿨러 장착 상태와 써멀을 확인합니다 ② BIOS 를 기본값으로 되돌립니다 ③ 파워 용량을 확인합니다")),
        ("정수 연산 불일치", new(
            "CPU",
            "같은 계산을 두 가지 방법으로 해서 견줬는데 답이 달랐습니다. CPU 가 값을 틀리게 처리했다는 뜻입니다.",
            "① BIOS 를 기본값으로 되돌립니다 ② 쿨러를 다시 장착합니다 ③ 그래도 나오면 CPU 교체를 검토합니다")),
        ("CPU 단독 유지 중 연산 불일치", new(
            "CPU · 쿨러 · 전원(파워)",
            "CPU 를 오래 밀 때 계산 결과가 틀렸습니다. 짧게 돌 때는 안 나오고 열이 오른 뒤에 나오는 종류입니다.",
            "① 쿨러 장착과 써멀 상태를 확인합니다 ② 바이오스에서 오버클럭·메모리 프로파일을 끄고 다시 검사합니다 ③ 그래도 나오면 CPU 를 교체해 검사합니다")),
        ("연산 불일치", new(
            "CPU",
            "CPU 가 내놓은 계산 결과가 맞지 않았습니다. 오버클럭·전압 설정이나 냉각이 모자랄 때 흔히 나옵니다.",
            "① BIOS 를 기본값으로 되돌립니다(오버클럭·전압 조정 해제) ② 쿨러를 다시 장착하고 써멀을 새로 바릅니다 ③ 그래도 나오면 CPU 교체를 검토합니다")),

        // GPU.
        ("VRAM 오류", new(
            "그래픽카드",
            "그래픽카드의 전용 메모리에 써 넣은 값이 다시 읽을 때 달랐습니다. 화면 깨짐·게임 중 튕김의 흔한 원인입니다.",
            "① 그래픽카드를 다시 꽂고 보조전원을 확실히 체결합니다 ② 그래픽카드 오버클럭 도구를 끄고 다시 검사합니다 ③ 그래도 나오면 그래픽카드를 교체합니다")),
        ("전환 부하 중 그래픽 연산 오류", new(
            "전원(파워) · 그래픽카드",
            "부하가 오르내릴 때만 그래픽 계산이 틀렸습니다. 꾸준히 밀 때는 멀쩡한데 전력이 급히 변할 때 흔들리는 것이라, 게임에서만 갑자기 꺼지는 증상과 같은 자리입니다.",
            "① 파워를 다른 것으로 바꿔 검사해 봅니다 (가장 먼저) ② 그래픽카드 보조전원을 각각 다른 케이블로 연결합니다 ③ 그래도 나오면 그래픽카드를 교체합니다")),
        ("동시 부하 중 그래픽 연산 오류", new(
            "그래픽카드 · 전원(파워)",
            "CPU 와 함께 돌릴 때만 그래픽 계산이 틀렸습니다. 전력이 함께 몰릴 때 흔들리는 것이라 파워를 먼저 봅니다.",
            "① 파워 용량과 그래픽카드 보조전원을 확인합니다 ② 그래픽카드를 다시 꽂습니다 ③ 그래도 나오면 파워를 바꿔 검사해 봅니다")),
        ("그래픽카드 연산 오류", new(
            "그래픽카드",
            "그래픽카드가 내놓은 계산 결과가 맞지 않았습니다.",
            "① 그래픽카드를 다시 꽂고 보조전원을 확실히 체결합니다 ② 그래픽 드라이버를 다시 설치합니다 ③ 그래도 나오면 그래픽카드를 교체합니다")),
        ("그래픽카드 단독 유지 중 연산 오류", new(
            "그래픽카드",
            "그래픽카드만 돌리는 중에도 계산 결과가 틀렸습니다. 다른 부품과 전력을 나눠 쓰지 않는 조건이라 카드 자체 문제로 봅니다.",
            "① 그래픽카드를 다시 꽂고 보조전원을 확실히 체결합니다 ② 그래픽 드라이버를 다시 설치합니다 ③ 그래도 나오면 그래픽카드를 교체합니다")),
        ("그래픽 고정 기능 불일치", new(
            "그래픽카드",
            "화면을 겹쳐 그리고 텍스처를 확대·축소하는 회로에서 결과가 틀렸습니다. 게임 화면이 이상해지는 자리입니다.",
            "① 그래픽 드라이버를 다시 설치합니다 ② 그래픽카드를 다시 꽂습니다 ③ 그래도 나오면 그래픽카드를 교체합니다")),
        ("렌더링 오류", new(
            "그래픽카드",
            "화면을 그려 놓고 픽셀을 하나씩 대조했더니 어긋났습니다. 실제로 화면이 깨져 보이게 되는 고장입니다.",
            "① 그래픽카드를 다시 꽂고 보조전원을 확실히 체결합니다 ② 그래픽카드 오버클럭 도구를 끕니다 ③ 그래도 나오면 그래픽카드를 교체합니다")),

        // Linkage — read this as a lost lane, not a dead part.
        ("연결 폭 부족", new(
            "슬롯 체결 상태",
            "부품이 제 속도로 꽂히지 않았습니다. 오류 없이 <b>성능만</b> 깎이는 상태라 쓰다 보면 「왜 느리지」로만 남습니다.",
            "① 그 부품을 뽑았다 <b>끝까지</b> 다시 꽂습니다 ② 슬롯과 단자에 이물이 없는지 봅니다 ③ 메인보드 설명서에서 그 슬롯이 몇 레인짜리인지 확인합니다")),

        // Storage and the rest.
        ("저장장치 이상", new(
            "저장장치(SSD·HDD)",
            "저장장치가 스스로 기록한 상태값에 문제가 잡혔습니다.",
            "① 케이블(SATA·전원)을 다시 꽂습니다 ② 제조사 도구로 펌웨어를 최신으로 올립니다 ③ 수명·예비 블록 항목이 문제면 교체합니다")),
        ("사운드 장치 이상", new(
            "메인보드 소리 장치 · 드라이버",
            "윈도우가 그 소리 장치에 문제가 있다고 표시하고 있습니다.",
            "① 메인보드 제조사 사이트에서 오디오 드라이버를 다시 설치합니다 ② 장치 관리자에서 그 장치를 지우고 다시 검색합니다")),
        ("사운드 장치 확인 필요", new(
            "메인보드 소리 장치 · 드라이버",
            "윈도우가 그 소리 장치에 대해 흔치 않은 상태를 보고했습니다. 부품 불량으로 단정할 수 있는 상태는 아닙니다.",
            "① 메인보드 제조사 사이트에서 오디오 드라이버를 다시 설치합니다 ② 장치 관리자에서 그 장치를 지우고 다시 검색합니다 ③ 그래도 같으면 BIOS 에서 온보드 오디오가 켜져 있는지 봅니다")),
        ("랜 포트 확인 필요", new(
            "메인보드 랜 포트 · 드라이버",
            "윈도우가 그 랜 포트에 오류를 표시하고 있습니다. 케이블을 안 꽂은 것과는 다른 상태입니다 — 포트 자체나 드라이버 쪽입니다.",
            "① 메인보드 제조사 사이트에서 랜 드라이버를 다시 설치합니다 ② 장치 관리자에서 그 장치를 지우고 다시 검색합니다 ③ BIOS 에서 온보드 랜이 켜져 있는지 봅니다 ④ 그래도 같으면 다른 랜케이블·공유기 포트로 바꿔 봅니다")),
        ("랜 패킷 오류 확인 필요", new(
            "랜케이블 · 공유기 포트 · 랜 포트",
            "검사하는 동안 주고받은 자료 가운데 <b>틀리거나 버려진 것</b>이 늘었습니다. 인터넷은 되지만 파일 전송이 느리거나 게임에서 끊기는 원인입니다. 다만 공유기가 붐벼도 늘 수 있어 부품 불량으로 단정하지는 않습니다.",
            "① 랜케이블을 CAT5e 이상 새것으로 바꿔 봅니다 ② 공유기의 다른 포트에 꽂아 봅니다 ③ 메인보드 제조사 사이트에서 랜 드라이버를 다시 설치합니다 ④ 그래도 같으면 다른 PC 를 같은 케이블·포트에 물려 비교합니다")),
        ("무선랜 확인 필요", new(
            "M.2 무선카드 · 안테나 · 드라이버",
            "윈도우가 무선랜 장치에 오류를 표시하고 있습니다.",
            "① 무선 드라이버를 다시 설치합니다 ② M.2 무선카드가 슬롯에 끝까지 꽂히고 나사로 고정됐는지 봅니다 ③ 안테나 선 두 가닥이 카드에 딸깍 소리가 나게 끼워졌는지 봅니다 ④ BIOS 에서 무선이 켜져 있는지 봅니다")),
        ("블루투스 확인 필요", new(
            "블루투스 · 드라이버",
            "윈도우가 블루투스 장치에 오류를 표시하고 있습니다. 무선랜과 한 칩에 들어 있는 경우가 많아, 무선랜이 함께 안 되면 카드 쪽입니다.",
            "① 블루투스 드라이버를 다시 설치합니다 ② 무선랜도 함께 안 되면 M.2 카드 장착 상태를 봅니다 ③ BIOS 에서 블루투스가 켜져 있는지 봅니다")),
        ("검사 중에 그래픽 드라이버가 멈췄다 되살아났습니다", new(
            "그래픽카드 · 드라이버 · 전원 공급",
            "화면이 잠깐 검게 깜빡이고 돌아오는 그 증상입니다. 부하를 걸었을 때 그래픽 드라이버가 응답을 멈췄다가 윈도우가 되살렸습니다. 드라이버 문제일 수도, 카드나 전원 쪽일 수도 있습니다.",
            "① 그래픽카드 드라이버를 완전히 지우고(DDU 등) 다시 설치합니다 ② 보조전원 케이블이 끝까지 꽂혔는지, 한 가닥으로 두 커넥터를 쓰고 있지 않은지 봅니다 ③ 그래픽카드를 슬롯에서 뺐다가 다시 꽂습니다 ④ 오버클럭이나 언더볼팅 설정이 있으면 기본값으로 되돌립니다 ⑤ 그래도 같으면 다른 PC 에 꽂아 보거나 다른 카드로 바꿔 봅니다")),
        ("최근에 그래픽 드라이버가 멈췄다 되살아난 기록이 있습니다", new(
            "그래픽카드 · 드라이버",
            "검사 중에 난 것은 아니고 그 전에 있었던 기록입니다. 손님이 쓰시던 중에 화면이 깜빡인 적이 있다는 뜻입니다.",
            "① 그래픽카드 드라이버를 다시 설치합니다 ② 손님께 언제 그런 일이 있었는지 여쭤 봅니다 — 특정 게임이나 프로그램에서만 나면 그쪽 설정 문제일 수 있습니다")),
        ("칩셋 종합 부하 중 하드웨어 오류", new(
            "메인보드 · 저장장치",
            "여러 장치를 한꺼번에 돌릴 때 커널이 하드웨어 오류를 적었습니다. 메인보드 칩셋이나 거기 물린 장치 쪽입니다.",
            "① 메인보드 칩셋 드라이버를 다시 설치합니다 ② NVMe·SATA 장치를 하나씩만 물려 검사해 좁힙니다 ③ BIOS 를 최신으로 올립니다")),
        ("치명적 하드웨어 오류", new(
            "부품 전반 — 윈도우 기록 확인 필요",
            "윈도우 커널이 <b>스스로 되돌리지 못한</b> 하드웨어 오류를 적었습니다. 어느 부품인지까지 적혀 있으면 위 줄에 함께 나옵니다.",
            "① 이벤트 뷰어의 「시스템」에서 WHEA-Logger 기록을 봅니다 ② 램을 한 개씩만 꽂아 검사해 좁힙니다 ③ BIOS 를 기본값으로 되돌리고 다시 검사합니다 ④ 그래도 같은 자리에서 나오면 그 부품을 교체합니다")),

        ("안전장치 작동", new(
            "냉각(쿨러) · 조립 상태",
            "부품이 상하기 전에 검사를 멈췄습니다. <b>부품이 불량이라는 뜻이 아닙니다</b> — 열이 빠지지 않아 멈춘 경우가 대부분입니다.",
            "① 쿨러가 제대로 눌려 있는지, 써멀이 발려 있는지 봅니다 ② 케이스 팬 방향과 선 정리를 확인합니다 ③ 정리한 뒤 다시 검사합니다")),
    };
}

/// <summary>One diagnosis: which part, why, and what to do.</summary>
public sealed record FaultAdvice(string Part, string Why, string Do);
