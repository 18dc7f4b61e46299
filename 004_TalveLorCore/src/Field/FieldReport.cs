/*
 * Builds a diagnostic report about one machine and one run as a flat object that serializes to
 * compact JSON with short keys, leaving out null values. From fills the hardware fields from a
 * SystemSnapshot, and the Add* methods then append sensors, raw tables, timeline, log and errors
 * as joined strings, most of them within per-list caps. Free text goes through Scrub, which strips
 * paths and user and machine names and shortens long values. WorthSending judges whether the
 * collected fields need attention, and AuditForPii re-serializes the finished report to list the
 * identifying patterns still present.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TalveLor.Core.Report;

namespace TalveLor.Core.Field;

public sealed class FieldReport
{
    /// <summary>
    /// Total length budget for one memory line in MemoryLine. Unlike the public caps below, it is
    /// not used outside this class.
    /// </summary>
    const int MemoryLineMax = 120;
    /// <summary>
    /// Caps on SensorNames, SensorValues, Timeline and Log. The Add methods stop appending at these
    /// counts, but SensorNames can end one longer because a truncation note is appended after the
    /// cap.
    /// </summary>
    public const int SensorNameCap = 120;
    public const int MaxSensorValues = 1000;
    public const int MaxTimeline = 6000;
    public const int MaxLogLines = 5000;

    [JsonPropertyName("v")] public string AppVersion { get; set; } = "";
    [JsonPropertyName("os")] public string OsVersion { get; set; } = "";
    [JsonPropertyName("cpu")] public string Cpu { get; set; } = "";
    [JsonPropertyName("ramGb")] public double RamGb { get; set; }
    [JsonPropertyName("gpus")] public List<string> Gpus { get; set; } = new();
    [JsonPropertyName("board")] public string Board { get; set; } = "";
    [JsonPropertyName("cores")] public int Cores { get; set; }
    [JsonPropertyName("threads")] public int Threads { get; set; }
    [JsonPropertyName("sensorDriver")] public bool SensorDriver { get; set; }
    [JsonPropertyName("sensorCount")] public int SensorCount { get; set; }
    [JsonPropertyName("cpuTjmaxUnknown")] public bool CpuTjmaxUnknown { get; set; }
    [JsonPropertyName("gaps")] public List<string> Gaps { get; set; } = new();
    [JsonPropertyName("grade")] public string Grade { get; set; } = "";
    [JsonPropertyName("errors")] public List<FieldError> Errors { get; set; } = new();
    [JsonPropertyName("stutter")] public List<string> Stutter { get; set; } = new();

    // ── 병목 / 연결 포트 ────────────────────────────────
    [JsonPropertyName("bottleneck")] public List<string> Bottleneck { get; set; } = new();
    [JsonPropertyName("ports")] public List<string> Ports { get; set; } = new();
    /// <summary>
    /// Appends one pipe-joined row: verdict|gpu|cpu|ram|disk|flags|battery. For example, gpu 97.6,
    /// cpu null, ram 41.2, disk 3, flags 5 and onBattery false give "verdict|98||41|3|0x5|0".
    /// </summary>
    public void AddBottleneck(string verdict, double? gpu, double? cpu, double? ram, double? disk,
                              uint throttleFlags, bool? onBattery)
    {
        // Null becomes an empty field so the column positions stay fixed. Math.Round rounds halves
        // to even, so 2.5 becomes "2".
        string N(double? v) => v is { } x ? Math.Round(x).ToString("0") : "";
        Bottleneck.Add(string.Join("|", new[] {
            Scrub(verdict, 16), N(gpu), N(cpu), N(ram), N(disk),
            "0x" + throttleFlags.ToString("X"),
            onBattery is null ? "" : (onBattery.Value ? "1" : "0")}));
    }
    public void AddStutter(string exe, string kind, int frames, int hitches, string cause, string detail)
    {
        // 원인이 드라이버일 때만 상세를 담는다 — 다른 원인에서는 무관한 이름(예: 한 게임의 hitch)이 실린다.
        string culprit = cause == "Driver" && !string.IsNullOrWhiteSpace(detail) ? Scrub(detail, 64) : "";
        // Row order is exe|kind|frames|hitches|cause|culprit. The culprit field is empty unless
        // cause equals "Driver" exactly, which is a case-sensitive comparison.
        Stutter.Add(string.Join("|", new[] { Scrub(exe, 64), Scrub(kind, 16), frames.ToString(),
                                             hitches.ToString(), Scrub(cause, 16), culprit }));
    }

    // ── 보완 요청 (changeset 10) ──────────────────────────
    [JsonPropertyName("boardGuess")] public string? BoardGuess { get; set; }
    [JsonPropertyName("runState")] public string? RunState { get; set; }
    [JsonPropertyName("stall")] public string? Stall { get; set; }
    [JsonPropertyName("acpiRaw")] public List<AcpiRawTable> AcpiRaw { get; set; } = new();
    [JsonPropertyName("acpiStrings")] public List<string> AcpiStrings { get; set; } = new();
    [JsonPropertyName("sensorValues")] public List<string> SensorValues { get; set; } = new();
    [JsonPropertyName("log")] public List<string> Log { get; set; } = new();
    [JsonPropertyName("timeline")] public List<string> Timeline { get; set; } = new();
    [JsonPropertyName("cpuMaxMhz")] public int CpuMaxMhz { get; set; }

    [JsonPropertyName("at")] public string At { get; set; } = "";
    [JsonPropertyName("sensors")] public List<string> SensorNames { get; set; } = new();
    [JsonPropertyName("runFiles")] public List<string> RunFiles { get; set; } = new();
    [JsonPropertyName("crashes")] public List<string> Crashes { get; set; } = new();
    [JsonPropertyName("adapters")] public List<string> Adapters { get; set; } = new();
    [JsonPropertyName("cpuVendor")] public string CpuVendor { get; set; } = "";
    [JsonPropertyName("socket")] public string Socket { get; set; } = "";
    [JsonPropertyName("bios")] public string Bios { get; set; } = "";
    [JsonPropertyName("gpuDriver")] public string GpuDriver { get; set; } = "";
    [JsonPropertyName("storage")] public List<string> Storage { get; set; } = new();
    [JsonPropertyName("memory")] public List<string> Memory { get; set; } = new();
    [JsonPropertyName("unknowns")] public List<Unknown> Unknowns { get; set; } = new();
    [JsonPropertyName("aborted")] public string? AbortedWhy { get; set; }
    [JsonPropertyName("publish")] public string? Publish { get; set; }
    [JsonPropertyName("outbox")] public int Outbox { get; set; }

    /// <summary>
    /// Shared by ToJson, FromJson and the escaped-name check in AuditForPii, so all three agree on
    /// key names and escaping.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    public string ToJson() => JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Malformed JSON returns null instead of throwing. The literal "null" also yields null. A null
    /// argument still throws, since only JsonException is caught.
    /// </summary>
    public static FieldReport? FromJson(string json)
    {
        try { return JsonSerializer.Deserialize<FieldReport>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Every snapshot field is read through null-conditionals, so a null snapshot yields empty
    /// strings, zeros and empty lists rather than an exception.
    /// </summary>
    public static FieldReport From(SystemSnapshot? sys, IReadOnlyList<string>? gaps, string appVersion, string osVersion,
                                   string grade, bool sensorDriver, int sensorCount)
    {
        // RamGb keeps one decimal, and Storage and Memory keep at most their first 8 entries.
        // CpuTjmaxUnknown is true when EstimateTjmax gives null for the CPU name. Bios appends
        // only the year and month of the BIOS date.
        var f = new FieldReport
        {
            AppVersion = appVersion,
            OsVersion = osVersion,
            Cpu = sys?.Cpu?.Name ?? "",
            Gpus = sys?.Gpus?.Select(g => g.Name)?.ToList() ?? new(),
            Board = sys?.Board is { } b ? $"{b.Manufacturer} {b.Product}".Trim() : "",
            RamGb = Math.Round(sys?.TotalMemoryGb ?? 0, 1),
            Cores = sys?.Cpu?.PhysicalCores ?? 0,
            Threads = sys?.Cpu?.LogicalCores ?? 0,
            SensorDriver = sensorDriver,
            SensorCount = sensorCount,
            CpuTjmaxUnknown = TalveLor.Core.Safety.CpuThermal.EstimateTjmax(sys?.Cpu?.Name) is null,
            Gaps = gaps?.ToList() ?? new(),
            Grade = grade,
            CpuVendor = sys?.Cpu?.Vendor ?? "",
            Socket = sys?.Cpu?.Socket ?? "",
            CpuMaxMhz = (int)(sys?.Cpu?.MaxClockMhz ?? 0),
            Bios = sys?.Board is { } ba ? $"{ba.BiosVersion} ({ba.BiosDate:yyyy-MM})".Trim() : "",
            GpuDriver = sys?.PrimaryGpu?.DriverVersion ?? "",
            Storage = sys?.Storage?.Select(x => $"{x.Model} · {x.BusType} {x.MediaType}".Trim())
                       .Take(8).ToList() ?? new(),
            Memory = sys?.Memory?.Select(MemoryLine).Take(8).ToList() ?? new(),
        };
        return f;
    }

    /// <summary>
    /// The head is the slot (capped at 40) plus the bank tag, and the tail only gets whatever room
    /// is left out of 120. For example, a 40-character slot with " [B1]" makes a 44-character head,
    /// so the tail is cut to 76 characters. Capacity prints as "16" or "7.5".
    /// </summary>
    static string MemoryLine(MemoryModule m)
    {
        string head = Cap((m.Slot ?? "").Trim(), 40) + BankTag(m);
        string tail = $" · {m.Manufacturer} {m.PartNumber} · {m.CapacityGb:0.#}GB {m.ConfiguredClockMhz}MHz";
        int room = MemoryLineMax - head.Length;
        return room <= 0 ? Cap(head, MemoryLineMax) : head + Cap(tail, room);
    }

    // 슬롯이 긴 SMBIOS 는 DIMM 위치 이름을 Bank 에 두기도 한다. 둘이 같으면 한 번만 적는다.
    static string BankTag(MemoryModule m)
    {
        // Returns nothing when the bank is blank or repeats the slot (ignoring case). Otherwise it
        // returns the bank in brackets, capped at 24 characters.
        string bank = (m.Bank ?? "").Trim();
        if (bank.Length == 0) return "";
        if (string.Equals(bank, (m.Slot ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return "";
        return " [" + Cap(bank, 24) + "]";
    }

    /// <summary>
    /// Hard cut with no marker, unlike the truncation in Scrub.
    /// </summary>
    static string Cap(string s, int n) => s.Length <= n ? s : s[..n];

    /// <summary>
    /// Raw tables are copied as given. Strings are capped at 4000, with a note when more existed.
    /// Table names go into SensorNames as "ACPI/Table/&lt;name&gt;", skipping case-insensitive
    /// duplicates of names already present. Whichever of this method and AddSensorNames runs first
    /// uses up more of SensorNameCap.
    /// </summary>
    public void AddAcpiSensorNames()
    {
        // 이름 목록이 아니라 표 자체를 담는다.
        foreach (var t in AcpiSensorNames.ReadRaw())
            AcpiRaw.Add(new AcpiRawTable { Table = t.Table, Bytes = t.Bytes, Base64 = t.Base64 });

        var raw = AcpiSensorNames.ReadStrings();
        foreach (var s in raw)
        {
            if (AcpiStrings.Count >= 4000) break;
            AcpiStrings.Add(s);
        }
        // 잘렸다는 사실은 사라지면 안 된다 — 숨기면 지원 기사는 담긴 것이 전부라고 읽는다.
        if (raw.Count > AcpiStrings.Count)
            AcpiStrings.Add($"(글자 {raw.Count}개 중 {AcpiStrings.Count}개만 담았습니다 — 나머지는 잘렸습니다)");

        // 표 이름은 센서 이름 한도 안에서만 더한다.
        var seen = new HashSet<string>(SensorNames, StringComparer.OrdinalIgnoreCase);
        foreach (var t in AcpiSensorNames.TableNames())
        {
            if (SensorNames.Count >= FieldReport.SensorNameCap) break;
            string named = "ACPI/Table/" + t;
            if (seen.Add(named)) SensorNames.Add(named);
        }
    }

    /// <summary>항목 이름은 값이 비어도 싣는다 — 총 몇 개를 읽었는가가 답의 절반이다.</summary>
    public void AddSensorNames(IEnumerable<SensorReading>? readings)
    {
        // 종류별로 돌아가며 담는다 — 앞에서 한도를 채우면 뒤 종류가 밀려 지원에서 읽지 못한다.
        if (readings is null) return;
        // Deduplication is case-insensitive on the full "owner/kind/name" string. Buckets are
        // keyed by HardwareKind, and order records each kind the first time it is seen.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var buckets = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        var order = new List<string>();                                             // 센서가 먼저 보인 순서
        int total = 0;
        foreach (var r in readings)
        {
            string nm = Scrub(r.RawName ?? r.Name);
            if (nm.Length == 0) continue;
            string hw = Scrub(r.Hardware);
            // For example, HardwareKind Cpu with hardware "Intel Core" gives "Cpu[Intel Core]",
            // while hardware "cpu" or an empty label gives just "Cpu".
            string owner = hw.Length > 0 && !hw.Equals(r.HardwareKind.ToString(), StringComparison.OrdinalIgnoreCase)
                ? $"{r.HardwareKind}[{hw}]"
                : r.HardwareKind.ToString();
            string named = $"{owner}/{r.Kind}/{nm}";
            if (!seen.Add(named)) continue;
            string bucket = r.HardwareKind.ToString();
            if (!buckets.TryGetValue(bucket, out var list)) { list = new(); buckets[bucket] = list; order.Add(bucket); }
            list.Add(named);
            // total counts unique names before the cap, and feeds the truncation note below.
            total++;
        }
        // 종류마다 한 줄씩 돌아가며 담는다.
        var cursor = new Dictionary<string, int>(StringComparer.Ordinal);
        bool picked = true;
        // Round robin across kinds in first-seen order. For example, buckets Cpu [a,b,c] and Gpu
        // [d] add a, d, b, c. The loop ends when a full pass adds nothing or the cap is reached.
        while (picked && SensorNames.Count < FieldReport.SensorNameCap)
        {
            picked = false;
            foreach (var bucket in order)
            {
                if (SensorNames.Count >= FieldReport.SensorNameCap) break;
                int i = cursor.TryGetValue(bucket, out var c) ? c : 0;
                var list = buckets[bucket];
                if (i >= list.Count) continue;
                SensorNames.Add(list[i]); cursor[bucket] = i + 1; picked = true;
            }
        }
        // The comparison is against the whole SensorNames count, which includes any entries added
        // before this call.
        if (total > SensorNames.Count)
            SensorNames.Add($"(센서 {total}개 중 {SensorNames.Count}개만 담았습니다 — " +
                            "종류마다 돌아가며 담았고 나머지는 잘렸습니다)");
    }

    /// <summary>
    /// True when there is any error, unknown, abort reason, missing sensor driver, unknown Tjmax,
    /// gap, empty GPU list or blank CPU name. A report with none of these returns false.
    /// </summary>
    public bool WorthSending() =>
        Errors.Count > 0 || Unknowns.Count > 0 || !string.IsNullOrWhiteSpace(AbortedWhy)
        || !SensorDriver || CpuTjmaxUnknown || Gaps.Count > 0 || Gpus.Count == 0
        || string.IsNullOrWhiteSpace(Cpu);

    public void AddError(string stage, Exception e)
    {
        var err = ErrorOf(stage, e);
        // The duplicate check runs before the cap. Identical stage, kind and message are stored
        // once, and after 20 entries further distinct errors are dropped silently.
        if (Errors.Any(x => x.Stage == stage && x.Kind == err.Kind && x.Message == err.Message)) return;
        if (Errors.Count >= 20) return;
        Errors.Add(err);
    }

    public static FieldError ErrorOf(string stage, Exception e)
    {
        // Kind is the exception's short type name. Message and frame are both scrubbed, because
        // either can contain paths.
        return new FieldError
        {
            Stage = stage,
            Kind = e.GetType().Name,
            Message = Scrub(e.Message),
            Where = Scrub(FirstOurFrame(e)),
        };
    }

    /// <summary>
    /// Skips null, NaN and infinite values and names that scrub to empty. Values print with up to
    /// three decimals. The method stops at MaxSensorValues without adding a note.
    /// </summary>
    public void AddSensorValues(IEnumerable<SensorReading>? readings)
    {
        if (readings is null) return;
        foreach (var r in readings)
        {
            if (SensorValues.Count >= MaxSensorValues) return;
            if (r.Value is not { } v || !float.IsFinite(v)) continue;
            string n = Scrub(r.Name);
            if (n.Length == 0) continue;
            SensorValues.Add($"{r.HardwareKind}/{r.Kind}/{n} = {v:0.###}");
        }
    }

    /// <summary>
    /// 그래픽카드 팬 회전수를 읽지 못했을 때, 필터를 통과한 센서 값만으로는 원인을 좁힐 수 없다 —
    /// 장치가 팬을 내주지 않나, 필터가 쓰는 이름이 틀렸나. 그래서 필터에 걸리기 전 원본 목록에서
    /// 그래픽카드 쪽을 남긴다.
    /// </summary>
    public void AddGpuRawIfFanMissing(
        IEnumerable<SensorHub.RawSensor>? raw, bool gpuFanRead)
    {
        // Nothing is recorded when the fan was read. When every listed GPU is integrated, the
        // method also returns. With no GPUs listed it continues, because of the Count guard.
        if (raw is null || gpuFanRead) return;
        // 내장 그래픽은 쿨러가 없는 게 정상이다 — 전송을 늘릴 뿐이다.
        if (Gpus.Count > 0 && Gpus.All(GpuInfo.IsIntegratedName)) return;
        var lines = new List<string>();
        foreach (var r in raw)
        {
            if (!r.HardwareType.StartsWith("Gpu", StringComparison.OrdinalIgnoreCase)) continue;
            // At most 60 GPU lines. Each is marked as kept or dropped by the filter and shows
            // type/name = value, or a no-value marker.
            if (lines.Count >= 60) break;
            string nm = Scrub(r.Name);
            if (nm.Length == 0) continue;
            lines.Add($"{(r.Kept ? "쓴다" : "버린다")} {r.SensorType}/{nm} = " +
                      (r.Value is { } v && float.IsFinite(v) ? $"{v:0.###}" : "(값 없음)"));
        }
        // Both paths add one Unknown under "GpuFanSensors". The first records that the GPU exposed
        // no sensors at all, and the second attaches the joined raw lines scrubbed to 4000
        // characters.
        if (lines.Count == 0)
        {
            Unknowns.Add(new Unknown("GpuFanSensors", Scrub(string.Join(" · ", Gpus)),
                "그래픽카드 팬 회전수를 읽지 못했고, 이 카드는 팬 계열 센서를 하나도 내주지 않습니다", ""));
            return;
        }
        Unknowns.Add(new Unknown("GpuFanSensors", Scrub(string.Join(" · ", Gpus)),
            "그래픽카드 팬 회전수를 읽지 못했습니다 — 거르기 전 원본을 함께 담았습니다", Scrub(string.Join(" · ", lines), 4000)));
    }

    /// <summary>
    /// 검사 폴더에 내용 있는 파일이 있는데 읽힌 줄이 하나도 없으면,
    /// 읽히지 않았다는 사실과 파일 크기를 같이 싣는다.
    /// </summary>
    public void NoteUnreadFiles(string runDir)
    {
        // Adds a gap only when nothing was read, runDir is set, and the file exists with a nonzero
        // size. IO, access and argument errors are swallowed, so one bad path doesn't stop the
        // other check.
        void Note(string file, int got, string what)
        {
            if (got > 0 || string.IsNullOrEmpty(runDir)) return;
            try
            {
                string p = System.IO.Path.Combine(runDir, file);
                if (!System.IO.File.Exists(p)) return;
                long size = new System.IO.FileInfo(p).Length;
                if (size > 0)
                    Gaps.Add($"{what}을 읽지 못했습니다 — {file} 이 {size:N0}바이트인데 0줄로 읽혔습니다");
            }
            catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { }
        }
        // Reads the current Log and Timeline counts, so this is only meaningful after AddLog and
        // AddTimeline have run.
        Note("run.log", Log.Count, "검사 로그");
        Note("temps.jsonl", Timeline.Count, "온도 기록");
    }

    // 타임라인 한 줄의 열 순서.
    public static readonly string[] TimelineColumns =
    {
        "sec", "cpuC", "gpuC", "vrmC", "cpuW", "gpuW", "cpuMhz", "memC", "gpuMemC",
        // 코어 간 차이와 가장 뜨거운 코어 값을 따로 둔다
        "coreSpreadC", "cpuCoreMaxC", "cpuFanRpm", "pumpRpm", "gpuFanRpm", "gpuHotC", "gpuVrmC", "chipsetC", "chipsetFanRpm",
    };

    /// <summary>온도 타임라인 — 샘플 하나를 <see cref="TimelineColumns"/> 순서의 한 줄로 싣는다.</summary>
    public void AddTimeline(IReadOnlyList<TempSample>? samples, DateTime? startedAt = null)
    {
        // Uses invariant culture and up to two decimals. Null or non-finite values become empty
        // fields, so every row keeps all 18 columns.
        static string N(float? v) => v is { } x && float.IsFinite(x) ? x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        if (samples is null || samples.Count == 0) return;
        // 기준 시각이 없으면 첫 샘플부터 잰다.
        DateTime baseline = startedAt ?? samples[0].At;

        foreach (var s in samples)
        {
            // Rows beyond MaxTimeline are dropped silently.
            if (Timeline.Count >= MaxTimeline) return;
            // sec 는 기준 시각부터 잰다 — 그 전의 샘플은 음수로 내보낸다.
            int sec = (int)Math.Round((s.At - baseline).TotalSeconds);
            // The field order must match TimelineColumns exactly. Adding a column means changing
            // both.
            Timeline.Add($"{sec},{N(s.Cpu)},{N(s.Gpu)},{N(s.Vrm)},{N(s.CpuW)},{N(s.GpuW)},{N(s.CpuMhz)},{N(s.Mem)},{N(s.GpuMem)},{N(s.CoreSpread)},{N(s.CpuCoreMax)},{N(s.CpuFan)},{N(s.Pump)},{N(s.GpuFan)},{N(s.GpuHot)},{N(s.GpuVrm)},{N(s.Chipset)},{N(s.ChipsetFan)}");
        }
    }

    public void AddLog(IEnumerable<string>? lines)
    {
        if (lines is null) return;
        // 뒤쪽에서 MaxLogLines줄만 — 앞쪽을 자른다.
        foreach (var ln in lines.Reverse().Take(MaxLogLines).Reverse())
        {
            // Reverse, Take, Reverse keeps the last MaxLogLines lines in their original order.
            // Lines that scrub to empty are skipped, so fewer can be added. The cap applies per
            // call, to the lines passed in.
            string s = Scrub(ln);
            if (s.Length > 0) Log.Add(s);
        }
    }

    /// <summary>
    /// For example, "C:\Users\x\app\game.dll failed" becomes "…\game.dll failed", while "C:\Temp\"
    /// (nothing after the last backslash) becomes "&lt;경로&gt;". UNC paths are replaced whole. Paths
    /// are handled before the name replacement.
    /// </summary>
    public static string Scrub(string? s, int max = 300)
    {
        string t = (s ?? "").Trim();
        if (t.Length == 0) return "";
        // 파일명은 보존하고 드라이브/사용자 폴더만 지운다.
        t = System.Text.RegularExpressions.Regex.Replace(
            t, @"[A-Za-z]:\\[^\s""'<>|]*",
            m => m.Value.LastIndexOf('\\') is int i && i + 1 < m.Value.Length
                ? "…\\" + m.Value[(i + 1)..] : "<경로>");
        t = System.Text.RegularExpressions.Regex.Replace(t, @"\\\\[^\s""'<>|]*", "<경로>");
        // 사용자명·컴퓨터명이 경로 밖에 섞여도 지운다.
        string user = Environment.UserName;
        // Names of two characters or fewer are skipped, so short names aren't replaced inside
        // ordinary words.
        if (!string.IsNullOrWhiteSpace(user) && user.Length > 2)
            t = t.Replace(user, "<사용자>", StringComparison.OrdinalIgnoreCase);
        string pc = Environment.MachineName;
        if (!string.IsNullOrWhiteSpace(pc) && pc.Length > 2)
            t = t.Replace(pc, "<컴퓨터>", StringComparison.OrdinalIgnoreCase);
        // The marker " …(잘림)" is 6 characters, so the default max of 300 cuts at 294. With max 64
        // the cut is at 58, and a " · " found at index 40 (more than 29) moves the cut back to 40.
        // The result never exceeds max.
        if (t.Length <= max) return t;
        // 표식 문자열까지 예산 안에 넣고 자른다. 목록은 구분자(" · ") 자리에서 끊는다.
        int cut = Math.Max(1, max - " …(잘림)".Length);
        string head = t[..Math.Min(cut, t.Length)];
        int sep = head.LastIndexOf(" · ", StringComparison.Ordinal);
        if (sep > cut / 2) head = head[..sep];
        return head.TrimEnd() + " …(잘림)";
    }

    /// <summary>스택에서 이 프로그램의 첫 프레임을 찾고, 없으면 첫 줄을 쓴다.</summary>
    static string FirstOurFrame(Exception e)
    {
        // An exception that was never thrown has no stack trace, and gives an empty string here.
        string? st = e.StackTrace;
        if (string.IsNullOrEmpty(st)) return "";
        // The first line mentioning TalveLor is used, and otherwise the top frame. The caller
        // scrubs the result because frames can contain file paths.
        foreach (var line in st.Split('\n'))
            if (line.Contains("TalveLor", StringComparison.Ordinal)) return line.Trim();
        return st.Split('\n')[0].Trim();
    }

    /// <summary>외부로 내보내기 전 개인 식별 단서가 남았는지 훑는다. 무엇이 걸렸는지만 — 값은 싣지 않는다.</summary>
    public IReadOnlyList<string> AuditForPii()
    {
        // Serializes the report as it stands, so it should run after all Add calls. The returned
        // messages describe each kind of match and never copy the matched value.
        var hits = new List<string>();
        string json = ToJson();
        if (json.Contains("LUX-", StringComparison.OrdinalIgnoreCase)) hits.Add("검사 시리얼/조회번호가 포함되어 있습니다");
        if (System.Text.RegularExpressions.Regex.IsMatch(json, @"[A-Z]{2,5}-\d{6}-\d{4}"))
            hits.Add("문서번호로 보이는 값이 포함되어 있습니다");
        // A name is looked for as written and as the JSON writer escapes it (non-ASCII letters).
        bool Holds(string name) => !string.IsNullOrWhiteSpace(name) && name.Length > 2
            && (json.Contains(name, StringComparison.OrdinalIgnoreCase)
                || json.Contains(JsonSerializer.Serialize(name, Json)[1..^1], StringComparison.OrdinalIgnoreCase));
        // Holds checks both the plain name and its JSON-escaped form, with the surrounding quotes
        // stripped by [1..^1]. The serializer escapes non-ASCII letters, so a plain search alone
        // would miss them.
        if (Holds(Environment.UserName)) hits.Add("사용자 계정명이 포함되어 있습니다");
        if (Holds(Environment.MachineName)) hits.Add("컴퓨터 이름이 포함되어 있습니다");
        if (System.Text.RegularExpressions.Regex.IsMatch(json, @"01[016-9]-?\d{3,4}-?\d{4}"))
            hits.Add("전화번호로 보이는 값이 포함되어 있습니다");
        return hits;
    }
}

/// <summary>
/// One raw table as copied in AddAcpiSensorNames: table name, byte count and Base64 content, under
/// the keys table/bytes/b64.
/// </summary>
public sealed class AcpiRawTable
{
    [JsonPropertyName("table")] public string Table { get; set; } = "";
    [JsonPropertyName("bytes")] public int Bytes { get; set; }
    [JsonPropertyName("b64")] public string Base64 { get; set; } = "";
}
