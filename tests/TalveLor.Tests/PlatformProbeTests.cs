/*
 * Checks the platform probes that need no hardware: whether an NPU is expected from the CPU name,
 * and how the TPM and audio scans sort results into needing attention, fine, or unknown. A probe
 * that cannot be read is reported as unknown with its reason and is not flagged for attention.
 */
using TalveLor.Core;

namespace TalveLor.Tests;

public class PlatformProbeTests
{
    [Theory]
    [InlineData("Intel(R) Core(TM) Ultra 7 155H", true)]
    [InlineData("AMD Ryzen 7 PRO 7840U w/ Radeon 780M Graphics", true)]
    [InlineData("AMD Ryzen 5 8500G w/ Radeon 740M Graphics", false)]
    [InlineData("AMD Ryzen 9 8940HX", false)]
    [InlineData("Intel(R) Core(TM) i7-13700K", false)]
    [InlineData("", null)]
    public void Npu_expectation_follows_the_cpu_name(string cpu, bool? expected)
        => Assert.Equal(expected, NpuDevices.ExpectedByCpu(cpu));

    [Fact]
    public void A_tpm_that_is_present_but_off_needs_attention()
    {
        var off = new TpmState(true, Enabled: false, Version: "2.0");
        Assert.True(off.NeedsAttention);
        Assert.Equal("TPM 2.0 · 꺼져 있음", off.Describe());
        // The same TPM with Enabled set needs no attention, and neither does an absent TPM.
        Assert.False((off with { Enabled = true }).NeedsAttention);
        Assert.False(new TpmState(false).NeedsAttention);
    }

    [Fact]
    public void An_unreadable_tpm_is_unknown_and_says_why()
    {
        var t = TpmState.Unreadable("관리자 권한이 있어야 읽을 수 있습니다");
        Assert.True(t.Unknown);
        Assert.False(t.NeedsAttention);
        Assert.Equal("관리자 권한이 있어야 읽을 수 있습니다", t.Describe());
    }

    [Fact]
    public void Audio_needs_attention_only_with_no_usable_and_no_waiting_output()
    {
        // No usable output and none waiting is the only case that needs attention.
        Assert.True(new AudioEndpointScan(0, 0, null).NeedsAttention);
        var waiting = new AudioEndpointScan(0, 2, null);
        Assert.False(waiting.NeedsAttention);
        // The description gives the number of outputs that are waiting.
        Assert.Contains("2개", waiting.Describe());
        Assert.False(new AudioEndpointScan(1, 0, "스피커").NeedsAttention);
    }

    [Fact]
    public void Unreadable_audio_is_unknown_not_attention()
    {
        var a = AudioEndpointScan.Unreadable();
        Assert.True(a.Unknown);
        Assert.False(a.NeedsAttention);
    }
}
