/*
 * Lists a run folder's files into report.RunFiles, one line per file with its name, size and how
 * it was handled, and puts a filtered copy of state.json into report.RunState. Attach walks the
 * files in name order and then calls TrimState, which rebuilds a JSON object from the StateKeys
 * fields alone. File errors end up as a note line or a null state instead of an exception.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Field;

/// <summary>실행 한 번의 폴더를 리포트에 붙인다.
///
/// 손님 성적서(.html/.pdf)는 개인정보가 들어 있어 담지 않는다. 파일마다 이름·크기·어떻게 처리됐는지만 남기고,
/// state.json 은 정해진 칸만 골라 한도 안으로 담는다.</summary>
public static class RunFolder
{
    private const int MaxFileBytes = 400000;

    public static void Attach(FieldReport report, string runDir)
    {
        ArgumentNullException.ThrowIfNull(report);
        if (string.IsNullOrWhiteSpace(runDir)) return;
        try
        {
            if (!Directory.Exists(runDir)) return;
            foreach (var file in new DirectoryInfo(runDir).GetFiles().OrderBy(x => x.Name))
            {
                // The checks run in order, all ignoring case: a Sendable name first, then
                // .html/.pdf, then state.json, and anything else is left out.
                var how = Sendable.Contains(file.Name, StringComparer.OrdinalIgnoreCase)
                    ? "담았습니다"
                    : file.Name.EndsWith(".html", StringComparison.OrdinalIgnoreCase) || file.Name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                        ? "빼았습니다 — 손님 성적서라 개인정보가 들어 있습니다"
                        : file.Name.Equals("state.json", StringComparison.OrdinalIgnoreCase)
                            ? "필요한 칸만 골라 담았습니다"
                            : "빼았습니다 — 보내는 목록에 없습니다";
                // Each entry is tab-separated: name, length in bytes, then the verdict text.
                report.RunFiles.Add($"{file.Name}\t{file.Length}\t{how}");
                // Listing stops after the 60th entry, but the break leaves only the loop, so
                // RunState is still set.
                if (report.RunFiles.Count >= 60) break;
            }
            // This becomes null when state.json is missing, empty, not an object or unreadable.
            report.RunState = TrimState(Path.Combine(runDir, "state.json"));
        }
        catch (Exception e) when (Survivable(e))
        {
            // Entries added before the failure stay, and RunState keeps whatever value it already
            // had.
            report.RunFiles.Add("검사 폴더를 읽지 못했습니다 — " + e.GetType().Name);
        }
    }

    /// <summary>state.json 에서 정해진 칸만 골라 다시 묶는다. 칸 하나가 너무 길면 길이만 남긴다.</summary>
    private static string? TrimState(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var lines = AtomicFile.ReadAllLinesShared(path);
            if (lines.Length == 0) return null;
            // The shared read returns lines, so they are joined back with '\n' before parsing.
            using var doc = JsonDocument.Parse(string.Join('\n', lines));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            var sb = new StringBuilder(2048);
            sb.Append('{');
            var first = true;
            // Keys come out in StateKeys order and missing ones are skipped, so a file with none
            // of them yields "{}".
            foreach (var key in StateKeys)
            {
                if (!doc.RootElement.TryGetProperty(key, out var value)) continue;
                var raw = value.GetRawText();
                // A raw value over 4000 characters becomes a JSON string giving its length, e.g. a
                // 5000-character array turns into a note ending in 5000자.
                if (raw.Length > 4000)
                    raw = "\"(너무 길어 담지 못했습니다 — " + raw.Length + "자)\"";
                if (!first) sb.Append(',');
                // The key is written without escaping, which works because every StateKeys entry
                // is a plain identifier.
                sb.Append('"').Append(key).Append("\":").Append(raw);
                first = false;
            }
            sb.Append('}');
            var json = sb.ToString();
            // The cap counts characters rather than bytes.
            return json.Length <= MaxFileBytes ? json : json.Substring(0, MaxFileBytes) + "…(잘렸습니다)";
        }
        catch (Exception e) when (Survivable(e) || e is JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// These are the exception types the folder walk treats as recoverable; TrimState also survives
    /// malformed JSON.
    /// </summary>
    private static bool Survivable(Exception e) =>
        e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException;

    private static readonly string[] Sendable = { "run.log", "temps.jsonl" };

    private static readonly string[] StateKeys =
    {
        "Grade", "StartedAt", "LastHeartbeat", "BootCount", "RebootExpected",
        "SleepExpected", "SleepCycleDone", "Phase", "PhaseAt", "Stages",
    };
}
