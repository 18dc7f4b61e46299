// Part of the stand-in server (see Program.cs): the trade-certificate desk under /api/t, as
// Trade/TradeClient.cs calls it. Each device-code login is its own account, which holds no points
// unless a test's own call grants them (/test/points, only with --TestAdmin=true).
using System.Security.Cryptography;
using TalveLor.Core.Trade;

namespace TalveLor.StandIn;

sealed class Trade
{
    /// <summary>Points a session holds, and a report costs.</summary>
    const int Price = 100;
    const string Letters = "ACDEFGHJKLMNPQRTUVWXY34679";

    sealed class Login(string userCode) { public string UserCode = userCode; public int Polls; public string? Token; }
    sealed class Session(string id, string nonce, string account) { public string Id = id, Nonce = nonce, Account = account; public bool Open = true; }
    sealed record Poll(string? DeviceCode);
    sealed record Abort(string? SessionId);
    sealed record Submit(string? SessionId, string? Nonce, TradePayload? Payload);
    sealed record Answer(string? Code, string? Challenge, List<ObservedPart>? Observed);
    sealed record Grant(string? UserCode, int Points);

    readonly object _gate = new();
    readonly Dictionary<string, Login> _logins = new();            // device code → login
    readonly Dictionary<string, string> _tokens = new();           // token → account (user code)
    readonly Dictionary<string, int> _points = new();              // account → points
    readonly Dictionary<string, Session> _sessions = new();
    readonly Dictionary<string, TradePayload> _reports = new();    // code → payload

    static string Code(int n) => new(Enumerable.Range(0, n).Select(_ => Letters[RandomNumberGenerator.GetInt32(Letters.Length)]).ToArray());
    static IResult Fail(string reason, int status) => Results.Json(new { ok = false, reason }, statusCode: status);

    string? Account(HttpRequest req)
    {
        var auth = req.Headers.Authorization.ToString();
        lock (_gate) return auth.StartsWith("Bearer ") && _tokens.TryGetValue(auth[7..], out var a) ? a : null;
    }

