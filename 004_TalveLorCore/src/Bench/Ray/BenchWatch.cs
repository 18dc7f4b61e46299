using TalveLor.Core.Report;
using TalveLor.Core.Safety;

namespace TalveLor.Core.Bench.Ray;

/// <summary>
/// 벤치마크가 도는 동안의 감시 한 걸음 — 두 세션(CPU·그래픽)이 같은 규칙을 쓴다.
/// </summary>
internal static class BenchWatch
{
    /// <summary>
    /// 읽은 값 하나로 판정한다: 온도(<paramref name="temp"/>)가 없으면 눈먼 시간을 재기 시작하고
    /// <paramref name="grace"/>를 넘으면 멈춘다(<paramref name="blind"/>). 온도가 있으면 안전장치가
    /// 평상시(Normal)가 아닐 때 멈춘다.
    /// </summary>
    internal static bool Stop(SafetyGuard guard, SafetyReadings r, float? temp, DateTime now, TimeSpan grace,
        ref DateTime? blindSince, out bool blind)
    {
        blind = false;
        if (temp is null)
        {
            blindSince ??= now;
            blind = now - blindSince.Value > grace;
            return blind;
        }
        blindSince = null;
        return guard.Evaluate(r, now).State != GuardState.Normal;
    }

    /// <summary>표본 간격이 지났으면 표본 하나를 남긴다.</summary>
    internal static void Sample(List<TempSample> temps, SafetyReadings r, DateTime now, TimeSpan every)
    {
        lock (temps)
            if (temps.Count == 0 || now - temps[^1].At >= every) temps.Add(TempSample.Of(r, now));
    }
}

public sealed partial class RayBenchSession
{
    /// <summary>
    /// 타일 사이마다 불린다 — 정해진 간격으로 센서를 읽어 표본을 남기고, CPU 온도를 오래 못 읽었거나
    /// 안전장치가 평상시가 아니면 true(멈춤).
    /// </summary>
    private bool NotNormal()
    {
        lock (_pollGate)
        {
            var now = DateTime.Now;
            if (now - _lastPoll < _guardPoll) return _lastNotNormal;
            _lastPoll = now;
            var r = _read();
            BenchWatch.Sample(_temps, r, now, _sampleEvery);
            _lastNotNormal = BenchWatch.Stop(_guard, r, r.CpuTemp, now, _blindGrace, ref _blindSince, out var blind);
            if (blind) EndedBlind = true;
            return _lastNotNormal;
        }
    }
}
