using TalveLor.Core.Engines;
using TalveLor.Core.Gpu;
using TalveLor.Core.Persistence;
using TalveLor.Core.Power;
using TalveLor.Core.Report;
using TalveLor.Core.Safety;
using TalveLor.Core.Storage;
using TalveLor.Core.Thermal;
using TalveLor.Core.Update;

namespace TalveLor.Core;

/// <summary>
/// 점검 한 번 — <see cref="CheckStages.All"/> 가운데 부하와 판정을 맡은 단계(사전 건강검진 … 부품 연결 상태)를
/// 차례로 돌리고, 도는 내내 온도·전력을 지켜보며 기록을 남긴다. 재부팅·구성 정보·성능 실측·성적서는 호출 측이 한다.
/// </summary>
public sealed partial class CheckRunner
{
    /// <summary>이 클래스가 돌리는 단계. 나머지(cycle·facts·bench·report)는 호출 측의 몫이다.</summary>
    static readonly string[] Owned = ["preflight", "ramp", "cpu", "memory", "gpu", "storage", "link"];

    /// <summary>보고서에 단계 결과로 싣는 단계.</summary>
    static readonly string[] Reported = ["cpu", "memory", "gpu", "storage", "link"];

    readonly RunOptions _opt;
    readonly SystemSnapshot _sys;
    readonly SensorHub _hub;
    readonly CheckJournal _journal;
    readonly SafetyGuard _guard;
    readonly object _gate = new();
    readonly List<TempSample> _temps = [];
    readonly List<string> _findings = [], _observations = [], _unmeasured = [], _env = [], _skippedCore = [];
    readonly Dictionary<string, StageOutcome> _outcomes = [];
    readonly StaleSensor _stale = new();
    readonly SensorTally _tally = new();
    readonly BoardTempProbe _board = new();
    readonly CpuCoreLoad _coreLoad = new();
    readonly HashSet<string> _railsSeen = [];
    readonly Dictionary<string, (float First, float Max)> _sticks = [];
    readonly List<SoakRun> _soaks = [];
    readonly Dictionary<string, IReadOnlyList<MediaCodec>> _codecs = [];
    IReadOnlyList<GpuCapabilities>? _gpuCaps;
    IReadOnlyList<SmartLife> _disks = [];
    SafetyReadings _last = new();
    GuardState _guardState = GuardState.Normal;
    string? _vote;
    int _railsRead;
    DateTime _startedAt;
    bool _loadRan, _wheaReadable = true;
    volatile string? _stop;
    CancellationTokenSource? _load;

    public CheckRunner(RunOptions options, SystemSnapshot system, SensorHub hub, CheckJournal journal)
    {
        _opt = options;
        _sys = system;
        _hub = hub;
        _journal = journal;
        _guard = new SafetyGuard(options.Mode == RunMode.Remote ? SafetyGuard.RemoteDefaults() : SafetyGuard.FactoryDefaults());
        LimitCpu(null);
    }

    /// <summary>CPU 온도 한계를 이 CPU 의 Tjmax 로 (원격 모드는 10°C 낮게). 모르면 기본값 그대로.</summary>
    void LimitCpu(float? measuredTjmax)
    {
        if (CpuThermal.Combine(_sys.Cpu.Name, measuredTjmax) is { } tjmax)
            _guard.SetCpuTempLimit(_opt.Mode == RunMode.Remote ? tjmax - 10 : tjmax);
    }

    /// <summary>단계마다 걸린 시간 — 화면의 남은 시간과 같은 시계를 쓰려면 호출 측의 것을 넘긴다.</summary>
    public RunClock Clock { get; init; } = new();

    /// <summary>화면이 보여 주는 예상 시간. 주어지면 실제로 잡은 메모리 양·그래픽 부하 여부로 고쳐 <see cref="PlanRefined"/> 로 알린다.</summary>
    public RunTimePlan? Plan { get; init; }

    /// <summary>작업 기록 한 줄 (수준, 꼬리표, 문장) — run.log 에 적는 것과 같다.</summary>
    public event Action<string, string, string>? Log;
    /// <summary>단계 시작 (id, 하는 일).</summary>
    public event Action<string, string?>? StageBegan;
    /// <summary>단계 끝 (id, 결과, 한 줄).</summary>
    public event Action<string, StageStatus, string>? StageEnded;
    /// <summary>1초마다의 표본과 논리 코어별 부하(%)·동시에 바빴던 코어의 최대 수. 코어 부하를 못 읽으면 null.</summary>
    public event Action<TempSample, IReadOnlyList<double>?, int>? Reading;
    /// <summary>1초마다 읽은 센서 전부.</summary>
    public event Action<IReadOnlyList<SensorReading>>? Sensors;
    /// <summary>전원부로 보이는 보드 센서 이름이 바뀌었다 (없으면 null).</summary>
    public event Action<string?>? BoardVote;
    /// <summary>예상 시간을 고쳤다.</summary>
    public event Action<RunTimePlan>? PlanRefined;

