namespace TalveLor.Core.Certification;

/// <summary>
/// 단계별 계획서 — 등급이 오를 때 새로 늘어난 계측만 모아 보여준다.
/// </summary>
/// <remarks>
/// 이 문자열이 곧 고객 화면과 보고서의 "검사 항목" 표기가 되므로,
/// 표현은 <see cref="CertTiers"/> / <see cref="CertCheckCatalog"/> 의 사용자용 명기에 맞춘다.
/// </remarks>
public static class CertPlan {
    /// <summary>
    /// Arguments are positional, so keep each tier's values in the same slots. WhatIsNew compares
    /// neighbouring tiers field by field, and a value placed in the wrong slot shows up as a false
    /// '추가됨' line.
    /// </summary>
    public static GradeProfile ToProfile(CertTier tier) {
        CertTierProfile p = CertTiers.For(tier);
        switch (tier) {
            case CertTier.Bronze:
                return new GradeProfile(
                    CheckGrade.Quick, p.Name, p.Cap,
                    TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(60), false, 8192,
                    false, true, true, false, false, false, false,
                    TimeSpan.FromMinutes(15), false, null, TimeSpan.FromSeconds(100), false, false, false,
                    HoldFullSoak: true);
            case CertTier.Silver:
                return new GradeProfile(
                    CheckGrade.Basic, p.Name, p.Cap,
                    TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(85), true, 16384,
                    false, true, true, false, false, true, true,
                    TimeSpan.FromMinutes(20), false, null, TimeSpan.FromMinutes(2), false, false, false,
                    HoldFullSoak: true);
            case CertTier.Gold:
                return new GradeProfile(
                    CheckGrade.Standard, p.Name, p.Cap,
                    TimeSpan.FromMinutes(2), TimeSpan.FromSeconds(135), true, 24576,
                    true, true, true, false, false, true, true,
                    TimeSpan.FromMinutes(33), true, null, TimeSpan.FromSeconds(150), false, false, true,
                    HoldFullSoak: true);
            case CertTier.Platinum:
                return new GradeProfile(
                    CheckGrade.Certified, p.Name, p.Cap,
                    TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(5), true, 32768,
                    true, true, true, false, true, true, true,
                    TimeSpan.FromHours(2), true, TimeSpan.FromHours(1), TimeSpan.FromMinutes(3), false, true, true,
                    HoldFullSoak: true);
            case CertTier.Diamond:
                return new GradeProfile(
                    CheckGrade.Certified, p.Name, p.Cap,
                    TimeSpan.FromMinutes(3), TimeSpan.FromMinutes(8), true, 65536,
                    true, true, true, false, true, true, true,
                    TimeSpan.FromHours(3), true, TimeSpan.FromMinutes(90), TimeSpan.FromMinutes(5), false, true, true,
                    HoldFullSoak: true);
            default:
                // Reached only for enum values outside the five tiers, such as casted integers.
                // WhatIsNew also lands here if tier - 1 is not a defined tier.
                throw new ArgumentOutOfRangeException(nameof(tier), tier, "모르는 인증 등급입니다");
        }
    }

    /// <summary>
    /// 바로 아래 등급보다 "새로" 더해지는 항목을 고객용 문장으로.
    /// 단계별 계획서의 '추가됨' 표시와 화면의 '이 등급이 더 정밀하게 보는 항목'이 같은 글을 쓴다.
    /// 최상위 등급(다이아몬드)에도 같은 형태로 나온다.
    /// </summary>
    public static IReadOnlyList<string> WhatIsNew(CertTier tier) {
        // 최하위 등급은 그 아래 단계가 없는 기본 확인이다 — 따라서 추가되는 계측이 없다
        // (아래 단계와 비교하지 않는다). 단계별 계획서가 비는 대신 이 문장 하나만 나온다.
        if (tier == CertTier.Bronze) {
            // Returned before any tier - 1 arithmetic, so the lowest tier never asks ToProfile for
            // a tier below it.
            return new[] { "부품 인식 · 코어 부하 · 메모리 · 그래픽 · 저장장치 상태" };
        }

        GradeProfile cur = ToProfile(tier);
        // Relies on the CertTier values being consecutive and in ascending order. A gap or
        // reordering would compare against the wrong tier or throw.
        GradeProfile prev = ToProfile(tier - 1); // 등급은 낮을수록 작은 값
        var added = new List<string>();
        // Reports only a switch from off to on. A flag that drops between tiers is silently not
        // listed.
        void Flag(bool now, bool before, string what) {
            if (now && !before) { added.Add(what); }
        }
        // A null current value adds nothing. A null previous value with a set current value counts
        // as new. An equal or shorter duration adds nothing.
        void Longer(TimeSpan? now, TimeSpan? before, string what) {
            if (now is not { } n) { return; }
            if (before is { } b && n <= b) { return; }
            // Minutes are rounded with no decimals, so 90 minutes prints as "90분" rather than in
            // hours.
            added.Add($"{what} {n.TotalMinutes:0}분");
        }

        Flag(cur.CpuPerCoreSequential, prev.CpuPerCoreSequential, "코어를 하나씩 순차로 검사");
        Flag(cur.MemoryWalkingOnes, prev.MemoryWalkingOnes, "메모리 비트이동 패턴");
        Flag(cur.Benchmark, prev.Benchmark, "성능 실측");
        Flag(cur.SoloSoaks, prev.SoloSoaks, "CPU 단독 · 그래픽 단독 소크");
        Flag(cur.LowLoadJitter, prev.LowLoadJitter, "저부하 지터 (최고 클럭 구간)");
        Flag(cur.SwingLoad, prev.SwingLoad, "전환 부하 (저↔고 왕복)");
        Flag(cur.RebootCycle, prev.RebootCycle, "재부팅 후 재검사");
        Flag(cur.SleepCycle, prev.SleepCycle, "절전 복귀 후 재검사");
        Flag(cur.ComboEquilibrium, prev.ComboEquilibrium, "열평형 판정");
        Longer(cur.ComboHoldTarget, prev.ComboHoldTarget, "열평형 유지");
        Longer(cur.SoloHoldTarget, prev.SoloHoldTarget, "단독 소크 유지");
        // Only a strict increase is listed, so an equal per-core time between tiers produces no
        // line.
        if (cur.CpuPerCore > prev.CpuPerCore) {
            added.Add($"코어당 부하 {cur.CpuPerCore.TotalSeconds:0}초");
        }
        if (cur.MemoryFloorMb > prev.MemoryFloorMb) {
            // Integer division drops any fraction, e.g. 24576 / 1024 prints 24GB and 1536 would
            // print 1GB.
            added.Add($"메모리 최소 검사량 {cur.MemoryFloorMb / 1024}GB");
        }
        // Can be empty when nothing rises over the tier below. Callers then receive an empty list.
        return added;
    }
}
