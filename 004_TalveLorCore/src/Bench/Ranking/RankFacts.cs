using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// CPU 결과 하나에서 측정으로 잰, 표를 나누는 사실들.<para/>
/// 이름이 같은 CPU 라도 쓸 수 있는 코어·SMT·메모리·전력 설정이 다르면 점수의 전제가 다르다. 그래서 품번(<c>PartKeys.Cpu</c>) 위에
/// 이 사실들을 얹어 표를 나누고, 온도 제한이나 과도한 배경 작업이 있었던 결과는 표의 밖으로 내보낸다.
/// </summary>
public static class CpuFacts
{
    /// <summary>
    /// 배경 프로세스가 이 수를 넘으면 그 결과를 표의 밖으로 내보낸다.
    /// </summary>
    public const int BusyProcesses = 320;

    /// <summary>
    /// 결과 하나에서 측정으로 잰 사실들을 걷어 모은다. 이름을 못 읽은 결과는 품번 통이 없으므로 만들지 않는다.
    /// </summary>
    public static FactSet? Of(CpuContext c)
    {
        var part = PartKeys.Cpu(c.Cpu.Name);
        // A CPU name that cannot be mapped to a part yields no fact set at all. The caller has to
        // handle null here, and the result joins no ranking group.
        if (part is null) return null;
        var facts = new List<Fact>
        {
            // ── 표를 나누는 열쇠
            new("smt", "동시 멀티스레딩", SmtBucket(c.Cpu), FactRole.Key,
                "끄면 같은 칩인데 멀티 점수가 3할 가까이 떨어진다. 설정 차이지 불량이 아니라, 한 표에 넣으면 켠 손님이 손해를 본다"),
            new("cores", "쓸 수 있는 코어", CoreBucket(c.Cpu), FactRole.Key,
                "바이오스에서 코어를 줄여 놓은 PC 가 있다. 이름은 같아도 다른 물건이다"),
            new("memch", "메모리 채널", ChannelBucket(c.MemoryModules), FactRole.Key,
                "모듈 하나만 꽂으면 대역폭이 절반이고, 멀티스레드 점수가 그대로 따라 내려간다"),
            new("memclk", "메모리 클럭", MemClockBucket(c.MemoryClockMhz), FactRole.Key,
                "라이젠은 메모리 클럭이 코어 간 통신 속도(인피니티 패브릭)를 좌우한다. 3200 과 6000 은 같은 CPU 라도 다른 점수가 나온다"),
            new("ppt", "전력 등급", PowerClass.Of(c.PeakPackageW), FactRole.Key,
                "같은 칩이 바이오스 전력 모드에 따라 다른 물건이 된다. 9600X 는 65W 모드에서 패키지 상한 88W, 105W 모드에서 142W 로 돌아 " +
                "멀티 점수가 두 자릿수 퍼센트로 갈린다. 설정 차이지 불량이 아니라, 한 표에 넣으면 어느 쪽도 못 믿는다"),
            new("power", "전원 계획", PowerBucket(c.PowerPlan), FactRole.Key,
                "절전 계획은 부스트를 막는다. 같은 칩이 두 자릿수 퍼센트로 갈린다"),
            new("batt", "전원 공급", BatteryBucket(c.OnBattery), FactRole.Key,
                "노트북이 배터리로 돌면 전력 한계가 내려가 점수가 절반 가까이 떨어진다"),

            // ── 환경·이력(적되, 표의 선은 긋지 않는다)
            new("mem", "메모리 용량", c.MemoryGb is > 0 ? $"{c.MemoryGb:0}GB" : null, FactRole.Note,
                "용량 자체는 점수를 거의 안 바꾼다. 다만 모자라면 스왑이 끼어들어 값이 흔들린다"),
            new("cooler", "쿨러", Blank(c.Cooler), FactRole.Note,
                "번들 쿨러의 88°C 와 360 수냉의 88°C 는 다른 이야기다. 긴 부하에서 점수가 유지되는지를 가른다"),
            new("ambient", "실내온도", c.AmbientC is { } ac ? $"{ac:0.#}°C" : null, FactRole.Note,
                "온도 비교의 전제다. 여름 매장과 겨울 창고는 같은 조건이 아니다"),
            new("board", "메인보드", Blank(c.Board), FactRole.Note,
                "전원부 설계와 기본 전력 한계가 보드마다 다르다. 같은 CPU 가 어느 보드에 꽂혔느냐로 지속 성능이 갈린다 — 나중에 보드끼리 견주려면 이 " +
                "칸이 있어야 한다"),
            new("bios", "바이오스", Blank(c.BiosVersion), FactRole.Note,
                "마이크로코드가 바뀌면 부스트 동작과 보안 완화 비용이 달라진다"),
            new("peak", "최고 온도", c.PeakTempC is { } pt ? $"{pt:0.#}°C" : null, FactRole.Note,
                "한계에 얼마나 가까웠는지를 보여 준다. 한계값 자체로 불량을 판정하지는 않는다(§0 규칙 1)"),
            new("watt", "지속 전력", c.PeakPackageW is { } pw and > 0 ? $"{pw:0}W" : null, FactRole.Note,
                "등급(<c>ppt</c>)은 통을 가르는 값이라 굵게 접는다. 잰 값 그대로도 남겨야 나중에 등급 경계를 다시 그을 수 있다"),
            new("bg", "배경 프로세스", c.BackgroundProcesses is { } bg ? bg.ToString() : null, FactRole.Note,
                "많으면 우리 부하가 코어를 다 못 쓴다"),

            // ── 제외(Disqualify) — 표의 밖으로 내보낸다
            new("dq.throttle", "온도 제한 걸림", c.ThrottledDuringRun ? "재는 도중 온도로 속도가 깎였습니다" : null, FactRole.Disqualify,
                "쿨링이 모자란 그 PC 의 사정이지 그 CPU 의 실력이 아니다"),
            new("dq.bg", "배경 작업 과다", c.BackgroundProcesses is { } bg2 && bg2 > BusyProcesses ? $"프로세스 {bg2}개가 함께 돌고 있었습니다" : null,
                FactRole.Disqualify,
                "다른 프로그램이 코어를 나눠 쓰면 그만큼 낮게 나온다. " +
                $"실측에서 {BusyProcesses}개를 넘으면 회차 편차가 눈에 띄게 커졌다"),
        };
        // The order of the facts in this list does not affect RankKey, since keys are sorted by
        // Id. It does set the order of Unmeasured and Disqualifiers.
        return new FactSet(part, facts);
    }

