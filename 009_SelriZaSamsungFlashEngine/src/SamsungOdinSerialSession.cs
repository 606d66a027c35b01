using System.Formats.Tar;
using System.IO.Ports;
using System.Text;
using K4os.Compression.LZ4.Streams;

namespace SelriZa.SamsungFlashEngine;

/// <summary>
/// One Odin/Loke session on the Samsung driver COM port. Control packets are 1024 bytes and every
/// one is answered with 8 bytes: the echoed control type and a value.
/// </summary>
internal sealed class SamsungOdinSerialSession : IDisposable
{
    private const uint SessionControl = 100u;
    private const uint PitControl = 101u;
    private const uint FileControl = 102u;
    private const uint EndControl = 103u;
    private const int PitPartSize = 500;
    private const int MaxPartsPerSequence = 800;

    private readonly SerialPort _port;
    private int _packetSize = 131072;

    private SamsungOdinSerialSession(SerialPort port)
    {
        _port = port;
    }

    public static SamsungOdinSerialSession Open(string comPort, TimeSpan timeout)
        => new(SamsungOdinProtocolTransport.OpenSerial(comPort, timeout));

    /// <summary>
    /// The device answers "ODIN" with "LOKE".
    /// </summary>
    public void Initialise()
    {
        _port.Write(Encoding.ASCII.GetBytes("ODIN"), 0, 4);
        var reply = SamsungOdinProtocolTransport.ReadExactly(_port, 4);
        if (Encoding.ASCII.GetString(reply) != "LOKE")
        {
            throw new InvalidDataException("Odin handshake yaniti gecersiz: " + BitConverter.ToString(reply));
        }
    }

    /// <summary>
    /// A device that reports a value at session begin takes 1 MiB file parts; older ones keep 128 KiB.
    /// </summary>
    public void BeginSession()
    {
        if (Control(SessionControl, 0) != 0)
        {
            Control(SessionControl, 5, 1048576);
            _packetSize = 1048576;
        }
    }

    public void EnableNandEraseAll() => Control(SessionControl, 7);

    public SamsungPitData DownloadPit()
    {
        var size = (int)Control(PitControl, 1);
        var data = new byte[size];
        for (var part = 0; part * PitPartSize < size; part++)
        {
            Send(PitControl, 2, (uint)part);
            var chunk = SamsungOdinProtocolTransport.ReadExactly(_port, Math.Min(PitPartSize, size - part * PitPartSize));
            chunk.CopyTo(data, part * PitPartSize);
        }

        Control(PitControl, 3);
        return SamsungPitData.Parse(data);
    }

    public void EndSession(bool reboot)
    {
        Control(EndControl, 0);
        if (reboot)
        {
            Control(EndControl, 1);
        }
    }

