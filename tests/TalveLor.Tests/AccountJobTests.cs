/*
 * Runs the console account commands (--login, --logout, --whoami, --upload, --send-report, --as,
 * --trade) and the senders and queues behind them against the server at StandIn.Url. The
 * constructor sets XDG_DATA_HOME to ConsoleRun.DataHome and points every server setting at
 * StandIn.Url. Dispose puts back only the five server settings saved in _before. Tests that call
 * Point(Unreachable) move all five settings at once. Tests in the "console" collection run one at
 * a time because they share environment variables, console input and the data root.
 */
using System.Net;
using System.Net.Http.Json;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.Ranking;
using TalveLor.Core.Field;
using TalveLor.Core.Report;
using TalveLor.Core.Trade;

namespace TalveLor.Tests;

/// <summary>The account and sending jobs, and the rules under them, against the in-process stand-in server.</summary>
[Collection("console")]
public sealed class AccountJobTests : IDisposable
{
    /// <summary>
    /// Every request to this address fails to connect, which is how the tests reach the offline
    /// paths.
    /// </summary>
    const string Unreachable = "http://127.0.0.1:1";
    static readonly string[] Settings =
        ["TALVELOR_ACCOUNT_BASE", "TALVELOR_RANK_ENDPOINT", "TALVELOR_FIELD_ENDPOINT", "TALVELOR_AS_ENDPOINT", "TALVELOR_TRADE_BASE"];
    /// <summary>
    /// Read when the instance is created, before the constructor changes anything. A variable that
    /// was unset is saved as null, and setting null later removes it again.
    /// </summary>
    readonly Dictionary<string, string?> _before = Settings.ToDictionary(n => n, Environment.GetEnvironmentVariable);

