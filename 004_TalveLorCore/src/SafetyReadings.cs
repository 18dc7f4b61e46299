using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core;

/// <summary>
/// The handful of values from the sampler that the safety guard actually trips on. Built once per
/// cycle by <see cref="From"/> out of the more detailed reading list, and just as immutable: <c>null</c>
/// means that sensor was not offered or not read.
/// </summary>
public sealed partial record SafetyReadings(
    float? CpuTemp, float? GpuTemp, float? GpuHotspot, float? VrmTemp,
    float? Rail12V, float? CpuPower, float? GpuPower,
    float? CpuClockMhz = null,
    float? GpuFanRpm = null,
    // ATX side-band rails (3.3V / 5V).
    float? Rail3V3 = null,
    float? Rail5V = null,
    // DIMM temperature in °C of the hottest stick (Max across sticks). null when no memory
    // temperature is reported.
    float? MemoryTemp = null,
    // Per-stick DDR side for the GUI, parallel to the guard's MemoryTemp: (display name, °C).
    // MemoryTemp stays the max of these so the thresholds and events are unchanged.
    IReadOnlyList<(string Name, float Value)>? MemoryTemps = null,
    // GPU-family extras: GPU memory (GDDR) and the GPU's own VRM temperature.
    float? GpuMemoryTemp = null,
    float? GpuVrmTemp = null,
    // Per-core CPU temperatures (°C), in sensor order, for the GUI's core-diff readout. Kept
    // separate from CpuTemp (the Tctl/Tdie max) so the guard never reads a core as the package.
    IReadOnlyList<float>? CoreTemps = null,
    // Motherboard temperature probes by stable "board/name" key.
    IReadOnlyDictionary<string, float>? BoardTemps = null,
    // Extra fan RPMs by role. CpuFanRpm is the board's CPU header; PumpRpm is the AIO pump.
    float? CpuFanRpm = null,
    float? PumpRpm = null,
    // Chipset (PCH) silicon and its fan, surfaced to the GUI as extras. Display-only.
    float? ChipsetTemp = null,
    float? ChipsetFanRpm = null,
    // The CPU's integrated (iGPU) engine temperature, display-only like ChipsetTemp.
    float? IGpuTemp = null,
    // The Tjmax the cores were MEASURED against (Tcore + distance to TjMax), null while the
    // driver is still learning.
    float? CpuTjmaxMeasured = null,
    // Load percentages for the diagnostic gauge: CPU package total, GPU core/D3D 3D engine,
    // commit-equivalent RAM in use, and the busiest volume's active time.
    float? CpuLoadPercent = null,
    float? GpuLoadPercent = null,
    float? RamLoadPercent = null,
    float? DiskLoadPercent = null)
{
    /// <summary>Max − Min of <see cref="CoreTemps"/> (°C); null with fewer than two cores.</summary>
    public float? CoreSpread =>
        CoreTemps is { Count: > 1 } c ? c.Max() - c.Min() : null;

    /// <summary>
    /// Extracts the guarded values from the sensor list. Missing hardware/sensor → null for that
    /// field (hardware may appear or finish initialising between polls). For each field the first
    /// listed name that matches AND passes the kind's plausibility band wins. Also feeds the
    /// rail-swing detector with every motherboard voltage seen.
    /// </summary>
    public static SafetyReadings From(IReadOnlyList<SensorReading> all)
    {
        var cpu  = Pick(all, HardwareKind.Cpu, SensorKind.Temperature, new[] { "Tctl/Tdie", "Core (Tctl", "CPU Package", "Core Max", "Core Average", "CPU Core", "Package" });
        var cores = CoreTempList(all);
        var gpu  = Pick(all, HardwareKind.Gpu, SensorKind.Temperature, new[] { "GPU Core", "GPU Temperature", "Core" });
        var hot  = Pick(all, HardwareKind.Gpu, SensorKind.Temperature, new[] { "Hot Spot", "Hotspot" });
        var gmem = Pick(all, HardwareKind.Gpu, SensorKind.Temperature, new[] { "GPU Memory Junction", "Memory Junction", "GPU Memory", "VRAM", "GPU VRAM" });
        var gvrm = Pick(all, HardwareKind.Gpu, SensorKind.Temperature, new[] { "GPU VR VDDC", "GPU VR MVDD", "GPU VR SoC", "VR VDDC", "VRM", "MVDD" });
        var vrm  = Pick(all, HardwareKind.Motherboard, SensorKind.Temperature, new[] { "VRM", "VR MOS", "MOS", "VCore" });
        var r12  = Pick(all, HardwareKind.Motherboard, SensorKind.Voltage, new[] { "+12V", "12V" });
        // SuperIO voltage refs: known names first, value-band guess as the fallback so a rail with
        // an unknown name on a given board still becomes visible.
        var voltageMb = VoltageCandidates(all);
        // Runs on every call with all motherboard voltages that have a value, before any rail is
        // picked. No plausibility band is applied to this list.
        TalveLor.Core.Safety.RailSwing.Current.Observe(voltageMb);
        var guessed = new System.Collections.Generic.List<string>();
        // A value-band guess is only tried when no known name matched, so a named rail always wins
        // over a guess. The same holds for 3.3V and 5V below.
        if (r12 is null)
        {
            var g12 = TalveLor.Core.Safety.RailNaming.GuessByValue(
                TalveLor.Core.Safety.RailKind.V12, voltageMb);
            // Recorded so the rail is reported as guessed rather than named.
            if (g12 is not null) { r12 = g12.Value; guessed.Add("12V"); }
        }
        // 3.3V/5V: known MB/SuperIO names first; the value-band fallback picks up canonical-range
        // readings the same way 12V does.
        var r3v3 = Pick(all, HardwareKind.Motherboard, SensorKind.Voltage, new[] { "+3.3V", "3.3V", "3VCC", "AVCC3", "AVCC", "VCC3" });
        var r5   = Pick(all, HardwareKind.Motherboard, SensorKind.Voltage, new[] { "+5V", "5V", "5VCC" });
        if (r3v3 is null)
        {
            var g3 = TalveLor.Core.Safety.RailNaming.GuessByValue(
                TalveLor.Core.Safety.RailKind.V3P3, voltageMb);
            if (g3 is not null) { r3v3 = g3.Value; guessed.Add("3.3V"); }
        }
        if (r5 is null)
        {
            var g5 = TalveLor.Core.Safety.RailNaming.GuessByValue(
                TalveLor.Core.Safety.RailKind.V5, voltageMb);
            if (g5 is not null) { r5 = g5.Value; guessed.Add("5V"); }
        }
        // Published for the "guessed rail name" event; the readings record stays a pure value type.
        TalveLor.Core.Safety.RailNaming.LastGuessed =
            guessed.Count > 0 ? guessed.ToArray() : System.Array.Empty<string>();
        // The power band starts above 0.5 W, so an idle 0 W package row falls through to the next
        // name.
        var cpuW = Pick(all, HardwareKind.Cpu, SensorKind.Power, new[] { "Package", "CPU Package", "PPT", "CPU Total" });
        var gpuW = Pick(all, HardwareKind.Gpu, SensorKind.Power, new[] { "GPU Package", "GPU Power", "GPU Total", "Power" });
        // GPU fan: a named "GPU Fan" / "Fan 1" / "Fan" first, else the first plausible GPU fan.
        var gpuFan = Pick(all, HardwareKind.Gpu, SensorKind.Fan, new[] { "GPU Fan", "Fan 1", "Fan" })
                     ?? PickAny(all, HardwareKind.Gpu, SensorKind.Fan);
        // The CPU fan and the AIO pump each get their own slot.
        var cpuFan  = Pick(all, HardwareKind.Motherboard, SensorKind.Fan, new[] { "CPU Fan", "CPU_FAN", "CPU Optional", "CPU OPT" });
        // Take the Cooler pump when it reads above zero; otherwise fall back to a motherboard pump
        // header, but only when that one reads above zero too.
        var pump    = Pick(all, HardwareKind.Cooler, SensorKind.Fan, new[] { "Pump", "Pump Fan", "Water Pump" });
        // The fan band accepts 0 RPM, so a Cooler pump reading 0 passes Pick. This explicit check
        // is what lets a spinning board pump header replace it. If the board header is also 0 or
        // absent, the Cooler's value (0 or null) stays.
        if (pump is null or <= 0)
        {
            var boardPump = Pick(all, HardwareKind.Motherboard, SensorKind.Fan, new[] { "AIO Pump", "Pump Fan", "W_PUMP", "Pump" });
            // "is > 0" is false for null, so a missing board header never clears a Cooler value.
            if (boardPump is > 0) pump = boardPump;
        }
        // Chipset (PCH) is display-only; names containing '/' are rejected.
        var chipsetT = Pick(all, HardwareKind.Motherboard, SensorKind.Temperature, new[] { "Chipset Core", "Chipset", "PCH" },
                            n => n.Contains('/'));
        var chipsetFan = Pick(all, HardwareKind.Motherboard, SensorKind.Fan, new[] { "Chipset Fan", "PCH Fan" });
        // iGPU engine temp, reported under CPU as "GFX".
        var igpuT = Pick(all, HardwareKind.Cpu, SensorKind.Temperature, new[] { "GFX" });
        // CPU clock, display-only: the fastest finite sample above 100 MHz wins.
        float? cpuMhz = null;
        foreach (var r in all)
        {
            if (r.HardwareKind != HardwareKind.Cpu || r.Kind != SensorKind.Clock) continue;
            var v = r.Value;
            // Clock samples at or below 100 MHz are ignored, so only the fastest sample above that
            // is kept.
            if (v is not { } mhz || !float.IsFinite(mhz) || mhz <= 100f) continue;
            if (cpuMhz is null || mhz > cpuMhz) cpuMhz = mhz;
        }
        // Per-stick DIMM readings: every temperature on the memory hardware node; Max across them
        // drives the guard (the hottest stick is what fails first), and every stick is exposed
        // individually for the GUI's per-stick view (Limit/Resolution rows skipped).
        var memTemps = new System.Collections.Generic.List<(string, float)>();
        foreach (var r in all)
        {
            if (r.HardwareKind != HardwareKind.Memory || r.Kind != SensorKind.Temperature) continue;
            // Unlike Pick, there is no upper band here; only non-finite and non-positive values
            // are dropped.
            if (r.Value is not { } celsiusM || !float.IsFinite(celsiusM) || celsiusM <= 0f) continue;
            var nameM = r.Name ?? "";
            if (nameM.Contains("Limit", System.StringComparison.OrdinalIgnoreCase)
                || nameM.Contains("Resolution", System.StringComparison.OrdinalIgnoreCase)) continue;
            memTemps.Add((nameM, celsiusM));
        }
        // Taken from the same filtered list as MemoryTemps, so the guard's value always equals the
        // hottest stick shown.
        float? memMax = memTemps.Count > 0 ? memTemps.Max(t => t.Item2) : null;
        // Per-sensor motherboard temperatures for category organization. Keyed by "board/name"
        // (hardware name included) so SuperIO probes on distinct boards never collide, and
        // limits are skipped by name.
        var boardTemps = new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.Ordinal);
        foreach (var r in all)
        {
            if (r.HardwareKind != HardwareKind.Motherboard || r.Kind != SensorKind.Temperature) continue;
            if (r.Value is not { } celsiusB || !float.IsFinite(celsiusB) || celsiusB <= 0f) continue;
            var nameB = r.Name ?? "";
            // An empty name could never pass IsNumberedOnly and would only produce a "board/" key.
            if (nameB.Length == 0 || nameB.Contains("Limit", System.StringComparison.OrdinalIgnoreCase)) continue;
            // Only probes with a numbered identity ("... #2"); a bare "Temperature" collides across
            // suffix-less probes on one board.
            if (!IsNumberedOnly(nameB)) continue;
            // A repeated board/name key overwrites, so the last reading wins.
            boardTemps[r.Hardware + "/" + nameB] = celsiusB;
        }
        // CPU and GPU load go through Pick, so only NaN and infinity are rejected. RAM load is the
        // first RAM load reading, with no band at all. Disk load is the maximum over every storage
        // load reading, and null when there are none.
        return new SafetyReadings(cpu, gpu, hot, vrm, r12, cpuW, gpuW, cpuMhz, gpuFan, r3v3, r5,
            memMax,
            memTemps.Count > 0 ? memTemps : null,
            gmem, gvrm, cores,
            boardTemps.Count > 0 ? boardTemps : null, cpuFan, pump, chipsetT, chipsetFan, igpuT,
            MeasuredTjmax(all),
            CpuLoadPercent: Pick(all, HardwareKind.Cpu, SensorKind.Load, new[] { "CPU Total" }),
            GpuLoadPercent: Pick(all, HardwareKind.Gpu, SensorKind.Load, new[] { "GPU Core", "D3D 3D" }),
            RamLoadPercent: all.FirstOrDefault(r => r.HardwareKind == HardwareKind.Ram && r.Kind == SensorKind.Load)?.Value,
            DiskLoadPercent: all.Where(r => r.HardwareKind == HardwareKind.Storage && r.Kind == SensorKind.Load)
                .Select(r => (float?)r.Value).DefaultIfEmpty((float?)null).Max());
    }

    /// <summary>
    /// Device-wide Tjmax as observed: pair every CPU "... Distance to TjMax" sample with the reading
    /// of the same base name to get that core's ceiling, then take the modal ceiling
    /// (tie → highest) so transient garbage never wins. Null while the driver is still learning
    /// (no distance data with a matching core reading yet) or every observed pairing fell outside
    /// the 60-130 °C plausibility band.
    /// </summary>
    internal static float? MeasuredTjmax(IReadOnlyList<SensorReading> all)
    {
        var cores = new System.Collections.Generic.Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var r in all)
        {
            if (r.HardwareKind != HardwareKind.Cpu || r.Kind != SensorKind.Temperature) continue;
            // Non-finite temperatures are never keyed, so they cannot be paired below.
            if (r.Value is not { } v0 || !float.IsFinite(v0)) continue;
            // Distance probes are paired below; only the core readings are keyed here.
            if ((r.Name ?? "").EndsWith(" Distance to TjMax", System.StringComparison.OrdinalIgnoreCase)) continue;
            // A repeated name keeps the last value. Package and aggregate rows land here too, but
            // only exact base-name matches are ever paired.
            cores[r.Name ?? ""] = v0;
        }
        var counts = new System.Collections.Generic.Dictionary<int, int>();
        foreach (var r in all)
        {
            if (r.HardwareKind != HardwareKind.Cpu || r.Kind != SensorKind.Temperature) continue;
            if (r.Value is not { } v1 || !float.IsFinite(v1)) continue;
            var d = r.Name ?? "";
            if (!d.EndsWith(" Distance to TjMax", System.StringComparison.OrdinalIgnoreCase)) continue;
            // Strips the suffix to get the partner's name, so "Core #1 Distance to TjMax" pairs
            // with "Core #1". The lookup ignores case.
            var b = d[..^" Distance to TjMax".Length];
            if (!cores.TryGetValue(b, out var core)) continue;
            // A core's ceiling is its temperature plus its distance, rounded to whole degrees. For
            // example, 72.4 °C + 27.6 °C gives 100.
            var tj = (int)System.MathF.Round(core + v1);
            // Rounded ceilings outside 60–130 are dropped before counting, so one bad pair cannot
            // become the mode.
            if (tj is < 60 or > 130) continue; // outside the plausibility band
            counts[tj] = counts.TryGetValue(tj, out var c) ? c + 1 : 1;
        }
        // No plausible pair means the driver has not reported yet.
        if (counts.Count == 0) return null;
        var best = 0; var bestN = 0;
        // The most frequent ceiling wins and a tie goes to the higher one. {100:6, 95:2} gives
        // 100, and {100:3, 105:3} gives 105. counts is non-empty here, so the first entry always
        // replaces the 0/0 start.
        foreach (var (tj, n) in counts) { if (n > bestN || (n == bestN && tj > best)) { best = tj; bestN = n; } }
        return best;
    }

    /// <summary>
    /// Plausible CPU core/CCD temperatures (numbered core probes), excluding the package row.
    /// null when the sensor tree offers no numbered core probe (nothing to compare).
    /// </summary>
    internal static IReadOnlyList<float>? CoreTempList(IReadOnlyList<SensorReading> all)
    {
        var acc = new System.Collections.Generic.List<float>();
        foreach (var r in all)
        {
            if (r.HardwareKind != HardwareKind.Cpu || r.Kind != SensorKind.Temperature) continue;
            // Only numbered core probes within the 5–150 °C band are collected, in the order the
            // sensors are listed.
            if (r.Value is not { } v
                || !IsPlausible(SensorKind.Temperature, v)
                || !IsNumberedCore(r.Name)) continue;
            acc.Add(v);
        }
        // An empty result becomes null so CoreSpread and the GUI see "no cores" rather than an
        // empty list.
        return acc.Count > 0 ? acc : null;
    }

    /// <summary>
    /// Numbered core/CCD probes only: the name contains "core" and a digit, and none of the
    /// aggregate, package, distance, hotspot or cache markers ("Core Average", "Core Max", ...).
    /// </summary>
    internal static bool IsNumberedCore(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var n = name.Trim();
        foreach (var bad in new[]
        {
            "average", "max", "package", "tctl", "tdie", "iod", "distance", "hotspot", "cache",
        })
        {
            // Any listed marker disqualifies the name even when a digit is present, so "Core Max
            // #1" is rejected.
            if (n.Contains(bad, System.StringComparison.OrdinalIgnoreCase)) return false;
        }
        if (!n.Contains("core", System.StringComparison.OrdinalIgnoreCase)) return false;
        // The digit separates per-core rows such as "Core #3" from an aggregate like "CPU Core".
        return n.Any(char.IsDigit);
    }

    /// <summary>Voltage readings on the motherboard node, for the rail renamer's value-band guess.</summary>
    private static IReadOnlyList<(string Name, float Value)> VoltageCandidates(
        IReadOnlyList<SensorReading> all)
    {
        var list = new System.Collections.Generic.List<(string, float)>();
        foreach (var r in all)
        {
            if (r.HardwareKind != HardwareKind.Motherboard || r.Kind != SensorKind.Voltage) continue;
            if (r.Value is not { } v) continue;
            list.Add((r.Name, v));
        }
        return list;
    }

    /// <summary>First of <paramref name="namesInPriority"/> present with a finite, plausible value under the exact hardware kind and sensor kind.</summary>
    private static float? Pick(IReadOnlyList<SensorReading> all, HardwareKind hw, SensorKind kind,
        string[] namesInPriority, System.Func<string, bool>? reject = null)
    {
        // Names are the outer loop, so a higher-priority name beats an earlier reading with a
        // lower one. A match with an implausible value does not end the search; later readings and
        // names are still tried.
        foreach (var name in namesInPriority)
        {
            foreach (var r in all)
            {
                if (r.HardwareKind != hw || r.Kind != kind) continue;
                if (r.Value is not { } v) continue;
                var n = r.Name ?? "";
                // This is a substring match, so "Fan" also matches "GPU Fan" and "Core" matches
                // "Core Max". The order of each name list is what decides between them.
                if (!n.Contains(name, System.StringComparison.OrdinalIgnoreCase)) continue;
                if (reject != null && reject(n)) continue;
                if (IsPlausible(kind, v)) return v;
            }
        }
        return null;
    }

    /// <summary>First present, finite, plausible reading of <paramref name="kind"/> under the exact hardware kind, name ignored. A kind that appears more than once on one hardware node keeps its first listed reading rather than inventing a sum.</summary>
    private static float? PickAny(IReadOnlyList<SensorReading> all, HardwareKind hw, SensorKind kind)
    {
        foreach (var r in all)
        {
            if (r.HardwareKind != hw || r.Kind != kind) continue;
            // Takes the first plausible reading in list order; several fans on one GPU are never
            // summed.
            if (r.Value is { } v && IsPlausible(kind, v)) return v;
        }
        return null;
    }

    /// <summary>
    /// True when, with "Temperature" removed, the probe name holds only digits and ' ', '#', '-', '_'
    /// separators, with at least one digit. An index is needed to keep a board probe, since identical
    /// generic names on one board would otherwise collide.
    /// </summary>
    internal static bool IsNumberedOnly(string? name)
    {
        var n = (name ?? "").Trim();
        // A blank name is never a numbered probe.
        if (n.Length == 0) return false;
        // "Temperature #2" leaves " #2" and is kept. "Temperature" leaves "" and has no digit, and
        // "System 2" fails on its letters.
        var without = n.Replace("Temperature", "", System.StringComparison.OrdinalIgnoreCase);
        var hasDigit = false;
        foreach (var ch in without)
        {
            if (char.IsDigit(ch)) hasDigit = true;
            else if (ch is not (' ' or '#' or '-' or '_')) return false;
        }
        return hasDigit;
    }

    /// <summary>Per-type sanity band: stops one absurd reading from dominating values meant to compare same-role readings.</summary>
    private static bool IsPlausible(SensorKind kind, float v)
    {
        // This applies to every kind, including ones with no band of their own.
        if (float.IsNaN(v) || float.IsInfinity(v)) return false;
        // Every band is exclusive except Fan, which starts at 0 so a stopped fan still counts as a
        // reading. Load and Clock fall to the default arm, so only NaN and infinity reject them.
        return kind switch
        {
            SensorKind.Temperature => v is > 5 and < 150,
            SensorKind.Voltage => v is > 0.1f and < 24,
            SensorKind.Power => v is > 0.5f and < 2000,
            SensorKind.Fan => v is >= 0 and < 10_000,
            _ => true,
        };
    }
}
