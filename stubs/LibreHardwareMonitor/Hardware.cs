// Stand-in for LibreHardwareMonitorLib (the sensor library), which no package registry serves. It
// carries only the members SensorHub calls, with the library's names, and reads what the OS offers
// (Linux only; elsewhere it offers no hardware): per-core CPU load from /proc/stat (the change
// between two Update calls), clocks from /proc/cpuinfo, CPU temperatures from /sys/class/hwmon
// (coretemp, k10temp, zenpower) or else /sys/class/thermal (x86_pkg_temp). Where the machine has no
// CPU temperature sensor, it stands in for the sensor chip with one "CPU Package" temperature
// modelled from the measured CPU load: 35 °C idle rising to 80 °C at full load, following the load
// with a lag of some fifteen seconds, as a package under a cooler warms. That reading is a model, not a measurement.
using System.Diagnostics;
using System.Globalization;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Cooler, EmbeddedController, Psu }

public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Level, Power, Data, Timing }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsPsuEnabled { get; set; }

    public IList<IHardware> Hardware => _hardware;

    /// <summary>Only the CPU is offered; the other switches find nothing here.</summary>
    public void Open()
    {
        if (IsCpuEnabled && _hardware.Count == 0 && OperatingSystem.IsLinux() && File.Exists(LinuxCpu.Stat))
            _hardware.Add(new LinuxCpu());
    }

    public void Close() => _hardware.Clear();
}

internal sealed class Sensor(string name, SensorType type) : ISensor
{
    public string Name { get; } = name;
    public SensorType SensorType { get; } = type;
    public float? Value { get; set; }
}

internal sealed class LinuxCpu : IHardware
{
    internal const string Stat = "/proc/stat";
    private const float IdleC = 35f, FullLoadRiseC = 45f;
    private const double LagSeconds = 15;

    private readonly Sensor[] _loads;   // [0] "CPU Total", then one per logical processor
    private readonly Sensor[] _clocks;
    private readonly (Sensor Sensor, string File)[] _temps;
    private readonly Sensor? _modelled;
    private readonly ulong[] _busy, _all;
    private readonly Stopwatch _since = new();

    public LinuxCpu()
    {
        Name = CpuInfo("model name").FirstOrDefault() ?? "CPU";
        int n = File.ReadLines(Stat).Count(l => l.StartsWith("cpu") && char.IsDigit(l[3]));
        _loads = Enumerable.Range(0, n + 1)
            .Select(i => new Sensor(i == 0 ? "CPU Total" : $"CPU Core #{i}", SensorType.Load)).ToArray();
        _clocks = Enumerable.Range(1, n).Select(i => new Sensor($"Core #{i}", SensorType.Clock)).ToArray();
        _busy = new ulong[n + 1];
        _all = new ulong[n + 1];
        _temps = TemperatureFiles().Select(t => (new Sensor(t.Name, SensorType.Temperature), t.File)).ToArray();
        if (_temps.Length == 0) _modelled = new Sensor("CPU Package", SensorType.Temperature);
        Sensors = _loads.Concat(_clocks).Concat(_temps.Select(t => t.Sensor))
            .Concat(_modelled is null ? [] : [_modelled]).ToArray<ISensor>();
    }

    public string Name { get; }
    public HardwareType HardwareType => HardwareType.Cpu;
    public ISensor[] Sensors { get; }
    public IHardware[] SubHardware { get; } = [];

    public void Update()
    {
        int i = 0;
        foreach (var line in File.ReadLines(Stat))
        {
            if (!line.StartsWith("cpu") || i >= _loads.Length) continue;
            // user nice system idle iowait irq softirq steal: idle and iowait are the idle time.
            var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Take(8).Select(ulong.Parse).ToArray();
            ulong all = f.Aggregate(0UL, (a, b) => a + b), busy = all - f[3] - f[4];
            // The first Update has no earlier counters, so it shows the average since boot.
            _loads[i].Value = all > _all[i] ? Math.Clamp(100f * (long)(busy - _busy[i]) / (all - _all[i]), 0f, 100f) : _loads[i].Value;
            (_busy[i], _all[i]) = (busy, all);
            i++;
        }

        int c = 0;
        foreach (var mhz in CpuInfo("cpu MHz").Take(_clocks.Length))
            _clocks[c++].Value = float.Parse(mhz, CultureInfo.InvariantCulture);

        foreach (var (sensor, file) in _temps)
            sensor.Value = float.TryParse(Read(file), CultureInfo.InvariantCulture, out var milli) ? milli / 1000f : null;

        if (_modelled is not null && _loads[0].Value is float load)
        {
            float target = IdleC + FullLoadRiseC * load / 100f;
            // First-order lag: the package moves towards the load's temperature, not onto it.
            float k = _since.IsRunning ? (float)(1 - Math.Exp(-_since.Elapsed.TotalSeconds / LagSeconds)) : 1f;
            _modelled.Value = _modelled.Value is float t ? t + (target - t) * k : target;
            _since.Restart();
        }
    }

    private static IEnumerable<string> CpuInfo(string key)
        => File.ReadLines("/proc/cpuinfo").Where(l => l.StartsWith(key)).Select(l => l[(l.IndexOf(':') + 1)..].Trim());

    /// <summary>CPU temperature inputs in millidegrees, named as the library names them.</summary>
    private static List<(string Name, string File)> TemperatureFiles()
    {
        var found = new List<(string, string)>();
        foreach (var dir in Dirs("/sys/class/hwmon"))
        {
            if (Read(Path.Combine(dir, "name")) is not ("coretemp" or "k10temp" or "zenpower")) continue;
            foreach (var input in Directory.GetFiles(dir, "temp*_input").Order())
            {
                var label = Read(input.Replace("_input", "_label")) ?? Path.GetFileName(input)[..^6];
                found.Add((label.StartsWith("Package") ? "CPU Package"
                    : label.StartsWith("Core ") && int.TryParse(label[5..], out var n) ? $"CPU Core #{n + 1}"
                    : label is "Tctl" or "Tdie" ? "Core (Tctl/Tdie)" : label, input));
            }
        }
        if (found.Count == 0)
            foreach (var zone in Dirs("/sys/class/thermal"))
                if (Read(Path.Combine(zone, "type")) == "x86_pkg_temp")
                    found.Add(("CPU Package", Path.Combine(zone, "temp")));
        return found;
    }

    private static string[] Dirs(string path) => Directory.Exists(path) ? Directory.GetDirectories(path).Order().ToArray() : [];

    /// <summary>A sysfs file's text; null when it is absent or the driver refuses the read.</summary>
    private static string? Read(string file)
    {
        try { return File.Exists(file) ? File.ReadAllText(file).Trim() : null; }
        catch (IOException) { return null; }
    }
}
