using System.Text;
using System.Text.Json;

namespace TalveLor.Core.Bench;

/// <summary>같은 구성 묶음의 「정상 범위」. 성능지표를 새로 만드는 곳이 아니다 — 이미 저장된
/// 신뢰 가능 기록들의 중앙값과 흩어짐일 뿐이다.</summary>
/// <param name="MetricKey">비교한 지표의 열쇠(<see cref="BenchMetric.Key"/>).</param>
/// <param name="Expected">신뢰 가능 기록들에서 나온 대표값(중앙값 — 평균이 아니다).</param>
/// <param name="SampleCount">이 기준을 만든 기록의 수(신뢰 가능만).</param>
/// <param name="DistinctUnits">그 기록들이 온 기기 수.</param>
/// <param name="PopulationSpreadPercent">기록 집단의 최저~최고 몇(%) 벌어지는지 — 넓으면 기준이 헐겁다.</param>
/// <param name="LowerIsBetter">낮을수록 좋은 지표인지.</param>
public sealed record BaselineExpectation(
    string MetricKey, double Expected, int SampleCount, int DistinctUnits,
    double PopulationSpreadPercent, bool LowerIsBetter);

/// <summary>비교 기준의 원장. 지표 하나가 기준이 되려면 최소 3기록 · 2기기를 채워야 한다.</summary>
public sealed class BaselineStore
{
    /// <summary>기준을 내는 최소 기록 수 — 기준 하나의 최소 증거량</summary>
    public const int MinSamples = 3;
    public const int MinDistinctUnits = 2;

    private readonly List<BenchSnapshot> _snapshots;

    private BaselineStore(List<BenchSnapshot> snapshots, int skippedLines)
    {
        _snapshots = snapshots;
        SkippedLines = skippedLines;
        // Blank config keys are dropped and duplicates collapse, so the list can be shorter than
        // the number of keyed records.
        ConfigKeys = _snapshots.Select(s => s.ConfigKey).Where(k => !string.IsNullOrWhiteSpace(k)).Distinct().ToArray();
    }

    public int SnapshotCount => _snapshots.Count;

    /// <summary>읽지 못해 건너뛴 줄 수</summary>
    public int SkippedLines { get; }

    /// <summary>들어 있는 구성 묶음 열쇠들</summary>
    public IReadOnlyCollection<string> ConfigKeys { get; }

