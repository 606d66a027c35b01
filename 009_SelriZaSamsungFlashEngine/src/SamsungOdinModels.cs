/*
 * Plain data classes for connection outcomes, detected device details and serial probe results.
 * The probe result is init-only and filled once by the probe service, while the other classes have
 * settable properties. Timestamps default to the UTC time of creation.
 */
using System.Text.Json.Serialization;

namespace SelriZa.SamsungFlashEngine;

internal sealed class SamsungOdinConnectionResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public SamsungOdinDeviceInfo? Device { get; set; }
    public SamsungOdinProtocolError ErrorCode { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}

internal sealed class SamsungOdinDeviceInfo
{
    public string DevicePath { get; set; } = string.Empty;
    public string ComPort { get; set; } = string.Empty;
    public string Vid { get; set; } = string.Empty;
    public string Pid { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsDownloadMode { get; set; }
    /// <summary>
    /// Defaults to "unknown" until something sets a detected version.
    /// </summary>
    public string ProtocolVersion { get; set; } = "unknown";
    public DateTime DetectedAt { get; set; } = DateTime.UtcNow;
}

internal sealed class SamsungOdinComProbeResult
{
    public bool Success { get; init; }
    public bool Opened { get; init; }
    public int BytesRead { get; init; }
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string PortName { get; init; } = string.Empty;
    public string RawHex { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
    /// <summary>
    /// Every result the probe service builds sets both times explicitly, replacing these defaults.
    /// </summary>
    public DateTime StartedAt { get; init; } = DateTime.UtcNow;
    public DateTime FinishedAt { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// The probe service's initializers never set this, so every probe result reports true.
    /// </summary>
    public bool NoDataWritten { get; init; } = true;
}
