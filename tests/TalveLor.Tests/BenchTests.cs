/*
 * Checks the benchmark pieces end to end in memory and in temp folders. It covers how metric
 * samples become a value and a reliability flag, and how deviations fall into bands. It covers how
 * section scores add up to a total, how snapshots round-trip through JSON and are trimmed or
 * refused for upload, how the queue and baseline files store one line each, and how the GPU
 * picture check, disk rates and soak stop rules decide. The helpers `M` and `Snap` build every
 * metric and snapshot, so all snapshots share one config key and differ only by unit.
 */
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.GpuRay;
using TalveLor.Core.Bench.Ray;
using TalveLor.Core.Report;
using TalveLor.Core.Storage;
using TalveLor.Core.Thermal;

namespace TalveLor.Tests;

public class BenchTests
{
    /// <summary>
    /// Builds a metric from its key and raw samples; NaN samples are passed through as given so the
    /// tests can see how they are treated.
    /// </summary>
    static BenchMetric M(string key, params double[] samples) => new() { Key = key, Samples = samples.ToList() };

    /// <summary>
    /// Every snapshot gets the same config key and CPU name, so baseline lookups group them
    /// together and only the unit hash tells them apart.
    /// </summary>
    static BenchSnapshot Snap(string unit, params BenchMetric[] metrics)
    {
        var s = new BenchSnapshot { ConfigKey = "cpu|gpu|suite-k3", Cpu = "Test CPU", UnitHash = unit };
        s.Metrics.AddRange(metrics);
        return s;
    }

    [Fact]
    public void Metric_value_is_the_median_of_finite_samples_and_wide_spread_is_unreliable()
    {
        // The NaN is left out, leaving 10, 11 and 12 with median 11; their half range of 1 over 11
        // is the ±9.1% spread noted below.
        var m = M("cpu.single", 10, 12, double.NaN, 11);
        Assert.Equal(11, m.Value);
        Assert.True(m.IsReliable);                        // ±9.1% stays inside the normal band
        // Median 12 and half range 2 over 12 gives ±16.7%, which the metric counts as too wide; a
        // lone finite sample has no spread and passes, while only NaN leaves nothing to judge.
        Assert.False(M("cpu.single", 10, 14, 12).IsReliable);   // ±16.7%
        Assert.True(M("cpu.single", 5).IsReliable);
        Assert.False(M("cpu.single", double.NaN).IsReliable);
        Assert.True(double.IsNaN(M("cpu.single").Value));
    }

    /// <summary>
    /// Only the low side is graded: +25 stays Normal, -10 is still Normal, -15 is SlightlyLow, -25
    /// is Low and -31 is Critical, while NaN has no band.
    /// </summary>
    [Theory]
    [InlineData(double.NaN, Band.Unknown)]
    [InlineData(25, Band.Normal)]
    [InlineData(-10, Band.Normal)]
    [InlineData(-15, Band.SlightlyLow)]
    [InlineData(-25, Band.Low)]
    [InlineData(-31, Band.Critical)]
    public void Classify_puts_the_deviation_in_its_band(double percent, Band band)
        => Assert.Equal(band, Deviation.Classify(percent));

    [Fact]
    public void Percent_turns_the_sign_for_lower_is_better()
    {
        // (80 − 100) / 100 gives -20%; when lower is better the same gap counts as +20%, and a
        // zero reference gives NaN rather than an infinite percent.
        Assert.Equal(-20, Deviation.Percent(80, 100, lowerIsBetter: false), 6);
        Assert.Equal(20, Deviation.Percent(80, 100, lowerIsBetter: true), 6);
        Assert.True(double.IsNaN(Deviation.Percent(80, 0, false)));
    }

