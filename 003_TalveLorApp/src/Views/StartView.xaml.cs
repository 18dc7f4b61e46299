using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Management;
using System.Collections.ObjectModel;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Engines;
using TalveLor.Core.Field;
using TalveLor.Core.Report;
using TalveLor.Core.Persistence;
using TalveLor.Core.Setup;
using TalveLor.Core.Thermal;
using GradeCore = TalveLor.Core.CheckGrade;

namespace TalveLor.App.Views;

public partial class StartView : UserControl
{
    // 견적 검색창이 이 글자 수부터 항목을 보여 주고, 한 번에 보여 주는 한계를 넘으면 좁히라고 안내합니다.
    private const int MinQuery = 2;
    private const int MaxShown = 60;

    // 센서 드라이버가 잡히기를 기다리는 횟수와 간격입니다.
    private const int SensorWaitTries = 20;
    private static readonly TimeSpan SensorWaitStep = TimeSpan.FromMilliseconds(500);

    public event Action<GradeCore>? StartRequested;

    private GradeCore _picked;
    private SystemSnapshot? _sys;
    private TimingBaseline? _timing;
    private bool _rivalIgnored;

    /// <summary>고른 그래픽 카드의 장치 번호. null 이면 검사가 골라 씁니다.</summary>
    public IReadOnlyList<int>? PickedGpus { get; private set; }

    /// <summary>고른 검사 항목의 번호. null 또는 전부 골라졌으면 검사가 모두 돌려요.</summary>
    public IReadOnlyList<string>? PickedStages { get; private set; }

    public bool DeepWrite { get; private set; }

    public bool SleepCycle { get; private set; }

    public event Action? SerialsRequested;
    public event Action? SignInRequested;
    public event Action? UpdateCheckRequested;
    public event Action? MonitorRequested;
    public event Action? CertRequested;
    public event Action? BenchRequested;
    public void RaiseCertRequested()
    {
        CertRequested?.Invoke();
    }
    public void RaiseBenchRequested() => BenchRequested?.Invoke();
    /// <summary>
    /// 조건을 다 적었는지 바로 알려 줍니다. 조건을 다 적어야 데이터로 쌓여 다른 PC 와 견줄 수 있어요.
    /// </summary>
    private void RefreshConditionHint()
    {
        var c = Conditions;
        if (c.Complete)
        {
            TxtCondHint.Text = "다른 PC 와 견줄 수 있습니다";
            TxtCondHint.Foreground = (Brush)FindResource("Ok");
        }
        else
        {
            // The missing field names are joined with " · ", for example "냉각 · 팬" followed by the
            // suffix.
            TxtCondHint.Text = string.Join(" · ", c.Missing) + " 를 적으면 데이터로 쌓입니다";
            TxtCondHint.Foreground = (Brush)FindResource("Warn");
        }
    }

    /// <summary>
    /// 주문서가 있으면 부품을 대조한다고, 없거나 읽지 못하면 대조하지 않는다고 알려 줍니다.
    /// </summary>
    private void RefreshOrderHint()
    {
        try
        {
            var spec = OrderSpec.Load(Path.Combine(Paths.DataRoot, "order.json"));
            // A null spec means no order file, which is different from a read failure caught
            // below. An empty order number still enables comparison, just without showing the
            // number.
            TxtOrder.Text = spec is null
                ? "주문서가 없어 부품 대조는 하지 않습니다 (주문서를 넣으면 주문과 다른 부품이 꽂혔는지 함께 봅니다)"
                : spec.OrderNo.Length > 0 ? $"주문서 {spec.OrderNo} 와 부품을 대조합니다" : "주문서와 부품을 대조합니다";
            TxtOrder.Foreground = (Brush)FindResource(spec is null ? "Ink3" : "AccentDim");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TxtOrder.Text = "주문서를 읽지 못해 부품 대조는 하지 않습니다";
            TxtOrder.Foreground = (Brush)FindResource("Ink3");
        }
    }
    public void ShowDeathNotice(DeathNotice notice)
    {
        TxtDeathTitle.Text = notice.Title;
        TxtDeathDetail.Text = notice.Detail;
        TxtDeathAdvice.Text = notice.Advice;
        PanelDeathNotice.Visibility = Visibility.Visible;
    }
    public void ShowUpdateAvailable(string version)
    {
        BtnUpdate.Content = $"새 버전 {version} 받기";
        BtnUpdate.Visibility = Visibility.Visible;
        DotUpdate.Visibility = Visibility.Visible;
    }

