/*
 * Runs a dry-run of the firmware write pipeline and reports each step as JSON lines. The steps are
 * input validation, a read-only connect and handshake, a session preflight made of named checks,
 * and then a transfer plan whose items are listed in stage order. Each failure writes a single
 * result line and returns a non-zero exit code at once, so a stage runs only when every earlier
 * stage has passed. The preflight passes only if none of its checks is blocking. None of the shown
 * steps writes to the device, and the final summary always reports dryRunOnly as true.
 */
namespace SelriZa.SamsungFlashEngine;

internal enum SamsungOdinPartitionDestination
{
    Phone = 0,
    Modem = 1
}

/// <summary>
/// Holds partition-table entry fields as init-only properties, so they are fixed once the object is
/// built; the string fields start empty rather than null.
/// </summary>
internal sealed class SamsungPitEntry
{
    public uint BinaryType { get; init; }
    public uint DeviceType { get; init; }
    public uint Identifier { get; init; }
    public uint Attributes { get; init; }
    public uint UpdateAttributes { get; init; }
    public uint BlockSizeOrOffset { get; init; }
    public uint BlockCount { get; init; }
    public uint FileOffset { get; init; }
    public uint FileSize { get; init; }
    public string PartitionName { get; init; } = string.Empty;
    public string FlashFileName { get; init; } = string.Empty;
    public string FotaFileName { get; init; } = string.Empty;
}

/// <summary>
/// Only None is given a value; the rest count up from it, so DeviceNotFound is 1 and UnknownError
/// is 15, and reordering members changes their numbers.
/// </summary>
internal enum SamsungOdinProtocolError
{
    None = 0,
    DeviceNotFound,
    MultipleDevicesFound,
    DriverNotReady,
    HandshakeFailed,
    SessionNotReady,
    FileNotReady,
    ArchiveReadFailed,
    TransferNotAllowed,
    ProtocolTimeout,
    UnsupportedDevice,
    UsbDisconnected,
    DeviceRejected,
    WriteFailed,
    WriteDisabled,
    UnknownError
}

internal enum SamsungOdinProtocolStage
{
    Detect,
    Connection,
    Handshake,
    Validate,
    FutureWritePipeline,
    Finish
}

/// <summary>
/// DetermineDriverReadiness picks one of these, and only NotReady makes the driver preflight check
/// block.
/// </summary>
internal enum SamsungProtocolDriverReadiness
{
    Ready,
    Candidate,
    Warning,
    NotReady
}

internal sealed class SamsungProtocolSessionCheck
{
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// The defaults describe a blocked check, so a check created without setting these fields
    /// counts against preflight success.
    /// </summary>
    public string Status { get; set; } = "BLOCKED";
    public string Message { get; set; } = string.Empty;
    public bool IsBlocking { get; set; } = true;
}

/// <summary>
/// Within this file these values are only reported in the "timeout" JSON line.
/// </summary>
internal sealed class SamsungProtocolTimeoutProfile
{
    public string Name { get; set; } = "read-only-preflight";
    public int DetectTimeoutSeconds { get; set; } = 10;
    public int HandshakeTimeoutSeconds { get; set; } = 10;
    public int StageTimeoutSeconds { get; set; } = 30;
}

internal sealed class SamsungProtocolSessionPreflightResult
{
    /// <summary>
    /// Recomputed on every read; with no checks at all, All returns true, so an empty list counts
    /// as success.
    /// </summary>
    public bool Success => Checks.All(static check => !check.IsBlocking);
    public List<SamsungProtocolSessionCheck> Checks { get; } = new();
    public SamsungProtocolDriverReadiness DriverReadiness { get; set; } = SamsungProtocolDriverReadiness.NotReady;
    public SamsungProtocolTimeoutProfile TimeoutProfile { get; set; } = new();
}

