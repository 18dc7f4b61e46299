using TalveLor.Core.Engines;

namespace TalveLor.Tests;

[Collection("console")]
public class SensorJobTests
{
    [Fact]
    public void Sensors_lists_cpu_load_clock_and_temperature()
    {
        var (code, output) = ConsoleRun.Main("--sensors");
        Assert.Equal(0, code);
        Assert.Contains("CPU Total", output);
        Assert.Contains("Clock", output);
        Assert.Contains("Temperature", output);
    }

    [Fact]
    public void Intensity_loads_the_cpu_and_gives_a_verdict()
    {
        var (code, output) = ConsoleRun.Main("--intensity", "--seconds", "1");
        Assert.Equal(0, code);
        Assert.Contains("CPU: ", output);
        Assert.Contains("전력계(PMD)", output);
        Assert.Matches(@"(OK|WARN) +(부하|전력·클럭)", output);
    }

    [Fact]
    public void Load_compare_prints_each_sample_and_a_row_per_kernel_after_the_idle_one()
    {
        var (code, output) = ConsoleRun.Main("--load-compare", "--seconds", "1", "--rounds", "1", "--raw");
        Assert.Equal(0, code);
        Assert.Contains("+ 0.0s", output);
        var table = output[output.IndexOf("대기 (부하 전)")..];
        foreach (var kernel in PowerVirusKernel.Available
            ? new[] { "CpuHeavyLoad", "CpuVerifyKernel", "PowerVirusKernel" } : ["CpuHeavyLoad", "CpuVerifyKernel"])
            Assert.Contains($"1 {kernel}", table);
    }

    [Fact]
    public void Install_sensor_says_off_windows_that_it_cannot_install_here()
    {
        var (code, output) = ConsoleRun.Main("--install-sensor");
        Assert.Equal(1, code);
        Assert.Contains("윈도우에서만", output);
    }
}
