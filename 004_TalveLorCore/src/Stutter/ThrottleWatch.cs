using System;
using System.Runtime.InteropServices;

namespace TalveLor.Core.Stutter;

/// <summary>
/// 전력·열에 걸려 CPU 를 강제로 낮췄는지를 PDH 성능 카운터로 읽는다.
///
/// 카운터 셋은 OS 버전마다 다르며 아예 없는 경우도 있다. 그래서 「0」은 「제한이 없다」가 아니라 「모른다」다 — <see cref="Reading.Trusted"/> 가
/// 아니면 읽은 것 자체를 쓰지 않는다.
/// </summary>
public sealed class ThrottleWatch : IDisposable
{
    /// <summary>
    /// Bit masks tested against the Performance Limit Flags counter; bit 0x1 means thermal, bit 0x2
    /// means power.
    /// </summary>
    private const uint LimitThermal = 0x1;
    private const uint LimitPower = 0x2;

    public string OpenError { get; private set; } = "";

    /// <summary>
    /// Query and counter handles; a counter handle stays zero when its counter could not be added,
    /// and Read checks that before formatting.
    /// </summary>
    private nint _query, _cFlags, _cPerf;
    private bool _opened;

    public bool Open()
    {
        // A second Open is a no-op, so the query is never opened twice.
        if (_opened) return true;
        try
        {
            if (PdhOpenQueryW(null, nint.Zero, out _query) != 0)
            {
                OpenError = "성능 카운터를 열지 못했습니다.";
                return false;
            }

            // 「_Total」 은 논리 CPU 하나가 아니라 전체다.
            var hr1 = PdhAddEnglishCounterW(_query,
                @"\Processor Information(_Total)\Performance Limit Flags", nint.Zero, out _cFlags);
            var hr2 = PdhAddEnglishCounterW(_query,
                @"\Processor Information(_Total)\% Processor Performance", nint.Zero, out _cPerf);

            // Opening succeeds if either counter was added; only both missing is a failure, and
            // then the query is closed so Dispose finds nothing to close.
            if (hr1 != 0 && hr2 != 0)
            {
                // 두 카운터가 모두 없다 — 이 PC 는 이 방법으로는 읽을 수 없다. 「0」으로 속이지 않는다.
                OpenError = "이 PC 는 성능 제한 카운터를 제공하지 않습니다.";
                PdhCloseQuery(_query);
                _query = nint.Zero;
                return false;
            }

            // 첫 수집은 기준점만 만든다 — 값이 나오는 것은 두 수집 뒤다.
            PdhCollectQueryData(_query);
            // Read returns untrusted until this flag is set.
            _opened = true;
            return true;
        }
        // pdh.dll 이나 그 진입점이 없는 환경에서는 예외 없이 실패 사유만 남긴다.
        catch (DllNotFoundException e) { OpenError = e.Message; return false; }
        catch (EntryPointNotFoundException e) { OpenError = e.Message; return false; }
    }

    public Reading Read()
    {
        // Before Open succeeds, or after Dispose, every read is untrusted instead of an exception.
        if (!_opened) return new Reading(false, null, null, null, 0);
        try
        {
            // Each Read collects once, so a value reflects the interval since the previous
            // collection; the first Read after Open already has its baseline.
            if (PdhCollectQueryData(_query) != 0)
                return new Reading(false, null, null, null, 0);

            uint flags = 0;
            bool flagsOk = false;
            if (_cFlags != nint.Zero
                && PdhGetFormattedCounterValue(_cFlags, PdhFmtLarge, out _, out var v1) == 0)
            {
                // Only the low 32 bits are kept; the limit bits tested here are in that range.
                flags = (uint)v1.LargeValue;
                flagsOk = true;
            }

            double? perf = null;
            if (_cPerf != nint.Zero
                && PdhGetFormattedCounterValue(_cPerf, PdhFmtDouble, out _, out var v2) == 0)
                perf = v2.DoubleValue;

            if (!flagsOk)
            {
                // 한계 플래그를 읽지 못하면 Thermal/Power 는 「모른다」다 — false 로 채우지 않는다.
                return new Reading(perf.HasValue, null, null, perf, 0);
            }

            return new Reading(
                true,
                (flags & LimitThermal) != 0,
                (flags & LimitPower) != 0,
                perf,
                flags);
        }
        // 수집 도중 끊기면 「모름」이지 「제한 없음」이 아니다.
        catch (Exception e) when (e is AccessViolationException or SEHException)
        {
            return new Reading(false, null, null, null, 0);
        }
    }

    public void Dispose()
    {
        if (_query != nint.Zero)
        {
            // Close failures are swallowed so Dispose never throws; the handle is cleared either
            // way.
            try { PdhCloseQuery(_query); }
            catch { }
            _query = nint.Zero;
        }
        _opened = false;
    }

    // 카운터가 64비트 정수로 올 때마다 LargeValue 를 읽는다. Int64 카운터에 DoubleValue 로
    // 접근하면 1e-320 류의 비정규 실수가 나와 쓸모없는 값이 되고, 플래그가 전부 0처럼 보인다.
    private const uint PdhFmtDouble = 0x00000200;
    private const uint PdhFmtLarge = 0x00000400;

    /// <summary>
    /// Status sits at offset 0 and the double and 64-bit views share offset 8, so only the field
    /// matching the requested format holds a meaningful value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct PdhFmtCounterValue
    {
        [FieldOffset(0)] public uint CStatus;
        [FieldOffset(8)] public double DoubleValue;
        [FieldOffset(8)] public long LargeValue;
    }

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern uint PdhOpenQueryW(string? dataSource, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode, ExactSpelling = true,
        EntryPoint = "PdhAddEnglishCounterW")]
    private static extern uint PdhAddEnglishCounterW(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll", ExactSpelling = true)]
    private static extern uint PdhCollectQueryData(nint query);

    [DllImport("pdh.dll", ExactSpelling = true)]
    private static extern uint PdhGetFormattedCounterValue(
        nint counter, uint format, out uint type, out PdhFmtCounterValue value);

    [DllImport("pdh.dll", ExactSpelling = true)]
    private static extern uint PdhCloseQuery(nint query);

    /// <summary>
    /// <paramref name="Trusted"/> 가 거짓이면 나머지 필드는 의미가 없다 — 쓰지 말 것.
    /// 참이어도 <paramref name="Thermal"/>/<paramref name="Power"/> 가 널일 수 있다: 플래그는 못 읽었는데 성능 비율만 읽힌 경우다.
    /// </summary>
    public readonly record struct Reading(
        bool Trusted,
        bool? Thermal,    // 열로 제한됐는가
        bool? Power,      // 전력으로 제한됐는가
        double? PerfPercent,
        uint RawFlags);
}