    /// <summary>점검 한 번이 낸 것 — <see cref="RunOutcome"/> 과 보고서가 읽는 나머지.</summary>
    public sealed record Result(
        RunOutcome Outcome,
        IReadOnlyList<StageOutcome> Stages,
        int WheaFatal, int WheaCorrected, IReadOnlyList<WheaTally> WheaByPart,
        (DateTime Start, DateTime End)? Soak, SoakDecision.Verdict? SoakVerdict, IReadOnlyList<SoakRun> Soaks,
        IReadOnlyDictionary<string, IReadOnlyList<MediaCodec>>? Codecs, IReadOnlyList<GpuCapabilities>? GpuCaps,
        IReadOnlyList<SmartLife> Disks,
        int RailsRead, IReadOnlyList<string> RailsSeen, int FansRead, int CpuFansRead,
        IReadOnlyList<(string Slot, float Peak)>? ModulePeaks, bool IsInjectedTest)
    {
        /// <summary>이 결과로 만든 성적서 자료 — 판정·머리말은 결과에서, 나머지 사실은 호출 측이 <c>with</c> 로 더한다.</summary>
        public ReportData ToReport(string serial, string certNo, GradeProfile grade, RunMode mode,
            DateTime startedAt, string operatorName, SystemSnapshot system) => new(
            serial, certNo, grade, mode, startedAt, DateTime.Now, operatorName, AppVersion.Current.ToString(),
            Outcome.Verdict, Outcome.Summary, system, Stages, Outcome.Findings, Outcome.Temps,
            WheaFatal, WheaCorrected, Outcome.Unmeasured, Outcome.LoadWasRun, Soak, SoakVerdict, Soaks,
            Disks: Disks, IsInjectedTest: IsInjectedTest, Codecs: Codecs, WheaByPart: WheaByPart, GpuCaps: GpuCaps,
            Observations: Outcome.Observations, RailsRead: RailsRead, RailsSeen: RailsSeen, FansRead: FansRead,
            CpuFansRead: CpuFansRead, SensorFlakes: Outcome.SensorFlakes, EnvironmentNotes: Outcome.EnvironmentNotes,
            MemoryModulePeaks: ModulePeaks);
    }

    /// <summary><see cref="CheckStages.All"/> 의 단계마다 대기 중인 기록 하나 — 새 검사의 기록과 화면의 단계 목록.</summary>
    public static List<StageRecord> Stages()
        => CheckStages.All.Select(s => new StageRecord { Id = s.Id, Title = s.Name, Status = StageStatus.Pending }).ToList();

    /// <summary>
    /// 단계를 차례로 돌린다. 안전장치가 부하를 멈추면 남은 단계는 하지 않고 끝난 데까지의 결과를 돌려준다.
    /// <paramref name="ct"/> 가 취소되면 부하를 내리고 <see cref="OperationCanceledException"/> 을 던진다.
    /// </summary>
    public Result Run(CancellationToken ct = default)
    {
        using var awake = StayAwake.Begin();
        using var load = _load = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var whea = new WheaMonitor();
        _startedAt = DateTime.Now;
        RailSwing.Current.Begin();
        LoadWatchdog? dog = null;
        try
        {
            try { whea.Start(); }
            catch (Exception e) when (e is System.Diagnostics.Eventing.Reader.EventLogException or UnauthorizedAccessException)
            { _wheaReadable = false; }
            // Stages already passed before a planned reboot are taken from the journal, not run again.
            // A later round of --repeat runs everything anew.
            var passed = _opt.Round <= 1
                ? Journal(j => j.State.Stages.Where(s => s.Status == StageStatus.Passed).ToDictionary(s => s.Id))
                : [];
            foreach (var stage in CheckStages.All.Where(s => Owned.Contains(s.Id)))
            {
                if (!CheckStages.IsOn(_opt.Stages, stage.Id))
                    Record(stage, StageStatus.Skipped, "검사 항목에서 빼셨습니다");
                else if (passed.TryGetValue(stage.Id, out var done))
                {
                    _outcomes[stage.Id] = new StageOutcome(stage.Name, StageStatus.Passed, done.Note ?? "", stage.Id);
                    _loadRan |= stage.Id is "ramp" or "cpu" or "memory" or "gpu";
                    Say("OK", stage.Id, $"{stage.Name} — 재부팅 전에 통과했습니다");
                }
                else if (_stop is { } why)
                {
                    Record(stage, StageStatus.Skipped, "앞에서 검사를 멈춰 하지 않았습니다");
                    _unmeasured.Add($"{stage.Name} — 검사를 멈춰 하지 않았습니다 ({why})");
                }
                else
                {
                    // The watchdog samples and guards every stage after preflight, which samples by itself.
                    if (stage.Id != "preflight") dog ??= LoadWatchdog.Start(Tick, Judge, StopLoad);
                    RunStage(stage, load.Token);
                }
            }
        }
        finally
        {
            dog?.Dispose();
            Clock.Finish(DateTime.Now);
            RailSwing.Current.End();
        }
        ct.ThrowIfCancellationRequested();
        if (RailSwing.Current.Hint() is { } rails) Say("INFO", "rails", "이름 없는 전압 채널 " + rails);
        return Assemble(whea);
    }

