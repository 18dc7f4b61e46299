using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TalveLor.Core;
using TalveLor.Core.Account;
using System.Linq;

namespace TalveLor.App.Views;

/// <summary>
/// The first cross, and the only one that asks something of the person before
/// it works. Signing in is optional for everything but a certificate, and
/// leaving this page empty is a complete answer: the anonymous context is the
/// whole product, minus the printed company. So the wording here says what each
/// choice buys or costs, and stops.
/// </summary>
public partial class SignInView : UserControl
{
    readonly Elvilin _api = new();
    AccountProfile _profile = AccountProfile.Empty;

    /// <summary>The operator chosen for this inspection, and nothing else yet.</summary>
    public event Action<InspectionContext>? Ready;

    ShopInfo _shop = ShopInfo.None;

    bool _checking;

    public SignInView()
    {
        InitializeComponent();
        // A test seam, because the real call leaves the building.
        GetProfile = () => _api.ProfileGetAsync();
        PutProfile = p => _api.ProfilePutAsync(p);
        BtnSignIn.Click += async (_, _) => await SignInAsync();
        BtnSignOut.Click += async (_, _) => await SignOutAsync();
        BtnContinue.Click += (_, _) => Continue();
        TxtPw.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Return) { e.Handled = true; await SignInAsync(); }
        };
    }

    /// <summary>Called when the container activates, so it never does I/O behind the user's back.</summary>
    public async void Load()
    {
        ApplyBrand();
        TxtOperator.Text = Elvilin.LastOperator;
        TxtOperator.Focus();

        if (Elvilin.SavedUsername == null)
        {
            // Nobody has signed in on this machine. Say so and stop: the
            // network check buys nothing here, and the wait above all else.
            ShowSignedOut("로그인하지 않음");
            return;
        }

        // A saved login is not proof of an active one: the cookie expires and
        // somebody may have logged out from another machine. One round trip,
        // quietly, to learn which.
        Busy(true);
        TxtState.Text = "확인하는 중…";
        var info = await _api.ShopAsync();
        _shop = info;
        Busy(false);
        // The saved username is checked again after the await; only when it is gone and no shop
        // came back is the session treated as expired. An empty shop with a saved login still
        // shows as signed in.
        if (_shop.IsEmpty && Elvilin.SavedUsername == null)
        {
            ShowSignedOut("세션이 만료됨 — 다시 로그인하세요");
            return;
        }
        ShowSigned();
        // Runs after ShowSigned so a last-used or shop name already in the box wins over the
        // preferred inspector.
        await FillInspectorsAsync();
    }

    async Task SignInAsync()
    {
        var id = (TxtId.Text ?? "").Trim();
        var pw = TxtPw.Password ?? "";
        Error(null);
        Busy(true);
        var r = await _api.LoginAsync(id, pw, ChkKeep.IsChecked == true);
        // Busy is cleared on both paths; on failure the password is kept so the user can retry.
        if (!r.Ok) { Busy(false); Error(r.Error); return; }
        // Cleared only after a successful login, before the shop request.
        TxtPw.Clear();
        var info = await _api.ShopAsync();
        _shop = info;
        Busy(false);
        ShowSigned();
        await FillInspectorsAsync();
    }

    async Task SignOutAsync()
    {
        Busy(true);
        await _api.LogoutAsync();
        // Local state is reset after the logout call returns, whatever it answered.
        _shop = ShopInfo.None;
        _profile = AccountProfile.Empty;
        Busy(false);
        ShowSignedOut("로그아웃했습니다");
    }

    void RefreshGate()
    {
        // A free build has no account to be wrong about. "계속" still works,
        // it just means something different here, and the box explains it.
        if (!FeatureGate.RequiresSignIn)
        {
            BoxAccount.Visibility = Visibility.Collapsed;
            BtnContinue.IsEnabled = true;
            BtnContinue.Content   = "계속  (Enter)";
            TxtGateHint.Text      = EditionBrand.UpdateHint ?? "";
            return;
        }
        // Say what the access rule says, and where an account can be made.
        var d = AccessGate.Decide();
        BtnContinue.IsEnabled = d.Allowed;
        BtnContinue.Content   = d.Allowed ? "계속  (Enter)" : "로그인이 필요합니다";
        TxtGateHint.Text      = d.Allowed
            ? "검사자 이름은 성적서에 그대로 기록됩니다."
            : d.Why + "  계정이 없으시면 https://account.example/signup 에서 만드실 수 있습니다.";
    }

    /// <summary>The words that sell the substrate belong to the edition, not here.</summary>
    void ApplyBrand()
    {
        TxtBrand.Text   = EditionBrand.Name;
        TxtMark.Text    = Branding.MarkOf(null);
        TxtTagline.Text = EditionBrand.Tagline;
        // A build that issues no certificate has no "operator": the field would
        // be saved and sent to nobody, and a required name box on a screen that
        // claims to need none is a contradiction.
        BoxOperator.Visibility = FeatureGate.CanIssueCertificate ? Visibility.Visible : Visibility.Collapsed;
    }

    void ShowSigned()
    {
        PanelLogin.Visibility     = Visibility.Collapsed;
        TxtHintIds.Visibility     = Visibility.Collapsed;
        PanelSigned.Visibility    = Visibility.Visible;
        BtnSignIn.Visibility      = Visibility.Collapsed;
        BtnSignOut.Visibility     = Visibility.Visible;
        TxtState.Text             = Elvilin.SavedUsername ?? "";
        RefreshGate();

        if (_shop.IsEmpty)
        {
            TxtCompany.Text       = "업체 정보가 등록되지 않았습니다";
            TxtCompanyDetail.Text = "account.example/shop 에서 상호·주소·사업자등록번호를 등록하면 다음 검사부터 성적서에 인쇄됩니다.";
            return;
        }
        TxtCompany.Text = _shop.Company;
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(_shop.BizNo))    lines.Add(_shop.BizNo);
        if (!string.IsNullOrWhiteSpace(_shop.Address))  lines.Add(_shop.Address);
        if (!string.IsNullOrWhiteSpace(_shop.PublicUrl)) lines.Add("QR " + _shop.PublicUrl);
        // Missing fields are listed first; the known lines still follow so the user sees what is
        // there. With no lines, only the missing text shows.
        TxtCompanyDetail.Text = _shop.Complete
            ? string.Join('\n', lines)
            : "빠진 항목: " + _shop.MissingText + " — account.example/shop 에서 채우세요.\n" + string.Join('\n', lines);

        // The last-used name is already filled in by Load, so a returning worker
        // keeps it. A fresh machine has none yet; the shop's own name is then
        // the default.
        if (string.IsNullOrWhiteSpace(TxtOperator.Text) && !string.IsNullOrWhiteSpace(_shop.Name))
            TxtOperator.Text = _shop.Name;
    }

    /// <summary>
    /// Offer the inspectors the cloud knows about, by name. Editable, not a
    /// dropdown: a name not in the list is added the first time it is used.
    /// </summary>
    async Task FillInspectorsAsync()
    {
        // Never say "signed in" for what was not: without a saved login there
        // is no cloud to ask.
        if (Elvilin.SavedUsername == null) return;
        var fetched = await GetProfile();
        // A profile already carrying SavedAt is kept over the fetched one, so a newer local copy
        // is never overwritten by the cloud's.
        if (!_profile.SavedAt.HasValue) _profile = fetched;
        var names = _profile.Inspectors.Working.Select(i => i.Name).ToArray();
        // An empty roster leaves ItemsSource and the hint untouched, so the box stays a plain text
        // field.
        if (names.Length == 0) return;
        TxtOperator.ItemsSource = names;
        TxtOperatorHint.Text = "명부에서 고르거나 새 이름을 적으십시오. 명부는 설정 화면에서 관리합니다.";
        if (string.IsNullOrWhiteSpace(TxtOperator.Text))
        {
            var pref = _profile.Inspectors.Preferred;
            if (pref != null && pref.Length > 0) TxtOperator.Text = pref;
        }
    }

    internal async Task RecordUsedAsync(string name)
    {
        // A profile that was never saved is fetched first, so the recency
        // stamp lands on the cloud's copy rather than an empty one.
        _profile = _profile.SavedAt.HasValue ? _profile : await GetProfile();
        // Records are immutable here: the profile is replaced whole, with Used returning a new
        // inspector list stamped in UTC.
        _profile = _profile with { Inspectors = _profile.Inspectors.Used(name, DateTime.UtcNow) };
        await PutProfile(_profile);
    }

    /// <summary>Tests drive this, and the real call leaves the building.</summary>
    internal Func<Task<AccountProfile>> GetProfile;

    internal Func<AccountProfile, Task<bool>> PutProfile;

    void ShowSignedOut(string state)
    {
        PanelLogin.Visibility     = Visibility.Visible;
        TxtHintIds.Visibility     = Visibility.Visible;
        PanelSigned.Visibility    = Visibility.Collapsed;
        BtnSignIn.Visibility      = Visibility.Visible;
        BtnSignOut.Visibility     = Visibility.Collapsed;
        TxtState.Text             = state;
        RefreshGate();
    }

    void Busy(bool on)
    {
        // Only the sign-in and sign-out buttons are locked; Continue has its own guard.
        TxtBusy.Visibility   = on ? Visibility.Visible : Visibility.Collapsed;
        BtnSignIn.IsEnabled  = !on;
        BtnSignOut.IsEnabled = !on;
    }

    void Error(string? msg)
    {
        TxtError.Text       = msg ?? "";
        // Null and empty both hide the error line, so Error(null) clears it.
        TxtError.Visibility = string.IsNullOrEmpty(msg) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Checks access with the server and the operator name, then raises
    /// <see cref="Ready"/> with the context for this inspection.
    /// </summary>
    async void Continue()
    {
        // Open build: there is nothing to check and the company box would be a
        // lie, so the account is cleared and the anonymous context goes on.
        if (!FeatureGate.RequiresSignIn)
        {
            // Cleared so an earlier signed-in shop can never reach the anonymous context.
            _shop = ShopInfo.None;
            Ready?.Invoke(InspectionContext.Anonymous);
            return;
        }
        if (_checking) return;
        _checking = true;
        BtnContinue.IsEnabled = false;
        var prevLabel = BtnContinue.Content;
        BtnContinue.Content   = "계정 확인 중…";
        Elvilin.AccessAnswer a;
        // A fresh Elvilin instance makes this call, not _api; the finally restores the label
        // and re-enables the button even when the check throws.
        try { a = await new Elvilin().CheckAccessAsync(); }
        finally { BtnContinue.Content = prevLabel; BtnContinue.IsEnabled = true; _checking = false; }

        // The server's answer decides; the payment flag is not trusted here.
        var d = AccessGate.Decide(a);
        if (!d.Allowed)
        {
            // Focus goes to the login id, since the usual cure for a refusal is to sign in.
            Error(d.Why); TxtId.Focus(); return;
        }
        var beta = AccessGate.BetaNotice(a);
        if (beta != null) TxtGateHint.Text = beta;

        var warning = AccessGate.PublishWarning(a);
        if (warning != null)
        {
            // Declining returns without raising Ready; the button was already re-enabled above.
            var answer = MessageBox.Show(Window.GetWindow(this),
                warning + "\n\n그래도 검사를 시작하시겠습니까?",
                "성적서 발급 한도", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.Yes) return;
        }
        
        var op = (TxtOperator.Text ?? "").Trim();
        // The one name that is not optional: a certificate without a name is
        // the unattributable thing it was built to replace. Stay, and say why.
        //
        // Only where a certificate can be issued: with none there is nobody to
        // attribute to.
        if (FeatureGate.CanIssueCertificate && op.Length == 0)
        {
            Error("검사자 이름을 입력하세요. 성적서에 기록됩니다.");
            TxtOperator.Focus();
            return;
        }
        // Remembered even when empty in builds without certificates, so the next Load fills an
        // empty name.
        Elvilin.RememberOperator(op);
        // Fire-and-forget: Ready is raised without waiting for the profile write, so its failure
        // never holds up the inspection.
        if (Elvilin.SavedUsername != null) _ = RecordUsedAsync(op);

        Ready?.Invoke(new InspectionContext(op, _shop));
    }

    /// <summary>Enter advances only when unambiguous.</summary>
    public void OnKey(KeyEventArgs e)
    {
        if (e.Key != Key.Return) return;
        // Without this, Enter in the password box would both sign in and continue.
        if (TxtPw.IsKeyboardFocusWithin) return;   // the password box has its own Enter
        Continue();
        // Marked handled only after Continue starts; it returns at its first await, so this line
        // runs before the check finishes.
        e.Handled = true;
    }
}
