/*
 * Drives the live inspection screen. Begin sets up stage rows, one proportional bar per planned
 * phase and five temperature gauges, then starts the clock and blink timers. After that, callers
 * push stage changes (StageBegin, StageEnd, SyncStages), temperatures and live values
 * (UpdateGauges), raw sensor lists (UpdateSensors), log lines (Append) and revised plans (Refine),
 * and End stops the timers. The plan and clock stored by Begin are shared with the one-second
 * tick, which repaints elapsed time, remaining time and bar fill from them. The view never stops a
 * run itself: the stop button and a completed three-second ESC hold only raise StopRequested.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using TalveLor.App.Controls;
using TalveLor.Core;
using TalveLor.Core.Persistence;
using TalveLor.Core.Safety;

namespace TalveLor.App.Views;

/// <summary>
/// 검사 실행 화면.
/// </summary>
public partial class RunView : UserControl
{
    /// <summary>
    /// Timer handlers are wired here but no timer starts. Begin starts _tick and _blink, and
    /// HoldBegin starts _hold. BuildTabs runs here so the five default chart cards exist before any
    /// data arrives.
    /// </summary>
    public RunView()
    {
        InitializeComponent();

        ListStages.ItemsSource = Stages;
        ListLog.ItemsSource = Log;
        ListGauges.ItemsSource = _gauges;

        BtnStop.Click += (_, _) => StopRequested?.Invoke();

        BtnChartOut.Click += (_, _) =>
        {
            // Popout stores the window in _chartWin before calling onOpen, so SetChartsFolded sees
            // it as detached and disables the fold button. On close, _chartWin is cleared before
            // onClose runs, so the fold button is enabled again.
            Popout(ref _chartWin, "실시간 계측", ChartHost, dark: false,
                onOpen: () => { TxtChartOut.Visibility = Visibility.Visible; SetChartsFolded(true); },
                onClose: () => { TxtChartOut.Visibility = Visibility.Collapsed; SetChartsFolded(false); });
        };
        BtnChartFold.Click += (_, _) => FoldCharts();
        BtnLogOut.Click += (_, _) => Popout(ref _logWin, "작업 기록", LogFullHost, dark: true);
        // Clicking the one-line log strip opens the same log window as the button. If that window
        // is already open, Popout only activates it.
        LogStrip.MouseLeftButtonUp += (_, _) => Popout(ref _logWin, "작업 기록", LogFullHost, dark: true);
        BtnSensors.Click += (_, _) => Popout(ref _sensorWin, "세부 센서", SensorHostSpare, dark: false);

        _tick.Tick += (_, _) => UpdateClock();
        _hold.Tick += (_, _) => HoldTick();
        BuildTabs();
        // Every 900 ms the pulse toggles between full and quarter opacity, and the live label
        // copies its value so both blink together.
        _blink.Tick += (_, _) =>
        {
            Pulse.Opacity = Pulse.Opacity > 0.5 ? 0.25 : 1.0;
            TxtLive.Opacity = Pulse.Opacity;
        };
    }

    /// <summary>
    /// Raised by the stop button and by HoldTick when the hold completes. Subscribers do the actual
    /// stopping.
    /// </summary>
    public event Action? StopRequested;

    public enum BandKind
    {
        Ok,
        Warn,
        Stop,
    }

    // ── 추정 막대 ─────────────────────────────────────────────────────────────

    /// <summary>단계 하나의 막대 칸이 받는 최소 비율(초).</summary>
    private const double MinTickWidth = 3;

    /// <summary>지금 있는 막대 칸 수.</summary>
    public int TickCount => _ticks.Count;

    // ── ESC 길게 누르기 ───────────────────────────────────────────────────────
    // ESC를 누르고 있는 동안 막이 뜨고 막대가 차오른다.
    // 3초를 누르고 있으면 검사를 중단한다.

    /// <summary>중단까지 누르고 있어야 하는 시간.</summary>
    public static readonly System.TimeSpan AbortHold = System.TimeSpan.FromSeconds(3);

    /// <summary>
    /// Ticks every 50 ms, so the hold bar repaints about twenty times a second while ESC is held.
    /// </summary>
    private readonly DispatcherTimer _hold = new() { Interval = System.TimeSpan.FromMilliseconds(50) };
    /// <summary>
    /// Start of the current hold. HoldBegin sets it, and HoldTick measures against it.
    /// </summary>
    private DateTime _holdSince;

    /// <summary>ESC를 누르고 있기 시작한 순간 — 막이 뜨고 막대가 차오르기 시작한다.</summary>
    public void HoldBegin()
    {
        // Repeated calls while the hold timer is already running are ignored, so the start time is
        // not reset and the bar keeps filling.
        if (_hold.IsEnabled) return;
        _holdSince = DateTime.Now;
        PanelHold.Visibility = Visibility.Visible;
        BarHold.Width = 0;
        _hold.Start();
    }

    /// <summary>ESC를 떼었다 — 막을 거두고 검사로 돌아간다.</summary>
    public void HoldCancel()
    {
        _hold.Stop();
        PanelHold.Visibility = Visibility.Collapsed;
        BarHold.Width = 0;
    }

    /// <summary>
    /// Progress is the time held divided by AbortHold, clamped to 0..1. For example, 1.5 s held
    /// gives a ratio of 0.5, so on a 420-wide panel the bar is (420 − 20) × 0.5 = 200 wide and the
    /// text counts down "1.5초".
    /// </summary>
    private void HoldTick()
    {
        var held = DateTime.Now - _holdSince;
        var ratio = Math.Clamp(held.TotalSeconds / AbortHold.TotalSeconds, 0, 1);
        BarHold.Width = Math.Max(0, PanelHold.ActualWidth - 20) * ratio;
        var left = Math.Max(0, (AbortHold - held).TotalSeconds);
        TxtHold.Text = left > 0 ? $"ESC 를 계속 누르세요 — {left:0.0}초 뒤 중단" : "중단합니다";

        // HoldCancel stops the timer before the event fires, so one completed hold raises
        // StopRequested only once.
        if (ratio < 1) return;
        HoldCancel();
        StopRequested?.Invoke();
    }

    public ObservableCollection<SensorRow> Sensors { get; } = new();
    /// <summary>
    /// One row per sensor, keyed by hardware kind, hardware name and sensor name, so repeated
    /// UpdateSensors calls update existing rows instead of adding duplicates.
    /// </summary>
    private readonly Dictionary<string, SensorRow> _sensorBy = new();
    public ObservableCollection<StageRow> Stages { get; } = new();
    public ObservableCollection<LogLine> Log { get; } = new();
    /// <summary>
    /// One entry per plan phase, in phase order. BuildTicks rebuilds the list whenever the plan is
    /// set or refined.
    /// </summary>
    private readonly List<Tick> _ticks = new();

    /// <summary>
    /// Drives UpdateClock once a second while a run is active.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = System.TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _blink = new() { Interval = System.TimeSpan.FromMilliseconds(900) };
    private DateTime _startedAt;
    /// <summary>
    /// Plan and clock are null until Begin. UpdateClock and PaintTicks return early while either is
    /// missing.
    /// </summary>
    private RunTimePlan? _plan;
    private RunClock? _clock;

    /// <summary>실시간 계측 카드의 집합. 기본 5개(온도·부하·전력·클럭·회전수)로 시작하고,
    /// 센서 카드의 고정 표시로 하나씩 덧붙는다.</summary>
    public ObservableCollection<ChartTab> ChartTabs { get; } = new();
    /// <summary>
    /// MinValue marks that no sample has been charted yet. The first PushChart replaces it with the
    /// current time.
    /// </summary>
    private DateTime _chartFrom = DateTime.MinValue;

    /// <summary>센서 카드에서 고정해 계측 차트에 덧붙인 탭 — 센서 키별.</summary>
    private readonly Dictionary<string, ChartTab> _pinned = new();

    public ObservableCollection<CoreCell> Cores { get; } = new();
    public ObservableCollection<LegendRow> Legend { get; } = new();
    public ObservableCollection<SensorRow> GpuLoads { get; } = new();
    public ObservableCollection<SensorRow> BoardRows { get; } = new();

    private static readonly Color CTeal = Color.FromRgb(0x0E, 0x8A, 0x7E);
    private static readonly Color CBlue = Color.FromRgb(0x4C, 0x6E, 0xF5);
    private static readonly Color CCoral = Color.FromRgb(0xE0, 0x61, 0x2F);
    private static readonly Color CGray = Color.FromRgb(0x8A, 0x84, 0x7C);
    private static readonly Color CDeep = Color.FromRgb(0x0B, 0x6F, 0x66);

    /// <summary>
    /// A _pct of −1 means "no value". All three display properties test for it.
    /// </summary>
    public sealed class CoreCell : System.ComponentModel.INotifyPropertyChanged
    {
        public string Name { get; init; } = "";
        private double _pct = -1;

        /// <summary>입력은 0~100 퍼센트다. 값이 없으면 빈 칸으로 보인다.</summary>
        public void Feed(double? pct)
        {
            // A null load is stored as −1, so the cell shows "—" with an empty bar.
            _pct = pct ?? -1;
            NotifyAll();
        }

        /// <summary>
        /// Value, BarWidth and Fill all derive from _pct, so they are announced together after each
        /// Feed.
        /// </summary>
        private void NotifyAll()
        {
            foreach (var n in new[] { nameof(Value), nameof(BarWidth), nameof(Fill) })
                PropertyChanged?.Invoke(this, new(n));
        }

        /// <summary>
        /// The percentage is rounded to a whole number, so 37.6 shows as "38%".
        /// </summary>
        public string Value => _pct < 0 ? "—" : $"{_pct:0}%";

        /// <summary>막대 폭 — 100%일 때 90.</summary>
        public double BarWidth => _pct < 0 ? 0 : 90 * Math.Clamp(_pct, 0, 100) / 100;

        /// <summary>50% 이상이면 강조한다.</summary>
        public System.Windows.Media.Brush Fill => _pct >= 50
            ? new SolidColorBrush(Color.FromRgb(0x0E, 0x8A, 0x7E))
            : new SolidColorBrush(Color.FromRgb(0xC3, 0xD9, 0xD6));

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Init-only rows with no change notification. Changing a value means replacing the row.
    /// </summary>
    public sealed class LegendRow
    {
        public Brush Brush { get; init; } = Brushes.Gray;
        public string Label { get; init; } = "";
        public string Value { get; init; } = "";
        public string Range { get; init; } = "";
    }

    /// <summary>계측 차트 카드 하나. 아무 값도 찍히지 않은 카드는 보이지 않는다.</summary>
    public sealed class ChartTab : System.ComponentModel.INotifyPropertyChanged
    {
        public string Key { get; init; } = "";
        public string Title { get; init; } = "";
        public string Heading { get; init; } = "";
        public LiveChart Chart { get; init; } = null!;
        public ObservableCollection<SeriesStat> Stats { get; } = new();

        /// <summary>카드 머리에 적는 현재값의 계열 자리.</summary>
        public int HeadIndex { get; init; }
        /// <summary>
        /// Reads the last point of the series at HeadIndex, which defaults to the first series. A
        /// missing series or missing value gives "측정 불가". A last value of 71.24 with unit "°C"
        /// reads "71.2°C".
        /// </summary>
        public string HeadValue
        {
            get
            {
                var last = Chart.Series.ElementAtOrDefault(HeadIndex)?.Last;
                return last is { } v ? $"{v:0.#}{Chart.Unit}" : "측정 불가";
            }
        }

        /// <summary>계열이 하나라도 찍혔는지 — 한 번 찍히면 그 뒤로는 계속 보인다.</summary>
        private bool _everHadValue;
        /// <summary>
        /// Bound to the card's visibility, so a card stays collapsed until one of its series
        /// receives a real value.
        /// </summary>
        public Visibility Shown => _everHadValue ? Visibility.Visible : Visibility.Collapsed;

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Shown is raised only on the first transition to having a value. HeadValue and every stat
        /// line are refreshed on each call.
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
    }

    /// <summary>차트 카드의 계열 이름·지금값·최저·최고·평균 한 줄.</summary>
    public sealed class SeriesStat : System.ComponentModel.INotifyPropertyChanged
    {
        public Brush Brush { get; init; } = Brushes.Gray;
        public string Label { get; init; } = "";
        public string Unit { get; init; } = "";
        /// <summary>
        /// Null until Bind is called. Until then Now reads "측정 불가" and Span is empty.
        /// </summary>
        private ChartSeries? _s;

        internal void Bind(ChartSeries s) => _s = s;
        internal void Refresh()
        {
            foreach (var n in new[] { nameof(Now), nameof(Span) })
                PropertyChanged?.Invoke(this, new(n));
        }

        public string Now => _s?.Last is { } v ? $"{v:0.#}{Unit}" : "측정 불가";
        /// <summary>
        /// Span is empty until the series has a maximum. Each of min, max and average falls back to
        /// "—" through F when it is null.
        /// </summary>
        public string Span => _s?.Max is null ? "" : $"최저 {F(_s.Min)} · 최고 {F(_s.Max)} · 평균 {F(_s.Avg)}";
        private string F(float? v) => v is { } x ? $"{x:0.#}{Unit}" : "—";

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>한 번의 계측에서 온도 외에 함께 들어오는 값.</summary>
    public sealed record Live(
        float? CpuW = null,
        float? GpuW = null,
        float? CpuMhz = null,
        float? CpuFan = null,
        float? Pump = null,
        float? GpuFan = null,
        float? ChipsetFan = null,
        IReadOnlyList<double>? CoreLoads = null,
        int MaxBusyAtOnce = 0)
    {
        /// <summary>
        /// A null load list becomes an empty one, so the three aggregates return null rather than
        /// calling Average, Max or Min on an empty sequence, which would throw. For loads 20, 80
        /// and 50, LoadAvg is 50, LoadMax 80 and LoadMin 20.
        /// </summary>
        private IReadOnlyList<double> Loads => CoreLoads ?? Array.Empty<double>();

        public float? LoadAvg => Loads.Count > 0 ? (float?)Loads.Average() : null;
        public float? LoadMax => Loads.Count > 0 ? (float?)Loads.Max() : null;
        public float? LoadMin => Loads.Count > 0 ? (float?)Loads.Min() : null;
    }

    /// <summary>
    /// Begin fills this with five gauges in a fixed order: CPU, GPU, power stage, RAM, GPU memory.
    /// UpdateGauges and Refine address them by position.
    /// </summary>
    private readonly ObservableCollection<Gauge> _gauges = new();
    /// <summary>
    /// Side-card rows, keyed with a "gpuload/" or "board/" prefix. This keeps them apart from the
    /// main sensor rows in _sensorBy.
    /// </summary>
    private readonly Dictionary<string, SensorRow> _sideBy = new();

    /// <summary>
    /// Stores the plan, clock and start time before starting the timers, so the first tick already
    /// has everything it reads. Stage rows and gauges are rebuilt from scratch, which clears any
    /// earlier run.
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
            Stages.Add(new StageRow { Id = s.Id, Title = Plain(s.Title) });

        BuildTicks(plan);

        _gauges.Clear();
        _gauges.Add(new Gauge { Name = "CPU 온도", Limit = 95 });
        _gauges.Add(new Gauge { Name = "그래픽카드 온도", Limit = 90 });
        _gauges.Add(new Gauge { Name = "전원부 온도", Limit = 100 });
        _gauges.Add(new Gauge { Name = "램 온도", Limit = 85, Important = true });
        _gauges.Add(new Gauge { Name = "그래픽 메모리 온도", Limit = 95 });

        SetBand("정상 진행 중", BandKind.Ok);
        UpdateStepCount();
        _tick.Start();
        _blink.Start();
    }

    /// <summary>
    /// Each phase gets a star-weighted grid column proportional to its expected seconds, with a
    /// floor of MinTickWidth. For phases of 60 s, 1 s and 120 s, the weights are 60, 3 and 120, so
    /// the one-second phase still gets 3/183 of the bar. Every column but the last has a 3-unit
    /// right gap.
    /// </summary>
    private void BuildTicks(RunTimePlan plan)
    {
        TickBar.ColumnDefinitions.Clear();
        TickBar.Children.Clear();
        _ticks.Clear();

        var line = (Brush)FindResource("Line");
        var accent = (Brush)FindResource("Accent");
        for (var i = 0; i < plan.Phases.Count; i++)
        {
            var phase = plan.Phases[i];
            var weight = Math.Max(MinTickWidth, phase.Span.TotalSeconds);
            TickBar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(weight, GridUnitType.Star) });

            var fill = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = accent,
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 0,
            };
            var track = new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = line,
                Margin = new Thickness(0, 0, i == plan.Phases.Count - 1 ? 0 : 3, 0),
                Child = fill,
                ToolTip = phase.Title + " · 예상 " + RunTimePlan.Human(phase.Span),
            };
            Grid.SetColumn(track, i);
            TickBar.Children.Add(track);
            // The Tick keeps the phase Id so StageEnd and PaintTicks can match it against stage
            // ids and the clock's current and done ids.
            _ticks.Add(new Tick { Id = phase.Id, Track = track, Fill = fill });
        }
    }

    /// <summary>
    /// Same as the two-argument overload without a CPU name, so the CPU gauge limit is left as it
    /// is.
    /// </summary>
    public void Refine(RunTimePlan plan) => Refine(plan, null);

    /// <summary>실측으로 다시 잡은 계획을 반영하고, CPU 이름을 알면 CPU 감시선을 그 칩의 한계로 바꾼다.</summary>
    public void Refine(RunTimePlan plan, string? cpuName)
    {
        // Rebuilding the ticks restarts every fill at zero width. The next one-second PaintTicks
        // restores widths from the clock.
        _plan = plan;
        TxtBudget.Text = Mmss(plan.Total);
        TxtEstimateLabel.Text = plan.AnyMeasured ? "전체 예상 (이 PC 실측)" : "전체 예상";
        BuildTicks(plan);

        if (cpuName is null) return;
        if (CpuThermal.EstimateTjmax(cpuName) is not { } tjmax) return;
        if (_gauges.Count == 0) return;
        // The gauge is replaced in the observable collection, which signals a replace to the bound
        // list. It keeps its name and gets the estimated limit. The next UpdateGauges fills its
        // value against that limit.
        _gauges[0] = new Gauge { Name = _gauges[0].Name, Limit = tjmax };
    }

    /// <summary>
    /// Stops only the clock and blink timers and leaves the pulse and live label fully opaque.
    /// </summary>
    public void End()
    {
        _tick.Stop();
        _blink.Stop();
        Pulse.Opacity = 1;
        TxtLive.Opacity = 1;
    }

    /// <summary>
    /// An unknown id is ignored. The note is replaced only when a non-blank description is given,
    /// otherwise the row keeps its previous note.
    /// </summary>
    public void StageBegin(string id, string? what = null)
    {
        var row = Stages.FirstOrDefault(s => s.Id == id);
        if (row is null) return;
        row.State = "Running";
        if (!string.IsNullOrWhiteSpace(what)) row.Note = Plain(what);
        UpdateStepCount();
    }

    public void StageEnd(string id, StageStatus status, string? note)
    {
        var index = Stages.ToList().FindIndex(s => s.Id == id);
        if (index < 0) return;

        // Aborted stages are shown as Failed, and any status not listed falls back to Pending.
        Stages[index].State = status switch
        {
            StageStatus.Passed => "Passed",
            StageStatus.Failed => "Failed",
            StageStatus.Aborted => "Failed",
            StageStatus.Skipped => "Skipped",
            _ => "Pending",
        };
        Stages[index].Note = Plain(note ?? "");

        // Stages without a matching plan phase have no tick, so only the row changes for them.
        var tick = _ticks.FirstOrDefault(t => t.Id == id);
        if (tick is not null)
        {
            tick.Fill.Background = (Brush)FindResource(status switch
            {
                StageStatus.Passed => "Accent",
                StageStatus.Failed or StageStatus.Aborted => "Err",
                StageStatus.Skipped => "Warn",
                _ => "Accent",
            });
        }
        UpdateStepCount();
    }

    /// <summary>
    /// Replays a status snapshot through the same paths as live events. Running entries go to
    /// StageBegin, Pending entries are left untouched, and everything else goes to StageEnd.
    /// </summary>
    public void SyncStages(IReadOnlyList<(string Id, StageStatus Status, string? Note)> snapshot)
    {
        foreach (var (id, status, note) in snapshot)
        {
            if (status == StageStatus.Running) StageBegin(id, note);
            else if (status != StageStatus.Pending) StageEnd(id, status, note);
        }
    }

    private void UpdateStepCount()
    {
        // Only finished states count, and Running and Pending do not. With 3 passed, 1 skipped and
        // 4 pending out of 8, it shows "4 / 8".
        var done = Stages.Count(s => s.State is "Passed" or "Failed" or "Skipped");
        TxtStep.Text = $"{done} / {Stages.Count}";
    }

    /// <summary>
    /// Any kind other than Ok and Warn uses the error colours. For Ok the pulse uses the full
    /// accent colour instead of the dimmer text colour.
    /// </summary>
    public void SetBand(string text, BandKind kind)
    {
        text = Plain(text);
        TxtBand.Text = text;
        var (back, fore) = kind switch
        {
            BandKind.Ok => ("AccentSoft", "AccentDim"),
            BandKind.Warn => ("WarnSoft", "Warn"),
            _ => ("ErrSoft", "Err"),
        };
        Band.Background = (Brush)FindResource(back);
        TxtBand.Foreground = (Brush)FindResource(fore);
        Pulse.Fill = (Brush)FindResource(kind == BandKind.Ok ? "Accent" : fore);
    }

    /// <summary>
    /// Folds when the body is visible and unfolds when it is collapsed.
    /// </summary>
    private void FoldCharts() => SetChartsFolded(ChartBody.Visibility == Visibility.Visible);

    /// <summary>접으면 카드 머리만 남는다. 차트를 창으로 띄운 동안에는 접기 단추를 쓸 수 없다.</summary>
    private void SetChartsFolded(bool folded)
    {
        ChartBody.Visibility = folded ? Visibility.Collapsed : Visibility.Visible;
        // When folded, the row shrinks to Auto and drops its 230 minimum, so only the card headers
        // stay. When unfolded, it takes a 5-star share again.
        RowCharts.Height = folded ? GridLength.Auto : new GridLength(5, GridUnitType.Star);
        RowCharts.MinHeight = folded ? 0 : 230;
        var detached = _chartWin is not null;
        BtnChartFold.IsEnabled = !detached;
        BtnChartFold.Content = folded ? "펼치기" : "접기";
    }

    /// <summary>
    /// Runs whenever a sensor row's Pinned flag changes. Unpinning removes that sensor's tab, and
    /// pinning an already-pinned sensor does nothing. The tab is stored under the sensor key, but
    /// its own Key gets a "pin:" prefix, so PushChart's switch never feeds it.
    /// </summary>
    private void TogglePin(SensorRow row)
    {
        if (!row.Pinned)
        {
            if (_pinned.Remove(row.Key, out var old)) ChartTabs.Remove(old);
            return;
        }
        if (_pinned.ContainsKey(row.Key)) return;

        // The scale ceiling is chosen from the unit. For example, a "W" sensor gets a 300 W chart,
        // and an unrecognised unit gets 100.
        var max = row.Unit switch
        {
            "°C" => 100d,
            "%" => 100d,
            "W" => 300d,
            "MHz" => 6000d,
            "RPM" => 3000d,
            "V" => 15d,
            _ => 100d,
        };
        var chart = new LiveChart { Unit = row.Unit, MaxValue = max, Ticks = 2 };
        var color = Color.FromRgb(0x0E, 0x8A, 0x7E);
        var series = new ChartSeries(row.Name, color, Color.FromArgb(0x22, color.R, color.G, color.B));
        chart.Series.Add(series);

        var tab = new ChartTab { Key = "pin:" + row.Key, Title = row.Name, Heading = row.Name, Chart = chart };
        var stat = new SeriesStat { Brush = new SolidColorBrush(color), Label = row.Name, Unit = row.Unit };
        stat.Bind(series);
        tab.Stats.Add(stat);

        _pinned[row.Key] = tab;
        ChartTabs.Add(tab);
    }

    /// <summary>
    /// The Count check makes this safe to call from both the constructor and every PushChart. The
    /// default cards are built only once.
    /// </summary>
    private void BuildTabs()
    {
        if (ChartTabs.Count > 0) return;

        ChartTabs.Add(new ChartTab
        {
            Key = "temp", Title = "온도", Heading = "온도 추이",
            Chart = MakeChart("°C", 100, new (string, Color, bool)[]
            {
                ("CPU", CTeal, true), ("그래픽카드", CBlue, false), ("메모리", CCoral, false), ("전원부", CGray, false),
            }),
        });
        ChartTabs.Add(new ChartTab
        {
            Key = "load", Title = "부하", Heading = "코어 부하 추이",
            Chart = MakeChart("%", 100, new (string, Color, bool)[]
            {
                ("전체 평균", CTeal, true), ("가장 높은 코어", CDeep, false), ("가장 낮은 코어", CGray, false),
            }),
        });
        ChartTabs.Add(new ChartTab
        {
            Key = "power", Title = "전력", Heading = "소비 전력 추이",
            Chart = MakeChart("W", 100, new (string, Color, bool)[]
            {
                ("CPU", CCoral, true), ("그래픽카드", CBlue, false),
            }),
        });
        ChartTabs.Add(new ChartTab
        {
            Key = "clock", Title = "클럭", Heading = "CPU 클럭 추이",
            Chart = MakeChart("MHz", 5000, new (string, Color, bool)[]
            {
                ("CPU", CTeal, true),
            }),
        });
        ChartTabs.Add(new ChartTab
        {
            Key = "fan", Title = "회전수", Heading = "팬·펌프 회전수 추이",
            Chart = MakeChart("RPM", 2000, new (string, Color, bool)[]
            {
                ("CPU 쿨러", CTeal, false), ("수냉 펌프", CDeep, false), ("그래픽카드", CBlue, false), ("칩셋", CGray, false),
            }),
        });

        // One stat line per series, bound to that series, so each card lists current, min, max and
        // average per line. Pinned tabs added later build their own single stat in TogglePin.
        foreach (var tab in ChartTabs)
        {
            foreach (var s in tab.Chart.Series)
            {
                var stat = new SeriesStat { Brush = new SolidColorBrush(s.Color), Label = s.Label, Unit = tab.Chart.Unit };
                stat.Bind(s);
                tab.Stats.Add(stat);
            }
        }
        ListCharts.ItemsSource = ChartTabs;
    }

    /// <summary>단위·눈금 상한과 계열(이름·색·채움 여부)로 차트 하나를 만든다.</summary>
    internal static LiveChart MakeChart(string unit, double max, (string Label, Color Color, bool Filled)[] series)
    {
        // Every chart gets two ticks. The caller's max sets the vertical ceiling.
        var chart = new LiveChart { Unit = unit, MaxValue = max, Ticks = 2 };
        foreach (var (label, color, filled) in series)
        {
            // Filled series use their own colour at alpha 0x22 as the area fill. Unfilled series
            // pass no fill colour.
            chart.Series.Add(new ChartSeries(label, color,
                filled ? Color.FromArgb(0x22, color.R, color.G, color.B) : (Color?)null));
        }
        return chart;
    }

    /// <summary>
    /// Each default card receives one sample per call. The value order in each array matches the
    /// series order given in BuildTabs. Pinned tabs match no case, so they get no sample here but
    /// are still refreshed.
    /// </summary>
    private void PushChart(float? cpu, float? gpu, float? mem, float? vrm, Live live)
    {
        BuildTabs();
        // The first charted sample sets the start of the span shown in the header.
        if (_chartFrom == DateTime.MinValue) _chartFrom = DateTime.Now;

        foreach (var tab in ChartTabs)
        {
            switch (tab.Key)
            {
                case "temp":
                    tab.Chart.Push(new[] { cpu, gpu, mem, vrm });
                    break;
                case "load":
                    tab.Chart.Push(new[] { live.LoadAvg, live.LoadMax, live.LoadMin });
                    break;
                case "power":
                    tab.Chart.Push(new[] { live.CpuW, live.GpuW });
                    break;
                case "clock":
                    tab.Chart.Push(new[] { live.CpuMhz });
                    break;
                case "fan":
                    tab.Chart.Push(new[] { live.CpuFan, live.Pump, live.GpuFan, live.ChipsetFan });
                    break;
            }
            tab.Refresh();
        }

        var span = DateTime.Now - _chartFrom;
        // Minutes are shown from one minute on. For example, 95 s gives 1.58 minutes, which
        // formats as "최근 2분", and 45 s gives "최근 45초".
        TxtChartSpan.Text = span.TotalMinutes >= 1 ? $"최근 {span.TotalMinutes:0}분" : $"최근 {span.TotalSeconds:0}초";
    }

    /// <summary>
    /// Without per-core loads, the core card is hidden and the existing cells are left alone.
    /// </summary>
    private void UpdateCores(Live live)
    {
        var loads = live.CoreLoads;
        if (loads is null || loads.Count <= 0)
        {
            CardCores.Visibility = Visibility.Collapsed;
            return;
        }

        // Cells are rebuilt only when the core count changes, so a steady core count keeps the
        // same cell objects and feeds them in place.
        if (Cores.Count != loads.Count)
        {
            Cores.Clear();
            for (var i = 0; i < loads.Count; i++)
                Cores.Add(new CoreCell { Name = $"#{i}" });
            ListCores.ItemsSource = Cores;
        }
        for (var i = 0; i < loads.Count; i++)
            Cores[i].Feed(loads[i]);

        // Uses the same 50 % threshold as CoreCell's highlight, so the busy count equals the
        // number of highlighted cells.
        var busy = loads.Count(p => p >= 50);
        CardCores.Visibility = Visibility.Visible;
        TxtCoreBusy.Text = $"지금 {busy} / {loads.Count} · 최대 {live.MaxBusyAtOnce}";
        TxtCoreNote.Text = "단계마다 미는 코어가 다릅니다 — 지금 낮은 코어가 있다고 고장이 아닙니다. 「최대」는 검사 내내 동시에 일한 코어 수입니다.";
    }

    /// <summary>
    /// Charts and cores are updated even before Begin. The gauges need the five entries Begin
    /// creates and are skipped until then.
    /// </summary>
    public void UpdateGauges(float? cpu, float? gpu, float? vrm, float? mem = null, float? gpuMem = null, Live? live = null)
    {
        live ??= new Live();
        PushChart(cpu, gpu, mem, vrm, live);
        UpdateCores(live);
        if (_gauges.Count < 5) return;

        ShowGauge(_gauges[0], cpu);
        ShowGauge(_gauges[1], gpu);
        ShowGauge(_gauges[2], vrm);
        ShowGauge(_gauges[3], mem);
        ShowGauge(_gauges[4], gpuMem);
    }

    /// <summary>게이지 하나에 지금 온도와 감시선까지 남은 여유를 적는다. 막대는 여유가 줄수록 짧아진다.</summary>
    private void ShowGauge(Gauge g, float? now)
    {
        // A missing reading shows "측정 불가" with an empty bar in the "Line2" colour.
        if (now is not { } value)
        {
            g.Value = "측정 불가";
            g.BarWidth = 0;
            g.Fill = (Brush)FindResource("Line2");
            return;
        }

        // The bar shows the remaining headroom, scaled by 2.2. With a limit of 95 and a reading of
        // 80, the margin is 15 and the ratio 15 / 95 × 2.2 ≈ 0.35, about 101 of 290 wide, in Ok
        // colour. At 90 the margin is 5, under 8, so it turns Warn. Any margin at least about 45 %
        // of the limit fills the bar. A reading above the limit gives zero.
        var margin = Math.Max(0, g.Limit - value);
        var ratio = Math.Clamp(margin / g.Limit * 2.2, 0, 1);
        g.Value = $"{value:0}°C  (감시선까지 {margin:0}°C)";
        g.BarWidth = 290 * ratio;
        g.Fill = (Brush)FindResource(margin < 8 ? "Warn" : "Ok");
    }

    /// <summary>
    /// Elapsed time comes from the start time alone. The remaining time comes from the plan, given
    /// the clock's finished phases, current phase and time spent in it. An overrun shows "예상 초과" in
    /// the warning colour.
    /// </summary>
    private void UpdateClock()
    {
        var now = DateTime.Now;
        TxtElapsed.Text = Mmss(now - _startedAt);
        if (_plan is null || _clock is null) return;

        var forecast = _plan.Remaining(_clock.Done, _clock.Current, _clock.CurrentElapsed(now));
        TxtLeft.Text = forecast.Overrun ? "예상 초과" : Mmss(forecast.Remaining);
        TxtLeft.Foreground = (Brush)FindResource(forecast.Overrun ? "Warn" : "Ink2");
        PaintTicks(now);
    }

    /// <summary>
    /// Tracks with no width yet (not laid out) are skipped. Finished phases fill completely, the
    /// current phase fills by elapsed over expected seconds, and the rest stay empty. For example,
    /// 30 s into a 120 s phase fills a quarter, and a phase with no expected span shows half.
    /// </summary>
    private void PaintTicks(DateTime now)
    {
        if (_plan is null || _clock is null) return;

        foreach (var tick in _ticks)
        {
            var width = tick.Track.ActualWidth;
            if (width <= 0) continue;

            double ratio;
            if (_clock.Done.ContainsKey(tick.Id))
            {
                ratio = 1;
            }
            else if (_clock.Current == tick.Id)
            {
                var span = _plan.SpanOf(tick.Id).TotalSeconds;
                ratio = span > 0 ? Math.Clamp(_clock.CurrentElapsed(now).TotalSeconds / span, 0, 1) : 0.5;
            }
            else
            {
                ratio = 0;
            }
            tick.Fill.Width = width * ratio;
        }

        // Shows the current phase title, or clears the line when no phase is running or its id is
        // not in the plan.
        var id = _clock.Current;
        var phase = id is null ? null : _plan.Phases.FirstOrDefault(p => p.Id == id);
        TxtNow.Text = phase is null ? "" : "지금 하는 일 — " + phase.Title;
    }

    /// <summary>
    /// Minutes are total minutes, not capped at 59. For example, 75 min 5 s gives "75:05". Negative
    /// spans clamp to "00:00".
    /// </summary>
    private static string Mmss(System.TimeSpan t) =>
        $"{(int)Math.Max(0, t.TotalMinutes):00}:{Math.Max(0, t.Seconds):00}";

    /// <summary>꺾쇠 태그를 걷어낸 글자만 남긴다.</summary>
    internal static string Plain(string s)
    {
        // Strings without '<' are returned unchanged. Otherwise everything from a '<' through the
        // next '>' is dropped. For example, "<b>CPU</b> 90" becomes "CPU 90". A '<' with no
        // closing '>' drops the rest of the string.
        if (string.IsNullOrEmpty(s) || s.IndexOf('<') < 0) return s;

        var sb = new StringBuilder(s.Length);
        var inTag = false;
        foreach (var ch in s)
        {
            if (ch == '<') inTag = true;
            else if (ch == '>') inTag = false;
            else if (!inTag) sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Level and tag are padded to 5 and 9 characters so the fields line up from line to line.
    /// Levels that are not listed get the dim colour.
    /// </summary>
    public void Append(string level, string tag, string message)
    {
        var line = new LogLine
        {
            Time = DateTime.Now.ToString("HH:mm:ss"),
            Level = level.PadRight(5),
            Tag = tag.PadRight(9),
            Message = Plain(message),
        };
        line.LevelBrush = (Brush)FindResource(level switch
        {
            "OK" => "TermOk",
            "WARN" => "TermWarn",
            "SKIP" => "TermDim",
            "ABORT" => "TermErr",
            "GUARD" => "TermGuard",
            _ => "TermDim",
        });
        Log.Add(line);

        while (Log.Count > MaxLogLines) Log.RemoveAt(0);
        LogScroll.ScrollToEnd();

        // The one-line strip mirrors the newest entry with the same padded fields.
        var last = Log[Log.Count - 1];
        TxtLast.Text = $"{last.Time}  {last.Level} {last.Tag} {last.Message}";
    }

    /// <summary>
    /// GPU load rows are keyed by hardware and sensor name. The bar is 168 wide at 100 %, so 42 %
    /// gives about 70.6. Each card turns visible once matching readings appear, and this method
    /// never hides it again.
    /// </summary>
    private void FillSideCards(IReadOnlyList<SensorReading> all)
    {
        var gpuLoads = all
            .Where(x => x.HardwareKind == HardwareKind.Gpu && x.Kind == SensorKind.Load && x.Value.HasValue)
            .ToList();
        if (gpuLoads.Count > 0)
        {
            foreach (var r in gpuLoads)
            {
                var key = "gpuload/" + r.Hardware + "/" + r.Name;
                if (!_sideBy.TryGetValue(key, out var row))
                {
                    row = new SensorRow { Key = key, Name = r.Name, Unit = "%" };
                    _sideBy[key] = row;
                    GpuLoads.Add(row);
                }
                row.Feed(r.Value);
                row.BarWidth = Math.Clamp(r.Value.GetValueOrDefault() / 100d, 0, 1) * 168;
            }
            CardGpuLoad.Visibility = Visibility.Visible;
        }

        // Board readings keep only temperature, voltage and fan sensors with a value. The card
        // title uses the first reading's hardware name, and the row keys omit the hardware name.
        var board = all
            .Where(x => x.HardwareKind == HardwareKind.Motherboard && x.Value.HasValue
                && x.Kind is SensorKind.Temperature or SensorKind.Voltage or SensorKind.Fan)
            .ToList();
        if (board.Count > 0)
        {
            TxtBoardName.Text = board[0].Hardware;
            foreach (var r in board)
            {
                var key = "board/" + r.Name;
                if (!_sideBy.TryGetValue(key, out var row))
                {
                    row = new SensorRow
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
    /// A blank name hides the guess row. Otherwise the row names the sensor picked as the power
    /// stage.
    /// </summary>
    public void SetBoardVote(string? sensorName)
    {
        if (string.IsNullOrWhiteSpace(sensorName))
        {
            RowBoardVote.Visibility = Visibility.Collapsed;
            return;
        }
        TxtBoardVote.Text = "「" + sensorName + "」이 전원부로 보입니다 (추정 — CPU 전력을 따라 오르내립니다). 이 보드는 센서 이름을 알려 주지 않아 이름으로는 가릴 수 없습니다.";
        RowBoardVote.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Side cards are filled first, then each non-Other reading updates or creates its row in the
    /// main list. New rows subscribe to their own Pinned changes so pinning a row adds or removes
    /// its chart tab.
    /// </summary>
    public void UpdateSensors(IReadOnlyList<SensorReading> all)
    {
        FillSideCards(all);
        if (ListGpuLoad.ItemsSource == null) ListGpuLoad.ItemsSource = GpuLoads;
        if (ListBoard.ItemsSource == null) ListBoard.ItemsSource = BoardRows;

        foreach (var r in all)
        {
            if (r.Kind == SensorKind.Other) continue;

            var key = r.HardwareKind + "/" + r.Hardware + "/" + r.Name;
            if (!_sensorBy.TryGetValue(key, out var row))
            {
                row = new SensorRow { Key = key, Name = r.Hardware + " · " + r.Name, Unit = r.Unit };
                _sensorBy[key] = row;
                Sensors.Add(row);
                row.PropertyChanged += (o, e) =>
                {
                    if (e.PropertyName == nameof(SensorRow.Pinned) && o is SensorRow pinned)
                        TogglePin(pinned);
                };
            }
            row.Feed(r.Value);

            // _pinned is keyed by the same sensor key, so a pinned sensor's tab gets this reading
            // as one new chart sample.
            if (_pinned.TryGetValue(key, out var tab))
            {
                tab.Chart.Push(new float?[] { (float?)row.Latest });
                tab.Refresh();
            }
        }

        if (ListSensors.ItemsSource == null) ListSensors.ItemsSource = Sensors;
    }

    /// <summary>
    /// Upper bound for Append's trimming.
    /// </summary>
    private const int MaxLogLines = 400;

    /// <summary>따로 띄운 창.</summary>
    private PopoutWindow? _logWin, _chartWin, _sensorWin;

    /// <summary>
    /// Each slot holds at most one window, and a second request only activates it. Nothing opens
    /// when there is no owner window or the content to move is empty. The slot is set before onOpen
    /// and Tile, so both see the new window as open. The Closed handler clears the matching slot by
    /// reference, then runs onClose.
    /// </summary>
    private void Popout(ref PopoutWindow? slot, string title, ContentControl origin, bool dark,
        System.Action? onOpen = null, System.Action? onClose = null)
    {
        if (slot is not null)
        {
            slot.Activate();
            return;
        }
        var owner = Window.GetWindow(this);
        if (owner is null || origin.Content is null) return;

        var w = new PopoutWindow(owner, title, origin, dark);
        slot = w;
        onOpen?.Invoke();
        Tile(w, owner);
        w.Closed += (_, _) =>
        {
            if (ReferenceEquals(_logWin, w)) _logWin = null;
            if (ReferenceEquals(_chartWin, w)) _chartWin = null;
            if (ReferenceEquals(_sensorWin, w)) _sensorWin = null;
            onClose?.Invoke();
        };
        w.Show();
    }

    /// <summary>띄운 창 수만큼 작업 영역 아래쪽 절반에 가로로 나란히 깐다.</summary>
    private void Tile(Window w, Window owner)
    {
        // The list includes the window just opened, because its slot is already set. With three
        // windows on a 1920-wide work area, each is 640 wide at x offsets 0, 640 and 1280, all in
        // the lower half.
        var open = new[] { _logWin, _chartWin, _sensorWin }.Where(x => x is not null).Cast<Window>().ToList();
        var area = SystemParameters.WorkArea;
        var left = area.Left;
        var top = area.Top + area.Height / 2;
        var width = area.Width;
        var height = area.Height / 2;

        w.WindowStartupLocation = WindowStartupLocation.Manual;
        if (open.Count <= 1)
        {
            w.Left = left; w.Top = top; w.Width = width; w.Height = height;
            return;
        }
        var each = width / open.Count;
        for (var i = 0; i < open.Count; i++)
        {
            open[i].WindowStartupLocation = WindowStartupLocation.Manual;
            open[i].Left = left + each * i;
            open[i].Top = top;
            open[i].Width = each;
            open[i].Height = height;
        }
    }

    /// <summary>띄운 창을 모두 닫는다.</summary>
    public void CloseDetached()
    {
        // An InvalidOperationException from Close is swallowed so the remaining windows still get
        // closed. Each Closed handler clears its own slot.
        foreach (var w in new[] { _logWin, _chartWin, _sensorWin })
        {
            try { w?.Close(); } catch (System.InvalidOperationException) { }
        }
    }
}
