using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Report;

namespace TalveLor.App.Views;

/// <summary>
/// 설정. 적용은 저장을 눌렀을 때뿐입니다.
/// 로그인하면 같은 설정과 검사자 명부를 계정에 같이 둡니다 — 다른 PC 에서 로그인해도 그대로 옵니다.
/// </summary>
public partial class SettingsView : UserControl
{
    public event Action? BackRequested;
    public event Action<AppSettings>? Saved;

    /// <summary>로그오프했다 — 이 화면의 명부는 비워졌다.</summary>
    public event Action? SignedOut;

    private readonly Elvilin _api = new();
    private AccountProfile _profile = AccountProfile.Empty;

    /// <summary>저장으로 굳힌 설정 칸들 — 이 칸들만이 「쓰겠다고 고른 것」이다.</summary>
    private AppSettings _baseline = new();

    /// <summary>저장은 실제로는 여기에 닿는다.</summary>
    internal Func<AppSettings, bool> Persist = c => c.Save();

    /// <summary>이 PC 에 저장되는 세션의 계정 — 로그인하지 않았으면 비어 있다.</summary>
    internal Func<string?> SignedInAs = () => Elvilin.SavedUsername;

    /// <summary>이 PC 에 따로 저장된 설정을 읽는다.</summary>
    internal Func<AppSettings> LoadLocal = AppSettings.Load;

    internal Func<Task<ReportTemplate?>> GetReportForm;
    internal Func<ReportTemplate, Task<ReportTemplate?>> PutReportForm;
    private bool _formTouched;
    private bool _fillingForm;
    private ReportTemplate? _pulledForm;

    internal const string FormNotFetchedText = "405 에서 지금 형식을 받지 못했습니다 — 「형식 저장」을 누르면 다시 받아 본 뒤 저장합니다.";
    internal const string FormNotSavedText = "405 에서 양식을 받지 못해 저장하지 않았습니다 — 405 에서 꾸민 로고·글꼴이 기본값으로 덮이지 않게 했습니다. 인터넷 연결을 확인해 주십시오.";
    internal const string DirtyText = "바꾼 것이 아직 저장되지 않았습니다.";

    private bool _filling;

    internal Func<AppSettings, Task> Push;
    internal Func<MessageBoxResult> AskUnsaved;
    internal Func<Task<AccountProfile?>> GetProfile;
    internal Func<AccountProfile, Task<bool>> PutProfile;
    private bool _profileReady;
    private AppSettings? _savedBeforePull;

    internal const string InspectorSavedText = "명부를 계정에 저장했습니다.";
    internal const string InspectorLocalText = "명부를 이 PC 에 저장했습니다 — 인터넷이 이어지면 계정에 올라갑니다.";
    internal const string InspectorNotFetchedText = "계정의 명부를 아직 받아 오지 못해 지금은 바꿀 수 없습니다 — 인터넷이 이어진 뒤 이 화면을 다시 여십시오.";