    void RunStage(CheckStage stage, CancellationToken ct)
    {
        Clock.Enter(stage.Id, DateTime.Now);
        Journal(j => j.BeginStage(stage.Id));
        StageBegan?.Invoke(stage.Id, stage.Why);
        Say("INFO", stage.Id, stage.Name + " 시작");
        (StageStatus Status, string Note) end;
        try
        {
            end = stage.Id switch
            {
                "preflight" => Preflight(),
                "ramp" => Ramp(ct),
                "cpu" => Cpu(ct),
                "memory" => Memory(ct),
                "gpu" => Gpu(ct),
                "storage" => StorageStage(ct),
                _ => Link(),
            };
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            end = (StageStatus.Aborted, _stop ?? "검사를 중단했습니다");
        }
        Clock.Finish(DateTime.Now);
        Record(stage, end.Status, end.Note);
    }

    void Record(CheckStage stage, StageStatus status, string note)
    {
        Journal(j => j.EndStage(stage.Id, status, note));
        _outcomes[stage.Id] = new StageOutcome(stage.Name, status, note, stage.Id);
        StageEnded?.Invoke(stage.Id, status, note);
        Say(status switch { StageStatus.Passed => "OK", StageStatus.Skipped => "SKIP", StageStatus.Aborted => "ABORT", _ => "WARN" },
            stage.Id, $"{stage.Name} — {note}");
    }

    /// <summary>센서를 한 번 읽어 표본·기록·감시에 넣는다 — 감시자와 사전 건강검진이 부른다.</summary>
    SafetyReadings Tick()
    {
        var all = _hub.Read();
        var r = SafetyReadings.From(all);
        var sample = TempSample.Of(r, DateTime.Now);
        lock (_temps) _temps.Add(sample);
        Journal(j => { j.Sample(sample); j.Heartbeat(); });
        _tally.Feed(r.Availability(_sys));
        foreach (var f in _stale.Feed(r))
            Say("WARN", "sensor", $"{f.Name} 값이 {f.Rounds}주기 동안 {f.Value:0.0} 에서 움직이지 않습니다");
        _railsRead = Math.Max(_railsRead, all.Count(x => x.HardwareKind == HardwareKind.Motherboard && x.Kind == SensorKind.Voltage && x.Value is not null));
        foreach (var (rail, v) in new[] { ("3.3V", r.Rail3V3), ("5V", r.Rail5V), ("12V", r.Rail12V) })
            if (v is not null) _railsSeen.Add(rail);
        foreach (var (name, c) in r.MemoryTemps ?? [])
            _sticks[name] = _sticks.TryGetValue(name, out var s) ? (s.First, Math.Max(s.Max, c)) : (c, c);
        if (r.BoardTemps is { } boards)
        {
            _board.Feed(boards, r.CpuPower);
            var vote = _board.Best()?.Sensor;
            if (vote != _vote) BoardVote?.Invoke(_vote = vote);
        }
        var loads = _coreLoad.Read();
        _last = r;
        Reading?.Invoke(sample, loads, _coreLoad.MaxBusyAtOnce);
        Sensors?.Invoke(all);
        return r;
    }

