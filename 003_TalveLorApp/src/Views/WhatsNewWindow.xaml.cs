using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using TalveLor.Core;
using TalveLor.Core.Update;

namespace TalveLor.App.Views;

/// What's new / first-run board. Changelog is bundled (instant, offline); an
/// update check runs in the background and, when a newer build exists, shows an
/// update card with a one-button install. Online auto-update
/// prompts only — nothing downloads or runs without the user's explicit click.
public partial class WhatsNewWindow : Window
{
    private readonly UpdateService _updates = new();
    private UpdateManifest? _pending;
    private bool _downloading;

    /// True while a fan/sensor session is running — install defers instead of killing it.
    public Func<bool>? IsBusy { get; set; }

    public WhatsNewWindow()
    {
        InitializeComponent();
        BtnClose.Click += (_, _) => Close();
        BtnUpdate.Click += async (_, _) => await DownloadAndInstall();
    }

    /// Fill the page for everything since <paramref name="lastSeen"/> (null → the
    /// latest set, i.e. a first launch gets the feature tour). Returns true when
    /// there is something to show — nothing new means the caller skips us.
    public bool Load(string? lastSeen)
    {
        var sets = Changelog.Since(lastSeen);
        // An empty set returns false before any text is filled in.
        if (sets.Count == 0) return false;

        Title = EditionBrand.Name + " — 바뀐 점";
        TxtTitle.Text = lastSeen == null
            ? EditionBrand.Name + " 를 시작합니다"
            : "새 버전으로 바뀌었습니다";
        TxtSub.Text = lastSeen == null
            ? "이 프로그램이 무엇을 하는지 한 번 훑어보세요. 다음부터는 바뀐 점만 보여 드립니다."
            : "지난번 사용하신 " + lastSeen + " 이후 달라진 점입니다. 검사 결과가 달라 보일 수 있는 항목은 「바뀜」으로 표시했습니다.";
        TxtFoot.Text = "현재 버전 " + AppVersion.Current;

        ListSets.ItemsSource = sets.Select(s => new ChangeSetRow(
            s.Version, s.WhenText, s.Headline,
            s.Lines.Select(Row).ToList())).ToList();
        return true;
    }

    private ChangeRow Row(ChangeLine l)
    {
        // Any kind other than New or Fix, including values added later, is shown with the "바뀜"
        // tag.
        var (tag, back, fore) = l.Kind switch
        {
            ChangeKind.New => ("새로 생김", "OkSoft", "Ok"),
            ChangeKind.Fix => ("고침", "AccentSoft", "AccentDim"),
            _              => ("바뀜", "WarnSoft", "Warn"),
        };
        // FindResource throws if a brush key is not defined in the resources in scope.
        return new ChangeRow(tag, l.Text, (Brush)FindResource(back), (Brush)FindResource(fore));
    }

    /// Background check; shows the update card only when the server has a newer build.
    public async Task CheckForUpdateAsync()
    {
        // With the gate off, the card never appears and _pending stays null, so the install button
        // does nothing.
        if (!FeatureGate.AutoUpdates) return;
        var res = await _updates.CheckAsync();
        if (!res.Available || res.Manifest == null) return;
        _pending = res.Manifest;
        // Size example: 52,428,800 bytes shows " · 약 50MB". A size of zero or less omits the size
        // text entirely.
        var size = res.Manifest.SizeBytes > 0 ? $" · 약 {res.Manifest.SizeBytes / 1024.0 / 1024.0:0.#}MB" : "";
        TxtUpdate.Text = "새 버전 " + res.Manifest.Version + " 이 나왔습니다" + size;
        if (InstallKind.IsPortable)
        {
            TxtUpdateSub.Text = "이 판은 압축을 푼 포터블입니다. downloads.example/talvelor/download/ 에서 새 포터블 압축을 받아 지금 폴더와 바꿔 주십시오. 설치 파일을 받으면 다른 곳에 깔려 이 폴더는 옛 판 그대로 남습니다.";
            BtnUpdate.Visibility = Visibility.Collapsed;   // downloading the setup would strand this copy
        }
        else
        {
            // At most three notes are joined onto one line.
            TxtUpdateSub.Text = res.Manifest.Notes.Length > 0
                ? string.Join(" · ", res.Manifest.Notes.Take(3))
                : "받아서 설치하면 프로그램이 다시 시작됩니다.";
        }
        PanelUpdate.Visibility = Visibility.Visible;
    }

    private async Task DownloadAndInstall()
    {
        // The _downloading flag stops a second click from starting another download while one is
        // still in flight; _pending stays null until a check has found a newer build.
        if (_pending == null || _downloading) return;
        // This first busy check runs before any bytes are fetched, so a running session never gets
        // a download it can't install yet.
        if (IsBusy?.Invoke() == true)
        {
            TxtUpdateSub.Text = "검사가 끝난 뒤에 설치할 수 있습니다.";
            return;
        }
        // Set before the first await, so a click landing during the download returns at the guard
        // above.
        _downloading = true;
        BtnUpdate.IsEnabled = false;
        BtnUpdate.Content = "받는 중…";
        BarDownload.Visibility = Visibility.Visible;

        // A Progress<T> created here posts its callbacks back to the UI thread, which lets the
        // handler set BarDownload.Value directly.
        var progress = new Progress<double>(p => BarDownload.Value = p);
        var dl = await _updates.DownloadAsync(_pending, UpdateService.DownloadFolder, progress);
        BarDownload.Visibility = Visibility.Collapsed;
        if (!dl.Ok)
        {
            TxtUpdateSub.Text = dl.Why ?? "설치 파일을 받지 못했습니다";
            BtnUpdate.Content = "다시 시도";
            BtnUpdate.IsEnabled = true;
            // Every failure path re-enables the button and clears the flag, so "다시 시도" can run the
            // whole sequence again.
            _downloading = false;
            return;
        }

        // Busy is asked again because a session may have started during the download; Install
        // receives that answer.
        var (ok, why) = UpdateService.Install(dl.Path!, IsBusy?.Invoke() == true);
        if (!ok)
        {
            TxtUpdateSub.Text = why ?? "설치를 시작하지 못했습니다";
            BtnUpdate.Content = "다시 시도";
            BtnUpdate.IsEnabled = true;
            _downloading = false;
            return;
        }
        // the installer restarts the app itself; getting out of the way lets it.
        TxtUpdateSub.Text = "설치를 시작합니다. " + EditionBrand.Name + " 를 닫습니다…";
        // The pause leaves the closing message on screen for a moment before the app exits and the
        // installer takes over.
        await Task.Delay(1200);
        Application.Current.Shutdown();
    }
}