    public AccountJobTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", ConsoleRun.DataHome);
        // xUnit builds a new instance for each test, so every test starts pointed at StandIn.Url
        // even when the previous one ended on Unreachable.
        Point(StandIn.Url);
    }

    public void Dispose()
    {
        foreach (var (name, value) in _before) Environment.SetEnvironmentVariable(name, value);
    }

    /// <summary>Points every server setting at one base address.</summary>
    static void Point(string url)
    {
        // The account, field and AS endpoints share the /luxauth prefix, rank uses /api/rank, and
        // trade takes the bare base. Any change to the server routes has to be made here too.
        Environment.SetEnvironmentVariable("TALVELOR_ACCOUNT_BASE", url + "/luxauth");
        Environment.SetEnvironmentVariable("TALVELOR_RANK_ENDPOINT", url + "/api/rank");
        Environment.SetEnvironmentVariable("TALVELOR_FIELD_ENDPOINT", url + "/luxauth/api/field-report");
        Environment.SetEnvironmentVariable("TALVELOR_AS_ENDPOINT", url + "/luxauth/api/as/send");
        Environment.SetEnvironmentVariable("TALVELOR_TRADE_BASE", url);
    }

    static async Task<Elvilin> SignedIn(string name)
    {
        var api = new Elvilin();
        // The test fails at once if sign-in does not succeed, so no later assert runs against a
        // signed-out client.
        Assert.True((await api.LoginAsync(name, "pw")).Ok);
        return api;
    }

    static BenchSnapshot Snapshot() => new() { ConfigKey = "cpu|gpu|suite-k3", Cpu = "Test CPU" };

    [Fact]
    public void Login_asks_the_name_and_password_and_signs_in()
    {
        var before = Console.In;
        // Name and password are given on separate lines, in the order --login asks for them.
        Console.SetIn(new StringReader("kim\npw\n"));
        try
        {
            var (code, output) = ConsoleRun.Main("--login");
            Assert.Equal(0, code);
            Assert.Contains("kim 계정으로 로그인했습니다", output);
            Assert.Equal("kim", Elvilin.SavedUsername);
            // An error page that is not JSON is a failed sign-in, not a crash.
            Point(StandIn.Url + "/none");
            Console.SetIn(new StringReader("kim\npw\n"));
            var (failed, said) = ConsoleRun.Main("--login");
            Assert.Equal(1, failed);
            Assert.Contains("로그인에 실패했습니다 (404)", said);
        }
        finally
        {
            // Console input is put back even when an assert throws, so later tests don't read
            // leftover lines.
            Console.SetIn(before);
        }
    }

    [Fact]
    public async Task Logout_forgets_the_session_here_and_on_the_server()
    {
        await SignedIn("choi");
        // The session is read before --logout clears it. It is then posted to shop/me to show that
        // the server refuses it as well (401).
        var session = Elvilin.SavedSession;
        var (code, output) = ConsoleRun.Main("--logout");
        Assert.Equal(0, code);
        Assert.Contains("choi 계정에서 로그아웃했습니다", output);
        Assert.Null(Elvilin.SavedUsername);
        using var http = new HttpClient();
        using var res = await http.PostAsJsonAsync(StandIn.Url + "/luxauth/api/shop/me", new { session });
        Assert.Equal(HttpStatusCode.Unauthorized, res.StatusCode);
    }

    [Fact]
    public async Task Whoami_shows_the_saved_names_and_the_servers_answers()
    {
        await SignedIn("lee");
        Elvilin.RememberOperator("park");
        var (code, output) = ConsoleRun.Main("--whoami");
        Assert.Equal(0, code);
        Assert.Contains("로그인       lee", output);
        Assert.Contains("마지막 직원  park", output);
        Assert.Contains("거부 — 이 대역 서버는 검사를 허가하지 않습니다.", output);
        Assert.Contains("받지 못함 — 이 대역 서버는 인증 검사 등급을 내주지 않습니다.", output);
    }

    [Fact]
    public async Task Upload_sends_the_rank_queue_the_bench_outbox_and_the_report_outbox()
    {
        await SignedIn("jung");
        // Start from empty queues: other console tests share the data root and leave lines there.
        foreach (var dir in new[] { Paths.Bench, Paths.ReportOutbox })
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        RankQueue.Enqueue(Paths.Bench, new RankSubmission { Kind = "cpu", Part = "cpu:amd/r5", Scores = { ["multi"] = 10 } });
        UploadQueue.Enqueue(Paths.Bench, Snapshot());
        ReportOutbox.Enqueue(Paths.ReportOutbox,
            new ReportOutbox.Item(LookupToken.New(), "LUX-1", "A", "ok", DateTime.Now, "", DateTime.Now), "<p>1</p>");
        var (code, output) = ConsoleRun.Main("--upload");
        Assert.Equal(0, code);
        // Each queue held exactly one item, so each one reports one sent and none left.
        Assert.Contains("순위 기록: 보냄 1 · 남음 0", output);
        Assert.Contains("벤치 기록: 보냄 1 · 남음 0", output);
        Assert.Contains("성적서: 보냄 1 · 남음 0", output);
    }

    [Fact]
    public void Send_report_sends_the_field_outbox()
    {
        // Enqueue returns whether the report was queued. The test needs it queued before the flush
        // means anything.
        Assert.True(FieldReportQueue.Enqueue(Paths.FieldOutbox, new FieldReport { AppVersion = "0.1.2608377" }));
        var (code, output) = ConsoleRun.Main("--send-report");
        Assert.Equal(0, code);
        Assert.Contains("현장 보고: 보냄 1 · 남음 0", output);
    }

    [Fact]
    public void As_normalises_the_code_shows_the_consent_and_sends_what_the_scan_gives()
    {
        // "acde-fghj" must show up upper-cased and without the hyphen. The consent text is still
        // printed even though --yes is given.
        var (code, output) = ConsoleRun.Main("--as", "acde-fghj", "--yes");
        Assert.Contains("[AS 접수 ACDEFGHJ]", output);
        Assert.Contains(AsConsent.WhoSees, output);
        Assert.Contains(AsConsent.SentOk + " (이 코드로 2번 더", output);
        Assert.Equal(0, code);
    }

    [Fact]
    public async Task A_report_with_no_configuration_is_not_sent()
    {
        using var http = new HttpClient();
        // An empty report is not sent. Left stays null, so no remaining count is given.
        var r = await AsSender.SendAsync(http, "hjkm-npqr", new AsReport());
        Assert.False(r.Ok);
        Assert.Null(r.Left);
    }

    [Fact]
    public void Trade_signs_in_with_a_device_code_and_is_refused_for_want_of_points()
    {
        // The trade run prints the device sign-in address under StandIn.Url. It then exits with 1
        // and prints the same text TradeRunner.Describe builds for "insufficient", 100 and 0.
        var (code, output) = ConsoleRun.Main("--trade", "--target", "gpu");
        Assert.Equal(1, code);
        Assert.Contains(StandIn.Url + "/me/#device", output);
        Assert.Contains(TradeRunner.Describe("insufficient", 100, 0), output);
    }

    [Fact]
    public void Trade_dry_run_prints_the_payload()
    {
        // A dry run exits with 0 and prints the JSON payload, including its kind and measuredAt
        // fields.
        var (code, output) = ConsoleRun.Main("--trade", "--dry-run");
        Assert.Equal(0, code);
        Assert.Contains("\"kind\": \"pc\"", output);
        Assert.Contains("\"measuredAt\"", output);
    }

    [Fact]
    public async Task A_refused_access_answer_and_an_unreachable_server_both_deny()
    {
        var api = await SignedIn("kang");
        // The same signed-in client is asked twice, once with the server refusing and once pointed
        // at Unreachable. Both answers must come out as not allowed, so a failed connection never
        // grants access.
        var refused = AccessGate.Decide(await api.CheckAccessAsync());
        Point(Unreachable);
        var offline = AccessGate.Decide(await api.CheckAccessAsync());
        Assert.Equal(new AccessGate.Decision(false, "이 대역 서버는 검사를 허가하지 않습니다."), refused);
        Assert.False(offline.Allowed);
        Assert.Contains("연결하지 못해", offline.Why);
    }

    [Fact]
    public async Task Publish_errors_say_why_and_only_the_retryable_ones_are_kept_in_the_outbox()
    {
        var api = await SignedIn("yoon");
        var outbox = Directory.CreateTempSubdirectory("talvelor-outbox-").FullName;
        // Publishing goes to a private temp outbox, so queued reports from other tests cannot
        // change the count of 4 checked below.
        Task<Elvilin.PublishResult> Publish(string html, string grade = "A") =>
            api.PublishOrQueueAsync(LookupToken.New(), html, "LUX-1", grade, "ok", DateTime.Now, outboxDir: outbox);

        var first = await Publish("<p>1</p>");
        var full = await Publish("<p>2</p>");              // the stand-in keeps one report per account in tests
        var big = await Publish(new string('x', 3000));    // and takes at most 2000 bytes
        var cert = await Publish("<p>3</p>", "골드");       // no certificate run was allowed to start
        Point(Unreachable);
        var offline = await Publish("<p>4</p>");
        // The address is pointed back before logging out on the server. That makes the saved
        // session invalid, and the next publish gets the expired answer.
        Point(StandIn.Url);
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(StandIn.Url + "/luxauth/api/logout", new { session = Elvilin.SavedSession })).Dispose();
        var expired = await Publish("<p>5</p>");

        Assert.Equal("<p>1</p>", await http.GetStringAsync(first.Url));
        Assert.StartsWith("보관 한도에 도달했습니다", full.Why);
        Assert.StartsWith("성적서가 너무 커서", big.Why);
        Assert.StartsWith("portal.example 에 연결하지 못해", offline.Why);
        Assert.StartsWith("로그인이 만료돼", expired.Why);
        // The certificate refusal is the only failure that is not queued. Full, big, offline and
        // expired make the four pending items, and the first publish succeeded, so it is not in
        // the outbox.
        Assert.Equal((false, "이 등급으로 검사를 시작한 기록이 없어 인증서를 발급할 수 없습니다."), (cert.Queued, cert.Why));
        Assert.True(full.Queued && big.Queued && offline.Queued && expired.Queued);
        Assert.Equal(4, ReportOutbox.PendingCount(outbox));
    }

    [Fact]
    public async Task Field_reports_refused_with_4xx_are_dropped_and_those_failing_with_5xx_are_kept()
    {
        var dir = Directory.CreateTempSubdirectory("talvelor-field-").FullName;
        Assert.True(FieldReportQueue.Enqueue(dir, new FieldReport { AppVersion = "0.1.2608377" }));
        // The same folder is flushed twice. A 503 keeps the report (0 sent, 1 left, with a
        // message). A 400 then drops it (0 sent, 0 left, no message).
        var kept = await new FieldReportSender(new HttpClient(new Answer(HttpStatusCode.ServiceUnavailable))).FlushAsync(dir);
        var dropped = await new FieldReportSender(new HttpClient(new Answer(HttpStatusCode.BadRequest))).FlushAsync(dir);
        Assert.Equal(new FieldReportSender.Result(0, 1, "Nimbo 가 받지 못했습니다 (503)"), kept);
        Assert.Equal(new FieldReportSender.Result(0, 0, null), dropped);
    }

    [Fact]
    public async Task Bench_outbox_is_acknowledged_only_as_far_as_the_server_took_it()
    {
        var dir = Directory.CreateTempSubdirectory("talvelor-bench-").FullName;
        UploadQueue.Enqueue(dir, Snapshot());
        // A line that is not a record sits between two records. Only the first record is taken,
        // which gives 1 sent and 2 left: the bad line and the second snapshot.
        File.AppendAllText(Path.Combine(dir, UploadQueue.OutboxName), "[\"not a record\"]\n");
        UploadQueue.Enqueue(dir, Snapshot());
        // The stand-in takes the leading lines that are records.
        Assert.Equal((1, 2, (string?)null), await UploadSender.FlushAsync(dir));
        Point(Unreachable);
        // With no connection nothing is removed, so the same 2 lines stay in the outbox.
        Assert.Equal((0, 2, "portal.example 에 연결하지 못했습니다"), await UploadSender.FlushAsync(dir));
    }

    /// <summary>A server that answers every request with one status and body.</summary>
    internal sealed class Answer(HttpStatusCode status, string body = "") : HttpMessageHandler
    {
        /// <summary>
        /// The request is ignored. Every call gets a new response with the fixed status and body.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
            => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body) });
    }
}
