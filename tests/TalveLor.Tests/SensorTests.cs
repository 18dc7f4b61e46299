/*
 * Checks the sensor layer. It covers how SensorHub turns a hardware tree into kinds of readings,
 * and the rules built on readings: memory SPD facts, availability of safety readings and load
 * intensity verdicts. It also parses a power meter frame, reads a frame across short reads through
 * a fake link, runs the power virus kernel briefly and checks the sensor driver prerequisite. The
 * test that replaces the hub's process-wide tree factory puts it back in finally.
 */
using System.Buffers.Binary;
using LibreHardwareMonitor.Hardware;
using TalveLor.Core;
using TalveLor.Core.Engines;
using TalveLor.Core.Power.Pmd;
using TalveLor.Core.Setup;

namespace TalveLor.Tests;

/// <summary>The hub's tree is shared by the whole process, so these run alone, like the console tests.</summary>
[Collection("console")]
public class SensorHubTests
{
    /// <summary>
    /// A fake sensor with fixed values for its name, type and value.
    /// </summary>
    internal sealed record FakeSensor(string Name, SensorType SensorType, float? Value) : ISensor;

    internal sealed record FakeHardware(string Name, HardwareType HardwareType, ISensor[] Sensors, IHardware[] SubHardware) : IHardware
    {
        /// <summary>
        /// Update does nothing, so readings stay as constructed.
        /// </summary>
        public void Update() { }
    }

    internal sealed class FakeTree(params IHardware[] hardware) : SensorHub.ITree
    {
        public void Open() { }
        public void Close() { }
        public IEnumerable<IHardware> Hardware => hardware;
    }

    [Fact]
    public void Hardware_and_sensor_types_map_to_kinds_and_sub_devices_take_the_parents_kind()
    {
        // The fan chip is sub-hardware under the GPU, so its fan reading takes the Gpu kind.
        var gpu = new FakeHardware("RX 7800 XT", HardwareType.GpuAmd,
            [new FakeSensor("GPU Core", SensorType.Temperature, 60), new FakeSensor("odd", (SensorType)99, 1)],
            [new FakeHardware("fan chip", HardwareType.SuperIO, [new FakeSensor("Fan 1", SensorType.Fan, 900)], [])]);
        var ec = new FakeHardware("EC", HardwareType.EmbeddedController, [new FakeSensor("VRM", SensorType.Temperature, 50)], []);
        // An unknown hardware type such as 99 maps to Other.
        var other = new FakeHardware("NIC", (HardwareType)99, [new FakeSensor("tCK", SensorType.Timing, 0.6f)], []);
        var before = SensorHub.NewTree;
        SensorHub.NewTree = () => new FakeTree(gpu, ec, other);
        try
        {
            using var hub = new SensorHub();
            var got = hub.Read().Select(r => (r.Name, r.HardwareKind, r.Kind)).ToList();
            Assert.Equal(new[]
            {
                ("GPU Core", HardwareKind.Gpu, SensorKind.Temperature),
                ("Fan 1", HardwareKind.Gpu, SensorKind.Fan),
                ("VRM", HardwareKind.Motherboard, SensorKind.Temperature),
                ("tCK", HardwareKind.Other, SensorKind.Timing),
            }, got);
            // A sensor of unknown type 99 is left out of Read but appears in ReadRaw, marked as
            // not kept.
            Assert.Contains(hub.ReadRaw(), r => r.Name == "odd" && !r.Kept);
        }
        finally { SensorHub.NewTree = before; }
    }

    [Fact]
    public void The_stand_in_cpu_temperature_rises_under_load()
    {
        using var hub = new SensorHub();
        static float Package(SensorHub h) => h.Read().Single(r => r.HardwareKind == HardwareKind.Cpu
            && r.Kind == SensorKind.Temperature).Value!.Value;
        // Reads the package temperature at rest, then keeps every logical core busy for 1.5 s
        // before reading it again.
        float idle = Package(hub);
        var until = DateTime.UtcNow.AddSeconds(1.5);
        Parallel.For(0, Environment.ProcessorCount, _ => { while (DateTime.UtcNow < until) { } });
        Assert.True(Package(hub) > idle, "a loaded CPU reads hotter than idle");
        Assert.Contains(hub.Read(), r => r.Name == "CPU Total" && r.Kind == SensorKind.Load);
    }
}

