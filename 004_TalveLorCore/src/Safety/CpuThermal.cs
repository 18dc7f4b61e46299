namespace TalveLor.Core.Safety;

/// <summary>
/// CPU 의 온도 한계(Tjmax). 모델명으로 어림하고, CPU 가 스스로 알려 준 값이 있으면 그것을 쓴다.
/// </summary>
public static class CpuThermal
{
    /// <summary>
    /// 모델명으로 본 Tjmax(°C). 제조사가 계열 전체에 같은 한계를 두는 경우만 답하고, 모르면 null.
    /// </summary>
    public static float? EstimateTjmax(string? cpuName)
    {
        if (string.IsNullOrWhiteSpace(cpuName)) return null;
        var n = cpuName.ToLowerInvariant();
        if (n.Contains("intel") && (n.Contains("core") || n.Contains("xeon") || n.Contains("pentium")))
            return 100f;
        if (!n.Contains("ryzen")) return null;
        // Desktop Ryzen: the 5000 series stops at 90 °C, the 3000, 7000 and 9000 series at 95 °C.
        var m = System.Text.RegularExpressions.Regex.Match(n, @"ryzen\s+\d+\s+(?:pro\s+)?(\d)\d{3}");
        if (!m.Success) return null;
        return m.Groups[1].Value switch { "5" => 90f, "3" or "7" or "9" => 95f, _ => null };
    }

    /// <summary>
    /// 판정에 쓸 한계 — 센서로 잰 값이 그럴듯하면(60~125°C) 그것을, 아니면 모델명으로 어림한 값을.
    /// </summary>
    public static float? Combine(string? cpuName, float? measuredTjmax)
        => measuredTjmax is >= 60f and <= 125f ? measuredTjmax : EstimateTjmax(cpuName);
}
