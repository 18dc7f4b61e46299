/*
 * Shows live hardware readings from a MonitorSession without loading the machine, in one of two
 * layouts chosen by Begin. In Watch mode a notice panel must be dismissed through OpenGate before
 * StartSession opens the session; Sensors mode opens it at once. Samples and alerts from the
 * session are marshalled to the UI thread. OnSample pushes fixed series into four charts, appends
 * to a capped history in Watch mode, and feeds raw readings into a keyed sensor list whose rows
 * can be pinned to their own small charts. End stops the timers and disposes the session, and
 * SaveCsv writes the history only when the user asks.
 */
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
using Microsoft.Win32;

namespace TalveLor.App.Views;

/// <summary>가볍게 감시. 부하를 걸지 않고, 점수도 매기지 않는다.
/// 그저 지금 이 PC 가 어떻게 돌아가는지 보여 주고, 사용자가 그만 볼 때까지 곁에 둔다.</summary>
public partial class MonitorView : UserControl
{
    // ── 실시간 차트 ────────────────────────────────────────
    // 이 클래스는 부하를 걸지 않는다. 점수도 매기지 않는다.
    public ObservableCollection<RunView.ChartTab> Charts { get; } = new();

    /// <summary>
    /// The mode picks the layout, whether the notice panel comes first, and whether OnSample adds
    /// history rows.
    /// </summary>
    public enum Mode { Watch, Sensors }

    /// 이 PC 의 센서 — 체크를 하지 않을 때도 쌓이고 있다 ("센서 보기"에서 연다).
    public ObservableCollection<SensorRow> Sensors { get; } = new();
    /// <summary>
    /// Keyed by "hardware/name" so each sensor gets exactly one row; it is filled and cleared
    /// together with Sensors.
    /// </summary>
    private readonly Dictionary<string, SensorRow> _sensorBy = new();

    /// <summary>두어 개만 뽑아 크게 그리는 차트 — 여러 센서를 한꺼번에 보여 준다.</summary>
    public ObservableCollection<PinnedRow> Pinned { get; } = new();

    // ── CSV 로 남길 이력 ───────────────────────────────────
    // 최고·최저가 아니라 한 줄 한 줄이다.
    // 21,600줄(1초 간격이면 6시간)을 넘으면 오래된 줄부터 버린다.
    private const int MaxSamples = 21600;
    /// <summary>
    /// Field order matches the CSV header in SaveCsv; Fatal and Corrected hold the session's
    /// running totals at that sample, not per-sample counts.
    /// </summary>
    private readonly List<(DateTime At, float? Cpu, float? Gpu, float? Mem, float? Vrm, float? Pw, float? Gpw, float? Mhz, float? Load, int Fatal, int Corrected)> _log = new();

    /// <summary>
    /// Null whenever no session is open; StartSession checks it, and End nulls it so a later
    /// StartSession can open a new one.
    /// </summary>
    private MonitorSession _session;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _blink = new() { Interval = TimeSpan.FromMilliseconds(900) };
    private DateTime _from;
    private Mode _mode;
    private bool _live = true;             // false 면 세션을 열지 않는다
    /// <summary>
    /// Handed straight to the MonitorSession constructor; the public Begin overload passes null
    /// when no hub is given.
    /// </summary>
    private SensorHub _shared;

    /// <summary>
    /// The stop button only raises this event; the view never calls End itself, so closing the
    /// session is left to the handler.
    /// </summary>
    public event Action StopRequested;

    public MonitorView()
    {
        InitializeComponent();
        BuildCharts();
        ListCharts.ItemsSource = Charts;
        ListSensors.ItemsSource = Sensors;
        ListPinned.ItemsSource = Pinned;

        BtnStop.Click += (_, _) => StopRequested?.Invoke();
        BtnAlertClear.Click += (_, _) => Alert.Visibility = Visibility.Collapsed;
        BtnBegin.Click += (_, _) => OpenGate();
        BtnSave.Click += (_, _) => SaveCsv();
        TxtFilter.TextChanged += (_, _) => RefreshFilter();
        // The filter predicate is not re-run when the text changes, which is why RefreshFilter
        // calls Refresh on the same default view.
        CollectionViewSource.GetDefaultView(Sensors).Filter = o => o is SensorRow r && Matches(r);
        _clock.Tick += (_, _) => TickClock();
        // Any opacity above 0.5 becomes 0.3 and anything else becomes 1.0, so the live marker
        // flips every 900 ms.
        _blink.Tick += (_, _) => TxtLive.Opacity = TxtLive.Opacity > 0.5 ? 0.3 : 1.0;
    }

