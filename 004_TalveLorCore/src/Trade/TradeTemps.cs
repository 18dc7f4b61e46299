/*
 * Turns a hardware snapshot, optional drive health readings and optional load-test temperatures
 * into a trade payload, then runs the flow that sends it. TradePayloadBuilder.Build collects
 * parts, storage entries, temperatures and a subject. It clamps the readings and passes names
 * through Clean, and it records anything it could not obtain as a text entry in an unknown list
 * capped at ten. WithUnknown merges more such entries later. TradeRunner.RunAsync optionally logs
 * in, then opens a session. It calls the supplied build delegate with the current time just before
 * submitting, and it aborts the session whenever the submit fails or is interrupted.
 */
using System.Text.Json;

namespace TalveLor.Core.Trade;

/// <summary>부하 프로그램이 남긴 표를 거래 모양으로 옮긴 값. 이 프로그램이 잰 값이 아니다.</summary>
/// <remarks>
/// 숫자는 여기서 한 번 더 자른다 (온도 0..120 °C, 차이 -50..50, 횟수 0..100000).
/// </remarks>
public sealed record TradeTempsInput(double? EquilibriumC, int? ThrottleEvents, double? BaselineDeltaC);

/// <summary>부하 검사에서 얻은 온도 값과 얻지 못한 항목을 함께 담는다.</summary>
public sealed record TradeTempsResult(TradeTempsInput? Temps, IReadOnlyList<string> Unknown);

/// <summary>거래용 payload 를 만든다.</summary>
public static class TradePayloadBuilder
{
    // 이름 길이 상한 80자.
    public const int NameMax = 80;

    // 부정 표기 제외에 쓰는 금칙어.
    public static readonly string[] BannedWords = { "공인", "인증", "보증", "안전", "합격" };

