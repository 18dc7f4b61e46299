using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Trade;

/// <summary>
/// 거래 성적서 서버 창구와의 대화 — 넘겨받은 HttpClient 를 씁니다.
/// <para>
/// 토큰은 이 객체에만 담습니다 — 적지 않고, 새기지 않고, Bearer 로만 보냅니다.
/// </para>
/// </summary>
public sealed class TradeClient
{
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true,
    };

    private readonly HttpClient _http;
    private readonly string _base;
    private string? _token;

    public TradeClient(HttpClient http, string baseUrl = "https://vendor.example")
    {
        _http = http;
        _base = baseUrl.TrimEnd('/');
    }

    /// <summary>토큰을 쥡니다 — 비어 있으면 지웁니다.</summary>
    public void SetToken(string? token) => _token = string.IsNullOrEmpty(token) ? null : token;

    /// <summary>
    /// Net is true only when no response arrived; Status and Body are then default and null.
    /// </summary>
    private readonly record struct Raw(bool Net, HttpStatusCode Status, JsonElement? Body);

    /// <summary>
    /// 창구에 보내기 — 몸은 JSON(camelCase), 머리는 User-Agent 와, 토큰을 쥐었으면 Bearer.
    /// 연락 실패·읽히지 않는 답은 예외 대신 펼쳐진 결과로 돌려드립니다. 호출한 쪽의 취소만 그대로 던집니다.
    /// </summary>
    private async Task<Raw> PostAsync(string path, object? body, bool auth, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _base + path);
            req.Headers.TryAddWithoutValidation("User-Agent", "TalveLor-Trade/1.0");
            // The token is sent only when the call asks for auth and a token is held; otherwise
            // the request goes out unauthenticated.
            if (auth && _token is not null)
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _token);
            // A null body is sent as "{}" so the server always receives a JSON object.
            req.Content = new StringContent(JsonSerializer.Serialize(body ?? new { }, Json), Encoding.UTF8, "application/json");

            using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            JsonElement? dom = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                try
                {
                    // Clone detaches the element from the document, so it stays valid after the
                    // document is dropped.
                    dom = JsonDocument.Parse(text).RootElement.Clone();
                }
                catch (JsonException)
                {
                    // 답이 JSON 이 아닙니다 — 본문 없이 펼쳐 보냅니다.
                }
            }

            return new Raw(false, res.StatusCode, dom);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException or IOException)
        {
            // 연락이 없었습니다.
            return new Raw(true, default, null);
        }
    }

    /// <summary>
    /// Missing, non-object or wrongly typed values yield null, so callers can test presence without
    /// catching.
    /// </summary>
    private static string? Str(JsonElement? e, string name)
        => e is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// Non-numbers and values outside the long range read as 0, which callers treat as absent.
    /// </summary>
    private static long Num(JsonElement? e, string name)
        => e is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l)
            ? l
            : 0L;

    /// <summary>
    /// Only a JSON true counts; "true" as a string or 1 is false.
    /// </summary>
    private static bool Flag(JsonElement? e, string name)
        => e is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>연락이 실패한 이유 — 몸의 reason·error, 토큰 거절은 Unauthorized 로.</summary>
    private static string Why(Raw r)
    {
        // The order matters: a network failure wins over status, and 401 and 429 win over any
        // reason in the body.
        if (r.Net) return "network";
        if (r.Status == HttpStatusCode.Unauthorized) return "token";
        if (r.Status == HttpStatusCode.TooManyRequests) return "rate";
        return Str(r.Body, "reason") ?? Str(r.Body, "error") ?? "error";
    }

    /// <summary>
    /// 기기코드를 받습니다 — 기기 인증의 첫 단계이며 토큰 없이 갑니다.
    /// 실패하면 이유를 돌아온 그대로 펼칩니다.
    /// </summary>
    public async Task<DeviceStartResult> DeviceStartAsync(CancellationToken ct = default)
    {
        var r = await PostAsync("/api/t/device/start", null, false, ct);
        // Success needs HTTP 200, ok=true and a deviceCode together; anything less is a failure.
        if (r.Net || r.Status != HttpStatusCode.OK || !Flag(r.Body, "ok") || Str(r.Body, "deviceCode") is null)
            return new DeviceStartResult(false, null, null, 0, 0, null, Why(r));
        return new DeviceStartResult(true, Str(r.Body, "deviceCode"), Str(r.Body, "userCode"),
            (int)Num(r.Body, "expiresIn"), (int)Num(r.Body, "interval"), Str(r.Body, "verifyUrl"), null);
    }

    /// <summary>허락을 살핍니다 — 연락 실패·429 는 error 로 돌려드립니다.</summary>
    public async Task<DevicePollResult> DevicePollAsync(string deviceCode, CancellationToken ct = default)
    {
        var r = await PostAsync("/api/t/device/poll", new { deviceCode }, false, ct);
        // A rate limit is reported as "error" so the login loop keeps polling instead of stopping.
        if (r.Net || r.Status == HttpStatusCode.TooManyRequests)
            return new DevicePollResult("error", null, 0);
        var status = Str(r.Body, "status");
        if (status is null)
            return new DevicePollResult("error", null, 0);
        return new DevicePollResult(status, Str(r.Body, "token"), (int)Num(r.Body, "expiresIn"));
    }

    /// <summary>
    /// 허락이 끝까지 — 코드를 보이고(<paramref name="onCode"/> 에 사용자코드·확인 주소), interval(1~30초, 없으면 3초)마다
    /// <paramref name="delay"/>로 살피며, 허락되면 토큰을 쥡니다. 만료·쓰임·알아보지 못함·시간 초과(기본 11분)면 false.
    /// </summary>
    public async Task<bool> LoginAsync(
        Action<string, string> onCode,
        CancellationToken ct = default,
        TimeSpan? timeout = null,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        delay ??= (d, c) => Task.Delay(d, c);
        var started = await DeviceStartAsync(ct);
        if (!started.Ok || started.DeviceCode is null)
            return false;
        // A missing user code is shown as empty rather than aborting the login.
        onCode(started.UserCode ?? "", started.VerifyUrl ?? "https://vendor.example/me/#device");

        // Defaults to 660 seconds, i.e. 11 minutes.
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(660));
        // A missing or non-positive interval becomes 3 s, and any value is held within 1 to 30 s,
        // e.g. 60 gives 30.
        var wait = TimeSpan.FromSeconds(Math.Clamp(started.Interval <= 0 ? 3 : started.Interval, 1, 30));
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            var p = await DevicePollAsync(started.DeviceCode, ct);
            switch (p.Status)
            {
                // "approved" without a token falls through to default and keeps polling.
                case "approved" when !string.IsNullOrEmpty(p.Token):
                    SetToken(p.Token);
                    return true;
                // These states end the login; any other status, including "pending" or "error",
                // waits and retries.
                case "expired" or "used" or "invalid":
                    return false;
                default:
                    await delay(wait, ct);
                    break;
            }
        }

        return false;
    }

    /// <summary>
    /// 이 기기의 새 검사 한 자리를 받습니다. 횟수가 모자라면 need/available 로 펼쳐지고,
    /// 실패 이유는 그대로 넘깁니다.
    /// </summary>
    public async Task<SessionStartResult> StartSessionAsync(CancellationToken ct = default)
    {
        var r = await PostAsync("/api/t/session/start", null, true, ct);
        // Need and available are read from the failure body and are 0 when the server omits them.
        if (r.Net || r.Status != HttpStatusCode.OK || !Flag(r.Body, "ok") || Str(r.Body, "sessionId") is null)
            return new SessionStartResult(false, null, null, null, Why(r), (int)Num(r.Body, "need"), (int)Num(r.Body, "available"));
        return new SessionStartResult(true, Str(r.Body, "sessionId"), Str(r.Body, "nonce"), Str(r.Body, "holdKind"), null, 0, 0);
    }

    /// <summary>이 기기가 붙들고 있는 자리를 거둡니다 — 연락이 실패해도 예외 없이 false.</summary>
    public async Task<bool> AbortSessionAsync(string sessionId, CancellationToken ct = default)
    {
        var r = await PostAsync("/api/t/session/abort", new { sessionId }, true, ct);
        return !r.Net && r.Status == HttpStatusCode.OK && Flag(r.Body, "ok");
    }

    /// <summary>
    /// 검사 기록을 냅니다. 실패하면 이유와 몸의 errors 목록을 펼쳐 보냅니다.
    /// </summary>
    public async Task<SubmitResult> SubmitAsync(string sessionId, string nonce, TradePayload payload, CancellationToken ct = default)
    {
        var r = await PostAsync("/api/t/session/submit", new { sessionId, nonce, payload }, true, ct);
        if (r.Net || r.Status != HttpStatusCode.OK || !Flag(r.Body, "ok") || Str(r.Body, "code") is null)
        {
            List<string>? errs = null;
            if (r.Body is { ValueKind: JsonValueKind.Object } el
                && el.TryGetProperty("errors", out var e) && e.ValueKind == JsonValueKind.Array)
                errs = e.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList();
            return new SubmitResult(false, null, 0, 0, Why(r), errs);
        }
        return new SubmitResult(true, Str(r.Body, "code"), Num(r.Body, "issuedAt"), Num(r.Body, "expiresAt"), null, null);
    }

    /// <summary>
    /// 확인 요청에 답합니다 — 관찰한 부품을 보내고, 돌아온 result 줄(kind·name·result·why)을 모읍니다.
    /// result 가 없으면 unknown 으로 둡니다. 실패하면 까닭만 담아 돌려드립니다.
    /// </summary>
    public async Task<AnswerResult> AnswerChallengeAsync(string code, string challenge, IReadOnlyList<ObservedPart> observed, CancellationToken ct = default)
    {
        var r = await PostAsync("/api/t/challenge/answer", new { code, challenge, observed }, true, ct);
        if (r.Net || r.Status != HttpStatusCode.OK || !Flag(r.Body, "ok"))
            return new AnswerResult(false, null, Why(r));

        var lines = new List<ChallengeLine>();
        if (r.Body is { ValueKind: JsonValueKind.Object } el && el.TryGetProperty("result", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var x in arr.EnumerateArray())
                lines.Add(new ChallengeLine(Str(x, "kind") ?? "", Str(x, "name") ?? "", Str(x, "result") ?? "unknown", Str(x, "why")));
        return new AnswerResult(true, lines, null);
    }
}
