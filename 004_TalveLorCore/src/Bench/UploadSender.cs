using System.Text;
using TalveLor.Core.Account;
using TalveLor.Core.Bench.Ranking;

namespace TalveLor.Core.Bench;

/// <summary>
/// 벤치 보낼함(<see cref="UploadQueue"/>)을 계정 서비스(portal.example, <see cref="Elvilin.BaseUrl"/> 의 /api/bench/upload)로 보낸다.
/// 서버는 {"ok":true,"accepted":N} 으로 앞에서부터 받은 줄 수를 답하고, 그만큼만 보낸 것으로 친다.
/// </summary>
public static class UploadSender
{
    /// <summary>한 번에 보내는 줄 수.</summary>
    public const int BatchSize = 40;

    public static string Endpoint => Elvilin.BaseUrl + "/api/bench/upload";

    /// <summary>한 묶음을 보낸다. 보낸 수 / 남은 수 / 보내지 못한 까닭.</summary>
    public static async Task<(int Sent, int Left, string? Why)> FlushAsync(string dir, HttpClient? http = null, CancellationToken ct = default)
    {
        var batch = UploadQueue.Pending(dir).Take(BatchSize).ToArray();
        if (batch.Length == 0) return (0, 0, null);
        using var own = http is null ? new HttpClient { Timeout = TimeSpan.FromSeconds(30) } : null;
        using var content = new StringContent("{\"items\":[" + string.Join(",", batch) + "]}", new UTF8Encoding(false), "application/json");
        try
        {
            using var res = await (http ?? own!).PostAsync(Endpoint, content, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return (0, UploadQueue.PendingCount(dir), $"portal.example 가 받지 않았습니다 (HTTP {(int)res.StatusCode})");
            // Only the leading lines the server says it took are acknowledged; an unreadable answer acknowledges none.
            int taken = Math.Min(RankUploader.ReadAccepted(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false)), batch.Length);
            if (taken < 0) return (0, UploadQueue.PendingCount(dir), "portal.example 의 답을 읽지 못했습니다");
            UploadQueue.MarkSent(dir, taken);
            UploadQueue.CompactIfDrained(dir);
            return (taken, UploadQueue.PendingCount(dir), null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            return (0, UploadQueue.PendingCount(dir), "portal.example 에 연결하지 못했습니다");
        }
    }
}