    public SettingsView()
    {
        InitializeComponent();
        CbGrade.ItemsSource = GradeCatalog.For(FeatureGate.CanRunCertTiers)
            .Select(x => new GradeChoice(x.Grade, x.Name)).ToArray();
        BtnBack.Click += (_, _) => GoBack();
        BtnSave.Click += (_, _) => Save();
        Push = PushAsync;
        GetProfile = () => _api.ProfileGetAsync();
        GetReportForm = () => _api.TemplateFetchAsync();
        PutReportForm = f => _api.SaveTemplateAsync(f);
        // 바꿨다는 것은 화면을 누른 순간에 갈린다 — 단추 값이 바뀌는 모든 경로(저장 직후 ShowForm 처럼
        // 일부러 세운 것 포함)는 _fillingForm 안에서만 지나간다
        foreach (var tb in new System.Windows.Controls.Primitives.ToggleButton[]
            { RbLayoutA4, RbLayoutClassic, ChkSummarySheet, RbThemeLucian, RbThemeClassic })
        {
            // Both Checked and Unchecked set the flag, because a radio pair raises one of each
            // when the choice switches.
            tb.Checked += (_, _) => { if (!_fillingForm) _formTouched = true; };
            tb.Unchecked += (_, _) => { if (!_fillingForm) _formTouched = true; };
        }
        PutProfile = p => _api.ProfilePutAsync(p);
        SetInspectorInput(false);
        AskUnsaved = () => MessageBox.Show(Window.GetWindow(this),
            "바꾼 설정이 아직 저장되지 않았습니다.\n\n" +
            "예 — 저장하고 나갑니다\n" +
            "아니요 — 바꾼 것을 버리고 나갑니다\n" +
            "취소 — 이 화면에 머뭅니다",
            "설정", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel);
        TxtDir.TextChanged += (_, _) => UpdateDirty();
        TxtReportDir.TextChanged += (_, _) => UpdateDirty();
        TxtMinutes.TextChanged += (_, _) => UpdateDirty();
        TxtInterval.TextChanged += (_, _) => UpdateDirty();
        ChkBeep.Checked += (_, _) => UpdateDirty();
        ChkBeep.Unchecked += (_, _) => UpdateDirty();
        ChkOpenReport.Checked += (_, _) => UpdateDirty();
        ChkOpenReport.Unchecked += (_, _) => UpdateDirty();
        ChkHideDead.Checked += (_, _) => UpdateDirty();
        ChkHideDead.Unchecked += (_, _) => UpdateDirty();
        CbGrade.SelectionChanged += (_, _) => UpdateDirty();
        BtnPick.Click += (_, _) => Pick();
        BtnPickReport.Click += (_, _) => PickReport();
        BtnOpenReports.Click += (_, _) => OpenReports();
        // 양식을 꾸미는 화면을 브라우저로 연다
        BtnReportForm.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo("https://account.example/luxauth/reportform") { UseShellExecute = true }); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        };
        BtnSaveReportForm.Click += async (_, _) => await SaveReportFormAsync();
        BtnOpenShots.Click += (_, _) => OpenShots();
        BtnSignOut.Click += async (_, _) => await SignOutAsync();
        BtnAddInspector.Click += (_, _) => AddInspector();
        TxtNewInspector.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            AddInspector();
        };
        // 창에 붙었을 때 받아 와서 그리고, 405 가 다른 답을 주면 그 자리에서 고쳐 보여 준다 —
        // 다른 PC 에서 바꾼 검사자 명부가 이 화면을 다시 열지 않고는 안 보이는 일이 없게 한다.
        Loaded += async (_, _) =>
        {
            // 이 PC 에 저장된 설정으로 먼저 채운 뒤 계정에서 받아 온다
            Fill(AppSettings.Load());
            await PullAsync();
        };
    }

    /// <summary>
    /// 계정에서 설정과 검사자 명부, 보고서 양식을 받아 온다.
    /// </summary>
    private async Task PullAsync()
    {
        var who = SignedInAs();
        if (who is null)
        {
            TxtAccount.Text = "로그인하지 않았습니다.";
            BtnSignOut.IsEnabled = false;
            TxtSyncNote.Text = "로그인하시면 설정과 검사자 명부가 계정에 저장되어 다른 PC 에서도 그대로 따라옵니다.";
            ShowInspectors();
            // Signed-out users have no account copy to protect, so pushes may proceed without
            // waiting for a pull.
            _profileReady = true;     // 로그인하지 않았으므로 고칠 일도 없다
            return;
        }
        TxtAccount.Text = $"{who} 으로 로그인되어 있습니다.";
        BtnSignOut.IsEnabled = true;
        // AfterPull takes the fetched profile, which may be null if the fetch failed. The report
        // form is pulled afterwards whatever that result was.
        AfterPull(await GetProfile());
        // 검사자 칸 옆의 보고서 양식과 짝 — 설정·명부가 닿든 안 닿든 405 에 꾸민 형식은 따로 당겨 온다
        await PullReportFormAsync();
    }

    /// <summary>405 에 별도로 꾸며 둔 ReportTemplate 양식을 당겨 온다.</summary>
    internal async Task PullReportFormAsync()
    {
        var tpl = await GetReportForm();
        if (tpl is null)
        {
            TxtReportFormState.Text = FormNotFetchedText;
            return;
        }
        _pulledForm = tpl;
        // 방금 받아 온 형식이 편집 중인 화면을 덮지 않는다 — 저장을 누르면 _pulledForm 위에 산출 설정을
        // 덧씌운다(SaveReportFormAsync)
        if (!_formTouched) ShowForm(tpl);
    }

    /// <summary>
    /// 방금 405 에서 받아 온 형식을 화면에 그린다.
    /// </summary>
    private void ShowForm(ReportTemplate tpl)
    {
        // Any Checked or Unchecked event raised while this flag is set is not counted as a user
        // edit.
        _fillingForm = true;
        try
        {
            RbLayoutA4.IsChecked = tpl.SafeLayout == "a4";
            RbLayoutClassic.IsChecked = tpl.SafeLayout != "a4";
            ChkSummarySheet.IsChecked = tpl.SummarySheetOn;
            ShowTheme(tpl);
        }
        finally { _fillingForm = false; }
    }

    private void ShowTheme(ReportTemplate tpl)
    {
        var lucian = tpl.SafeTheme == "lucian";
        RbThemeLucian.IsChecked = lucian;
        RbThemeClassic.IsChecked = !lucian;
    }

    /// <summary>
    /// 화면에서 꾸민 보고서 산출 설정을 모아 405 의 ReportTemplate 양식에 올린다.
    /// 405 에서 양식을 받아 오지 못하면 덮어쓰지 않는다 — 받아 온 적이 없는 양식을 그대로 올리면
    /// 405 에서 꾸민 로고·글꼴이 기본값으로 밀린다.
    /// </summary>
    internal async Task SaveReportFormAsync()
    {
        // A signed-out user cannot save a form. The message appears even when no form was ever
        // pulled.
        if (SignedInAs() is null) { TxtReportFormState.Text = "로그인하시면 형식을 저장할 수 있습니다."; return; }
        // The form pulled earlier is reused when there is one, so the layout, summary and theme
        // are written over the account's own form and its other fields are kept. With no copy at
        // all, nothing is uploaded.
        var tpl = _pulledForm ?? await GetReportForm();
        if (tpl is null)
        {
            TxtReportFormState.Text = FormNotSavedText;
            return;
        }
        _pulledForm = tpl;
        tpl.Layout = RbLayoutA4.IsChecked == true ? "a4" : "classic";
        tpl.SummarySheet = ChkSummarySheet.IsChecked == true;
        tpl.Theme = RbThemeLucian.IsChecked == true ? "lucian" : "classic";
        BtnSaveReportForm.IsEnabled = false;
        TxtReportFormState.Text = "저장하는 중입니다…";
        var got = await PutReportForm(tpl);
        BtnSaveReportForm.IsEnabled = true;
        if (got is null) { TxtReportFormState.Text = "저장하지 못했습니다. 인터넷 연결을 확인해 주십시오."; return; }
        // 405 가 돌려준 양식으로 화면을 다시 그린다
        _pulledForm = got;
        // ShowForm runs under _fillingForm, so redrawing the returned form does not set
        // _formTouched. The flag is cleared right after.
        ShowForm(got);
        _formTouched = false;
        TxtReportFormState.Text = "저장했습니다 — 405 계정에도 적용됐습니다. 다음 검사부터 이 형식으로 나옵니다.";
    }

    private void ShowInspectors()
    {
        var rows = _profile.Inspectors.List
            .Select(i =>
            {
                var last = i.LastUsedAt is { } d
                    ? $" · 마지막 검사 {d.ToLocalTime():yyyy-MM-dd}"
                    : " · 아직 검사한 적 없음";
                return new Row(i.Name,
                    i.Active ? i.Name + last : i.Name + " (안 씀)" + last,
                    i.Active ? "안 씀으로" : "다시 씀",
                    (Brush)FindResource(i.Active ? "Ink" : "Ink3"));
            })
            .ToArray();
        LstInspectors.ItemsSource = rows;
        TxtNoInspector.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddInspector()
    {
        // 아직 받아 오기 전에 적어 넣은 이름은 405 에 닿지 않으니, 다른 PC 에서 이미 적어 낸 명부를
        // 여기에서 통째로 바꾸는 일이 됩니다
        if (!_profileReady || SignedInAs() is null) return;
        var name = Inspectors.Clean(TxtNewInspector.Text);
        // A name that is empty after Inspectors.Clean is ignored, and focus returns to the input
        // box.
        if (name.Length == 0) { TxtNewInspector.Focus(); return; }
        int before = _profile.Inspectors.List.Count;
        _profile = _profile with { Inspectors = _profile.Inspectors.Add(name) };
        // 더 넣을 자리가 없는데 끝까지 넣은 것처럼 지워 버리면 적은 이름이 그대로 사라진다
        if (_profile.Inspectors.List.Count == before && !_profile.Inspectors.Has(name))
        {
            MessageBox.Show(Window.GetWindow(this), "명부에 가장 많이 담을 수 있는 인원(200명)을 " +
                            "넘었습니다. 안 쓰는 분을 정리해 주십시오.",
                EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TxtNewInspector.Text = "";
        ShowInspectors();
        // The save is not awaited. Its result only shows up later in TxtInspectorNote.
        _ = SaveInspectorsAsync();
    }

    private void Inspector_Toggle(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string name }) return;
        // Toggling retires a listed name and adds it back otherwise. The change is shown at once
        // and saved in the background.
        _profile = _profile with
        {
            Inspectors = _profile.Inspectors.Has(name)
                ? _profile.Inspectors.Retire(name)
                : _profile.Inspectors.Add(name),
        };
        ShowInspectors();
        _ = SaveInspectorsAsync();
    }

    private async Task SignOutAsync()
    {
        var r = MessageBox.Show(Window.GetWindow(this),
            "로그오프하면 다시 로그인해야 검사할 수 있습니다.\n" +
            "이 PC 에 남아 있는 검사자 명부 사본도 지워집니다 (계정에는 그대로 남아 있어 다시 로그인하시면 돌아옵니다).\n\n" +
            "로그오프할까요?",
            "로그오프", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (r != MessageBoxResult.Yes) return;
        BtnSignOut.IsEnabled = false;
        TxtAccount.Text = "로그오프하는 중…";
        await _api.LogoutAsync();
        // Only the copy on this screen is emptied. The account keeps the roster.
        _profile = AccountProfile.Empty;
        ShowInspectors();
        TxtAccount.Text = "로그오프했습니다.";
        SignedOut?.Invoke();
    }

    /// <summary>화면에 적힌 설정을 모아 〈작업 기본값〉 모양으로 돌려준다.</summary>
    internal AppSettings ReadForm()
    {
        var grade = CbGrade.SelectedItem as GradeChoice;
        // 차트 시간은 1~60분만 받습니다 — 0·음수로 저장하지 못해 검사가 장면을 하나도 남기지 않는 일을 막는다
        int min = int.TryParse(TxtMinutes.Text?.Trim(), out var m) ? Math.Clamp(m, 1, 60) : 5;
        double s = double.TryParse(TxtInterval.Text?.Trim(), out var v) ? Math.Clamp(v, 0.5, 10) : 1;
        return new AppSettings
        {
            ReportFolder = TxtReportDir.Text?.Trim() ?? "",
            ScreenshotDir = TxtDir.Text?.Trim() ?? "",
            ChartMinutes = min,
            SensorIntervalSec = s,
            BeepOnFinish = ChkBeep.IsChecked == true,
            OpenReportWhenDone = ChkOpenReport.IsChecked == true,
            HideDeadSensors = ChkHideDead.IsChecked == true,
            DefaultGrade = (grade?.Grade ?? CheckGrade.Basic).ToString(),
        };
    }

    /// <summary>화면에 적힌 값이 저장으로 굳힌 값과 다른가.</summary>
    internal bool IsDirty => !ReadForm().Equals(_baseline);

    internal void Fill(AppSettings c)
    {
        _filling = true;
        try
        {
            TxtDir.Text = c.ScreenshotDir;
            TxtReportDir.Text = c.ReportFolder;
            TxtMinutes.Text = c.ChartMinutes.ToString();
            TxtInterval.Text = c.SensorIntervalSec.ToString("0.#");
            ChkBeep.IsChecked = c.BeepOnFinish;
            ChkOpenReport.IsChecked = c.OpenReportWhenDone;
            ChkHideDead.IsChecked = c.HideDeadSensors;
            // An unparsable grade falls back to Basic. If that grade is not in the list offered,
            // the selection ends up empty.
            var want = Enum.TryParse<CheckGrade>(c.DefaultGrade, out var g) ? g : CheckGrade.Basic;
            CbGrade.SelectedItem = ((System.Collections.IEnumerable)CbGrade.ItemsSource)
                .Cast<GradeChoice>().FirstOrDefault(x => x.Grade == want);
        }
        finally { _filling = false; }
        // The baseline is read back from the screen, not taken from c, so it holds the same
        // clamped and formatted values that IsDirty compares.
        _baseline = ReadForm();
        UpdateDirty();
    }

    private void UpdateDirty()
    {
        // While Fill is writing the controls, the dirty check is skipped because the baseline is
        // still the old one.
        if (_filling) return;
        var dirty = IsDirty;
        BtnSave.IsEnabled = dirty;
        if (dirty)
        {
            TxtSaved.Text = DirtyText;
            TxtSaved.Foreground = (Brush)FindResource("Warn");
        }
        else if (TxtSaved.Text == DirtyText)
        {
            TxtSaved.Text = "";
        }
    }

    private void SetInspectorInput(bool on)
    {
        TxtNewInspector.IsEnabled = on;
        BtnAddInspector.IsEnabled = on;
    }

    private async Task SaveInspectorsAsync()
    {
        var ok = await PutProfile(_profile);
        TxtInspectorNote.Text = ok ? InspectorSavedText : InspectorLocalText;
        TxtInspectorNote.Foreground = (Brush)FindResource(ok ? "Ok" : "Warn");
        TxtInspectorNote.Visibility = Visibility.Visible;
    }

    /// <summary>계정에서 받아 온 프로필을 들인다. 받지 못했으면(null) 명부는 잠근 채로 둔다.</summary>
    internal void AfterPull(AccountProfile? got)
    {
        if (got is null)
        {
            TxtInspectorNote.Text = InspectorNotFetchedText;
            TxtInspectorNote.Foreground = (Brush)FindResource("Warn");
            TxtInspectorNote.Visibility = Visibility.Visible;
            return;
        }
        _profile = got;
        _profileReady = true;
        SetInspectorInput(true);
        ShowInspectors();
        ApplyPulled(LoadLocal().WithSynced(got.Settings));
        // A save made before the pull goes up now, over the pulled profile.
        if (_savedBeforePull is { } saved) { _savedBeforePull = null; _ = Push(saved); }
    }

    /// <summary>
    /// 계정에서 받아 온 설정을 화면에 그린다 — 이 PC 에서 고치던 중이면
    /// 받지 않았음을 알린다. 화면을 덮지는 않는다 — 고치던 값이 날아가지 않도록.
    /// </summary>
    internal void ApplyPulled(AppSettings pulled)
    {
        // A clean screen takes the pulled values and rebases on them. A dirty screen is left alone
        // so that edits in progress are not lost.
        if (!IsDirty) { Fill(pulled); return; }
        TxtSyncNote.Text = "계정의 설정을 받아 왔지만, 고치고 계신 값은 덮지 않았습니다 — 저장하면 지금 화면이 계정에 올라갑니다.";
    }

    /// <summary>바꾼 설정을 저장하지 않고 나가지 않도록 — 예는 저장하고 나가고, 아니요는 바꾼 것을 버립니다.</summary>
    internal void GoBack()
    {
        if (IsDirty)
        {
            var r = AskUnsaved();
            // Cancel, or a closed dialog (None), keeps the user on the screen.
            if (r == MessageBoxResult.Cancel || r == MessageBoxResult.None) return;
            // If the save still leaves the form dirty, the user stays here and nothing is lost.
            if (r == MessageBoxResult.Yes) { Save(); if (IsDirty) return; }
            else Fill(_baseline);
        }
        BackRequested?.Invoke();
    }

    private static string DefaultShotDir()
    {
        var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), EditionBrand.Name);
        // If the branded subfolder cannot be created, the dialog opens in the plain Pictures
        // folder instead.
        try { Directory.CreateDirectory(d); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
        return d;
    }

    private void Pick()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "화면 사진을 저장할 폴더에서 「저장」을 누르십시오",
            FileName = "이 폴더로 정합니다",
            Filter = "폴더|*.none",
            // 비워 두었으면 기본 사진 폴더에서 시작한다
            InitialDirectory = string.IsNullOrWhiteSpace(TxtDir.Text) ? DefaultShotDir() : TxtDir.Text,
        };
        // A save dialog stands in as a folder picker. Only the folder part of the chosen file name
        // is kept.
        if (dlg.ShowDialog() == true)
        {
            var folder = Path.GetDirectoryName(dlg.FileName);
            if (!string.IsNullOrWhiteSpace(folder)) TxtDir.Text = folder;
        }
    }

    private void PickReport()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "성적서를 저장할 폴더를 고르세요",
            FileName = "이 폴더로 정하기",
            Filter = "폴더|*.이폴더",
            InitialDirectory = string.IsNullOrWhiteSpace(TxtReportDir.Text)
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : TxtReportDir.Text,
        };
        if (dlg.ShowDialog() == true)
        {
            var folder = Path.GetDirectoryName(dlg.FileName);
            if (!string.IsNullOrWhiteSpace(folder)) TxtReportDir.Text = folder;
        }
    }

    private void OpenReports()
    {
        try
        {
            // 창에 적힌 대로의 길을 연다 — 저장 전에 비워 놓고 〈열기〉를 눌러도, 지금 성적서를 담는 바탕(사용자 폴더)으로 나온다
            var root = Delivery.RootFolder(TxtReportDir.Text?.Trim());
            // The folder is created first so that an empty or new path still opens in the shell.
            Directory.CreateDirectory(root);
            Process.Start(new ProcessStartInfo(root) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or ArgumentException)
        {
            MessageBox.Show(Window.GetWindow(this), "폴더를 열지 못했습니다 — " + e.Message, EditionBrand.Name,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenShots()
    {
        try
        {
            // 창에 적힌 대로 연다 — 저장 전에 비워 놓고 〈열기〉를 눌러도, 지금 바탕이 되는 폴더로 나온다
            var shots = new AppSettings { ScreenshotDir = TxtDir.Text?.Trim() ?? "" };
            Process.Start(new ProcessStartInfo(shots.ResolveScreenshotDir()) { UseShellExecute = true });
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException) { }
    }

    private void Save()
    {
        // The form is read before Fill, because Fill rewrites the text boxes with the tidied
        // values and the baseline becomes that tidied copy.
        var toSave = ReadForm();       // 굳히는 전에 화면대로 읽는다 — 굳힌 뒤에는 바뀌어 있다
        var before = _baseline;        // 굳힌 뒤 저장이 실패하면 되돌린다
        // Fill resets _baseline to the tidied values, so a failed Persist has to put the earlier
        // baseline back. Otherwise the screen would look saved when nothing was written.
        Fill(toSave);                  // 화면의 값을 다듬은 모양으로 바로잡는다
        var ok = Persist(toSave);
        if (!ok)
        {
            _baseline = before;
            BtnSave.IsEnabled = IsDirty;
        }
        TxtSaved.Text = ok ? "저장했습니다." : "저장하지 못했습니다 — 폴더 권한을 확인하십시오.";
        TxtSaved.Foreground = (Brush)FindResource(ok ? "Ok" : "Warn");
        // Saved and Push both fire even when Persist failed, so listeners and the account copy
        // receive values that this PC did not keep.
        Saved?.Invoke(toSave);
        _ = Push(toSave);
    }

    private async Task PushAsync(AppSettings c)
    {
        if (SignedInAs() is null) return;
        // 405 에서 받아 오기 전에는 계정의 값을 덮어쓰지 않도록, 저장한 값을 기억해 둔다
        if (!_profileReady) { _savedBeforePull = c; return; }
        _profile = _profile with { Settings = c.ToSynced() };
        // PUT 이 닿지 않으면 조용히 넘기지 않고 알려 줍니다 — 다른 PC 에는 닿지 않는다고
        if (!await PutProfile(_profile) && TxtSaved.Text == "저장했습니다.")
        {
            TxtSaved.Text = "저장했습니다 — 이 PC 에만. (계정에는 다음 접속 때 올라갑니다)";
            TxtSaved.Foreground = (Brush)FindResource("Warn");
        }
    }

    private sealed record GradeChoice(CheckGrade Grade, string Name)
    {
        public override string ToString() => Name;
    }

    private sealed record Row(string Name, string Line, string ButtonText, Brush Ink);
}
