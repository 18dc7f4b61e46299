/*
 * Fills the result screen from one RunResult and handles its buttons. Show is the entry point: it
 * picks the verdict stamp and texts, then calls ShowQr and ShowSummary, which store the lookup
 * address and summary paths in fields, and finally keeps the result in _r for the report, PDF and
 * folder buttons. The copy, open and QR-save handlers read those fields when clicked, so they act
 * on whatever the latest Show call left there. Flash gives short feedback that hides itself after
 * three seconds.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalveLor.App.Views;

public partial class ResultView
{
    /// <summary>
    /// Raised only by the new-run button; the view does not clear itself, so whoever listens
    /// decides what comes next.
    /// </summary>
    public event Action? NewRunRequested;

    // 붙여 넣을 원본 주소 — 화면의 짧은 글이 아니라 이것을 내보낸다.
    internal string? CopyPayload => _qrUrl;

    /// <summary>
    /// Filled by ShowQr and ShowSummary; the click handlers read them later rather than taking
    /// arguments.
    /// </summary>
    string? _qrUrl, _summaryPdf, _summaryHtml;

    public ResultView()
    {
        InitializeComponent();
        // The summary button prefers the PDF path and falls back to HTML when no PDF path is
        // stored.
        BtnNew.Click += (_, _) => NewRunRequested?.Invoke();
        BtnQrSave.Click += (_, _) => SaveQr();
        BtnSummary.Click += (_, _) => Open(_summaryPdf ?? _summaryHtml);
        BtnCopyUrl.Click += (_, _) => CopyUrl();
        BtnOpenUrl.Click += (_, _) => OpenUrl();
    }

    void CopyUrl()
    {
        // Nothing to copy until ShowQr has stored an address.
        if (string.IsNullOrEmpty(_qrUrl)) return;
        try
        {
            // The full address goes to the clipboard, not the shortened text shown in TxtLookup.
            Clipboard.SetText(_qrUrl);
            Flash("복사했습니다 — 주소창에 붙여넣으세요");
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or System.Runtime.InteropServices.ExternalException)
        {
            // Clipboard failures surface as COM or external exceptions; they become a warning
            // message instead of crashing the view.
            Flash("복사하지 못했습니다 — 주소를 끌어서 잡아 주세요", ok: false);
        }
    }

    // 브라우저로 연다. 열지 못하면 주소를 복사해 붙여넣으라고 알린다.
    void OpenUrl()
    {
        if (string.IsNullOrEmpty(_qrUrl)) return;
        // UseShellExecute hands the address to the system's default handler instead of treating it
        // as a program to run.
        try { System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(_qrUrl) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception
            or InvalidOperationException or FileNotFoundException)
        { Flash("열지 못했습니다 — 주소를 복사해 브라우저에 붙여넣으세요", ok: false); }
    }

    void Flash(string message, bool ok = true)
    {
        TxtCopied.Text = message;
        // The Ok and Warn brushes come from resources, so a missing key throws here.
        TxtCopied.Foreground = (Brush)FindResource(ok ? "Ok" : "Warn");
        TxtCopied.Visibility = Visibility.Visible;
        var t = new System.Windows.Threading.DispatcherTimer
            { Interval = TimeSpan.FromSeconds(3) };
        // The timer stops on its first tick, so it fires once: three seconds after the call the
        // message is collapsed.
        t.Tick += (_, _) => { t.Stop(); TxtCopied.Visibility = Visibility.Collapsed; };
        t.Start();
    }

    static void Open(string? path)
    {
        // Empty or missing files are ignored silently, so a stale summary path does nothing.
        if (path is { Length: > 0 } p && File.Exists(p)) StartView.Open(p);
    }

    void SaveQr()
    {
        // 흰 여백을 둘러 1024px PNG 로 적는다.
        if (ImgQr.Source is not ImageSource src) return;
        // Uses the last path segment of the address as the file name part, after dropping a
        // trailing slash: ".../r/AB12/" gives "AB12"; with no address the name falls back to "qr".
        string serial = _qrUrl is { Length: > 0 } u ? u.TrimEnd('/').Split('/')[^1] : "qr";
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "QR 이미지 저장", Filter = "PNG 그림 (*.png)|*.png",
            FileName = $"TalveLor-QR-{serial}.png",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // Cancelling the dialog returns null, which is not true, so nothing is written.
        if (dlg.ShowDialog() != true) return;
        try
        {
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 1024, 1024));
                // The code is drawn at 896px with a 64px offset, leaving a 64px white margin on
                // every side (64 + 896 + 64 = 1024).
                dc.DrawImage(src, new Rect(64, 64, 896, 896));
            }
            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                1024, 1024, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(v);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var fs = File.Create(dlg.FileName);
            enc.Save(fs);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { MessageBox.Show(Window.GetWindow(this), "저장하지 못했습니다 — " + e.Message,
                "QR 이미지 저장", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    void ShowSummary(RunResult r)
    {
        _summaryPdf = r.SummaryPdfPath;
        _summaryHtml = r.SummaryHtmlPath;
        // The button appears when a summary path is stored.
        bool any = !string.IsNullOrEmpty(_summaryPdf ?? _summaryHtml);
        BtnSummary.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // The label marks the HTML case so the user knows no PDF was made.
        BtnSummary.Content = !string.IsNullOrEmpty(_summaryPdf) ? "요약본 열기" : "요약본 열기 (HTML)";
    }

    void ShowQr(RunResult r)
    {
        string? url = r.LookupUrl;
        // With no address there is no image, and the QR panel is hidden.
        ImageSource? img = string.IsNullOrEmpty(url) ? null : QrImage.For(url);
        if (img is null)
        {
            PanelQr.Visibility = Visibility.Collapsed;
            return;
        }
        ImgQr.Source = img;
        _qrUrl = url;                                // 복사할 원본 — 화면의 짧은 글과 다르다
        // Only the on-screen text drops the scheme; the copy and open actions use the full address
        // in _qrUrl.
        TxtLookup.Text = url!.Replace("https://", "");
        PanelQr.Visibility = Visibility.Visible;
        // WHY: 다음 검사가 다시 보내므로 그 전까지는 이 주소에 아무것도 없다 — 그렇다고 알린다.
        bool unsent = !string.IsNullOrEmpty(r.PublishProblem);
        TxtQrWarn.Text = unsent
            ? "아직 405 에 올리지 못했습니다 — 다음 검사 때 다시 보냅니다. 그 전까지는 이 QR 이 열리지 않습니다."
            : "";
        TxtQrWarn.Visibility = unsent ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Show(RunResult r, bool light = false)
    {
        // 고른 항목만 돌린 판은 QR 을 접어 둔다.
        PanelQr.Visibility = light ? Visibility.Collapsed : Visibility.Visible;
        var spec = TalveLor.Core.Report.VerdictStamp.For(r.Verdict);
        // WHY: 등급은 이 판의 것이 아니다. 검사만 맞힌 판에 「정상」 도장이 찍히면 거짓이다.
        bool judged = TalveLor.Core.FeatureGate.CanJudge;
        // Unjudged runs keep the verdict's colour but replace the stamp's words.
        if (!judged) spec = spec with { Center = "DONE", Sub = "FREE CHECK / NO VERDICT" };
        // WHY: 고른 항목만 돌린 판에는 「정상」이 없다 — 돌리지 않은 항목은 판단하지 않는다.
        if (light && r.Verdict == TalveLor.Core.Report.Verdict.AllClean)
            spec = spec with { Center = "DONE", Sub = "SINGLE TEST / NO VERDICT" };
        // Light runs get a smaller stamp, 84 instead of 110.
        StampPaint.Draw(Stamp, spec, light ? 84 : 110);
        var col = (Color)ColorConverter.ConvertFromString(spec.Color)!;
        VerdictBox.BorderBrush = new SolidColorBrush(col);

        TxtHeadline.Text = r.Headline;
        TxtSub.Text = light
            ? "고른 항목만 돌린 판입니다 — 나머지 항목은 성적서에 「검사하지 않았습니다」로 남습니다."
            : r.Verdict == TalveLor.Core.Report.Verdict.AllClean
            ? "성적서를 고객에게 전달할 수 있습니다."
            : "아래 내용을 확인하십시오. 성적서에 그대로 기록됐습니다.";
        // Set after the general headline so it overrides it for light clean runs.
        if (light && r.Verdict == TalveLor.Core.Report.Verdict.AllClean)
            TxtHeadline.Text = "고른 항목에서 문제를 찾지 못했습니다";
        if (!judged)
        {
            // 판정을 내릴 수 없는 판 — 등급·성적서 대신 무엇을 했고 무엇이 빠졌는지 적는다.
            TxtHeadline.Text = "무료 점검 완료";
            TxtSub.TextWrapping = System.Windows.TextWrapping.Wrap;
            TxtSub.Text = string.Join(Environment.NewLine,
                "이 결과는 판정을 내리지 않습니다.",
                "판정은 하지 않지만 보여 드리는 수치는 실제로 잰 값 그대로입니다.",
                "10분간 모든 항목을 짧게 확인했습니다.",
                "이 결과는 문서로 발급되지 않아 중고 거래 증빙으로는 쓸 수 없습니다.",
                "검사 결과는 이 PC 에만 저장됩니다. 다만 어떤 부품에서 무엇을 읽었는지는 이름·연락처 없이 저희에게 전해집니다 — 처음 보는 부품을 지원하는 데 씁니다.",
                "유료 점검은 여기에 판정과 성적서가 더해집니다.");
            // ShowQr may set Visible again later, so the panel is collapsed once more after it
            // runs.
            PanelQr.Visibility = Visibility.Collapsed;     // 무료에는 QR 이 없다
            BtnReport.Content = "결과 열기";               // 성적서가 아니라 결과 화면이다
            TxtUnmeasuredNote.Text = "못 잰 항목은 정상으로 치지 않고 그대로 표시합니다.";
            BtnPdf.Visibility = Visibility.Collapsed;       // PDF 는 유료 성적서의 것이다
        }

        // The no-damage panel depends only on the verdict, independent of light or judged.
        PanelNoDamage.Visibility = r.Verdict == TalveLor.Core.Report.Verdict.NoStress
            ? Visibility.Visible : Visibility.Collapsed;
        ListFindings.ItemsSource = r.Findings;

        TxtPassed.Text = $"{r.Passed} / {r.Total}";
        // A nonzero count turns the figure to the Err brush.
        TxtWhea.Text = r.WheaFatal != 0 ? $"{r.WheaFatal}건" : "0건";
        TxtWhea.Foreground = (Brush)FindResource(r.WheaFatal == 0 ? "Ok" : "Err");
        TxtWheaCorrected.Text = $"복구 {r.WheaCorrected}건";
        TxtWheaCorrected.Visibility = r.WheaCorrected > 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtPeakCpu.Text = r.PeakCpu is { } pc ? $"{pc:0}°C" : "—";
        // Total minutes are truncated and seconds are the remainder: 125 seconds shows as 2
        // minutes 5 seconds.
        TxtDuration.Text = $"{(int)r.Duration.TotalMinutes}분 {r.Duration.Seconds}초";

        // WHY: 진행 화면이 예상 시간을 보여 줬다면 결과에도 함께 적어
        //      실제로 걸린 시간과 견줄 수 있게 한다.
        if (r.Estimated is { } est && est > TimeSpan.Zero)
        {
            TxtVsEstimate.Text = "예상 " + TalveLor.Core.RunTimePlan.Human(est);
            TxtVsEstimate.Visibility = Visibility.Visible;
        }
        else TxtVsEstimate.Visibility = Visibility.Collapsed;

        ShowQr(r);
        // ShowQr shows the panel whenever it has an image, so light and unjudged runs must
        // collapse it again after it runs.
        if (light || !judged) PanelQr.Visibility = Visibility.Collapsed;
        ShowSummary(r);

        ListUnmeasured.ItemsSource = r.Unmeasured;
        // The all-measured note appears only when the unmeasured list is empty.
        TxtAllMeasured.Visibility = r.Unmeasured.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // A path that is set but whose file is gone leaves the button disabled.
        BtnReport.IsEnabled = r.HtmlPath != null && File.Exists(r.HtmlPath);
        BtnPdf.IsEnabled = r.PdfPath != null && File.Exists(r.PdfPath);
        if (!BtnPdf.IsEnabled)
        {
            // WHY: 말 없이 비활성화하면 사유 없는 에러와 같은 꼴이라 사람은 되풀이해 누른다 — 이유를 단다.
            BtnPdf.Content = "PDF 없음";
            BtnPdf.ToolTip = string.IsNullOrEmpty(r.PdfProblem)
                ? "PDF 가 만들어지지 않았습니다. 성적서 HTML 은 정상입니다."
                : $"PDF 를 만들지 못했습니다 — {r.PdfProblem}{Environment.NewLine}성적서 HTML 은 정상입니다.";
        }
        else
        {
            BtnPdf.Content = "PDF 열기";                 // 앞선 판에서 바뀐 글을 되돌린다
            BtnPdf.ToolTip = null;
        }
        // Handlers are removed before being added so repeated Show calls never stack them; one
        // click opens one window.
        BtnReport.Click -= OpenHtml; BtnPdf.Click -= OpenPdf; BtnFolder.Click -= OpenDir;
        _r = r;
        BtnReport.Click += OpenHtml; BtnPdf.Click += OpenPdf; BtnFolder.Click += OpenDir;
    }

    RunResult? _r;
    /// <summary>
    /// Each handler reads _r when clicked, so it always uses the result from the latest Show.
    /// </summary>
    void OpenHtml(object s, RoutedEventArgs e) { if (_r?.HtmlPath is { } p) StartView.Open(p); }
    void OpenPdf(object s, RoutedEventArgs e) { if (_r?.PdfPath is { } p) StartView.Open(p); }
    void OpenDir(object s, RoutedEventArgs e) { if (_r is { } r) StartView.Open(r.RunDir); }
}