    [Fact]
    public void Total_needs_every_section_and_never_counts_a_missing_one_as_zero()
    {
        // 1,007,541 single-core and 2 × 95,165 = 190,330 throughput score 1500 in total without a
        // GPU. Asking for the GPU total gives null because that section is absent, not zero.
        var cpuOnly = BenchScore.Of(Snap("u", M("cpu.single.avx", 1_007_541), M("cpu.throughput", 2 * 95_165)));
        Assert.Null(BenchScore.Total(cpuOnly, withGpu: true));
        Assert.Equal(1500, BenchScore.Total(cpuOnly, withGpu: false)!.Value, 6);
        Assert.Equal(2, BenchScore.SectionCount(cpuOnly));
        Assert.Equal(2.0 / 3, BenchScore.Share(cpuOnly, "cpu.multi")!.Value, 6);

        // An unreliable figure is no figure: its section drops out and the total with it.
        var shaky = BenchScore.Of(Snap("u", M("cpu.single.avx", 1, 3), M("cpu.throughput", 95_165)));
        Assert.Null(BenchScore.Group(shaky, "cpu.single"));
        Assert.Null(BenchScore.Total(shaky, withGpu: false));
    }

    [Fact]
    public void Snapshot_survives_its_json_and_the_upload_copy_drops_blocked_sides()
    {
        // The NaN sample and the Korean cooler text must both come back unchanged from JSON, and
        // malformed JSON gives null instead of throwing.
        var snap = Snap("u1", M("cpu.single", 1.5, double.NaN), M("gpu.throughput", 2500));
        snap.Gpu = "Test GPU";
        snap.Environment.AmbientC = 23.5;
        snap.Environment.CoolerModel = "공랭 타워";
        var back = BenchSnapshot.FromJson(snap.ToJson())!;
        Assert.Equal(snap.ConfigKey, back.ConfigKey);
        Assert.Equal(23.5, back.Environment.AmbientC);
        Assert.Equal("공랭 타워", back.Environment.CoolerModel);
        Assert.True(double.IsNaN(back.Metrics[0].Samples[1]));
        Assert.Null(BenchSnapshot.FromJson("{ not json"));

        // A gate holding a GPU reason drops every GPU metric and blanks the GPU name in the upload
        // copy, while the original snapshot keeps both of its metrics.
        var up = snap.ForUpload(new BenchGate(Gpu: "이름을 믿을 수 없습니다"));
        Assert.Equal(["cpu.single"], up.Metrics.Select(m => m.Key));
        Assert.Equal("", up.Gpu);
        Assert.Equal(2, snap.Metrics.Count);
    }

    [Fact]
    public void A_snapshot_carrying_a_serial_is_refused_and_never_reaches_the_outbox()
    {
        // A serial in a free-text field is reported by the audit, and enqueueing then throws
        // before anything is written, so the pending count stays zero.
        var dir = Directory.CreateTempSubdirectory("talvelor-bench-").FullName;
        var snap = Snap("u1", M("cpu.single", 1));
        snap.Environment.CoolerModel = "LUX-20260101";
        Assert.Contains("검사 시리얼이 포함되어 있습니다", snap.AuditForUpload());
        Assert.Throws<ArgumentException>(() => UploadQueue.Enqueue(dir, snap));
        Assert.Equal(0, UploadQueue.PendingCount(dir));
    }

    [Fact]
    public void Queue_and_baseline_keep_one_line_per_snapshot()
    {
        var dir = Directory.CreateTempSubdirectory("talvelor-bench-").FullName;
        UploadQueue.Enqueue(dir, Snap("u1", M("cpu.single", 1)));
        UploadQueue.Enqueue(dir, Snap("u2", M("cpu.single", 2)));
        Assert.Equal(2, UploadQueue.PendingCount(dir));
        Assert.Equal("Test CPU", BenchSnapshot.FromJson(UploadQueue.Pending(dir)[1])!.Cpu);

        // Three records from one unit are not enough for an expectation, since it needs more than
        // one distinct unit; the broken line must be skipped and counted rather than stop the
        // load.
        var store = Path.Combine(dir, "baseline.jsonl");
        BaselineStore.Append(store, Snap("u1", M("cpu.single", 100)));
        BaselineStore.Append(store, Snap("u1", M("cpu.single", 104)));
        BaselineStore.Append(store, Snap("u1", M("cpu.single", 102)));
        File.AppendAllText(store, "{ broken\n");
        Assert.Null(BaselineStore.Load(store).Expect("cpu|gpu|suite-k3", "cpu.single"));   // three records, one unit
        BaselineStore.Append(store, Snap("u2", M("cpu.single", 90)));
        var loaded = BaselineStore.Load(store);
        var e = loaded.Expect("cpu|gpu|suite-k3", "cpu.single")!;
        // With 90, 100, 102 and 104 from two units the expectation is 101, which matches the
        // median of those four values.
        Assert.Equal(101, e.Expected);
        Assert.Equal(2, e.DistinctUnits);
        Assert.Equal(1, loaded.SkippedLines);
    }

