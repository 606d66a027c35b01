/*
 * Plain data holders for the Odin write path. The request bundles the device, the transfer plan
 * and the command-line options. The result is the value SamsungOdinWriteCore.Execute returns on
 * every exit. The session record stamps its own id, creation time and write-flag value when it is
 * constructed.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinWriteRequest
{
    public SamsungOdinDeviceInfo? Device { get; init; }

    public SamsungOdinTransferPlan? TransferPlan { get; init; }

    public EngineCommandLineOptions Options { get; init; } = new();

    public bool IsRealWriteRequested { get; init; }
}

internal sealed class SamsungOdinWriteResult
{
    public bool Success { get; init; }

    public string Code { get; init; } = string.Empty;

    public string Message { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a result built without setting it claims nothing was written.
    /// </summary>
    public bool NoDataWritten { get; init; } = true;

    public SamsungOdinTransferPlan? TransferPlan { get; init; }
}

internal sealed class SamsungOdinWriteSession
{
    /// <summary>
    /// These initializers run once per instance, so each session gets a fresh id. CreatedAt is
    /// local time, and EngineWriteEnabled is the flag value at construction.
    /// </summary>
    public string SessionId { get; init; } = Guid.NewGuid().ToString("N");

    public SamsungOdinDeviceInfo? Device { get; init; }

    public SamsungOdinTransferPlan? TransferPlan { get; init; }

    public DateTime CreatedAt { get; init; } = DateTime.Now;

    public bool EngineWriteEnabled { get; init; } = EngineWriteLock.EnableSamsungRealWrite;
}
