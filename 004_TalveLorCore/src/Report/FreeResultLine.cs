/*
 * One table row: a label, a value, and an optional note shown beneath the value.
 */
namespace TalveLor.Core.Report;

public sealed record FreeResultLine(string Label, string Value, string Note = null);
