using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Report;

/// <summary>
/// "이 CPU 가 어디에 걸려서 떨어진 건가" 를 온도/전력 그래프의 정황으로 가려내는 판정.
///
/// ── 왜 이 판정인가 ──────────────────────────────────────────────
///
/// CPU 는 온도(Tjmax)와 전력(PPT) 두 가지에 걸립니다. 한쪽에 걸리면 클럭을 스스로 내립니다.
///
///   · 쿨러 문제 → 온도가 천장에 닿고, 전력은 여유가 있다.
///   · 전력 한도 → 소비 전력이 제한선에 닿고, 온도는 여유가 있다.
///
/// 표본마다 CPU 온도(Cpu)와 CPU 전력(CpuW)이 붙어 있어 두 경우를 가려낼 수 있습니다.
///
/// ── 규칙을 한 곳에 모으는 이유 ──────────────────────────────────
///
/// 이 판이 등급이나 권고에 영향을 주지는 않지만, 보고서가 무엇을 말할지를 정합니다.
/// 그래서 규칙은 이 한 곳에 두고, 보고서를 그리는 쪽은 모두 이 판정을 받습니다.
///
/// ── 왜 측정 마지막 구간만 보는가 ────────────────────────────────
///
/// 떨어지는 순간은 표본이 채 쌓이기 전이라 껐는지 스로틀했는지 구별되지 않습니다.
/// 측정 끝 직전의 숙성 구간만 봅니다.
///
/// ── 전력 천장은 미리 정해진 값이 아닙니다 ────────────────────────
///
/// PPT 는 메인보드마다 다르므로, 측정 전체에서 이 기기가 낸 가장 높은 전력을
/// 이 기기의 전력 천장으로 봅니다. 온도 한계(Tjmax)는 호출하는 쪽이 넘겨 줍니다.
/// </summary>
public static class ThrottleCause
{
    /// <summary>Tjmax 에 이만큼 못 미치면 "온도에 닿았다" 로 봅니다.</summary>
    public const float NearTjmax = 3f;

    /// <summary>최댓값에서 이만큼(비율) 아래까지를 "전력 천장에 닿았다" 로 봅니다 —
    /// 꼭대기만이 아니라 그 언저리로 잡습니다.</summary>
    public const double NearPowerCeiling = 0.03;

    /// <summary>어느 쪽이든 이만큼이 해당 구간에 들어가 있어야 그쪽 사유로 봅니다.</summary>
    public const double Majority = 0.6;

    /// <summary>구간을 판정 재료로 삼으려면 표본이 이만큼은 쌓여 있어야 합니다.</summary>
    public const int MinSamples = 12;

    /// <summary>비율을 따질 측정 마지막 구간 — 전체 표본의 25% 입니다.</summary>
    private const double Window = 0.25;

