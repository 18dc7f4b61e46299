using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace TalveLor.App.Views;

/// <summary>화면에 뿌릴 줄 한 줄. 색은 XAML setter 대신 값으로 바로 넣는다.</summary>
public sealed record ChangeRow(string? Tag, string Text, Brush? Tint, Brush Ink);

/// <summary>
/// When is nullable, so a change set can be listed without a date.
/// </summary>
public sealed record ChangeSetRow(string Version, string? When, string Headline, IReadOnlyList<ChangeRow> Lines);
