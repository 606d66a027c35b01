/*
 * Parses the command line, then dispatches a single command name to a handler that reports
 * progress and results as JSON lines (or plain text for a few commands) and returns the process
 * exit code. The exit codes are 0 for success, 2 for a validation failure or a NO-GO audit, 10 for
 * an unknown command, 20 for a locked flash in plain mode, 30 when no device or several devices
 * are found, 40 and 50 for transport, timeout or I/O failures, and 99 for anything unexpected. The
 * device commands share one pattern: connect through the read-only handshake service, write a
 * "device" object, then run their own stage. Each stage stops at the first failure with a result
 * line. Only Flash can reach a write path, and only after the write lock, input validation and
 * single-device selection have all passed.
 */
using System.Text.Json;
using SelriZa.SamsungFlashEngine;

namespace SelriZa.SamsungFlashEngine;

internal static class Program
{
    /// <summary>
    /// Returns the handler's value as the process exit code. An exception thrown by argument
    /// parsing or by any handler that does not catch its own exceptions ends as a single
    /// UNEXPECTED_ERROR result and exit code 99.
    /// </summary>
    public static int Main(string[] args)
    {
        try
        {
            var options = EngineArgumentParser.Parse(args);
            // The version request is checked before the command, so the version line is printed
            // and no command runs, whatever command was also given.
            if (options.ShowVersion)
            {
                Console.WriteLine("EVVARA Samsung Flash Engine 0.1.0-preview");
                return 0;
            }

            // String switch arms compare ordinally and case-sensitively, so "Detect" or " detect"
            // falls through to UnsupportedCommand, as does a null command.
            return options.Command switch
            {
                "capabilities" => WriteCapabilities(options),
                "validate" => Validate(options),
                "detect" => Detect(options),
                "handshake" => Handshake(options),
                "transport-test" => TransportTest(options),
                "transport-scan" => TransportScan(options),
                "odin-probe" => OdinProbe(options),
                "pit-dump" => PitDump(options),
                "plan-write" => PlanWrite(options),
                "write-audit" => WriteAudit(options),
                "self-test" => SelfTest(options),
                "flash" => Flash(options),
                _ => UnsupportedCommand(options)
            };
        }
        catch (Exception exception)
        {
            EngineJsonLineWriter.WriteResult(false, "UNEXPECTED_ERROR", "Unexpected engine error: " + exception.Message);
            return 99;
        }
    }

    /// <summary>
    /// Returns 0 in both output modes. JSON mode writes the whole capabilities object, while plain
    /// mode writes only engine, version and mode on one line.
    /// </summary>
    private static int WriteCapabilities(EngineCommandLineOptions options)
    {
        var capabilities = EngineCapabilities.Create();

        if (options.Json)
        {
            EngineJsonLineWriter.WriteObject(capabilities, true);
        }
        else
        {
            Console.WriteLine($"{capabilities.Engine} {capabilities.Version} ({capabilities.Mode})");
        }

        return 0;
    }

    /// <summary>
    /// Runs the validator once and only reports its outcome afterwards. It returns 0 on success and
    /// 2 on failure, which is the same code Flash uses when its own validation fails.
    /// </summary>
    private static int Validate(EngineCommandLineOptions options)
    {
        var validator = new SamsungFirmwareInputValidator();
        var result = validator.Validate(options);

        if (options.Json)
        {
            // The stage line is written after Validate has already returned, so it frames the
            // messages below rather than timing the check.
            EngineJsonLineWriter.WriteStage("validate", "validation started");
            foreach (var message in result.Messages)
            {
                // The log level follows the overall outcome and not each message, so on a failed
                // validation every message is logged as a warning, including ones that describe
                // passing checks.
                EngineJsonLineWriter.WriteLog(result.Success ? "info" : "warning", message);
            }

            EngineJsonLineWriter.WriteResult(result.Success, result.Code, result.Message);
        }
        else
        {
            foreach (var message in result.Messages)
            {
                Console.WriteLine(message);
            }

            Console.WriteLine(result.Message);
        }

        return result.Success ? 0 : 2;
    }

