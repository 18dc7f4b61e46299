using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Safety;

/// <summary>
/// 부하의 온도·전력 안전장치 (바이블 11·29절). 순수 로직 — 센서 수집은 호출부.
/// 한계 도달 → 부하 50% 감소 → N초(기본 3초) 내 미회복 시 전체 중단 → 재개 시 Normal 복귀.
/// 필수 센서(CPU/GPU 온도)를 읽을 수 없으면 시작 자체 거부 (바이블 29.1절).
/// </summary>
public sealed class SafetyGuard
{
    private readonly TimeSpan _grace;
    private readonly Dictionary<string, GuardLimit> _limits;
    private readonly object _gate = new();
    private DateTime? _reducedSince;
    private GuardState _state = GuardState.Normal;
    private const float RecoverMargin = 5f; // 한계보다 이만큼 아래로 내려와야 회복

    public SafetyGuard(IEnumerable<GuardLimit> limits, TimeSpan? grace = null)
    {
        // ToDictionary throws if two limits share a name, and names differ only by case count as
        // duplicates. Later lookups by name also ignore case.
        _limits = limits.ToDictionary(l => l.Name, StringComparer.OrdinalIgnoreCase);
        _grace = grace ?? TimeSpan.FromSeconds(3);
    }

    public GuardState State { get { lock (_gate) return _state; } }

    public float? CpuTempLimit => _limits.TryGetValue("CpuTemp", out var l) ? l.Limit : null;

    public void SetCpuTempLimit(float limit)
    {
        // This only replaces an entry that already exists. If no "CpuTemp" limit was configured,
        // the call does nothing and never adds one.
        lock (_gate)
            if (_limits.TryGetValue("CpuTemp", out var l)) _limits["CpuTemp"] = l with { Limit = limit };
    }

    // 내장 그래픽 온도 한계를 바꾼다.
    public void SetIGpuTempLimit(float limit)
    {
        lock (_gate)
            if (_limits.TryGetValue("IGpuTemp", out var l)) _limits["IGpuTemp"] = l with { Limit = limit };
    }

    /// <summary>다음 루프에 적용할 부하 배율 (Normal 1.0 / Reduced 0.5 / Aborted 0).</summary>
    public double LoadScale
    {
        get
        {
            lock (_gate)
                return _state switch
                {
                    GuardState.Normal => 1.0,
                    GuardState.Reduced => 0.5,
                    _ => 0.0
                };
        }
    }
    /// <summary>
    /// 바이블 11/29.1절 공통 한계. CPU·그래픽카드 온도는 필수 센서다.
    /// 제품 한계표를 못 찾았을 때의 출발점이다.
    /// </summary>
    public static IReadOnlyList<GuardLimit> FactoryDefaults() => new[]
    {
        new GuardLimit("CpuTemp", 95f, Required: true),
        new GuardLimit("GpuTemp", 90f, Required: true),
        new GuardLimit("GpuHotspot", 105f, Required: false),
        new GuardLimit("VrmTemp", 100f, Required: false),
        new GuardLimit("CpuPower", 400f, Required: false),
        new GuardLimit("GpuPower", 600f, Required: false),
        new GuardLimit("IGpuTemp", 95f, Required: false),
    };

    /// <summary>
    /// 원격 모드 기본값 — CPU·그래픽카드·전원부 온도 한계를 10 낮춘다.
    /// 작업장(콘솔) 모드는 <see cref="FactoryDefaults"/> 그대로.
    /// </summary>
    public static IReadOnlyList<GuardLimit> RemoteDefaults()
        => FactoryDefaults().Select(l => TightenInRemote(l.Name) ? l.Tightened(10f) : l).ToList();

    private static bool TightenInRemote(string name)
        => name is "CpuTemp" or "GpuTemp" or "VrmTemp";

    /// <summary>필수 센서 검증은 현재 성공적으로 읽은 센서 값으로만 한다.</summary>
    public bool CanStartLoad(SafetyReadings r, out string reason, bool hasDiscreteGpu = true)
    {
        // With no discrete GPU, "GpuTemp" is dropped from the required set. A required name that
        // Value does not map always reads null, so it always blocks the start.
        var missing = _limits.Values.Where(l => l.Required)
            .Where(l => hasDiscreteGpu || l.Name != "GpuTemp")
            .Where(l => Value(r, l.Name) is null)
            .Select(l => Korean(l.Name)).ToList();
        if (missing.Count > 0)
        {
            reason = $"필수 센서를 읽을 수 없습니다: {string.Join(", ", missing)}. 온도를 감시할 수 없는 상태에서는 부하 검사를 진행하지 않습니다.";
            return false;
        }
        reason = "";
        return true;
    }

    /// <summary>필수 센서 중 그래픽카드 온도 하나만 비어 있는가.</summary>
    public bool OnlyGpuTempMissing(SafetyReadings r, bool hasDiscreteGpu = true)
    {
        var blank = _limits.Values.Where(l => l.Required)
            .Where(l => hasDiscreteGpu || l.Name != "GpuTemp")
            .Where(l => Value(r, l.Name) is null)
            .Select(l => l.Name).ToList();
        // This is true only when "GpuTemp" is the single missing required sensor. With
        // hasDiscreteGpu false it is never true.
        return blank.Count == 1 && blank[0] == "GpuTemp";
    }

