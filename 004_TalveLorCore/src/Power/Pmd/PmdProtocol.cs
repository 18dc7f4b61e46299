/*
 * Decodes the meter's fixed 192-byte sensor reply into a PmdReading. Parse walks one offset
 * through little-endian fields: three temperatures, sixteen channel records, four summary powers
 * and sixteen over-current flag bytes. It then derives the HPWR totals from channels 10 to 15.
 * TryParse wraps Parse and turns a wrong length or any exception into false.
 */
using System.Buffers.Binary;

namespace TalveLor.Core.Power.Pmd;

public static class PmdProtocol
{
    /// <summary>
    /// ReadOnce allocates exactly this many bytes for each reply.
    /// </summary>
    public const int ResponseSize = 192;

    public static PmdReading Parse(ReadOnlySpan<byte> buffer)
    {
        if (buffer.Length != ResponseSize)
        {
            throw new ArgumentException("버퍼 길이가 192바이트가 아닙니다.", nameof(buffer));
        }

        static short  S16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt16LittleEndian(b.Slice(at, 2));
        static int    S32(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadInt32LittleEndian(b.Slice(at, 4));
        static ushort U16(ReadOnlySpan<byte> b, int at) => BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(at, 2));

        // Parsing starts at offset 2, so the first two bytes are skipped. The fields then end
        // exactly at the buffer's end: 8 header bytes, 160 channel bytes, 8 summary bytes and 16
        // flag bytes make 192.
        var p = 2;
        var chipTemp = S16(buffer, p);    p += 2;
        var ts1      = S16(buffer, p);    p += 2;
        var ts2      = S16(buffer, p);    p += 2;

        // 채널별 전압(16비트 mV)+전류(32비트 mA)+전력(32비트 mW).
        var channels = new PmdChannel[16];
        for (var i = 0; i < 16; i++)
        {
            var v = S16(buffer, p); p += 2;
            var a = S32(buffer, p); p += 4;
            var w = S32(buffer, p); p += 4;
            // Raw milli-units are divided by 1000; for example, a raw voltage of 12034 becomes
            // 12.034 V.
            var volts = v / 1000.0;
            var amps  = a / 1000.0;
            var watts = w / 1000.0;
            channels[i] = new PmdChannel(ChannelNames[i], volts, amps, watts, false);
        }

        // unsigned — mW.
        var eps   = U16(buffer, p); p += 2;
        var pcie  = U16(buffer, p); p += 2;
        var board = U16(buffer, p); p += 2;
        var total = U16(buffer, p); p += 2;

        var anyOver = false;
        for (var i = 0; i < 16; i++)
        {
            var over = buffer[p];
            p += 1;
            if (over != 0)
            {
                anyOver = true;
                // The struct is copied with OverCurrent set; a zero flag byte leaves it false.
                channels[i] = channels[i] with { OverCurrent = true };
            }
        }

        var hpwr = 0.0;
        // Starting from the extreme doubles lets the first wire set both the max and the min, and
        // the loop always visits all six wires.
        var hpwrMax = double.MinValue;
        var hpwrMin = double.MaxValue;
        for (var i = 10; i <= 15; i++)
        {
            hpwr += channels[i].Watts;
            if (channels[i].Watts > hpwrMax) { hpwrMax = channels[i].Watts; }
            if (channels[i].Watts < hpwrMin) { hpwrMin = channels[i].Watts; }
        }

        // The summary powers are divided by 1000, and the temperatures are in tenths of a degree,
        // so a raw 453 becomes 45.3 °C.
        return new PmdReading
        {
            Channels         = channels,
            EpsWatts         = eps / 1000.0,
            PcieWatts        = pcie / 1000.0,
            BoardWatts       = board / 1000.0,
            TotalWatts       = total / 1000.0,
            ChipTempC        = chipTemp / 10.0,
            Ts1C             = ts1 == short.MinValue ? null : ts1 / 10.0, // -32768 = 센서 없음
            Ts2C             = ts2 == short.MinValue ? null : ts2 / 10.0,
            HpwrWatts        = hpwr,
            HpwrMaxWireWatts = hpwrMax,
            HpwrSpreadWatts  = hpwrMax - hpwrMin,
            AnyOverCurrent   = anyOver,
        };
    }

    public static bool TryParse(ReadOnlySpan<byte> buffer, out PmdReading? reading)
    {
        reading = null;
        if (buffer.Length != ResponseSize) { return false; }
        // Any exception from Parse is reported as false, with reading left null.
        try { reading = Parse(buffer); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Entry i names the i-th channel record in the buffer. Entries 10 to 15 are the wires that
    /// both Parse and ReadAverage total.
    /// </summary>
    private static readonly string[] ChannelNames =
    [
        "ATX24_12V",
        "ATX24_5V",
        "ATX24_5VSB",
        "ATX24_3V3",
        "미사용",
        "EPS1",
        "EPS2",
        "PCIE1",
        "PCIE2",
        "PCIE3",
        "HPWR_W1",
        "HPWR_W2",
        "HPWR_W3",
        "HPWR_W4",
        "HPWR_W5",
        "HPWR_W6",
    ];
}