public class SensorRuleTests
{
    static SensorReading R(string hw, HardwareKind kind, string name, SensorKind sk, float? v)
        => new(hw, kind, name, sk, v, DateTime.Now);

    [Fact]
    public void Spd_facts_are_grouped_per_module_and_the_memory_load_node_is_left_out()
    {
        var spds = MemorySpdFacts.Read(
        [
            R("DIMM #1", HardwareKind.Memory, "DIMM #1", SensorKind.Temperature, 78),
            R("DIMM #1", HardwareKind.Memory, "Thermal Sensor Critical High Limit", SensorKind.Temperature, 95),
            R("DIMM #1", HardwareKind.Memory, "Thermal Sensor High Limit", SensorKind.Temperature, 85),
            R("DIMM #1", HardwareKind.Memory, "tCKAVGmin (Minimum Cycle Time)", SensorKind.Timing, 0.625f),
            R("DIMM #1", HardwareKind.Memory, "tAA (CAS Latency Time)", SensorKind.Timing, 13.75f),
            R("DIMM #1", HardwareKind.Memory, "tRFC1 (Refresh Recovery Delay Time)", SensorKind.Timing, 295),
            R("Total Memory", HardwareKind.Memory, "Memory", SensorKind.Load, 40),
            R("DIMM #2", HardwareKind.Memory, "DIMM #2", SensorKind.Temperature, 50),
            R("CPU", HardwareKind.Cpu, "tAA (CAS Latency Time)", SensorKind.Timing, 1),
        ]);
        // Only modules named per DIMM come out. The Total Memory load node and the timing on CPU
        // hardware are dropped.
        Assert.Equal(new[] { "DIMM #1", "DIMM #2" }, spds.Select(s => s.Module));
        var one = spds[0];
        // Headroom is the high limit 85 minus 78, giving 7; the critical limit of 95 is not the
        // one used.
        Assert.Equal(new float?[] { 78, 85, 7 }, new[] { one.TempC, one.LimitC, one.HeadroomC });
        Assert.True(one.NearLimit);
        // The CAS estimate is tAA over tCK: 13.75 ns / 0.625 ns = 22 cycles.
        Assert.Equal(22, one.EstimatedCas);
        Assert.Equal(("CAS 지연 시간", "tAA"), (one.Timings[1].Label, one.Timings[1].Item));
        // A timing without a known label uses the text in its parentheses.
        Assert.Equal("Refresh Recovery Delay Time", one.Timings[2].Label);
        // A module with only a temperature has no limit, no estimate and no timings.
        Assert.True(spds[1] is { LimitC: null, NearLimit: false, EstimatedCas: null, Timings.Count: 0 });
        // Null readings give an empty list.
        Assert.Empty(MemorySpdFacts.Read(null));
    }

    /// <summary>
    /// Builds a snapshot with one 8 GiB module of the given SMBIOS memory type and one GPU with the
    /// given name.
    /// </summary>
    static SystemSnapshot Sys(string gpu, uint memoryType = 0) => new(
        new CpuInfo("", "", "", 0, 4, 0), new BoardInfo(null, null, null, null, null),
        [new MemoryModule("A1", null, null, 8UL << 30, 0, 0, null, SmbiosMemoryType: memoryType)],
        [new GpuInfo(gpu, null, 0, null, "")], [], [], DateTime.Now);

