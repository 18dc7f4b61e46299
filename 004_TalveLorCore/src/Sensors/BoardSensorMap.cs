/*
 * Loads a bundled JSON table that maps each motherboard's raw sensor names to roles, and uses it
 * to rename motherboard readings. Parse checks the schema version and turns each board's kind and
 * role strings into enums, throwing on anything unknown. LoadEmbedded reads the embedded resource
 * once into Embedded; on failure it keeps an empty map and puts the error text in LoadError
 * instead of throwing. Find, VrmAbsentReason and Apply all compare board names after Normalize,
 * ignoring case. Apply replaces matching motherboard readings' names with CanonicalName and keeps
 * the old name in RawName, and Note renders one entry as a report line.
 */
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace TalveLor.Core.Sensors;

/// <summary>
/// 메인보드 센서(온도·팬·전압)가 보드별로 무엇을 재는지 적어 둔 검증된 자료.
///
/// 슈퍼IO 센서 이름은 비어 있거나 내부 이름이라서 그대로는 역할을 알 수 없다.
/// 이 자료는 보드(와 칩)별로 원래 이름과 종류를 역할에 대응시키고,
/// 각 항목에 출처(<c>source</c>)와 근거(<c>evidence</c>)를 함께 적는다.
/// 보드에 VRM 온도 센서가 없다고 검증된 경우 그 사유(<c>noVrm</c>)도 담는다.
/// </summary>
public sealed class BoardSensorMap
{
    /// <summary>
    /// Entries stay in file order, and lookups take the first matching board, so an earlier entry
    /// for the same normalized name wins.
    /// </summary>
    private readonly List<BoardSensorMapEntry> _entries;

    /// <summary>
    /// Private, so a map comes only from Parse (loadError null) or from LoadEmbedded's failure path
    /// (empty list plus error text).
    /// </summary>
    private BoardSensorMap(List<BoardSensorMapEntry> entries, string? loadError)
    {
        _entries = entries;
        LoadError = loadError;
    }

    /// <summary>
    /// Null when the map parsed; otherwise the exception type name and message, with Count at zero.
    /// </summary>
    public string? LoadError { get; }

    public int Count => _entries.Count;

    public IReadOnlyList<BoardSensorMapEntry> Entries => _entries;

    /// <summary>자료 문서(JSON) 판독. 판독 실패는 예외.</summary>
    public static BoardSensorMap Parse(string json)
    {
        // Case-insensitive matching lets camelCase JSON keys such as schemaVersion and noVrm bind
        // to the PascalCase DTO properties.
        JsonSerializerOptions opts = new() { PropertyNameCaseInsensitive = true };
        DtoRoot? root = JsonSerializer.Deserialize<DtoRoot>(json, opts);

        // A JSON null document and any schema version other than 1 are both rejected.
        if (root is null || root.SchemaVersion != 1)
        {
            throw new InvalidDataException("board-sensor-map.json: schemaVersion 은 1 이어야 한다");
        }

        List<BoardSensorMapEntry> entries = new();
        // A null boards or sensors list is treated as empty, so a board with no sensors still
        // yields an entry, for example one carrying only noVrm.
        foreach (DtoBoard b in root.Boards ?? new List<DtoBoard>())
        {
            List<BoardSensorEntry> sensors = new();
            foreach (DtoSensor s in b.Sensors ?? new List<DtoSensor>())
            {
                // An unknown kind or role aborts the whole parse rather than skipping the one
                // sensor; the message names the board.
                if (!Enum.TryParse<SensorKind>(s.Kind, ignoreCase: true, out SensorKind kind))
                {
                    throw new InvalidDataException($"board-sensor-map.json: 모르는 kind 「{s.Kind}」 ({b.Board})");
                }
                if (!Enum.TryParse<SensorRole>(s.Role, ignoreCase: true, out SensorRole role))
                {
                    throw new InvalidDataException($"board-sensor-map.json: 모르는 role 「{s.Role}」 ({b.Board})");
                }
                sensors.Add(new BoardSensorEntry(kind, s.Raw, role));
            }
            // A blank or whitespace-only noVrm becomes null, so VrmAbsentReason only ever returns
            // a trimmed, non-empty reason.
            string? noVrm = string.IsNullOrWhiteSpace(b.NoVrm) ? null : b.NoVrm.Trim();
            entries.Add(new BoardSensorMapEntry(
                b.Board, b.Chip, b.Source, b.Evidence, b.AddedAt, sensors, noVrm));
        }

        return new BoardSensorMap(entries, loadError: null);
    }

