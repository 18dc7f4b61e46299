using TalveLor.Core.Thermal;

namespace TalveLor.Core.Safety;

/// <summary>식었다고 볼 온도의 규칙 — 기준 온도에서 <see cref="Cooldown.ToleranceC"/> 안.</summary>
public static class CoolDownRule
{
    /// <summary>
    /// 식었다고 볼 목표 온도: 기준 온도 + <see cref="Cooldown.ToleranceC"/>, 다만 <paramref name="ceilingC"/> 를
    /// 넘지 않는다. 예: 기준 40°C, 상한 46°C 면 46°C.
    /// </summary>
    public static float Target(double baselineC, float ceilingC)
        => (float)Math.Min(baselineC + Cooldown.ToleranceC, ceilingC);
}