    /// <summary>지금 입력한 조건. 칸을 비워도 항상 적힙니다.</summary>
    public TestConditions Conditions => new(
        TestConditions.ParseAmbient(TxtAmbient.Text),
        TxtCooler.Text ?? "",
        TxtPaste.Text ?? "",
        ParseFans(TxtFans.Text));

    /// <summary>팬 개수를 읽습니다. 비었거나 숫자가 아니거나 음수면 null, 20 을 넘으면 20 으로 자릅니다.</summary>
    internal static int? ParseFans(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) return null;
        if (!int.TryParse(s, out var n)) return null;
        // A negative count gives null rather than zero, and anything above 20 is clamped to 20, so
        // "35" is read as 20. The cap is taken from SensorWaitTries, so changing the sensor wait
        // count also changes this limit.
        return n < 0 ? null : Math.Min(n, SensorWaitTries);
    }

    /// <summary>
    /// 빈 칸일 때 목록을 내리지 않고, 적기 시작하면 맞는 것만 좁혀서 내립니다. 목록이 생겼다
    /// 사라졌다 해서 조건을 적기 싫어지는 일이 없도록요.
    /// </summary>
    private static void WireSearchBox(ComboBox box, IReadOnlyList<string> all, TextBlock? hint = null)
    {
        box.ItemsSource = all;
        var busy = false;

        box.Loaded += (_, _) =>
        {
            // 편집 칸은 템플릿 안에 있어, Loaded 전에는 아직 찾을 수 없습니다.
            if (box.Template.FindName("PART_EditableTextBox", box) is not TextBox edit) return;

            edit.TextChanged += (_, _) =>
            {
                // 아래에서 칸의 글을 도로 써 넣으니, 이 이벤트가 그걸 또 받아 목록을
                // 새로 내리느라 글이 사라지던 일을 막습니다.
                if (busy) return;
                // The flag is set before the text is written back below. Rewriting edit.Text
                // raises TextChanged again, and that nested call has to return at once.
                busy = true;
                try
                {
                    var text = edit.Text;   // 적은 글 그대로
                    var caret = edit.CaretIndex;
                    var query = text.Trim();

                    if (query.Length < MinQuery)
                    {
                        // 짧은 글에는 목록을 닫고 전체 목록으로 되돌립니다. ItemsSource 를 바꾸면
                        // 칸의 글이 지워지니, 적은 글과 커서를 도로 넣습니다.
                        box.IsDropDownOpen = false;
                        // Reset ItemsSource only when a filtered list is showing. Assigning a new
                        // source clears the edit text, which is why the typed text and caret are
                        // put back afterwards.
                        if (!ReferenceEquals(box.ItemsSource, all))
                        {
                            box.ItemsSource = all;
                            edit.Text = text;
                            // The caret is clamped because the restored text could be shorter than
                            // the old caret position.
                            edit.CaretIndex = Math.Min(caret, edit.Text.Length);
                        }
                        if (hint is not null) hint.Visibility = Visibility.Collapsed;
                        return;
                    }

                    var hits = PartCatalog.Search(all, query);
                    // With 75 hits and MaxShown at 60, only the first 60 are listed and the hint
                    // reads "75 of 60".
                    var cut = hits.Count > MaxShown;
                    box.ItemsSource = cut ? hits.Take(MaxShown).ToList() : hits;
                    // The drop-down stays closed when nothing matches, so an empty list never pops
                    // open.
                    box.IsDropDownOpen = hits.Count > 0;
                    // Setting ItemsSource above cleared the typed text. Writing it back keeps what
                    // the operator typed rather than a matched item.
                    edit.Text = text;
                    edit.CaretIndex = Math.Min(caret, edit.Text.Length);
                    if (hint is not null)
                    {
                        hint.Text = cut ? $"맞는 것 {hits.Count}개 중 {MaxShown}개만 보입니다 — 더 치면 좁혀집니다" : "";
                        hint.Visibility = cut ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                finally { busy = false; }
            };
        };
    }
    /// <summary>
    /// 등급별 예상 시간을 이 PC 에서 잰 값으로 적습니다.
    /// 잰 적이 없으면 「약」을 붙여 적습니다.
    /// </summary>
    private void RefreshEstimates()
    {
        // 측정 기록은 한 번만 읽어 둡니다.
        _timing ??= TimingBaseline.Load(Paths.DataRoot);

        // 예상 시간은 등급의 항목만 셉니다.
        foreach (var c in _grades)
        {
            // Before the system scan finishes, _sys is null, so each estimate is built from
            // unknown machine facts. LoadSystemAsync calls this method again once the scan
            // completes.
            var plan = GradeProfile.For(c.Grade).EstimateOn(
                g => _sys is null ? MachineFacts.Unknown(g) : MachineFacts.Probe(g, _sys),
                _timing);
            // The "about" prefix is added only when no part of the plan was measured on this PC.
            c.Minutes = (plan.AnyMeasured ? "" : "약 ") + RunTimePlan.Human(plan.Total);
        }
        // Re-selecting refreshes the start hint, which shows the picked card's minutes and would
        // otherwise keep the old text.
        Select(_picked);
    }

    public FinishActions Finish { get; private set; } = FinishActions.Default;

    /// <summary>검사할 그래픽 카드를 고르는 목록입니다.</summary>
    private readonly ObservableCollection<GpuPick> _gpuPicks = new();

    /// <summary>고를 수 있는 검사 항목들입니다.</summary>
    private readonly ObservableCollection<StagePick> _stagePicks = new();

    /// <summary>
    /// 닫은 사건 통지를 저장소에서 지웁니다.
    /// </summary>
    internal Action ClearDeathNotice = () => DeathNotice.Clear(Paths.Runs);
    private readonly AppSettings _settings = AppSettings.Load();

    private readonly List<GradeCard> _grades = GradeCatalog.For(FeatureGate.CanRunCertTiers).Select(x => new GradeCard
    {
        Grade = x.Grade,
        Name = x.Name,
        Builds = x.Builds,
        AddItems = x.Adds,
        Note = x.Note,
    }).ToList();

    public StartView()
    {
        InitializeComponent();
        TxtVersion.Text = "v0.1.2608377";

        // 설정의 기본 등급을 고릅니다. 없거나 목록에 없는 등급이면 정밀 → 첫 등급 순으로 정합니다.
        var wanted = Enum.TryParse(_settings.DefaultGrade, out GradeCore parsed) ? parsed : GradeCore.Precision;
        // The grade falls back in this order: the setting, then Precision, then the first card,
        // then Basic when the list is empty. _picked therefore always names a listed grade
        // whenever any grade exists.
        _picked = _grades.Any(g => g.Grade == wanted) ? wanted
                : _grades.Any(g => g.Grade == GradeCore.Precision) ? GradeCore.Precision
                : (_grades.Count > 0 ? _grades[0].Grade : GradeCore.Basic);
        ListGrades.ItemsSource = _grades;

        // 인증 등급을 돌릴 수 없는 판에서는 안정성·인증 단추를 숨깁니다
        bool advanced = FeatureGate.CanRunCertTiers;
        BtnStability.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;
        BtnCert.Visibility = advanced ? Visibility.Visible : Visibility.Collapsed;

        // 판마다 다른 문구를 채웁니다
        TxtRailMain.Text = EditionBrand.RailMain;
        TxtNowTitle.Text = EditionBrand.NowDoingTitle;
        TxtNowDoing.Text = EditionBrand.NowDoing;
        TxtNowDoing2.Text = EditionBrand.NowDoingSub;
        TxtH1.Text = EditionBrand.StartHeading;
        TxtCondWhy.Text = EditionBrand.CondWhy;

        // 성적서를 낼 수 있는 판에서만 일련번호·폴더 단추와 보고서 칸을 보입니다
        bool cert = FeatureGate.CanIssueCertificate;
        BtnSerials.Visibility = cert ? Visibility.Visible : Visibility.Collapsed;
        BtnFolder.Visibility = cert ? Visibility.Visible : Visibility.Collapsed;

        bool signed = FeatureGate.RequiresSignIn;
        TxtWho.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        TxtShop.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;
        BtnSignIn.Visibility = signed ? Visibility.Visible : Visibility.Collapsed;

        // 고를 등급이 둘 이상일 때만 등급 줄을 보입니다
        SecGrade.Visibility = _grades.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        TxtStageWhy.Text = EditionBrand.StagePickWhy;
        TxtDontTouch.Text = EditionBrand.DontTouchWhy;
        ChkUninstall.Content = EditionBrand.UninstallLabel;

        foreach (var c in new[] { ChkHtml, ChkPdf, ChkSummary, ChkSummaryGames, ChkSummaryPro })
            c.Visibility = cert ? Visibility.Visible : Visibility.Collapsed;
        TxtSummaryCount.Visibility = cert ? Visibility.Visible : Visibility.Collapsed;

        bool deep = FeatureGate.CanRunLongLoad;
        ChkDeepWrite.Visibility = deep ? Visibility.Visible : Visibility.Collapsed;
        TxtDeepHint.Visibility = deep ? Visibility.Visible : Visibility.Collapsed;

        ListGpuPick.ItemsSource = _gpuPicks;
        LoadGpuPicks();

        ListStagePick.ItemsSource = _stagePicks;
        LoadStagePicks();

        RefreshEstimates();
        RefreshConditionHint();
        RefreshOrderHint();

        BtnStart.Click += (_, _) =>
        {
            // Begin runs only after the operator confirms with OK. Cancel or closing the box
            // leaves everything unchanged.
            if (Confirm()) { StopLiveGlance(); Begin(); }
        };
        BtnMonitor.Click += (_, _) => { StopLiveGlance(); MonitorRequested?.Invoke(); };
        BtnStability.Click += (_, _) => { StopLiveGlance(); StabilityRequested?.Invoke(); };
        BtnCert.Click += (_, _) => { StopLiveGlance(); CertRequested?.Invoke(); };
        BtnBench.Click += (_, _) => { StopLiveGlance(); BenchRequested?.Invoke(); };
        BtnStutter.Click += (_, _) => { StopLiveGlance(); StutterRequested?.Invoke(); };
        BtnSensors.Click += (_, _) => { StopLiveGlance(); SensorsRequested?.Invoke(); };
        BtnSettings.Click += (_, _) => { StopLiveGlance(); SettingsRequested?.Invoke(); };

        // 어느 칸을 바꾸든 결과가 바로 적힙니다
        foreach (var c in new System.Windows.Controls.Primitives.ToggleButton[]
        { ChkPdf, ChkUninstall, RadPowerNone, RadReboot, RadShutdown, ChkSummary, ChkSummaryGames, ChkSummaryPro })
        {
            c.Checked += (_, _) => RefreshFinishHint();
            c.Unchecked += (_, _) => RefreshFinishHint();
        }
        RefreshFinishHint();

        BtnRecheck.Click += (_, _) =>
        {
            // A recheck clears the "proceed anyway" choice, so a monitor program that is still
            // running blocks the start again until the operator confirms once more.
            _rivalIgnored = false;          // 다시 확인하면 「그래도 진행」 선택도 풀립니다.
            RefreshPrerequisites();
        };
        BtnInstallSensor.Click += (_, _) => InstallSensorDriver();
        BtnIgnoreRival.Click += (_, _) => IgnoreRivalMonitors();
        BtnDeathNoticeClose.Click += (_, _) =>
        {
            PanelDeathNotice.Visibility = Visibility.Collapsed;
            ClearDeathNotice();
        };
        BtnFolder.Click += (_, _) => OpenRunsFolder();
        BtnSerials.Click += (_, _) => SerialsRequested?.Invoke();
        BtnSignIn.Click += (_, _) => SignInRequested?.Invoke();
        BtnWhatsNew.Click += (_, _) => UpdateCheckRequested?.Invoke();
        // 자동 새 버전 확인이 알린 뒤에는 같은 길이 이 단추로 바뀝니다 — 같은 곳으로 갑니다
        BtnUpdate.Click += (_, _) => UpdateCheckRequested?.Invoke();

        // 조건을 적는 순간 그 자리에서 알려 줍니다 — 검사를 마친 뒤가 아니라요.
        TxtAmbient.TextChanged += (_, _) => RefreshConditionHint();
        // TxtCooler and TxtPaste are ComboBoxes, which have no TextChanged event of their own. The
        // bubbling TextBoxBase event from the inner edit box is caught here instead.
        TxtCooler.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => RefreshConditionHint()));
        TxtPaste.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => RefreshConditionHint()));

        WireSearchBox(TxtCooler, PartCatalog.Coolers, HintCooler);
        WireSearchBox(TxtPaste, PartCatalog.ThermalPastes, HintPaste);

        Loaded += (_, _) =>
        {
            BtnStart.Focus();                   // Enter 로 시작
            // This is async void. Scan failures other than ManagementException or IOException are
            // not caught inside it.
            LoadSystemAsync();                  // 파일 찾기·WMI 가 UI 스레드를 막지 않도록
            // This runs on each Loaded, so returning to this view re-checks prerequisites and
            // re-enables or disables Start.
            RefreshPrerequisites();
        };
        Unloaded += (_, _) => StopLiveGlance(); // 창을 옮겨 다닐 때 온도를 계속 받지 않음
    }

    private void Begin()
    {
        // 지금 칸에 적힌 대로 적습니다
        Finish = ReadFinish();

        // An empty list means no graphics card is ticked. It stays a list rather than null, unlike
        // PickedStages.
        PickedGpus = _gpuPicks.Where(g => g.Picked).Select(g => g.Index).ToList();
        var stages = _stagePicks.Where(x => x.Picked).Select(x => x.Id).ToList();

        // 다 골라져 있으면 「고르지 않음」과 같습니다 — 쓸데없이 목록을 남기지 않아요.
        PickedStages = stages.Count == _stagePicks.Count ? null : stages;
        DeepWrite = ChkDeepWrite.IsChecked == true;
        SleepCycle = ChkSleepCycle.IsChecked == true;
        StartRequested?.Invoke(_picked);
    }

    public void OnKey(KeyEventArgs e) { }

    /// <summary>시작 전에 등급과 예상 시간, 최대 부하가 걸린다는 것을 알리고 확인을 받습니다.</summary>
    private bool Confirm()
    {
        var card = _grades.FirstOrDefault(g => g.Grade == _picked);
        // When no card matches or its minutes are blank, the ETA line is left out of the message.
        var etaStart = string.IsNullOrWhiteSpace(card?.Minutes) ? "" : "\n예상 시간 : " + card.Minutes;
        var msg = $"{(card == null ? "검사" : card.Name + " 검사")} 를 시작합니다.{etaStart}\n\n" +
            "시작하면 이 PC 에 최대 부하가 걸립니다. " + EditionBrand.StopMidway +
            "\n\n시작할까요?";
        var dw = Window.GetWindow(this);
        // Cancel is the default result, so pressing Enter or closing the box does not start a
        // full-load run.
        return (dw == null
            ? System.Windows.MessageBox.Show(msg, EditionBrand.Name,
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel)
            : System.Windows.MessageBox.Show(dw, msg, EditionBrand.Name,
                MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel))
            == MessageBoxResult.OK;
    }

    private void GradeCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement f && f.Tag is GradeCore g) Select(g);
    }

    private void LoadStagePicks()
    {
        _stagePicks.Clear();
        foreach (var s in CheckStages.Selectable)
            _stagePicks.Add(new StagePick { Id = s.Id, Name = s.Name, Why = s.Why });
        TxtStageHint.Text = $"{_stagePicks.Count}개 중 고르기";
    }

    private void LoadGpuPicks()
    {
        _gpuPicks.Clear();
        IReadOnlyList<GpuAdapterInfo> list;
        // A failed adapter listing leaves the list empty, and the pick panel stays hidden.
        // Out-of-memory errors still propagate.
        try { list = GpuAdapters.List(); } catch (Exception ex) when (ex is not OutOfMemoryException) { list = Array.Empty<GpuAdapterInfo>(); }

        foreach (var g in list)
            _gpuPicks.Add(new GpuPick { Index = g.Index, Name = g.Name, Detail = g.Describe() });

        // The picker is shown only when there are two or more adapters. With one, nothing is
        // chosen, and Begin yields that single card if it is ticked.
        PanGpuPick.Visibility = _gpuPicks.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        var unplugged = list.Count(x => !x.HasOutput);
        TxtGpuHint.Text = unplugged > 0
            ? $"모니터가 안 물린 그래픽 {unplugged}개도 검사할 수 있습니다 — " + "화면 출력 없이 도는 검사라 그대로 됩니다."
            : "빼면 성적서에 「검사 대상에서 빼셨습니다」로 적힙니다.";
    }

    /// <summary>검사자와 검사업체를 보여 줍니다.</summary>
    public void ShowShop(InspectionContext ctx)
    {
        TxtWho.Text = "검사자 " + ctx.Operator;
        // An empty shop, a complete shop and a partially filled shop each get their own text. Only
        // a complete shop uses the muted colour; the other two use the warning colour.
        TxtShop.Text = ctx.Shop.IsEmpty
            ? "검사업체 미등록 — 성적서 업체란이 비어 나갑니다"
            : ctx.Shop.Complete ? ctx.Shop.Company
                : ctx.Shop.Company + " — " + ctx.Shop.MissingText + " 미등록";
        TxtShop.Foreground = (Brush)FindResource(ctx.Shop.Complete ? "Ink3" : "Warn");
    }

    // 칸에 적힌 것을 그대로 읽습니다 — 「이 등급은 이렇게 한다」를 따로 쓰지 않아요.
    private FinishActions ReadFinish() => new(
        HtmlReport: true,
        PdfReport: ChkPdf.IsChecked == true,
        Uninstall: ChkUninstall.IsChecked == true,
        Power: RadReboot.IsChecked == true ? FinishPower.Reboot
             : RadShutdown.IsChecked == true ? FinishPower.Shutdown
             : FinishPower.None,
        Summary: ChkSummary.IsChecked == true,
        SummaryGames: ChkSummaryGames.IsChecked == true,
        SummaryProApps: ChkSummaryPro.IsChecked == true);

    /// <summary>마무리 단계를 실제 실행 순서대로 보여 줍니다.</summary>
    private void RefreshFinishHint()
    {
        // Finish is refreshed on every toggle, so it always matches the boxes even if Begin is
        // never called.
        Finish = ReadFinish();

        var summaryOn = ChkSummary.IsChecked == true;
        // Game and professional detail only apply to the summary, so they are greyed out and
        // disabled while the summary is off. Their ticks are still read into Finish.
        ChkSummaryGames.IsEnabled = summaryOn;
        ChkSummaryPro.IsEnabled = summaryOn;
        ChkSummaryGames.Opacity = ChkSummaryPro.Opacity = summaryOn ? 1 : 0.45;
        TxtSummaryCount.Text = ReadFinish().SummaryOptions().Describe();

        var f = ReadFinish();
        var order = string.Join(" → ", f.Order());
        var extra = "";
        if (f.Uninstall) extra += "  설치본에서만 지워집니다(휴대판은 폴더를 지우시면 됩니다).";
        if (f.WantsPower) extra += $"  온도가 검사 전 수준으로 내려올 때까지 최대 {Cooldown.MaxWait.TotalMinutes:0}분 기다립니다.";
        // Editions that cannot issue a certificate show their fixed flow text instead of the
        // computed order. The uninstall and power notes are appended in both cases.
        TxtFinishHint.Text = (FeatureGate.CanIssueCertificate ? order : EditionBrand.FinishFlow) + extra;
    }

    private void Select(GradeCore g)
    {
        _picked = g;
        foreach (var item in _grades) item.Selected = item.Grade == g;

        // 등급이 검사하는 항목과 아닌 항목을 한 틀로 보여 줍니다
        // 하지 않는 항목을 왜 안 하는지가 같은 자리에서 바로 읽혀요
        var profile = GradeProfile.For(g);
        var covered = profile.Covered();
        var not = profile.NotCovered();
        var c = _grades.FirstOrDefault(x => x.Grade == g);
        TxtStartHint.Text = $"{profile.DisplayName} 등급 · {c?.Minutes ?? "…"} · 검사 항목 {covered.Count}개";

        PanelCovered.Visibility = Visibility.Visible;
        ListCovered.ItemsSource = covered.Select(x => new CoveredRow(x.Item, x.Detail)).ToList();
        TxtCovCount.Text = $"{covered.Count}개";

        PanelNotCovered.Visibility = Visibility.Visible;
        ListNotCovered.ItemsSource = not.Select(x => new NotCoveredRow(x.Name, x.Reason, x.Course)).ToList();
        TxtNcCount.Text = not.Count == 0 ? "이 등급은 가능한 모든 항목을 확인합니다" : $"이 등급에서 하지 않는 검사 {not.Count}개 보기";
        TxtNcNone.Visibility = not.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LoadSystemAsync()
    {
        try
        {
            // The scan runs off the UI thread. The assignment and event after the await return to
            // the UI thread, because this is started from Loaded.
            var s = await Task.Run(SystemScanner.Scan);
            _sys = s;
            SystemScanned?.Invoke(s);
            RefreshEstimates();         // 이 PC 에서 검사한 적이 있으면 그 시간으로 (주장이 아니라 측정)
        }
        catch (Exception ex) when (ex is ManagementException or IOException) { /* 시스템 정보 없이 시작 */ }
    }

    /// <summary>이 PC 의 부품 정보를 읽은 때 알립니다.</summary>
    public event Action<SystemSnapshot>? SystemScanned;

    /// <summary>
    /// 검사에 꼭 있어야 하는 것(센서 드라이버·관리자 권한)이 갖춰지지 않았거나 다른 감시 프로그램이
    /// 켜져 있으면 시작 단추를 내려 검사가 도중에 멈추지 않게 합니다. 나머지는 없어도 검사가 되니
    /// 단추는 그대로 두고 그 자리에서 알려 줍니다.
    /// </summary>
    private void RefreshPrerequisites()
    {
        // Only failed checks are kept. An empty result means every prerequisite passed.
        var items = Prerequisites.Check()
            .Where(p => p.Ok == false)
            .ToList();

        if (items.Count == 0)
        {
            PanelPrereq.Visibility = Visibility.Collapsed;
            BtnIgnoreRival.Visibility = Visibility.Collapsed;
            BtnStart.IsEnabled = true;
            SetReadyPill("시스템 준비 완료", "Ok", "OkSoft");

            StartLiveGlance();
            return;
        }

        ListPrereq.ItemsSource = items;
        PanelPrereq.Visibility = Visibility.Visible;

        // The blocking check matches on item names. Renaming a prerequisite's Name in
        // Prerequisites silently changes whether it blocks the start.
        var hardBlocked = items.Any(p => p.Name.Contains("PawnIO") || p.Name.Contains("관리자"));
        // The monitor-program check uses an ordinal prefix match, so the name must begin with
        // exactly this text.
        var rivalHardBlocked = items.Any(p => p.Name.StartsWith("다른 하드웨어 감시 프로그램", StringComparison.Ordinal));

        // 감시 프로그램은 스스로 끌 수 없어 게이트를 풀 수도 없으니, 진행 여부는 사용자 선택입니다.
        var blocked = hardBlocked || (rivalHardBlocked && !_rivalIgnored);

        BtnStart.IsEnabled = !blocked;
        // The "proceed anyway" button appears only when a monitor program is the sole blocker. It
        // would not help while a hard block remains.
        BtnIgnoreRival.Visibility = rivalHardBlocked && !hardBlocked && !_rivalIgnored
            ? Visibility.Visible : Visibility.Collapsed;

        TxtPrereqTitle.Text = hardBlocked
            ? "검사를 시작하기 전에 설치할 것이 있습니다"      // 진행할 수 없음
            : blocked
                ? "검사를 시작하기 전에 꺼야 할 프로그램이 있습니다"    // 진행할 수 없음
                : rivalHardBlocked
                    ? "그대로 진행하도록 하셨습니다 — 도중에 멈출 수 있습니다"    // 진행 가능(선택)
                    : "없어도 검사는 되지만, 일부 기능이 빠집니다";      // 진행 가능(비차단)

        // 번들된 설치 파일이 있을 때만 센서 드라이버 설치 단추를 보입니다.
        bool needsPawn = items.Any(p => p.Name.Contains("PawnIO"));
        // The install button is shown only when the driver is missing and a bundled setup file
        // exists. Otherwise the operator is left with Recheck only.
        BtnInstallSensor.Visibility = needsPawn && PawnIoInstaller.BundledSetupPath() is not null
            ? Visibility.Visible
            : Visibility.Collapsed;

        SetReadyPill(blocked ? "지금은 시작할 수 없습니다" : "일부 기능이 빠집니다",
                     blocked ? "Err" : "Warn",
                     blocked ? "ErrSoft" : "WarnSoft");

        // 센서 드라이버가 없으면 온도 눈금을 멈춥니다.
        if (needsPawn) StopLiveGlance(); else StartLiveGlance();
    }

    private void SetReadyPill(string text, string ink, string soft)
    {
        TxtReady.Text = text;
        TxtReady.Foreground = (Brush)FindResource(ink);
        PillDot.Background = (Brush)FindResource(ink);
        PillReady.Background = (Brush)FindResource(soft);
    }

    public event Action? StabilityRequested;
    public event Action? StutterRequested;
    public event Action? SensorsRequested;
    public event Action? SettingsRequested;

    /// <summary>
    /// 다른 길에서 검사를 열 때, 돌릴 검사 항목만 정해 둡니다.
    /// </summary>
    public void UseOnly(IReadOnlyList<string> stageIds, bool deepWrite = false)
    {
        // This copy overrides the ticked stages. A later Begin call overwrites it again from the
        // boxes.
        PickedStages = stageIds.ToList();
        PickedGpus = null;                  // 그래픽 카드 고르기는 비웁니다
        DeepWrite = deepWrite;
        // 마무리 설정은 시작 화면의 칸에 적힌 대로 읽어 둡니다.
        Finish = ReadFinish();
    }

    /// <summary>
    /// 시작 화면의 실시간 온도 표시를 켜고 끄는 자리입니다. 지금은 아무것도 하지 않습니다.
    /// </summary>
    private void StartLiveGlance() { }
    private void StopLiveGlance() { }

    /// <summary>
    /// 감시 프로그램을 켜 둔 채로 검사하는 것을 사용자의 선택으로 두며, 도중에 멈출 수 있다는 사실을
    /// 다시 확인한 뒤에만 진행합니다.
    /// </summary>
    private void IgnoreRivalMonitors()
    {
        var owner = Window.GetWindow(this);
        var ask = System.Windows.MessageBox.Show(owner,
            "감시 프로그램을 켜 둔 채로 검사하면, 온도 값이 갱신되지 않아\n" +
            "검사가 도중에 멈출 수 있습니다. 그때는 성적서가 나오지 않습니다.\n\n" +
            "그래도 진행하시겠습니까?",
            "그래도 진행", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
        // Anything other than OK, including closing the box, keeps the monitor block in place.
        if (ask != MessageBoxResult.OK) return;

        // This flag lasts until the next Recheck click, which clears it.
        _rivalIgnored = true;
        RefreshPrerequisites();
    }

    /// <summary>
    /// 센서 드라이버를 설치하고, 잡힐 때까지 기다렸다가 다시 확인합니다.
    /// 그동안 단추를 잠가 둡니다.
    /// </summary>
    private async void InstallSensorDriver()
    {
        // The button stays disabled for the whole install and wait, so a second click cannot start
        // a parallel install. The finally block always restores it.
        BtnInstallSensor.IsEnabled = false;
        var prev = BtnInstallSensor.Content;
        BtnInstallSensor.Content = "설치 중…";
        try
        {
            var report = await Task.Run(() => PawnIoInstaller.EnsureInstalled());

            // On success the normal recheck runs immediately, with no waiting loop.
            if (report.Outcome is PawnIoInstaller.Outcome.AlreadyInstalled or PawnIoInstaller.Outcome.Installed)
            {
                RefreshPrerequisites();
                return;
            }

            // 자동 설치가 안 되면, 믿을 수 있는 번들 설치 파일을 직접 돌려 봅니다.
            var (bundled, problem) = PawnIoInstaller.DefaultTrustedSetup();
            // The visible setup runs only when the trusted bundle resolved without a problem.
            // Either way, the code then waits for the driver.
            if (problem is null && bundled is not null)
            {
                // 설치기는 잠깐 창을 띄워 진행을 보여 줍니다.
                await Task.Run(() => PawnIoInstaller.RunSetupVisible(bundled));
            }

            // 드라이버가 잡히기까지 기다렸다가 실제 상태로 화면을 바꿉니다.
            var ready = await WaitForSensorDriverAsync();
            // The screen is refreshed from the real state even on timeout, so it never shows a
            // driver that is not detected.
            RefreshPrerequisites();
            if (!ready)
            {
                System.Windows.MessageBox.Show(Window.GetWindow(this),
                    "센서 드라이버가 아직 확인되지 않습니다.\n\n" +
                    "화면의 「다시 확인」 단추를 눌러 주십시오.\n" +
                    "안 되면 「센서 드라이버 설치」 단추를 눌러 주십시오.",
                    "센서 드라이버", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        finally
        {
            BtnInstallSensor.Content = prev;
            BtnInstallSensor.IsEnabled = true;
        }
    }

    /// <summary>
    /// 센서 드라이버가 잡히기까지 기다립니다. 0.5초씩 20번(10초)을 기다린 뒤
    /// 한 번 더 확인해 늦게 잡힌 경우까지 받습니다.
    /// </summary>
    private static async Task<bool> WaitForSensorDriverAsync()
    {
        // At 20 tries of 0.5 s, this waits about 10 s. A final check after the loop catches a
        // driver that appears during the last delay.
        for (var i = 0; i < SensorWaitTries; i++)
        {
            if (PawnIoInstaller.AlreadyInstalled()) return true;
            await Task.Delay(SensorWaitStep);
        }
        return PawnIoInstaller.AlreadyInstalled();
    }

    /// <summary>
    /// 검사 결과 폴더를 엽니다. 폴더가 아직 없으면 만듭니다.
    /// </summary>
    private static void OpenRunsFolder()
    {
        var runsDir = Paths.Runs;
        // The folder is created first so the shell does not fail on a path that does not exist
        // yet.
        Directory.CreateDirectory(runsDir);
        Open(runsDir);
    }

    internal static void Open(string path)
    {
        try
        {
            // UseShellExecute lets the shell open a folder or file path with its default handler.
            // Launch failures are swallowed, so a missing handler does nothing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { }
    }

    /// <summary>검사업체의 상표로 머리 부분을 칠하고, 제품 이름은 작게 적습니다.</summary>
    public void ApplyBranding(ShopInfo shop)
    {
        BrandPaint.Apply(BrandIcon, BrandMark, TxtBrandName, shop);
        if (TxtPowered is not null) TxtPowered.Text = "powered by " + EditionBrand.Name;
    }
}
