/*
 * Console helpers for the check run: they read arguments and environment variables, print colored
 * status lines, take the hottest CPU temperature, collect test conditions and hand a power cycle
 * to PowerCycleRunner. Arguments flow into AskConditions, which builds TestConditions from flags
 * and prompts only for what is missing. RunPowerCycle rebuilds the command line with QuoteArg so a
 * relaunch gets the same arguments. Ok and Warn restore the previous console color after their
 * label.
 */
using System.Text;
using System.Linq;
using System.Security.Principal;
using TalveLor.Core;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Report;

namespace TalveLor.Cli;

partial class Program
{
    // 양수로 읽히는 환경변수만 값으로 인정합니다.
    internal static float? EnvPositiveFloat(string name)
    {
        // TryParse fails when the variable is unset, and the negated comparison also rejects NaN,
        // so "0", "-3" or "abc" give null while "2.5" gives 2.5.
        if (!float.TryParse(Environment.GetEnvironmentVariable(name), out float value) || !(value > 0f))
            return null;
        return value;
    }

    // CPU 온도 센서 중 가장 높은 값 — 허브가 없거나 읽기에 실패하면 null.
    internal static double? CpuPeakTemp(SensorHub? hub)
    {
        if (hub is null) return null;
        try
        {
            // Starting at null lets the first CPU temperature win whatever its value, and readings
            // without a float value are skipped.
            double? max = null;
            foreach (var r in hub.Read())
            {
                if (r.HardwareKind == HardwareKind.Cpu && r.Kind == SensorKind.Temperature && r.Value is float v
                    && (max is null || v > max))
                    max = v;
            }
            return max;
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Management.ManagementException)
        {
            // A sensor read failure is reported the same way as a missing hub.
            return null;
        }
    }

    /// <summary>
    /// One decimal padded to width five, so 72.46f with "°C" gives " 72.5°C", and null gives a
    /// six-character dash placeholder.
    /// </summary>
    internal static string Fmt(float? v, string unit)
        => v.HasValue ? $"{v.Value,5:0.0}{unit}" : "  --  ";

    internal static void Rule() => Console.WriteLine(new string('-', 78));

    // 재부팅·절전 사이클 — 같은 인자로 다시 실행되도록 명령줄을 넘깁니다.
    internal static CycleOutcome RunPowerCycle(CheckJournal journal, GradeProfile grade, string[] args, RunOutcome outcome)
    {
        string exe = Environment.ProcessPath ?? "";
        // Any existing flag is removed before one is appended, so the relaunched command line
        // carries it exactly once.
        var relaunchArgs = args.Where(a => a != "--allow-power-cycle").Append("--allow-power-cycle");
        string argLine = string.Join(' ', relaunchArgs.Select(QuoteArg));
        // The runner is told whether this run was allowed to power cycle and whether it completed
        // with no findings.
        var result = PowerCycleRunner.Run(
            journal, grade,
            args.Contains("--allow-power-cycle"),
            outcome.Completed && outcome.Findings.Count == 0,
            exe, argLine,
            (level, _, msg) =>
            {
                Console.WriteLine();
                if (level == "WARN") Warn(msg);
                else Ok(msg);
                // Only a skip warning gets the hint about the permission flag.
                if (level == "WARN" && msg.Contains("건너뜁니다"))
                {
                    Console.WriteLine("       실제로 재부팅·절전하려면 --allow-power-cycle 을 붙이세요.");
                    Console.WriteLine("       (성적서에는 미실시로 기록됩니다)");
                }
            },
            step =>
            {
                Console.WriteLine();
                Warn(step.Note);
                Console.WriteLine("       5초 후 진행합니다. 중단하려면 Ctrl+C.");
                // The pause gives the operator five seconds to stop with Ctrl+C before the step
                // runs.
                Thread.Sleep(5000);
            });
        // When a restart is under way this process exits with code 0 and never returns.
        if (result.Restarting)
            Environment.Exit(0);
        return result;
    }

    internal static string QuoteArg(string a)
    {
        // Empty or whitespace-free arguments pass unchanged; Arctic MX-4 becomes "Arctic MX-4",
        // and embedded quotes are backslash-escaped.
        if (a.Length <= 0 || a.IndexOfAny(new[] { ' ', '\t' }) < 0)
            return a;
        return "\"" + a.Replace("\"", "\\\"") + "\"";
    }

