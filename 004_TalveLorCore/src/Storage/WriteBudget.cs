using System;

namespace TalveLor.Core.Storage;

/// <summary>
/// 검사가 SSD에 쓰기를 해도 되는지 판단합니다.
///
/// 왜 필요한가 — 연속 쓰기는 NAND p/e 주기를 소모합니다. 검사가 증명해야 할 「이 장치는 신품에 가깝다」를
/// 검사 자신이 깎아먹지 않도록, 수명이 남아 있고 여유가 충분할 때만 씁니다.
/// 한 번에 쓰는 양은 등급 상한(<c>BudgetMbFor</c>)과 여유 공간의 10% 중 작은 쪽입니다.
///
/// 판단할 수 없는 장치에는 쓰지 않습니다: 사용 이력이 없으면 쓰지 않고,
/// 여유 공간을 모르면 쓰지 않으며, 원격에서는 읽기만 합니다.
/// </summary>
public static class WriteBudget
{
    /// <summary>드라이브의 매체 종류.</summary>
    public enum Media
    {
        /// <summary>어느 쪽으로도 확인되지 않음 — 쓰지 않는다.</summary>
        Unknown,
        /// <summary>회전식(HDD) — 연속 쓰기가 길어지면 드라이브가 내부 정리에 들어가 수십 분 멎을 수 있다.</summary>
        Rotating,
        /// <summary>SSD/NVMe 로 확인됨.</summary>
        Solid,
    }

    // 임계값 — 전부 가정입니다.
    public const double MinFreePercent = 25;
    public const int MaxWearPercent = 80;      // 수명 80% 이상 소모면 쓰지 않는다
    public const int MinSparePercent = 20;     // 예비 블록 20% 미만이면 쓰지 않는다

    public const int BenchHeadroom = 4;        // 여유 공간은 쓸 양의 이 배수 이상, 최소 아래 절대치 이상
    public const int BenchMinFreeGb = 20;

    /// <summary>드라이브의 빠른 구간이 소진되는지 보려는 쓰기량(MB).</summary>
    public static long CacheProbeWantMb => BudgetMbFor(CheckGrade.Certified);

    public static long BudgetMbFor(CheckGrade grade) => grade switch
    {
        CheckGrade.Basic => 0,              // 읽기만 한다
        CheckGrade.Standard => 4096, // 약 4GB
        CheckGrade.Precision => 8192,   // 8GB
        CheckGrade.Certified => 16384,     // 16GB
        _ => 0,
    };

    /// <summary>
    /// 한 번에 쓸 양을 정합니다. 이 식을 통과하지 못하면 <see cref="WriteVerdict.Deny"/> 입니다.
    /// freeBytes 를 알 수 없으면 추정하지 않고 거부합니다 — 꽉 찬 드라이브에 쓰기 시작해
    /// 내부 에러를 만드는 사고를 막습니다.
    /// </summary>
    public static WriteVerdict Judge(CheckGrade grade, RunMode mode, SmartLife? life, StorageInfo disk, long? freeBytes)
    {
        // Remote runs are refused before anything else, so a remote check never reaches the SMART,
        // media or free-space tests.
        if (mode == RunMode.Remote)
            return WriteVerdict.Deny("원격 검사에서는 저장장치에 쓰지 않습니다");

        long budget = BudgetMbFor(grade);
        if (budget <= 0)
            return WriteVerdict.Deny($"{GradeProfile.For(grade).DisplayName} 등급은 읽기만 합니다");

        // A missing or empty SMART record is refused here, so every later step may read life
        // without a null check.
        if (life is null || !life.HasAnyData)
            return WriteVerdict.Deny("쓰기 전 사용 이력을 읽지 못해 쓰지 않았습니다 — 이력 없이 쓰면 신품 증명이 무너집니다");

        // 회전식으로 확인되었거나 매체를 확인하지 못하면 쓰지 않습니다.
        switch (MediaOf(disk))
        {
            case Media.Rotating:
                return WriteVerdict.Deny(
                    "회전식 하드디스크에는 쓰기 검사를 하지 않습니다 — 연속 쓰기가 길어지면 드라이브가 내부 정리에 들어가 수십 분 멎을 수 있어, 고객 데이터가 든 장치에는 걸지 않습니다");
            case Media.Unknown:
                return WriteVerdict.Deny(
                    "이 저장장치가 회전식(하드디스크)인지 확인하지 못해 쓰기 검사를 하지 않았습니다 — 회전식으로 확인되었다는 뜻이 아닙니다. 확인되지 않은 상태에서는 쓰지 않습니다");
        }

        if (life.PercentUsed is { } used && used >= MaxWearPercent)
            return WriteVerdict.Deny(
                $"수명이 {used}% 소모된 드라이브라 쓰지 않았습니다 " +
                $"(기준 {MaxWearPercent}% 이상)");

        if (life.SpareRemainPercent is { } spare && spare < MinSparePercent)
            return WriteVerdict.Deny(
                $"예비 블록이 {spare}% 밖에 남지 않아 쓰지 않았습니다 " +
                $"(기준 {MinSparePercent}% 미만)");

        // SizeBytes of zero is refused here, which keeps the percentage below from dividing by
        // zero.
        if (freeBytes is null || disk.SizeBytes == 0)
            return WriteVerdict.Deny("여유 공간을 확인하지 못해 쓰지 않았습니다 — 얼마나 남았는지 모르는 채로 손님 저장장치에 쓰지 않습니다");

        // freeMb is in MiB (divided by 1024*1024), while the percentage uses raw bytes; e.g. 100
        // GiB free on a 400 GiB drive gives 102400 MB and 25%.
        long freeMb = freeBytes.Value / (1024 * 1024);
        double freePercent = freeBytes.Value * 100.0 / disk.SizeBytes;
        if (disk.SizeBytes > 0 && freePercent < MinFreePercent)
            return WriteVerdict.Deny(
                $"여유 공간이 {freePercent:0}% 밖에 없어 쓰지 않았습니다 " +
                $"(기준 {MinFreePercent:0}% 미만)");

        // 한 번에 여유 공간의 10% 를 넘겨 쓰지 않습니다.
        long freeCap = (long)(freeMb * 0.1);
        // The write is the smaller of the grade cap and a tenth of free space; e.g. 60000 MB free
        // caps a 16384 MB Certified budget at 6000 MB.
        if (freeCap < budget)
            budget = freeCap;

        // Below 256 MB even a reduced budget is refused rather than run as a very short write.
        if (budget < 256)
            return WriteVerdict.Deny("쓰기에 쓸 수 있는 공간이 모자랍니다");

        return new WriteVerdict(true, budget,
            $"{Gb(budget):0.#}GB 까지 씁니다. " +
            $"검사 전 기록량 {life.WrittenGb:N0}GB 를 먼저 확보했습니다");
    }

