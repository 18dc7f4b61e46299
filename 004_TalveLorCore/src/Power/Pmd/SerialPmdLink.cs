/*
 * Talks to a PMD device over a serial port. The port is found through WMI by matching a hardware
 * ID inside each port's PNPDeviceID, then opened at 115200 baud with one-second timeouts. TryOpen
 * and FindPorts report failure as null or an empty or partial list rather than throwing. Send
 * writes one command byte, Read returns what arrived, with a timeout reported as 0 bytes, and
 * Dispose closes the port without throwing.
 */
using System.IO.Ports;
using System.Management;

namespace TalveLor.Core.Power.Pmd;

/// <summary>
/// Adapta 16S Serial 구현체.
/// HardwareId: "VID_0483&amp;PID_5740"
/// BaudRate: 115200
/// </summary>
public sealed class SerialPmdLink : IPmdLink, IDisposable
{
    /// <summary>
    /// Matched as a case-insensitive substring of each port's PNPDeviceID.
    /// </summary>
    public const string HardwareId = "VID_0483&PID_5740";
    public const int BaudRate = 115200;

    private readonly SerialPort _port;

    private SerialPmdLink(SerialPort port)
    {
        _port = port;
    }

    /// <summary>
    /// 포트를 열어 SerialPmdLink를 반환. 실패 시 null.
    /// portName이 null이면 하드웨어 ID로 자동 탐색.
    /// </summary>
    public static SerialPmdLink? TryOpen(string? portName = null)
    {
        // A given portName skips WMI discovery entirely.
        string? resolved = portName ?? FindPort();
        if (resolved == null)
        {
            return null;
        }

        try
        {
            // Handshake, DTR and RTS are all turned off. The 1000 ms timeouts bound each Send and
            // Read call.
            SerialPort port = new SerialPort(resolved, BaudRate)
            {
                ReadTimeout = 1000,
                WriteTimeout = 1000,
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false,
            };
            port.Open();
            return new SerialPmdLink(port);
        }
        catch
        {
            // Any exception from constructing or opening the port results in null.
            return null;
        }
    }

    /// <summary>
    /// WMI Win32_SerialPort로 VID_0483&amp;PID_5740 포트 이름 탐색.
    /// </summary>
    public static string? FindPort()
    {
        // Returns the first match in WMI enumeration order, or null when no port matches.
        IReadOnlyList<string> ports = FindPorts();
        foreach (string port in ports)
        {
            return port;
        }
        return null;
    }

    /// <summary>
    /// WMI Win32_SerialPort로 VID_0483&amp;PID_5740 전체 포트 탐색.
    /// </summary>
    public static IReadOnlyList<string> FindPorts()
    {
        List<string> result = new();

        // WMI 방식: PNPDeviceID에서 HardwareId 포함 여부 확인
        try
        {
            using (ManagementObjectSearcher searcher = new("SELECT DeviceID, PNPDeviceID FROM Win32_SerialPort"))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject obj in results)
                {
                    using (obj)
                    {
                        // A missing PNPDeviceID becomes "", which never contains the ID.
                        string pnpId = obj["PNPDeviceID"]?.ToString() ?? "";
                        if (pnpId.IndexOf(HardwareId, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            continue;
                        }
                        string? deviceId = obj["DeviceID"]?.ToString();
                        if (!string.IsNullOrEmpty(deviceId))
                        {
                            result.Add(deviceId);
                        }
                    }
                }
            }
        }
        catch
        {
            // WMI 실패 시 그때까지 찾은 목록 반환
        }

        return result;
    }

    public void Send(byte command)
    {
        // Sends the single command byte; a write timeout propagates as TimeoutException.
        _port.Write(new[] { command }, 0, 1);
    }

    public int Read(byte[] buffer, int offset, int count)
    {
        try
        {
            // May return fewer bytes than count; the caller has to loop to fill a frame.
            return _port.Read(buffer, offset, count);
        }
        catch (TimeoutException)
        {
            // A read timeout is reported as zero bytes instead of an exception.
            return 0;
        }
    }

    public void Dispose()
    {
        try
        {
            // Exceptions from closing are swallowed so Dispose never throws.
            _port.Dispose();
        }
        catch
        {
            // 닫기 실패는 무시
        }
    }
}
