using TalveLor.Core.Power;

namespace TalveLor.Core.Persistence;

/// <summary>
/// 검사 1회의 세션 상태. 재부팅 체인은 예고한 재부팅으로 끊긴 검사에서만
/// 이어진다. 그 밖에는 새로 시작하고, 옛 체인 기록은 보고서 기록으로만 본다.
/// </summary>
public static class CheckSession
{
    /// <summary>허용하는 재부팅 횟수의 상한. 넘으면 이어받지 않고 새로 시작한다.</summary>
    public const int MaxBootCount = 5;

    /// <summary>재부팅 뒤 검사가 자동으로 이어지지 않았을 때 사용자에게 보여 주는 문구.</summary>
    public const string AutoStartFailedMessage = "재부팅 후 검사가 이어지지 않았습니다 — 직전 검사가 재부팅 지점에서 끊겼습니다. 자동 재시작 등록이 풀렸거나, 자동 로그인이 꺼져 있어 재부팅 뒤 잠금 화면에서 멈춰 있었을 수 있습니다 (검사 전 사전 점검에서 미리 확인하실 수 있습니다)";

    /// <summary>검사 시작 시각에서 이만큼 지난 기록은 이어받지 않는다.</summary>
    public static readonly TimeSpan ResumeWindow = TimeSpan.FromHours(3);

    /// <summary>
    /// 재부팅이 실제로 일어났음을 증명하는 최소 간격. 부팅 시각은 Environment.TickCount64
    /// 로 잰 추정이라 흔들릴 수 있다. 부팅 시각이 예전 하트비트보다 이만큼 이상 이르면
    /// 재부팅이 없었던 것으로 보고 새로 시작한다.
    /// </summary>
    public static readonly TimeSpan RebootProof = TimeSpan.FromMinutes(10);

    /// <summary>
    /// 자동 시작으로 떴는데 검사를 이어받지 못했으면 조용히 끝낸다.
    /// 자동 시작이 아니던 실행은 이 규칙의 대상이 아니다.
    /// </summary>
    public static bool ShouldQuitSilently(SessionStart start, bool startedByResume)
        => startedByResume && !start.Resumed;

    /// <summary>
    /// 지금 열 검사를 정하고, 자동 시작 등록을 지운다.
    /// - 직전 검사가 예고한 재부팅으로 끊겼고, 기간·재부팅 횟수·등급·재부팅 증명이 모두
    ///   맞을 때에만 그 검사를 이어받는다.
    /// - 그 밖의 모든 경우에는 새 폴더와 <paramref name="fresh"/>의 상태로 새로 시작한다.
    /// </summary>
    public static SessionStart Decide(string runsRoot, DateTime now, Func<JournalState> fresh)
        => Decide(runsRoot, now, fresh, AutoStart.ClearResume,
            AutoStart.StartedByResume(), bootedAt: BootedAt(now));

    /// <summary>등록을 지우지 않고 이어받기만 봅니다.</summary>
    public static SessionStart Peek(
        string runsRoot, DateTime now, Func<JournalState> fresh, string? expectedGradeKey = null)
        => Decide(runsRoot, now, fresh, AutoStart.IsResumeRegistered,
            AutoStart.StartedByResume(), bootedAt: BootedAt(now), expectedGradeKey);

