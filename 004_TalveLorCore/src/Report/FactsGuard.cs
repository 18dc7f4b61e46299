using System;
using System.Threading;

namespace TalveLor.Core.Report;

/// <summary>Gathers the appendix under a deadline, so one stuck device cannot starve the report.</summary>
public static class FactsGuard
{
    /// <summary>
    /// Nobody is sitting at the bench waiting on this.
    /// </summary>
    public static readonly TimeSpan Budget = TimeSpan.FromMinutes(20);

    /// <summary>
    /// Runs <paramref name="run"/> on its own thread, waits at most <paramref name="budget"/>, and
    /// detaches to <paramref name="fallback"/> if it has not returned. <paramref name="say"/>
    /// announces a detach or a fault; it is optional because the worry being defended against — a
    /// silent stall — is the rare case, and a test should not need a log sink to ask for a fallback.
    /// </summary>
    public static ReportData Run(Func<CancellationToken, ReportData> run, ReportData fallback, CancellationToken outer,
        Action<string, string>? say = null, TimeSpan? budget = null)
    {
        ArgumentNullException.ThrowIfNull(run);
        var allow = budget ?? Budget;
        // Linked so an outer cancel also reaches run. It is left undisposed on timeout because the
        // detached worker may still read its token.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(outer);

        ReportData? got = null;
        Exception? blew = null;
        // got and blew are read only after Join returns true, which orders the worker's writes
        // before those reads.
        var worker = new Thread(() =>
        {
            // A cancelled run leaves got null, so it ends in the fallback. OutOfMemoryException is
            // not caught here.
            try { got = run(cts.Token); }
            catch (OperationCanceledException) { }
            catch (Exception ex) when (ex is not OutOfMemoryException) { blew = ex; }
        })
        { IsBackground = true, Name = "TalveLor 구성 정보 수집" };

        // A background thread, so a worker still stuck after the deadline does not keep the
        // process alive.
        worker.Start();

        if (worker.Join(allow))
        {
            cts.Dispose();

            if (blew is not null)
            {
                say?.Invoke("WARN", "구성 정보를 다 모으지 못했습니다 — " + blew.GetType().Name);
                return fallback;
            }

            return got ?? fallback;
        }

        // Declared once; the worker is left detached and the fallback is printed without waiting further.
        try { cts.Cancel(); } catch (ObjectDisposedException) { }
        // With the default budget this prints 20. Fractional minutes are rounded, so a 45-second
        // budget prints 1.
        say?.Invoke("WARN", $"구성 정보 수집이 {allow.TotalMinutes:0}분을 넘겨 멈추고 성적서를 만듭니다 — "
            + "저장장치가 응답하지 않는 것으로 보입니다");
        return fallback;
    }
}