    public static TradePayload Build(SystemSnapshot snap, TradeTarget target, long nowMs,
        string virtualization,
        IReadOnlyList<TalveLor.Core.Storage.SmartLife>? smart = null,
        TradeTempsInput? temps = null, double? durationS = null)
    {
        var unknown = new List<string>();

        // 부품을 못 읽으면 넣지 않는다.
        var parts = new List<TradePart> { new("cpu", Clean(snap.Cpu.Name)) };
        // Each GPU becomes a separate part, so a machine with two GPUs lists two gpu entries.
        foreach (var g in snap.Gpus) parts.Add(new TradePart("gpu", Clean(g.Name)));
        if (snap.Memory.Count > 0)
            parts.Add(new TradePart("ram", Clean($"{snap.TotalMemoryGb:0} GB · 모듈 {snap.Memory.Count}개")));
        // The mainboard is added only when Product is non-blank. Manufacturer may be empty, and
        // Trim then drops the leading space.
        if (!string.IsNullOrWhiteSpace(snap.Board.Product))
            parts.Add(new TradePart("mainboard", Clean($"{snap.Board.Manufacturer} {snap.Board.Product}".Trim())));
        // External drives are skipped. IsSsd decides between ssd and hdd, and only the last four
        // serial characters from Tail4 are kept.
        foreach (var d in snap.Storage.Where(x => !x.IsExternal))
            parts.Add(new TradePart(IsSsd(d) ? "ssd" : "hdd", Clean(d.Model), Tail4(d.Serial)));

        List<TradeStorage>? storage = null;
        // A null smart list means health was never read, so a single unknown entry replaces it. An
        // empty list yields an empty storage list, which is sent as null.
        if (smart != null)
        {
            storage = new List<TradeStorage>();
            foreach (var s in smart)
            {
                // 한 칸도 얻지 못한 장치는 장치명만 남기고 값을 보내지 않는다.
                if (!string.IsNullOrEmpty(s.Unreadable))
                    unknown.Add(Clean($"{s.Model} 상태를 읽지 못함"));
                else
                    storage.Add(new TradeStorage(Clean(s.Model),
                        s.PowerOnHours is long h ? (int?)Math.Clamp(h, 0, 1_000_000) : null,
                        s.WrittenGb is double g ? Math.Round(Math.Clamp(g / 1000.0, 0, 100_000), 2) : null,
                        Findings(s)));
            }
        }
        else unknown.Add("저장장치 통전 시간·기록량(상태 판독 안 함)");

        TradeTemps? temp = null;
        // Temperatures are sent only if at least one of the three fields is set. An input whose
        // fields are all null is treated like no load test.
        if (temps != null && (temps.EquilibriumC != null || temps.ThrottleEvents != null || temps.BaselineDeltaC != null))
            // 온도 평형 범위 0..120, 횟수 0..100000, 차이 ±50.
            temp = new TradeTemps(Round(temps.EquilibriumC, 0, 120),
                temps.ThrottleEvents is int n ? Math.Clamp(n, 0, 100_000) : null,
                Round(temps.BaselineDeltaC, -50, 50));
        else
            unknown.Add("온도 평형·성능 제한(부하 검사 안 함)");

        // GPU 핫스팟 온도는 이 프로그램이 잰 값이 아니라 보내지 않는다.
        if (snap.Gpus.Count > 0)
            unknown.Add("GPU 핫스팟 온도(센서 제공 여부 미확인)");
        // This is an exact, case-sensitive match, so only the literal "unknown" adds this entry.
        if (virtualization == "unknown")
            unknown.Add("측정 환경(가상화 여부)");

        // The SSD subject is the first internal drive detected as an SSD; when none is (a drive
        // may not report its media type), it is the first internal drive.
        var ssdTarget = snap.Storage.FirstOrDefault(x => !x.IsExternal && IsSsd(x))
                        ?? snap.Storage.FirstOrDefault(x => !x.IsExternal);
        // If the requested target has no matching hardware, the subject falls back to pc. For
        // example, target Gpu on a machine with no GPUs yields a pc subject named from the CPU and
        // board, or "조립 PC" when the board product is blank.
        TradeSubject subject = target switch
        {
            TradeTarget.Gpu when snap.Gpus.Count > 0 =>
                new TradeSubject("gpu", Clean(snap.Gpus[0].Name), null),
            TradeTarget.Ssd when ssdTarget != null =>
                new TradeSubject("ssd", Clean(ssdTarget.Model), Tail4(ssdTarget.Serial)),
            TradeTarget.Ram when snap.Memory.Count > 0 =>
                new TradeSubject("ram", Clean($"{snap.TotalMemoryGb:0} GB · 모듈 {snap.Memory.Count}개"), null),
            _ => new TradeSubject("pc", Clean(string.IsNullOrWhiteSpace(snap.Board.Product) ? "조립 PC"
                : $"{snap.Cpu.Name} / {snap.Board.Product}"), null),
        };

        // The parts list is sent only for a pc subject. The unknown list keeps its first ten
        // entries, and the duration is clamped to 1..86400, so 0.2 becomes 1.
        return new TradePayload(subject, nowMs, new TradeEnv(virtualization),
            subject.Kind == "pc" ? parts : null,
            temp, storage != null && storage.Count > 0 ? storage : null, null,
            unknown.Take(10).ToList(), durationS is { } dur ? Math.Clamp(dur, 1, 86_400) : null);
    }

    /// <summary>부하 스냅샷 판단과 합친 정직 표기. 새 숫자는 넣지 않는다.</summary>
    public static TradePayload WithUnknown(TradePayload p, IReadOnlyList<string> extra)
    {
        // When there is nothing to add, the same payload instance is returned unchanged.
        if (extra == null || extra.Count == 0) return p;
        var cleaned = extra.Select(Clean);
        // Existing entries come first and Distinct keeps first occurrences, so if the total
        // exceeds ten, the new entries are the ones cut.
        var merged = (p.Unknown ?? Array.Empty<string>()).Concat(cleaned).Distinct().Take(10).ToList();
        return p with { Unknown = merged };
    }

