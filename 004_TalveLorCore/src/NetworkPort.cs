namespace TalveLor.Core;

/// <summary>컴퓨터의 유선 연결구(NIC) 하나 — 연결 속도(Mbps)로 느린 연결을 짚는다.</summary>
public sealed record NetworkPort(string Name, long? LinkMbps, bool Connected, uint? ErrorCode = 0)
{
    /// <summary>Windows가 장치 오류(코드 10·28·43)를 보고한 경우 — 하드웨어 이상 의심.</summary>
    public bool HardwareSuspect => ErrorCode is 10 or 28 or 43;

    /// <summary>천 단위는 Gbps, 그 아래는 Mbps로 읽힌다.</summary>
    public string SpeedText => LinkMbps is not { } m ? "연결 안 됨"
        : m >= 1000 ? $"{m / 1000.0:0.#}Gbps" : $"{m}Mbps";

    /// <summary>연결됐는데 연결 속도가 100Mbps 이하면 true — 그 밖에는 null.</summary>
    public bool? LooksDowngraded => LinkMbps is { } m && Connected && m <= 100 ? true : null;

    /// <summary>연결됐고 100Mbps를 넘지만 이름으로 읽은 정격 속도보다 낮을 때.</summary>
    public bool BelowRated => LinkMbps is { } m && Connected && m > 100 && RatedMbps is { } r && m < r;

    /// <summary>있을 때만 — "N.NGbps" 본보기로 쓴 정격 속도.</summary>
    public string? RatedText => RatedMbps is not { } r ? null : $"{r / 1000.0:0.#}Gbps";

    /// <summary>어댑터 이름으로 읽은 정격 속도 — 알 수 없으면 null.</summary>
    public long? RatedMbps => RatedFromName(Name);

    internal static long? RatedFromName(string name)
    {
        // A null name is read as empty, matches no key and gives null.
        string n = name ?? "";
        // Matching ignores case, so "gigabit" counts too.
        bool Has(string k) => n.Contains(k, StringComparison.OrdinalIgnoreCase);
        if (Has("10GbE") || Has("10 GbE") || Has("10Gb") || Has("X550") || Has("X540")) return 10000;
        if (Has("2.5GbE") || Has("2.5 GbE") || Has("2.5Gb") || Has("2.5G")) return 2500;
        // Order matters: "2.5GbE" also contains "5GbE", so the 2.5G checks must come first, or a
        // 2.5G adapter would be rated 5000.
        if (Has("5GbE") || Has("5 GbE") || Has("5Gb")) return 5000;
        // Runs last because "GbE" also matches every faster name. For example, "10GbE" would
        // otherwise be rated 1000.
        if (Has("Gigabit") || Has("1GbE") || Has("GbE")) return 1000;
        return null;
    }
}
