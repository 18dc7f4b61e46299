// Part of the stand-in server (see Program.cs): the field-report desk (/luxauth/api/field-report,
// as Field/FieldReportSender.cs calls it) and the AS desk (/luxauth/api/as/send, Field/AsSender.cs).
using System.Text.Json;
using TalveLor.Core.Field;

namespace TalveLor.StandIn;

sealed class Desks
{
    /// <summary>Reports one AS receipt code may carry.</summary>
    const int PerCode = 3;
    /// <summary>Field reports larger than this are taken but not kept.</summary>
    const int FieldMaxBytes = 2_000_000;

    sealed record AsBody(string? Code, JsonElement? Report);

    readonly List<string> _field = new();
    readonly Dictionary<string, List<JsonElement>> _as = new();

    public void Map(WebApplication app)
    {
        app.MapPost("/luxauth/api/field-report", (JsonElement report) =>
        {
            // A body that is not a report (no app version) is refused; resending it would not help.
            if (report.ValueKind != JsonValueKind.Object || !report.TryGetProperty("v", out var v) || v.ValueKind != JsonValueKind.String)
                return Results.BadRequest(new { ok = false, error = "보고서 모양이 아닙니다" });
            var raw = report.GetRawText();
            if (raw.Length > FieldMaxBytes) return Results.Ok(new { ok = true, note = "toobig" });
            lock (_field) _field.Add(raw);
            return Results.Ok(new { ok = true });
        });
        app.MapPost("/luxauth/api/as/send", (AsBody b) =>
        {
            if (b.Code is null || !AsSender.IsValid(b.Code) || AsSender.Normalize(b.Code) != b.Code)
                return Results.BadRequest(new { ok = false, error = "접수 번호 모양이 다릅니다." });
            if (b.Report is not { ValueKind: JsonValueKind.Object } report)
                return Results.BadRequest(new { ok = false, error = "보고서가 없습니다." });
            lock (_as)
            {
                var list = _as.TryGetValue(b.Code, out var l) ? l : _as[b.Code] = new();
                if (list.Count >= PerCode) return Results.Json(new { ok = false, error = "이 접수 번호로는 더 보낼 수 없습니다." }, statusCode: 429);
                list.Add(report);
                return Results.Ok(new { ok = true, left = PerCode - list.Count });
            }
        });
    }
}
