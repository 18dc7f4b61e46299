/*
 * Starts a MonitorSession, waits up to five seconds for a first sample, stops it, and then checks
 * that no more samples arrive. The console collection keeps it from running beside the other tests
 * that use the sensor hub.
 */
using TalveLor.Core.Monitor;

namespace TalveLor.Tests;

[Collection("console")]
public class MonitorSessionTests
{
    [Fact]
    public void Session_gives_samples_from_the_hub_and_none_after_it_stops()
    {
        var samples = new List<MonitorSample>();
        using var session = new MonitorSession();
        session.OnSample += s => { lock (samples) samples.Add(s); };
        session.Start();
        // Polling every 50 ms lets the wait end soon after the first sample lands.
        var until = DateTime.Now.AddSeconds(5);
        while (DateTime.Now < until && samples.Count == 0) Thread.Sleep(50);
        session.Stop();
        int count;
        // Samples arrive from the session's callback, so the list is read under the same lock the
        // handler takes.
        lock (samples) count = samples.Count;
        Assert.True(count > 0);
        Assert.NotNull(samples[0].Readings.CpuTemp);
        // The pause gives a session that kept running time to deliver another sample.
        Thread.Sleep(1500);
        lock (samples) Assert.Equal(count, samples.Count);
    }
}
