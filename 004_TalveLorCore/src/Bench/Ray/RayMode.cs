namespace TalveLor.Core.Bench.Ray;

using System;
using System.Collections.Generic;

/// <summary>
/// How long the ray test stands on the CPU.
/// </summary>
public sealed record RayMode(string Name, TimeSpan MinHold, TimeSpan Cap, string Why, string Cannot)
{
    /// <summary>Draws one picture and counts it. No claim about sustained speed.</summary>
    public static RayMode Quick { get; } = new(
        "빠르게 (약 10초)",
        TimeSpan.Zero,
        TimeSpan.Zero,
        "한 판만 그려 이 PC 가 얼마나 빠른지 봅니다.",
        "🔴 버티는 속도와 유지율은 재지 않습니다 — 열이 오른 뒤를 안 보기 때문입니다.");

    /// <summary>
    /// Draws the same picture over and over for at least the judging window, capped at eight minutes.
    /// </summary>
    public static RayMode Proper { get; } = new(
        "제대로 (3~8분)",
        RunSpans.MinJudgeWindow,
        TimeSpan.FromMinutes(8),
        "같은 그림을 되풀이해 그립니다. 판마다 점수를 따로 적어, 열이 오른 뒤에도 그 속도가 남는지 봅니다.",
        "");

    /// <summary>
    /// Proper comes first, so it is the first entry any list built from this shows.
    /// </summary>
    public static IReadOnlyList<RayMode> All { get; } = [Proper, Quick];

    /// <summary>A mode with a minimum hold draws the picture repeatedly.</summary>
    public bool Repeats => MinHold > TimeSpan.Zero;

    /// <summary>
    /// The tag follows Repeats rather than Name, so renaming a mode's display text leaves the tag
    /// unchanged.
    /// </summary>
    public string Tag => Repeats ? "제대로" : "빠르게";

    public override string ToString() => Name;
}
