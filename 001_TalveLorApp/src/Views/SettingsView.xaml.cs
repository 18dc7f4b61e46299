/*
 * Lets the user edit this PC's inspection settings and the inspector roster, optionally backed by
 * a signed-in account. On load, the form is filled from the locally saved settings. If a username
 * is saved, the account profile is then fetched and its synced settings are overlaid. Roster edits
 * change only the in-memory `_profile` record. Save clamps and writes the form locally, raises
 * `Saved`, and starts an unawaited push of `_profile` when signed in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Report;
using Wpf = System.Windows.Controls;

namespace TalveLor.App.Views;

/// <summary>
/// 설정 — 이 PC 의 검사 환경을 정한다.
/// 시험 기록을 그려 둘 시간, 마치면 소리를 낼지, 사진이 어디에 쌓일지,
/// 기본으로 맡길 등급.
/// </summary>
public partial class SettingsView : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Raised when the back button is clicked. The view does nothing else on back, and any unsaved
    /// form edits stay only in the controls.
    /// </summary>
    public event Action? BackRequested;
    /// <summary>
    /// Raised after every Save with the clamped settings, even when writing them to disk failed.
    /// </summary>
    public event Action<AppSettings>? Saved;
    /// <summary>계정을 로그오프했다 — 닿지 않을 수 있는 채로 발행한다.</summary>
    public event Action? SignedOut;

    /// <summary>
    /// Client used for profile fetch, profile upload and logout.
    /// </summary>
    private readonly Elvilin _api = new();
    /// <summary>
    /// In-memory account profile: the roster shown on screen and the record that PushAsync uploads.
    /// It starts Empty and is replaced on pull, on each roster edit and on sign-out.
    /// </summary>
    private AccountProfile _profile = AccountProfile.Empty;

    public SettingsView()
    {
        InitializeComponent();
        // The grade list depends on FeatureGate.CanRunCertTiers. It must be set before any Fill
        // call, because Fill searches ItemsSource for the matching choice.
        CbGrade.ItemsSource = GradeCatalog.For(FeatureGate.CanRunCertTiers)
            .Select(x => new GradeChoice(x.Grade, x.Name))
            .ToArray();

        BtnBack.Click += (_, _) => BackRequested?.Invoke();
        BtnSave.Click += (_, _) => Save();
        BtnPick.Click += (_, _) => Pick();
        BtnPickReport.Click += (_, _) => PickReport();
        BtnOpenReports.Click += (_, _) => OpenReports();
        BtnOpenShots.Click += (_, _) => OpenShots();
        BtnSignOut.Click += async (_, _) => await SignOutAsync();
        BtnAddInspector.Click += (_, _) => AddInspector();
        TxtNewInspector.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { e.Handled = true; AddInspector(); }
        };

        // Local values are shown first, so the form is populated before the network round trip
        // finishes.
        Loaded += async (_, _) =>
        {
            Fill(AppSettings.Load());
            await PullAsync();
        };
    }

    /// <summary>계정에 저장된 값을 받는다. 안 닿으면 이 PC 에 적힌 값을 그대로 보인다.</summary>
    private async Task PullAsync()
    {
        // Without a saved username, no fetch happens and the roster is drawn from whatever
        // `_profile` currently holds.
        var who = Elvilin.SavedUsername;
        if (who is null)
        {
            TxtAccount.Text = "로그인하지 않았습니다.";
            BtnSignOut.IsEnabled = false;
            TxtSyncNote.Text = "로그인하시면 설정과 검사자 명부가 계정에 저장되어 다른 PC 에서도 그대로 따라옵니다.";
            ShowInspectors();
            return;
        }
        TxtAccount.Text = who + " 으로 로그인되어 있습니다.";
        BtnSignOut.IsEnabled = true;

        // The fetched profile replaces `_profile` whole. Settings are re-read from disk, not from
        // the form, so edits typed during the await are overwritten.
        var profile = await _api.ProfileGetAsync();
        _profile = profile;
        Fill(AppSettings.Load().WithSynced(_profile.Settings));
        ShowInspectors();
    }

    private void ShowInspectors()
    {
        // Inactive entries get the "(안 씀)" suffix and the Ink3 brush. The button caption flips
        // between retiring and restoring.
        var rows = _profile.Inspectors.List.Select(i =>
        {
            var last = i.LastUsedAt is { } t
                ? $" · 마지막 검사 {t.ToLocalTime():yyyy-MM-dd}"
                : " · 아직 검사한 적 없음";
            return new Row(
                i.Name,
                i.Active ? i.Name + last : i.Name + " (안 씀)" + last,
                i.Active ? "안 씀으로" : "다시 씀",
                (System.Windows.Media.Brush)FindResource(i.Active ? "Ink" : "Ink3"));
        })
            .ToArray();

        LstInspectors.ItemsSource = rows;
        TxtNoInspector.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AddInspector()
    {
        // Clean may reduce the input to nothing. An empty result keeps focus in the box and
        // changes nothing.
        var name = Inspectors.Clean(TxtNewInspector.Text);
        if (name.Length == 0) { TxtNewInspector.Focus(); return; }
        var before = _profile.Inspectors.List.Count;
        _profile = _profile with { Inspectors = _profile.Inspectors.Add(name) };

        // An unchanged count with the name absent means Add refused the entry, reported here as
        // the 200-person limit. An unchanged count with the name present is a duplicate; it is
        // accepted silently and the box is cleared.
        if (_profile.Inspectors.List.Count == before && !_profile.Inspectors.Has(name))
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                "명부에 가장 많이 담을 수 있는 인원(200명)을 넘었습니다. 안 쓰는 분을 정리해 주십시오.", EditionBrand.Name,
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        TxtNewInspector.Text = "";
        ShowInspectors();
    }

    private void Inspector_Toggle(object sender, RoutedEventArgs e)
    {
        // The button's Tag must carry the inspector name as a string; any other sender is ignored.
        if (sender is not Wpf.Button { Tag: string whoName }) return;
        // If Has reports the name, it is retired; otherwise Add is called with it. The change
        // stays local until the next Save pushes `_profile`.
        _profile = _profile with
        {
            Inspectors = _profile.Inspectors.Has(whoName)
                ? _profile.Inspectors.Retire(whoName)
                : _profile.Inspectors.Add(whoName),
        };
        ShowInspectors();
    }

    private async Task SignOutAsync()
    {
        var ok = System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
            "로그오프하면 다시 로그인해야 검사할 수 있습니다.\n이 PC 에 남아 있는 검사자 명부 사본도 지워집니다 (계정에는 그대로 남아 있어 다시 로그인하시면 돌아옵니다).\n\n로그오프할까요?",
            "로그오프",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        // The default button is No, so only an explicit Yes proceeds.
        if (ok != MessageBoxResult.Yes) return;

        // Disabling the button before the await stops a second click from starting another logout.
        BtnSignOut.IsEnabled = false;
        TxtAccount.Text = "로그오프하는 중…";
        await _api.LogoutAsync();
        // The roster is cleared in memory after logout; SignedOut is raised last, after the screen
        // is updated.
        _profile = AccountProfile.Empty;
        ShowInspectors();
        TxtAccount.Text = "로그오프했습니다.";
        SignedOut?.Invoke();
    }

    private void Fill(AppSettings c)
    {
        TxtDir.Text = c.ScreenshotDir;
        TxtReportDir.Text = c.ReportFolder;
        TxtMinutes.Text = c.ChartMinutes.ToString();
        TxtInterval.Text = c.SensorIntervalSec.ToString("0.#");
        ChkBeep.IsChecked = c.BeepOnFinish;
        ChkOpenReport.IsChecked = c.OpenReportWhenDone;
        ChkHideDead.IsChecked = c.HideDeadSensors;

        // An empty or unknown DefaultGrade falls back to Diag. A grade missing from the gated
        // catalog leaves the combo with no selection.
        var want = Enum.TryParse<CheckGrade>(c.DefaultGrade, out var g) ? g : CheckGrade.Diag;
        CbGrade.SelectedItem = ((System.Collections.IEnumerable)CbGrade.ItemsSource!)
            .Cast<GradeChoice>().FirstOrDefault(x => x.Grade == want);
    }

    /// 그림 폴더 아래 기본 폴더 — 만들 수 없으면 그림 폴더를 그대로 쓴다.
    private static string DefaultShotDir()
    {
        // This is a subfolder named after the edition under Pictures, created on demand.
        var pics = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            EditionBrand.Name);
        // If creation fails for IO or permission reasons, the bare Pictures folder is returned
        // instead.
        try { System.IO.Directory.CreateDirectory(pics); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Environment.GetFolderPath(Environment.SpecialFolder.MyPictures); }
        return pics;
    }

    /// <summary>
    /// A save dialog stands in for a folder picker. The placeholder file name is thrown away and
    /// only its directory is kept.
    /// </summary>
    private void Pick()
    {
        // 폴더를 고르는 것이다
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "화면 사진을 저장할 폴더에서 「저장」을 누르십시오",
            FileName = "이 폴더로 정합니다",
            Filter = "폴더|*.none",
            InitialDirectory = string.IsNullOrWhiteSpace(TxtDir.Text) ? DefaultShotDir() : TxtDir.Text,
        };
        if (dlg.ShowDialog() != true) return;
        // If the user cancels or the path has no directory part, the text box is left as it was.
        var dir = Path.GetDirectoryName(dlg.FileName);
        if (!string.IsNullOrWhiteSpace(dir)) TxtDir.Text = dir;
    }

    /// 성적서를 둘 폴더를 고른다.
    private void PickReport()
    {
        // Same folder-picking trick as Pick, starting from the desktop when the field is blank.
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "성적서를 저장할 폴더를 고르세요",
            FileName = "이 폴더로 정하기",
            Filter = "폴더|*.이폴더",
            InitialDirectory = string.IsNullOrWhiteSpace(TxtReportDir.Text)
                ? Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
                : TxtReportDir.Text,
        };
        if (dlg.ShowDialog() != true) return;
        var dir = Path.GetDirectoryName(dlg.FileName);
        if (!string.IsNullOrWhiteSpace(dir)) TxtReportDir.Text = dir;
    }

    private void OpenReports()
    {
        try
        {
            // The typed path goes through Delivery.RootFolder and is created before opening, so
            // the shell always gets an existing folder. Listed failures show a warning.
            var dir = Delivery.RootFolder(TxtReportDir.Text?.Trim());
            Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or ArgumentException)
        { System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this), "폴더를 열지 못했습니다 — " + ex.Message, EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private void OpenShots()
    {
        try
        {
            // 비운 칸은 정해진 곳으로 잡힌다 — 둔 곳과 같은 곳을 연다
            var dir = new AppSettings { ScreenshotDir = TxtDir.Text?.Trim() ?? "" }.ResolveScreenshotDir();
            // Explorer or IO failures are swallowed without a message.
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException)
        {
            // 폴더가 없으면 열리지 않는다
        }
    }

    private void Save()
    {
        var grade = CbGrade.SelectedItem as GradeChoice;
        // Worked examples: "75" becomes 60, "abc" becomes 5, an interval of "0.2" becomes 0.5, and
        // a blank interval becomes 1. The double parse uses the current culture.
        var minutes = int.TryParse(TxtMinutes.Text?.Trim(), out var m) ? Math.Clamp(m, 1, 60) : 5;
        var sec = double.TryParse(TxtInterval.Text?.Trim(), out var s) ? Math.Clamp(s, 0.5, 10) : 1;

        var c = new AppSettings
        {
            ReportFolder = TxtReportDir.Text?.Trim() ?? "",
            ScreenshotDir = TxtDir.Text?.Trim() ?? "",
            ChartMinutes = minutes,
            SensorIntervalSec = sec,
            BeepOnFinish = ChkBeep.IsChecked == true,
            OpenReportWhenDone = ChkOpenReport.IsChecked == true,
            HideDeadSensors = ChkHideDead.IsChecked == true,
            DefaultGrade = (grade?.Grade ?? CheckGrade.Diag).ToString(),
        };
        // Writing back shows the clamped values, so a typed 75 now reads 60.
        Fill(c);  // 정한 값으로 돌려 적는다

        var ok = c.Save();
        // The status reflects only the local write. PushAsync may amend it later.
        TxtSaved.Text = ok ? "저장했습니다." : "저장하지 못했습니다 — 폴더 권한을 확인하십시오.";
        TxtSaved.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Ok" : "Warn");
        Saved?.Invoke(c);

        // 계정에도 올린다 — 안 닿으면 이 PC 에만 남는다.
        _ = PushAsync(c);
    }

    private async Task PushAsync(AppSettings c)
    {
        // When not signed in, nothing is uploaded and the local status stands.
        if (Elvilin.SavedUsername is null) return;   // 로그인하지 않았으면 이 PC 에만 둔다
        _profile = _profile with { Settings = c.ToSynced() };
        var ok = await _api.ProfilePutAsync(_profile);
        // The message is downgraded only while it still reads the exact local-success text, so a
        // local failure message is never overwritten.
        if (!ok && TxtSaved.Text == "저장했습니다.")
        {
            TxtSaved.Text = "저장했습니다 — 이 PC 에만. (계정에는 다음 접속 때 올라갑니다)";
            TxtSaved.Foreground = (System.Windows.Media.Brush)FindResource("Warn");
        }
    }

    /// 검사자 명부의 한 줄 — 이름, 보일 글, 버튼 글자, 글자 색
    private sealed record Row(string Name, string Line, string ButtonText, System.Windows.Media.Brush Ink);

    /// 등급으로 보는 선택지 — ToString 이 이름이라 콤보가 글자로 보인다
    private sealed record GradeChoice(CheckGrade Grade, string Name)
    {
        /// <summary>
        /// The combo renders items by ToString, so the grade name is what appears.
        /// </summary>
        public override string ToString() => Name;
    }
}
