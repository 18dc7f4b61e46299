/*
 * Shows a finished inspection run and lets the user act on it. Show(RunResult, light) does all the
 * work: it draws the verdict stamp, fills the text, lists and counters, and shows or hides the QR
 * card, the summary button and the trade button. It also stores the result in _r, which the
 * report, PDF, folder and trade buttons read later. Light runs and runs where FeatureGate.CanJudge
 * is false get no verdict and no QR card. The small row classes below raise PropertyChanged so
 * bound lists refresh when their values change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TalveLor.Core;
using TalveLor.Core.Report;
using TalveLor.Core.Trade;
using Microsoft.Win32;

namespace TalveLor.App.Views;

/// <summary>검사 결과. 성적서 HTML·PDF·검사 폴더를 연다.</summary>
public partial class ResultView : UserControl
{
    /// <summary>새 검사를 시작한다.</summary>
    public event Action? NewRunRequested;

    /// <summary>거래 성적서를 만들라고 표본을 넘긴다.</summary>
    public event Action<IReadOnlyList<TempSample>>? TradeRequested;

    /// <summary>
    /// Set only by ShowQr once a QR image exists. Copy, open, QR save and CopyPayload all read it,
    /// and each of them does nothing while it is null or empty.
    /// </summary>
    private string? _qrUrl;
    /// <summary>
    /// Both summary paths are refreshed on every ShowSummary call. The summary button tries the PDF
    /// first and falls back to the HTML.
    /// </summary>
    private string? _summaryPdf;
    private string? _summaryHtml;

    public ResultView()
    {
        InitializeComponent();
        BtnNew.Click += (_, _) => NewRunRequested?.Invoke();
        BtnTrade.Click += (_, _) =>
        {
            // _r stays null until Show has run, so a click before that, or on a result without
            // samples, raises nothing.
            var s = _r?.TradeSamples;
            if (s is { Count: > 0 }) TradeRequested?.Invoke(s);
        };
        BtnQrSave.Click += (_, _) => SaveQr();
        BtnSummary.Click += (_, _) => Open(_summaryPdf ?? _summaryHtml);
        BtnCopyUrl.Click += (_, _) => CopyUrl();
        BtnOpenUrl.Click += (_, _) => OpenUrl();
    }

    /// <summary>거래 성적서 열람 주소를 클립보드에.</summary>
    private void CopyUrl()
    {
        var url = _qrUrl;
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // Clipboard access can fail when another process holds the clipboard. Only those
            // interop exceptions are caught and turned into a warning line.
            System.Windows.Clipboard.SetText(url);
            Flash("복사했습니다 — 주소창에 붙여넣으세요");
            ShowCopied();
        }
        catch (Exception ex) when (ex is COMException or ExternalException)
        {
            Flash("복사하지 못했습니다 — 주소를 끌어서 잡아 주세요", ok: false);
        }
    }

    /// <summary>열람 주소를 브라우저로 연다.</summary>
    private void OpenUrl()
    {
        var url = _qrUrl;
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            // UseShellExecute is needed so the shell hands the address to the default browser
            // instead of trying to run it as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            Flash("열지 못했습니다 — 주소를 복사해 브라우저에 붙여넣으세요", ok: false);
        }
    }

    /// <summary>
    /// Swaps the button label for 1.6 seconds. The tick handler stops its own timer, so the label
    /// is restored exactly once.
    /// </summary>
    private void ShowCopied()
    {
        BtnCopyUrl.Content = "✓ 복사됨";
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            BtnCopyUrl.Content = "주소 복사";
        };
        t.Start();
    }

    /// <summary>주소줄 옆 한 줄로 3초간 알린다.</summary>
    private void Flash(string message, bool ok = true)
    {
        TxtCopied.Text = message;
        // Both brushes must exist as resources; FindResource throws if a key is missing.
        TxtCopied.Foreground = (Brush)FindResource(ok ? "Ok" : "Warn");
        TxtCopied.Visibility = Visibility.Visible;
        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.0) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            TxtCopied.Visibility = Visibility.Collapsed;
        };
        t.Start();
    }

    /// <summary>있는 파일만 연다.</summary>
    private static void Open(string? path)
    {
        // A null path, an empty path or a file that is no longer on disk is ignored without any
        // message.
        if (path is { Length: > 0 } p && File.Exists(p)) StartView.Open(p);
    }

    /// <summary>
    /// Exposes the same address the copy button uses, or null when no QR was shown.
    /// </summary>
    internal string? CopyPayload => _qrUrl;

    /// <summary>QR 을 흰 바탕에 크게 그려 PNG 로 저장한다.</summary>
    private void SaveQr()
    {
        var img = ImgQr.Source;
        if (img is null) return;
        // 파일명은 열람 주소의 마지막 마디로 짓는다.
        var seq = _qrUrl is { Length: > 0 } u && u.TrimEnd('/').Split('/') is { Length: > 0 } parts
            ? parts[^1]
            : "qr";
        // The file name uses the last path segment of the address with any trailing slash removed.
        // For example, an address ending in "/r/ab12/" gives TalveLor-QR-ab12.png, and a missing
        // address gives TalveLor-QR-qr.png.
        var png = new SaveFileDialog
        {
            Title = "QR 이미지 저장",
            Filter = "PNG 그림 (*.png)|*.png",
            FileName = $"TalveLor-QR-{seq}.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // A cancelled dialog returns false or null, and nothing is written in that case.
        if (png.ShowDialog() != true) return;

        try
        {
            const int size = 1024;
            const double pad = 0.0625;             // 조용한 여백 = 1/16.
            // The margin is 1024 × 0.0625 = 64 px on each side, so the QR is scaled into an 896 ×
            // 896 square centred on a white 1024 canvas.
            const double m = size * pad;
            var region = new Rect(m, m, size - 2 * m, size - 2 * m);

            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, size, size));
                dc.DrawImage(img, region);
            }
            // At 96 DPI one drawing unit equals one pixel, so the PNG comes out at exactly 1024 ×
            // 1024.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create overwrites an existing file of that name. Only I/O and permission errors
            // are caught and shown in a message box.
            using var fs = File.Create(png.FileName);
            encoder.Save(fs);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(Window.GetWindow(this), $"저장하지 못했습니다 — {ex.Message}",
                "QR 이미지 저장", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>요약본이 있으면 열기 버튼을 켠다.</summary>
    private void ShowSummary(RunResult r)
    {
        _summaryPdf = r.SummaryPdfPath;
        _summaryHtml = r.SummaryHtmlPath;
        // The button appears if either path is non-empty. Its label says (HTML) only when there is
        // no PDF path.
        var some = (_summaryPdf ?? _summaryHtml) is { Length: > 0 };
        BtnSummary.Visibility = some ? Visibility.Visible : Visibility.Collapsed;
        BtnSummary.Content = _summaryPdf is { Length: > 0 } ? "요약본 열기" : "요약본 열기 (HTML)";
    }

    /// <summary>거래 성적서 주소와 QR.</summary>
    private void ShowQr(RunResult r)
    {
        // 가짜 QR 은 절대 띄우지 않는다 — 엔진이 만들지 못했으면 카드를 통째로 숨긴다.
        if (r.LookupUrl is not { Length: > 0 } url || QrImage.For(url) is not { } qr)
        {
            PanelQr.Visibility = Visibility.Collapsed;
            return;
        }
        // The QR is shown only when a URL exists and QrImage.For produced an image. Otherwise the
        // early return leaves _qrUrl as it was.
        ImgQr.Source = qr;
        _qrUrl = url;
        TxtLookup.Text = url.Replace("https://", "");
        PanelQr.Visibility = Visibility.Visible;

        // A non-empty PublishProblem means the address is not reachable yet, so the warning text
        // is set and made visible together.
        TxtQrWarn.Text = r.PublishProblem is { Length: > 0 }
            ? "아직 reports.example 에 올리지 못했습니다 — 다음 검사 때 다시 보냅니다. 그 전까지는 이 QR 이 열리지 않습니다."
            : "";
        TxtQrWarn.Visibility = r.PublishProblem is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Can be called again for a new result. Every control it touches is set on each call, so
    /// nothing from the previous run stays visible.
    /// </summary>
    public void Show(RunResult r, bool light = false)
    {
        // Light runs hide the QR card at first; ShowQr further down sets its visibility from
        // LookupUrl, so the card is hidden again after it for light and free runs.
        PanelQr.Visibility = light ? Visibility.Collapsed : Visibility.Visible;

        var stamp = VerdictStamp.For(r.Verdict);
        var allowed = FeatureGate.CanJudge;
        // Overrides apply in order. Without a judging licence the stamp always reads DONE. A light
        // run that came out Good also gets DONE, because a partial run cannot vouch for the items
        // it skipped.
        if (!allowed) stamp = stamp with { Center = "DONE", Sub = "FREE CHECK / NO VERDICT" };
        if (light && r.Verdict == Verdict.Good) stamp = stamp with { Center = "DONE", Sub = "SINGLE TEST / NO VERDICT" };
        // Light runs draw a smaller stamp (84 instead of 110). The border brush is parsed from the
        // stamp's colour string.
        StampPaint.Draw(Stamp, stamp, light ? 84 : 110);
        var color = new SolidColorBrush((Color)ColorConverter.ConvertFromString(stamp.Color));
        VerdictBox.BorderBrush = color;

        TxtHeadline.Text = r.Headline;
        // The subtitle is picked in this order: light run, then Good, then any other verdict. The
        // headline is replaced only for a light Good run.
        TxtSub.Text = light
            ? "고른 항목만 돌린 판입니다 — 나머지 항목은 성적서에 「검사하지 않았습니다」로 남습니다."
            : r.Verdict == Verdict.Good
            ? "성적서를 고객에게 전달할 수 있습니다."
            : "아래 내용을 확인하십시오. 성적서에 그대로 기록됐습니다.";
        if (light && r.Verdict == Verdict.Good)
            TxtHeadline.Text = "고른 항목에서 문제를 찾지 못했습니다";

        // A free run overrides the headline and subtitle set above and hides the QR card and the
        // PDF button.
        if (!allowed)
        {
            TxtHeadline.Text = "무료 점검 완료";
            TxtSub.TextWrapping = System.Windows.TextWrapping.Wrap;
            TxtSub.Text = string.Join(Environment.NewLine, new[]
            {
                "이 결과는 판정을 내리지 않습니다.",
                "판정은 하지 않지만 보여 드리는 수치는 실제로 잰 값 그대로입니다.",
                "10분간 모든 항목을 짧게 확인했습니다.",
                "이 결과는 문서로 발급되지 않아 중고 거래 증빙으로는 쓸 수 없습니다.",
                "검사 결과는 이 PC 에만 저장됩니다. 다만 어떤 부품에서 무엇을 읽었는지는 이름·연락처 없이 저희에게 전해집니다 — 처음 보는 부품을 지원하는 데 씁니다.",
                "유료 점검은 여기에 판정과 성적서가 더해집니다.",
            });
            // ShowQr runs afterwards and decides the visibility on its own, so the card is
            // hidden again after that call as well.
            PanelQr.Visibility = Visibility.Collapsed;
            BtnReport.Content = "결과 열기";
            TxtUnmeasuredNote.Text = "못 잰 항목은 정상으로 치지 않고 그대로 표시합니다.";
            BtnPdf.Visibility = Visibility.Collapsed;
        }
        PanelNoDamage.Visibility = r.Verdict == Verdict.NoDamageFound ? Visibility.Visible : Visibility.Collapsed;
        ListFindings.ItemsSource = r.Findings;

        // Shows something like "12 / 14". A WHEA fatal count of zero gets the Ok brush, and any
        // other count gets the Err brush.
        TxtPassed.Text = $"{r.Passed} / {r.Total}";
        TxtWhea.Text = r.WheaFatal == 0 ? "0건" : $"{r.WheaFatal}건";
        TxtWhea.Foreground = (System.Windows.Media.Brush)FindResource(r.WheaFatal == 0 ? "Ok" : "Err");

        TxtWheaCorrected.Text = $"복구 {r.WheaCorrected}건";
        TxtWheaCorrected.Visibility = r.WheaCorrected > 0 ? Visibility.Visible : Visibility.Collapsed;

        TxtPeakCpu.Text = r.PeakCpu is not { } t ? "—" : $"{t:0}°C";
        // Whole minutes plus the seconds part, so a duration of 125 s shows as 2분 5초.
        TxtDuration.Text = $"{(int)r.Duration.TotalMinutes}분 {r.Duration.Seconds}초";
        // A missing or zero estimate hides the comparison line instead of showing 0.
        if (r.Estimated is { } est && est > TimeSpan.Zero)
        {
            TxtVsEstimate.Text = "예상 " + RunTimePlan.Human(est);
            TxtVsEstimate.Visibility = Visibility.Visible;
        }
        else TxtVsEstimate.Visibility = Visibility.Collapsed;

        // ShowQr can make the card visible again, so the light and free-run hide has to come after
        // it.
        ShowQr(r);
        if (light || !allowed) PanelQr.Visibility = Visibility.Collapsed;
        ShowSummary(r);

        ListUnmeasured.ItemsSource = r.Unmeasured;
        TxtAllMeasured.Visibility = r.Unmeasured.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // 거래 성적서는 허용된 판이고 표본이 있을 때만 내놓는다.
        BtnTrade.Visibility = TradeEditionGate.Allowed(FeatureGate.Current)
            && r.TradeSamples is { Count: > 0 }
            ? Visibility.Visible : Visibility.Collapsed;
        // The label and tooltip are set only when the trade button is visible.
        if (BtnTrade.Visibility == Visibility.Visible)
        {
            BtnTrade.Content = "거래 성적서 만들기";
            BtnTrade.ToolTip = "중고로 팔 때 구매자에게 보여 주는 성적서를 reports.example 에 만듭니다(발급 후 72시간 유효).";
        }

        // Each button is enabled only if its file exists right now. When the PDF is missing, the
        // tooltip includes PdfProblem if one was recorded.
        BtnReport.IsEnabled = r.HtmlPath is not null && File.Exists(r.HtmlPath);
        BtnPdf.IsEnabled = r.PdfPath is not null && File.Exists(r.PdfPath);
        if (!BtnPdf.IsEnabled)
        {
            BtnPdf.Content = "PDF 없음";
            BtnPdf.ToolTip = r.PdfProblem is { Length: > 0 }
                ? $"PDF 를 만들지 못했습니다 — {r.PdfProblem}{Environment.NewLine}성적서 HTML 은 정상입니다."
                : "PDF 가 만들어지지 않았습니다. 성적서 HTML 은 정상입니다.";
        }
        else
        {
            // 지난 판의 툴팁을 지운다.
            BtnPdf.Content = "PDF 열기";
            BtnPdf.ToolTip = null;
        }
        // Removing the handlers before adding them keeps repeated Show calls from stacking
        // duplicates. Removing a handler that was never attached does nothing.
        BtnReport.Click -= OpenHtml;
        BtnPdf.Click -= OpenPdf;
        BtnFolder.Click -= OpenDir;
        // _r is swapped in before the handlers are attached, so they always read the current
        // result.
        _r = r;
        BtnReport.Click += OpenHtml;
        BtnPdf.Click += OpenPdf;
        BtnFolder.Click += OpenDir;
    }

    private RunResult? _r;

    private void OpenHtml(object s, RoutedEventArgs e) { if (_r?.HtmlPath is { } p) StartView.Open(p); }
    private void OpenPdf(object s, RoutedEventArgs e) { if (_r?.PdfPath is { } p) StartView.Open(p); }
    /// <summary>
    /// The folder is opened without checking that it exists, unlike the report and PDF paths, which
    /// go through the File.Exists checks above.
    /// </summary>
    private void OpenDir(object s, RoutedEventArgs e) { if (_r is { } r) StartView.Open(r.RunDir); }
}

/// <summary>
/// One row per test stage. Setting State also notifies Icon, because Icon is computed from State.
/// </summary>
public sealed class StageRow : INotifyPropertyChanged
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    private string _state = "Pending";
    public string State { get => _state; set { _state = value; Notify(nameof(State)); Notify(nameof(Icon)); } }
    private string _note = "";
    public string Note { get => _note; set { _note = value; Notify(nameof(Note)); } }

    /// <summary>
    /// Any state not listed here, including the initial "Pending", shows a dot.
    /// </summary>
    public string Icon => State switch
    {
        "Passed" => "✓",
        "Running" => "▶",
        "Failed" => "✕",
        "Skipped" => "—",
        _ => "·",
    };

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>눈금 하나에 필요한 것 — 값을 퍼센트로 바꾸는 데 쓴다.</summary>
internal sealed class Tick
{
    /// <summary>
    /// Track and Fill start as null! and must be set by whoever creates the Tick.
    /// </summary>
    public string Id { get; init; } = "";
    public Border Track { get; init; } = null!;
    public Border Fill { get; init; } = null!;
}

/// <summary>계측기 눈금 한 줄. 값이 없으면 「측정 불가」로 남는다.</summary>
public sealed class Gauge : INotifyPropertyChanged
{
    public string Name { get; init; } = "";
    /// <summary>
    /// A gauge starts with the "cannot measure" text and a gray bar until Value and Fill are set.
    /// </summary>
    private string _value = "측정 불가";
    public string Value { get => _value; set { _value = value; Notify(nameof(Value)); } }
    private double _barWidth;
    public double BarWidth { get => _barWidth; set { _barWidth = value; Notify(nameof(BarWidth)); } }
    private Brush _fill = Brushes.Gray;
    public Brush Fill { get => _fill; set { _fill = value; Notify(nameof(Fill)); } }

    /// <summary>이 눈금이 가리키는 한계.</summary>
    public double Limit { get; init; }

    /// <summary>중요한 기준인가.</summary>
    public bool Important { get; init; }

    /// <summary>중요한 기준이면 표시를 보인다.</summary>
    public Visibility ImportantMark => Important ? Visibility.Visible : Visibility.Collapsed;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new(n));
}

/// <summary>
/// An immutable log entry. Only the four listed Kind values count as a problem line; the comparison
/// is exact and case-sensitive.
/// </summary>
public sealed class LogLine
{
    public string Time { get; init; } = "";
    public string Level { get; init; } = "";
    public Brush LevelBrush { get; init; } = Brushes.Gray;
    public string Kind { get; init; } = "";
    public string Tag { get; init; } = "";
    public string Message { get; init; } = "";

    // 문제 줄인지 — 종류로 가린다.
    public bool IsProblem => Kind is "WARN" or "ABORT" or "GUARD" or "FAIL";
}

/// <summary>센서 한 줄. 누적 최고·최저·평균을 여기서 직접 들고 있다.</summary>
public sealed class SensorRow : INotifyPropertyChanged
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public string Unit { get; init; } = "";

    /// <summary>
    /// The setter raises PropertyChanged only when the value actually changes.
    /// </summary>
    private bool _pinned;

    /// <summary>고정한 센서인가.</summary>
    public bool Pinned
    {
        get => _pinned;
        set
        {
            if (_pinned == value) return;
            _pinned = value;
            PropertyChanged?.Invoke(this, new(nameof(Pinned)));
        }
    }

    /// <summary>지금 읽은 값 그대로. 끊긴 값이면 null 이다.</summary>
    public double? Latest { get; private set; }
    /// <summary>
    /// _now tracks only the latest reading. _min, _max, _sum and _n add up every finite reading
    /// since this row was created and are never reset here.
    /// </summary>
    private double? _now;
    private double? _min;
    private double? _max;
    private int _n;
    private double _sum;
    /// <summary>
    /// Now shows the cannot-measure text after a gap, while Min, Max and Avg show a dash when they
    /// have no data.
    /// </summary>
    public string Now => _now is { } v ? F(v) : "측정 불가";
    public string Min => F(_min);
    public string Max => F(_max);
    public string Avg => _n == 0 ? "—" : F(_sum / _n);
    /// <summary>
    /// Format 0.# keeps at most one decimal, so 45.25 with unit °C shows as 45.3°C.
    /// </summary>
    private string F(double? v) => v is null ? "—" : $"{v:0.#}{Unit}";

    private double _barWidth;
    public double BarWidth
    {
        get => _barWidth;
        set { _barWidth = value; PropertyChanged?.Invoke(this, new(nameof(BarWidth))); }
    }

    /// <summary>Frame 을 받으면 호출한다 — 끊긴 값은 「측정 불가」로 두되 최고·최저엔 넣지 않는다.</summary>
    public void Feed(float? v)
    {
        // Null, NaN and infinite values clear Now and Latest but leave min, max and average
        // untouched. Feeding 40, null and then 50 gives a minimum of 40, a maximum of 50 and an
        // average of 45.
        if (v is not { } x || !double.IsFinite(x)) { _now = null; Latest = null; Changed(); return; }
        _now = x; Latest = x; _sum += x; _n++;
        _min = _min is { } lo ? Math.Min(lo, x) : x;
        _max = _max is { } hi ? Math.Max(hi, x) : x;
        Changed();
    }

    private void Changed()
    {
        // Raises a change for every derived value after each Feed, including Latest, whose private
        // setter raises nothing itself.
        foreach (var p in new[] { nameof(Now), nameof(Min), nameof(Max), nameof(Avg), nameof(Latest) })
            PropertyChanged?.Invoke(this, new(p));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