    /// <summary>
    /// Always writes JSON lines, whatever options.Json says. Only candidates flagged
    /// IsLikelyDownloadMode are kept. Every kept candidate is written before the count is checked,
    /// so with two candidates both device lines appear and are followed by MULTIPLE_DEVICES_FOUND.
    /// The exit code is 0 only for exactly one candidate and 30 for none or several.
    /// </summary>
    private static int Detect(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("detect", "searching download mode device");
        var devices = new SamsungDownloadModeDetector().Detect().Where(device => device.IsLikelyDownloadMode).ToList();

        foreach (var device in devices)
        {
            EngineJsonLineWriter.WriteObject(new
            {
                type = "device",
                displayName = device.DisplayName,
                devicePath = device.DevicePath,
                comPort = device.ComPort,
                vid = device.Vid,
                pid = device.Pid,
                isDownloadMode = device.IsLikelyDownloadMode,
                source = device.Source,
                detectedAt = device.DetectedAt
            });
        }

        if (devices.Count == 0)
        {
            EngineJsonLineWriter.WriteResult(false, "DEVICE_NOT_FOUND", "Samsung Download Mode cihazi bulunamadi.");
            return 30;
        }

        if (devices.Count > 1)
        {
            EngineJsonLineWriter.WriteResult(false, "MULTIPLE_DEVICES_FOUND", "Birden fazla Samsung Download Mode adayi bulundu.");
            return 30;
        }

        EngineJsonLineWriter.WriteResult(true, "DEVICE_FOUND", "Samsung Download Mode adayi bulundu.");
        return 0;
    }

    /// <summary>
    /// Connects and then performs the handshake on the same service instance. A failed connection
    /// stops before any handshake attempt. Protocol errors become result codes and exit codes
    /// through the shared error mapper.
    /// </summary>
    private static int Handshake(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("detect", "searching download mode device");
        var service = new SamsungOdinReadOnlyHandshakeService();
        var connection = service.ConnectReadOnly(options);
        // A successful result with no Device is also treated as a failure, so the device object
        // below can dereference Device without a null check.
        if (!connection.Success || connection.Device is null)
        {
            EngineJsonLineWriter.WriteResult(false, MapErrorCode(connection.ErrorCode), connection.Message);
            return MapExitCode(connection.ErrorCode);
        }

        EngineJsonLineWriter.WriteObject(new
        {
            type = "device",
            displayName = connection.Device.DisplayName,
            devicePath = connection.Device.DevicePath,
            comPort = connection.Device.ComPort,
            vid = connection.Device.Vid,
            pid = connection.Device.Pid,
            isDownloadMode = connection.Device.IsDownloadMode,
            detectedAt = connection.Device.DetectedAt
        });

        EngineJsonLineWriter.WriteStage("handshake", "starting read-only handshake");
        // The handshake is given the options again, not the connection result from above.
        var handshake = service.HandshakeReadOnly(options);
        if (!handshake.HandshakeOk)
        {
            EngineJsonLineWriter.WriteResult(false, MapErrorCode(handshake.ErrorCode), handshake.Message);
            return MapExitCode(handshake.ErrorCode);
        }

        EngineJsonLineWriter.WriteLog("info", "No USB write, file transfer, partition transfer or protocol write command was sent.");
        EngineJsonLineWriter.WriteResult(true, "HANDSHAKE_OK", handshake.Message);
        return 0;
    }

    /// <summary>
    /// Reached only when the write lock refuses. In JSON mode the exit code is whatever
    /// ExecuteFlashLockedPreview returns. In plain mode a fixed message is printed and 20 is
    /// returned.
    /// </summary>
    private static int FlashDisabled(EngineCommandLineOptions options)
    {
        if (options.Json)
        {
            return new SamsungOdinProtocolWriter().ExecuteFlashLockedPreview(options);
        }

        Console.WriteLine("FLASH_DISABLED_IN_PREVIEW: Bu engine fazinda gercek flash kapalidir.");
        return 20;
    }

