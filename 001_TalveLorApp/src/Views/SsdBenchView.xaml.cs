/*
 * Lets the user pick an internal disk and measure it in two ways: a table benchmark and a cache
 * probe. The benchmark runs the read tests of the chosen plan on a worker thread through
 * StorageBench.RunDiskMark. It can add a write pass gated by WriteBudget, merges the two by test
 * label and then submits the numbers for ranking. The cache probe runs CacheProbe and draws its
 * throughput curve on a canvas. Both paths share one cancellation source and the _running flag;
 * after each await a run checks that it still owns _cts before touching the screen. Begin must run
 * first to fill the disk list, because Start stays disabled until it does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TalveLor.Core;
using TalveLor.Core.Storage;

namespace TalveLor.App.Views;

public partial class SsdBenchView : UserControl
{
    /// <summary>
    /// Raised by the back button only after Stop has cancelled any run in progress.
    /// </summary>
    public event Action? BackRequested;
    /// <summary>
    /// A single source shared by the benchmark and the cache probe. Each start replaces it, and a
    /// finishing run compares its own copy against this field to decide whether it may still update
    /// the screen.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Makes the start and cache buttons act as stop buttons, and keeps RefreshEstimate from
    /// overwriting the phase text during a run.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Stays null until the background policy read returns; OpenPolicy then falls back to the
    /// device manager command.
    /// </summary>
    private DiskPolicy? _policy;
    /// <summary>
    /// Holds the last probe result so Draw can repaint it when the canvas is resized.
    /// </summary>
    private CacheProbeResult? _curve;
    public SsdBenchView()
    {
        InitializeComponent();
        // Stop runs first so a running measurement is cancelled before the host leaves this view.
        BtnBack.Click += (_, _) => { Stop(); BackRequested?.Invoke(); };
        // The same button starts or stops. The start task is discarded, so the click handler
        // returns at once.
        BtnStart.Click += (_, _) => { if (_running) Stop(); else _ = StartAsync(); };
        BtnCache.Click += (_, _) => { if (_running) Stop(); else _ = CacheAsync(); };
        CmbDisk.SelectionChanged += (_, _) => ShowPolicy();
        BtnRecheckPolicy.Click += (_, _) => ShowPolicy();
        BtnOpenPolicy.Click += (_, _) => OpenPolicy();
        // A preset whose Tests is null makes Plan fall back to DiskMark.Default.
        CmbPreset.ItemsSource = new[]
        {
            new Preset("크리스탈과 같게 · 기본", null,
                "다른 PC 에서 잰 값과 그대로 견줄 수 있는 네 줄입니다."),
            new Preset("작은 파일이 많은 일",
                DiskSweep.BlockPlan(),
                "블록 크기를 512B 부터 64MB 까지 훑습니다.\n" +
                "빌드·압축 해제처럼 작은 파일이 많은 일이 느린 장치가 여기서 드러납니다."),
            new Preset("여러 프로그램을 함께 쓸 때",
                DiskSweep.QueuePlan(),
                "동시에 몇 건을 던져야 최고가 나오는지 봅니다.\n" +
                "NVMe 는 큐가 깊어야 제 속도가 나오고 SATA 는 금세 천장에 닿습니다."),
        };
        // The index is set before the handler below is attached, so this first selection triggers
        // no reset; ClearRows at the end of the constructor covers it.
        CmbPreset.SelectedIndex = 0;
        CmbPreset.SelectionChanged += (_, _) =>
        {
            // A different preset can mean a different set of tests, so the table is reset to empty
            // rows of the new plan.
            if (CmbPreset.SelectedItem is Preset p) CmbPreset.ToolTip = p.Why;
            ClearRows(); RefreshEstimate();
        };
        // Mb is in MiB. Estimate and StartAsync both turn it into a per-test time cap of Mb/100
        // seconds.
        CmbSize.ItemsSource = new[]
        {
            new Size("64 MiB · 아주 빠름", 64),
            new Size("256 MiB", 256),
            new Size("1 GiB · 기본", 1024),
            new Size("4 GiB · 캐시 밖까지", 4096),
            new Size("16 GiB · 오래 걸림", 16384),
            new Size("64 GiB · 아주 오래", 65536),
        };
        // Index 2 is the 1 GiB entry.
        CmbSize.SelectedIndex = 2;
        CmbLoops.ItemsSource = new[]
        {
            new Loops("1회", 1), new Loops("3회", 3),
            new Loops("5회 · 기본", 5), new Loops("9회", 9),
        };
        // Index 2 is the five-loop entry.
        CmbLoops.SelectedIndex = 2;
        CmbSize.SelectionChanged += (_, _) => RefreshEstimate();
        CmbLoops.SelectionChanged += (_, _) => RefreshEstimate();
        // Runs after the preset is chosen, so the empty rows match the default plan.
        ClearRows();
    }
    private void ShowPolicy()
    {
        // Hidden and cleared first, so guidance for the previous disk does not stay on screen
        // while the new read is pending.
        PanelPolicy.Visibility = Visibility.Collapsed;
        _policy = null;
        if (CmbDisk.SelectedItem is not Disk disk) return;
        // The index is copied into a local so the worker lambda never reads the combo box off the
        // UI thread.
        var idx = disk.Index;
        _ = Task.Run(() =>
        {
            var p = DiskPolicyGuide.Read(idx, null);
            Dispatcher.BeginInvoke(() => PolicyReady(p));
        });
    }
    private void PolicyReady(DiskPolicy p)
    {
        _policy = p;
        // The panel appears only when speed is held back. _policy is stored in every case so
        // OpenPolicy can use it.
        if (!p.SpeedHeldBack) return;
        TxtPolicy.Text = DiskPolicyGuide.Say(p);
        ListPolicy.ItemsSource = DiskPolicyGuide.Items
            .Select(x => new { What = x.Item1, How = x.Item2 }).ToList();
        // The button is hidden only when the policy has no command of its own and the process is
        // not on Windows.
        BtnOpenPolicy.Visibility = p.OpenCommand is null && !CanOpenManager
            ? Visibility.Collapsed : Visibility.Visible;
        PanelPolicy.Visibility = Visibility.Visible;
    }
    private static bool CanOpenManager => OperatingSystem.IsWindows();
    private void OpenPolicy()
    {
        // The device manager command is used when no policy has been read yet or the policy
        // carries no OpenCommand.
        var (file, args) = _policy?.OpenCommand ?? DiskPolicyGuide.DeviceManager;
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = file, Arguments = args, UseShellExecute = true,
            });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception
            or InvalidOperationException or System.IO.IOException)
        {
            // On a launch failure the guide text is kept, with the manual route through the device
            // manager appended. DiskPolicy.Unknown stands in when no policy was read.
            TxtPolicy.Text = DiskPolicyGuide.Say(_policy ?? DiskPolicy.Unknown)
                + "  (설정 창을 열지 못했습니다 — 장치 관리자 → 디스크 드라이브 → 속성 → 정책 에서 바꾸실 수 있습니다)";
        }
    }
    /// <summary>
    /// Resets the view and scans storage on a worker thread. Until Ready runs, no disk can be
    /// chosen and no run started.
    /// </summary>
    public void Begin()
    {
        CmbDisk.ItemsSource = null;
        CmbDisk.IsEnabled = false;
        BtnStart.IsEnabled = false;
        ClearRows();
        TxtPhase.Text = "장치를 찾는 중…";
        _ = Task.Run(() =>
        {
            var disks = new List<Disk>();
            try
            {
                var report = SystemScanner.Scan();
                foreach (var d in report.Storage)
                {
                    // External drives are skipped, as are drives whose physical index cannot be
                    // resolved.
                    if (d.IsExternal) continue;
                    var n = TalveLor.Core.Storage.SmartLifeProbe.DriveIndexOf(d);
                    if (n is not int idx) continue;
                    disks.Add(new Disk(idx, $"{d.Model} · {d.SizeGb:N0}GB · {d.BusType}", d.Model));
                }
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException) { }
            Dispatcher.BeginInvoke(() => Ready(disks));
        });
    }
    private void Ready(List<Disk> disks)
    {
        CmbDisk.ItemsSource = disks;
        CmbDisk.DisplayMemberPath = nameof(Disk.Label);
        CmbDisk.IsEnabled = disks.Count > 0;
        if (disks.Count > 0) CmbDisk.SelectedIndex = 0;
        // SelectedIndex = 0 already fires SelectionChanged, but an empty list fires nothing, so
        // this explicit call makes sure the panel is hidden in that case too.
        ShowPolicy();
        BtnStart.IsEnabled = disks.Count > 0;
        TxtPhase.Text = disks.Count > 0
            ? "장치를 고르고 시작을 누르십시오. " + Estimate()
            : "잴 수 있는 저장장치를 찾지 못했습니다 — 관리자 권한이 필요하거나 컨트롤러가 직접 접근을 막고 있습니다.";
    }
    /// <summary>
    /// The estimate is the per-test cap Mb/100 clamped to 3..120 seconds, times loops, times the
    /// default test count, whatever the preset is. For example, 1 GiB with 5 loops gives 10.24 × 5
    /// = 51.2 s per test. 64 MiB clamps up to 3 s per test. Totals of 90 s or more are shown in
    /// minutes.
    /// </summary>
    private string Estimate()
    {
        var mb = (CmbSize.SelectedItem as Size)?.Mb ?? 1024;
        var n = (CmbLoops.SelectedItem as Loops)?.Count ?? 1;
        var total = Math.Clamp(mb / 100.0, 3, 120) * n * DiskMark.Default.Count;
        return total >= 90 ? $"최대 {total / 60:0}분 걸립니다 (빠른 장치는 훨씬 빨리 끝납니다)." : $"최대 {total:0}초 걸립니다.";
    }
    private void RefreshEstimate()
    {
        // Skipped while running or before a disk list exists, so live phase text and the not-found
        // message are not replaced.
        if (_running || !BtnStart.IsEnabled) return;
        TxtPhase.Text = "장치를 고르고 시작을 누르십시오. " + Estimate();
    }
    private void Stop()
    {
        // _cts is cancelled but kept, so the stopped run still finds itself current and hands the
        // screen back when its task returns.
        _cts?.Cancel();
        _running = false;
        BtnStart.Content = "측정 시작";
    }
    /// <summary>
    /// Builds one placeholder row per test in the current plan; with no numbers, Big shows each
    /// cell as a dash.
    /// </summary>
    private void ClearRows() => Show(Plan().Select(t =>
        new DiskMarkRow(t, null, null, "", null)).ToList());
    private void ShowWriteWhy(IReadOnlyList<DiskMarkRow> rows)
    {
        // The explanation panel appears only when a write pass was requested and no row got a
        // positive write speed; it shows the first non-blank note.
        if (ChkWrite.IsChecked != true) { PanelWhy.Visibility = Visibility.Collapsed; return; }
        if (rows.Any(r => r.WriteMbps is > 0)) { PanelWhy.Visibility = Visibility.Collapsed; return; }
        var note = rows.Select(r => r.Note).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        TxtWhy.Text = string.IsNullOrWhiteSpace(note)
            ? "쓰기를 재지 못했습니다."
            : "쓰기를 재지 못했습니다 — " + note;
        PanelWhy.Visibility = Visibility.Visible;
    }
    private IReadOnlyList<TalveLor.Core.Storage.DiskMarkTest> Plan() =>
        (CmbPreset.SelectedItem as Preset)?.Tests ?? TalveLor.Core.Storage.DiskMark.Default;
    private async Task StartAsync()
    {
        if (CmbDisk.SelectedItem is not Disk disk) return;
        ClearRows();
        BarProgress.Value = 0;
        PanelWhy.Visibility = Visibility.Collapsed;
        PanelRank.Visibility = Visibility.Collapsed;
        _running = true;
        BtnStart.Content = "멈추기";
        TxtPhase.Text = "재는 중…";
        // The old source is disposed and replaced. The local copy cts is kept to check ownership
        // after each await.
        _cts?.Dispose(); _cts = new CancellationTokenSource();
        CancellationTokenSource cts = _cts;
        var ct = _cts.Token;
        var rows = new List<DiskMarkRow>();
        // Reassigned to plan.Count further down, so the progress fraction follows the chosen
        // preset rather than the default set.
        var total = TalveLor.Core.Storage.DiskMark.Default.Count;
        var size = CmbSize.SelectedItem as Size;
        var loops = (CmbLoops.SelectedItem as Loops)?.Count ?? 1;
        // Seconds allowed per test: Mb/100 clamped to 3..120, the same formula Estimate uses. With
        // no size selected it is 3.
        var cap = size is null ? 3.0 : Math.Clamp(size.Mb / 100.0, 3, 120);
        var plan = Plan();
        total = plan.Count;
        var done = await Task.Run(() =>
        {
            return StorageBench.RunDiskMark(disk.Index, plan, cap, r =>
                Dispatcher.BeginInvoke(() =>
                {
                    // Rows arrive through Dispatcher callbacks, so this list is only touched on
                    // the UI thread. The bar gets a fraction from 0 to 1 and ends at 1 below.
                    rows.Add(r);
                    Show(rows);
                    BarProgress.Value = (double)rows.Count / total;
                }),
                ct, size?.Mb, loops);
        }, ct).ConfigureAwait(true);
        // A newer run has started since this one was stopped, so this result no longer owns the screen.
        if (!ReferenceEquals(cts, _cts)) return;
        var all = done.ToList();
        // The write pass is skipped when it is not requested or the read pass was stopped.
        if (ChkWrite.IsChecked == true && !ct.IsCancellationRequested)
        {
            TxtPhase.Text = "쓰기를 재는 중…";
            BarProgress.Value = 0;
            var wrote = await Task.Run(() => RunWrite(disk, size, cap, plan, ct), ct).ConfigureAwait(true);
            if (!ReferenceEquals(cts, _cts)) return;
            // Read rows are matched to write rows by test label and take that row's write speed
            // and note. A read row with no match is kept as it was.
            all = done.Select(r =>
            {
                var w = wrote.FirstOrDefault(x => x.Test.Label == r.Test.Label);
                return w is null ? r : r with { WriteMbps = w.WriteMbps, Note = w.Note };
            }).ToList();
        }
        _running = false;
        BtnStart.Content = "다시 재기";
        ShowWriteWhy(all);
        Show(all);
        BarProgress.Value = 1;
        // The run counts as failed only when no row has a positive read speed.
        TxtPhase.Text = all.Any(r => r.ReadMbps > 0) ? "끝났습니다." : "재지 못했습니다 — 관리자 권한이나 컨트롤러 제약일 수 있습니다.";
        await RankAsync(disk, size, loops, all, cap).ConfigureAwait(true);
    }
    /// <summary>순위를 보인다. 측정값이 하나도 없으면 아무것도 하지 않는다(오염 방지).</summary>
    private async Task RankAsync(Disk disk, Size? size, int loops,
        IReadOnlyList<DiskMarkRow> rows, double cappedAt)
    {
        try
        {
            // With no drive root, Probe is skipped and info stays null, so the ranking panel is
            // hidden.
            var root = TalveLor.Core.Storage.DriveLetters.RootFor(disk.Index);
            var (smart, info, free) = root is null
                ? (null, null, null) : Probe(disk, root);
            if (info is null) { PanelRank.Visibility = Visibility.Collapsed; return; }
            var scores = new Dictionary<string, double>();
            // Null and non-positive values are left out, so only real measurements reach the
            // submission.
            void Put(string key, double? v) { if (v is > 0) scores[key] = v.Value; }
            double? Get(string label, bool write) =>
                rows.FirstOrDefault(r => r.Test.Label == label) is { } hit
                    ? (write ? hit.WriteMbps : hit.ReadMbps) : null;
            // Scores are looked up by these fixed labels. A preset whose tests carry other labels
            // yields no scores, and the panel is hidden.
            Put("disk.read", Get("순차 읽기", false));
            Put("disk.write", Get("순차 쓰기", true));
            Put("disk.read.rnd", Get("임의 읽기", false));
            Put("disk.write.rnd", Get("임의 쓰기", true));
            if (scores.Count == 0) { PanelRank.Visibility = Visibility.Collapsed; return; }
            var mode = (CmbPreset.SelectedItem as Preset)?.Label ?? "기본";
            // Clamped so a size above int range cannot overflow the cast.
            var mib = (int)Math.Clamp(size?.Mb ?? 1024, 1, int.MaxValue);
            var run = TalveLor.Core.Bench.Ranking.RunTag.Disk(
                mode, mib, loops, capped: WasCapped(mib, cappedAt, rows));
            var sub = await Task.Run(() =>
                TalveLor.Core.Bench.Ranking.RankPipeline.Storage(
                    info, run: run, scores: scores,
                    life: smart,
                    isSystemDisk: TalveLor.Core.Storage.SystemDisk
                        .NumbersFor(System.IO.Path.GetPathRoot(Environment.SystemDirectory) ?? "")
                        is { } nums ? nums.Contains(disk.Index) : (bool?)null,
                    freeBytes: free,
                    processes: System.Diagnostics.Process.GetProcesses().Length,
                    driveRoot: root)).ConfigureAwait(true);
            if (sub is null) { PanelRank.Visibility = Visibility.Collapsed; return; }
            // The flush is started but not awaited before the rank is requested.
            _ = TalveLor.Core.Bench.Ranking.RankPipeline.FlushAsync();
            // Sequential read is the preferred ranking key; otherwise the first score present is
            // used.
            var key = scores.ContainsKey("disk.read") ? "disk.read" : scores.Keys.First();
            var rank = await TalveLor.Core.Bench.Ranking.RankPipeline
                .AskAsync(sub, key).ConfigureAwait(true);
            RankCard.Fill(PanelRank, TxtRankHead, TxtRankLine, TxtRankCond,
                ListNear, TxtRankFoot, rank, unit: "MB/s");
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        { PanelRank.Visibility = Visibility.Collapsed; }
    }
    /// <summary>
    /// Estimates whether the time cap cut a test short. 1.048576 turns MiB into MB, and the slowest
    /// positive read speed gives the longest time needed. Example: 1024 MiB at 50 MB/s needs 1073.7
    /// / 50 ≈ 21.5 s; against a 10.24 s cap the limit is 10.75 s, so the result is true.
    /// </summary>
    internal static bool WasCapped(int mib, double capSeconds, IReadOnlyList<DiskMarkRow> rows)
    {
        if (capSeconds <= 0) return false;
        // Min over double? returns null when every element is null, and DefaultIfEmpty covers an
        // empty list.
        var slowest = rows.Select(r => r.ReadMbps).Where(v => v is > 0).DefaultIfEmpty(null).Min();
        if (slowest is not > 0) return false;
        var need = mib * 1.048576 / slowest.Value;
        return need > capSeconds * 1.05;   // 5% 만큼만 잘려도 의도한 크기가 아니다
    }
    /// <summary>
    /// When there is no drive root, no device info or no write budget, returns one row per test
    /// with the reason as its note instead of measuring.
    /// </summary>
    private static IReadOnlyList<DiskMarkRow> RunWrite(Disk disk, Size? size, double cap,
        IReadOnlyList<DiskMarkTest> plan, CancellationToken ct)
    {
        var root = TalveLor.Core.Storage.DriveLetters.RootFor(disk.Index);
        if (string.IsNullOrEmpty(root))
            return plan.Select(t => new DiskMarkRow(t, null, null,
                "이 장치에는 쓸 수 있는 드라이브 문자가 없어 쓰기를 재지 않았습니다", null)).ToList();
        var (smart, info, free) = Probe(disk, root);
        if (info is null)
            return plan.Select(t => new DiskMarkRow(t, null, null,
                "이 장치의 정보를 읽지 못해 쓰기를 재지 않았습니다", null)).ToList();
        var mib = size?.Mb ?? 1024;
        // The budget asked for covers the full size once per test: 1 GiB over four tests asks for
        // 4096.
        var n = mib * plan.Count;
        var v = WriteBudget.JudgeBench(RunMode.State, smart, info, free, n);
        if (!DiskMark.MayWrite(v))
            return plan.Select(t => new DiskMarkRow(t, null, null, v.Reason, null)).ToList();
        return DiskMarkWrite.Run(root, plan, mib, cap, ct: ct);
    }
    /// <summary>
    /// Start is disabled for the whole probe, and the shared _cts is replaced exactly as in
    /// StartAsync.
    /// </summary>
    private async Task CacheAsync()
    {
        if (CmbDisk.SelectedItem is not Disk disk) return;
        PanelCurve.Visibility = Visibility.Collapsed;
        BarProgress.Value = 0;
        _running = true;
        BtnCache.Content = "멈추기";
        BtnStart.IsEnabled = false;
        _cts?.Dispose(); _cts = new CancellationTokenSource();
        CancellationTokenSource cts = _cts;
        var ct = _cts.Token;
        // Progress is created on the UI thread, so its reports are posted back to it.
        var progress = new Progress<(double Fraction, string What)>(p =>
        { BarProgress.Value = p.Fraction; TxtPhase.Text = p.What; });
        CacheProbeResult? result = null;
        // A stop during the rest throws; the screen is still handed back below.
        try { result = await Task.Run(() => RunCache(disk, progress, ct), ct).ConfigureAwait(true); }
        catch (OperationCanceledException) { }
        if (!ReferenceEquals(cts, _cts)) return;
        _running = false;
        BtnCache.Content = "빠른 구간 찾기";
        BtnStart.IsEnabled = true;
        BarProgress.Value = 1;
        // Result stays null when the probe was cancelled, and the curve is left hidden.
        if (result is not null) ShowCurve(result);
    }
    /// <summary>
    /// 표준속도 탭과 같은 문턱으로 재도 되는지 정하고 잰다.
    /// </summary>
    private static CacheProbeResult RunCache(Disk disk, IProgress<(double, string)> progress,
        CancellationToken ct)
    {
        // The same gating steps as RunWrite, except the budget asked for is CacheProbeWantMb and
        // the verdict is handed to CacheProbe.Run.
        var root = TalveLor.Core.Storage.DriveLetters.RootFor(disk.Index);
        if (string.IsNullOrEmpty(root))
            return Denied("이 장치에는 쓸 수 있는 드라이브 문자가 없습니다");
        var (smart, info, free) = Probe(disk, root);
        if (info is null)
            return Denied("이 장치의 정보를 읽지 못했습니다");
        var v = WriteBudget.JudgeBench(RunMode.State, smart, info, free,
            WriteBudget.CacheProbeWantMb);
        return CacheProbe.Run(v, root, (Func<float?>?)null, (TimeSpan?)null,
            (f, w) => progress.Report((f, w)), ct);
    }
    /// <summary>
    /// Scans storage again and picks the entry with this disk's index. SMART data is matched by
    /// trimmed serial, case-insensitively, with model as the fallback. Any listed failure leaves
    /// the rest null, but values read before it are kept.
    /// </summary>
    private static (SmartLife? Smart, StorageInfo? Info, long? Free) Probe(Disk disk, string root)
    {
        SmartLife? smart = null; StorageInfo? info = null; long? free = null;
        try
        {
            var all = SystemScanner.Scan().Storage;
            info = all?.FirstOrDefault(d =>
                TalveLor.Core.Storage.SmartLifeProbe.DriveIndexOf(d) == disk.Index);
            if (info is not null && all is not null)
            {
                var reads = TalveLor.Core.Storage.SmartLifeProbe.Read(all);
                var serial = (info.Serial ?? "").Trim();
                smart = serial.Length > 0
                    ? reads.FirstOrDefault(l => string.Equals((l.Serial ?? "").Trim(), serial,
                        StringComparison.OrdinalIgnoreCase))
                    : null;
                smart ??= reads.FirstOrDefault(l => string.Equals(l.Model, info.Model,
                    StringComparison.OrdinalIgnoreCase));
            }
            free = new System.IO.DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException) { }
        return (smart, info, free);
    }
    /// <summary>
    /// Builds a result with an empty sample list and the reason in both the verdict and the result.
    /// </summary>
    private static CacheProbeResult Denied(string why) => new(
        Array.Empty<WriteSample>(), 0, null, null, null, new RecoveryVerdict(null, null, why), why);
    private void ShowCurve(CacheProbeResult r)
    {
        _curve = r;
        CanvasCurve.Children.Clear();
        // Fewer than four samples cannot make a curve, so only the note is shown.
        if (r.Curve.Count < 4)
        {
            PanelCurve.Visibility = Visibility.Collapsed;
            TxtPhase.Text = r.Note;
            return;
        }
        PanelCurve.Visibility = Visibility.Visible;
        TxtCurveNote.Text = r.Note;
        TxtRecovery.Text = r.Recovery.Note;
        TxtCliff.Text = r.Cliff is { } c
            ? $"{WriteBudget.Gb(c.AtMb):0.#}GB 에서 {c.DropPercent:0}% 떨어짐"
            : "빠른 구간이 아직 안 끝남";
        TxtPhase.Text = "끝났습니다.";
        // Removed before being added again, so repeated probes never stack resize handlers.
        CanvasCurve.SizeChanged -= CurveResized;
        CanvasCurve.SizeChanged += CurveResized;
        Draw();
    }
    private void CurveResized(object sender, SizeChangedEventArgs e) => Draw();
    /// <summary>
    /// x is time over the last sample's time. y is speed over peak, scaled by 0.92 to leave room
    /// for the label. Example: at h = 200 and peak 2000, a 1000 MB/s sample lands at 200 − 0.5 ×
    /// 200 × 0.92 = 108.
    /// </summary>
    private void Draw()
    {
        CanvasCurve.Children.Clear();
        if (_curve is not { Curve.Count: >= 4 } r) return;
        var w = CanvasCurve.ActualWidth;
        var h = CanvasCurve.ActualHeight;
        // Drawing is skipped while the canvas is smaller than 40 px in either direction, as
        // happens before layout.
        if (w < 40 || h < 40) return;
        var peak = r.Curve.Max(x => x.Mbps);
        if (peak <= 0) return;
        var span = r.Curve[^1].AtSecond;
        if (span <= 0) return;
        var pen = (Brush)FindResource("Accent");
        var line = new Polyline { Stroke = pen, StrokeThickness = 2, StrokeLineJoin = PenLineJoin.Round };
        foreach (var s in r.Curve)
            line.Points.Add(new Point(s.AtSecond / span * w, h - s.Mbps / peak * h * 0.92));
        CanvasCurve.Children.Add(line);
        // The dashed marker is drawn only when the cliff falls inside the plotted time span.
        if (r.Cliff is { AtSecond: > 0 } cliff && cliff.AtSecond <= span)
        {
            var x = cliff.AtSecond / span * w;
            CanvasCurve.Children.Add(new Line
            {
                X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = (Brush)FindResource("Warn"),
                StrokeThickness = 1.5, StrokeDashArray = new DoubleCollection { 3, 3 },
            });
        }
        var peakText = new TextBlock
        {
            Text = $"{peak:N0} MB/s", FontFamily = (FontFamily)FindResource("Mono"),
            FontSize = 10.5, Foreground = (Brush)FindResource("Ink3"),
        };
        Canvas.SetLeft(peakText, 2);
        Canvas.SetTop(peakText, 2);
        CanvasCurve.Children.Add(peakText);
    }
    /// <summary>
    /// Projects rows into anonymous items for the ListRows template. The tooltip appends the note
    /// after a blank line when one exists.
    /// </summary>
    private void Show(IReadOnlyList<DiskMarkRow> rows) =>
        ListRows.ItemsSource = rows.Select(r => new
        {
            Head = Head(r.Test.Label),
            Tail = Tail(r.Test.Label),
            Read = Big(r.ReadMbps),
            Write = Big(r.WriteMbps),
            ReadSub = Sub(r.ReadLatency, r.ReadIops, r.ReadMbps),
            WriteSub = Sub(null, r.WriteIops, r.WriteMbps),
            Tip = string.IsNullOrWhiteSpace(r.Note) ? r.Test.Korean : r.Test.Korean + Environment.NewLine + Environment.NewLine + r.Note,
        }).ToList();
    /// <summary>
    /// Splits at the first space, so "순차 읽기" gives "순차" here and "읽기" in Tail; a label with no
    /// space goes entirely to Head.
    /// </summary>
    private static string Head(string label)
    {
        var i = label.IndexOf(' ');
        return i > 0 ? label[..i] : label;
    }
    private static string Tail(string label)
    {
        var i = label.IndexOf(' ');
        return i > 0 ? label[(i + 1)..] : "";
    }
    /// <summary>
    /// A missing or non-positive speed is shown as a dash.
    /// </summary>
    private static string Big(double? mbps) => mbps is > 0 ? $"{mbps:N2}" : "—";
    /// <summary>
    /// Empty unless the speed is positive. Latency is shown only when a median exists, and write
    /// rows never pass one.
    /// </summary>
    private static string Sub(LatencySummary? latency, double? iops, double? mbps)
    {
        if (mbps is not > 0) return "";
        var parts = new List<string>();
        if (iops is > 0) parts.Add($"{iops:N0} IOPS");
        if (latency is { P50Us: { } p50 } l)
            parts.Add(l.P99Us is { } p99
                ? $"{Latency.Human(p50)} · 99% {Latency.Human(p99)}"
                : Latency.Human(p50));
        return string.Join("  ", parts);
    }
    /// <summary>
    /// ToString returns Label, which is the text these records show in their combo boxes.
    /// </summary>
    private sealed record Disk(int Index, string Label, string Model)
    {
        public override string ToString() => Label;
    }
    private sealed record Size(string Label, long Mb)
    {
        public override string ToString() => Label;
    }
    private sealed record Preset(string Label, System.Collections.Generic.IReadOnlyList<TalveLor.Core.Storage.DiskMarkTest>? Tests, string Why)
    {
        public override string ToString() => Label;
    }
    private sealed record Loops(string Label, int Count)
    {
        public override string ToString() => Label;
    }
}
