/*
 * Holds the result of an external tool run; Ok requires a start, no timeout and exit code zero.
 */
using Microsoft.Win32;

namespace TalveLor.Core.Power;

public sealed record ToolRun(
    bool Started, bool TimedOut, int ExitCode, string StdOut, string StdErr)
{
    public bool Ok => Started && !TimedOut && ExitCode == 0;
    public static ToolRun NotStarted => new(false, false, -1, "", "");
}
