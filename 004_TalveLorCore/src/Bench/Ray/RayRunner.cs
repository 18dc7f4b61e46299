/*
 * Ray-traces a picture tile by tile on worker threads and turns the elapsed time into a
 * rays-per-second score. Render lists the tile origins, then workers claim tiles through a shared
 * counter, shade and pack each tile into 8-bit RGB, and hand it to an optional callback.
 * Throttling, the time cap or cancellation ends a pass with a reason instead of a score. RunBoth
 * runs a one-thread pass, then a multi-thread pass, and skips the second if the first fails.
 */
using System.Diagnostics;
using System.Numerics;

namespace TalveLor.Core.Bench.Ray;

public static class RayRunner
{
    /// <summary>
    /// One pass over the picture, on <paramref name="threads"/> workers.
    /// Returns rays/sec, or null with the reason.
    /// </summary>
    public static (double? RaysPerSec, RayInvalid Invalid) Render(
        RayPlan plan, int samples, int threads, Action<RayTile>? onTile = null, Func<bool>? throttled = null,
        TimeSpan? cap = null, RaySceneDef? scene = null, CancellationToken ct = default)
    {
        RaySceneDef sc = scene ?? RayScene.Default;
        // With no cap given, a pass may run five minutes.
        TimeSpan limit = cap ?? TimeSpan.FromMinutes(5);
        var sw = Stopwatch.StartNew();
        int done = 0;
        bool wasThrottled = false, timedOut = false;

        var tiles = new List<(int X, int Y)>(plan.TileCount);
        for (int ty = 0; ty < plan.TilesY; ty++)
            for (int tx = 0; tx < plan.TilesX; tx++)
                tiles.Add((tx * plan.TileSize, ty * plan.TileSize));

        // Starting at -1 makes the first Interlocked.Increment return 0, so each tile index goes
        // to exactly one worker.
        int next = -1;
        void Work(int worker)
        {
            while (true)
            {
                if (ct.IsCancellationRequested) return;
                // These flags are shared, so once any worker sets one, the others stop before
                // claiming another tile.
                if (Volatile.Read(ref wasThrottled) || Volatile.Read(ref timedOut)) return;

                int i = Interlocked.Increment(ref next);
                if (i >= tiles.Count) return;
                var (x0, y0) = tiles[i];

                if (throttled?.Invoke() == true) { Volatile.Write(ref wasThrottled, true); return; }
                // Checked between tiles, so no tile is left half drawn.
                if (sw.Elapsed > limit) { Volatile.Write(ref timedOut, true); return; }
                // Edge tiles are clipped: width 100, tile size 32, x0 96 gives tw 4.
                int tw = Math.Min(plan.TileSize, plan.Width - x0);
                int th = Math.Min(plan.TileSize, plan.Height - y0);
                var rgb = new byte[tw * th * 3];
                for (int y = 0; y < th; y++)
                    for (int x = 0; x < tw; x++)
                    {
                        var c = RayTracer.Pixel(x0 + x, y0 + y, plan.Width, plan.Height, samples, sc);
                        int i3 = (y * tw + x) * 3;
                        rgb[i3] = Byte(c.X); rgb[i3 + 1] = Byte(c.Y); rgb[i3 + 2] = Byte(c.Z);
                    }

                // Done counts finished tiles for progress; with several workers the callbacks can
                // arrive out of tile order.
                int n = Interlocked.Increment(ref done);
                onTile?.Invoke(new RayTile(x0, y0, tw, th, rgb, n, plan.TileCount, worker));
            }
        }

        // Zero or negative threads still give one worker, run on the calling thread.
        int workers = Math.Max(1, threads);
        try
        {
            if (workers == 1) Work(0);
            else
            {
                var ts = new Thread[workers];
                for (int i = 0; i < workers; i++)
                {
                    int me = i;
                    ts[i] = new Thread(() => Work(me)) { IsBackground = true, Name = $"ray-{me}" };
                    ts[i].Start();
                }
                foreach (var t in ts) t.Join();
            }
            ct.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) { return (null, RayInvalid.Cancelled); }
        sw.Stop();

        // Throttled is checked first, so it is the reason reported when both flags are set.
        if (wasThrottled) return (null, RayInvalid.Throttled);
        if (timedOut) return (null, RayInvalid.TimedOut);
        if (ct.IsCancellationRequested) return (null, RayInvalid.Cancelled);
        return (RayBench.RaysPerSec(plan.RaysFor(samples), sw.Elapsed), RayInvalid.None);
    }

    /// <summary>
    /// Clamp, then square root; 0.25 becomes 0.5 × 255.99 = 127.995, cast down to 127.
    /// </summary>
    private static byte Byte(float v) =>
        (byte)(255.99f * MathF.Sqrt(Math.Clamp(v, 0f, 1f)));   // sqrt = gamma 2

    /// <summary>Single (one thread) then Multi (all of them).</summary>
    public static RayScore RunBoth(RayPlan plan, int threads, Action<RayTile>? onTile = null,
        Action<bool>? onPhase = null, Func<bool>? throttled = null, TimeSpan? cap = null, CancellationToken ct = default)
    {
        const int sceneVersion = 2;

        onPhase?.Invoke(false);
        var (s, sInv) = Render(plan, plan.SingleSamples, 1, onTile, throttled, cap, ct: ct);
        // A failed single pass leaves both scores null.
        if (sInv != RayInvalid.None) return new(null, null, threads, sceneVersion, sInv);

        onPhase?.Invoke(true);
        var (m, mInv) = Render(plan, plan.MultiSamples, threads, onTile, throttled, cap, ct: ct);
        // A failed multi pass keeps the single score.
        if (mInv != RayInvalid.None) return new(null, s, threads, sceneVersion, mInv);

        return new(m, s, threads, sceneVersion, RayInvalid.None);
    }
}
