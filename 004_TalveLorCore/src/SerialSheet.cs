using System.Text.Json;
using System.Text.Json.Serialization;
using TalveLor.Core.Report;

namespace TalveLor.Core;

/// <summary>시리얼 수기 입력판 한 줄. 부품 하나.</summary>
public sealed class SerialEntry
{
    /// <summary>
    /// Rows are matched by Kind together with Slot, so Fill and MergeFrom treat two rows of the
    /// same kind with equal Slot as the same part.
    /// </summary>
    public PartKind Kind { get; set; }

    /// <summary>슬롯(DIMM 위치 등). 메모리 DIMM 1·2·3·4 각각을 구별</summary>
    public string? Slot { get; set; }
    public string? Serial { get; set; }
    /// <summary>
    /// 시리얼과 별도로 부품을 가리키는 고유 식별자(메인보드는 기기 식별자, GPU·저장장치는
    /// OS가 내준 식별 조각).
    /// </summary>
    public string? UniqueId { get; set; }

    /// <summary>이 부품의 모델명. 자동 수집 값으로 시작하고 사람이 고칠 수 있다.</summary>
    public string Model { get; set; } = "";
    /// <summary>검사 엔진이 스스로 읽어 낸 모델명 — Model과 다르면 사람이 고친 것이다.</summary>
    public string DetectedModel { get; set; } = "";
    /// <summary>시리얼을 어디서 얻었는가.</summary>
    public SerialSource Source { get; set; } = SerialSource.Missing;

    /// <summary>
    /// A whitespace-only serial counts as empty, so Pending lists that row and the duplicate and
    /// length checks in Validate skip it.
    /// </summary>
    [JsonIgnore]
    public bool Filled => !string.IsNullOrWhiteSpace(Serial);
    [JsonIgnore]
    public bool IsPassivePart => Kind is PartKind.Psu or PartKind.Cooler or PartKind.Case;
    /// <summary>OS가 준 값이 아니라 사람이 확인하거나 적어 넣어야 하는가.</summary>
    [JsonIgnore]
    public bool NeedsHandEntry => Source != SerialSource.Auto;

    /// <summary>감지 모델과 입력한 모델이 다른가.</summary>
    [JsonIgnore]
    public bool ModelCorrected =>
        DetectedModel.Trim().Length > 0 &&
        !string.Equals(DetectedModel.Trim(), (Model ?? "").Trim(), StringComparison.Ordinal);

    /// <summary>
    /// A blank detected model means nothing was read automatically, so the model is reported as
    /// hand-entered even if Model is filled.
    /// </summary>
    [JsonIgnore]
    public string ModelSourceLabel =>
        DetectedModel.Trim().Length == 0 ? "직접 입력"
        : !ModelCorrected ? "자동 판독"
        : "자동 판독 후 수정";

    /// <summary>라벨과 한 번 더 대조해야 하는가.</summary>
    [JsonIgnore]
    public bool NeedsVerification => Source is SerialSource.Fallback or SerialSource.FallbackBlocked;

    /// <summary>시리얼 출처를 사람이 읽는 문구로.</summary>
    [JsonIgnore]
    public string SourceLabel => Source switch
    {
        SerialSource.Auto => "자동 판독",
        SerialSource.Manual => "직접 입력",
        SerialSource.NotExposed when IsPassivePart => "직접 입력 (미입력)",
        SerialSource.NotExposed => "제조사 미제공 — 직접 입력",
        SerialSource.Fallback => "확인 필요 — 라벨과 대조",
        SerialSource.FallbackBlocked => "라벨 확인 후 사용 — 컨트롤러가 신원을 안 내줍니다",
        _ => "미입력 — 직접 입력",
    };

    /// <summary>표에 찍히는 메모리 슬롯 이름표. 없으면 Label이 슬롯으로 만든다.</summary>
    [JsonIgnore]
    public string? DisplayLabel { get; set; }

    /// <summary>
    /// DisplayLabel is not saved, so a memory row read back by Load falls back to the Slot-based
    /// label.
    /// </summary>
    [JsonIgnore]
    public string Label => Kind switch
    {
        PartKind.Cpu => "CPU",
        PartKind.Motherboard => "메인보드",
        PartKind.Memory => DisplayLabel
            ?? (Slot is null ? "메모리" : "메모리 [" + Slot + "]"),
        PartKind.Gpu => "그래픽카드",
        PartKind.Storage => "저장장치",
        PartKind.Psu => "파워",
        PartKind.Cooler => "쿨러",
        PartKind.Case => "케이스",
        _ => "기타",
    };
}

