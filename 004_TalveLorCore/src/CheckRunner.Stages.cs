/*
 * Runs the body of each check stage. Each stage method drives a load or probe, adds problems to
 * the shared findings list through Find, notes what it could not measure, and returns a status and
 * a one-line note, usually through Verdict, which compares the finding count before and after the
 * stage. Preflight samples the sensors itself and can refuse to load; Refuse and StopLoad set
 * _stop, and the runner then skips every later stage. Load methods read Scale() while they run, so
 * the safety guard can lower the load mid-stage. Cancellation arrives through the token linked to
 * _load. Soak runs a load on a background task and judges thermal equilibrium once a second from
 * the samples that Tick collects.
 */
using TalveLor.Core.Engines;
using TalveLor.Core.Gpu;
using TalveLor.Core.Persistence;
using TalveLor.Core.Report;
using TalveLor.Core.Safety;
using TalveLor.Core.Storage;
using TalveLor.Core.Thermal;
using StageEnd = (TalveLor.Core.Persistence.StageStatus Status, string Note);

namespace TalveLor.Core;

/// <summary>단계마다 하는 일.</summary>
public sealed partial class CheckRunner
{
    /// <summary>
    /// Converts an adapter's dedicated VRAM bytes to MB, for the test budget and the coverage note.
    /// </summary>
    const long MiB = 1024 * 1024;
    /// <summary>
    /// Element count passed to the vector/scalar verify kernels and to each integer round.
    /// </summary>
    const int VerifyElements = 4096;
    /// <summary>캐시 스레싱 버퍼 — 마지막 단계 캐시보다 크게 잡아 매번 메모리까지 다녀오게 한다.</summary>
    const int CacheKb = 64 * 1024;
    /// <summary>
    /// Round count handed to the instruction check, which runs once per CPU stage.
    /// </summary>
    const int InstructionRounds = 100_000;
    /// <summary>메모리 한 띠의 크기 — 예상 시간(<see cref="RunTimePlan.MemorySeconds"/>)도 1GiB 마다 한 띠로 센다.</summary>
    const int BandMb = 1024;
    /// <summary>비트 이동 패턴의 비트 수 — 예상 시간의 훑기 횟수(69 = 기본 5 + 16비트 × 4회)와 같다.</summary>
    const int WalkingBits = 16;
    /// <summary>
    /// One fixed seed shared by the moving-inversion, random-address and modulo memory passes.
    /// </summary>
    const ulong Seed = 0x5A5A_C3C3_9696_0F0FUL;
    /// <summary>사전 건강검진이 보는 지난 하드웨어 오류 기록의 기간.</summary>
    static readonly TimeSpan PriorWhea = TimeSpan.FromDays(1);

    /// <summary>
    /// The topology is detected once, when the runner is built, and both AllCores and the per-core
    /// split use it.
    /// </summary>
    readonly CpuTopology _topology = CpuTopology.Detect();

    /// <summary>고정할 수 있는 논리 코어 (스레드 고정 마스크가 64비트라 그 안의 것만).</summary>
    IReadOnlyList<int> AllCores => _topology.Cores.Select(c => c.LogicalIndex).Where(i => i < 64).ToList();

    /// <summary>
    /// Samples the sensors about once a second for PreflightWindow before any load starts. For
    /// example, a 30-second window gives roughly 31 samples. It then tightens the CPU limit, checks
    /// the guard's required readings, judges the idle temperature and reads the last day of
    /// hardware error records. Any refusal sets _stop, so no later stage runs.
    /// </summary>
    StageEnd Preflight()
    {
        // Run sets _load before any stage runs, so its token is available here.
        var ct = _load!.Token;
        var from = DateTime.Now;
        Tick();
        while (DateTime.Now < from + _opt.PreflightWindow)
        {
            // WaitOne returns true as soon as the token is cancelled, so cancellation throws at
            // once instead of after the full second.
            if (ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(1))) ct.ThrowIfCancellationRequested();
            Tick();
        }
        // _last holds the readings from the most recent Tick.
        var r = _last;
        // The constructor set the limit with no measured Tjmax; it is set again now that a
        // measured value may be known.
        LimitCpu(r.CpuTjmaxMeasured);
        if (!_guard.CanStartLoad(r, out var missing, _sys.HasDiscreteGpu)) return Refuse(missing);

