/*
 * Attributes a frame hitch to likely causes by checking driver DPC time, page-fault time, disk
 * time and switches to other processes inside the hitch window against usual per-hitch amounts.
 * Explain turns one hitch and its event lists into CauseVote entries, and Decide merges the vote
 * lists of many hitches into one cause and detail by priority and agreement. Baseline supplies the
 * usual amounts and the thresholds Explain applies.
 */
namespace TalveLor.Core.Stutter;

using System;
using System.Collections.Generic;
using System.Linq;

public readonly record struct DpcEvt(double AtMs, double LenMs, string Driver);
public readonly record struct CsEvt(double AtMs, string NewProc, string OldProc);
public readonly record struct FaultEvt(double AtMs, double LenMs);
public readonly record struct DiskEvt(double AtMs, double LenMs, string File);

/// <summary>
/// Each field is the usual amount of that evidence per hitch; a zero field makes any nonzero amount
/// count as unusual in Exceeds. Example: DriverMs 2 means 7 ms exceeds it, since 7 &gt; 2 × 3.
/// </summary>
public readonly record struct Baseline(double DriverMs, double MemoryMs, double StorageMs, double OtherAppCount)
{
    public const double Times = 3.0;
    public const double MinShare = 0.20;
    public const double HintTimes = 1.5;
    public const double HintShare = 0.05;
    public bool Exceeds(double seen, double usual) => usual > 0 ? seen > usual * Times : seen > 0;
    /// <summary>
    /// Example: a 30 ms hitch needs at least 6 ms from one source; a hitch of zero or negative
    /// length lets any amount pass.
    /// </summary>
    public static bool Explains(double partMs, double hitchMs) => hitchMs <= 0 || (partMs >= hitchMs * MinShare);
    /// <summary>
    /// Weaker test used only to hold back the SelfCpu fallback. Example: 30 ms hitch, usual 2 ms:
    /// 3.5 ms stirs, since 3.5 ≥ 1.5 and 3.5 &gt; 3.
    /// </summary>
    public bool Stirred(double seen, double usual, double hitchMs) =>
        hitchMs > 0 && seen > 0 && seen >= hitchMs * HintShare && (usual <= 0 || seen > usual * HintTimes);
}