    [Fact]
    public void Availability_marks_missing_readings_and_leaves_out_gpu_rows_without_a_card()
    {
        // Only the CPU and GPU temperatures are set, so the other readings count as missing.
        var r = new SafetyReadings() with { CpuTemp = 60, GpuTemp = 70 };
        var unknown = r.Availability(null);
        // Each row is a key, a missing flag and a description; with no snapshot GPU rows are still
        // listed.
        Assert.Contains(("GpuTemp", false, "그래픽카드 온도"), unknown);
        Assert.Contains(unknown, x => x.Key == "GpuPower" && x.Missing);
        Assert.Contains("램 온도: 읽지 못했습니다", r.Unavailable());

        // With integrated Intel graphics all GPU rows are left out.
        var igpu = r.Availability(Sys("Intel(R) UHD Graphics 770"));
        Assert.DoesNotContain(igpu, x => x.Key.StartsWith("Gpu"));
        Assert.False(igpu.Single(x => x.Key == "CpuTemp").Missing);
        Assert.Contains("DDR5", igpu.Single(x => x.Key == "MemoryTemp").Desc);
        // Graphics gives a reason for the integrated adapter and null for the discrete card.
        Assert.NotNull(MissingValueReason.Graphics(Sys("Intel(R) UHD Graphics 770")));

        var ddr5 = Sys("NVIDIA GeForce RTX 4070", MemoryModule.SmbiosDdr5);
        // With a DDR5 module the memory row uses the plain text for a reading that could not be
        // read.
        Assert.Equal("램 온도: 읽지 못했습니다", r.Availability(ddr5).Single(x => x.Key == "MemoryTemp").Desc);
        Assert.Contains(r.Availability(ddr5), x => x.Key == "GpuHotspot" && x.Missing);
        Assert.Null(MissingValueReason.Graphics(ddr5));
    }

    [Fact]
    public void Disk_load_is_the_busiest_drive_and_a_load_sensor_not_read_yet_is_passed_over()
    {
        // The first drive's load has no value yet and is passed over, so 40 is the busiest.
        var r = SafetyReadings.From([R("SSD 1", HardwareKind.Storage, "Total Activity", SensorKind.Load, null),
            R("SSD 2", HardwareKind.Storage, "Total Activity", SensorKind.Load, 40)]);
        Assert.Equal(40, r.DiskLoadPercent);
    }

    /// <summary>
    /// Builds a meter reading whose total is EPS plus PCIe power and whose other fields are zero or
    /// null.
    /// </summary>
    static PmdReading Meter(double eps, double pcie) => new()
    {
        Channels = [], EpsWatts = eps, PcieWatts = pcie, BoardWatts = 0, TotalWatts = eps + pcie, ChipTempC = 40,
        Ts1C = null, Ts2C = null, HpwrWatts = 0, HpwrMaxWireWatts = 0, HpwrSpreadWatts = 0, AnyOverCurrent = false,
    };

    [Fact]
    public void Load_intensity_verdict_follows_power_then_clock_and_takes_the_meter_when_higher()
    {
        // The CPU's base clock is 4000 MHz.
        var sys = Sys("NVIDIA GeForce RTX 4070") with { Cpu = new CpuInfo("", "", "", 8, 16, 4000) };
        IReadOnlyList<SensorReading> samples =
        [
            R("CPU", HardwareKind.Cpu, "Package", SensorKind.Power, 100),
            R("CPU", HardwareKind.Cpu, "Core #1", SensorKind.Clock, 3900),
            R("GPU", HardwareKind.Gpu, "GPU Package", SensorKind.Power, 190),
        ];
        // 100 W of a 120 W rating is about 83 %, above the 80 % line, and the GPU's 190 of 200 W
        // is 95 %.
        Assert.True(LoadIntensityReport.From(samples, sys, 120, 200).IsAdequate);
        // Power below 80 % of rated fails even with the clock at base.
        Assert.False(LoadIntensityReport.From(samples, sys, 200, 200).IsAdequate);
        // Without a CPU rating its clock decides: 3900 of 4000 MHz is short.
        Assert.False(LoadIntensityReport.From(samples, sys, null, 200).IsAdequate);
        // With no samples there is no verdict, and the meter note says no meter is connected.
        var none = LoadIntensityReport.From([], sys);
        Assert.Null(none.IsAdequate);
        Assert.Contains("판단할 수 없습니다", none.Verdict);
        Assert.Contains("연결돼 있지 않습니다", none.MeterNote);

        // The meter's 170 W EPS beats the 100 W sensor and becomes the CPU peak; 170 of 200 is 85
        // %, which passes.
        var metered = LoadIntensityReport.From(samples, sys, 200, 200, Meter(170, 0));
        Assert.Equal((170f, 190f), (metered.Parts[0].PeakPowerW, metered.Parts[1].PeakPowerW));
        Assert.True(metered.IsAdequate);
    }

