using TalveLor.Cli;

namespace TalveLor.Tests;

/// <summary>Tests that swap the process's console run one at a time.</summary>
[CollectionDefinition("console", DisableParallelization = true)]
public sealed class ConsoleCollection { }

/// <summary>Runs the console program's own entry with the given arguments and captures what it prints.</summary>
public static class ConsoleRun
{
    /// <summary>The data root of every test run: a fresh temp folder, never the user's own.</summary>
    public static readonly string DataHome = Directory.CreateTempSubdirectory("talvelor-").FullName;

    public static (int Code, string Output) Main(params string[] args)
    {
        Environment.SetEnvironmentVariable("TALVELOR_NO_ELEVATE", "1");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        // Reports are delivered under the data home, not into the desktop folder (none here) or the working folder.
        TalveLor.Core.Report.Delivery.Override ??= Path.Combine(DataHome, "delivered");
        var before = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try
        {
            int code = Program.Main(args);
            return (code, sw.ToString());
        }
        finally
        {
            Console.SetOut(before);
        }
    }
}