    [Fact]
    public void Gpu_picture_is_judged_against_the_scene_it_was_drawn_from()
    {
        // Renders the scene pixel by pixel on the CPU into an interleaved RGB buffer. The check
        // passes only when given that same scene, and fails against its default.
        const int w = 64, h = 40;
        var scene = RayScene.At(2);
        var rgb = new float[w * h * 3];
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                var c = RayTracer.Pixel(x, y, w, h, 16, scene);
                (rgb[(y * w + x) * 3], rgb[(y * w + x) * 3 + 1], rgb[(y * w + x) * 3 + 2]) = (c.X, c.Y, c.Z);
            }
        Assert.True(GpuRayVerify.Check(rgb, w, h, scene).Ok);
        Assert.False(GpuRayVerify.Check(rgb, w, h).Ok);
    }

    [Fact]
    public void DiskMark_rates_in_decimal_megabytes_and_default_rows_carry_the_ranked_labels()
    {
        // 500,000,000 bytes in 2 s is 250 MB/s in decimal megabytes; zero bytes or zero time give
        // null rather than zero or infinity.
        Assert.Equal(250, DiskMark.Mbps(500_000_000, TimeSpan.FromSeconds(2)));
        Assert.Null(DiskMark.Mbps(0, TimeSpan.FromSeconds(1)));
        Assert.Null(DiskMark.Mbps(1, TimeSpan.Zero));
        Assert.Equal(["순차 읽기", "순차 쓰기", "임의 읽기", "임의 쓰기"], DiskMark.Default.Select(t => t.Label));
        // 40.96 MB/s read on the fourth default row yields 10,000 IOPS, which is 40,960,000 /
        // 4,096, while the missing write rate leaves write IOPS null.
        var row = new DiskMarkRow(DiskMark.Default[3], 40.96, null, "");
        Assert.Equal(10_000, row.ReadIops!.Value, 6);
        Assert.Null(row.WriteIops);
    }

    [Fact]
    public void Round_curve_stops_on_the_soak_verdict_under_either_name()
    {
        // Four minutes of a flat 70 °C reading, one sample per second, with now at the last
        // sample.
        var t0 = new DateTime(2026, 1, 1, 12, 0, 0);
        var flat = Enumerable.Range(0, 240).Select(i => new TempSample(t0.AddSeconds(i), 70f, null, null)).ToList();
        var now = t0.AddSeconds(239);
        var mode = RayMode.Proper;
        // One second past the mode's minimum hold, so hold time does not stop the rounds by
        // itself.
        var held = mode.MinHold + TimeSpan.FromSeconds(1);

        // Unthrottled, the flat curve ends the soak, and the round curve then names that end
        // Equilibrium once the score has rested.
        var cool = SoakDecision.Judge(flat, now, TimeSpan.FromMinutes(3), mode.Cap, throttled: false, windowStart: t0);
        Assert.Equal(SoakEnd.Ended, cool.End);
        Assert.Equal(SoakEnd.Equilibrium,
            RoundCurve.Stop(cool.End, ScoreRest.Rested, held, RoundCurve.MinRounds, mode));

        // The same curve while throttled closes at the clock cap, which the round curve reports as
        // Throttled. A still-rising curve at the mode's cap after one round reports CapReached.
        var capped = SoakDecision.Judge(flat, now, TimeSpan.FromMinutes(3), mode.Cap, throttled: true, windowStart: t0);
        Assert.Equal(SoakEnd.ClosedAtClockCap, capped.End);
        Assert.Equal(SoakEnd.Throttled,
            RoundCurve.Stop(capped.End, ScoreRest.Falling, held, RoundCurve.MinRounds, mode));
        Assert.Equal(SoakEnd.CapReached, RoundCurve.Stop(SoakEnd.StillRising, ScoreRest.Rising, mode.Cap, 1, mode));
    }
}