    internal static void Ok(string msg)
    {
        // The previous color is saved so only the label is colored.
        var prev = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Green;
        Console.Write("  OK   ");
        Console.ForegroundColor = prev;
        Console.WriteLine(msg);
    }

    internal static void Warn(string msg)
    {
        var prev = Console.ForegroundColor;
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.Write("  WARN ");
        Console.ForegroundColor = prev;
        Console.WriteLine(msg);
    }

    internal static bool IsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure to query the identity is treated as not being an administrator.
            return false;
        }
    }

    // 입력을 화면에 찍지 않고 읽습니다. 콘솔이 리다이렉트되면 한 줄 읽기로 물러납니다.
    internal static string ReadMasked()
    {
        try
        {
            var sb = new StringBuilder();
            while (true)
            {
                // Keys are not echoed; a redirected input makes ReadKey throw, which the catch
                // turns into a plain line read.
                var key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Enter)
                    break;
                if (key.Key == ConsoleKey.Backspace)
                {
                    // Backspace on an empty buffer does nothing, and other control keys are
                    // ignored.
                    if (sb.Length > 0) sb.Length--;
                }
                else if (!char.IsControl(key.KeyChar))
                    sb.Append(key.KeyChar);
            }
            return sb.ToString();
        }
        catch (InvalidOperationException)
        {
            return Console.ReadLine() ?? "";
        }
    }

    // 검사 조건(실내온도·쿨러·써멀그리스) — 인자로 다 채워졌으면 묻지 않습니다.
    internal static TestConditions AskConditions(string[] args)
    {
        string Arg(string name)
        {
            int i = Array.IndexOf(args, name);
            // A flag that is absent, last, or followed by another flag yields an empty value, so
            // "--cooler --paste X" leaves cooler empty.
            if (i < 0 || i + 1 >= args.Length || args[i + 1].StartsWith("--"))
                return "";
            return args[i + 1];
        }

        double? ambient = TestConditions.ParseAmbient(Arg("--ambient"));
        string cooler = Arg("--cooler");
        string paste = Arg("--paste");
        var given = new TestConditions(ambient, cooler, paste, null);
        if (given.Complete)
            return given;

        // Unattended runs, whether from --no-pause or a resume, never prompt and only warn about
        // the missing items.
        if (args.Contains("--no-pause") || AutoStart.StartedByResume(null))
        {
            if (!given.Complete)
            {
                Console.WriteLine();
                Warn("검사 조건이 비어 있습니다 — " + string.Join(" · ", given.Missing));
                Console.WriteLine("       성적서에 「조건 미기록」으로 인쇄됩니다.");
                Console.WriteLine("       인자로 넣을 수 있습니다: --ambient 25 --cooler \"제품명\" --paste \"제품명\"");
            }
            return given;
        }

        Console.WriteLine();
        Console.WriteLine("[검사 조건]  온도 판정의 전제입니다 — 이게 있어야 다른 PC 와 견줄 수 있습니다");
        Console.WriteLine();
        // Only missing fields are asked for, and values from arguments are kept.
        if (!ambient.HasValue)
        {
            Console.Write("  실내온도 (°C): ");
            ambient = TestConditions.ParseAmbient(Console.ReadLine());
        }
        if (cooler.Length == 0)
        {
            Console.Write("  쿨러 모델명 (예: Noctua NH-D15): ");
            cooler = (Console.ReadLine() ?? "").Trim();
        }
        if (paste.Length == 0)
        {
            Console.Write("  써멀그리스 (예: Arctic MX-4): ");
            paste = (Console.ReadLine() ?? "").Trim();
        }
        var cond = new TestConditions(ambient, cooler, paste, null);
        if (!cond.Complete)
        {
            Console.WriteLine();
            Warn("빠진 항목이 있습니다 — " + string.Join(" · ", cond.Missing));
            Console.WriteLine("       검사는 진행하되 성적서에 「조건 미기록」으로 인쇄됩니다.");
        }
        return cond;
    }

    internal static int IntArg(string[] args, string name, int fallback)
    {
        int i = Array.IndexOf(args, name);
        // An absent flag, a missing value or a non-integer value returns the fallback, while
        // negative numbers are accepted.
        if (i < 0 || i + 1 >= args.Length || !int.TryParse(args[i + 1], out int value))
            return fallback;
        return value;
    }

    internal static string StrArg(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        // The same rule as the local Arg helper applies, so a following flag is never taken as the
        // value.
        if (i < 0 || i + 1 >= args.Length || args[i + 1].StartsWith("--"))
            return "";
        return args[i + 1];
    }
}
