using System.Management;
using System.Runtime.InteropServices;

namespace TalveLor.Core;

/// <summary>Physical disk health and wear — MSFT_PhysicalDisk and WMI failure prediction.</summary>
public static class DiskHealthProbe
{
    /// <summary>
    /// Read physical disks and their health/failure/wear status.
    ///
    /// <paramref name="sensors"/> ties a disk to LibreHardwareMonitorLib readings by model name:
    /// temperature in °C, percentage used and available spare (%). If Windows lists no disk at all,
    /// <see cref="FromKnownModels"/> builds the rows from the model names given.
    /// </summary>
    /// <param name="knownModels">
    /// Storage model names gathered elsewhere. They are used only when Windows lists no physical disk.
    /// </param>
    public static IReadOnlyList<DiskHealth> Read(
        IReadOnlyList<SensorReading>? sensors = null,
        IEnumerable<string>? knownModels = null)
    {
        // Windows disks come first. The model names are used only when Windows lists none, so a
        // probe that worked is never mixed with guessed rows.
        var disks = ReadPhysicalDisks();
        if (disks.Count == 0)
            disks = FromKnownModels(knownModels);
        if (disks.Count == 0)
            return Array.Empty<DiskHealth>();

        // This is read once for the whole machine, not per disk. The WMI rows are not tied to a
        // disk here, so every disk gets the same answer.
        var predict = ReadFailurePrediction();

        return disks.Select(d =>
        {
            // The with expression gives a copy, so the rows in the list that was read are never
            // changed in place.
            var disk = d with
            {
                PredictFailure = predict,
                TemperatureC = SensorFor(sensors, d.Model, SensorKind.Temperature, "temperature"),
                // A direct "used" reading is preferred. When there is none, a remaining-life reading
                // is turned around: life 93 gives used 7.
                UsedPercent = SensorFor(sensors, d.Model, SensorKind.Level, "percentage used", "used")
                                ?? LifeLeftToUsed(SensorFor(sensors, d.Model, SensorKind.Level, "life")),
                SpareRemainPercent = SensorFor(sensors, d.Model, SensorKind.Level, "available spare", "spare"),
            };
            return disk;
        }).ToArray();
    }

