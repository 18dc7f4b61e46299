using System.ComponentModel;
using System.Text.RegularExpressions;

namespace TalveLor.Core.Bench.Ranking;

/// <summary>
/// 부품 순위표의 앞단 — 스캐너가 이미 들고 있는 값으로 추출물을 빚어 대기함에 싣고,
/// 모인 것을 서버로 보내고, 이번 측정의 순위를 묻는다.
/// </summary>
public static class RankPipeline
{
    /// <summary>발송 대기함이 있는 폴더.</summary>
    public static string QueueDir => Paths.Bench;

    /// <summary>CPU의 추출물. 규칙에 안 맞거나 대기함에 넣지 못하면 null.</summary>
    public static RankSubmission? Cpu(
        SystemSnapshot sys, string run, IReadOnlyDictionary<string, double> scores,
        IReadOnlyDictionary<string, double>? spread = null,
        string? powerPlan = null, string? cooler = null, double? ambientC = null,
        double? peakTempC = null, double? peakPackageW = null, bool throttled = false, int? processes = null,
        string? queueDir = null)
    {
        // Only the first memory module is used for clock speed; zero or negative clocks and totals
        // are passed on as null, not as zero.
        var memory = sys.Memory.Count > 0 ? sys.Memory[0] : null;
        var set = CpuFacts.Of(new CpuContext(
            sys.Cpu, sys.Memory.Count > 0 ? sys.Memory.Count : null,
            memory?.ConfiguredClockMhz is > 0 ? memory.ConfiguredClockMhz : null,
            sys.TotalMemoryGb > 0 ? sys.TotalMemoryGb : null,
            powerPlan ?? PowerPlanNow(), cooler, ambientC, BiosNow(sys), BoardNow(sys),
            peakTempC, peakPackageW, Throttled: throttled, Processes: processes, OnBattery: WallPower.OnBattery()));
        // A null result can come from CpuFacts rejecting the input, an invalid run tag, a missing
        // grouping basis or a failed write; the caller cannot tell which.
        return Enqueue(set, sys.Cpu.Name, run, scores, spread, queueDir);
    }

    /// <summary>GPU의 추출물. 연결을 주지 않으면 장치 ID 로 찾는다.</summary>
    public static RankSubmission? Gpu(
        GpuInfo gpu, string run, IReadOnlyDictionary<string, double> scores,
        IReadOnlyDictionary<string, double>? spread = null, PcieLink? link = null,
        string? powerPlan = null, double? peakTempC = null, double? peakPowerW = null,
        double? peakClockMhz = null, bool throttled = false, string? queueDir = null)
    {
        var set = GpuFacts.Of(new GpuContext(
            gpu,
            link ?? LinkFor(gpu.PnpDeviceId),
            null, LaptopHint(),
            peakTempC, peakPowerW, peakClockMhz,
            powerPlan ?? PowerPlanNow(), throttled, OnBattery: WallPower.OnBattery(),
            Board: BoardNow(), Bios: BiosNow()));
        return Enqueue(set, gpu.Name, run, scores, spread, queueDir);
    }

    /// <summary>
    /// 노트북 신호 — **배터리 유무**로만 한다. 배터리 감지 자체가 실패하면 null.
    /// </summary>
    internal static bool? LaptopHint() => WallPower.HasBattery();

