/*
 * StorageFacts.Of turns one StorageContext into a FactSet for the drive's part key, or returns
 * null when the model string yields no key. It builds a list of facts in three roles: Key, Note
 * and Disqualify. The Key and Note values come from the small bucket and format helpers below.
 * Each helper returns null when its input is missing, zero or out of range, so unknown data stays
 * null instead of becoming a default bucket. No state is shared, and calls are independent.
 */
using TalveLor.Core.Storage;

namespace TalveLor.Core.Bench.Ranking;

/// <summary>저장장치 측정 문맥 — 결과를 낸 상황을 적는 그릇이다.</summary>
/// <param name="Life">수명 정보. 못 읽혔으면 null.</param>
/// <param name="FreeBytes">재는 순간 빈 공간(바이트). 빈 공간이 적어지면 쓰기가 느려지는 장치가 많다.</param>
/// <param name="IsSystemDisk">윈도우가 이 드라이브에서 깔려 있나.</param>
/// <param name="WriteCacheOn">쓰기 캐시를 켰나. 끄면 4K 쓰기가 크게 떨어진다.</param>
/// <param name="Encrypted">BitLocker 같은 암호화를 거치나. 순차 대역폭이 눈에 띄게 깎인다.</param>
/// <param name="ThrottledDuringRun">재는 도중 온도로 속도가 깎였나 — 이런 판이 평균에 섞이지 않도록.</param>
/// <param name="RecentHeavyWrite">직전에 대량 기록을 했나 — 캐시가 비어 있지 않으면 신형 장치의 특성이 보이지 않는다.</param>
/// <param name="BackgroundProcesses">배경 프로세스 수.</param>
public sealed record StorageContext(
    StorageInfo Disk,
    SmartLife? Life = null,
    NvmeController? Nvme = null,
    PcieLink? Link = null,
    SataLink? Sata = null,
    long? FreeBytes = null,
    bool? IsSystemDisk = null,
    bool? WriteCacheOn = null,
    bool? Encrypted = null,
    bool ThrottledDuringRun = false,
    bool RecentHeavyWrite = false,
    int? BackgroundProcesses = null,
    string? Board = null,
    string? BiosVersion = null);

