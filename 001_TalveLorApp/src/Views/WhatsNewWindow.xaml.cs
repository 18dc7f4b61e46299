/*
 * Shows what changed since a given version and, separately, offers an app update. Load fills the
 * list from Changelog.Since and returns false when nothing is new, so the caller can skip showing
 * the window. CheckForUpdateAsync shows the update panel only when a manifest comes back, and
 * keeps it in _pending. The update button then downloads that manifest's installer, starts the
 * install and shuts the app down. IsBusy lets the host hold off the install while other work runs.
 */
using System.Windows;
using System.Windows.Media;
using TalveLor.Core;
using TalveLor.Core.Update;

namespace TalveLor.App.Views;

public partial class WhatsNewWindow : Window
{
    public WhatsNewWindow()
    {
        InitializeComponent();
        BtnClose.Click += (_, _) => Close();
        BtnUpdate.Click += async (_, _) => await DownloadAndInstall();
    }

    /// <summary>Fill the window. <c>true</c> when there is something to show.</summary>
    public bool Load(string? lastSeen)
    {
        // A null lastSeen selects the first-run wording below instead of the since-last-version
        // wording.
        var sets = Changelog.Since(lastSeen);
        if (sets.Count == 0) return false;

        Title = EditionBrand.Name + " — 바뀐 점";
        TxtTitle.Text = lastSeen is null ? EditionBrand.Name + " 를 시작합니다" : "새 버전으로 바뀌었습니다";
        TxtSub.Text = lastSeen is null
            ? "이 프로그램이 무엇을 하는지 한 번 훑어보세요. 다음부터는 바뀐 점만 보여 드립니다."
            : "지난번 사용하신 " + lastSeen + " 이후 달라진 점입니다. 검사 결과가 달라 보일 수 있는 항목은 「바뀜」으로 표시했습니다.";
        TxtFoot.Text = "현재 버전 " + AppInfo.Version;

        ListSets.ItemsSource = sets.Select(s => new ChangeSetRow(
            s.Version, s.WhenText, s.Headline, s.Lines.Select(Row).ToList())).ToList();
        return true;
    }

    private ChangeRow Row(ChangeLine l)
    {
        // Any kind other than Added or Fixed falls to the "changed" label. bg and fg are resource
        // keys for FindResource, which throws if a key is missing.
        var (kind, bg, fg) = l.Kind switch
        {
            ChangeKind.Added => ("새로 생김", "OkSoft", "Ok"),
            ChangeKind.Fixed => ("고침", "AccentSoft", "AccentDim"),
            _ => ("바뀜", "WarnSoft", "Warn")
        };
        return new ChangeRow(kind, l.Text, (Brush)FindResource(bg), (Brush)FindResource(fg));
    }

    // ── 새 버전이 있는지 (따로 끼어들지 않음) ───────────────────────────
    private readonly UpdateService _updates = new();
    private UpdateManifest? _pending;
    private bool _downloading;

    public Func<bool>? IsBusy { get; set; }

    public async System.Threading.Tasks.Task CheckForUpdateAsync()
    {
        if (!FeatureGate.AutoUpdates) return;

        var check = await _updates.CheckAsync();
        if (!check.Available || check.Manifest is null) return;

        _pending = check.Manifest;
        // Example: 5,452,595 bytes / 1024 / 1024 = 5.2, shown as "약 5.2MB". A size of zero or less
        // leaves the size text out.
        var size = check.Manifest.SizeBytes > 0
            ? $" · 약 {check.Manifest.SizeBytes / 1024d / 1024d:0.#}MB" : "";
        TxtUpdate.Text = "새 버전 " + check.Manifest.Version + " 이 나왔습니다" + size;
        TxtUpdateSub.Text = check.Manifest.Notes.Length > 0
            ? string.Join(" · ", check.Manifest.Notes.Take(3))
            : "받아서 설치하면 프로그램이 다시 시작됩니다.";
        PanelUpdate.Visibility = Visibility.Visible;
    }

    private async System.Threading.Tasks.Task DownloadAndInstall()
    {
        // _downloading blocks repeat clicks during the awaits. Each failure path clears it and
        // re-enables the button so the user can retry.
        if (_pending is null || _downloading) return;
        if (IsBusy?.Invoke() == true)
        {
            TxtUpdateSub.Text = "검사가 끝난 뒤에 설치할 수 있습니다.";
            return;
        }
        _downloading = true;
        BtnUpdate.IsEnabled = false;
        BtnUpdate.Content = "받는 중…";
        BarDownload.Visibility = Visibility.Visible;

        var p = new Progress<double>(v => BarDownload.Value = v);
        var got = await _updates.DownloadAsync(_pending, UpdateService.DownloadFolder, p);
        BarDownload.Visibility = Visibility.Collapsed;
        if (!got.Ok)
        {
            TxtUpdateSub.Text = got.Why ?? "설치 파일을 받지 못했습니다";
            BtnUpdate.Content = "다시 시도";
            BtnUpdate.IsEnabled = true;
            _downloading = false;
            return;
        }

        // IsBusy is asked again here because a check may have started while the download ran.
        var (ok, why) = UpdateService.Install(got.Path!, IsBusy?.Invoke() == true);
        if (!ok)
        {
            TxtUpdateSub.Text = why ?? "설치를 시작하지 못했습니다";
            BtnUpdate.Content = "다시 시도";
            BtnUpdate.IsEnabled = true;
            _downloading = false;
            return;
        }

        TxtUpdateSub.Text = "설치를 시작합니다. TalveLor 를 닫습니다…";
        // The short delay lets the closing message render before the app shuts down.
        await System.Threading.Tasks.Task.Delay(1200);
        Application.Current.Shutdown();
    }
}
