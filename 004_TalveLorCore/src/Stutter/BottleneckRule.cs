using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Stutter;

/// <summary>
/// 느린 구간들을 모아, 부품이 어디서 한계에 걸렸었는지 판정합니다.
/// 이것이 곧 「어디가 한계인가」의 답이 됩니다 — 이 기기가 자기 느린 순간에
/// 어떤 부품 값을 보였는가로 내리는 판정입니다.
///
/// 임계값은 판정에 쓰이므로, 값을 바꾸는 것은 판정을 바꾸는 것입니다.
///
/// 열·전력 한계는 다른 어떤 판단보다 먼저 둡니다 — 그 순간에는 부품이 스스로 일을 줄인 것이라서,
/// 사용률 임계값이 그 재갈 먹인 값을 진짜 부족량으로 착각하게 만들기 때문입니다.
/// 메모리 판단은 디스크 판단보다 먼저 두어, 메모리 부족으로 생긴 페이지 파일 입출력을 저장장치
/// 병목으로 잘못 돌리지 않게 합니다.
/// </summary>
public static class BottleneckRule
{
    public const double GpuBusy = 95.0;
    public const double CpuCoreBusy = 90.0;
    public const double GpuIdleEnough = 80.0;   // 그래픽카드 사용률이 이 값 미만이면 그래픽카드는 모자랐다고 보지 않는다
    public const double RamTight = 90.0;
    public const double DiskBusy = 80.0;

    public static Bottleneck Judge(IReadOnlyList<LoadSnapshot> samples)
    {
        // No samples means nothing was measured, so no verdict can be given.
        if (samples is null || samples.Count == 0) return Bottleneck.Unknown;

        // 가장 먼저 — 열·전력 한계.
        // 그 순간에는 부품이 스스로 일을 줄인 것이라서, 사용률 임계값이 그 재갈 먹인 값을
        // 그 부품의 진짜 부족량으로 착각하게 만든다.
        bool thermal = samples.Any(s => s.ThrottleThermal == true);
        if (thermal) return Bottleneck.ThermalPower;
        bool power = samples.Any(s => s.ThrottlePower == true);
        if (power) return Bottleneck.ThermalPower;

        // Each load is reduced to the median of the samples that carry a value, so one spike
        // cannot decide the verdict on its own.
        var ram  = Median(samples.Select(s => s.RamLoad));
        if (ram >= RamTight) return Bottleneck.Memory;

        var disk = Median(samples.Select(s => s.DiskLoad));
        if (disk >= DiskBusy) return Bottleneck.Storage;

        var gpu  = Median(samples.Select(s => s.GpuLoad));
        if (gpu >= GpuBusy) return Bottleneck.Gpu;

        var cpu  = Median(samples.Select(s => s.CpuLoadMax));
        bool cpuBusy = cpu is >= CpuCoreBusy;
        // A missing graphics reading counts as unused, so a busy CPU can still be named when the
        // graphics load was never read.
        bool gpuUnused = gpu is null || gpu < GpuIdleEnough;

        if (cpuBusy && gpuUnused) return Bottleneck.Cpu;
        // A busy CPU with graphics at 80 to 94 percent is reported as a shared limit rather than
        // the CPU alone.
        if (cpuBusy && gpu is >= GpuIdleEnough) return Bottleneck.GpuAndCpu;

        bool allClear = !thermal && !power
            && !(ram >= RamTight) && !(disk >= DiskBusy)
            && !(gpu >= GpuBusy) && !(cpu >= CpuCoreBusy);

        // CPU 와 그래픽카드 값이 모두 있을 때만 정상으로 대답한다.
        // 한쪽만 있으면 다른 쪽이 끊김의 원인이 아니라고 단정할 수 없어 Unknown.
        if (allClear && gpu is not null && cpu is not null) return Bottleneck.None;

        // This is reached when the CPU or graphics median is missing, or when the CPU is busy and
        // graphics is unread.
        return Bottleneck.Unknown;
    }

    /// <summary>
    /// Nulls are dropped first; a result of null means no sample had a value.
    /// </summary>
    static double? Median(IEnumerable<double?> values)
    {
        var v = values.Where(x => x.HasValue).Select(x => x!.Value).OrderBy(x => x).ToList();
        if (v.Count == 0) return null;
        // For an even count this takes the upper middle value without averaging: 10, 20, 30, 40
        // gives 30.
        int mid = v.Count / 2;
        return v[mid];
    }
}