/// <summary>PC 한 대의 시리얼 수기 입력판.</summary>
public sealed class SerialSheet
{
    public List<SerialEntry> Parts { get; set; } = new();

    /// <summary>이 PC의 관리번호.</summary>
    public string Serial { get; set; } = "";

    // 한글이 이스케이프되지 않고 그대로 보이게 쓴다.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>현재 스캔으로 채울 수 있는 값을 채운다(아직 못 채운 부품은 빈 채로).</summary>
    public static SerialSheet FromScan(SystemSnapshot sys, string serial)
    {
        // Rows are added in a fixed order: CPU, board, memory, GPUs, drives, then the three
        // passive parts.
        var sheet = new SerialSheet { Serial = serial };

        var cpuId = HardwareIdentity.Cpu();
        sheet.Parts.Add(new SerialEntry
        {
            Kind = PartKind.Cpu,
            Model = sys.Cpu.Name,
            DetectedModel = sys.Cpu.Name,
            Serial = cpuId?.Value,
            Source = cpuId is null ? SerialSource.NotExposed : SerialSource.Auto,
        });
        sheet.Parts.Add(new SerialEntry
        {
            Kind = PartKind.Motherboard,
            Model = (sys.Board.Manufacturer + " " + sys.Board.Product).Trim(),
            DetectedModel = (sys.Board.Manufacturer + " " + sys.Board.Product).Trim(),
            // 실제 시리얼이 아니면 비워 두고, 기기 식별자는 UniqueId로 따로 둔다.
            Serial = sys.Board.HasRealSerial ? sys.Board.Serial : null,
            UniqueId = HardwareIdentity.Machine()?.Value,
            Source = sys.Board.HasRealSerial ? SerialSource.Auto : SerialSource.Missing,
        });

        var memorySlots = Report.SlotLabels.For(sys.Memory);
        for (var i = 0; i < sys.Memory.Count; i++)
        {
            var m = sys.Memory[i];
            // Even a real module serial is marked Fallback, so every filled memory row asks for a
            // label check.
            sheet.Parts.Add(new SerialEntry
            {
                Kind = PartKind.Memory,
                // 슬롯 이름표가 있는 모듈만 이름표를 단다.
                DisplayLabel = i < memorySlots.Count ? Report.SlotLabels.PartLabel(memorySlots[i]) : null,
                Model = $"{m.Manufacturer} {m.PartNumber} {m.CapacityGb:0.#}GB".Trim(),
                DetectedModel = $"{m.Manufacturer} {m.PartNumber} {m.CapacityGb:0.#}GB".Trim(),
                Slot = m.Slot,
                Serial = m.HasRealSerial ? m.Serial : null,
                Source = m.HasRealSerial ? SerialSource.Fallback : SerialSource.Missing,
            });
        }
        var gpuIds = HardwareIdentity.Gpus(sys.Gpus);
        for (var i = 0; i < sys.Gpus.Count; i++)
        {
            var g = sys.Gpus[i];
            gpuIds.TryGetValue(i, out var hw);
            // Only a Genuine identity becomes the serial. A UniqueId kind goes to UniqueId, and
            // any other kind is dropped.
            var gpuSerial = hw is { Kind: IdKind.Genuine } ? hw.Value : (string?)null;
            sheet.Parts.Add(new SerialEntry
            {
                Kind = PartKind.Gpu,
                Model = g.DisplayName,
                DetectedModel = g.Name,
                Serial = gpuSerial,
                Source = gpuSerial is null ? SerialSource.NotExposed : SerialSource.Auto,
                UniqueId = hw?.Kind == IdKind.UniqueId ? hw.Value : null,
            });
        }
        // 저장장치 신원은 따로 읽어 OS가 준 시리얼로 짝을 찾는다.
        var storageIds = Storage.StorageIdentityProbe.ReadAll(sys.Storage);
        foreach (var s in sys.Storage)
        {
            if (s.IsExternal) continue;   // 외장 식별은 범위 밖
            // A null OS serial is looked up under an empty key instead of throwing.
            storageIds.TryGetValue(s.Serial ?? "", out var id);
            var number = id?.Serial;
            // The OS serial is used only when the identity probe gave nothing. It is normalized
            // and marked FallbackBlocked, so it still needs a label check.
            var compositeFallback = number is null && BoardInfo.IsRealSerial(s.Serial);
            if (compositeFallback) number = SerialSheet.Normalize(s.Serial ?? "");
            sheet.Parts.Add(new SerialEntry
            {
                Kind = PartKind.Storage,
                Model = $"{s.Model} {s.SizeGb:0}GB".Trim(),
                DetectedModel = $"{s.Model} {s.SizeGb:0}GB".Trim(),
                Serial = number,
                UniqueId = id?.UniqueId is null ? null : id.UniqueIdKind + " " + id.UniqueId,
                // 신원 판독 값이면 자동, OS 번호를 다듬어 쓴 값이면 라벨 확인 후 사용, 둘 다 없으면 미입력.
                Source = number is null ? SerialSource.Missing
                    : compositeFallback ? SerialSource.FallbackBlocked : SerialSource.Auto,
            });
        }
        // Passive parts have no readable serial and always start empty, so they stay in Pending
        // until someone types a serial in.
        sheet.Parts.Add(new SerialEntry { Kind = PartKind.Psu, Source = SerialSource.NotExposed });
        sheet.Parts.Add(new SerialEntry { Kind = PartKind.Cooler, Source = SerialSource.NotExposed });
        sheet.Parts.Add(new SerialEntry { Kind = PartKind.Case, Source = SerialSource.NotExposed });
        return sheet;
    }

