/*
 * Drives the engine's flash commands and reports progress as JSON lines. ExecuteFlashLockedPreview
 * logs the write-lock state and validation messages, prints the transfer plan when validation
 * passes, and then reports the lock result. ExecuteLabFlash builds the plan, checks the write
 * lock, runs the read-only handshake and hands a write request to the write core. Both use
 * BuildTransferPlanForPreview, which prints the plan, or writes its own failure result and returns
 * null.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinProtocolWriter
{
    public int ExecuteFlashLockedPreview(EngineCommandLineOptions options)
    {
        EngineJsonLineWriter.WriteStage("write-lock", "engine write lock active");
        EngineJsonLineWriter.WriteObject(new
        {
            type = "write-lock",
            enableSamsungRealWrite = EngineWriteLock.EnableSamsungRealWrite,
            internalLabBuild = EngineWriteLock.IsInternalLabBuild,
            publicBuild = EngineWriteLock.IsPublicBuild,
            realWriteRequested = EngineWriteLock.RealWriteRequested(options),
            realWriteAllowed = EngineWriteLock.RealWriteAllowed(options),
            writeMode = EngineWriteLock.WriteMode,
            reason = EngineWriteLock.BuildLockReason(options)
        });
        // Messages are logged as info when validation passed and as warnings otherwise. A failed
        // validation skips the plan but still ends with the lock result.
        var validation = new SamsungFirmwareInputValidator().Validate(options);
        foreach (var message in validation.Messages)
        {
            EngineJsonLineWriter.WriteLog(validation.Success ? "info" : "warning", message);
        }

        if (validation.Success)
        {
            var transferPlan = BuildTransferPlanForPreview(options);
            // The plan builder has already written an ARCHIVE_READ_FAILED result, so returning
            // here avoids a second result line.
            if (transferPlan is null)
            {
                return 20;
            }
        }

        EngineJsonLineWriter.WriteResult(false, EngineWriteLock.BuildLockCode(options), EngineWriteLock.BuildLockMessage(options));
        // Every path in this method returns 20, whether or not a plan was built.
        return 20;
    }

    public int ExecuteLabFlash(EngineCommandLineOptions options, SamsungDetectedDownloadModeDevice? device)
    {
        // The plan comes first, so input problems exit with 2 before the write lock or any device
        // is checked.
        var transferPlan = BuildTransferPlanForPreview(options);
        if (transferPlan is null)
        {
            return 2;
        }

        // The lock check precedes the handshake, so a locked build returns 20 without running
        // device detection.
        if (!EngineWriteLock.RealWriteAllowed(options))
        {
            EngineJsonLineWriter.WriteResult(false, EngineWriteLock.BuildLockCode(options), EngineWriteLock.BuildLockMessage(options));
            return 20;
        }

        EngineJsonLineWriter.WriteStage("handshake", "Download Mode handshake hazirlaniyor");
        // The handshake service only detects and selects a device. Its error value supplies both
        // the reported code and the exit code through SamsungOdinErrorMapper.
        var handshake = new SamsungOdinReadOnlyHandshakeService().HandshakeReadOnly(options);
        if (!handshake.HandshakeOk || handshake.Device == null)
        {
            var code = SamsungOdinErrorMapper.ToCode(handshake.ErrorCode);
            EngineJsonLineWriter.WriteResult(false, code, handshake.Message);
            return SamsungOdinErrorMapper.ToExitCode(handshake.ErrorCode);
        }

        var request = new SamsungOdinWriteRequest
        {
            Options = options,
            Device = handshake.Device,
            TransferPlan = transferPlan,
            IsRealWriteRequested = true
        };

        var result = new SamsungOdinWriteCore().Execute(request, CancellationToken.None);
        if (result.Success)
        {
            EngineJsonLineWriter.WriteResult(true, result.Code, result.Message);
        }
        else
        {
            EngineJsonLineWriter.WriteResult(false, result.Code, result.Message);
        }

        // Success gives 0; otherwise the write core's string code is mapped to an exit code.
        return result.Success ? 0 : MapWriteResultExitCode(result.Code);
    }

    /// <summary>
    /// Shared codes get the same numbers as SamsungOdinErrorMapper.ToExitCode, and this adds 60 for
    /// USER_ABORT and 20 for the lock codes. Codes that are not listed here, such as
    /// MULTIPLE_DEVICES_FOUND, give 99.
    /// </summary>
    private static int MapWriteResultExitCode(string code)
    {
        return code switch
        {
            "USER_ABORT" => 60,
            "DEVICE_NOT_FOUND" => 30,
            "HANDSHAKE_FAILED" => 40,
            "SESSION_NOT_READY" => 40,
            "FILE_NOT_READY" => 2,
            "ARCHIVE_READ_FAILED" => 2,
            "TRANSFER_NOT_ALLOWED" => 20,
            "PROTOCOL_TIMEOUT" => 40,
            "USB_DISCONNECTED" => 50,
            "DEVICE_REJECTED" => 50,
            "WRITE_FAILED" => 50,
            "WRITE_DISABLED" => 20,
            "WRITE_LOCKED_PUBLIC_BUILD" => 20,
            "FLASH_DISABLED_IN_PREVIEW" => 20,
            _ => 99
        };
    }

    private static SamsungOdinTransferPlan? BuildTransferPlanForPreview(EngineCommandLineOptions options)
    {
        try
        {
            var plan = new SamsungOdinTransferPlanBuilder().Build(options);
            var writeAllowed = EngineWriteLock.RealWriteAllowed(options);
            // Items are printed in StageOrder. Only the first 64 archive entries of each item are
            // listed, while entryCount gives the full count.
            foreach (var item in plan.Items.OrderBy(item => item.StageOrder))
            {
                EngineJsonLineWriter.WriteObject(new
                {
                    type = "transfer-plan-item",
                    slot = item.Slot,
                    file = item.FilePath,
                    size = item.FileSize,
                    entryCount = item.ArchiveEntries.Count,
                    entries = item.ArchiveEntries.Take(64).ToArray(),
                    estimatedBytes = item.EstimatedTransferBytes,
                    order = item.StageOrder,
                    risky = item.IsRisky,
                    writable = item.IsWritableInCurrentBuild
                });
            }

            EngineJsonLineWriter.WriteObject(new
            {
                type = "transfer-plan",
                valid = true,
                estimatedBytes = plan.EstimatedTransferBytes,
                writable = plan.IsWritableInCurrentBuild,
                writeEnabled = EngineWriteLock.EnableSamsungRealWrite,
                realWriteBlocked = !writeAllowed
            });
            // When writing is blocked, FINISH and FAIL stage events and an info log tell readers
            // of the stream that the plan ended without any transfer.
            if (!writeAllowed)
            {
                EngineJsonLineWriter.WriteStage("FINISH", "finish stage mapped");
                EngineJsonLineWriter.WriteStage("FAIL", "write lock prevents real transfer");
                EngineJsonLineWriter.WriteLog("info", "TransferPlanCreated=true; EngineWriteEnabled=false; NoDataWritten=true.");
            }

            return plan;
        }
        catch (Exception ex)
        {
            EngineJsonLineWriter.WriteResult(false, "ARCHIVE_READ_FAILED", $"Transfer plan could not be created: {ex.Message}");
            return null;
        }
    }
}
