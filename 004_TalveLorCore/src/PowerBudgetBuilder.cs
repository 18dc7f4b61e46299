/*
 * Builds the power items for one machine, each with low and high watts and a source tag. These
 * cover the measured CPU+GPU peak, the NVMe figures the devices report, rated figures for memory,
 * SATA drives and the chipset, and fans and pump only when entered. Build appends them in a fixed
 * order. NotCounted lists what Build leaves out and adds the fan and cooler lines only when those
 * inputs are null, so both should get the same fanCount and liquidCooler.
 */
namespace TalveLor.Core;

// 이 장치에 맞춘 전력 항목 목록을 만든다 — 잰 값, 장치가 알려온 값, 정격값, 적어 주신 값.
public static class PowerBudgetBuilder
{
    public static IReadOnlyList<PowerItem> Build(
        SystemSnapshot sys, double? peakCpuGpuW,
        IReadOnlyList<double>? nvmeWatts = null, int? fanCount = null, bool? liquidCooler = null)
    {
        var items = new List<PowerItem>();

        // A null, zero or negative peak adds no item, and a measured value has equal low and high.
        if (peakCpuGpuW is double w && w > 0)
        {
            items.Add(new("CPU + 그래픽카드", w, w, PowerSource.Measured,
                "검사 중 같은 순간에 함께 쓴 가장 큰 값"));
        }

        // Each reported wattage becomes its own item, and a null list adds none.
        foreach (var w2 in nvmeWatts ?? Array.Empty<double>())
        {
            items.Add(new("NVMe SSD", w2, w2, PowerSource.Declared, "장치가 알려온 최대 전력"));
        }

        // Only the exact names "DDR4" and "DDR5" are counted; for example, two DDR5 modules give
        // Low*2 to High*2.
        int ddr5 = sys.Memory.Count(m => m.GenerationName == "DDR5");
        int ddr4 = sys.Memory.Count(m => m.GenerationName == "DDR4");
        if (ddr5 > 0) items.Add(new($"메모리 DDR5 {ddr5}개", PowerBudget.Ddr5.Low * ddr5, PowerBudget.Ddr5.High * ddr5,
            PowerSource.Rated, "모듈당 6~8W — 전압에 크게 좌우됩니다"));
        if (ddr4 > 0) items.Add(new($"메모리 DDR4 {ddr4}개", PowerBudget.Ddr4.Low * ddr4, PowerBudget.Ddr4.High * ddr4,
            PowerSource.Rated, "모듈당 2~3.5W"));

        // NVMe·USB 장치는 여기서 세지 않는다
        foreach (var s in sys.Storage)
        {
            // A null bus or media becomes an empty string, which matches neither branch below, so
            // that drive adds nothing.
            var bus = (s.BusType ?? "").ToLowerInvariant();
            var media = (s.MediaType ?? "").ToLowerInvariant();
            // NVMe drives are covered by nvmeWatts above.
            if (bus.Contains("nvme") || bus.Contains("usb")) continue;
            if (media.Contains("hdd") || media.Contains("고정") || media.Contains("hard"))
            {
                var (wMin, wMax) = PowerBudget.Hdd35(true);     // 목록에서 회전수를 모른다
                items.Add(new("하드디스크 · " + s.Model, wMin, wMax, PowerSource.Rated,
                    "3.5인치 7200rpm 기준 동작 전력 (회전수를 알 수 없어 높은 쪽으로 잡았습니다)"));
            }
            else if (media.Contains("ssd") || media.Contains("solid"))
            {
                var (wMin, wMax) = PowerBudget.SataSsd(s.SizeGb);
                items.Add(new("SATA SSD · " + s.Model, wMin, wMax, PowerSource.Rated,
                    "제조사 데이터시트의 최댓값 (평균값이 아닙니다)"));
            }
        }

        // The chipset item is always added, so the returned list is never empty.
        var (cMin, cMax) = PowerBudget.Chipset;
        items.Add(new("메인보드 칩셋", cMin, cMax, PowerSource.Rated,
            "칩셋 정격만입니다 — 보드 전체 소비는 제조사가 공개하지 않습니다"));

        // 팬 개수와 수냉 여부는 적어 주신 경우에만 센다
        if (fanCount is > 0)
        {
            var (fMin, fMax) = PowerBudget.Fan120;
            // Three fans give 3*fMin to 3*fMax, and zero or null adds no item.
            items.Add(new($"케이스 팬 {fanCount}개", fMin * fanCount.Value, fMax * fanCount.Value,
                PowerSource.Entered, "120mm PWM 기준 개당 1.2~3.9W"));
        }
        // False and null both skip the pump, but only null makes NotCounted mention the cooler.
        if (liquidCooler == true)
        {
            var (pMin, pMax) = PowerBudget.AioPump;
            items.Add(new("수냉 펌프", pMin, pMax, PowerSource.Entered,
                "일체형 수냉 펌프 3.6~4.2W (라디에이터 팬은 위 팬 개수에)"));
        }

        return items;
    }

    // 셈에 넣지 않은 항목 — 팬·쿨러는 적어 주지 않았을 때만 든다
    public static IReadOnlyList<string> NotCounted(int? fanCount, bool? liquidCooler)
    {
        var list = new List<string>
        {
            "메인보드 자체 소비(칩셋 제외) — 제조사가 공개하지 않습니다",
            "RGB 조명 — 얼마나 다셨는지에 따라 달라집니다 (보드 헤더 상한은 12V 36W · 5V 15W)",
            "USB 로 연결한 장치 — 포트당 규격 상한이 2.5~15W 입니다",
            "확장 카드(사운드·캡처·추가 SATA 등)",
        };
        if (fanCount is null) list.Add("케이스 팬 — 개수를 적어 주시면 함께 셉니다");
        if (liquidCooler is null) list.Add("쿨러 — 수냉이신지 적어 주시면 펌프 전력을 함께 셉니다");
        return list;
    }
}