    public void Map(WebApplication app, bool testAdmin)
    {
        var t = app.MapGroup("/api/t");
        t.MapPost("/device/start", (HttpRequest req) =>
        {
            var login = new Login(Code(8));
            var deviceCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (_gate) _logins[deviceCode] = login;
            return Results.Ok(new { ok = true, deviceCode, userCode = login.UserCode, expiresIn = 600, interval = 1, verifyUrl = $"{req.Scheme}://{req.Host}/me/#device" });
        });
        // The first poll is pending; the next approves and hands out the token once.
        t.MapPost("/device/poll", (Poll b) =>
        {
            lock (_gate)
            {
                if (b.DeviceCode is null || !_logins.TryGetValue(b.DeviceCode, out var l)) return Results.Ok(new { status = "invalid" });
                if (++l.Polls == 1) return Results.Ok(new { status = "pending" });
                if (l.Token is not null) return Results.Ok(new { status = "used" });
                l.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
                _tokens[l.Token] = l.UserCode;
                return Results.Ok(new { status = "approved", token = l.Token, expiresIn = 3600 });
            }
        });
        t.MapPost("/session/start", (HttpRequest req) =>
        {
            if (Account(req) is not { } acc) return Fail("token", 401);
            lock (_gate)
            {
                if (_sessions.Values.Any(s => s.Account == acc && s.Open)) return Fail("session_open", 409);
                var have = _points.GetValueOrDefault(acc);
                if (have < Price) return Results.Json(new { ok = false, reason = "insufficient", need = Price, available = have }, statusCode: 402);
                _points[acc] = have - Price;
                var s = new Session(Convert.ToHexString(RandomNumberGenerator.GetBytes(12)), Convert.ToHexString(RandomNumberGenerator.GetBytes(12)), acc);
                _sessions[s.Id] = s;
                return Results.Ok(new { ok = true, sessionId = s.Id, nonce = s.Nonce, holdKind = "points" });
            }
        });
        // Aborting an open session gives back the points it held.
        t.MapPost("/session/abort", (Abort b, HttpRequest req) =>
        {
            var acc = Account(req);
            if (acc is null) return Fail("token", 401);
            lock (_gate)
            {
                if (b.SessionId is null || !_sessions.TryGetValue(b.SessionId, out var s) || s.Account != acc || !s.Open) return Fail("no_session", 404);
                s.Open = false;
                _points[acc] = _points.GetValueOrDefault(acc) + Price;
                return Results.Ok(new { ok = true });
            }
        });
        t.MapPost("/session/submit", (Submit b, HttpRequest req) =>
        {
            var acc = Account(req);
            if (acc is null) return Fail("token", 401);
            lock (_gate)
            {
                if (b.SessionId is null || !_sessions.TryGetValue(b.SessionId, out var s) || s.Account != acc) return Fail("no_session", 404);
                if (!s.Open) return Fail("session_closed", 409);
                if (b.Nonce != s.Nonce) return Fail("bad_nonce", 409);
                var errors = Check(b.Payload);
                if (errors.Count > 0) return Results.Json(new { ok = false, reason = "invalid_payload", errors }, statusCode: 422);
                s.Open = false;
                var code = Code(8);
                _reports[code] = b.Payload!;
                var issued = DateTimeOffset.UtcNow;
                return Results.Ok(new { ok = true, code, issuedAt = issued.ToUnixTimeMilliseconds(), expiresAt = issued.AddHours(72).ToUnixTimeMilliseconds() });
            }
        });
        // Each observed part is compared with the parts of the issued report.
        t.MapPost("/challenge/answer", (Answer b, HttpRequest req) =>
        {
            if (Account(req) is null) return Fail("token", 401);
            TradePayload? p;
            lock (_gate) _reports.TryGetValue(b.Code ?? "", out p);
            if (p is null) return Fail("no_report", 404);
            if (string.IsNullOrEmpty(b.Challenge)) return Fail("invalid_payload", 422);
            var parts = (p.Parts ?? []).Select(x => (x.Kind, x.Name, x.SerialTail4)).Append((p.Subject.Kind, p.Subject.Name, p.Subject.SerialTail4)).ToList();
            var result = (b.Observed ?? []).Select(o =>
            {
                var same = parts.Where(x => x.Kind == o.Kind && string.Equals(x.Name, o.Name, StringComparison.OrdinalIgnoreCase)).ToList();
                return same.Count == 0 ? new { kind = o.Kind, name = o.Name, result = "unknown", why = (string?)"성적서에 없는 부품입니다" }
                    : same.Any(x => x.SerialTail4 is null || o.SerialTail4 is null || x.SerialTail4 == o.SerialTail4) ? new { kind = o.Kind, name = o.Name, result = "match", why = (string?)null }
                    : new { kind = o.Kind, name = o.Name, result = "mismatch", why = (string?)"시리얼 끝자리가 다릅니다" };
            }).ToList();
            return Results.Ok(new { ok = true, result });
        });
        if (testAdmin)
            app.MapPost("/test/points", (Grant b) =>
            {
                lock (_gate) _points[b.UserCode ?? ""] = _points.GetValueOrDefault(b.UserCode ?? "") + b.Points;
                return Results.Ok(new { ok = true });
            });
    }

    /// <summary>What makes a payload unfit: a subject kind it does not know, no name, no environment, a time far from now.</summary>
    static List<string> Check(TradePayload? p)
    {
        if (p is null) return ["payload"];
        var errors = new List<string>();
        if (p.Subject?.Kind is not ("pc" or "gpu" or "ssd" or "ram")) errors.Add("subject.kind");
        if (string.IsNullOrWhiteSpace(p.Subject?.Name)) errors.Add("subject.name");
        if (string.IsNullOrWhiteSpace(p.Env?.Virtualization)) errors.Add("env.virtualization");
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - p.MeasuredAt) > 10 * 60_000) errors.Add("measuredAt");
        return errors;
    }
}
