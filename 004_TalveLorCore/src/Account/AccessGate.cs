namespace TalveLor.Core.Account;

/// <summary>
/// The access rule, as one testable pair of yes/no questions:
///   "시작하기"  — 로그인돼 있는가?    점검은 계정에 귀속되므로 비로그인 점검은 없다.
///   "중단 재개" — 재개는 중단된 세션에 묶이므로 로그인을 다시 묻지 않는다.
/// </summary>
public static class AccessGate
{
    /// <summary>
    /// Why is empty when access is allowed, and holds the message to show when it is denied.
    /// </summary>
    public sealed record Decision(bool Allowed, string Why);

    static readonly Decision Pass = new(true, "");

    /// <summary>세션이 있는가만 본다.</summary>
    public static Decision Decide(bool hasSession, bool resuming = false)
    {
        // A resume is allowed before the session is checked, because it stays tied to the
        // interrupted session.
        if (resuming) return Pass;
        if (hasSession) return Pass;
        return new(false, "account.example 계정으로 로그인해야 검사를 시작할 수 있습니다. 성적서의 업체 정보·문서번호·직인이 계정에서 나오기 때문입니다.");
    }

    /// <summary>
    /// 서버가 답한 로그인 상태로 판정한다 — 접속 불가는 막힌다. 서버 연동(검사 기록·성적서
    /// 문서번호)이 필요하기 때문이다.
    /// </summary>
    public static Decision Decide(Elvilin.AccessAnswer answer, bool resuming = false)
    {
        // Resuming passes even when the server is unreachable or the answer is null.
        if (resuming) return Pass;
        // A missing answer counts as a denial, not a pass.
        if (answer is null) return new(false, "계정 상태를 확인하지 못했습니다.");
        if (!answer.Reachable)
            return new(false, "account.example 에 연결하지 못해 검사를 시작할 수 없습니다. 인터넷 연결을 확인해 주세요. (검사 결과는 계정에 기록되므로 연결이 필요합니다)");
        // The server's own reason is shown when it is non-empty; otherwise a generic message is
        // used.
        if (!answer.Allowed) return new(false, answer.Why is { Length: > 0 } w ? w : "이 계정으로는 검사할 수 없습니다.");
        return Pass;
    }

    /// <summary>
    /// 발급분이 소진됐을 때의 사전 안내. 점검은 그대로 돌리고 성적서만 충전 후 발급된다.
    /// null 이면 안내할 것이 없는 상태다.
    /// </summary>
    public static string? PublishWarning(Elvilin.AccessAnswer? answer)
        => answer is { Reachable: true, PublishBlocked: true }
            ? "남은 성적서 발급 수가 없습니다. 검사는 진행되지만 성적서는 충전한 뒤에 발급됩니다 — 검사 결과는 이 PC 에 그대로 남습니다."
            : null;

    /// <summary>베타 프로그램 안내문 — 없으면 null.</summary>
    public static string? BetaNotice(Elvilin.AccessAnswer? answer)
        => answer is { Reachable: true, BetaNote: { Length: > 0 } n } ? n : null;

    /// <summary>저장된 로그인 이름으로만 판정한다.</summary>
    public static Decision Decide(bool resuming = false)
        => Decide(Elvilin.SavedUsername is not null, resuming);

    public const string SignUpUrl = "https://account.example/signup";
}
