namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// 소비 전력을 값이 아니라 등급으로 싼다.
///
/// - **등급으로 싼다** — 같은 칩이 한 눈금 안에 든다.
/// - **하한 5W** — 5W 아래·없는 값·유한하지 않은 값은 등급이 없다(null).
/// - 가장 높은 눈금을 넘으면 `w500+`.
/// </summary>
public static class PowerClass
{
    // (상한, 이름) — 값이 상한보다 작은 첫 칸의 이름을 쓴다.
    private static readonly (double under, string name)[] Ladder =
    {
        (22, "w15"), (31, "w28"), (40, "w35"), (50, "w45"), (70, "w60"), (82, "w76"), (100, "w95"),
        (115, "w105"),
        (134, "w125"),
        (152, "w142"),
        (172, "w162"),
        (190, "w181"),
        (210, "w200"),
        (242, "w230"),
        (270, "w253"),
        (300, "w288"),
        (335, "w320"), (375, "w350"), (425, "w400"), (500, "w450"),
    };

    public static string? Of(double? watts)
    {
        // Null, NaN, infinities and anything under 5 W get no class, so callers have to handle
        // null.
        if (watts is not { } w || !double.IsFinite(w) || w < 5) return null;
        // Each upper bound is exclusive: 21.9 W gives "w15", 22 W gives "w28", and 500 W or more
        // falls through to "w500+".
        foreach (var (under, name) in Ladder) if (w < under) return name;
        return "w500+";
    }

    /// <summary>
    /// A float is widened to double, so its NaN and infinity values are rejected by the same check.
    /// </summary>
    public static string? Of(float? watts) => Of(watts is { } w ? (double)w : null);
}
