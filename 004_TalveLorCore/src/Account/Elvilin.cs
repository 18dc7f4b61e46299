using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalveLor.Core.Certification;
using TalveLor.Core.Persistence;
using TalveLor.Core.Report;

namespace TalveLor.Core.Account;

/// <summary>
/// 계정 서비스 연결. 로그인하면 검사 반영에도 그 계정의 업체 정보가 자동으로 쓰인다.
/// 토큰은 계정 폴더의 account.json 에 저장한다 — 비밀번호는 보관하지 않는다.
/// </summary>
public sealed class Elvilin
{
    /// <summary>계정 서비스 주소 — 환경변수 TALVELOR_ACCOUNT_BASE 로 덮어쓴다.</summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable("TALVELOR_ACCOUNT_BASE")?.Trim().TrimEnd('/') is { Length: > 0 } e ? e : "https://portal.example/luxauth";
    public const string GuideUrl = "https://portal.example/check/";

    private readonly HttpClient _http;

    /// <summary>성적서 서식 수정을 보내는 몸. 서버가 받는 이름이 camelCase 라 이름 정책만 바꾼다.</summary>
    public static string ReportFormBody(string session, ReportTemplate form) =>
        JsonSerializer.Serialize(new { session, form }, FormJson);

    public Elvilin(HttpClient? http = null)
    {
        // A supplied client is used with its own timeout. Only the client created here gets the
        // 12-second limit.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    }

    private static string TokenPath => Path.Combine(Paths.DataRoot, "account.json");

    private static Saved Load()
    {
        try
        {
            var path = TokenPath;
            if (!File.Exists(path)) return new Saved();
            // A file containing the JSON literal null deserializes to null, so it falls back to an
            // empty Saved, the same as a missing or unreadable file.
            var loaded = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path), Json) ?? new Saved();
            return loaded;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return new Saved(); }
    }

    private static void Store(Saved s)
    {
        // A failed write is ignored, so the in-memory value holds only for the current operation.
        // The next Load reads whatever is still on disk.
        try { AtomicFile.WriteAllText(TokenPath, JsonSerializer.Serialize(s, Json)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* 보관하지 못하면 이번 동안만 쓴다 */ }
    }

    /// <summary>마지막으로 일한 직원 이름 — 다음 검사의 직원 이름으로 미리 들어간다.</summary>
    public static string LastOperator => Load().LastOperator;

    /// <summary>검사할 때 담당자로 보낼 직원 이름을 기억해 둬 다음에 바로 쓰게 한다.</summary>
    public static void RememberOperator(string? name)
    {
        var saved = Load();
        // Null is stored as an empty string, and surrounding spaces are trimmed before storing.
        saved.LastOperator = (name ?? "").Trim();
        Store(saved);
    }

    /// <summary>받은 계정 이름 — 창을 닫았다 켜도 "로그인됨"으로 보이게 둔다. 세션이 없으면 null.</summary>
    public static string? SavedUsername
    {
        // Load never returns null, so only the Session check changes the result. A username
        // without a session reads as not signed in.
        get { var s = Load(); return s == null || string.IsNullOrEmpty(s.Session) ? null : s.Username; }
    }

    /// <summary>로그아웃 없이 창을 닫을 때 세션을 지울지를 묻기 전에 본다.</summary>
    public static bool KeepSignedIn => Load().Keep;

    /// <summary>로그아웃 없이 닫는 경로에서 세션을 지운다. 지운 경우에만 참.</summary>
    public static bool ForgetIfNotKept()
    {
        var saved = Load();
        if (saved.Session.Length == 0) return false; //               지울 세션이 없다
        if (saved.Keep) return false; //                              계속 로그인해 둔다
        // An update restart skips the forget step once: the flag is cleared and the session
        // survives this one close. A second close without a new mark will clear it.
        if (saved.ResumeAfterUpdate) //                               업데이트해 다시 켜는 경로 — 세션을 살려 두고 표시만 비운다
        {
            saved.ResumeAfterUpdate = false;
            Store(saved);
            return false;
        }
        // Only LastOperator carries over, so Keep and ResumeAfterUpdate return to false along with
        // the cleared session and username.
        Store(new Saved { LastOperator = saved.LastOperator });
        return true;
    }

    /// <summary>다음 실행이 업데이트해 다시 켜지는 세션임을 표시해, 그 실행까지 세션을 남겨 둔다.</summary>
    public static void MarkResumeAfterUpdate()
    {
        var saved = Load();
        // Setting the flag only matters when the next close would forget the session. With no
        // session or with Keep set, ForgetIfNotKept already returns false.
        if (saved.Session.Length == 0 || saved.Keep) return; // 없으면 이을 것도 없고, 계속 로그인하는 상태는 따로 남는다
        saved.ResumeAfterUpdate = true;
        Store(saved);
    }

    public static string? SavedSession
    {
        // An empty session is reported as null, so callers test for null and never compare against
        // an empty string.
        get { var s = Load(); return s == null || string.IsNullOrEmpty(s.Session) ? null : s.Session; }
    }

    public async Task<LoginResult> LoginAsync(string username, string password, bool keep = true, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return LoginResult.Fail("아이디와 비밀번호를 입력하세요.");
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/login",
                new { username = username.Trim(), password }, Json, ct);
            LoginBody? body = null;
            try { body = await res.Content.ReadFromJsonAsync<LoginBody>(Json, ct); } catch (JsonException) { }
            // The success status is checked after the body is read, so a failure that still sends
            // a JSON body can show the server's own message. A body that is not JSON reads as none,
            // and the status explains the failure.
            if (!res.IsSuccessStatusCode || body is null || !body.Ok || string.IsNullOrEmpty(body.Session))
                return LoginResult.Fail(body?.Message ?? Explain(res.StatusCode));

            // 토큰만 저장한다 — 비밀번호는 보관하지 않는다.
            Store(new Saved { Session = body.Session, Username = body.Name ?? username.Trim(), LastOperator = Load().LastOperator, Keep = keep });
            return new LoginResult(true, body.Name ?? username.Trim(), null);
        }
        catch (TaskCanceledException) { return LoginResult.Fail("portal.example 에 연결하지 못했습니다 (시간 초과). 로그인 없이도 검사할 수 있습니다."); }
        catch (HttpRequestException e) { return LoginResult.Fail("portal.example 에 연결하지 못했습니다 — " + e.Message); }
    }

    private static string Explain(HttpStatusCode code) => code switch
    {
        HttpStatusCode.Unauthorized => "아이디 또는 비밀번호가 올바르지 않습니다.",
        HttpStatusCode.Forbidden => "이 계정으로는 로그인할 수 없습니다 (승인 대기·정지·만료).",
        _ => $"로그인에 실패했습니다 ({(int)code})."
    };

    /// <summary>로그인한 사람의 매장 등록 정보(상호·대표자·사업자번호·주소·연락처·홈페이지). <see cref="ShopInfo.None"/> = 로그인하지 않았음.</summary>
    public async Task<ShopInfo> ShopAsync(CancellationToken ct = default)
    {
        var saved = Load();
        if (string.IsNullOrEmpty(saved.Session)) return ShopInfo.None;
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/shop/me", new { session = saved.Session }, Json, ct);
            // A 401 clears the stored session but keeps LastOperator, so the app shows as signed
            // out from the next read onward.
            if (res.StatusCode == HttpStatusCode.Unauthorized) { Store(new Saved { LastOperator = saved.LastOperator }); return ShopInfo.None; }
            var body = await res.Content.ReadFromJsonAsync<ShopBody>(Json, ct);
            if (body is null || !body.Ok || body.Shop is null) return ShopInfo.None;
            var s = body.Shop;
            return new ShopInfo(s.Username ?? saved.Username, s.Name ?? "", s.Company ?? "", s.Ceo ?? "", s.BizNo ?? "",
                s.Address ?? "", s.Phone ?? "", s.Email ?? "", s.BizType ?? "", s.BizItem ?? "", s.PublicUrl ?? "",
                body.Complete, body.Missing ?? [], s.DocPrefix ?? "", s.StampPng ?? "", s.LogoPng ?? "", s.LogoSq1Png ?? "", s.LogoSq2Png ?? "", s.AppName ?? "");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return ShopInfo.None; }
    }

    /// <summary>검사를 시작해도 되는지 서버에 묻는다.</summary>
    public async Task<AccessAnswer> CheckAccessAsync(CancellationToken ct = default)
    {
        var saved = Load();
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/access/check",
                new { session = saved.Session }, Json, ct);
            var body = await res.Content.ReadFromJsonAsync<AccessBody>(Json, ct);
            // The first flag is "reachable": an answer that cannot be read is reported as
            // reachable but not allowed, which keeps it apart from Offline.
            if (body is null || !body.Ok) return new AccessAnswer(false, false, body?.Message ?? "응답을 읽지 못했습니다.", null, false);
            return new AccessAnswer(true, body.Allowed, body.Message ?? "", body.Remaining, body.PublishBlocked, body.BetaNote);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        { return AccessAnswer.Offline; }
    }

    /// <summary>남은 인증 검사 횟수와 계정 등급 — 검사를 시작하기 전에 본다. 시작 허가의 근거가 아니다.</summary>
    public async Task<CertPlanAnswer> CertPlanAsync(CancellationToken ct = default)
    {
        var saved = Load();
        if (string.IsNullOrEmpty(saved.Session))
            return CertPlanAnswer.Unavailable(CertPlanAnswer.NeedSignIn);
        return await CertPlanAsync(saved.Session, ct);
    }

    /// <summary>공짜 단계 부여·갱신. 서버를 못 닿으면 가장 좁은 등급으로 답한다.</summary>
    public async Task<Entitlements> GrantAsync(CancellationToken ct = default)
        => await GrantAsync(TalveLor.Core.Bench.Ranking.InstallId.Value, ct);

    internal async Task<Entitlements> GrantAsync(string installId, CancellationToken ct)
    {
        // 기기 번호를 못 만들었으면 서버에 올리지 않는다 — 모두가 공유하는 번호로 올라가 기기를 가르지 못하는 일을 막는다.
        if (!TalveLor.Core.Bench.Ranking.InstallId.Looks(installId))
            return Entitlements.Narrowest;
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/free/grant", new { installId }, Json, ct);
            // Every failure path below returns Entitlements.Narrowest, so a network or parse error
            // never grants more than the narrowest tier.
            if (!res.IsSuccessStatusCode)
                return Entitlements.Narrowest;
            var body = await res.Content.ReadFromJsonAsync<GrantBody>(Json, ct);
            // Ok 가 아니면 가장 좁은 등급으로 답해 오류에서 닫힌다.
            if (body is null || !body.Ok) return Entitlements.Narrowest;
            return new Entitlements(body.Blocked, body.BlockedWhy ?? "", body.QuickCheck, body.Benchmark, body.Smart, body.Configuration);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or NotSupportedException)
        { return Entitlements.Narrowest; }
    }

    internal async Task<CertPlanAnswer> CertPlanAsync(string session, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/cert/plan", new { session }, Json, ct);
            if (!res.IsSuccessStatusCode)
                return CertPlanAnswer.Unavailable(await WhyAsync(res, ct));
            var body = await res.Content.ReadFromJsonAsync<CertPlanBody>(Json, ct);
            // A missing or empty server message falls back to the shared NotReceived text, so the
            // same situation always shows the same wording.
            if (body is null || !body.Ok)
                return CertPlanAnswer.Unavailable(string.IsNullOrEmpty(body?.Message) ? CertPlanAnswer.NotReceived : body!.Message!);
            return new CertPlanAnswer(true, body.Plan ?? "", body.PerMonth, body.LongRunPerMonth, body.Month ?? "",
                body.Used, body.LongRunUsed, body.Left, body.LongLeft, "", body.LongTiers);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or NotSupportedException)
        { return CertPlanAnswer.Unavailable(CertPlanAnswer.NotReceived); }
    }

    /// <summary>인증 검사의 시작을 승인받는다. 차감은 서버에서만 한다.</summary>
    public async Task<CertStartAnswer> CertStartAsync(CertTier tier, CancellationToken ct = default)
    {
        var saved = Load();
        if (string.IsNullOrEmpty(saved.Session))
            return CertStartAnswer.Refused(CertPlanAnswer.NeedSignIn);
        return await CertStartAsync(saved.Session, tier, ct);
    }

    internal async Task<CertStartAnswer> CertStartAsync(string session, CertTier tier, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/cert/start",
                new { session, certTier = CertTiers.For(tier).Name }, Json, ct);
            if (!res.IsSuccessStatusCode)
                return CertStartAnswer.Refused(await WhyAsync(res, ct));
            var body = await res.Content.ReadFromJsonAsync<CertStartBody>(Json, ct);
            if (body is null || !body.Ok)
                return CertStartAnswer.Refused(string.IsNullOrEmpty(body?.Message) ? CertPlanAnswer.NotReceived : body!.Message!);
            return new CertStartAnswer(true, body.Allowed, body.Why ?? "", body.Left, body.LongLeft, body.Month ?? "");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or NotSupportedException)
        { return CertStartAnswer.Refused(CertPlanAnswer.NotReceived); }
    }

    /// <summary>실패 응답의 이유 — 인증 만료와 서버가 준 사유를 구분한다. 본문이 읽히지 않으면 일반 문구로 둔다.</summary>
    private async Task<string> WhyAsync(HttpResponseMessage res, CancellationToken ct)
    {
        // A 401 is answered without reading the body, because an expired sign-in needs its own
        // wording whatever the server sent.
        if (res.StatusCode == HttpStatusCode.Unauthorized)
            return CertPlanAnswer.SignInExpired;
        try
        {
            var body = await res.Content.ReadFromJsonAsync<CertErrorBody>(Json, ct);
            if (!string.IsNullOrEmpty(body?.Message)) return body!.Message!;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or NotSupportedException) { }
        // Any failure to read the body, or a body with no message, ends in NotReceived.
        return CertPlanAnswer.NotReceived;
    }

    /// <summary>계정에 저장된 회사 정보. 로그인하지 않았으면 내 컴퓨터의 캐시.</summary>
    public async Task<AccountProfile?> ProfileGetAsync(CancellationToken ct = default)
    {
        var saved = Load();
        var cached = AccountProfile.LoadCache(saved.Username);
        if (string.IsNullOrEmpty(saved.Session)) return cached;
        return await ReconcileAsync(cached,
            p => UploadProfileAsync(saved.Session, p, ct),
            () => DownloadProfileAsync(saved.Session, ct),
            p => p.SaveCache(saved.Username));
    }

    /// <summary>보내지 못한 값이 캐시에 있으면 먼저 서버에 보내고, 없으면 서버에서 받아 캐시에 남긴다.
    /// 이어지지 않았으면 캐시의 값을 그대로 쓴다.</summary>
    internal static async Task<AccountProfile?> ReconcileAsync(
        AccountProfile cached,
        Func<AccountProfile, Task<bool>> upload,
        Func<Task<AccountProfile?>> download,
        Action<AccountProfile> keep)
    {
        if (cached.PendingUpload)
        {
            // 보내지 못한 값을 서버의 값으로 덮지 않고 먼저 보낸다.
            var mine = cached with { PendingUpload = false };
            // The profile is saved as done only after the server accepts it. If the upload fails,
            // the cached copy keeps PendingUpload set, so the next call tries the upload again
            // instead of taking the server's older values.
            if (await upload(mine)) { keep(mine); return mine; } //   받아들여졌으면 완료로 남긴다
            return cached; //                                         이어지지 않았으면 보내지 못한 값을 놓아 둔다
        }
        // The server copy is read only when nothing is waiting to be sent, so a local edit that
        // was never sent cannot be overwritten by a download.
        var fromServer = await download();
        if (fromServer is null) return cached; //                     이어지지 않았으면 보유한 값을 그대로 쓴다
        keep(fromServer);
        return fromServer;
    }

    private async Task<AccountProfile?> DownloadProfileAsync(string session, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/profile/get", new { session }, Json, ct);
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadFromJsonAsync<ProfileBody>(Json, ct);
            return body is { Ok: true, Profile: { } p } ? p : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException) { return null; }
    }

    /// <summary>서버에 보냈고 받아들여졌는지.</summary>
    internal async Task<bool> UploadProfileAsync(string session, AccountProfile profile, CancellationToken ct)
    {
        try
        {
            // The profile is sent with the shared Json options, so property names go out as
            // declared, not camelCase. Only ReportFormBody applies camelCase.
            using var upPut = await _http.PostAsJsonAsync(
                $"{BaseUrl}/api/profile/put", new { session, profile, appVersion = "0.1.2608377" }, Json, ct);
            return upPut.IsSuccessStatusCode;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; }
    }

    /// <summary>회사 정보를 저장한다. 서버에 받아들여졌는지를 돌려준다.</summary>
    public async Task<bool> ProfilePutAsync(AccountProfile profile, CancellationToken ct = default)
    {
        var saved = Load();
        // 쓰기 시각은 지금이다. 로그인하지 않았으면 서버에 보내지 않는다.
        return await PutAsync(profile, DateTime.UtcNow,
            string.IsNullOrEmpty(saved.Session) ? null : p => UploadProfileAsync(saved.Session, p, ct),
            p => p.SaveCache(saved.Username));
    }

    /// <summary>내 컴퓨터에 먼저 보낼 값으로 남기고, 서버에 저장을 보낸다. 받아들여졌으면 완료로 다시 지역 캐시에 남긴다
    /// — 그러지 않으면 다음 접속에서 서버의 예전 값으로 보이거나 대기 표시가 오래 남는다.
    /// <paramref name="upload"/> 은 보낸 값이 받아들여졌는지를 돌려주고, <paramref name="keep"/> 은 놓아 둘 값을 받는다.</summary>
    internal static async Task<bool> PutAsync(
        AccountProfile profile,
        DateTime now,
        Func<AccountProfile, Task<bool>>? upload,
        Action<AccountProfile> keep)
    {
        // A profile with no SavedAt is refused outright, and nothing is written to the cache or
        // sent to the server.
        if (profile.SavedAt is null) return false;
        // The cached copy is marked as pending before any network call. If the process stops
        // mid-upload, the next ReconcileAsync finds the flag and sends the edit again.
        var mine = profile with { SavedAt = now, PendingUpload = true };
        keep(mine); //                                               사용자의 채택은 이어지는지와 관계없이 지역에 남는다
        if (upload is null) return false; //                          로그인하지 않았으면 서버에 보낼 수 없다
        // The copy that is sent already has PendingUpload false, so the server never stores the
        // pending flag.
        var done = mine with { PendingUpload = false }; //            서버에 받아들여진 것이 확인된 값만 '완료'로 남긴다
        // If the upload fails, the cache keeps the pending copy written above and false is
        // returned. The edit is still kept on this computer.
        if (!await upload(done)) return false; //                    이어지지 않았으면 대기 상태로 다시 쓸 수 있게 둔다
        keep(done);
        return true;
    }

    /// <summary>로그아웃. 로컬의 세션·사용자 캐시(마지막 직원 이름 제외)를 지우고, 서버의 세션을 무효화한다.</summary>
    public async Task LogoutAsync(CancellationToken ct = default)
    {
        var saved = Load();
        // 토큰·세션 등 로컬 세션 정보를 모두 삭제(LastOperator는 설정용으로 보존)
        Store(new Saved { LastOperator = saved.LastOperator });
        AccountProfile.Forget(saved.Username);

        // The cached profile is dropped even when there was no session, because it is keyed by the
        // stored username.
        if (string.IsNullOrEmpty(saved.Session)) return;

        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/logout", new { session = saved.Session }, Json, ct);
            // 서버에서 세션을 무효화 — 실패해도 로컬은 이미 지워졌으므로 무시
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { /* 서버 실패 무시 */ }
    }

    /// <summary>보고 결과의 상태 표시. 보낸 적이 없으면 "안함".</summary>
    public static string PublishState(PublishResult? r) => r == null ? "안함" : (r.Ok ? "ok" : r.Queued ? "대기" : "실패:" + (r.Why ?? "알 수 없는 이유"));

    /// <summary>확인증(성적서 HTML)을 올린다. 받아들여지면 조회 주소를 돌려준다.
    /// 결과 본문은 기기 밖으로 나가지 않고 완성된 성적서 HTML 만 보낸다.</summary>
    public async Task<PublishResult> PublishAsync(string token, string html, string serial, string grade, string verdict,
        DateTime checkedAt, string operatorName = "", CancellationToken ct = default)
    {
        var saved = Load();
        if (string.IsNullOrEmpty(saved.Session))
            return new PublishResult(false, null, "portal.example 에 로그인하지 않아 보관하지 않았습니다");
        if (!LookupToken.IsValid(token))
            return new PublishResult(false, null, "조회 번호 형식이 잘못됐습니다", 0, false, Retryable: false); // 같은 경로는 다시 해도 같다 — 보관함에 쌓지 않는다
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/report/publish", new
            {
                session = saved.Session,
                token, html, serial, grade, verdict,
                @operator = operatorName ?? "",
                checkedAt = checkedAt.ToString("o"),
            }, Json, ct);

            var body = await res.Content.ReadFromJsonAsync<PublishBody>(Json, ct);
            if (body is { Ok: true } && !string.IsNullOrEmpty(body.Url))
                return new PublishResult(true, body.Url, null, body.RetentionDays);

            // 실패는 무엇이 잘못됐는지 그대로 보여 준다(한도·서식·인증·거부).
            var why = body?.Error switch
            {
                "nosession" => "로그인이 만료돼 보관하지 못했습니다 — 다시 로그인하세요",
                "toobig"    => "성적서가 너무 커서 보관하지 못했습니다",
                "full"      => "보관 한도에 도달했습니다 — portal.example 에서 오래된 성적서를 정리하세요",
                "taken"     => "같은 조회 번호가 이미 있습니다",
                // 인증 서비스의 사유 문구는 그대로 보여 준다 — 이 사유만 등급을 고치면 풀리므로.
                "certmismatch" => body?.Message is { Length: > 0 } m ? m : "이 등급으로 검사를 시작한 기록이 없어 인증서를 발급할 수 없습니다.",
                _           => $"보관하지 못했습니다 ({(int)res.StatusCode})",
            };
            // certmismatch 는 보관함에 담지 않는다 — 같은 줄로 다시 보내도 풀리지 않는다.
            return new PublishResult(false, null, why, 0, Queued: false, Retryable: body?.Error != "certmismatch");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException or NotSupportedException)
        {
            // A network, timeout or parse failure keeps the default Retryable of true, so
            // PublishOrQueueAsync queues the report.
            return new PublishResult(false, null, "portal.example 에 연결하지 못해 보관하지 못했습니다");
        }
    }

    /// <summary>보내기를 시도하고, 보내지 못하면 관리번호본을 임시 폴더에 보관해 다음 접속에 보낸다.
    /// 다시 시도할 성격이 아닌 실패는 보관하지 않는다.</summary>
    public async Task<PublishResult> PublishOrQueueAsync(
        string token, string html, string serial, string grade, string verdict, DateTime checkedAt,
        string operatorName = "", string? outboxDir = null, CancellationToken ct = default)
    {
        var r = await PublishAsync(token, html, serial, grade, verdict, checkedAt, operatorName, ct);
        if (r.Ok) return r;
        // A failure that is not retryable is returned as is, with Queued false and no file
        // written.
        if (!r.Retryable) return r; // 서버가 거부한 것(인증 불일치)은 보관하지 않는다 — 같은 경로로 풀리지 않는다
        var ok = ReportOutbox.Enqueue(outboxDir ?? Paths.ReportOutbox,
            new ReportOutbox.Item(token, serial, grade, verdict, checkedAt, operatorName, DateTime.Now), html);
        // Queued mirrors whether Enqueue succeeded. The "saved to send later" note is added only
        // when the item was actually written.
        return r with { Queued = ok, Why = ok ? (r.Why ?? "보관하지 못했습니다") + " — 나중에 다시 보내려고 담아 뒀습니다" : r.Why };
    }

    /// <summary>서버에 보관된 것으로 칠 수 있는가 — 올라갔거나, 이미 있다는 답을 받았으면 보관된 것이다.</summary>
    public static bool CountsAsStored(PublishResult? r) =>
        r is { Ok: true } || (r is { Ok: false, Why: var w } && w is not null && w.Contains("이미 있습니다", StringComparison.Ordinal));

    /// <summary>보내지 못해 쌓인 관리번호본을 같은 경로로 다시 보낸다 — 같은 경로는 같은 관리번호라 두 번 보내도 한 건만 남는다.</summary>
    /// <returns>보낸 수 / 남은 수.</returns>
    public async Task<(int Sent, int Remaining)> FlushOutboxAsync(string? outboxDir = null, CancellationToken ct = default)
    {
        var dir = outboxDir ?? Paths.ReportOutbox;
        var sent = 0;
        foreach (var it in ReportOutbox.Pending(dir))
        {
            // Cancellation is checked between items, so an item that was already sent has also
            // been removed from the queue.
            ct.ThrowIfCancellationRequested();
            var html = ReportOutbox.ReadBody(dir, it.Token);
            // An entry with a missing body is skipped but not removed, so it stays in the pending
            // count returned at the end.
            if (html is null) continue; //                                           본문이 없으면 묶음을 놔 둔다
            // "Already exists" counts as stored, so an item the server already holds is removed
            // from the queue instead of blocking it forever. Any other failure stops the loop, and
            // the remaining items stay in the queue in order.
            if (!CountsAsStored(await PublishAsync(it.Token, html, it.Serial, it.Grade, it.Verdict, it.FinishedAt, it.Operator, ct)))
                break; //                                                            못 닿으면 그만두고 다음 접속에 다시 한다
            ReportOutbox.Remove(dir, it.Token);
            sent++;
        }
        // The remaining count is read from the directory again after the loop, so it includes
        // skipped items and anything left after an early break.
        return (sent, ReportOutbox.PendingCount(dir));
    }

    /// <summary>계정의 성적서 서식. 받지 못했으면 기본 서식.</summary>
    public async Task<ReportTemplate> TemplateAsync(CancellationToken ct = default)
        => await TemplateFetchAsync(ct) ?? ReportTemplate.Default;

    /// <summary>계정의 성적서 서식을 받는다. 로그인하지 않았거나 받지 못했으면 null.</summary>
    public async Task<ReportTemplate?> TemplateFetchAsync(CancellationToken ct = default)
    {
        var saved = Load();
        return string.IsNullOrEmpty(saved.Session) ? null : await FetchTemplateAsync(saved.Session, ct);
    }

    internal async Task<ReportTemplate?> FetchTemplateAsync(string session, CancellationToken ct)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/report-form", new { session }, Json, ct);
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadFromJsonAsync<FormBody>(Json, ct);
            return body is { Ok: true, Form: { } f } ? f : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException) { return null; }
    }

    /// <summary>성적서 서식을 서버에 저장한다. 저장된 서식, 로그인하지 않았거나 실패했으면 null.</summary>
    public async Task<ReportTemplate?> SaveTemplateAsync(ReportTemplate form, CancellationToken ct = default)
    {
        var saved = Load();
        if (string.IsNullOrEmpty(saved.Session)) return null;
        try
        {
            // The body is serialized by hand with FormJson, so the template's property names go
            // out camelCase. PostAsJsonAsync with Json would keep the declared names.
            using var content = new StringContent(ReportFormBody(saved.Session, form), Encoding.UTF8, "application/json");
            using var res = await _http.PostAsync($"{BaseUrl}/api/report-form", content, ct);
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadFromJsonAsync<FormBody>(Json, ct);
            return body is { Ok: true, Form: { } f } ? f : null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException) { return null; }
    }

    /// <summary>내 기기에서 본 미확인 장치를 알린다. 받아들여진 수를 돌려주며, 실패하면 0.</summary>
    public async Task<int> ReportUnknownDevicesAsync(IReadOnlyList<UnknownDevice> items, CancellationToken ct = default)
    {
        if (items is null || items.Count == 0) return 0;
        var saved = Load();
        // Without a session the method returns 0 without sending, the same value as a failed
        // request, so a caller cannot tell the two apart.
        if (string.IsNullOrEmpty(saved.Session)) return 0; // 비로그인은 조용히 건너뜀
        try
        {
            using var res = await _http.PostAsJsonAsync($"{BaseUrl}/api/pci/seen", new
            {
                session = saved.Session,
                unknown = items.Select(x => new { x.Vendor, x.Device, x.Subsystem, x.Kind, x.WindowsName }).ToArray(),
            }, Json, ct);
            if (!res.IsSuccessStatusCode) return 0;
            var body = await res.Content.ReadFromJsonAsync<SeenBody>(Json, ct);
            // Added is the server's count of accepted items. It may be smaller than items.Count
            // when some were already known.
            return body is { Ok: true } ? body.Added : 0;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException) { return 0; }
    }

    /// <summary>서버의 PCI 식별자 사전을 받는다 — 내장 사전은 버전에 고정돼 있으므로 동기화
    /// 없이는 새 식별자가 '알 수 없음'으로 남는다.
    /// 성공하면 받은 줄 수, 실패하면 null — 실패해도 내장 사전으로 계속한다.</summary>
    public async Task<int?> SyncPciDictAsync(CancellationToken ct = default)
    {
        try
        {
            using var res = await _http.GetAsync($"{BaseUrl}/api/pci/dict", ct);
            if (!res.IsSuccessStatusCode) return null;
            var text = await res.Content.ReadAsStringAsync(ct);
            // Only non-empty lines that do not start with '#' and contain a tab are counted as
            // dictionary entries, so a response made only of comments or blank lines counts as
            // zero and leaves the current file alone.
            var lines = text.Split('\n').Count(l => l.Length > 0 && l[0] != '#' && l.Contains('\t'));
            if (lines == 0) return null; // 빈 응답으로 기존 사전을 덮지 않는다
            var path = PciNames.ExtraPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The text is written to a ".tmp" file next to the target and then moved over it, so a
            // reader never sees a half-written dictionary and a failed write leaves the old file
            // in place.
            var tmp = path + ".tmp";
            await File.WriteAllTextAsync(tmp, text, ct);
            File.Move(tmp, path, true); // 교체 — 다운로드 중에 읽히지 않는다
            // Reload runs only after the move succeeds, so the in-memory names always match a
            // complete file on disk.
            PciNames.Reload();
            return lines;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException)
        { return null; }
    }

    // 서버가 주는 이름은 camelCase 다 — 대소문자를 가리지 않고 읽는다. 필드 이름을 바꿔 맞추지 않는다.
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>보낼 때는 서버가 받는 이름 그대로(camelCase).</summary>
    private static readonly JsonSerializerOptions FormJson = new(Json)
    {
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// This is the on-disk shape of account.json. Each new Saved starts with empty strings and
    /// false flags, which the rest of the class reads as signed out.
    /// </summary>
    private sealed class Saved
    {
        public string Session { get; set; } = "";
        public string Username { get; set; } = "";
        public string LastOperator { get; set; } = "";
        public bool Keep { get; set; }
        public bool ResumeAfterUpdate { get; set; }
    }

    public sealed record LoginResult(bool Ok, string? Username, string? Error)
    {
        public static LoginResult Fail(string why) => new(false, null, why);
    }

    private sealed class LoginBody
    {
        public bool Ok { get; set; }
        public string? Name { get; set; }
        public string? Session { get; set; }
        public string? Message { get; set; }
    }

    public sealed record AccessAnswer(bool Reachable, bool Allowed, string Why, int? Remaining, bool PublishBlocked, string? BetaNote = null)
    {
        public static AccessAnswer Offline { get; } = new(false, false, "portal.example 에 연결하지 못했습니다.", null, false);
    }

    private sealed class AccessBody
    {
        public bool Ok { get; set; }
        public bool Allowed { get; set; }
        public string? Message { get; set; }
        public int? Remaining { get; set; }
        public bool PublishBlocked { get; set; }
        public bool Beta { get; set; }
        public string? BetaNote { get; set; }
    }

    public sealed record CertPlanAnswer(bool Ok, string Plan, int PerMonth, int LongRunPerMonth, string Month,
        int Used, int LongRunUsed, int Left, int LongLeft, string Why, IReadOnlyList<string>? LongTiers = null)
    {
        // 같은 상황이 다른 말로 보이지 않게 문구를 한 곳에 둔다.
        public const string NotReceived = "portal.example 에서 계정 등급을 받지 못했습니다. 인증 검사를 시작할 수 없습니다.";
        public const string NeedSignIn = "portal.example 계정으로 로그인해야 인증 검사를 시작할 수 있습니다.";
        public const string SignInExpired = "로그인이 만료되었습니다. 다시 로그인해 주세요.";
        /// <summary>
        /// Every numeric field is zero and Ok is false, so a caller that checks only Left still
        /// sees no quota.
        /// </summary>
        public static CertPlanAnswer Unavailable(string why) => new(false, "", 0, 0, "", 0, 0, 0, 0, why, null);
    }

    public sealed record CertStartAnswer(bool Ok, bool Allowed, string Why, int Left, int LongLeft, string Month = "")
    {
        // 시작 허가를 받지 못했으면 시작하지 않는다.
        public static CertStartAnswer Refused(string why) => new(false, false, why, 0, 0);
        /// <summary>서버가 답했지만 시작을 허락하지 않았다.</summary>
        public bool Blocked => Ok && !Allowed;
        /// <summary>로그인하지 않았거나 로그인이 만료돼 허가를 받지 못했다.</summary>
        public bool NeedLogin => Why is CertPlanAnswer.NeedSignIn or CertPlanAnswer.SignInExpired;
    }

    /// <summary>
    /// Smart and Configuration default to true, so they stay on when the server leaves those fields
    /// out.
    /// </summary>
    private sealed record GrantBody(bool Ok = false, bool Blocked = false, string? BlockedWhy = null, bool QuickCheck = false, bool Benchmark = false, bool Smart = true, bool Configuration = true);

    private sealed class CertPlanBody
    {
        public bool Ok { get; set; }
        public string? Plan { get; set; }
        public int PerMonth { get; set; }
        public int LongRunPerMonth { get; set; }
        public string? Month { get; set; }
        public int Used { get; set; }
        public int LongRunUsed { get; set; }
        public int Left { get; set; }
        public int LongLeft { get; set; }
        public string[]? LongTiers { get; set; }
        public string? Message { get; set; }
    }

    private sealed class CertStartBody
    {
        public bool Ok { get; set; }
        public bool Allowed { get; set; }
        public string? Why { get; set; }
        public int Left { get; set; }
        public int LongLeft { get; set; }
        public string? Month { get; set; }
        public string? Message { get; set; }
    }

    private sealed class CertErrorBody
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
    }

    private sealed class ProfileBody
    {
        public bool Ok { get; set; }
        public AccountProfile? Profile { get; set; }
        public string? Message { get; set; }
    }

    private sealed class ShopBody
    {
        public bool Ok { get; set; }
        public ShopFields? Shop { get; set; }
        public bool Complete { get; set; }
        public string[]? Missing { get; set; }
    }

    private sealed class FormBody
    {
        public bool Ok { get; set; }
        public ReportTemplate? Form { get; set; }
    }

    private sealed class PublishBody
    {
        public bool Ok { get; set; }
        public string? Url { get; set; }
        public string? Error { get; set; }
        public string? Message { get; set; }
        public int RetentionDays { get; set; }
    }

    /// <summary>확인증을 올린 결과 — <see cref="Ok"/>=false 여도 검사는 끝난다(서버가 안 돼도 파일은 나온다).</summary>
    /// <param name="Queued">보내지 못해 보관함에 담아 둔 것인가.</param>
    /// <param name="Retryable">실패의 이유가 다시 시도할 성격인가 — 서버가 거부한 것(인증 불일치)은 보관하지 않는다.</param>
    public sealed record PublishResult(bool Ok, string? Url, string? Why, int RetentionDays = 0, bool Queued = false, bool Retryable = true);

    private sealed class SeenBody { public bool Ok { get; set; } public int Added { get; set; } }

    private sealed class ShopFields
    {
        public string? Username { get; set; }
        public string? Name { get; set; }
        public string? Company { get; set; }
        public string? Ceo { get; set; }
        public string? BizNo { get; set; }
        public string? Address { get; set; }
        public string? Phone { get; set; }
        public string? Email { get; set; }
        public string? BizType { get; set; }
        public string? BizItem { get; set; }
        public string? PublicUrl { get; set; }
        public string? DocPrefix { get; set; }
        public string? StampPng { get; set; }
        public string? LogoPng { get; set; }
        public string? LogoSq1Png { get; set; }
        public string? LogoSq2Png { get; set; }
        public string? AppName { get; set; }
    }
}
