/*
 * Immutable records for a change list: each version entry carries its lines, and each line carries
 * two brushes.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace TalveLor.App.Views;

public sealed record ChangeSetRow(
    string Version,
    string When,
    string Headline,
    IReadOnlyList<ChangeRow> Lines);

public sealed record ChangeRow(
    string Tag,
    string Text,
    Brush Tint,
    Brush Ink);
