/*
 * Holds the objects the progress screen binds to: stage rows, progress ticks, gauges, sensor rows
 * and log lines. Each mutable property raises PropertyChanged when set, so bound controls redraw
 * without the view being touched. SensorRow is the only one that computes anything: Feed keeps a
 * running minimum, maximum and average, and formats them with the row's unit. Tick and LogLine are
 * fixed once built.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace TalveLor.App.Views;

// 진행 화면이 binding 하는 model. 판단하지 않는다 — 엔진이 준 사실을 그대로 올려놓는다.
public sealed class StageRow : INotifyPropertyChanged
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    private string _state = "Pending";
    private string _note = "";
    /// <summary>
    /// Icon is derived from State, so both names are raised on every change.
    /// </summary>
    public string State { get => _state; set { _state = value; Notify(nameof(State)); Notify(nameof(Icon)); } }
    public string Note { get => _note; set { _note = value; Notify(nameof(Note)); } }
    /// <summary>
    /// Any state not listed, including the initial Pending, shows a dot.
    /// </summary>
    public string Icon => State switch
    {
        "Passed" => "✓", "Running" => "▶", "Failed" => "✕", "Skipped" => "—", _ => "·",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

// 진행 바의 눈금 하나 — 테두리와 채움.
internal sealed class Tick
{
    public string Id { get; init; } = "";
    /// <summary>
    /// Null-forgiving defaults: the creator must set both borders.
    /// </summary>
    public Border Track { get; init; } = null!;
    public Border Fill { get; init; } = null!;
}

public sealed class Gauge : INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    public double Limit { get; init; }
    public bool Important { get; init; }
    /// <summary>
    /// Important is init-only, so this never changes and needs no notification.
    /// </summary>
    public System.Windows.Visibility ImportantMark =>
        Important ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    /// <summary>
    /// Starts as the unmeasured text until the first value arrives.
    /// </summary>
    private string _value = "측정 불가";
    private double _barWidth;
    private System.Windows.Media.Brush _fill = System.Windows.Media.Brushes.Gray;

    public string Value { get => _value; set { _value = value; Notify(nameof(Value)); } }
    public double BarWidth { get => _barWidth; set { _barWidth = value; Notify(nameof(BarWidth)); } }
    public System.Windows.Media.Brush Fill { get => _fill; set { _fill = value; Notify(nameof(Fill)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

// 눌러서 펼치는 센서 한 줄. 지금 값과 모아 둔 최소·최대·평균을 보인다.
public sealed class SensorRow : INotifyPropertyChanged
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";

    bool _pinned;
    public bool Pinned
    {
        get => _pinned;
        // Unchanged values raise nothing, so bindings do not redraw needlessly.
        set { if (_pinned == value) return; _pinned = value; PropertyChanged?.Invoke(this, new(nameof(Pinned))); }
    }

    // 마지막으로 읽힌 값 — 읽히지 않았으면 비어 있다.
    public double? Latest { get; private set; }

    double _barWidth;
    public double BarWidth { get => _barWidth; set { _barWidth = value; PropertyChanged?.Invoke(this, new(nameof(BarWidth))); } }

    /// <summary>
    /// Running sum and count give the average without storing every reading.
    /// </summary>
    double _sum; int _n;
    double? _min, _max, _now;

    public void Feed(float? v)
    {
        // WHY: NaN·Infinity 는 읽히지 않은 것이다 — 숫자로 받으면 최소·최대·평균에
        //      터무니없는 값이 쌓인다. 숫자면 받고, 읽히지 않았으면 그렇다고 놓는다.
        if (v is not { } x || !double.IsFinite(x)) { _now = null; Latest = null; Changed(); return; }
        // Feeding 40, then 50, then NaN leaves min 40, max 50 and average 45; only Now goes back
        // to unmeasured, the collected figures stay.
        _now = x; Latest = x; _sum += x; _n++;
        _min = _min is { } lo ? Math.Min(lo, x) : x;
        _max = _max is { } hi ? Math.Max(hi, x) : x;
        Changed(); // 한 번의 알림에 네 칸이 함께 그려진다
    }

    /// <summary>
    /// One decimal at most, trailing zero dropped: 45.0 shows as "45" and 37.46 as "37.5", followed
    /// by the unit.
    /// </summary>
    string F(double? v) => v is { } x ? $"{x:0.#}{Unit}" : "—";
    public string Now => _now is null ? "측정 불가" : F(_now);
    public string Min => F(_min);
    public string Max => F(_max);
    /// <summary>
    /// With no finite reading yet the average is a dash instead of dividing by zero.
    /// </summary>
    public string Avg => _n == 0 ? "—" : F(_sum / _n);

    void Changed()
    {
        // Latest is not in this list, so bindings to it are not told of changes.
        foreach (var p in new[] { nameof(Now), nameof(Min), nameof(Max), nameof(Avg) })
            PropertyChanged?.Invoke(this, new(p));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

// 로그 창의 한 줄.
public sealed class LogLine
{
    public string Time { get; init; } = "";
    public string Level { get; init; } = "";
    /// <summary>
    /// Gray unless the creator supplies a brush for the level.
    /// </summary>
    public System.Windows.Media.Brush LevelBrush { get; init; } = System.Windows.Media.Brushes.Gray;
    public string Tag { get; init; } = "";
    public string Message { get; init; } = "";
}
