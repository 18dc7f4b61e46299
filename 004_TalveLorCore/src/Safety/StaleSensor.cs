using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Safety;

/// <summary>이번 검사 안에서 <b>얼어 붙은</b> 센서 — 거짓 안전의 한 모양.</summary>
public sealed record FrozenSensor(string Name, double Value, int Rounds);

/// <summary>
/// 이번 검사 안에서 <b>얼어 붙은</b> 센서를 찾는다.
/// 부하 중 온도·전력 값이 여러 주기 동안 <b>한 치도</b> 변하지 않으면 실제 값이 아니라
/// 값이 멈춰 있을 때 나오는 값으로 본다. 값이 바뀌면 그 슬롯은 다시 새로 센다.
/// </summary>
public sealed class StaleSensor
{
    /// <summary>읽히는 센서가 둘 이상일 때 멈춘 것으로 볼 주기 수.</summary>
    public const int FrozenRounds = 12;

    /// <summary>읽히는 센서가 하나뿐일 때 멈춘 것으로 볼 주기 수.</summary>
    public const int FrozenRoundsAlone = 60;

    private static bool IsCpu(string name) => name is "CPU 온도";

    private readonly Dictionary<string, (double Val, int Same)> _seen = new();
    private string _sig = "";
    private int _sigSame;
    private readonly HashSet<string> _told = new(); // 같은 값을 매 주기 새로 표시하지 않도록

    /// <summary>이번 검사에서 얼어 붙은 것으로 밝혀진 센서.</summary>
    public IReadOnlyList<FrozenSensor> Frozen { get; private set; } = Array.Empty<FrozenSensor>();

    public IReadOnlyList<FrozenSensor> Feed(SafetyReadings? r)
    {
        if (r is null) return Array.Empty<FrozenSensor>();

        var list = new (string Name, double? Value)[]
        {
            ("CPU 온도", (double?)r.CpuTemp),
            ("그래픽카드 온도", (double?)r.GpuTemp),
            ("전원부 온도", (double?)r.VrmTemp),
            ("CPU 전력", (double?)r.CpuPower),
        };

        // Coarse and non-finite values are excluded from the joint signature. "R" formatting keeps
        // any change in value visible in the string.
        var readable = list
            .Where(t => t.Value is { } v && double.IsFinite(v) && !IsCoarse(v))
            .Select(t => t.Value!.Value.ToString("R"))
            .ToList();

        // Two or more readable sensors need 12 identical rounds; a single sensor needs 60.
        var needed = readable.Count >= 2 ? FrozenRounds : FrozenRoundsAlone;

        // When nothing is readable, the joint count restarts so an old signature cannot carry
        // over.
        if (readable.Count == 0)
        {
            _sigSame = 0;
            _sig = "";
        }
        else
        {
            var s = string.Join("|", readable);
            // The signature counts up only when all readable values are unchanged together. One
            // moving sensor resets it to 1.
            if (s == _sig) _sigSame++;
            else { _sigSame = 1; _sig = s; }
        }

        var hits = new List<FrozenSensor>();
        foreach (var (name, val) in list)
        {
            // A missing or non-finite value drops that sensor's count, and counting starts again
            // from 1.
            if (val is not { } v || !double.IsFinite(v)) { _seen.Remove(name); continue; }
            // 0.5 의 배수 값은 센서 제어기의 표시 계단 — 드리프트하지 않는다
            if (IsCoarse(v)) { _seen.Remove(name); continue; }
            if (_seen.TryGetValue(name, out var prev) && prev.Val == v)
            {
                var same = prev.Same + 1;
                _seen[name] = (v, same);
                // Both the per-sensor count and the joint count must reach the threshold. _told
                // makes each frozen run report only once.
                if (same >= needed && _sigSame >= needed && _told.Add(name))
                    hits.Add(new FrozenSensor(name, v, same));
            }
            else
            {
                _seen[name] = (v, 1);
                // Any change in value re-arms reporting, so a later freeze is reported again.
                _told.Remove(name);
            }
        }

        if (hits.Count > 0)
            Frozen = Frozen.Concat(hits).ToList();
        return hits;
    }

    /// <summary>0.5 단위로 양자화된 값인가.</summary>
    internal static bool IsCoarse(double v)
    {
        // 45.5 and 46.0 are coarse; 45.25 is not. The 1e-9 tolerance absorbs floating-point error.
        return Math.Abs(v * 2 - Math.Round(v * 2)) < 1e-9;
    }

    /// <summary>경화가 하나라도 보인다.</summary>
    public bool AnyFrozen => Frozen.Count > 0;

    public void Reset()
    {
        // Revivals counts only resets that cleared at least one frozen finding.
        if (Frozen.Count > 0) Revivals++;
        Frozen = Array.Empty<FrozenSensor>();
        _seen.Clear();
        _told.Clear();
        _sig = "";
        _sigSame = 0;
    }

    /// <summary>얼어 붙은 센서가 있던 상태에서 초기화된 횟수.</summary>
    public int Revivals { get; private set; }

    /// <summary>멈춘 센서로 판정이 나면 부하 검사를 중단하는 것이 맞는가.</summary>
    /// <remarks>CPU 온도나 그래픽카드 온도가 멈춘 경우만 중단한다.</remarks>
    public bool MustStop => Frozen.Any(f => f.Name is "CPU 온도" or "그래픽카드 온도");

    public string Describe()
        => Frozen.Count == 0
            ? ""
            : $"센서 값이 {FrozenRounds}주기 연속 한 치도 변하지 않았습니다 — " +
              $"{string.Join(" · ", Frozen.Select(f => $"{f.Name}({f.Value:0.0})"))}. " +
              $"부하 중에는 있을 수 없는 일이라 <b>지금 값을 읽지 못하고 있는 것</b>으로 봅니다. " +
              $"다른 하드웨어 감시 프로그램(제조사 유틸리티·HWiNFO 등)이 센서 통로를 잡고 있으면 이렇게 됩니다. " +
              $"고객 PC 의 이상이라는 뜻이 아닙니다.";
}
