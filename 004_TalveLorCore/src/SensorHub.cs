using LibreHardwareMonitor.Hardware;
using TalveLor.Core.Sensors;

namespace TalveLor.Core;

/// <summary>LibreHardwareMonitorLib 을 모니터·원격측정이 공유하는 EXE 박스 센서 계층</summary>
/// <remarks>
/// 이 하나를 내부 모니터의 폴링 루프와 원격측정 에이전트가 함께 쓴다. 소유는 처음 읽는 쪽이지만 종료는 마지막에 남은 쪽이다 —
/// 모니터를 닫을 때 엔진까지 내리면 원격측정이 센서 없이 남고, 그 역도 같다.
/// </remarks>
public sealed class SensorHub : IDisposable
{
    /// <summary>모니터·원격측정이 공유하는 단일 LHM 트리</summary>
    private static ITree? Tree;
    private static int _holders;
    private static readonly object Gate = new();

    /// <summary>이 인스턴스가 Open 한 참조. 같은 인스턴스가 Open 을 거듭해도 한 번만 센다.</summary>
    private bool Opened;

    private bool _disposed;

    /// <summary>트리에 매달리지 못한 장치(이름 · 예외형).</summary>
    private readonly SortedSet<string> Failed = new(StringComparer.Ordinal);

    /// <summary>스왑이 검증할 트리 접합. 실제 것은 LHM 을 여는 어댑터다.</summary>
    internal interface ITree
    {
        void Open();
        void Close();
        IEnumerable<IHardware> Hardware { get; }
    }

    private sealed class LhmTree : ITree
    {
        /// <summary>
        /// Every device class is enabled. Anything that fails is kept out per device by Read, not
        /// by these flags.
        /// </summary>
        private readonly Computer Computer = new()
        {
            IsCpuEnabled = true,
            IsGpuEnabled = true,
            IsMemoryEnabled = true,
            IsMotherboardEnabled = true,
            IsStorageEnabled = true,
            IsControllerEnabled = true,
            IsPsuEnabled = true,
        };

        public void Open() => Computer.Open();
        public void Close() => Computer.Close();
        public IEnumerable<IHardware> Hardware => Computer.Hardware;
    }

    /// <summary>진단 표시까지 지나지 않은 원본 트리 — 원격진단의 센서 DTO 가 이것을 받는다</summary>
    public sealed record RawSensor(
        string Hardware, string HardwareType, string Name, string SensorType, float? Value, bool Kept);

    /// <summary>트리 생성 지점. 공유 트리가 없을 때 이것으로 만든다.</summary>
    internal static Func<ITree> NewTree = () => new LhmTree();

    /// <summary>공유 트리를 쥔 인스턴스 수</summary>
    internal static int Holders
    {
        // The count is read under the same lock that Open and Dispose change it under.
        get { lock (Gate) { return _holders; } }
    }

    /// <summary>기판 센서 맵을 고를 기판 이름</summary>
    public string? Board { get; set; }

    /// <summary>마지막 Read 에 적용된 기판 센서 맵</summary>
    public BoardSensorMapEntry? AppliedMap { get; private set; }

    /// <summary>공유 트리의 참조를 올려 트리가 아직 없으면 지금 연다.</summary>
    public void Open()
    {
        lock (Gate)
        {
            OpenLocked();
        }
    }

    private void OpenLocked()
    {
        if (_disposed)
        {
            return;
        }

        if (Tree == null)
        {
            // Tree is assigned only after tree.Open returns. If Open throws, Tree stays null and
            // the holder count is unchanged, so the next call builds a new tree.
            var tree = NewTree();
            tree.Open();
            Tree = tree;
        }

        // The per-instance flag keeps repeated Open or Read calls from raising the count more than
        // once per instance.
        if (!Opened)
        {
            // The board's model picks the board sensor map; a caller that already knows it keeps
            // its own.
            Board ??= SystemScanner.ScanBoard()?.Product;
            _holders++;
            Opened = true;
        }
    }

    /// <summary>필요하면 Open 한 뒤 현재 트리를 갱신해 읽는다.</summary>
    /// <remarks>Dispose 된 뒤에는 빈 행렬을 돌려준다.</remarks>
    public IReadOnlyList<SensorReading> Read()
    {
        lock (Gate)
        {
            if (_disposed)
            {
                return Array.Empty<SensorReading>();
            }

            OpenLocked();

            return ReadLocked();
        }
    }

    /// <summary>잠금을 쥔 상태의 읽기</summary>
    private IReadOnlyList<SensorReading> ReadLocked()
    {
        // The time is taken once, so every reading from one Read shares the same timestamp.
        var now = DateTime.Now;

        var result = new List<SensorReading>();
        foreach (var h in Tree!.Hardware)
        {
            try
            {
                Collect(h, now, result);
            }
            catch (Exception ex) when (
                ex is NullReferenceException or InvalidOperationException
                   or System.ComponentModel.Win32Exception
                   or System.Runtime.InteropServices.COMException
                   or IndexOutOfRangeException or ArgumentException)
            {
                // 한 장치가 죽어도 나머지는 계속 읽도록 장치 단위로만 놓아 둔다. 기대 밖의 예외는 잡지 않는다.
                Remember(h, ex);
            }
        }

        // The board map relabels readings only after all devices are collected. AppliedMap is
        // replaced on every Read, including with null when no map applies.
        var mapped = BoardSensorMap.Embedded.Apply(Board, result, out var applied);
        AppliedMap = applied;
        return mapped;
    }

    /// <summary>적용된 기판 센서 맵의 설명. 적용된 맵이 없으면 null.</summary>
    public string? MapNote => AppliedMap is { } map ? BoardSensorMap.Note(map) : null;

