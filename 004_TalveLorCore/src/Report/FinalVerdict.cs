using System;
using System.Collections.Generic;
using System.Linq;
using TalveLor.Core.Storage;

namespace TalveLor.Core.Report;

/// <summary>Applies facts that the collection step had not checked when it won the race.</summary>
public static class FinalVerdict
{
    /// <summary>
    /// The words used for the drive's own count of unrecovered errors in the note built from that counter.
    /// </summary>
    internal const string MediaCounterMark = "복구 불가 오류";

    /// <summary>Applies the facts that collection could not have known in time to fail on.</summary>
    /// <remarks>
    /// Consumers print the <c>Verdict</c> and <c>Findings</c> of the returned data, not of the input.
    /// </remarks>
    public static ReportData Apply(ReportData d, IReadOnlyList<string>? extra = null)
    {
        // Null data throws. Each null list on it is read as empty below.
        ArgumentNullException.ThrowIfNull(d);
        var more = new List<string>();

        // Surface reads, then SMART critical warnings, then reallocated / pending sectors, then media
        // errors, self-tests and the comparison with the order.
        foreach (var scan in d.SurfaceScans ?? [])
            if (scan.Ok && scan.BadSpots.Count > 0)
                more.Add($"{scan.Model} — 전 영역 읽기에서 읽지 못한 자리 {scan.BadSpots.Count}곳");

        foreach (var s in d.Disks ?? [])
            foreach (var w in s.CriticalWarnings)
                more.Add($"{s.Model} — {w}");

        foreach (var (name, h) in d.AtaHealths ?? [])
        {
            if (h.ReallocatedSectors is > 0)
                more.Add($"{name} — 재할당된 섹터 {h.ReallocatedSectors}개 (수명 경고)");
            if (h.PendingSectors is > 0)
                more.Add($"{name} — 읽기 보류 섹터 {h.PendingSectors}개 (불안정한 자리)");
        }

        foreach (var d2 in d.ErrorLogs ?? [])
            if (d2.Log.Media.Count > 0)
                more.Add($"{d2.Model} — 저장장치가 스스로 적어 둔 매체 오류 {d2.Log.Media.Count}건");

        // Count the records that say 실패, not the totals.
        foreach (var t in d.SelfTests ?? [])
        {
            // Only failed records count, so a drive whose self-tests all passed adds nothing
            // however many there are.
            var f = t.Log.Records.Count(r => r.Failed);
            if (f > 0)
                more.Add($"{t.Model} — 저장장치가 스스로 기록한 자체진단 불합격 {f}건");
        }

        foreach (var m in d.SpecMatches ?? [])
            if (m.State == MatchState.Different)
                more.Add($"주문과 다릅니다 — {m.Item}: 주문 「{m.Ordered}」 / 실제 「{m.Detected}」");

        // Blank extras are dropped. The rest count toward the verdict and toward the per-drive
        // check below.
        if (extra is not null) more.AddRange(extra.Where(x => !string.IsNullOrWhiteSpace(x)));

        // The drive's own cumulative bad-block counter. It is lifetime, not instantaneous, so it
        // cannot say a medium is bad right now; it is noted as an observation for each drive that
        // has no finding of its own.
        var noted = new List<string>();
        // Only findings added in this pass, extras included, suppress a drive's counter note. A
        // finding already in d.Findings does not. The test is a prefix of the model text plus "
        // —".
        foreach (var s in d.Disks ?? [])
            if (s.MediaErrors is > 0 && !more.Any(f => f.StartsWith(s.Model + " —", System.StringComparison.Ordinal)))
            {
                // Scans and disks are paired by identical model text alone.
                var sweptClean = (d.SurfaceScans ?? []).Any(r => r.Ok && r.Model == s.Model && r.BadSpots.Count == 0);
                noted.Add($"{s.Model} — 드라이브가 세어 둔 {MediaCounterMark} {s.MediaErrors:N0}건"
                        + (sweptClean ? " · 이번 전 영역 읽기에서 읽지 못한 자리는 없었습니다" : "")
                        + " — 출고 전에 재검사나 교체를 살펴보십시오");
            }

        // With nothing new to fail on, only the counter notes can still change the result.
        if (more.Count == 0)
            return WithNoted(d, noted);

        // Passed and Conditional both become Failed, and any other verdict is kept as it is.
        var verdict = d.Verdict switch
        {
            var _ when d.Verdict == Verdict.Passed => Verdict.Failed,
            var _ when d.Verdict == Verdict.Conditional => Verdict.Failed,
            _ => d.Verdict
        };
        // The headline is rewritten only for a unit that was Passed: with 2 prior findings and 3
        // new ones it reads «이상 5건 발견». A unit that was Conditional keeps its headline.
        return WithNoted(d with
        {
            Verdict = verdict,
            Findings = (d.Findings ?? []).Concat(more).ToList(),
            Headline = verdict == Verdict.Failed && d.Verdict == Verdict.Passed
                ? $"이상 {(d.Findings?.Count ?? 0) + more.Count}건 발견"
                : d.Headline
        }, noted);
    }

    /// <summary>
    /// A counter is not a finding, so it yields to one: it lifts a clean unit to 소견 but never
    /// replaces 이상 or 주의.
    /// </summary>
    private static ReportData WithNoted(ReportData d, List<string> noted)
    {
        if (noted.Count == 0) return d;
        var observations = (d.Observations ?? []).Concat(noted).ToList();
        // Only a Passed unit is lifted to Conditional. Its headline counts all observations, so 1
        // earlier plus 2 noted reads «소견 3건».
        return d.Verdict != Verdict.Passed ? d with { Observations = observations } :
            d with { Verdict = Verdict.Conditional, Observations = observations,
                Headline = $"소견 {observations.Count}건 — 확인이 필요합니다" };
    }
}
