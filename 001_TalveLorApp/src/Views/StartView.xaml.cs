/*
 * Start screen for a check run. It builds the grade cards, GPU and stage pick lists and finish
 * options, and raises events so the host can start a check or open other screens. The constructor
 * fills the lists and computes first estimates. On Loaded it starts a background system scan and
 * checks prerequisites, and both feed back into the time estimates and whether the start button is
 * enabled. The picked grade is held in _picked. Begin copies the GPU, stage, deep-write and finish
 * choices into public properties just before raising StartRequested, so the host reads them inside
 * that handler.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using TalveLor.Core;
using TalveLor.Core.Account;
using TalveLor.Core.Persistence;
using TalveLor.Core.Report;
using TalveLor.Core.Setup;

namespace TalveLor.App.Views;

/// <summary>검사 시작 화면.</summary>
public partial class StartView : UserControl
{
    /// <summary>
    /// Search boxes keep the full catalog until the trimmed text has at least this many characters.
    /// </summary>
    private const int MinQuery = 2;
    /// <summary>
    /// A longer hit list is cut to this many entries, and the hint shows the full count.
    /// </summary>
    private const int MaxShown = 60;

    /// <summary>
    /// Set in the constructor before RefreshEstimates runs, because RefreshEstimates ends with
    /// Select(_picked).
    /// </summary>
    private CheckGrade       _picked;
    /// <summary>
    /// Null until LoadSystemAsync finishes; until then the estimates use MachineFacts.Unknown.
    /// </summary>
    private SystemSnapshot?  _sys;
    /// <summary>
    /// Loaded from the data folder on the first RefreshEstimates call and reused afterwards.
    /// </summary>
    private TimingBaseline?  _timing;
    /// <summary>
    /// Set only by IgnoreRivalMonitors and cleared by the recheck button. While set, another
    /// running monitor no longer blocks the start.
    /// </summary>
    private bool             _rivalIgnored;

    public IReadOnlyList<int>?    PickedGpus   { get; private set; }
    /// <summary>
    /// Null means every selectable stage is picked; a list means only those stage ids run.
    /// </summary>
    public IReadOnlyList<string>? PickedStages { get; private set; }
    public bool                   DeepWrite    { get; private set; }

    public event Action<CheckGrade>? StartRequested;
    public event Action? SerialsRequested;
    public event Action? SignInRequested;
    public event Action? UpdateCheckRequested;

    public event Action? MonitorRequested;
    public event Action? CertRequested;
    public event Action? BenchRequested;
    /// <summary>
    /// Shows both the update button and its dot; it labels the button with the given version.
    /// </summary>
    public void ShowUpdateAvailable(string version)
    {
        BtnUpdate.Content    = "새 버전 " + version + " 받기";
        BtnUpdate.Visibility = Visibility.Visible;
        DotUpdate.Visibility = Visibility.Visible;
    }

    /// <summary>검사 환경(주변 온도·쿨러·서멀·팬 수) 입력값.</summary>
    public TestConditions Conditions => new(
        TestConditions.ParseAmbient(TxtAmbient.Text),
        TxtCooler.Text ?? "",
        TxtPaste.Text ?? "",
        ParseFans(TxtFans.Text));

    /// <summary>
    /// Returns null for empty, non-numeric or negative text and caps larger counts at 20. For
    /// example, "25" gives 20, "-1" gives null and " 4 " gives 4.
    /// </summary>
    internal static int? ParseFans(string? text)
    {
        var s = (text ?? "").Trim();
        if (s.Length == 0) return null;
        if (!int.TryParse(s, out int n)) return null;
        if (n < 0) return null;
        return Math.Min(n, 20);
    }

    /// <summary>부품 목록 검색 상자 — 두 글자부터 좁혀 보여 줍니다.</summary>
    private static void WireSearchBox(ComboBox box, IReadOnlyList<string> all, TextBlock? hint = null)
    {
        // The full list is both the first item source and the reference that later keystrokes
        // compare against.
        box.ItemsSource = all;
        // Shared by the handler below so that text changes caused by swapping ItemsSource or
        // resetting Text do not run the filter again.
        bool busy = false;
        box.Loaded += (_, _) =>
        {
            // The inner text box exists only once the template is applied, which is why the hook
            // waits for Loaded.
            if (box.Template.FindName("PART_EditableTextBox", box) is not TextBox edit) return;
            edit.TextChanged += (_, _) =>
            {
                if (busy) return;
                busy = true;
                try
                {
                    string text  = edit.Text;
                    int    caret = edit.CaretIndex;
                    string query = text.Trim();
                    // A trimmed query under MinQuery restores the full list. Because "  a " trims
                    // to one character, it closes the drop-down instead of filtering.
                    if (query.Length < MinQuery)
                    {
                        box.IsDropDownOpen = false;
                        // Swapping ItemsSource can overwrite the editable text, so the typed text
                        // and caret are put back afterwards. The reference check skips this when
                        // the full list is already shown.
                        if (!ReferenceEquals(box.ItemsSource, all))
                        {
                            box.ItemsSource = all;
                            edit.Text       = text;
                            edit.CaretIndex = Math.Min(caret, edit.Text.Length);
                        }
                        if (hint is not null) hint.Visibility = Visibility.Collapsed;
                        return;
                    }

                    // For example, 75 hits for "no" would show the first 60, and the hint would
                    // report 75.
                    var  hits = PartCatalog.Search(all, query);
                    bool cut  = hits.Count > MaxShown;
                    box.ItemsSource    = cut ? hits.Take(MaxShown).ToList() : hits;
                    box.IsDropDownOpen = hits.Count > 0;
                    // Restored for the same reason as above. The caret is clamped in case the text
                    // became shorter.
                    edit.Text          = text;
                    edit.CaretIndex    = Math.Min(caret, edit.Text.Length);
                    if (hint is not null)
                    {
                        hint.Text       = cut ? $"맞는 것 {hits.Count}개 중 {MaxShown}개만 보입니다 — 더 치면 좁혀집니다" : "";
                        hint.Visibility = cut ? Visibility.Visible : Visibility.Collapsed;
                    }
                }
                finally
                {
                    busy = false;
                }
            };
        };
    }

    /// <summary>등급별 예상 시간을 다시 계산합니다.</summary>
    private void RefreshEstimates()
    {
        // Runs before the loop so every card uses the same baseline.
        _timing ??= TimingBaseline.Load(Paths.DataRoot);
        foreach (var card in _grades)
        {
            var profile = GradeProfile.For(card.Grade);
            // Uses MachineFacts.Unknown before the scan finishes and probes the scanned machine
            // once _sys is set.
            var facts   = _sys is null ? MachineFacts.Unknown(profile) : MachineFacts.Probe(profile, _sys);
            var plan    = profile.Estimate(facts, _timing, true, false);
            // Adds an "approximately" prefix when the plan has no measured timing.
            card.Minutes = (plan.AnyMeasured ? "" : "약 ") + RunTimePlan.Human(plan.Total);
        }
        // Reselects the current grade so the start hint picks up the new minutes.
        Select(_picked);
    }

    private void RefreshConditionHint()
    {
        // Conditions builds a new TestConditions from the text boxes on each read.
        var cond = Conditions;
        if (cond.Complete)
        {
            TxtCondHint.Text       = "다른 PC 와 견줄 수 있습니다";
            TxtCondHint.Foreground = (Brush)FindResource("Ok");
        }
        else
        {
            // Lists the missing fields joined by " · " and shows them in the warning colour.
            TxtCondHint.Text       = string.Join(" · ", cond.Missing) + " 를 적으면 데이터로 쌓입니다";
            TxtCondHint.Foreground = (Brush)FindResource("Warn");
        }
    }

    private readonly ObservableCollection<GpuPick>   _gpuPicks   = new();
    private readonly ObservableCollection<StagePick> _stagePicks = new();

    /// <summary>
    /// Built by the field initializer before the constructor body runs. The catalog depends on
    /// whether cert tiers are enabled, so there may be only one card.
    /// </summary>
    private readonly List<GradeCard> _grades = GradeCatalog.For(FeatureGate.CanRunCertTiers)
        .Select(x => new GradeCard { Grade = x.Grade, Name = x.Name, Adds = x.Adds })
        .ToList();

    /// <summary>
    /// Replaced by ReadFinish whenever a finish toggle changes, and again in Begin and UseOnly.
    /// </summary>
    public FinishActions Finish { get; private set; } = FinishActions.Default;

    /// <summary>주문서 대조 줄을 그립니다.</summary>
    private void RefreshOrderHint()
    {
        try
        {
            // Looks for order.json in the data folder. A null spec means no order sheet, and IO or
            // access errors fall to the catch below. Other exceptions are not caught here.
            var spec = OrderSpec.Load(Path.Combine(Paths.DataRoot, "order.json"));
            if (spec is null)
            {
                TxtOrder.Text       = "주문서가 없어 부품 대조는 하지 않습니다 (주문서를 넣으면 주문과 다른 부품이 꽂혔는지 함께 봅니다)";
                TxtOrder.Foreground = (Brush)FindResource("Ink3");
                return;
            }
            // Names the order number only when it is not empty.
            TxtOrder.Text       = spec.OrderNo.Length > 0 ? $"주문서 {spec.OrderNo} 와 부품을 대조합니다" : "주문서와 부품을 대조합니다";
            TxtOrder.Foreground = (Brush)FindResource("AccentDim");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            TxtOrder.Text       = "주문서를 읽지 못해 부품 대조는 하지 않습니다";
            TxtOrder.Foreground = (Brush)FindResource("Ink3");
        }
    }

    public StartView()
    {
        InitializeComponent();
        TxtVersion.Text = "v" + AppVersion.Version;
        // Falls back to CheckGrade.Entry if the catalog returned no grades.
        _picked = _grades.Count > 0 ? _grades[0].Grade : CheckGrade.Entry;
        ListGrades.ItemsSource = _grades;

        // The stability and certificate buttons follow the cert-tier gate. The serials, folder and
        // report options follow the separate certificate-issuing gate below.
        bool cert = Core.FeatureGate.CanRunCertTiers;
        BtnStability.Visibility = cert ? Visibility.Visible : Visibility.Collapsed;
        BtnCert.Visibility      = cert ? Visibility.Visible : Visibility.Collapsed;

        TxtRailMain.Text = EditionBrand.RailMain;
        TxtNowDoing.Text     = EditionBrand.NowDoing;
        TxtNowDoing2.Text    = EditionBrand.NowDoingSub;
        TxtH1.Text           = EditionBrand.StartHeading;
        TxtCondWhy.Text      = EditionBrand.CondWhy;

        // 시리얼 블록·증빙 폴더 버튼은 증명서를 발급하는 판에만 의미가 있습니다.
        bool cert2 = Core.FeatureGate.CanIssueCertificate;
        BtnSerials.Visibility = cert2 ? Visibility.Visible : Visibility.Collapsed;
        BtnFolder.Visibility  = cert2 ? Visibility.Visible : Visibility.Collapsed;
        bool shop = Core.FeatureGate.RequiresSignIn;
        TxtWho.Visibility     = shop ? Visibility.Visible : Visibility.Collapsed;
        TxtShop.Visibility    = shop ? Visibility.Visible : Visibility.Collapsed;
        BtnSignIn.Visibility  = shop ? Visibility.Visible : Visibility.Collapsed;

        // 등급이 하나뿐인 판은 고를 거리가 아닙니다.
        SecGrade.Visibility  = _grades.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        TxtStageWhy.Text  = EditionBrand.StagePickWhy;
        TxtDontTouch.Text = EditionBrand.DontTouchWhy;

        ChkUninstall.Content = EditionBrand.UninstallLabel;

        // 보고서 출력은 증명서 발급 판에만.
        foreach (var cb in new[] { ChkHtml, ChkPdf, ChkSummary, ChkSummaryGames, ChkSummaryPro })
            cb.Visibility = cert2 ? Visibility.Visible : Visibility.Collapsed;

        TxtSummaryCount.Visibility = cert2 ? Visibility.Visible : Visibility.Collapsed;
        bool fineTune = Core.FeatureGate.CanRunLongLoad;
        ChkDeepWrite.Visibility   = fineTune ? Visibility.Visible : Visibility.Collapsed;
        TxtDeepHint.Visibility    = fineTune ? Visibility.Visible : Visibility.Collapsed;

        // GPU 선택(다중 GPU일 때만 표시)
        ListGpuPick.ItemsSource = _gpuPicks;
        // Fills the GPU list; the panel shows only when there is more than one adapter.
        LoadGpuPicks();
        ListStagePick.ItemsSource = _stagePicks;
        LoadStagePicks();
        // Runs before the scan, so these first estimates use unknown machine facts.
        RefreshEstimates();
        RefreshConditionHint();
        RefreshOrderHint();

        // The check starts only after the confirmation dialog returns OK.
        BtnStart.Click   += (_, _) => { if (Confirm()) { StopLiveGlance(); Begin(); } };
        BtnMonitor.Click += (_, _) => { StopLiveGlance(); MonitorRequested?.Invoke(); };
        BtnStability.Click += (_, _) => { StopLiveGlance(); StabilityRequested?.Invoke(); };
        BtnCert.Click    += (_, _) => { StopLiveGlance(); CertRequested?.Invoke(); };
        BtnBench.Click   += (_, _) => { StopLiveGlance(); BenchRequested?.Invoke(); };
        BtnSensors.Click += (_, _) => { StopLiveGlance(); SensorsRequested?.Invoke(); };
        BtnSettings.Click += (_, _) => { StopLiveGlance(); SettingsRequested?.Invoke(); };

        // Each finish toggle, including the power radios, recomputes Finish and the hint text.
        foreach (var tg in new ToggleButton[] { ChkPdf, ChkUninstall, RadPowerNone, RadReboot, RadShutdown,
                                                 ChkSummary, ChkSummaryGames, ChkSummaryPro })
        {
            tg.Checked   += (_, _) => RefreshFinishHint();
            tg.Unchecked += (_, _) => RefreshFinishHint();
        }
        // Sets the initial hint and the enabled state of the summary options before any toggle is
        // touched.
        RefreshFinishHint();

        // Clears the earlier ignore choice, so a rival monitor blocks again until it is ignored
        // again.
        BtnRecheck.Click += (_, _) => { _rivalIgnored = false; RefreshPrerequisites(); };
        BtnInstallSensor.Click += (_, _) => InstallSensorDriver();
        BtnIgnoreRival.Click   += (_, _) => IgnoreRivalMonitors();
        BtnFolder.Click    += (_, _) => OpenRunsFolder();
        BtnSerials.Click   += (_, _) => SerialsRequested?.Invoke();
        BtnSignIn.Click    += (_, _) => SignInRequested?.Invoke();
        // 「새 버전 확인」버튼과 「새 버전 … 받기」버튼은 같은 일을 한다.
        BtnWhatsNew.Click  += (_, _) => UpdateCheckRequested?.Invoke();
        BtnUpdate.Click    += (_, _) => UpdateCheckRequested?.Invoke();

        TxtAmbient.TextChanged += (_, _) => RefreshConditionHint();
        // The editable combo boxes have TextChanged only on their inner text box, so the routed
        // TextBoxBase event is handled here.
        TxtCooler.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler((_, _) => RefreshConditionHint()));
        TxtPaste.AddHandler(TextBoxBase.TextChangedEvent,  new TextChangedEventHandler((_, _) => RefreshConditionHint()));
        WireSearchBox(TxtCooler, PartCatalog.Coolers, HintCooler);
        WireSearchBox(TxtPaste,  PartCatalog.ThermalPastes, HintPaste);

        // 뜨자마자 시스템 감지 — UI는 잠기지 않습니다
        Loaded += (_, _) => { BtnStart.Focus(); LoadSystemAsync(); RefreshPrerequisites(); };
        // The Loaded handler focuses the start button, starts the scan without awaiting it and
        // checks prerequisites.
        Unloaded += (_, _) => StopLiveGlance();
    }

    private void Begin()
    {
        // Reads the finish toggles again so the host gets the latest state.
        Finish = ReadFinish();
        // Holds the indexes of the ticked adapters; this is an empty list if none are ticked.
        PickedGpus = _gpuPicks.Where(g => g.Picked).Select(g => g.Index).ToList();
        var stages = _stagePicks.Where(x => x.Picked).Select(x => x.Id).ToList();
        // Unticking nothing yields null. For example, 5 of 5 stages gives null, while 3 of 5 gives
        // those 3 ids.
        PickedStages = stages.Count == _stagePicks.Count ? null : stages;
        DeepWrite = ChkDeepWrite.IsChecked == true;
        StartRequested?.Invoke(_picked);
    }

    public void OnKey(KeyEventArgs e) { }

    /// <summary>시작 직전에 검사 시간과 최대 부하임을 한 번 더 보여 주고 받습니다.</summary>
    private bool Confirm()
    {
        // If no card matches, the dialog says only "check" and shows no time line.
        var g = _grades.FirstOrDefault(x => x.Grade == _picked);
        string name = g is null ? "검사" : $"{g.Name} 검사";
        string time = string.IsNullOrWhiteSpace(g?.Minutes) ? "" : $"\n예상 시간 : {g!.Minutes}";
        string body = $"{name} 를 시작합니다.{time}\n\n시작하면 이 PC 에 최대 부하가 걸립니다. "
                    + $"{EditionBrand.StopMidway}\n\n시작할까요?";
        var owner   = Window.GetWindow(this);
        // The default result is Cancel, so Enter or closing the dialog does not start the check.
        // Without an owner window, the dialog is shown unowned.
        var result  = owner is null
            ? MessageBox.Show(body, EditionBrand.Name, MessageBoxButton.OKCancel,
                              MessageBoxImage.Information, MessageBoxResult.Cancel)
            : MessageBox.Show(owner, body, EditionBrand.Name, MessageBoxButton.OKCancel,
                              MessageBoxImage.Information, MessageBoxResult.Cancel);
        return result == MessageBoxResult.OK;
    }

    private void GradeCard_Click(object sender, MouseButtonEventArgs e)
    {
        // Grade cards carry their CheckGrade in Tag; clicks from other elements are ignored.
        if (sender is FrameworkElement { Tag: CheckGrade g }) Select(g);
    }

    private void LoadStagePicks()
    {
        // Rebuilt from CheckStages.Selectable, and all items start with the value StagePick gives
        // them by default.
        _stagePicks.Clear();
        foreach (var item in CheckStages.Selectable)
            _stagePicks.Add(new StagePick { Id = item.Id, Name = item.Name, Why = item.Why });
        TxtStageHint.Text = $"{_stagePicks.Count}개 중 고르기";
    }

    private void LoadGpuPicks()
    {
        _gpuPicks.Clear();
        IReadOnlyList<Core.Engines.GpuAdapterInfo> list;
        // Any failure to list adapters except OutOfMemoryException leaves an empty list, which
        // hides the panel.
        try { list = Core.Engines.GpuAdapters.List(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { list = Array.Empty<Core.Engines.GpuAdapterInfo>(); }
        foreach (var a in list) _gpuPicks.Add(new GpuPick { Index = a.Index, Name = a.Name, Detail = a.Describe() });
        PanGpuPick.Visibility = _gpuPicks.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

        // Adapters without a display output get a hint that they can still be checked.
        int headless = list.Count(x => !x.HasOutput);
        TxtGpuHint.Text = headless > 0
            ? $"모니터가 안 물린 그래픽 {headless}개도 검사할 수 있습니다 — "
              + "화면 출력 없이 도는 검사라 그대로 됩니다."
            : "빼면 성적서에 「검사 대상에서 빼셨습니다」로 적힙니다.";
    }

    /// <summary>검사자·검사업체 표시.</summary>
    public void ShowShop(InspectionContext ctx)
    {
        // Shows the operator and one of three shop states: not registered, complete, or company
        // name plus the missing fields.
        TxtWho.Text  = "검사자 " + ctx.Operator;
        TxtShop.Text = ctx.Shop.IsEmpty            ? "검사업체 미등록 — 성적서 업체란이 비어 나갑니다"
                     : ctx.Shop.Complete            ? ctx.Shop.Company
                                                    : $"{ctx.Shop.Company} — {ctx.Shop.MissingText} 미등록";
        // An incomplete or empty shop uses the warning colour.
        TxtShop.Foreground = (Brush)FindResource(ctx.Shop.Complete ? "Ink3" : "Warn");
    }

    /// <summary>
    /// The HTML report is always on. Power is Reboot or ShutDown from the radios, and None
    /// otherwise.
    /// </summary>
    private FinishActions ReadFinish() => new(
        ReportHtml: true,
        ReportPdf:  ChkPdf.IsChecked == true,
        Uninstall:  ChkUninstall.IsChecked == true,
        Power:      RadReboot.IsChecked == true   ? FinishPower.Reboot
                  : RadShutdown.IsChecked == true ? FinishPower.ShutDown
                  :                                 FinishPower.None,
        WriteSummary:  ChkSummary.IsChecked == true,
        SummaryGames:  ChkSummaryGames.IsChecked == true,
        SummaryPro:    ChkSummaryPro.IsChecked == true);

    private void RefreshFinishHint()
    {
        // Stored first, so Finish stays current even if the hint text below fails to build.
        Finish = ReadFinish();
        // 축약본은 종합 보고서를 전제로 한다. 꺼져 있으면 옵션을 고를 수 없다.
        bool summary = ChkSummary.IsChecked == true;
        // The game and pro summary options depend on the main summary. They stay ticked while
        // disabled, but are dimmed to 0.45 opacity.
        ChkSummaryGames.IsEnabled = ChkSummaryPro.IsEnabled = summary;
        ChkSummaryGames.Opacity   = ChkSummaryPro.Opacity   = summary ? 1.0 : 0.45;
        TxtSummaryCount.Text      = ReadFinish().SummaryOptions().Describe();

        var f    = ReadFinish();
        // Shows the finish steps in order, joined with arrows. Editions that do not issue
        // certificates use their brand text instead.
        var flow = string.Join(" → ", f.Order());
        string extra = "";
        if (f.Uninstall) extra += "  설치본에서만 지워집니다(휴대판은 폴더를 지우시면 됩니다).";
        if (f.WantsPower) extra += $"  온도가 검사 전 수준으로 내려올 때까지 최대 {Core.Thermal.Cooldown.MaxWait.TotalMinutes:0}분 기다립니다.";
        // 이 PC 어디에도 증명서·PDF 를 남기지 않는 판은 「보고서」라는 말 자체를 쓰지 않는다.
        TxtFinishHint.Text = Core.FeatureGate.CanIssueCertificate ? flow + extra : Core.EditionBrand.FinishFlow + extra;
    }

    private void Select(CheckGrade g)
    {
        // Marks exactly one card as Selected, then rebuilds the hint and both coverage lists from
        // the grade profile.
        _picked = g;
        foreach (var c in _grades) c.Selected = c.Grade == g;
        var profile = GradeProfile.For(g);
        var done     = profile.Covered();
        var skipped  = profile.NotCovered();
        var entry    = _grades.FirstOrDefault(c => c.Grade == g);
        // Shows "…" when the grade has no card.
        TxtStartHint.Text = $"{profile.DisplayName} 등급 · {entry?.Minutes ?? "…"} · 검사 항목 {done.Count}개";

        PanelCovered.Visibility = Visibility.Visible;
        ListCovered.ItemsSource = done.Select(x => new CoveredRow(x.Item, x.Detail)).ToList();
        TxtCovCount.Text        = $"{done.Count}개";

        PanelNotCovered.Visibility = Visibility.Visible;
        ListNotCovered.ItemsSource = skipped.Select(x => new NotCoveredRow(x.Title, x.Reason, x.Hint)).ToList();
        // An empty skipped list shows the "covers everything" text and the none marker.
        TxtNcCount.Text            = skipped.Count == 0
                                   ? "이 등급은 가능한 모든 항목을 확인합니다"
                                   : $"이 등급에서 하지 않는 검사 {skipped.Count}개 보기";
        TxtNcNone.Visibility       = skipped.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void LoadSystemAsync()
    {
        try
        {
            // The scan runs on the thread pool, and execution comes back to the UI thread before
            // _sys is set.
            var scanned = await Task.Run(SystemScanner.Scan);
            // Set before RefreshEstimates so the estimates switch from unknown facts to probed
            // ones.
            _sys = scanned;
            SystemScanned?.Invoke(scanned);
            RefreshEstimates();
        }
        catch (Exception ex) when (ex is System.Management.ManagementException or IOException)
        {
            // 시스템 정보 조회는 부가 기능입니다
        }
    }

    /// <summary>시스템 감지가 끝나면 알립니다.</summary>
    public event Action<Core.SystemSnapshot>? SystemScanned;

    private void RefreshPrerequisites()
    {
        // Keeps only the failed prerequisites; none failing enables the start and hides the panel.
        var unmet = Prerequisites.Check().Where(p => p.Ok == false).ToList();

        if (unmet.Count == 0)
        {
            PanelPrereq.Visibility    = Visibility.Collapsed;
            BtnIgnoreRival.Visibility = Visibility.Collapsed;
            BtnStart.IsEnabled        = true;
            SetReadyPill("시스템 준비 완료", "Ok", "OkSoft");
            StartLiveGlance();
            return;
        }

        ListPrereq.ItemsSource = unmet;
        PanelPrereq.Visibility = Visibility.Visible;

        // Matches are by display name. A missing sensor driver or missing admin rights always
        // block and cannot be ignored.
        bool missingNative = unmet.Any(p => p.Name.Contains("PawnIO") || p.Name.Contains("관리자"));
        // A rival monitor blocks only until the user accepts the risk.
        bool rival         = unmet.Any(p => p.Name.StartsWith("다른 하드웨어 감시 프로그램", StringComparison.Ordinal));

        // 빠진 네이티브 = 측정 중단(게이트)이라 막아야 합니다.
        // 감시 프로그램 선점은 측정 충돌 가능성일 뿐이라, 직접 확인한 사용자의 선택(무시) 허용.
        bool block = missingNative || (rival && !_rivalIgnored);
        // Block cases: native missing gives blocked; rival only and not ignored gives blocked;
        // rival ignored gives allowed with a warning; other gaps give allowed.
        BtnStart.IsEnabled = !block;
        // Offered only when a rival monitor is the only blocking reason and it has not been
        // ignored yet.
        BtnIgnoreRival.Visibility = rival && !missingNative && !_rivalIgnored
            ? Visibility.Visible : Visibility.Collapsed;

        // Picks the title in this order: something to install, then a program to close, then the
        // accepted risk, then an optional missing feature.
        TxtPrereqTitle.Text = missingNative
            ? "검사를 시작하기 전에 설치할 것이 있습니다"
            : (block ? "검사를 시작하기 전에 꺼야 할 프로그램이 있습니다"
                     : (rival ? "그대로 진행하도록 하셨습니다 — 도중에 멈출 수 있습니다"
                              : "없어도 검사는 되지만, 일부 기능이 빠집니다"));

        // 센서 드라이버 설치 버튼: 번들된 설치 파일이 있을 때만 보입니다.
        bool missingSensor = unmet.Any(p => p.Name.Contains("PawnIO"));
        // Shown only when the sensor driver is missing and a bundled setup file is found.
        BtnInstallSensor.Visibility = missingSensor &&
            PawnIoInstaller.BundledSetupPath() is not null ? Visibility.Visible : Visibility.Collapsed;

        // The pill is red when blocked and amber otherwise.
        SetReadyPill(block ? "지금은 시작할 수 없습니다" : "일부 기능이 빠집니다",
                     block ? "Err" : "Warn",
                     block ? "ErrSoft" : "WarnSoft");

        if (missingSensor)
            StopLiveGlance();
        else
            StartLiveGlance();
    }

    private void SetReadyPill(string text, string ink, string soft)
    {
        // The ink brush colours both the text and the dot; the soft brush fills the pill.
        TxtReady.Text        = text;
        TxtReady.Foreground  = (Brush)FindResource(ink);
        PillDot.Background   = (Brush)FindResource(ink);
        PillReady.Background = (Brush)FindResource(soft);
    }

    /// <summary>외부에서 검사 범위를 지정합니다.</summary>
    public void UseOnly(IReadOnlyList<string> stageIds, bool deepWrite = false)
    {
        // Overrides the on-screen picks. It clears the GPU choice to null and reads the finish
        // toggles again.
        PickedStages = stageIds.ToList();
        PickedGpus = null;
        DeepWrite = deepWrite;
        Finish = ReadFinish();
    }

    public event Action? StabilityRequested;
    public event Action? SensorsRequested;
    public event Action? SettingsRequested;

    private void StartLiveGlance() { }
    private void StopLiveGlance()
    {
    }

    /// <summary>사용자가 감시 프로그램 선점을 무시하고 진행(도중 멈출 수 있음).</summary>
    private void IgnoreRivalMonitors()
    {
        // Anything other than OK leaves the block in place.
        if (MessageBox.Show(Window.GetWindow(this),
            "감시 프로그램을 켜 둔 채로 검사하면, 온도 값이 갱신되지 않아\n" +
            "검사가 도중에 멈출 수 있습니다. 그때는 성적서가 나오지 않습니다.\n\n" +
            "그래도 진행하시겠습니까?",
            "그래도 진행", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        // Set before the refresh so the rival monitor no longer blocks.
        _rivalIgnored = true;
        RefreshPrerequisites();
    }

    /// <summary>PawnIO 를 이 화면에서 바로 설치합니다.</summary>
    private async void InstallSensorDriver()
    {
        // Disabled while it runs to stop a second install. The finally block restores the label
        // and enabled state whatever happens.
        BtnInstallSensor.IsEnabled = false;
        // Kept so the original label can be put back.
        var prev = BtnInstallSensor.Content;
        BtnInstallSensor.Content = "설치 중…";
        try
        {
            // 백그라운드에서 실행(UI 멈춤 없음).
            var res = await Task.Run(() => PawnIoInstaller.EnsureInstalled(null, null, null));
            // A silent install or an existing install only needs the list refreshed.
            if (res.Outcome is PawnIoInstaller.Outcome.InstalledSilently
                                or PawnIoInstaller.Outcome.AlreadyInstalled)
            {
                RefreshPrerequisites();   // "PawnIO 없음" 항목이 해제되어 사라짐
                return;
            }

            // 조용히 설치되지 않았으면 보이는 설치 창을 직접 엽니다.
            var (setupPath, refused) = PawnIoInstaller.DefaultTrustedSetup();
            if (refused is null && setupPath is not null)
                await Task.Run(() => PawnIoInstaller.RunSetupVisible(setupPath));

            // 설치 창은 따로 끝납니다 — 잠시 기다리며 설치 여부를 봅니다.
            bool installed = await WaitForSensorDriverAsync();
            RefreshPrerequisites();
            // The message box appears only if the driver is still not found after waiting.
            if (!installed)
                MessageBox.Show(Window.GetWindow(this),
                    "센서 드라이버가 아직 확인되지 않습니다.\n\n" +
                    "설치 창을 끝까지 진행하셨다면 프로그램을 다시 실행해 주세요.\n" +
                    "그래도 안 되면 github.com/namazso/PawnIO.Setup/releases 에서\n" +
                    "직접 받아 설치하실 수 있습니다.",
                    "센서 드라이버", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            BtnInstallSensor.Content   = prev;
            BtnInstallSensor.IsEnabled = true;
        }
    }

    /// <summary>의존성 설치 후 센서 드라이버 설치 여부를 확인합니다(최대 10초).</summary>
    private static readonly TimeSpan SensorWaitStep = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// 500 ms × 20 tries gives about 10 seconds.
    /// </summary>
    private const int SensorWaitTries = 20;  // 500 ms × 20 = 10초

    /// <summary>
    /// Checks, then waits, for each try, with one more check after the last wait. That makes 21
    /// checks at most, and it returns true as soon as the driver is found.
    /// </summary>
    private static async Task<bool> WaitForSensorDriverAsync()
    {
        for (int i = 0; i < SensorWaitTries; i++)
        {
            if (PawnIoInstaller.AlreadyInstalled()) return true;
            await Task.Delay(SensorWaitStep);
        }
        return PawnIoInstaller.AlreadyInstalled();
    }

    private static void OpenRunsFolder()
    {
        var dir = Paths.Runs;
        // Creates the folder first so opening it does not fail on a fresh machine.
        Directory.CreateDirectory(dir);
        Open(dir);
    }

    internal static void Open(string path)
    {
        // Opens the path through the shell. Win32 and IO errors are ignored, so a failed open does
        // nothing.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException) { }
    }

    /// <summary>검사소 상호·표식을 첫 화면에 입힙니다.</summary>
    public void ApplyBranding(ShopInfo shop)
    {
        // Applies the shop's name and mark to the header elements.
        BrandPaint.Apply(BrandIcon, BrandMark, TxtBrandName, shop);
        // Null-checked, so the "powered by" line is filled only when that element is present.
        if (TxtPowered is not null) TxtPowered.Text = "powered by " + EditionBrand.Name;
    }
}
