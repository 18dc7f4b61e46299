/*
 * Checks the console program's helpers: quoting an argument for a new command line, reading an
 * option value with a fallback, and collecting the run's conditions from the arguments.
 * MachineFactsTests checks how a system snapshot sets the sizes of the memory and graphics memory
 * tests.
 */
using TalveLor.Cli;
using TalveLor.Core;

namespace TalveLor.Tests;

[Collection("console")]
public class ProgramHelperTests
{
    [Fact]
    public void QuoteArg_quotes_only_arguments_with_spaces_and_escapes_inner_quotes()
    {
        Assert.Equal("--quick", Program.QuoteArg("--quick"));
        // Only an argument with a space is wrapped in quotes, and inner quotes get a backslash, so
        // Noctua "NH" D15 becomes "Noctua \"NH\" D15".
        Assert.Equal("\"Noctua \\\"NH\\\" D15\"", Program.QuoteArg("Noctua \"NH\" D15"));
    }

    [Fact]
    public void IntArg_and_StrArg_fall_back_when_the_value_is_missing_or_another_option()
    {
        string[] args = ["--rounds", "x", "--seconds", "30", "--cooler", "--paste", "MX-4"];
        Assert.Equal(30, Program.IntArg(args, "--seconds", 5));
        // The value "x" is not a number, so the fallback 5 is returned.
        Assert.Equal(5, Program.IntArg(args, "--rounds", 5));
        // The token after --cooler is another option, so the value comes back empty.
        Assert.Equal("", Program.StrArg(args, "--cooler"));
        Assert.Equal("MX-4", Program.StrArg(args, "--paste"));
    }

    [Fact]
    public void AskConditions_asks_nothing_when_the_arguments_give_every_condition()
    {
        var before = Console.In;
        // With empty input any question would read nothing, so the assertions only pass if no
        // question needs an answer.
        Console.SetIn(new StringReader(""));
        try
        {
            var c = Program.AskConditions(["--ambient", "24도", "--cooler", "Noctua NH-D15", "--paste", "MX-4"]);
            Assert.True(c.Complete);
            // The unit text after 24 is ignored and the number kept.
            Assert.Equal(24, c.AmbientC);
            Assert.Equal("Noctua NH-D15", c.CoolerModel);
        }
        finally { Console.SetIn(before); }
    }
}

public class MachineFactsTests
{
    [Fact]
    public void Probe_caps_the_memory_test_at_what_is_installed_and_takes_the_primary_vram()
    {
        var grade = GradeProfile.For(CheckGrade.Certified, canRunLongLoad: true);
        var sys = new SystemSnapshot(new CpuInfo("X", "", "", 6, 12, 0), new BoardInfo(null, null, null, null, null),
            [new MemoryModule("A1", null, null, 8UL << 30, 0, 0, null)],
            [new GpuInfo("NVIDIA GeForce RTX 4070", "NVIDIA", 12UL << 30, null, "")],
            [], [], DateTime.Now);
        var facts = MachineFacts.Probe(grade, sys);
        Assert.Equal(6, facts.PhysicalCores);
        // 8UL << 30 is 8 GiB, or 8192 MB, and that caps the memory test; the GPU's 12 GiB gives
        // 12288 MB.
        Assert.Equal(8192, facts.MemoryTestMb);
        Assert.True(facts.HasGpuLoad);
        Assert.Equal(12288, facts.VramTestMb);
        // Without a snapshot the memory test falls back to the grade's floor.
        Assert.Equal(grade.MemoryFloorMb, MachineFacts.Unknown(grade).MemoryTestMb);
    }
}
