using TalveLor.Core.Bench.Ray;
using TalveLor.Core.Power;
using TalveLor.Core.Report;
using TalveLor.Core.Safety;
using TalveLor.Core.Thermal;

namespace TalveLor.Core.Bench.GpuRay;

/// <summary>
/// Reading the GPU ray core's numbers: the rate, its display form, and how it compares with
/// the processor's rate on the same picture.
/// </summary>
public static class GpuRayBench
{
    /// <summary>
    /// Rays per second, from the ray count and the elapsed time — the processor core's rule.
    /// </summary>
    public static double? RaysPerSec(long rays, TimeSpan elapsed) => RayBench.RaysPerSec(rays, elapsed);

    /// <summary>The rate as shown on screen — the processor core's form.</summary>
    public static string Human(double? raysPerSec) => RayBench.Human(raysPerSec);

    /// <summary>
    /// How many times faster the GPU drew than the processor did at the same picture.
    /// <c>null</c> when either side has no positive rate.
    /// </summary>
    public static double? TimesFasterThanCpu(double? gpuRaysPerSec, double? cpuRaysPerSec)
        => gpuRaysPerSec is { } g && cpuRaysPerSec is { } c && c > 0 && g > 0 ? g / c : null;
}

/// <summary>
/// The GPU ray core's session: the start gate, the guard watched while the chip draws, and
/// rounds repeated until the chip's own temperature settles — the same rules the processor
/// session runs under, with the GPU's thermometer in place of the cores'.
/// </summary>
public sealed partial class GpuRayBenchSession
{
    private readonly Func<SafetyReadings> _read;
    private readonly SafetyGuard _guard;
    private readonly string? _cpuName;
    private readonly bool _discrete;
    private bool _lastNotNormal;
    /// <summary>
    /// Since when the verdict could not be made while the chip was drawing.
    /// <c>null</c> while the verdict could be made.
    /// </summary>
    private DateTime? _blindSince;

    /// <summary>How long the verdict may go unmade before the run stops — the processor
    /// session's grace.</summary>
    public static TimeSpan BlindGrace => RayBenchSession.BlindGrace;

    /// <summary>
    /// Whether the run being returned stopped because the verdict went unmade for more than
    /// <see cref="BlindGrace"/>.
    /// </summary>
    public bool EndedBlind { get; private set; }
    /// <summary>
    /// What the start gate said when it let this run go ahead.
    /// </summary>
    public string StartWhy { get; private set; } = "";
    /// <summary>
    /// Temperature samples across the whole run.
    /// </summary>
    private readonly List<TempSample> _temps = new();

    /// <summary>How often a sample is taken, and how often the guard is asked whether the run
    /// may continue — set from the mode at the start of a run.</summary>
    private TimeSpan _sampleEvery = TimeSpan.FromSeconds(1);
    private TimeSpan _guardPoll = RayBenchSession.GuardPoll;
    private DateTime _lastPoll = DateTime.MinValue;
    private readonly object _pollGate = new();

    /// <summary>
    /// hasDiscreteGpu is handed to the guard's start check. With no guard passed in, the guard uses
    /// factory-default limits.
    /// </summary>
    public GpuRayBenchSession(Func<SafetyReadings> read, bool hasDiscreteGpu, string? cpuName = null, SafetyGuard? guard = null)
    {
        _read = read;
        _discrete = hasDiscreteGpu;
        _cpuName = cpuName;
        _guard = guard ?? new SafetyGuard(SafetyGuard.FactoryDefaults());
    }

    /// <summary>
    /// Whether a load run may begin: the guard's start check and the idle temperature rule.
    /// A sensor that cannot be read refuses the start. Not cached.
    /// </summary>
    public Ready CanStart()
    {
        SafetyReadings r;
        try
        {
            r = _read();
        }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException)
        {
            return new Ready(false,
                "온도 센서를 읽지 못해 시작하지 않았습니다 — 지켜보지 못하는 채로 부하를 걸지 않습니다. 센서 프로그램이 함께 돌고 있지 않은지 확인해 주십시오.");
        }

        // The guard's own start check runs before the idle-temperature rule. A refusal from either
        // returns its reason unchanged.
        if (!_guard.CanStartLoad(r, out var why, hasDiscreteGpu: _discrete))
            return new Ready(false, why);