    /// <summary>SMT 상태. 코어당 논리 프로세서 수로 본다 — 1이면 끔, 2면 켬, 그 밖의 비율은 비대칭 설정이라 코드째 적는다.</summary>
    internal static string? SmtBucket(CpuInfo cpu)
    {
        // A core count of zero or below means it was not read. Returning null keeps such a result
        // out of the smt segment instead of labelling it "off".
        if (cpu.PhysicalCores <= 0 || cpu.LogicalCores <= 0) return null;
        if (cpu.LogicalCores == cpu.PhysicalCores) return "off";
        if (cpu.LogicalCores == cpu.PhysicalCores * 2) return "on";
        // Other ratios keep their counts in the label so they never merge with the plain on and
        // off buckets. For example, 8 physical and 12 logical cores gives "8c12t".
        return $"{cpu.PhysicalCores}c{cpu.LogicalCores}t";
    }

    /// <summary>
    /// A unit suffix is kept on the value so it reads unambiguously inside the joined key.
    /// </summary>
    internal static string? CoreBucket(CpuInfo cpu) =>
        cpu.PhysicalCores <= 0 ? null : $"{cpu.PhysicalCores}c";

    /// <summary>
    /// 메모리 채널. 어느 슬롯에 꽂혔는지는 알 수 없어서 모듈 수로 적고, 8 이상은 8로 합쳐 적는다.
    /// </summary>
    internal static string? ChannelBucket(int? modules) =>
        modules is > 0 ? $"{Math.Min(modules.Value, 8)}x" : null;

    /// <summary>
    /// 메모리 클럭 구간. 라이젠의 FCLK(인피니티 패브릭 클럭)는 메모리 클럭을 따라가서, 같은 CPU 가 3200 과 6000 에서 다른 점수가 나온다.
    /// 구간을 넓게 나누는 것은 작은 클럭 차이로 표가 쪼개지지 않게 하려는 것이다.
    /// </summary>
    internal static string? MemClockBucket(uint? mhz) => mhz is > 0 ? mhz.Value switch
    {
        < 2400 => "lt2400",
        < 3000 => "2400",
        < 3600 => "3000",
        < 4400 => "3600",
        < 5200 => "4800",
        < 6000 => "5600",
        < 6800 => "6000",
        < 8000 => "7000",
        _ => "8000+",
    } : null;

