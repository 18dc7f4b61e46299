using System.Globalization;

namespace TalveLor.Core.Bench;

/// <summary>
/// 모듈 제품 번호(PartNumber)에 적힌 정격 속도를 읽어, 속도 프로파일이 꺼져 표기보다 낮게 도는 모듈을 찾는다.
/// </summary>
public static class MemoryRatedSpeed
{
    /// <summary>
    /// 제품 번호 안에서 정격 속도로 인정하는 네 자리 숫자.
    /// </summary>
    static readonly uint[] Known =
    {
        2133, 2400, 2666, 2800, 2933, 3000, 3200, 3333, 3466, 3600, 3733, 3800,
        4000, 4133, 4266, 4400, 4800, 5200, 5600, 6000, 6200, 6400, 6600, 6800, 7000, 7200, 7600, 8000, 8400, 8800,
    };

    /// <summary>정격 속도가 구성 클럭보다 이만큼(MHz) 이상 높아야 프로파일이 꺼진 것으로 본다.</summary>
    public const uint Margin = 200;

    const string four = " 다만 메모리를 4개 모두 꽂은 구성에서는 표기 속도가 걸리지 않는 경우가 있습니다 — 켜지지 않으면 한 단계 낮은 속도로 맞추시면 됩니다.";

    /// <summary>
    /// 제품 번호에서 앞뒤가 숫자가 아닌 네 자리 숫자 가운데 <see cref="Known"/> 에 있는 가장 큰 값을 정격 속도로 돌려준다. 없으면 null.
    /// </summary>
    public static uint? FromPartNumber(string? partNumber)
    {
        if (string.IsNullOrWhiteSpace(partNumber)) return null;
        var s = partNumber;
        uint best = 0;
        // 더 긴 숫자열의 일부인 네 자리는 건너뛴다.
        for (int i = 0; i + 4 <= s.Length; i++)
        {
            // A four-digit run inside a longer number is skipped, so 32000 does not yield 3200.
            if (i > 0 && char.IsDigit(s[i - 1])) continue;
            if (i + 4 < s.Length && char.IsDigit(s[i + 4])) continue;
            var window = s.AsSpan(i, 4);
            bool allDigit = true;
            foreach (var ch in window) if (!char.IsDigit(ch)) { allDigit = false; break; }
            if (!allDigit) continue;
            uint v = uint.Parse(window, NumberStyles.Integer, CultureInfo.InvariantCulture);
            // Only listed speeds count, which keeps other four-digit codes in the part number from
            // being taken as a speed.
            if (Array.IndexOf(Known, v) < 0) continue;
            // The largest listed speed wins when a part number holds more than one.
            if (v > best) best = v;
        }
        return best > 0 ? best : null;
    }

    /// <summary>
    /// 모듈이 제품 번호의 정격 속도보다 <see cref="Margin"/> 이상 낮게 돌면 (정격, 구성 클럭)을, 아니면 null 을 돌려준다.
    /// </summary>
    public static (uint Rated, uint Configured)? ProfileLikelyOff(MemoryModule m)
    {
        if (m == null) return null;
        if (m.ConfiguredClockMhz == 0) return null;
        // Modules already marked as below rated are skipped so they are not reported twice.
        if (m.RunningBelowRated) return null;
        var rated = FromPartNumber(m.PartNumber);
        if (rated is not { } r) return null;
        // Flagged only when rated is at least 200 above the clock: 3200 rated at 3000 is flagged,
        // at 3001 it is not.
        if (r < m.ConfiguredClockMhz + Margin) return null;
        return (r, m.ConfiguredClockMhz);
    }

    /// <summary>
    /// 프로파일이 꺼진 것으로 보이는 모듈이 있으면 진단서에 붙일 안내 문장, 없으면 null. 모듈이 4개 이상이면 주의 문장을 덧붙인다.
    /// </summary>
    public static string? Note(IReadOnlyList<MemoryModule> modules)
    {
        if (modules == null || modules.Count == 0) return null;
        var flagged = new List<(uint rated, uint configured)>();
        foreach (var m in modules)
        {
            if (ProfileLikelyOff(m) is { } r) flagged.Add(r);
        }
        if (flagged.Count == 0) return null;
        // With several flagged modules, the note names the highest rating and the lowest clock.
        uint rated = flagged.Max(r => r.rated);
        uint configured = flagged.Min(r => r.configured);
        var caveat = modules.Count >= 4 ? four : "";
        return $"메모리가 {configured}MHz 로 동작합니다. 제품 이름에는 {rated} 이 적혀 있어, "
             + "BIOS 에서 속도 프로파일(XMP 또는 EXPO)을 켜지 않은 것으로 보입니다. 부품 불량이 아니며, 프로파일을 켜면 표기 속도로 동작합니다." + caveat;
    }
}
