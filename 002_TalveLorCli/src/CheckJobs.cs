/*
 * Runs one full check session and maps its verdict to the exit code. Arguments are checked first
 * (access gate, grade, certification start, fault injection, order sheet, stages), and any refusal
 * returns 2 before a journal is opened. CheckSession then resumes a recorded session or starts a
 * new one, and the same journal is shared by the runner rounds, the optional power-cycle and bench
 * stages, and the report. Each stage is wrapped in BeginStage and EndStage, and the journal is
 * closed on the normal path and on cancellation. Async account calls are blocked on with
 * GetAwaiter().GetResult().
 */
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Bench;
using TalveLor.Core.Certification;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Report;
using TalveLor.Core.Update;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>
    /// 옵션 없이, 또는 --run: 점검 한 번 — 사전 건강검진부터 성적서까지. 새 점검은 로그인해야 시작한다(--resumed 는 예외).
    /// 종료 코드: 합격·조건부 0, 불합격 1, 시작하지 못함 2, 중단 3.
    /// </summary>
    static int RunCheck(string[] args)
    {
        // resumed is the negation of MayRefuse; a resumed run skips the certification start and
        // runs a single round.
        bool resumed = !CommandLine.MayRefuse(args);
        var gate = AccessGate.Decide(resumed);
        if (!gate.Allowed)
        {
            Warn(gate.Why);
            return 2;
        }
        var (grade, tier) = PickGrade(args);
        if (grade is null)
        {
            Warn($"모르는 등급입니다: {StrArg(args, "--grade")} — basic·standard·precision·certified 또는 bronze·silver·gold·platinum·diamond");
            return 2;
        }
        if (Has(args, "--with-sleep")) grade = GradeProfile.WithOptIn(grade, sleepCycle: true);
        // A certification start is requested only for a certification tier on a new run; a failed
        // call or a refusal returns 2 before anything is written.
        if (tier is { } t && !resumed && new Elvilin().CertStartAsync(t).GetAwaiter().GetResult() is var start
            && (!start.Ok || !start.Allowed))
        {
            Warn("인증 검사를 시작할 수 없습니다 — " + start.Why);
            return 2;
        }
        var inject = FaultInjection.None;
        // Returns 2 when the value does not parse, parses to None, or is a number outside the
        // enum; for example, "--inject 5" is rejected by IsDefined.
        if (Has(args, "--inject") && (!Enum.TryParse(StrArg(args, "--inject"), true, out inject)
                                      || inject == FaultInjection.None || !Enum.IsDefined(inject)))
        {
            Warn("--inject 뒤에는 cpu 또는 memory 를 적습니다");
            return 2;
        }
        OrderSpec? order = null;
        if (Has(args, "--order"))
        {
            // An unreadable order sheet and a missing one both return 2.
            try { order = OrderSpec.Load(StrArg(args, "--order")); }
            catch (IOException ex) { Warn(ex.Message); return 2; }
            if (order is null) { Warn("주문서를 찾지 못했습니다: " + StrArg(args, "--order")); return 2; }
        }
        IReadOnlyList<string>? stages = Has(args, "--check")
            ? CheckStages.Normalize(StrArg(args, "--check").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            : null;
        var mode = Has(args, "--remote") ? RunMode.Remote : RunMode.Factory;

        var shop = new Elvilin().ShopAsync().GetAwaiter().GetResult();
        // The operator is the last operator when non-empty, otherwise the saved username,
        // otherwise "".
        var operatorName = Elvilin.LastOperator is { Length: > 0 } op ? op : Elvilin.SavedUsername ?? "";
        // The factory supplies the state for a new session; injected runs take a separate document
        // number from the shop's.
        var session = CheckSession.Decide(Paths.Runs, DateTime.Now, () => new JournalState
        {
            Serial = inject == FaultInjection.None ? DocumentNumber.For(shop, DateTime.Now) : DocumentNumber.ForInjected(DateTime.Now),
            Grade = grade.DisplayName,
            GradeKey = grade.Grade.ToString(),
            Operator = operatorName,
            Shop = shop,
            StartedAt = DateTime.Now,
            Stages = CheckRunner.Stages(),
        });
        if (CheckSession.ShouldQuitSilently(session, resumed))
        {
            // Started by the resume entry with nothing to continue: no new check is begun.
            Warn("이어 갈 검사가 없어 끝냅니다" + (session.Refused is { } why ? " — " + why : ""));
            return 0;
        }
        var conditions = AskConditions(args);
        if (session.Refused is { } notResumed) Warn(notResumed);
        if (session.AutoStartFailed) Warn(CheckSession.AutoStartFailedMessage);
        var journal = CheckSession.Open(session);
        // Say writes each line to the journal and to the console; the bench and report stages log
        // through it.
        void Say(string level, string tag, string msg) { journal.Log(level, tag, msg); Print(level, msg); }

        Console.WriteLine();
        Console.WriteLine($"[점검] {grade.DisplayName} · 문서번호 {journal.State.Serial}" + (session.Resumed ? " · 재부팅에서 이어받음" : ""));
        // Find is asserted non-null for every normalized stage id.
        Console.WriteLine("  검사 항목: " + string.Join(" · ", CheckStages.Normalize(stages).Select(id => CheckStages.Find(id)!.Name)));
        Console.WriteLine("  기록 폴더: " + session.Directory);
        if (inject != FaultInjection.None) Warn($"오류를 일부러 넣는 검사입니다({inject}) — 이 문서는 성적서가 아닙니다");
        var sys = SystemScanner.Scan();
        Ok($"구성: {sys.Cpu.Name} · 메모리 {sys.TotalMemoryGb:0.#}GB · 그래픽 {sys.Gpus.Count}개 · 저장장치 {sys.Storage.Count}개");
        using var hub = new SensorHub { Board = sys.Board.Product };

        // --repeat runs the stages again; a run resumed after a reboot finishes only what is left.
        int rounds = session.Resumed ? 1 : Math.Max(1, IntArg(args, "--repeat", 1)), passed = 0;
        CheckRunner.Result? kept = null;
        for (int round = 1; round <= rounds; round++)
        {
            if (rounds > 1) Console.WriteLine($"\n[{round}/{rounds}회차]");
            var runner = new CheckRunner(RunOptions.From(grade, mode) with { Stages = stages, Inject = inject, Round = round },
                sys, hub, journal);
            runner.Log += (level, _, msg) => Print(level, msg);
            CheckRunner.Result result;
            try { result = runner.Run(); }
            catch (OperationCanceledException) { Warn("점검을 중단했습니다"); journal.Close(); return 3; }
            if (result.Outcome.Verdict == Verdict.Passed) passed++;
            // The report shows the first round that did not pass, else the last one.
            if (kept is null || kept.Outcome.Verdict == Verdict.Passed) kept = result;
        }

        // Unmeasured is copied to a list so the cycle and bench stages can add to it.
        var unmeasured = kept!.Outcome.Unmeasured.ToList();
        if (CheckStages.IsOn(stages, "cycle"))
        {
            Console.WriteLine();
            journal.BeginStage("cycle");
            var cycle = RunPowerCycle(journal, grade, args, kept.Outcome);
            // The cycle stage is marked Passed only for Done; any other result is recorded as
            // Skipped with its note.
            journal.EndStage("cycle", cycle.Result == CycleResult.Done ? StageStatus.Passed : StageStatus.Skipped, cycle.Note);
            unmeasured.AddRange(PowerCycleRunner.Unmeasured(cycle, session.AutoStartFailed));
        }
        BenchOutcome? bench = null;
        // The bench runs only when the grade includes it and the stage is selected; its skip
        // reason becomes an unmeasured line.
        if (grade.Benchmark && CheckStages.IsOn(stages, "bench"))
        {
            Console.WriteLine();
            journal.BeginStage("bench");
            bench = BenchStage.Run(sys, AppVersion.Current.ToString(), Paths.Bench, Say, conditions: conditions);
            journal.EndStage("bench", bench.Snapshot is null ? StageStatus.Skipped : StageStatus.Passed, bench.Skipped);
            if (bench.Skipped is { } why) unmeasured.Add("성능 실측 — " + why);
        }

        var state = journal.State;
        var data = kept.ToReport(state.Serial, state.Serial, grade, mode, state.StartedAt, operatorName, sys) with
        {
            Unmeasured = unmeasured,
            Conditions = conditions,
            Shop = shop,
            Template = new Elvilin().TemplateAsync().GetAwaiter().GetResult(),
            Bench = bench?.Snapshot,
            Expected = bench?.Expected,
            CycleDone = new GradeProfile.CycleDone(state.BootCount, state.SleepCycleDone, state.SleepAttempted),
            RepeatRounds = rounds > 1 ? rounds : 0,
            RepeatPassed = rounds > 1 ? passed : 0,
            SpecMatches = order?.Compare(sys),
            OrderNo = order?.OrderNo ?? "",
        };
        // The summary copy is forced on whatever the flags say.
        var finish = FinishFrom(args) with { Summary = true };
        Console.WriteLine();
        journal.BeginStage("facts");
        var made = RunReport.MakeAsync(data, session.Directory, finish, say: (level, text) => Say(level, "report", text))
            .GetAwaiter().GetResult();
        journal.EndStage("facts", StageStatus.Passed);
        journal.EndStage("report", StageStatus.Passed, made.HtmlPath);
        // The finish actions run after the report and before the journal closes, cooling toward
        // the idle baseline recorded in the state.
        RunFinish(finish, state.IdleTempBaseline, hub);
        journal.Close();

        var d = made.Data;
        Console.WriteLine();
        Rule();
        if (d.Verdict == Verdict.Passed) Ok($"판정: {d.VerdictLabel} — {d.Headline}");
        else Warn($"판정: {d.VerdictLabel} — {d.Headline}");
        foreach (var f in d.Findings) Console.WriteLine("       · " + f);
        if (d.Unmeasured.Count > 0) Console.WriteLine($"       확인하지 못한 것 {d.Unmeasured.Count}건은 성적서에 적었습니다");
        Console.WriteLine($"  성적서  {made.HtmlPath}");
        if (made.PdfPath is { } pdf) Console.WriteLine($"  PDF     {pdf}");
        if (made.SummaryHtmlPath is { } summary) Console.WriteLine($"  요약본  {summary}");
        if (made.LookupUrl is { } url) Console.WriteLine($"  조회    {url}");
        Rule();
        // Passed and Conditional give 0, Failed gives 1, and any other verdict gives 3.
        return d.Verdict switch { Verdict.Passed or Verdict.Conditional => 0, Verdict.Failed => 1, _ => 3 };
    }

    /// <summary>--quick, --grade G(판매 등급 또는 인증 등급), 아무것도 없으면 계정 설정의 기본 등급. 모르는 이름이면 null.</summary>
    static (GradeProfile? Grade, CertTier? Tier) PickGrade(string[] args)
    {
        // --quick wins over --grade and the account default.
        if (Has(args, "--quick")) return (GradeProfile.Quick(), null);
        // Without --grade, the default grade comes from the cached account settings of the saved
        // user, keyed by "" when there is none.
        var name = Has(args, "--grade")
            ? StrArg(args, "--grade")
            : AccountProfile.LoadCache(Elvilin.SavedUsername ?? "").Settings.DefaultGrade;
        // Sale grades are tried before certification tiers; only a tier returns a non-null tier,
        // which makes RunCheck request a certification start.
        if (GradeProfile.ParseGrade(name) is { } g) return (GradeProfile.For(g), null);
        return CertTiers.Parse(name) is { } tier ? (CertPlan.ToProfile(tier), tier) : (null, null);
    }

    /// <summary>점검 기록 한 줄을 OK/WARN 꼬리표로.</summary>
    static void Print(string level, string msg)
    {
        // WARN, GUARD and ABORT print as warnings, and any other level prints as a plain indented
        // line.
        if (level == "OK") Ok(msg);
        else if (level is "WARN" or "GUARD" or "ABORT") Warn(msg);
        else Console.WriteLine("       " + msg);
    }
}
