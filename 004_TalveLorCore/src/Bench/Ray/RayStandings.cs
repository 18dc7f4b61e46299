/*
 * Compares a measured rays-per-second rate with a stored average for the same CPU. It also builds
 * the key that groups such averages by normalised CPU name, scene version and plan.
 */
using System.Text.RegularExpressions;

namespace TalveLor.Core.Bench.Ray;

public sealed record RayStanding(double Percent, int Samples, int Units, double Expected)
{
    public string Text => Percent >= 100
        ? $"같은 CPU 평균보다 {Percent - 100:0}% 빠릅니다 (표본 {Units}대)"
        : $"같은 CPU 평균의 {Percent:0}% 입니다 (표본 {Units}대)";
}

public static class RayStandings
{
    public static RayStanding? Of(BaselineExpectation? expectation, double? mine)
    {
        if (expectation is not { } e || mine is not { } m) return null;
        if (e.Expected <= 0 || m <= 0) return null;
        if (e.LowerIsBetter) return null;                 // 광선/초는 더 큰 값이 좋은 쪽
        // Percent is mine divided by expected, times 100: 2,500,000 against an expected 2,000,000
        // gives 125, which Text reports as 25% faster.
        return new RayStanding(m / e.Expected * 100, e.SampleCount, e.DistinctUnits, e.Expected);
    }

    public static string ConfigKey(string cpu, RayPlan plan, int sceneVersion)
        => $"{Norm(cpu)}|ray{sceneVersion}|{RayRecord.PlanTag(plan)}";

    public static string Norm(string? cpu)
    {
        if (string.IsNullOrWhiteSpace(cpu)) return "";
        var s = cpu.Replace("(R)", "", StringComparison.OrdinalIgnoreCase)
                   .Replace("(TM)", "", StringComparison.OrdinalIgnoreCase)
                   .Replace("(tm)", "", StringComparison.Ordinal);
        foreach (var junk in new[] { "Processor", "CPU", "with Radeon Graphics" })
            s = s.Replace(junk, "", StringComparison.OrdinalIgnoreCase);
        // Strips marks, filler words and core counts, then collapses spaces, so "X(R) Y(TM) 8-Core
        // Processor" becomes "X Y".
        s = Regex.Replace(s, @"\b\d{1,3}[- ]Core\b", "", RegexOptions.IgnoreCase);
        return Regex.Replace(s, @"\s+", " ").Trim();
    }
}
