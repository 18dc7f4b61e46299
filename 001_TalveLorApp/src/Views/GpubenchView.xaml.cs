using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalveLor.App.Controls;
using TalveLor.Core;
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.GpuRay;
using TalveLor.Core.Bench.Ranking;
using TalveLor.Core.Bench.Ray;
using TalveLor.Core.Engines;
using TalveLor.Core.Safety;

namespace TalveLor.App.Views;

/// <summary>
/// The GPU tile made into a running thing.
///
/// The renderer is the same one the whole suite is built on — one ray, one pixel,
/// reported as rays per second — but recompiled as a compute shader and run on the
/// card, so it is the same measurement and the two <b>stand together on one ranking</b>.
/// What you watch while you wait is the picture it is making: the tile stops being a
/// number nobody can test and becomes a frame you can check against the reference.
///
/// The temperature and the power are watched for the whole run, and their peaks go
/// with the score to the ranking.
/// </summary>
public partial class GpuBenchView : UserControl
{
    /// <summary>What the run should be like, in order.</summary>
    static readonly (string Name, string Why)[] Plan =
    [
        ("준비", "그래픽카드를 찾고 센서를 엽니다. 이미 뜨거우면 시작하지 않습니다."),
        ("예열", "클럭이 올라오기를 기다립니다 — 차가운 상태로 재면 실제보다 낮게 나옵니다. 이 구간은 점수에 넣지 않습니다."),
        ("재기", "같은 장면을 쉬지 않고 그리며 초당 광선 수를 셉니다."),
        ("그림 확인", "그린 그림이 검사 장면과 맞는지 맞춰 봅니다 — 아무것도 안 그리는 카드가 제일 빠르게 나오기 때문입니다."),
    ];

    const double RoundSeconds = 5;

    readonly GpuRayPlan _plan = GpuRayPlan.Default;
    WriteableBitmap _canvas = null!;
    CancellationTokenSource? _cts;
    SensorHub? _sensors;
    GpuAdapterInfo? _adapter;
    double _peakGpuC, _peakGpuW;
    string? _cpuName;
    bool _running;
    int _step;
    DispatcherTimer? _live, _scan;
    /// <summary>
    /// Written by the worker thread that runs the benchmark and read by the scan timer on the UI
    /// thread, hence volatile. It is non-null only while a run is inside the runner's using block.
    /// </summary>
    volatile GpuRayRunner? _runner; // read by the scan line for the band being drawn
    readonly List<RayRound> _rounds = new();
    GpuRayRunResult? _run;

    /// <summary>Whether the run started on a card that was still warm.</summary>
    bool _warm;
    DateTime _stepStarted = DateTime.Now;

    public GpuBenchView()
    {
        InitializeComponent();
        // Stop runs before the page is told to go back, so the run is cancelled and the timers are
        // off before this view is left.
        BtnBack.Click += (_, _) => { Stop(); BackRequested?.Invoke(); };
        BtnStart.Click += (_, _) => { if (_running) Stop(); else _ = StartAsync(); };
        CmbMode.ItemsSource = RayMode.All;
        CmbMode.SelectedIndex = 0;
        CmbMode.SelectionChanged += (_, _) => ShowMode();
        ShowMode();
        Reset();
    }

    /// <summary>One of the steps as the step list shows it.</summary>
    sealed record Step(string Name, string Mark, Brush Tint)
    {
        public override string ToString() => Name;
    }

    /// <summary>Moves the step list and the heading to the given step.</summary>
    void GoTo(int step)
    {
        // The step is clamped, so GoTo(Plan.Length − 1) and any out-of-range value land on a real
        // entry.
        _step = Math.Clamp(step, 0, Plan.Length - 1);
        _stepStarted = DateTime.Now;
        TxtPhase.Text = Plan[_step].Name;
        TxtWhy.Text = Plan[_step].Why;
        Brush done = (Brush)FindResource("Ink3");
        Brush now = (Brush)FindResource("Accent");
        ListSteps.ItemsSource = Plan
            .Select((p, i) => new Step(p.Name, i < _step ? "●" : i == _step ? "▶" : "○", i == _step ? now : done))
            .ToList();
    }

