namespace TalveLor.Core.Bench;

/// <summary>
/// 모듈의 구성 클럭을 JEDEC 기본 속도와 비교해, 메모리가 표준 속도로 도는지 XMP/EXPO 프로파일로 도는지 판단한다.
/// DDR4/DDR5 구분은 SMBIOS 메모리 형식을 먼저 보고, 없으면 속도로 가른다.
/// </summary>
public static class MemoryProfileState
{
    const uint Ddr4Jedec = 3200, Ddr5Jedec = 5600;
    const uint Margin = 100;              // JEDEC 기본 속도보다 이만큼(MHz) 높은 데까지는 표준으로 본다.
    const uint Ddr5Floor = 4000;          // SMBIOS 형식을 모를 때, 이 속도 이상이면 DDR5 로 본다.
    
    static bool LooksDdr5(IReadOnlyList<MemoryModule> modules, uint fastest)
    {
        // 1. SMBIOS memory type (priority)
        foreach (var m in modules)
        {
            // SMBIOS type is taken from the first module that reports DDR4 or DDR5; others are not
            // compared.
            if (m.SmbiosMemoryType == 0x22) return true;   // 34 = DDR5
            if (m.SmbiosMemoryType == 0x1A) return false;  // 26 = DDR4
        }
        // 2. Heuristic fallback using frequency floor
        return fastest >= Ddr5Floor;
    }

    public static ProfileState Of(IReadOnlyList<MemoryModule>? modules)
    {
        if (modules == null || modules.Count == 0) return ProfileState.Unknown;
        uint fastest = 0;
        foreach (var m in modules) { if (m.ConfiguredClockMhz > fastest) fastest = m.ConfiguredClockMhz; }
        // Every module reported zero clock, so no speed can be judged.
        if (fastest == 0) return ProfileState.Unknown;
        uint jedec = LooksDdr5(modules, fastest) ? Ddr5Jedec : Ddr4Jedec;
        // DDR4 up to 3300 and DDR5 up to 5700 count as standard; anything faster is treated as a
        // profile.
        return fastest <= jedec + Margin ? ProfileState.Standard : ProfileState.Enabled;
    }

    /// <summary>
    /// 진단서에 붙일 안내 문장. 표준 속도인지, 프로파일이 켜져 있는지 알리고, 판단할 수 없으면 null.
    /// </summary>
    public static string? Note(IReadOnlyList<MemoryModule>? modules)
    {
        uint fastest = 0;
        // Null modules are read as empty here; Of returns Unknown for them and no note is made.
        foreach (var m in modules ?? Array.Empty<MemoryModule>()) if (m.ConfiguredClockMhz > fastest) fastest = m.ConfiguredClockMhz;
        return Of(modules) switch
        {
            ProfileState.Standard => $"메모리는 표준 속도({fastest:N0}MT/s)로 검사했습니다.",
            ProfileState.Enabled => $"메모리 프로파일(XMP·EXPO)이 켜져 있습니다 — {fastest:N0}MT/s 로 검사했습니다. "
                + "표준 속도가 아니므로, 메모리 오류가 나오면 프로파일을 끄고 다시 검사해 같은 오류가 나는지 확인해야 부품 불량으로 볼 수 있습니다.",
            _ => null,
        };
    }
}