/// <summary>저장장치 특성 추출. 합쳐지면 안 되는 단계 차이를 fact 로 살려 낸다.</summary>
public static class StorageFacts
{
    /// <summary>
    /// 신원을 못 읽으면 null. 세대별 칸이 빠지는 비교는 의미가 아니다.
    /// </summary>
    public static FactSet? Of(StorageContext c)
    {
        PartKey? key = PartKeys.Storage(c.Disk.Model);
        if (key is null) return null;

        var f = new List<Fact>
        {
            new("cap", "용량", CapacityBucket(c.Disk.SizeBytes), FactRole.Key,
                "같은 모델이라도 용량이 작으면 낸드 다이가 적어 병렬로 못 쓴다. "
                + "1TB 판이 2TB 판보다 쓰기가 절반인 제품이 흔하다"),
            new("media", "매체", MediaBucket(c.Disk), FactRole.Key,
                "회전식(HDD)과 낸드(SSD)는 두 자릿수 차이가 난다. 한 표에 넣으면 표가 아무 뜻이 없다"),
            new("link", "연결 속도", LinkBucket(c), FactRole.Key,
                "Gen4 제품을 Gen3 슬롯에 꽂으면 순차 읽기가 반으로 떨어진다. "
                + "제품 잘못이 아니라 꽂은 자리 문제다"),
            new("fill", "채움율", FillBucket(c), FactRole.Key,
                "빈 공간이 줄면 빠른 구간(SLC 캐시)도 같이 줄고, 쓰레기 정리(GC)가 자주 돌아 쓰기가 느려진다. "
                + "75%를 넘으면 눈에 띄게 달라진다"),
            new("wcache", "쓰기 캐시", Yes(c.WriteCacheOn), FactRole.Key,
                "윈도우 쓰기 캐시를 끄면 작은 쓰기가 매번 장치까지 내려가 4K 쓰기가 열 배 가까이 떨어진다"),
            new("crypt", "암호화", Yes(c.Encrypted), FactRole.Key,
                "BitLocker 소프트웨어 암호화는 CPU 를 거치므로 순차 대역폭이 깎인다. 얼마나 깎이는지는 CPU 에 달렸다"),
            new("role", "역할", RoleBucket(c.IsSystemDisk), FactRole.Key,
                "윈도우가 깔린 드라이브는 재는 동안에도 배경 작업이 계속 쓴다. 빈 보조 드라이브와 같은 조건이 아니다"),
            new("board", "메인보드", Blank(c.Board), FactRole.Note,
                "M.2 슬롯마다 레인 수와 세대가 다르고, 칩셋을 거치는 슬롯은 한 단계 느리다. "
                + "나중에 보드끼리 견주려면 이 칸이 있어야 한다"),
            new("bios", "바이오스", Blank(c.BiosVersion), FactRole.Note,
                "레인 배분과 PCIe 세대를 보드 바이오스가 정한다"),
        };

        // The Nvme-based facts use null-conditional access. A SATA or HDD drive with no
        // NvmeController still gets these facts, just with null values.
        f.Add(new("fw", "펌웨어", Blank(c.Nvme?.Firmware), FactRole.Note,
            "같은 모델이라도 펌웨어에 따라 캐시 정책과 온도 제한이 다르다. 값이 갈릴 때 원인을 대는 근거가 된다"));
        f.Add(new("ctrl", "컨트롤러", ControllerName(c.Nvme), FactRole.Note,
            "같은 브랜드 제품이라도 컨트롤러가 바뀌는 일이 잦다(원가 절감판). "
            + "성능 차이의 가장 흔한 숨은 이유다"));
        f.Add(new("hmb", "호스트 메모리(HMB)", HmbNote(c.Nvme), FactRole.Note,
            "자체 DRAM 이 없는 제품은 시스템 메모리를 빌려 쓴다. 빌리는 양이 랜덤 성능을 좌우한다"));
        f.Add(new("spec", "NVMe 규격", Blank(c.Nvme?.SpecVersion), FactRole.Note,
            "규격 판에 따라 쓸 수 있는 명령이 다르다"));
        f.Add(new("hours", "사용 시간", Hours(c.Life), FactRole.Note,
            "오래 쓴 장치는 낸드가 닳아 쓰기가 느려질 수 있다. 다만 시간만으로 판정하지 않는다 — 기록량이 더 정확하다"));
        f.Add(new("written", "누적 기록량", Written(c.Life), FactRole.Note,
            "얼마나 썼는지가 낸드 상태를 가장 잘 말해 준다"));
        f.Add(new("wear", "수명 소모", Wear(c.Life), FactRole.Note,
            "소모율이 높으면 컨트롤러가 스스로 속도를 낮추는 제품이 있다"));
        // Describe is only called when a SataLink is present; otherwise the value is null.
        f.Add(new("sata", "SATA 링크", c.Sata?.Describe(), FactRole.Note,
            "SATA 장치가 3Gbps 로 붙으면 6Gbps 의 절반이다. 케이블·포트 문제일 때가 많다"));
        f.Add(new("bg", "배경 프로세스", c.BackgroundProcesses?.ToString(), FactRole.Note,
            "배경에서 도는 것이 많으면 큐가 우리 것만으로 차지 않는다"));

        // 결과 판정 — 판 자체를 표에서 뺀다
        f.Add(new("dq.throttle", "온도 제한 걸림",
            c.ThrottledDuringRun ? "재는 도중 온도로 속도가 깎였습니다" : null,
            FactRole.Disqualify,
            "그날의 사정이지 그 부품의 실력이 아니다. 표에 넣으면 그 모델 평균이 내려가 다른 손님이 손해를 본다"));
        // Both disqualify facts are always added. Their value stays null unless the matching flag
        // in the context is set.
        f.Add(new("dq.cache", "캐시가 비어 있지 않음",
            c.RecentHeavyWrite ? "직전에 대량으로 써서 빠른 구간이 남아 있지 않았습니다" : null,
            FactRole.Disqualify,
            "SLC 캐시가 이미 찬 상태로 재면 같은 장치가 삼분의 일로 나온다"));

        return new FactSet(key, f);
    }

    // ── 묶기 — 단계 경계와 같은 자리를 잡는다 ──

