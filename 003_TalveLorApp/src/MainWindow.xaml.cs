/*
 * Hosts every screen of the app in one window: the view controls are built once, and Swap places
 * exactly one of them in Root while the top bar stays in BarHost. The constructor wires view
 * events to navigation and to RunCheckAsync. It then reads any pending run journal and picks one
 * of three startups: quit silently, resume the run on Loaded, or show sign-in. RunCheckAsync is
 * the central path. It gates the profile through FeatureGate, decides and creates the session
 * directory, runs Execute on a worker thread, then shows the result or returns to the start
 * screen, clearing the run state in its finally. The Closing and SessionEnding handlers read the
 * shared run fields _busy, _stop, _plannedExit and _runDir to record an abandoned or ended run and
 * to cancel it.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalveLor.App.Views;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Certification;
using TalveLor.Core.Field;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Report;
using TalveLor.Core.Safety;
using TalveLor.Core.Storage;
using TalveLor.Core.Update;

namespace TalveLor.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set only by the stability screen's RunRequested and cleared by the other start paths;
    /// non-null marks a stability run for the sleep opt-in and for _result.Show.
    /// </summary>
    private StabilityView.RunTweaks? _tweaks;
    /// <summary>
    /// Tier of a certificate run, null for every other run; on resume it is parsed back from the
    /// journal's grade so the run keeps its tier's plan.
    /// </summary>
    private CertTier? _certTier;
    private CheckRunner? _activeRunner;
    /// <summary>
    /// One source per run: created at the top of RunCheckAsync and disposed and nulled in its
    /// finally, so every canceller uses ?. because it is null between runs.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// True from the start of RunCheckAsync until its finally; it decides how Escape is handled,
    /// whether Closing asks for confirmation, whether the update poll skips a tick, and what
    /// WhatsNewWindow.IsBusy reports.
    /// </summary>
    private bool _busy;
    private DispatcherTimer? _updatePoll;
    /// <summary>
    /// Once true, Closing closes without asking and does not cancel the reboot; RunFinishActions
    /// sets it before any power action, and SessionEnding sets it too.
    /// </summary>
    private volatile bool _plannedExit;
    /// <summary>
    /// Directory of the run in progress, which Closing and SessionEnding mark; it is reset to null
    /// in RunCheckAsync's finally so a later close marks nothing.
    /// </summary>
    private volatile string? _runDir;
    private StallWatchdog? _stall;
    /// <summary>
    /// Cleared at every run start; a non-empty value when the run is cancelled selects the "stopped
    /// after the report" messages instead of the plain stop.
    /// </summary>
    private string? _reportMade;
    private const bool ShowAutoLogonDialog = false;
    private readonly SignInView _signIn = new();
    private readonly StartView _start = new();
    private readonly RunView _run = new();
    private readonly ResultView _result = new();
    private readonly SerialView _serial = new();
    private readonly MonitorView _monitor = new();
    private readonly StabilityView _stability = new();
    private readonly CertView _cert = new();
    private readonly BenchView _bench = new();
    private readonly CpuBenchView _cpuBench = new();
    private readonly GpuBenchView _gpuBench = new();
    private readonly SsdBenchView _ssdBench = new();
    private readonly SettingsView _settings = new();
    private readonly TopBar _bar = new();

    /// <summary>
    /// Replaced whenever the settings view saves; TakeScreenshot reads the screenshot folder from
    /// it.
    /// </summary>
    private AppSettings _cfg = AppSettings.Load();
    /// <summary>
    /// Shared instance used for the certificate plan query and free-edition preparation; the
    /// backlog flush and template load create their own instances.
    /// </summary>
    private readonly Elvilin _405 = new();
    /// <summary>
    /// Replaced with a fresh clock at each run start and handed to the run view.
    /// </summary>
    private RunClock _clock = new();
    /// <summary>
    /// Starts anonymous and is replaced either by sign-in or by the operator and shop stored in a
    /// resumed journal.
    /// </summary>
    private InspectionContext _ctx = InspectionContext.Anonymous;

    private static readonly TimeSpan UpdatePollEvery = TimeSpan.FromHours(2);

    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the XAML sizes exist to be clamped.
        FitToScreen();
        // The bar lives in BarHost rather than Root, so Swap's Clear never removes it.
        BarHost.Content = _bar;
        _bar.ScreenshotRequested += TakeScreenshot;

        _settings.BackRequested += () => Swap(_start);
        _settings.Saved += c => _cfg = c;
        _settings.SignedOut += () => { _signIn.Load(); Swap(_signIn); };

        // Stores the context before branding and the start screen use it; StartUpdatePoll ignores
        // a second call, so signing in again does not add a second timer.
        _signIn.Ready += ctx =>
        {
            _ctx = ctx;
            _start.ShowShop(ctx);
            ApplyBranding(ctx.Shop);
            Swap(_start);
            _ = ShowWhatsNewAsync();
            StartUpdatePoll();
        };

        _start.UpdateCheckRequested += () => _ = ShowWhatsNewAsync(force: true);
        // Clears the stability and certificate markers so a plain check does not inherit them from
        // an earlier run.
        _start.StartRequested += grade =>
        {
            _tweaks = null;
            _certTier = null;
            _ = RunCheckAsync(grade, conditions: _start.Conditions);
        };
        _start.SignInRequested += () => { _signIn.Load(); Swap(_signIn); }; // Change account
        _run.StopRequested += ConfirmStop;

        _result.NewRunRequested += () => Swap(_start);
        _result.TradeRequested += samples => OpenTradeWindow(samples);

        // Without the benchmark feature the user gets an information box and stays on the current
        // screen.
        _start.BenchRequested += () =>
        {
            if (!FeatureGate.CanBenchmark)
            {
                MessageBox.Show(FreeResultText.BenchmarkOff, EditionBrand.Name,
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _bench.MarkComingSoon(false, false);
            Swap(_bench);
        };
        _bench.BackRequested += () => Swap(_start);
        _bench.CpuRequested += () => { _cpuBench.Begin(null); Swap(_cpuBench); };
        _cpuBench.BackRequested += () => Swap(_bench);
        // The CPU benchmark's multi-thread result is carried over to the GPU view for its own use.
        _cpuBench.Finished += s => _gpuBench.CpuRaysPerSec = s.MultiRaysPerSec;
        _bench.GpuRequested += () => { _gpuBench.Begin(null); Swap(_gpuBench); };
        _gpuBench.BackRequested += () => Swap(_bench);
        _bench.SsdRequested += () => { _ssdBench.Begin(); Swap(_ssdBench); };
        _ssdBench.BackRequested += () => Swap(_bench);

        _start.MonitorRequested += () => { _monitor.Begin(MonitorView.Mode.Watch, null); Swap(_monitor); };
        _start.StutterRequested += () => { _monitor.Begin(MonitorView.Mode.Frames, null); Swap(_monitor); };
        _monitor.StutterReportRequested += SendStutterReport;
        _start.SensorsRequested += () => { _monitor.Begin(MonitorView.Mode.Sensors, null); Swap(_monitor); };
        _stability.SensorsRequested += () => { _monitor.Begin(MonitorView.Mode.Sensors, null); Swap(_monitor); };

        // Once the system is scanned, the bar shows its identity and starts watching;
        // RunCheckAsync stops watching during a run and restarts it on each exit path except a
        // planned reboot.
        _start.SystemScanned += sys =>
        {
            _bar.SetIdentity(sys);
            _bar.StartWatching();
        };

        _start.SettingsRequested += () => Swap(_settings);

        _stability.SettingsRequested += () => Swap(_settings);
        _monitor.StopRequested += () => { _monitor.End(); Swap(_start); };
        _start.StabilityRequested += () => Swap(_stability);

        // The certificate screen switches to its asking state first, so the user sees it while the
        // plan is awaited. Any failure other than OutOfMemoryException becomes an Unavailable
        // answer, so SetQuota is always called.
        _start.CertRequested += async () =>
        {
            _cert.Asking();
            Swap(_cert);
            Elvilin.CertPlanAnswer answer;
            try
            {
                answer = await _405.CertPlanAsync();
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            {
                answer = Elvilin.CertPlanAnswer.Unavailable(
                    "service.example 에서 계정 등급을 받지 못했습니다. 인증 검사를 시작할 수 없습니다.");
            }
            _cert.SetQuota(answer);
        };
        _cert.BackRequested += () => Swap(_start);
        // The tier's profile supplies both the grade and the certificate plan, so the two cannot
        // disagree.
        _cert.StartRequested += tier =>
        {
            _tweaks = null;
            _certTier = tier;
            _ = RunCheckAsync(CertPlan.ToProfile(tier).Grade, certPlan: CertPlan.ToProfile(tier));
        };

        _stability.BackRequested += () => Swap(_start);
        _stability.MonitorRequested +=
            () => { _monitor.Begin(MonitorView.Mode.Watch, null); Swap(_monitor); };
        // UseOnly narrows the start screen's stages before _start.Conditions is read, so the
        // stability screen's picks decide what runs.
        _stability.RunRequested += (grade, stages, tweaks) =>
        {
            _start.UseOnly(stages, tweaks.DeepWrite);
            _tweaks = tweaks;
            _certTier = null;
            _ = RunCheckAsync(grade, conditions: _start.Conditions);
        };

        _start.SerialsRequested += () =>
        {
            _serial.Shop = _ctx.Shop;
            _serial.LoadForThisPc();
            Swap(_serial);
        };
        _serial.BackRequested += () => Swap(_start);
        // Escape down is routed through OnKey, where it starts a hold during a run.
        PreviewKeyDown += OnKey;
        // The release handler runs whether or not a run is busy, so every Escape release ends a
        // hold.
        PreviewKeyUp += (_, e) => { if (e.Key == Key.Escape) _run.HoldCancel(); };

        // Any failure here except OutOfMemoryException is ignored, so startup goes on.
        try { Elvilin.ForgetIfNotKept(); }
        catch (Exception e) when (e is not OutOfMemoryException) { }

        // Housekeeping runs on the thread pool after the window loads. The death notice goes
        // through BeginInvoke because the start view may only be touched on the UI thread.
        Loaded += (_, _) => Task.Run(() =>
        {
            SweepUnfinished();
            FlushFieldReports();
            var notice = DeathNotice.Load(Paths.Runs);
            if (notice is not null)
                Dispatcher.BeginInvoke(() => _start.ShowDeathNotice(notice));
        });

        Closing += (_, e) =>
        {
            // Outside a run, or during a planned restart or shutdown, the window closes without
            // asking.
            if (_plannedExit || !_busy) return;
            if (MessageBox.Show(this,
                    "검사가 진행 중입니다. 정말 종료하시겠습니까?\n\n" +
                    "지금까지의 기록은 runs 폴더에 남습니다.",
                    EditionBrand.Name,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Mark the run intentionally abandoned so Decide() quits silently next launch.
                if (_runDir is not null) UnfinishedRuns.MarkClosedByUser(_runDir);
                // The worker's cancellation surfaces in RunCheckAsync as
                // OperationCanceledException.
                _stop?.Cancel();
                if (!_plannedExit)  // Don't undo a planned restart or shutdown the user confirmed.
                    try { PowerControl.CancelReboot(); } catch (Exception) { }
            }
            else { e.Cancel = true; }
        };
        // The console close button, session logoff, shutdown and another user's logon arrive as
        // WM_QUERYENDSESSION (Microsoft.Win32.SessionEnding) — none is Window.Closing. Record it instead.
        if (Application.Current is { } hostApp)
            hostApp.SessionEnding += (_, _) =>
            {
                // Only a run still in progress that was not a planned exit is recorded as ended by
                // the session.
                if (_busy && !_plannedExit && _runDir is not null)
                    UnfinishedRuns.MarkSessionEnded(_runDir);
                _plannedExit = true;  // the OS is already ending the session — the Closing confirm dialog cannot appear
                // Cancels the run so the worker stops before the process goes away.
                _stop?.Cancel();
            };
        Closed += (_, _) =>
        {
            // Closes any detached run window; an InvalidOperationException is expected once the
            // window is already down.
            try { _run.CloseDetached(); }
            catch (InvalidOperationException) { /* Window is down */ }
        };

        // Read before TryDecide so ShouldQuitSilently can tell a logon resume from a manual
        // launch.
        var resumedByLogon = AutoStart.StartedByResume();

        // Null when there is no pending run or the runs folder cannot be read; either way startup
        // falls through to sign-in.
        var pending = TryDecide();

        if (pending is not null && CheckSession.ShouldQuitSilently(pending, resumedByLogon))
        {
            // Shutdown waits for Loaded, and the return skips every other startup path, so neither
            // sign-in nor a run begins.
            Loaded += (_, _) => Application.Current.Shutdown();
            return;
        }

        if (pending is not null && pending.Resumed)
        {
            // The context is rebuilt from the journal; a missing operator becomes a placeholder
            // label and a missing shop becomes ShopInfo.None.
            _ctx = new InspectionContext(pending.State.Operator ?? "(미입력)",
                                   pending.State.Shop ?? ShopInfo.None);
            // The run starts on Loaded so that Swap and the dialogs have a live window to work
            // with.
            // A certificate run goes on with its tier's plan, as it began.
            _certTier = CertTiers.Parse(pending.State.Grade);
            // The pending session is passed in, so RunCheckAsync reuses it instead of deciding a
            // new one.
            Loaded += (_, _) => _ = RunCheckAsync(GradeOf(pending.State), pending,
                certPlan: _certTier is { } tier ? CertPlan.ToProfile(tier) : null);
        }
        else
        {
            // Fresh start: sign-in is shown, and the report backlog and free-edition preparation
            // start once the window is loaded.
            _signIn.Load();
            Swap(_signIn);
            Title = EditionBrand.WindowTitle;
            Loaded += (_, _) => _ = FlushReportBacklogAsync();
            Loaded += (_, _) => _ = PrepareFreeEditionAsync();
        }
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // During a run only Escape is handled, and it is marked handled so no view sees it.
        if (_busy)
        {
            if (e.Key == Key.Escape)
            {
                _run.HoldBegin();
                e.Handled = true;
            }
        }
        else if (Root.Children.Count > 0 && Root.Children[0] == _serial)
            _serial.OnKey(e);
        else if (Root.Children.Count > 0 && Root.Children[0] == _signIn)
            _signIn.OnKey(e);
        else
            _start.OnKey(e);

        // F11 toggles maximised on every screen, even during a run, because this check sits
        // outside the routing chain.
        if (e.Key == Key.F11)
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    /// <summary>
    /// A non-null message from FreeStartup blocks the app: it is shown and the application shuts
    /// down. An exception just returns, so the app stays usable.
    /// </summary>
    private async Task PrepareFreeEditionAsync()
    {
        string? block;
        try { block = await FreeStartup.PrepareAsync(_405, (lv, tag, msg) => _run.Append(lv, tag, msg)); }
        catch { return; }
        if (block is null) return;
        MessageBox.Show(this, block, "검사 도구", MessageBoxButton.OK, MessageBoxImage.Warning);
        Application.Current.Shutdown();
    }

    private static async Task FlushReportBacklogAsync()
    {
        try
        {
            // Skips the network call when nothing is queued, whether the count is zero or
            // negative.
            if (ReportOutbox.PendingCount(Paths.ReportOutbox) <= 0) return;
            await new Elvilin().FlushOutboxAsync(Paths.ReportOutbox);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Clamps the XAML size to the work area with a 24-pixel margin, letting the minimum win.
    /// Example: work area 1366×728, Height 900, MinHeight 800. MinHeight becomes 728, and Height
    /// becomes max(728, min(900, 704)) = 728.
    /// </summary>
    private void FitToScreen()
    {
        var area = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, area.Width);
        MinHeight = Math.Min(MinHeight, area.Height);
        Width = Math.Max(MinWidth, Math.Min(Width, area.Width - 24));
        Height = Math.Max(MinHeight, Math.Min(Height, area.Height - 24));
    }

    private void RunFinishActions(FinishActions finish, double? baselineC, CancellationToken ct)
    {
        // Set before the power action starts, so closing the window during it does not prompt or
        // cancel a reboot.
        if (finish.Power != FinishPower.None) _plannedExit = true;

        // A sensor hub that cannot be created leaves temperature reads returning null, and the
        // finish actions still run.
        SensorHub? hub = null;
        try { hub = new SensorHub(); }
        catch (Exception e) when (e is InvalidOperationException or System.Management.ManagementException)
        {
        }
        try
        {
            // Blocks the calling thread until the finish actions complete; log lines reach the run
            // view through Dispatcher.Invoke.
            FinishRunner.RunAsync(
                finish,
                baselineC,
                () => hub is null ? null : ReadCpuC(hub),
                (lv, msg) => Dispatcher.Invoke(() => _run.Append(lv, "finish", msg)),
                ct: ct).GetAwaiter().GetResult();
        }
        finally { hub?.Dispose(); }
    }

    private void ApplyBranding(ShopInfo shop)
    {
        _start.ApplyBranding(shop);
        _stability.ApplyBranding(shop);
        Title = Branding.WindowTitleOf(shop);
    }

    /// <summary>
    /// Returns null both for a missing hub and for a failed read, so callers treat "no sensors" and
    /// "read failed" alike.
    /// </summary>
    private static IReadOnlyList<SensorReading>? SafeRead(SensorHub? hub)
    {
        if (hub is null) return null;
        try { return hub.Read(); }
        catch (Exception e) when (e is not OutOfMemoryException and not StackOverflowException) { return null; }
    }

    /// <summary>
    /// Returns the highest CPU temperature. Readings of 61, 74 and no value give 74; no CPU
    /// temperature, or a read failure, gives null.
    /// </summary>
    private static double? ReadCpuC(SensorHub hub)
    {
        try
        {
            double? t = null;
            foreach (var s in hub.Read())
                if (s.HardwareKind == HardwareKind.Cpu && s.Kind == SensorKind.Temperature && s.Value is { } v
                    && (t is null || v > t))
                    t = v;
            return t;
        }
        catch (Exception e) when (e is InvalidOperationException or System.Management.ManagementException)
        {
            return null;
        }
    }

    private static SessionStart? TryDecide()
    {
        // A failure to read the runs folder yields null, which the constructor treats as "nothing
        // pending".
        try { return CheckSession.Decide(Paths.Runs, DateTime.Now, () => new JournalState()); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static ReportTemplate LoadTemplate()
    {
        try
        {
            // Blocks until the template arrives; network errors, timeouts and IO errors fall back
            // to ReportTemplate.Default.
            return new Elvilin().TemplateAsync().GetAwaiter().GetResult();
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or IOException)
        {
            return ReportTemplate.Default;
        }
    }

    private static CheckGrade GradeOf(JournalState state)
        => Enum.TryParse<CheckGrade>(state.GradeKey, out var g) ? g : CheckGrade.Certified;

    /// <summary>
    /// Gathers a fresh system scan, rival-monitor notes, the exception message scrubbed and capped
    /// at 300, and the log tail, then queues them as an aborted-run report. Sending happens on the
    /// thread pool so the error path does not wait on the network.
    /// </summary>
    private void ReportCrash(Exception ex)
    {
        try
        {
            var sys = SystemScanner.Scan();
            var notes = new List<string>();
            var rivals = RivalMonitors.Note();
            if (rivals is not null) notes.Add(rivals);
            var exc = FieldReport.Scrub(ex.Message, 300);
            var log = TailLog();

            QueueFieldReport(sys, notes, "(검사 중 중단)", new (string, Exception)[] { ("run", ex) },
                             exc, log);
            _ = Task.Run(FlushFieldReports);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or System.Management.ManagementException) { }
    }

    /// <summary>현장 리포트를 만들어 보낼 줄에 올린다. 센서 이름과 값은 지금 읽은 것.</summary>
    private static void QueueFieldReport(SystemSnapshot sys, IReadOnlyList<string> notes, string grade,
        IEnumerable<(string Stage, Exception Error)> errors, string? abortedWhy, IReadOnlyList<string>? log)
    {
        // The report is still built without sensors when no hub can be created.
        SensorHub? hub = null;
        try { hub = new SensorHub(); }
        catch (Exception e) when (e is InvalidOperationException or System.Management.ManagementException) { }
        try
        {
            var readings = SafeRead(hub);
            // The sensor-presence flag is true only when at least one reading came back.
            var r = FieldReport.From(sys, notes, "0.1.2608377", Environment.OSVersion.VersionString, grade,
                                     readings is { Count: > 0 }, readings?.Count ?? 0);
            r.AddSensorNames(readings);
            r.AddSensorValues(readings);
            // Each (stage, exception) pair becomes its own error entry.
            foreach (var (stage, e) in errors) r.AddError(stage, e);
            r.AbortedWhy = abortedWhy;
            r.AddLog(log);
            FieldReportQueue.Enqueue(Paths.FieldOutbox, r);
        }
        catch (ArgumentException) { /* Enqueue refuses a report that carries personal data. */ }
        finally { hub?.Dispose(); }
    }

    /// <summary>
    /// Every failure except OutOfMemoryException is swallowed, so the background startup task keeps
    /// going.
    /// </summary>
    private static void SweepUnfinished()
    {
        try
        {
            UnfinishedRuns.SweepInto(Paths.Runs, Paths.FieldOutbox, "0.1.2608377",
                                     Environment.OSVersion.VersionString,
                                     null, 5, DeathEvidenceReader.Read);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Sweeps first so unfinished runs are queued before the send; the run log gets a line only
    /// when at least one report was sent.
    /// </summary>
    private void FlushFieldReports()
    {
        SweepUnfinished();
        try
        {
            var r = new FieldReportSender()
                        .FlushAsync(Paths.FieldOutbox).GetAwaiter().GetResult();
            if (r.Sent > 0)
                Dispatcher.Invoke(() => _run.Append("OK", "field", $"현장 리포트 {r.Sent}건을 보냈습니다 — 다음 버전에 반영됩니다"));
        }
        catch (Exception e) when (e is System.Net.Http.HttpRequestException or TaskCanceledException or IOException
                                       or UnauthorizedAccessException)
        { /* Leftover items are retried next time */ }
    }

    private static IReadOnlyList<string>? TailLog(string? runDir = null)
    {
        try
        {
            // With a run directory it tails that run's log, otherwise it tails from the runs
            // folder; 5000 is the limit for both.
            return runDir is { Length: > 0 }
                ? CheckJournal.TailRunLog(runDir, 5000)
                : CheckJournal.TailLogIn(Paths.Runs, 5000);
        }
        catch (Exception e) when (e is not OutOfMemoryException) { return Array.Empty<string>(); }
    }

    private void SendStutterReport(StutterReportPayload p)
    {
        try
        {
            // Builds a stutter report with no system snapshot or sensors, only the payload's
            // verdict and bottleneck figures.
            var r = new FieldReport { AppVersion = "0.1.2608377", OsVersion = Environment.OSVersion.VersionString };
            var v = p.Verdict;
            r.AddStutter(p.What, "", v.Frames, v.Hitches, v.Cause.ToString(), v.Detail);
            r.AddBottleneck(p.Bottleneck.ToString(), p.Gpu, p.Cpu, p.Ram, p.Disk, p.ThrottleFlags, p.OnBattery);
            // False means the queue refused the report; the user sees a warning instead of the
            // thank-you message.
            var queued = FieldReportQueue.Enqueue(Paths.FieldOutbox, r);
            MessageBox.Show(this, queued ? "보냈습니다. 고맙습니다 — 다음 판을 고치는 데 씁니다."
                                         : "보내지 못했습니다. 개인정보가 섞일 수 있어 담지 않았습니다.",
                "결과 보내기", MessageBoxButton.OK,
                queued ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        { MessageBox.Show(this, "보내지 못했습니다 — " + e.Message, "결과 보내기",
              MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private static IReadOnlyList<string> CycleUnmeasured(IReadOnlyList<string> baseList,
                                                         CycleOutcome cycle,
                                                         bool autoStartFailed,
                                                         string? priorSleepFailure)
    {
        // Works on a copy, so the caller's list is untouched. Example: a base of one item plus a
        // sleep failure "x" gives that item, then the power-cycle items, then the sleep-resume
        // line ending in "x".
        var list = baseList.ToList();
        list.AddRange(PowerCycleRunner.Unmeasured(cycle, autoStartFailed));
        if (priorSleepFailure is { Length: > 0 })
            list.Add("절전 복귀 — " + priorSleepFailure);
        return list;
    }

    private void TakeScreenshot()
    {
        try
        {
            // Renders at 96 dpi from ActualWidth and ActualHeight, so the PNG has the window's
            // device-independent size. A window that has no size yet is skipped.
            int w = (int)ActualWidth, h = (int)ActualHeight;
            if (w <= 0 || h <= 0) return;
            var bmp = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(this);

            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(bmp));
            var dir = _cfg.ResolveScreenshotDir();
            // The name is stamped to the second, so two shots in the same second write to the same
            // file, and File.Create overwrites the first.
            var name = $"{EditionBrand.Name}-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            using var fs = File.Create(Path.Combine(dir, name));
            enc.Save(fs);
            _bar.ShowShotMessage($"저장했습니다 — {name}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are reported here; the message points the user at the
            // folder in settings.
            _bar.ShowShotMessage("저장하지 못했습니다 — 설정에서 폴더를 확인하십시오");
        }
    }

    /// Exchange the screen while preserving the top bar.
    private void Swap(System.Windows.Controls.UserControl v)
    {
        // Root holds exactly one screen after this, which OnKey relies on when it checks
        // Children[0].
        Root.Children.Clear();
        Root.Children.Add(v);
    }

    private void ConfirmStop()
    {
        if (MessageBox.Show(this,
                "검사를 중단하시겠습니까?\n\n부하는 즉시 내려가며 부품은 손상되지 않습니다.",
                EditionBrand.Name,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // The band changes before cancelling, so the user sees the stop in progress until
            // RunCheckAsync's cancel path replaces it.
            _run.SetBand("중단하는 중…", RunView.BandKind.Warn);
            _stop?.Cancel();
        }
    }

    private async Task ShowWhatsNewAsync(bool force = false)
    {
        try
        {
            var lastSeen = Changelog.LastSeen(Paths.DataRoot);
            var win = new WhatsNewWindow { Owner = this, IsBusy = () => _busy };
            // If nothing new was fetched and the call was not forced, only a quiet update check
            // runs and no dialog opens.
            bool fetched = win.Load(lastSeen);
            if (!fetched && !force)
            {
                await QuietUpdateCheckAsync();
                return;
            }
            // A forced check with nothing fetched reloads the window with no last-seen value, so
            // the dialog still has content.
            if (!fetched) win.Load(null);

            win.Loaded += async (_, _) => await win.CheckForUpdateAsync();
            win.ShowDialog();
            // Marked seen only after the dialog closes.
            Changelog.MarkSeen(Paths.DataRoot, "0.1.2608377");
        }
        catch (Exception e) when (e is IOException or InvalidOperationException) { }
    }

    private void StartUpdatePoll()
    {
        // Only one timer is ever made; later calls return here.
        if (_updatePoll is not null) return;
        _updatePoll = new DispatcherTimer { Interval = UpdatePollEvery };
        _updatePoll.Tick += async (_, _) =>
        {
            // Ticks during a run are skipped rather than queued, and failures are ignored until
            // the next tick two hours later.
            if (_busy) return;
            try { await QuietUpdateCheckAsync(); }
            catch (Exception) { }
        };
        _updatePoll.Start();
    }

    private async Task QuietUpdateCheckAsync()
    {
        // Only a check that reports an update and carries a manifest reaches the start screen.
        if (!FeatureGate.AutoUpdates) return;
        var check = await new UpdateService().CheckAsync();
        if (check.Available && check.Manifest is { } manifest)
            _start.ShowUpdateAvailable(manifest.Version);
    }

    private async Task<bool> AutoLogonOkAsync(GradeProfile profile)
        => true;

    private async Task RunCheckAsync(CheckGrade grade, SessionStart? pending = null,
        TestConditions? conditions = null, GradeProfile? certPlan = null)
    {
        // Run state is set up before any gate, and each early return below undoes _busy and the
        // bar's watching.
        _busy = true;
        _bar.StopWatching();
        _reportMade = null;
        _stop = new CancellationTokenSource();

        var profile = (certPlan ?? GradeProfile.For(grade));
        // The start screen's sleep option, or the stability screen's "재부팅 · 절전 복귀" item.
        profile = GradeProfile.WithOptIn(profile, _start.SleepCycle || _tweaks is not null && CheckStages.IsOn(_start.PickedStages, "cycle"));
        // Without the quick-check feature, a profile that applies load is refused outright; part
        // inspection and storage checks stay available.
        if (profile.AppliesLoad && !FeatureGate.CanQuickCheck)
        {
            MessageBox.Show(this,
                "사용 권한을 확인하지 못해 부하를 거는 검사는 시작하지 않았습니다." + Environment.NewLine +
                "인터넷 연결을 확인한 뒤 다시 실행해 주시면 됩니다. 부품 정보와 저장장치 상태 확인은 그대로 사용하실 수 있습니다.",
                EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            _busy = false;
            _bar.StartWatching();
            return;
        }
        if (profile.Benchmark && !FeatureGate.CanBenchmark)
        {
            // Benchmarking is dropped from the profile with a log line, and the rest of the check
            // still runs.
            profile = profile with { Benchmark = false };
            _run.Append("WARN", "free", "권한이 없어 성능 실측은 건너뜁니다");
        }

        // A resumed run skips this check because the reboot cycle is already under way.
        if (pending is null && profile.RebootCycle && !await AutoLogonOkAsync(profile))
        {
            _busy = false;
            _bar.StartWatching();
            return;
        }

        SessionStart session;
        try
        {
            // A resumed session is reused. Otherwise Decide builds a new journal state with a
            // document-number serial and the grade's display name and enum key.
            session = pending ?? CheckSession.Decide(Paths.Runs, DateTime.Now,
                () => new JournalState
                {
                    Serial = DocumentNumber.For(_ctx.Shop, DateTime.Now),
                    Grade = profile.DisplayName,
                    GradeKey = grade.ToString(),
                    Operator = _ctx.Operator,
                    Shop = _ctx.Shop,
                    StartedAt = DateTime.Now,
                    Stages = CheckRunner.Stages()
                });
            Directory.CreateDirectory(session.Directory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _busy = false;
            _stop?.Dispose(); _stop = null;
            _bar.StartWatching();
            MessageBox.Show(this, $"검사를 시작하지 못했습니다.\n\n{e.Message}",
                EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        var serial = session.State.Serial;

        _run.Log.Clear();
        // When certificates can be issued but no shop is signed in, the log warns that the run
        // will not be stored in the account archive.
        if (FeatureGate.CanIssueCertificate && (_ctx.Shop is null || _ctx.Shop.IsEmpty))
            _run.Append("WARN", "report",
                "405 에 로그인하지 않으셨습니다 — 이 검사는 405 보관함에 올라가지 않고 QR 조회도 열리지 않습니다. " +
                "성적서 파일과 PDF 는 그대로 나옵니다. 보관까지 원하시면 지금 멈추고 로그인한 뒤 다시 시작해 주십시오.");
        _clock = new RunClock();
        var baseline = TimingBaseline.Load(Paths.DataRoot);
        var plan = profile.EstimateOn(MachineFacts.Unknown, baseline, !session.Resumed);
        // A journal without a start time counts from now.
        _run.Begin(serial, profile, CheckRunner.Stages(), plan, _clock,
            session.State.StartedAt == default ? DateTime.Now : session.State.StartedAt);

        if (session.Resumed)
        {
            _run.SetBand("재부팅에서 돌아왔습니다 — 이어서 진행합니다", RunView.BandKind.Ok);
            _run.Append("OK", "power",
                $"재부팅 {session.State.BootCount + 1}회차 — 시리얼 {serial} 이어받음");
        }
        else
        {
            _run.SetBand("부하를 걸어도 되는지 확인하는 중", RunView.BandKind.Ok);
            _run.Append("INFO", "preflight",
                $"대기 상태를 {profile.PreflightWindow.TotalSeconds:0}초 동안 관찰합니다 — " +
                "이미 뜨겁거나 오류가 있으면 부하를 걸지 않습니다");
        }

        if (session.Refused is { } refused)
            _run.Append("WARN", "power", refused);

        if (session.AutoStartFailed)
            _run.Append("WARN", "power",
                "재부팅 후 검사가 이어지지 않았습니다 — 직전 검사가 재부팅 지점에서 끊겼습니다. 자동 재시작 등록이 풀렸거나, " +
                "자동 로그인이 꺼져 있어 재부팅 뒤 잠금 화면에서 멈춰 있었을 수 있습니다 (검사 전 사전 점검에서 미리 확인하실 수 있습니다)");

        // The run view is shown before the worker starts, so its first log lines are visible.
        Swap(_run);

        try
        {
            // Execute runs on the thread pool with this run's token; the UI thread stays free for
            // the log and the Escape hold.
            RunResult outcome = await Task.Run(() => Execute(session, profile, _stop.Token, conditions ?? TestConditions.Empty));
            _run.End();
            _activeRunner = null;
            _bar.StartWatching();
            _result.Show(outcome, _tweaks is not null);
            Swap(_result);
        }
        catch (PlannedRestartException)
        {
            // A planned restart leaves the run view showing and does not restart the bar's
            // watching; the finally still clears the run state.
            _run.Append("OK", "power", "재부팅합니다 — 돌아오면 이어서 진행합니다");
        }
        catch (OperationCanceledException) when (_stop is { IsCancellationRequested: true })
        {
            _run.End();

            if (_reportMade is { Length: > 0 })
            {
                _run.Append("OK", "app", EditionBrand.StoppedAfterDone);
                _run.SetBand(EditionBrand.StoppedAfterDoneBand, RunView.BandKind.Stop);
                Swap(_start);
                MessageBox.Show(this, EditionBrand.StoppedAfterDoneDialog,
                    EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                _run.Append("OK", "app", EditionBrand.StoppedBeforeReport);
                _run.SetBand("검사를 중단했습니다", RunView.BandKind.Stop);
                Swap(_start);
            }
        }
        catch (Exception e)
        {
            // Cancels the token so any remaining worker stops; the ObjectDisposedException guard
            // covers a source that is already disposed.
            try { _stop?.Cancel(); }
            catch (ObjectDisposedException) { }
            _run.End();
            _run.Append("ABORT", "app", $"검사를 마치지 못했습니다: {e.Message}");
            _run.SetBand("검사를 마치지 못했습니다", RunView.BandKind.Stop);
            ReportCrash(e);
            Swap(_start);
            MessageBox.Show(this, $"검사를 마치지 못했습니다.\n\n{e.Message}",
                EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Runs on every path, including the planned restart, so the next run always starts
            // from clean state.
            _busy = false;
            _runDir = null;
            // Also clears the run directory stored on UnfinishedRuns so a later sweep does not
            // treat this run as live.
            UnfinishedRuns.ActiveRunDir = null;
            _stop?.Dispose(); _stop = null;
            _stall?.Dispose(); _stall = null;
        }
    }

    private static IReadOnlyList<SmartLife> ReadDisks(SystemSnapshot sys)
    {
        // An empty list means either "not allowed" or "the read failed", and callers cannot tell
        // the two apart.
        if (!FeatureGate.CanReadSmart) return Array.Empty<SmartLife>();
        try { return SmartLifeProbe.Read(sys.Storage); }
        catch (Exception e) when (e is System.Management.ManagementException
                                   or UnauthorizedAccessException or IOException) { return Array.Empty<SmartLife>(); }
    }

    private static SerialSheet LoadSerials(SystemSnapshot sys, string? serial)
    {
        var sheet = SerialSheet.FromScan(sys, serial);
        try
        {
            var dir = Paths.Serials;
            if (!Directory.Exists(dir)) return sheet;
            // The newest cached sheet, by last write time, fills in the scan; a missing folder or
            // an unreadable file leaves the scan-only sheet.
            var newest = Directory.GetFiles(dir, "*.json").OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
            if (newest is not null && SerialSheet.Load(newest) is { } cached)
                sheet.MergeFrom(cached);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return sheet;
    }

    private void OpenTradeWindow(IReadOnlyList<TempSample> samples)
    {
        // Opens modally, so the result screen waits until the trade window closes.
        new TradeWindow(samples) { Owner = this }.ShowDialog();
    }
}
