// Part of the stand-in server (see Program.cs): the account portal under /luxauth/api, as
// Account/Elvilin.cs and Bench/UploadSender.cs call it. Stored reports are served at /luxauth/r/{token}.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalveLor.StandIn;

sealed class Portal(int maxReports, int maxHtmlBytes)
{
    sealed record Login(string? Username, string? Password);
    sealed record SessionBody(string? Session);
    sealed record ProfilePut(string? Session, JsonElement? Profile);
    sealed record FormBody(string? Session, JsonElement? Form);
    sealed record Publish(string? Session, string? Token, string? Html, string? Grade);
    sealed record Seen(string? Session, List<SeenDevice>? Unknown);
    sealed record SeenDevice(string? Vendor, string? Device, string? WindowsName);
    sealed record Report(string Owner, string Html);

    // A certificate goes out only for a check whose start the portal allowed, and this stand-in
    // allows none: a report graded with a certificate tier is a mismatch.
    static readonly string[] CertGrades = ["bronze", "silver", "gold", "platinum", "diamond", "브론즈", "실버", "골드", "플래티넘", "다이아몬드"];

    readonly object _gate = new();
    readonly Dictionary<string, string> _sessions = new();          // session → name
    readonly Dictionary<string, Report> _reports = new();           // token → report
    readonly Dictionary<string, JsonElement> _profiles = new(), _forms = new();   // name → stored
    readonly Dictionary<string, string> _seen = new();              // "vendor\tdevice" → Windows name
    readonly List<JsonElement> _bench = new();

    static IResult NoSession => Results.Json(new { ok = false, error = "nosession" }, statusCode: 401);

    string? Who(string? session)
    {
        lock (_gate) return session is not null && _sessions.TryGetValue(session, out var n) ? n : null;
    }

