/*
 * Bundles a stutter verdict with its text, bottleneck, four load readings, throttle flags and
 * battery state into one record.
 */
using TalveLor.Core.Stutter;

namespace TalveLor.App.Views;

/// <summary>
/// A null reading or OnBattery lets the payload carry no value for that item.
/// </summary>
public sealed record StutterReportPayload(StutterVerdict Verdict,
                                          string What,
                                          Bottleneck Bottleneck,
                                          double? Gpu,
                                          double? Cpu,
                                          double? Ram,
                                          double? Disk,
                                          uint ThrottleFlags,
                                          bool? OnBattery);
