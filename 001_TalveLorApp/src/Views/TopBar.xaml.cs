/*
 * Fills a top bar with hardware names and live sensor values. SetIdentity writes the fixed text
 * from a system snapshot. StartWatching opens a monitor session whose samples run on the UI
 * thread, where the memory limit is looked up and Feed and FeedStorage refresh the numbers.
 * Missing values show as a dash. StopWatching disposes the session so it can be reopened, and
 * ShowShotMessage shows a reply that a timer later hides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TalveLor.Core;
using TalveLor.Core.Monitor;
using TalveLor.Core.Report;
using TalveLor.Core.Storage;

namespace TalveLor.App.Views;

/// <summary>
/// 상단 고정바. 네 칸 — CPU / RAM / GPU / 저장장치 — 에 부품 이름과 실시간 수치를 띄운다.
/// </summary>
public partial class TopBar : UserControl
{
    /// <summary>
    /// 실시간 센서 감시를 켤지. 기본 ON.
    /// </summary>
    internal static bool LiveSensors { get; set; } = true;

    /// <summary>
    /// Null while not watching; StartWatching checks it so that a second session is never opened.
    /// </summary>
    private MonitorSession? _watch;
    private float? _memLimitC;
    private readonly DispatcherTimer _clearShot = new() { Interval = TimeSpan.FromSeconds(4) };

    public event Action? ScreenshotRequested;

    public TopBar()
    {
        InitializeComponent();
        BtnShot.Click += (_, _) => ScreenshotRequested?.Invoke();
        _clearShot.Tick += (_, _) =>
        {
            _clearShot.Stop();
            TxtShot.Visibility = Visibility.Collapsed;
        };
    }

    /// <summary>
    /// Stopping before starting restarts the countdown, so each new message stays for the full four
    /// seconds.
    /// </summary>
    public void ShowShotMessage(string message)
    {
        TxtShot.Text = message;
        TxtShot.Visibility = Visibility.Visible;
        _clearShot.Stop();
        _clearShot.Start();
    }

    // 모듈 중 가장 낮은 한계 온도.
    public void SetMemoryLimit(IReadOnlyList<SensorReading> raw)
    {
        // Modules without a limit are skipped. If no module has one, the field stays null and the
        // live handler tries again on the next sample.
        float? lowest = null;
        foreach (MemorySpd spd in MemorySpdFacts.Read(raw))
        {
            if (spd.LimitC is float limit && (lowest is null || limit < lowest.Value))
            {
                lowest = limit;
            }
        }
        _memLimitC = lowest;
    }

    private static string Clean(string? v)
    {
        // Any listed word found anywhere in the text, ignoring case, blanks the whole value, so a
        // real part number that merely contains one is dropped too.
        string t = (v ?? "").Trim();
        if (t.Length == 0) { return ""; }
        foreach (string junk in new[] { "unknown", "undefined", "to be filled", "not specified", "manufacturer", "n/a", "none", "default string", "00000000" })
        {
            if (t.Contains(junk, StringComparison.OrdinalIgnoreCase)) { return ""; }
        }
        return t;
    }

    private static string MakerPart(MemoryModule? m)
    {
        if (m is null) { return ""; }
        string both = (Clean(m.Manufacturer) + " " + Clean(m.PartNumber)).Trim();
        return both.Length > 0 ? " · " + both : "";
    }

    public void SetIdentity(SystemSnapshot sys)
    {
        TxtCpu.Text = sys.Cpu.Name;

        MemoryModule? first = sys.Memory.Count > 0 ? sys.Memory[0] : null;
        // Example: 31.96 GB over two modules at 3200 MHz, generation DDR4, gives "32GB · 2개 ·
        // 3200MHz · DDR4"; the 0.# format drops a zero decimal.
        string summary = $"{sys.TotalMemoryGb:0.#}GB · {sys.Memory.Count}개"
            + (first is not null && first.ConfiguredClockMhz > 0 ? $" · {first.ConfiguredClockMhz}MHz" : "")
            + (first?.GenerationName is string gen ? " · " + gen : "");
        string maker = MakerPart(first).TrimStart(' ', '·').Trim();
        TxtRam.Text = maker.Length > 0 ? maker + " · " + summary : summary;
        string? makerTip = first is null ? null : (Clean(first.Manufacturer) + " " + Clean(first.PartNumber)).Trim();
        TxtRam.ToolTip = string.IsNullOrEmpty(makerTip) ? null : makerTip;

        MetMemSpeed.Text = sys.Memory.Count > 0 && sys.Memory[0].ConfiguredClockMhz > 0
            ? sys.Memory[0].ConfiguredClockMhz.ToString("0") : "—";
        // Takes the first module that reports a voltage, which need not be the first module; 1350
        // mV shows as "1.35V".
        uint milliVolt = sys.Memory.FirstOrDefault(m => m.ConfiguredMilliVolt != 0)?.ConfiguredMilliVolt ?? 0;
        MetMemVolt.Text = milliVolt > 0 ? (milliVolt / 1000d).ToString("0.00") + "V" : "—";

        GpuInfo? gpu = sys.PrimaryGpu;
        string? card = null;
        if (gpu is not null)
        {
            PciName? pci = PciNames.Lookup(gpu.PnpDeviceId);
            if (pci is not null && !string.IsNullOrEmpty(pci.Card)) { card = pci.Card; }
        }
        TxtGpu.Text = gpu is not null
            ? (card ?? gpu.Name) + (sys.Gpus.Count > 1 ? $"  (+{sys.Gpus.Count - 1})" : "")
            : "없음";
        // When a board name replaced the chip name, the tooltip shows the chip name; otherwise it
        // explains why only the chip name appears.
        TxtGpu.ToolTip = gpu is null ? null
            : card != null ? "칩 이름 " + gpu.Name
            : "보드 제조사를 확인하지 못했습니다 — 이 카드의 하위 시스템 번호가 아직 부품 사전에 없습니다. 화면에 보이는 것은 칩 이름입니다.\n검사를 마치면 이 번호가 자동으로 보고되어 다음 판부터 실립니다.";

        TxtDisk.Text = sys.Storage.Count > 0 ? $"{sys.Storage[0].Model} · {sys.Storage[0].SizeGb:0}GB" : "없음";

        string? graphicsWhy = MissingValueReason.Graphics(sys);
        // A non-null reason means graphics are CPU integrated, so the reason goes on every GPU
        // metric tooltip to explain the dashes.
        if (graphicsWhy != null)
        {
            TxtGpu.Text += "  (CPU 내장)";
            foreach (TextBlock t in new[] { MetGpuTemp, MetGpuHot, MetGpuPower, MetGpuFan })
            {
                t.ToolTip = graphicsWhy;
            }
        }

        string? memWhy = MissingValueReason.MemoryTemp(sys);
        if (memWhy != null)
        {
            MetMemTemp.ToolTip = memWhy;
            MetMemHead.ToolTip = memWhy;
        }
    }

    public void Feed(SafetyReadings r, float? cpuLoad, float? diskTempC = null, double? diskLifeUsedPct = null)
    {
        MetCpuTemp.Text = F(r.CpuTemp, "0.0", "°C");
        MetCpuPower.Text = F(r.CpuPower, "0", "W");
        MetCpuClock.Text = r.CpuClockMhz is float mhz ? (mhz / 1000f).ToString("0.00") + "G" : "—";
        MetCpuLoad.Text = F(cpuLoad, "0", "%");

        MetMemTemp.Text = F(r.MemoryTemp, "0.0", "°C");
        // Headroom is the limit minus the current temperature: a limit of 85 and 47.6 °C give
        // "37°C".
        MetMemHead.Text = _memLimitC is float limit && r.MemoryTemp is float memTemp
            ? (limit - memTemp).ToString("0") + "°C" : "—";

        MetGpuTemp.Text = F(r.GpuTemp, "0.0", "°C");
        MetGpuHot.Text = F(r.GpuHotspot, "0.0", "°C");
        MetGpuPower.Text = F(r.GpuPower, "0", "W");
        MetGpuFan.Text = F(r.GpuFanRpm, "0", "");

        // Disk fields change only when a value is passed. The live handler passes none, so values
        // set by FeedStorage stay.
        if (diskTempC is float diskTemp) { MetDiskTemp.Text = diskTemp.ToString("0") + "°C"; }
        if (diskLifeUsedPct is double used) { MetDiskLife.Text = (100d - used).ToString("0") + "%"; }
    }

    public void FeedStorage(IReadOnlyList<SensorReading> raw)
    {
        (float? temp, float? life) = StorageFacts(raw);
        if (temp is float t) { MetDiskTemp.Text = t.ToString("0") + "°C"; }
        if (life is float l) { MetDiskLife.Text = l.ToString("0") + "%"; }
    }

    // (온도, 남은 수명 %) — 수명이 없으면 사용률에서 거꾸로 구한다.
    internal static (float? TempC, float? LifeLeftPct) StorageFacts(IReadOnlyList<SensorReading> raw)
    {
        // Life keeps the minimum and Used keeps the maximum, so with several drives the worst
        // drive is reported.
        float? life = null;
        float? used = null;
        foreach (SensorReading f in raw)
        {
            if (f.HardwareKind != HardwareKind.Storage || f.Value is not float v || !float.IsFinite(v)) { continue; }
            string name = f.Name ?? "";
            if (f.Kind != SensorKind.Level || IsSettingName(name)) { continue; }
            if (name.Equals("Life", StringComparison.OrdinalIgnoreCase))
            {
                life = life is float lowest ? Math.Min(lowest, v) : v;
            }
            else if (name.Contains("Used", StringComparison.OrdinalIgnoreCase))
            {
                used = used is float highest ? Math.Max(highest, v) : v;
            }
        }

        float? temp = StorageSensors.PickTemperature(raw);
        float? left = life;
        // A direct Life reading wins; life is derived only when that reading is missing, so 12
        // percent used gives 88.
        if (left is null && used is float usedPct) { left = 100f - usedPct; }
        return (temp, left);
    }

    public void StartWatching()
    {
        if (_watch != null || !LiveSensors) { return; }
        try
        {
            SensorHub? hub = null;
            var session = new MonitorSession(hub);
            // Dispatcher.Invoke runs the update on the control's thread and blocks the sampling
            // thread until the update finishes.
            session.OnSample += x => Dispatcher.Invoke(() =>
            {
                if (_memLimitC is null) { SetMemoryLimit(x.Raw); }
                Feed(x.Readings, x.LoadAvg);
                FeedStorage(x.Raw);
            });
            session.Start();
            // Assigned only after Start succeeds, so a failed start leaves the field null and a
            // later call can retry.
            _watch = session;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _watch = null;
        }
    }

    public void StopWatching()
    {
        // Calling this when not watching does nothing.
        _watch?.Dispose();
        _watch = null;
    }

    private static string F(float? v, string form, string unit)
        => v is float x ? x.ToString(form) + unit : "—";

    private static string F(double? v, string form, string unit)
        => v is double x ? x.ToString(form) + unit : "—";

    internal static bool IsSettingName(string n) => StorageSensors.IsSettingName(n);
}
