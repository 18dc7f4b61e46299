/*
 * JSON shape of a field error, mapping each property to a short lowercase key; every value
 * defaults to an empty string.
 */
using System.Text.Json.Serialization;

namespace TalveLor.Core.Field;

public sealed class FieldError
{
    [JsonPropertyName("stage")] public string Stage { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("msg")] public string Message { get; set; } = "";
    [JsonPropertyName("at")] public string Where { get; set; } = "";
}
