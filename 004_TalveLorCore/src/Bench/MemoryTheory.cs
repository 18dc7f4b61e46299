using System.Text.RegularExpressions;


namespace TalveLor.Core.Bench;

/// <summary>
/// The memory slot arithmetic behind "how many channels is this running in" —
/// pure, so it is tested without reading real SMBIOS records.
///
/// <para>
/// Slot strings are vendor prose, not addresses: <c>CHANNEL_A_DIMM0</c>,
/// <c>CHANNEL_B_DIMM0</c>, <c>A1</c>, <c>B1</c>, <c>DIMM1</c>,
/// <c>CONTROLLER0_CHANNEL_A</c> with no <c>_DIMM</c> at all, and <c>DIMM_A1</c>/<c>DIMM_B2</c>
/// naming the same thing another vendor's way. So this parse is TOTAL: it accepts
/// any of those names, pulls out what is there, and never invents what is not.
/// A slot it can place somewhere wrong is worse than one it calls unknown.
/// </para>
/// <para>
/// A channel is identified by its controller and its letter, so
/// <c>CONTROLLER0_CHANNEL_A</c> and <c>CONTROLLER1_CHANNEL_A</c> are two channels.
/// The DIMM is part of a stick's identity, so two sticks in one channel still
/// read as one channel. When any stick's channel is unknown, no count is given.
/// </para>
/// </summary>
public static class MemoryTheory
{
    /// <summary>A memory controller index.</summary>
    private static readonly Regex ReController = new(
        @"CONTROLLER[\s_\-]*(\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>A channel named as a word: a single letter, not followed by another letter.</summary>
    private static readonly Regex ReChannelWord = new(
        @"CHANNEL[\s_\-]*([A-H])(?![A-Z])", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A slot whose letter is glued to its DIMM number: <c>DIMM_A1</c>, <c>DDR5_A1</c>,
    /// <c>SODIMM_B0</c>. Both halves matter — the letter is the channel and the
    /// number is which stick in it. Accepting the letter and dropping the number
    /// would say two sticks share a slot.
    /// </summary>
    private static readonly Regex RePrefixedChannel = new(
        @"(?:SODIMM|DIMM|DDR\d)[\s_\-]*([A-H])(\d+)?(?![A-Z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A bare <c>A1</c>: one letter and a number with nothing between, the vendor
    /// shorthand for <c>CHANNEL_A_DIMM1</c>.
    /// </summary>
    private static readonly Regex ReBareChannel = new(
        @"(?<![A-Z])([A-H])(\d+)(?![A-Z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A DIMM number with no channel at all: <c>DIMM_0</c>, <c>DIMM1</c>. It says
    /// nothing about the second stick.
    /// </summary>
    private static readonly Regex ReDimmNumber = new(
        @"(?:SODIMM|DIMM)[\s_\-]*(\d+)(?![A-Z0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// What one slot string means, as far as it can say.
    ///
    /// <para>
    /// A channel letter followed by another letter is not a channel, so
    /// <c>CHANNEL_AB</c> is not read as channel A. The DIMM number is read whole:
    /// <c>DIMM10</c> and <c>DIMM1</c> are different slots.
    /// </para>
    /// </summary>
    public static SlotCoord ParseSlot(string slot)
    {
        // Blank or missing text names nothing, so every part of the coordinate is unknown rather
        // than guessed.
        if (string.IsNullOrWhiteSpace(slot)) return new SlotCoord(null, null, null);
        // The patterns are written in upper case, so casing the input once lets every regex match
        // vendor labels in any case.
        var upper = slot.Trim().ToUpperInvariant();

        // The controller is read independently of the channel form, so it is kept whichever branch
        // below returns.
        int? controller = ReController.Match(upper) is { Success: true } cm ? int.Parse(cm.Groups[1].Value) : null;

        var word = ReChannelWord.Match(upper);
        if (word.Success)
        {
            // The DIMM number is only looked for after the channel word, so a DIMM mention before
            // CHANNEL cannot be taken as this stick's number.
            int? dimm = ReDimmNumber.Match(upper, word.Index + word.Length) is { Success: true } dm
                ? int.Parse(dm.Groups[1].Value) : null;
            return new SlotCoord(controller, word.Groups[1].Value[0], dimm);
        }

        // The glued form is tried only when no CHANNEL word exists, so CHANNEL_A_DIMM1 never falls
        // through to read the DIMM part as a second channel.
        var glued = RePrefixedChannel.Match(upper);
        if (glued.Success)
            return new SlotCoord(controller, glued.Groups[1].Value[0],
                glued.Groups[2].Success ? int.Parse(glued.Groups[2].Value) : null);

        // The bare form comes last among channel readings because it is the loosest; the
        // lookbehind keeps the letter inside a word such as DIMM from matching.
        var bare = ReBareChannel.Match(upper);
        if (bare.Success)
            return new SlotCoord(controller, bare.Groups[1].Value[0], int.Parse(bare.Groups[2].Value));

        // A DIMM number with no channel says nothing about channels and nothing
        // about which stick this is among two with the same number.
        var dimmOnly = ReDimmNumber.Match(upper);
        return dimmOnly.Success
            ? new SlotCoord(controller, null, int.Parse(dimmOnly.Groups[1].Value))
            : new SlotCoord(controller, null, null);
    }

    /// <summary>
    /// The channel a slot string belongs to, or null when it cannot be read out.
    /// </summary>
    public static string? ChannelOf(string slot) => ParseSlot(slot).Channel?.ToString();

    /// <summary>
    /// How many channels this set of modules is running across — the real number,
    /// not a guess at what the slot labels imply.
    ///
    /// <para>
    /// <b>Null means "could not tell", not "one".</b> No modules, or slots that
    /// name no channel, yield null. Collapsing that to 1 would turn a machine whose
    /// memory is correctly installed into a same-channel finding premised on failure.
    /// </para>
    /// </summary>
    public static int? ChannelCount(IReadOnlyList<MemoryModule> modules)
    {
        // An empty or null list gives null, not zero, so callers cannot mistake "nothing read" for
        // a real count.
        if (modules is null || modules.Count == 0) return null;
        var sticks = modules.Select(m => ParseSlot(m.Slot)).ToList();
        // Any stick with no readable channel makes the count a guess for the rest too.
        if (sticks.Any(c => c.ChannelKey is null)) return null;
        // Two sticks reading as the same slot mean the labels cannot be trusted.
        if (sticks.Select(c => c.Cell).Distinct().Count() != sticks.Count) return null;
        // Sticks are grouped by ChannelKey, so the controller separates channels that share a
        // letter.
        int channels = sticks.Select(c => c.ChannelKey).Distinct().Count();
        return channels > 0 ? channels : null;
    }

    /// <summary>
    /// The theoretical DDR peak: channels × configured clock × 8 bytes per transfer.
    ///
    /// <para>
    /// A DDR channel moves 8 bytes per transfer, so 3200MHz × 8 × 2ch is 51.2GB/s.
    /// Null when the channel count or the clock is unknown: a wrong peak is worse
    /// than none, and efficiency divides by it.
    /// </para>
    /// </summary>
    public static double? PeakGbPerSec(IReadOnlyList<MemoryModule> modules)
    {
        // Any doubt about the channel count passes straight through as null, so the peak is never
        // built on a guessed count.
        if (ChannelCount(modules) is not int channels) return null;
        // The channels run at the pace of the slowest module configured.
        var clock = modules.Select(m => m.ConfiguredClockMhz).Where(c => c > 0).DefaultIfEmpty(0u).Min();
        if (clock == 0) return null;
        // Example: two channels at a configured 3200 give 2 × 3200 × 8 / 1000 = 51.2 GB/s.
        return channels * clock * BytesPerChannelTransfer / 1000.0;
    }

    private const double BytesPerChannelTransfer = 8.0;

    /// <summary>
    /// The measured rate as a share of the theoretical peak, or null when either
    /// side is unknown.
    /// </summary>
    public static double? EfficiencyPercent(
        double measuredGbPerSec, IReadOnlyList<MemoryModule> modules)
    {
        // A non-positive peak is refused here so the division below can never be by zero.
        if (PeakGbPerSec(modules) is not double peak || peak <= 0) return null;
        // NaN, infinity or a zero measurement would produce a meaningless percentage, so they give
        // null instead.
        if (!double.IsFinite(measuredGbPerSec) || measuredGbPerSec <= 0) return null;
        return measuredGbPerSec / peak * 100.0;
    }

    /// <summary>
    /// How much a finding asks of the user.
    ///
    /// <para>
    /// It's <b>derived</b> from <see cref="MemoryIssue"/>, not stored on the finding,
    /// so there is one path and one answer.
    /// </para>
    /// </summary>
    public static MemoryWeight WeightOf(MemoryIssue issue) =>
        issue == MemoryIssue.SameChannel ? MemoryWeight.Fixable : MemoryWeight.Advice;

    /// <summary>
    /// Whether any of these findings has something the owner can actually do
    /// about — and therefore gets the shelf's action button rather than only words.
    /// </summary>
    public static bool AnyFixable(IReadOnlyList<MemoryFinding>? findings)
        => findings is not null && findings.Any(f => WeightOf(f.Issue) == MemoryWeight.Fixable);

    /// <summary>
    /// What the discovered layout says about how this machine is configured.
    /// </summary>
    public static IReadOnlyList<MemoryFinding> Judge(IReadOnlyList<MemoryModule> modules)
    {
        var findings = new List<MemoryFinding>();
        if (modules is null || modules.Count == 0) return findings;

        // A single module rules out the same-channel check, which needs at least two sticks.
        if (modules.Count == 1)
        {
            findings.Add(new MemoryFinding(
                MemoryIssue.SingleModule,
                "메모리가 1개만 꽂혀 있어 대역폭이 절반만 나옵니다.",
                "같은 규격 1개를 더 꽂으면 게임·작업 성능이 오릅니다."));
        }
        else if (ChannelCount(modules) == 1)
        {
            string slots = string.Join(" · ", modules.Select(m => m.Slot));
            findings.Add(new MemoryFinding(
                MemoryIssue.SameChannel,
                $"메모리 {modules.Count}개가 모두 같은 채널에 꽂혀 있습니다 ({slots}). " +
                "듀얼 채널로 동작하지 않아 대역폭이 절반입니다.",
                "메인보드 설명서의 듀얼 채널 슬롯(보통 한 칸 띄운 자리)로 옮기면 부품 교체 없이 성능이 오릅니다."));
        }

        // Each module under its rating gets a finding of its own, so the slot text can name which
        // stick is slow.
        foreach (var m in modules.Where(m => m.RunningBelowRated))
        {
            findings.Add(new MemoryFinding(
                MemoryIssue.ProfileNotApplied,
                $"{m.Slot} 메모리가 {m.ConfiguredClockMhz}MHz 로 동작합니다 " +
                $"(제품 표기는 {m.MaxClockMhz}MHz).",
                "BIOS 에서 EXPO 또는 XMP 프로파일을 켜면 표기 속도로 동작합니다. 부품 불량이 아닙니다."));
        }

        // A note on the rated speed the modules could run at, when there is one.
        if (MemoryRatedSpeed.Note(modules) is { } rated)
            findings.Add(new MemoryFinding(
                MemoryIssue.ProfileNotApplied,
                rated,
                "BIOS(UEFI) 에서 XMP 또는 EXPO 프로파일을 켜 주세요. 부품을 바꿀 필요는 없습니다."));

        if (modules.Count > 1)
        {
            // Unknown clocks of zero are dropped first, so a missing reading cannot look like a
            // speed mismatch.
            int distinctClocks = modules.Select(m => m.ConfiguredClockMhz)
                                        .Where(c => c > 0).Distinct().Count();
            if (distinctClocks > 1)
            {
                findings.Add(new MemoryFinding(
                    MemoryIssue.Mismatched,
                    "동작 속도가 다른 메모리가 섞여 있어 낮은 쪽에 맞춰 동작합니다.",
                    "같은 속도로 맞추면 제 속도가 나옵니다. 용량이 달라도 속도가 같으면 성능에 문제가 없습니다."));
            }
        }

        return findings;
    }

    /// <summary>
    /// One short sentence for the Specs page: 64GB · 모듈 2개 · 2채널 · 이론 최대 102.4GB/s.
    /// </summary>
    public static string Describe(IReadOnlyList<MemoryModule> modules)
    {
        if (modules is null || modules.Count == 0) return "메모리를 인식하지 못했습니다";
        double total = modules.Sum(m => m.CapacityGb);
        int? channels = ChannelCount(modules);
        double? peak = PeakGbPerSec(modules);
        var parts = new List<string> { $"{total:0.#}GB · 모듈 {modules.Count}개" };
        // A null count is printed as unknown, never as one channel.
        parts.Add(channels is int c ? $"{c}채널" : "채널 확인 불가");
        // The peak is left out entirely when it is unknown, rather than printed as zero.
        if (peak is double p) parts.Add($"이론 최대 {p:0.#}GB/s");
        return string.Join(" · ", parts);
    }
}