    /// <summary>보드 이름으로 찾는다. 대소문자는 무시하고 공백은 정규화해 비교한다.</summary>
    public BoardSensorMapEntry? Find(string board)
    {
        // Blank input returns null before Normalize would turn it into an empty key.
        if (string.IsNullOrWhiteSpace(board))
        {
            return null;
        }
        string key = Normalize(board);
        // Every entry is normalized on each call in a linear scan; the first entry in file order
        // with an equal name is returned, even when later entries for that board name a different
        // chip.
        return _entries.FirstOrDefault(e =>
            string.Equals(Normalize(e.Board), key, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>이 보드에 VRM 온도 센서가 없기로 검증한 사유(<c>noVrm</c>). 없으면 null.</summary>
    public string? VrmAbsentReason(string board)
    {
        if (string.IsNullOrWhiteSpace(board))
        {
            return null;
        }
        string key = Normalize(board);
        // Unlike Find, this skips entries without noVrm, so when a board has several entries the
        // reason comes from the first entry that carries one.
        return _entries.FirstOrDefault(e =>
            e.NoVrm is not null
            && string.Equals(Normalize(e.Board), key, StringComparison.OrdinalIgnoreCase))
            ?.NoVrm;
    }

    /// <summary>보드 이름 정규화. 앞뒤 공백을 떼고 연속 공백을 하나로 모은다.</summary>
    public static string Normalize(string s)
    {
        // Example: "  ROG   STRIX\tB550 " trims to "ROG   STRIX\tB550" and becomes "ROG STRIX
        // B550"; any run of whitespace, tabs included, collapses to one space. Case is kept,
        // because callers compare ignoring case.
        string t = s.Trim();
        if (t.Length == 0)
        {
            return string.Empty;
        }
        StringBuilder sb = new(t.Length);
        bool wasSpace = false;
        foreach (char c in t)
        {
            if (char.IsWhiteSpace(c))
            {
                if (!wasSpace)
                {
                    sb.Append(' ');
                    wasSpace = true;
                }
            }
            else
            {
                sb.Append(c);
                wasSpace = false;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Most roles get a fixed name. Chassis fans keep the raw name in parentheses so several fans
    /// stay distinct, e.g. raw "Fan #3" gives "Chassis Fan (Fan #3)". Roles without a case fall
    /// back to the raw name.
    /// </summary>
    public static string CanonicalName(SensorRole role, string raw)
    {
        return role switch
        {
            SensorRole.VrmTemp => "VRM",
            SensorRole.ChipsetTemp => "Chipset",
            SensorRole.CpuTempBoard => "CPU",
            SensorRole.SystemTemp => "System",
            SensorRole.CpuFan => "CPU Fan",
            SensorRole.ChassisFan => "Chassis Fan (" + raw + ")",
            SensorRole.PumpFan => "AIO Pump",
            SensorRole.ChipsetFan => "Chipset Fan",
            SensorRole.Rail12V => "+12V",
            SensorRole.Rail5V => "+5V",
            SensorRole.Rail3V3 => "+3.3V",
            SensorRole.Vcore => "Vcore",
            _ => raw,
        };
    }

    /// <summary>
    /// 메인보드 센서 이름을 검증된 자료대로 바르게 붙인다.
    ///
    /// 보드 이름이 일치하는 항목에서 종류와 원래 이름이 같은 센서를 찾아
    /// 역할에 맞는 이름으로 바꾼다. 항목에 칩이 적혀 있으면 그 칩의 센서에만 적용한다.
    ///
    /// 원래 이름은 <see cref="SensorReading.RawName"/>에 보존한다.
    /// </summary>
    /// <param name="board">보드 이름.</param>
    /// <param name="readings">측정 결과의 센서 목록.</param>
    /// <param name="applied">적용된 검증본. 고치지 않았으면 null.</param>
    /// <returns>이름을 바르게 고친 센서 목록.</returns>
    public IReadOnlyList<SensorReading> Apply(
        string board,
        IReadOnlyList<SensorReading> readings,
        out BoardSensorMapEntry? applied)
    {
        // applied is cleared first so every early return reports null, meaning nothing was
        // renamed; those returns hand back the input list itself.
        applied = null;
        if (string.IsNullOrWhiteSpace(board) || _entries.Count == 0)
        {
            return readings;
        }

        string key = Normalize(board);
        // All entries for the board are kept, because one board may have several entries, one per
        // chip.
        List<BoardSensorMapEntry> matched = _entries
            .Where(e => string.Equals(Normalize(e.Board), key, StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (matched.Count == 0)
        {
            return readings;
        }

        // The result keeps the input order and length; each reading is either passed through or
        // replaced by a renamed copy.
        List<SensorReading> result = new(readings.Count);
        BoardSensorMapEntry? lastApplied = null;

        foreach (SensorReading r in readings)
        {
            // 메인보드 센서만 매핑한다. 다른 장치의 센서는 그대로 둔다.
            if (r.HardwareKind != HardwareKind.Motherboard)
            {
                result.Add(r);
                continue;
            }

            BoardSensorEntry? entry = null;
            BoardSensorMapEntry? hit = null;

            // 항목에 칩이 적혀 있으면 같은 칩의 센서에만 적용한다.
            foreach (BoardSensorMapEntry e in matched)
            {
                // A null chip applies to every chip on the board; otherwise the reading's Hardware
                // name must equal the chip, ignoring case.
                if (e.Chip is not null
                    && !string.Equals(e.Chip, r.Hardware, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // A match needs the same kind and the same raw name ignoring case, so a fan and a
                // temperature sharing a raw name map separately; the first matching entry in file
                // order wins.
                BoardSensorEntry? candidate = e.Sensors.FirstOrDefault(s =>
                    s.Kind == r.Kind
                    && string.Equals(s.Raw, r.Name, StringComparison.OrdinalIgnoreCase));
                if (candidate is not null)
                {
                    entry = candidate;
                    hit = e;
                    break;
                }
            }

            if (entry is null || hit is null)
            {
                result.Add(r);
                continue;
            }

            // When different readings match different entries, applied reports only the last one
            // used; e.g. readings matched by chip A and then chip B report B's entry.
            lastApplied = hit;
            // The record copy changes only Name and RawName, so the reading's other fields are
            // carried over as they are.
            result.Add(r with { Name = CanonicalName(entry.Role, r.Name), RawName = r.Name });
        }

        applied = lastApplied;
        return result;
    }

    /// <summary>이름 매핑의 근거가 되는 한 줄(보고서 참고·상세 표시용).</summary>
    public static string Note(BoardSensorMapEntry e)
    {
        // Example: board "X" with chip "C" and one VrmTemp sensor with raw name "Temp2" gives
        // target "X [C]" and roles "VRM=Temp2".
        string target = e.Chip is null ? e.Board : $"{e.Board} [{e.Chip}]";
        string roles = string.Join(" · ", e.Sensors.Select(s => $"{CanonicalName(s.Role, s.Raw)}={s.Raw}"));
        return $"센서 이름 매핑: {target} — {roles} (근거: {e.Source} · {e.Evidence})";
    }

    // ── 내장 자료 ────────────────────────────────────────────────────

    public static BoardSensorMap Embedded { get; } = LoadEmbedded();

    private static BoardSensorMap LoadEmbedded()
    {
        try
        {
            // The resource is found by name suffix, because manifest resource names carry a
            // namespace and folder prefix; the first match is used.
            Assembly asm = typeof(BoardSensorMap).Assembly;
            string name = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith("board-sensor-map.json", StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException("board-sensor-map.json 리소스가 없다");
            using Stream stream = asm.GetManifestResourceStream(name)
                ?? throw new FileNotFoundException("board-sensor-map.json 리소스를 열 수 없다");
            using StreamReader reader = new(stream, Encoding.UTF8);
            return Parse(reader.ReadToEnd());
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except out-of-memory, including a Parse error, yields an empty map, so a
            // missing or bad resource does not make Embedded throw; Apply then returns readings
            // unchanged.
            return new BoardSensorMap(new List<BoardSensorMapEntry>(), ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ── 판독 전용 DTO ────────────────────────────────────────────────

    private sealed class DtoRoot
    {
        /// <summary>
        /// Defaults to 0 when the key is absent, which Parse rejects.
        /// </summary>
        public int SchemaVersion { get; set; }
        public List<DtoBoard>? Boards { get; set; }
    }

    private sealed class DtoBoard
    {
        /// <summary>
        /// Missing string fields default to empty rather than null; an entry with an empty board
        /// name can only match a blank key, which the lookups reject up front.
        /// </summary>
        public string Board { get; set; } = "";
        public string? Chip { get; set; }
        public string Source { get; set; } = "";
        public string Evidence { get; set; } = "";
        public string AddedAt { get; set; } = "";
        public List<DtoSensor>? Sensors { get; set; }
        public string? NoVrm { get; set; }
    }

    private sealed class DtoSensor
    {
        public string Kind { get; set; } = "";
        public string Raw { get; set; } = "";
        public string Role { get; set; } = "";
    }
}