    /// <summary>
    /// A null bus or media type counts as empty text. An NVMe bus alone is enough to count a drive
    /// as an SSD.
    /// </summary>
    private static bool IsSsd(StorageInfo d)
        => (d.BusType ?? "").Contains("NVMe", StringComparison.OrdinalIgnoreCase)
           || (d.MediaType ?? "").Contains("SSD", StringComparison.OrdinalIgnoreCase)
           || (d.MediaType ?? "").Contains("Solid", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// NaN or infinite values become null. Otherwise the value is clamped and then rounded to one
    /// decimal, so 130.46 becomes 120 and 45.26 becomes 45.3.
    /// </summary>
    private static double? Round(double? v, double lo, double hi)
        => v is double d && !double.IsNaN(d) && !double.IsInfinity(d) ? Math.Round(Math.Clamp(d, lo, hi), 1) : null;

    /// <summary>
    /// 시리얼 뒤 네 글자. OEM 미입력으로 채워지는 플레이스홀더는 버린다.
    /// 영숫자만 남긴다.
    /// </summary>
    public static string? Tail4(string? serial)
    {
        if (string.IsNullOrWhiteSpace(serial)) return null;

        // 공백·널 문자 등은 버리고 거래에 보낼 값만 영숫자로 모은다.
        var s = new string(serial.Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        // The length is checked after stripping, so "A1-B2" shrinks to "A1B2" and is rejected.
        if (s.Length < 6) return null;
        // A serial made of one repeated character carries no identity and is dropped.
        if (s.Distinct().Count() <= 1) return null; // 0000000000 / XXXXXXXX
        // The comparison runs on the stripped, upper-cased text, so "To Be Filled By O.E.M."
        // becomes TOBEFILLEDBYOEM and matches.
        if (s is "TOBEFILLEDBYOEM" or "DEFAULTSTRING" or "NONE" or "UNKNOWN") return null;
        // This returns the last four kept characters; for example, "S4EW-NX0R 123456" gives
        // "3456".
        return s[^4..];
    }

    // 임계는 고정값이다.
    private static IReadOnlyList<string>? Findings(TalveLor.Core.Storage.SmartLife s)
    {
        // A null reading fails its pattern and adds nothing. With five checks, Take(5) never drops
        // a finding, and the method returns null when nothing is flagged.
        var f = new List<string>();
        if (s.MediaErrors is > 0) f.Add($"미디어 오류 {s.MediaErrors}건 기록");
        if (s.PercentUsed is >= 80) f.Add($"사용 수명 {s.PercentUsed}% 소모");
        if (s.SpareRemainPercent is < 20) f.Add($"여유 블록 {s.SpareRemainPercent}% 남음");
        if (s.CriticalTempMinutes is > 0) f.Add($"위험 온도 구간 {s.CriticalTempMinutes}분 기록");
        if (s.UnsafeShutdowns is >= 100) f.Add($"비정상 전원 차단 {s.UnsafeShutdowns}회");
        return f.Count == 0 ? null : f.Take(5).Select(Clean).ToList();
    }

    /// <summary>표시용 — 제어문자·꺾쇠 제거, NFC, 금칙어가 든 이름은 대체 문구로 바꾸고 길이를 자른다.</summary>
    public static string Clean(string? raw)
    {
        // Normalizing to NFC first means that composed and decomposed forms of the same text
        // compare equally against the banned words.
        var s = (raw ?? "").Normalize(System.Text.NormalizationForm.FormC).Trim();
        // This removes characters below space, DEL, and both angle brackets, then trims again
        // because removal can expose new edge spaces.
        s = new string(s.Where(c => c >= ' ' && c != 127 && c != '<' && c != '>').ToArray()).Trim();
        // An empty result, or a name containing any banned word as an ordinal substring, is
        // replaced with a fixed phrase rather than shortened.
        if (s.Length == 0 || BannedWords.Any(w => s.Contains(w, StringComparison.Ordinal)))
            return "이름 확인 불가";
        // An over-long name keeps 79 characters plus an ellipsis, so it is never longer than
        // NameMax.
        return s.Length <= NameMax ? s : s[..(NameMax - 1)] + "…";
    }
}

/// <summary>
/// Failed outcomes carry a null code and an expiry of 0.
/// </summary>
public sealed record TradeRunOutcome(bool Ok, string? Code, long ExpiresAt, string Message);

/// <summary>세션 시작→제출을 한 흐름으로 묶는다. 화면을 모르는 순수 코어에 둔다.</summary>
public static class TradeRunner
{
    public static async Task<TradeRunOutcome> RunAsync(TradeClient client,
        Func<long, TradePayload> build, Action<string> say, bool needLogin,
        CancellationToken ct = default, Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<long>? clockMs = null,
        Action<string, string>? onDeviceCode = null)
    {
        // Without a clock, the time defaults to the current UTC Unix time in milliseconds.
        clockMs ??= () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // 연결 → 세션 → 제출 순서. now 는 제출 직전에 읽는다.
        if (needLogin)
        {
            say("report.example 에 이 프로그램을 연결합니다.");
            // A failed login returns before any session exists, so there is nothing to abort.
            if (!await client.LoginAsync((code, url) =>
            {
                say($"브라우저에서 {url} 을 열고 로그인한 뒤, 이 코드를 넣어 주세요: {code}");
                onDeviceCode?.Invoke(code, url);
            }, ct, null, delay))
                return new TradeRunOutcome(false, null, 0, "연결하지 못했습니다. 코드 입력 시간이 지났거나 취소됐습니다. 처음부터 다시 시작해 주세요.");
            say("연결됐습니다.");
        }

        // If the session fails to start, the method returns without aborting, since no session was
        // opened.
        var s = await client.StartSessionAsync(ct);
        if (!s.Ok) return new TradeRunOutcome(false, null, 0, Describe(s.Reason, s.Need, s.Available));
        say(s.HoldKind == "ticket" ? "첫 성적서 무료 발급권으로 진행합니다." : "포인트 100P 를 잡아 두고 진행합니다.");

        try
        {
            // An exception thrown by build is also caught below, so the session is still aborted.
            var payload = build(clockMs());
            var r = await client.SubmitAsync(s.SessionId, s.Nonce, payload, ct);
            if (!r.Ok)
            {
                // A rejected submit aborts the session before reporting, and up to three server
                // error strings are appended to the message.
                await SafeAbort(client, s.SessionId);
                return new TradeRunOutcome(false, null, 0,
                    Describe(r.Reason, 0, 0) + (r.Errors is { Count: > 0 } ? $" ({string.Join(", ", r.Errors.Take(3))})" : ""));
            }
            return new TradeRunOutcome(true, r.Code, r.ExpiresAt,
                $"성적서를 만들었습니다. 조회 코드 {r.Code} · 발급 후 72시간 동안 유효합니다.");
        }
        catch (OperationCanceledException)
        {
            // Cancellation aborts the session and then rethrows, so the caller still sees the
            // cancellation.
            await SafeAbort(client, s.SessionId);
            throw;
        }
        catch (Exception)
        {
            // Any other failure is turned into a failed outcome rather than propagated.
            await SafeAbort(client, s.SessionId);
            return new TradeRunOutcome(false, null, 0, "성적서를 만들다 멈췄습니다. 잡아 둔 포인트는 돌려받습니다. 잠시 뒤에 다시 시도해 주세요.");
        }
    }

    private static async Task SafeAbort(TradeClient c, string sessionId)
    {
        // The abort uses CancellationToken.None so it still runs after the caller's token is
        // cancelled. Its exceptions are swallowed, so the outcome or rethrow above is unchanged.
        try { await c.AbortSessionAsync(sessionId, CancellationToken.None); } catch { }
    }

    /// <summary>오류 표현. 코드값을 그대로 보여 주지 않는다.</summary>
    public static string Describe(string? reason, int need, int available) => reason switch
    {
        "insufficient" => $"포인트가 모자랍니다. 100P 가 필요한데 지금 {available}P 입니다. report.example 에서 후기·답변으로 포인트를 모아 주세요.",
        "session_open" => "아직 끝나지 않은 검사가 있습니다. 끝내거나 30분 뒤에 다시 시도해 주세요.",
        "too_many_reports" => "동시에 유효한 성적서가 너무 많습니다. 만료되거나 철회한 뒤에 다시 시도해 주세요.",
        "token" => "report.example 연결이 끊어졌습니다. 다시 연결해 주세요.",
        "rate" => "요청이 많습니다. 잠시 뒤에 다시 시도해 주세요.",
        "network" => "report.example 에 닿지 못했습니다. 인터넷 연결을 확인해 주세요.",
        "invalid_payload" => "검사 결과 모양이 서버 규칙에 맞지 않아 만들지 못했습니다.",
        "bad_nonce" or "no_session" or "session_closed" => "검사 시간이 지났거나 세션이 닫혔습니다. 처음부터 다시 시작해 주세요.",
        "already_done" => "이 검사로는 이미 성적서를 만들었습니다.",
        _ => "성적서를 만들지 못했습니다. 잠시 뒤에 다시 시도해 주세요.",
    };
}