    /// <summary>
    /// SSD 캐시 성능 구간 검사의 쓰기 판단 — 등급 불문합니다.
    /// 원격·수명·매체 조건은 Certified 등급의 <see cref="Judge"/> 로 먼저 거르고,
    /// 여유 공간이 <paramref name="wantMb"/> 의 <see cref="BenchHeadroom"/> 배(최소 <see cref="BenchMinFreeGb"/>GB) 이상일 때만 씁니다.
    /// </summary>
    public static WriteVerdict JudgeBench(RunMode mode, SmartLife? life, StorageInfo disk,
                                          long? freeBytes, long wantMb)
    {
        if (wantMb <= 0)
            return WriteVerdict.Deny("쓸 양이 정해지지 않았습니다");

        // 회전식·매체 불명·원격·수명 소모는 이 시험의 대상이 아니므로 그 자리에서 거부합니다.
        var verdict = Judge(CheckGrade.Certified, mode, life, disk,
                            disk.SizeBytes > 0 ? (long)disk.SizeBytes : null);
        if (!verdict.Allowed)
            return verdict;

        // 쓰고 나서가 아니라 쓰기 전에 확인합니다 — 꽉 찬 드라이브에 쓰기 시작하면
        // 드라이브 내부에서 에러가 납니다. 알 수 없을 때는 쓰지 않습니다.
        if (freeBytes is null)
            return WriteVerdict.Deny("여유 공간을 확인하지 못해 쓰지 않았습니다 — 얼마나 남았는지 모르는 채로 손님 저장장치에 쓰지 않습니다");
        long free = freeBytes.Value;
        // The units here are decimal (1e6 and 1e9); e.g. wantMb 16384 needs max(65.5 GB, 20 GB) =
        // 65.5 GB, and wantMb 2000 needs the 20 GB floor.
        long need = Math.Max(wantMb * 1_000_000L * BenchHeadroom, BenchMinFreeGb * 1_000_000_000L);

        if (free < need)
            return WriteVerdict.Deny($"여유 공간이 {free / 1e9:0.#}GB 뿐이라 쓰지 않았습니다 — " +
                                     $"{Gb(wantMb):0.#}GB 를 쓰려면 {need / 1e9:0.#}GB 이상 남아 있어야 합니다");

        return new WriteVerdict(true, wantMb,
            $"{Gb(wantMb):0.#}GB 까지 씁니다 (여유 {free / 1e9:0.#}GB). " +
            $"임시 파일에만 쓰고 끝나면 지웁니다");
    }

    /// <summary>
    /// 드라이브 인벤토리에서 매체를 판별합니다 — 알 수 없으면 <see cref="Media.Unknown"/> 입니다.
    /// MediaType 이 SSD 를 말하거나 BusType 이 NVMe 면 SSD, MediaType 이 회전을 말하면 회전식입니다.
    /// </summary>
    internal static Media MediaOf(StorageInfo disk)
    {
        string media = (disk.MediaType ?? "").ToLowerInvariant();
        // Media type wins over bus type, so an NVMe-attached drive reported as rotating stays
        // Rotating.
        if (media.Contains("ssd") || media.Contains("solid"))
            return Media.Solid;
        if (media.Contains("hdd") || media.Contains("magnetic") || media.Contains("회전"))
            return Media.Rotating;

        string bus = (disk.BusType ?? "").ToLowerInvariant();
        // NVMe is only consulted when the media type names neither kind.
        if (bus.Contains("nvme"))
            return Media.Solid;
        return Media.Unknown;
    }

    /// <summary>리포트에 남기는 실제 기록량 설명.</summary>
    public static string DescribeWritten(long writtenMb) =>
        writtenMb > 0
            ? $"이번 검사가 저장장치에 기록한 양: {Gb(writtenMb):0.0} GB"
            : "이번 검사가 저장장치에 기록한 양: 0 (읽기만 했습니다)";

    /// <summary>
    /// The argument is MiB but the result is decimal GB; e.g. 16384 MiB gives about 17.18 GB.
    /// </summary>
    public static double Gb(long mib) => mib * 1048576.0 / 1e9;
}
