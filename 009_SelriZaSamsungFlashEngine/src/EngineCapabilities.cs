/*
 * Describes the engine's features and write state as a JSON object. Each property has its JSON
 * name fixed by JsonPropertyName. The feature flags are constant defaults. The build and write
 * fields are copied from EngineWriteLock when an instance is created, so they follow that class's
 * build-time flags. Create just returns a default instance.
 */
using System.Text.Json.Serialization;

namespace SelriZa.SamsungFlashEngine;

internal sealed class EngineCapabilities
{
    /// <summary>
    /// An explicit JsonPropertyName takes precedence over the CamelCase naming policy used by
    /// EngineJsonLineWriter, so these names stay fixed.
    /// </summary>
    [JsonPropertyName("engine")]
    public string Engine { get; init; } = "EVVARA Samsung Flash Engine";

    [JsonPropertyName("version")]
    public string Version { get; init; } = "0.1.0-preview";

    [JsonPropertyName("supportsCommandLineAutomation")]
    public bool SupportsCommandLineAutomation { get; init; } = true;

    [JsonPropertyName("supportsBl")]
    public bool SupportsBl { get; init; } = true;

    [JsonPropertyName("supportsAp")]
    public bool SupportsAp { get; init; } = true;

    [JsonPropertyName("supportsCp")]
    public bool SupportsCp { get; init; } = true;

    [JsonPropertyName("supportsHomeCsc")]
    public bool SupportsHomeCsc { get; init; } = true;

    [JsonPropertyName("supportsNormalCsc")]
    public bool SupportsNormalCsc { get; init; } = true;

    [JsonPropertyName("supportsUserData")]
    public bool SupportsUserData { get; init; } = true;

    [JsonPropertyName("supportsPit")]
    public bool SupportsPit { get; init; } = true;

    [JsonPropertyName("supportsRePartition")]
    public bool SupportsRePartition { get; init; } = true;

    [JsonPropertyName("supportsNandErase")]
    public bool SupportsNandErase { get; init; } = true;

    /// <summary>
    /// Has no initializer and so reports false, which matches --root being a blocked argument in
    /// the parser.
    /// </summary>
    [JsonPropertyName("supportsRoot")]
    public bool SupportsRoot { get; init; }

    [JsonPropertyName("buildMode")]
    public string BuildMode { get; init; } = EngineWriteLock.BuildMode;

    [JsonPropertyName("engineWriteEnabled")]
    public bool EngineWriteEnabled { get; init; } = EngineWriteLock.EnableSamsungRealWrite;

    [JsonPropertyName("isInternalLabBuild")]
    public bool IsInternalLabBuild { get; init; } = EngineWriteLock.IsInternalLabBuild;

    [JsonPropertyName("isPublicBuild")]
    public bool IsPublicBuild { get; init; } = EngineWriteLock.IsPublicBuild;

    [JsonPropertyName("supportsRealWrite")]
    public bool SupportsRealWrite { get; init; } = EngineWriteLock.SupportsRealWrite;

    [JsonPropertyName("writeMode")]
    public string WriteMode { get; init; } = EngineWriteLock.WriteMode;

    /// <summary>
    /// Evaluated with a fresh options object, whose EnableRealWriteLab is false. The reason
    /// therefore describes the state with no lab argument given, not what the current command line
    /// asked for.
    /// </summary>
    [JsonPropertyName("writeLockReason")]
    public string WriteLockReason { get; init; } = EngineWriteLock.BuildLockReason(new EngineCommandLineOptions());

    [JsonPropertyName("requiresLabWriteFlag")]
    public bool RequiresLabWriteFlag { get; init; } = true;

    /// <summary>
    /// Unlike the EngineWriteLock-derived fields above, this defaults to false. A caller must set
    /// it through init for it to report true.
    /// </summary>
    [JsonPropertyName("realWriteAllowed")]
    public bool RealWriteAllowed { get; init; }

    /// <summary>
    /// Carries the same value as WriteMode under a second JSON name.
    /// </summary>
    [JsonPropertyName("mode")]
    public string Mode { get; init; } = EngineWriteLock.WriteMode;

    public static EngineCapabilities Create()
        => new();
}
