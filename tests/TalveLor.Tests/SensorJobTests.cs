/*
 * Runs the console program's sensor jobs: listing sensors, judging load intensity, comparing load
 * kernels and installing the sensor driver. The intensity test swaps the hub's tree for a fake one
 * and sets rated powers through environment variables, and restores all three afterwards.
 */
using LibreHardwareMonitor.Hardware;
using TalveLor.Core;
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
    public void Intensity_judges_the_cpu_it_loaded_and_only_shows_the_idle_graphics_card()
    {
        var before = SensorHub.NewTree;
        // The fake tree holds only a CPU with a 100 W package sensor, so no graphics card can be
        // measured.
        SensorHub.NewTree = () => new SensorHubTests.FakeTree(new SensorHubTests.FakeHardware("Test CPU", HardwareType.Cpu,
            [new SensorHubTests.FakeSensor("CPU Package", SensorType.Power, 100)], []));
        // A 100 W reading against a 100 W rating is the full rating.
        Environment.SetEnvironmentVariable("TALVELOR_CPU_RATED_W", "100");
        Environment.SetEnvironmentVariable("TALVELOR_GPU_RATED_W", "200");
        try
        {
            var (code, output) = ConsoleRun.Main("--intensity", "--seconds", "1");
            Assert.Equal(0, code);
            Assert.Contains("그래픽카드: 측정 불가", output);
            Assert.Contains("OK   부하가 부품을 규격까지 밀었습니다", output);
        }
        finally
        {
            SensorHub.NewTree = before;
            Environment.SetEnvironmentVariable("TALVELOR_CPU_RATED_W", null);
            Environment.SetEnvironmentVariable("TALVELOR_GPU_RATED_W", null);
        }
    }

    [Fact]
    public void Load_compare_prints_each_sample_and_a_row_per_kernel_after_the_idle_one()
    {
        var (code, output) = ConsoleRun.Main("--load-compare", "--seconds", "1", "--rounds", "1", "--raw");
        Assert.Equal(0, code);
        Assert.Contains("+ 0.0s", output);
        // Only the table from the idle row on is searched, so kernel names in the sample lines
        // above it don't count.
        var table = output[output.IndexOf("대기 (부하 전)")..];
        // Which kernels appear depends on PowerVirusKernel.Available; each row starts with the
        // round number, which is 1 here.
        foreach (var kernel in PowerVirusKernel.Available
            ? new[] { "CpuHeavyLoad", "CpuVerifyKernel", "PowerVirusKernel" } : ["CpuHeavyLoad", "CpuVerifyKernel"])
            Assert.Contains($"1 {kernel}", table);
    }

    [Fact]
    public void Install_sensor_says_off_windows_that_it_cannot_install_here()
    {
        var (code, output) = ConsoleRun.Main("--install-sensor");
        // Off Windows the job exits with code 1 and says it runs only on Windows.
        Assert.Equal(1, code);
        Assert.Contains("윈도우에서만", output);
    }
}