public static class StutterExplain
{
    public static IReadOnlyList<CauseVote> Explain(Hitch h,
        IReadOnlyList<DpcEvt> dpc, IReadOnlyList<CsEvt> cs, IReadOnlyList<FaultEvt> faults, IReadOnlyList<DiskEvt> disk,
        Baseline baseline = default)
    {
        // The hitch window ends at AtMs and reaches back LenMs.
        double start = h.AtMs - h.LenMs;
        double end = h.AtMs;

        var votes = new List<CauseVote>();

        var losingDpc = dpc.Where(e => Overlaps(e.AtMs, e.LenMs, start, end)).ToList();
        if (losingDpc.Count > 0 && baseline.Exceeds(losingDpc.Sum(e => e.LenMs), baseline.DriverMs)
                                && Baseline.Explains(losingDpc.Sum(e => e.LenMs), h.LenMs))
        {
            double sum = losingDpc.Sum(e => e.LenMs);
            // The vote's weight is the summed DPC time, but its detail names only the driver of
            // the single longest DPC.
            string driver = losingDpc.OrderByDescending(e => e.LenMs).First().Driver;
            votes.Add(new CauseVote(Cause.Driver, driver, sum));
        }

        var thisProc = h.Proc;
        // Bounds are inclusive and the process match ignores case, while the grouping below uses
        // exact names, so names differing only in case count separately.
        var swapsIn = cs.Where(e => e.AtMs >= start && e.AtMs <= end && !string.Equals(e.NewProc, thisProc, StringComparison.OrdinalIgnoreCase)).ToList();
        // Switches are compared by count and get no share-of-hitch test.
        if (swapsIn.Count > 0 && baseline.Exceeds(swapsIn.Count, baseline.OtherAppCount))
        {
            // On tied counts the group seen first wins.
            var last = swapsIn.GroupBy(x => x.NewProc).OrderByDescending(g => g.Count()).First();
            votes.Add(new CauseVote(Cause.OtherApp, last.Key, swapsIn.Count));
        }

        var losingFaults = faults.Where(e => Overlaps(e.AtMs, e.LenMs, start, end)).ToList();
        if (losingFaults.Count > 0 && baseline.Exceeds(losingFaults.Sum(e => e.LenMs), baseline.MemoryMs)
                                   && Baseline.Explains(losingFaults.Sum(e => e.LenMs), h.LenMs))
        {
            double sum = losingFaults.Sum(e => e.LenMs);
            votes.Add(new CauseVote(Cause.Memory, "", sum));
        }

        var losingDisk = disk.Where(e => Overlaps(e.AtMs, e.LenMs, start, end)).ToList();
        if (losingDisk.Count > 0 && baseline.Exceeds(losingDisk.Sum(e => e.LenMs), baseline.StorageMs)
                                 && Baseline.Explains(losingDisk.Sum(e => e.LenMs), h.LenMs))
        {
            double sum = losingDisk.Sum(e => e.LenMs);
            string file = losingDisk.OrderByDescending(e => e.LenMs).First().File;
            votes.Add(new CauseVote(Cause.Storage, file, sum));
        }

        // Context switches play no part here; with no events at all every Stirred is false, so
        // SelfCpu gets the full hitch length.
        if (votes.Count == 0
            && !baseline.Stirred(losingDpc.Sum(e => e.LenMs), baseline.DriverMs, h.LenMs)
            && !baseline.Stirred(losingFaults.Sum(e => e.LenMs), baseline.MemoryMs, h.LenMs)
            && !baseline.Stirred(losingDisk.Sum(e => e.LenMs), baseline.StorageMs, h.LenMs))
        {
            votes.Add(new CauseVote(Cause.SelfCpu, "", h.LenMs));
        }

        return votes;
    }

    public static (Cause, string) Decide(IReadOnlyList<IReadOnlyList<CauseVote>> perHitch)
    {
        if (perHitch == null || perHitch.Count == 0) return (Cause.Unknown, "");

        var priority = new Dictionary<Cause, int>
        {
            { Cause.Driver, 0 },
            { Cause.Memory, 1 },
            { Cause.Storage, 2 },
            { Cause.OtherApp, 3 },
            { Cause.SelfCpu, 4 }
        };

        var winners = new List<CauseVote>();
        foreach (var votes in perHitch)
        {
            if (votes == null || votes.Count == 0) continue;
            var top = votes.Where(v => priority.ContainsKey(v.Cause)).ToList();
            if (top.Count == 0) continue;
            // OrderBy is stable, so equal priorities keep list order; Driver outranks every other
            // cause.
            var best = top.OrderBy(v => priority[v.Cause]).First();
            winners.Add(best);
        }

        // n includes empty or unmatched lists, so hitches without votes lower agreement.
        int n = perHitch.Count;
        if (n == 0 || winners.Count == 0) return (Cause.Unknown, "");

        var agreement = winners.GroupBy(v => (v.Cause, v.Detail)).OrderByDescending(g => g.Count()).ToList();
        if (agreement.Count > 0)
        {
            var g = agreement[0];
            // Example: with 10 hitches, 8 winners sharing cause and detail return that pair.
            if (g.Count() >= n * 0.8)
                return (g.Key.Cause, g.Key.Detail);
        }

        var byCause = winners.GroupBy(v => v.Cause).OrderByDescending(g => g.Count()).ToList();
        if (byCause.Count > 0)
        {
            var g = byCause[0];
            // Example: 6 of 10 winners sharing a cause but not a detail return that cause with an
            // empty detail.
            if (g.Count() >= n * 0.5)
                return (g.Key, "");
        }

        return (Cause.Unknown, "");
    }

    private static bool Overlaps(double aStart, double aLen, double bStart, double bEnd)
    {
        double aEnd = aStart + aLen;
        // Closed intervals: an event ending exactly at the window start still overlaps.
        return aStart <= bEnd && aEnd >= bStart;
    }
}
