/*
 * Drives the rank uploader and the trade client against the StandIn test server, using a
 * temp-folder queue and a throwaway HttpClient. The disk-selection check builds its trade payload
 * offline. The rank test runs refused, unreachable and accepted uploads in turn on one queue,
 * checking the pending count after each.
 */
using System.Net.Http.Json;
using TalveLor.Core;
using TalveLor.Core.Bench.Ranking;
using TalveLor.Core.Trade;

namespace TalveLor.Tests;

public class ServerTests
{
    [Fact]
    public async Task Rank_queue_cursor_moves_only_when_the_server_answers_2xx()
    {
        var dir = Directory.CreateTempSubdirectory("talvelor-rank-").FullName;
        // One submission queued, so every send below carries the same single-item batch.
        RankQueue.Enqueue(dir, new RankSubmission { Kind = "cpu", Part = "cpu:amd/r5", Scores = { ["multi"] = 10 } });

        // An unknown path on the live server and a closed port 1 both fail, with different causes.
        var refused = await RankUploader.SendAsync(dir, StandIn.Url + "/api/none");
        var unreachable = await RankUploader.SendAsync(dir, "http://127.0.0.1:1/api/rank");
        // Neither failure advances the cursor, so the item stays pending.
        Assert.Equal(1, RankQueue.PendingCount(dir));

        var taken = await RankUploader.SendAsync(dir, StandIn.Url + "/api/rank");
        // The accepted count of 1 is read from the server's reply.
        Assert.Equal((false, false, true, 1), (refused.Ok, unreachable.Ok, taken.Ok, taken.Accepted));
        Assert.Equal(0, RankQueue.PendingCount(dir));

        // A success whose count cannot be read still takes the batch, with the count unknown.
        RankQueue.Enqueue(dir, new RankSubmission { Kind = "cpu", Part = "cpu:amd/r5", Scores = { ["multi"] = 10 } });
        var unread = await RankUploader.SendAsync(dir, StandIn.Url + "/api/rank", new AccountJobTests.Answer(System.Net.HttpStatusCode.OK, "[1]"));
        // An unknown accepted count is reported as -1 while the queue is still emptied.
        Assert.Equal((true, -1, 0), (unread.Ok, unread.Accepted, RankQueue.PendingCount(dir)));
    }

    [Fact]
    public void An_ssd_trade_names_the_ssd_behind_a_hard_disk()
    {
        // The hard disk is listed before the SSD, so picking the first disk would name the wrong
        // drive.
        var sys = new SystemSnapshot(new CpuInfo("", "", "", 0, 4, 0), new BoardInfo(null, null, null, null, null),
            [], [], [new("WDC WD10EZEX", "WD-1111", 1UL << 40, "SATA", "HDD"), new("Samsung SSD 990 PRO", "S6Z2NJ0W2222", 1UL << 40, "NVMe", "SSD")],
            [], DateTime.Now);
        var subject = TradePayloadBuilder.Build(sys, TradeTarget.Ssd, 0, "none").Subject;
        // The subject is the SSD's model, not the first disk's.
        Assert.Equal(("ssd", "Samsung SSD 990 PRO"), (subject.Kind, subject.Name));
    }

    [Fact]
    public async Task Trade_runner_aborts_its_session_when_the_submit_is_refused()
    {
        using var http = new HttpClient();
        // The test's own HttpClient is shared between the trade client and the points grant below,
        // and disposed at the end.
        var client = new TradeClient(http, StandIn.Url);
        string? userCode = null;
        // While the device code waits for approval, the test's own call grants the points a session holds.
        async Task GrantWhileWaiting(TimeSpan _, CancellationToken ct)
        {
            // The grant runs once, only after the device code has arrived; clearing userCode stops
            // repeats on later waits.
            if (userCode is null) return;
            (await http.PostAsJsonAsync(StandIn.Url + "/test/points", new { userCode, points = 100 }, ct)).EnsureSuccessStatusCode();
            userCode = null;
        }

        // A payload measured at the epoch is refused by the server.
        var outcome = await TradeRunner.RunAsync(client, now => new TradePayload(new TradeSubject("pc", "조립 PC"), now, new TradeEnv("none")),
            _ => { }, needLogin: true, delay: GrantWhileWaiting, clockMs: () => 0, onDeviceCode: (code, _) => userCode = code);

        Assert.False(outcome.Ok);
        // The outcome message starts with the description of the "invalid_payload" refusal.
        Assert.StartsWith(TradeRunner.Describe("invalid_payload", 0, 0), outcome.Message);
        // Only an aborted session leaves no session open and gives its points back.
        Assert.True((await client.StartSessionAsync()).Ok);
    }
}
