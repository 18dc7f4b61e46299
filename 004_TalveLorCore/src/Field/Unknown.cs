using System.Text.Json.Serialization;

namespace TalveLor.Core.Field;

/// <summary>읽지 못한 것 하나 — 무엇을, 어느 장치에서, 왜, 그리고 거르기 전 원본(없으면 빈 글).</summary>
public sealed record Unknown(
    [property: JsonPropertyName("what")] string What,
    [property: JsonPropertyName("device")] string Device,
    [property: JsonPropertyName("why")] string Why,
    [property: JsonPropertyName("raw")] string Raw);
