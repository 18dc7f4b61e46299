using TalveLor.Core.Power;
using TalveLor.Core.Report;
using TalveLor.Core.Safety;
using TalveLor.Core.Thermal;

namespace TalveLor.Core.Bench.Ray;

/// <summary>측정 한 번을 한다. 안전장치 표를 읽고, 통과할 수 있을 때만 부하를 건다.</summary>
public sealed partial class RayBenchSession
{
    private readonly Func<SafetyReadings> _read;
    private readonly string? _cpuName;
    private readonly SafetyGuard _guard;

    /// <summary>시작해도 되는지. 안 되면 안전장치 표가 한 말 그대로 돌려준다.</summary>
    public sealed record Ready(bool Ok, string Why);

    /// <summary>
    /// Refuses whenever the sensor read throws one of the two listed exceptions, the guard refuses,
    /// or the idle temperature rule blocks; other exceptions propagate.
    /// </summary>
    public Ready CanStart()
    {
        SafetyReadings r;
        try { r = _read(); }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException)
        {
            return new Ready(false,
                "온도 센서를 읽지 못해 시작하지 않았습니다 — 지켜보지 못하는 채로 부하를 걸지 않습니다. " +
                "센서 프로그램이 함께 돌고 있지 않은지 확인해 주십시오.");
        }
        // Only the CPU is loaded and watched here (NotNormal reads the CPU temperature), so the
        // graphics card's temperature is not required to start.
        if (!_guard.CanStartLoad(r, out var why, hasDiscreteGpu: false)) return new Ready(false, why);
        // 처음부터 임계에 걸려 있는지.
        var (verdict, idleWhy) = IdleTempRule.Judge(r.CpuTemp, r.CpuTemp, _cpuName, r.CpuTjmaxMeasured);
        if (verdict == IdleVerdict.Block)
            return new Ready(false, idleWhy);
        return new Ready(true, "");
    }

    public RayScore Run(
        RayPlan plan, int threads,
        Action<RayTile> onTile = null, Action<bool> onPhase = null,
        TimeSpan? cap = null, CancellationToken ct = default)
    {
        // Any start refusal is reported as Throttled, so the caller sees a refusal and never a
        // measured score.
        if (!CanStart().Ok)
            return new RayScore(null, null, threads, 2, RayInvalid.Throttled);

        using var _ = StayAwake.Begin();
        // Blind state is reset per run so a previous run's sensor outage cannot mark this one
        // Blind.
        _blindSince = null; EndedBlind = false;   // 이 재기의 눈먼 시간을 처음부터 센다
        var raw = RayRunner.RunBoth(plan, threads, onTile, onPhase, NotNormal, cap, ct);
        // 눈먼 채로 멈춘 것은 안전장치가 거른 것과 섞어 말하지 않는다.
        return raw.Invalid == RayInvalid.Throttled && EndedBlind
            ? raw with { Invalid = RayInvalid.Blind }
            : raw;
    }

    /// <summary>되풀이 재기. 단일 스레드로 한 번 잰 뒤 멀티 스레드 라운드를 모드가 멈추라 할 때까지 되풀이한다.</summary>
    public RayRunResult RunRounds(
        RayPlan plan, int threads, RayMode mode,
        Action<RayTile> onTile = null, Action<bool> onPhase = null, Action<RayRound> onRound = null,
        Action<BenchStart> onGate = null, Action<RaySceneDef> onScene = null,
        CancellationToken ct = default)
    {
        // Start checks run before the battery gate, so a sensor or heat refusal reports Throttled
        // even when on battery.
        if (!CanStart().Ok)
            return RayRunResult.Single(new RayScore(null, null, threads, 2, RayInvalid.Throttled),
                mode, null);

        var gate = Gate(mode);
        onGate?.Invoke(gate);
        // Only the gate's refusal maps to OnBattery; its warning text is still kept in StartWhy
        // when it passes.
        if (!gate.Ok)
            return RayRunResult.Single(new RayScore(null, null, threads, 2, RayInvalid.OnBattery),
                mode, null);
        StartWhy = gate.Why;

        using var _ = StayAwake.Begin();
        _blindSince = null; EndedBlind = false;   // 이 재기의 눈먼 시간을 처음부터 센다
        // The sample interval follows the mode's hold time, and guard polling never runs less
        // often than sampling, capped at GuardPoll.
        _sampleEvery = SampleEvery(mode.MinHold);
        _guardPoll = _sampleEvery < GuardPoll ? _sampleEvery : GuardPoll;
        _lastPoll = DateTime.MinValue;
        onPhase?.Invoke(false);

        // 단일 스레드로 본다(되풀이 못 함).
        var (single, bad) = RayRunner.Render(plan, plan.SingleSamples, 1, onTile,
            NotNormal, scene: RayScene.At(0), ct: ct);
        // A failed single-thread pass ends the run before any multi-thread round, with no rates
        // recorded.
        if (bad != RayInvalid.None)
            return RayRunResult.Single(
                new RayScore(null, null, threads, 2, Reason(bad)), mode, null);

        onPhase?.Invoke(true);
        var rounds = new List<RayRound>();
        var wallStart = DateTime.Now;
        // Temperatures from the single-thread pass are dropped so the soak judgement covers
        // multi-thread rounds only.
        lock (_temps) _temps.Clear();
        double? hottest = null;
        SoakEnd ended = SoakEnd.KeepGoing;
        RayInvalid inv = RayInvalid.None;

        do
        {
            if (ct.IsCancellationRequested) { inv = RayInvalid.Cancelled; break; }
            var scene = RayScene.At(rounds.Count);
            onScene?.Invoke(scene);
            var (raysPerSec, bad2) = RayRunner.Render(plan, plan.MultiSamples, threads, onTile,
                NotNormal, scene: scene, ct: ct);
            if (bad2 != RayInvalid.None) { inv = Reason(bad2); break; }
            if (raysPerSec is not > 0) { inv = RayInvalid.TimedOut; break; }

            var finishedAt = DateTime.Now;
            var round = new RayRound(rounds.Count + 1, finishedAt, raysPerSec.Value, scene.Id);
            rounds.Add(round);
            onRound?.Invoke(round);

            lock (_temps)
            {
                foreach (var t in _temps)
                {
                    if (t.Cpu is not { } c) continue;
                    // This keeps the highest CPU temperature seen across all samples so far.
                    if (hottest is null || c > hottest) hottest = c;
                }
            }

            // Non-repeating modes always run exactly one multi-thread round.
            if (!mode.Repeats) break;
            var wall = DateTime.Now - wallStart;
            List<TempSample> snap;
            // The sample list is copied under the lock because sampling keeps appending while the
            // decision runs.
            lock (_temps) snap = _temps.ToList();
            ended = RoundCurve.Stop(
                SoakDecision.Judge(snap, DateTime.Now, mode.MinHold, mode.Cap, false, wallStart, t => t.Cpu).End,
                RoundCurve.Rest(rounds), wall, rounds.Count, mode);
        } while (ended == SoakEnd.KeepGoing);

        var totalWall = DateTime.Now - wallStart;
        if (inv != RayInvalid.None)
        {
            // On failure the single-thread rate is kept but the multi rate is null, so the score
            // is not Usable.
            var failed = new RayScore(null, single, threads, 2, inv);
            return new RayRunResult(failed, rounds.Count > 0 ? rounds[0].RaysPerSec : null, rounds, ended,
                RoundCurve.Rest(rounds), totalWall, hottest, mode, gate.Warm);
        }

        // Sustained rate is used only for repeating modes and falls back to the last round when it
        // yields null.
        var sustained = mode.Repeats ? RoundCurve.Sustained(rounds) : null;
        sustained ??= rounds.Count > 0 ? rounds[^1].RaysPerSec : null;
        var score = new RayScore(sustained, single, threads, 2, RayInvalid.None);
        return new RayRunResult(score, rounds.Count > 0 ? rounds[0].RaysPerSec : null, rounds, ended,
            RoundCurve.Rest(rounds), totalWall, hottest, mode, gate.Warm);
    }

    /// <summary>시작 조건. 평균이 아니라 지금 순간의 온도를 본다.</summary>
    public BenchStart Gate(RayMode mode)
    {
        double? cpu = null;
        // Reads the instantaneous temperature, not an average, so a brief spike can block the
        // start.
        try { cpu = _read().CpuTemp; }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException)
        {
            // 못 읽어도 여기서 끊지 않는다 — 읽지 못한 것은 CanStart 가 거른다.
        }
        return BenchStartGate.Judge("cpu", cpu, WallPower.OnBattery(), mode.Repeats);
    }

    /// <summary>
    /// A Throttled stop caused by a blind period is reported as Blind so the user is told to check
    /// the sensors.
    /// </summary>
    private RayInvalid Reason(RayInvalid raw) =>
        raw == RayInvalid.Throttled && EndedBlind ? RayInvalid.Blind : raw;
    /// <summary>시작한 재기가 눈먼 시간이 길어져 멈췄는지.</summary>
    public bool EndedBlind { get; private set; }

    public string StartWhy { get; private set; } = "";

    /// <summary>온도를 이만큼 읽지 못하면 멈추는 눈먼 시간의 기본값. <see cref="EndedBlind"/>·<see cref="RayInvalid.Blind"/>의 기준.</summary>
    public static TimeSpan BlindGrace => SoakDecision.BlindGrace;

    /// <summary>라운드별 센서 표본 간격.</summary>
    public static TimeSpan SampleEvery(TimeSpan hold)
    {
        if (hold <= TimeSpan.Zero) return TimeSpan.FromSeconds(1);
        // One hold is split into SamplesPerHold pieces, clamped to between 5 ms and 1 s; a 90 s
        // hold gives 500 ms, and a zero or negative hold gives 1 s.
        var t = TimeSpan.FromTicks(hold.Ticks / SamplesPerHold);
        if (t < TimeSpan.FromMilliseconds(5)) return TimeSpan.FromMilliseconds(5);
        if (t > TimeSpan.FromSeconds(1)) return TimeSpan.FromSeconds(1);
        return t;
    }

    private TimeSpan _sampleEvery = TimeSpan.FromSeconds(1);
    private readonly List<TempSample> _temps = new();

    /// <summary>최소 유지 시간 한 번 동안 모으는 표본 수.</summary>
    public const int SamplesPerHold = 180;
    public static TimeSpan GuardPoll { get; } = TimeSpan.FromMilliseconds(250);
    private TimeSpan _guardPoll = GuardPoll;
    readonly TimeSpan _blindGrace;
    DateTime? _blindSince;
    DateTime _lastPoll = DateTime.MinValue;
    readonly object _pollGate = new();

    /// <summary>read 로 센서 표를 읽는다. guard 가 없으면 공장 기본값으로 만든다.</summary>
    public RayBenchSession(Func<SafetyReadings> read, string cpuName = null, SafetyGuard guard = null,
        TimeSpan? blindGrace = null)
    {
        _read = read;
        _cpuName = cpuName;
        // Without a supplied guard, factory default limits apply.
        _guard = guard ?? new SafetyGuard(SafetyGuard.FactoryDefaults());
        // The blind grace defaults to the shared soak value unless the caller overrides it.
        _blindGrace = blindGrace ?? BlindGrace;
    }

    bool _lastNotNormal;
}