    /// <summary>Says what the chosen mode measures and what it cannot.</summary>
    void ShowMode()
    {
        if (CmbMode.SelectedItem is not RayMode mode) return;
        TxtModeWhy.Text = mode.Cannot.Length > 0 ? mode.Why + Environment.NewLine + mode.Cannot : mode.Why;
    }

    /// <summary>One more round — the speed is drawn as it lands, not all at the end.</summary>
    void AddRound(RayRound r)
    {
        _rounds.Add(r);
        if (_rounds.Count == 1)
        {
            PanelCurve.Visibility = Visibility.Visible;
            ChartRounds.Series.Clear();
            ChartRounds.Series.Add(new ChartSeries("판마다 점수", Color.FromRgb(0x0E, 0x8A, 0x7E)));
            ChartRounds.Clear();
            // The chart's ceiling is set once from the first round with 15% headroom. Example: 1e9
            // rays/s gives 1.15e9. Max(1, …) keeps a zero first round from making an empty range.
            ChartRounds.MaxValue = Math.Max(1, r.RaysPerSec * 1.15);
        }
        ChartRounds.Push([(float)r.RaysPerSec]);
        TxtCurveRight.Text = $"{_rounds.Count}판";
        TxtRest.Text = RoundCurve.Say(_rounds);
    }

    /// <summary>
    /// What the first round scored and how much of it the later rounds kept.
    /// </summary>
    void ShowRetain()
    {
        GpuRayRunResult? run = _run;
        if (run is null || !run.HasSustained)
        {
            PanelRetain.Visibility = Visibility.Collapsed;
            return;
        }
        PanelRetain.Visibility = Visibility.Visible;
        TxtBurst.Text = RayBench.Human(run.Burst);
        TxtRetain.Text = run.RetainShown is { } p ? $"{p:0}%" : "—";
    }

    // ------------------------------------------------------------ the things you watch

    void StartScan()
    {
        StopScan();
        _scan = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _scan.Tick += (_, _) =>
        {
            // -1 means no runner is attached, or it has not reported a band. The line hides
            // instead of guessing, and also hides before layout has given the image a height.
            int band = _runner?.CurrentBand ?? -1;
            if (band < 0 || _plan.BandCount <= 0 || ImgRender.ActualHeight <= 0)
            {
                ScanLine.Visibility = Visibility.Hidden;
                return;
            }

            double w = ImgRender.ActualWidth, h = ImgRender.ActualHeight;
            // The Image uses Stretch="Uniform", so the picture is letterboxed inside the control.
            // Example: a 400×300 picture in an 800×400 box gives scale = min(2, 1.33) = 1.33,
            // drawn 533×400, left 133, top 0.
            double scale = Math.Min(w / _plan.Width, h / _plan.Height);
            double drawnW = _plan.Width * scale, drawnH = _plan.Height * scale;
            double left = (w - drawnW) / 2, top = (h - drawnH) / 2;
            // The line sits under the band just drawn. With 4 bands and band 0 it lands at top +
            // drawnH × 0.25, and the last band lands on the bottom edge.
            double bandTop = top + drawnH * ((band + 1.0) / _plan.BandCount);

            ScanLine.Width = drawnW;
            Canvas.SetLeft(ScanLine, left);
            // The clamp keeps the 2-pixel line inside the drawn picture, so the last band shows at
            // drawnH − 2 rather than below it.
            Canvas.SetTop(ScanLine, Math.Clamp(bandTop, top, top + drawnH - 2));
            ScanLine.Visibility = Visibility.Visible;
        };
        _scan.Start();
    }

    void StopScan()
    {
        _scan?.Stop();
        _scan = null;
        ScanLine.Visibility = Visibility.Hidden;
    }

