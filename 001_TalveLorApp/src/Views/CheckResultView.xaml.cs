using System.ComponentModel;
using TalveLor.Core;

namespace TalveLor.App.Views;

/// <summary>An item this check cannot see.</summary>
public sealed record NotCoveredRow(string Item, string Catches, string NeedsGrade);

/// <summary>One item where the report shows its work.</summary>
public sealed record CoveredRow(string Item, string Detail);

/// <summary>
/// One grade card on the menu. Mutable on purpose: the minutes and the
/// selection change after the card is shown (see Minutes).
/// INotifyPropertyChanged is the standard WPF pattern for that.
/// </summary>
public sealed class GradeCard : INotifyPropertyChanged
{
    public CheckGrade Grade { get; init; }
    public string Name { get; init; } = "";
    public string Adds { get; init; } = "";

    /// <summary>
    /// The grade's expected time on this machine.
    /// Mutable on purpose: the menu shows before the figure lands.
    /// </summary>
    private string _minutes = "…";
    public string Minutes
    {
        get => _minutes;
        // Raises PropertyChanged on every set, even when the value is unchanged, so the bound text
        // refreshes each time the figure is assigned.
        set { _minutes = value; PropertyChanged?.Invoke(this, new(nameof(Minutes))); }
    }

    private bool _selected;
    public bool Selected
    {
        get => _selected;
        // Selection is stored per card only; nothing here clears the other cards, so keeping one
        // selection is up to the caller.
        set { _selected = value; PropertyChanged?.Invoke(this, new(nameof(Selected))); }
    }

    /// <summary>
    /// Stays null until a binding subscribes, hence the null-conditional invoke.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;
}
