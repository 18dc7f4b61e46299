namespace TalveLor.Core.Stutter;

/// <summary>하드 폴트가 메모리 부족(페이지 파일)인지, 파일 읽기인지 가른다.</summary>
public static class MemoryStallRule
{
    /// <summary>윈도우 페이지 파일(pagefile.sys·swapfile.sys)인지.</summary>
    public static bool IsPageFile(string? fileName)
    {
        // Kernel paths use backslashes, which Path.GetFileName does not split off Windows.
        var name = fileName?[(fileName.LastIndexOfAny(['\\', '/']) + 1)..] ?? "";
        return name.Equals("pagefile.sys", StringComparison.OrdinalIgnoreCase)
            || name.Equals("swapfile.sys", StringComparison.OrdinalIgnoreCase);
    }
}
