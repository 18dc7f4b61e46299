/*
 * Lets the user pick one stability test from a fixed catalog and one depth grade, then raises
 * RunRequested with that grade, the test's stage ids and a RunTweaks read from the on-screen
 * inputs. Selecting a test replaces the toggle and number-field lists that ReadTweaks later looks
 * up by key, so the tweaks only ever reflect the test selected at click time. When the control
 * loads, a system scan runs in the background until it succeeds once; it fills the disk list, then
 * re-selects the test and refreshes estimates. Each depth's estimate sums the plan phases of the
 * selected test's stages plus the stages that always run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Persistence;

namespace TalveLor.App.Views;

/// <summary>
/// 안정성 검사 — 검사 항목 10가지와 깊이 단계. 누르면 이 항목만 돌린다.
/// </summary>
public partial class StabilityView : UserControl
{
    /// <summary>
    /// These navigation events carry no data; the host decides what each one opens.
    /// </summary>
    public event System.Action? BackRequested;
    public event System.Action? MonitorRequested;
    public event System.Action? SensorsRequested;
    public event System.Action? SettingsRequested;

    /// <summary>실행 단추를 누르면 깊이·항목의 단계·켜고 끈 것을 넘긴다.</summary>
    public event System.Action<CheckGrade, IReadOnlyList<string>, RunTweaks>? RunRequested;

    /// <summary>켜고 끈 것 전부. 하나도 빼지 않고 넘긴다.</summary>
    public sealed record RunTweaks(
        bool? SwingLoad = null, bool? LowLoadJitter = null, bool? CpuPerCoreSequential = null,
        bool? MemoryWalkingOnes = null, int? MemoryFloorMb = null, bool? ComboPeak = null,
        bool? SoloSoaks = null, bool DeepWrite = false,
        double? GpuMaxLevel = null, int? VramBudgetMb = null,
        IReadOnlyList<int>? Disks = null, IReadOnlyList<double>? GpuLevels = null);

    // ───────── 항목 목록 ─────────

    // 항목과 상관없이 늘 도는 단계.
    private static readonly string[] Always = ["preflight", "ramp", "report"];

    /// <summary>
    /// Builds a new list on every access, so Selected flags on these rows are separate from the
    /// view's own _tests.
    /// </summary>
    public static IReadOnlyList<TestRow> Catalog => BuildCatalog();

    /// <summary>
    /// Row arguments are key, name, short label, what, catches and stage ids. SelectTest matches
    /// these keys against the option and number-field switches and against "storage";
    /// RefreshEstimates matches the stage ids against plan phase ids.
    /// </summary>
    private static List<TestRow> BuildCatalog() =>
    [
        new("cpu", "CPU", "연산·검산",
            "코어를 모두 채워 연속으로 계산을 돌리고, 그 결과가 맞는지 비트 단위로 다시 셉니다.",
            "계산이 틀리는 CPU, 특정 코어만 불량인 경우, 열이 오르면 무너지는 경우를 잡습니다. OCCT 는 명령어 집합을 하나 골라 돌리지만, 우리는 이 CPU 에 있는 회로를 전부 검산합니다 — 고를 것이 없는 편이 넓게 봅니다.",
            ["cpu"]),
        new("cpumem", "CPU + 메모리", "둘을 동시에",
            "CPU 부하와 메모리 패턴 검사를 함께 돌립니다.",
            "따로 돌리면 멀쩡한데 같이 돌리면 튕기는 PC 가 있습니다 — 메모리 컨트롤러와 전원부가 동시에 압박을 받을 때만 드러납니다. OCCT 의 CPU + RAM 에 해당합니다.",
            ["cpu", "memory"]),
        new("memory", "메모리", "패턴 쓰기·되읽기",
            "메모리에 패턴을 쓰고 되읽어 한 비트라도 달라지는지 봅니다.",
            "램 불량은 「가끔 튕김」의 가장 흔한 원인입니다. 프로파일(XMP·EXPO)을 켠 램은 데워진 뒤에야 오류를 내므로, 온도와 함께 기록합니다. OCCT 의 MEMORY 에 해당합니다.",
            ["memory"]),
        new("gpu", "그래픽카드", "3D·VRAM",
            "화면을 그리는 회로와 그래픽 메모리 전 영역을 함께 봅니다.",
            "화면 깨짐·게임 튕김이 여기서 나옵니다. OCCT 의 3D ADAPTIVE 와 VRAM 을 한 항목에서 함께 봅니다 — 우리 검사는 화면 출력 없이 돌아, 모니터가 안 물린 카드도 검사합니다.",
            ["gpu"]),
        new("power", "전원 — 동시 최대", "CPU·그래픽 함께",
            "CPU 와 그래픽카드에 동시에 부하를 걸어 파워와 전원부를 봅니다.",
            "파워가 모자라거나 전원부가 약한 PC 는 이때만 무너집니다. OCCT 의 POWER 에 해당하지만, 우리는 전력을 일부러 끝까지 끌어올리지 않습니다 — 계단식으로 올리고 평형에 도달하는지로 봅니다(§0 규칙 3).",
            ["cpu", "gpu"]),
        new("storage", "저장장치", "수명·속도·오류",
            "수명·예비 블록·오류 이력을 읽고 실제 속도를 잽니다.",
            "「지금 멀쩡함」과 「곧 죽음」은 다릅니다. OCCT 의 STORAGE 에 해당합니다.",
            ["storage"]),
        new("link", "부품 연결 상태", "제 속도로 꽂혔나",
            "그래픽카드·저장장치가 제 속도(레인 수·세대)로 꽂혔는지 봅니다.",
            "덜 꽂히면 오류 없이 성능만 깎입니다 — 아무 메시지도 안 뜨기 때문에 성능을 재 보기 전에는 모릅니다. OCCT 에는 없는 항목입니다.",
            ["link"]),
        new("cycle", "재부팅 · 절전 복귀", "껐다 켜기",
            "껐다 켜고 절전에서 깨워 봅니다.",
            "조립 직후에만 나는 고장이 여기서 드러납니다. OCCT 에는 없는 항목입니다.",
            ["cycle"]),
        new("bench", "성능 실측", "얼마나 빠른가",
            "이 구성이 실제로 어느 정도 속도를 내는지 잽니다.",
            "OCCT 의 BENCHMARK 에 해당합니다. 같은 부품이라도 잘못 꽂히거나 열이 막히면 여기서 숫자가 낮게 나옵니다.",
            ["bench"]),
        new("facts", "구성 정보", "무엇이 꽂혔나",
            "부품·시리얼·펌웨어·연결 상태를 읽어 적습니다. 부하를 걸지 않습니다.",
            "OCCT 의 SYSTEM INFO 에 해당합니다.",
            ["facts"]),
    ];

    /// <summary>누른 항목의 고를 것. 이것이 움직인 만큼만 요구가 생긴다.</summary>
    private static List<OptionRow> OptionsFor(string testKey) => testKey switch
    {
        "cpu" => [
            new("swing", "부하 왕복", "부하를 높였다 낮췄다 합니다. 전력이 급하게 오르내릴 때만 드러나는 고장을 찾습니다.", false),
            new("jitter", "저부하 진동", "코어 하나만 절반쯤 굴립니다. 낮은 부하에서 클럭이 튈 때 무너지는 경우를 봅니다.", false),
            new("seq", "코어 순차", "코어를 하나씩 차례로 밉니다. 끄면 전부 동시에 밉니다 — 순차라야 특정 코어 하나만 불량인 경우를 찾습니다.", true),
            new("soak", "온도 안정", "온도가 더 오르지 않고 평평해질 때까지 기다립니다. 쿨러가 실제로 감당하는지 봅니다.", false),
        ],
        "cpumem" => [
            new("swing", "부하 왕복", "부하를 높였다 낮췄다 합니다. 전력이 급하게 오르내릴 때만 드러나는 고장을 찾습니다.", false),
            new("seq", "코어 순차", "코어를 하나씩 차례로 밉니다. 끄면 전부 동시에 밉니다.", true),
            new("walk", "정밀 패턴", "메모리를 정밀 패턴으로도 검사합니다. 기본 패턴이 놓치는 오류를 잡지만 시간이 크게 늘어납니다.", true),
        ],
        "memory" => [
            new("walk", "정밀 패턴", "메모리를 정밀 패턴으로도 검사합니다. 기본 패턴이 놓치는 오류를 잡지만 시간이 크게 늘어납니다.", true),
        ],
        "gpu" => [
            new("soak", "온도 안정", "온도가 평평해질 때까지 기다립니다. 그래픽카드 쿨러가 실제로 감당하는지 봅니다.", false),
        ],
        "power" => [
            new("combo", "동시 부하", "CPU 와 그래픽카드에 동시에 부하를 겁니다. 파워·전원부가 함께 눌릴 때만 나는 고장을 봅니다.", true),
            new("swing", "부하 왕복", "부하를 높였다 낮췄다 합니다. 전력이 급하게 오르내릴 때 파워가 버티는지 봅니다.", false),
            new("soak", "온도 안정", "온도가 평평해질 때까지 기다립니다.", false),
        ],
        "storage" => [
            new("deep", "정밀 쓰기", "SSD 를 채워 가며 속도 곡선 전체를 기록합니다. 빠른 구간(캐시)이 마르는 지점을 찾습니다. 최대 45분.", false),
        ],
        _ => [],
    };

    /// <summary>누른 항목의 숫자칸. 비우면 기본값이다.</summary>
    private static List<NumRow> NumsFor(string testKey) => testKey switch
    {
        "memory" or "cpumem" => [
            new("memmb", "메모리 최소 검사량", "MB", "이만큼은 반드시 검사합니다. 크게 잡으면 오래 걸리지만 더 넓게 봅니다."),
        ],
        "gpu" or "power" => [
            new("gpufrom", "그래픽 시작 강도", "%", "여기서부터 올립니다. 비워 두면 40% 부터입니다."),
            new("gpustep", "강도 올리는 폭", "%", "한 계단에 이만큼 올립니다. 잘게 올리면 무너지는 지점을 더 좁혀 찾지만 그만큼 오래 걸립니다(계단 하나에 5초)."),
            new("gpucap", "그래픽 부하 상한", "%", "여기까지만 올립니다. 비워 두면 100% 까지입니다. 낮은 계단은 건너뛰지 않습니다 — 천천히 올리는 것 자체가 안전장치입니다."),
            new("vram", "그래픽 메모리 검사량", "MB", "이만큼만 검사합니다. 비워 두면 카드가 허용하는 만큼 넓게 봅니다."),
        ],
        _ => [],
    };

    /// <summary>깊이 단계 목차.</summary>
    private readonly List<DepthRow> _depths = [.. GradeCatalog.For(FeatureGate.CanRunCertTiers).Select(x => new DepthRow(x.Grade, x.Name))];

    /// <summary>
    /// The view's own catalog copy; selection highlighting lives on these rows.
    /// </summary>
    private readonly List<TestRow> _tests = BuildCatalog();
    /// <summary>
    /// Replaced on every SelectTest, so only the selected test's number fields exist here.
    /// </summary>
    private List<NumRow> _nums = [];
    /// <summary>
    /// An ObservableCollection, so the disk list updates on screen as the scan fills it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<DiskRow> _disks = [];

    private TestRow _test;
    private CheckGrade _grade;
    private List<OptionRow> _options = [];
    /// <summary>
    /// Null until a scan succeeds; LoadSystemAsync uses it to skip rescanning.
    /// </summary>
    private SystemSnapshot? _sys;
    /// <summary>
    /// Loaded lazily on the first estimate refresh and reused afterwards.
    /// </summary>
    private TimingBaseline? _timing;

    public StabilityView()
    {
        InitializeComponent();
        TxtVersion.Text = "v" + Core.Update.AppVersion.Current;

        ListTests.ItemsSource = _tests;
        ListDepth.ItemsSource = _depths;
        // _test must be set before SelectTest and the Run handler read it.
        _test = _tests[0];

        ListDisks.ItemsSource = _disks;

        BtnBack.Click += (_, _) => BackRequested?.Invoke();
        BtnMonitor.Click += (_, _) => MonitorRequested?.Invoke();
        BtnSensors.Click += (_, _) => SensorsRequested?.Invoke();
        BtnSettings.Click += (_, _) => SettingsRequested?.Invoke();
        // ReadTweaks runs at click time, so it captures the inputs as they are then.
        BtnRun.Click += (_, _) => RunRequested?.Invoke(_grade, _test.StageIds, ReadTweaks());

        // Falls back to Quick when the grade catalog yields no rows.
        _grade = _depths.Count > 0 ? _depths[0].Grade : CheckGrade.Quick;
        // Both calls refresh estimates; before the scan finishes _sys is null, so every depth is
        // estimated from MachineFacts.Unknown.
        SelectTest(_test.Key);
        SelectDepth(_grade);

        // The Loaded handler can fire more than once; after one successful scan the _sys check
        // makes repeats return at once.
        Loaded += (_, _) => LoadSystemAsync();
    }

    /// <summary>
    /// Only management and IO failures are caught; if the scan itself throws, _sys stays null and
    /// the next Loaded tries again.
    /// </summary>
    private async void LoadSystemAsync()
    {
        if (_sys is not null) return;
        try
        {
            // Scans off the UI thread; the await resumes on the UI thread, so _disks is filled
            // there.
            _sys = await Task.Run(SystemScanner.Scan);
            _disks.Clear();
            // Index is the position in _sys.Storage, which RunTweaks.Disks passes on.
            for (var i = 0; i < _sys.Storage.Count; i++)
                _disks.Add(new DiskRow { Index = i, Name = $"{_sys.Storage[i].Model} · {_sys.Storage[i].SizeGb:0}GB" });
            // Re-selecting shows the disk panel when storage is the current test, and resets its
            // toggles and fields to defaults.
            SelectTest(_test.Key);
            RefreshEstimates();
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or System.IO.IOException)
        {
        }
    }

    /// <summary>이 항목의 켜고 끈 것을 모양으로 읽는다. 입력란이 꺼져 있으면 답도 없다.</summary>
    private RunTweaks ReadTweaks()
    {
        // Example: "30" clamps to 40 and gives 0.4, "150" gives 1.0, and a blank or zero entry
        // gives null.
        var max = PositiveNumber("gpucap"); double? maxLevel = max.HasValue ? Math.Clamp(max.Value, 40, 100) / 100.0 : null;
        // An empty pick becomes null in the returned tweaks.
        var disks = _disks.Where(d => d.Picked).Select(d => d.Index).ToList();

        // 폭을 적으면 계단을, 아니면 상한·검사량만 적용한다 — 안 건드린 곳은 기본이다.
        IReadOnlyList<double>? gpuLevels = null;
        var gFrom = PositiveNumber("gpufrom");
        var gStep = PositiveNumber("gpustep");
        // Only a start or a step value builds a level list; a cap alone is passed on only as
        // maxLevel.
        if (gFrom.HasValue || gStep.HasValue)
        {
            var from = Math.Clamp(gFrom ?? 40, 10, 100);
            // The cap is raised to at least the start, so start 60 with cap 50 yields the single
            // level 0.6.
            var cap = Math.Clamp(PositiveNumber("gpucap") ?? 100, from, 100);
            var step = Math.Clamp(gStep ?? 20, 5, 100);
            var list = new List<double>();
            // 12단계를 넘지 않는다.
            for (var v = from; v <= cap + 0.0001 && list.Count < 12; v += step) list.Add(v / 100.0);
            // Adds the cap as the last level when the steps do not land on it exactly.
            if (list.Count == 0 || list[^1] < cap / 100.0 - 0.0001) list.Add(cap / 100.0);
            gpuLevels = list;
        }

        // Arguments are positional and must follow the record's parameter order. A toggle the
        // selected test does not show reads as null, and deep becomes false because DeepWrite is
        // not nullable.
        return new RunTweaks(
            OptionOn("swing"), OptionOn("jitter"), OptionOn("seq"), OptionOn("walk"), PositiveNumber("memmb"),
            OptionOn("combo"), OptionOn("soak"), OptionOn("deep") ?? false,
            maxLevel, PositiveNumber("vram"), disks.Count > 0 ? disks : null, gpuLevels);
    }

    /// <summary>
    /// Null when the current option list has no row with this key.
    /// </summary>
    private bool? OptionOn(string key) => _options.FirstOrDefault(o => o.Key == key)?.On;

    /// <summary>
    /// Returns null for a missing field, blank text, non-integer input or any value of zero or
    /// less. Because of this, "0" means the same as blank: use the default.
    /// </summary>
    private int? PositiveNumber(string key)
    {
        var n = _nums.FirstOrDefault(x => x.Key == key);
        return n is not null && int.TryParse(n.Value?.Trim(), out var v) && v > 0 ? v : null;
    }

    // ───────── 선택 ─────────

    private void TestRow_Click(object sender, MouseButtonEventArgs e)
    {
        // The row's Tag carries the test key.
        if (sender is FrameworkElement { Tag: string key }) SelectTest(key);
    }

    private void DepthCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { Tag: CheckGrade g }) SelectDepth(g);
    }

    private void SelectTest(string key)
    {
        // First throws if the key is not in the catalog.
        _test = _tests.First(t => t.Key == key);
        foreach (var t in _tests) t.Selected = t.Key == key;
        TxtName.Text = _test.Name;
        TxtWhat.Text = _test.What;
        TxtCatches.Text = _test.Catches;
        // Each call returns new lists, so edits to toggles and fields are dropped when a test is
        // selected again.
        _options = OptionsFor(key);
        ListOptions.ItemsSource = _options;
        _nums = NumsFor(key);
        ListNums.ItemsSource = _nums;

        // 장치 고르기는 디스크 검사에만 있다.
        var disk = key == "storage";
        // The disk panel shows only for storage and only once the scan has found disks. Disks left
        // Picked stay in the tweaks even after another test is selected.
        PanelDisks.Visibility = disk && _disks.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // The disk panel counts as one item.
        var any = _options.Count + _nums.Count + (PanelDisks.Visibility == Visibility.Visible ? 1 : 0);
        TxtOptCount.Text = any == 0 ? "이 항목에는 고를 것이 없습니다" : $"{any}개";
        PanelOptions.Visibility = any == 0 ? Visibility.Collapsed : Visibility.Visible;

        RefreshEstimates();
    }

    private void SelectDepth(CheckGrade g)
    {
        _grade = g;
        foreach (var d in _depths) d.Selected = d.Grade == g;
        RefreshEstimates();
    }

    /// <summary>예상 시간 = (항목이 거느린 가닥의 시간) + (늘 도는 가닥의 시간)</summary>
    private void RefreshEstimates()
    {
        // Loaded once from the data root and reused by later refreshes.
        _timing ??= TimingBaseline.Load(Paths.DataRoot);

        foreach (var d in _depths)
        {
            // Each depth gets its own profile and plan, so each card shows its own time for the
            // same test.
            var profile = GradeProfile.For(d.Grade);
            var facts = _sys is null ? MachineFacts.Unknown(profile) : MachineFacts.Probe(profile, _sys);
            var plan = profile.Estimate(facts, _timing, true, false);

            // Example: for "cpumem" the set is cpu, memory, preflight, ramp and report; phases
            // with any other id are left out of the sum.
            var ownStages = new HashSet<string>(_test.StageIds.Concat(Always), StringComparer.Ordinal);
            var ownTime = TimeSpan.Zero;
            foreach (var p in plan.Phases)
                if (ownStages.Contains(p.Id)) ownTime += p.Span;

            // The prefix "약 " marks the time as approximate when the plan measured no phase.
            d.Minutes = (plan.AnyMeasured ? "" : "약 ") + RunTimePlan.Human(ownTime);
        }

        // First throws if _grade is not among the listed depths.
        var depth = _depths.First(d => d.Grade == _grade);
        TxtHint.Text = $"{_test.Name} · {depth.Name} 깊이 · {depth.Minutes}";
    }

    public void ApplyBranding(ShopInfo shop)
    {
        BrandPaint.Apply(BrandIcon, BrandMark, TxtBrandName, shop);
        if (TxtPowered is not null) TxtPowered.Text = "powered by " + EditionBrand.Name;
    }

    // ───────── 항목 ─────────

    /// <summary>고를 수 있는 항목 하나. Selected 는 누르면 켜지고 다른 것은 꺼진다(뷰가 맡는다).</summary>
    public sealed class TestRow(string key, string name, string @short, string what, string catches,
        IReadOnlyList<string> stageIds) : INotifyPropertyChanged
    {
        /// <summary>
        /// Only Selected raises PropertyChanged; the other properties are fixed at construction.
        /// </summary>
        private bool _selected;
        public string Key { get; } = key;
        public string Name { get; } = name;
        public string Short { get; } = @short;
        public string What { get; } = what;
        public string Catches { get; } = catches;
        public IReadOnlyList<string> StageIds { get; } = stageIds;

        public bool Selected
        {
            get => _selected;
            set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>고를 수 있는 옵션 하나.</summary>
    public sealed class OptionRow(string key, string label, string why, bool on) : INotifyPropertyChanged
    {
        /// <summary>
        /// Starts from the catalog default, so a new list means defaults again.
        /// </summary>
        private bool _on = on;
        public string Key { get; } = key;
        public string Label { get; } = label;
        public string Why { get; } = why;

        public bool On
        {
            get => _on;
            set { _on = value; PropertyChanged?.Invoke(this, new(nameof(On))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>고를 수 있는 숫자칸 하나. 비우면 안 건드린다.</summary>
    public sealed class NumRow(string key, string label, string unit, string why) : INotifyPropertyChanged
    {
        /// <summary>
        /// An empty string means the field is untouched, and PositiveNumber turns that into null.
        /// </summary>
        private string _value = "";
        public string Key { get; } = key;
        public string Label { get; } = label;
        public string Unit { get; } = unit;
        public string Why { get; } = why;

        public string Value
        {
            get => _value;
            set { _value = value; PropertyChanged?.Invoke(this, new(nameof(Value))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>검사할 디스크 한 대. 인덱스는 <see cref="SystemSnapshot.Storage"/> 와 맞는다.</summary>
    public sealed class DiskRow : INotifyPropertyChanged
    {
        private bool _picked;
        public string Name { get; init; } = "";
        /// <summary>
        /// Position in SystemSnapshot.Storage at the time of the scan.
        /// </summary>
        public int Index { get; init; }

        public bool Picked
        {
            get => _picked;
            set { _picked = value; PropertyChanged?.Invoke(this, new(nameof(Picked))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>길이를 고르는 곳의 한 칸. Minutes 는 예상 시간이다.</summary>
    public sealed class DepthRow(CheckGrade grade, string name) : INotifyPropertyChanged
    {
        private bool _selected;
        /// <summary>
        /// Placeholder shown until the first estimate refresh fills it.
        /// </summary>
        private string _minutes = "…";
        public CheckGrade Grade { get; } = grade;
        public string Name { get; } = name;

        public string Minutes
        {
            get => _minutes;
            set { _minutes = value; PropertyChanged?.Invoke(this, new(nameof(Minutes))); }
        }

        public bool Selected
        {
            get => _selected;
            set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
