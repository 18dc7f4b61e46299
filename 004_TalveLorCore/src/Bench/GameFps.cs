using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Bench;

/// <summary>게임 성능 대조표로 "이 그래픽카드·프로세서"의 해상도별 fps를 맞추는 결과.</summary>
public sealed record GameFpsResult(
    string GpuMatched,
    string CpuMatched,
    IReadOnlyList<string> Resolutions,
    IReadOnlyList<GameFpsRow> Rows,
    string Basis,
    string Model,
    string? Unavailable = null)
{
    /// <summary>대조표를 찾지 못했을 때의 자리 빈 결과.</summary>
    public static GameFpsResult No(string why) => new(
        "", "", Array.Empty<string>(), Array.Empty<GameFpsRow>(),
        "", "", Unavailable: why);

    /// <summary>
    /// A result built with Unavailable null but no rows still reports no table.
    /// </summary>
    public bool HasTable => Unavailable is null && Rows.Count > 0;
}

/// <summary>
/// 게임 성능 대조표(game-fps.json)로 "이 구성의 해상도별 예상 fps"를 맞추는 검산.
///
/// 맞추는 방식:
///   ① 이 그래픽카드의 표값 → ② 프로세서 상한으로 자른다(CPU 병목이면 CPU 상한 채택)
///   ③ 어느 쪽이 막았는지 가른다 — ④ 메모리 구성 배수(단채널, 4모듈 대용량),
///   ⑤ 메모리-게임 적합도(최소/권장 기가바이트 대조)
///
/// 틀릴 수 있다는 건 파일이 먼저 말한다(Basis).
/// </summary>
public static class GameFps
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString
    };

    /// <summary>
    /// Loaded once per process on first use; a failed load is cached as null and not retried.
    /// </summary>
    private static readonly Lazy<Table?> _table = new(LoadTable);

    public static bool Available => _table.Value is not null;
    public static string? Basis => _table.Value?.Basis;

    private static Table? LoadTable()
    {
        try
        {
            var p = Path.Combine(AppContext.BaseDirectory, "game-fps.json");
            if (!File.Exists(p)) return null;
            var t = JsonSerializer.Deserialize<Table>(File.ReadAllText(p), Json);
            // A table with no games or no GPUs is treated the same as a missing file, so Available
            // stays false; an empty Cpus list still loads and fails later at matching.
            return t is { Games.Count: > 0, Gpus.Count: > 0 } ? t : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null; // 파일이 없거나 깨졌으면 이 표만 숨긴다 — 본 측정은 잇는다
        }
    }

    /// <summary>이 구성의 해상도별 예상 fps. 대조표에 이 그래픽카드·프로세서가 없으면 이유와 함께 숨긴다.</summary>
    public static GameFpsResult For(SystemSnapshot sys)
    {
        var t = _table.Value;
        if (t is null) return GameFpsResult.No("게임 성능 대조표를 읽지 못했습니다");

        var gpu = sys.PrimaryGpu;
        if (gpu is null) return GameFpsResult.No("그래픽 장치를 인식하지 못했습니다");

        var g = MatchGpu(t, gpu.Name);
        if (g is null) return GameFpsResult.No($"「{gpu.DisplayName}」는 아직 실측 대조표에 없습니다");

        var c = MatchCpu(t, sys.Cpu.Name);
        if (c is null) return GameFpsResult.No($"「{sys.Cpu.Name}」는 아직 실측 대조표에 없습니다");

        var (memF, memNote) = RamFactor(t, sys, g.Igpu);

        var rows = new List<GameFpsRow>(t.Games.Count);
        for (int i = 0; i < t.Games.Count; i++)
        {
            var game = t.Games[i];
            // Table rows are matched to games by index, not by Slug; a GPU or CPU row shorter than
            // Games silently drops the trailing games rather than failing.
            if (i >= g.Fps.Count || i >= c.Cap.Count) continue;
            var vals = g.Fps[i];
            var cap = c.Cap[i];

            // ④⑤ — 메모리 배수와 메모리-게임 적합도를 합쳐 곱한다
            var (gameF, fitNote) = GameRamFactor(t.RamRules, sys.TotalMemoryGb, game.RamMinGb, game.RamRecGb);
            // Both factors are multiplicative and default to 1, so an absent RamRules or absent
            // field leaves fps unchanged.
            var mult = memF * gameF;

            // Memory multiplier applies before the CPU cap, so memory loss never lowers a capped
            // value. Example: vals 180, mult 0.9, cap 150 gives min(162, 150) = 150.
            var fit = vals.Select(v => Math.Min(v * mult, cap)).ToList();
            // ③ 어느 쪽이 막았는지 — CPU 상한, 게임의 엔진 상한, 아니면 그래픽카드
            string lim;
            // Judges the limiter on the first resolution only, comparing the cap with the scaled
            // value before clamping; a game can read "CPU" here while higher resolutions in the
            // same row are GPU-bound.
            if (vals.Count > 0 && cap < vals[0] * mult) lim = "CPU";
            else if (fit.Count > 0 && game.EngineCap > 0 && Math.Abs(fit[0] - game.EngineCap) < 0.5) lim = "엔진 상한";
            else lim = "그래픽카드";
            var note = fitNote is null ? memNote : memNote is null ? fitNote : memNote + " · " + fitNote;
            rows.Add(new GameFpsRow(game.Name, game.Genre, fit.Select(v => Math.Round(v)).ToList(), lim, note));
        }
        // Every game can be skipped by the index check, so a matched pair can still yield no rows.
        if (rows.Count == 0) return GameFpsResult.No("대조표에 이 구성의 값이 없습니다");

        return new GameFpsResult(
            g.Name,
            c.Name,
            t.Resolutions ?? ["1080p", "1440p", "4K"],
            rows,
            t.Basis ?? "",
            t.Model ?? "");
    }

    /// <summary>메모리 구성이 fps에 주는 배수 — ④ 단채널(내장 그래픽은 손해가 더 크다) + 4모듈 대용량(메모리 클럭 하락).
    /// 규칙이 없으면 배수는 1(작용이 없다).</summary>
    private static (double Factor, string? Note) RamFactor(Table t, SystemSnapshot sys, bool igpu)
    {
        var r = t.RamRules;
        if (r is null) return (1, null);

        double f = 1;
        var notes = new List<string>();

        // Exactly one module is treated as single channel; zero modules reported gives no penalty.
        if (sys.Memory.Count == 1)
        {
            // 메모리 1개면 단채널 — 내장 그래픽과 외장 그래픽의 배수가 다르다
            f *= igpu ? r.SingleChannelIntegrated : r.SingleChannelDiscrete;
            notes.Add(igpu ? "메모리 1개(내장 그래픽은 손해가 큽니다)" : "메모리 1개(단채널)");
        }
        // 4모듈 이상·256기가바이트 이상이면 메모리 클럭 하락
        if (sys.Memory.Count >= 4 && sys.TotalMemoryGb >= 256)
        {
            f *= r.FourModuleFrom256Gb;
            notes.Add("4모듈 대용량 — 메모리 클럭 하락");
        }
        return (f, notes.Count > 0 ? string.Join(" · ", notes) : null);
    }

    /// <summary>⑤ 메모리-게임 적합도 — 최소 사양 아래면 최소 미달 배수, 권장보다 적으면 권장 미달 배수.
    /// 둘 다 채우면 배수 1, 적합도 항목 없음.</summary>
    internal static (double Factor, string? Note) GameRamFactor(RamRules? r, double totalMemoryGb, double ramMinGb, double ramRecGb)
    {
        if (r is null) return (1, null);
        // Minimum is checked first, so a machine below both thresholds gets only BelowMinimum,
        // never both factors. A value of zero in the table means "no requirement".
        if (ramMinGb > 0 && totalMemoryGb < ramMinGb)
            return (r.BelowMinimum, $"메모리 부족(최소 {(int)Math.Round(ramMinGb)}기가바이트)");
        if (ramRecGb > 0 && totalMemoryGb < ramRecGb)
            return (r.BelowRecommended, $"메모리가 권장({(int)Math.Round(ramRecGb)}기가바이트)보다 적습니다");
        return (1, null);
    }

    /// <summary>대조표의 그래픽카드 이름이 장치 이름에 들어 있는 것 중 가장 긴 일치를 고른다.</summary>
    private static GpuRow? MatchGpu(Table t, string name)
    {
        var key = Norm(name);
        // A blank device name normalizes to empty and would otherwise contain every row name;
        // returning null keeps it from matching the first row.
        if (key.Length == 0) return null;
        GpuRow? best = null;
        var bestLen = 0;
        foreach (var row in t.Gpus)
        {
            var n = Norm(row.Name);
            // Longest substring wins so that a row named "RTX 5080" does not beat "RTX 5080
            // Laptop" when the device is the laptop part; ties keep the first row in file order.
            if (n.Length != 0 && key.Contains(n, StringComparison.Ordinal) && n.Length > bestLen)
            { best = row; bestLen = n.Length; }
        }
        return best;
    }

    /// <summary>대조표의 프로세서 이름이 장치 이름에 들어 있는 것 중 가장 긴 일치를 고른다.</summary>
    private static CpuRow? MatchCpu(Table t, string name)
    {
        var key = Norm(name);
        if (key.Length == 0) return null;
        CpuRow? best = null;
        var bestLen = 0;
        foreach (var row in t.Cpus)
        {
            var n = Norm(row.Name);
            if (n.Length != 0 && key.Contains(n, StringComparison.Ordinal) && n.Length > bestLen)
            { best = row; bestLen = n.Length; }
        }
        return best;
    }

    /// <summary>영자·숫자만 남기고 대문자로 — "NVIDIA GeForce RTX 5080 Laptop GPU"↔"GeForce RTX 5080 Laptop"
    /// 같은 표기 차이와 공백·붙임표를 걷는다.</summary>
    private static string Norm(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToUpperInvariant(ch));
        // The markers are stripped after the letter-or-digit filter, so "(R)" can no longer occur
        // and only "TM" is removed; any "TM" inside a model name is removed as well.
        return sb.ToString().Replace("TM", "").Replace("(R)", "");
    }

    // ── 구조 ─────────────────────────────────────────────────────────────────

    private sealed class Table
    {
        public int Schema { get; set; }
        public string? Source { get; set; }
        public string? Basis { get; set; }
        public List<string>? Resolutions { get; set; }
        public string? Model { get; set; }
        public RamRules? RamRules { get; set; }
        public List<GameRow> Games { get; set; } = [];
        public List<GpuRow> Gpus { get; set; } = [];
        public List<CpuRow> Cpus { get; set; } = [];
    }

    internal sealed class RamRules
    {
        public double SingleChannelDiscrete { get; set; } = 1;
        public double SingleChannelIntegrated { get; set; } = 1;
        public double FourModuleFrom256Gb { get; set; } = 1;
        public double BelowMinimum { get; set; } = 1;
        public double BelowRecommended { get; set; } = 1;
    }

    private sealed class GameRow
    {
        public string Slug { get; set; } = "";
        public string Name { get; set; } = "";
        public string Genre { get; set; } = "";
        public double EngineCap { get; set; }
        public double RamMinGb { get; set; }
        public double RamRecGb { get; set; }
    }
    private sealed class GpuRow
    {
        public string Name { get; set; } = "";
        public string Brand { get; set; } = "";
        public List<List<double>> Fps { get; set; } = [];
        public bool Igpu { get; set; }
    }
    private sealed class CpuRow
    {
        public string Name { get; set; } = "";
        public string Brand { get; set; } = "";
        public List<double> Cap { get; set; } = [];
        public double Score { get; set; }
    }
}
