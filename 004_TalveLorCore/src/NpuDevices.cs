using System.Text.RegularExpressions;

namespace TalveLor.Core;

/// <summary>신경망 가속기(NPU) 한 개. Ok 는 윈도우가 오류 없이 인식했는지다.</summary>
public sealed record NpuDevice(string Name, bool Ok);

/// <summary>CPU 이름으로 이 PC 에 NPU 가 있어야 하는지 가린다.</summary>
public static class NpuDevices
{
    /// <summary>
    /// true = 있어야 한다, false = 이 CPU 에는 없다, null = 이름을 몰라 가리지 못한다.
    /// </summary>
    public static bool? ExpectedByCpu(string? cpuName)
    {
        var n = (cpuName ?? "").Replace("(TM)", "").Replace("(R)", "").Trim();
        if (n.Length == 0) return null;
        if (n.Contains("Core Ultra") || n.Contains("Ryzen AI") || n.Contains("Snapdragon X")) return true;
        // Ryzen 7040/8040 mobile (Phoenix, Hawk Point) and 8000G/F desktop carry the NPU only on
        // the larger die: a second digit of 6 or more (7840HS, 8600G) has it, 7540U or 8500G not.
        // HX parts of those numbers are a different chip without one.
        var m = Regex.Match(n, @"Ryzen \d (?:PRO )?([78])(\d)(\d\d)([A-Z]*)");
        if (m.Success && m.Groups[4].Value != "HX"
            && (m.Groups[3].Value == "40"
                || m.Groups[1].Value == "8" && (m.Groups[3].Value == "45"
                    || m.Groups[3].Value == "00" && m.Groups[4].Value is ['G' or 'F', ..])))
            return m.Groups[2].Value[0] >= '6';
        return false;
    }
}