    /// <summary>
    /// The gates run in a fixed order: write lock, input validation, device detection, exactly one
    /// candidate, then ExecuteLabFlash. Each gate returns before the next one starts, so no device
    /// search happens for invalid input and the flash writer never runs with zero or several
    /// candidates.
    /// </summary>
    private static int Flash(EngineCommandLineOptions options)
    {
        if (!EngineWriteLock.CanWrite(options))
        {
            return FlashDisabled(options);
        }

        EngineJsonLineWriter.WriteStage("validate", "flash validation started");
        var validator = new SamsungFirmwareInputValidator();
        var validation = validator.Validate(options);
        foreach (var message in validation.Messages)
        {
            EngineJsonLineWriter.WriteLog(validation.Success ? "info" : "warning", message);
        }

        if (!validation.Success)
        {
            EngineJsonLineWriter.WriteResult(false, validation.Code, validation.Message);
            return 2;
        }

        EngineJsonLineWriter.WriteStage("device", "Samsung Download Mode cihaz araniyor");
        // This uses the same IsLikelyDownloadMode filter as Detect, but no device lines are
        // written here; only the chosen device's name is logged.
        var devices = new SamsungDownloadModeDetector().Detect().Where(device => device.IsLikelyDownloadMode).ToList();
        if (devices.Count == 0)
        {
            EngineJsonLineWriter.WriteResult(false, "DEVICE_NOT_FOUND", "Samsung Download Mode cihazi bulunamadi.");
            return 30;
        }

        if (devices.Count > 1)
        {
            EngineJsonLineWriter.WriteResult(false, "MULTIPLE_DEVICES_FOUND", "Birden fazla Samsung Download Mode adayi bulundu. Tek cihazla tekrar deneyin.");
            return 30;
        }

        // The two checks above leave exactly one candidate, so index 0 is that device.
        var selected = devices[0];
        EngineJsonLineWriter.WriteLog("info", "Device selected: " + selected.DisplayName);
        return new SamsungOdinProtocolWriter().ExecuteLabFlash(options, selected);
    }

    private static int PlanWrite(EngineCommandLineOptions options)
    {
        var service = new SamsungWritePipelineDryRunService();
        return service.Execute(options);
    }

    /// <summary>
    /// Runs connect, handshake, transport open and negotiation in sequence. Each step writes its
    /// own object and stops on failure. Unlike Handshake, this also requires handshake.Device,
    /// because the transport is opened against the device that the handshake returned.
    /// </summary>
    private static int TransportTest(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("DEVICE_DETECT", "searching download mode device");
        var handshakeService = new SamsungOdinReadOnlyHandshakeService();
        var connection = handshakeService.ConnectReadOnly(options);
        if (!connection.Success || connection.Device is null)
        {
            var code = SamsungOdinErrorMapper.ToCode(connection.ErrorCode);
            EngineJsonLineWriter.WriteResult(false, code, connection.Message);
            return SamsungOdinErrorMapper.ToExitCode(connection.ErrorCode);
        }

        EngineJsonLineWriter.WriteObject(new
        {
            type = "device",
            displayName = connection.Device.DisplayName,
            devicePath = connection.Device.DevicePath,
            comPort = connection.Device.ComPort,
            vid = connection.Device.Vid,
            pid = connection.Device.Pid,
            isDownloadMode = connection.Device.IsDownloadMode,
            detectedAt = connection.Device.DetectedAt
        });

        EngineJsonLineWriter.WriteStage("HANDSHAKE", "starting read-only handshake");
        var handshake = handshakeService.HandshakeReadOnly(options);
        if (!handshake.HandshakeOk || handshake.Device is null)
        {
            var code = SamsungOdinErrorMapper.ToCode(handshake.ErrorCode);
            EngineJsonLineWriter.WriteResult(false, code, handshake.Message);
            return SamsungOdinErrorMapper.ToExitCode(handshake.ErrorCode);
        }

        EngineJsonLineWriter.WriteStage("TRANSPORT_OPEN", "opening Odin transport");
        // Open and Negotiate are called through the ISamsungOdinProtocolTransport interface, and
        // both steps use 10-second timeouts.
        ISamsungOdinProtocolTransport transport = new SelriZa.SamsungFlashEngine.SamsungOdinProtocolTransport();
        var openResult = transport.Open(handshake.Device, TimeSpan.FromSeconds(10));
        // The open result is written before its success check, so a failed open still reports its
        // transport kind and its noDataWritten flag.
        EngineJsonLineWriter.WriteObject(new
        {
            type = "transport-open",
            success = openResult.Success,
            code = openResult.Code,
            message = openResult.Message,
            transportKind = openResult.TransportKind,
            noDataWritten = openResult.NoDataWritten
        });

        if (!openResult.Success)
        {
            // If the transport reports a null or blank code, the generic code is used instead. For
            // example, Code "" gives TRANSPORT_OPEN_FAILED, while Code "X" is passed through as
            // "X".
            EngineJsonLineWriter.WriteResult(false, FirstNonEmpty(openResult.Code, "TRANSPORT_OPEN_FAILED"), openResult.Message);
            return 40;
        }

        EngineJsonLineWriter.WriteStage("TRANSPORT_NEGOTIATION", "starting protocol negotiation");
        // Negotiation takes the open result as input, so it can only follow a successful Open.
        var negotiation = transport.Negotiate(openResult, TimeSpan.FromSeconds(10));
        EngineJsonLineWriter.WriteObject(new
        {
            type = "transport-negotiation",
            success = negotiation.Success,
            code = negotiation.Code,
            message = negotiation.Message,
            transportKind = negotiation.TransportKind,
            noDataWritten = negotiation.NoDataWritten
        });

        if (!negotiation.Success)
        {
            EngineJsonLineWriter.WriteResult(false, FirstNonEmpty(negotiation.Code, "TRANSPORT_NEGOTIATION_FAILED"), negotiation.Message);
            // Only the exact code UNSUPPORTED_TRANSPORT maps to 40. Every other failure maps to
            // 50, including a blank code that was reported under the fallback name.
            return negotiation.Code == "UNSUPPORTED_TRANSPORT" ? 40 : 50;
        }

        EngineJsonLineWriter.WriteResult(true, "TRANSPORT_NEGOTIATION_OK", "transport negotiation completed; no data written");
        return 0;
    }

