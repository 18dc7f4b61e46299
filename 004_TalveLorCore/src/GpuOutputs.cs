/*
 * Asks the Windows display configuration which video outputs the graphics adapters have, then
 * reduces them to one entry per physical output, changing nothing. Read walks every path from
 * QueryDisplayConfig and keeps the first path for each adapter and target id. It builds a
 * connector key from DisplayConfigGetDeviceInfo, or a fallback key naming the target when that
 * call fails. Collapse merges duplicates by kind and key, parses the adapter and instance back out
 * of the key, and drops DVI entries that shadow a DisplayPort. All chains Read into Collapse;
 * Trustworthy, Summarize and CountLooksInflated judge or print that result, while Diagnose prints
 * Read's raw rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace TalveLor.Core;

// 모니터에 붙은 단자
//
// 이 파일은 물어보기만 한다. 아무것도 바꾸지 않는다.
//
// FAIL은 확실할 때만 낸다. 모르는 것을 실패로 말하는 일은 정확하지 않은 것보다 나쁘다.
public static class GpuOutputs
{
    private const uint AllPaths = 1;
    /// <summary>
    /// Tested against each path's Flags in Read.
    /// </summary>
    private const uint PathActive = 1;
    private const uint GetTargetName = 2;  // DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME

    /// <summary>
    /// Trustworthy rejects any list longer than this, so seven outputs on one adapter are not
    /// trusted.
    /// </summary>
    public const int SaneMax = 6;         // 연결 단자가 이만큼을 넘으면 내가 이해 못 한 경우다
    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount,
        [Out] PathInfo[] paths, ref uint modeCount, [Out] ModeInfo[] modes, nint cur);

    /// <summary>OS가 본 출력 개수가 기판의 영상 단자 수보다 많으면 집계가 의심스럽다. 예: OS 4 > 실제 2.</summary>
    public static bool CountLooksInflated(int osCount, int boardVideoPorts)
    {
        // A board count of zero or less means the board's ports are unknown, so it never flags; OS
        // 2 against board 2 also passes.
        return boardVideoPorts > 0 && osCount > boardVideoPorts;
    }

    public static IReadOnlyList<GpuOutput> All()
    {
        var raw = Read();
        // An empty read, from a failure or a machine without paths, returns a shared empty array
        // and skips Collapse.
        if (raw.Count == 0) return Array.Empty<GpuOutput>();
        return Collapse(raw);
    }

    // 커넥터를 모르면 target으로 낮춰 쓴다.
    internal static IReadOnlyList<GpuOutput> Collapse(
        IReadOnlyList<(uint target, string kind, bool active)> raw)
        => Collapse(raw.Select(x => (x.target, x.kind, x.active, x.target.ToString())).ToList());

    /// <summary>
    /// The result is ordered by target id across all adapters, and the third argument of each
    /// output is true for a DisplayPort that had a DVI dropped in its favor.
    /// </summary>
    internal static IReadOnlyList<GpuOutput> Collapse(
        IReadOnlyList<(uint target, string kind, bool active, string connector)> rawAll)
    {
        // For each kind and connector key, keeps the active entry if there is one, and among those
        // the lowest target id. Adapter is the key up to its second colon and instance the text
        // after its last colon, so "12:0:DisplayPort:3" gives adapter "12:0" and instance "3". A
        // fallback key such as "12:0:t5" gives instance "t5" and certain false.
        var deduped = rawAll
            .GroupBy(x => (x.kind, x.connector))
            .Select(g => g.OrderByDescending(x => x.active).ThenBy(x => x.target).First())
            .Select(x => (x.target, x.kind, x.active, adapter: AdapterOf(x.connector), instance: InstanceOf(x.connector),
                         certain: !x.connector.Contains(":t")))
            .ToList();

        // Slots are compared as adapter|instance strings, so instance numbers match only within
        // one adapter.
        var dpSlots = deduped.Where(x => x.kind == "DisplayPort").Select(x => $"{x.adapter}|{x.instance}").ToHashSet();
        // Keyed by adapter and target id, so a target id repeated under two adapters stays apart;
        // a repeated key keeps its first entry.
        var byId = deduped.GroupBy(x => (x.adapter, x.target)).ToDictionary(g => g.Key, g => g.First());

        // A DVI entry sharing an adapter and instance with a DisplayPort, or sitting one target id
        // above a DisplayPort on the same adapter, is treated as that DisplayPort seen again and
        // dropped. Example: DP at target 4 and DVI at target 5 leave only the DP.
        var eaten = deduped.Where(x => x.kind == "DVI" &&
                (dpSlots.Contains($"{x.adapter}|{x.instance}")
                 || (byId.TryGetValue((x.adapter, x.target - 1), out var up) && up.kind == "DisplayPort")))
            .Select(x => (x.adapter, x.target))
            .ToHashSet();

        // Records the slots of dropped DVI entries, so the DisplayPort sharing such a slot can be
        // marked below.
        var dviSlots = deduped.Where(x => eaten.Contains((x.adapter, x.target))).Select(x => $"{x.adapter}|{x.instance}").ToHashSet();

        // A DisplayPort is marked when a dropped DVI shared its slot or sat at the next target id;
        // for example, a DP at target 4 with a dropped DVI at 5 is marked.
        return deduped.Where(x => !eaten.Contains((x.adapter, x.target)))
            .OrderBy(x => x.target)
            .Select(x => new GpuOutput(x.kind,
                x.active,
                x.kind == "DisplayPort" && (dviSlots.Contains($"{x.adapter}|{x.instance}") || eaten.Contains((x.adapter, x.target + 1))),
                x.adapter, x.certain))
            .ToList();
    }

    private static IReadOnlyList<(uint target, string kind, bool active, string connector)> Read()
    {
        var found = new List<(uint, string, bool, string)>();
        try
        {
            // A non-zero status from either call is an error, and the empty list makes All report
            // no outputs instead of guessing.
            if (GetDisplayConfigBufferSizes(AllPaths, out var pathCount, out var modeCount) != 0) return found;
            if (pathCount == 0) return found;      // 그래픽카드가 없는 장비

            // The arrays are sized from the reported counts, and the query may lower pathCount, so
            // the loop below uses the updated count.
            var paths = new PathInfo[pathCount];
            var modes = new ModeInfo[modeCount];
            if (QueryDisplayConfig(AllPaths, ref pathCount, paths, ref modeCount, modes, nint.Zero) != 0)
                return found;

            var seen = new HashSet<(uint, int, uint)>();   // 어뎁터+목표 기준 중복
            for (int i = 0; i < pathCount; i++)
            {
                var tgt = paths[i].Tgt;
                // Only the first path for an adapter and target id is kept, so that path's flags
                // alone decide whether the output is active.
                if (!seen.Add((tgt.Adapter.Low, tgt.Adapter.High, tgt.Id))) continue;

                var kind = BoardPorts.OutputKind(tgt.Technology);
                // An empty kind from BoardPorts.OutputKind drops the target entirely.
                if (kind.Length == 0) continue;

                // An output counts as active when its target reports itself available or its path
                // carries the active flag.
                var active = tgt.Available || (paths[i].Flags & PathActive) != 0;
                // The key is built from the raw kind before Normalize, so the key text can differ
                // from the stored kind.
                var connector = ConnectorKey(tgt.Adapter, tgt.Id, kind);

                found.Add((tgt.Id, Normalize(kind), active, connector));
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        // Any exception other than out-of-memory ends the scan quietly, so the list may hold only
        // the targets read before the failure.
        return found;
    }

    /// <summary>
    /// Returns "" when the key has fewer than two colons, as with a bare target number from the
    /// three-field Collapse overload.
    /// </summary>
    internal static string AdapterOf(string connector)
    {
        if (string.IsNullOrEmpty(connector)) return "";
        int first = connector.IndexOf(':');
        if (first < 0) return "";
        int second = connector.IndexOf(':', first + 1);
        return second >= 0 ? connector[..second] : "";
    }

    /// <summary>
    /// Without a colon the whole key is returned, so "5" is its own instance; a trailing colon also
    /// returns the whole key.
    /// </summary>
    internal static string InstanceOf(string connector)
    {
        if (string.IsNullOrEmpty(connector)) return "";
        int i = connector.LastIndexOf(':');
        return i >= 0 && i + 1 < connector.Length ? connector[(i + 1)..] : connector;
    }

    /// <summary>
    /// On success returns "low:high:kind:instance", such as "12:0:DVI:2". On any failure it returns
    /// a key like "12:0:t5" for target 5, and Collapse reads that ":t" as uncertain.
    /// </summary>
    private static string ConnectorKey(Luid adapter, uint targetId, string kind)
    {
        try
        {
            // Size is taken from the marshaled struct, so the header tells the OS how large the
            // buffer is.
            var info = new TargetDeviceName
            {
                Header = new DeviceInfoHeader
                {
                    Type = GetTargetName,
                    Size = (uint)Marshal.SizeOf<TargetDeviceName>(),
                    Adapter = adapter,
                    Id = targetId,
                },
            };
            // Zero is success; any other return falls through to the fallback key.
            if (DisplayConfigGetDeviceInfo(ref info) == 0)
                return $"{adapter.Low}:{adapter.High}:{kind}:{info.ConnectorInstance}";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        return $"{adapter.Low}:{adapter.High}:t{targetId}";
    }

    /// <summary>
    /// Folds the built-in DisplayPort label into plain DisplayPort, so both group and match
    /// together in Collapse.
    /// </summary>
    private static string Normalize(string kind) => kind switch
    {
        "DisplayPort(내장)" => "DisplayPort",
        "DisplayPort" => "DisplayPort",
        _ => kind,
    };

    /// <summary>
    /// Size = 64 pads each element to 64 bytes even though only the leading fields are declared, so
    /// the modes array has that stride.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct ModeInfo
    {
        public uint InfoType;
        public uint Id;
        public Luid Adapter;
    }

    private struct Luid { public uint Low; public int High; }

    private struct PathInfo { public SourceInfo Src; public TargetInfo Tgt; public uint Flags; }

    private struct Rational { public uint Num; public uint Den; }

    private struct SourceInfo { public Luid Adapter; public uint Id; public uint ModeIdx; public uint Status; }

    /// <summary>
    /// The Unicode char set makes the two ByValTStr fields fixed UTF-16 buffers of 64 and 128
    /// characters inside the struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TargetDeviceName
    {
        public DeviceInfoHeader Header;
        public uint Flags;
        public uint OutputTechnology;
        public ushort EdidManufactureId;
        public ushort EdidProductCodeId;
        public uint ConnectorInstance;       // 물리 커넥터 번호
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string FriendlyName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string DevicePath;
    }

    private struct TargetInfo
    {
        public Luid Adapter;
        public uint Id;
        public uint ModeIdx;
        public uint Technology;
        public uint Rotation, Scaling;
        public Rational Refresh;
        public uint ScanLine;
        /// <summary>
        /// Marshaled as a four-byte Win32 BOOL.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool Available;
        public uint Status;
    }

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref TargetDeviceName packet);

    private struct DeviceInfoHeader { public uint Type; public uint Size; public Luid Adapter; public uint Id; }

    /// <summary>검사용 진단. OS가 본 출력을 커넥터 순으로 한 줄씩 적는다.</summary>
    public static IReadOnlyList<string> Diagnose()
        => Read().OrderBy(x => x.connector).ThenBy(x => x.target).Select(x =>
            $"{x.kind} · 목표{x.target} · {(x.active ? "연결" : "빈포트")} · {x.connector}").ToList();

    /// <summary>
    /// Groups by kind with the largest group first, as in "DisplayPort 2 · HDMI 1"; the sort is
    /// stable, so equal counts keep first-seen order.
    /// </summary>
    public static string Summarize(IEnumerable<GpuOutput> outs)
        => string.Join(" · ", outs.GroupBy(o => o.Kind).OrderByDescending(g => g.Count())
            .Select(g => $"{g.Key} {g.Count()}"));

    /// <summary>한 어댑터의 출력 목록을 믿을 수 있는가.</summary>
    public static bool Trustworthy(IEnumerable<GpuOutput> ofOneAdapter)
    {
        // Reuses the caller's list when it already is one, since it is read more than once below.
        var list = ofOneAdapter as IReadOnlyList<GpuOutput> ?? ofOneAdapter.ToList();
        if (list.Count == 0) return false;
        if (list.Any(x => !x.Certain)) return false;         // 한쪽이라도 모르면 믿지 않는다
        // Trusted only when one to SaneMax outputs are present and every key came from the
        // connector query.
        return list.Count <= SaneMax;
    }
}