    /// <summary>저장장치의 추출물. 규칙에 안 맞거나 대기함에 넣지 못하면 null.</summary>
    public static RankSubmission? Storage(
        StorageInfo disk, string run, IReadOnlyDictionary<string, double> scores,
        IReadOnlyDictionary<string, double>? spread = null,
        TalveLor.Core.Storage.SmartLife? life = null,
        TalveLor.Core.Storage.NvmeController? nvme = null,
        PcieLink? link = null,
        TalveLor.Core.Storage.SataLink? sata = null,
        long? freeBytes = null, bool? isSystemDisk = null, bool throttled = false, bool recentHeavyWrite = false, int? processes = null,
        string? driveRoot = null, string? queueDir = null)
    {
        // When driveRoot is null, DriveIndexOf is given "" and the write-cache lookup gets -1 if
        // that yields no number.
        var set = StorageFacts.Of(new StorageContext(disk, life, nvme, link, sata, freeBytes, isSystemDisk,
            TalveLor.Core.Storage.WriteCachePolicy.IsOn(DriveIndexOf(disk, driveRoot)),
            TalveLor.Core.Storage.DriveEncryption.IsEncrypted(driveRoot),
            throttled, recentHeavyWrite, processes, BoardNow(), BiosNow()));
        return Enqueue(set, disk.Model, run, scores, spread, queueDir);
    }

    /// <summary>드라이브 루트의 디스크 번호(`DriveLetters.NumberOf`). 모르면 -1.</summary>
    internal static int DriveIndexOf(StorageInfo disk, string? root)
        => TalveLor.Core.Storage.DriveLetters.NumberOf(root ?? "") ?? -1;

    /// <summary>
    /// 마더보드 신호 — `{제조사} {제품}`, 60자에서 자른다. 스냅숏이 없으면 한 번 읽어 둔 보드를 쓴다.
    /// 비어 있으면 null.
    /// </summary>
    internal static string? BoardNow(SystemSnapshot? sys = null)
    {
        var b = sys?.Board ?? _board.Value;
        if (b is null) return null;
        var text = (b.Manufacturer + " " + b.Product).Trim();
        if (text.Length == 0) return null;
        return text.Length <= 60 ? text : text[..60].TrimEnd();
    }

    /// <summary>
    /// BIOS 버전 — 60자에서 자른다. 비어 있으면 null.
    /// </summary>
    internal static string? BiosNow(SystemSnapshot? sys = null)
    {
        var b = sys?.Board ?? _board.Value;
        var v = b?.BiosVersion;
        if (string.IsNullOrWhiteSpace(v)) return null;
        var t = v.Trim();
        return t.Length <= 60 ? t : t[..60].TrimEnd();
    }

