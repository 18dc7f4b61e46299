/*
 * Checks how PCIe links are judged, how cards are matched to board slots, and how the board's port
 * and slot table is parsed. A helper builds links whose defaults are a primary Gen4 x16 link
 * running at full speed, so each test changes only the field it is about.
 */
using System.Text;
using TalveLor.Core;

namespace TalveLor.Tests;

public class PcieTests
{
    private static PcieLink Link(string id, string key = "port", bool primary = true,
        int? curGen = 4, int? maxGen = 4, int? curWidth = 16, int? maxWidth = 16) =>
        new("dev " + id, id, key, primary, curGen, maxGen, curWidth, maxWidth);

    [Theory]
    [InlineData(3, 4, true)]
    [InlineData(4, 4, false)]
    [InlineData(null, 4, false)]
    public void Speed_below_max_only_when_both_known_and_lower(int? cur, int? max, bool expected) =>
        Assert.Equal(expected, Link("a", curGen: cur, maxGen: max).SpeedBelowMax);

    [Theory]
    [InlineData(8, 16, true)]
    [InlineData(16, 16, false)]
    [InlineData(8, null, false)]
    public void Width_degraded_only_when_both_known_and_narrower(int? cur, int? max, bool expected) =>
        Assert.Equal(expected, Link("a", curWidth: cur, maxWidth: max).WidthDegraded);

    [Fact]
    public void Slot_matches_the_card_itself_or_the_port_above_it()
    {
        var gpu = Link("GPU");
        var ssd = Link("SSD");
        // Each card's address differs from the port above it. The x16 slot names the GPU's port,
        // while the M.2 slot names the SSD itself.
        var places = new Dictionary<string, DevicePlace>
        {
            ["GPU"] = new(new PciAddress(1, 0, 0), new PciAddress(0, 1, 0)),
            ["SSD"] = new(new PciAddress(2, 0, 0), new PciAddress(0, 0x1C, 0)),
        };
        var x16 = new SmbiosSlot("PCIEX16_1", 4, 13, new PciAddress(0, 1, 0));
        var m2 = new SmbiosSlot("M.2_1", 4, 10, new PciAddress(2, 0, 0));
        // The x1 slot has no address and so cannot match either card.
        var map = PcieSlotMap.Resolve([gpu, ssd], [new SmbiosSlot("PCIEX1_1", 3, 8, null), x16, m2], id => places[id]);
        Assert.Same(x16, map["GPU"]);
        Assert.Same(m2, map["SSD"]);
    }

    [Fact]
    public void One_per_card_keeps_the_primary_function_of_each_link()
    {
        var gpu = Link("GPU", "p1");
        var two = Link("GPU2", "p2");
        // The audio function shares port key p1 with the GPU but is not primary, so it is dropped
        // while the other links keep their order.
        Assert.Equal([gpu, two], PcieSlotMap.OnePerCard([gpu, Link("HDMI audio", "p1", primary: false), two]));
    }

    [Fact]
    public void Board_table_yields_ports_and_slots()
    {
        // Builds a string set from the strings joined by NUL bytes and closed by two NULs, so
        // "J1","USB1" becomes J1\0USB1\0\0.
        static byte[] S(params string[] s) => Encoding.ASCII.GetBytes(string.Join('\0', s) + "\0\0");
        byte[] table =
        [
            // type 8: back-panel USB (internal name "J1", external "USB1")
            8, 9, 0, 0, 1, 0, 2, 0x12, 0x10, .. S("J1", "USB1"),
            // type 8: on-board header of a type the board leaves as "other"
            8, 9, 1, 0, 1, 0xFF, 0, 0, 0xFF, .. S("F_USB1"),
            // type 9: PCIe Gen4 x16 slot, width x16, in use
            9, 17, 2, 0, 1, 0xBD, 0x0D, 4, 4, 0, 0, 0, 0, 0, 0, 1, 0, .. S("PCIEX16_1"),
            127, 4, 3, 0, 0, 0,
        ];
        var (ports, slots) = BoardPorts.Parse(table);
        // Ports and slots come back in the order of their records in the table.
        Assert.Equal([new BoardPort("USB1", "USB", true), new BoardPort("F_USB1", "", false)], ports);
        Assert.Equal([new BoardSlot("PCIEX16_1", "x16", true, "PCIe 4.0")], slots);
    }
}
