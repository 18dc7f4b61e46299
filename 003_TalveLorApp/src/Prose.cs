/*
 * Rewrites a TextBlock's displayed text through ProseText.Shape and ties its line height to its
 * font size, for blocks where the KeepAll attached property is true. Turning KeepAll on subscribes
 * the block to its Text and TextWrapping changes and to its Initialized, Loaded and Unloaded
 * events. Every one of these paths ends in Reshape, which shapes either the plain Text or each Run
 * in the inline tree and writes back only what changed. Private attached flags on each block
 * record whether it is wired to events (Wired), subscribed to property changes (Hooked) or in the
 * middle of a reshape (Busy).
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using TalveLor.Core;

namespace TalveLor.App;

/// <summary>
/// 산문 줄바꿈을 단어 단위로 고쳐요 — 한글 어절이 중간에서 쪼개지지 않게 해요.
/// <para>
/// 첨부 속성으로 씁니다. 켜진 TextBlock의 본문(Text 또는 Run)을 <see cref="ProseText.Shape"/>로
/// 다듬고, 줄 높이를 글자 크기에 맞춰 묶어요.
/// </para>
/// </summary>
public static class Prose
{
    /// <summary>이 속성이 켜진 TextBlock은 어절을 쪼개지 않아요.</summary>
    public static readonly DependencyProperty KeepAllProperty =
        DependencyProperty.RegisterAttached("KeepAll", typeof(bool), typeof(Prose),
            new PropertyMetadata(false, OnKeepAllChanged));

    /// <summary>
    /// 줄 단위로 다듬을지 — KeepAll과 함께 써야 효과가 있어요. 값이 없으면 켜진 것으로 봐요.
    /// </summary>
    public static readonly DependencyProperty LinesProperty =
        DependencyProperty.RegisterAttached("Lines", typeof(bool?), typeof(Prose),
            new PropertyMetadata(null, OnLinesChanged));

    /// <summary>
    /// 줄 높이 배수 — 줄 높이는 글자 크기에 이 값을 곱해 반올림해요.
    /// </summary>
    public const double LineRatio = 1.5;

    public static bool GetKeepAll(DependencyObject d) => (bool)d.GetValue(KeepAllProperty);
    public static void SetKeepAll(DependencyObject d, bool value) => d.SetValue(KeepAllProperty, value);

    public static bool? GetLines(DependencyObject d) => (bool?)d.GetValue(LinesProperty);
    public static void SetLines(DependencyObject d, bool? value) => d.SetValue(LinesProperty, value);

    /// <summary>
    /// 화면에 그려지는 글을 평문으로 돌려줘요 — Run으로 쓴 본문도 따라가요.
    /// </summary>
    public static string PlainText(TextBlock tb) => ProseText.Plain(DisplayedText(tb));

    /// <summary>
    /// Uses Text when the block has no Inline children, otherwise concatenates the inline tree. For
    /// example, Run "가" + LineBreak + Run "나" yields "가\n나".
    /// </summary>
    public static string DisplayedText(TextBlock tb)
    {
        if (!HasRuns(tb)) return tb.Text ?? "";
        var sb = new StringBuilder();
        Collect(tb.Inlines, sb);
        return sb.ToString();
    }

    /// <summary>
    /// 논리 자식에 Inline이 있으면 Run으로 쓴 본문이에요.
    /// </summary>
    private static bool HasRuns(TextBlock tb)
    {
        // Inspects the logical children rather than the Inlines collection, so a block whose
        // content came only from Text counts as plain.
        foreach (var child in LogicalTreeHelper.GetChildren(tb))
            if (child is Inline) return true;
        return false;
    }

    /// <summary>
    /// Inlines를 직접 따라가요 — Run·LineBreak·Span만 모으고
    /// InlineUIContainer·Figure는 집계하지 않아요.
    /// </summary>
    private static void Collect(InlineCollection inlines, StringBuilder sb)
    {
        foreach (var child in inlines)
        {
            // Walks nested Spans recursively; any other inline kind adds nothing to the result.
            if (child is Run r) sb.Append(r.Text);
            else if (child is LineBreak) sb.Append('\n');
            else if (child is Span s) Collect(s.Inlines, sb);
        }
    }

    /// <summary>
    /// Property descriptors let the class observe Text and TextWrapping changes on TextBlocks it
    /// does not own, without subclassing.
    /// </summary>
    private static readonly DependencyPropertyDescriptor TextDpd =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
    private static readonly DependencyPropertyDescriptor WrapDpd =
        DependencyPropertyDescriptor.FromProperty(TextBlock.TextWrappingProperty, typeof(TextBlock));
    /// <summary>
    /// The three flags are stored per TextBlock, so toggling KeepAll or repeated Loaded events
    /// never double-subscribe a handler.
    /// </summary>
    private static readonly DependencyProperty HookedProperty =
        DependencyProperty.RegisterAttached("Hooked", typeof(bool), typeof(Prose), new PropertyMetadata(false));
    private static readonly DependencyProperty WiredProperty =
        DependencyProperty.RegisterAttached("Wired", typeof(bool), typeof(Prose), new PropertyMetadata(false));
    private static readonly DependencyProperty BusyProperty =
        DependencyProperty.RegisterAttached("Busy", typeof(bool), typeof(Prose), new PropertyMetadata(false));

    /// <summary>
    /// Only TextBlocks react, and the handlers are attached at most once per block, guarded by
    /// Wired.
    /// </summary>
    private static void OnKeepAllChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBlock tb) return;
        if (e.NewValue is true)
        {
            // Initialized·Loaded 때도 한 번씩 더 다듬어요.
            if (!(bool)tb.GetValue(WiredProperty))
            {
                tb.Initialized += OnLifecycle;
                tb.Loaded += OnLoaded;
                tb.Unloaded += OnUnloaded;
                tb.SetValue(WiredProperty, true);
            }
            Hook(tb);
            Reshape(tb);
        }
        else
        {
            // Unhooks the property listeners before the lifecycle handlers, so no Reshape can fire
            // once KeepAll turns false.
            Unhook(tb);
            if ((bool)tb.GetValue(WiredProperty))
            {
                tb.Initialized -= OnLifecycle;
                tb.Loaded -= OnLoaded;
                tb.Unloaded -= OnUnloaded;
                tb.SetValue(WiredProperty, false);
            }
        }
    }

    /// <summary>
    /// KeepAll이 켜진 TextBlock만 다시 다듬어요.
    /// </summary>
    private static void OnLinesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A Lines change on a block without KeepAll is ignored, so Lines alone has no effect.
        if (d is TextBlock tb && GetKeepAll(tb)) Reshape(tb);
    }

    /// <summary>Text·TextWrapping 변경마다 다시 다듬어요.</summary>
    private static void Hook(TextBlock tb)
    {
        // Hooked makes this idempotent; OnLoaded calls it again every time the block re-enters the
        // tree.
        if ((bool)tb.GetValue(HookedProperty)) return;
        TextDpd.AddValueChanged(tb, OnPropertyChanged);
        WrapDpd.AddValueChanged(tb, OnPropertyChanged);
        tb.SetValue(HookedProperty, true);
    }

    private static void Unhook(TextBlock tb)
    {
        if (!(bool)tb.GetValue(HookedProperty)) return;
        TextDpd.RemoveValueChanged(tb, OnPropertyChanged);
        WrapDpd.RemoveValueChanged(tb, OnPropertyChanged);
        tb.SetValue(HookedProperty, false);
    }

    private static void OnPropertyChanged(object? sender, System.EventArgs e)
    {
        if (sender is TextBlock tb) Reshape(tb);
    }

    /// <summary>
    /// Initialized runs after markup has set properties, so text assigned in XAML is shaped even if
    /// it was applied before KeepAll.
    /// </summary>
    private static void OnLifecycle(object? sender, System.EventArgs e)
    {
        if (sender is TextBlock tb) Reshape(tb);
    }

    private static void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Re-subscribes after an Unloaded removed the listeners, but only while KeepAll is still
        // true.
        if (sender is TextBlock tb && GetKeepAll(tb)) { Hook(tb); Reshape(tb); }
    }

    private static void OnUnloaded(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBlock tb) Unhook(tb);
    }

    /// <summary>
    /// Shapes the block's text in place, then applies the font-size-based line height. NoWrap
    /// blocks are left untouched because there is no wrapping to adjust. Busy blocks the re-entry
    /// caused by this method's own Text write, which fires OnPropertyChanged again.
    /// </summary>
    public static void Reshape(TextBlock tb)
    {
        if (tb.TextWrapping == TextWrapping.NoWrap) return;
        if ((bool)tb.GetValue(BusyProperty)) return;   // 우리가 바꿔 넣은 글로 다시 들어오지 않게

        bool rich = HasRuns(tb);
        string text = tb.Text ?? "";
        // A rich block whose Text is empty still continues, since its content lives in the Runs.
        if (!rich && string.IsNullOrEmpty(text)) return;

        tb.SetValue(BusyProperty, true);
        try
        {
            // A null Lines value counts as true.
            bool lines = GetLines(tb) ?? true;
            if (rich)
                ShapeInlines(tb.Inlines, lines);
            else
            {
                string shaped = ProseText.Shape(text, lines);
                // Writes back only on an ordinal difference, so unchanged text raises no further
                // change notifications. SetCurrentValue leaves any binding on Text in place.
                if (!string.Equals(shaped, text, System.StringComparison.Ordinal))
                    tb.SetCurrentValue(TextBlock.TextProperty, shaped);
            }

            // 줄 높이를 직접 정하지 않았다면 글자 크기에 맞춰 묶어요.
            if (tb.ReadLocalValue(TextBlock.LineHeightProperty) == DependencyProperty.UnsetValue)
            {
                // After this binding is set, the local LineHeight value is a binding expression,
                // so later calls skip this step. A LineHeight set explicitly by the caller is
                // likewise never overwritten.
                tb.SetBinding(TextBlock.LineHeightProperty, new Binding("FontSize")
                {
                    Source = tb, Mode = BindingMode.OneWay, Converter = LineHeightFromSize.Instance,
                });
                tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            }
        }
        finally { tb.SetValue(BusyProperty, false); }
    }

    /// <summary>
    /// Iterates a snapshot list of the inlines. LineBreaks and other inline kinds are left
    /// untouched, and nested Spans are shaped recursively.
    /// </summary>
    private static void ShapeInlines(InlineCollection inlines, bool lines)
    {
        foreach (var inline in inlines.ToList())
        {
            if (inline is Run r)
            {
                string shaped = ProseText.Shape(r.Text, lines);
                if (!string.Equals(shaped, r.Text, System.StringComparison.Ordinal))
                    r.SetCurrentValue(Run.TextProperty, shaped);
            }
            else if (inline is Span s) ShapeInlines(s.Inlines, lines);
        }
    }

    /// <summary>
    /// Maps FontSize to LineHeight. For example, 14 × 1.5 = 21, and 13 × 1.5 = 19.5 rounds to the
    /// even value 20. A non-double or non-positive size returns UnsetValue, so LineHeight falls
    /// back to its default.
    /// </summary>
    private sealed class LineHeightFromSize : IValueConverter
    {
        public static readonly LineHeightFromSize Instance = new();

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not double v || v <= 0) return System.Windows.DependencyProperty.UnsetValue;
            return System.Math.Round(v * LineRatio);
        }

        /// <summary>
        /// The binding is OneWay, so conversion only runs from FontSize to LineHeight.
        /// </summary>
        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => throw new System.NotSupportedException();
    }
}