    /// <summary>
    /// Windows 전원 계획을 절전·균형·고성능 통으로 접는다. 어디에도 맞지 않는 이름은 "etc" 로 적는다.
    /// </summary>
    internal static string? PowerBucket(string? plan)
    {
        // A null, empty or whitespace-only plan yields null, so the power segment is left out of
        // the key rather than filed under "etc".
        var p = (plan ?? "").Trim();
        if (p.Length == 0) return null;
        // The string is lowercased with the invariant culture so the English matches do not depend
        // on the OS culture. The Korean checks are unaffected by case.
        var low = p.ToLowerInvariant();
        // Saver is tested first, so a name matching both saver and high words lands in "saver".
        // Changing this order moves such plans into a different bucket.
        if (low.Contains("절전", StringComparison.Ordinal) || low.Contains("saver", StringComparison.Ordinal)) return "saver";
        if (low.Contains("고성능", StringComparison.Ordinal) || low.Contains("최고", StringComparison.Ordinal)
            || low.Contains("high performance", StringComparison.Ordinal) || low.Contains("ultimate", StringComparison.Ordinal)) return "high";
        if (low.Contains("균형", StringComparison.Ordinal) || low.Contains("balanced", StringComparison.Ordinal)) return "balanced";
        return "etc";
    }

    /// <summary>전원 공급. 배터리면 전력 한계가 내려가 같은 CPU 가 절반 가까이 물러선다 — 측정 시점에 한 번 확인된 사실이라 표를 가른다.</summary>
    internal static string? BatteryBucket(bool? onBattery) => onBattery is null ? null : onBattery.Value ? "battery" : "wall";

    /// <summary>빈 값을 null 로 — 빈 문자열이 통에 섞이지 않게.</summary>
    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}

/// <summary>
/// 측정에 쓰인 사실 하나. 나눔(<see cref="FactRole.Key"/>)과 적기만 함(<see cref="FactRole.Note"/>)과
/// 제외(<see cref="FactRole.Disqualify"/>)를 같은 자리에서 고른다.
/// </summary>
public sealed record Fact(string Id, string Label, string? Value, FactRole Role, string Why)
{
    /// <summary>KEY 에 실어도 되는 칸인지 — 나눔이고, 값을 잰 칸이다.</summary>
    public bool CountsInKey => Role == FactRole.Key && !string.IsNullOrWhiteSpace(Value);

    /// <summary>화면·보고서에 찍는 한 줄 — 값이 없으면 "확인하지 못함"으로 적는다.</summary>
    public string Line => Label + " : " + (Value ?? "확인하지 못함");
}

/// <summary>
/// CPU 결과 하나의 사실 묶음. 같은 결과에서는 <see cref="Part"/> 와 <see cref="RankKey"/> 가 항상 같은 값이다.
/// </summary>
public sealed record FactSet(PartKey Part, IReadOnlyList<Fact> Facts)
{
    /// <summary>
    /// 결과의 측정 구간을 묶은 것 — 같으면 같은 통이다. 값을 잰 나눔 칸만 싣고, <see cref="Part"/> 가 앞에 붙어 다른 통과는
    /// 합쳐지지 않으며, Id 의 사전 순이라 같은 목록에서는 같은 키가 나온다. 실을 칸이 없으면 <see cref="Part"/> 만 쓴다.
    /// </summary>
    public string RankKey
    {
        // This is recomputed on every read and allocates each time, so cache it when grouping many
        // results.
        get
        {
            // Only key facts with a measured value are joined, sorted by Id with ordinal
            // comparison, so the list order never changes the key. For example, with smt=on and
            // cores=8c the key ends in "cores=8c;smt=on".
            var joined = string.Join(";", Facts.Where(f => f.CountsInKey).OrderBy(f => f.Id, StringComparer.Ordinal).Select(f => f.Id + "=" + f.Value));
            // When no key fact was measured the key is just the part value, with no trailing "|".
            // A set with no measured keys therefore shares a bucket with any other set of the same
            // part that also has none.
            return joined.Length == 0 ? Part.Value : Part.Value + "|" + joined;
        }
    }

    /// <summary>제외 이유 줄들 — 표의 밖에 적는다.</summary>
    public IReadOnlyList<string> Disqualifiers => Facts.Where(f => f.Role == FactRole.Disqualify && !string.IsNullOrWhiteSpace(f.Value))
        .Select(f => f.Label + ": " + f.Value).ToList();

    /// <summary>표에 실을 수 있는지 — 제외 칸이 하나라도 있으면 안 된다.</summary>
    public bool Rankable => Disqualifiers.Count == 0;

    /// <summary>값을 재지 못한 칸들(제외 칸은 빼고) — 화면이 따로 알려준다.</summary>
    public IReadOnlyList<Fact> Unmeasured => Facts.Where(f => f.Role != FactRole.Disqualify && string.IsNullOrWhiteSpace(f.Value)).ToList();
}
