/*
 * Shows one of three screens, live watch, sensor view or stutter-cause finding, from a single
 * layout by switching parts of it on and off. Begin sets the mode and clears every collection and
 * chart. Watch and Frames modes wait behind a gate until OpenGate starts the session, while
 * Sensors mode starts one at once. Each MonitorSession sample feeds the charts, the watch-mode
 * log, the sensor list and pinned charts, and in Frames mode the load buffer behind the bottleneck
 * card. In Frames mode a 2-second timer polls FrameWatch for programs and shows a verdict for the
 * picked one; End stops the timers and disposes the watchers, and a new session cannot start while
 * one is held.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using TalveLor.App.Controls;
using TalveLor.Core;
using TalveLor.Core.Monitor;
using TalveLor.Core.Stutter;

namespace TalveLor.App.Views;

/// <summary>
/// 실시간 감시, 센서 보기, 끊김 원인 찾기 — 한 XAML을 켜고/끄기로 나눈 화면.
///
/// 같은 뼈대에서 나온 화면이라 칸 배치를 따로 만들면 서로 어긋난다. 그래서
/// 모드에 따라 누가 보이는지만 정하고 나머지는 그대로 둔다.
/// </summary>
public partial class MonitorView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Watch keeps a log and shows WHEA counts, Sensors only shows readings, and Frames measures
    /// stutter and bottlenecks.
    /// </summary>
    public enum Mode { Watch, Sensors, Frames }

    /// <summary>
    /// Null until StartSession runs; while it is non-null StartSession returns early, and End
    /// disposes it and sets it back to null.
    /// </summary>
    MonitorSession? _session;
    /// <summary>
    /// Set when the session starts; TickClock measures elapsed time from it and SaveCsv uses it in
    /// the default file name.
    /// </summary>
    DateTime _from;
    Mode _mode;
    /// <summary>
    /// The stop button only raises this event; the view never calls End itself, so the subscriber
    /// must do that.
    /// </summary>
    public event Action? StopRequested;

    /// <summary>
    /// Drives TickClock, which redraws the elapsed time once a second.
    /// </summary>
    readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Makes the live label blink by switching its opacity between 1 and 0.3.
    /// </summary>
    readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(900) };

    /// <summary>
    /// When the log reaches this count, OnSample drops the oldest row before adding a new one.
    /// </summary>
    const int MaxSamples = 21600; // 6시간치 (1초마다 한 줄)

    public ObservableCollection<RunView.ChartTab> Charts { get; } = new();
    public ObservableCollection<SensorRow> Sensors { get; } = new();
    /// <summary>
    /// Holds the same SensorRow objects as Sensors, keyed by "hardware/name", so Feed finds a row
    /// without scanning the list.
    /// </summary>
    readonly Dictionary<string, SensorRow> _sensorBy = new();

    /// <summary>
    /// Handed to MonitorSession when it is created; it may be null.
    /// </summary>
    TalveLor.Core.SensorHub? _shared;
    public ObservableCollection<PinnedRow> Pinned { get; } = new();

    /// <summary>
    /// Ties a pinned sensor row to its own small chart; Feed pushes the row's latest value into
    /// Chart on every reading.
    /// </summary>
    public sealed class PinnedRow
    {
        public SensorRow Row { get; init; } = null!;
        public LiveChart Chart { get; init; } = null!;
        public ChartSeries Series { get; init; } = null!;
    }

    // 기록 — 1초마다의 값. 메모리에만 두고 시작 때마다 비운다(모니터 비침습).
    readonly List<(DateTime At, float? Temp, float? Gpu, float? Mem, float? Vrm,
        float? Power, float? GpuPower, float? Clock, float? Load, int Fatal, int Corrected)> _log = new();

    /// <summary>
    /// When false, Begin only lays out the screen: StartSession and StartFrames return without
    /// sampling or measuring.
    /// </summary>
    bool _live = true;

    // ── 끊김 원인 찾기 ─────────────────────────────────────
    public ObservableCollection<FrameRow> Frames { get; } = new();

    /// <summary>
    /// Calls TickFrames every 2 seconds once StartFrames has succeeded.
    /// </summary>
    readonly DispatcherTimer _frameTick = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Label of the program the last verdict was for; it goes into the report payload with that
    /// verdict.
    /// </summary>
    string _lastVerdictOf = "";

    /// <summary>"지켜볼 것" 버튼 한 줄 — Tag 에 PID 를 담는다.</summary>
    public sealed class FrameRow
    {
        public int Pid { get; init; }
        public string Label { get; init; } = "";
        public string Sub { get; init; } = "";
        public string Mark { get; init; } = "";
    }

    public ObservableCollection<BnBar> BnBars { get; } = new();

    /// <summary>병목 진단 막대 한 줄.</summary>
    public sealed class BnBar
    {
        public string Label { get; init; } = "";
        public string Value { get; init; } = "";
        /// <summary>
        /// Pixel width set by AddBnBar: 0 when the value is unknown, otherwise from 3.2 to 160.
        /// </summary>
        public double BarWidth { get; init; }
        public System.Windows.Media.Brush Brush { get; init; } = System.Windows.Media.Brushes.Gray;
    }

    /// <summary>이번 감시에서 모은 부하 표본 — 병목 판정에 쓴다.</summary>
    readonly List<LoadSnapshot> _loads = new();
    const int MinLoadSamples = 8;   // 이보다 적으면 판정하지 않는다
    /// <summary>
    /// PushLoad trims the buffer to the newest entries of this count.
    /// </summary>
    const int MaxLoadSamples = 180; // 오래 재는 동안 메모리가 늘지 않게

    /// <summary>
    /// Null when it was never opened or Open failed; the load snapshots then carry null throttle
    /// flags.
    /// </summary>
    ThrottleWatch? _throttle;
    // 전원 상태 — 마지막으로 읽은 값.
    PowerState? _power;
    /// <summary>
    /// Raw flags from the last trusted throttle read; an untrusted or missing read leaves the
    /// earlier value in place.
    /// </summary>
    uint _lastThrottleFlags;

    public MonitorView()
    {
        // BuildCharts runs before the list is bound, so the chart tabs are already in place when
        // the list first draws.
        InitializeComponent();
        BuildCharts();
        ListCharts.ItemsSource = Charts;
        ListSensors.ItemsSource = Sensors;
        ListPinned.ItemsSource = Pinned;
        ListFrames.ItemsSource = Frames;
        ListBnBars.ItemsSource = BnBars;

        BtnStop.Click += (_, _) => StopRequested?.Invoke();
        BtnAlertClear.Click += (_, _) => Alert.Visibility = Visibility.Collapsed;
        BtnBegin.Click += (_, _) => OpenGate();
        BtnSave.Click += (_, _) => SaveCsv();
        TxtFilter.TextChanged += (_, _) => RefreshFilter();
        // The filter is set on the default view, the same view RefreshFilter refreshes when the
        // text changes.
        CollectionViewSource.GetDefaultView(Sensors).Filter = o => o is SensorRow r && Matches(r);

        _clock.Tick += (_, _) => TickClock();
        _blink.Tick += (_, _) => TxtLive.Opacity = TxtLive.Opacity > 0.5 ? 0.3 : 1;
        _frameTick.Tick += (_, _) => TickFrames();
        BtnSendStutter.Click += (_, _) =>
        {
            // EndFrames sets _lastVerdict to null, so after measuring ends this button does
            // nothing even though the verdict card stays visible.
            if (_lastVerdict is not null)
                StutterReportRequested?.Invoke(BuildReportPayload(_lastVerdict));
        };
    }

    /// <summary>
    /// An empty or all-space filter matches every row; otherwise it matches a case-insensitive
    /// substring of the sensor name only, not the hardware.
    /// </summary>
    bool Matches(SensorRow r)
    {
        var q = TxtFilter.Text?.Trim();
        return string.IsNullOrEmpty(q) || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    void RefreshFilter()
    {
        CollectionViewSource.GetDefaultView(Sensors).Refresh();
        RefreshSensorCount();
    }

    void RefreshSensorCount()
    {
        // With 40 rows of which 12 match, the text reads "12 / 40개"; when all match it shows just
        // "40개".
        var shown = Sensors.Count(Matches);
        TxtSensorCount.Text = shown == Sensors.Count ? $"{Sensors.Count}개" : $"{shown} / {Sensors.Count}개";
    }

    /// <summary>
    /// Reached only from the gate button, so watch and frame measuring start only after the user
    /// asks.
    /// </summary>
    void OpenGate()
    {
        Gate.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Visible;
        StartSession();
    }

    void BuildCharts()
    {
        // The guard makes a repeated call harmless. OnSample dispatches on the keys temp, load,
        // power and clock, so each Push must list its values in the order the series are added
        // here.
        if (Charts.Count > 0) return;
        Charts.Add(new RunView.ChartTab { Key = "temp", Title = "온도", Heading = "온도",
            Chart = Lane("°C", 100, ("CPU", CTeal, true), ("그래픽카드", CBlue, false),
                           ("메모리", CCoral, false), ("전원부", CGray, false)) });
        Charts.Add(new RunView.ChartTab { Key = "load", Title = "부하", Heading = "코어 부하",
            Chart = Lane("%", 100, ("전체 평균", CTeal, true), ("가장 높은 코어", CDeep, false),
                          ("가장 낮은 코어", CGray, false)) });
        Charts.Add(new RunView.ChartTab { Key = "power", Title = "전력", Heading = "소비 전력",
            Chart = Lane("W", 100, ("CPU", CCoral, true), ("그래픽카드", CBlue, false)) });
        Charts.Add(new RunView.ChartTab { Key = "clock", Title = "클럭", Heading = "CPU 클럭",
            Chart = Lane("MHz", 5000, ("CPU", CTeal, true)) });

        foreach (var t in Charts)
            foreach (var s in t.Chart.Series)
            {
                // Each series gets one stat bound to it, coloured with the series colour and using
                // its chart's unit.
                var stat = new RunView.SeriesStat
                {
                    Brush  = new SolidColorBrush(s.Color),
                    Label  = s.Label,
                    Unit   = t.Chart.Unit
                };
                stat.Bind(s);
                t.Stats.Add(stat);
            }
    }

    static readonly System.Windows.Media.Color CTeal = ChartPalette.Primary;
    static readonly System.Windows.Media.Color CBlue = ChartPalette.Second;
    static readonly System.Windows.Media.Color CCoral = ChartPalette.Coral;
    static readonly System.Windows.Media.Color CGray = ChartPalette.Gray;
    static readonly System.Windows.Media.Color CDeep = ChartPalette.Deep;

    internal static LiveChart Lane(string unit, double max,
        params (string Label, System.Windows.Media.Color Color, bool Fill)[] series)
    {
        // Only series flagged true get a fill: the same colour at alpha 34 of 255. The others get
        // null.
        var c = new LiveChart { Unit = unit, MaxValue = max, Ticks = 2 };
        foreach (var (label, color, fill) in series)
            c.Series.Add(new ChartSeries(label, color, fill
                ? System.Windows.Media.Color.FromArgb(34, color.R, color.G, color.B) : null));
        return c;
    }

    public void Begin(Mode mode = Mode.Watch, SensorHub? sensors = null) => Begin(mode, sensors, live: true);

    /// <summary>
    /// 모드에 맞게 화면을 꾸민다. live 가 false 면 화면만 꾸미고 샘플러는 돌리지 않는다.
    /// </summary>
    internal void Begin(Mode mode, SensorHub? sensors, bool live)
    {
        // Everything below resets state, so calling Begin again replaces the previous screen's
        // rows, pins, log and chart data.
        _mode = mode;
        _shared = sensors;
        _live = live;
        Sensors.Clear();
        _sensorBy.Clear();
        Pinned.Clear();
        _log.Clear();
        foreach (var t in Charts) t.Chart.Clear();
        TxtFilter.Text = "";
        Alert.Visibility = Visibility.Collapsed;

        var watch = mode == Mode.Watch;
        var frames = mode == Mode.Frames;   // 재는 것이 있는 화면이다

        TxtTitle.Text = mode switch
        {
            Mode.Watch => "실시간 감시",
            Mode.Frames => "끊김 원인 찾기",
            _ => "센서 보기",
        };
        TxtSubtitle.Text = mode switch
        {
            Mode.Watch => "부하를 걸지 않습니다 · 판정하지 않습니다 — 지켜보며 이상 신호만 기록합니다",
            Mode.Frames => "게임이나 작업 프로그램이 멈추는 원인을 찾습니다 — 부하를 걸지 않습니다",
            _ => "지금 이 PC 의 센서 값을 그대로 보여 줍니다 — 기록도 판정도 하지 않습니다",
        };
        // Measuring modes end a run and reading mode only closes, so the stop button wording
        // differs.
        BtnStop.Content = (watch || frames) ? "끝내기" : "닫기";
        TxtNotACheck.Text = EditionBrand.WatchNotACheck;
        TxtBottom.Text = watch ? EditionBrand.WatchNotACheckFoot : "값을 보여 주기만 합니다 — 아무것도 기록하지 않습니다.";

        // Charts appear in Watch and Frames modes, the WHEA card only in Watch, and the frame list
        // and bottleneck card only in Frames.
        ListCharts.Visibility = (frames || watch) ? Visibility.Visible : Visibility.Collapsed;
        CardWhea.Visibility   = watch  ? Visibility.Visible : Visibility.Collapsed;
        CardSensors.Visibility = frames ? Visibility.Collapsed : Visibility.Visible;
        CardFrames.Visibility = frames ? Visibility.Visible : Visibility.Collapsed;
        CardVerdict.Visibility = Visibility.Collapsed;
        CardBottleneck.Visibility = frames ? Visibility.Visible : Visibility.Collapsed;
        // The load buffer and bars are cleared here as well, so a new Frames run never judges with
        // samples from an earlier one.
        _loads.Clear();
        BnBars.Clear();
        TxtBnNums.Text = "";
        TxtBnWhat.Text = "아직 재는 중입니다. 잠시 기다려 주십시오.";
        TxtBnNext.Text = "";
        TxtBnTip.Visibility = Visibility.Collapsed;
        Frames.Clear();
        TxtFrameCount.Text = "";
        TxtFrameHint.Text = "게임이나 작업 프로그램을 켜면 목록에 나타납니다.";

        // 재는 화면은 왼쪽 그래프를 넓게 쓰고 오른쪽 칸은 폭을 고정한다.
        ColLeft.Width  = (watch || frames) ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        ColRight.Width = (watch || frames) ? new GridLength(360) : new GridLength(1, GridUnitType.Star);
        ScrollSensors.MaxHeight = (watch || frames) ? 360 : 720;
        TxtElapsed.Visibility = (watch || frames) ? Visibility.Visible : Visibility.Collapsed;
        TxtLive.Text = frames ? "● 재는 중" : watch ? "● 감시 중" : "● 읽는 중";
        BtnSave.Visibility = watch ? Visibility.Visible : Visibility.Collapsed;

        // Measuring modes show the gate and hide the body; the session starts only once OpenGate
        // is pressed.
        if (watch || frames)
        {
            Gate.Visibility = Visibility.Visible;        // "측정 시작" — 누르기 전에는 아무것도 안 잰다
            Body.Visibility = Visibility.Collapsed;
        }
        else
        {
            Gate.Visibility = Visibility.Collapsed;
            Body.Visibility = Visibility.Visible;
            // Sensors mode has no gate, so the session starts at once (unless live is false).
            StartSession();
        }
    }

    void StartSession()
    {
        // Because of this guard, calling Begin again while a session runs does not start a second
        // one; End must run first.
        if (_session is not null || !_live) return;   // 전달용이면 샘플러를 따로 돌리지 않는다
        _from = DateTime.Now;
        _session = new MonitorSession(_shared);
        // Dispatcher.Invoke runs the handler on the UI thread and blocks the raising thread until
        // the handler finishes.
        _session.OnSample += s => Dispatcher.Invoke(() => OnSample(s));
        _session.OnAlert  += a => Dispatcher.Invoke(() => OnAlert(a));
        _session.Start();
        _clock.Start();
        _blink.Start();
        // Frame measuring starts only after the sampler, so PushLoad can read throttle state from
        // the first frame tick on.
        if (_mode == Mode.Frames) StartFrames();
    }

    public void End()
    {
        // Timers stop first, then EndFrames disposes the frame and throttle watchers, and the
        // session is disposed last.
        _clock.Stop();
        _blink.Stop();
        EndFrames();
        _session?.Dispose();
        _session = null;
    }

    void TickClock()
    {
        var e = DateTime.Now - _from;
        // 1 h 5 min 3 s shows as "1:05:03"; 4 min 7 s shows as "04:07".
        TxtElapsed.Text = e.TotalHours >= 1 ? $"{(int)e.TotalHours}:{e.Minutes:00}:{e.Seconds:00}"
                        : $"{e.Minutes:00}:{e.Seconds:00}";
    }

    void OnSample(MonitorSample s)
    {
        // PushLoad runs first and returns at once outside Frames mode.
        PushLoad(s);

        var v = s.Readings;
        foreach (var t in Charts)
            switch (t.Key)
            {
                // Argument order matches the series order set in BuildCharts: CPU, GPU, memory,
                // VRM.
                case "temp":  t.Chart.Push(v.CpuTemp, v.GpuTemp, v.MemoryTemp, v.VrmTemp); break;
                case "load":  t.Chart.Push(s.LoadAvg, s.LoadMax, s.LoadMin); break;
                case "power": t.Chart.Push(v.CpuPower, v.GpuPower); break;
                case "clock": t.Chart.Push(v.CpuClockMhz); break;
            }
        foreach (var t in Charts) t.Refresh();

        if (_mode == Mode.Watch)   // 읽기 전용 화면은 남기지 않는다
        {
            // Removing the oldest row keeps the log at MaxSamples while the newest second is
            // appended.
            if (_log.Count >= MaxSamples) _log.RemoveAt(0);
            _log.Add((s.At, v.CpuTemp, v.GpuTemp, v.MemoryTemp, v.VrmTemp,
                      v.CpuPower, v.GpuPower, v.CpuClockMhz, s.LoadAvg,
                      s.WheaFatalSoFar, s.WheaCorrectedSoFar));
        }

        // These are running totals taken from the sample, not counts made by this view.
        TxtFatal.Text     = s.WheaFatalSoFar.ToString("N0");
        TxtCorrected.Text = s.WheaCorrectedSoFar.ToString("N0");

        foreach (var r in s.Raw) Feed(r);
    }

    void Feed(SensorReading r)
    {
        // Readings with no value or a blank name never create a row.
        if (r.Value is not { } v || string.IsNullOrWhiteSpace(r.Name)) return;

        // 이름만으로 합치지 않는다 — "Core #0"을 가진 하드웨어가 셋이면 합쳐진다.
        var key = r.Hardware + "/" + r.Name;
        // A row is created only once per key, so its PropertyChanged handler is attached only
        // once.
        if (!_sensorBy.TryGetValue(key, out var row))
        {
            row = new SensorRow { Key = key, Name = r.Name, Unit = UnitOf(r.Kind) };
            _sensorBy[key] = row;
            Sensors.Add(row);
            row.PropertyChanged += (s, e) =>
            {
                // Ticking the row's pin checkbox changes Pinned, and this handler adds or removes
                // the pinned chart.
                if (e.PropertyName == nameof(SensorRow.Pinned) && s is SensorRow r) TogglePin(r);
            };
            RefreshSensorCount();
        }
        row.Feed(r.Value);

        // Linear search of the pins; an unpinned row simply gets no chart push.
        var pin = Pinned.FirstOrDefault(p => p.Row == row);
        if (pin is not null)
        {
            pin.Chart.Push((float?)row.Latest);
            pin.Chart.InvalidateVisual();
        }
    }

    void TogglePin(SensorRow row)
    {
        // Unpinning removes the chart if one exists. Pinning a row that is already pinned does
        // nothing. Otherwise a new chart is scaled by unit.
        var existing = Pinned.FirstOrDefault(p => p.Row == row);
        if (!row.Pinned) { if (existing is not null) Pinned.Remove(existing); return; }
        if (existing is not null) return;

        // The scale comes from the unit, for example "W" gives 300 and "MHz" gives 6000; any other
        // unit, including empty, gives 100.
        var max = row.Unit switch { "°C" => 100, "%" => 100, "W" => 300, "MHz" => 6000, "RPM" => 3000, "V" => 15, _ => 100.0 };
        var chart = new LiveChart { Unit = row.Unit, MaxValue = max, Ticks = 2 };
        var series = new ChartSeries(row.Name, CTeal,
            System.Windows.Media.Color.FromArgb(34, CTeal.R, CTeal.G, CTeal.B));
        chart.Series.Add(series);
        Pinned.Add(new PinnedRow { Row = row, Chart = chart, Series = series });
    }

    /// <summary>
    /// Kinds not listed get an empty unit, so a pinned chart for them uses the default scale of
    /// 100.
    /// </summary>
    static string UnitOf(SensorKind k) => k switch
    {
        SensorKind.Temperature => "°C",
        SensorKind.Power => "W",
        SensorKind.Clock => "MHz",
        SensorKind.Fan => "RPM",
        SensorKind.Voltage => "V",
        SensorKind.Load => "%",
        _ => ""
    };

    /// <summary>
    /// Writes up to two decimals, for example 45.678 as "45.68" and 50 as "50"; null becomes an
    /// empty CSV cell.
    /// </summary>
    internal static string F(float? v) => v?.ToString("0.##") ?? "";   // 값이 없으면 빈칸

    /// <summary>
    /// 기록을 CSV 로 저장한다.
    ///
    /// 윈도우 PC 에서 연 사용자가 파일을 열어 볼 수 있도록 BOM을 붙인다.
    /// </summary>
    void SaveCsv()
    {
        // The log is filled only in Watch mode, so other modes always reach this message.
        if (_log.Count == 0)
        {
            System.Windows.MessageBox.Show(Window.GetWindow(this),
                "아직 남길 것이 없습니다. 감시를 시작하면 1초에 한 줄씩 쌓입니다.",
                "기록 저장", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        // A session started at 14:05 gets a file name ending in "-1405.csv".
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "감시 기록 저장",
            Filter = "CSV 파일 (*.csv)|*.csv",
            FileName = $"TalveLor-감시-{_from:yyyyMMdd-HHmm}.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // A cancelled dialog returns without writing anything.
        if (dlg.ShowDialog() != true) return;

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("시각,CPU온도(°C),그래픽온도(°C),메모리온도(°C),전원부온도(°C),"
                        + "CPU전력(W),그래픽전력(W),CPU클럭(MHz),코어부하(%),치명오류(누계),정정오류(누계)");
            // The deconstruction order must match the tuple fields in _log and the header columns
            // above.
            foreach (var (at, t, g, m, v, p, gp, cl, ld, fatal, corr) in _log)
                sb.Append(at.ToString("yyyy-MM-dd HH:mm:ss")).Append(',')
                  .Append(F(t)).Append(',').Append(F(g)).Append(',').Append(F(m)).Append(',').Append(F(v)).Append(',')
                  .Append(F(p)).Append(',').Append(F(gp)).Append(',').Append(F(cl)).Append(',').Append(F(ld)).Append(',')
                  .Append(fatal).Append(',').Append(corr).AppendLine();

            // UTF8Encoding(true) writes the byte order mark ahead of the text.
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            System.Windows.MessageBox.Show(Window.GetWindow(this), $"{_log.Count:N0}줄을 저장했습니다.",
                "기록 저장", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access errors are caught and shown; any other exception propagates.
            System.Windows.MessageBox.Show(Window.GetWindow(this), "저장하지 못했습니다 — " + ex.Message,
                "기록 저장", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    void OnAlert(MonitorAlert a)
    {
        // Only hardware alerts are shown; a later alert overwrites the text of an earlier one.
        if (a.Kind != MonitorAlertKind.Hardware) return;
        TxtAlert.Text = $"하드웨어 오류가 감지됐습니다 ({a.At:HH:mm:ss}) — {a.Message}";
        Alert.Visibility = Visibility.Visible;
    }

    // ── 끊김 원인 찾기 ────────────────────────────────────────────

    /// <summary>진단을 돌리는 화면이 저장까지 이어질 수 있게 — 원시 결과만 돌려준다.</summary>
    public event Action<StutterReportPayload>? StutterReportRequested;

    void StartFrames()
    {
        // When live is false nothing is measured and the hint keeps its default text.
        if (!_live) return;                 // 전달용이면 재지 않는다
        _frames = new FrameWatch();
        if (!_frames.Start())
        {
            // When start fails, the hint gives the start error if FrameWatch can run at all, or
            // asks for administrator rights if it cannot.
            TxtFrameHint.Text = FrameWatch.CanRun()
                ? "지금은 잴 수 없습니다 — " + _frames.StartError
                : "관리자 권한이 필요합니다.";
            _frames.Dispose();
            _frames = null;
            return;
        }
        _throttle = new ThrottleWatch();
        // A throttle watch that fails to open is dropped, and measuring goes on without throttle
        // flags.
        if (!_throttle.Open()) { _throttle.Dispose(); _throttle = null; }   // 못 켜져도 부하 표본은 남는다
        // The frame timer starts only after a successful start, so TickFrames never runs with a
        // failed watcher.
        _frameTick.Start();
    }

    FrameWatch? _frames;
    /// <summary>
    /// 0 or a PID that has gone away makes TickFrames fall back to the first listed program.
    /// </summary>
    int _pickedPid;
    StutterVerdict? _lastVerdict;
    /// <summary>
    /// Stored so ShowBottleneck shows the lower-settings tip only for games.
    /// </summary>
    ProgramKind _lastPickedKind;

    void TickFrames()
    {
        // Ticks after EndFrames, or after a failed start, do nothing.
        if (_frames is null) return;

        var all = _frames.Snapshot();
        TxtFrameCount.Text = all.Count == 0 ? "" : $"{all.Count}개";

        if (all.Count == 0)
        {
            Frames.Clear();
            TxtFrameHint.Text = "게임이나 작업 프로그램을 켜면 목록에 나타납니다.";
            CardVerdict.Visibility = Visibility.Collapsed;
            // The bottleneck card is refreshed even when no program is listed, so samples taken so
            // far still show.
            ShowBottleneck();       // 대상이 사라져도 재던 것은 계속 보여 준다
            return;
        }

        // 자동 선택은 목록의 첫 프로그램이다. 직접 고른 것이 있으면 그대로 둔다.
        var picked = all.Any(p => p.Pid == _pickedPid) ? _pickedPid : all[0].Pid;
        // An auto pick never overwrites _pickedPid, so each tick picks again, and the mark follows
        // whatever program is first.
        var wasAuto = picked != _pickedPid;

        TxtFrameHint.Text = "지켜볼 것을 누르면 바뀝니다.";

        // 매번 새로 만든다 — 2초 주기라서 비용보다 단순함을 택했다.
        Frames.Clear();
        // The rows are rebuilt from scratch on every tick, so the list always matches the latest
        // snapshot.
        foreach (var p in all)
        {
            var kind = ProgramCatalog.KindName(p.Kind);
            // A game at 59.6 fps shows "<kind> · 초당 60장"; with 3 hitches it adds " · 끊김 3회".
            var sub = kind.Length > 0 ? $"{kind} · 초당 {p.Fps:F0}장" : $"초당 {p.Fps:F0}장";
            if (p.Hitches > 0) sub += $" · 끊김 {p.Hitches}회";
            Frames.Add(new FrameRow
            {
                Pid = p.Pid,
                Label = p.Label,
                Sub = sub,
                Mark = p.Pid == picked ? (wasAuto ? "자동 선택" : "선택됨") : "",
            });
        }

        // The verdict comes from FrameWatch's analysis of the picked PID, labelled with that
        // program's name.
        ShowVerdict(_frames.Analyze(picked), all.First(p => p.Pid == picked).Label);
        _lastPickedKind = all.First(p => p.Pid == picked).Kind;
        ShowBottleneck();
    }

    void ShowVerdict(StutterVerdict v, string what)
    {
        // The verdict is stored before any check, so a report uses the newest one even when the
        // card is hidden.
        _lastVerdict = v;
        _lastVerdictOf = what;
        // 읽지 못한 표본은 재지 않은 것과 같다 — 여기서 "깨끗하다"고 말하면 안 된다.
        if (v.Frames == 0) { CardVerdict.Visibility = Visibility.Collapsed; return; }          // 아직 잴 것이 없다

        CardVerdict.Visibility = Visibility.Visible;

        // With frames but no hitches, a clean result is shown and the send button is hidden, so
        // nothing can be reported.
        if (v.Hitches == 0)
        {
            TxtVerdictWhat.Text = "재는 동안 증상이 나타나지 않았습니다.";
            TxtVerdictNext.Text = "증상이 나타나는 시간대에 다시 측정해 보세요.";
            BtnSendStutter.Visibility = Visibility.Collapsed;
            return;
        }

        // A disk verdict of Contended or Capacity replaces the next-step text from the cause;
        // otherwise the cause's own text stays.
        var (title, next) = StutterText.For(v.Cause);
        // 디스크 판정이 붙었으면 고칠 곳이 저장장치일 수 있다 — 다음에 할 일이 틀리지 않게 바꾼다.
        var disk = v.Disk switch
        {
            DiskVerdict.Contended => "동시에 파일을 읽는 프로그램을 줄여 보십시오.",
            DiskVerdict.Capacity  => "그 프로그램을 더 빠른 저장장치로 옮겨 보십시오.",
            _ => next
        };
        next = disk;
        // With 4 hitches, title T and detail D, the text reads "끊김 4회 — T (D)"; a blank detail
        // drops the brackets.
        TxtVerdictWhat.Text = $"끊김 {v.Hitches}회 — {title}" + (string.IsNullOrWhiteSpace(v.Detail) ? "" : " (" + v.Detail + ")");
        TxtVerdictNext.Text = next;
        BtnSendStutter.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Ignores a sender without an int Tag. A valid pick redraws at once instead of waiting up to 2
    /// seconds.
    /// </summary>
    void PickProgram(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is int pid)
        {
            _pickedPid = pid;
            TickFrames();
        }
    }

    /// <summary>
    /// The picked PID goes back to 0 so the next run auto-picks, and the verdict is cleared so the
    /// send button stops working.
    /// </summary>
    void EndFrames()
    {
        _frameTick.Stop();
        _frames?.Dispose();
        _throttle?.Dispose();
        _throttle = null;
        _loads.Clear();              // 다시 잴 때 예전 표본이 섞이지 않게
        BnBars.Clear();
        _frames = null;
        Frames.Clear();
        _pickedPid = 0;
        _lastVerdict = null;
        // 마지막 판정은 끝난 뒤에도 화면에 남겨 둔다.
    }

    /// <summary>
    /// 보고서에 넣을 원시 결과 — 판정, 고른 프로그램 이름, 병목 판정, 부하 중앙값,
    /// 마지막 스로틀 플래그, 배터리 여부. 표본이 모자라면 병목은 판정하지 않는다.
    /// </summary>
    StutterReportPayload BuildReportPayload(StutterVerdict v)
        => new(v, _lastVerdictOf,
               _loads.Count >= MinLoadSamples ? BottleneckRule.Judge(_loads) : Bottleneck.Unknown,
               Med(x => x.GpuLoad), Med(x => x.CpuLoadMax),
               Med(x => x.RamLoad), Med(x => x.DiskLoad),
               _lastThrottleFlags,
               _power is { Known: true } p ? p.OnBattery : null);

    /// <summary>
    /// 이번 주기의 부하를 모은다. 끊김 원인 찾기 모드에서만 쌓는다.
    /// 기록(<c>_log</c>)에는 넣지 않고 진단 전용 버퍼(<c>_loads</c>)에 둔다.
    /// </summary>
    void PushLoad(MonitorSample s)
    {
        // Load samples are taken only in Frames mode, even though every sample passes through
        // here.
        if (_mode != Mode.Frames) return;
        var t = _throttle?.Read();
        var v = s.Readings;
        // The power state is read on every sample, and ShowBottleneck and the report both use this
        // latest reading.
        _power = PowerWatch.Read();
        // Only trusted reads update the stored flags.
        if (t is { Trusted: true }) _lastThrottleFlags = t.Value.RawFlags;
        var battery = _power is { Known: true, OnBattery: true };
        // CPU load falls back to the average core load and the maximum to the CPU load. Thermal
        // and power throttle flags become null on battery or when no trusted read exists.
        _loads.Add(new LoadSnapshot(
            v.GpuLoadPercent,
            v.CpuLoadPercent ?? s.LoadAvg,
            s.LoadMax ?? v.CpuLoadPercent,
            v.RamLoadPercent,
            v.DiskLoadPercent,
            battery ? null : (t is { Trusted: true } tt ? (bool?)tt.Thermal : null),
            battery ? null : (t is { Trusted: true } tp ? (bool?)tp.Power : null)));
        // For example, at 181 entries the oldest one is removed, leaving 180.
        if (_loads.Count > MaxLoadSamples) _loads.RemoveRange(0, _loads.Count - MaxLoadSamples);
    }

    void ShowBottleneck()
    {
        // Outside Frames mode the card is hidden and nothing is judged.
        if (_mode != Mode.Frames) { CardBottleneck.Visibility = Visibility.Collapsed; return; }
        CardBottleneck.Visibility = Visibility.Visible;
        TxtBnNums.Text = _loads.Count == 0 ? "" : $"{_loads.Count}회";

        // Below MinLoadSamples no judgement is made, the tip is hidden and any old bars are
        // removed.
        if (_loads.Count < MinLoadSamples)
        {
            TxtBnWhat.Text = "아직 재는 중입니다. 잠시 기다려 주십시오.";
            TxtBnNext.Text = "";
            TxtBnTip.Visibility = Visibility.Collapsed;
            BnBars.Clear();
            return;
        }

        // BuildReportPayload uses the same rule and sample threshold, so the report agrees with
        // what the card shows.
        var b = BottleneckRule.Judge(_loads);
        var (headline, detail) = BottleneckText.For(b);
        TxtBnWhat.Text = headline;
        TxtBnNext.Text = detail;

        // GPU 부하를 못 읽으면 어느 구성요소인지가 갈리지 않는다 — 다음에 할 일의 뜻이 달라진다.
        if (_loads.All(x => x.GpuLoad is null))
            TxtBnNext.Text = "그래픽카드가 얼마나 일하는지 읽지 못해 정확히 가르지 못합니다. " + detail;

        // 성능이 눌린 원인이 배터리·절전 모드일 수 있으니 힌트를 단다.
        if (_power is { Known: true, OnBattery: true })
        { TxtBnTip.Text = "배터리로 돌고 있어 성능이 눌려 있습니다. 전원을 꽂으면 달라집니다."; TxtBnTip.Visibility = Visibility.Visible; RefreshBnBars(); return; }
        if (_power is { Known: true, PowerSaver: true })
        { TxtBnTip.Text = "절전 모드가 켜져 있습니다. 끄면 더 빨라집니다."; TxtBnTip.Visibility = Visibility.Visible; RefreshBnBars(); return; }
        // The settings tip shows only for a game with a GPU bottleneck.
        var isGame = _lastPickedKind == ProgramKind.Game;
        TxtBnTip.Text = "게임을 더 부드럽게 하려면 화면 설정을 낮추면 됩니다.";
        TxtBnTip.Visibility = isGame && b == Bottleneck.Gpu ? Visibility.Visible : Visibility.Collapsed;
        RefreshBnBars();
    }

    /// <summary>
    /// The last argument is the level at which a bar turns coral: 95 for GPU, 90 for CPU and
    /// memory, 80 for storage.
    /// </summary>
    void RefreshBnBars()
    {
        BnBars.Clear();
        AddBnBar("그래픽카드", Med(x => x.GpuLoad), 95);
        AddBnBar("CPU 최대", Med(x => x.CpuLoadMax), 90);
        AddBnBar("메모리", Med(x => x.RamLoad), 90);
        AddBnBar("저장장치", Med(x => x.DiskLoad), 80);
    }

    /// <summary>
    /// Nulls are skipped and an even count gives the upper middle value, so [10, 20, 30, 40] yields
    /// 30; with no values it returns null.
    /// </summary>
    double? Med(Func<LoadSnapshot, double?> pick)
    {
        var v = _loads.Select(pick).Where(x => x.HasValue).Select(x => x!.Value).ToList();
        if (v.Count == 0) return null;
        v.Sort();
        return v[v.Count / 2];
    }

    void AddBnBar(string label, double? value, double hot)
    {
        var text  = value is null ? "측정 불가" : $"{value.Value:F0}%";
        // The value is clamped to 2–100 and multiplied by 1.6, so 50 gives 80 px, 0 gives 3.2 px
        // and 120 gives 160 px.
        var width = value is null ? 0 : Math.Max(2, Math.Min(100, value.Value)) * 1.6;   // 160px 기준
        // An unknown value draws grey; a known value draws coral at or above the threshold and
        // teal below it.
        var brush = value is null ? new System.Windows.Media.SolidColorBrush(CGray)
            : new System.Windows.Media.SolidColorBrush(value.Value >= hot ? CCoral : CTeal);
        BnBars.Add(new BnBar { Label = label, Value = text, BarWidth = width, Brush = brush });
    }
}
