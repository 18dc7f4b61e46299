namespace TalveLor.Core.Certification;

/// <summary>
/// 인증 검사 허용 판정 — 계정 등급에서 받은 횟수 안에서 쓰는 곳.
/// </summary>
public static class CertQuota {
    /// <summary>
    /// PerMonth and LongRunPerMonth are counts per month. A zero LongRunPerMonth means long-run
    /// tiers are unavailable to this plan.
    /// </summary>
    public sealed record Plan(string Name, int PerMonth, int LongRunPerMonth) {
        /// <summary>확인 실패 때 주는 것 — 셀 수 있게 0 이다.</summary>
        public static Plan Deny => new("확인 안 됨", 0, 0);
    }

    public sealed record Usage(string Month, int Used, int LongRunUsed);

    public sealed record Answer(bool Allowed, string Reason, int Left, int LongRunLeft);

    /// <summary>
    /// 허용 여부.
    /// </summary>
    public static Answer Check(
        Plan? plan,
        Usage? usage,
        CertTier tier,
        IReadOnlyList<string>? longTiers = null) {
        // Record equality compares by value, so any plan with the same name and two zero limits is
        // treated as Deny.
        if (plan is null || plan == Plan.Deny) {
            return new Answer(false,
                "account.example 에서 계정 등급을 받지 못했습니다. 인증 검사를 시작할 수 없습니다.", 0, 0);
        }

        int used = usage?.Used ?? 0;
        int longUsed = usage?.LongRunUsed ?? 0;
        // Clamped at zero so usage above the allowance never reports a negative remainder.
        int left = Math.Max(0, plan.PerMonth - used);
        int longLeft = Math.Max(0, plan.LongRunPerMonth - longUsed);

        // The overall allowance is checked first, so the long-run message only appears while
        // ordinary runs remain.
        if (left == 0) {
            return new Answer(false,
                $"이번 달 인증 검사 {plan.PerMonth}회를 모두 쓰셨습니다. "
                + "다음 달에 다시 쓰실 수 있고, account.example 에서 계정 등급을 올리면 늘어납니다.",
                Left: 0, LongRunLeft: longLeft);
        }

        if (IsLongRun(tier, longTiers) && longLeft == 0) {
            string name = CertTiers.For(tier).Name;
            // A zero long-run limit means the plan never includes these tiers, which is different
            // from having used them all up.
            string detail = plan.LongRunPerMonth == 0
                ? $"{plan.Name} 계정은 {name} 등급을 쓸 수 없습니다. "
                  + "플래티넘·다이아몬드는 account.example 에서 계정 등급을 올려야 합니다."
                : $"이번 달 긴 검사 {plan.LongRunPerMonth}회를 모두 쓰셨습니다. "
                  + "플래티넘 12시간 · 다이아몬드 18시간이라 횟수가 적습니다. "
                  + "골드(1시간 50분) 이하는 아직 쓰실 수 있습니다.";
            return new Answer(false, detail, Left: left, LongRunLeft: 0);
        }

        // The reason is empty on success. Callers should read Allowed, not the text.
        return new Answer(true, "", Left: left, LongRunLeft: longLeft);
    }

    /// <summary>
    /// 이번 등급이 '긴 검사' 인가. 서버가 알려준 명단(long_run_tiers)이 우선한다 —
    /// 클라이언트가 모르는 이름을 서버가 쓰더라도 그 이름은 건너뛴다.
    /// 명단이 비어 있으면(예전 서버) 우리 자신의 정의를 따른다.
    /// </summary>
    public static bool IsLongRun(CertTier tier, IReadOnlyList<string>? longTiers) {
        // A null or empty list falls back to the local four-hour rule.
        if (longTiers is null || longTiers.Count == 0) {
            return CertTiers.For(tier).LongRun;
        }

        // 알려진 이름으로만 거른다.
        // 알려진 이름이 하나도 없으면 우리 자신의 정의를 따른다.
        var known = false;
        foreach (string name in longTiers) {
            if (CertTiers.Parse(name) is { } t) {
                known = true;
                if (t == tier) { return true; }
            }
        }

        // Only when at least one recognised name exists does the server list override the local
        // rule. A list of only unknown names behaves like an empty one.
        return known ? false : CertTiers.For(tier).LongRun;
    }
}