    /// <summary>VRM 센서가 없는 기판의 이유 문구. 없으면 null.</summary>
    public string? VrmAbsentReason => BoardSensorMap.Embedded.VrmAbsentReason(Board);

    /// <summary>모니터·원격측정이 공유하는 같은 트리의 진단 표시까지 안 건넌 센서</summary>
    public IReadOnlyList<RawSensor> ReadRaw()
    {
        var result = new List<RawSensor>();

        lock (Gate)
        {
            if (_disposed)
            {
                return result;
            }

            OpenLocked();

            foreach (var h in Tree!.Hardware)
            {
                try
                {
                    // Failures here are not passed to Remember, so FailedDevices reflects only
                    // Read.
                    CollectRaw(h, result);
                }
                catch (Exception ex) when (
                    ex is NullReferenceException or InvalidOperationException
                       or System.ComponentModel.Win32Exception
                       or System.Runtime.InteropServices.COMException
                       or IndexOutOfRangeException or ArgumentException)
                {
                    // Read 와 같은 장치 단위 보존.
                }
            }
        }

        return result;
    }

    private static void CollectRaw(IHardware hw, List<RawSensor> into)
    {
        hw.Update();

        foreach (var s in hw.Sensors)
        {
            into.Add(new(hw.Name, hw.HardwareType.ToString(), s.Name, s.SensorType.ToString(), s.Value,
                Map(s.SensorType) != SensorKind.Other));
        }

        foreach (var sub in hw.SubHardware)
        {
            CollectRaw(sub, into);
        }
    }

    /// <summary>공유 트리의 장치 중 수집에 매달리지 못한 것(장치 종류·이름 · 예외형)</summary>
    public IReadOnlyList<string> FailedDevices
    {
        // A copy is returned under the lock, so callers never enumerate the set while a read is
        // adding to it.
        get { lock (Gate) { return Failed.ToList(); } }
    }

    private void Remember(IHardware hw, Exception ex)
    {
        string name;
        // Reading the name can itself throw on a broken device, so a fixed label is used in that
        // case.
        try { name = $"{hw.HardwareType}/{hw.Name}"; }
        catch { name = "(이름을 읽지 못한 장치)"; }

        // 형까지만 둔다.
        Failed.Add($"{name} · {ex.GetType().Name}");
    }

    /// <summary>공유 트리를 닫고 실패 목록을 비운 뒤 다시 연다. 실패하면 false.</summary>
    public bool Reopen()
    {
        lock (Gate)
        {
            if (_disposed)
            {
                return false;
            }

            // This closes the tree for every holder, not just this one. The holder count and the
            // other instances' Opened flags are left as they are, so they pick up the new tree on
            // their next read.
            try { Tree?.Close(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { /* 이미 닫힌 트리일 수 있다 */ }
            Tree = null;
            Failed.Clear();

            try
            {
                // Opened is already true for a holder, so reopening does not count this instance
                // twice.
                OpenLocked();
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        }
    }

    private static void Collect(IHardware hw, DateTime now, List<SensorReading> into,
        HardwareKind? inherited = null)
    {
        hw.Update();

        var kind = inherited ?? MapHardware(hw.HardwareType);

        foreach (var s in hw.Sensors)
        {
            var value = Map(s.SensorType);
            // Sensor types with no SensorKind are dropped here. ReadRaw keeps them, with Kept set
            // to false.
            if (value == SensorKind.Other)
            {
                continue;
            }

            into.Add(new SensorReading(hw.Name, kind, s.Name, value, s.Value, now));
        }

        // 하위 장치는 부모의 장치 종류를 물려받는다.
        foreach (var sub in hw.SubHardware)
        {
            // Passing kind down makes sub-devices report the top-level device's kind, not their
            // own HardwareType.
            Collect(sub, now, into, kind);
        }
    }

    private static HardwareKind MapHardware(HardwareType t) => t switch
    {
        HardwareType.Cpu => HardwareKind.Cpu,
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel => HardwareKind.Gpu,
        HardwareType.Memory => HardwareKind.Memory,
        HardwareType.Motherboard or HardwareType.SuperIO or HardwareType.EmbeddedController => HardwareKind.Motherboard,
        HardwareType.Storage => HardwareKind.Storage,
        HardwareType.Psu => HardwareKind.Psu,
        HardwareType.Cooler => HardwareKind.Cooler,
        _ => HardwareKind.Other,
    };

    private static SensorKind Map(SensorType t) => t switch
    {
        SensorType.Temperature => SensorKind.Temperature,
        SensorType.Voltage => SensorKind.Voltage,
        SensorType.Power => SensorKind.Power,
        SensorType.Fan => SensorKind.Fan,
        SensorType.Clock => SensorKind.Clock,
        SensorType.Load => SensorKind.Load,
        SensorType.Level => SensorKind.Level,
        SensorType.Timing => SensorKind.Timing,
        SensorType.Data => SensorKind.Data,
        _ => SensorKind.Other,
    };

    public void Dispose()
    {
        lock (Gate)
        {
            // This is set before the Opened check, so an instance that never opened still refuses
            // later Open, Read and ReadRaw calls.
            _disposed = true;

            if (!Opened)
            {
                return;
            }

            Opened = false;
            // Only the last instance to let go closes the shared tree. With two holders, the first
            // Dispose drops the count from 2 to 1 and returns, leaving the tree open for the
            // other.
            if (--_holders > 0)
            {
                return;
            }

            try
            {
                Tree?.Close();
            }
            catch
            {
                // 종료 구간이다. 닫기 실패가 종료를 막지 않게 한다.
            }

            Tree = null;
        }
    }
}
