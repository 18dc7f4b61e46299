/*
 * Tier picker for certification runs, with cards rebuilt from a quota answer supplied by the host.
 * The host calls Asking while it waits for the server and SetQuota when the answer arrives, and
 * both rebuild every card through Build. Clicking an allowed card picks that tier and enables the
 * start button. Starting passes a local auto-logon check, which may show a warning dialog, and
 * then a server check. StartRequested is raised only after both have passed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalveLor.Core.Account;
using TalveLor.Core.Certification;
using TalveLor.Core.Power;

namespace TalveLor.App.Views;

/// <summary>
/// 인증 화면. 쓰기 전에 등급 카드로 고르게 하고, 자동 로그인이 꺼진 상태로는 시작을 막는다.
/// 계정의 남은 횟수는 서버에서 받은 값으로 표시한다.
/// </summary>
public partial class CertView : UserControl
{
    public event Action<CertTier>? StartRequested;
    public event Action? BackRequested;

    private readonly Elvilin _api = new();
    /// <summary>
    /// The plan starts as Plan.Deny and is reset to it whenever the account answer is pending or
    /// unusable.
    /// </summary>
    private CertQuota.Plan _plan = CertQuota.Plan.Deny;
    private CertQuota.Usage? _usage;
    private IReadOnlyList<string>? _longTiers;
    private bool _asking;                        // true면 서버 답이 올 때까지 막는다
    private CertTier? _picked;
    private bool _starting;                      // 서버 시작 확인이 진행 중인지
    /// <summary>
    /// Maps each tier to its current card so Pick can restyle the selection; Build clears it
    /// because it creates new cards every time.
    /// </summary>
    private readonly Dictionary<CertTier, Border> _cards = new();

    public CertView()
    {
        InitializeComponent();
        BtnBack.Click += (_, _) => BackRequested?.Invoke();
        // The start button does nothing until a tier has been picked.
        BtnStart.Click += (_, _) => { if (_picked is { } t) TryStart(t); };
        // Cards are built once at construction, before any quota has been received, from the
        // default Deny plan.
        Build();
    }

    /// <summary>서버에서 계정의 남은 횟수를 받아오는 동안 화면을 잠근다.</summary>
    public void Asking()
    {
        // While _asking is true, Can reports every tier as not allowed, so the rebuild below shows
        // all cards disabled.
        _asking = true;
        _plan = CertQuota.Plan.Deny;
        _usage = null;
        _longTiers = null;
        TxtQuota.Text = "account.example 에서 계정 등급을 확인하는 중입니다…";
        Build();
    }

    /// <summary>서버가 답한 계정 정보를 화면에 반영한다.</summary>
    public void SetQuota(Elvilin.CertPlanAnswer? a)
    {
        _asking = false;
        // A null answer and a not-Ok answer are handled the same way: the quota state is cleared
        // and all tiers fall back to the Deny plan.
        if (a is null || !a.Ok)
        {
            // 서버가 답하지 않으면 인증 검사를 시작할 수 없다.
            _plan = CertQuota.Plan.Deny;
            _usage = null;
            _longTiers = null;
            // The server's own explanation is shown when it is non-empty; otherwise the fixed
            // message is used.
            TxtQuota.Text = a?.Why is { Length: > 0 } w
                ? w
                : "account.example 에서 계정 등급을 받지 못했습니다. 인증 검사를 시작할 수 없습니다.";
            Build();
            return;
        }

        _plan = new CertQuota.Plan(a.Plan, a.PerMonth, a.LongRunPerMonth);
        _usage = new CertQuota.Usage(a.Month, a.Used, a.LongRunUsed);
        _longTiers = a.LongTiers;
        // ShowRemaining reads _plan, so it has to run after _plan has been replaced above.
        ShowRemaining(a.Left, a.LongLeft, a.Month);
        Build();
    }

    private void ShowRemaining(int left, int longLeft, string month)
    {
        // The long-run count is added only when the plan allows long runs; otherwise the text says
        // that tiers over an hour are not available.
        TxtQuota.Text = $"{_plan.Name} 계정 · {MonthText(month)} 남은 인증 검사 {left}회"
                      + (_plan.LongRunPerMonth > 0
                         ? $" (그중 긴 검사 {longLeft}회)"
                         : " · 한 시간이 넘는 등급은 이 계정에서 쓸 수 없습니다");
    }

    /// <summary>"2026-05" 를 "2026년 5월"로 쓴다.</summary>
    private static string MonthText(string month)
    {
        // A null month becomes one empty part and falls through to the fallback text; an input of
        // year, dash and "05" prints month 5, because int.TryParse drops the leading zero.
        var p = (month ?? "").Split('-');
        return p.Length == 2 && int.TryParse(p[0], out var y) && int.TryParse(p[1], out var m)
            ? $"{y}년 {m}월"
            : "이번 달";
    }

    /// <summary>이 등급을 지금 고를 수 있는지.</summary>
    private CertQuota.Answer Can(CertTier t) =>
        _asking ? new CertQuota.Answer(false, "account.example 에서 계정 등급을 확인하는 중입니다…", 0, 0)
                : CertQuota.Check(_plan, _usage, t, _longTiers);

    /// <summary>
    /// Rebuilds every card from scratch, so each change of quota state also refreshes each card's
    /// allowed look, its reason text and its click handler.
    /// </summary>
    private void Build()
    {
        ListTiers.Items.Clear();
        _cards.Clear();
        foreach (var p in CertTiers.All)
            ListTiers.Items.Add(Card(p, Can(p.Tier)));

        // 불가능해진 등급이 골라져 있으면 고름을 풀어 시작 버튼을 막는다.
        if (_picked is { } t && !Can(t).Allowed)
        {
            // Unpicking here means the start button can never stay enabled for a tier the current
            // quota rules out.
            _picked = null;
            BtnStart.IsEnabled = false;
            TxtPick.Text = "등급을 고르십시오.";
        }
    }

    private Border Card(CertTierProfile p, CertQuota.Answer can)
    {
        var color = (Color)ColorConverter.ConvertFromString(p.Color);

        var card = new Border
        {
            Style = (Style)FindResource("Card"),
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(16, 14, 18, 14),
            Cursor = can.Allowed ? Cursors.Hand : Cursors.No,
            Opacity = can.Allowed ? 1 : 0.55,
        };

        var row = new DockPanel();

        // 등급별 검증 도장.
        var stamp = new Image
        {
            Width = 62,
            Height = 62,
            Margin = new Thickness(0, 0, 16, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Source = BadgePaint.Render(p.Tier, 62, "STABILITY"),
        };
        DockPanel.SetDock(stamp, Dock.Left);
        row.Children.Add(stamp);

        var body = new StackPanel();
        var nameRow = new DockPanel();
        nameRow.Children.Add(new TextBlock
        {
            Text = p.Name,
            FontFamily = (FontFamily)FindResource("Sans"),
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(color),
        });
        nameRow.Children.Add(new TextBlock
        {
            Text = "약 " + p.TotalText,
            Style = (Style)FindResource("Muted"),
            FontSize = 13,
            Margin = new Thickness(10, 3, 0, 0),
        });
        // Tiers that occupy the PC get a pill tinted with the tier colour at low alpha.
        if (p.OccupiesPc)
        {
            nameRow.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(30, color.R, color.G, color.B)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(7, 2, 7, 3),
                Margin = new Thickness(10, 1, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = "PC 를 오래 잡습니다",
                    FontFamily = (FontFamily)FindResource("Sans"),
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(color),
                },
            });
        }
        body.Children.Add(nameRow);

        body.Children.Add(new TextBlock
        {
            Text = p.NewlyCatches,
            Style = (Style)FindResource("Base"),
            FontSize = 12.5,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("Ink2"),
        });

        // 첫 등급이 아니면 한 단계 아래 인증에 없던 항목을 덧붙인다.
        var added = CertPlan.WhatIsNew(p.Tier);
        // The additions line is skipped for Level1 and whenever WhatIsNew returns null or an empty
        // list.
        if (added is { Count: > 0 } && p.Tier != CertTier.Level1)
        {
            body.Children.Add(new TextBlock
            {
                Text = "+ " + string.Join(" · ", added),
                Style = (Style)FindResource("Base"),
                FontSize = 11.5,
                Margin = new Thickness(0, 5, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(color),
            });
        }

        if (p.Caution is { Length: > 0 } caution)
        {
            body.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(22, 0xE0, 0x61, 0x2F)),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(9, 6, 9, 7),
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = new TextBlock
                {
                    Text = "주의  " + caution,
                    Style = (Style)FindResource("Base"),
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("Warn"),
                },
            });
        }

        // Disallowed cards show the reason from the quota answer, so the user can see why the card
        // can't be picked.
        if (!can.Allowed)
        {
            body.Children.Add(new TextBlock
            {
                Text = can.Reason,
                Style = (Style)FindResource("Base"),
                FontSize = 12,
                Margin = new Thickness(0, 7, 0, 0),
                TextWrapping = TextWrapping.Wrap,
                Foreground = (Brush)FindResource("Warn"),
            });
        }

        row.Children.Add(body);
        card.Child = row;

        // Only allowed cards get a click handler, so Pick is never reached from a card the quota
        // rules out.
        if (can.Allowed)
            card.MouseLeftButtonUp += (_, _) => Pick(p);

        _cards[p.Tier] = card;
        return card;
    }

    private async void TryStart(CertTier tier)
    {
        // TryStart is async void, and this flag drops repeated clicks while a server check is
        // still in flight.
        if (_starting) return;
        var boot = SignOnAfterReboot.IsOn();
        var ans = CertAutoLogon.Check(tier, boot);

        // When MustWarn is set, the dialog lists each item with its heading and body; it gives OK
        // and Cancel only if CanStart, otherwise a single OK.
        if (ans.MustWarn)
        {
            // 왜 필요한지, 무엇을 건너뛰는지 줄글로 보여 주고 직접 시작하게 한다.
            var items = CertAutoLogon.Items(CertTiers.For(tier));
            var detail = string.Join(Environment.NewLine + Environment.NewLine,
                items.Select(i => "■ " + i.Head + Environment.NewLine + i.Body));

            var lead = ans.Reason.Length > 0 ? ans.Reason + Environment.NewLine + Environment.NewLine : "";
            var proceed = ans.CanStart ? "이대로 시작하시겠습니까?" : "자동 로그인을 켜신 뒤 다시 시작해 주십시오.";

            var r = MessageBox.Show(Window.GetWindow(this),
                lead + detail + Environment.NewLine + Environment.NewLine + proceed,
                "이 등급은 자동 로그인이 켜져 있어야 합니다",
                ans.CanStart ? MessageBoxButton.OKCancel : MessageBoxButton.OK,
                MessageBoxImage.Warning);

            // The run goes ahead only when starting is allowed and the user chose OK; a dialog
            // that only informs always ends the attempt here.
            if (!ans.CanStart || r != MessageBoxResult.OK) return;
        }

        // The flag is set before the await and cleared in finally, so a failed server call does
        // not leave the button dead.
        _starting = true;
        try { await AskServerThenStartAsync(tier); }
        finally { _starting = false; }
    }

    /// <summary>
    /// 서버에서 지금 인증 검사를 시작할 수 있는지 확인한 뒤 시작을 알린다.
    /// </summary>
    private async Task AskServerThenStartAsync(CertTier tier)
    {
        // The server makes the final decision even when the local quota allowed the tier.
        // StartRequested is raised only when the answer is Ok and allows the start.
        var ans = await _api.CertStartAsync(tier);
        // The message favours a lost login, then a blocked account, and otherwise shows the
        // server's reason text.
        if (!ans.Ok || !ans.Allowed)
        {
            MessageBox.Show(Window.GetWindow(this),
                (ans.NeedLogin ? "account.example 회원 로그인이 풀려 있습니다. 다시 로그인한 뒤 인증 결과를 받아 드릴 수 있습니다."
                 : ans.Blocked ? "이 계정은 지금 인증 검사를 쓸 수 없습니다."
                 : ans.Why),
                "인증 검사를 시작할 수 없습니다",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        StartRequested?.Invoke(tier);
    }

    /// <summary>
    /// Marks the picked card with a 2 px border in its tier colour and puts every other card back
    /// to the 1 px Line brush.
    /// </summary>
    private void Pick(CertTierProfile p)
    {
        _picked = p.Tier;

        foreach (var (t, b) in _cards)
        {
            var c = (Color)ColorConverter.ConvertFromString(CertTiers.For(t).Color);
            var on = t == p.Tier;
            b.BorderBrush = on ? new SolidColorBrush(c) : (Brush)FindResource("Line");
            b.BorderThickness = new Thickness(on ? 2 : 1);
        }

        // Picking always enables Start; the text warns when the tier will keep the PC busy for its
        // whole duration.
        BtnStart.IsEnabled = true;
        TxtPick.Text = p.OccupiesPc
            ? $"{p.Name} · 약 {p.TotalText} — 이 PC 를 그동안 쓸 수 없습니다."
            : $"{p.Name} · 약 {p.TotalText}";
    }
}
