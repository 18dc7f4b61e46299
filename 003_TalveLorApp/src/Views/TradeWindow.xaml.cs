/*
 * Builds a trade report for one chosen hardware target and shows its progress and result in this
 * window. Clicking start locks the target choice, reads this PC on a background thread into a
 * payload builder, and hands that builder to a runner along with an HTTP client. The runner sends
 * progress lines to Say and device-code prompts to ShowDeviceCode. Its outcome then fills either
 * the done panel or the fail panel. All UI changes go through Dispatch, so callbacks can come from
 * any thread, and closing the window cancels a run that is still going.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TalveLor.Core;
using TalveLor.Core.Report;
using TalveLor.Core.Trade;

namespace TalveLor.App.Views;

public partial class TradeWindow : Window
{
    /// <summary>
    /// Null when no samples were passed or the list was empty, which takes the path without
    /// load-check records.
    /// </summary>
    private readonly IReadOnlyList<TempSample>? _samples;
    private readonly string _siteBase;
    private readonly ObservableCollection<string> _log = new();
    private CancellationTokenSource? _cts;
    private bool _running;
    private string? _lastDeviceCode;
    /// <summary>
    /// Set only on success, and it stays set. While it is non-null, the finally block keeps the
    /// targets locked and hides the start button, and the copy buttons use it.
    /// </summary>
    private string? _doneCode;

    public TradeWindow(IReadOnlyList<TempSample>? samples)
    {
        InitializeComponent();
        _samples = samples is { Count: > 0 } ? samples : null;
        var envBase = Environment.GetEnvironmentVariable("TALVELOR_TRADE_BASE");
        _siteBase = string.IsNullOrWhiteSpace(envBase) ? "https://report.example" : envBase!.TrimEnd('/');
        ListLog.ItemsSource = _log;

        TxtLoadNote.Text = _samples is null
            ? "부하 검사를 하지 않고 만듭니다. 온도 평형·성능 제한은 「확인하지 못한 것」으로 적힙니다. " +
              "부하 검사를 먼저 돌린 뒤 이 창을 열면 그 기록이 함께 담깁니다."
            : "방금 끝낸 부하 검사의 온도 평형·성능 제한 기록을 함께 담습니다. (PC 전체·그래픽카드에만 담기고, SSD·메모리 성적서에는 담기지 않습니다.)";

        // The gate is checked again in the finally block, so a failed run never re-enables start
        // for an edition that isn't allowed.
        if (!TradeEditionGate.Allowed(FeatureGate.Current))
        {
            BtnStart.IsEnabled = false;
            ShowFail("거래 성적서는 유료판(TalveLor)에서만 만들 수 있습니다. 무료판(럭스체크)의 결과는 중고 거래의 근거로 쓰이지 않습니다.");
        }

        BtnStart.Click += async (_, _) => await StartAsync();
        BtnClose.Click += (_, _) => Close();
        BtnOpenDevice.Click += (_, _) => OpenUrl(TxtDeviceUrl.Text);
        BtnCopyDevice.Click += (_, _) => CopyText(_lastDeviceCode ?? "");
        BtnCopyCode.Click += (_, _) => CopyText(_doneCode ?? "");
        BtnCopyLink.Click += (_, _) => CopyText(_doneCode == null ? "" : $"{_siteBase}/t/?c={_doneCode}");
        BtnOpenLookup.Click += (_, _) => OpenUrl($"{_siteBase}/t/");
        BtnOpenMe.Click += (_, _) => OpenUrl($"{_siteBase}/me/");

        // Any exception from Cancel is swallowed so that closing is never interrupted.
        Closing += (_, _) => { try { _cts?.Cancel(); } catch { } };
    }

    private TradeTarget SelectedTarget() =>
        RbGpu.IsChecked == true ? TradeTarget.GraphicsCard :
        RbSsd.IsChecked == true ? TradeTarget.Ssd :
        RbRam.IsChecked == true ? TradeTarget.Memory :
        TradeTarget.Computer;

    private async Task StartAsync()
    {
        // Stops a second click from starting an overlapping run. The finally block resets the
        // flag.
        if (_running) return;
        _running = true;
        _cts = new CancellationTokenSource();
        BtnStart.IsEnabled = false;
        foreach (var rb in new[] { RbPc, RbGpu, RbSsd, RbRam }) rb.IsEnabled = false;
        PanelFail.Visibility = Visibility.Collapsed;
        PanelDone.Visibility = Visibility.Collapsed;
        PanelCode.Visibility = Visibility.Collapsed;
        _log.Clear();
        try
        {
            TradeRunOutcome outcome;
            try
            {
                var target = SelectedTarget();
                Say("이 PC 를 읽는 중…");
                // 읽는 동안 창이 멎지 않도록 백그라운드에서.
                Func<long, TradePayload> build = await Task.Run(() => TradeFlow.Prepare(target, _samples));

                // Each request times out after 20 seconds. The client is disposed when this block
                // ends, after the runner has finished.
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
                var client = new TradeClient(http, _siteBase);
                outcome = await TradeRunner.RunAsync(client, build, Say, true, _cts.Token,
                    null, null, ShowDeviceCode);
            }
            catch (OperationCanceledException)
            {
                // Returning here still runs the finally block, so the controls are restored after
                // a cancel.
                Dispatch(() => ShowFail("취소했습니다. 잡아 둔 포인트나 무료 발급권은 돌려받습니다."));
                return;
            }
            catch (Exception e)
            {
                Dispatch(() => ShowFail("성적서를 만들다 멈췄습니다 — " + e.Message));
                return;
            }

            Dispatch(() =>
            {
                PanelCode.Visibility = Visibility.Collapsed;
                // When Ok is true, Code is taken to be non-null.
                if (outcome.Ok) ShowDone(outcome.Code!, outcome.Message);
                else ShowFail(outcome.Message);
            });
        }
        finally
        {
            _running = false;
            Dispatch(() =>
            {
                foreach (var rb in new[] { RbPc, RbGpu, RbSsd, RbRam })
                    rb.IsEnabled = _doneCode == null;
                BtnStart.IsEnabled = _doneCode == null && TradeEditionGate.Allowed(FeatureGate.Current);
                // After a failure the button label changes to a retry label. After success the
                // content is left unchanged, and the button is hidden on the next line.
                BtnStart.Content = _doneCode == null ? "다시 시도" : BtnStart.Content;
                if (_doneCode != null) BtnStart.Visibility = Visibility.Collapsed;
            });
        }
    }

    private void Dispatch(Action a)
    {
        // Runs the action directly on the UI thread. Otherwise it blocks the caller until the UI
        // thread has run it.
        if (Dispatcher.CheckAccess()) a();
        else Dispatcher.Invoke(a);
    }

    private void Say(string message) => Dispatch(() =>
    {
        _log.Add(message);
        // A message with this prefix hides the device-code panel, because it means the sign-in
        // step is over.
        if (message.StartsWith("연결됐습니다")) PanelCode.Visibility = Visibility.Collapsed;
    });

    private void ShowDeviceCode(string userCode, string url) => Dispatch(() =>
    {
        _lastDeviceCode = userCode;
        TxtDeviceCode.Text = userCode;
        TxtDeviceUrl.Text = url;
        PanelCode.Visibility = Visibility.Visible;
    });

    private void ShowDone(string code, string message)
    {
        _doneCode = code;
        TxtDoneCode.Text = code;
        TxtDoneNote.Text =
            "발급한 뒤 72시간 동안 유효합니다. 구매자는 " +
            $"{_siteBase.Replace("https://", "")}/t/ 에서 이 코드를 넣어 확인합니다. " +
            "판매 글에는 「판매 글용 주소」를 붙이면 코드를 따로 안 쳐도 바로 열립니다. " +
            "이미지 카드와 철회는 「내 성적서 보기」에서 합니다.";
        PanelDone.Visibility = Visibility.Visible;
        // Hides any earlier failure message so it doesn't show next to the success panel.
        PanelFail.Visibility = Visibility.Collapsed;
    }

    private void ShowFail(string message)
    {
        TxtFail.Text = message;
        PanelFail.Visibility = Visibility.Visible;
    }

    private void CopyText(string text)
    {
        // An empty string means there is nothing to copy yet, such as before a code is issued, so
        // nothing happens.
        if (string.IsNullOrEmpty(text)) return;
        try { Clipboard.SetText(text); }
        catch { _log.Add("복사하지 못했습니다 — 글자를 끌어서 잡아 복사해 주세요."); }
    }

    private void OpenUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // UseShellExecute makes the URL open with the system's default handler instead of being
        // started as a program.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch { _log.Add("브라우저를 열지 못했습니다 — 주소를 복사해 직접 열어 주세요: " + url); }
    }
}
