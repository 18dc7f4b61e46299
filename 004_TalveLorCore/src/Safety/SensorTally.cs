using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Safety;

/// <summary>
/// 검사 중 센서를 반복해서 못 읽은 기록.
/// 한 번 실패는 견디지만, 대부분 실패한 센서와 가끔 실패한 센서는 따로 적는다.
/// </summary>
public sealed class SensorTally
{
    private sealed class Entry
    {
        /// <summary>
        /// A sensor counts as mostly read when Ok*2 &gt;= Ok+Miss. 3 ok and 3 misses goes to Flaky;
        /// 2 ok and 3 misses goes to NeverRead.
        /// </summary>
        public int Ok;
        public int Miss;
        public string Message = "";
    }

    /// <summary>
    /// Keys are compared ordinally, so they are case-sensitive.
    /// </summary>
    private readonly Dictionary<string, Entry> _byKey = new(StringComparer.Ordinal);

    /// <summary>이번 점검의 슬롯별 결과를 누적한다.</summary>
    public void Feed(IEnumerable<(string key, bool blank, string message)> slots)
    {
        if (slots is null) return;
        foreach (var (key, blank, message) in slots)
        {
            if (string.IsNullOrEmpty(key)) continue;
            if (!_byKey.TryGetValue(key, out var e))
                _byKey[key] = e = new Entry { Message = message };
            // A sensor that was never blank has Miss 0 and appears in neither list.
            if (blank) { e.Miss++; e.Message = message; }
            else e.Ok++;
        }
    }

    /// <summary>
    /// 대부분 readable 로 넘어가지 못한 센서. "늘 읽히지 않는 상태"라는 실제 원인을
    /// 적는다 — "확인 못 함"이라고 적으면, 값을 읽어 본 적이 없는 것처럼 들린다.
    /// </summary>
    public IReadOnlyList<string> NeverRead => _byKey
        .Where(kv => kv.Value.Miss > 0 && !MostlyRead(kv.Value))
        .OrderBy(kv => kv.Key, StringComparer.Ordinal)
        .Select(kv => kv.Value.Message)
        .ToList();

    // 절반 이상 읽힌 센서를 두고 "한 번도 못 읽었다"고 적지 않는다.
    private static bool MostlyRead(Entry e) => e.Ok + e.Miss > 0 && e.Ok * 2 >= e.Ok + e.Miss;

    /// <summary>
    /// 판독에 가끔 실패했지만 절반 이상은 값을 읽은 센서. 가끔 건너뛰는 것과 늘 읽히지
    /// 않는 것은 원인이 다르다 — 판정 행에 넣지 않고, 범위 밖 목록에 원인과 함께 적는다.
    /// </summary>
    public IReadOnlyList<string> Flaky => _byKey
        .Where(kv => kv.Value.Miss > 0 && MostlyRead(kv.Value))
        .OrderBy(kv => kv.Key, StringComparer.Ordinal)
        .Select(kv => $"{SafetyReadings.KoreanOf(kv.Key)} — 표본 {kv.Value.Ok + kv.Value.Miss}회 중 {kv.Value.Miss}회 판독에 실패했습니다 "
                    + $"(나머지 {kv.Value.Ok}회는 정상 판독). 값 자체는 확인했으므로 「확인 못 함」이 아닙니다.")
        .ToList();

    /// <summary>한 번이라도 값을 읽었는가 — 못 읽은 센서만 강등하려는 판정의 전제.</summary>
    public bool EverRead(string key) => _byKey.TryGetValue(key, out var e) && e.Ok > 0;
}
