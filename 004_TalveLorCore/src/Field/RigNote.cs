/*
 * Records one run's machine configuration as a flat immutable record, which From fills from an
 * optional SystemSnapshot plus the sensor-driver state. Text fields default to empty strings and
 * lists to empty arrays, so a null snapshot or missing parts give a blank note instead of nulls,
 * and HasAnything tells whether anything useful was captured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TalveLor.Core.Field;

/// <summary>실행 한 번의 환경 표식(기기 구성).</summary>
public sealed record RigNote
{
    public string Cpu { get; init; } = "";
    public string CpuVendor { get; init; } = "";
    public string Socket { get; init; } = "";
    public int CpuMaxMhz { get; init; }
    public int Cores { get; init; }
    public int Threads { get; init; }
    public string Board { get; init; } = "";
    public string Bios { get; init; } = "";
    public double RamGb { get; init; }
    public IReadOnlyList<string> Gpus { get; init; } = Array.Empty<string>();
    public string GpuDriver { get; init; } = "";
    public IReadOnlyList<string> Storage { get; init; } = Array.Empty<string>();
    public bool SensorDriver { get; init; }   // 이 실행에서 센서 드라이버가 살았나
    public int SensorCount { get; init; }

    /// <summary>
    /// Only the CPU name, the board and the physical core count count here; a note with just RAM,
    /// GPUs or storage still reads as empty.
    /// </summary>
    public bool HasAnything => Cpu.Length > 0 || Board.Length > 0 || Cores > 0;

    public static RigNote From(SystemSnapshot? sys, bool sensorDriver, int sensorCount)
    {
        var board = "";
        var bios = "";
        if (sys?.Board is { } b)
        {
            // Trim drops the leftover space when one half is blank, e.g. an empty manufacturer and
            // product "X570" give "X570".
            board = $"{b.Manufacturer} {b.Product}".Trim();
            bios = $"{b.BiosVersion} ({b.BiosDate:yyyy-MM})".Trim();
        }
        var gpus = sys?.Gpus is { } gs ? gs.Select(g => g.Name).ToList() : (IReadOnlyList<string>)Array.Empty<string>();
        // At most the first 8 drives are kept, each as "model · bus media".
        var storage = sys?.Storage is { } ss
            ? ss.Select(x => $"{x.Model} · {x.BusType} {x.MediaType}".Trim()).Take(8).ToList()
            : (IReadOnlyList<string>)Array.Empty<string>();
        // Every snapshot value is read through null-conditionals, so any missing part falls back
        // to "" or 0.
        return new RigNote
        {
            Cpu = sys?.Cpu?.Name ?? "",
            CpuVendor = sys?.Cpu?.Vendor ?? "",
            Socket = sys?.Cpu?.Socket ?? "",
            CpuMaxMhz = (int)(sys?.Cpu?.MaxClockMhz ?? 0),
            Cores = sys?.Cpu?.PhysicalCores ?? 0,
            Threads = sys?.Cpu?.LogicalCores ?? 0,
            Board = board,
            Bios = bios,
            RamGb = Math.Round(sys?.TotalMemoryGb ?? 0, 1),
            Gpus = gpus,
            GpuDriver = sys?.PrimaryGpu?.DriverVersion ?? "",
            Storage = storage,
            SensorDriver = sensorDriver,
            SensorCount = sensorCount,
        };
    }
}