    void StartLive()
    {
        StopLive();
        StopScan();
        SensorHub? hub = _sensors;
        if (hub is null) { PanelLive.Visibility = Visibility.Collapsed; return; }
        PanelLive.Visibility = Visibility.Visible;
        _live = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // The sensor read runs off the UI thread so a slow sensor cannot stall the window. Only
        // the dispatcher callback touches the peak fields, so they are written from one thread.
        _live.Tick += (_, _) => _ = Task.Run(() =>
        {
            SafetyReadings r;
            try { r = SafetyReadings.From(hub.Read()); }
            // A sensor that stopped answering mid-run is a stale number on screen, not a
            // failed run — the run reads the sensors on its own.
            catch (Exception e) when (e is InvalidOperationException or IOException or TimeoutException) { return; }
            Dispatcher.BeginInvoke(() =>
            {
                // These peaks are what RankAsync sends with the score. Reset must zero them,
                // because 0 is read there as "no reading".
                if (r.GpuTemp is { } t && t > _peakGpuC) _peakGpuC = t;
                if (r.GpuPower is { } w && w > _peakGpuW) _peakGpuW = w;
                TxtTemp.Text = r.GpuTemp is { } gt ? $"{gt:0}°C" : "—";
                TxtHotspot.Text = r.GpuHotspot is { } hs ? $"{hs:0}°C" : "—";
                TxtWatt.Text = r.GpuPower is { } gw ? $"{gw:0}W" : "—";
            });
        });
        _live.Start();
    }

    void StopLive()
    {
        _live?.Stop();
        _live = null;
    }

    // ------------------------------------------------------------------

    /// <summary>The user asked to go back to the page.</summary>
    public event Action? BackRequested;

    /// <summary>A usable score, once a run has finished.</summary>
    public event Action<GpuRayScore>? Finished;

    /// <summary>The CPU's score on the same scene, so the tile can say how many times over it is.</summary>
    public double? CpuRaysPerSec { get; set; }


