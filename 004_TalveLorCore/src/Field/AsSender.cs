using System.Text;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Field;

/// <summary>AS 보고서를 보낼 때 함께 가는 구성 — 매장·접수 번호 같은 식별 정보는 일절 포함하지 않습니다.</summary>
/// <remarks>
/// <para>체감(<see cref="Findings"/>)·덤프(<see cref="Dumps"/>)는 끝내 못 읽으면 비운 채 보냅니다.</para>
/// </remarks>
public sealed record AsReport
{
    [JsonPropertyName("v")]              public string      V            { get; init; } = "0.1.2608377";
    [JsonPropertyName("os")]             public string      Os           { get; init; } = "";
    [JsonPropertyName("cpu")]            public string      Cpu          { get; init; } = "";
    [JsonPropertyName("board")]          public string      Board        { get; init; } = "";
    [JsonPropertyName("bios")]           public string      Bios         { get; init; } = "";
    [JsonPropertyName("gpus")]           public IReadOnlyList<string> Gpus       { get; init; } = [];
    [JsonPropertyName("gpuDriver")]      public string      GpuDriver    { get; init; } = "";
    [JsonPropertyName("ramGb")]          public double      RamGb        { get; init; }
    [JsonPropertyName("cores")]          public int         Cores        { get; init; }
    [JsonPropertyName("threads")]        public int         Threads      { get; init; }
    [JsonPropertyName("storage")]        public IReadOnlyList<string> Storage    { get; init; } = [];
    [JsonPropertyName("sensorDriver")]   public bool        SensorDriver { get; init; }
    [JsonPropertyName("sensorCount")]    public int         SensorCount  { get; init; }
    [JsonPropertyName("gpuTempC")]       public double      GpuTempC     { get; init; }
    [JsonPropertyName("gpuHotspotC")]    public double      GpuHotspotC  { get; init; }
    [JsonPropertyName("gpuWatts")]       public double      GpuWatts     { get; init; }
    [JsonPropertyName("wheaFatal")]      public int         WheaFatal    { get; init; }
    [JsonPropertyName("wheaCorrected")]  public int         WheaCorrected { get; init; }
    [JsonPropertyName("findings")]       public IReadOnlyList<string> Findings     { get; init; } = [];
    [JsonPropertyName("dumps")]          public IReadOnlyList<string> Dumps        { get; init; } = [];
    [JsonPropertyName("note")]           public string      Note         { get; init; } = "";

    /// <summary>전송할 만한 이야기가 있는가 — 빈 보고서는 보내지 않습니다.</summary>
    public bool HasAnything => Cpu.Length > 0 || Board.Length > 0 || Cores > 0 || Gpus.Count > 0;

    /// <summary>구성(<see cref="RigNote"/>) + 지금 센 값·체감·덤프 → 보고서.</summary>
    /// <remarks>센 값이 없으면 0으로 둡니다 — 0은 "없음".</remarks>
    public static AsReport From(RigNote rig, string osVersion,
                                double gpuTempC, double gpuHotspotC, double gpuWatts,
                                int wheaFatal, int wheaCorrected,
                                IEnumerable<string>? findings = null, IEnumerable<string>? dumps = null)
    {
        // Os falls back to "" when null, but rig must be present.
        ArgumentNullException.ThrowIfNull(rig);
        return new AsReport
        {
            Os = osVersion ?? "",
            Cpu = rig.Cpu, Board = rig.Board, Bios = rig.Bios, Gpus = rig.Gpus, GpuDriver = rig.GpuDriver,
            RamGb = rig.RamGb, Cores = rig.Cores, Threads = rig.Threads, Storage = rig.Storage,
            SensorDriver = rig.SensorDriver, SensorCount = rig.SensorCount,
            GpuTempC = Round(gpuTempC), GpuHotspotC = Round(gpuHotspotC), GpuWatts = Round(gpuWatts),
            WheaFatal = Math.Max(0, wheaFatal), WheaCorrected = Math.Max(0, wheaCorrected),
            Findings = (findings ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Take(60).ToArray(),
            Dumps = (dumps ?? []).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).Take(20).ToArray(),
            Note = "부하를 걸지 않고 읽기만 했습니다. 관리자 권한 없이 읽을 수 있는 값입니다.",
        };
    }

    /// <summary>
    /// NaN, infinities, zero and negatives all become 0, which means "no reading". Otherwise the
    /// value is rounded to one decimal, for example 71.46 becomes 71.5.
    /// </summary>
    private static double Round(double v) => (double.IsFinite(v) && v > 0) ? Math.Round(v, 1) : 0;
}

/// <summary><see cref="AsSender.SendAsync"/>의 결과 — 실패한 이유를 사람이 읽을 문장으로 갖습니다.</summary>
public sealed record AsSendResult(bool Ok, string? Why, int? Left);

