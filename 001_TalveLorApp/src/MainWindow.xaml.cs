/*
 * Swaps one user control at a time into Root and wires each screen's events to the next one, so
 * navigation runs sign-in → start → run → result, with side paths to the benchmark, monitor,
 * stability, certificate, serial and settings screens. RunCheckAsync is the one path into a check:
 * it applies feature gates and the auto-logon check, picks or resumes a session journal under
 * Paths.Runs, runs Execute on a worker thread, and sends completion, planned restart, user stop or
 * failure to the right screen. The fields _busy, _stop, _stall and _reportMade are set or reset at
 * the start of each run and cleared in its finally block, and _busy also steers key handling and
 * the close prompt. At construction, a pending journal decides whether the app quits silently,
 * resumes a run after a reboot, or shows sign-in. Background startup work sweeps unfinished runs
 * into the field outbox and flushes the report and field outboxes, swallowing their failures.
 */
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TalveLor.App.Views;
using TalveLor.Core;
using TalveLor.Core.Bench;
using TalveLor.Core.Certification;
using TalveLor.Core.Field;
using TalveLor.Core.Report;
using TalveLor.Core.Report.Delivery;
using TalveLor.Core.Update;
using TalveLor.Core.Persistence;
using TalveLor.Core.Safety;
using TalveLor.Core.Storage;

using Application = System.Windows.Application;
using TalveLor.Core.Power;
using TalveLor.Core.Account;
using TalveLor.Core.Bench.Ranking;

using DialogWindow = System.Windows.Window;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace TalveLor.App;

public partial class MainWindow : Window
{
    // 한 창이 화면을 통째로 바꾼다. 시작 → 실행 → 결과/조회 로 흐른다.
    private readonly SignInView _signIn = new();
    private readonly StartView _start = new();
    private readonly RunView _run = new();
    private readonly ResultView _result = new();
    private readonly SerialView _serial = new();
    private readonly MonitorView _monitor = new();
    private readonly StabilityView _stability = new();
    /// <summary>
    /// Set only by the stability screen's run request and reset to null by the plain and
    /// certificate starts. When it is non-null, the result screen is told answersAgreed.
    /// </summary>
    private StabilityView.RunTweaks? _tweaks;
    private readonly CertView _cert = new();
    private readonly BenchView _bench = new();
    private readonly CpuBenchView _cpuBench = new();
    private readonly GpuBenchView _gpuBench = new();
    private readonly SsdBenchView _ssdBench = new();
    private readonly SettingsView _settings = new();
    private readonly TopBar _bar = new();
    /// <summary>
    /// Loaded once here and replaced whenever the settings screen raises Saved. TakeScreenshot
    /// reads its screenshot folder.
    /// </summary>
    private AppSettings _cfg = AppSettings.Load();
    /// <summary>
    /// Shared instance for the certificate plan and free-edition preparation.
    /// FlushReportBacklogAsync and LoadTemplate create their own Elvilin instead.
    /// </summary>
    private readonly Elvilin _405 = new();
    private RunClock _clock = new();
    /// <summary>
    /// Non-null only for certificate runs, or for resumed runs whose journal grade parses as a
    /// tier.
    /// </summary>
    private CertTier? _certTier;
    /// <summary>
    /// Stays Anonymous until sign-in raises Ready or a resumed journal supplies the operator and
    /// shop.
    /// </summary>
    private InspectionContext _ctx = InspectionContext.Anonymous;
    private CheckRunner? _activeRunner;
    /// <summary>
    /// Created at the top of each run, then disposed and set to null in its finally block. Handlers
    /// outside a run therefore reach it with ?. because it is null between runs.
    /// </summary>
    private CancellationTokenSource? _stop;
    private bool _busy;
    /// <summary>
    /// Volatile because SessionEnding and RunFinishActions may set it off the UI thread while
    /// Closing reads it.
    /// </summary>
    private volatile bool _plannedExit = false;
    private StallWatchdog? _stall;
    /// <summary>
    /// Reset at the start of each run. A non-empty value at stop time means the report already
    /// exists, which changes the stop message.
    /// </summary>
    private string? _reportMade;

