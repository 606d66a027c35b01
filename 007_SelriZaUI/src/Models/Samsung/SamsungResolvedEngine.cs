/*
 * Describes the flash engine found for the current setup: where it is, what it reports it can do,
 * and which write and transport mode applies. Until assigned it reads as not found and locked:
 * IsFound false, Source "NotConfigured", a fixed Message, BuildMode "public", WriteMode
 * "disabled-public", NativeTransportDecision "NO-GO" and every Supports flag false.
 */
namespace SelriZa.UI.Models.Samsung;

public class SamsungResolvedEngine
{
    public bool IsFound { get; set; }
    public string EnginePath { get; set; } = string.Empty;
    public string EngineName { get; set; } = string.Empty;
    public string EngineVersion { get; set; } = string.Empty;
    public string Source { get; set; } = "NotConfigured";
    public string Message { get; set; } = "EVVARA Samsung Flash Engine hazir degil.";
    public string CapabilitiesJson { get; set; } = string.Empty;
    public bool IsCliSupported { get; set; }
    public bool IsGuiOnly { get; set; }
    public bool SupportsNormalCsc { get; set; }
    public bool SupportsUserData { get; set; }
    public bool SupportsPit { get; set; }
    public bool SupportsRePartition { get; set; }
    public bool SupportsNandErase { get; set; }

    public string PackageType { get; set; } = "Unknown";

    public string PackageIntegrityStatus { get; set; } = "Unknown";

    public string BuildMode { get; set; } = "public";

    public bool IsPublicBuild { get; set; } = true;

    public bool PublicSafetyCheckPassed { get; set; }

    public bool InternalEngineDetectedInPublicPackage { get; set; }

    public string WriteMode { get; set; } = "disabled-public";

    public string WriteLockReason { get; set; } = "Public guvenli mod. Gercek write kapali.";

    public bool EngineWriteEnabled { get; set; }

    public bool IsInternalLabBuild { get; set; }

    /// <summary>
    /// SupportsRealWrite, RealWriteAllowed, EngineWriteEnabled and RequiresLabWriteFlag are four
    /// independent flags; none is derived from another here.
    /// </summary>
    public bool SupportsRealWrite { get; set; }

    public bool RealWriteAllowed { get; set; }

    public bool RequiresLabWriteFlag { get; set; }

    public string EngineProviderType { get; set; } = "Hybrid CLI";

    /// <summary>
    /// TransportMode and EngineProviderType both default to "Hybrid CLI" but are set separately.
    /// </summary>
    public string TransportMode { get; set; } = "Hybrid CLI";

    public string NativeTransportDecision { get; set; } = "NO-GO";

    public string LowLevelWriteProvider { get; set; } = "NotConfigured";

    public string SelectedWriteProvider { get; set; } = "Hybrid CLI";

    public string HybridCliContractStatus { get; set; } = "NotConfigured";
}