    /// <summary>파일에서 불러온다. 파일이 없거나 읽지 못하면 빈 원장을 준다. 깨진 줄은 건너뛰고 센다.</summary>
    public static BaselineStore Load(string path)
    {
        // A missing file is not an error; it gives an empty store with zero skipped lines.
        if (!File.Exists(path)) return new BaselineStore([], 0);
        try
        {
            var good = new List<BenchSnapshot>();
            int skipped = 0;
            // ReadLines reads lazily, so an IO error partway through is caught below and discards
            // the lines already read, not just the rest.
            foreach (var line in File.ReadLines(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var s = BenchSnapshot.FromJson(line);
                // Only lines that FromJson rejects are counted as skipped; blank lines are ignored
                // without counting.
                if (s is null) skipped++; else good.Add(s);
            }
            return new BaselineStore(good, skipped);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Both SnapshotCount and SkippedLines read zero here, the same as for a file that does
            // not exist.
            return new BaselineStore([], 0);   // 못 읽으면 빈 원장
        }
    }

    /// <summary>이 구성 묶음의 기록 수</summary>
    public int CountFor(string configKey) => _snapshots.Count(s => s.ConfigKey == configKey);

    /// <summary>이 구성 묶음의 기록이 온 기기 수</summary>
    public int DistinctUnitsFor(string configKey)
        => _snapshots.Where(s => s.ConfigKey == configKey).Select(UnitOf).Distinct().Count();

    /// <summary>한 지표의 기준. 판정에 쓸 만한 기록(신뢰 가능·유한한 수치)이 최소 기록 수 + 최소 기기 수를
    /// 채워야만 준다. 수가 적으면 「기준이 아직 없다」는 말이지 「정상이다」가 아니다.</summary>
    public BaselineExpectation? Expect(string? configKey, string? metricKey)
    {
        if (string.IsNullOrWhiteSpace(configKey) || string.IsNullOrWhiteSpace(metricKey)) return null;
        var values = new List<double>();
        var units = new HashSet<string>(StringComparer.Ordinal);
        bool lowerIsBetter = false;
        foreach (var s in _snapshots)
        {
            if (s.ConfigKey != configKey) continue;
            // Only the first metric with this key in a snapshot is used; later duplicates are
            // ignored.
            var m = s.Metrics.FirstOrDefault(x => x.Key == metricKey);
            if (m is null || !m.IsReliable) continue;
            double v = m.Value;
            if (!double.IsFinite(v)) continue;
            // One contributing record marked lower-is-better is enough to mark the whole baseline
            // that way.
            if (m.LowerIsBetter) lowerIsBetter = true;
            values.Add(v);
            // Units are counted only from records that supplied a usable value, so this can be
            // fewer than DistinctUnitsFor.
            units.Add(UnitOf(s));
        }
        // Three records from a single unit still give null, because both thresholds must be met.
        if (values.Count < MinSamples || units.Count < MinDistinctUnits) return null;
        double min = values.Min(), max = values.Max();
        // Spread is relative to the minimum: values 100, 105 and 120 give (120-100)/100*100 = 20%.
        // A minimum of zero or below gives 0 instead of dividing.
        double spread = min > 0 && values.Count >= 2 ? (max - min) / min * 100.0 : 0.0;
        // The median is used, so a single extreme record does not move Expected.
        return new BaselineExpectation(metricKey, Deviation.Median(values), values.Count, units.Count, spread, lowerIsBetter);
    }

    /// <summary>여럿을 한 번에. 기준이 나지 않은 지표는 빠진다.</summary>
    public Dictionary<string, BaselineExpectation> ExpectAll(string? configKey, IEnumerable<string> metricKeys)
    {
        var map = new Dictionary<string, BaselineExpectation>(StringComparer.Ordinal);
        foreach (var key in metricKeys)
        {
            var e = Expect(configKey, key);
            // Keys with no baseline are left out rather than stored as null; a repeated key only
            // rewrites the same result.
            if (e is not null) map[key] = e;
        }
        return map;
    }

    /// <summary>기록 한 줄을 이어 적는다. 부모 폴더가 없으면 만든다.</summary>
    public static void Append(string path, BenchSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Blank keys are rejected because ConfigKeys drops them on load and they could never form
        // a baseline.
        if (string.IsNullOrWhiteSpace(snapshot.ConfigKey))
            throw new ArgumentException("구성 열쇠가 없는 기록은 저장하지 않습니다", nameof(snapshot));

        // GetFullPath lets a bare file name resolve to the current directory before the folder is
        // created.
        string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // 한 기록 = 한 줄 / JSON Lines — JSON 문자열은 줄바꿈을 '\n'으로 이스케이프해
        // 원문에 제어문자가 섞이지 않는다 / 그래서 한 줄 읽기(BaselineStore.Load)가 어긋나지 않는다
        File.AppendAllText(path, Compact(snapshot.ToJson()) + "\n", new UTF8Encoding(false));
    }

    /// <summary>들여쓰기를 뺀 한 덩어리 JSON(줄바꿈 없음).</summary>
    private static string Compact(string json)
    {
        // This throws if ToJson does not produce valid JSON, so no partial line is appended.
        using var doc = JsonDocument.Parse(json);
        using var stream = new MemoryStream();
        using (var w = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = false,
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        })) doc.WriteTo(w);
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    /// <summary>기록을 낸 기기를 가르는 꼬리표. 장치 식별값이 비면 고정 이름으로 묶인다.</summary>
    private static string UnitOf(BenchSnapshot s)
        => string.IsNullOrWhiteSpace(s.UnitHash) ? "(기기값 없음)" : s.UnitHash;
}

/// <summary>성능지표 화면의 게이트. 검사 조건이 빠졌거나 그래픽카드 이름을 믿을 수 없으면
/// 해당 쪽의 성능 자료를 막는다. 성적서 발급과는 별개다.</summary>
public sealed record BenchGate(string Cpu = "", string Gpu = "")
{
    /// <summary>검사 조건이 빠져 CPU 성능 자료를 막았는지(빈 문자열 = 막지 않음)</summary>
    public bool CpuBlocked => Cpu.Length > 0;
    /// <summary>그래픽카드 이름을 믿을 수 없어 그래픽 성능 자료를 막았는지(빈 문자열 = 막지 않음)</summary>
    public bool GpuBlocked => Gpu.Length > 0;
    public bool Any => CpuBlocked || GpuBlocked;

    /// <summary>왜 막혔는지 — 화면에 그대로 보이는 말. 차단 사유가 없으면 null.</summary>
    public string? Why
    {
        get
        {
            // Why is null exactly when both reasons are empty.
            if (!Any) return null;
            var parts = new System.Collections.Generic.List<string>();
            if (CpuBlocked) parts.Add("CPU 성능 자료 — " + Cpu);
            if (GpuBlocked) parts.Add("그래픽 성능 자료 — " + Gpu);
            return string.Join(" · ", parts) + " (성적서 발급에는 영향이 없습니다)";
        }
    }

    public static BenchGate Open { get; } = new();

    /// <summary>검사 조건이 다 적혀 있고 그래픽카드 이름을 믿을 수 있을 때만 연다.</summary>
    public static BenchGate Of(TalveLor.Core.Report.TestConditions? conditions, GpuNameTrust gpuName)
    {
        string cpu = "";
        string gpu = "";
        if (conditions is null || !conditions.Complete)
        {
            // With no listed missing items, a generic message naming room temperature, cooler and
            // thermal paste is shown.
            var missing = conditions?.Missing ?? Array.Empty<string>();
            cpu = missing.Count > 0
                ? "검사 조건을 안 적었습니다(" + string.Join(" · ", missing) + ")"
                : "검사 조건(실내온도·쿨러·써멀)을 안 적었습니다";
        }
        // A null trust result counts as untrusted, so the GPU side is blocked.
        if (gpuName is null || !gpuName.Trusted)
            gpu = gpuName?.Why ?? "그래픽카드 이름을 확인하지 못했습니다";
        return new BenchGate(cpu, gpu);
    }
}