    public bool TryEndSession(bool reboot, out string detail)
    {
        try
        {
            EndSession(reboot);
            detail = reboot ? "Odin oturumu kapatildi, reboot gonderildi." : "Odin oturumu kapatildi.";
            return true;
        }
        catch (Exception ex)
        {
            detail = "Odin oturum kapanisi ACK almadi: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Sends one tar entry to its partition in sequences of at most 800 parts. An .lz4 entry is
    /// unpacked to a temporary file first, because the device takes the plain size up front.
    /// </summary>
    public void SendArchiveEntry(
        string tarPath,
        string entryName,
        long entrySize,
        SamsungOdinPartitionTarget target,
        Action<long, long> progress,
        CancellationToken cancellationToken)
    {
        using var archive = File.Open(tarPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new TarReader(archive);
        TarEntry? entry;
        while ((entry = reader.GetNextEntry()) is not null && entry.Name != entryName)
        {
        }

        if (entry?.DataStream is null)
        {
            throw new FileNotFoundException(entryName + " arsivde bulunamadi.", tarPath);
        }

        string? unpacked = null;
        try
        {
            Stream source = entry.DataStream;
            var total = entrySize;
            if (entryName.EndsWith(".lz4", StringComparison.OrdinalIgnoreCase))
            {
                unpacked = Path.GetTempFileName();
                using (var decoder = LZ4Stream.Decode(entry.DataStream, leaveOpen: true))
                using (var output = File.Create(unpacked))
                {
                    decoder.CopyTo(output);
                }

                source = File.OpenRead(unpacked);
                total = source.Length;
            }

            using (source)
            {
                Control(FileControl, 0);
                var buffer = new byte[_packetSize];
                var sent = 0L;
                progress(0, total);
                while (sent < total)
                {
                    var sequenceBytes = Math.Min(total - sent, (long)MaxPartsPerSequence * _packetSize);
                    var parts = (int)((sequenceBytes + _packetSize - 1) / _packetSize);
                    Control(FileControl, 2, (uint)(parts * (long)_packetSize));
                    for (var part = 0; part < parts; part++)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Array.Clear(buffer);
                        var count = (int)Math.Min(_packetSize, sequenceBytes - (long)part * _packetSize);
                        source.ReadExactly(buffer, 0, count);
                        _port.Write(buffer, 0, buffer.Length);
                        var reply = SamsungOdinProtocolTransport.ReadExactly(_port, 8);
                        if (SamsungOdinProtocolTransport.ReadUInt32(reply, 4) != (uint)part)
                        {
                            throw new InvalidDataException("Cihaz parca sirasini kabul etmedi: " + BitConverter.ToString(reply));
                        }

                        sent += count;
                        progress(sent, total);
                    }

                    EndSequence(target, (uint)sequenceBytes, sent >= total);
                }
            }
        }
        finally
        {
            if (unpacked is not null)
            {
                File.Delete(unpacked);
            }
        }
    }

    public void Dispose() => _port.Dispose();

    /// <summary>
    /// The phone form carries the partition identifier before the end flag; the modem form does not.
    /// </summary>
    private void EndSequence(SamsungOdinPartitionTarget target, uint sequenceBytes, bool lastSequence)
    {
        var packet = SamsungOdinProtocolTransport.BuildControlPacket(FileControl, 3);
        var modem = target.Destination == SamsungOdinPartitionDestination.Modem;
        SamsungOdinProtocolTransport.WriteUInt32(packet, 8, modem ? 1u : 0u);
        SamsungOdinProtocolTransport.WriteUInt32(packet, 12, sequenceBytes);
        SamsungOdinProtocolTransport.WriteUInt32(packet, 20, target.PartitionType);
        if (modem)
        {
            SamsungOdinProtocolTransport.WriteUInt32(packet, 24, lastSequence ? 1u : 0u);
        }
        else
        {
            SamsungOdinProtocolTransport.WriteUInt32(packet, 24, target.Identifier);
            SamsungOdinProtocolTransport.WriteUInt32(packet, 28, lastSequence ? 1u : 0u);
        }

        Exchange(packet, FileControl);
    }

    private uint Control(uint controlType, uint request, uint value = 0)
    {
        Send(controlType, request, value);
        return Receive(controlType);
    }

    private void Send(uint controlType, uint request, uint value = 0)
    {
        var packet = SamsungOdinProtocolTransport.BuildControlPacket(controlType, request);
        SamsungOdinProtocolTransport.WriteUInt32(packet, 8, value);
        _port.Write(packet, 0, packet.Length);
    }

    private uint Exchange(byte[] packet, uint controlType)
    {
        _port.Write(packet, 0, packet.Length);
        return Receive(controlType);
    }

    private uint Receive(uint controlType)
    {
        var reply = SamsungOdinProtocolTransport.ReadExactly(_port, 8);
        if (SamsungOdinProtocolTransport.ReadUInt32(reply, 0) != controlType)
        {
            throw new InvalidDataException("Cihaz komutu reddetti: " + BitConverter.ToString(reply));
        }

        return SamsungOdinProtocolTransport.ReadUInt32(reply, 4);
    }
}
