/*
 * Two selectable list items, one keyed by a string id and one by an index, each starting picked.
 * Only Picked notifies: its setter raises PropertyChanged on every assignment, even with an
 * unchanged value, so a bound check box stays in step; the other properties are fixed at creation.
 */
using System.ComponentModel;

namespace TalveLor.App.Views;

// 고를 항목 하나하나가 INotifyPropertyChanged 다.
public sealed class StagePick : INotifyPropertyChanged
{
    public string Id {get;init;}="";
    public string Name {get;init;}="";
    public string Why {get;init;}="";

    private bool _picked = true;
    public bool Picked
    {
        get=>_picked;
        set {_picked=value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Picked)));}
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class GpuPick : INotifyPropertyChanged
{
    public int Index {get;init;}
    public string Name {get;init;}="";
    public string Detail {get;init;}="";

    private bool _picked = true;
    public bool Picked
    {
        get=>_picked;
        set {_picked=value; PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(Picked)));}
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