    /// <summary>지금 떠 있는 Windows 세션이 마지막으로 부팅된 시각입니다.</summary>
    public static DateTime BootedAt(DateTime now)
        => now - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <param name="clearAutoStart">판정 전에 한 번 부르는 자동 시작 등록 처리 (지우기 또는 확인만).</param>
    public static SessionStart Decide(string runsRoot, DateTime now, Func<JournalState> fresh,
        Func<bool> clearAutoStart, bool startedByResume = false, DateTime? bootedAt = null,
        string? expectedGradeKey = null)
    {
        ArgumentNullException.ThrowIfNull(fresh);
        ArgumentNullException.ThrowIfNull(clearAutoStart);
        var (dir, journal) = FindLatest(runsRoot);
        var verdict = CheckJournal.Inspect(journal);
        // The auto-start registration is handled only after the latest journal has been read and
        // inspected, and it is handled on every path, so a refused resume still clears it in
        // Decide.
        clearAutoStart();

        // TickCount 로 잰 부팅 시각은 흔들릴 수 있으므로, 재부팅 증명에는 RebootProof 만큼의
        // 여유를 둔다.
        var bootAt = bootedAt ?? BootedAt(now);
        // The handshake holds only when a reboot was expected, the boot came after the last
        // heartbeat, and this run was not launched by the resume registration itself.
        var handshake = journal is { RebootExpected: true }
            && bootAt > journal.LastHeartbeat && !startedByResume;
        string? resumeRefusedReason = null;
        // Only a planned-reboot verdict can resume. Each check below sets a refusal reason, and
        // the first one that fails wins.
        if (verdict.Kind == ResumeKind.PlannedReboot && journal is not null && dir is not null)
        {
            var gap = now - journal.StartedAt;
            if (gap > ResumeWindow)
                resumeRefusedReason = $"직전 기록이 {gap.TotalHours:0}시간 전이라 이어받지 않고 새로 시작합니다";
            else if (journal.BootCount >= MaxBootCount)
                resumeRefusedReason = $"재부팅이 {journal.BootCount}회에 이르러 더 진행하지 않습니다 " +
                    $"(무한 재부팅 방지)";
            // 호출자가 기대한 등급과 직전 검사의 등급이 다르면 그 검사로 이어지지 않습니다.
            else if (expectedGradeKey is { Length: > 0 }
                     && journal.GradeKey is { Length: > 0 } g
                     && !string.Equals(expectedGradeKey, g, StringComparison.OrdinalIgnoreCase))
                resumeRefusedReason = $"직전 검사는 다른 등급({g})이라 이어받지 않고 새로 시작합니다";
            else if (journal.LastHeartbeat != default
                     && bootAt < journal.LastHeartbeat - RebootProof)
                resumeRefusedReason = "재부팅이 실제로 일어나지 않았습니다 — 직전 기록 이후 이 PC 가 껐다 켜지지 않았습니다. 이어받지 않고 새로 시작합니다";

            if (resumeRefusedReason is null)
                return new SessionStart(dir, journal, true, verdict, null, handshake);
        }

        // A refused or impossible resume still carries the old verdict and the reason, so the
        // caller can report why it started fresh.
        return new SessionStart(NewDirectory(runsRoot, now), fresh(), false, verdict,
            resumeRefusedReason, handshake);
    }

    /// <summary>runs 안에서 상태 파일이 가장 최근에 쓰인 폴더를 찾아 읽습니다. 읽지 못하면 없는 것으로 봅니다.</summary>
    public static (string? Dir, JournalState? State) FindLatest(string runsRoot)
    {
        try
        {
            // A missing root, an unreadable folder or a journal that fails to load all come out as
            // (null, null), which Decide treats as having no earlier check.
            if (!Directory.Exists(runsRoot)) return (null, null);
            // 폴더가 남아 있어도 상태 파일이 없거나 읽을 수 없으면 새 세션으로 시작합니다.
            var dir = Directory.EnumerateDirectories(runsRoot)
                .Select(d => (Dir: d, State: Path.Combine(d, "state.json")))
                .Where(x => File.Exists(x.State))
                .OrderByDescending(x => File.GetLastWriteTimeUtc(x.State))
                .FirstOrDefault().Dir;
            if (dir is null) return (null, null);
            var loaded = CheckJournal.Load(dir);
            return loaded is null ? (null, null) : (dir, loaded);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// 새 폴더 이름은 초 단위 시각입니다. 이미 있으면 -2 부터 -99 까지의 충돌 접미사를
    /// 붙입니다.
    /// </summary>
    public static string NewDirectory(string runsRoot, DateTime now)
    {
        var stamp = now.ToString("yyyyMMdd-HHmmss");
        var candidate = Path.Combine(runsRoot, stamp);
        // After -99 the loop stops and returns that name even if it already exists. So a 101st
        // folder in the same second reuses "…-99".
        for (var n = 2; Directory.Exists(candidate) && n < 100; n++)
            candidate = Path.Combine(runsRoot, $"{stamp}-{n}");
        return candidate;
    }

    public static CheckJournal Open(SessionStart start)
    {
        ArgumentNullException.ThrowIfNull(start);
        var journal = new CheckJournal(start.Directory, start.State);
        // 예약한 재부팅이 실제로 일어났다 (Decide가 검증했다).
        if (start.Resumed) journal.MarkBooted();
        return journal;
    }
}
