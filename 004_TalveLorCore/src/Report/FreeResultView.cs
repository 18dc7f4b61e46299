/*
 * Render input for FreeResultHtml: header text, three row lists, and the footer's version string.
 */
using System.Collections.Generic;

namespace TalveLor.Core.Report;

public sealed record FreeResultView(
    string PcName,
    string CheckedAt,
    IReadOnlyList<FreeResultLine> Parts,
    IReadOnlyList<FreeResultLine> Scores,
    IReadOnlyList<FreeResultLine> Storage,
    string ProgramVersion);
