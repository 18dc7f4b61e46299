using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Account;

/// <summary>
/// 검사자 프로필과 동기화 설정.
///
/// <para>원천은 서버이고, 이 파일은 계정별 오프라인 스냅샷일 뿐이다. 서버에서 받은 것은
/// 별도 파일에 둔다.</para>
/// </summary>
public sealed record AccountProfile
{
    public Inspectors Inspectors { get; init; } = Inspectors.Empty;
    public SyncedSettings Settings { get; init; } = SyncedSettings.Default;

    /// <summary>마지막으로 받아온 시각 — 캐시가 얼마나 낡았는지 보여 준다.</summary>
    public DateTime? SavedAt { get; init; }

    /// <summary>서버에 닿지 않은 변경이 남아 있는가 — 오프라인에서 수정한 뒤 연결되면 다시 올린다.</summary>
    public bool PendingUpload { get; init; }

    public static AccountProfile Empty { get; } = new();

    // ---- 캐시 ------------------------------------------------------------
    // 계정별로 갈라 둔다 — 다른 계정으로 로그인했을 때 남의 양식이 채워지면 안 된다.

    internal static string FileFor(string username)
    {
        // Any character other than a letter, a digit, '-' or '_' becomes '_', so the username
        // cannot add path separators. Names that differ only in case or in replaced characters
        // share one file, for example "A.b" and "a_b".
        string safe = new((username ?? "").Trim().ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_')
            .ToArray());
        // A name made of spaces only trims down to an empty string; it gets a fixed placeholder
        // instead.
        if (safe.Length == 0) safe = "unknown";
        // The name is cut to 40 characters, so two long usernames with the same first 40
        // characters share one cache file.
        if (safe.Length > 40) safe = safe[..40];
        return Path.Combine(Paths.DataRoot, $"profile-{safe}.json");
    }

    public static AccountProfile LoadCache(string username)
    {
        // A blank username always gives Empty and never touches the disk.
        if (string.IsNullOrWhiteSpace(username)) return Empty;
        try
        {
            string path = FileFor(username);
            if (!File.Exists(path)) return Empty;
            // A file that reads as a literal null deserializes to null and also falls back to
            // Empty. Read or parse errors do the same, so a bad cache never blocks sign-in.
            return JsonSerializer.Deserialize<AccountProfile>(File.ReadAllText(path), Json) ?? Empty;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { return Empty; }
    }

    public bool SaveCache(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) return false;
        try
        {
            Directory.CreateDirectory(Paths.DataRoot);
            string path = FileFor(username);
            // The profile is written to a temp file first and then moved over the target, so a
            // crash mid-write leaves the previous cache intact.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json));
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>로그아웃 — 다른 사람이 이 PC 에서 로그인했을 때 이전 사람의 양식이 비치지 않게 한다.</summary>
    public static void Forget(string? username = null)
    {
        try
        {
            if (!Directory.Exists(Paths.DataRoot)) return;
            // With no username, every cached profile is deleted. With a username, only that
            // account's file is deleted.
            foreach (string file in string.IsNullOrWhiteSpace(username)
                         ? Directory.GetFiles(Paths.DataRoot, "profile-*.json")
                         : [FileFor(username)])
                try { if (File.Exists(file)) File.Delete(file); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.Never,
    };
}

/// <summary>
/// 설비별 설정 중 계정에 묶는 것. 어떤 설비에서 로그인해도 같은 설정으로 점검한다.
///
/// <para>현장 환경(보고서·화면 보존 폴더)은 장비마다 다르므로 묶지 않는다 — <see cref="LocalOnly"/>.</para>
/// </summary>
public sealed record SyncedSettings(
    string DefaultGrade = "Certified",
    bool BeepOnFinish = true,
    bool OpenReportWhenDone = false,
    int ChartMinutes = 5,
    double SensorIntervalSec = 1.0,
    bool HideDeadSensors = false)
{
    public static SyncedSettings Default { get; } = new();

    /// <summary>이 키들만 서버와 오간다. 그 외는 손대지 않는다.</summary>
    public static IReadOnlyList<string> Names { get; } =
    [
        nameof(DefaultGrade), nameof(BeepOnFinish), nameof(OpenReportWhenDone),
        nameof(ChartMinutes), nameof(SensorIntervalSec),
        nameof(HideDeadSensors),
    ];

    /// <summary>계정에 묶지 않고 이 PC 에만 남기는 키.</summary>
    public static IReadOnlyList<string> LocalOnly { get; } = new[] { "ReportFolder", "ScreenshotDir" };
}
