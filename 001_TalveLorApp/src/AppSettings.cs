using System.Text.Json;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Persistence;

namespace TalveLor.App;

/// <summary>
/// 이 PC 의 앱 설정(Paths.DataRoot 의 settings.json). 계정에 묶는 칸은 <see cref="SyncedSettings"/>와 같고,
/// 폴더 두 칸은 이 PC 에만 남는다.
/// </summary>
public sealed record AppSettings
{
    public string DefaultGrade { get; init; } = SyncedSettings.Default.DefaultGrade;
    public bool BeepOnFinish { get; init; } = SyncedSettings.Default.BeepOnFinish;
    public bool OpenReportWhenDone { get; init; } = SyncedSettings.Default.OpenReportWhenDone;
    public int ChartMinutes { get; init; } = SyncedSettings.Default.ChartMinutes;
    public double SensorIntervalSec { get; init; } = SyncedSettings.Default.SensorIntervalSec;
    public bool HideDeadSensors { get; init; } = SyncedSettings.Default.HideDeadSensors;
    public string ReportFolder { get; init; } = "";
    public string ScreenshotDir { get; init; } = "";

    private static string FilePath => Path.Combine(Paths.DataRoot, "settings.json");

    /// <summary>저장된 설정. 없거나 읽지 못하면 기본값.</summary>
    public static AppSettings Load()
    {
        var text = AtomicFile.ReadAllTextSafe(FilePath);
        if (text is null) return new();
        try { return JsonSerializer.Deserialize<AppSettings>(text) ?? new(); }
        catch (JsonException) { return new(); }
    }

    /// <summary>저장한다. 쓰지 못하면 false.</summary>
    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Paths.DataRoot);
            AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(this));
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>계정에 올리는 칸만.</summary>
    public SyncedSettings ToSynced() =>
        new(DefaultGrade, BeepOnFinish, OpenReportWhenDone, ChartMinutes, SensorIntervalSec, HideDeadSensors);

    /// <summary>계정의 칸을 이 PC 의 설정 위에 덮는다 — 폴더 칸은 그대로.</summary>
    public AppSettings WithSynced(SyncedSettings s) => this with
    {
        DefaultGrade = s.DefaultGrade, BeepOnFinish = s.BeepOnFinish, OpenReportWhenDone = s.OpenReportWhenDone,
        ChartMinutes = s.ChartMinutes, SensorIntervalSec = s.SensorIntervalSec, HideDeadSensors = s.HideDeadSensors,
    };

    /// <summary>화면 사진 폴더 — 비어 있으면 사진 폴더 아래 제품 이름 폴더. 없으면 만든다.</summary>
    public string ResolveScreenshotDir()
    {
        var dir = string.IsNullOrWhiteSpace(ScreenshotDir)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), EditionBrand.Name)
            : ScreenshotDir;
        Directory.CreateDirectory(dir);
        return dir;
    }
}
