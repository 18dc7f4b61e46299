using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace TalveLor.Core.Field;

/// <summary>대기열을 서버로 보낸다.
///
/// 규칙은 단순하다 — 서버가 받으면(ok) 또는 우리 탓으로 받을 수 없는 모양(4xx)은 치운다. 그 밖의 실패(네트워크·5xx)는
/// 남겨 다음에 같이 보낸다. 거절된 줄은 소리 내지 않고 남긴 숫자만 돌려준다.</summary>
public sealed class FieldReportSender
{
    /// <summary>한 번에 보내는 줄 수의 상한 — 남은 쪽은 다음에 보낸다.</summary>
    public const int MaxPerFlush = 20;

    private readonly HttpClient _http;

    public FieldReportSender(HttpClient? http = null)
    {
        // A client created here gets a 12 second timeout; a client passed in keeps its own
        // settings.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
    }

    /// <summary>줄 하나가 갈라진 까닭.</summary>
    public enum LineOutcome
    {
        /// <summary>서버가 받았다 — 치운다.</summary>
        Sent,
        /// <summary>받을 수 없는 모양(읽히지 않음·개인정보 걸림·4xx·서버가 담지 않음) — 치운다.</summary>
        Drop,
        /// <summary>일시의 실패(네트워크·5xx) — 남겨 다음에 보낸다.</summary>
        Retry,
    }

    public sealed record Result(int Sent, int Left, string? Why);

    /// <summary>
    /// Only these three notes turn a server acceptance into a drop; any other or missing note
    /// counts as sent.
    /// </summary>
    private static string? Dropped(string note) => note switch
    {
        "toobig" => "Nimbo 가 받았지만 <b>너무 커서</b> 담지 않았습니다",
        "dropped" => "Nimbo 가 받았지만 <b>개인정보로 보이는 것</b>이 있어 담지 않았습니다",
        "full" => "Nimbo 가 받았지만 <b>오늘 한도</b>를 넘어 담지 않았습니다",
        _ => null,
    };

    public async Task<Result> FlushAsync(string? dir = null, CancellationToken ct = default)
    {
        var d = dir ?? Paths.FieldOutbox;
        var pending = FieldReportQueue.Pending(d);
        // An empty queue returns early, so Replace is never called and no file is touched.
        if (pending.Count == 0) return new Result(0, 0, null);

        var sent = 0;
        string? why = null;
        var keep = new List<string>();
        var stopped = false;

        foreach (var line in pending)
        {
            // Lines past the cap or after a stop are still added to keep, so nothing unsent is
            // lost when the queue is rewritten.
            if (stopped || sent >= MaxPerFlush) { keep.Add(line); continue; }

            ct.ThrowIfCancellationRequested();
            var (outcome, detail) = await SendLineAsync(line, ct).ConfigureAwait(false);
            switch (outcome)
            {
                case LineOutcome.Sent:
                    sent++;
                    break;
                case LineOutcome.Drop:
                    // The first drop reason with text is kept, but a later Retry overwrites it, so
                    // a blocking failure wins over drop notes.
                    if (detail is { Length: > 0 } && why is null) why = detail;
                    break;
                default:                            // Retry — 남겨 다음에 보낸다.
                    keep.Add(line);
                    why = detail;
                    stopped = true;                 // 막히면 다음 줄도 보나마나 실패 — 불필요하게 두드리지 않는다.
                    break;
            }
        }

        // Sent and dropped lines are left out of keep, so the rewrite removes them; keep preserves
        // the original order. Lines appended while sending are carried over after them.
        keep.AddRange(FieldReportQueue.Pending(d).Skip(pending.Count));
        FieldReportQueue.Replace(d, keep);
        return new Result(sent, keep.Count, why);
    }

    /// <summary>줄 하나의 운명.</summary>
    private async Task<(LineOutcome Outcome, string? Why)> SendLineAsync(string line, CancellationToken ct)
    {
        // Lines that cannot be parsed, or that now fail the PII audit, are dropped, since
        // resending would give the same result.
        var report = FieldReport.FromJson(line);
        if (report is null) return (LineOutcome.Drop, null);
        if (report.AuditForPii().Count > 0) return (LineOutcome.Drop, null);

        try
        {
            using var res = await _http.PostAsJsonAsync(Endpoint, report, ct).ConfigureAwait(false);
            var code = (int)res.StatusCode;
            // A 4xx means the report itself is refused; keeping it would block the queue forever.
            if (code is >= 400 and < 500) return (LineOutcome.Drop, null);   // 받을 수 없는 모양 — 남겨 두어도 영원히 안 보낸다
            if (!res.IsSuccessStatusCode) return (LineOutcome.Retry, $"Nimbo 가 받지 못했습니다 ({(int)res.StatusCode})");

            var ack = await res.Content.ReadFromJsonAsync<Ack>(Json, ct).ConfigureAwait(false);
            // A 2xx reply without ok:true is still retried, on the assumption that the server did
            // not store the report.
            if (ack is null || !ack.Ok) return (LineOutcome.Retry, ack?.Error ?? "Nimbo 가 받지 않았습니다");
            var dropped = Dropped(ack.Note ?? "");
            return dropped is null ? (LineOutcome.Sent, null) : (LineOutcome.Drop, dropped);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException or IOException)
        {
            return (LineOutcome.Retry, "Nimbo 에 연결하지 못했습니다");
        }
    }

    /// <summary>목적지 — 환경변수 TALVELOR_FIELD_ENDPOINT 로 덮어쓴다.</summary>
    public static string Endpoint => Environment.GetEnvironmentVariable("TALVELOR_FIELD_ENDPOINT")?.Trim() is { Length: > 0 } e ? e : "https://fieldreports.example/luxauth/api/field-report";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    private sealed class Ack
    {
        public bool Ok { get; set; }
        public string? Error { get; set; }
        public string? Note { get; set; }     // toobig·dropped·full
    }
}
