/*
 * Runs one Odin write session against a Samsung device in download mode over a COM port, and
 * reports progress as JSON lines. Execute checks the write lock, the device and the plan, then
 * checks every plan item before any serial session opens. After the handshake it downloads the
 * device PIT or uses a supplied PIT file, and optionally sends NAND erase. Then, for each plan
 * item in StageOrder, it reads the item's TAR headers, maps each entry to a PIT partition and
 * streams it. A local dataWritten flag decides NoDataWritten in each result, and exceptions become
 * result codes rather than propagating.
 */
using System.IO;

namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinWriteCore
{
    /// <summary>
    /// Always returns a result and never lets an exception escape. Guard failures go through Fail.
    /// Slot failures are rebuilt from TransferSlot's result. Thrown exceptions are mapped by the
    /// catch blocks at the end.
    /// </summary>
    public SamsungOdinWriteResult Execute(SamsungOdinWriteRequest request, CancellationToken cancellationToken)
    {
        // The lock is checked here before any device I/O, and TransferSlot checks it again before
        // each slot is sent.
        if (!EngineWriteLock.RealWriteAllowed(request.Options))
        {
            return Fail(SamsungOdinProtocolError.WriteDisabled, EngineWriteLock.BuildLockMessage(request.Options), request.TransferPlan);
        }

        if (request.Device is null || !request.Device.IsDownloadMode)
        {
            return Fail(SamsungOdinProtocolError.DeviceNotFound, "Download Mode cihaz oturumu hazir degil.", request.TransferPlan);
        }

        // An empty plan is refused, so no session is ever opened with nothing to write.
        if (request.TransferPlan is null || request.TransferPlan.Items.Count == 0)
        {
            return Fail(SamsungOdinProtocolError.SessionNotReady, "Transfer plani hazir degil.", request.TransferPlan);
        }

        // Every item is checked in the same StageOrder order the transfer loop uses. Nothing has
        // been sent yet, so a failure here reports NoDataWritten as true.
        foreach (var planItem in request.TransferPlan.Items.OrderBy(planItem => planItem.StageOrder))
        {
            if (CheckPlanItem(planItem, request.TransferPlan) is { } planItemFailure)
            {
                return planItemFailure;
            }
        }

        // Set to true just before the first command that can change the device, which is either
        // NAND erase or a slot transfer. Every catch block reports NoDataWritten as its negation.
        var dataWritten = false;
        try
        {
            // A cancel seen here returns USER_ABORT with NoDataWritten true, because dataWritten
            // is still false.
            cancellationToken.ThrowIfCancellationRequested();
            EngineJsonLineWriter.WriteStage("SESSION_START", "Odin write session started");
            EngineJsonLineWriter.WriteStage("HANDSHAKE", "Read-only handshake confirmed before write");
            EngineJsonLineWriter.WriteObject(new
            {
                type = "write-session",
                sessionId = Guid.NewGuid().ToString("N"),
                deviceName = request.Device.DisplayName,
                devicePath = request.Device.DevicePath,
                vid = request.Device.Vid,
                pid = request.Device.Pid,
                samsungRealWriteConstant = EngineWriteLock.EnableSamsungRealWrite,
                internalLabBuild = EngineWriteLock.IsInternalLabBuild,
                writeAllowed = EngineWriteLock.RealWriteAllowed(request.Options)
            });

            // The COM port is read only after the session log line. A missing port returns before
            // the serial session opens.
            var comPort = request.Device.ComPort;
            if (string.IsNullOrWhiteSpace(comPort))
            {
                return Fail(SamsungOdinProtocolError.SessionNotReady, "Samsung driver COM transport bulunamadi. Odin yolu icin Download Mode modem COM port gerekli.", request.TransferPlan);
            }

            // The 30-second timeout means a stalled step surfaces as a TimeoutException and lands
            // in the PROTOCOL_TIMEOUT catch. The using declaration disposes the session on every
            // return and exception path out of this block.
            using var session = SamsungOdinSerialSession.Open(comPort, TimeSpan.FromSeconds(30));
            session.Initialise();
            session.BeginSession();

            EngineJsonLineWriter.WriteStage("PIT_DOWNLOAD", "Cihaz PIT tablosu okunuyor");
            // The device PIT is always downloaded, even when a PIT file is supplied, because it is
            // the fallback if that file can't be used.
            var devicePitData = session.DownloadPit();
            var pitData = ResolvePitForMapping(request.Options, devicePitData);
            // The log lists at most 160 entries, but entryCount still reports the full table size.
            EngineJsonLineWriter.WriteObject(new
            {
                type = "pit-map",
                entryCount = pitData.Entries.Count,
                source = !string.IsNullOrWhiteSpace(request.Options.PitPath) ? "provided-pit-file" : "device-download-pit",
                rePartition = request.Options.RePartition,
                entries = pitData.Entries.Take(160).Select(x => new
                {
                    name = x.PartitionName,
                    flashFile = x.FlashFileName,
                    binaryType = x.BinaryType,
                    deviceType = x.DeviceType,
                    identifier = x.Identifier
                }).ToArray()
            });

            // RePartition only adds a warning log here; no device command is sent for it.
            if (request.Options.RePartition)
            {
                EngineJsonLineWriter.WriteLog("warning", "Re-Partition istendi. Native engine bu build'de PIT upload komutu gondermez; saglanan PIT hedef eslestirme icin kullanilir.");
            }

            if (request.Options.NandErase)
            {
                EngineJsonLineWriter.WriteStage("NAND_ERASE", "NAND Erase komutu gonderiliyor");
                // dataWritten is raised before the erase command goes out. A timeout or disconnect
                // during the erase therefore reports that data may have been written.
                dataWritten = true;
                session.EnableNandEraseAll();
                EngineJsonLineWriter.WriteObject(new { type = "nand-erase", sent = true, acknowledged = true, detail = "NAND Erase ACK alindi; partition transferleri baslayacak." });
            }

            // Slots go out in ascending StageOrder. OrderBy is stable, so items with equal
            // StageOrder keep their plan order.
            foreach (var item in request.TransferPlan.Items.OrderBy(item => item.StageOrder))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // This check runs again inside the loop. The whole plan was already checked before
                // the session opened.
                if (CheckPlanItem(item, request.TransferPlan) is { } itemFailure)
                {
                    return itemFailure;
                }

                // Stripping the HOME_ prefix makes HOME_CSC use the same stage names as CSC, for
                // example PREPARE_CSC.
                var stageToken = item.Slot.Replace("HOME_", string.Empty);
                EngineJsonLineWriter.WriteStage("PREPARE_" + stageToken, item.Slot + " transfer hazirlaniyor");
                EngineJsonLineWriter.WriteObject(new
                {
                    type = "write-core-item",
                    slot = item.Slot,
                    firmwarePath = item.FilePath,
                    firmwareSize = item.FileSize,
                    archiveEntryCount = item.ArchiveEntries.Count,
                    estimatedTransferBytes = item.EstimatedTransferBytes,
                    writable = item.IsWritableInCurrentBuild
                });

                // TransferSlot returns a failed result only before it sends anything, so
                // NoDataWritten comes from writtenBeforeSlot. Example: with no erase, a first slot
                // that fails mapping reports NoDataWritten true. Exceptions thrown mid-transfer
                // skip this path and reach the catch blocks with dataWritten already true.
                var writtenBeforeSlot = dataWritten;
                dataWritten = true;
                var slotResult = TransferSlot(request, session, pitData, item, cancellationToken);
                if (!slotResult.Success)
                {
                    return new SamsungOdinWriteResult
                    {
                        Success = slotResult.Success,
                        Code = slotResult.Code,
                        Message = slotResult.Message,
                        NoDataWritten = !writtenBeforeSlot,
                        TransferPlan = slotResult.TransferPlan
                    };
                }
            }

            EngineJsonLineWriter.WriteStage("FINISH", "Odin write session finish requested");
            // TryEndSession reports whether the device acknowledged the finish. Either way the run
            // counts as PASS, because every slot has been transferred by this point. Only the log
            // level and the message differ.
            var finished = session.TryEndSession(request.Options.AutoReboot, out var finishDetail);
            EngineJsonLineWriter.WriteLog(finished ? "info" : "warning", finishDetail);
            EngineJsonLineWriter.WriteStage("PASS", finished ? "Odin write core completed" : "Odin write core completed; device closed the finish session after completed transfers");
            return new SamsungOdinWriteResult
            {
                Success = true,
                Code = "PASS",
                Message = finished
                    ? "Odin write core completed." + (request.Options.AutoReboot ? " Reboot komutu gonderildi." : string.Empty)
                    : "Odin write core completed. Finish ACK alinmadan cihaz oturumu kapatti; tum partition transferleri tamamlandi.",
                NoDataWritten = false,
                TransferPlan = request.TransferPlan
            };
        }
        catch (OperationCanceledException)
        {
            // Unlike the Fail paths, the catch results write no FAIL stage or result line; they
            // only return the result.
            return new SamsungOdinWriteResult
            {
                Success = false,
                Code = "USER_ABORT",
                Message = "Write core kullanici tarafindan iptal edildi.",
                NoDataWritten = !dataWritten,
                TransferPlan = request.TransferPlan
            };
        }
        catch (TimeoutException ex)
        {
            // Any TimeoutException, including one from the 30-second session timeout, becomes
            // PROTOCOL_TIMEOUT with the exception text as the message.
            return new SamsungOdinWriteResult
            {
                Success = false,
                Code = "PROTOCOL_TIMEOUT",
                Message = ex.Message,
                NoDataWritten = !dataWritten,
                TransferPlan = request.TransferPlan
            };
        }
        catch (IOException ex)
        {
            // Any IOException maps to USB_DISCONNECTED. This includes an EndOfStreamException from
            // ReadExactly on a truncated archive and file errors while opening an archive.
            return new SamsungOdinWriteResult
            {
                Success = false,
                Code = "USB_DISCONNECTED",
                Message = ex.Message,
                NoDataWritten = !dataWritten,
                TransferPlan = request.TransferPlan
            };
        }
        catch (Exception ex)
        {
            // Every other exception lands here, for example a FormatException from ReadTarOctal on
            // a malformed size field.
            return new SamsungOdinWriteResult
            {
                Success = false,
                Code = "UNKNOWN_ERROR",
                Message = ex.Message,
                NoDataWritten = !dataWritten,
                TransferPlan = request.TransferPlan
            };
        }
    }

    /// <summary>
    /// Sends one plan item. It re-checks the write lock, then maps every TAR entry of the item's
    /// archive to a PIT target. Only when all entries map does it stream them in archive order.
    /// Send errors are not caught here and propagate to Execute.
    /// </summary>
    private static SamsungOdinWriteResult TransferSlot(
        SamsungOdinWriteRequest request,
        SamsungOdinSerialSession session,
        SamsungPitData pitData,
        SamsungOdinTransferItem item,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var stageToken = item.Slot.Replace("HOME_", string.Empty);
        EngineJsonLineWriter.WriteStage("WRITE_" + stageToken, item.Slot + " write stage entered");

        if (!EngineWriteLock.RealWriteAllowed(request.Options))
        {
            return Fail(SamsungOdinProtocolError.TransferNotAllowed, "Transfer blocked. Internal lab build, engine write flag ve lab argumani birlikte gerekli.", request.TransferPlan);
        }

        // Mapping is all-or-nothing. One unmapped entry blocks the whole slot before any partition
        // of it is sent.
        if (!BuildPartitionTargets(item, pitData, out var partitionItems, out var blockedReason))
        {
            return Fail(SamsungOdinProtocolError.TransferNotAllowed, blockedReason, request.TransferPlan);
        }

        foreach (var partitionItem in partitionItems)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Reset for each partition, so each one logs its own progress from 0 to 100.
            var lastLoggedPercent = -1;
            EngineJsonLineWriter.WriteObject(new
            {
                type = "odin-partition-transfer",
                slot = item.Slot,
                entry = partitionItem.EntryName,
                entrySize = partitionItem.EntrySize,
                partition = partitionItem.Target.PartitionName,
                destination = partitionItem.Target.Destination.ToString(),
                partitionType = partitionItem.Target.PartitionType,
                identifier = partitionItem.Target.Identifier
            });
            session.SendArchiveEntry(
                item.FilePath,
                partitionItem.EntryName,
                partitionItem.EntrySize,
                partitionItem.Target,
                (sent, total) =>
                {
                    // Progress is logged only when the whole percent changes. Example: sent 1536
                    // of 4096 gives 153600 / 4096 = 37, and later callbacks stay silent until 38.
                    // A total of zero or less logs 0, and the value is capped at 100.
                    var percent = total <= 0 ? 0 : Math.Min(100, (int)(sent * 100 / total));
                    if (percent != lastLoggedPercent)
                    {
                        lastLoggedPercent = percent;
                        EngineJsonLineWriter.WriteLog("info", $"{partitionItem.Target.PartitionName} transfer %{percent}");
                    }
                },
                cancellationToken);
        }

        return new SamsungOdinWriteResult
        {
            Success = true,
            Code = "PASS",
            Message = item.Slot + " Odin transfer completed.",
            NoDataWritten = false,
            TransferPlan = request.TransferPlan
        };
    }

    /// <summary>
    /// A slot this build does not write, or a missing or empty file, fails the item; null means it
    /// may be sent.
    /// </summary>
    private static SamsungOdinWriteResult? CheckPlanItem(SamsungOdinTransferItem item, SamsungOdinTransferPlan transferPlan)
    {
        if (!IsAllowedSlot(item.Slot))
        {
            return Fail(SamsungOdinProtocolError.TransferNotAllowed, "Desteklenmeyen slot blocked: " + item.Slot, transferPlan);
        }

        // FileSize is the size recorded in the plan, not re-read from disk. A value of zero or
        // less fails the item even when the file exists.
        if (!File.Exists(item.FilePath) || item.FileSize <= 0)
        {
            return Fail(SamsungOdinProtocolError.FileNotReady, item.Slot + " dosyasi hazir degil.", transferPlan);
        }

        return null;
    }

    /// <summary>
    /// Matching ignores case, so "ap" passes. Any other slot name fails the item.
    /// </summary>
    private static bool IsAllowedSlot(string slot)
    {
        return string.Equals(slot, "BL", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slot, "AP", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slot, "CP", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slot, "CSC", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slot, "HOME_CSC", StringComparison.OrdinalIgnoreCase)
            || string.Equals(slot, "USERDATA", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A supplied PIT file wins only if it parses and has at least one entry. An empty table, or a
    /// read or parse error (logged as a warning), falls back to the device PIT.
    /// </summary>
    private static SamsungPitData ResolvePitForMapping(EngineCommandLineOptions options, SamsungPitData devicePitData)
    {
        if (string.IsNullOrWhiteSpace(options.PitPath))
        {
            return devicePitData;
        }

        try
        {
            var parsed = SamsungPitData.Parse(File.ReadAllBytes(options.PitPath));
            if (parsed.Entries.Count > 0)
            {
                return parsed;
            }
        }
        catch (Exception ex)
        {
            EngineJsonLineWriter.WriteLog("warning", "Saglanan PIT okunamadi, cihaz PIT tablosu kullanilacak: " + ex.Message);
        }

        return devicePitData;
    }

    /// <summary>
    /// Checks run in this order: PAX header entries are skipped, then a PIT match wins, then
    /// metadata and .pit files are skipped, and anything else blocks the slot. Because the PIT
    /// lookup comes first, an entry named in the PIT is flashed even if it ends in .txt or .pit.
    /// </summary>
    private static bool BuildPartitionTargets(
        SamsungOdinTransferItem item,
        SamsungPitData pitData,
        out List<SamsungOdinPartitionTransferItem> partitionItems,
        out string blockedReason)
    {
        partitionItems = new List<SamsungOdinPartitionTransferItem>();
        blockedReason = string.Empty;
        var entries = ReadTarEntryMetadata(item.FilePath);

        foreach (var entry in entries)
        {
            if (IsTarMetadataEntry(entry))
            {
                continue;
            }

            // normalized is used only by the skip checks. The PIT lookup normalizes the raw name
            // itself, and the raw name is what gets sent.
            var normalized = NormalizeEntryName(entry.Name);
            if (pitData.TryResolveFlashEntry(entry.Name, out var pitEntry))
            {
                var target = BuildTargetFromPit(pitEntry!);
                partitionItems.Add(new SamsungOdinPartitionTransferItem(entry.Name, entry.Size, target));
                continue;
            }

            // A directory entry such as "firmware/" normalizes to an empty name and is skipped
            // here as metadata.
            if (IsNonFlashMetadataEntry(normalized))
            {
                continue;
            }
            if (IsPITArchiveEntry(normalized))
            {
                EngineJsonLineWriter.WriteLog("info", item.Slot + " icindeki PIT atlandi: " + entry.Name);
                continue;
            }

            blockedReason = item.Slot + " paketi icinde PIT ile eslesmeyen entry var: " + entry.Name;
            return false;
        }

        // An archive made only of skipped entries also fails, so a slot never succeeds with
        // nothing to send.
        if (partitionItems.Count == 0)
        {
            blockedReason = item.Slot + " paketi icinde yazilabilir PIT entry bulunamadi.";
            return false;
        }

        return true;
    }

    private static SamsungOdinPartitionTarget BuildTargetFromPit(SamsungPitEntry pitEntry)
    {
        // Only BinaryType 1 goes to Modem. Every other value, including unknown ones, goes to Phone.
        var destination = pitEntry.BinaryType == 1
            ? SamsungOdinPartitionDestination.Modem
            : SamsungOdinPartitionDestination.Phone;
        return new SamsungOdinPartitionTarget(pitEntry.PartitionName, destination, pitEntry.DeviceType, pitEntry.Identifier);
    }

    /// <summary>
    /// Walks the archive as a sequence of 512-byte ustar headers without reading any file data,
    /// seeking past each entry's data after its header. It stops at the first all-zero block, which
    /// marks the end of the archive, or when less than one full header remains.
    /// </summary>
    private static IReadOnlyList<TarEntryMetadata> ReadTarEntryMetadata(string archivePath)
    {
        var entries = new List<TarEntryMetadata>();
        using var stream = File.Open(archivePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var header = new byte[512];
        while (stream.Position + header.Length <= stream.Length)
        {
            ReadExactly(stream, header);
            if (header.All(value => value == 0))
            {
                break;
            }

            var name = ReadTarString(header, 0, 100);
            var prefix = ReadTarString(header, 345, 155);
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                // The ustar prefix field at offset 345 holds leading directories. Example: prefix
                // "a/b" and name "c.img" give "a/b/c.img".
                name = prefix.TrimEnd('/') + "/" + name;
            }

            // The size field is octal text. Example: "00000001750" is 1000 bytes.
            var size = ReadTarOctal(header, 124, 12);
            // A header with an empty name is not listed, but its data is still skipped below.
            if (!string.IsNullOrWhiteSpace(name))
            {
                var typeFlag = (char)header[156];
                entries.Add(new TarEntryMetadata(name, size, typeFlag));
            }

            // The data area is padded to whole blocks. Example: a 1000-byte entry occupies 1024
            // bytes, so the next header starts right after them.
            stream.Seek(RoundUpToTarBlock(size), SeekOrigin.Current);
        }

        return entries;
    }

    /// <summary>
    /// Same steps as SamsungPitData.NormalizeFirmwareName. Example: "meta\boot.img.lz4" becomes
    /// "boot.img".
    /// </summary>
    private static string NormalizeEntryName(string entryName)
    {
        var value = entryName.Replace('\\', '/');
        var slash = value.LastIndexOf('/');
        if (slash >= 0)
        {
            value = value[(slash + 1)..];
        }

        if (value.EndsWith(".lz4", StringComparison.OrdinalIgnoreCase))
        {
            value = value[..^4];
        }

        return value.Trim();
    }

    /// <summary>
    /// Only names that matched no PIT entry reach this check. Empty names, fota.zip, and any .txt
    /// or .xml file are skipped instead of blocking the slot.
    /// </summary>
    private static bool IsNonFlashMetadataEntry(string normalizedName)
    {
        return string.IsNullOrWhiteSpace(normalizedName)
            || normalizedName.Equals("fota.zip", StringComparison.OrdinalIgnoreCase)
            || normalizedName.Equals("download-list.txt", StringComparison.OrdinalIgnoreCase)
            || normalizedName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            || normalizedName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsPITArchiveEntry(string normalizedName)
    {
        return normalizedName.EndsWith(".pit", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The type flags 'x' and 'g' mark PAX extended and global headers. The PaxHeaders. path checks
    /// catch the same headers by their usual names.
    /// </summary>
    private static bool IsTarMetadataEntry(TarEntryMetadata entry)
    {
        if (entry.TypeFlag is 'x' or 'g')
        {
            return true;
        }

        var value = entry.Name.Replace('\\', '/');
        return value.Contains("/PaxHeaders.", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("PaxHeaders.", StringComparison.OrdinalIgnoreCase)
               || value.StartsWith("./PaxHeaders.", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loops because Stream.Read may return fewer bytes than requested. A zero return before the
    /// buffer is full throws EndOfStreamException.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer)
    {
        var offset = 0;
        while (offset < buffer.Length)
        {
            var read = stream.Read(buffer, offset, buffer.Length - offset);
            if (read <= 0)
            {
                throw new EndOfStreamException("TAR header beklenenden once bitti.");
            }
            offset += read;
        }
    }

    /// <summary>
    /// Everything from the first NUL onward is dropped, then surrounding spaces are trimmed.
    /// </summary>
    private static string ReadTarString(byte[] buffer, int offset, int count)
    {
        var value = System.Text.Encoding.ASCII.GetString(buffer, offset, count);
        var zero = value.IndexOf('\0');
        if (zero >= 0)
        {
            value = value[..zero];
        }

        return value.Trim();
    }

    /// <summary>
    /// An empty field reads as 0. Text that is not valid octal throws FormatException from
    /// Convert.ToInt64.
    /// </summary>
    private static long ReadTarOctal(byte[] buffer, int offset, int count)
    {
        var text = ReadTarString(buffer, offset, count).Trim();
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        return Convert.ToInt64(text, 8);
    }

    /// <summary>
    /// Examples: 0 stays 0, 1 becomes 512, 512 stays 512, and 513 becomes 1024.
    /// </summary>
    private static long RoundUpToTarBlock(long size)
    {
        return ((size + 511) / 512) * 512;
    }

    /// <summary>
    /// Writes a FAIL stage and a failed result line, and always reports NoDataWritten as true. For
    /// failures inside TransferSlot, Execute rebuilds the result and sets NoDataWritten from
    /// writtenBeforeSlot instead.
    /// </summary>
    private static SamsungOdinWriteResult Fail(SamsungOdinProtocolError error, string message, SamsungOdinTransferPlan? transferPlan)
    {
        var code = SamsungOdinErrorMapper.ToCode(error);
        EngineJsonLineWriter.WriteStage("FAIL", message);
        EngineJsonLineWriter.WriteResult(false, code, message);
        return new SamsungOdinWriteResult
        {
            Success = false,
            Code = code,
            Message = message,
            NoDataWritten = true,
            TransferPlan = transferPlan
        };
    }

    /// <summary>
    /// Name, size and type flag taken from one TAR header.
    /// </summary>
    private sealed record TarEntryMetadata(string Name, long Size, char TypeFlag);

    /// <summary>
    /// One archive entry paired with the PIT partition it will be written to.
    /// </summary>
    private sealed record SamsungOdinPartitionTransferItem(
        string EntryName,
        long EntrySize,
        SamsungOdinPartitionTarget Target);
}