    internal static string? CapacityBucket(ulong bytes)
    {
        // A size of zero is treated as unknown. The cut points sit halfway between powers of two
        // in decimal GB (192 between 128 and 256, and so on). For example, 1,000,204,886,016 bytes
        // is about 1000.2 GB, which falls below 1536 and gives "1t".
        if (bytes == 0) return null;
        double gb = bytes / 1e9;
        if (gb < 192) return "128g";
        if (gb < 384) return "256g";
        if (gb < 768) return "512g";
        if (gb < 1536) return "1t";
        if (gb < 3072) return "2t";
        if (gb < 6144) return "4t";
        if (gb < 12288) return "8t";
        return "16t+";
    }

    internal static string? MediaBucket(StorageInfo d)
    {
        // Null strings become empty so that a drive with no bus or media text returns null rather
        // than "etc".
        string bus = (d.BusType ?? "").Trim().ToLowerInvariant();
        string media = (d.MediaType ?? "").Trim().ToLowerInvariant();
        // The order of checks matters. An NVMe bus wins outright, and the HDD test runs before the
        // SATA test. So bus "SATA" with media "HDD" gives "hdd", bus "SATA" with media "SSD" gives
        // "sata-ssd", and bus "USB" gives "etc".
        if (bus.Contains("nvme", StringComparison.Ordinal)) return "nvme";
        if (media.Contains("hdd", StringComparison.Ordinal)
            || media.Contains("회전", StringComparison.Ordinal)) return "hdd";
        if (bus.Contains("sata", StringComparison.Ordinal)) return "sata-ssd";
        return bus.Length == 0 && media.Length == 0 ? null : "etc";
    }

    internal static string? LinkBucket(StorageContext c)
    {
        // A PCIe link is used only when both generation and width are positive, and it takes
        // priority over SATA. Gen 4 at width 4 gives "g4x4".
        if (c.Link is { CurrentSpeedGen: > 0 and var gen, CurrentWidth: > 0 and var width })
            return $"g{gen}x{width}";
        // The "0.#" format drops a trailing zero, so 6.0 Gbps gives "sata6" and 1.5 gives
        // "sata1.5".
        if (c.Sata?.CurrentGbps is { } g && g > 0) return $"sata{g:0.#}";
        return null;
    }

    internal static string? FillBucket(StorageContext c)
    {
        // Fill is the used fraction. With 200e9 bytes free on a 1e12-byte disk, used is 0.8, which
        // gives "u90".
        if (c.FreeBytes is not { } free || c.Disk.SizeBytes == 0) return null;
        double used = 1 - (double)free / c.Disk.SizeBytes;
        // If free space exceeds the disk size, or is negative, the fraction leaves the 0 to 1
        // range and the fact is dropped as null.
        if (used is < 0 or > 1) return null;
        return used switch
        {
            < 0.25 => "u25",
            < 0.50 => "u50",
            < 0.75 => "u75",
            < 0.90 => "u90",
            _ => "u90+",
        };
    }

    /// <summary>
    /// Three states are kept apart: unknown gives null, true gives "system" and false gives "data".
    /// </summary>
    internal static string? RoleBucket(bool? isSystem) => isSystem is null ? null :
        isSystem.Value ? "system" : "data";

    internal static string? Yes(bool? v) => v is null ? null : v.Value ? "on" : "off";
    /// <summary>
    /// Whitespace-only input counts as absent; any other value is returned trimmed.
    /// </summary>
    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// A vendor name is given only when the controller read succeeded and reported a nonzero vendor
    /// id.
    /// </summary>
    internal static string? ControllerName(NvmeController? n) =>
        n is { Ok: true, VendorId: not 0 } ? NvmeController.VendorName(n.VendorId) : null;

    /// <summary>
    /// A failed or missing read gives null. A zero or negative preferred size is reported as not
    /// used rather than dropped.
    /// </summary>
    internal static string? HmbNote(NvmeController? n) => n is not { Ok: true } ? null
        : n.HmbPreferredMb <= 0 ? "쓰지 않음 (자체 DRAM 이 있거나 미지원)"
        : $"{n.HmbPreferredMb:0}MB 요청";

    /// <summary>
    /// Zero power-on hours and zero percent used are kept. Written requires more than zero, so a
    /// drive reporting 0 GB written shows null.
    /// </summary>
    internal static string? Hours(SmartLife? l) => l?.PowerOnHours is { } h and >= 0 ? $"{h:N0}시간" : null;
    internal static string? Written(SmartLife? l) => l?.WrittenGb is { } w and > 0 ? $"{w:N0}GB" : null;
    internal static string? Wear(SmartLife? l) => l?.PercentUsed is { } p and >= 0 ? $"{p}%" : null;
}
