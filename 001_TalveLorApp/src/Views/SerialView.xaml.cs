/*
 * Builds an editable list of part models and serials for this machine. LoadForThisPc scans the
 * hardware, names a sheet from the shop prefix and today's date, merges hand-entered fields from
 * the newest JSON in the serials folder, and wraps each part in a SerialRow. Rows write straight
 * into the SerialEntry objects held by the sheet, so Save persists every edit. A serial edit
 * raises the row's Changed event, which recounts progress. Save does nothing until LoadForThisPc
 * has run.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TalveLor.Core;

namespace TalveLor.App.Views;

/// <summary>
/// 정품 정보 입력기 행 1개.
/// </summary>
public sealed class SerialRow : INotifyPropertyChanged
{
    private readonly SerialEntry _entry;
    /// <summary>
    /// Turns a resource key into a brush; the view supplies FindResource.
    /// </summary>
    private readonly Func<string, Brush> _brush;

    public SerialRow(SerialEntry entry, Func<string, Brush> res)
    {
        _entry = entry;
        _brush = res;
    }

    public string Label => _entry.Label;
    /// <summary>
    /// Rows whose entry needs no hand entry are locked: their Source never changes and they are
    /// left out of the progress count.
    /// </summary>
    public bool SerialLocked => !_entry.NeedsHandEntry;
    public string UniqueId => _entry.UniqueId ?? "";
    public Visibility UniqueIdVisibility => string.IsNullOrWhiteSpace(_entry.UniqueId) ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>모델은 잠그지 않는다.</summary>
    public bool ModelLocked => false;
    /// <summary>
    /// An empty model gives "Warn", a corrected one "Accent", any other "Line2".
    /// </summary>
    public Brush ModelBorder => _brush(string.IsNullOrWhiteSpace(_entry.Model) ? "Warn"
        : _entry.ModelCorrected ? "Accent" : "Line2");

    public string Model
    {
        get => _entry.Model;
        set
        {
            _entry.Model = value ?? "";
            Notify(nameof(Model));
        }
    }

    public string Serial
    {
        get => _entry.Serial ?? "";
        set
        {
            var v = SerialSheet.Sanitize(value ?? "");
            // A blank sanitized value is stored as null, not "". For unlocked rows, a filled
            // serial then marks Source Manual, and clearing it falls back to OriginalSource, so
            // erasing a hand entry restores the scanned label.
            _entry.Serial = string.IsNullOrWhiteSpace(v) ? null : v;
            // 손으로 적는 칸(잠기지 않은 행)만 출처를 바꾼다
            if (!SerialLocked)
                _entry.Source = _entry.Filled ? SerialSource.Manual : OriginalSource;
            // Source may have changed, so the How cell and serial brushes are re-notified with
            // Serial. Changed lets the view recount progress.
            Notify(nameof(Serial));
            Notify(nameof(How));
            Notify(nameof(HowBg));
            Notify(nameof(HowFg));
            Notify(nameof(SerialBg));
            Notify(nameof(SerialBorder));
            Changed?.Invoke();
        }
    }

    /// <summary>이 행의 원래 출처.</summary>
    public SerialSource OriginalSource { get; init; }

    /// <summary>값의 출처를 화면에 보인다.</summary>
    public string How => _entry.SourceLabel;

    /// <summary>How 칸의 배경.</summary>
    public Brush HowBg => _brush(_entry.Source switch
    {
        SerialSource.Auto         => "OkSoft",     // 장비가 말함
        SerialSource.Manual       => "AccentSoft", // 사람이 넣음
        _                         => "Surface2",
    });

    /// <summary>How 칸의 글자색.</summary>
    public Brush HowFg => _brush(_entry.Source switch
    {
        SerialSource.Auto         => "Ok",
        SerialSource.Manual       => "Accent",
        _                         => "Ink2",
    });
    /// <summary>자동으로 읽힌 칸은 사실의 무게로.</summary>
    public Brush ModelBg => _brush(_entry.DetectedModel.Trim().Length > 0 && !_entry.ModelCorrected ? "Surface2" : "Surface");
    public Brush SerialBg => _brush(SerialLocked ? "Surface2" : "Surface");
    /// <summary>필요 표지 — 직접 넣어야 하는데 비어 있으면 테두리로 표시.</summary>
    public Brush SerialBorder => _brush(!SerialLocked && !_entry.Filled ? "Warn" : "Line2");

    /// <summary>진행도는 직접 넣을 행만 센다.</summary>
    public bool NeedsInput => !SerialLocked;
    public bool IsFilled => _entry.Filled;

    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// 정품 정보 입력기 — 이 PC의 시리얼시트(Paths.Serials).
/// 시트는 문서번호 이름의 JSON.
/// </summary>
public partial class SerialView : System.Windows.Controls.UserControl
{
    /// <summary>앱이 넣는다 — 문서번호 머리말에 쓴다.</summary>
    public Core.Account.ShopInfo Shop { get; set; }
    /// <summary>
    /// Null until LoadForThisPc runs; Save returns early while it is null.
    /// </summary>
    private SerialSheet? _sheet;
    private readonly ObservableCollection<SerialRow> _rows = new();
    private string _path = "";

    /// <summary>뒤로.</summary>
    public event Action? BackRequested;

    public SerialView()
    {
        InitializeComponent();
        // Bound once; LoadForThisPc clears and refills this same collection, so the binding stays
        // valid.
        ListRows.ItemsSource = _rows;
        BtnBack.Click += (_, _) => BackRequested?.Invoke();
        BtnSave.Click += (_, _) => Save();
    }

    /// <summary>이 PC를 스캔해 시트를 연다(만들어 둔 사본이 있으면 합쳐서).</summary>
    public void LoadForThisPc()
    {
        var dir = Paths.Serials;
        Directory.CreateDirectory(dir);
        var snap = SystemScanner.Scan();
        // Falls back to "LUX" without a shop. The name holds only the day (yyMMdd), so loads on
        // the same day share one path and Save overwrites it.
        var caseNo = DocumentNumber.SafeFileName($"{Shop?.DocPrefixOr ?? "LUX"}-{DateTime.Now:yyMMdd}");
        _path = Path.Combine(dir, caseNo + ".json");
        _sheet = SerialSheet.FromScan(snap, caseNo);
        // 만들어 둔 사본이 있으면 사람 칸을 합친다 — 단, 가장 최근 파일 하나.
        var prior = Directory.GetFiles(dir, "*.json")
            .OrderByDescending(File.GetLastWriteTime)
            .FirstOrDefault();
        // Only the newest .json by write time is merged, which may be today's own earlier save. A
        // null result from Load skips the merge.
        if (prior != null)
        {
            var saved = SerialSheet.Load(prior);
            if (saved != null) _sheet.MergeFrom(saved);
        }

        _rows.Clear();
        foreach (var p in _sheet.Parts)
        {
            // OriginalSource is taken after the merge, so it reflects merged sources.
            var row = new SerialRow(p, k => (Brush)FindResource(k)) { OriginalSource = p.Source };
            row.Changed += UpdateProgress;
            _rows.Add(row);
        }
        TxtSaved.Text = "";
        UpdateProgress();
    }

    /// <summary>
    /// Counts only unlocked rows. With 3 unlocked and 2 filled it shows "2 / 3" in Ink2 and says 1
    /// is left. With no unlocked rows, done == need == 0, so the text turns Ok and the hint says
    /// everything was read automatically.
    /// </summary>
    private void UpdateProgress()
    {
        var need  = _rows.Count(r => r.NeedsInput);
        var done  = _rows.Count(r => r.NeedsInput && r.IsFilled);
        TxtProgress.Text = $"{done} / {need}";
        TxtProgress.Foreground = (Brush)FindResource(done == need ? "Ok" : "Ink2");
        TxtHint.Text = need == 0
            ? "직접 넣을 항목이 없습니다 — 전부 자동으로 읽혔습니다."
            : done == need
                ? "직접 넣을 항목을 모두 채웠습니다."
                : $"직접 넣을 항목이 {need - done}개 남았습니다. 노란 테두리 칸을 채우세요.";
    }

    public void OnKey(System.Windows.Input.KeyEventArgs e)
    {
        // Ctrl+S matches only when Control is the sole modifier, so Ctrl+Shift+S is ignored.
        if (e.Key == System.Windows.Input.Key.Escape) { BackRequested?.Invoke(); e.Handled = true; }
        else if (e.Key == System.Windows.Input.Key.S
            && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        { Save(); e.Handled = true; }
    }

    /// <summary>
    /// Only IO and access errors are caught and shown in a warning box. Other exceptions propagate
    /// to the caller.
    /// </summary>
    private void Save()
    {
        if (_sheet == null) return;
        try
        {
            _sheet.Save(_path);
            TxtSaved.Text = "저장했습니다 — 다음 검사 성적서에 실립니다  (" + System.IO.Path.GetFileName(_path) + ")";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(System.Windows.Window.GetWindow(this),
                "저장하지 못했습니다.\n\n" + ex.Message, EditionBrand.Name,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        }
    }
}
