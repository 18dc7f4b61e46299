/*
 * Declares immutable records that nest into one TradePayload: a required subject, measurement time
 * and environment, plus optional parts, temperatures, storage entries, error counts and duration,
 * each left null when absent.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TalveLor.Core.Trade;

public sealed record TradeSubject(string Kind, string Name, string? SerialTail4 = null);

public sealed record TradePart(string Kind, string Name, string? SerialTail4 = null);

public sealed record TradeTemps(
    double? EquilibriumC = null,
    int? ThrottleEvents = null,
    double? BaselineDeltaC = null);

public sealed record TradeStorage(
    string Name,
    int? PowerOnHours = null,
    double? WrittenTb = null,
    IReadOnlyList<string>? Findings = null);

public sealed record TradeEnv(string Virtualization);

public sealed record TradePayload(
    TradeSubject Subject,
    long MeasuredAt,
    TradeEnv Env,
    IReadOnlyList<TradePart>? Parts = null,
    TradeTemps? Temps = null,
    IReadOnlyList<TradeStorage>? Storage = null,
    int? VramErrors = null,
    IReadOnlyList<string>? Unknown = null,
    double? DurationS = null);

/// <summary>
/// ObservedPart has the same three fields as TradePart but is a separate record type, so record
/// equality never treats an ObservedPart and a TradePart as equal.
/// </summary>
public sealed record ObservedPart(string Kind, string Name, string? SerialTail4 = null);