    /// <summary>
    /// Writes one "transport-interface" line per scanned interface, then a summary line. The result
    /// message is the scanner's recommendation text whether or not a device was found. The exit
    /// code is 0 when DeviceFound is set and 30 otherwise.
    /// </summary>
    private static int TransportScan(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("TRANSPORT_SCAN", "scanning Windows Samsung device interfaces");
        var service = new SamsungOdinTransportScanner();
        var result = service.Scan(options);
        foreach (var iface in result.Interfaces)
        {
            EngineJsonLineWriter.WriteObject(new
            {
                type = "transport-interface",
                displayName = iface.DisplayName,
                deviceId = iface.DeviceId,
                pnpDeviceId = iface.PnpDeviceId,
                parentDeviceId = iface.ParentDeviceId,
                devicePath = iface.DevicePath,
                manufacturer = iface.Manufacturer,
                service = iface.Service,
                driverName = iface.DriverName,
                className = iface.ClassName,
                classGuid = iface.ClassGuid,
                comPort = iface.ComPort,
                vid = iface.Vid,
                pid = iface.Pid,
                hardwareIds = iface.HardwareIds,
                compatibleIds = iface.CompatibleIds,
                interfaceGuids = iface.InterfaceGuids,
                isSamsungCandidate = iface.IsSamsungCandidate,
                isDownloadModeCandidate = iface.IsDownloadModeCandidate,
                hasComPort = iface.HasComPort,
                isWinUsbCandidate = iface.IsWinUsbCandidate,
                hasSafeNativeTransport = iface.HasSafeNativeTransport,
                transportRecommendation = iface.TransportRecommendation
            });
        }

        EngineJsonLineWriter.WriteObject(new
        {
            type = "transport-scan-summary",
            deviceFound = result.DeviceFound,
            anyComPort = result.AnyComPort,
            anyWinUsbCandidate = result.AnyWinUsbCandidate,
            nativeTransportLikelyAvailable = result.NativeTransportLikelyAvailable,
            driverBindingLikelyRequired = result.DriverBindingLikelyRequired,
            recommendation = result.Recommendation,
            noDataWritten = result.NoDataWritten
        });

        var code = result.DeviceFound ? "TRANSPORT_SCAN_OK" : "DEVICE_NOT_FOUND";
        EngineJsonLineWriter.WriteResult(result.DeviceFound, code, result.Recommendation);
        return result.DeviceFound ? 0 : 30;
    }