    [Fact]
    public void A_pmd_frame_parses_channels_sums_and_over_current()
    {
        // Starts from an all-zero frame of the response size.
        var b = new byte[PmdProtocol.ResponseSize];
        // The value 412 at offset 2 reads back as 41.2 °C.
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(2), 412);
        // short.MinValue at offset 4 reads back as no value for Ts1C.
        BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(4), short.MinValue);
        void Channel(int i, short mv, int ma, int mw)
        {
            // Each channel takes 10 bytes from offset 8: millivolts as int16, then milliamps and
            // milliwatts as int32, so 12000 mV becomes 12.0 V.
            int at = 8 + i * 10;
            BinaryPrimitives.WriteInt16LittleEndian(b.AsSpan(at), mv);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at + 2), ma);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(at + 6), mw);
        }
        Channel(5, 12000, 10000, 120000);
        Channel(10, 12000, 8000, 96000);
        Channel(11, 12000, 9000, 108000);
        // 12345 at offset 168 reads back as 12.345 W of EPS power.
        BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(168), 12345);
        // Over-current flags are one byte per channel from offset 176, so this flags channel 11.
        b[176 + 11] = 1;

        var r = PmdProtocol.Parse(b);
        Assert.Equal(41.2, r.ChipTempC);
        Assert.Null(r.Ts1C);
        Assert.Equal(("EPS1", 12.0, 10.0, 120.0), (r.Channels[5].Name, r.Channels[5].Volts, r.Channels[5].Amps, r.Channels[5].Watts));
        Assert.Equal(12.345, r.EpsWatts);
        // The 204 W equals channel 10's 96 W plus channel 11's 108 W.
        Assert.Equal((204.0, 108.0, 108.0), (r.HpwrWatts, r.HpwrMaxWireWatts, r.HpwrSpreadWatts));
        Assert.True(r.AnyOverCurrent && r.Channels[11].OverCurrent && !r.Channels[10].OverCurrent);
        // A span one byte short of the frame fails TryParse.
        Assert.False(PmdProtocol.TryParse(b.AsSpan(1), out var none));
        Assert.Null(none);
    }

    /// <summary>
    /// A fake link that records sent commands and hands the reply back in pieces.
    /// </summary>
    sealed class ChunkedLink(byte[] reply) : IPmdLink
    {
        int _at;
        public readonly List<byte> Sent = [];
        public void Send(byte command) => Sent.Add(command);
        public int Read(byte[] buffer, int offset, int count)
        {
            // Returns at most 50 bytes per call and 0 once the reply is used up, so the reader
            // must loop to fill a frame.
            int n = Math.Min(Math.Min(count, 50), reply.Length - _at);
            Array.Copy(reply, _at, buffer, offset, n);
            _at += n;
            return n;
        }
        public void Dispose() { }
    }

    [Fact]
    public void The_device_reads_a_frame_across_short_reads_and_a_cut_reply_gives_nothing()
    {
        var link = new ChunkedLink(new byte[PmdProtocol.ResponseSize]);
        // A zero-filled reply of full size still parses after being read in 50-byte pieces.
        Assert.NotNull(new PmdDevice(link).ReadOnce());
        Assert.Equal(new[] { PmdCommand.ReadPowerIc }, link.Sent);
        // A reply of only two bytes gives null.
        Assert.Null(new PmdDevice(new ChunkedLink([0xEE, 0x15])).ReadVendorData());
    }

    [Fact]
    public void The_power_virus_kernel_runs_its_blocks_and_they_agree()
    {
        int n = 0;
        // Runs two workers for 200 ms; the last delegate alternates its result through a counter
        // shared by Interlocked.
        var r = PowerVirusKernel.Run(2, TimeSpan.FromMilliseconds(200), CancellationToken.None,
            () => Interlocked.Increment(ref n) % 2 == 0 ? 1.0 : 0.4);
        Assert.True(r.Blocks > 0 && r.Fma > 0);
        Assert.True(r.Clean);
        Assert.False(r.Cancelled);
    }

    [Fact]
    public void Off_windows_the_sensor_driver_is_undecided_and_cannot_be_installed()
    {
        // An Ok of null means the prerequisite is undecided rather than failed.
        Assert.Null(Prerequisites.Check().Single(p => p.Name.Contains("PawnIO")).Ok);
        Assert.Equal(PawnIoInstaller.Outcome.CannotRun, PawnIoInstaller.EnsureInstalled().Outcome);
    }
}
