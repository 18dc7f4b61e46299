using System.Diagnostics;

namespace TalveLor.Core.Safety;

/// <summary>
/// RivalMonitors
/// === Detect RUNNING fan-control / hardware-monitor programs that hold the sensor drivers ===
///
/// WHY THIS EXISTS
/// Vendor fan and lighting suites, hardware monitors and tuning tools can hold the same
/// sensor drivers, which can leave voltage/temperature readings stale. A detected rival
/// surfaces as a caveat telling the user that closing it before testing is more accurate.
///
/// We do NOT kill these processes — this only detects and explains.
///
/// READ-ONLY, NO-THROW CONTRACT
/// Process.GetProcesses() can fail; we catch it and return empty rather than propagate it
/// into the diagnostics run. A process whose name cannot be read is skipped.
/// </summary>
public static class RivalMonitors
{
    // (name, label) — lower-case process NAME is the signal; the label is what the user sees.
    private static readonly (string Name, string Label)[] Known =
    {
        ("armourycrate", "ASUS Armoury Crate"),
        ("armourycrate.service", "ASUS Armoury Crate"),
        ("armourysocketserver", "ASUS Armoury Crate"),
        ("aisuite3", "ASUS AI Suite"),
        ("atkexcomsvc", "ASUS AI Suite"),
        ("fanxpert", "ASUS Fan Xpert"),
        ("hwinfo64", "HWiNFO"),
        ("hwinfo32", "HWiNFO"),
        ("aida64", "AIDA64"),
        ("openhardwaremonitor", "Open Hardware Monitor"),
        ("librehardwaremonitor", "Libre Hardware Monitor"),
        ("fancontrol", "FanControl"),
        ("msiafterburner", "MSI Afterburner"),
        ("rtss", "RivaTuner"),
        ("mysi", "MSI Center"),
        ("msicenter", "MSI Center"),
        ("icue", "Corsair iCUE"),
        ("gigabytecontrolcenter", "기가바이트 Control Center"),
        ("rgbfusion", "기가바이트 RGB Fusion"),
        ("nzxtcam", "NZXT CAM"),
        ("coretemp", "Core Temp"),
        ("speedfan", "SpeedFan"),
        ("ryzenmaster", "AMD Ryzen Master"),
        ("throttlestop", "ThrottleStop"),
        ("occt", "OCCT"),
    };

    /// <summary>The rival monitors currently RUNNING, as sorted unique labels. Empty when none/unreadable.</summary>
    public static IReadOnlyList<string> Running()
    {
        var found = new SortedSet<string>(StringComparer.Ordinal);
        Process[] procs;
        try { procs = Process.GetProcesses(); }               // no-throw: the process list may be unreadable
        catch (Exception ex) when (ex is InvalidOperationException or SystemException) { return Array.Empty<string>(); }
        foreach (var p in procs)
        {
            string nm;
            // ProcessName can throw, for example when a process has exited since the list was
            // taken. The finally block disposes each handle even when the loop moves on with
            // continue.
            try { nm = p.ProcessName.ToLowerInvariant(); }
            catch { continue; }
            finally { p.Dispose(); }
            foreach (var (Name, Label) in Known)
            {
                // EXACT name match only.
                if (nm == Name) { found.Add(Label); break; }
            }
        }
        // The labels come out in ordinal order of the sorted set, so the note lists them
        // deterministically.
        return found.ToList();
    }

    /// <summary>User-facing caveat naming the running rival monitors, or null if none is running.</summary>
    public static string? Note()
    {
        var r = Running();
        // Null signals that no caveat is needed, so callers need not check for an empty string.
        if (r.Count == 0) return null;
        return string.Join(" · ", r) +
            " 이(가) 실행 중입니다 — 이런 프로그램은 센서 통로를 붙잡고 있어 온도·전압 값이 갱신되지 않을 수 있습니다. 검사 전에 종료하시면 더 정확합니다. (끄지 않아도 검사는 진행하며, 값이 실제로 멈추면 그때 알려 드립니다)";
    }
}
