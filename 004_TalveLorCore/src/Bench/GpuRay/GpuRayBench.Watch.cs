using TalveLor.Core.Bench.Ray;

namespace TalveLor.Core.Bench.GpuRay;

public sealed partial class GpuRayBenchSession
{
    /// <summary>
    /// 프레임 사이마다 불린다 — CPU 세션과 같은 규칙에 그래픽 온도계를 쓴다(내장 그래픽은 CPU 다이의 온도).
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
            var temp = _discrete ? r.GpuTemp : r.IGpuTemp ?? r.CpuTemp;
            _lastNotNormal = BenchWatch.Stop(_guard, r, temp, now, BlindGrace, ref _blindSince, out var blind);
            if (blind) EndedBlind = true;
            return _lastNotNormal;
        }
    }
}
