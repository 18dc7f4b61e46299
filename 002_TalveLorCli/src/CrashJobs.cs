/*
 * Lists the system crash dumps on this PC with time, code, name and description, and returns 0
 * even when none are found.
 */
using TalveLor.Core.Crash;

namespace TalveLor.Cli;

partial class Program
{
    /// <summary>--dumps: 이 PC 에 남은 블루스크린 덤프 — 날짜·코드·이름·원인.</summary>
    static int ListDumps()
    {
        var dumps = DumpReader.ReadSystemDumps();
        Console.WriteLine($"[크래시 덤프] {dumps.Count}개");
        if (dumps.Count == 0)
            Console.WriteLine("  이 PC 에 남은 덤프를 찾지 못했습니다.");
        foreach (var d in dumps)
        {
            // Each dump's bug-check code is turned into its hex form, name and description.
            var b = BugCheck.Describe(d.BugCheckCode);
            Console.WriteLine($"  {d.WrittenAt:yyyy-MM-dd HH:mm}  {b.Hex} {b.Name}");
            Console.WriteLine($"      {b.Korean}  ({d.Path})");
        }
        return 0;
    }
}