    /// <summary>
    /// 번호를 저장할 모양으로 다듬는다: 끝의 마침표와 구분자(밑줄·공백·하이픈)를 걷는다.
    /// 결과가 비면 원본 trim으로 되돌려 식별 정보를 남긴다.
    /// </summary>
    public static string Normalize(string raw)
    {
        // Only trailing dots are removed. Inner dots are kept. Example: "AB-12 34." becomes
        // "AB1234". Because a result with nothing left falls back to the original, "..." and "---"
        // come back unchanged after trimming.
        var trimmed = raw.Trim().TrimEnd('.');
        var dig = trimmed.Replace("_", "").Replace(" ", "").Replace("-", "");
        return dig.Length != 0 ? dig : raw.Trim();
    }

    /// <summary>파일명·화면·무결성 검증에 들어가기 전에 붙은 비가시 문자를 걷는다.</summary>
    public static string Sanitize(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return "";
        var sb = new System.Text.StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            // These characters are removed anywhere in the string, not only at the ends. The final
            // Trim then clears ordinary edge spaces.
            if (ch == '\uFEFF' || ch == '\u200B' || ch == '\u00A0' || char.IsControl(ch)) continue;
            sb.Append(ch);
        }
        return sb.ToString().Trim();
    }

    /// <summary>사람이 읽은 시리얼로 한 칸을 채운다(해당 줄이 없으면 만든다).</summary>
    public void Fill(PartKind kind, string? slot, string? serial)
    {
        var t = Sanitize(serial);
        // Blank or invisible-only input leaves the row untouched, so Fill can never clear a
        // serial.
        if (t.Length == 0) return;
        // Slot is compared with ordinal equality, and null matches null. Because GPU and drive
        // rows have no slot, the first row of that kind is the one filled.
        var e = Parts.FirstOrDefault(p => p.Kind == kind && p.Slot == slot);
        if (e is null) { e = new SerialEntry { Kind = kind, Slot = slot }; Parts.Add(e); }
        e.Serial = t;
        // A hand-typed value always becomes Manual, even over an Auto row. This also clears
        // NeedsVerification.
        e.Source = SerialSource.Manual;
    }

    /// <summary>아직 비어 있는 부품 — 손으로 적어 넣어야 할 목록.</summary>
    public IReadOnlyList<SerialEntry> Pending => Parts.Where(p => !p.Filled).ToList();

    /// <summary>OS가 준 값 그대로 들어간 줄.</summary>
    public IReadOnlyList<SerialEntry> AutoCollected => Parts.Where(p => p.Source == SerialSource.Auto && p.Filled).ToList();

    /// <summary>
    /// Returns an empty list when nothing is wrong. Both duplicate checks trim values and ignore
    /// case.
    /// </summary>
    public IReadOnlyList<string> Validate()
    {
        var problems = new List<string>();
        // 여러 부품이 같은 고유번호를 내놓으면 그 번호로는 부품을 구분할 수 없다.
        foreach (var g in Parts.Where(p => !string.IsNullOrWhiteSpace(p.UniqueId))
                               .GroupBy(p => p.UniqueId!.Trim(), StringComparer.OrdinalIgnoreCase)
                               .Where(g => g.Count() > 1))
            problems.Add($"같은 고유번호가 {g.Count()}개 부품에 들어갔습니다 " +
                         $"({string.Join(" · ", g.Select(x => x.Label))}) — " +
                         "부품이 스스로 보고한 번호라 사람이 잘못 넣은 것이 아닙니다. " +
                         "제조사가 개체마다 다른 번호를 넣지 않은 제품이며, 이 번호로는 부품을 구분할 수 없습니다");
        foreach (var g in Parts.Where(p => p.Filled).GroupBy(p => p.Serial!.Trim(), StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
        {
            problems.Add(
                $"같은 시리얼이 {g.Count()}개 부품에 들어갔습니다 " +
                $"({string.Join(", ", g.Select(x => x.Label))}) — {g.Key}");
        }
        // Lengths are measured after trimming, so " AB1 " counts as 3 characters and is reported.
        foreach (var p in Parts.Where(p => p.Filled && p.Serial!.Trim().Length < 4))
            problems.Add($"{p.Label} 시리얼이 너무 짧습니다: {p.Serial}");
        return problems;
    }

    /// <summary>입력판을 JSON 문자열로.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>저장된 입력판을 읽는다 — 없거나 깨졌으면 null(새로 만든다).</summary>
    public static SerialSheet? Load(string path)
    {
        try
        {
            // Other failures, such as access denied, still throw. A file whose JSON is just null
            // also returns null.
            return JsonSerializer.Deserialize<SerialSheet>(File.ReadAllText(path), Json);
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            return null;
        }
    }

    /// <summary>입력판을 파일로 남긴다 — 스캔 도중 꺼져도 손으로 적던 번호가 사라지지 않는다.</summary>
    public void Save(string path)
    {
        var dir = Path.GetDirectoryName(path);
        // A bare file name has no directory part, so nothing is created and the file goes to the
        // current directory.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        TalveLor.Core.Persistence.AtomicFile.WriteAllText(path, ToJson());
    }

    /// <summary>
    /// 저장된 판에 적어 둔 번호와 고친 모델을 (Kind, Slot)이 같은 줄로 가져온다.
    /// - 아직 비어 있는 줄만 번호를 채운다
    /// - 두 모델이 모두 있고 서로 다르면 다른 부품이므로 건너뛴다(사람이 고친 모델은 감지 모델로 대조한다)
    /// </summary>
    public void MergeFrom(SerialSheet saved)
    {
        foreach (var mine in Parts)
        {
            // Only the first saved row with the same kind and slot is consulted.
            var old = saved.Parts.FirstOrDefault(p => p.Kind == mine.Kind && p.Slot == mine.Slot);
            if (old is null || !old.Filled) continue;
            // 모델이 바뀌었으면 옛 번호를 옮기지 않는다.
            if (!string.IsNullOrWhiteSpace(mine.Model) && !string.IsNullOrWhiteSpace(old.Model)
                && !mine.Model.Equals(old.Model, StringComparison.OrdinalIgnoreCase)
                && !(old.ModelCorrected
                    && string.Equals(old.DetectedModel.Trim(), mine.DetectedModel.Trim(), StringComparison.Ordinal)))
                continue;
            // Only empty rows take the saved serial. Any saved source other than Auto becomes
            // Manual, so a carried Fallback row no longer asks for a label check.
            if (!mine.Filled) { mine.Serial = old.Serial; mine.Source = old.Source == SerialSource.Auto ? SerialSource.Auto : SerialSource.Manual; }
            // A blank model takes the saved one. Otherwise the saved hand correction is reapplied
            // only if the engine still detects the same model.
            if (string.IsNullOrWhiteSpace(mine.Model) && !string.IsNullOrWhiteSpace(old.Model))
                mine.Model = old.Model;
            else if (old.ModelCorrected
                && string.Equals(old.DetectedModel.Trim(), mine.DetectedModel.Trim(), StringComparison.Ordinal))
                mine.Model = old.Model;
        }
    }
}
