/*
 * Runs the console program's scanning jobs and checks what they print and save: graphics adapters,
 * the serial sheet of parts, the security state and the system snapshot. The serial tests edit a
 * saved sheet by hand and run the job again, to see that problems are reported and that hand edits
 * are kept.
 */
using TalveLor.Core;

namespace TalveLor.Tests;

[Collection("console")]
public class ScanJobTests
{
    [Fact]
    public void Gpus_lists_the_adapters_or_says_none_were_found()
    {
        var (code, output) = ConsoleRun.Main("--gpus");
        Assert.Equal(0, code);
        Assert.Contains("[그래픽 어댑터]", output);
    }

    [Fact]
    public void Serials_saves_the_sheet_and_names_what_is_pending()
    {
        var (code, output) = ConsoleRun.Main("--serials");
        Assert.Equal(0, code);
        Assert.Contains("남은 항목", output);
        Assert.Contains("케이스", output);
        var saved = Directory.GetFiles(Paths.Serials, "*.json");
        // The test expects exactly one sheet file in the serials folder.
        Assert.Single(saved);
        Assert.NotNull(SerialSheet.Load(saved[0]));
    }

    [Fact]
    public void Serials_prints_the_saved_sheets_problems()
    {
        ConsoleRun.Main("--serials");
        // The newest sheet by write time is the one the job just wrote.
        var path = Directory.GetFiles(Paths.Serials, "*.json").MaxBy(File.GetLastWriteTimeUtc)!;
        var sheet = SerialSheet.Load(path)!;
        var (psu, cooler, pc) = (sheet.Parts.Single(p => p.Kind == PartKind.Psu), sheet.Parts.Single(p => p.Kind == PartKind.Cooler),
            sheet.Parts.Single(p => p.Kind == PartKind.Case));
        (psu.Serial, cooler.Serial, pc.Serial) = ("PSU12345", "PSU12345", "AB1");
        sheet.Save(path);

        var (_, output) = ConsoleRun.Main("--serials");
        Assert.Contains($"같은 시리얼이 2개 부품에 들어갔습니다 ({psu.Label}, {cooler.Label}) — PSU12345", output);
        Assert.Contains($"{pc.Label} 시리얼이 너무 짧습니다: AB1", output);
    }

    [Fact]
    public void Serials_keeps_a_hand_corrected_model_and_its_serial_on_the_next_scan()
    {
        ConsoleRun.Main("--serials");
        var path = Directory.GetFiles(Paths.Serials, "*.json").MaxBy(File.GetLastWriteTimeUtc)!;
        var sheet = SerialSheet.Load(path)!;
        var cpu = sheet.Parts.Single(p => p.Kind == PartKind.Cpu);
        (cpu.Model, cpu.Serial) = ("손으로 고친 CPU", "CPU98765");
        sheet.Save(path);

        var (_, output) = ConsoleRun.Main("--serials");
        // On the rescan the corrected model and its serial are printed together, separated by two
        // spaces.
        Assert.Contains("손으로 고친 CPU  CPU98765", output);
    }

    [Fact]
    public void Security_reports_why_it_could_not_look_off_windows()
    {
        var (code, output) = ConsoleRun.Main("--security");
        Assert.Equal(0, code);
        // The expected text depends on whether the test runs on Windows.
        Assert.Contains(OperatingSystem.IsWindows() ? "참고" : "윈도우가 아닙니다", output);
    }

    [Fact]
    public void Scan_off_windows_reports_what_dotnet_knows_and_never_a_null_cpu()
    {
        var sys = SystemScanner.Scan();
        Assert.NotNull(sys.Cpu);
        // The logical core count matches Environment.ProcessorCount.
        Assert.Equal(Environment.ProcessorCount, sys.Cpu.LogicalCores);
        Assert.True(sys.TotalMemoryGb > 0);
    }

    /// <summary>
    /// A virtual display adapter is recognised by its name, and the basic display adapter is not
    /// treated as virtual.
    /// </summary>
    [Theory]
    [InlineData("Parsec Virtual Display Adapter", true)]
    [InlineData("Microsoft Basic Display Adapter", false)]
    public void Virtual_displays_are_told_from_real_adapters(string name, bool expected)
        => Assert.Equal(expected, SystemScanner.IsVirtualDisplay(name));
}