    private static int OdinProbe(EngineCommandLineOptions options)
    {
        // An explicit port wins; the device argument is used as the port name only when no port is
        // given, and its default "auto" names no port.
        var port = !string.IsNullOrWhiteSpace(options.Port) ? options.Port
            : string.Equals(options.Device, "auto", StringComparison.OrdinalIgnoreCase) ? string.Empty : options.Device;
        // When the device is "auto" and no port was given, the empty port string is both written
        // in probe-config and passed to Probe.
        EngineJsonLineWriter.WriteStage("COM_OPEN", "opening COM port for read-only probe");
        EngineJsonLineWriter.WriteObject(new { type = "probe-config", comPort = port, writeDisabled = true, readOnly = true });
        EngineJsonLineWriter.WriteStage("PROBE_START", "starting read-only COM probe; no bytes will be written");
        var service = new SamsungOdinComProbeService();
        // Both time spans (3 seconds and 500 milliseconds) are interpreted by Probe itself.
        var result = service.Probe(port, TimeSpan.FromSeconds(3), TimeSpan.FromMilliseconds(500));
        EngineJsonLineWriter.WriteObject(new
        {
            type = "probe-response",
            portName = result.PortName,
            opened = result.Opened,
            bytesRead = result.BytesRead,
            rawHex = result.RawHex,
            signature = result.Signature,
            noDataWritten = result.NoDataWritten
        });
        EngineJsonLineWriter.WriteResult(result.Success, result.Code, result.Message);
        // The exit code is derived from Code, not from Success. Any code missing from this table,
        // whatever Success says, exits with 99, the same value Main uses for unexpected errors.
        return result.Code switch
        {
            "PROBE_SIGNATURE_OK" => 0,
            "PROBE_NO_RESPONSE" => 40,
            "COM_OPEN_FAILED" => 40,
            "COM_TIMEOUT" => 40,
            "DEVICE_DISCONNECTED" => 50,
            "PROBE_UNSUPPORTED_RESPONSE" => 40,
            _ => 99
        };
    }

