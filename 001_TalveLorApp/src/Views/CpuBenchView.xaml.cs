using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalveLor.App.Controls;
using TalveLor.Core;
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.Ranking;
using TalveLor.Core.Bench.Ray;

namespace TalveLor.App.Views;

/// <summary>CPU speed — does a real render.
///
/// <para>
/// The same picture is drawn first on one thread and then on all of them,
/// and the frame is shown while it is drawn. The time the render takes is
/// the score.
/// </para>
/// </summary>
public partial class CpuBenchView : UserControl
{
    public CpuBenchView()
    {
        InitializeComponent();

        BtnBack.Click += (_, _) => { Stop(); BackRequested?.Invoke(); };
        BtnStart.Click += (_, _) => { if (_running) Stop(); else _ = StartAsync(); };
        CmbMode.ItemsSource = RayMode.All;
        CmbMode.SelectedIndex = 0;
        CmbMode.SelectionChanged += (_, _) => ShowMode();
        ShowMode();
        Reset();
    }

    public event Action? BackRequested;
    public event Action<RayScore>? Finished;

    private WriteableBitmap? _canvas;
    private CancellationTokenSource? _cts;
    private int _coreSlots;
    private DispatcherTimer? _glow;
    private RayRunResult? _run;
    private string? _cpuName;
    private bool _running;
    private long _raysSoFar;
    private readonly RayPlan _plan = RayPlan.Default;
    private long[] _coreBeat = Array.Empty<long>();
    private DateTime _speedFrom = DateTime.Now;
    private int _speedSamples = 1;
    private readonly List<RayRound> _rounds = new();