internal sealed class SamsungWritePipelineDryRunService
{
    /// <summary>
    /// The exit code is 0 on a full pass, 2 when validation or plan building fails, and 40 when
    /// preflight blocks; connection and handshake failures take their code from
    /// SamsungOdinErrorMapper.
    /// </summary>
    public int Execute(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("session", "protocol session preflight started");
        var validator = new SamsungFirmwareInputValidator();
        var validation = validator.Validate(options);
        foreach (var message in validation.Messages)
        {
            // Every validation message is logged, as info when validation passed and as a warning
            // otherwise.
            EngineJsonLineWriter.WriteLog(validation.Success ? "info" : "warning", message);
        }

        if (!validation.Success)
        {
            EngineJsonLineWriter.WriteResult(false, SamsungOdinErrorMapper.MapValidationCode(validation.Code), validation.Message);
            return 2;
        }

        // A single service instance runs the connect call and then the handshake call, in that
        // order.
        var handshakeService = new SamsungOdinReadOnlyHandshakeService();
        var connection = handshakeService.ConnectReadOnly(options);
        // A null Device counts as failure, because the device JSON line below dereferences it.
        if (!connection.Success || connection.Device is null)
        {
            EngineJsonLineWriter.WriteResult(false, SamsungOdinErrorMapper.ToCode(connection.ErrorCode), connection.Message);
            return SamsungOdinErrorMapper.ToExitCode(connection.ErrorCode);
        }

        EngineJsonLineWriter.WriteObject(new
        {
            stage = "device",
            name = connection.Device.DisplayName,
            path = connection.Device.DevicePath,
            comPort = connection.Device.ComPort,
            vid = connection.Device.Vid,
            pid = connection.Device.Pid,
            download = connection.Device.IsDownloadMode,
            detectedAt = connection.Device.DetectedAt
        });

        var handshake = handshakeService.HandshakeReadOnly(options);
        if (!handshake.HandshakeOk)
        {
            EngineJsonLineWriter.WriteResult(false, SamsungOdinErrorMapper.ToCode(handshake.ErrorCode), handshake.Message);
            return SamsungOdinErrorMapper.ToExitCode(handshake.ErrorCode);
        }

        // Validation has already passed by this point, so the files-ready check in BuildPreflight
        // cannot block here.
        var preflight = BuildPreflight(connection.Device, validation);
        foreach (var check in preflight.Checks)
        {
            EngineJsonLineWriter.WriteObject(new
            {
                stage = "check",
                name = check.Name,
                status = check.Status,
                message = check.Message,
                blocking = check.IsBlocking
            });
        }

        EngineJsonLineWriter.WriteObject(new
        {
            stage = "driver",
            status = preflight.DriverReadiness.ToString(),
            message = BuildDriverMessage(preflight.DriverReadiness)
        });
        EngineJsonLineWriter.WriteObject(new
        {
            stage = "timeout",
            profile = preflight.TimeoutProfile.Name,
            detectSeconds = preflight.TimeoutProfile.DetectTimeoutSeconds,
            handshakeSeconds = preflight.TimeoutProfile.HandshakeTimeoutSeconds,
            stageSeconds = preflight.TimeoutProfile.StageTimeoutSeconds
        });

        // Only three checks can block: Download Mode not detected, VID/PID not confirmed, or
        // driver NotReady.
        if (!preflight.Success)
        {
            EngineJsonLineWriter.WriteResult(false, "SESSION_NOT_READY", "Protocol session preflight blocked.");
            return 40;
        }

        SamsungOdinTransferPlan transferPlan;
        try
        {
            // Any exception from building the plan is reported as ARCHIVE_READ_FAILED with exit
            // code 2.
            transferPlan = new SamsungOdinTransferPlanBuilder().Build(options);
        }
        catch (Exception ex)
        {
            EngineJsonLineWriter.WriteResult(false, "ARCHIVE_READ_FAILED", "Transfer plan could not be created: " + ex.Message);
            return 2;
        }

        EngineJsonLineWriter.WriteStage("SESSION_START", "protocol session dry-run prepared");
        EngineJsonLineWriter.WriteStage("HANDSHAKE", "handshake stage mapped");
        // OrderBy is a stable sort, so items with equal StageOrder keep the order they have in the
        // plan.
        foreach (var item in transferPlan.Items.OrderBy(static item => item.StageOrder))
        {
            EngineJsonLineWriter.WriteObject(new
            {
                stage = "transfer-plan-item",
                slot = item.Slot,
                filePath = item.FilePath,
                fileSize = item.FileSize,
                archiveEntryCount = item.ArchiveEntries.Count,
                archiveEntries = item.ArchiveEntries.Take(64).ToArray(),
                estimatedTransferBytes = item.EstimatedTransferBytes,
                stageOrder = item.StageOrder,
                isRisky = item.IsRisky,
                isWritableInCurrentBuild = item.IsWritableInCurrentBuild
            });
            // Removes "HOME_" from the slot name, so "HOME_CSC" yields PREPARE_CSC and WRITE_CSC,
            // while "BL" yields PREPARE_BL.
            EngineJsonLineWriter.WriteStage("PREPARE_" + item.Slot.Replace("HOME_", string.Empty), item.Slot + " write dry-run prepare planned");
            EngineJsonLineWriter.WriteStage("WRITE_" + item.Slot.Replace("HOME_", string.Empty), item.Slot + " write dry-run planned");
        }

        EngineJsonLineWriter.WriteObject(new
        {
            stage = "transfer-plan",
            isSafe = true,
            estimatedTransferBytes = transferPlan.EstimatedTransferBytes,
            writableInCurrentBuild = transferPlan.IsWritableInCurrentBuild,
            engineWriteEnabled = EngineWriteLock.EnableSamsungRealWrite,
            dryRunOnly = true
        });
        EngineJsonLineWriter.WriteStage("FINISH", "write pipeline dry-run finished");
        EngineJsonLineWriter.WriteStage("PASS", "write pipeline dry-run passed");
        EngineJsonLineWriter.WriteLog("info", "Write pipeline dry-run only; no USB write, file transfer or partition transfer was performed.");
        EngineJsonLineWriter.WriteResult(true, "WRITE_PIPELINE_DRY_RUN_OK", "write pipeline dry-run completed; no data written");
        return 0;
    }

