/*
 * Holds display rows for covered and not-covered items, plus one card per grade. Only Minutes and
 * Selected raise PropertyChanged, so a bound view refreshes when they change later; the other card
 * values are fixed once the card is created.
 */
using System.ComponentModel;
using TalveLor.Core;

namespace TalveLor.App.Views;

/// <summary>Row and card types for the test overview screen: covered and not-covered rows, and one card per grade.</summary>
public sealed record NotCoveredRow(string Item, string Catches, string NeedsGrade);
public sealed record CoveredRow(string Item, string Detail);

public sealed class GradeCard : INotifyPropertyChanged
{
    public CheckGrade Grade { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// The ellipsis is shown until Minutes is first assigned.
    /// </summary>
    string _minutes = "…";
    public string Minutes
    {
        get => _minutes;
        // Notifies on every assignment, even if the value is unchanged.
        set { _minutes = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Minutes))); }
    }
    public string Builds { get; init; }
    public IReadOnlyList<string> AddItems { get; init; } = Array.Empty<string>();
    public string Note { get; init; }
    bool _selected;
    public bool Selected
    {
        get => _selected;
        set { _selected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected))); }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