    /// <summary>감시자의 판정 — 안전장치와, 온도 센서가 얼어 붙었는지.</summary>
    GuardVerdict Judge(SafetyReadings r)
    {
        var v = _guard.Evaluate(r, DateTime.Now);
        if (v.State != _guardState && v.Reason is { } why && v.State != GuardState.Aborted)
            Say("GUARD", "guard", why);
        _guardState = v.State;
        // A frozen CPU or GPU temperature is no reading at all, so the load stops as if the guard had tripped.
        return _stale.MustStop && v.State != GuardState.Aborted
            ? new GuardVerdict(GuardState.Aborted, [], _stale.Describe())
            : v;
    }

    /// <summary>부하를 모두 내린다. 남은 단계는 하지 않는다.</summary>
    void StopLoad(string why)
    {
        if (_stop is not null) return;
        _stop = why;
        Say("ABORT", "guard", why);
        try { _load?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>안전장치가 정한 다음 부하 배율 (정상 1 · 감소 0.5).</summary>
    double Scale() => _guard.LoadScale;

    void Say(string level, string tag, string msg)
    {
        Journal(j => j.Log(level, tag, msg));
        Log?.Invoke(level, tag, msg);
    }

    T Journal<T>(Func<CheckJournal, T> f) { lock (_gate) return f(_journal); }
    void Journal(Action<CheckJournal> f) { lock (_gate) f(_journal); }

    void Find(string finding) { lock (_findings) _findings.Add(finding); }

    List<TempSample> Samples(DateTime from) { lock (_temps) return _temps.Where(t => t.At >= from).ToList(); }

    /// <summary>예상 시간의 한 단계를 실제 값으로 고친다 (0 이면 뺀다).</summary>
    void Refine(string id, double seconds)
    {
        if (Plan is null) return;
        var phases = Plan.Phases.Select(p => p.Id == id ? p with { Span = TimeSpan.FromSeconds(seconds) } : p)
            .Where(p => p.Span > TimeSpan.Zero).ToList();
        PlanRefined?.Invoke(new RunTimePlan(phases));
    }

    Result Assemble(WheaMonitor whea)
    {
        // WHEA is watched for the whole run; fatal errors fail it, corrected ones are noted.
        var events = whea.Collected;
        if (!_wheaReadable) _unmeasured.Add("하드웨어 오류 상시 감시(WHEA) — 이 PC 에서 이벤트 로그를 읽지 못했습니다");
        _findings.AddRange(WheaExplain.Summarize(events.Where(e => e.IsFatal)));
        _observations.AddRange(WheaExplain.Summarize(events.Where(e => !e.IsFatal)));
        _unmeasured.AddRange(CheckStages.SkippedNotes(_opt.Stages));
        _unmeasured.AddRange(_tally.NeverRead);
        if (_stale.AnyFrozen) _env.Add(_stale.Describe());

        var temps = Samples(DateTime.MinValue);
        var completed = _stop is null;
        var summary = _findings.Count > 0 ? $"이상 {_findings.Count}건 발견"
            : !completed ? "검사를 마치지 못했습니다 — " + _stop
            : _observations.Count > 0 ? $"소견 {_observations.Count}건 — 확인이 필요합니다"
            : "모든 검사를 통과했습니다";
        var outcome = new RunOutcome(completed, _loadRan, summary, _findings.ToList(), temps, _unmeasured.ToList(),
            _skippedCore.ToList(), _observations.ToList(), _tally.Flaky, _env.ToList(),
            _sticks.Count > 0 ? _sticks.Select(s => (s.Key, s.Value.Max - s.Value.First)).ToList() : null);
        var combo = _soaks.LastOrDefault(s => s.Kind == SoakKind.Combo) ?? _soaks.LastOrDefault();
        return new Result(outcome,
            Reported.Where(_outcomes.ContainsKey).Select(id => _outcomes[id]).ToList(),
            whea.FatalCount, whea.CorrectedCount, WheaSources.Tally(events),
            combo is null ? null : (combo.From, combo.To), combo?.V, _soaks.ToList(),
            _codecs.Count > 0 ? _codecs : null, _gpuCaps, _disks,
            _railsRead, _railsSeen.Order().ToList(),
            temps.Count(t => t.CpuFan is not null || t.GpuFan is not null || t.Pump is not null), temps.Count(t => t.CpuFan is not null),
            _sticks.Count > 0 ? _sticks.Select(s => (s.Key, s.Value.Max)).ToList() : null,
            _opt.Inject != FaultInjection.None);
    }
}