    public MainWindow()
    {
        InitializeComponent();
        // Runs after InitializeComponent so the XAML-declared sizes exist before they are clamped
        // to the work area.
        FitToScreen();

        BarHost.Content = _bar;
        _bar.ScreenshotRequested += TakeScreenshot;
        _settings.BackRequested += () => Swap(_start);
        _settings.Saved += c => _cfg = c;
        _settings.SignedOut += () => { _signIn.Load(); Swap(_signIn); };

        // The context is stored before the start screen and branding use it, so later runs stamp
        // this operator and shop. The what's-new check is fire-and-forget.
        _signIn.Ready += ctx =>
        {
            _ctx = ctx;
            _start.ShowShop(ctx);
            ApplyBranding(ctx.Shop);
            Swap(_start);
            _ = ShowWhatsNewAsync();
        };

        _start.UpdateCheckRequested += () => _ = ShowWhatsNewAsync(force: true);

        _start.StartRequested += grade =>
        {
            // Clears stability tweaks and any certificate tier so a previous stability or
            // certificate run does not carry over into a plain check.
            _tweaks = null;
            _certTier = null;
            _ = RunCheckAsync(grade, conditions: _start.Conditions);
        };
        _start.SignInRequested += () => { _signIn.Load(); Swap(_signIn); };

        _run.StopRequested += ConfirmStop;
        _result.NewRunRequested += () => Swap(_start);

        _start.BenchRequested += () =>
        {
            if (!FeatureGate.CanBenchmark)
            {
                MessageBox.Show(FreeResultText.BenchmarkOff, EditionBrand.Name,
                                MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Both flags are false here, so neither the GPU nor the SSD benchmark is marked
            // coming-soon.
            _bench.MarkComingSoon(gpu: false, ssd: false);
            Swap(_bench);
        };
        _bench.BackRequested += () => Swap(_start);

        _bench.CpuRequested += () => { _cpuBench.Begin(); Swap(_cpuBench); };
        _cpuBench.BackRequested += () => Swap(_bench);
        // Passes the CPU benchmark's multi-thread rays-per-second figure to the GPU benchmark
        // screen.
        _cpuBench.Finished += s => { _gpuBench.CpuRaysPerSec = s.MultiRaysPerSec; };

        _bench.GpuRequested += () => { _gpuBench.Begin(); Swap(_gpuBench); };
        _gpuBench.BackRequested += () => Swap(_bench);
        _bench.SsdRequested += () => { _ssdBench.Begin(); Swap(_ssdBench); };
        _ssdBench.BackRequested += () => Swap(_bench);
        _start.MonitorRequested += () => { _monitor.Begin(MonitorView.Mode.Watch, hub: null); Swap(_monitor); };   // 시작 화면의 모니터는 이 PC 의 것
        _start.SensorsRequested += () => { _monitor.Begin(MonitorView.Mode.Sensors, hub: null); Swap(_monitor); };

        _stability.SensorsRequested += () => { _monitor.Begin(MonitorView.Mode.Sensors, hub: null); Swap(_monitor); };

        // The top bar gets its identity from the start screen's scan. RunCheckAsync stops this
        // watching for the length of a run.
        _start.SystemScanned += sys => { _bar.SetIdentity(sys); _bar.StartWatching(); };

        _start.SettingsRequested += () => Swap(_settings);
        _stability.SettingsRequested += () => Swap(_settings);

        _monitor.StopRequested += () => { _monitor.End(); Swap(_start); };

        _start.StabilityRequested += () => Swap(_stability);
        // The certificate screen shows its asking state before the await. Any failure other than
        // OutOfMemoryException becomes an Unavailable answer, so SetQuota is always reached.
        _start.CertRequested += async () =>
        {
            _cert.Asking();
            Swap(_cert);
            Elvilin.CertPlanAnswer answer;
            try
            {
                answer = await _405.CertPlanAsync();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                answer = Elvilin.CertPlanAnswer.Unavailable(
                    "cert-portal.example 에서 계정 등급을 받지 못했습니다. 인증 검사를 시작할 수 없습니다.");
            }
            _cert.SetQuota(answer);
        };
        _cert.BackRequested += () => Swap(_start);
        _cert.StartRequested += tier =>
        {
            _tweaks = null;
            _certTier = tier;
            // The tier's profile supplies both the grade and certPlan, so RunCheckAsync uses this
            // profile instead of GradeProfile.For(grade).
            _ = RunCheckAsync(CertPlan.ToProfile(tier).Grade, certPlan: CertPlan.ToProfile(tier));
        };

        _stability.BackRequested += () => Swap(_start);
        _stability.MonitorRequested += () => { _monitor.Begin(MonitorView.Mode.Watch, hub: null); Swap(_monitor); };
        _stability.RunRequested += (grade, stages, tweaks) =>
        {
            // Narrows the start screen's stages and deep-write option first, so _start.Conditions
            // already carries them when it is read on the next line but one.
            _start.UseOnly(stages, tweaks.DeepWrite);
            _tweaks = tweaks;
            _ = RunCheckAsync(grade, conditions: _start.Conditions);
        };

        _start.SerialsRequested += () =>
        {
            _serial.Shop    = _ctx.Shop;      // 성적서와 같은 번호 방식 — 서로 어긋나지 않게
            _serial.LoadForThisPc();
            Swap(_serial);
        };
        _serial.BackRequested += () => Swap(_start);

        PreviewKeyDown += OnKey;
        // Key down on Escape begins a hold in OnKey while busy, and key up cancels it, so
        // releasing Escape early does not stop the run.
        PreviewKeyUp += (_, e) => { if (e.Key == Key.Escape) _run.HoldCancel(); };

        // Failures are swallowed so startup continues.
        try { Elvilin.ForgetIfNotKept(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }

        // Runs on the thread pool. FlushFieldReports reaches the run view only through
        // Dispatcher.Invoke.
        Loaded += (_, _) => Task.Run(() => { SweepUnfinished(); FlushFieldReports(); });
        Closing += (_, e) =>
        {
            // 검사 중에 사용자가 닫을 때만 묻는다. 계획된 종료는 _plannedExit 로 구분한다
            if (_plannedExit || !_busy) return;
            if (MessageBox.Show(this,
                    "검사가 진행 중입니다. 정말 종료하시겠습니까?\n\n지금까지의 기록은 runs 폴더에 남습니다.",
                    EditionBrand.Name, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
            {
                // Cancels the running check and any reboot already scheduled, so the machine does
                // not restart after the user chose to quit.
                _stop?.Cancel();
                if (!_plannedExit)
                {
                    try { PowerControl.CancelReboot(); }
                    catch (Exception) { }
                }
            }
            else e.Cancel = true;
        };
        // Logoff or shutdown counts as a planned exit, so Closing lets the window go without
        // asking, and the run is cancelled.
        if (Application.Current is { } hostApp)
            hostApp.SessionEnding += (_, _) => { _plannedExit = true; _stop?.Cancel(); };

        Closed += (_, _) =>
        {
            // A detached run window is closed with the main one, and an InvalidOperationException
            // from that call is ignored.
            try { _run.CloseDetached(); }
            catch (InvalidOperationException) { }
        };

        bool launchedByResume = AutoStart.StartedByResume(null);

        // 재부팅 직후라면 검사를 이어간다. 아니라면 화면을 보여준다.
        var pending = TryDecide();

        // A journal may say this launch should quit without showing anything. Shutdown waits for
        // Loaded, and the return skips the sign-in and resume setup below.
        if (pending is not null && CheckSession.ShouldQuitSilently(pending, launchedByResume))
        {
            Loaded += (_, _) => Application.Current.Shutdown();
            return;
        }

        if (pending is not null && pending.Resumed)
        {
            _ctx = new InspectionContext(pending.State.Operator ?? "(미입력)", pending.State.Shop ?? ShopInfo.None);
            // A resumed run skips sign-in, so the operator and shop come from the journal. A
            // missing operator falls back to a placeholder, and a missing shop to ShopInfo.None.
            // A certificate run goes on with its tier's plan, as it began.
            _certTier = CertTiers.Parse(pending.State.Grade);
            // Passing pending makes RunCheckAsync reuse this session rather than call Decide
            // again. It also skips the auto-logon prompt, because bootConcern needs pending to be
            // null. An unreadable grade key falls back to Standard.
            Loaded += (_, _) => RunCheckAsync(GradeOf(pending.State), pending,
                certPlan: _certTier is { } tier ? CertPlan.ToProfile(tier) : null);
        }
        else
        {
            // On a fresh start, sign-in is shown, and the report backlog flush and free-edition
            // preparation run once the window has loaded.
            _signIn.Load();
            Swap(_signIn);
            Title = EditionBrand.WindowTitle;
            Loaded += (_, _) => _ = FlushReportBacklogAsync();
            Loaded += (_, _) => _ = PrepareFreeEditionAsync();
        }
    }

    private async Task PrepareFreeEditionAsync()
    {
        string? problem;
        // Any exception leaves the app running with no message. Preparation log lines go to the
        // run view's log.
        try { problem = await FreeStartup.PrepareAsync(_405, (level, tag, msg) => _run.Append(level, tag, msg)); }
        catch { return; }
        if (problem is null) return;
        // A non-null problem text is shown, and the application then shuts down.
        MessageBox.Show(this, problem, "럭스체크", MessageBoxButton.OK, MessageBoxImage.Warning);
        Application.Current.Shutdown();
    }

    private static async Task FlushReportBacklogAsync()
    {
        try
        {
            // Returns at once when the outbox is empty, so no Elvilin call is made.
            if (ReportOutbox.PendingCount(Paths.ReportOutbox) <= 0) return;
            await new Elvilin().FlushOutboxAsync(Paths.ReportOutbox);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    /// <summary>
    /// With a work area of 1366×728 and XAML sizes of 1600×900 with a minimum of 1200×800: MinWidth
    /// stays 1200 and Width = max(1200, min(1600, 1342)) = 1342. MinHeight drops to 728 and Height
    /// = max(728, min(900, 704)) = 728, so the minimum wins over the 24-pixel margin.
    /// </summary>
    private void FitToScreen()
    {
        Rect work = SystemParameters.WorkArea;
        MinWidth = Math.Min(MinWidth, work.Width);
        MinHeight = Math.Min(MinHeight, work.Height);
        Width = Math.Max(MinWidth, Math.Min(Width, work.Width - 24));
        Height = Math.Max(MinHeight, Math.Min(Height, work.Height - 24));
    }

    private void RunFinishActions(FinishActions finish, double? baselineC, CancellationToken ct)
    {
        // Any power action marks the exit as planned before it runs, so Closing does not prompt
        // when Windows shuts the app.
        if (finish.Power != FinishPower.None)
            _plannedExit = true;
        SensorHub? hub = null;
        try
        {
            // If the hub cannot be created, it stays null and readCpuC reports null instead of
            // failing the finish actions.
            try { hub = new SensorHub(); }
            catch (Exception ex) when (ex is InvalidOperationException or System.Management.ManagementException) { }
            // Blocks the calling thread until the finish actions end. Log lines reach the run view
            // through Dispatcher.Invoke.
            FinishRunner.RunAsync(
                finish,
                baselineC,
                readCpuC: () => hub is null ? (double?)null : ReadCpuC(hub),
                say: (lv, msg) => Dispatcher.Invoke(() => _run.Append(lv, "finish", msg)),
                ct: ct).GetAwaiter().GetResult();
        }
        finally { hub?.Dispose(); }
    }

    /// <summary>상점의 상표를 시작·안정성 화면과 창 제목에 반영한다.</summary>
    private void ApplyBranding(ShopInfo? shop)
    {
        _start.ApplyBranding(shop);
        _stability.ApplyBranding(shop);
        Title = Branding.WindowTitleOf(shop);
    }

    /// <summary>
    /// 현재 값을 읽는다. 센서가 없거나 읽지 못하면 null.
    /// 메모리 부족·스택 넘침만 숨기지 않는다.
    /// </summary>
    private static IReadOnlyList<SensorReading>? SafeRead(SensorHub? hub)
    {
        if (hub is null) return null;
        try { return hub.Read(); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { return null; }
    }

    private static double? ReadCpuC(SensorHub hub)
    {
        try
        {
            double? best = null;
            // Keeps the hottest CPU temperature. For readings of 61, 74 and one with no value, the
            // result is 74; with no CPU temperature sensor it is null.
            foreach (var r in hub.Read())
                if (r.HardwareKind == HardwareKind.Cpu && r.Kind == SensorKind.Temperature &&
                    r.Value is { } v && (best is null || v > best))
                    best = v;
            return best;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Management.ManagementException) { return null; }
    }

    private static SessionStart? TryDecide()
    {
        // The factory builds an empty JournalState. IO and access failures count as nothing
        // pending, so startup falls through to sign-in.
        try { return CheckSession.Decide(Paths.Runs, DateTime.Now, static () => new JournalState()); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static ReportTemplate LoadTemplate()
    {
        // 받아오지 못하면 기본값으로 돈다 — 성적서를 막지 않는다
        try { return new Elvilin().TemplateAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException)
        { return ReportTemplate.Default; }
    }

    /// <summary>일지에 남은 등급 키를 읽는다. 읽지 못하면 기본 등급.</summary>
    private static CheckGrade GradeOf(JournalState state) =>
        Enum.TryParse<CheckGrade>(state.GradeKey, out var g) ? g : CheckGrade.Standard;

    // ── 프로그램 멈춤 보고 ──

    private void ReportCrash(Exception ex)
    {
        try
        {
            // Gathers a fresh scan, an optional note from RivalMonitors, the message scrubbed with
            // a 300 limit and the log tail, then queues them and flushes on the thread pool.
            var sys = SystemScanner.Scan();
            var notes = new List<string>();
            if (RivalMonitors.Note() is { } n)
                notes.Add(n);
            QueueFieldReport(
                sys, notes, "(검사 중 중단)",
                new[] { ("run", ex) },
                FieldReport.Scrub(ex.Message, 300),
                TailLog());
            _ = Task.Run(FlushFieldReports);
        }
        catch (Exception ex2) when (ex2 is IOException or UnauthorizedAccessException or InvalidOperationException or System.Management.ManagementException)
        {
        }
    }

    // ── 현장 리포트 복구·송신 ──

    private static void SweepUnfinished()
    {
        // Any failure other than OutOfMemoryException is ignored, because the sweep is repeated on
        // later flushes.
        try { UnfinishedRuns.SweepInto(Paths.Runs, Paths.FieldOutbox, "0.1.2608296", Environment.OSVersion.VersionString); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private void FlushFieldReports()
    {
        // Sweeping first puts recovered runs into this same flush.
        SweepUnfinished();
        try
        {
            var r = new FieldReportSender().FlushAsync(Paths.FieldOutbox).GetAwaiter().GetResult();
            // The run view is told only when at least one report was sent. Network, IO and access
            // failures are silent.
            if (r.Sent > 0)
                Dispatcher.Invoke(() => _run.Append("OK", "field", $"현장 리포트 {r.Sent}건을 보냈습니다 — 다음 버전에 반영됩니다"));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or UnauthorizedAccessException) { }
    }

    /// <summary>기록의 꼬리를 읽는다. <c>runDir</c> 가 있으면 그 회차, 아니면 runs 폴더에서.</summary>
    private static IReadOnlyList<string> TailLog(string? runDir = null)
    {
        try
        {
            // An empty runDir counts the same as null and reads from the runs folder.
            return runDir is { Length: > 0 }
                ? CheckJournal.TailRunLog(runDir)
                : CheckJournal.TailLogIn(Paths.Runs);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return []; }
    }

    /// <summary>
    /// 재지 못한 항목 목록에 재부팅 검사와 절전 복귀에서 재지 못한 것을 더한다.
    /// </summary>
    private static IReadOnlyList<string> CycleUnmeasured(IReadOnlyList<string> baseList,
        CycleOutcome cycle, bool autoStartFailed, string? priorSleepFailure)
    {
        // Works on a copy, so the caller's list is unchanged. For a base list [A] with cycle items
        // [B] and a sleep failure "F", the result is [A, B, "절전 복귀 — F"].
        var list = baseList.ToList();
        list.AddRange(PowerCycleRunner.Unmeasured(cycle, autoStartFailed));
        if (priorSleepFailure is { Length: > 0 } fail)
            list.Add($"절전 복귀 — {fail}");
        return list;
    }

    // ── 공통 ──

    /// <summary>현재 창을 그려 PNG 로 저장한다. 검사 중에도 가능.</summary>
    private void TakeScreenshot()
    {
        try
        {
            int w = (int)ActualWidth, h = (int)ActualHeight;
            // Before layout, the size is 0 and nothing is saved.
            if (w <= 0 || h <= 0) return;

            // Rendering at 96 DPI makes the bitmap's pixel size equal to the window's size in
            // device-independent units.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
                w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(this);

            var png = new System.Windows.Media.Imaging.PngBitmapEncoder();
            png.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));

            string dir = _cfg.ResolveScreenshotDir();
            // The name has one-second resolution, and File.Create overwrites, so two shots in the
            // same second keep only the later one.
            string name = $"{EditionBrand.Name}-{DateTime.Now:yyyyMMdd-HHmmss}.png";
            using (var fs = File.Create(Path.Combine(dir, name)))
                png.Save(fs);

            _bar.ShowShotMessage($"저장했습니다 — {name}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _bar.ShowShotMessage("저장하지 못했습니다 — 설정에서 폴더를 확인하십시오");
        }
    }

    /// <summary>
    /// Exactly one screen lives in Root. OnKey relies on this when it checks Root.Children[0].
    /// </summary>
    private void Swap(System.Windows.Controls.UserControl v) { Root.Children.Clear(); Root.Children.Add(v); }

    private void ConfirmStop()
    {
        if (MessageBox.Show(this,
                "검사를 중단하시겠습니까?\n\n부하는 즉시 내려가며 부품은 손상되지 않습니다.",
                EditionBrand.Name, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _run.SetBand("중단하는 중…", RunView.BandKind.Warn);
            // Only requests cancellation. Teardown and the screen change happen when RunCheckAsync
            // catches the OperationCanceledException.
            _stop?.Cancel();
        }
    }

    private async Task ShowWhatsNewAsync(bool force = false)
    {
        try
        {
            string? lastSeen = Changelog.LastSeen(Paths.DataRoot);
            // IsBusy lets the dialog read _busy while it is open.
            var dialog = new WhatsNewWindow { Owner = this, IsBusy = () => _busy };
            bool hasNews = dialog.Load(lastSeen);
            // Without news or a forced request, no dialog appears, and only the quiet update check
            // runs.
            if (!hasNews && !force)
            {
                await QuietUpdateCheckAsync();
                return;
            }
            if (!hasNews)
                dialog.Load(null);
            dialog.Loaded += async (_, _) => await dialog.CheckForUpdateAsync();
            dialog.ShowDialog();
            // Runs after the modal dialog closes, so the next launch sees no news until the
            // changelog changes.
            Changelog.MarkSeen(Paths.DataRoot, "0.1.2608296");
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException) { }
    }

    private async Task QuietUpdateCheckAsync()
    {
        if (!FeatureGate.AutoUpdates) return;
        var check = await new UpdateService().CheckAsync();
        // Only shows a notice on the start screen. Nothing is downloaded here.
        if (check.Available && check.Manifest is { } manifest)
            _start.ShowUpdateAvailable(manifest.Version);
    }

    /// <summary>
    /// 재부팅을 거치는 등급은 자동 로그인이 켜져 있는지 먼저 확인한다.
    /// 경고가 필요하면 알리고, 시작할 수 있는 경우에만 이대로 시작할지 묻는다.
    /// </summary>
    private Task<bool> AutoLogonOkAsync(GradeProfile profile)
    {
        bool? mine = SignOnAfterReboot.IsOn();
        // mine is null when the auto-logon state cannot be read. Check receives that as-is.
        var answer = CertAutoLogon.Check(true, mine);
        if (!answer.MustWarn) return Task.FromResult(true);

        string br = Environment.NewLine + Environment.NewLine;
        string cap = $"{profile.DisplayName} 등급";
        string items = string.Join(br,
            CertAutoLogon.Items(cap, $"최대 {profile.TimeCap.TotalMinutes:0}분")
                         .Select(i => $"■ {i.Head}{Environment.NewLine}{i.Body}"));

        string reason = answer.Reason.Length > 0 ? answer.Reason + Environment.NewLine + Environment.NewLine : "";

        string ask = answer.CanStart ? "이대로 시작하시겠습니까?" : "자동 로그인을 켜신 뒤 다시 시작해 주십시오.";

        var gate = MessageBox.Show(this,
            reason + items + Environment.NewLine + Environment.NewLine + ask,
            "이 등급은 자동 로그인이 켜져 있어야 합니다",
            answer.CanStart ? MessageBoxButton.OKCancel : MessageBoxButton.OK,
            MessageBoxImage.Warning);

        // Runs synchronously. Returns true only when no warning is needed, or when starting is
        // allowed and the user chose OK.
        return Task.FromResult(answer.CanStart && gate == MessageBoxResult.OK);
    }

    private async Task RunCheckAsync(CheckGrade grade, SessionStart? pending = null,
        TestConditions? conditions = null, GradeProfile? certPlan = null)
    {
        // Marks the app busy before any dialog, so Escape and closing behave as during a run.
        _busy = true;
        _bar.StopWatching();
        _reportMade = null;         // 회차마다 초기화
        _stop = new CancellationTokenSource();

        var profile = certPlan ?? GradeProfile.For(grade);
        // Load-applying grades need the quick-check gate. Refusal undoes _busy and restarts
        // top-bar watching.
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
            // Without the benchmark gate, the run still proceeds on a copy of the profile with
            // Benchmark turned off.
            profile = profile with { Benchmark = false };
            _run.Append("WARN", "free", "권한이 없어 성능 실측은 건너뜁니다");
        }
        // Only fresh runs of reboot-cycling grades are checked. A resumed run has already passed
        // the reboot.
        bool bootConcern = pending is null && profile.RebootCycle;
        if (bootConcern && !await AutoLogonOkAsync(profile))
        {
            _busy = false;
            _bar.StartWatching();
            return;
        }

        // A resumed session is reused. Otherwise Decide may pick up an existing journal or build
        // one with this factory, whose serial comes from the shop and the current time.
        var session = pending ?? CheckSession.Decide(Paths.Runs, DateTime.Now,
            () => new JournalState
            {
                Serial = DocumentNumber.For(_ctx.Shop, DateTime.Now),
                Grade = profile.DisplayName,
                GradeKey = grade.ToString(),
                Operator = _ctx.Operator,
                Shop = _ctx.Shop,
                StartedAt = DateTime.Now,
                Stages = CheckRunner.Stages(),
            });

        string serial = session.State.Serial;
        Directory.CreateDirectory(session.Directory);
        _run.Log.Clear();
        // A certificate-capable edition with no shop still runs, but the log says the result will
        // not be stored.
        if (FeatureGate.CanIssueCertificate
            && (_ctx.Shop is null || _ctx.Shop.IsEmpty))
        {
            _run.Append("WARN", "report",
                "405 에 로그인하지 않으셨습니다 — 이 검사는 405 보관함에 올라가지 않고 QR 조회도 열리지 않습니다. "
                + "성적서 파일과 PDF 는 그대로 나옵니다. 보관까지 원하시면 지금 멈추고 로그인한 뒤 다시 시작해 주십시오.");
        }

        _clock = new RunClock();
        var timing = TimingBaseline.Load(Paths.DataRoot);
        // isFirstBoot is true only for sessions that were not resumed.
        var estimate = profile.Estimate(MachineFacts.Unknown(profile), timing, isFirstBoot: !session.Resumed);
        // A journal with a default StartedAt is treated as starting now.
        _run.Begin(serial, profile, CheckRunner.Stages(), estimate, _clock, start: session.State.StartedAt == default
            ? DateTime.Now : session.State.StartedAt);
        if (session.Resumed)
        {
            _run.SetBand("재부팅에서 돌아왔습니다 — 이어서 진행합니다", RunView.BandKind.Ok);
            // BootCount is zero-based here, so a first reboot prints 1회차.
            _run.Append("OK", "power", $"재부팅 {session.State.BootCount + 1}회차 — 시리얼 {serial} 이어받음");
        }
        else
        {
            _run.SetBand("부하를 걸어도 되는지 확인하는 중", RunView.BandKind.Ok);
            _run.Append("INFO", "preflight",
                $"대기 상태를 {profile.PreflightWindow.TotalSeconds:0}초 동안 관찰합니다 — " +
                "이미 뜨겁거나 오류가 있으면 부하를 걸지 않습니다");
        }
        // A reason Decide gives for refusing a power step is logged as a warning only. The run
        // still goes ahead.
        if (session.Refused is { } refused)
            _run.Append("WARN", "power", refused);
        if (session.AutoStartFailed)
            _run.Append("WARN", "power",
                "재부팅 후 검사가 이어지지 않았습니다 — 직전 검사가 재부팅 지점에서 끊겼습니다. "
                + "자동 재시작 등록이 풀렸거나, 자동 로그인이 꺼져 있어 재부팅 뒤 잠금 화면에서 멈춰 있었을 수 있습니다 "
                + "(검사 전 사전 점검에서 미리 확인하실 수 있습니다)");
        Swap(_run);

        try
        {
            // 측정은 별도 스레드에서.
            RunResult outcome;
            try
            {
                // Execute runs on the thread pool. _stop is non-null here because it was created
                // at the top of this method.
                outcome = await Task.Run(() => Execute(session, profile, _stop!.Token, conditions ?? TestConditions.Empty));
                _run.End();
                _activeRunner = null;
                _bar.StartWatching();
                _result.Show(outcome, answersAgreed: _tweaks is not null);
                Swap(_result);
            }
            catch (PlannedRestartException)
            {
                // The screen stays on the run view while the machine restarts. The journal lets
                // the next launch resume.
                _run.Append("OK", "power", "재부팅합니다 — 돌아오면 이어서 진행합니다");
            }
            catch (OperationCanceledException) when (_stop?.IsCancellationRequested == true)
            {
                // 검사·이어받기 도중 중단은 결과 화면으로 넘기지 않고 대기 화면으로 되돌린다.
                // 성적서(입증서)가 만들어진 뒤의 중단이면 그 사실을 같이 알린다 — 숨기지 않음.
                _run.End();

                string? made = _reportMade;
                if (!string.IsNullOrEmpty(made))
                {
                    _run.Append("OK", "app", "검사를 마친 뒤 중단했습니다 — 성적서는 이미 나왔습니다");
                    _run.SetBand("중단했습니다 — 성적서는 이미 나왔습니다", RunView.BandKind.Stop);
                    Swap(_start);
                    MessageBox.Show(this,
                        "중단했습니다.\n\n성적서는 이미 만들어졌습니다 — 다시 검사하지 않아도 됩니다.",
                        EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    _run.Append("OK", "app", "사용자가 검사를 중단했습니다 — 성적서를 만들기 전입니다");
                    _run.SetBand("검사를 중단했습니다", RunView.BandKind.Stop);
                    Swap(_start);
                }
            }
            catch (Exception ex)
            {
                // Cancels the token so any work still tied to it stops. A disposed source is
                // ignored.
                try { _stop?.Cancel(); } catch (ObjectDisposedException) { }

                _run.End();
                _run.Append("ABORT", "app", $"검사를 마치지 못했습니다: {ex.Message}");
                _run.SetBand("검사를 마치지 못했습니다", RunView.BandKind.Stop);
                // Queues a field report with the exception before the modal message box blocks.
                ReportCrash(ex);
                Swap(_start);
                MessageBox.Show(this,
                    "검사를 마치지 못했습니다.\n\n" + ex.Message,
                    EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            // 성공·실패·중단·재시작 — 어디로 빠져도 상태를 정리한다.
            _busy = false;
            // Disposal runs on every exit path, including planned restart, so a new run always
            // starts with a fresh token source and no watchdog.
            _stop?.Dispose();
            _stop = null;
            _stall?.Dispose();
            _stall = null;
        }
    }

    /// <summary>
    /// 저장장치 수명 정보를 읽는다. 권한이 없거나 읽지 못하면 빈 목록.
    /// </summary>
    private static IReadOnlyList<SmartLife> ReadDisks(SystemSnapshot sys)
    {
        // Without the SMART gate, the result is empty without probing.
        if (!FeatureGate.CanReadSmart) return [];
        try { return SmartLifeProbe.Read(sys.Storage); }
        catch (Exception ex) when (ex is System.Management.ManagementException or UnauthorizedAccessException or IOException)
        { return []; }
    }

    private static SerialSheet LoadSerials(SystemSnapshot sys, string? serial)
    {
        // Starts from the current scan. If a saved sheet exists, the newest by last write time is
        // merged in.
        var current = SerialSheet.FromScan(sys, serial);

        try
        {
            string dir = Paths.Serials;
            // A missing folder, no JSON files, or an unreadable newest file all leave the
            // scan-only sheet.
            if (!Directory.Exists(dir)) return current;
            // 가장 최근에 바뀐 기록을 물려받는다.
            var last = Directory.GetFiles(dir, "*.json")
                                .OrderByDescending(File.GetLastWriteTime)
                                .FirstOrDefault();
            if (last is null) return current;
            var prior = SerialSheet.Load(last);
            if (prior is not null) current.MergeFrom(prior);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

        return current;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While busy, only Escape is handled and it begins the stop hold. Otherwise keys go to the
        // serial, sign-in or start screen, depending on which one is in Root.
        if (_busy) { if (e.Key == Key.Escape) { _run.HoldBegin(); e.Handled = true; } }
        else if (Root.Children.Count > 0 && ReferenceEquals(Root.Children[0], _serial)) _serial.OnKey(e);
        else if (Root.Children.Count > 0 && ReferenceEquals(Root.Children[0], _signIn)) _signIn.OnKey(e);
        else _start.OnKey(e);
        // F11 toggles maximized in every state, including during a run.
        if (e.Key == Key.F11) WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }
}