        // A starting temperature too high to let a run go ahead — whichever side is hot.
        var (idle, verdictWhy) = IdleTempRule.Judge(r.CpuTemp, r.GpuTemp ?? r.CpuTemp, _cpuName, r.CpuTjmaxMeasured);
        // With no GPU reading, the CPU temperature stands in on both sides, so the rule still
        // judges from the one sensor that answered.
        if (idle == IdleVerdict.Block) return new Ready(false, verdictWhy);

        return new Ready(true, "");
    }

    public GpuRayScore Run(GpuRayRunner runner, GpuRayPlan plan,
        Action<GpuRayFrame>? onFrame = null, IProgress<double>? onProgress = null,
        CancellationToken ct = default)
    {
        var ready = CanStart();
        // A refused start has no separate kind. It is reported as Throttled, and the gate's reason
        // goes in Detail for Why to show.
        if (!ready.Ok)
            return new GpuRayScore(null, runner.AdapterName, RayHlsl.SceneVersion,
                Invalid: GpuRayInvalid.Throttled, Detail: ready.Why);

        // The stay-awake scope lasts until Run returns, so the machine is held awake for the whole
        // pass.
        using var _ = StayAwake.Begin();
        // Blind state is reset for each run, so an earlier run's EndedBlind cannot turn this run's
        // Throttled into Blind.
        _blindSince = null; EndedBlind = false;
        var raw = runner.Run(plan, onFrame, onProgress, NotNormal, ct);
        // A pass the guard stopped because it could no longer read the sensor is reported
        // as blind, not as throttled.
        return raw with { Invalid = EndedBlind && raw.Invalid == GpuRayInvalid.Throttled
            ? GpuRayInvalid.Blind : raw.Invalid };
    }

    /// <summary>
    /// The measurement repeated round after round on the scene sequence, until the chip's own
    /// temperature and the round curve say the run may stop. A single round scores that
    /// round; repeated rounds score the sustained rate.
    /// </summary>
    public GpuRayRunResult RunRounds(GpuRayRunner runner, GpuRayPlan plan, RayMode mode,
        Action<GpuRayFrame>? onFrame = null, IProgress<double>? onProgress = null,
        Action<RayRound>? onRound = null, Action<BenchStart>? onGate = null,
        Action<RaySceneDef>? onScene = null, CancellationToken ct = default)
    {
        var ready = CanStart();
        if (!ready.Ok)
            return GpuRayRunResult.Single(new GpuRayScore(null, runner.AdapterName,
                RayHlsl.SceneVersion, Invalid: GpuRayInvalid.Throttled, Detail: ready.Why), mode);

        var start = Gate(mode); onGate?.Invoke(start);
        // Only the battery gate refuses here. The temperature gate already ran in CanStart, so a
        // refusal is reported as OnBattery.
        if (!start.Ok)
            return GpuRayRunResult.Single(new GpuRayScore(null, runner.AdapterName,
                RayHlsl.SceneVersion, Invalid: GpuRayInvalid.OnBattery), mode);
        StartWhy = start.Why;

        using var _ = StayAwake.Begin();
        // Blind state is reset for each run, so an earlier run's EndedBlind cannot relabel this
        // one.
        _blindSince = null; EndedBlind = false;
        _sampleEvery      = RayBenchSession.SampleEvery(mode.MinHold);
        // The guard is polled at the shorter of the sample interval and the standard poll, so
        // short holds are never checked less often than they are sampled.
        _guardPoll        = _sampleEvery < RayBenchSession.GuardPoll ? _sampleEvery : RayBenchSession.GuardPoll;
        _lastPoll         = DateTime.MinValue;
        // Samples from an earlier run are dropped, so they cannot feed this run's hottest value or
        // its rest judgement.
        lock (_temps) _temps.Clear();
        var rounds = new List<RayRound>();
        var t0 = DateTime.Now;
        double? hottest = null;
        var end = SoakEnd.KeepGoing; GpuRayInvalid? stop = null; string detail = "";

        // Only the first round warms up.
        var first = true;

        while (true)
        {
            // Honoured between rounds, not inside one — the round is the unit of the count.
            if (ct.IsCancellationRequested) { stop = GpuRayInvalid.Cancelled; break; }

            // The scene is picked by the number of rounds kept so far. The sequence advances only
            // after a round is scored.
            var scene = RayScene.At(rounds.Count);
            onScene?.Invoke(scene);
            var r = runner.Run(plan with { SceneId = scene.Id,
                                           WarmupSeconds = first ? plan.WarmupSeconds : 0 },
                onFrame, onProgress, NotNormal, ct);
            first = false;

            // A round that reports any failure ends the whole run. EndedBlind is checked here
            // because the guard's stop arrives as Throttled.
            if (r.Invalid != GpuRayInvalid.None) {
                stop   = EndedBlind && r.Invalid == GpuRayInvalid.Throttled
                             ? GpuRayInvalid.Blind : r.Invalid;
                detail = r.Detail;
                break;
            }

            // A round that finished without a positive rate is treated as a wrong picture, not as
            // a zero score.
            if (r.RaysPerSec is not { } rate || rate <= 0)
            {
                stop = GpuRayInvalid.WrongImage; detail = r.Detail; break;
            }

            var round = new RayRound(rounds.Count + 1, DateTime.Now, rate, scene.Id);
            rounds.Add(round);
            onRound?.Invoke(round);
            // A single-round mode ends after one scored round, without waiting for temperature.
            if (!mode.Repeats) break;

            // The hottest the chip's own thermometer came to across the run.
            lock (_temps) foreach (var t in _temps)
                if (t.Gpu is { } h && (hottest is null || h > hottest)) hottest = h;

            // Rest judged on the chip's own thermometer, then the round curve decides.
            List<TempSample> cur; lock (_temps) cur = _temps.ToList();
            // Rest is judged only on the GPU column of the samples, with throttled always false.
            // The time limit is left to mode.Cap and the round curve.
            var gpuCool = SoakDecision.Judge(cur, DateTime.Now, mode.MinHold, mode.Cap,
                throttled: false, windowStart: t0, pick: t => t.Gpu);
            var s = RoundCurve.Stop(gpuCool.End, RoundCurve.Rest(rounds),
                                    DateTime.Now - t0, rounds.Count, mode);
            if (s != SoakEnd.KeepGoing) { end = s; break; }
        }

        var elapsed = DateTime.Now - t0;
        var adapter = runner.AdapterName;

        // An interrupted run carries no score.
        if (stop is not null)
            return new GpuRayRunResult(
                new GpuRayScore(null, adapter, RayHlsl.SceneVersion,
                    Invalid: stop.Value, Detail: detail),
                rounds.Count > 0 ? rounds[0].RaysPerSec : null,
                rounds, end, RoundCurve.Rest(rounds), elapsed,
                PeakC: hottest, Mode: mode, WarmStart: start.Warm);

        // Repeated rounds score the sustained rate, falling back to the last round;
        // a single round scores that round.
        var score = mode.Repeats
            ? new GpuRayScore(RoundCurve.Sustained(rounds) ?? rounds[^1].RaysPerSec,
                adapter, RayHlsl.SceneVersion)
            : new GpuRayScore(rounds.Count > 0 ? rounds[0].RaysPerSec : null, adapter, RayHlsl.SceneVersion);

        return new GpuRayRunResult(score,
            rounds.Count > 0 ? rounds[0].RaysPerSec : null,
            rounds, end, RoundCurve.Rest(rounds), elapsed, PeakC: hottest,
            Mode: mode, WarmStart: start.Warm);
    }

    /// <summary>
    /// Whether the run may begin, from the GPU's temperature and wall power.
    /// </summary>
    public BenchStart Gate(RayMode mode)
    {
        double? temp = null;
        // A sensor failure leaves the temperature null instead of refusing. CanStart has already
        // refused unreadable sensors, and the battery check still applies.
        try { temp = _read().GpuTemp; }
        catch (Exception e) when (e is InvalidOperationException or TimeoutException) { }
        return BenchStartGate.Judge("gpu", temp, WallPower.OnBattery(), mode.Repeats);
    }

    /// <summary>Whether a run may start, and why not.</summary>
    public sealed record Ready(bool Ok, string Why);
}
