/*
 * Tests the stutter analysis: choosing one cause from per-hitch votes, judging a bottleneck from
 * load snapshots, and judging a disk wait against a usual wait.
 */
using TalveLor.Core.Stutter;

namespace TalveLor.Tests;

public class StutterTests
{
    /// <summary>
    /// Each inner array holds one hitch's votes, and it may be empty.
    /// </summary>
    static IReadOnlyList<IReadOnlyList<CauseVote>> Hitches(params CauseVote[][] perHitch) => perHitch;

    /// <summary>
    /// All n hitches share the same vote array.
    /// </summary>
    static CauseVote[][] Repeat(int n, params CauseVote[] votes) => Enumerable.Repeat(votes, n).ToArray();

    [Fact]
    public void Decide_keeps_the_detail_only_when_four_in_five_hitches_agree()
    {
        var dpc = new CauseVote(Cause.Driver, "nvlddmkm.sys", 12);
        var other = new CauseVote(Cause.Driver, "storport.sys", 12);
        var cpu = new CauseVote(Cause.SelfCpu, "", 20);

        // Eight of ten hitches name the same file, so both the cause and the detail are kept.
        Assert.Equal((Cause.Driver, "nvlddmkm.sys"), StutterExplain.Decide(Hitches([.. Repeat(8, dpc), .. Repeat(2, cpu)])));
        // Six Driver hitches split three and three between two files, so the cause is Driver but
        // the detail is empty.
        Assert.Equal((Cause.Driver, ""), StutterExplain.Decide(Hitches([.. Repeat(3, dpc), .. Repeat(3, other), .. Repeat(4, cpu)])));
        // Six hitches cast no vote, so four Driver votes out of ten give Unknown.
        Assert.Equal((Cause.Unknown, ""), StutterExplain.Decide(Hitches([.. Repeat(4, dpc), .. Repeat(6, [])])));
        Assert.Equal((Cause.Unknown, ""), StutterExplain.Decide(Hitches()));
    }

    /// <summary>
    /// Memory is expected even though its third value is lower than SelfCpu's.
    /// </summary>
    [Fact]
    public void Decide_takes_one_vote_per_hitch_by_priority()
        => Assert.Equal((Cause.Memory, ""), StutterExplain.Decide(Hitches(
            Repeat(5, new CauseVote(Cause.SelfCpu, "", 30), new CauseVote(Cause.Memory, "", 8)))));

    [Theory]
    [InlineData(99.0, 50.0, 95.0, 90.0, true, Bottleneck.ThermalPower)]
    [InlineData(50.0, 50.0, 95.0, 90.0, false, Bottleneck.Memory)]
    [InlineData(50.0, 50.0, 50.0, 90.0, false, Bottleneck.Storage)]
    [InlineData(99.0, 95.0, 50.0, 10.0, false, Bottleneck.Gpu)]
    [InlineData(50.0, 95.0, 50.0, 10.0, false, Bottleneck.Cpu)]
    [InlineData(85.0, 95.0, 50.0, 10.0, false, Bottleneck.GpuAndCpu)]
    [InlineData(50.0, 50.0, 50.0, 10.0, false, Bottleneck.None)]
    [InlineData(null, 50.0, 50.0, 10.0, false, Bottleneck.Unknown)]
    public void Bottleneck_is_judged_from_the_samples_in_rule_order(
        double? gpu, double? cpuMax, double? ram, double? disk, bool thermal, Bottleneck expected)
    {
        // The same value fills both CPU arguments, and three identical snapshots make each median
        // equal to the inputs.
        var s = new LoadSnapshot(gpu, cpuMax, cpuMax, ram, disk, thermal, false);
        Assert.Equal(expected, BottleneckRule.Judge(new[] { s, s, s }));
    }

    [Fact]
    public void Bottleneck_follows_the_median_not_one_spike()
    {
        // Only the RAM value varies, so the median of 50, 99 and 50 is 50.
        LoadSnapshot S(double ram) => new(50, 50, 50, ram, 10, false, false);
        Assert.Equal(Bottleneck.None, BottleneckRule.Judge(new[] { S(50), S(99), S(50) }));
        Assert.Equal(Bottleneck.Unknown, BottleneckRule.Judge(Array.Empty<LoadSnapshot>()));
    }

    /// <summary>
    /// With a usual wait of 5 the limit is 15. A total of 12 is Fine. A total of 30 is over the
    /// limit: with a service time of 10 it gives LongQueue, and with 25 it gives SlowDevice.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 5, DiskVerdict.Unknown)]
    [InlineData(12, 10, 5, DiskVerdict.Fine)]
    [InlineData(30, 10, 5, DiskVerdict.LongQueue)]
    [InlineData(30, 25, 5, DiskVerdict.SlowDevice)]
    public void DiskWait_is_fine_within_three_times_usual_else_queue_or_device(
        double total, double service, double usual, DiskVerdict expected)
        => Assert.Equal(expected, DiskWaitRule.Judge(new DiskWait(total, service), usual));
}
