/*
 * Runs a sign-in gate before an inspection. Load and SignInAsync fetch shop data through the
 * shared _api client and switch to the signed-in panel, while SignOutAsync clears the session and
 * shows the login panel again. ShowSigned and ShowSignedOut both end in RefreshGate, so the
 * Continue button follows every panel switch. Continue asks for an access answer, checks the
 * inspector name and records it. It then raises Ready with the name and the cached _shop. The
 * fields _shop and _profile carry the last fetched shop and roster between these steps.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using TalveLor.Core;
using TalveLor.Core.Account;

namespace TalveLor.App.Views;

/// <summary>
/// 로그인 게이트.
///
/// 조작을 최소화합니다  (제품 전제 ①):
///   * 이미 로그인돼 있으면(자동 발급 키 또는 저장된 계정) 아무것도 뜨지 않고 바로 검사.
///   * 입력이 필요하면 — 검사자 이름, 그리고 처음 한 번의 ID·비밀번호.
///     업체 정보는 계정에 붙어 오므로 매장에서 별도로 묻지 않습니다.
///
/// 이 게이트는 정보일 뿐입니다. 통과해도 권한은 바뀌지 않으며,
/// 실제 권한은 서버가 검사 시작 시점에 새로 판단합니다.
/// </summary>
public partial class SignInView : UserControl
{
    /// <summary>
    /// Every session call here goes through this one client; Continue creates a separate Elvilin
    /// for its access check.
    /// </summary>
    readonly Elvilin _api = new();
    /// <summary>
    /// Both fields start as empty values so ShowSigned and Continue can read them before any fetch;
    /// SignOutAsync resets them to the same values.
    /// </summary>
    AccountProfile _profile = AccountProfile.Empty;
    ShopInfo _shop = ShopInfo.None;

    /// <summary>
    /// Subscribers receive either the operator name with the shop, or InspectionContext.Anonymous
    /// when sign-in is not required.
    /// </summary>
    public event Action<InspectionContext>? Ready;

    public SignInView()
    {
        InitializeComponent();
        BtnSignIn.Click += async (_, _) => await SignInAsync();
        BtnSignOut.Click += async (_, _) => await SignOutAsync();
        BtnContinue.Click += (_, _) => Continue();
        TxtPw.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled stops it from routing on after the sign-in starts.
                e.Handled = true;
                await SignInAsync();
            }
        };
    }

    public async void Load()
    {
        ApplyBrand();
        // The remembered operator name is filled in before any server call.
        TxtOperator.Text = Elvilin.LastOperator;
        TxtOperator.Focus();

        // With no saved username there is nothing to verify, so the login panel shows without
        // contacting the server.
        if (Elvilin.SavedUsername is null)
        {
            ShowSignedOut("로그인하지 않음");
            return;
        }

        // 이미 로그인돼 있으면 창이 열리기 전에 판단합니다 — 사용자는 아무것도 하지 않습니다.
        Busy(true);
        TxtState.Text = "확인하는 중…";
        _shop = await _api.ShopAsync();
        Busy(false);

        if (_shop.IsEmpty && Elvilin.SavedUsername is null)
        {
            ShowSignedOut("세션이 만료됨 — 다시 로그인하세요");
            return;
        }
        ShowSigned();
        await FillInspectorsAsync();
    }

    async Task SignInAsync()
    {
        var id = TxtId.Text?.Trim() ?? "";
        var pw = TxtPw.Password ?? "";
        Error(null);
        Busy(true);

        // A null IsChecked counts as not keeping the login.
        var result = await _api.LoginAsync(id, pw, ChkKeep.IsChecked == true);
        if (!result.Ok)
        {
            // On failure the password stays in the box and the buttons are re-enabled, so the user
            // can retry at once.
            Busy(false);
            Error(result.Error);
            return;
        }

        // The password is cleared only after success; the shop fetch that follows feeds the
        // signed-in panel.
        TxtPw.Clear();
        _shop = await _api.ShopAsync();
        Busy(false);
        ShowSigned();
        await FillInspectorsAsync();
    }

    async Task SignOutAsync()
    {
        Busy(true);
        await _api.LogoutAsync();
        // Dropping the cached shop and profile keeps the previous account's details out of a later
        // Continue.
        _shop = ShopInfo.None;
        _profile = AccountProfile.Empty;
        Busy(false);
        ShowSignedOut("로그아웃했습니다");
    }

    void RefreshGate()
    {
        // 콘솔 상표에는 잠그는 개념이 없습니다 — 안내만 보이고 계속은 항상 가능합니다.
        if (!FeatureGate.RequiresSignIn)
        {
            BoxAccount.Visibility = System.Windows.Visibility.Collapsed;
            BtnContinue.IsEnabled = true;
            BtnContinue.Content   = "계속  (Enter)";
            TxtGateHint.Text      = EditionBrand.UpdateHint ?? "";
            return;
        }

        // Here the button and hint follow AccessGate without a server answer; the server check
        // runs later, in Continue.
        var decision = AccessGate.Decide(signedIn: false);
        BtnContinue.IsEnabled = decision.Allowed;
        BtnContinue.Content   = decision.Allowed ? "계속  (Enter)" : "로그인이 필요합니다";
        TxtGateHint.Text      = decision.Allowed
            ? "검사자 이름은 성적서에 그대로 기록됩니다."
            : decision.Why + "  계정이 없으시면 https://account.example/signup 에서 만드실 수 있습니다.";
    }

    void ApplyBrand()
    {
        // 브랜드는 복제본(EditionBrand)만 읽습니다. 로그인 응답의 상점 재브랜딩은
        // 보이게 하지 않습니다.
        TxtBrand.Text = EditionBrand.Name;
        TxtMark.Text  = Branding.MarkOf(null);
        TxtTagline.Text = EditionBrand.Tagline;
        // The operator box appears only in editions that can issue certificates, matching the name
        // check in Continue.
        BoxOperator.Visibility = FeatureGate.CanIssueCertificate
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
    }

    void ShowSigned()
    {
        PanelLogin.Visibility    = System.Windows.Visibility.Collapsed;
        TxtHintIds.Visibility    = System.Windows.Visibility.Collapsed;
        PanelSigned.Visibility   = System.Windows.Visibility.Visible;
        BtnSignIn.Visibility     = System.Windows.Visibility.Collapsed;
        BtnSignOut.Visibility    = System.Windows.Visibility.Visible;
        TxtState.Text            = Elvilin.SavedUsername ?? "";

        RefreshGate();

        if (_shop.IsEmpty)
        {
            TxtCompany.Text       = "업체 정보가 등록되지 않았습니다";
            TxtCompanyDetail.Text = "account.example/shop 에서 상호·주소·사업자등록번호를 등록하면 다음 검사부터 성적서에 인쇄됩니다.";
        }
        else
        {
            TxtCompany.Text = _shop.Company;
            // Only non-blank fields become lines: BizNo and Address set with PublicUrl blank gives
            // two lines, and an incomplete shop puts the missing-items note above them.
            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(_shop.BizNo))     lines.Add(_shop.BizNo);
            if (!string.IsNullOrWhiteSpace(_shop.Address))   lines.Add(_shop.Address);
            if (!string.IsNullOrWhiteSpace(_shop.PublicUrl)) lines.Add("QR " + _shop.PublicUrl);
            TxtCompanyDetail.Text = _shop.Complete
                ? string.Join("\n", lines)
                : "빠진 항목: " + _shop.MissingText + " — account.example/shop 에서 채우세요.\n" + string.Join("\n", lines);

            // The shop name is used only while the box is blank, so a remembered operator name is
            // kept.
            if (string.IsNullOrWhiteSpace(TxtOperator.Text) && !string.IsNullOrWhiteSpace(_shop.Name))
                TxtOperator.Text = _shop.Name;
        }
    }

    /// <summary>
    /// 검사자 후보를 계정과 함께 옵니다. 오퍼레이터가 여는 PC(수리대)에서도
    /// 같은 계정이면 같은 명부가 떠 입력이 줄어듭니다  (제품 전제 ①).
    /// 명부가 비어 있으면 아무것도 바꾸지 않습니다.
    /// </summary>
    async Task FillInspectorsAsync()
    {
        // A profile is fetched only for a saved account.
        if (Elvilin.SavedUsername is null) return;

        var profile = await _api.ProfileGetAsync();
        // _profile is replaced even when the roster turns out empty; only the combo box is left
        // untouched in that case.
        _profile = profile;

        // Only Working inspectors become choices.
        var names = _profile.Inspectors.Working.Select(i => i.Name).ToArray();
        if (names.Length == 0) return;

        TxtOperator.ItemsSource       = names;
        TxtOperatorHint.Text          = "명부에서 고르거나 새 이름을 적으십시오. 명부는 설정 화면에서 관리합니다.";

        // Preferred fills the box only when the box is blank and Preferred itself is non-empty.
        if (string.IsNullOrWhiteSpace(TxtOperator.Text) &&
            _profile.Inspectors.Preferred is { Length: > 0 } pref)
            TxtOperator.Text = pref;
    }

    void ShowSignedOut(string state)
    {
        PanelLogin.Visibility  = System.Windows.Visibility.Visible;
        TxtHintIds.Visibility  = System.Windows.Visibility.Visible;
        PanelSigned.Visibility = System.Windows.Visibility.Collapsed;
        BtnSignIn.Visibility   = System.Windows.Visibility.Visible;
        BtnSignOut.Visibility  = System.Windows.Visibility.Collapsed;
        TxtState.Text = state;
        RefreshGate();
    }

    void Busy(bool on)
    {
        TxtBusy.Visibility = on
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;
        // Both sign buttons stay disabled while a call is pending, so a second click cannot start
        // an overlapping request.
        BtnSignIn.IsEnabled  = !on;
        BtnSignOut.IsEnabled = !on;
    }

    void Error(string? msg)
    {
        // A null or empty message hides the error line; SignInAsync passes null to clear an
        // earlier error.
        TxtError.Text = msg ?? "";
        TxtError.Visibility = string.IsNullOrEmpty(msg)
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;
    }

    async void Continue()
    {
        // 로그인 제한이 없는 콘솔 상표 — 판단은 하지 않는다.
        if (!FeatureGate.RequiresSignIn)
        {
            _shop = ShopInfo.None;   // 다른 상표로 넘어갈 때 C사 정보가 남지 않게
            Ready?.Invoke(InspectionContext.Anonymous);
            return;
        }

        // The finally block restores the label and re-enables the button even when the access
        // check throws.
        BtnContinue.IsEnabled = false;
        var prev = BtnContinue.Content;
        BtnContinue.Content = "계정 확인 중…";

        Elvilin.AccessAnswer access;
        try { access = await new Elvilin().CheckAccessAsync(); }
        finally
        {
            BtnContinue.Content   = prev;
            BtnContinue.IsEnabled = true;
        }

        var decision = AccessGate.Decide(access, signedIn: false);
        // A denial shows the reason, moves focus to the ID box and raises nothing.
        if (!decision.Allowed) { Error(decision.Why); TxtId.Focus(); return; }

        if (AccessGate.BetaNotice(access) is { } notice)
            TxtGateHint.Text = notice;

        if (AccessGate.PublishWarning(access) is { } warn)
        {
            // The dialog offers only OK, so the inspection proceeds once it is closed.
            System.Windows.MessageBox.Show(
                System.Windows.Window.GetWindow(this),
                warn + "\n\n그래도 검사를 시작하시겠습니까?",
                "성적서 발급 한도",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        }

        var op = (TxtOperator.Text ?? "").Trim();
        // An empty name blocks only editions that issue certificates; other editions continue and
        // remember the empty name.
        if (FeatureGate.CanIssueCertificate && op.Length == 0)
        {
            Error("검사자 이름을 입력하세요. 성적서에 기록됩니다.");
            TxtOperator.Focus();
            return;
        }

        Elvilin.RememberOperator(op);   // 다음 실행에 미리 채워집니다

        if (Elvilin.SavedUsername is not null)
        {
            // 매장 명부에 검사자를 더합니다 — 첫 검사부터 다음 실행 후보가 됩니다.
            _profile = _profile with { Inspectors = _profile.Inspectors.Used(op, DateTime.UtcNow) };
            _api.ProfilePutAsync(_profile);   // fire-and-forget
        }

        Ready?.Invoke(new InspectionContext(op, _shop));
    }

    public void OnKey(KeyEventArgs e)
    {
        // Enter = 계속 — 검사자 이름 콤보에서도 동작해야 조작이 줄어듭니다.
        if (e.Key != Key.Enter) return;
        if (TxtPw.IsKeyboardFocusWithin) return;   // 비밀번호 칸은 자체 핸들러(SignInAsync)가 처리

        Continue();
        // Continue returns here at its first await, so Handled is set while the access check may
        // still be running.
        e.Handled = true;
    }
}