    /// 이름에 필터 글자가 들어 있으면 보인다 (대소문자 무시).
    private bool Matches(SensorRow r)
    {
        string q = TxtFilter.Text?.Trim();
        // An empty or whitespace-only filter shows every row; otherwise "cpu" matches a name such
        // as "CPU Package".
        return string.IsNullOrEmpty(q) || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase);
    }

    private void RefreshFilter()
    {
        CollectionViewSource.GetDefaultView(Sensors).Refresh();
        RefreshSensorCount();
    }

    /// 보이는 것과 있는 것을 같이 보여 준다 — "54개"만으로는 그 54개가 전체일 수도, 2,000개 중 일치일 수도 있다.
    private void RefreshSensorCount()
    {
        // Rescans every row, and runs on each filter change and on each newly added sensor.
        int shown = Sensors.Count(Matches);
        // With 2000 rows and 54 matches this reads "54 / 2000개"; when every row matches it reads
        // "2000개".
        TxtSensorCount.Text = shown == Sensors.Count ? $"{Sensors.Count}개" : $"{shown} / {Sensors.Count}개";
    }

    /// 안내를 닫고 감시를 시작한다.
    private void OpenGate()
    {
        Gate.Visibility = Visibility.Collapsed;
        Body.Visibility = Visibility.Visible;
        StartSession();
    }

    // 기본 시리즈 — 나머지는 센서 목록에서 골라 붙인다.
    private void BuildCharts()
    {
        // Returning early keeps the four tabs and their stats from being added twice.
        if (Charts.Count > 0) return;

        // Series order in each Chart call must match the argument order of the matching Push in
        // OnSample, here CPU, graphics card, memory, then power stage.
        Charts.Add(new RunView.ChartTab
        {
            Key = "temp", Title = "온도", Heading = "온도",
            Chart = Chart("°C", 100, ("CPU", CTeal, true), ("그래픽카드", CBlue, false),
                ("메모리", CCoral, false), ("전원부", CGray, false)),
        });
        Charts.Add(new RunView.ChartTab
        {
            Key = "load", Title = "부하", Heading = "코어 부하",
            Chart = Chart("%", 100, ("전체 평균", CTeal, true), ("가장 높은 코어", CDeep, false),
                ("가장 낮은 코어", CGray, false)),
        });
        Charts.Add(new RunView.ChartTab
        {
            Key = "power", Title = "전력", Heading = "소비 전력",
            Chart = Chart("W", 100, ("CPU", CCoral, true), ("그래픽카드", CBlue, false)),
        });
        Charts.Add(new RunView.ChartTab
        {
            Key = "clock", Title = "클럭", Heading = "CPU 클럭",
            Chart = Chart("MHz", 5000, ("CPU", CTeal, true)),
        });

        // 시리즈 목록이 채워진 뒤에 숫자칸을 만든다.
        foreach (var t in Charts)
            foreach (var s in t.Chart.Series)
            {
                // One stat per series, coloured like its line and bound to it, so each chart shows
                // a number box for every series.
                var stat = new RunView.SeriesStat
                {
                    Brush = new SolidColorBrush(s.Color),
                    Label = s.Label,
                    Unit = t.Chart.Unit,
                };
                stat.Bind(s);
                t.Stats.Add(stat);
            }
    }

    public void Begin(Mode mode = Mode.Watch, SensorHub sensors = null) => Begin(mode, sensors, live: true);
    /// <summary>
    /// With live false the screen is still reset and laid out, but StartSession returns without
    /// opening a session.
    /// </summary>
    internal void Begin(Mode mode, SensorHub sensors, bool live)
    {
        _mode = mode;
        _shared = sensors;
        _live = live;

        // Everything from the previous run is dropped, so each Begin starts with empty rows, pins,
        // history and charts.
        Sensors.Clear(); _sensorBy.Clear();
        Pinned.Clear();
        _log.Clear();
        foreach (var t in Charts) t.Chart.Clear();
        // If the filter held text, clearing it raises TextChanged, which refreshes the view and
        // the count.
        TxtFilter.Text = "";
        Alert.Visibility = Visibility.Collapsed;

        bool watch = mode == Mode.Watch;
        TxtTitle.Text = watch ? "실시간 감시" : "센서 보기";
        TxtSubtitle.Text = watch
            ? "부하를 걸지 않습니다 · 판정하지 않습니다 — 지켜보며 이상 신호만 기록합니다"
            : "지금 이 PC 의 센서 값을 그대로 보여 줍니다 — 기록도 판정도 하지 않습니다";
        BtnStop.Content = watch ? "감시 끝내기" : "닫기";
        TxtBottom.Text = watch
            ? "이 화면은 검사가 아닙니다 — 성적서를 발급하지 않습니다."
            : "값을 보여 주기만 합니다 — 아무것도 기록하지 않습니다.";
        ListCharts.Visibility = watch ? Visibility.Visible : Visibility.Collapsed;
        CardWhea.Visibility = watch ? Visibility.Visible : Visibility.Collapsed;
        // In Watch the chart column takes the spare width and the sensor column is fixed at 360;
        // in Sensors the sensor column takes it.
        ColLeft.Width = watch ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;
        ColRight.Width = watch ? new GridLength(360) : new GridLength(1, GridUnitType.Star);
        ScrollSensors.MaxHeight = watch ? 360 : 720;
        TxtElapsed.Visibility = watch ? Visibility.Visible : Visibility.Collapsed;
        TxtLive.Text = watch ? "● 감시 중" : "● 읽는 중";

        // 기록 저장 — 감시만. 담을 것이 없는 모드에서는 띄우지 않는다.
        BtnSave.Visibility = watch ? Visibility.Visible : Visibility.Collapsed;

        // 감시만 안내를 먼저 거친다 — 안내를 읽고 시작을 눌러야 세션이 열린다.
        // 센서 보기는 안내 없이 바로 읽기만 한다 (아무것도 돌리지 않으므로 확인할 일이 없다).
        Gate.Visibility = watch ? Visibility.Visible : Visibility.Collapsed;
        Body.Visibility = watch ? Visibility.Collapsed : Visibility.Visible;
        // Only Sensors mode opens the session here; Watch waits for the begin button to reach
        // OpenGate.
        if (!watch) StartSession();
    }

    /// 타이머를 멈추고 세션을 닫는다.
    public void End()
    {
        _clock.Stop();
        _blink.Stop();
        // The null check makes a second End, or an End before any session, leave the session
        // untouched.
        _session?.Dispose();
        _session = null;
    }

    private void StartSession()
    {
        // Guards against opening a second session when one is already running, and against opening
        // any when live is false.
        if (_session != null || !_live) return;
        // The start time drives both the elapsed clock and the suggested CSV file name.
        _from = DateTime.Now;
        _session = new MonitorSession(_shared);
        // The session's events are run on the UI thread through Dispatcher.Invoke, which waits
        // until the handler finishes.
        _session.OnSample += s => Dispatcher.Invoke(() => OnSample(s));
        _session.OnAlert += a => Dispatcher.Invoke(() => OnAlert(a));
        _session.Start();
        _clock.Start();
        _blink.Start();
    }

    private void TickClock()
    {
        var e = DateTime.Now - _from;
        // 3725 seconds shows as "1:02:05"; 125 seconds shows as "02:05".
        TxtElapsed.Text = e.TotalHours >= 1
            ? $"{(int)e.TotalHours}:{e.Minutes:00}:{e.Seconds:00}" : $"{e.Minutes:00}:{e.Seconds:00}";
    }

    private void OnSample(MonitorSample s)
    {
        var r = s.Readings;
        foreach (var t in Charts)
        {
            // Keys must match those given in BuildCharts; a tab with any other key receives no
            // values but is still refreshed.
            switch (t.Key)
            {
                case "temp": t.Chart.Push(r.CpuTemp, r.GpuTemp, r.MemoryTemp, r.VrmTemp); break;
                case "load": t.Chart.Push(s.LoadAvg, s.LoadMax, s.LoadMin); break;
                case "power": t.Chart.Push(r.CpuPower, r.GpuPower); break;
                case "clock": t.Chart.Push(r.CpuClockMhz); break;
            }
            t.Refresh();
        }
        if (_mode == Mode.Watch)                                 // CSV 이력은 감시 모드에서만 쌓는다
        {
            // At 21,600 rows the oldest is removed before the new one is added, so the list never
            // grows past the cap.
            if (_log.Count >= MaxSamples) _log.RemoveAt(0);
            _log.Add((s.At, r.CpuTemp, r.GpuTemp, r.MemoryTemp, r.VrmTemp, r.CpuPower, r.GpuPower,
                      r.CpuClockMhz, s.LoadAvg, s.WheaFatalSoFar, s.WheaCorrectedSoFar));
        }

        // N0 adds group separators, so 12345 shows as "12,345" in a culture that groups with
        // commas.
        TxtFatal.Text = s.WheaFatalSoFar.ToString("N0");
        TxtCorrected.Text = s.WheaCorrectedSoFar.ToString("N0");

        foreach (var raw in s.Raw) Feed(raw);
    }

    /// 값이 바뀔 때마다 센서 목록을 다시 짓지 않는다 — 한 번만 만들고 그 자리를 바꾼다.
    private void Feed(SensorReading r)
    {
        // Readings with no value or a blank name are skipped and never create a row.
        if (r.Value is not { } v || string.IsNullOrWhiteSpace(r.Name)) return;
        // Joining hardware and name keeps same-named sensors on different devices in separate
        // rows.
        string key = r.Hardware + "/" + r.Name;
        if (!_sensorBy.TryGetValue(key, out var row))
        {
            row = new SensorRow { Key = key, Name = r.Name, Unit = UnitOf(r.Kind) };
            _sensorBy[key] = row;
            Sensors.Add(row);
            // 고른 것을 차트에 붙이는 것은 여기서 한다 — MonitorView 가 센서와 차트를 다 안다.
            row.PropertyChanged += (s, e) =>
            {
                // Ticking a row's pin checkbox reaches TogglePin through this handler, which adds
                // or removes its chart.
                if (e.PropertyName == nameof(SensorRow.Pinned) && s is SensorRow x) TogglePin(x);
            };
            RefreshSensorCount();
        }
        // The row takes the new value first, so the pinned chart below pushes the row's updated
        // Latest.
        row.Feed(r.Value);

        // 붙인 차트의 시리즈도 같은 값으로 민다.
        if (Pinned.FirstOrDefault(p => p.Row == row) is { } pin)
        {
            // A null Latest is pushed as null rather than as zero.
            pin.Chart.Push(row.Latest is { } l ? (float)l : (float?)null);
            pin.Chart.InvalidateVisual();
        }
    }

    private void TogglePin(SensorRow row)
    {
        var existing = Pinned.FirstOrDefault(p => p.Row == row);
        // Unpinning removes the chart if present; pinning a row that already has a chart returns,
        // so no duplicates appear.
        if (!row.Pinned)
        {
            if (existing != null) Pinned.Remove(existing);
            return;
        }
        if (existing != null) return;

        // The vertical ceiling depends on the unit: a fan row in RPM gets 3000, while an empty or
        // unknown unit gets 100.
        double max = row.Unit switch { "°C" => 100, "%" => 100, "W" => 300, "MHz" => 6000, "RPM" => 3000, "V" => 15, _ => 100 };
        var chart = new LiveChart { Unit = row.Unit, MaxValue = max, Ticks = 2 };
        // The fill uses alpha 34 of the line colour, the same as area series built by Chart.
        var series = new ChartSeries(row.Name, CTeal, Color.FromArgb(34, CTeal.R, CTeal.G, CTeal.B));
        chart.Series.Add(series);
        Pinned.Add(new PinnedRow { Row = row, Chart = chart, Series = series });
    }

    public sealed class PinnedRow
    {
        public SensorRow Row { get; init; }
        public LiveChart Chart { get; init; }
        public ChartSeries Series { get; init; }
    }

    /// 센서 종류에 맞는 단위 — 모르는 종류는 빈 문자열.
    private static string UnitOf(SensorKind k) => k switch
    {
        SensorKind.Temperature => "°C",
        SensorKind.Power => "W",
        SensorKind.Clock => "MHz",
        SensorKind.Fan => "RPM",
        SensorKind.Voltage => "V",
        SensorKind.Load => "%",
        _ => "",
    };

    /// 감시 동안 쌓인 것을 CSV 로 남긴다. 저장은 사용자가 누를 때만 한다.
    /// Excel 에서 한글이 깨지지 않도록 BOM 붙은 UTF-8 로 쓴다.
    private void SaveCsv()
    {
        // The history stays empty in Sensors mode and before any sample arrives, so this message
        // is shown instead of a dialog.
        if (_log.Count == 0)
        {
            MessageBox.Show(Window.GetWindow(this),
                "아직 남길 것이 없습니다. 감시를 시작하면 1초에 한 줄씩 쌓입니다.",
                "기록 저장", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The suggested name is built from the session start time in yyyyMMdd-HHmm form.
        var dlg = new SaveFileDialog
        {
            Title = "감시 기록 저장",
            Filter = "CSV 파일 (*.csv)|*.csv",
            FileName = $"TalveLor-감시-{_from:yyyyMMdd-HHmm}.csv",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // ShowDialog returns a nullable bool, and anything but true (cancel or close) aborts
        // without writing.
        if (dlg.ShowDialog() != true) return;

        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("시각,CPU온도(°C),그래픽온도(°C),메모리온도(°C),전원부온도(°C),CPU전력(W),그래픽전력(W),CPU클럭(MHz),코어부하(%),치명오류(누계),정정오류(누계)");
            foreach (var r in _log)
            {
                // Each row follows the header's column order; time is written as local 24-hour
                // time.
                sb.Append(r.At.ToString("yyyy-MM-dd HH:mm:ss")).Append(',');
                sb.Append(F(r.Cpu)).Append(',').Append(F(r.Gpu)).Append(',').Append(F(r.Mem)).Append(',').Append(F(r.Vrm)).Append(',');
                sb.Append(F(r.Pw)).Append(',').Append(F(r.Gpw)).Append(',').Append(F(r.Mhz)).Append(',').Append(F(r.Load)).Append(',');
                sb.Append(r.Fatal).Append(',').Append(r.Corrected).AppendLine();
            }
            // Encoding(encoderShouldEmitUTF8Identifier: true) = BOM 붙은 UTF-8
            File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            MessageBox.Show(Window.GetWindow(this), $"{_log.Count:N0}줄을 저장했습니다.",
                "기록 저장", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and reported; any other exception propagates.
            MessageBox.Show(Window.GetWindow(this), "저장하지 못했습니다 — " + ex.Message,
                "기록 저장", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Null becomes an empty cell; "0.##" keeps at most two decimals, so 65.456 becomes "65.46" and
    /// 70.0 becomes "70".
    /// </summary>
    private static string F(float? v) => v is { } x ? x.ToString("0.##") : "";

    private void OnAlert(MonitorAlert a)
    {
        // Only fatal hardware-error alerts are shown, and the banner stays until its clear button
        // is pressed.
        if (a.Kind != MonitorAlertKind.WheaFatal) return;
        TxtAlert.Text = $"하드웨어 오류가 감지됐습니다 ({a.At:HH:mm:ss}) — {a.Message}";
        Alert.Visibility = Visibility.Visible;
    }

    // 차트 색
    private static readonly Color CTeal = Color.FromRgb(0x0E, 0x8A, 0x7E);
    private static readonly Color CBlue = Color.FromRgb(0x4C, 0x6E, 0xF5);
    private static readonly Color CCoral = Color.FromRgb(0xE0, 0x61, 0x2F);
    private static readonly Color CGray = Color.FromRgb(0x8A, 0x84, 0x7C);
    private static readonly Color CDeep = Color.FromRgb(0x0B, 0x6F, 0x66);

    /// <summary>
    /// A series marked Area gets a fill of its own colour at alpha 34 out of 255; one without it
    /// gets no fill.
    /// </summary>
    internal static LiveChart Chart(string unit, double max, params (string Label, Color Color, bool Area)[] series)
    {
        var c = new LiveChart { Unit = unit, MaxValue = max, Ticks = 2 };
        foreach (var (label, color, area) in series)
            c.Series.Add(new ChartSeries(label, color, area ? Color.FromArgb(34, color.R, color.G, color.B) : null));
        return c;
    }

}
