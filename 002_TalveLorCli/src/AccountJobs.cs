/*
 * Each method backs one account or sending command of the console tool and returns its exit code:
 * 0 when done, 1 when something is refused, fails or stays unsent, and 2 for a bad argument.
 * Login, logout and the status view go through fresh Elvilin instances, while the saved username
 * and last operator are read as static values. The flush commands all print through Sent, which
 * picks Ok or Warn by whether anything is left. The AS send and the trade report each build a
 * payload from a scan of this PC and post it with a 20-second HttpClient.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.Ranking;
using TalveLor.Core.Crash;
using TalveLor.Core.Field;
using TalveLor.Core.Trade;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>--login [아이디]: 아이디(없으면 묻는다)와 가려 읽은 비밀번호로 로그인한다.</summary>
    static async Task<int> LogIn(string[] args)
    {
        // An empty result from StrArg means no name followed --login, so it is asked for; a closed
        // input stream gives "" rather than null.
        var name = StrArg(args, "--login");
        if (name.Length == 0)
        {
            Console.Write("  아이디: ");
            name = Console.ReadLine() ?? "";
        }
        Console.Write("  비밀번호: ");
        var password = ReadMasked();
        Console.WriteLine();
        // On success the printed name comes from the reply's Username, not from what was typed.
        var r = await new Elvilin().LoginAsync(name, password);
        if (!r.Ok)
        {
            Warn("로그인하지 못했습니다 — " + r.Error);
            return 1;
        }
        Ok($"{r.Username} 계정으로 로그인했습니다.");
        return 0;
    }

    /// <summary>--logout: 이 PC 의 세션을 지우고 서버의 세션을 끊는다.</summary>
    static async Task<int> LogOut()
    {
        // The name is read before LogoutAsync so the message can still name the account; null
        // means no one was logged in.
        var name = Elvilin.SavedUsername;
        await new Elvilin().LogoutAsync();
        Ok(name is null ? "로그인돼 있지 않았습니다." : $"{name} 계정에서 로그아웃했습니다.");
        return 0;
    }

    /// <summary>--whoami: 저장된 계정·마지막 직원, 그리고 서버가 준 검사 허가와 인증 검사 등급.</summary>
    static async Task<int> WhoAmI()
    {
        var api = new Elvilin();
        Console.WriteLine("[계정]");
        Console.WriteLine($"  로그인       {Elvilin.SavedUsername ?? "(로그인하지 않음)"}");
        // The property pattern treats a null operator and an empty one alike as "(없음)".
        Console.WriteLine($"  마지막 직원  {(Elvilin.LastOperator is { Length: > 0 } op ? op : "(없음)")}");
        var access = await api.CheckAccessAsync();
        // The access line has three states: not reached, allowed or refused; the remaining count
        // is added only when the server sent one.
        Console.WriteLine($"  검사 허가    {(!access.Reachable ? "확인하지 못함" : access.Allowed ? "허가" : "거부")} — {access.Why}"
            + (access.Remaining is int n ? $" (남은 {n}회)" : ""));
        var plan = await api.CertPlanAsync();
        Console.WriteLine(plan.Ok
            ? $"  인증 검사    {plan.Plan} · {plan.Month} 남은 {plan.Left}/{plan.PerMonth}회, 장시간 {plan.LongLeft}/{plan.LongRunPerMonth}회"
            : $"  인증 검사    받지 못함 — {plan.Why}");
        return 0;
    }

    /// <summary>--upload: 순위 기록·벤치 보낼함·성적서 보관함을 보낸다. 하나라도 남으면 1.</summary>
    static async Task<int> Upload()
    {
        Console.WriteLine("[보내기]");
        // The rank count left is read from the queue directory after the flush, so it counts what
        // is still on disk.
        var rank = await RankPipeline.FlushAsync();
        var rankLeft = RankQueue.PendingCount(RankPipeline.QueueDir);
        Sent("순위 기록", rank.Sent, rankLeft, rank.Reason);
        var bench = await UploadSender.FlushAsync(Paths.Bench);
        Sent("벤치 기록", bench.Sent, bench.Left, bench.Why);
        // The report outbox flush gives no reason, so null is passed and no reason is printed.
        var (reports, reportsLeft) = await new Elvilin().FlushOutboxAsync(Paths.ReportOutbox);
        Sent("성적서", reports, reportsLeft, null);
        // Any leftover in any of the three channels gives 1; for example 0 rank, 2 bench and 0
        // reports left returns 1.
        return rankLeft + bench.Left + reportsLeft == 0 ? 0 : 1;
    }

    static void Sent(string what, int sent, int left, string? why)
    {
        // The reason is added only when non-empty, so null and "" both print the bare counts.
        var line = $"{what}: 보냄 {sent} · 남음 {left}" + (why is { Length: > 0 } ? " — " + why : "");
        if (left == 0) Ok(line);
        else Warn(line);
    }

    /// <summary>--send-report: 밀린 현장 보고를 보낸다. 남은 것이 있으면 1.</summary>
    static async Task<int> SendFieldReports()
    {
        var r = await new FieldReportSender().FlushAsync(Paths.FieldOutbox);
        // The sender's reasons carry <b> marks for the app's screens.
        Sent("현장 보고", r.Sent, r.Left, r.Why?.Replace("<b>", "").Replace("</b>", ""));
        return r.Left == 0 ? 0 : 1;
    }

    /// <summary>--as 코드 [--yes]: 동의를 받아 이 PC 의 구성과 기록을 AS 접수 코드로 보낸다.</summary>
    static async Task<int> SendAs(string[] args)
    {
        // The code is normalized before both checks; an empty code and an invalid one each return
        // 2 before any consent text is shown.
        var code = AsSender.Normalize(StrArg(args, "--as"));
        if (code.Length == 0) { Warn(AsConsent.NoCode); return 2; }
        if (!AsSender.IsValid(code)) { Warn(AsConsent.BadCode); return 2; }

        Console.WriteLine($"[AS 접수 {code}]");
        foreach (var line in AsConsent.Lines()) Console.WriteLine("  " + line);
        Console.WriteLine();
        if (!Has(args, "--yes"))
        {
            Console.WriteLine($"  {AsConsent.Ask} {AsConsent.YesHint}");
            Console.WriteLine("  " + AsConsent.CancelHint);
            Console.Write("  > ");
            // Anything but y or Y after trimming, including end of input, cancels; declining is
            // not an error, so it returns 0.
            if (!string.Equals(Console.ReadLine()?.Trim(), "y", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("  보내지 않았습니다.");
                return 0;
            }
        }

        // Sensors are not opened here: no load, and no reading is sent as 0.
        var rig = RigNote.From(SystemScanner.Scan(), sensorDriver: false, sensorCount: 0);
        // The WHEA events of the last 30 days are passed as two counts, fatal and non-fatal.
        var whea = WheaMonitor.ReadRecent(TimeSpan.FromDays(30));
        // Each dump becomes one line of time, hex bug-check code and name.
        var dumps = DumpReader.ReadSystemDumps().Select(d =>
        {
            var b = BugCheck.Describe(d.BugCheckCode);
            return $"{d.WrittenAt:yyyy-MM-dd HH:mm} {b.Hex} {b.Name}";
        });
        var report = AsReport.From(rig, Environment.OSVersion.VersionString, 0, 0, 0,
            whea.Count(e => e.IsFatal), whea.Count(e => !e.IsFatal), dumps: dumps);
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        var r = await AsSender.SendAsync(http, code, report);
        if (!r.Ok)
        {
            Warn(r.Why ?? AsConsent.SentFail);
            return 1;
        }
        Ok(AsConsent.SentOk + (r.Left is int left ? $" (이 코드로 {left}번 더 보낼 수 있습니다)" : ""));
        return 0;
    }

    /// <summary>--trade [--target pc|gpu|ssd|ram] [--dry-run]: 거래 성적서를 만든다. --dry-run 은 보낼 내용만 보인다.</summary>
    static async Task<int> Trade(string[] args)
    {
        // The edition gate comes before parsing, so a refused edition returns 1 even when the
        // target is bad.
        if (!TradeEditionGate.Allowed(FeatureGate.Current))
        {
            Warn(TradeEditionGate.RefusalText);
            return 1;
        }
        var given = StrArg(args, "--target") is { Length: > 0 } t ? t : "pc";
        // Enum.TryParse also accepts numbers such as "7"; IsDefined rejects a number that names no
        // member, so it returns 2.
        if (!Enum.TryParse(given, true, out TradeTarget target) || !Enum.IsDefined(target))
        {
            Warn($"모르는 대상입니다: {given} (pc · gpu · ssd · ram)");
            return 2;
        }
        Console.WriteLine($"[거래 성적서] 대상 {given} — 이 PC 를 읽는 중…");
        // Prepare returns a builder that takes a Unix time in milliseconds; a dry run calls it
        // once with the current time and prints the JSON without sending anything.
        var build = TradeFlow.Prepare(target, null);
        if (Has(args, "--dry-run"))
        {
            Console.WriteLine(JsonSerializer.Serialize(build(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), PayloadJson));
            return 0;
        }

        // The same site base as the app's trade window.
        var envBase = Environment.GetEnvironmentVariable("TALVELOR_TRADE_BASE");
        // The environment variable overrides the base; a trailing slash is trimmed so the printed
        // address has a single slash before t.
        var siteBase = string.IsNullOrWhiteSpace(envBase) ? "https://report.example" : envBase.TrimEnd('/');
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        // Progress messages are printed indented as they arrive, and the run requires a login.
        var outcome = await TradeRunner.RunAsync(new TradeClient(http, siteBase), build, m => Console.WriteLine("  " + m), needLogin: true);
        if (!outcome.Ok)
        {
            Warn(outcome.Message);
            return 1;
        }
        Ok(outcome.Message);
        Console.WriteLine($"  판매 글용 주소: {siteBase}/t/?c={outcome.Code}");
        return 0;
    }

    /// <summary>창구가 받는 모양(camelCase) 그대로, 읽기 좋게.</summary>
    static readonly JsonSerializerOptions PayloadJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}
