/*
 * Checks the storage probe's parsing helpers on hand-built byte buffers, sensor readings and
 * health records, with no real device access. Each test builds its inputs inline and asserts the
 * exact strings, numbers or nulls the helpers derive from them.
 */
using TalveLor.Core;
using TalveLor.Core.Storage;

namespace TalveLor.Tests;

public class StorageProbeTests
{
    [Fact]
    public void Ascii_keeps_printable_text_trimmed_and_is_empty_out_of_range()
    {
        byte[] d = [0x20, (byte)'S', (byte)'N', 0x00, (byte)'1', 0x20, 0x20];
        // The NUL between "SN" and "1" is dropped, and the surrounding spaces are trimmed.
        Assert.Equal("SN1", DeviceIo.Ascii(d, 0, 7));
        // A range running past the end of the seven-byte array gives an empty string, not an
        // exception.
        Assert.Equal("", DeviceIo.Ascii(d, 4, 8));
    }

    [Fact]
    public void HexOrNull_gives_lower_hex_and_null_for_all_zero()
    {
        byte[] d = [0, 0, 0xAB, 0x01];
        Assert.Equal("ab01", DeviceIo.HexOrNull(d, 2, 2));
        // Two zero bytes give null instead of "0000".
        Assert.Null(DeviceIo.HexOrNull(d, 0, 2));
    }

    [Theory]
    [InlineData(@"c:\", "C:")]
    [InlineData("/", null)]
    [InlineData(null, null)]
    public void LetterOf_reads_the_drive_letter_of_a_root(string? root, string? letter)
        => Assert.Equal(letter, DriveLetters.LetterOf(root));

    [Fact]
    public void Disk_extents_give_each_disk_once_in_order()
    {
        // A count of 3 at offset 0, then three extents naming disks 2, 0 and 2.
        var buf = new byte[SystemDisk.ExtentsOffset + 3 * SystemDisk.ExtentSize];
        BitConverter.GetBytes(3u).CopyTo(buf, 0);
        foreach (var (i, disk) in new[] { (0, 2u), (1, 0u), (2, 2u) })
            BitConverter.GetBytes(disk).CopyTo(buf, SystemDisk.ExtentsOffset + i * SystemDisk.ExtentSize);
        // The duplicate 2 collapses and the result is ascending: [0, 2].
        Assert.Equal([0, 2], SystemDisk.Parse(buf, buf.Length));
        // A buffer already holding every extent reports its own length as the size needed.
        Assert.Equal(buf.Length, SystemDisk.NeededSize(buf));
    }

    [Fact]
    public void HasAnyData_counts_only_the_four_new_check_numbers()
    {
        // Values are set in other fields, yet none of them is one of the four counted numbers.
        var none = new SmartLife("M", "S", 0, "SATA", null, null, null, 12.5, null, 3, null, null);
        Assert.False(none.HasAnyData);
        // PowerCycles counts, so setting it alone flips the result.
        Assert.True((none with { PowerCycles = 4 }).HasAnyData);
    }

    [Fact]
    public void Sata_link_reads_the_coded_current_speed_of_word_77()
    {
        var identify = new byte[512];
        identify[76 * 2] = 0x0E;                 // 1.5, 3 and 6 Gbps supported
        // The speed code sits in bits 1–3, hence the shift; code 3 maps to 6 Gbps.
        identify[77 * 2] = 3 << 1;               // negotiated: Gen3
        Assert.Equal("6Gbps 로 연결됨", SataLink.Parse(identify).Describe());
    }

    [Fact]
    public void Two_sata_drives_of_one_model_are_each_compared_with_their_own_before_reading()
    {
        // Attribute 199 carries the raw counter value passed in; both drives share one model name.
        static (string, AtaHealth) Drive(long crc) => ("WDC WD10EZEX", new AtaHealth([new SmartAttribute(199, 200, 200, 0, crc)]));
        // Before is 0 and 7, after is 0 and 9. Only the second drive changed, and it must be
        // paired by position, not by name.
        var changes = StorageDelta.Compare([], [], [Drive(0), Drive(7)], [Drive(0), Drive(9)]);
        var crc = Assert.Single(changes);
        Assert.Equal((7L, 9L), (crc.Before, crc.After));
    }

    [Fact]
    public void A_lone_disk_named_apart_from_its_model_takes_its_own_temperature_not_the_boards()
    {
        var at = DateTime.Now;
        // The disk's name matches no sensor, so the lone storage sensor (33) must win over the
        // board's 41.
        var disk = Assert.Single(DiskHealthProbe.Read(
            [new("Nuvoton NCT6798D", HardwareKind.Motherboard, "Temperature #1", SensorKind.Temperature, 41, at),
             new("Generic NVMe Drive", HardwareKind.Storage, "Temperature", SensorKind.Temperature, 33, at)],
            ["Samsung SSD 990 PRO 2TB"]));
        Assert.Equal(33f, disk.TemperatureC);
    }

    [Fact]
    public void Latency_gives_P99_from_200_samples_and_P999_only_from_2000()
    {
        var s = Latency.Summarize(Enumerable.Range(1, 200).Select(i => (double)i).ToList());
        Assert.Equal(101, s.P50Us);
        Assert.Equal(198, s.P99Us);
        // 200 samples are too few for P99.9, which needs 2000.
        Assert.Null(s.P999Us);
        // One sample short of 200 leaves P99 null as well.
        Assert.Null(Latency.Summarize(Enumerable.Range(1, 199).Select(i => (double)i).ToList()).P99Us);
    }
}
