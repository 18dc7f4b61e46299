/*
 * Runs the console program's bench, render-test and write-bench commands in-process and checks
 * their exit codes and printed messages; the last test checks the ray bench's start check against
 * fixed sensor readings. The first test also reads the queued snapshot line back from the outbox
 * under Paths.Bench and parses it.
 */
using TalveLor.Core;
using TalveLor.Core.Bench;
using TalveLor.Core.Bench.Ray;

namespace TalveLor.Tests;

/// <summary>
/// xUnit never runs two tests of the same named collection in parallel.
/// </summary>
[Collection("console")]
public class BenchJobTests
{
    [Fact]
    public void Bench_renders_to_a_score_under_the_sensor_stand_in_and_queues_the_snapshot()
    {
        var (code, output) = ConsoleRun.Main("--bench");
        Assert.True(code == 0, output);
        Assert.Contains("전체 코어", output);
        // Exactly one pending line may mention "ray.multi"; a second queued snapshot with that
        // metric fails this.
        var line = Assert.Single(UploadQueue.Pending(Paths.Bench), l => l.Contains("\"ray.multi\""));
        Assert.Contains(BenchSnapshot.FromJson(line)!.Metrics, m => m.Key == "ray.single" && m.Value > 0);
    }

    [Fact]
    public void Bench_on_a_missing_graphics_adapter_says_so_and_ends_cleanly()
    {
        var (code, output) = ConsoleRun.Main("--bench", "--gpu", "7");
        Assert.Equal(0, code);
        Assert.Contains("7번 Direct3D 11 그래픽 어댑터가 없습니다", output);
    }

    [Fact]
    public void Render_test_prints_its_result_or_why_it_could_not_start()
    {
        var (code, output) = ConsoleRun.Main("--render-test", "--seconds", "1");
        Assert.Equal(0, code);
        // The exit code is 0 either way; only the printed outcome differs by platform.
        Assert.Contains(OperatingSystem.IsWindows() ? "통과" : "하지 못했습니다", output);
    }

    [Fact]
    public void Write_bench_judges_the_system_disk_and_says_why_it_did_not_write_off_windows()
    {
        var folder = Directory.CreateTempSubdirectory("talvelor-wb-").FullName;
        var (code, output) = ConsoleRun.Main("--write-bench", folder);
        Assert.Equal(0, code);
        Assert.Contains("[쓰기 속도]", output);
        if (!OperatingSystem.IsWindows()) Assert.Contains("버퍼 없는 쓰기", output);
        // The write bench must leave no file behind in the folder it was given.
        Assert.Empty(Directory.GetFiles(folder));
    }

    [Fact]
    public void Write_bench_refuses_a_folder_it_cannot_make()
    {
        // GetTempFileName creates an empty file at this path, so no folder can be made there and
        // the run should end with code 1.
        var file = Path.GetTempFileName();
        var (code, output) = ConsoleRun.Main("--write-bench", file);
        Assert.Equal(1, code);
        Assert.Contains("이 폴더를 쓸 수 없습니다: " + file, output);
    }

    [Fact]
    public void Cpu_bench_starts_without_a_graphics_card_temperature_but_never_without_the_cpus()
    {
        // Only the first reading, the CPU temperature, is set. A null there must block the start,
        // while the other nulls must not.
        static SafetyReadings R(float? cpu) => new(cpu, null, null, null, null, null, null);
        Assert.True(new RayBenchSession(() => R(40)).CanStart().Ok);
        var blind = new RayBenchSession(() => R(null)).CanStart();
        Assert.False(blind.Ok);
        Assert.Contains("CPU 온도", blind.Why);
    }
}
