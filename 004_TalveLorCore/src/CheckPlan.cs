namespace TalveLor.Core;

/// <summary>
/// 검사를 구성하는 단계.
///
/// 이름이 갈라져 있으면 사용자는 「화면의 검사 항목」과 「로그·성적서의 단계 이름」을
/// 같은 것으로 보지 못한다 — 그리고 성적서에는 빠진 항목이 사라져 남는다.
/// 이 목록 하나가 단계 이름의 출처다.
/// </summary>
public sealed record CheckStage(string Id, string Name, string Why, bool Required);

/// <summary>
/// Step order is taken from the order of All, so moving an entry changes both run order and report
/// order.
/// </summary>
public static class CheckStages
{
    /// <summary>
    /// 실행 순서 — 의존 관계를 지킨다: 계단식 예열이 실제 부하를 걸며 실패를 드러내고,
    /// 그 위에서 구성 요소별 검산이, 그 뒤에 연결 상태와 재부팅 순환이 돈다.
    ///
    /// 이 목록의 순서가 설계다 — 화면 순서도 성적서 순서도 여기서 온다.
    /// </summary>
    public static readonly IReadOnlyList<CheckStage> All = new[]
    {
        new CheckStage("preflight", "사전 건강검진",
            "부하를 걸어도 되는 상태인지 먼저 봅니다 — 이미 뜨겁거나 오류 이력이 있으면 시작하지 않습니다.",
            Required: true),
        new CheckStage("ramp", "계단식 예열",
            "부하를 한 번에 올리지 않고 단계로 올립니다 — 전력 급변으로 인한 셧다운을 막습니다.",
            Required: true),
        new CheckStage("cpu", "CPU 부하·검산",
            "연속 연산을 돌리며 결과가 맞는지 비트 단위로 검산합니다. 계산이 틀리는 CPU 를 잡습니다.",
            Required: false),
        new CheckStage("memory", "메모리 패턴 검사",
            "패턴을 쓰고 되읽어 비교합니다. 램 불량은 「가끔 튕김」의 가장 흔한 원인입니다.",
            Required: false),
        new CheckStage("gpu", "그래픽카드",
            "VRAM 전 영역과 연산·렌더링 회로를 봅니다. 화면 깨짐·게임 튕김이 여기서 나옵니다.",
            Required: false),
        new CheckStage("storage", "저장장치",
            "수명·예비 블록·오류 이력과 속도를 봅니다. 「지금 멀쩡함」과 「곧 죽음」은 다릅니다.",
            Required: false),
        new CheckStage("link", "부품 연결 상태",
            "그래픽카드가 제 속도로 꽂혔는지 등을 봅니다. 덜 꽂히면 오류 없이 성능만 깎입니다.",
            Required: false),
        new CheckStage("cycle", "재부팅 · 절전 복귀",
            "껐다 켜고 절전에서 깨워 봅니다. 조립 직후에만 나는 고장이 여기서 드러납니다.",
            Required: false),
        new CheckStage("facts", "구성 정보",
            "어떤 부품이 들어갔는지 성적서에 적습니다.",
            Required: true),
        new CheckStage("bench", "성능 실측",
            "이 구성이 실제로 어느 정도 속도를 내는지 잽니다.",
            Required: false),
        new CheckStage("report", "성적서 발급",
            "검사 결과를 문서로 만들고 조회 주소를 냅니다.",
            Required: true),
    };

    /// <summary>CLI 사용자가 실제로 고를 수 있는 단계 — 필수 단계(예열·성적서)는 빼 줄 수 없다.</summary>
    public static IReadOnlyList<CheckStage> Selectable
        => All.Where(s => !s.Required).ToList();

    /// <summary>
    /// Every Id, optional stages included, so passing null to Normalize runs the full check.
    /// </summary>
    public static IReadOnlyList<string> Default
        => All.Select(s => s.Id).ToList();

    public static CheckStage? Find(string id) =>
        All.FirstOrDefault(s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// 선택된 단계 — 필수 단계는 항상 포함된다(검사 자체가 성립하지 않으므로).
    /// 선택이 없으면(null) 전체다.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IReadOnlyList<string>? chosen)
    {
        // Only null means "everything"; an empty list keeps just the required stages.
        if (chosen == null) return Default;
        // Null entries are dropped and duplicates collapse, and matching ignores case, so "CPU"
        // and "cpu" count once.
        var set = new HashSet<string>(chosen.Where(x => x != null), StringComparer.OrdinalIgnoreCase);
        // The result follows All's order, not the caller's order, and ids that match no stage are
        // silently ignored.
        return All.Where(s => s.Required || set.Contains(s.Id)).Select(s => s.Id).ToList();
    }

    /// <summary>이 단계를 돌리는지.</summary>
    public static bool IsOn(IReadOnlyList<string>? chosen, string id) =>
        Normalize(chosen).Contains(id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// 건너뛴 단계를 「했다」고 적지 않게 하는 문장들 — 사용자가 뺀 검사를 성적서가 한 것처럼
    /// 말하지 않도록, 사람이 읽을 때 「뭘 빼셨는지」가 드러나게 한다.
    /// </summary>
    public static IReadOnlyList<string> SkippedNotes(IReadOnlyList<string>? chosen)
    {
        // With null nothing is skipped, so this returns an empty list. Required stages never
        // appear because Normalize always keeps them.
        var on = Normalize(chosen);
        return All.Where(s => !s.Required && !on.Contains(s.Id, StringComparer.OrdinalIgnoreCase))
            .Select(s => s.Name + " — 검사 항목에서 빼셨습니다 (이 검사는 하지 않았습니다)")
            .ToList();
    }
}
