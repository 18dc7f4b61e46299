namespace TalveLor.Core.Storage;

/// <summary>
/// 검사 전후의 저장장치 수명 카운터 차이 값입니다. 한 줄이 한 가지 변화입니다.
/// </summary>
public sealed record StorageChange(string Model, string What, long Before, long After, string Meaning)
{
    /// <summary>
    /// The value is positive for every row added by Add. For the spare-area row it is negative,
    /// because that row records a decrease.
    /// </summary>
    public long Increase => After - Before;
}

/// <summary>
/// SMART 카운터의 검사 전후 차이입니다.
///
/// 검사 숫자가 정상으로 끝나도 검사 구간 동안 수명이 움직였다면, 손님 제품에서
/// 비슷한 구간이 오면 또 움직인다는 뜻입니다. **판정을 바꾸는 근거가 아니라 기록**입니다.
/// </summary>
public static class StorageDelta
{
    /// <summary>
    /// 검사 전후 SMART 값을 드라이브별로 맞춰 보고, 늘어난 카운터만 돌려줍니다.
    /// SATA 값은 전후 모두 읽혔을 때만 비교합니다.
    /// </summary>
    public static IReadOnlyList<StorageChange> Compare(
        IReadOnlyList<SmartLife> before,
        IReadOnlyList<SmartLife> after,
        IReadOnlyList<(string Model, AtaHealth Health)>? ataBefore = null,
        IReadOnlyList<(string Model, AtaHealth Health)>? ataAfter = null)
    {
        var changes = new List<StorageChange>();
        // Drives are matched on both index and model, so a drive that was swapped or renumbered
        // between the two reads produces no rows instead of a false rise.
        foreach (var a in after ?? Array.Empty<SmartLife>())
        {
            var b = (before ?? Array.Empty<SmartLife>())
                .FirstOrDefault(x => x.DriveIndex == a.DriveIndex && x.Model == a.Model);
            // A drive with no matching before-reading is skipped; a drive that is missing
            // afterwards never shows up at all.
            if (b is null) continue;

            Add(changes, a.Model, "매체 오류", b.MediaErrors, a.MediaErrors,
                "검사 중에 매체 오류가 늘었습니다. **정상 제품이라면 움직이지 않습니다** — 부하 상태에서 드러나는 불량입니다. 교환 대상입니다.");
            Add(changes, a.Model, "수명 소모", b.PercentUsed, a.PercentUsed,
                "검사 중에 수명 소모가 올랐습니다. 90분 검사로 움직일 값이 아닙니다.");
            // 예비 영역은 **줄어드는 쪽이** 불량입니다.
            if (b.SpareRemainPercent is { } s0 && a.SpareRemainPercent is { } s1 && s1 < s0)
                changes.Add(new(a.Model, "예비 영역", s0, s1,
                    "검사 중에 예비 영역이 줄었습니다. 불량 블록을 대체하고 있다는 뜻입니다. **교환 대상**입니다."));
            Add(changes, a.Model, "예기치 않은 전원 차단", b.UnsafeShutdowns, a.UnsafeShutdowns,
                "검사 중에 저장장치 전원이 비정상적으로 끊겼습니다. **파워서플라이나 전원 케이블**을 먼저 확인하세요.");
        }

        // SATA — **증가한 것이 곧 판정 재료입니다.**
        // Drives of the same model are paired by their order of appearance among that model.
        var seenModels = new List<string>();
        foreach (var (model, a) in ataAfter ?? Array.Empty<(string, AtaHealth)>())
        {
            var nth = seenModels.Count(m => m == model);
            seenModels.Add(model);
            // SATA pairs are compared only when both readings succeeded, so a failed read is never
            // mistaken for a counter that went up from or down to nothing.
            if (!a.Ok) continue;
            var b = (ataBefore ?? Array.Empty<(string, AtaHealth)>())
                .Where(x => x.Model == model).Skip(nth).FirstOrDefault().Health;
            if (b is null || !b.Ok) continue;

            // CRC 증가는 **부하 중에 접촉이 흔들렸다는 증거**입니다. 가만히 둘 때는 안 나던
            // 것이 부하를 시켰더니 나온 것이라 실사용에서도 다시 나옵니다. **저장장치
            // 교환이 답이 아니라 케이블·포트 접촉 보강이 답**입니다.
            Add(changes, model, "SATA 통신 오류(CRC)", b.CrcErrors, a.CrcErrors,
                "★ **검사 중에** 통신 오류가 늘었습니다. 가만히 둘 때는 안 나던 것이 부하에서 나온 것이라 **케이블·포트 접촉이 실제로 불안정합니다.** 저장장치 교환이 아니라 **재조립**이 답입니다.");
            Add(changes, model, "보류 섹터", b.PendingSectors, a.PendingSectors,
                "검사 중에 읽기 실패 섹터가 늘었습니다. **우리 부하가 잠자던 불량을 끄집어낸 것**입니다. 그냥 출고했으면 손님 데이터가 날아갈 자리였습니다. 교환 대상입니다.");
            Add(changes, model, "재할당 섹터", b.ReallocatedSectors, a.ReallocatedSectors,
                "검사 중에 재할당이 일어났습니다. 매체 불량이 진행 중입니다. 교환 대상입니다.");
            Add(changes, model, "복구 불가 섹터", b.UncorrectableSectors, a.UncorrectableSectors,
                "검사 중에 복구 불가 섹터가 늘었습니다. 교환 대상입니다.");
            Add(changes, model, "명령 시간초과", b.CommandTimeouts, a.CommandTimeouts,
                "검사 중에 저장장치가 응답하지 못한 일이 있었습니다. 전원·케이블을 먼저 확인하세요.");
        }

        return changes;
    }

    private static void Add(List<StorageChange> list, string model, string what, long? before, long? after, string meaning)
    {
        // Only strict rises are reported: a missing value on either side, an unchanged count, or a
        // lower count adds no row. For example, 3 to 5 is reported as +2, while 5 to 3 adds
        // nothing.
        if (before is null || after is null || after <= before) return;
        list.Add(new(model, what, before.Value, after.Value, meaning));
    }

    // ATA 카운터는 int?입니다 — long?으로 넓혀 같은 비교를 씁니다.
    private static void Add(List<StorageChange> list, string model, string what, int? before, int? after, string meaning)
        => Add(list, model, what, (long?)before, (long?)after, meaning);
}