    private static SamsungProtocolSessionPreflightResult BuildPreflight(SamsungOdinDeviceInfo device, EngineValidationResult validation)
    {
        var result = new SamsungProtocolSessionPreflightResult
        {
            DriverReadiness = DetermineDriverReadiness(device)
        };

        // Checks given a literal true condition always end up as OK with their pass message; only
        // the device, VID/PID, files and driver checks depend on input.
        AddCheck(result, device.IsDownloadMode, "Device detected", "Download Mode device detected.", "Download Mode device was not detected.");
        AddCheck(result, true, "Single device selected", "Single Download Mode device selected.", "Multiple devices are not allowed.");
        AddCheck(result, IsSamsungVidPid(device), "VID/PID valid", "Samsung VID/PID accepted.", "Samsung VID/PID could not be confirmed.");
        AddCheck(result, validation.Success, "BL/AP/CP/HOME_CSC files ready", "BL/AP/CP/HOME_CSC files are readable.", validation.Message);
        AddCheck(result, result.DriverReadiness != SamsungProtocolDriverReadiness.NotReady, "Driver readiness", BuildDriverMessage(result.DriverReadiness), "Driver is not ready.");
        AddCheck(result, true, "Protocol timeout profile selected", "read-only-preflight timeout profile selected.", "Timeout profile missing.");
        AddCheck(result, true, "Engine write mode recorded", EngineWriteLock.EnableSamsungRealWrite ? "Internal lab write-enabled artifact detected; dry-run still writes no data." : "EngineWriteEnabled=false; write is locked.", "Engine write mode could not be recorded.");
        AddCheck(result, true, "Write pipeline dry-run only", "Write pipeline is dry-run only; no data written.", "Write pipeline dry-run flag missing.");
        return result;
    }

    /// <summary>
    /// The order of the tests matters. Download Mode with a matching VID/PID but a blank DevicePath
    /// gives Candidate, not Ready. Download Mode without a VID/PID match gives Warning. A VID/PID
    /// match outside Download Mode gives Candidate.
    /// </summary>
    private static SamsungProtocolDriverReadiness DetermineDriverReadiness(SamsungOdinDeviceInfo device)
    {
        if (device.IsDownloadMode && IsSamsungVidPid(device) && !string.IsNullOrWhiteSpace(device.DevicePath))
        {
            return SamsungProtocolDriverReadiness.Ready;
        }

        if (IsSamsungVidPid(device))
        {
            return SamsungProtocolDriverReadiness.Candidate;
        }

        if (device.IsDownloadMode)
        {
            return SamsungProtocolDriverReadiness.Warning;
        }

        return SamsungProtocolDriverReadiness.NotReady;
    }

    private static bool IsSamsungVidPid(SamsungOdinDeviceInfo device)
    {
        // Contains matches the vendor text anywhere in Vid and in any letter case. The PID is
        // checked only for being non-blank, not for its value.
        return device.Vid.Contains("VID_04E8", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(device.Pid);
    }

    private static string BuildDriverMessage(SamsungProtocolDriverReadiness readiness)
    {
        // The default arm covers NotReady and any value outside the enum.
        return readiness switch
        {
            SamsungProtocolDriverReadiness.Ready => "Samsung Download Mode VID/PID present; COM port is optional for this read-only preflight.",
            SamsungProtocolDriverReadiness.Candidate => "Samsung VID/PID present; driver is a candidate.",
            SamsungProtocolDriverReadiness.Warning => "Download Mode candidate present but Samsung VID/PID was not fully confirmed.",
            _ => "Driver is not ready."
        };
    }

    /// <summary>
    /// IsBlocking is always the inverse of condition, and the condition also selects the status and
    /// which of the two messages is stored.
    /// </summary>
    private static void AddCheck(SamsungProtocolSessionPreflightResult result, bool condition, string name, string pass, string fail)
    {
        result.Checks.Add(new SamsungProtocolSessionCheck
        {
            Name = name,
            Status = condition ? "OK" : "BLOCKED",
            Message = condition ? pass : fail,
            IsBlocking = !condition
        });
    }
}
