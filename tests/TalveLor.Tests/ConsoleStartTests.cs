/*
 * Runs the console entry with help, version and bad options, and checks the static command-line
 * helpers. `CommandLine.Unknown` is shared by the start-up check and the test that every option
 * named in the usage text is recognised. The elevation helpers decide from the arguments whether
 * admin rights are needed and what leading arguments a relaunch passes.
 */
using TalveLor.Cli;
using TalveLor.Core;

namespace TalveLor.Tests;

/// <summary>
/// Swaps the process console output, so it shares the serial collection.
/// </summary>
[Collection("console")]
public class ConsoleStartTests
{
    [Fact]
    public void Help_prints_the_usage_grouped_by_job()
    {
        var (code, output) = ConsoleRun.Main("--help");
        Assert.Equal(0, code);
        Assert.Contains("사용법", output);
        Assert.Contains("[도움말]", output);
        Assert.Contains("--version", output);
    }

    [Fact]
    public void Version_prints_the_current_version()
    {
        var (code, output) = ConsoleRun.Main("--version");
        Assert.Equal(0, code);
        // The version is printed alone on its line, so the trimmed output must equal it exactly.
        Assert.Equal("0.1.2608377", output.Trim());
    }

    [Fact]
    public void A_mistyped_option_is_named_and_nothing_runs()
    {
        // A misspelt option is named and the exit code is nonzero, and the version is never
        // printed. The option check therefore runs before any job, even one listed first.
        var (code, output) = ConsoleRun.Main("--version", "--allow-power-cycel");
        Assert.NotEqual(0, code);
        Assert.Contains("--allow-power-cycel", output);
        Assert.DoesNotContain("0.1.2608377", output);
    }

    [Fact]
    public void Every_option_the_usage_names_is_known()
    {
        // Every `--option` token in the usage text must be accepted, so usage and parser cannot
        // drift apart.
        var named = System.Text.RegularExpressions.Regex.Matches(Program.Usage, "--[a-z0-9-]+").Select(m => m.Value).ToList();
        Assert.NotEmpty(named);
        Assert.Empty(CommandLine.Unknown(named));
    }
}

public class CommandLineTests
{
    [Fact]
    public void Unknown_names_only_unknown_double_dash_options()
    {
        // Only `--seconds=30` and the misspelling come back, in input order. Upper-case known
        // names, a bare `--`, single-dash or slash forms, and a URL that only contains `--` are
        // not reported.
        var unknown = CommandLine.Unknown(new[]
        {
            "--GRADE", "basic", "--", "-h", "/?", "https://x.example/--y", "--seconds=30", "--allow-power-cycel",
        });
        Assert.Equal(new[] { "--seconds=30", "--allow-power-cycel" }, unknown);
    }

    /// <summary>
    /// Only the resumed run is spared the refusal, and `--RESUMED` in capitals counts.
    /// </summary>
    [Theory]
    [InlineData(true, "--run")]
    [InlineData(false, "--run", "--RESUMED")]
    public void MayRefuse_spares_only_the_resumed_run(bool expected, params string[] args)
        => Assert.Equal(expected, CommandLine.MayRefuse(args));

    /// <summary>
    /// No arguments means a measurement and needs admin; previewing a report with a grade does not.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false, "--grade", "basic", "--preview-report")]
    public void NeedsAdmin_only_for_measurement(bool expected, params string[] args)
        => Assert.Equal(expected, Elevation.NeedsAdmin(args));

    [Fact]
    public void LeadArgs_passes_the_entry_dll_only_to_the_dotnet_host()
    {
        // The app host needs no leading arguments; the dotnet host gets the entry dll. A dotnet
        // host without a dll gives null, and an upper-case `.exe` name still counts as the host.
        Assert.Empty(Elevation.LeadArgs("/opt/TalveLor/TalveLor.Cli", "/opt/TalveLor/TalveLor.Cli.dll")!);
        Assert.Equal(new[] { "app.dll" }, Elevation.LeadArgs("/usr/bin/dotnet", "app.dll"));
        Assert.Null(Elevation.LeadArgs("/usr/share/dotnet/DOTNET.exe", null));
    }
}
