using System.Text.Encodings.Web;
using System.Text.Json;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Bench;

/// <summary>
/// 성능 측정 한 번의 기록 — 어느 구성에서, 어떤 조건으로, 무엇을 쟀는지. 모든 측정이 이것을 남기고,
/// 기준선 원장(<see cref="BaselineStore"/>)과 보낼 대기함(<see cref="UploadQueue"/>)이 이것을 한 줄씩 간직한다.
/// </summary>
public sealed class BenchSnapshot
{
    /// <summary>같은 구성끼리 견주는 묶음 열쇠.</summary>
    public string ConfigKey { get; set; } = "";
    public string Cpu { get; set; } = "";
    public string Gpu { get; set; } = "";
    public string ProgramVersion { get; set; } = "";
    /// <summary>잰 날(yyyy-MM-dd).</summary>
    public string MeasuredOn { get; set; } = "";
    /// <summary>기록을 낸 기기를 가르는 꼬리표(설치 식별값). 개인 정보가 아니다.</summary>
    public string UnitHash { get; set; } = "";
    public List<BenchMetric> Metrics { get; set; } = new();
    public BenchEnvironment Environment { get; set; } = new();

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        // A sample that could not be measured stays NaN rather than failing the whole record.
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>한 기록을 읽는다. 읽지 못하면 null.</summary>
    public static BenchSnapshot? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<BenchSnapshot>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>파일 하나로 저장한다(통째로 바꿔 쓴다).</summary>
    public void Save(string path) => AtomicFile.WriteAllText(path, ToJson());

    /// <summary>
    /// 저장 전 감사: 직렬화된 기록 전체에서 이 기기에서만 아는 값(계정명·컴퓨터 이름)과 검사 시리얼 접두사를
    /// 찾는다. 무엇이 걸렸는지만 말하고 값은 싣지 않는다. 아무것도 없으면 빈 목록.
    /// </summary>
    public IReadOnlyList<string> AuditForPii()
    {
        var json = ToJson();
        var hits = new List<string>();
        // Names of two characters or fewer would match unrelated text almost everywhere.
        foreach (var (value, what) in new[]
                 {
                     (System.Environment.UserName, "사용자 계정명"),
                     (System.Environment.MachineName, "컴퓨터 이름"),
                     ("LUX-", "검사 시리얼"),
                 })
            if (value.Length > 2 && json.Contains(value, StringComparison.OrdinalIgnoreCase))
                hits.Add(what + "이 포함되어 있습니다");
        return hits;
    }

    /// <summary>
    /// 보내기 직전의 감사 — 검사 조건(손으로 적은 쿨러·써멀 이름)까지 실린 뒤의 기록을 같은 잣대로 다시 본다.
    /// 걸린 것이 있으면 보내지 않는다.
    /// </summary>
    public IReadOnlyList<string> AuditForUpload() => AuditForPii();

    /// <summary>
    /// 보낼 사본 — 게이트가 막은 쪽의 지표(CPU 쪽 cpu.*, 그래픽 쪽 gpu.*와 그래픽카드 이름)를 뺀다. 원본은 그대로 둔다.
    /// </summary>
    public BenchSnapshot ForUpload(BenchGate gate)
    {
        var copy = FromJson(ToJson())!;
        copy.Metrics.RemoveAll(m => (gate.CpuBlocked && m.Key.StartsWith("cpu.", StringComparison.Ordinal))
                                 || (gate.GpuBlocked && m.Key.StartsWith("gpu.", StringComparison.Ordinal)));
        if (gate.GpuBlocked) copy.Gpu = "";
        return copy;
    }
}

/// <summary>측정 조건 — 전원 계획, 메모리, 백그라운드 프로세스, 빌드 종류와 검사자가 적은 조건.</summary>
public sealed class BenchEnvironment
{
    public string PowerPlan { get; set; } = "";
    public int MemoryModules { get; set; }
    public uint MemoryClockMhz { get; set; }
    public int BackgroundProcesses { get; set; }
    /// <summary>최적화된(배포) 빌드로 쟀는지. 개발 빌드는 값이 낮게 나온다.</summary>
    public bool WasReleaseBuild { get; set; }
    public double? AmbientC { get; set; }
    public string CoolerModel { get; set; } = "";
    public string ThermalPaste { get; set; } = "";
}
