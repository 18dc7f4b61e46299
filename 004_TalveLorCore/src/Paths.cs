namespace TalveLor.Core;

/// <summary>
/// 프로그램이 남기는 파일의 자리 — 모두 %LOCALAPPDATA%\TalveLor 아래다.
/// </summary>
public static class Paths
{
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalveLor");

    /// <summary>검사 한 번마다 폴더 하나(저널·기록·성적서).</summary>
    public static string Runs => Path.Combine(DataRoot, "runs");

    /// <summary>벤치마크 스냅샷·기준값·보낼 줄.</summary>
    public static string Bench => Path.Combine(DataRoot, "bench");

    /// <summary>이 PC 의 시리얼 대장.</summary>
    public static string Serials => Path.Combine(DataRoot, "serials");

    /// <summary>보내지 못한 현장 보고.</summary>
    public static string FieldOutbox => Path.Combine(DataRoot, "field-outbox");

    /// <summary>올리지 못한 성적서.</summary>
    public static string ReportOutbox => Path.Combine(DataRoot, "report-outbox");
}
