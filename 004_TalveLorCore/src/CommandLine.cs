namespace TalveLor.Core;

/// <summary>
/// 인자 처리 — 바이너리와 테스트가 같은 답을 쓰도록 한곳에 둔다.
/// (중복돼 있으면 테스트가 통과해도 실제 동작이 다를 수 있다)
/// </summary>
public static class CommandLine
{
    /// <summary>
    /// <c>--</c> 로 시작하는 모르는 옵션만 뽑는다 — 값 인자(엔드포인트 URL 등)는 건드리지 않는다.
    ///
    /// 오탈자가 통과하면 효과가 사라진다 — 예컨대 <c>--allow-power-cycel</c> 이 조용히 무시되면
    /// 재부팅 단계가 돌지 않는다.
    /// </summary>
    public static IReadOnlyList<string> Unknown(IReadOnlyList<string> args)
    {
        // Options are matched as whole tokens, so a form like "--seconds=30" is reported as
        // unknown. Values must be separate arguments.
        var unknown = new List<string>();
        // A bare "--" is not flagged because of the length check, and arguments without a leading
        // "--" are never flagged.
        foreach (var a in args)
            if (a.StartsWith("--", StringComparison.Ordinal) && a.Length > 2 && !Known.Contains(a))
                unknown.Add(a);
        return unknown;
    }

    /// <summary>
    /// 이 호출이 「새 작업을 시작하는」 것인지.
    ///
    /// 잠금은 새 작업을 시작할 때만 막아야 한다. 사용자가 마무리하러 온 호출(<c>--resumed</c>)까지
    /// 거부하면 끊긴 작업을 이어갈 길이 사라진다.
    /// </summary>
    public static bool MayRefuse(IReadOnlyList<string> args) =>
        !args.Any(a => a.Equals("--resumed", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Matching ignores case, so "--RUN" is accepted. A new option must be added here or Unknown
    /// will report it.
    /// </summary>
    public static readonly IReadOnlyCollection<string> Known = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "--run", "--quick", "--grade", "--repeat",
        "--remote", "--inject", "--allow-power-cycle",
        "--cycle-test", "--sleep-only", "--resumed",
        "--with-sleep", "--ambient", "--cooler", "--paste", "--order", "--login", "--logout", "--whoami",
        "--check",
        "--sensors", "--gpus", "--security", "--serials", "--intensity", "--bench", "--gpu", "--render-test", "--write-bench",
        "--dumps", "--probe-elevation", "--install-sensor", "--cleanup",
        "--ready", "--upload", "--as", "--yes", "--trade",
        "--target", "--dry-run", "--preview-report", "--layout", "--pdf", "--changelog-page",
        "--load-compare", "--seconds", "--rounds", "--raw", "--send-report",
        "--no-pdf",
        "--finish-uninstall", "--finish-reboot", "--finish-shutdown",
        "--help", "--version", "--no-pause", "--elevated",
    };
}