    public void Map(WebApplication app)
    {
        var api = app.MapGroup("/luxauth/api");
        api.MapPost("/login", (Login b) =>
        {
            var name = b.Username?.Trim() ?? "";
            if (name.Length == 0 || string.IsNullOrEmpty(b.Password))
                return Results.Json(new { ok = false, message = "아이디와 비밀번호를 입력하세요." }, statusCode: 401);
            var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (_gate) _sessions[session] = name;
            return Results.Ok(new { ok = true, name, session });
        });
        api.MapPost("/logout", (SessionBody b) =>
        {
            lock (_gate) _sessions.Remove(b.Session ?? "");
            return Results.Ok(new { ok = true });
        });
        // The stand-in holds nothing of a shop but the name it signed in.
        api.MapPost("/shop/me", (SessionBody b) => Who(b.Session) is { } name
            ? Results.Ok(new { ok = true, shop = new { username = name }, complete = false, missing = new[] { "company", "ceo", "bizNo", "address", "phone" } })
            : NoSession);
        api.MapPost("/access/check", (SessionBody b) => Results.Ok(new
        {
            ok = true, allowed = false,
            message = Who(b.Session) is null ? "로그인하지 않았습니다." : "이 대역 서버는 검사를 허가하지 않습니다.",
        }));
        api.MapPost("/free/grant", () => Results.Ok(new { ok = true, blocked = false, quickCheck = false, benchmark = false, smart = true, configuration = true }));
        api.MapPost("/cert/plan", (SessionBody b) => Who(b.Session) is null ? NoSession
            : Results.Ok(new { ok = false, message = "이 대역 서버는 인증 검사 등급을 내주지 않습니다." }));
        api.MapPost("/cert/start", (SessionBody b) => Who(b.Session) is null ? NoSession
            : Results.Ok(new { ok = true, allowed = false, why = "이 대역 서버는 인증 검사 시작을 허가하지 않습니다.", left = 0, longLeft = 0 }));
        api.MapPost("/profile/get", (SessionBody b) => Who(b.Session) is { } n ? Results.Ok(new { ok = true, profile = Stored(_profiles, n) }) : NoSession);
        api.MapPost("/profile/put", (ProfilePut b) => Keep(_profiles, b.Session, b.Profile) is null ? NoSession : Results.Ok(new { ok = true }));
        api.MapPost("/report-form", (FormBody b) => Keep(_forms, b.Session, b.Form) is { } n ? Results.Ok(new { ok = true, form = Stored(_forms, n) }) : NoSession);
        api.MapPost("/report/publish", (Publish b, HttpRequest req) =>
        {
            if (Who(b.Session) is not { } who) return NoSession;
            if (string.IsNullOrEmpty(b.Token) || string.IsNullOrEmpty(b.Html)) return Results.BadRequest(new { ok = false, error = "bad" });
            if (Encoding.UTF8.GetByteCount(b.Html) > maxHtmlBytes) return Results.Json(new { ok = false, error = "toobig" }, statusCode: 413);
            if (CertGrades.Contains(b.Grade?.Trim(), StringComparer.OrdinalIgnoreCase))
                return Results.Json(new { ok = false, error = "certmismatch", message = "이 등급으로 검사를 시작한 기록이 없어 인증서를 발급할 수 없습니다." }, statusCode: 409);
            lock (_gate)
            {
                if (_reports.TryGetValue(b.Token, out var had) && had.Owner != who) return Results.Json(new { ok = false, error = "taken" }, statusCode: 409);
                if (had is null && _reports.Values.Count(r => r.Owner == who) >= maxReports) return Results.Json(new { ok = false, error = "full" }, statusCode: 409);
                _reports[b.Token] = new Report(who, b.Html);
            }
            return Results.Ok(new { ok = true, url = $"{req.Scheme}://{req.Host}/luxauth/r/{Uri.EscapeDataString(b.Token)}", retentionDays = 365 });
        });
        app.MapGet("/luxauth/r/{token}", (string token) =>
        {
            lock (_gate) return _reports.TryGetValue(token, out var r) ? Results.Content(r.Html, "text/html; charset=utf-8") : Results.NotFound();
        });
        api.MapPost("/pci/seen", (Seen b) =>
        {
            if (Who(b.Session) is null) return NoSession;
            var added = 0;
            lock (_gate)
                foreach (var d in b.Unknown ?? [])
                    if (d.Vendor is { Length: > 0 } && d.Device is { Length: > 0 } && _seen.TryAdd($"{d.Vendor.ToLowerInvariant()}\t{d.Device.ToLowerInvariant()}", d.WindowsName?.Trim() ?? ""))
                        added++;
            return Results.Ok(new { ok = true, added });
        });
        // The dictionary is what devices were reported with a Windows name: one device-level line each.
        api.MapGet("/pci/dict", () =>
        {
            lock (_gate)
                return Results.Text("# vendor\tdevice\tsubsystem\tname (reported through pci/seen)\n"
                    + string.Concat(_seen.Where(kv => kv.Value.Length > 0).Select(kv => $"{kv.Key}\t\t{kv.Value}\n")), "text/tab-separated-values");
        });
        // The bench outbox: takes the leading lines that are JSON objects and says how many it took.
        api.MapPost("/bench/upload", (Batch b) =>
        {
            var taken = (b.Items ?? []).TakeWhile(i => i.ValueKind == JsonValueKind.Object).ToList();
            lock (_gate) _bench.AddRange(taken);
            return Results.Ok(new { ok = true, accepted = taken.Count });
        });
    }

    JsonElement? Stored(Dictionary<string, JsonElement> from, string name)
    {
        lock (_gate) return from.TryGetValue(name, out var v) ? v : null;
    }

    /// <summary>Stores an object sent with a known session; the signed-in name, or null without one.</summary>
    string? Keep(Dictionary<string, JsonElement> into, string? session, JsonElement? value)
    {
        if (Who(session) is not { } name) return null;
        if (value is { ValueKind: JsonValueKind.Object } v) lock (_gate) into[name] = v;
        return name;
    }
}

/// <summary>A batch of lines, as the ranking and bench outboxes send it.</summary>
sealed record Batch(List<JsonElement>? Items);
