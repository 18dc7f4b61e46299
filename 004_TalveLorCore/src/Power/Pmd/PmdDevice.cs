/*
 * Wraps a byte link to a power meter. Open gets a serial link, sends the vendor-data command and
 * keeps the device only when the vendor byte matches; otherwise it disposes the device. Each read
 * sends one command, then Fill blocks until the whole fixed-size reply has arrived, so a short or
 * failed read gives null rather than a partial reply. ReadAverage repeats ReadOnce and merges the
 * successful samples into one PmdReading. The device owns the link, and disposing the device
 * disposes the link.
 */
namespace TalveLor.Core.Power.Pmd;

public sealed class PmdDevice : IDisposable
{
    private readonly IPmdLink _link;

    public PmdDevice(IPmdLink link) =>_link = link;

    /// <summary>꽂힌 전력계를 연다. 찾지 못하면 null — 전력계가 연결돼 있지 않다.</summary>
    public static PmdDevice? Open()
    {
        // A null from TryOpen means no port was found, so no device is created.
        if (SerialPmdLink.TryOpen() is not { } link) { return null; }
        var device = new PmdDevice(link);
        // VID_0483&PID_5740 is ST's generic virtual COM port, so the vendor byte decides.
        if (device.ReadVendorData() is { IsPmd: true }) { return device; }
        // Reached when the vendor read fails or the vendor byte differs; the link is released
        // before returning null.
        device.Dispose();
        return null;
    }

    /// <summary>
    /// 장치의 제조사·제품·펌웨어 정보를 읽는다.
    /// </summary>
    public PmdVendorData? ReadVendorData()
    {
        // The three reply bytes are, in order, vendor, product and firmware version.
        var response = new byte[3];
        _link.Send(PmdCommand.ReadVendorData);
        return !Fill(response) ? null : new PmdVendorData(response[0], response[1], response[2]);
    }

    public PmdReading? ReadOnce()
    {
        var response = new byte[PmdProtocol.ResponseSize];
        _link.Send(PmdCommand.ReadPowerIc);
        if (!Fill(response)) { return null; }
        return PmdProtocol.TryParse(response, out var reading) ? reading : null;
    }

    public PmdReading? ReadAverage(int samples)
    {
        // Counts below 1 are raised to 1, so at least one read is always attempted.
        if (samples < 1) { samples = 1; }

        var collected = new List<PmdReading>(samples);
        for (var i = 0; i < samples; i++)
        {
            var reading = ReadOnce();
            // Failed reads are dropped and averages divide by the successful count only; for
            // example, 5 samples with 2 failures divide by 3.
            if (reading is not null) { collected.Add(reading); }
        }
        if (collected.Count == 0) { return null; }
        if (collected.Count == 1) { return collected[0]; }

        var count = collected.Count;
        var channels = new PmdChannel[collected[0].Channels.Count];
        for (var i = 0; i < channels.Length; i++)
        {
            double volts = 0, amps = 0, watts = 0;
            var over = false;
            foreach (var reading in collected)
            {
                volts += reading.Channels[i].Volts;
                amps  += reading.Channels[i].Amps;
                watts += reading.Channels[i].Watts;
                // A channel is flagged over-current if any sample flagged it; the flag is not
                // averaged.
                over  |= reading.Channels[i].OverCurrent;
            }
            channels[i] = new PmdChannel(collected[0].Channels[i].Name, volts / count, amps / count, watts / count, over);
        }

        var hpwr = new List<double>();
        // Indices 10 and up are the HPWR wires. The total, the highest wire and the spread come
        // from the averaged channel watts, not from averaging each sample's spread.
        for (var i = 10; i < channels.Length; i++) { hpwr.Add(channels[i].Watts); }

        // Ts1C and Ts2C are copied from the first successful sample, not averaged.
        return new PmdReading
        {
            Channels           = channels,
            EpsWatts           = Avg(collected, static x => x.EpsWatts),
            PcieWatts          = Avg(collected, static x => x.PcieWatts),
            BoardWatts         = Avg(collected, static x => x.BoardWatts),
            TotalWatts         = Avg(collected, static x => x.TotalWatts),
            ChipTempC          = Avg(collected, static x => x.ChipTempC),
            Ts1C               = collected[0].Ts1C,
            Ts2C               = collected[0].Ts2C,
            HpwrWatts          = hpwr.Sum(),
            HpwrMaxWireWatts   = hpwr.Count == 0 ? 0 : hpwr.Max(),
            HpwrSpreadWatts    = hpwr.Count == 0 ? 0 : hpwr.Max() - hpwr.Min(),
            AnyOverCurrent     = collected.Any(static x => x.AnyOverCurrent),
        };
    }

    private bool Fill(byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var n = _link.Read(buffer, offset, buffer.Length - offset);
            // A read of zero or fewer bytes stops the fill, and the caller returns null.
            if (n <= 0) { return false; }
            offset += n;
        }
        return true;
    }

    /// <summary>
    /// Only called with two or more readings, so the count is never zero.
    /// </summary>
    private static double Avg(List<PmdReading> xs, Func<PmdReading, double> pick) => xs.Sum(pick) / xs.Count;

    public void Dispose() =>_link.Dispose();
}