    /// <summary>
    /// Reads the partition table over the device's serial port and writes one line per entry.
    /// Nothing is flashed. Connection errors use the shared mapper, while session failures are
    /// mapped by the catch blocks below.
    /// </summary>
    private static int PitDump(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("DEVICE_DETECT", "Samsung Download Mode cihaz araniyor");
        var connection = new SamsungOdinReadOnlyHandshakeService().ConnectReadOnly(options);
        if (!connection.Success || connection.Device is null)
        {
            EngineJsonLineWriter.WriteResult(false, SamsungOdinErrorMapper.ToCode(connection.ErrorCode), connection.Message);
            return SamsungOdinErrorMapper.ToExitCode(connection.ErrorCode);
        }

        // The serial session is opened by port name, so a device without a port stops here with 40
        // before any session is attempted.
        if (string.IsNullOrWhiteSpace(connection.Device.ComPort))
        {
            EngineJsonLineWriter.WriteResult(false, "COM_PORT_NOT_FOUND", "Samsung driver COM port bulunamadi; PIT dump icin COM port gerekli.");
            return 40;
        }

        EngineJsonLineWriter.WriteObject(new
        {
            type = "device",
            displayName = connection.Device.DisplayName,
            devicePath = connection.Device.DevicePath,
            comPort = connection.Device.ComPort,
            vid = connection.Device.Vid,
            pid = connection.Device.Pid,
            isDownloadMode = connection.Device.IsDownloadMode,
            detectedAt = connection.Device.DetectedAt
        });

        try
        {
            EngineJsonLineWriter.WriteStage("ODIN_SESSION", "Odin/Loke session aciliyor; flash yazimi yapilmayacak");
            // The using declaration disposes the session on every exit from the try block,
            // including when a later step throws. The open uses a 30-second timeout.
            using var serialSession = SamsungOdinSerialSession.Open(connection.Device.ComPort, TimeSpan.FromSeconds(30));
            // The calls must run in this order: Initialise, BeginSession, DownloadPit, then
            // EndSession. If DownloadPit throws, EndSession is skipped and only disposal runs.
            serialSession.Initialise();
            serialSession.BeginSession();
            EngineJsonLineWriter.WriteStage("PIT_DOWNLOAD", "PIT tablosu okunuyor");
            var pit = serialSession.DownloadPit();
            // The session is ended before any entry is written, so all pit-entry output happens
            // after the device exchange has finished.
            serialSession.EndSession(false);

            // Entries are sorted by Identifier, so the output order does not depend on the order
            // of the table read from the device.
            foreach (var entry in pit.Entries.OrderBy(x => x.Identifier))
            {
                EngineJsonLineWriter.WriteObject(new
                {
                    type = "pit-entry",
                    identifier = entry.Identifier,
                    partitionName = entry.PartitionName,
                    flashFileName = entry.FlashFileName,
                    fotaFileName = entry.FotaFileName,
                    binaryType = entry.BinaryType,
                    fileSystemType = entry.BinaryType == 1 ? "Modem" : "Phone",
                    deviceType = entry.DeviceType,
                    attributes = entry.Attributes,
                    updateAttributes = entry.UpdateAttributes,
                    blockSizeOrOffset = entry.BlockSizeOrOffset,
                    blockCount = entry.BlockCount
                });
            }

            EngineJsonLineWriter.WriteObject(new { type = "pit-summary", entryCount = pit.Entries.Count, pitDownloadAvailable = true, noDataWritten = true });
            EngineJsonLineWriter.WriteResult(true, "PIT_DUMP_OK", "PIT tablosu okundu; flash yazimi yapilmadi.");
            return 0;
        }
        catch (TimeoutException ex)
        {
            EngineJsonLineWriter.WriteResult(false, "PIT_DUMP_TIMEOUT", ex.Message);
            return 40;
        }
        catch (IOException ex)
        {
            EngineJsonLineWriter.WriteResult(false, "PIT_DUMP_IO_ERROR", ex.Message);
            return 50;
        }
        catch (Exception ex)
        {
            EngineJsonLineWriter.WriteResult(false, "PIT_DUMP_FAILED", ex.Message);
            return 50;
        }
    }

    private static int SelfTest(EngineCommandLineOptions options)
    {
        var service = new SamsungEngineSelfTestService();
        return service.Execute(options);
    }