    public static ThrottleCauseResult Judge(
        IReadOnlyList<TempSample> temps,
        ClockJudgement? clock,
        float? tjmax)
    {
        // The judgement only applies when the clock is in the Dropped state. A null clock or any
        // other state gives NotApplicable.
        if (clock is null || clock.State != ClockState.Dropped)
            return new ThrottleCauseResult(ThrottleReason.NotApplicable, 0d, 0d, null);

        var all = temps ?? Array.Empty<TempSample>();
        // With fewer than 12 samples there is no verdict at all. A null list is treated as empty.
        if (all.Count < MinSamples)
            return new ThrottleCauseResult(ThrottleReason.NotApplicable, 0d, 0d, null);

        // 측정 마지막 구간에서 판정한다 — 스로틀은 떨어지는 동안이 아니라 떨어져 있는 동안의 일입니다.
        var take = Math.Max(1, (int)(all.Count * Window));
        // Keeps the last `take` samples, at least 1. Example: 50 samples gives take 12, so samples
        // 38 to 49 are kept.
        var late = all.Skip(all.Count - take).ToList();

        var hot = HotFraction(late, tjmax);
        // The ceiling comes from the whole run, not just the late window. If it came only from
        // `late`, the window's own peak would always count as "at the ceiling".
        var capped = CappedFraction(all, late);

        var hitHot = hot.HasValue && hot.Value >= Majority;
        var hitCapped = capped.HasValue && capped.Value >= Majority;

        // Both-hit is checked before either single cause. If it came later, it would be reported
        // as Thermal alone.
        if (hitHot && hitCapped)
            return new ThrottleCauseResult(ThrottleReason.ThermalAndPower,
                hot.GetValueOrDefault(), capped.GetValueOrDefault(),
                "정황상 <b>온도와 전력이 함께</b> 한계에 닿아 있었습니다. "
              + "온도가 오르면 전력 한도도 같이 걸리므로, <b>쿨링을 먼저 손봐야</b> 전력 한도를 풀어도 효과가 있습니다.");

        if (hitHot)
            return new ThrottleCauseResult(ThrottleReason.Thermal,
                hot.GetValueOrDefault(), capped.GetValueOrDefault(),
                "정황상 <b>온도</b> 때문입니다 — 클럭이 내려간 구간에서 CPU 온도가 이 제품의 한계에 닿아 있었습니다. "
              + "<b>불량이라는 뜻은 아닙니다</b> — CPU 는 뜨거워지면 스스로 속도를 낮춰 자신을 지킵니다. "
              + "다만 <b>성능은 그만큼 나오지 않습니다.</b> 쿨러 체결과 케이스 통풍을 확인해 보시기를 권합니다.");

        if (hitCapped)
            return new ThrottleCauseResult(ThrottleReason.Power,
                hot.GetValueOrDefault(), capped.GetValueOrDefault(),
                "정황상 <b>전력 한도</b> 때문입니다 — 온도는 여유가 있는데 소비 전력이 천장에 붙어 "
              + "더 오르지 못했습니다. 메인보드나 BIOS 에 걸린 전력 한도이며, <b>쿨러를 바꿔도 달라지지 않습니다.</b>");

        // A null fraction is reported as 0 here, so 0 alone cannot tell "unmeasured" apart from
        // "never reached".
        return new ThrottleCauseResult(ThrottleReason.Unknown,
            hot.GetValueOrDefault(), capped.GetValueOrDefault(),
            "클럭이 내려간 구간에서 온도도 전력도 한계에 닿아 있지 않았습니다 — <b>사유를 가려내지 못했습니다.</b> "
          + "전원 관리 설정이나 백그라운드에서 도는 다른 프로그램일 수 있습니다.");
    }

    /// <summary>구간 안에서 CPU 온도가 자기 Tjmax 에 닿은 표본의 비율. 판단할 수 없으면 null.</summary>
    internal static double? HotFraction(IReadOnlyList<TempSample> late, float? tjmax)
    {
        // If there is no usable Tjmax, the result is null, which means "cannot judge". It is not
        // treated as 0, so it never counts toward a thermal verdict.
        if (tjmax is null || !float.IsFinite(tjmax.Value) || tjmax.Value <= 0) return null;

        // CPU 온도가 빠진 표본은 "닿지 않음" 으로 세지 않고 판정에서 뺍니다.
        int total = 0, reached = 0;
        foreach (var s in late)
        {
            if (s.Cpu is not { } cpu || !float.IsFinite(cpu) || cpu <= 0) continue;
            total++;
            // Example: with tjmax 95, any reading of 92 °C or higher counts as reached.
            if (cpu >= tjmax.Value - ThrottleCause.NearTjmax) reached++;
        }

        // If every sample in the window lacks a valid reading, the result is null, not 0.
        return total == 0 ? null : (double)reached / total;
    }

    /// <summary>
    /// 구간 안에서 CPU 전력이 이 기기 최댓값의 <see cref="NearPowerCeiling"/> 이내로 닿은 표본의 비율 —
    /// 이 기기가 한 번이라도 낸 전력 중 가장 높은 값(<paramref name="all"/> 전체의 최댓값)을 천장으로 봅니다.
    /// 판단할 수 없으면(전력을 아예 못 읽었으면) null.
    /// </summary>
    internal static double? CappedFraction(IReadOnlyList<TempSample> all, IReadOnlyList<TempSample> late)
    {
        float ceiling = 0;
        foreach (var s in all)
            if (s.CpuW is { } w && float.IsFinite(w) && w > 0 && w > ceiling) ceiling = w;

        if (ceiling <= 0) return null;

        int total = 0, near = 0;
        foreach (var s in late)
        {
            if (s.CpuW is not { } w || !float.IsFinite(w) || w <= 0) continue;
            total++;
            // Example: with a 142 W ceiling, the threshold is 142 × 0.97 = 137.74 W. A sample at
            // 138 W counts as near the ceiling.
            if (w >= ceiling * (1 - ThrottleCause.NearPowerCeiling)) near++;
        }

        return total == 0 ? null : (double)near / total;
    }
}
