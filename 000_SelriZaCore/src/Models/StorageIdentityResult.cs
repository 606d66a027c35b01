using SelriZa.Core.Enums;

namespace SelriZa.Core.Models;

/// <summary>
/// Depolama çipi (eMMC/UFS/NVMe) kimlik, ömür ve yazma koruması okuması.
/// ReadStatus starts as Success; probes lower it to PartialSuccess or PermissionDenied.
/// </summary>
public class StorageIdentityResult
{
    public string DeviceId { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
    public Dictionary<string, string> RawOutputs { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, StorageIdentityReadStatus> ProbeStatuses { get; } = new(StringComparer.OrdinalIgnoreCase);
    public StorageIdentityReadStatus ReadStatus { get; set; } = StorageIdentityReadStatus.Success;
    public StorageIdentityRiskLevel RiskLevel { get; set; } = StorageIdentityRiskLevel.Unknown;
    public string RiskMessage { get; set; } = string.Empty;
    public StorageIdentityType StorageType { get; set; } = StorageIdentityType.Unknown;

    /// <summary>CID register as 32 hex digits.</summary>
    public string Cid { get; set; } = string.Empty;
    public UInt128? CidRaw { get; set; }

    /// <summary>EXT_CSD register as 1024 hex digits (512 bytes).</summary>
    public string ExtCsd { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string Serial { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string ProductRevision { get; set; } = string.Empty;
    public string ManufacturingDate { get; set; } = string.Empty;
    public string ManufacturerId { get; set; } = string.Empty;
    public string LifeTimeA { get; set; } = string.Empty;
    public string LifeTimeB { get; set; } = string.Empty;
    public string PreEolInfo { get; set; } = string.Empty;
    public bool? SupportVendorReservedHealthReport { get; set; }
    public string DeviceVersion { get; set; } = string.Empty;
    public bool? IsWriteProtected { get; set; }
    public bool? IsReadOnly { get; set; }
    public string ReservedAreaStatus { get; set; } = string.Empty;
    public bool MmcTextEvidenceCaptured { get; set; }

    public string FirmwareVersion { get; set; } = string.Empty;
    /// <summary>The chip's own wear report (life-time estimates A/B and pre-EOL), empty when it gave none.</summary>
    public string HealthStatus => string.IsNullOrWhiteSpace(LifeTimeA + LifeTimeB + PreEolInfo)
        ? string.Empty
        : $"Life A {Or(LifeTimeA)} / B {Or(LifeTimeB)} · Pre-EOL {Or(PreEolInfo)}";

    private static string Or(string value) => string.IsNullOrWhiteSpace(value) ? "-" : value;
    public string Source { get; set; } = string.Empty;

    public string ErrorMessage => Error;
    public string Revision => ProductRevision;
    public IEnumerable<string> ProbeLog => ProbeStatuses.Select(x => $"{x.Key}: {x.Value}");
    public string RawEvidence => string.Join(Environment.NewLine + Environment.NewLine, RawOutputs.Select(x => $"[{x.Key}]{Environment.NewLine}{x.Value}"));
}