/// <summary>그래픽카드 이름을 믿어도 되는지. 드라이버가 멀쩡하고, 칩이 사양을 대답했고,
/// 장치 번호와 대답이 일치하며, 시리얼 표에 모델명이 적혀 있어야 믿는다.
/// <see cref="Why"/>는 믿지 못하는 까닭을 댄다.</summary>
public sealed record GpuNameTrust(bool Trusted, string Why = "")
{
    public static GpuNameTrust Ok { get; } = new(true);

    public static GpuNameTrust Of(bool driverOk, bool chipAnswered, bool vendorDeviceMatched,
        bool modelWritten)
    {
        // Checks run in this order and only the first failure is reported.
        if (!driverOk)
            return new(false, "그래픽카드 드라이버에 문제가 있어 이름을 믿을 수 없습니다");
        if (!chipAnswered)
            return new(false, "그래픽카드 칩이 사양을 대답하지 않아 이름을 확인하지 못했습니다");
        if (!vendorDeviceMatched)
            return new(false, "장치 번호와 칩이 대답한 사양이 맞지 않습니다");
        if (!modelWritten)
            return new(false, "부품 시리얼 표에 그래픽카드 모델명을 적어 주세요");
        return Ok;
    }

    public static GpuNameTrust Judge(SystemSnapshot sys,
        System.Collections.Generic.IReadOnlyList<TalveLor.Core.Gpu.GpuCapabilities>? caps, SerialSheet? serials)
        => Judge(sys, caps, serials?.Parts.FirstOrDefault(p => p.Kind == PartKind.Gpu)?.Model);

    /// <summary>OS 장치+시리얼 표+능력 탐침을 한 번에 읽어 모델명을 판정한다 — 콘솔 표시용 진입점.</summary>
    public static GpuNameTrust JudgeNow(SystemSnapshot sys, string serialsDir)
    {
        System.Collections.Generic.IReadOnlyList<TalveLor.Core.Gpu.GpuCapabilities>? caps = null;
        // A failed probe leaves caps null, which makes chipAnswered false rather than stopping the
        // judgement.
        try { caps = TalveLor.Core.Gpu.GpuCapabilityProbe.Read(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }

        SerialSheet? sheet = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(serialsDir) && Directory.Exists(serialsDir))
            {
                // Only the most recently written sheet is used.
                var latest = Directory.GetFiles(serialsDir, "*.json")
                    .OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                if (latest is not null) sheet = SerialSheet.Load(latest);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }

        return Judge(sys, caps, sheet);
    }

    public static GpuNameTrust Judge(SystemSnapshot sys,
        System.Collections.Generic.IReadOnlyList<TalveLor.Core.Gpu.GpuCapabilities>? caps, string? writtenModel)
    {
        var gpus = sys?.Gpus;
        // With no GPU the result is Ok, so the gate stays open on the GPU side.
        if (gpus is null || gpus.Count <= 0) return Ok;   // 그래픽카드가 없으면 판정하지 않는다
        // Only the first GPU and the first capability entry are compared.
        var gpu = gpus[0];
        var cap = caps is { Count: > 0 } ? caps[0] : null;
        bool driverOk = gpu.DriverFilesKnown;
        bool chipAnswered = cap is { Ok: true };
        // The VEN/DEV part must appear in HardwareId, ignoring case; an empty extraction never
        // matches.
        bool vendorDeviceMatched = cap is { Ok: true, HardwareId.Length: > 0 }
            && VenDev(gpu.PnpDeviceId) is { Length: > 0 } vd
            && cap.HardwareId.Contains(vd, StringComparison.OrdinalIgnoreCase);
        return Of(driverOk, chipAnswered, vendorDeviceMatched, !string.IsNullOrWhiteSpace(writtenModel));
    }

    // PNP 장치 ID에서 VEN_…&DEV_… 부분만 떼어낸다
    private static string VenDev(string? pnp)
    {
        if (string.IsNullOrWhiteSpace(pnp)) return "";
        int v = pnp.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
        if (v < 0) return "";
        // DEV_ is searched from the VEN_ position, so a DEV_ that comes before VEN_ is not found.
        int d = pnp.IndexOf("DEV_", v, StringComparison.OrdinalIgnoreCase);
        if (d < 0) return "";
        // The cut stops at the first '&' after DEV_, dropping any SUBSYS or REV parts that follow.
        int end = pnp.IndexOf('&', d);
        if (end < 0) end = pnp.Length;
        return pnp[v..end];                              // 예 VEN_10DE&DEV_1F0A
    }
}