    /// <summary>
    /// 현재 전력 계획. 읽지 못하거나 비어 있으면 null.
    /// </summary>
    internal static string? PowerPlanNow()
    {
        try
        {
            var plan = BenchSuite.ReadPowerPlan();
            return string.IsNullOrWhiteSpace(plan) ? null : plan;
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// 이 어댑터의 PCIe 연결 — 장치 ID 의 VEN/DEV 가 같은 첫 기능의 링크. 찾지 못하거나 읽지 못하면 null.
    /// </summary>
    internal static PcieLink? LinkFor(string? pnpDeviceId, IReadOnlyList<PcieLink>? links = null)
    {
        var want = VenDev(pnpDeviceId);
        if (want is null) return null;
        try
        {
            links ??= PcieLinkProbe.Read();
            // Only primary functions are checked, and the match can be on InstanceId or Device,
            // because either may carry the VEN/DEV pair.
            return links.FirstOrDefault(l => l.IsPrimaryFunction &&
                (string.Equals(VenDev(l.InstanceId), want, StringComparison.OrdinalIgnoreCase) ||
                 string.Equals(VenDev(l.Device), want, StringComparison.OrdinalIgnoreCase)));
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or Win32Exception)
        {
            return null;
        }
    }

    /// <summary>`VEN_xxxx&DEV_xxxx` → 소문자 `ven_xxxx&dev_xxxx`. 없으면 null.</summary>
    internal static string? VenDev(string? id)
    {
        // Exactly four hex digits are required for each id, and the result is lowercased so
        // matching does not depend on case.
        var m = Regex.Match(id ?? "", @"ven_([0-9a-f]{4})&dev_([0-9a-f]{4})", RegexOptions.IgnoreCase);
        return m.Success
            ? "ven_" + m.Groups[1].Value.ToLowerInvariant() + "&dev_" + m.Groups[2].Value.ToLowerInvariant()
            : null;
    }

    internal static RankSubmission? Enqueue(FactSet? set, string displayName,
        string run, IReadOnlyDictionary<string, double> scores,
        IReadOnlyDictionary<string, double>? spread, string? queueDir = null)
    {
        if (set is null) return null;
        if (!RunTag.IsValid(run)) return null;
        var facts = set.Facts.ToList();
        // The run tag is inserted first as a key fact, so results taken by different methods never
        // land in the same group.
        facts.Insert(0, new Fact("run", "측정 방식", run, FactRole.Key,
            "재는 법이 다르면 같은 부품도 다른 값이 나온다. 저장장치를 64MiB 로 재면 캐시 안에서만 돌아 세 배가 넘게 나온다 — 같은 제품이다"));
        const string appVersion = "0.1.2608377";
        var sub = RankSubmission.From(set with { Facts = facts }, displayName,
            scores, appVersion, InstallId.Value, DateOnly.FromDateTime(DateTime.Now), spread);
        if (sub is null) return null;               // 묶어 볼 기준이 없으면 올리지 않는다
        // RankQueue.Enqueue throws ArgumentException for personal data or a missing part key; here
        // that becomes a null result, as with I/O failures.
        try { RankQueue.Enqueue(queueDir ?? QueueDir, sub); return sub; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {                                           // 큐에 넣지 못해도 측정의 실패는 아니다 — 큐만 건너뛴다
            return null;
        }
    }

    /// <summary>
    /// 대기함에 모인 측정을 순위표 서버로 보낸다. 보내지 못하면 실패 결과를 돌려준다.
    /// </summary>
    public static async Task<RankUploadResult> FlushAsync(CancellationToken ct = default)
    {
        // Only I/O, access and invalid-operation errors become a failed result. Cancellation and
        // other exceptions still reach the caller.
        try { return await RankUploader.SendAsync(QueueDir, ct: ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new RankUploadResult(false, false, 0, "보내지 못했습니다", -1);
        }
    }

    /// <summary>
    /// 이번 측정의 순위를 묻는다. 그 지표의 점수가 없거나 부품 열쇠를 읽지 못하면 null.
    /// </summary>
    public static Task<RankStanding?> AskAsync(RankSubmission item, string metric, CancellationToken ct = default)
    {
        if (!item.Scores.TryGetValue(metric, out double score))
            return Task.FromResult<RankStanding?>(null);
        var key = ParsePart(item.Part);
        return key is null
            ? Task.FromResult<RankStanding?>(null)
            : RankUploader.AskAsync(key, metric, score, item.AskFacts, ct: ct);
    }

    /// <summary>`{종류}:{제조사}/{이름}` → 열쇠. 형식을 벗어나면 null.</summary>
    internal static PartKey? ParsePart(string? value)
    {
        var p = (value ?? "").Trim();
        int colon = p.IndexOf(':');
        int slash = p.IndexOf('/');
        // A valid key needs a non-empty kind, vendor and name. "cpu:/x", ":a/b" and "cpu:a/" are
        // rejected.
        if (colon <= 0 || slash <= colon + 1 || slash == p.Length - 1) return null;
        RankKind? kind = p[..colon] switch
        {
            "cpu" => RankKind.Cpu,
            "gpu" => RankKind.Gpu,
            "ssd" => RankKind.Storage,
            _ => null,
        };
        if (kind is not { } k) return null;
        return new PartKey(k, p[(colon + 1)..slash], p[(slash + 1)..]);
    }

    /// <summary>
    /// The board is scanned once per process, and a failure is stored as null and never retried.
    /// </summary>
    private static readonly Lazy<BoardInfo?> _board = new(static () =>
    {
        try { return SystemScanner.ScanBoard(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    });
}