    /// <summary>
    /// Computes a GO or NO-GO decision for the real write path without any device I/O. It writes
    /// one audit object and one result, and returns 0 for GO and 2 for NO-GO.
    /// </summary>
    private static int WriteAudit(EngineCommandLineOptions options)
    {
        var validation = new SamsungFirmwareInputValidator().Validate(options);
        var planOk = false;
        string planMessage;

        if (validation.Success)
        {
            try
            {
                // The plan is built only to see whether building it throws; the plan itself is
                // discarded. Any exception leaves planOk false and puts its message into
                // planMessage.
                _ = new SamsungOdinTransferPlanBuilder().Build(options);
                planOk = true;
                planMessage = "Transfer plan OK.";
            }
            catch (Exception exception)
            {
                planMessage = "Transfer plan failed: " + exception.Message;
            }
        }
        else
        {
            planMessage = "Transfer plan not run because validation failed.";
        }

        // Requires all four firmware files to exist and the CSC file name to start with HOME_CSC_,
        // ignoring case. For example, "home_csc_x.tar.md5" passes and "CSC_x.tar" fails.
        // File.Exists returns false for a null or empty path, so the && chain stops before
        // Path.GetFileName is called on a missing CSC path.
        var firmwarePathsReady =
            File.Exists(options.BlPath) &&
            File.Exists(options.ApPath) &&
            File.Exists(options.CpPath) &&
            File.Exists(options.CscPath) &&
            Path.GetFileName(options.CscPath).StartsWith("HOME_CSC_", StringComparison.OrdinalIgnoreCase);

        var finalConfirmationOk = false;
        var writeSafetyStatus = "pending-for-real-write-phase";

        var writeRequested = EngineWriteLock.RealWriteRequested(options);
        var writeAllowed = EngineWriteLock.RealWriteAllowed(options);

        // GO needs all six conditions. writeAllowed is only reported in the audit object and is
        // not part of the decision.
        var isGo =
            EngineWriteLock.IsInternalLabBuild &&
            EngineWriteLock.EnableSamsungRealWrite &&
            writeRequested &&
            firmwarePathsReady &&
            validation.Success &&
            planOk;

        // One reason is added per failed condition, in the same order as the isGo terms, so a GO
        // decision leaves the list empty. A validation failure also carries the validator's code.
        var noGoReasons = new List<string>();
        if (!EngineWriteLock.IsInternalLabBuild) noGoReasons.Add("IsInternalLabBuild=false");
        if (!EngineWriteLock.EnableSamsungRealWrite) noGoReasons.Add("EngineWriteEnabled=false");
        if (!writeRequested) noGoReasons.Add("EnableRealWriteLabArg=false");
        if (!firmwarePathsReady) noGoReasons.Add("FirmwarePathsReady=false");
        if (!validation.Success) noGoReasons.Add("ValidateOk=false: " + validation.Code);
        if (!planOk) noGoReasons.Add("PlanWriteOk=false");

        var notes = new List<string>
        {
            "HandshakeOk is checked by the separate handshake command.",
            "FinalConfirmationOk remains pending for the real write phase.",
            "No USB/write/protocol operation was performed by write-audit."
        };

        EngineJsonLineWriter.WriteObject(new
        {
            type = "write-enable-audit",
            isInternalLabBuild = EngineWriteLock.IsInternalLabBuild,
            engineWriteEnabled = EngineWriteLock.EnableSamsungRealWrite,
            enableRealWriteLabArg = writeRequested,
            writeAllowed = writeAllowed,
            explicitWriteArgumentProvided = options.EnableRealWriteLab,
            firmwarePathsReady = firmwarePathsReady,
            validateOk = validation.Success,
            validateCode = validation.Code,
            validateMessage = validation.Message,
            planWriteOk = planOk,
            transferPlanOk = planOk,
            planWriteMessage = planMessage,
            handshakeOk = false,
            handshakeCode = "checked-by-separate-handshake-command",
            finalConfirmationOk = finalConfirmationOk,
            writeSafetyStatus = writeSafetyStatus,
            finalDecision = isGo ? "GO" : "NO-GO",
            noGoReasons = noGoReasons,
            notes = notes,
            noDataWritten = true
        });

        EngineJsonLineWriter.WriteResult(
            isGo,
            isGo ? "WRITE_AUDIT_GO" : "WRITE_AUDIT_NO_GO",
            isGo ? "Write enable audit GO." : "Write enable audit NO-GO.");

        return isGo ? 0 : 2;
    }

    /// <summary>
    /// These two wrappers are used by Handshake. TransportTest and PitDump call
    /// SamsungOdinErrorMapper directly, with the same results.
    /// </summary>
    private static string MapErrorCode(SamsungOdinProtocolError error) => SamsungOdinErrorMapper.ToCode(error);

    private static int MapExitCode(SamsungOdinProtocolError error) => SamsungOdinErrorMapper.ToExitCode(error);

    /// <summary>
    /// A null or blank command is shown as "(none)". The exit code is 10 in both output modes.
    /// </summary>
    private static int UnsupportedCommand(EngineCommandLineOptions options)
    {
        var command = string.IsNullOrWhiteSpace(options.Command) ? "(none)" : options.Command;
        if (options.Json)
        {
            EngineJsonLineWriter.WriteResult(false, "UNSUPPORTED_COMMAND", "Unsupported command: " + command);
        }
        else
        {
            Console.WriteLine("UNSUPPORTED_COMMAND: " + command);
        }

        return 10;
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, or an empty string when there
    /// is none. For example, (null, " ", "A") gives "A".
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
}

/// <summary>
/// A mutable description of one detection candidate. Its string properties start out empty rather
/// than null, so the device lines written from it contain empty strings for fields that were never
/// set.
/// </summary>
internal sealed class SamsungDetectedDownloadModeDevice
{
    public string DisplayName { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public bool IsLikelyDownloadMode { get; set; }
    public string Source { get; set; } = string.Empty;
    public string DevicePath { get; set; } = string.Empty;
    public string ComPort { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the object was constructed, unless the detector assigns
    /// another value.
    /// </summary>
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;
}
