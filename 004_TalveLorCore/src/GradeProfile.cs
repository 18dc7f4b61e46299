/*
 * Describes the check grades as immutable records of time limits and on/off flags, and turns them
 * into a run-time estimate and two user-facing lists: what a run checks and what it does not. Raw
 * builds the four grade presets. For replaces any grade with FreeQuick when FeatureGate reports
 * that long load cannot run, and Sellable applies the same rule to the list offered for sale.
 * EstimateOn calibrates this grade's estimate against the other grades' estimates made from the
 * same baseline. CoveredActually removes items from Covered when NotCoveredCore marks them with a
 * CheckItem key for the cycles that were not finished.
 */
using TalveLor.Core.Persistence;
using TalveLor.Core.Storage;

namespace TalveLor.Core;

/// <summary>
/// 등급별 검사 프로파일.
/// </summary>
public sealed record GradeProfile(
    CheckGrade Grade,
    string DisplayName,
    TimeSpan TimeCap,
    TimeSpan PreflightWindow,
    TimeSpan CpuPerCore,
    bool CpuPerCoreSequential,
    int MemoryFloorMb,
    bool MemoryWalkingOnes,
    bool GpuLoad,
    bool ComboPeak,
    bool RebootCycle,
    bool SleepCycle,
    bool Benchmark,
    bool ComboEquilibrium = true,
    TimeSpan? ComboHoldTarget = null,
    bool SoloSoaks = false,
    TimeSpan? SoloHoldTarget = null,
    TimeSpan? GpuRenderPerLevel = null,
    bool SoftwareCheck = false,
    bool SwingLoad = false,
    bool LowLoadJitter = false,
    bool HoldFullSoak = false)
{
    /// <summary>재부팅·절전 반복을 실제로 치른 결과.</summary>
    public readonly record struct CycleDone(int Reboots = 0, bool Sleep = false, bool SleepAttempted = false);

    /// <summary>
    /// True when any load stage is configured: a positive per-core CPU time, GPU load, or combined
    /// peak. A profile with a zero CpuPerCore and both flags off reports false.
    /// </summary>
    public bool AppliesLoad => CpuPerCore > TimeSpan.Zero || GpuLoad || ComboPeak;

    /// <summary>
    /// willCycle is passed to Estimate as isFirstBoot. When canRunLongLoad is null, the current
    /// FeatureGate value decides which profile each other grade resolves to.
    /// </summary>
    public RunTimePlan EstimateOn(
        Func<GradeProfile, MachineFacts> factsFor,
        TimingBaseline? baseline = null,
        bool willCycle = true,
        bool allowPowerCycle = false,
        bool? canRunLongLoad = null)
    {
        // The facts come from factsFor, so each profile can get facts matched to itself. Without a
        // baseline there is nothing to calibrate against, so the plain estimate is returned.
        var plan = Estimate(factsFor(this), baseline, willCycle, allowPowerCycle);
        if (baseline is null) return plan;

        // Each pair holds one other grade's estimate twice: once without the baseline and once
        // with it.
        var lines = new List<(RunTimePlan Raw, RunTimePlan Cal)>();
        foreach (CheckGrade g in Enum.GetValues<CheckGrade>())
        {
            // This grade's own estimate is the one being corrected, so it is not used as a
            // reference.
            if (g == Grade) continue;
            // Baseline entries are keyed by the enum name as a string, e.g. "Standard". Grades
            // with no measured entry add nothing.
            if (!baseline.Grades.ContainsKey(g.ToString())) continue;

            // With long load off, For returns FreeQuick, whose Grade is Basic, for every grade.
            var other = For(g, canRunLongLoad ?? FeatureGate.CanRunLongLoad);
            // Catches the case where the substituted profile has this grade. For example, if this
            // profile is FreeQuick (Basic) and g is Standard with long load off, For returns
            // FreeQuick again.
            if (other.Grade == Grade) continue;
            // Facts are fetched again for the other profile, because factsFor receives the profile
            // and may answer differently for it.
            var otherFacts = factsFor(other);
            // Both estimates use the same facts and cycle flags, so the only difference between
            // them is the baseline.
            lines.Add((other.Estimate(otherFacts, null, willCycle, allowPowerCycle),
                       other.Estimate(otherFacts, baseline, willCycle, allowPowerCycle)));
        }
        // 같은 기준선으로 측정된 다른 등급의 시간으로 이 실행의 추정값을 보정한다.
        return RunTimePlan.Calibrate(plan, lines);
    }

    /// <param name="isFirstBoot">새로 시작하는 검사인지 — 재부팅에서 돌아온 검사는 재부팅·절전 시간을 다시 세지 않는다.</param>
    public RunTimePlan Estimate(
        MachineFacts facts,
        TimingBaseline? baseline = null,
        bool isFirstBoot = true,
        bool allowPowerCycle = false)
        => RunTimePlan.For(this, facts, baseline, isFirstBoot, allowPowerCycle);

    /// <summary>
    /// The list order is the display order: three monitoring items that are always present, then
    /// CPU and memory, then items that depend on flags.
    /// </summary>
    public IReadOnlyList<CoveredItem> Covered()
    {
        var list = new List<CoveredItem>
        {
            new(CheckItem.Link, "부품 인식 · 연결 속도 확인",
                "그래픽카드·SSD 가 제 속도(레인 수)로 붙었는지 봅니다. 덜 체결된 카드를 잡습니다"),
            new(CheckItem.Whea, "하드웨어 오류 상시 감시",
                "검사 전 구간에서 커널이 기록하는 하드웨어 오류(WHEA)를 지켜봅니다. 크래시 전 단계의 미세 오류가 여기서 드러납니다"),
            new(CheckItem.Storage, "저장장치 상태 · 이력",
                "SMART 상태와 함께 통전시간·기록량을 읽어 신품인지 확인합니다"),
        };

        // The CPU line is always added. Its wording depends on whether cores run one at a time.
        // Seconds are shown as whole numbers, so 45 s becomes "45".
        list.Add(!CpuPerCoreSequential
            ? new CoveredItem(CheckItem.Cpu, "CPU 전체 부하",
                $"전체 코어를 함께 {CpuPerCore.TotalSeconds:0}초 돌려 기본 안정성을 봅니다")
            : new CoveredItem(CheckItem.Cpu, "CPU 코어별 순차 부하",
                $"코어를 하나씩 최대로 돌립니다(코어당 {CpuPerCore.TotalSeconds:0}초). " +
                "특정 코어 하나만 불량인 경우는 전체 부하로는 잡히지 않습니다"));

        // Memory is always listed. Only the description changes with the walking-ones flag.
        list.Add(new CoveredItem(CheckItem.Memory, "메모리 무결성 검사",
            MemoryWalkingOnes
                ? "여유 메모리와 등급 시간이 허락하는 만큼 최대한 잡아 정밀 패턴(비트 이동)과 무작위 순서 읽기까지 검사합니다 — 순서대로 읽을 때는 통과하는 메모리 프로파일 한계가 여기서 드러납니다 (실제로 검사한 양은 성적서에 숫자로 적힙니다)"
                : "여유 메모리와 등급 시간이 허락하는 만큼 최대한 잡아 기본 패턴으로 검사합니다 (실제로 검사한 양은 성적서에 숫자로 적힙니다)"));

        // Each of the following blocks adds one item only when its flag is on.
        if (GpuLoad)
            list.Add(new CoveredItem(CheckItem.Gpu, "그래픽카드 — 메모리·연산·렌더링",
                "세 가지를 봅니다. ①VRAM 패턴 검사(메모리 셀) ②연산 정확성 ③렌더링 정확성 — 화면을 그려 픽셀이 맞는지 검산합니다(아티팩트·렌더링 오류). 여기에 겹쳐 그리기(반투명)와 텍스처 확대·축소를 담당하는 회로까지 따로 확인합니다 — 게임 화면이 이상해지는 흔한 자리입니다. 부하를 0→40→60→100% 로 올려 최고 클럭 구간을 반드시 지나갑니다"));
        if (ComboPeak)
            list.Add(new CoveredItem(CheckItem.ComboPeak, "전원부 동시 부하",
                "CPU 와 그래픽카드를 함께 최대로 밀어 전원부(VRM)에 열을 싣습니다. 둘이 같이 돌 때만 나타나는 발열·불안정을 온도 감시로 잡습니다"));
        if (RebootCycle)
            list.Add(new CoveredItem(CheckItem.Reboot, "재부팅 반복",
                "전원을 껐다 켜는 과정을 반복합니다. 다음 날 아침 첫 부팅에서 화면이 안 나오는 증상을 잡습니다"));
        if (SleepCycle)
            list.Add(new CoveredItem(CheckItem.Sleep, "절전 · 복귀",
                "절전에 넣고 스스로 깨워 복귀를 확인합니다. 깨어난 뒤 저장장치가 사라지는 증상을 잡습니다"));
        // Unlike the items around it, the surface scan depends on the Grade value alone. FreeQuick
        // carries Grade Basic, so it follows Basic's scan budget.
        if (SurfaceScan.BudgetSecondsFor(Grade) > 0)
            list.Add(new CoveredItem(CheckItem.SurfaceScan, "저장장치 전 영역 읽기",
                "장치가 보고한 용량 끝까지 실제로 읽히는지 확인합니다. 실제보다 큰 용량으로 파는 제품은 여기서만 드러납니다 (쓰기는 하지 않습니다)"));
        if (Benchmark)
            list.Add(new CoveredItem(CheckItem.Benchmark, "성능 실측",
                "같은 구성의 기준선과 비교해 성능이 제대로 나오는지 확인합니다. 단채널 장착·메모리 프로파일 미적용이 여기서 드러납니다"));
        return list;
    }

    /// <summary>
    /// With the default CycleDone (0 reboots, no sleep), the reboot and sleep entries are always in
    /// the result.
    /// </summary>
    public IReadOnlyList<(string Name, string Reason, string Course, CheckItem? Key)> NotCovered(
        CycleDone done = default)
        => NotCoveredCore(done, new List<(string, string, string, CheckItem?)>());

    /// <summary><see cref="Covered"/> 에서 이번 실행이 확인하지 못한 항목을 뺀다.</summary>
    public IReadOnlyList<CoveredItem> CoveredActually(
        CycleDone done = default)
    {
        // Only keyed entries (reboot and sleep) can remove items from Covered. Entries with a null
        // key describe checks that Covered never lists anyway.
        var missed = NotCovered(done).Where(n => n.Key.HasValue).Select(n => n.Key!.Value).ToHashSet();
        // Example: RebootCycle is on but done.Reboots is 1. Reboot then appears in the not-covered
        // list with its key, so the reboot item is dropped here.
        return Covered().Where(c => !missed.Contains(c.Key)).ToList();
    }

    /// <summary>
    /// Appends to the list it receives and returns that same list.
    /// </summary>
    IReadOnlyList<(string Name, string Reason, string Course, CheckItem? Key)> NotCoveredCore(
        CycleDone done,
        List<(string Name, string Reason, string Course, CheckItem? Key)> list)
    {
        // The third field names the course that would cover the gap. These entries have no key, so
        // they never affect CoveredActually.
        if (!CpuPerCoreSequential)
            list.Add(("코어별 순차 부하",
                "특정 코어 하나만 불량인 경우 — 전체 부하로는 안 잡힙니다",
                "표준 30분", null));
        if (!MemoryWalkingOnes)
            list.Add(("메모리 정밀 검사",
                "드물게 발생하는 비트 오류와, 순서대로 읽을 때는 통과하지만 실사용에서 튕기는 메모리 프로파일(XMP·EXPO) 한계",
                "정밀 1시간", null));
        if (!ComboPeak)
            list.Add(("전원부·파워 동시 부하",
                "CPU 와 그래픽카드가 함께 최대로 돌 때만 나타나는 발열·불안정",
                "정밀 1시간", null));

        // Two reboots are needed. The entry is added whenever fewer were done, even when the
        // profile never plans reboots.
        if (done.Reboots < 2)
        {
            // The reason is chosen in priority order: a partial count first (e.g. 1 gives "1회만 …
            // (2회 필요)"), then enabled but not done, then not offered.
            string why = done.Reboots > 0
                ? $"{done.Reboots}회만 하고 중단됐습니다 " +
                  "(2회 필요)"
                : RebootCycle
                    ? "이번 검사에서 하지 못했습니다 — 사유는 「확인하지 못한 것」에"
                    : "실시하지 않습니다 — 재부팅 중 검사가 끊기는 일이 잦아 2026-09-03 부터 뺐습니다";
            // The Reboot key lets CoveredActually remove the reboot item from Covered.
            list.Add(("재부팅 반복", "다음 날 아침 첫 부팅에서 화면이 안 나오는 증상", why, CheckItem.Reboot));
        }
        // An attempted sleep takes priority over the SleepCycle flag when choosing the reason.
        // Otherwise the wording separates "enabled but not done" from "optional and off".
        if (!done.Sleep)
        {
            list.Add(("절전 복귀", "절전에서 깨어난 뒤 저장장치가 사라지거나 화면이 안 들어오는 증상",
                done.SleepAttempted
                    ? "시도했으나 진행하지 못했습니다 — 사유는 「확인하지 못한 것」에"
                    : SleepCycle
                        ? "이번 검사에서 하지 못했습니다 — 사유는 「확인하지 못한 것」에"
                        : "실시하지 않습니다 — 선택 항목입니다" +
                          "(원하시면 검사 시작 화면에서 켜실 수 있습니다)", CheckItem.Sleep));
        }

        // Added for every profile and every CycleDone value.
        list.Add(("메모리 전 영역 검사", "윈도우가 쓰는 영역에 있는 불량. 어느 등급에서도 볼 수 없습니다", "부팅 검사 도구 준비 중", null));

        // Only the grades without a benchmark get this entry, which points to the course that
        // includes one.
        if (!Benchmark)
            list.Add(("성능 실측", "에러는 없는데 성능이 안 나오는 경우", "출고 인증 1시간 30분", null));
        return list;
    }

    /// <summary>
    /// Reads FeatureGate.CanRunLongLoad at each call, so the same grade can resolve to different
    /// profiles over time.
    /// </summary>
    public static GradeProfile For(CheckGrade g) => For(g, FeatureGate.CanRunLongLoad);

    /// <summary>절전 반복을 선택한 경우에만 켠다. 이미 켜져 있으면 그대로 둔다.</summary>
    public static GradeProfile WithOptIn(GradeProfile grade, bool sleepCycle)
    {
        // This can only turn sleep on, never off. When nothing changes, the same instance is
        // returned. Otherwise `with` makes a copy that differs only in SleepCycle.
        if (!sleepCycle || grade.SleepCycle) return grade;
        return grade with { SleepCycle = true };
    }

    /// <summary>장시간 부하를 돌릴 수 없으면 무료 점검으로 바꾼다.</summary>
    internal static GradeProfile For(CheckGrade g, bool canRunLongLoad)
        => !canRunLongLoad ? FreeQuick() : Raw(g);

    /// <summary>무료 정책 변환이 적용되기 전 등급 원본.</summary>
    internal static GradeProfile Raw(CheckGrade g) => g switch
    {
        CheckGrade.Basic => new(
            Grade: g,
            DisplayName: "기본",
            TimeCap: TimeSpan.FromMinutes(10),

            PreflightWindow: TimeSpan.FromSeconds(60),

            CpuPerCore: TimeSpan.FromSeconds(20),
            CpuPerCoreSequential: false,
            MemoryFloorMb: 2048,
            MemoryWalkingOnes: false,
            GpuLoad: true,
            ComboPeak: true,
            RebootCycle: false,
            SleepCycle: false,
            Benchmark: false,
            ComboEquilibrium: false),
        CheckGrade.Standard => new(
            Grade: g,
            DisplayName: "표준",
            TimeCap: TimeSpan.FromMinutes(30),

            PreflightWindow: TimeSpan.FromMinutes(2),

            CpuPerCore: TimeSpan.FromSeconds(45),
            CpuPerCoreSequential: true,
            MemoryFloorMb: 4096,
            MemoryWalkingOnes: false,
            GpuLoad: true,
            ComboPeak: true,
            RebootCycle: false,
            SleepCycle: false,
            Benchmark: true,
            ComboEquilibrium: true,
            ComboHoldTarget: TimeSpan.FromMinutes(4)),
        CheckGrade.Precision => new(
            Grade: g,
            DisplayName: "정밀",
            TimeCap: TimeSpan.FromMinutes(60),

            PreflightWindow: TimeSpan.FromMinutes(2),

            CpuPerCore: TimeSpan.FromSeconds(75),
            CpuPerCoreSequential: true,
            MemoryFloorMb: 8192,
            MemoryWalkingOnes: true,
            GpuLoad: true,
            ComboPeak: true,
            RebootCycle: false,
            SleepCycle: false,
            Benchmark: true,
            ComboEquilibrium: true,
            ComboHoldTarget: TimeSpan.FromMinutes(7),
            SoloSoaks: true,
            GpuRenderPerLevel: TimeSpan.FromSeconds(20),
            LowLoadJitter: true),
        CheckGrade.Certified => new(
            Grade: g,
            DisplayName: "출고 인증",
            TimeCap: TimeSpan.FromMinutes(90),

            PreflightWindow: TimeSpan.FromMinutes(2),

            CpuPerCore: TimeSpan.FromSeconds(90),
            CpuPerCoreSequential: true,
            MemoryFloorMb: 12288,
            MemoryWalkingOnes: true,
            GpuLoad: true,
            ComboPeak: true,
            RebootCycle: false,
            SleepCycle: false,
            Benchmark: true,
            ComboEquilibrium: true,
            ComboHoldTarget: TimeSpan.FromMinutes(10),
            SoloSoaks: true,
            SoloHoldTarget: TimeSpan.FromMinutes(6),
            GpuRenderPerLevel: TimeSpan.FromSeconds(40),
            SoftwareCheck: false,
            SwingLoad: true,
            LowLoadJitter: true),
        _ => throw new ArgumentOutOfRangeException(nameof(g)),
    };

    /// <summary>개발용 빠른 확인.</summary>
    public static GradeProfile Quick() => new(
        Grade: CheckGrade.Basic,
        DisplayName: "빠른 확인(개발용)",
        TimeCap: TimeSpan.FromMinutes(1),
        PreflightWindow: TimeSpan.FromSeconds(6),
        CpuPerCore: TimeSpan.FromSeconds(3),
        CpuPerCoreSequential: true,
        MemoryFloorMb: 256,
        MemoryWalkingOnes: true,
        GpuLoad: false,
        ComboPeak: true,
        RebootCycle: true,
        SleepCycle: true,
        Benchmark: true,
        ComboEquilibrium: true,
        ComboHoldTarget: null);

    /// <summary>등급 이름·분 단위 숫자를 등급으로 바꾼다. 알 수 없으면 null.</summary>
    public static CheckGrade? ParseGrade(string s) => s?.Trim().ToLowerInvariant() switch
    {
        "basic" or "기본" or "10" => CheckGrade.Basic,
        "표준" or "30" or "standard" => CheckGrade.Standard,
        "정밀" or "60" or "precision" => CheckGrade.Precision,
        "출고" or "90" or "certified" or "출고인증" => CheckGrade.Certified,
        _ => null,
    };

    /// <summary>장시간 부하를 돌릴 수 없을 때의 무료 점검.</summary>
    public static GradeProfile FreeQuick() => new(
        Grade: CheckGrade.Basic,
        DisplayName: "무료 점검",
        TimeCap: TimeSpan.FromMinutes(10),
        PreflightWindow: TimeSpan.FromSeconds(45),
        CpuPerCore: TimeSpan.FromSeconds(15),
        CpuPerCoreSequential: false,
        MemoryFloorMb: 2048,
        MemoryWalkingOnes: true,
        GpuLoad: true,
        ComboPeak: true,
        RebootCycle: false,
        SleepCycle: false,
        Benchmark: true,
        ComboEquilibrium: true,
        ComboHoldTarget: TimeSpan.FromSeconds(30),
        SoloSoaks: false,
        GpuRenderPerLevel: TimeSpan.FromSeconds(3));

    /// <summary>
    /// With long load allowed, the result is the four raw presets in order from Basic to Certified.
    /// Otherwise it is a single FreeQuick.
    /// </summary>
    public static IReadOnlyList<GradeProfile> Sellable()
        => Sellable(FeatureGate.CanRunLongLoad);

    /// <summary>실행 기준에서 판매되는 등급 목록을 반환한다.</summary>
    internal static IReadOnlyList<GradeProfile> Sellable(bool canRunLongLoad)
        => canRunLongLoad ? [Raw(CheckGrade.Basic), Raw(CheckGrade.Standard),
                             Raw(CheckGrade.Precision), Raw(CheckGrade.Certified)]
                          : [FreeQuick()];
}
