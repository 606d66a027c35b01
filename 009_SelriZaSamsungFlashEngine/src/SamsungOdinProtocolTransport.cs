/*
 * Opens and probes a Samsung Download Mode device over a serial COM port. Open validates the
 * device and then either binds a PnP-only device as a logical read-only transport or briefly opens
 * its COM port. Negotiate takes that open result and, only for the COM kind, reopens the port and
 * runs the ODIN/LOKE exchange and two control round trips. Each step reports failure as a result
 * object with a code instead of throwing, and negotiation failures carry the open result forward.
 * The shared helpers build fixed 1024-byte control packets and little-endian 32-bit fields.
 */
using System.Text;
using System.IO.Ports;

namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinProtocolTransport : ISamsungOdinProtocolTransport
{
    public SamsungOdinTransportOpenResult Open(SamsungOdinDeviceInfo device, TimeSpan timeout)
    {
        // Checks run in order: a missing or non-download-mode device, then an empty path, then the
        // vendor/product check. The earliest failing rule decides the code.
        if (device == null || !device.IsDownloadMode)
        {
            return SamsungOdinTransportOpenResult.Fail("TRANSPORT_OPEN_FAILED", "Download Mode device is not ready.");
        }

        if (string.IsNullOrWhiteSpace(device.DevicePath))
        {
            return SamsungOdinTransportOpenResult.Fail("TRANSPORT_OPEN_FAILED", "DevicePath is empty.");
        }

        if (!IsSamsungDownloadMode(device))
        {
            return SamsungOdinTransportOpenResult.Fail("UNSUPPORTED_TRANSPORT", "Device VID/PID is not a Samsung Download Mode candidate.");
        }

        if (string.IsNullOrWhiteSpace(device.ComPort))
        {
            // Without a COM port the device is only known through Windows PnP;
            // it is bound read-only and no COM/WinUSB handle is opened.
            return new SamsungOdinTransportOpenResult
            {
                Success = true,
                Device = device,
                TransportKind = "PnPLogicalReadOnly",
                Message = "PnP Download Mode device bound for read-only transport negotiation. COM/WinUSB handle is not available.",
                OpenedAt = DateTime.UtcNow,
                NoDataWritten = true
            };
        }

        // Opening the port is an I/O open and does not transmit firmware data.
        if (!TryOpenSerial(device.ComPort, timeout, out var serialMessage))
        {
            return SamsungOdinTransportOpenResult.Fail("TRANSPORT_OPEN_FAILED", $"Samsung driver COM transport could not be opened: {serialMessage}");
        }

        return new SamsungOdinTransportOpenResult
        {
            Success = true,
            Device = device,
            TransportKind = "SamsungDriverCom",
            Message = $"Samsung driver COM transport opened successfully. Port={device.ComPort}",
            OpenedAt = DateTime.UtcNow,
            NoDataWritten = true
        };
    }

    /// <summary>
    /// Dispatches on the TransportKind string that Open set. Any kind not recognized here falls
    /// through to a generic negotiation failure.
    /// </summary>
    public SamsungOdinTransportNegotiationResult Negotiate(SamsungOdinTransportOpenResult openResult, TimeSpan timeout)
    {
        if (!openResult.Success || openResult.Device == null)
        {
            return SamsungOdinTransportNegotiationResult.Fail("TRANSPORT_OPEN_FAILED", FirstNonEmpty(openResult.Message, "Transport could not be opened."), openResult);
        }

        if (string.Equals(openResult.TransportKind, "PnPLogicalReadOnly", StringComparison.OrdinalIgnoreCase))
        {
            return SamsungOdinTransportNegotiationResult.Fail("UNSUPPORTED_TRANSPORT", "Device is visible through Windows PnP, but no safe COM/WinUSB protocol transport is available without a dedicated driver binding.", openResult);
        }

        if (string.Equals(openResult.TransportKind, "SamsungDriverCom", StringComparison.OrdinalIgnoreCase))
        {
            if (!TryNegotiateSerialOdin(openResult.Device.ComPort, timeout, out var message))
            {
                return SamsungOdinTransportNegotiationResult.Fail("TRANSPORT_NEGOTIATION_FAILED", message, openResult);
            }

            return new SamsungOdinTransportNegotiationResult
            {
                Success = true,
                Code = "ODIN_HANDSHAKE_OK",
                Message = message,
                TransportKind = openResult.TransportKind,
                Device = openResult.Device,
                NoDataWritten = true
            };
        }

        return SamsungOdinTransportNegotiationResult.Fail("TRANSPORT_NEGOTIATION_FAILED", "Samsung driver protocol negotiation failed; no data was written.", openResult);
    }

    /// <summary>
    /// The VID field is matched by substring, ignoring case, so a longer ID string containing
    /// VID_04E8 passes; the PID only has to be non-blank.
    /// </summary>
    private static bool IsSamsungDownloadMode(SamsungOdinDeviceInfo device) =>
        device.IsDownloadMode &&
        device.Vid.Contains("VID_04E8", StringComparison.OrdinalIgnoreCase) &&
        !string.IsNullOrWhiteSpace(device.Pid);

    /// <summary>
    /// Returns the first value that is not null or whitespace, or an empty string when there is
    /// none, so a blank open message is replaced by the fallback text.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
    }

    /// <summary>
    /// Only proves that the port can be opened: the using declaration closes it when the method
    /// returns, so Negotiate must open it again. Any exception, such as the port being in use,
    /// becomes false with its message.
    /// </summary>
    private static bool TryOpenSerial(string portName, TimeSpan timeout, out string message)
    {
        try
        {
            using var serial = new SerialPort(portName, 115200)
            {
                ReadTimeout = (int)Math.Clamp(timeout.TotalMilliseconds, 500, 30000),
                WriteTimeout = (int)Math.Clamp(timeout.TotalMilliseconds, 500, 30000),
                DtrEnable = true,
                RtsEnable = true
            };
            serial.Open();
            message = "OK";
            return true;
        }
        catch (Exception ex)
        {
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Sends ODIN and requires exactly LOKE back. It then sends control packet 100, requires the
    /// 8-byte reply to start with 100 and reads the device packet size from bytes 4 to 7. Finally
    /// it sends control packet 103 and consumes its 8-byte reply. Timeouts and short reads throw
    /// and are reported as a handshake failure.
    /// </summary>
    private static bool TryNegotiateSerialOdin(string portName, TimeSpan timeout, out string message)
    {
        try
        {
            using var serial = OpenSerial(portName, timeout);

            // The first packet is ASCII "ODIN" and the device replies with ASCII "LOKE".
            // No firmware payload is sent.
            var odin = Encoding.ASCII.GetBytes("ODIN");
            serial.Write(odin, 0, odin.Length);
            // Blocks until all 4 bytes arrive or the read timeout throws.
            var loke = ReadExactly(serial, 4);
            if (!Encoding.ASCII.GetString(loke).Equals("LOKE", StringComparison.Ordinal))
            {
                // Reply bytes are shown as hex pairs so that unprintable responses stay readable
                // in the message.
                message = $"Unexpected Odin handshake response: {BitConverter.ToString(loke)}";
                return false;
            }

            // The device echoes the control type and returns its packet size.
            var begin = BuildControlPacket(100u, 0);
            serial.Write(begin, 0, begin.Length);
            var beginResponse = ReadExactly(serial, 8);
            var responseType = ReadUInt32(beginResponse, 0);
            if (responseType != 100u)
            {
                message = $"Unexpected begin-session response: {BitConverter.ToString(beginResponse)}";
                return false;
            }

            // If bytes 4 to 7 are 00 10 00 00, packetSize is 4096.
            var packetSize = ReadUInt32(beginResponse, 4);
            var end = BuildControlPacket(103u, 0);
            serial.Write(end, 0, end.Length);
            // The reply to the closing packet is read only to consume it; its contents are not
            // checked.
            ReadExactly(serial, 8);
            message = $"Samsung driver Odin/Loke handshake OK. Port={portName}, DevicePacketSize={packetSize}";
            return true;
        }
        catch (Exception ex)
        {
            message = $"Samsung driver Odin/Loke handshake failed: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Unlike TryOpenSerial, this returns the open port and leaves closing to the caller, as the
    /// using declaration in TryNegotiateSerialOdin does.
    /// </summary>
    internal static SerialPort OpenSerial(string portName, TimeSpan timeout)
    {
        // Timeouts are clamped to between 500 and 30000 ms: a 100 ms request becomes 500 ms and a
        // 60 s request becomes 30000 ms.
        var serial = new SerialPort(portName, 115200)
        {
            ReadTimeout = (int)Math.Clamp(timeout.TotalMilliseconds, 500, 30000),
            WriteTimeout = (int)Math.Clamp(timeout.TotalMilliseconds, 500, 30000),
            DtrEnable = true,
            RtsEnable = true
        };
        serial.Open();
        return serial;
    }

    /// <summary>
    /// SerialPort.Read may return fewer bytes than requested, so this loops until count bytes are
    /// collected. A zero-length read throws IOException, and a read timeout surfaces as the port's
    /// own exception.
    /// </summary>
    internal static byte[] ReadExactly(SerialPort port, int count)
    {
        var buffer = new byte[count];
        var offset = 0;
        while (offset < count)
        {
            var read = port.Read(buffer, offset, count - offset);
            if (read <= 0)
            {
                throw new IOException("Serial port returned no data.");
            }

            offset += read;
        }

        return buffer;
    }

    /// <summary>
    /// Builds a zero-filled 1024-byte packet with controlType in bytes 0 to 3 and request in bytes
    /// 4 to 7, both little-endian.
    /// </summary>
    internal static byte[] BuildControlPacket(uint controlType, uint request)
    {
        var packet = new byte[1024];
        WriteUInt32(packet, 0, controlType);
        WriteUInt32(packet, 4, request);
        return packet;
    }

    internal static uint ReadUInt32(byte[] buffer, int offset)
    {
        // Little-endian decode: bytes 64 00 00 00 give 100. The caller must keep offset + 3 inside
        // the buffer.
        return (uint)(buffer[offset] | (buffer[offset + 1] << 8) | (buffer[offset + 2] << 16) | (buffer[offset + 3] << 24));
    }

    internal static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        // Stores the least significant byte first, so 103 becomes 67 00 00 00, the inverse of
        // ReadUInt32.
        buffer[offset] = (byte)(value & 0xFF);
        buffer[offset + 1] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 2] = (byte)((value >> 16) & 0xFF);
        buffer[offset + 3] = (byte)((value >> 24) & 0xFF);
    }
}
