/*
 * Builds a 192-byte little-endian PMD frame from 16 channel readings, temperatures and OCP flags.
 * The layout is an 8-byte header, 16 channels of 10 bytes each, four zeroed 2-byte
 * power-controller words, and 16 OCP bytes, so 8 + 160 + 8 + 16 = 192.
 */
using System.Buffers.Binary;

namespace TalveLor.Core.Power.Pmd;

/// <summary>PMD 192바이트 프레임 구성/해석.</summary>
public static class PmdFrame
{
    /// <summary>
    /// PMD 프레임 생성 (PmdFrame.build_frame 대응).
    /// channels: 16 항목 각각 (voltage_v, peak_a, avg_a)
    /// ocp: 16항목 또는 null
    /// </summary>
    public static byte[] Build(
        (double VoltageV, double PeakA, double AvgA)[] channels,
        double chipTempC = 40.0,
        double? ts1C = null,
        double? ts2C = null,
        bool[]? ocp = null)
    {
        // The fixed layout has exactly 16 channel slots; any other count is rejected.
        if (channels.Length != 16)
        {
            throw new ArgumentException("채널은 16개여야 합니다.", nameof(channels));
        }

        byte[] frame = new byte[192];
        Span<byte> buf = frame.AsSpan();

        int offset = 0;

        // Header (8바이트)
        BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(offset, 2), 0);
        offset += 2;
        // Stored in tenths of a degree, truncated toward zero: 40.0 °C becomes 400, and 40.07
        // becomes 400.
        short tempRaw = (short)(chipTempC * 10);
        BinaryPrimitives.WriteInt16LittleEndian(buf.Slice(offset, 2), tempRaw);
        offset += 2;
        // Without a reading, short.MinValue is written in place of a temperature.
        short ts1Raw = ts1C.HasValue ? (short)(ts1C.Value * 10) : (short)-32768;
        BinaryPrimitives.WriteInt16LittleEndian(buf.Slice(offset, 2), ts1Raw);
        offset += 2;
        short ts2Raw = ts2C.HasValue ? (short)(ts2C.Value * 10) : (short)-32768;
        BinaryPrimitives.WriteInt16LittleEndian(buf.Slice(offset, 2), ts2Raw);
        offset += 2;

        // 16개 채널 × 10바이트
        for (int ch = 0; ch < 16; ch++)
        {
            // Voltage is written as int16 millivolts (12.0 V becomes 12000). Peak and average
            // current are written as int32 milliamps (1.5 A becomes 1500).
            short voltageV = (short)(channels[ch].VoltageV * 1000);
            int peakA = (int)(channels[ch].PeakA * 1000);
            int avgA = (int)(channels[ch].AvgA * 1000);

            BinaryPrimitives.WriteInt16LittleEndian(buf.Slice(offset, 2), voltageV);
            offset += 2;
            BinaryPrimitives.WriteInt32LittleEndian(buf.Slice(offset, 4), peakA);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(buf.Slice(offset, 4), avgA);
            offset += 4;
        }

        // 파워 컨트롤러 4개 (2바이트씩)
        BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(offset, 2), 0);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(offset, 2), 0);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(offset, 2), 0);
        offset += 2;
        BinaryPrimitives.WriteUInt16LittleEndian(buf.Slice(offset, 2), 0);
        offset += 2;

        // OCP 상태 16바이트
        for (int i = 0; i < 16; i++)
        {
            // A null or shorter ocp array leaves the remaining channels at 0; extra entries beyond
            // 16 are ignored.
            byte ocpVal = (ocp != null && i < ocp.Length && ocp[i]) ? (byte)1 : (byte)0;
            buf[offset] = ocpVal;
            offset += 1;
        }

        return frame;
    }
}
