/*
 * Runs the on-screen view of one hardware test. Begin loads the stages, the time plan and the
 * gauges and starts the timers, Refine swaps in a new plan mid-run, StageBegin, StageEnd and
 * SyncStages move stage rows and tick colours, and End stops the timers. UpdateGauges and
 * UpdateSensors push readings into the gauges, the chart tabs, the per-core cells and the sensor
 * lists. _plan and _clock are read once a second by UpdateClock and PaintTicks, and _pinned ties a
 * sensor row's key to its chart tab. The log, charts and sensors can be detached into popout
 * windows, and holding ESC for three seconds raises StopRequested.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TalveLor.App.Controls;
using TalveLor.Core;
using TalveLor.Core.Persistence;
using TalveLor.Core.Safety;

namespace TalveLor.App.Views;

public partial class RunView : UserControl
{
    /// <summary>
    /// A second call while the hold timer is already running returns at once, so _holdSince is not
    /// reset and the countdown keeps going from the first press.
    /// </summary>
    public void HoldBegin()
    {
        if (_hold.IsEnabled) return;
        _holdSince = DateTime.Now;
        PanelHold.Visibility = Visibility.Visible;
        BarHold.Width = 0;
        _hold.Start();
    }
    /// <summary>
    /// HoldTick also calls this when the hold completes, so the panel is hidden and the timer
    /// stopped before StopRequested is raised.
    /// </summary>
    public void HoldCancel()
    {
        _hold.Stop();
        PanelHold.Visibility = Visibility.Collapsed;
        BarHold.Width = 0;
    }
    /// <summary>
    /// Raised by the stop button and by a completed three-second ESC hold.
    /// </summary>
    public event Action? StopRequested;
    // ESC 는 짧게 두 번 눌러선 안 되고, 3초 누르고 있어야 한다.
    public static readonly TimeSpan AbortHold = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Runs every 50 ms while the hold timer is on. It turns the time held into a 0–1 ratio of
    /// AbortHold. For example, 1.5 s held gives 0.5, so the bar fills half the usable width and the
    /// text reads 1.5초. Once the ratio reaches 1, the hold is cancelled and StopRequested fires.
    /// Because HoldCancel stops the timer, the event fires only once per hold.
    /// </summary>
    private void HoldTick()
    {
        var held = DateTime.Now - _holdSince;
        var ratio = Math.Clamp(held.TotalSeconds / AbortHold.TotalSeconds, 0, 1);

        // The usable width is the panel width less 20. It is floored at 0 so a panel not yet laid
        // out (ActualWidth 0) gives no negative width.
        BarHold.Width = Math.Max(0, PanelHold.ActualWidth - 20) * ratio;
        var left = Math.Max(0, (AbortHold - held).TotalSeconds);
        TxtHold.Text = left > 0
            ? $"ESC 를 계속 누르세요 — {left:0.0}초 뒤 중단"
            : "중단합니다";

        // The Clamp makes the ratio exactly 1 once three or more seconds have passed, so this test
        // ends the countdown.
        if (ratio < 1) return;

        HoldCancel();
        StopRequested?.Invoke();
    }
    /// <summary>
    /// At 50 ms per tick, the three-second hold advances the bar in about 60 steps.
    /// </summary>
    private readonly DispatcherTimer _hold = new()
    {
        Interval = TimeSpan.FromMilliseconds(50),
    };
    /// <summary>
    /// Set only by HoldBegin, and read by HoldTick to measure how long ESC has been held.
    /// </summary>
    private DateTime _holdSince;
    /// <summary>
    /// Count of phase segments built by the last BuildTicks call.
    /// </summary>
    public int TickCount => _ticks.Count;
    /// <summary>
    /// One row per distinct non-Other reading key. It is filled by UpdateSensors and looked up
    /// through _sensorBy.
    /// </summary>
    public ObservableCollection<SensorRow> Sensors { get; } = [];

    // 센서 수는 보드마다 수십에서 수백이라 선형 탐색을 매번 돌리지 않는다.
    private readonly Dictionary<string, SensorRow> _sensorBy = [];
    public ObservableCollection<StageRow> Stages { get; } = [];
    public ObservableCollection<LogLine> Log { get; } = [];
    /// <summary>
    /// Append removes the oldest lines once the log passes this count.
    /// </summary>
    private const int MaxLogLines = 400;

    /// <summary>
    /// Width of a core bar at 100 % load; 50 % gives 32.
    /// </summary>
    public const double CoreCellWidth = 64;
    /// <summary>
    /// Width of a GPU load bar at 100 %; 25 % gives 42.
    /// </summary>
    public const double GpuBarWidth = 168;

    /// <summary>
    /// One entry per plan phase, in the same order as the TickBar columns. BuildTicks rebuilds it,
    /// PaintTicks resizes it and StageEnd recolours it.
    /// </summary>
    private readonly List<Tick> _ticks = [];
    private readonly ObservableCollection<Gauge> _gauges = [];
    /// <summary>
    /// Drives UpdateClock once a second between Begin and End.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Flips the live indicator's opacity every 900 ms.
    /// </summary>
    private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(900) };

    /// <summary>
    /// DateTime.MinValue means no chart sample has arrived yet. PushChart sets this field on the
    /// first sample and never changes it after that.
    /// </summary>
    private DateTime _chartFrom = DateTime.MinValue;

    /// <summary>
    /// Base for the elapsed display. It is set by Begin.
    /// </summary>
    private DateTime _startedAt;
    private RunTimePlan? _plan;
    private RunClock? _clock;

    /// <summary>
    /// Each slot holds its popout window while that window is open. The window's Closed handler
    /// sets the slot back to null, which lets Popout open a fresh one.
    /// </summary>
    private PopoutWindow? _logWin;
    private PopoutWindow? _chartWin;
    private PopoutWindow? _sensorWin;

    // 계측 항목 탭.
    public ObservableCollection<ChartTab> ChartTabs { get; } = [];
    /// <summary>
    /// Keyed by the same key as _sensorBy, so UpdateSensors can find a pinned tab from a reading.
    /// The tab's own Key adds a "pin:" prefix.
    /// </summary>
    private readonly Dictionary<string, ChartTab> _pinned = [];

    // 코어마다 한 줄 — 지금 몇 개가 뛰고 있나, 코어별 막대.
    public ObservableCollection<CoreCell> Cores { get; } = [];

    /// <summary>
    /// One chart tab: the chart, a head value taken from one series, and one stat line per series.
    /// The owner calls Refresh after each push so bindings pick up the new values.
    /// </summary>
    public sealed class ChartTab : INotifyPropertyChanged
    {
        public string Key { get; init; } = "";
        public string Title { get; init; } = "";
        public string Heading { get; init; } = "";
        public LiveChart Chart { get; init; }

        /// <summary>
        /// Chooses which series supplies HeadValue. BuildTabs and TogglePin leave it at 0, the
        /// first series.
        /// </summary>
        public int HeadIndex { get; init; }

        /// <summary>
        /// ElementAtOrDefault makes an out-of-range index, an empty series list or a null Last all
        /// give the 측정 불가 text instead of throwing.
        /// </summary>
        public string HeadValue
        {
            get
            {
                // 측정 불가이면 -만으로는 비었다는 건지 안 갔다는 건지 구분이 안 된다.
                if (Chart.Series.ElementAtOrDefault(HeadIndex)?.Last is not float v) return "측정 불가";
                // The 0.# format gives one decimal at most and drops a zero one. For example,
                // 72.46 shows as 72.5°C and 60 as 60°C.
                return $"{v:0.#}{Chart.Unit}";
            }
        }

        // 한 번이라도 값이 있었던 탭만 보인다. CPU 는 있는데 그래픽카드는 -로 채워지는 화면은
        // 보드를 못 읽은 건지 검사가 아직 안 왔는지 구별이 안 된다.
        private bool _everHadValue;
        /// <summary>
        /// Once true, _everHadValue is never reset, so a tab stays visible even if its series later
        /// go back to null.
        /// </summary>
        public Visibility Shown => _everHadValue ? Visibility.Visible : Visibility.Collapsed;

        public ObservableCollection<SeriesStat> Stats { get; } = [];
        /// <summary>
        /// Raises the Shown change only on the first push that leaves some series with a value. It
        /// then notifies the head value and every stat line.
        /// </summary>
        internal void Refresh()
        {
            if (!_everHadValue && Chart.Series.Any(s => s.Last != null))
            {
                _everHadValue = true;
                PropertyChanged?.Invoke(this, new(nameof(Shown)));
            }

            PropertyChanged?.Invoke(this, new(nameof(HeadValue)));
            foreach (var s in Stats) s.Refresh();
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    // 색은 한곳에서 뽑는다. 그래프의 선, 숫자 앞의 점, 돋보기 통계의 글씨 색이 같아야 한다.
    private static readonly System.Windows.Media.Color CTeal = TalveLor.App.Controls.ChartPalette.Primary;
    private static readonly System.Windows.Media.Color CBlue = TalveLor.App.Controls.ChartPalette.Second;
    private static readonly System.Windows.Media.Color CCoral = TalveLor.App.Controls.ChartPalette.Coral;
    private static readonly System.Windows.Media.Color CGray = TalveLor.App.Controls.ChartPalette.Gray;
    private static readonly System.Windows.Media.Color CDeep = TalveLor.App.Controls.ChartPalette.Deep;

    /// <summary>
    /// Builds a chart with two axis ticks and one series per tuple. Series marked Dual get an area
    /// fill of the same RGB at alpha 34 of 255, about 13 % opaque, and the others get no fill.
    /// BuildTabs marks the first series of the temperature, load and power tabs this way.
    /// </summary>
    internal static LiveChart MakeChart(string unit, double max,
                                      (string Label, System.Windows.Media.Color Color, bool Dual)[] series)
    {
        var c = new LiveChart { Unit = unit, MaxValue = max, Ticks = 2 };
        foreach (var (label, color, dual) in series)
            c.Series.Add(new(label, color, dual
                ? System.Windows.Media.Color.FromArgb(34, color.R, color.G, color.B) : null));
        return c;
    }
    /// <summary>
    /// One sample of non-temperature readings. Every field is optional, and null means "not
    /// measured", which the charts show as a gap.
    /// </summary>
    public sealed record Live(
        float? CpuW = null, float? GpuW = null, float? CpuMhz = null,
        float? CpuFan = null, float? Pump = null, float? GpuFan = null, float? ChipsetFan = null,
        IReadOnlyList<double>? CoreLoads = null, int MaxBusyAtOnce = 0)
    {
        /// <summary>
        /// Null core loads count as an empty list, so the average, maximum and minimum become null
        /// instead of throwing. For example, loads 20, 80 and 50 give avg 50, max 80 and min 20.
        /// </summary>
        private IReadOnlyList<double> Loads => CoreLoads ?? [];
        public float? LoadAvg => Loads.Count > 0 ? (float)Loads.Average() : null;
        public float? LoadMax => Loads.Count > 0 ? (float)Loads.Max() : null;
        public float? LoadMin => Loads.Count > 0 ? (float)Loads.Min() : null;
    }

    // ---- 세부 센서 ----
    public ObservableCollection<LegendRow> Legend { get; } = [];
    /// <summary>
    /// Adds a log line with the level padded to 5 characters and the tag to 9, so the columns line
    /// up. The brush is picked by the exact level string, and SKIP and any unknown level both use
    /// TermDim.
    /// </summary>
    public void Append(string level, string tag, string message)
    {
        Log.Add(new()
        {
            Time = DateTime.Now.ToString("HH:mm:ss"),
            Level = level.PadRight(5),
            Kind = level.Trim(),
            Tag = tag.PadRight(9),
            Message = Plain(message),
            LevelBrush = (Brush)FindResource(level switch
            {
                "OK" => "TermOk",
                "WARN" => "TermWarn",
                "SKIP" => "TermDim",
                "ABORT" => "TermErr",
                "GUARD" => "TermGuard",
                _ => "TermDim",
            }),
        });

        while (Log.Count > MaxLogLines) Log.RemoveAt(0); // 쌓이기만 하면 끝에 다 죽는다
        // Keeps the newest line in view after each append.
        LogScroll.ScrollToEnd();

        // The log cannot be empty here, because a line was just added and the trim keeps up to 400
        // lines.
        var last = Log[^1];
        TxtLast.Text = $"{last.Time}  {last.Level} {last.Tag} {last.Message}";
    }
    /// <summary>
    /// GpuLoads and BoardRows are filled by FillSideCards. _sideBy keys them with a "gpuload/" or
    /// "board/" prefix, separate from the main sensor table.
    /// </summary>
    public ObservableCollection<SensorRow> GpuLoads { get; } = [];
    public ObservableCollection<SensorRow> BoardRows { get; } = [];
    private readonly Dictionary<string, SensorRow> _sideBy = [];

    /// <summary>
    /// Wires every button and timer once. Data only starts flowing after Begin.
    /// </summary>
    public RunView()
    {
        InitializeComponent();
        ListStages.ItemsSource = Stages;
        ListLog.ItemsSource = Log;
        ListGauges.ItemsSource = _gauges;
        BtnStop.Click += (_, _) => StopRequested?.Invoke();
        // While the chart popout is open, the inline chart area stays folded. Closing the window
        // unfolds it again.
        BtnChartOut.Click += (_, _) => Popout(ref _chartWin, "실시간 계측", ChartHost, dark: false,
            onOpen: () => { TxtChartOut.Visibility = Visibility.Visible; SetChartsFolded(true); },
            onClose: () => { TxtChartOut.Visibility = Visibility.Collapsed; SetChartsFolded(false); });
        BtnChartFold.Click += (_, _) => FoldCharts();

        // 창이 넓어지고 좁아질 때 칼럼 수도 바뀐다. 여기서 다시 그리지 않으면 칸 번호매기기가
        // 칼럼 수의 배수가 아니게 되어 그래프가 두 줄로 갈라진다.
        ListCharts.SizeChanged += (_, _) => ApplyRowSplit();
        ChartTabs.CollectionChanged += (_, _) => ApplyRowSplit();
        // The log button and a click on the log strip share the same slot. Whichever comes second
        // only brings the open window forward.
        BtnLogOut.Click += (_, _) => Popout(ref _logWin, "작업 기록", LogFullHost, dark: true);
        ChkLogProblems.Checked += (_, _) => FilterLog(problemsOnly: true);
        ChkLogProblems.Unchecked += (_, _) => FilterLog(problemsOnly: false);
        LogStrip.MouseLeftButtonUp += (_, _) => Popout(ref _logWin, "작업 기록", LogFullHost, dark: true);
        BtnSensors.Click += (_, _) => Popout(ref _sensorWin, "세부 센서", SensorHostSpare, dark: false);
        _tick.Tick += (_, _) => UpdateClock();
        _hold.Tick += (_, _) => HoldTick();
        // Building the tabs here means the chart list exists before any data arrives. PushChart
        // calls BuildTabs again, but its guard stops the tabs from being added twice.
        BuildTabs();

        // 계측 중임을 알리도록 느리게 깜빡인다.
        _blink.Tick += (_, _) =>
        {
            // Alternates the opacity between 1 and 0.25 on each tick.
            Pulse.Opacity = Pulse.Opacity > .5 ? .25 : 1;
            TxtLive.Opacity = Pulse.Opacity;
        };
    }
    /// <summary>
    /// Sets up a run. Stages are loaded before BuildTicks because the ticks take their colour from
    /// stage states. The gauges are added in a fixed order (CPU, graphics card, power stage, RAM,
    /// graphics memory) that UpdateGauges and Refine depend on by index. Both timers start here,
    /// and End stops them.
    /// </summary>
    public void Begin(string serial, GradeProfile grade, IReadOnlyList<StageRecord> stages,
                           RunTimePlan plan, RunClock clock, DateTime startedAt)
    {
        TxtSerial.Text = serial;
        TxtGrade.Text = grade.DisplayName + " 등급";
        _plan = plan;
        _clock = clock;
        _startedAt = startedAt;
        TxtBudget.Text = Mmss(plan.Total);
        TxtEstimateLabel.Text = plan.AnyMeasured ? "전체 예상 (이 PC 실측)" : "전체 예상";
        Stages.Clear();
        foreach (var s in stages)
            Stages.Add(new() { Id = s.Id, Title = Plain(s.Title) });
        BuildTicks(plan);

        _gauges.Clear();
        // Limits are in °C. ShowGauge measures headroom against them.
        _gauges.Add(new() { Name = "CPU 온도", Limit = 95 });
        _gauges.Add(new() { Name = "그래픽카드 온도", Limit = 90 });
        _gauges.Add(new() { Name = "전원부 온도", Limit = 100 });
        _gauges.Add(new() { Name = "램 온도", Limit = 85, Important = true });
        _gauges.Add(new() { Name = "그래픽 메모리 온도", Limit = 95 });

        SetBand("정상 진행 중", BandKind.Ok);
        UpdateStepCount();
        _tick.Start();
        _blink.Start();
    }
    /// <summary>
    /// Rebuilds the phase bar from scratch, one star-sized column per phase. The weight is the
    /// phase length in seconds, but never below 3. For example, phases of 120 s, 1 s and 60 s give
    /// weights 120, 3 and 60, so the short phase still takes about 1.6 % of the bar.
    /// </summary>
    private void BuildTicks(RunTimePlan plan)
    {
        TickBar.ColumnDefinitions.Clear();
        TickBar.Children.Clear();
        _ticks.Clear();

        var track = (Brush)FindResource("Line");
        var fill = (Brush)FindResource("Accent");
        for (int i = 0; i < plan.Phases.Count; i++)
        {
            var p = plan.Phases[i];
            // 칸은 지속시간에 비례하므로 막대의 한 칸 한 칸이 「그 구간이 차지하는 몫」이다.
            var weight = Math.Max(3, p.Span.TotalSeconds);
            TickBar.ColumnDefinitions.Add(new() { Width = new(weight, GridUnitType.Star) });

            // 구간 사이는 3px 틈으로 띄운다. A tick rebuilt by Refine keeps the colour of a stage
            // that already failed or was skipped.
            var state = Stages.FirstOrDefault(s => s.Id == p.Id)?.State;
            var stageFill = state is "Failed" ? (Brush)FindResource("Err") : state is "Skipped" ? (Brush)FindResource("Warn") : fill;
            // The fill starts at zero width. PaintTicks widens it on each clock tick.
            var fillBar = new Border { CornerRadius = new(4), Background = stageFill, HorizontalAlignment = HorizontalAlignment.Left, Width = 0 };
            var bar = new Border
            {
                CornerRadius = new(4), Background = track, Margin = new(0, 0, i == plan.Phases.Count - 1 ? 0 : 3, 0),
                Child = fillBar,
                ToolTip = $"{p.Title} · 예상 {RunTimePlan.Human(p.Span)}",
            };
            Grid.SetColumn(bar, i);
            TickBar.Children.Add(bar);
            _ticks.Add(new() { Id = p.Id, Track = bar, Fill = fillBar });
        }
    }

    /// <summary>
    /// Refines the plan without changing the CPU gauge.
    /// </summary>
    public void Refine(RunTimePlan plan) => Refine(plan, null);
    /// <summary>
    /// Replaces the plan mid-run and rebuilds the ticks so their widths match the new spans. The
    /// fills restart at zero until the next one-second PaintTicks. If a CPU name is given and a
    /// Tjmax estimate comes back, gauge 0 is replaced with that limit. Replacing the collection
    /// item makes the list show the new gauge, and its value appears on the next UpdateGauges.
    /// </summary>
    public void Refine(RunTimePlan plan, string? cpuName)
    {
        _plan = plan;
        TxtBudget.Text = Mmss(plan.Total);
        TxtEstimateLabel.Text = plan.AnyMeasured ? "전체 예상 (이 PC 실측)" : "전체 예상";
        BuildTicks(plan);

        if (cpuName is null) return;
        // The count check covers a call made before Begin has added the gauges.
        if (CpuThermal.EstimateTjmax(cpuName) is not { } t || _gauges.Count == 0) return;
        _gauges[0] = new() { Name = _gauges[0].Name, Limit = t };
    }

    /// <summary>
    /// Stops both timers and leaves the indicator fully opaque instead of wherever the blink
    /// stopped.
    /// </summary>
    public void End()
    {
        _tick.Stop();
        _blink.Stop();
        Pulse.Opacity = 1;
        TxtLive.Opacity = 1;
    }
    /// <summary>
    /// An unknown id is ignored. A blank description leaves the row's existing note untouched.
    /// </summary>
    public void StageBegin(string id, string? what = null)
    {
        var row = Stages.FirstOrDefault(s => s.Id == id);
        if (row is null) return;
        row.State = "Running";
        if (!string.IsNullOrWhiteSpace(what)) row.Note = Plain(what);

        UpdateStepCount();
    }
    /// <summary>
    /// Aborted stages show as Failed in both the row and the tick colour. A status outside the
    /// listed cases shows as Pending with the accent colour. A null note becomes an empty string
    /// before Plain.
    /// </summary>
    public void StageEnd(string id, StageStatus status, string note)
    {
        var i = Stages.ToList().FindIndex(s => s.Id == id);
        if (i < 0) return;

        var row = Stages[i];
        row.State = status switch
        {
            StageStatus.Passed => "Passed",
            StageStatus.Failed => "Failed",
            StageStatus.Aborted => "Failed",
            StageStatus.Skipped => "Skipped",
            _ => "Pending",
        };

        Stages[i].Note = Plain(note ?? "");

        // No tick is coloured when the plan has no phase with this id.
        var tick = _ticks.FirstOrDefault(t => t.Id == id);
        if (tick is not null) tick.Fill.Background = (Brush)FindResource(status switch
        {
            StageStatus.Passed => "Accent",
            StageStatus.Failed or StageStatus.Aborted => "Err",
            StageStatus.Skipped => "Warn",
            _ => "Accent",
        });
        UpdateStepCount();
    }

    /// <summary>
    /// Replays a status snapshot in its own order. Running goes through StageBegin, Pending is
    /// ignored, and every other status goes through StageEnd.
    /// </summary>
    public void SyncStages(IReadOnlyList<(string Id, StageStatus Status, string Note)> snapshot)
    {
        foreach (var (id, status, note) in snapshot)
            if (status is StageStatus.Running) StageBegin(id, note);
            else if (status is not StageStatus.Pending) StageEnd(id, status, note);
    }
    /// <summary>
    /// Running and Pending rows are not counted as done. For example, 2 passed and 1 failed out of
    /// 7 shows 3 / 7.
    /// </summary>
    private void UpdateStepCount()
    {
        var done = Stages.Count(s => s.State is "Passed" or "Failed" or "Skipped");
        TxtStep.Text = $"{done} / {Stages.Count}";
    }
    public enum BandKind
    {
        Ok,
        Warn,
        Stop,
    }
    /// <summary>
    /// Stop and any other value use the error colours. The pulse dot uses the full accent for Ok,
    /// but the same colour as the text for the other kinds.
    /// </summary>
    public void SetBand(string text, BandKind kind)
    {
        text = Plain(text);
        TxtBand.Text = text;
        var (bg, acc) = kind switch
        {
            BandKind.Ok => ("AccentSoft", "AccentDim"),
            BandKind.Warn => ("WarnSoft", "Warn"),
            _ => ("ErrSoft", "Err"),
        };
        Band.Background = (Brush)FindResource(bg);
        TxtBand.Foreground = (Brush)FindResource(acc);
        Pulse.Fill = (Brush)FindResource(kind is BandKind.Ok ? "Accent" : acc);
    }

    private void FoldCharts() => SetChartsFolded(ChartBody.Visibility == Visibility.Visible);
    /// <summary>
    /// Folding collapses the body, drops the minimum height and sets the row to Auto so only the
    /// header stays. Unfolding forces ApplyRowSplit, because the Auto height would otherwise not be
    /// changed back to star. The fold button stays disabled while the chart popout exists.
    /// </summary>
    private void SetChartsFolded(bool folded)
    {
        ChartBody.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
        RowCharts.MinHeight = folded ? 0 : 120;
        if (folded) RowCharts.Height = GridLength.Auto;
        else ApplyRowSplit(force: true);

        var poppedOut = _chartWin is not null;
        BtnChartFold.IsEnabled = !poppedOut;
        BtnChartFold.Content = folded ? "펼치기" : "접기";
    }

    /// <summary>
    /// Does nothing while the charts are folded. The column count comes from the list width.
    /// RowSplit gets that count only when every visible tab fits in one row, and 0 otherwise. For
    /// example, 3 visible tabs with 4 columns pass 4, while 6 visible tabs with 4 columns pass 0.
    /// Heights are assigned only when they change or when forced.
    /// </summary>
    private void ApplyRowSplit(bool force = false)
    {
        if (ChartBody.Visibility != Visibility.Visible) return;

        var cols = TalveLor.App.Controls.ChartColumns.For(ListCharts.ActualWidth);
        var visible = ChartTabs.Count(t => t.Shown == Visibility.Visible);
        var (top, charts) = TalveLor.App.Controls.ChartColumns.RowSplit(visible <= cols ? cols : 0);

        if (force || !RowTop.Height.IsStar || RowTop.Height.Value != top)
            RowTop.Height = new(top, GridUnitType.Star);
        if (force || !RowCharts.Height.IsStar || RowCharts.Height.Value != charts)
            RowCharts.Height = new(charts, GridUnitType.Star);
    }

    /// <summary>
    /// Called when a row's Pinned flag changes. Unpinning removes the tab if there is one, and
    /// pinning an already pinned key does nothing. The chart scale comes from the unit. For
    /// example, W gives 300 and an unknown unit gives 100. The new tab stays hidden until
    /// UpdateSensors pushes a value into it.
    /// </summary>
    private void TogglePin(SensorRow row)
    {
        if (!row.Pinned)
        {
            if (_pinned.Remove(row.Key, out var t)) ChartTabs.Remove(t);
            return;
        }
        if (_pinned.ContainsKey(row.Key)) return;

        var max = row.Unit switch
        {
            "°C" => 100, "%" => 100, "W" => 300, "MHz" => 6000,
            "RPM" => 3000, "V" => 15, _ => 100,
        };
        var c = new LiveChart { Unit = row.Unit, MaxValue = max, Ticks = 2 };
        var color = TalveLor.App.Controls.ChartPalette.Primary;
        var s = new ChartSeries(row.Name, color, TalveLor.App.Controls.ChartPalette.Fill(color));
        c.Series.Add(s);
        var tab = new ChartTab
        {
            Key = "pin:" + row.Key,
            Title = row.Name,            // 핀 고정된 센서는 탭 머리 이름이 곧 센서 이름이다
            Heading = row.Name,
            Chart = c,
        };

        var stat = new SeriesStat { Brush = new SolidColorBrush(color), Label = row.Name, Unit = row.Unit };
        stat.Bind(s);
        tab.Stats.Add(stat);

        // The dictionary uses the raw row key, because that is what UpdateSensors looks up. The
        // tab keeps the "pin:" form.
        _pinned[row.Key] = tab;
        ChartTabs.Add(tab);
    }
    /// <summary>
    /// Adds the five fixed tabs. Their keys must match the cases in PushChart, and the order of
    /// their series must match the order of the Push arguments there. Each series gets one stat
    /// line in the same order.
    /// </summary>
    private void BuildTabs()
    {
        if (ChartTabs.Count > 0) return;   // 다시 불려도 이중으로 붙이지 않는다

        ChartTabs.Add(new()
        {
            Key = "temp", Title = "온도", Heading = "온도 추이",
            Chart = MakeChart("°C", 100, [
                ("CPU", CTeal, true), ("그래픽카드", CBlue, false),
                ("메모리", CCoral, false), ("전원부", CGray, false)]),
        });
        ChartTabs.Add(new()
        {
            Key = "load", Title = "부하", Heading = "코어 부하 추이",
            Chart = MakeChart("%", 100, [
                ("전체 평균", CTeal, true), ("가장 높은 코어", CDeep, false), ("가장 낮은 코어", CGray, false)]),
        });
        ChartTabs.Add(new()
        {
            Key = "power", Title = "전력", Heading = "소비 전력 추이",
            Chart = MakeChart("W", 100, [
                ("CPU", CCoral, true), ("그래픽카드", CBlue, false)]),
        });
        ChartTabs.Add(new()
        {
            Key = "clock", Title = "클럭", Heading = "CPU 클럭 추이",
            Chart = MakeChart("MHz", 5000, [
                ("CPU", CTeal, true)]),
        });
        ChartTabs.Add(new()
        {
            Key = "fan", Title = "회전수", Heading = "팬·펌프 회전수 추이",
            Chart = MakeChart("RPM", 2000, [
                ("CPU 쿨러", CTeal, false), ("수냉 펌프", CDeep, false),
                ("그래픽카드", CBlue, false), ("칩셋", CGray, false)]),
        });

        foreach (var t in ChartTabs)
        {
            foreach (var s in t.Chart.Series)
            {
                var st = new SeriesStat { Brush = new SolidColorBrush(s.Color), Label = s.Label, Unit = t.Chart.Unit };
                st.Bind(s);
                t.Stats.Add(st);
            }
        }
        ListCharts.ItemsSource = ChartTabs;
    }
    /// <summary>
    /// Pushes one sample into every tab and then refreshes it. This takes mem before vrm to match
    /// the temperature series order, unlike UpdateGauges, which takes vrm before mem. A pinned
    /// tab's key matches no case, so it only gets a Refresh here.
    /// </summary>
    private void PushChart(float? cpu, float? gpu, float? mem, float? vrm, Live live)
    {
        BuildTabs();
        // Starts the span clock on the first sample only.
        _chartFrom = _chartFrom == DateTime.MinValue ? DateTime.Now : _chartFrom;
        foreach (var t in ChartTabs)
        {
            switch (t.Key)
            {
                case "temp": t.Chart.Push(cpu, gpu, mem, vrm); break;
                case "load": t.Chart.Push(live.LoadAvg, live.LoadMax, live.LoadMin); break;
                case "power": t.Chart.Push(live.CpuW, live.GpuW); break;
                case "clock": t.Chart.Push(live.CpuMhz); break;
                case "fan": t.Chart.Push(live.CpuFan, live.Pump, live.GpuFan, live.ChipsetFan); break;
            }
            t.Refresh();
        }

        var span = DateTime.Now - _chartFrom;
        // Shows the time since the first sample. The format rounds, so 90 s shows as 최근 2분 and 45
        // s as 최근 45초.
        TxtChartSpan.Text = span.TotalMinutes >= 1 ? $"최근 {span.TotalMinutes:0}분" : $"최근 {span.TotalSeconds:0}초";
    }
    /// <summary>
    /// Null or empty loads hide the core card. Cells are rebuilt, named #0, #1 and so on, only when
    /// the core count changes. A core counts as busy at 50 % or more, the same threshold CoreCell
    /// uses for its colour. For example, loads 90, 10, 60 and 50 give 지금 3 / 4.
    /// </summary>
    private void UpdateCores(Live live)
    {
        var loads = live.CoreLoads;
        if (loads is null or { Count: <= 0 })
        {
            CardCores.Visibility = Visibility.Collapsed;
            return;
        }
        if (Cores.Count != loads.Count)
        {
            Cores.Clear();
            for (int i = 0; i < loads.Count; i++) Cores.Add(new() { Name = $"#{i}" });
            ListCores.ItemsSource = Cores;
        }
        for (int i = 0; i < loads.Count; i++) Cores[i].Feed(loads[i]);

        var busy = loads.Count(p => p >= 50);
        CardCores.Visibility = Visibility.Visible;
        TxtCoreBusy.Text = $"지금 {busy} / {loads.Count} · 최대 {live.MaxBusyAtOnce}";

        TxtCoreNote.Text =
            "단계마다 미는 코어가 다릅니다 — 지금 낮은 코어가 있다고 고장이 아닙니다. " +
            "「최대」는 검사 내내 동시에 일한 코어 수입니다.";
    }

    /// <summary>
    /// A missing Live becomes an empty one, so the load, power, clock and fan charts get gaps and
    /// the core card hides. The gauges are skipped until Begin has added all five.
    /// </summary>
    public void UpdateGauges(float? cpu, float? gpu, float? vrm, float? mem = null, float? gpuMem = null, Live? live = null)
    {
        live ??= new();
        PushChart(cpu, gpu, mem, vrm, live);
        UpdateCores(live);

        if (_gauges.Count < 5) return;
        ShowGauge(_gauges[0], cpu);
        ShowGauge(_gauges[1], gpu);
        ShowGauge(_gauges[2], vrm);
        ShowGauge(_gauges[3], mem);
        ShowGauge(_gauges[4], gpuMem);
    }
    /// <summary>
    /// The bar shows headroom below the limit, not the temperature. Headroom is floored at 0, and
    /// the ratio is headroom over limit times 2.2, clamped to 1. For example, at limit 95 and 70 °C
    /// the headroom is 25, the ratio is about 0.58 and the width about 168, drawn in Ok. At 90 °C
    /// the headroom is 5 and the width about 34, drawn in Warn. Any headroom of 43 or more fills
    /// the bar.
    /// </summary>
    private void ShowGauge(Gauge g, float? now)
    {
        if (now is not float v)
        {
            g.Value = "측정 불가";
            g.BarWidth = 0;
            g.Fill = (Brush)FindResource("Line2");
            return;
        }

        var headroom = Math.Max(0, g.Limit - v);
        var ratio = Math.Clamp(headroom / g.Limit * 2.2, 0, 1);
        g.Value = $"{v:0}°C  (감시선까지 {headroom:0}°C)";
        g.BarWidth = 290 * ratio;
        g.Fill = (Brush)FindResource(headroom < 8 ? "Warn" : "Ok");
    }

    // ---- 타이밍 ----
    private void UpdateClock()
    {
        // Runs every second. The elapsed time is wall time since startedAt and is shown even
        // before a plan exists.
        var now = DateTime.Now;
        var elapsed = now - _startedAt;
        TxtElapsed.Text = Mmss(elapsed);

        if (_plan is null || _clock is null) return;

        // The plan estimates the time left from the finished stages, the current one and how long
        // it has run. An overrun replaces the countdown with warning text.
        var remain = _plan.Remaining(_clock.Done, _clock.Current, _clock.CurrentElapsed(now));
        TxtLeft.Text = remain.Overrun ? "예상 초과" : Mmss(remain.Remaining);
        TxtLeft.Foreground = (Brush)FindResource(remain.Overrun ? "Warn" : "Ink2");

        PaintTicks(now);
    }
    /// <summary>
    /// Done phases fill completely, the running phase fills by elapsed over planned span, and the
    /// rest stay empty. For example, 30 s into a 120 s phase fills a quarter of its track. A zero
    /// span shows half full. A track not yet laid out is skipped until a later tick.
    /// </summary>
    private void PaintTicks(DateTime now)
    {
        if (_plan is null || _clock is null) return;

        foreach (var t in _ticks)
        {
            var w = t.Track.ActualWidth;
            if (w <= 0) continue;

            double ratio;
            if (_clock.Done.ContainsKey(t.Id)) ratio = 1;
            else if (_clock.Current == t.Id)
            {
                var span = _plan.SpanOf(t.Id).TotalSeconds;
                ratio = span > 0 ? Math.Clamp(_clock.CurrentElapsed(now).TotalSeconds / span, 0, 1) : .5;
            }
            else ratio = 0;

            t.Fill.Width = w * ratio;
        }

        // Empty when no phase matches the current id.
        var p = _plan.Phases.FirstOrDefault(x => x.Id == _clock.Current);
        TxtNow.Text = p is null ? "" : "지금 하는 일 — " + p.Title;
    }
    /// <summary>
    /// Minutes are total minutes and do not wrap at the hour, so 1 h 5 min 7 s shows as 65:07. A
    /// negative span shows as 00:00.
    /// </summary>
    private static string Mmss(TimeSpan t) => $"{(int)Math.Max(0, t.TotalMinutes):00}:{Math.Max(0, t.Seconds):00}";

    /// <summary>
    /// A null or empty string is returned unchanged, without calling LogText.Plain.
    /// </summary>
    internal static string Plain(string s) => string.IsNullOrEmpty(s) ? s : LogText.Plain(s);

    /// <summary>
    /// Sets the filter on the collection's default view, which is what ListLog shows since its
    /// source is Log. A null filter shows every line.
    /// </summary>
    private void FilterLog(bool problemsOnly)
    {
        CollectionViewSource.GetDefaultView(Log).Filter = problemsOnly
            ? o => o is LogLine line && line.IsProblem
            : null;
    }

    /// <summary>
    /// GPU load rows are keyed by hardware and name, so two graphics cards with the same sensor
    /// names get separate rows. Board rows are keyed by name alone. Each row is created once and
    /// fed on every call. The board name comes from the first board reading. Once shown, neither
    /// card is hidden here.
    /// </summary>
    private void FillSideCards(IReadOnlyList<SensorReading> all)
    {
        var gpuLoads = all.Where(x => x.HardwareKind == HardwareKind.Gpu && x.Kind == SensorKind.Load && x.Value.HasValue).ToList();
        if (gpuLoads.Count > 0)
        {
            foreach (var r in gpuLoads)
            {
                var key = "gpuload/" + r.Hardware + "/" + r.Name;
                if (!_sideBy.TryGetValue(key, out var row))
                {
                    row = new() { Key = key, Name = r.Name, Unit = "%" };
                    _sideBy[key] = row;
                    GpuLoads.Add(row);
                }
                row.Feed(r.Value);
                // For example, 73 % gives 0.73 × 168, about 123.
                row.BarWidth = Math.Clamp(r.Value.GetValueOrDefault() / 100d, 0, 1) * GpuBarWidth;
            }
            CardGpuLoad.Visibility = Visibility.Visible;
        }

        var board = all.Where(x => x.HardwareKind == HardwareKind.Motherboard && x.Value.HasValue
            && x.Kind is SensorKind.Temperature or SensorKind.Voltage or SensorKind.Fan).ToList();
        if (board.Count > 0)
        {
            TxtBoardName.Text = board[0].Hardware;
            foreach (var r in board)
            {
                var key = "board/" + r.Name;
                if (!_sideBy.TryGetValue(key, out var row))
                {
                    row = new()
                    {
                        Key = key,
                        Name = r.Name,
                        Unit = r.Kind switch
                        {
                            SensorKind.Temperature => "°C",
                            SensorKind.Voltage => "V",
                            _ => "RPM",
                        },
                    };
                    _sideBy[key] = row;
                    BoardRows.Add(row);
                }
                row.Feed(r.Value);
            }
            CardBoard.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// A null or blank name hides the row.
    /// </summary>
    public void SetBoardVote(string? sensorName)
    {
        if (string.IsNullOrWhiteSpace(sensorName))
        {
            RowBoardVote.Visibility = Visibility.Collapsed;
            return;
        }
        TxtBoardVote.Text = "「" + sensorName + "」이 전원부로 보입니다 (추정 — CPU 전력을 따라 오르내립니다). " +
                            "이 보드는 센서 이름을 알려 주지 않아 이름으로는 가릴 수 없습니다.";
        RowBoardVote.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Sensor rows are keyed by hardware kind, hardware and name, and Other readings are skipped. A
    /// new row subscribes to its own Pinned changes, so ticking it creates or removes a chart tab.
    /// After each Feed, a pinned row's latest value goes into its tab. The lists are bound to their
    /// collections on the first call only.
    /// </summary>
    public void UpdateSensors(IReadOnlyList<SensorReading> all)
    {
        FillSideCards(all);
        if (ListGpuLoad.ItemsSource is null) ListGpuLoad.ItemsSource = GpuLoads;
        if (ListBoard.ItemsSource is null) ListBoard.ItemsSource = BoardRows;

        foreach (var r in all)
        {
            if (r.Kind == SensorKind.Other) continue;

            var key = r.HardwareKind + "/" + r.Hardware + "/" + r.Name;
            if (!_sensorBy.TryGetValue(key, out var row))
            {
                row = new() { Key = key, Name = r.Hardware + " · " + r.Name, Unit = r.Unit };
                _sensorBy[key] = row;
                Sensors.Add(row);
                row.PropertyChanged += (o, e) =>
                {
                    if (e.PropertyName == nameof(SensorRow.Pinned) && o is SensorRow s) TogglePin(s);
                };
            }
            row.Feed(r.Value);

            if (_pinned.TryGetValue(key, out var tab))
            {
                tab.Chart.Push((float?)row.Latest);
                tab.Refresh();
            }
        }

        if (ListSensors.ItemsSource is null) ListSensors.ItemsSource = Sensors;
    }

    /// <summary>
    /// The slot is passed by ref so this method can fill the caller's field. An open window is only
    /// activated. Nothing opens if the origin has no content or the view is not inside a window.
    /// onOpen runs before tiling and showing. The Closed handler compares by reference to find
    /// which field to clear, since a ref parameter cannot be captured in a lambda.
    /// </summary>
    private void Popout(ref PopoutWindow? slot, string title, ContentControl origin, bool dark,
                        Action? onOpen = null, Action? onClose = null)
    {
        if (slot is not null)
        {
            slot.Activate();
            return;
        }
        if (origin.Content is null) return;

        var owner = Window.GetWindow(this);
        if (owner is null) return;

        var w = new PopoutWindow(owner, title, origin, dark);
        slot = w;
        onOpen?.Invoke();
        Tile(w, owner);
        w.Closed += (_, _) =>
        {
            if (_logWin == w) _logWin = null;
            if (_chartWin == w) _chartWin = null;
            if (_sensorWin == w) _sensorWin = null;
            onClose?.Invoke();
        };
        w.Show();
    }

    // 떼어 낸 창들은 작업 영역 아래 절반에 나란히 깐다.
    private void Tile(Window w, Window owner)
    {
        // The new window is already in its slot, so it is included in this list. One window takes
        // the whole lower half of the work area. With more than one, each gets an equal share of
        // the width, in the order log, chart, sensors. For example, two windows on a 1920-wide
        // area are 960 wide each.
        var open = new[] { _logWin, _chartWin, _sensorWin }.Where(x => x is not null).Cast<Window>().ToList();
        var area = SystemParameters.WorkArea;
        var left = area.Left;
        var top = area.Top + area.Height / 2;
        var width = area.Width;
        var height = area.Height / 2;

        w.WindowStartupLocation = WindowStartupLocation.Manual;
        if (open.Count <= 1)
        {
            w.Left = left;
            w.Top = top;
            w.Width = width;
            w.Height = height;
            return;
        }

        var each = width / open.Count;
        for (int i = 0; i < open.Count; i++)
        {
            open[i].WindowStartupLocation = WindowStartupLocation.Manual;
            open[i].Left = left + each * i;
            open[i].Top = top;
            open[i].Width = each;
            open[i].Height = height;
        }
    }

    /// <summary>
    /// Closes each open popout, and the Closed handlers clear the fields. An
    /// InvalidOperationException from one window is swallowed so the others still get closed.
    /// </summary>
    public void CloseDetached()
    {
        foreach (var w in new[] { _logWin, _chartWin, _sensorWin })
        {
            try
            {
                w?.Close();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }

    /// <summary>
    /// Now and Span are computed when read. Refresh only raises change notifications, and Bind must
    /// be called first or both show their empty forms.
    /// </summary>
    public sealed class SeriesStat : INotifyPropertyChanged
    {
        private ChartSeries? _s;
        internal void Bind(ChartSeries s) => _s = s;

        internal void Refresh()
        {
            foreach (var p in new[] { nameof(Now), nameof(Span) })
                PropertyChanged?.Invoke(this, new(p));
        }

        public string Now => _s?.Last is float v ? $"{v:0.#}{Unit}" : "측정 불가";

        /// <summary>
        /// A null value shows as an em dash.
        /// </summary>
        private static string F(float? v) => v is float x ? $"{x:0.#}" : "—";
        /// <summary>
        /// Empty until the series has a maximum. After that it reads, for example, 최저 41 · 최고 78.5
        /// · 평균 60.2.
        /// </summary>
        public string Span => _s is { Max: not null } s
            ? $"최저 {F(s.Min)} · 최고 {F(s.Max)} · 평균 {F(s.Avg)}"
            : "";
        public event PropertyChangedEventHandler? PropertyChanged;
        public Brush Brush { get; init; } = Brushes.Gray;
        public string Label { get; init; } = "";
        public string Unit { get; init; } = "";
    }

    // ---- 실시간 센서 ----
    public sealed class CoreCell : INotifyPropertyChanged
    {
        public string Name { get; init; } = "";

        /// <summary>
        /// A null percentage is stored as -1, which shows a dash and a zero-width bar. The bar
        /// clamps to 0–100 but the text does not. For example, 37.6 shows as 38 % with a width of
        /// about 24. The colour turns busy at 50 % or more.
        /// </summary>
        public void Feed(double? pct)
        {
            _pct = pct ?? -1;
            foreach (var p in new[] { nameof(Value), nameof(BarWidth), nameof(Fill) })
                PropertyChanged?.Invoke(this, new(p));
        }

        public string Value => _pct < 0 ? "—" : $"{_pct:0}%";
        public double BarWidth => _pct < 0 ? 0 : CoreCellWidth * Math.Clamp(_pct, 0, 100) / 100;
        public Brush Fill => new SolidColorBrush(_pct >= 50
            ? TalveLor.App.Controls.ChartPalette.CoreBusy
            : TalveLor.App.Controls.ChartPalette.CoreIdle);

        /// <summary>
        /// Starts at -1 so a cell shows a dash before its first feed.
        /// </summary>
        private double _pct = -1;
        public event PropertyChangedEventHandler? PropertyChanged;
    }
    /// <summary>
    /// Init-only data with no change notification, so changing a shown row means replacing it in
    /// the collection.
    /// </summary>
    public sealed class LegendRow
    {
        public Brush Brush { get; init; } = Brushes.Gray;
        public string Label { get; init; } = "";
        public string Value { get; init; } = "";
        public string Range { get; init; } = "";
    }
}
