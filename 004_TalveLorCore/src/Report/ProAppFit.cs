namespace TalveLor.Core.Report;

/// <summary>전문프로그램 적합도 표의 한 행. UI 와 PDF 가 같은 줄을 쓴다.</summary>
public sealed record ProAppRow(
    string Name,
    string Uses,
    int? Points,     // null = 이 PC 에서 측정을 못 해 점수를 내지 않음
    string Note);    // 권장 근거 한 줄

/// <summary>
/// 전문프로그램 적합도 — 6개 프로그램이 이 PC 에서 얼마나 돌아가는지.
///
/// ## 점수 방식 — 비율의 가중 산술평균
///   점수 = Σ(가중치 × 이 PC ÷ 기준) ÷ Σ(가중치) × 1,000
///   1,000점이면 그 기준과 같은 PC, 넘으면 그만큼 낫다, 못 미치면 못 미친다.
///   비율을 쓰는 이유는 계측마다 단위가 달라 그대로 더하면 값이 큰 항목이
///   통째로 좌우하기 때문이다.
///
/// ## 정직성
///  - 가중치는 프로그램의 계측 성격에서 낸 내부 추정이다.
///  - 필요한 측정이 하나라도 빠지면 그 프로그램은 점수를 내지 않는다.
/// </summary>
public static class ProAppFit
{
    // 기준 PC 의 메모리·VRAM 용량(GB).
    private const double RefRamGb = 32;
    private const double RefVramGb = 12;

    private static readonly App[] Apps =
    {
        // CPU 단일 · 메모리
        new("한컴오피스 · MS 오피스", "CPU 단일 · 메모리",
            90, 10, 5, 5, 55,
            "문서·대용량 엑셀 모두 여유롭습니다.",
            "문서 작업은 되지만 대용량 엑셀에서 느려질 수 있습니다."),

        // CPU 단일 · 메모리 · 저장장치
        new("오토캐드 (AutoCAD)", "CPU 단일 · 메모리 · 저장장치",
            95, 15, 30, 15, 45,
            "2D 작도·도면 재생성이 빠릅니다. 대형 3D 는 메모리를 더 보세요.",
            "2D 는 가능하나 도면이 커지면 버벅입니다. CPU·메모리 상향을 권합니다."),

        // CPU 단일 · 메모리
        new("어도비 포토샵", "CPU 단일 · 메모리",
            90, 35, 30, 25, 60,
            "고해상도 편집·레이어 다수 작업에 충분합니다.",
            "일반 편집은 되나 고해상도·레이어가 많아지면 메모리가 모자랍니다."),

        // CPU 다중 · 그래픽 · 메모리
        new("어도비 프리미어 프로", "CPU 다중 · 그래픽 · 메모리",
            65, 70, 60, 50, 65,
            "FHD 편집은 원활합니다. 4K 다중 트랙은 그래픽카드 상향을 권합니다.",
            "FHD 짧은 영상 위주면 가능합니다. 4K 는 권하지 않습니다."),

        // 그래픽 렌더 · VRAM
        new("다빈치 리졸브", "그래픽 · VRAM",
            55, 55, 85, 85, 65,
            "컬러 그레이딩까지 무리 없습니다.",
            "그래픽 의존도가 큽니다. 컬러 그레이딩은 VRAM 12GB 이상을 권합니다."),

        // 그래픽 렌더 · VRAM
        new("블렌더", "그래픽 렌더 · VRAM",
            55, 55, 88, 80, 45,
            "모델링·렌더 모두 쓸 만합니다.",
            "모델링은 가능하나 GPU 렌더는 시간이 걸립니다."),
    };

    /// <summary>적합도 표를 만든다. 측정값이 없는 항목은 점수를 내지 않는다.</summary>
    public static IReadOnlyList<ProAppRow> Build(ReportData d)
    {
        ArgumentNullException.ThrowIfNull(d);

        // Each ratio is this PC's benchmark value over a reference value, so 1.0 means equal to
        // the reference.
        var single = Ratio(d, "cpu.single.avx", 1_007_541);
        var multi = Ratio(d, "cpu.throughput", 95_165);
        var gpu = Ratio(d, "gpu.throughput", 2502);
        // 용량은 기준 용량에 대한 비율
        var ram = d.System.TotalMemoryGb > 0 ? d.System.TotalMemoryGb / RefRamGb : (double?)null;
        // Zero or missing VRAM becomes null, which withholds the score of any app that gives VRAM
        // a nonzero weight.
        var vram = (d.System.PrimaryGpu?.VramGb ?? 0) > 0 ? (d.System.PrimaryGpu?.VramGb ?? 0) / RefVramGb : (double?)null;

        var rows = new List<ProAppRow>();
        foreach (var a in Apps)
        {
            var terms = new (double w, double? r)[]
            {
                (a.CpuSingle, single), (a.CpuMulti, multi), (a.Gpu, gpu), (a.Vram, vram), (a.Ram, ram),
            };
            double wsum = 0, raw = 0;
            var missing = false;
            foreach (var (w, r) in terms)
            {
                // A zero weight skips the term, so a missing measurement there does not withhold
                // the score.
                if (w <= 0) continue;
                if (r is not double v) { missing = true; break; }
                wsum += w;
                raw += w * v;
            }
            // Example: weights 90,10,5,5,55 with every ratio 1.0 give 165/165×1000 = 1000, which
            // picks GoodNote.
            rows.Add(missing || wsum <= 0
                ? new ProAppRow(a.Name, a.Uses, null, "이 PC 에서 필요한 측정을 다 하지 못해 점수를 내지 않았습니다.")
                : new ProAppRow(a.Name, a.Uses, (int)Math.Round(raw / wsum * 1000.0),
                    (int)Math.Round(raw / wsum * 1000.0) >= 1000 ? a.GoodNote : a.TightNote));
        }
        return rows;
    }

    /// <summary>가중 점수 → 평가 문구. 점수가 없으면 "측정 불가".</summary>
    public static string Verdict(int? points) => points is not int p ? "측정 불가"
         : p >= 800 ? (p >= 1000 ? "아주 여유" : "가능")
         : p >= 600 ? "제한적" : "권장 안 함";

    /// <summary><see cref="Verdict"/> 와 같은 구간의 표시 등급(lv0~lv4).</summary>
    public static string Level(int? points) => points is not int p ? "lv0"
         : p >= 800 ? (p >= 1000 ? "lv1" : "lv2")
         : p >= 600 ? "lv3" : "lv4";

    // ── 내부 ──────────────────────────────────────────────

    /// <summary>측정값이 없거나 신뢰할 수 없으면 null — 측정하지 못한 항목을 0점으로 치지 않는다.</summary>
    private static double? Ratio(ReportData d, string key, double refValue)
    {
        // Only the first metric with the key is used; an unreliable one yields null rather than a
        // low ratio.
        var b = d.Bench?.Metrics.FirstOrDefault(x => x.Key == key);
        if (b is null || !b.IsReliable) return null;  // 믿을 수 없는 항목은 점수를 내지 않는다.
        var v = b.Value;
        // Zero, negative or non-finite values count as unmeasured, not as a zero score.
        return double.IsFinite(v) && v > 0 && refValue > 0 ? v / refValue : (double?)null;
    }

    /// <summary>프로그램 하나의 계수 — 전부 계측 성격에서 낸 내부 추정.</summary>
    private sealed record App(
        string Name, string Uses,
        double CpuSingle, double CpuMulti, double Gpu, double Vram, double Ram,
        string GoodNote, string TightNote);
}
