/*
 * Runs one inspection for the window on a worker thread. It opens the session journal, then runs
 * the load stages through CheckRunner, with its events marshalled onto the run view. Power-cycle
 * and benchmark stages follow when switched on, then the report data is built and the documents
 * made, stage timings are saved, and the finish actions run. Local helpers keep the journal, the
 * stage clock and the view in step. A requested reboot leaves by PlannedRestartException; a stop
 * ends the open stage as aborted and rethrows.
 */
using TalveLor.App.Views;
using TalveLor.Core;
using TalveLor.Core.Bench;
using TalveLor.Core.Field;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Report;
using TalveLor.Core.Safety;
using TalveLor.Core.Update;

namespace TalveLor.App;

public partial class MainWindow
{
    /// <summary>
    /// 검사 한 번 — 콘솔 점검과 같은 차례(부하 단계 → 재부팅·절전 → 성능 실측 → 성적서 → 뒤처리)를 검사 화면에 보이며 돈다.
    /// 작업 스레드에서 불리므로 화면은 Dispatcher 로 고친다. 재부팅을 걸면 <see cref="PlannedRestartException"/>,
    /// 멈추면 <see cref="OperationCanceledException"/> 을 던진다.
    /// </summary>
    private RunResult Execute(SessionStart session, GradeProfile profile, CancellationToken ct, TestConditions conditions)
    {
        _runDir = session.Directory;
        UnfinishedRuns.ActiveRunDir = session.Directory;
        var journal = CheckSession.Open(session);
        // Dispatcher.Invoke waits until the UI thread has run the action, so view updates keep
        // their order and finish before the worker moves on.
        void Ui(Action a) => Dispatcher.Invoke(a);
        void Say(string level, string tag, string msg) { journal.Log(level, tag, msg); Ui(() => _run.Append(level, tag, msg)); }
        // Cancellation is checked before the journal opens a stage, so a stop between stages never
        // leaves a freshly begun stage behind.
        void Begin(string id)
        {
            ct.ThrowIfCancellationRequested();
            journal.BeginStage(id);
            _clock.Enter(id, DateTime.Now);
            Ui(() => _run.StageBegin(id));
        }
        // End does not check cancellation, so a stage that finished is always recorded as
        // finished.
        void End(string id, StageStatus status, string? note)
        {
            journal.EndStage(id, status, note);
            _clock.Finish(DateTime.Now);
            Ui(() => _run.StageEnd(id, status, note ?? ""));
        }
        try
        {
            // Stages passed before a planned reboot are not run again, so the view takes them from the journal.
            if (session.Resumed)
                Ui(() => _run.SyncStages(journal.State.Stages.Select(s => (s.Id, s.Status, s.Note ?? "")).ToList()));
            var sys = SystemScanner.Scan();
            // The hub is disposed when the try block is left, whether by return or by exception.
            using var hub = new SensorHub { Board = sys.Board.Product };
            // On a stall, the watchdog's message is logged, shown as a warning band, and queued as
            // a field report along with the session log's tail.
            _stall = new StallWatchdog(session.Directory, why =>
            {
                Say("WARN", "stall", why);
                Ui(() => _run.SetBand(why, RunView.BandKind.Warn));
                QueueFieldReport(sys, [], profile.DisplayName, [], why, TailLog(session.Directory));
            });

            // The start screen's picks, and the stability screen's settings where it set them;
            // a certificate run runs its tier's own stages and GPUs.
            var opt = _certTier is not null ? RunOptions.From(profile)
                : RunOptions.From(profile) with { Stages = _start.PickedStages, Gpus = _start.PickedGpus };
            // For the first seven settings, a null tweak keeps the profile's value. GpuMaxLevel,
            // VramBudgetMb, Disks and GpuLevels are replaced outright, even by null.
            if (_tweaks is { } t)
                opt = opt with
                {
                    SwingLoad = t.SwingLoad ?? opt.SwingLoad,
                    LowLoadJitter = t.LowLoadJitter ?? opt.LowLoadJitter,
                    CpuPerCoreSequential = t.CpuPerCoreSequential ?? opt.CpuPerCoreSequential,
                    MemoryWalkingOnes = t.MemoryWalkingOnes ?? opt.MemoryWalkingOnes,
                    MemoryFloorMb = t.MemoryFloorMb ?? opt.MemoryFloorMb,
                    ComboPeak = t.ComboPeak ?? opt.ComboPeak,
                    SoloSoaks = t.SoloSoaks ?? opt.SoloSoaks,
                    GpuMaxLevel = t.GpuMaxLevel,
                    VramBudgetMb = t.VramBudgetMb,
                    Disks = t.Disks,
                    GpuLevels = t.GpuLevels,
                };
            var timing = TimingBaseline.Load(Paths.DataRoot);
            // The estimate is told whether this is a fresh start, since a resumed run skips stages
            // the journal already holds.
            var plan = profile.EstimateOn(g => MachineFacts.Probe(g, sys), timing, !session.Resumed);
            Ui(() => _run.Refine(plan, sys.Cpu.Name));

            var runner = _activeRunner = new CheckRunner(opt, sys, hub, journal) { Clock = _clock, Plan = plan };
            runner.Log += (level, tag, msg) => Ui(() =>
            {
                _run.Append(level, tag, msg);
                // GUARD lines raise a warning band and ABORT lines a stop band; every other level
                // is only appended.
                if (level is "GUARD" or "ABORT") _run.SetBand(msg, level == "GUARD" ? RunView.BandKind.Warn : RunView.BandKind.Stop);
            });
            runner.StageBegan += (id, what) => Ui(() => _run.StageBegin(id, what));
            runner.StageEnded += (id, status, note) => Ui(() =>
            {
                _run.StageEnd(id, status, note);
                // The band switches to the normal-progress message only once preflight has passed.
                if (id == "preflight" && status == StageStatus.Passed) _run.SetBand("정상 진행 중", RunView.BandKind.Ok);
            });
            runner.Reading += (s, loads, busy) => Ui(() => _run.UpdateGauges(s.Cpu, s.Gpu, s.Vrm, s.Mem, s.GpuMem,
                new RunView.Live(s.CpuW, s.GpuW, s.CpuMhz, s.CpuFan, s.Pump, s.GpuFan, s.ChipsetFan, loads, busy)));
            runner.Sensors += all => Ui(() => _run.UpdateSensors(all));
            runner.BoardVote += name => Ui(() => _run.SetBoardVote(name));
            runner.PlanRefined += p => Ui(() => _run.Refine(p));
            // This blocks the worker until the runner's load stages are done or cancelled.
            var result = runner.Run(ct);

            IReadOnlyList<string> unmeasured = result.Outcome.Unmeasured;
            if (CheckStages.IsOn(opt.Stages, "cycle"))
            {
                Begin("cycle");
                // The fourth argument is true only when the load stages completed with no
                // findings.
                var cycle = PowerCycleRunner.Run(journal, profile, true, result.Outcome.Completed && result.Outcome.Findings.Count == 0,
                    Environment.ProcessPath ?? "", "", (level, tag, msg) => Ui(() => _run.Append(level, tag, msg)),
                    step => Ui(() => _run.SetBand(step.Note, RunView.BandKind.Warn)));
                if (cycle.Restarting)
                {
                    // The journal is closed and the reboot asked for; the resumed app carries on from it.
                    _plannedExit = true;
                    // The catch below excludes this exception type, so the journal is not marked
                    // aborted on a planned reboot.
                    throw new PlannedRestartException(cycle.Note);
                }
                // Only a Done cycle counts as passed; any other result is recorded as skipped,
                // with the runner's note.
                End("cycle", cycle.Result == CycleResult.Done ? StageStatus.Passed : StageStatus.Skipped, cycle.Note);
                unmeasured = CycleUnmeasured(unmeasured, cycle, session.AutoStartFailed, null);
            }
            BenchOutcome? bench = null;
            if (profile.Benchmark && CheckStages.IsOn(opt.Stages, "bench"))
            {
                Begin("bench");
                bench = BenchStage.Run(sys, AppVersion.Current.ToString(), Paths.Bench, Say, ct, conditions: conditions);
                // A benchmark that produced no snapshot is marked skipped, and its reason is added
                // to the unmeasured list.
                End("bench", bench.Snapshot is null ? StageStatus.Skipped : StageStatus.Passed, bench.Skipped);
                if (bench.Skipped is { } why) unmeasured = [.. unmeasured, "성능 실측 — " + why];
            }

            // The start screen says the parts are checked against order.json when it is there.
            OrderSpec? order = null;
            // An I/O or access error leaves order null. Then SpecMatches stays null and OrderNo is
            // empty.
            try { order = OrderSpec.Load(Path.Combine(Paths.DataRoot, "order.json")); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            var state = journal.State;
            var data = result.ToReport(state.Serial, state.Serial, profile, RunMode.Factory, state.StartedAt, state.Operator ?? "", sys) with
            {
                Unmeasured = unmeasured,
                Conditions = conditions,
                Shop = state.Shop,
                Template = LoadTemplate(),
                Serials = LoadSerials(sys, state.Serial),
                Disks = result.Disks.Count > 0 ? result.Disks : ReadDisks(sys),
                Bench = bench?.Snapshot,
                Expected = bench?.Expected,
                CycleDone = new GradeProfile.CycleDone(state.BootCount, state.SleepCycleDone, state.SleepAttempted),
                SpecMatches = order?.Compare(sys),
                OrderNo = order?.OrderNo ?? "",
            };
            var finish = _start.Finish;
            // The settings' report folder is where the documents are delivered (empty: the desktop).
            Delivery.Override = _cfg.ReportFolder;
            Begin("facts");
            // The async report maker is blocked on here. A cancellation inside it surfaces as
            // OperationCanceledException, which the handler below catches.
            var made = RunReport.MakeAsync(data, session.Directory, finish, say: (level, text) => Say(level, "report", text),
                ct: ct, deepWrite: _start.DeepWrite).GetAwaiter().GetResult();
            End("facts", StageStatus.Passed, null);
            End("report", StageStatus.Passed, made.HtmlPath);
            _reportMade = made.HtmlPath;
            if (_cfg.OpenReportWhenDone) StartView.Open(made.PdfPath ?? made.HtmlPath);
            if (_cfg.BeepOnFinish) System.Media.SystemSounds.Asterisk.Play();

            // Each stage's measured time feeds the next estimate on this PC.
            timing.Record(profile.Grade, TimingBaseline.FromStages(state.Stages));
            timing.Save(Paths.DataRoot);
            // The journal is closed before the finish actions run.
            journal.Close();
            RunFinishActions(finish, state.IdleTempBaseline, ct);

            var d = made.Data;
            // Trade samples are passed on only when a load stage actually ran; otherwise they are
            // null.
            return new RunResult(d.Verdict, d.Headline, d.Findings, d.Unmeasured, d.Passed, d.Total,
                d.WheaFatal, d.WheaCorrected, d.PeakCpu, d.Duration, made.HtmlPath, made.PdfPath, session.Directory,
                made.PdfProblem, made.LookupUrl, made.PublishProblem, plan.Total, made.SummaryPdfPath, made.SummaryHtmlPath,
                TradeSamples: result.Outcome.LoadWasRun ? result.Outcome.Temps : null);
        }
        catch (OperationCanceledException e) when (e is not PlannedRestartException)
        {
            // A stopped run leaves no stage running, so the next start does not take it for a crash.
            if (journal.State.Current is { } running) journal.EndStage(running.Id, StageStatus.Aborted, "검사를 중단했습니다");
            // Closing and rethrowing hands the cancellation on to the caller, with the journal
            // already settled.
            journal.Close();
            throw;
        }
    }
}
