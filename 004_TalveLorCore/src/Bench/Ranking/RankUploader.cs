using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace TalveLor.Core.Bench.Ranking;

/// 밀린 것부터 나가고, 서버가 응답한 배치만 치운다. 서버가 거부하거나 닿지 않으면 파일도 그대로.
/// Accepted — 서버가 실제로 받았다고 답한 건수. -1 = 응답이 없거나 모르는 꼴.
public sealed record RankUploadResult(bool Attempted, bool Ok, int Sent, string Reason, int Accepted = -1);

public static class RankUploader
{
    /// 한 번에 보내는 건수. 서버 상한(40)과 같다.
    public const int BatchSize = 40;

    /// 이 값이면 보내지 않는다 — 디버깅이나 개인정보 우려 때문에 끄고 싶을 때.
    public const string Off = "off";

    /// 원격지표 수신 엔드포인트의 기본 주소. 환경변수 TALVELOR_RANK_ENDPOINT 로 덮어쓴다.
    public static string DefaultEndpoint => "https://rank.nubo.example/api/rank";

    public static string ResolveEndpoint()
    {
        string? env = System.Environment.GetEnvironmentVariable("TALVELOR_RANK_ENDPOINT");
        // A blank variable falls back to the default, and surrounding whitespace is trimmed so a
        // padded value still parses as a URI.
        return string.IsNullOrWhiteSpace(env) ? DefaultEndpoint : env.Trim();
    }

    /// 한 번 보낸다. 돌려보낸 사유를 UI 가 그대로 문장으로 쓴다 — 스택트레이스는 흘리지 않는다
    /// (통신 실패가 벤치 사용을 막지 않게). 성공 응답이면 본문이 있든 없든 보낸 배치를 비운다.
    public static async Task<RankUploadResult> SendAsync(string queueDir,
        string? endpoint = null, HttpMessageHandler? handler = null, CancellationToken ct = default)
    {
        endpoint = string.IsNullOrWhiteSpace(endpoint) ? ResolveEndpoint() : endpoint.Trim();
        // The endpoint value "off" matches in any case and stops the upload before the queue is
        // read.
        if (string.Equals(endpoint, Off, StringComparison.OrdinalIgnoreCase))
            return new RankUploadResult(false, false, 0, "전송을 끄도록 설정돼 있습니다 — 기록은 매장에 그대로 쌓입니다");
        if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return new RankUploadResult(false, false, 0, "수신 주소 형식이 올바르지 않습니다");

        var pending = RankQueue.Pending(queueDir);
        if (pending.Count == 0) return new RankUploadResult(false, true, 0, "보낼 기록이 없습니다");

        // Only the oldest BatchSize records go out per call, and the rest wait for later calls.
        // Each queued entry is placed into the array as-is, so it must already be a complete JSON
        // object.
        var batch = pending.Take(BatchSize).ToArray();
        var body = "{\"items\":[" + string.Join(",", batch) + "]}";

        // A caller-supplied handler is not disposed along with the client, so the caller keeps
        // ownership of it.
        using var client = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        client.Timeout = TimeSpan.FromSeconds(30);
        using var content = new StringContent(body, new UTF8Encoding(false), "application/json");
        using var req = new HttpRequestMessage(HttpMethod.Post, uri) { Content = content };
        try
        {
            using var res = await client.SendAsync(req, ct).ConfigureAwait(false);
            if (!res.IsSuccessStatusCode)
                return new RankUploadResult(true, false, 0, $"Nubo 가 거부했습니다 (HTTP {(int)res.StatusCode})");

            // 서버는 {"ok":true,"accepted":N} 을 돌려준다 — N 은 실제로 받은 줄 수다.
            int accepted = ReadAccepted(await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false));

            // The batch is marked sent on any success status, even when the server accepted fewer
            // records; filtered records are reported but not queued again.
            RankQueue.MarkSent(queueDir, batch.Length);
            int left = RankQueue.PendingCount(queueDir);
            // Compaction runs only after the queue is fully drained.
            if (left == 0) RankQueue.CompactIfDrained(queueDir);

            string rejected = accepted >= 0 && accepted < batch.Length
                ? $" (서버가 받은 것 {accepted}건 — {batch.Length - accepted}건은 걸러졌습니다)" : "";
            return new RankUploadResult(true, true, batch.Length,
                (left == 0 ? $"{batch.Length}건 전송 완료" : $"{batch.Length}건 전송, {left}건 남음") + rejected,
                accepted);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new RankUploadResult(true, false, 0, "Nubo 응답이 30초를 넘겼습니다 — 다음에 다시 보냅니다");
        }
        catch (HttpRequestException e)
        {
            return new RankUploadResult(true, false, 0, "Nubo 에 연결하지 못했습니다: " + e.Message);
        }
    }

    /// {"ok":true,"accepted":N} → N. 모르는 꼴이면 -1 — 보낸 것과 받은 것이 같다는 환상을
    /// 만들지 않는 쪽(스택트레이스도 없다).
    internal static int ReadAccepted(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return -1;
        try
        {
            using var doc = JsonDocument.Parse(body);
            // A missing, non-integer or negative "accepted", or a root that is not an object, all
            // give -1, so an unknown count is never shown as a match.
            return doc.RootElement.TryGetProperty("accepted", out var a) && a.TryGetInt32(out int n) && n >= 0
                ? n : -1;
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return -1; }
    }

    /// 그 점수가 서버의 어디쯤인지 *서버가* 답한다 — 분포를 내려받지 않는다.
    ///
    /// score 는 이 기기가 지금 낸 *값* 이고, 키에 든 인자표를 함께 넘긴다.
    /// 점수가 비정상이면 null, 닿지 못해도 null.
    ///
    /// 이건 아무것도 저장하지 않고 숫자 하나만 사 온다.
    public static async Task<RankStanding?> AskAsync(PartKey part, string metric, double score,
        IReadOnlyDictionary<string, string> facts, HttpMessageHandler? handler = null,
        CancellationToken ct = default)
    {
        // This uses the same rule as RankSubmission.From, so a score that could not be uploaded is
        // never asked about either.
        if (!double.IsFinite(score) || score <= 0) return null;
        // This asks the same endpoint SendAsync sends to, so the environment override covers both.
        var sb = new StringBuilder(ResolveEndpoint() + "/standing")
            .Append("?part=").Append(Uri.EscapeDataString(part.Value))
            .Append("&metric=").Append(Uri.EscapeDataString(metric))
            .Append("&score=").Append(score.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        // Blank fact values are not sent, matching the blank-value filter applied to uploaded
        // facts.
        foreach (var (k, v) in facts)
            if (!string.IsNullOrWhiteSpace(v))
                sb.Append('&').Append(Uri.EscapeDataString(k)).Append('=').Append(Uri.EscapeDataString(v));
        try
        {
            using var c = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
            c.Timeout = TimeSpan.FromSeconds(12);
            return RankStanding.FromJson(await c.GetStringAsync(sb.ToString(), ct).ConfigureAwait(false));
        }
        catch (Exception e) when (e is HttpRequestException or OperationCanceledException or UriFormatException or InvalidOperationException)
        {
            return null;   // 순위는 관찰 도구 — 닿지 않으면 숨길 뿐
        }
    }
}