    /// <summary>
    /// Finds the graphics card and opens the sensors.
    ///
    /// The shared hub comes from the page so the GPU tile and this screen are looking at
    /// the same handles — opening a second hub while a benchmark runs would fight the
    /// reader for the same sensors.
    /// </summary>
    public void Begin(SensorHub? shared = null)
    {
        Reset();
        BtnStart.IsEnabled = false;
        TxtGpu.Text = "그래픽을 찾는 중…";
        TxtWhy.Text = "그래픽카드를 찾고 센서를 엽니다.";

        _ = Task.Run(() =>
        {
            GpuAdapterInfo? pick = null;
            string? cpu = null;
            SensorHub? hub = shared;
            try
            {
                var list = GpuAdapters.List();
                // A discrete card is preferred. Otherwise the adapter with the most dedicated
                // memory is chosen. An empty list leaves pick null, and Ready then refuses to
                // start.
                pick = list.FirstOrDefault(a => a.IsDiscrete) ?? list.OrderByDescending(a => a.DedicatedVramBytes).FirstOrDefault();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
            try { cpu = SystemScanner.Scan().Cpu?.Name; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException) { }
            if (hub is null)
            {
                // If Open throws, the half-built hub is disposed and treated as absent. A shared
                // hub from the page is never opened or disposed here.
                try { hub = new SensorHub(); hub.Open(); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or DllNotFoundException)
                {
                    hub?.Dispose();
                    hub = null;
                }
            }
            // All results go back through the dispatcher because Ready writes to controls.
            Dispatcher.BeginInvoke(() => Ready(hub, pick, cpu));
        });
    }

    void Ready(SensorHub? hub, GpuAdapterInfo? adapter, string? cpuName)
    {
        _sensors = hub;
        _adapter = adapter;
        _cpuName = cpuName;

        TxtGpu.Text = adapter is null ? "그래픽을 찾지 못했습니다" : $"{adapter.Name} · {adapter.Kind}";

        if (adapter is null)
        {
            BtnStart.IsEnabled = false;
            PanelLive.Visibility = Visibility.Collapsed;
            TxtPhase.Text = "측정할 수 없습니다";
            TxtWhy.Text = "잴 수 있는 그래픽을 찾지 못했습니다 — 그래픽 드라이버가 설치돼 있는지 확인해 주십시오.";
            return;
        }

        // Without sensors the card's temperature cannot be watched, so the run is refused rather
        // than started blind.
        if (hub is null)
        {
            BtnStart.IsEnabled = false;
            PanelLive.Visibility = Visibility.Collapsed;
            TxtPhase.Text = "측정할 수 없습니다";
            TxtWhy.Text = "센서를 열지 못했습니다 — 온도를 못 보면서 그래픽을 밀 수는 없습니다.";
            return;
        }

        BtnStart.IsEnabled = true;
        TxtPhase.Text = "시작을 누르면 잽니다";
        TxtWhy.Text = "약 15초 걸립니다. CPU 와 똑같은 장면을 그려 두 값을 그대로 나눠 볼 수 있습니다.";
    }

    void Reset()
    {
        // The canvas is Rgb24, 3 bytes per pixel at 96 DPI. Paint builds its buffer and stride on
        // the same 3 bytes per pixel, so the two must change together.
        _canvas = new WriteableBitmap(_plan.Width, _plan.Height, 96, 96, PixelFormats.Rgb24, null);
        ImgRender.Source = null;
        TxtChipRays.Text = TxtFrames.Text = "—";
        TxtNote.Visibility = Visibility.Collapsed;
        PanelStanding.Visibility = Visibility.Collapsed;
        PanelRank.Visibility = Visibility.Collapsed;
        _rounds.Clear();
        _run = null;
        PanelCurve.Visibility = Visibility.Collapsed;
        PanelRetain.Visibility = Visibility.Collapsed;
        ChartRounds.Clear();
        TxtRest.Text = TxtCurveRight.Text = "";
        TxtBurst.Text = TxtRetain.Text = "—";
        TxtTemp.Text = TxtHotspot.Text = TxtWatt.Text = "—";
        _peakGpuC = 0;
        _peakGpuW = 0;
        RowVsCpu.Visibility = Visibility.Collapsed;
        TxtCanvasHint.Visibility = Visibility.Visible;
        BarProgress.Value = 0;
        TxtRays.Text = TxtLeft.Text = "";
        GoTo(0);
        BtnStart.Content = "측정 시작";
    }

    // ------------------------------------------------------------------

    void Stop()
    {
        _cts?.Cancel();
        _running = false;
        BtnStart.Content = "측정 시작";
        StopLive();
        StopScan();
    }

    async Task StartAsync()
    {
        if (_adapter is null)
            return;

        Reset();
        _running = true;
        BtnStart.Content = "멈추기";
        TxtCanvasHint.Visibility = Visibility.Collapsed;
        ImgRender.Source = _canvas;
        GoTo(1);
        StartLive();
        StartScan();

        // The previous source is disposed only after Stop has cancelled it, and a fresh one is
        // made for each run.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        CancellationTokenSource cts = _cts;
        var ct = _cts.Token;

        // The hub and adapter are copied into locals so the worker and the sensor callback keep
        // the values this run started with, even if the fields change.
        SensorHub? hub = _sensors;
        GpuAdapterInfo adapter = _adapter;
        var session = new GpuRayBenchSession(
            () => hub is null ? new SafetyReadings() : SafetyReadings.From(hub.Read()),
            adapter.IsDiscrete,
            _cpuName);
        var progress = new Progress<double>(v =>
        {
            BarProgress.Value = v;
            // Progress past a quarter is taken as the end of warm-up. Paint makes the same move on
            // the first non-warm-up frame, whichever comes first.
            if (v > 0.25 && _step < 2)
                GoTo(2);

            double spent = (DateTime.Now - _stepStarted).TotalSeconds;
            // The remaining time is linear extrapolation from the time spent in this step.
            // Example: 6 s spent at v = 0.4 gives 6 / 0.4 − 6 = 9 s. Below v = 0.3 or 1.5 s the
            // guess swings too much, so nothing is shown.
            TxtLeft.Text = v > 0.3 && spent > 1.5
                ? $"남은 시간 약 {Math.Max(1, (int)(spent / v - spent))}초"
                : "";
        });

        // If nothing is selected, the mode falls back to Proper, which is also the mode RankAsync
        // assumes.
        RayMode mode = CmbMode.SelectedItem as RayMode ?? RayMode.Proper;
        GpuRayRunResult run = await Task.Run(() =>
        {
            using GpuRayRunner runner = new();
            _runner = runner;
            // A card that cannot be initialised still produces a result, marked Unavailable with
            // the runner's reason, so the normal end-of-run path shows it.
            if (!runner.Initialize(adapter.Index))
                return GpuRayRunResult.Single(new GpuRayScore(
                    null, adapter.Name, RayHlsl.SceneVersion, 0, GpuRayInvalid.Unavailable, runner.UnavailableReason ?? ""), mode);
            try
            {
                // Repeating modes measure each round for RoundSeconds.
                static GpuRayPlan oneRoundPlan(GpuRayPlan p) => p with { MeasureSeconds = RoundSeconds };
                // Only repeating modes shorten the measure time to one round. Single-shot modes
                // keep the plan as it is.
                var p = mode.Repeats ? oneRoundPlan(_plan) : _plan;
                return session.RunRounds(runner, p, mode,
                    Paint, progress,
                    r => Dispatcher.BeginInvoke(() => AddRound(r)),
                    g => Dispatcher.BeginInvoke(() => ShowGate(g)),
                    sc => Dispatcher.BeginInvoke(() => ShowScene(sc)),
                    ct);
            }
            finally { _runner = null; }
        }, ct).ConfigureAwait(true);
        // A newer run has started since this one was stopped, so this result no longer owns the screen.
        if (!ReferenceEquals(cts, _cts)) return;
        _run = run;
        GpuRayScore score = run.Score;

        _running = false;
        BtnStart.Content = "다시 재기";
        StopLive();
        StopScan();

        GoTo(Plan.Length - 1);
        Show(score);

        // Only usable scores are stored, compared, raised to the page and sent to the ranking. An
        // unusable one is shown with its reason and goes nowhere else.
        if (score.Usable)
        {
            Submit(score);
            Compare(score);
            Finished?.Invoke(score);
            _ = RankAsync(score);
        }
    }

    void Paint(GpuRayFrame f)
    {
        // Gamma-corrected with a square root and scaled to bytes.
        byte[] px = new byte[_plan.Width * _plan.Height * 3];
        // Colour is clamped to 0..1, then square-rooted for display. 255.99 maps 1.0 to 255
        // without reaching 256. Example: 0.25 → 0.5 → 127.
        for (int i = 0; i < px.Length; i++)
            px[i] = (byte)(255.99f * MathF.Sqrt(Math.Clamp(f.Rgb[i], 0f, 1f)));

        // The byte buffer is built on the worker thread, and only the copy into the bitmap runs on
        // the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            if (_canvas is null) return;
            // The stride is width × 3, matching the Rgb24 canvas.
            _canvas.WritePixels(new Int32Rect(0, 0, _plan.Width, _plan.Height), px, _plan.Width * 3, 0);
            if (!f.Warmup && _step < 2)
                GoTo(2);
        });
    }

    void Submit(GpuRayScore score)
    {
        // Fatal here means the store could not be opened or written — the run itself is
        // already done and on screen.
        try
        {
            var snap = GpuRaySubmit.Snapshot(score, _plan, _cpuName ?? "", Core.Update.AppVersion.Current.ToString());
            if (snap is null) return;
            UploadQueue.Enqueue(Paths.Bench, snap);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    /// <summary>
    /// Sends these rays/sec to the shared ranking and shows where this card stands there.
    /// </summary>
    async Task RankAsync(GpuRayScore score)
    {
        try
        {
            // A missing or non-positive score has no place on the ranking, so the panel stays
            // hidden.
            if (score.RaysPerSec is not { } rays || rays <= 0) { PanelRank.Visibility = Visibility.Collapsed; return; }
            SystemSnapshot snap = await Task.Run(SystemScanner.Scan).ConfigureAwait(true);
            // The ranking needs the scanned GPU record. The adapter name is matched trimmed and
            // case-insensitive, and if no card matches, nothing is sent.
            GpuInfo? gpu = snap.Gpus.FirstOrDefault(g => string.Equals(g.Name.Trim(), score.Adapter.Trim(), StringComparison.OrdinalIgnoreCase));
            if (gpu is null) { PanelRank.Visibility = Visibility.Collapsed; return; }
            string run = RunTag.GpuRay(score.SceneVersion, _plan.Width, _plan.Height,
                _plan.Samples, 3, (_run?.Mode ?? RayMode.Proper).Tag + (_warm ? "잔열" : ""));
            var sub = await Task.Run(() => RankPipeline.Gpu(gpu, run,
                new Dictionary<string, double> { ["gpu.ray"] = rays },
                peakPowerW: _peakGpuW > 0 ? _peakGpuW : null,
                peakTempC: _peakGpuC > 0 ? _peakGpuC : null)).ConfigureAwait(true);
            if (sub is null) { PanelRank.Visibility = Visibility.Collapsed; return; }
            RankPipeline.FlushAsync();
            RankStanding st = await RankPipeline.AskAsync(sub, "gpu.ray").ConfigureAwait(true);
            RankCard.Fill(PanelRank, TxtRankHead, TxtRankLine, TxtRankCond, ListNear, TxtRankFoot, st, "광선/초");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            PanelRank.Visibility = Visibility.Collapsed;
        }
    }

    void Compare(GpuRayScore score)
    {
        // The corpus is read on every run and the comparison is best-effort: a corpus that
        // cannot be read is the wrong place to abort an already-finished benchmark.
        try
        {
            BaselineStore baseline = BaselineStore.Load(Path.Combine(Paths.Bench, "baseline.jsonl"));
            string key = GpuRayStandings.ConfigKey(score.Adapter, _plan, score.SceneVersion);
            RayStanding? standing = GpuRayStandings.Of(baseline.Expect(key, "gpu.ray"), score.RaysPerSec);
            if (standing is null)
                return;

            TxtStanding.Text = standing.Text;
            PanelStanding.Visibility = Visibility.Visible;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    internal void Show(GpuRayScore s)
    {
        ShowRetain();
        if (!s.Usable)
        {
            TxtChipRays.Text = TxtFrames.Text = "—";
            RowVsCpu.Visibility = Visibility.Collapsed;
            TxtPhase.Text = "점수를 내지 못했습니다";
            TxtWhy.Text = "잰 값이 이 카드의 속도가 아니라서 숫자를 내지 않았습니다.";
            TxtNote.Text = s.Why;
            TxtNote.Visibility = Visibility.Visible;
            return;
        }

        TxtChipRays.Text = GpuRayBench.Human(s.RaysPerSec);
        TxtFrames.Text = s.Frames > 0 ? $"{s.Frames}장" : "—";

        if (GpuRayBench.TimesFasterThanCpu(s.RaysPerSec, CpuRaysPerSec) is { } times)
        {
            TxtVsCpu.Text = $"{times:0}배 빠릅니다";
            RowVsCpu.Visibility = Visibility.Visible;
        }

        TxtWhy.Text = _run?.Verdict is { Length: > 0 } v ? v : "그린 그림이 검사 장면과 맞는 것을 확인했습니다.";

        // A note from a warm start is left visible so the reader sees why the score may be low.
        if (!_warm)
            TxtNote.Visibility = Visibility.Collapsed;
        TxtLeft.Text = "";
        BarProgress.Value = 1;
    }

    void ShowScene(RaySceneDef s)
    {
        TxtScene.Text = $"장면 {s.Id + 1}/{RayScene.Cycle} · {s.Name}";
        PanelScene.Visibility = Visibility.Visible;
    }

    void ShowGate(BenchStart g)
    {
        // The warm flag is set from the start gate before the score is shown. Show and RankAsync
        // both read it.
        _warm = g.Warm;
        if (g.Why.Length == 0) return;
        TxtNote.Text = g.Why;
        TxtNote.Visibility = Visibility.Visible;
    }
}
