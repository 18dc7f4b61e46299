using System.Runtime.InteropServices;

namespace TalveLor.Core;

/// <summary>
/// 논리 코어별 실제 부하를 잰다.
///
/// 검사의 부하는 작업 항목으로 돌기 때문에 어느 처리기에서 돌았는지 스스로는 알 수 없다.
/// 그래서 운영체제가 잰 처리기별 유휴·사용 시간을 두 번 읽어 그 차이로 부하를 구한다.
///
/// <c>Environment.ProcessorCount</c>는 버퍼의 첫 크기로만 쓴다 — 운영체제가 더 큰 버퍼를
/// 요구하면 크기를 두 배씩 늘려 다시 묻는다.
/// </summary>
public sealed class CpuCoreLoad
{
    /// <summary>
    /// 시스템 처리기 성능 정보 — 처리기마다 유휴·커널·사용자 시간을 돌려준다.
    /// </summary>
    private const int SystemProcessorPerformanceInformation = 8;

    // Windows 구조체 배치 그대로.
#pragma warning disable CS0649
    private struct ProcPerf
    {
        /// <summary>
        /// Field order and types must match the native layout. Five longs plus a uint is 44 bytes,
        /// padded to 48, and Query divides the returned byte count by this size.
        /// </summary>
        public long IdleTime, KernelTime, UserTime, DpcTime, InterruptTime;
        public uint InterruptCount;
    }
#pragma warning restore CS0649

    /// <summary>
    /// These are the previous sample, kept per core. They are replaced on every successful Query,
    /// even when the result is null, so the call after a core-count change compares properly.
    /// </summary>
    private long[]? _prevIdle;
    private long[]? _prevBusy;

    /// <summary>이 부하(%) 이상이면 바쁜 코어로 센다.</summary>
    public const double BusyPercent = 50;

    /// <summary>마지막으로 읽은 코어 수.</summary>
    public int Count { get; private set; }

    /// <summary>한 조각 동안 바쁨이었던 코어 최대 수.</summary>
    public int MaxBusyAtOnce { get; private set; }

    /// <summary>
    /// 지금 읽는다.
    ///
    /// 코어별 부하(%)를 돌려준다. Windows 가 아니거나, 읽기에 실패했거나, 첫 표본이라
    /// 비교할 앞 값이 없거나, 코어 수가 바뀌었으면 null 이다.
    /// </summary>
    public double[]? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;

        var now = Query();
        if (now == null || now.Length == 0) return null;

        var idle = new long[now.Length];
        var busy = new long[now.Length];
        ProcPerf[] c = now;
        for (int i = 0; i < c.Length; i++)
        {
            idle[i] = c[i].IdleTime;
            // Kernel time includes idle time, so busy here is total elapsed and idle is a part of
            // it.
            busy[i] = c[i].KernelTime + c[i].UserTime;
        }

        // The old values are taken before overwriting, so the first call only stores a baseline
        // and returns null.
        var (prevIdle, prevBusy) = (_prevIdle, _prevBusy);
        _prevIdle = idle;
        _prevBusy = busy;
        if (prevIdle == null || prevBusy == null || prevIdle.Length != now.Length) return null;

        var pct = new double[now.Length];
        for (int i = 0; i < pct.Length; i++)
        {
            long dBusy = busy[i] - prevBusy[i];
            long dIdle = idle[i] - prevIdle[i];
            // Example: dBusy 1000 and dIdle 250 gives 75%. A zero or negative delta (no time
            // passed) reads as 0 rather than dividing by zero.
            pct[i] = dBusy <= 0
                ? 0
                : Math.Clamp(100.0 * (dBusy - dIdle) / dBusy, 0, 100);
        }

        // Count and MaxBusyAtOnce only change on calls that return a value. MaxBusyAtOnce never
        // decreases over this instance's lifetime.
        Count = pct.Length;
        int busyNow = pct.Count(p => p >= BusyPercent);
        if (busyNow > MaxBusyAtOnce) MaxBusyAtOnce = busyNow;
        return pct;
    }

    private static ProcPerf[]? Query()
    {
        // 첫 크기는 처리기 수(최소 8) — 모자라면 두 배씩 늘려 세 번까지 묻는다.
        int capacity = Math.Max(Environment.ProcessorCount, 8);

        // Capacity goes 8→16→32 on a machine with up to 8 processors; if even the third size is
        // too small, this returns null.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            int structSize = Marshal.SizeOf<ProcPerf>();
            int bufSize = structSize * capacity;
            var buffer = Marshal.AllocHGlobal(bufSize);
            try
            {
                int status = NtQuerySystemInformation(SystemProcessorPerformanceInformation,
                    buffer, bufSize, out int returned);
                // Continue still runs finally, so each too-small buffer is freed before the larger
                // one is allocated.
                if (status == unchecked((int)0xC0000004)) // STATUS_INFO_LENGTH_MISMATCH — 더 큰 버퍼로 다시.
                {
                    capacity *= 2;
                    continue;
                }
                if (status != 0 || returned < structSize) return null;

                // Integer division drops any trailing partial record.
                int count = returned / structSize;
                var result = new ProcPerf[count];
                for (int i = 0; i < count; i++)
                    result[i] = Marshal.PtrToStructure<ProcPerf>(buffer + i * structSize);
                return result;
            }
            catch (Exception) // DLL 없음 등 — 조용히 넘어간다.
            {
                return null;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        return null;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQuerySystemInformation(int systemInformationClass,
        nint systemInformation, int systemInformationLength, out int returnLength);
}