/// <summary>PC 스스로 보고 쓴 AS 보고서(WYH-d08) — 접수 번호로 bririvex 접수 쪽에 묶입니다.</summary>
public static class AsSender
{
    /// <summary>접수 번호의 글자표 — 읽기 쉽게 모호한 글자(0·O·1·I·S 등)를 뺀 26자.</summary>
    public const string Alphabet = "ACDEFGHJKLMNPQRTUVWXY34679";

    /// <summary>접수 번호 길이(WYH-d08) — 긴 해시를 읽으러 보내지 않게 짧습니다.</summary>
    public const int CodeLength = 8;

    /// <summary>목적지 — 환경변수 TALVELOR_AS_ENDPOINT 로 덮어쓴다.</summary>
    public static string Endpoint => Environment.GetEnvironmentVariable("TALVELOR_AS_ENDPOINT")?.Trim() is { Length: > 0 } e ? e : "https://as-desk.example/luxauth/api/as/send";

    /// <summary>접수 번호 모양을 손질합니다 — 공백·하이픈을 빼고 대문자로(WYH-d08).</summary>
    /// <remarks>PC에서 입력받을 때도 이 구역에서 손질합니다(WYH-i82).</remarks>
    public static string Normalize(string? s)
    {
        // Null and empty both return "", which SendAsync treats as "no code entered".
        if (string.IsNullOrEmpty(s)) return "";
        // Trim and upper-case run before the loop, so lower-case input matches the all-upper-case
        // Alphabet.
        string t = s.Trim().ToUpperInvariant();
        // 읽는 이가 종이에서 베껴 적다가 낄 수 있는 모습 — 공백·하이픈뿐 아니라 밑줄도 떼어
        // 둡니다 — 빼지 않으면 글자표에 없다는
        // 이유로 멀쩡한 코드를 되돌리게 됩니다. 0·1은 같이 붙는 두 글자로 되살려 모호함을
        // 풉니다(WYH-i82).
        var sb = new StringBuilder(t.Length);
        foreach (char c in t)
        {
            switch (c)
            {
                // Separators are dropped rather than kept, so "ACDE-FGHJ" and "ACDE FGHJ" both
                // come out as the eight-character "ACDEFGHJ".
                case ' ' or '-' or '_': break;
                // '0' and 'O' both become 'Q', and '1' and 'I' both become 'J', so a code typed
                // with either look-alike checks the same as one typed with the listed letter.
                // Neither '0', 'O', '1' nor 'I' is in Alphabet, so without this they would fail
                // IsValid.
                case '0': case 'O': sb.Append('Q'); break;
                case '1': case 'I': sb.Append('J'); break;
                default: sb.Append(c); break;
            }
        }
        return sb.ToString();
    }

    /// <summary>모양이 맞는가 — 길이와 글자표.</summary>
    public static bool IsValid(string? s)
    {
        string norm = Normalize(s);
        // Validity is checked on the normalized form, so it accepts anything Normalize can turn
        // into exactly eight Alphabet characters. For example, "acde-fghj" becomes "ACDEFGHJ" and
        // passes.
        return norm.Length == CodeLength && norm.All(Alphabet.Contains);
    }

    /// <summary>접수 번호와 보고서를 네 쪽으로 보냅니다.</summary>
    public static async Task<AsSendResult> SendAsync(HttpClient http, string code, AsReport report, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(report);

        // The empty check must stay ahead of IsValid so a missing code gets its own message
        // instead of "wrong shape". The normalized code, not the raw input, is what gets posted.
        string norm = Normalize(code);
        if (norm.Length == 0) return new AsSendResult(false, "접수 코드를 넣어 주십시오 — 매장에서 알려 드린 8자리입니다.", null);
        if (!IsValid(norm)) return new AsSendResult(false, "코드 모양이 다릅니다. 영문·숫자 8자리입니다.", null);
        // A report with no CPU, board, cores or GPUs is refused before any network call.
        if (!report.HasAnything) return new AsSendResult(false, "이 PC 의 구성을 읽지 못했습니다 — 보낼 것이 없습니다", null);

        try
        {
            using HttpResponseMessage res = await http.PostAsJsonAsync(Endpoint, new { code = norm, report }, ct).ConfigureAwait(false);
            Reply? body = null;
            // A failing response may have no JSON body or an invalid one. Parse errors leave body
            // null, while cancellation still propagates.
            try { body = await res.Content.ReadFromJsonAsync<Reply>(ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { /* 본문이 없는 실패 */ }

            // Success needs both a 2xx status and "ok": true in the body. Either alone counts as
            // failure.
            if (res.IsSuccessStatusCode && body?.Ok == true) return new AsSendResult(true, null, body.Left);
            // The server's error text is preferred. Otherwise the status code is shown, for
            // example "503 응답".
            return new AsSendResult(false, body?.Error is { Length: > 0 } err ? err : $"{(int)res.StatusCode} 응답", null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new AsSendResult(false, "보내지 못했습니다. 인터넷을 확인하고 다시 해 주십시오.", null);
        }
    }

    private sealed record Reply([property: JsonPropertyName("ok")] bool Ok,
                                [property: JsonPropertyName("error")] string? Error,
                                [property: JsonPropertyName("left")] int? Left);
}
