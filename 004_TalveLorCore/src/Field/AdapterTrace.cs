/*
 * Appends readable lines about graphics adapters to a report's Adapters list: one line per
 * adapter, a placeholder when there are none, and then the per-name physical device counts, or a
 * note that they could not be read.
 */
namespace TalveLor.Core.Field;

using TalveLor.Core.Engines;

/// <summary>그래픽 어댑터 표를 JSON 보고서에 옮긴다.</summary>
public static class AdapterTrace
{
    public static void Attach(FieldReport? report)
    {
        if (report is null) return;                              // 단언 대신 방어
        try
        {
            foreach (var a in GpuAdapters.Raw())
                report.Adapters.Add(a.Trace());                  // 어댑터(Adapter) 하나 한 줄
            if (report.Adapters.Count == 0)
                report.Adapters.Add("(윈도우가 그래픽 어댑터를 하나도 알려 주지 않았습니다)");
            var counts = GpuAdapters.PhysicalNameCounts();
            report.Adapters.Add(counts is null
                ? "(장치 목록을 읽지 못해 실물 개수 상한을 쓰지 않았습니다)"
                : "장치 목록 실물 개수 — " + string.Join(" · ", counts.Select(kv => $"{kv.Key}={kv.Value}")));
        }
        catch (Exception ex) { report.Adapters.Add("(어댑터 목록을 읽다 실패 — " + ex.GetType().Name + ")"); }
    }
}