    /// <summary>
    /// Turns storage model names into health rows. Only the name is known, so each row is marked
    /// <see cref="DiskHealthState.Unknown"/> and carries no temperature or wear values.
    /// Blank names are skipped, and so are names already added (case is ignored).
    /// </summary>
    internal static List<DiskHealth> FromKnownModels(IEnumerable<string>? knownModels)
    {
        var outDisks = new List<DiskHealth>();
        if (knownModels is not null)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in knownModels)
            {
                // A null entry is treated as blank. Trimming first means " X " and "x" count as
                // one model, because the set ignores case.
                var m = (raw ?? "").Trim();
                if (m.Length == 0 || !seen.Add(m)) continue;
                outDisks.Add(new DiskHealth(m, DiskHealthState.Unknown, null, null, null, null, null));
            }
        }

        return outDisks;
    }

    static List<DiskHealth> ReadPhysicalDisks()
    {
        var disks = new List<DiskHealth>();
        try
        {
            // A failed connection or query is swallowed below, so a machine without the Storage
            // namespace, or without rights to it, gives an empty list and falls back to the model
            // names.
            var scope = new ManagementScope(@"\\.\ROOT\Microsoft\Windows\Storage");
            var query = new ObjectQuery("SELECT FriendlyName, HealthStatus, OperationalStatus FROM MSFT_PhysicalDisk");
            using var searcher = new ManagementObjectSearcher(scope, query);
            foreach (ManagementBaseObject o in searcher.Get())
            {
                using (o)
                {
                    disks.Add(new DiskHealth(
                        Model: Str(o, "FriendlyName"),
                        Health: StateOf(Num<ushort>(o, "HealthStatus")),
                        OperationalStatus: FirstOfArray(o, "OperationalStatus"),
                        PredictFailure: null, TemperatureC: null, UsedPercent: null,
                        SpareRemainPercent: null));
                }
            }
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException
                                   or PlatformNotSupportedException)
        {
        }
        return disks;
    }

    /// <summary>
    /// This returns null when nothing can be said for sure: no rows, a row with no value, rows that
    /// disagree, or a WMI failure.
    /// </summary>
    static bool? ReadFailurePrediction()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"\\.\root\WMI",
                "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus");
            bool? predict = null;
            foreach (ManagementBaseObject o in searcher.Get())
            {
                using (o)
                {
                    var v = Num<bool>(o, "PredictFailure");
                    if (v is null) return null;           // provider row without the value — no single answer
                    if (predict is null) predict = v;
                    else if (predict != v) return null; // disagreement — no single answer
                }
            }
            // This is null when no rows came back.
            return predict;
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException or COMException
                                   or PlatformNotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Turns a life-remaining percentage into a used percentage (100 − life).
    /// A value outside 0–100, or one that is not finite, is dropped.
    /// </summary>
    internal static float? LifeLeftToUsed(float? lifeLeft)
        => lifeLeft is { } ll && float.IsFinite(ll) && ll >= 0f && ll <= 100f
            ? 100f - ll
            : null;

    /// <summary>
    /// A sensor reading for a disk. Readings are first narrowed to the wanted <b>kind</b>. They are
    /// then matched to the disk by hardware name, since the sensor hardware is named by model
    /// ("WD_SN850X_2TB_WUXL00HZ24AK_4"). Last, one is picked by the name hints, in order.
    /// </summary>
    static float? SensorFor(IReadOnlyList<SensorReading>? sensors, string model,
                            SensorKind kind, params string[] nameHints)
    {
        if (sensors is null || sensors.Count == 0) return null;

        var ofKind = sensors.Where(r => r.Kind == kind).ToList();
        if (ofKind.Count == 0) return null;

        // The match is a containment in either direction, so "WD SN850X" matches a sensor named
        // "WD_SN850X 2TB" only if the separators agree. It does not normalise them.
        var forDisk = ofKind.Where(r => Matches(r.Hardware, model)).ToList();
        // A reading matched to this disk wins. If none matches but exactly one storage device
        // is present, its readings of this kind are taken as that disk's.
        var candidates = forDisk.Count > 0 ? forDisk
                       : ofKind.Count > 0 && OnlyOneDisk(sensors) ? ofKind.Where(r => r.HardwareKind == HardwareKind.Storage).ToList()
                       : forDisk;
        if (candidates.Count == 0) return null;

        // The hints are tried in the order given, so the more specific names come first
        // ("percentage used" before "used"). The first reading whose name contains a hint wins.
        foreach (var hint in nameHints)
        {
            var v = candidates.FirstOrDefault(r => r.Name.Contains(hint, StringComparison.OrdinalIgnoreCase))?.Value;
            if (v is { } value) return value;
        }
        return null;
    }

    /// <summary>
    /// Only Storage hardware counts here, so CPU or GPU sensors never stop the single-disk
    /// fallback.
    /// </summary>
    static bool OnlyOneDisk(IReadOnlyList<SensorReading> sensors)
        => sensors.Where(r => r.HardwareKind == HardwareKind.Storage)
                  .Select(r => r.Hardware).Distinct().Count() == 1;

    /// <summary>Names describe the same drive — the sensor name usually extends the PhysicalDisk one.</summary>
    static bool Matches(string hardware, string model)
    {
        if (string.IsNullOrWhiteSpace(hardware) || string.IsNullOrWhiteSpace(model)) return false;
        var h = hardware.Trim();
        var m = model.Trim();
        return h.Contains(m, StringComparison.OrdinalIgnoreCase)
            || m.Contains(h, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// These are the MSFT_PhysicalDisk HealthStatus codes. A missing value, or any other code, maps
    /// to Unknown.
    /// </summary>
    static DiskHealthState StateOf(ushort? raw) => raw switch
    {
        0 => DiskHealthState.Healthy,
        1 => DiskHealthState.Warning,
        2 => DiskHealthState.Unhealthy,
        _ => DiskHealthState.Unknown,
    };

    static string Str(ManagementBaseObject o, string prop)
    {
        try { return o[prop]?.ToString()?.Trim() ?? ""; }
        catch (ManagementException) { return ""; }
    }

    /// <summary>
    /// A null, a DBNull, or a value that cannot be converted to T gives null rather than throwing,
    /// so one bad property never drops the whole disk.
    /// </summary>
    static T? Num<T>(ManagementBaseObject o, string prop) where T : struct
    {
        try
        {
            var v = o[prop];
            if (v is null || v is DBNull) return null;
            return (T)Convert.ChangeType(v, typeof(T));
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or FormatException
                                   or OverflowException or COMException)
        {
            return null;
        }
    }

    static ushort? FirstOfArray(ManagementBaseObject o, string prop)
    {
        try
        {
            var v = o[prop];
            if (v is null) return null;
            if (v is ushort u) return u;
            // An empty array falls through to Convert.ToUInt16 on the array itself. That throws
            // InvalidCastException, which is caught, and the result is null.
            if (v is ushort[] arr) return arr.Length > 0 ? arr[0] : Convert.ToUInt16(v);
            if (v is Array a) return a.Length > 0 ? Convert.ToUInt16(a.GetValue(0)) : Convert.ToUInt16(v);
            return Convert.ToUInt16(v);
        }
        catch (Exception ex) when (ex is ManagementException or InvalidCastException or FormatException
                                   or OverflowException or COMException)
        {
            return null;
        }
    }
}