        // Only samples taken in this window count, and OfType drops the samples that had no CPU
        // temperature.
        var idle = Samples(from).Select(t => t.Cpu).OfType<float>().ToList();
        var sustained = IdleTempRule.Sustained(idle);
        // With no usable samples, the peak passed in is null rather than a maximum over an empty
        // list.
        var (verdict, message) = IdleTempRule.Judge(sustained, idle.Count > 0 ? idle.Max() : null, _sys.Cpu.Name, r.CpuTjmaxMeasured);
        if (verdict == IdleVerdict.Block) return Refuse(message);
        if (verdict == IdleVerdict.Warn) { _env.Add(message); Say("WARN", "preflight", message); }
        Journal(j => { j.State.IdleTempBaseline = sustained; j.Heartbeat(); });

        var (readable, prior) = WheaMonitor.ReadRecentChecked(PriorWhea);
        // The &= keeps the flag false once any WHEA read has failed during the run.
        _wheaReadable &= readable;
        var fatal = prior.Where(e => e.IsFatal).ToList();
        // Only fatal records block the load; corrected ones are not acted on here.
        if (fatal.Count > 0)
            return Refuse("최근 하드웨어 오류 기록이 있어 부하를 걸지 않습니다 — " + string.Join(" · ", WheaExplain.Summarize(fatal)));
        if (RivalMonitors.Note() is { } rivals) { _env.Add(rivals); Say("WARN", "preflight", rivals); }
        return (StageStatus.Passed, message);
    }

    /// <summary>부하를 걸지 않기로 했다 — 남은 단계는 하지 않는다.</summary>
    StageEnd Refuse(string why)
    {
        // Run checks _stop before each remaining stage and records those stages as skipped with
        // this reason.
        _stop = why;
        return (StageStatus.Aborted, why);
    }

    /// <summary>
    /// Runs an all-core load whose level starts at the ramp's first scale and steps up whenever
    /// LoadRamp advances. The guard's Scale() multiplies that level on every read.
    /// </summary>
    StageEnd Ramp(CancellationToken ct)
    {
        // When the guard has no CPU limit, the ramp is judged against IdleTempRule.UnknownTjmax.
        var ramp = new LoadRamp(RunSpans.RampHoldPerStep, _guard.CpuTempLimit ?? IdleTempRule.UnknownTjmax);
        ramp.Start(DateTime.Now, _last.CpuTemp);
        _loadRan = true;
        // level is written by this loop and read by the worker thread, which is why Volatile is
        // used on both sides.
        var level = ramp.CurrentScale;
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The load calls the scale delegate while it runs, so a new level or a lower guard scale
        // takes effect without restarting.
        var work = Task.Run(() => CpuHeavyLoad.RunAllCores(AllCores, RunSpans.Ramp(), stop.Token, () => Volatile.Read(ref level) * Scale()));
        // The loop ends when the ramp completes, when the load finishes its own span, or when the
        // token is cancelled.
        while (!ramp.Completed && !work.IsCompleted && !ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
        {
            var v = ramp.Tick(DateTime.Now, _last.CpuTemp);
            // StopLoad cancels _load, whose token is ct. The loop then exits, and the throw after
            // work.Result turns into an Aborted stage in RunStage.
            if (v.Action == RampAction.Abort) StopLoad(v.Message);
            else if (v.Action == RampAction.Advance) { Volatile.Write(ref level, v.Scale); Say("INFO", "ramp", v.Message); }
        }
        // work.Result blocks until the worker has stopped, so the throw below never leaves the
        // load running.
        stop.Cancel();
        var r = work.Result;
        ct.ThrowIfCancellationRequested();
        if (r.Passed) return (StageStatus.Passed, "30 → 60 → 100% 로 올렸습니다");
        Find($"CPU 계산 오류 — 예열 중 원소 {r.DivergedAt} 의 값이 달랐습니다");
        return (StageStatus.Failed, "예열 중 계산 오류");
    }

    /// <summary>
    /// In sequential mode, the stage loads one physical core at a time, then all cores, the cache
    /// and the integer units. Otherwise it runs one simultaneous all-core load plus a single
    /// integer round. Both modes then check instructions and optionally add the swing, low-load and
    /// solo soak runs.
    /// </summary>
    StageEnd Cpu(CancellationToken ct)
    {
        _loadRan = true;
        // Verdict compares against this count, so only findings added during this stage decide its
        // status.
        var before = _findings.Count;
        var physical = _topology.OnePerPhysicalCore();
        string how;
        if (_opt.CpuPerCoreSequential)
        {
            // The per-core span is derived from the option and the number of physical cores.
            var per = RunSpans.CpuPerCoreFor(_opt.CpuPerCore, physical.Count);
            foreach (var core in physical)
            {
                // Pinning uses a 64-bit mask, so cores at index 64 or above are skipped and
                // listed, as in AllCores.
                if (core.LogicalIndex >= 64)
                {
                    _skippedCore.Add($"코어 #{core.LogicalIndex} — 처리기 그룹 밖이라 이 코어만 따로 돌리지 못했습니다");
                    continue;
                }
                Say("INFO", "cpu", $"코어 #{core.LogicalIndex} — {per.TotalSeconds:0}초");
                // A one-element core list pins the load to that core alone.
                var r = CpuHeavyLoad.RunAllCores([core.LogicalIndex], per, ct, Scale);
                ct.ThrowIfCancellationRequested();
                // Verifies + 1 turns the count of passed checks into the ordinal of the failing
                // one; for example, 2 passed checks gives "3번째".
                if (!r.Passed) Find($"CPU 코어 #{core.LogicalIndex} 계산 오류 — {r.Verifies + 1}번째 검산에서 원소 {r.DivergedAt} 의 값이 달랐습니다");
            }
            // A null DivergedPath falls back to the generic label "벡터 경로".
            var all = CpuVerifyKernel.RunAllCores(AllCores, RunSpans.CpuAllCorePass(_opt.CpuPerCore), VerifyElements, ct, Scale);
            if (!all.Passed) Find($"CPU 코어 #{all.CoreIndex} 검산 오류 — {all.DivergedPath ?? "벡터 경로"} 결과가 스칼라 기준과 다릅니다");
            // CacheKb is 64 MiB, a buffer chosen to be larger than the last-level cache.
            var cache = CpuVerifyKernel.RunCacheThrash(RunSpans.CacheThrash(_opt.CpuPerCore), CacheKb, ct, Scale);
            if (!cache.Passed) Find($"CPU 캐시 검산 오류 — 읽은 값이 기대와 다릅니다 (차이 {cache.Divergence:X16})");
            IntegerVerify(RunSpans.IntegerVerify(_opt.CpuPerCore), ct);
            how = $"코어 {physical.Count}개 하나씩 · 전체 코어 · 캐시 · 정수 검산";
        }
        else
        {
            var r = CpuHeavyLoad.RunAllCores(AllCores, RunSpans.CpuWhole(_opt.CpuPerCore, physical.Count), ct, Scale);
            ct.ThrowIfCancellationRequested();
            if (!r.Passed) Find($"CPU 계산 오류 — 전체 부하 중 원소 {r.DivergedAt} 의 값이 달랐습니다");
            // A zero span still runs exactly one integer round, because IntegerVerify loops with
            // do-while.
            IntegerVerify(TimeSpan.Zero, ct);
            how = $"{AllCores.Count}스레드 동시 부하 · 정수 검산";
        }
        foreach (var m in CpuInstructionKernel.Verify(InstructionRounds, ct))
            Find($"CPU 명령어 {m.Instruction} 결과가 틀립니다 — {m.Detail}");
        if (_opt.SwingLoad)
        {
            var swing = new LoadModulator(RunSpans.ComboSteps, RunSpans.SwingHoldPerStep, RunSpans.SwingRounds);
            swing.Start(DateTime.Now);
            // The modulator sets the share at each moment, and the guard scale still multiplies
            // it.
            var r = CpuHeavyLoad.RunAllCores(AllCores, swing.Total, ct, () => swing.Now(DateTime.Now) * Scale());
            ct.ThrowIfCancellationRequested();
            if (!r.Passed) Find($"CPU 계산 오류 — 부하를 오르내리는 중 원소 {r.DivergedAt} 의 값이 달랐습니다");
            how += " · 부하 오르내림";
        }
        if (_opt.LowLoadJitter)
        {
            // The kernel keeps its loop at the given share through DutyCycleThrottle.
            var r = CpuVerifyKernel.RunAllCores(AllCores, RunSpans.JitterSpan, VerifyElements, ct, () => RunSpans.JitterLoad * Scale());
            if (!r.Passed) Find($"CPU 코어 #{r.CoreIndex} 검산 오류 — 낮은 부하에서 {r.DivergedPath ?? "벡터 경로"} 결과가 다릅니다");
            how += " · 낮은 부하 검산";
        }
        if (_opt.SoloSoaks)
            how += " · " + Soak(SoakKind.CpuOnly, TimeSpan.Zero, RunSpans.SoloHoldOf(_opt.SoloHoldTarget), CpuPower, ct).Label + " 열평형";
        return Verdict(before, how);
    }

    /// <summary>
    /// 정수 연산을 벡터·스칼라로 풀어 맞는지 본다 (한 번은 반드시). 오류를 넣은 검사는 일부러 틀린 기대값을 넘겨
    /// 같은 판정을 거쳐 실패하게 한다.
    /// </summary>
    void IntegerVerify(TimeSpan span, CancellationToken ct)
    {
        // With CPU fault injection, the expected value has its lowest bit flipped. For example,
        // scalar 0x10 gives expected 0x11, which a correct vector result of 0x10 cannot match, so
        // the failure goes through the normal path.
        var wrong = _opt.Inject == FaultInjection.Cpu ? 1UL : 0UL;
        // With a zero span, until is already past after the first round, so exactly one round
        // runs.
        var until = DateTime.Now + span;
        do
        {
            ct.ThrowIfCancellationRequested();
            var (vector, scalar) = CpuVerifyKernel.IntegerRound(VerifyElements);
            var expected = scalar ^ wrong;
            // The method returns at the first mismatch, so each call adds at most one finding.
            if (vector != expected)
            {
                Find($"CPU 정수 연산 검산 오류 — 결과 {vector:X16} · 기대 {expected:X16}");
                return;
            }
        } while (DateTime.Now < until);
    }

    /// <summary>
    /// Holds memory up to the grade's floor in bands of at most BandMb and tests the bands in
    /// order, stopping at the first error. The plan's memory estimate is then redone with the
    /// amount actually held.
    /// </summary>
    StageEnd Memory(CancellationToken ct)
    {
        _loadRan = true;
        var before = _findings.Count;
        using var held = new HeldChunks();
        var bands = new List<byte[]>();
        // Each request is the smaller of a band and what remains. For example, a 2,560 MB floor
        // takes 1,024, 1,024 and then 512 MB. The loop also stops when Take returns null.
        while (held.HeldMb < _opt.MemoryFloorMb && held.Take(Math.Min(BandMb, _opt.MemoryFloorMb - held.HeldMb), out _) is { } band)
            bands.Add(band);
        // Holding less than the floor is recorded as unmeasured, not as a finding.
        if (held.HeldMb < _opt.MemoryFloorMb)
            _unmeasured.Add($"메모리 — 등급이 정한 {_opt.MemoryFloorMb:N0}MB 가운데 {held.HeldMb:N0}MB 만 잡아 검사했습니다");
        Refine("memory", RunTimePlan.MemorySeconds(held.HeldMb, _opt.MemoryWalkingOnes, _opt.CpuPerCore));
        foreach (var band in bands)
        {
            // Only the first band with an error is reported, and the loop stops there.
            if (MemoryBand(band, ct) is not { } e) continue;
            Find($"메모리 오류 — {e.Pass}: {e.ByteOffset:N0}번째 바이트에서 기대 {e.Expected:X16} · 실제 {e.Actual:X16} ({e.BitsFlipped}비트 뒤집힘)");
            break;
        }
        return Verdict(before, $"{held.HeldMb:N0}MB 패턴 검사" + (_opt.MemoryWalkingOnes ? " · 비트 이동 · 무작위 순서" : ""));
    }

    /// <summary>
    /// 한 띠에 패턴을 차례로 — 첫 오류에서 멈춘다. 오류를 넣은 검사는 모듈로 패턴의 검증 직전 훅에서 한 비트를 뒤집는다.
    /// </summary>
    MemErrorReport? MemoryBand(Memory<byte> band, CancellationToken ct)
    {
        var walking = _opt.MemoryWalkingOnes;
        var inject = _opt.Inject == FaultInjection.Memory;
        // Each ?? runs the next pass only when the previous one returned no error. A null from an
        // optional pass lets the chain continue, so the first error found ends the band. The
        // modulo pass runs only with walking ones or memory injection, and injection's hook flips
        // bit 0 of the band's first byte.
        return MemoryPatternTest.RunMovingInversions(band, Seed, null, ct)
            ?? (walking ? MemoryPatternTest.RunWalkingOnes(band, null, ct, WalkingBits) : null)
            ?? AddressPattern(band)
            ?? MemoryPatternTest.RunCrossTraffic(band, RunSpans.MemoryCross(_opt.CpuPerCore), Environment.ProcessorCount, null, ct)
            ?? (walking ? MemoryPatternTest.RunRandomAddress(band, RunSpans.MemoryRandom(_opt.CpuPerCore), Seed, null, ct) : null)
            ?? (walking || inject
                ? MemoryPatternTest.RunModulo(band, RunSpans.MemoryModulo(_opt.CpuPerCore), Seed, null, ct,
                    inject ? b => b.Span[0] ^= 1 : null)
                : null);
    }

    static MemErrorReport? AddressPattern(Memory<byte> band)
    {
        MemoryPatternTest.FillAddressPattern(band);
        return MemoryPatternTest.VerifyAddressPattern(band);
    }

    /// <summary>
    /// Tests each selected adapter in turn: VRAM, compute and render at each level, codec profiles
    /// and video decode. The first engine that initialises is kept for the soaks that follow, and
    /// the finally block disposes it.
    /// </summary>
    StageEnd Gpu(CancellationToken ct)
    {
        var before = _findings.Count;
        _gpuCaps = GpuCapabilityProbe.Read();
        // A null or empty Gpus option selects every adapter; otherwise only the listed indices are
        // tested.
        var adapters = GpuAdapters.List().Where(a => _opt.Gpus is not { Count: > 0 } picks || picks.Contains(a.Index)).ToList();
        // Levels above GpuMaxLevel, which defaults to 1.0, are dropped.
        var levels = (_opt.GpuLevels ?? RunSpans.GpuLevels).Where(l => l <= (_opt.GpuMaxLevel ?? 1.0)).ToList();
        var renderSpan = _opt.GpuRenderPerLevel ?? RunSpans.GpuRenderPerLevel;
        GpuLoadEngine? soakEngine = null;
        try
        {
            foreach (var a in adapters)
            {
                var engine = new GpuLoadEngine();
                // An adapter that cannot be initialised is noted as unmeasured and disposed, and
                // the loop moves to the next one.
                if (!engine.Initialize(a.Index))
                {
                    _unmeasured.Add($"그래픽카드 {a.Name} — {engine.UnavailableReason}");
                    engine.Dispose();
                    continue;
                }
                _loadRan = true;
                Say("INFO", "gpu", $"{a.Name} — {a.Describe()}");
                // Without a budget option, the adapter's whole dedicated VRAM is used; for
                // example, 8,589,934,592 bytes divided by MiB gives 8,192 MB.
                var vram = engine.TestVram(_opt.VramBudgetMb ?? (int)(a.DedicatedVramBytes / MiB), null, ct);
                if (!vram.Passed) Find($"그래픽카드 {a.Name} VRAM 오류 {vram.ErrorCount:N0}건" + (vram.Note is { } n ? " — " + n : ""));
                if (VramCoverage.Note(vram.VramTestedMb, a.DedicatedVramBytes / (double)MiB) is { } cover) _unmeasured.Add(cover);
                foreach (var level in levels)
                    if (engine.RunCompute(RunSpans.GpuComputePerLevel, level, null, ct, Scale) is { Passed: false } c)
                        Find($"그래픽카드 {a.Name} 연산 오류 {c.ErrorCount:N0}건 (부하 {level:P0})");
                using (var render = new GpuRenderEngine())
                {
                    if (!render.Initialize(a.Index)) _unmeasured.Add($"그래픽카드 {a.Name} 렌더링 검산 — {render.UnavailableReason}");
                    else
                        foreach (var level in levels)
                            if (render.RunRenderVerify(renderSpan, level, null, ct, Scale) is { Passed: false } p)
                                Find($"그래픽카드 {a.Name} 렌더링 오류 {p.ErrorCount:N0}건 (부하 {level:P0})");
                }
                // Codec profiles are keyed by adapter name, so a later adapter with the same name
                // replaces the earlier entry.
                _codecs[a.Name] = MediaCodecs.DecodeProfiles(a.Index);
                var video = VideoDecodeCheck.Run(a.Index, ct);
                if (!video.Measured) _unmeasured.Add($"그래픽카드 {a.Name} 영상 디코딩 — {video.Note}");
                else if (!video.Matched) Find($"그래픽카드 {a.Name} 영상 디코딩 결과가 소프트웨어와 다릅니다 — {video.Note}");
                // Every engine after the first is disposed here.
                if (soakEngine is null) soakEngine = engine;
                else engine.Dispose();
            }
            if (soakEngine is null)
            {
                // Init failures were already noted per adapter, so only the no-adapter case adds
                // an unmeasured line here.
                var why = adapters.Count == 0 ? "검사할 그래픽 어댑터를 찾지 못했습니다" : "그래픽카드 검사를 준비하지 못했습니다";
                if (adapters.Count == 0) _unmeasured.Add("그래픽카드 — " + why);
                if (_opt.ComboPeak) _unmeasured.Add("CPU·그래픽카드 동시 부하 — 그래픽카드에 부하를 걸 수 없어 하지 못했습니다");
                // A zero value removes the gpu phase from the time plan.
                Refine("gpu", 0);
                return (StageStatus.Skipped, why);
            }
            // The fixed-function check runs once for the stage, not once per adapter.
            using (var fixedFunction = new GpuFixedFunction())
            {
                if (!fixedFunction.Initialize()) _unmeasured.Add("그래픽카드 겹쳐 그리기·텍스처 회로 — " + fixedFunction.UnavailableReason);
                else if (fixedFunction.Run(ct) is { Passed: false } f) Find($"그래픽카드 겹쳐 그리기·텍스처 회로 오류 {f.ErrorCount:N0}건" + (f.Note is { } n ? " — " + n : ""));
            }
            var how = $"그래픽카드 {adapters.Count}개 · VRAM · 연산 · 렌더링";
            if (_opt.ComboPeak)
            {
                var hold = RunSpans.ComboHold(RunSpans.ComboSoakOf(_opt.ComboHoldTarget, _opt.CpuPerCore, _opt.ComboEquilibrium));
                // The local copy is what the load lambda captures.
                var engine = soakEngine;
                // In the combo soak, the GPU and CPU loads run together through Parallel.Invoke
                // and share the same scale and token.
                how += " · " + Soak(SoakKind.Combo, RunSpans.ComboSoakFor(TimeSpan.Zero), hold,
                    (span, scale, t) => Parallel.Invoke(() => GpuPower(engine, span, scale, t), () => CpuPower(span, scale, t)), ct).Label;
            }
            if (_opt.SoloSoaks)
            {
                // A cancellation during the gap between soaks throws instead of starting the GPU
                // soak.
                if (ct.WaitHandle.WaitOne(RunSpans.SoloGap)) ct.ThrowIfCancellationRequested();
                var engine = soakEngine;
                how += " · " + Soak(SoakKind.GpuOnly, TimeSpan.Zero, RunSpans.SoloHoldOf(_opt.SoloHoldTarget),
                    (span, scale, t) => GpuPower(engine, span, scale, t), ct).Label;
            }
            return Verdict(before, how);
        }
        finally { soakEngine?.Dispose(); }
    }

    StageEnd StorageStage(CancellationToken ct)
    {
        var before = _findings.Count;
        // Only the disks the options name (their positions in the scan), else every disk.
        var storage = _opt.Disks is { } picked ? _sys.Storage.Where((_, i) => picked.Contains(i)).ToList() : _sys.Storage;
        // The health probe takes a fresh sensor read and matches disks by model name.
        foreach (var d in DiskHealthProbe.Read(_hub.Read(), storage.Select(s => s.Model)))
        {
            // A faulty disk becomes a finding; a disk that only needs attention becomes an
            // observation.
            if (d.IsFaulty)
                Find($"저장장치 {d.Model} — 운영체제가 이상을 보고합니다 (상태 {d.Health}" + (d.PredictFailure == true ? " · 고장 예측" : "")
                     + (d.SpareRemainPercent is { } spare ? $" · 예비 블록 {spare:0}%" : "") + ")");
            else if (d.NeedsAttention)
                _observations.Add($"저장장치 {d.Model} — 수명이나 예비 블록이 많이 줄었습니다. 교체 시기를 살펴보십시오");
        }
        _disks = SmartLifeProbe.Read(storage);
        if (!_disks.Any(k => k.HasAnyData)) _unmeasured.Add("저장장치 SMART — 이 PC 에서 사용 이력을 읽지 못했습니다");
        var how = $"저장장치 {storage.Count}개 상태";
        if (_opt.ComboPeak)
        {
            // Disks with no drive index are dropped, and the physical-drive path is built from
            // each remaining index.
            var drives = storage.Select(d => (Index: SmartLifeProbe.DriveIndexOf(d), Disk: d)).Where(x => x.Index is not null)
                .Select(x => (x.Index!.Value, $@"\\.\PhysicalDrive{x.Index}", (long)x.Disk.SizeBytes)).ToList();
            var r = ChipsetLoad.Run(drives, RunSpans.ChipsetLoad(_opt.CpuPerCore), null, ct);
            ct.ThrowIfCancellationRequested();
            if (r.Ran) how += $" · {r.Drives}개 동시 읽기 {r.TotalMbps:N0}MB/s";
            else _unmeasured.Add("저장장치 동시 읽기 부하 — " + r.Note);
        }
        return Verdict(before, how);
    }

    StageEnd Link()
    {
        var before = _findings.Count;
        var links = PcieLinkProbe.Read();
        var gpu = _sys.PrimaryGpu?.Name;
        // Link speed is judged with the primary GPU's name, which may be null.
        var speed = PcieVerdict.JudgeSpeed(links, gpu);
        if (speed.IsUnmeasured) _unmeasured.Add("부품 연결 속도 — " + speed.Why);
        _observations.AddRange(PcieVerdict.Judge(links, gpu).Select(f => $"PCIe {f.Device} — {f.Detail}"));
        // Only what happened since the check began counts, with a minute of slack for the clock.
        var window = DateTime.Now - _startedAt + TimeSpan.FromMinutes(1);
        var flaps = LinkStability.Read(window);
        if (flaps.AnyUnreadable) _unmeasured.Add("검사 중 연결 끊김 — 읽지 못했습니다: " + string.Join(" · ", flaps.Unreadable));
        _observations.AddRange(LinkStability.Concerns(flaps.Flaps));
        // Driver recoveries in this window become findings, while link flaps become observations
        // only.
        var tdr = GpuDriverRecovery.Read(window);
        if (tdr.Unreadable is { } why) _unmeasured.Add("검사 중 그래픽 드라이버 복구 — " + why);
        foreach (var c in GpuDriverRecovery.Concerns(tdr, duringCheck: true)) Find(c);
        return Verdict(before, speed.IsUnmeasured ? "연결 속도 정보 없음" : speed.Why);
    }

    /// <summary>
    /// Example: with 3 findings before and 5 now, the stage fails with "… — 이상 2건". Findings added
    /// from load threads during the stage count too.
    /// </summary>
    StageEnd Verdict(int before, string how)
        => _findings.Count > before
            ? (StageStatus.Failed, $"{how} — 이상 {_findings.Count - before}건")
            : (StageStatus.Passed, how + " — 이상 없음");

    /// <summary>
    /// 열평형 부하 — <paramref name="ramp"/> 동안 단계로 올린 뒤 <paramref name="hold"/> 까지 유지하며,
    /// 이 구간의 표본만으로 <see cref="SoakDecision"/> 이 끝을 정한다.
    /// </summary>
    SoakRun Soak(SoakKind kind, TimeSpan ramp, TimeSpan hold, Action<TimeSpan, Func<double>, CancellationToken> load, CancellationToken ct)
    {
        var start = DateTime.Now;
        // Samples are judged only from the end of the ramp onward.
        var from = start + ramp;
        // Before the ramp ends, the step index is elapsed time divided by ComboRampPerStep, capped
        // at the last step. For example, 2.5 steps elapsed picks index 2.
        double Level() => DateTime.Now >= from ? 1.0
            : RunSpans.ComboSteps[Math.Min(RunSpans.ComboSteps.Length - 1, (int)((DateTime.Now - start) / RunSpans.ComboRampPerStep))];
        // The full hold is required with HoldFullSoak, or for a combo soak without equilibrium;
        // otherwise the soak may end once the decision says it has settled.
        var min = _opt.HoldFullSoak || (kind == SoakKind.Combo && !_opt.ComboEquilibrium) ? hold : TimeSpan.Zero;
        SoakDecision.Verdict Judge()
        {
            var win = Samples(from);
            // The throttle flag and the sensor to watch, chosen by the soak kind and by whether
            // there is no discrete GPU, go into the decision.
            return SoakDecision.Judge(win, DateTime.Now, min, hold, ThermalVerdict.Judge(win).State == ClockState.Throttled,
                from, SoakRun.Sensor(kind, !_sys.HasDiscreteGpu));
        }
        Say("INFO", "soak", $"열평형 부하 — 길어야 {(ramp + hold).TotalMinutes:0.#}분");
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The load gets ramp + hold as its span; its level is the ramp step times the guard scale.
        var work = Task.Run(() => load(ramp + hold, () => Level() * Scale(), stop.Token));
        SoakDecision.Verdict? v = null;
        while (!work.IsCompleted && !ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(1)))
            if (DateTime.Now >= from && !(v = Judge()).KeepGoing) break;
        stop.Cancel();
        // Only cancellation exceptions are swallowed; any other load failure propagates.
        try { work.Wait(); }
        catch (AggregateException e) when (e.Flatten().InnerExceptions.All(x => x is OperationCanceledException)) { }
        ct.ThrowIfCancellationRequested();
        // A new judgement is made if none was made or the last one still said to keep going, for
        // example when the load ended by its own span.
        if (v is null || v.KeepGoing) v = Judge();

        var run = new SoakRun(kind, from, DateTime.Now, v);
        _soaks.Add(run);
        Journal(j => { j.State.SoakFrom = run.From; j.State.SoakTo = run.To; j.Heartbeat(); });
        Say(v.End is SoakEnd.Ended ? "OK" : "WARN", "soak", $"{run.Label} — {v.Why}");
        // Ending still rising or at the clock cap becomes an observation.
        if (v.End is SoakEnd.StillRising or SoakEnd.ClosedAtClockCap) _observations.Add($"{run.Label} 열평형 — {v.Why}");
        return run;
    }

    /// <summary>CPU 전력 부하 — 누산기 블록으로 (없으면 FMA 부하로), 값이 어긋나면 이상으로 적는다.</summary>
    void CpuPower(TimeSpan span, Func<double> scale, CancellationToken ct)
    {
        // Without the power kernel, the FMA load over AllCores is used instead.
        if (!PowerVirusKernel.Available)
        {
            if (CpuHeavyLoad.RunAllCores(AllCores, span, ct, scale) is { Passed: false } h)
                Find($"CPU 계산 오류 — 열평형 부하 중 원소 {h.DivergedAt} 의 값이 달랐습니다");
            return;
        }
        // The power kernel runs on ProcessorCount threads, not on the AllCores list.
        var r = PowerVirusKernel.Run(Environment.ProcessorCount, span, ct, scale);
        if (!r.Clean) Find($"CPU 계산 오류 — 전력 부하 중 {r.Mismatches:N0}번 값이 달랐습니다");
    }

    void GpuPower(GpuLoadEngine engine, TimeSpan span, Func<double> scale, CancellationToken ct)
    {
        var r = engine.RunCompute(span, 1.0, null, ct, scale);
        // A failed result is not recorded once the token is cancelled.
        if (!r.Passed && !ct.IsCancellationRequested) Find($"그래픽카드 연산 오류 {r.ErrorCount:N0}건 — 열평형 부하 중");
    }
}