    /// <summary>
    /// Read the processor name and open the sensors, so the screen has
    /// something to say before the user starts.
    /// </summary>
    public void Begin(SensorHub? shared = null)
    {
        Reset();
        BtnStart.IsEnabled = false;
        TxtCpu.Text = "구성을 읽는 중…";
        TxtPhase.Text = "준비하는 중";
        TxtWhy.Text = "센서를 열고 이 CPU 의 한계 온도를 확인합니다.";

        _ = Task.Run(() =>
        {
            string? cpu = null;
            SensorHub? hub = shared;
            // A failed scan only leaves the name blank, and Ready shows a fallback line with the
            // thread count instead.
            try { cpu = SystemScanner.Scan().Cpu?.Name; } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException) { }
            if (hub is null)
            {
                // A hub passed in by the caller is used as given; only a hub made here is opened,
                // and it is disposed again if Open throws.
                try { hub = new SensorHub(); hub.Open(); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or DllNotFoundException)
                {
                    hub?.Dispose(); hub = null;
                }
            }
            // Ready runs on the dispatcher because it sets both the fields and the controls; a
            // null hub there leaves Start disabled.
            Dispatcher.BeginInvoke(() => Ready(hub, cpu));
        });
    }

    private void Ready(SensorHub? hub, string? cpuName)
    {
        _sensors = hub;
        _cpuName = cpuName;
        TxtCpu.Text = string.IsNullOrWhiteSpace(cpuName)
            ? $"CPU 이름을 읽지 못했습니다 · {Environment.ProcessorCount}갈래"
            : $"{cpuName} · {Environment.ProcessorCount}갈래";

        if (hub is null)
        {
            BtnStart.IsEnabled = false;
            PanelLive.Visibility = Visibility.Collapsed;
            TxtPhase.Text = "측정할 수 없습니다";
            TxtWhy.Text = "센서를 열지 못했습니다 — 온도를 못 보면서 전체 코어를 밀 수는 없습니다.";
            return;
        }
        BtnStart.IsEnabled = true;
        TxtPhase.Text = "시작을 누르면 잽니다";
        TxtWhy.Text = "약 1분 걸립니다. 같은 그림을 모든 PC 가 똑같이 그려, 걸린 시간으로 견줍니다.";
    }

    /// <summary>A clean slate, so the page can be re-used.</summary>
    private void Reset()
    {
        _canvas = new WriteableBitmap(_plan.Width, _plan.Height, 96, 96, PixelFormats.Rgb24, null);
        ImgRender.Source = null;
        TxtSingle.Text = TxtMulti.Text = TxtScaling.Text = "—";
        TxtNote.Visibility = Visibility.Collapsed;
        PanelStanding.Visibility = Visibility.Collapsed;
        PanelRank.Visibility = Visibility.Collapsed;
        _peakCpuC = _peakCpuW = 0;
        TxtCanvasHint.Visibility = Visibility.Visible;
        BarProgress.Value = 0;
        TxtRays.Text = TxtLeft.Text = "";
        _raysSoFar = 0;
        TxtSpeedNow.Text = "—";
        TxtSpeedUnit.Text = "";
        TxtCores.Text = "";
        ListCores.ItemsSource = null;
        _rounds.Clear();
        _run = null;
        PanelCurve.Visibility = Visibility.Collapsed;
        PanelRetain.Visibility = Visibility.Collapsed;
        TxtBurst.Text = TxtRetain.Text = "—";
        ChartRounds.Clear();
        TxtRest.Text = TxtCurveRight.Text = "";
        _coreSlots = 0; _coreBeat = Array.Empty<long>();
        GoTo(0);
        BtnStart.Content = "측정 시작";
    }

    private const int StepStart = 0, StepScene = 1, StepMulti = 2, StepEnd = 3;

    private static readonly (string Name, string Why)[] Plan =
    {
        ("준비", "센서를 열고 이 CPU 의 한계 온도를 확인합니다. 이미 뜨거우면 시작하지 않습니다."),
        ("한 코어로 재기", "먼저 한 갈래로만 돌립니다 — 이것이 예열을 겸합니다. 차가운 상태에서 전체 코어를 밀면 실제보다 높게 나옵니다."),
        ("전체 코어로 재기", "이제 모든 갈래로 같은 그림을 그립니다. 냉각이 모자라면 여기서 클럭이 깎여 배수가 낮아집니다."),
        ("끝", "두 값을 견주고 같은 CPU 를 쓰는 다른 PC 들과 맞춰 봅니다."),
    };

    private int _step;
    private DateTime _stepStarted = DateTime.Now;

    private void GoTo(int step)
    {
        // The step index is clamped, so an out-of-range step shows the first or last stage rather
        // than throwing.
        _step = Math.Clamp(step, 0, Plan.Length - 1);
        _stepStarted = DateTime.Now;
        TxtPhase.Text = Plan[_step].Name;
        TxtWhy.Text = Plan[_step].Why;
        var done = (Brush)FindResource("Ink3");
        var now = (Brush)FindResource("Accent");
        var later = (Brush)FindResource("Ink3");
        ListSteps.ItemsSource = Plan.Select((p, i) => new Step(p.Name,
            i < _step ? "●" : i == _step ? "▶" : "○",
            i < _step ? done : i == _step ? now : later)).ToList();
    }

    private void Stop()
    {
        _cts?.Cancel();
        _running = false;
        BtnStart.Content = "측정 시작";
        StopLive();
        StopGlow();
    }

    /// <summary>
    /// How often the live readout polled, in milliseconds.
    /// </summary>
    private const int LiveIntervalMs = 1000;

    private SensorHub? _sensors;
    private DispatcherTimer? _live;
    private double _peakCpuC;
    private double _peakCpuW;

    /// <summary>
    /// Temperature, clock and watts while it runs: read off the dispatcher,
    /// shown on it, so the bench thread is never asked to print anything.
    /// </summary>
    private void StartLive()
    {
        StopLive();
        var hub = _sensors;
        if (hub is null) { PanelLive.Visibility = Visibility.Collapsed; return; }
        PanelLive.Visibility = Visibility.Visible;

        _live = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(LiveIntervalMs) };
        // Each tick reads the sensors on the thread pool and posts the result back; a failed read
        // skips that tick and the last figures stay on screen.
        _live.Tick += (_, _) => _ = Task.Run(() =>
        {
            SafetyReadings r;
            try { r = SafetyReadings.From(hub.Read()); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException or TimeoutException) { return; }
            Dispatcher.BeginInvoke(() =>
            {
                // The peaks are kept only on the dispatcher and reset in Reset; RankAsync sends
                // them as null while they are still zero.
                if (r.CpuTemp is { } t && t > _peakCpuC) _peakCpuC = t;
                if (r.CpuPower is { } w && w > _peakCpuW) _peakCpuW = w;
                TxtTemp.Text = r.CpuTemp is { } ? $"{r.CpuTemp:0}°C" : "—";
                // Clocks of 1000 MHz and above are shown in GHz, so 3450 becomes "3.45GHz"; zero
                // or a missing value shows a dash.
                TxtClock.Text = r.CpuClockMhz is { } m && m > 0 ? (m >= 1000 ? $"{m / 1000:0.00}GHz" : $"{m:0}MHz") : "—";
                TxtWatt.Text = r.CpuPower is { } p ? $"{p:0}W" : "—";
            });
        });
        _live.Start();
    }

    private void StopLive()
    {
        _live?.Stop();
        _live = null;
    }

    // ---------------------------------------------------------------------
    // The run
    // ---------------------------------------------------------------------

    private async Task StartAsync()
    {
        // Reset makes a new bitmap, so the canvas is attached to the image only after it.
        Reset();
        _running = true;
        BtnStart.Content = "멈추기";
        TxtCanvasHint.Visibility = Visibility.Collapsed;
        PanelScene.Visibility = Visibility.Collapsed;
        ImgRender.Source = _canvas;
        GoTo(StepStart);
        StartLive();
        StartGlow();

        // The previous source is disposed only here, after the earlier run has already been
        // cancelled by Stop.
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        CancellationTokenSource cts = _cts;
        var ct = _cts.Token;

        var plan = _plan;
        // The same thread count is worked out again in BeginPhase for the lamps, so both read from
        // RayBench.ThreadsFor.
        var threads = RayBench.ThreadsFor(Environment.ProcessorCount);

        var hub = _sensors;
        var cpuName = _cpuName;
        // The session reads the sensors through this delegate, so it never touches the hub field,
        // and a missing hub gives empty readings.
        var session = new RayBenchSession(
            () => hub is null ? new SafetyReadings() : SafetyReadings.From(hub.Read()),
            cpuName);

        var mode = CmbMode.SelectedItem as RayMode ?? RayMode.Proper;

        // Every callback except Paint is posted to the dispatcher; Paint posts its own drawing
        // after it stamps the lamp on the worker.
        var result = await Task.Run(() => session.RunRounds(
            plan, threads, mode,
            Paint,
            multi => Dispatcher.BeginInvoke(() => BeginPhase(multi)),
            r => Dispatcher.BeginInvoke(() => AddRound(r)),
            g => Dispatcher.BeginInvoke(() => ShowGate(g)),
            s => Dispatcher.BeginInvoke(() => ShowScene(s)),
            ct), ct).ConfigureAwait(true);
        // A newer run has started since this one was stopped, so this result no longer owns the screen.
        if (!ReferenceEquals(cts, _cts)) return;

        var score = result.Score;
        _run = result;

        _running = false;
        BtnStart.Content = "다시 재기";
        StopLive();
        StopGlow();
        GoTo(StepEnd);
        Show(score);
        // Upload, the local comparison and the ranking run only for a usable score; a refused one
        // stops at the shown reason.
        if (score.Usable)
        {
            Submit(score);
            Compare(score);
            Finished?.Invoke(score);
            // Fire-and-forget: the standing is added to the card when it lands.
            _ = RankAsync(score);
        }
    }

    // ---------------------------------------------------------------------
    // Upload
    // ---------------------------------------------------------------------

    private void Submit(RayScore score)
    {
        try
        {
            var snap = RaySubmit.Snapshot(score, _plan, _cpuName ?? "", Core.Update.AppVersion.Current.ToString(), null);
            if (snap is null) return;
            UploadQueue.Enqueue(Paths.Bench, snap);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { }
    }

    private async Task RankAsync(RayScore score)
    {
        try
        {
            var sys = await Task.Run(SystemScanner.Scan).ConfigureAwait(true);
            var scores = new Dictionary<string, double>();
            // Only positive rates are sent; with neither one there is nothing to rank, and the
            // card stays hidden.
            if (score.SingleRaysPerSec is { } single && single > 0) scores["ray.single"] = single;
            if (score.MultiRaysPerSec is { } multi && multi > 0) scores["ray.multi"] = multi;
            if (scores.Count == 0) { PanelRank.Visibility = Visibility.Collapsed; return; }

            var run = RunTag.CpuRay(score.SceneVersion, _plan.Width, _plan.Height, _plan.MultiSamples,
                _plan.SingleSamples, _plan.TileSize, 1, (_run?.Mode ?? RayMode.Proper).Tag + (_warm ? "잔열" : ""));
            var submission = await Task.Run(() => RankPipeline.Cpu(sys, run, scores,
                peakTempC: _peakCpuC > 0 ? _peakCpuC : null, peakPackageW: _peakCpuW > 0 ? _peakCpuW : null,
                processes: System.Diagnostics.Process.GetProcesses().Length)).ConfigureAwait(true);
            if (submission is null) { PanelRank.Visibility = Visibility.Collapsed; return; }

            _ = RankPipeline.FlushAsync();
            // The standing asked for is the multi-core figure, the same one the local baseline
            // comparison uses.
            var standing = await RankPipeline.AskAsync(submission, "ray.multi").ConfigureAwait(true);
            RankCard.Fill(PanelRank, TxtRankHead, TxtRankLine, TxtRankCond, ListNear, TxtRankFoot, standing, "광선/초");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException)
        {
            PanelRank.Visibility = Visibility.Collapsed;
        }
    }

    private void Compare(RayScore score)
    {
        try
        {
            var store = BaselineStore.Load(Path.Combine(Paths.Bench, "baseline.jsonl"));
            var key = RayStandings.ConfigKey(_cpuName ?? "", _plan, score.SceneVersion);
            // The baseline key takes the CPU name, the plan and the scene version, so a change to
            // any of them starts a fresh line of comparison.
            var standing = RayStandings.Of(store.Expect(key, "ray.multi"), score.MultiRaysPerSec);
            if (standing is null) return;
            TxtStanding.Text = standing.Text;
            PanelStanding.Visibility = Visibility.Visible;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The line is secondary to a finished score.
        }
    }

    private void Paint(RayTile t)
    {
        // The tile is the natural cadence: finer than the progress bar but
        // cheaper than a refresh on every finished row. Drawn on the
        // dispatcher, because it is the only thread that owns the WriteableBitmap.
        // The stamp is taken on the worker, not here — by the time the
        // dispatcher runs, another lap may have restamped the same slot and
        // the glow would light the wrong square.
        var cores = _coreBeat;
        // The slot is picked by the tile's worker index; an index outside the current phase's
        // array is dropped, so a tile that arrives after BeginPhase has swapped in a smaller array
        // cannot write past its end.
        if (t.Worker >= 0 && t.Worker < cores.Length) Volatile.Write(ref cores[t.Worker], DateTime.Now.Ticks);

        Dispatcher.BeginInvoke(() =>
        {
            if (_canvas is null) return;
            _canvas.WritePixels(new Int32Rect(t.X, t.Y, t.Width, t.Height), t.Rgb, t.Width * 3, 0);
            var frac = (double)t.Done / t.Total;
            BarProgress.Value = frac;
            // Counted, not projected: rays in this tile are what it says they
            // are, and this segment's rate is what the gauge is reading now.
            _raysSoFar += (long)t.Width * t.Height * _speedSamples;

            TxtRays.Text = $"타일 {t.Done:N0} / {t.Total:N0}";
            // A projection from a fraction this small is not an estimate yet,
            // so better to say nothing and count the tiles than to print a
            // figure that corrects itself seconds later.
            var elapsed = (DateTime.Now - _stepStarted).TotalSeconds;
            // The remaining time is elapsed / frac - elapsed: at 25% done after 10 s that is 40 -
            // 10 = 30 s. Below 3% done or 1.5 s in, the line stays empty, and it never shows less
            // than one second.
            TxtLeft.Text = frac > 0.03 && elapsed > 1.5
                ? $"남은 시간 약 {Math.Max(1, (int)(elapsed / frac - elapsed))}초"
                : "";
        });
    }

    // ---------------------------------------------------------------------
    // Display
    // ---------------------------------------------------------------------

    private void ShowRetain()
    {
        var r = _run;
        if (r is null || !r.HasSustained)
        {
            PanelRetain.Visibility = Visibility.Collapsed;
            LblMulti.Text = "전체 코어";
            TxtMultiWhy.Text = "영상 편집·압축·렌더링이 이 값을 씁니다.";
            return;
        }

        PanelRetain.Visibility = Visibility.Visible;
        LblMulti.Text = "버티는 속도 (전체 코어)";
        TxtMultiWhy.Text = "열이 오른 뒤에도 남는 속도입니다 — 손님이 실제로 쓰게 될 값입니다.";
        TxtBurst.Text = RayBench.Human(r.Burst);
        TxtRetain.Text = r.RetainShown is { } pct ? $"{pct:0}%" : "—";
    }

    private void ShowMode()
    {
        if (CmbMode.SelectedItem is not RayMode m) return;
        TxtModeWhy.Text = m.Cannot.Length > 0 ? $"{m.Why}\n{m.Cannot}" : m.Why;
    }

    private void AddRound(RayRound r)
    {
        _rounds.Add(r);
        PanelCurve.Visibility = Visibility.Visible;
        // The axis is set once from the first round, so the next lines are
        // drawn against the same ruler. Setting it round by round would
        // rescale every point that is already on screen.
        if (_rounds.Count == 1) ChartRounds.MaxValue = Math.Max(1, r.RaysPerSec * 1.15);
        ChartRounds.Push(new float?[] { (float)r.RaysPerSec });

        TxtCurveRight.Text = $"{_rounds.Count}판";
        TxtRest.Text = RoundCurve.Say(_rounds);
        // Each round restarts the canvas and the live gauge, so the speed shown is this round's
        // rate and not an average carried over from earlier rounds.
        ClearCanvas();
        _raysSoFar = 0;
        _speedFrom = DateTime.Now;
    }

    private void BeginPhase(bool multi)
    {
        GoTo(multi ? StepMulti : StepScene);
        BarProgress.Value = 0;
        ClearCanvas();
        // The single-core phase gets one lamp; the multi-core phase gets one lamp per thread.
        _coreSlots = multi ? RayBench.ThreadsFor(Environment.ProcessorCount) : 1;
        // Re-stamped per phase: the single run must not light three of the
        // twelve lamps of the multi run, and vice versa.
        _coreBeat = new long[Math.Max(1, _coreSlots)];
        _raysSoFar = 0;
        _speedFrom = DateTime.Now;
        _speedSamples = multi ? _plan.MultiSamples : _plan.SingleSamples;

        var threads = RayBench.ThreadsFor(Environment.ProcessorCount);
        TxtCores.Text = multi ? $"{threads} 갈래 전부 쓰는 중" : $"{threads} 갈래 중 1 갈래만 쓰는 중";
        TxtSpeedUnit.Text = "지금 속도 (광선/초)";

        if (multi)
        {
            // Cleared before showing again, so the curve kept through the
            // single-thread phase is not carried into the multi phase.
            _rounds.Clear();
            ChartRounds.Series.Clear();
            ChartRounds.Series.Add(new ChartSeries("판마다 점수", Color.FromRgb(0x0E, 0x8A, 0x7E)));
            ChartRounds.Clear();
            ChartRounds.Unit = "";
            TxtRest.Text = "";
            TxtCurveRight.Text = "";
        }

        PaintCores();
    }

    private void ClearCanvas()
    {
        // On the dispatcher, like every touch of the WriteableBitmap: off it,
        // a fill landing between two worker tiles decides what the frame is.
        if (_canvas is null) return;
        var w = _canvas.PixelWidth;
        var h = _canvas.PixelHeight;
        var line = new byte[w * 3];
        // The fill bytes match the #14161A backdrop of the image frame, so a cleared canvas blends
        // into its border.
        for (var i = 0; i < line.Length; i += 3) { line[i] = 20; line[i + 1] = 22; line[i + 2] = 26; }
        // Written one row at a time, reusing a single line buffer, so no full-frame buffer is
        // allocated.
        for (var y = 0; y < h; y++) _canvas.WritePixels(new Int32Rect(0, y, w, 1), line, w * 3, 0);
    }

    /// <summary>One lamp per thread, rebuilt on the dispatcher.</summary>
    private void PaintCores()
    {
        if (_coreSlots <= 0) { ListCores.ItemsSource = null; return; }
        var on = (Brush)FindResource("Accent");
        var off = (Brush)FindResource("Line");
        var cut = DateTime.Now.Ticks - CoreGlow.Ticks;
        var beat = _coreBeat;
        // A lamp stays lit for CoreGlow after its thread's last tile; one
        // that was never set shows the dim one.
        ListCores.ItemsSource = Enumerable.Range(0, _coreSlots)
            .Select(i => new CoreLamp(i < beat.Length && Volatile.Read(in beat[i]) > cut ? on : off))
            .ToList();
    }

    /// <summary>How long a lamp holds after a tile — without a hold, a wall full of lamps flickers and says nothing.</summary>
    private static readonly TimeSpan CoreGlow = TimeSpan.FromMilliseconds(450);

    /// <summary>About thirty times a second: the lamps and the live speed gauge.</summary>
    private void StartGlow()
    {
        StopGlow();
        _glow = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _glow.Tick += (_, _) =>
        {
            PaintCores();
            var seconds = (DateTime.Now - _speedFrom).TotalSeconds;
            // Under 0.4 s into a segment the rate swings on a tile or two, so the gauge shows a
            // dash until enough time and rays have built up.
            TxtSpeedNow.Text = seconds > 0.4 && _raysSoFar > 0
                ? RayBench.Human(_raysSoFar / seconds).Replace(" 광선/초", "")
                : "—";
        };
        _glow.Start();
    }

    private void StopGlow()
    {
        _glow?.Stop();
        _glow = null;
    }

    private void Show(RayScore s)
    {
        TxtSingle.Text = RayBench.Human(s.SingleRaysPerSec);
        TxtMulti.Text = RayBench.Human(s.MultiRaysPerSec);
        TxtScaling.Text = s.Scaling is { } sc ? $"{sc:0.0}배" : "—";
        ShowRetain();

        if (s.Usable)
        {
            // The run's own verdict when it has one; the static line is only a fallback.
            TxtWhy.Text = _run?.Verdict is { Length: >0 } v
                ? v
                : "이 그림을 그리는 데 걸린 시간이 곧 이 CPU 의 점수입니다.";
            // A warm run keeps the gate's note on screen.
            if (_warm is false) TxtNote.Visibility = Visibility.Collapsed;
            TxtLeft.Text = "";
            BarProgress.Value = 1;
        }
        else
        {
            // Completed and refused, which is not a failure of the code.
            TxtPhase.Text = "점수를 내지 못했습니다";
            TxtWhy.Text = "잰 값이 이 PC 의 속도가 아니라서 숫자를 내지 않았습니다.";
            TxtNote.Text = s.Why;
            TxtNote.Visibility = Visibility.Visible;
            TxtLeft.Text = "";
        }
    }

    /// <summary>
    /// Shows which picture is being rendered this pass. Called on the
    /// dispatcher by the worker, once per scene.
    /// </summary>
    private void ShowScene(RaySceneDef s)
    {
        TxtScene.Text = $"장면 {s.Id + 1}/{RayScene.Cycle} · {s.Name}";
        PanelScene.Visibility = Visibility.Visible;
    }

    private bool _warm;

    /// <summary>Says why a run after a render is not the default — the gate's own line.</summary>
    private void ShowGate(BenchStart g)
    {
        _warm = g.Warm;
        // An empty reason still records the warm flag but leaves the note hidden.
        if (g.Why.Length == 0) return;
        TxtNote.Text = g.Why;
        TxtNote.Visibility = Visibility.Visible;
    }

    private sealed record Step(string Name, string Mark, Brush Tint)
    {
        public override string ToString() => Name;
    }

    private sealed record CoreLamp(Brush Tint);
}