    /// <summary>들어온 시점에 이미 한계를 넘긴 값을 부하 시작 전에 반영한다.</summary>
    public bool Reduce(DateTime now)
    {
        lock (_gate)
        {
            // Reduce works only from Normal. If the guard is already Reduced or Aborted, it
            // returns false and does not restart the grace timer.
            if (_state != GuardState.Normal) return false;
            _state = GuardState.Reduced;
            _reducedSince = now;
            return true;
        }
    }

    /// <summary>
    /// 상태 전이. 온도/전력이 한계 위반(CPU/GPU 온도는 필수): 첫 위반 → Reduced,
    /// 그 후 grace 내 미회복 → Aborted. Reduced 상태에서 margin 이내 안정 → Normal 회복.
    /// </summary>
    public GuardVerdict Evaluate(SafetyReadings r, DateTime now)
    {
        lock (_gate)
            return EvaluateLocked(r, now);
    }

    private GuardVerdict EvaluateLocked(SafetyReadings r, DateTime now)
    {
        // Aborted is terminal: readings are ignored until Reset.
        if (_state == GuardState.Aborted)
            return new GuardVerdict(GuardState.Aborted, Array.Empty<GuardBreach>(), "이미 중단됨");

        var breaches = new List<GuardBreach>();
        foreach (var lim in _limits.Values)
        {
            var v = Value(r, lim.Name);
            // A null reading never counts as a breach. Reaching the limit exactly does count:
            // CpuTemp 95.0 against a limit of 95 breaches.
            if (v is not null && v.Value >= lim.Limit)
                breaches.Add(new GuardBreach(lim.Name, v.Value, lim.Limit, now));
        }

        if (breaches.Count > 0)
        {
            // The first breach reduces load at once, and the grace period is timed from this
            // moment. With the default 3 s, reduced at t=0 and still breaching at t=3 s means
            // Aborted.
            if (_state == GuardState.Normal)
            {
                _state = GuardState.Reduced;
                _reducedSince = now;
                return new GuardVerdict(GuardState.Reduced, breaches, $"{Describe(breaches)} 한계 도달 → 부하 즉시 50% 감소");
            }
            // 이미 감소 중인데 계속 위반 → grace 초과 시 전체 중단
            if (_reducedSince is { } since && (now - since) >= _grace)
            {
                _state = GuardState.Aborted;
                return new GuardVerdict(GuardState.Aborted, breaches, $"{_grace.TotalSeconds:0}초 내 미회복 ({Describe(breaches)}) → 전 부하 정지");
            }
            // Still breaching within the grace period keeps the state Reduced, and the timer is
            // not reset.
            return new GuardVerdict(GuardState.Reduced, breaches, "감소 상태 유지 — 회복 대기 중");
        }

        // 위반 없음
        if (_state == GuardState.Reduced)
        {
            // 한계 바로 아래(한계-5℃ 이내)에는 아직 머물고 있다 — 그 틈에 재개하면
            // 곧 다시 한계에 닿아 감소/복귀를 반복하게 된다.
            if (!WellUnder(r))
                return new GuardVerdict(GuardState.Reduced, Array.Empty<GuardBreach>(), "한계 바로 아래 — 여유를 두고 더 식히는 중");

            // Going back to Normal needs every readable sensor below its limit minus
            // RecoverMargin, not just below the limit.
            _state = GuardState.Normal;
            _reducedSince = null;
            return new GuardVerdict(GuardState.Normal, Array.Empty<GuardBreach>(), "한계 아래로 회복 — 부하 복귀");
        }
        return new GuardVerdict(GuardState.Normal, Array.Empty<GuardBreach>(), null);
    }

    private bool WellUnder(SafetyReadings r)
    {
        foreach (var lim in _limits.Values)
        {
            var v = Value(r, lim.Name);
            // For example, CpuTemp with a limit of 95 must read below 90. A reading of exactly
            // 90.0 keeps the state Reduced.
            if (v is not null && v.Value >= lim.Limit - RecoverMargin) return false;
        }
        return true;
    }

    /// <summary>
    /// Reset is the only way out of Aborted.
    /// </summary>
    public void Reset() { lock (_gate) ResetLocked(); }

    private void ResetLocked()
    {
        _state = GuardState.Normal;
        _reducedSince = null;
    }

    private static string Describe(IReadOnlyList<GuardBreach> b)
        => string.Join(", ", b.Select(x => $"{Korean(x.Name)} {x.Value:0.0}"));

    /// <summary>
    /// Names not listed here return null, so they never breach and always count as missing.
    /// </summary>
    private static float? Value(SafetyReadings r, string name) => name switch
    {
        "CpuTemp" => r.CpuTemp,
        "GpuTemp" => r.GpuTemp,
        "GpuHotspot" => r.GpuHotspot,
        "VrmTemp" => r.VrmTemp,
        "CpuPower" => r.CpuPower,
        "GpuPower" => r.GpuPower,
        "IGpuTemp" => r.IGpuTemp,
        _ => null
    };

    private static string Korean(string name) => name switch
    {
        "CpuTemp" => "CPU 온도",
        "GpuTemp" => "그래픽카드 온도",
        "GpuHotspot" => "GPU 핫스팟",
        "VrmTemp" => "전원부 온도",
        "CpuPower" => "CPU 전력",
        "GpuPower" => "그래픽카드 전력",
        "IGpuTemp" => "내장 그래픽 온도",
        _ => name
    };
}
