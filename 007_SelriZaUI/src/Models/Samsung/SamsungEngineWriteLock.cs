namespace SelriZa.UI.Models.Samsung;

/// <summary>
/// The build-time write lock, mirroring the flash engine's own lock: only an internal lab build
/// (compiled with EVVARA_INTERNAL_LAB_WRITE) may write to a phone. A public build never does,
/// whatever is chosen at run time.
/// </summary>
public sealed class SamsungEngineWriteLock
{
#if EVVARA_INTERNAL_LAB_WRITE
    public static bool IsInternalLabBuild => true;
#else
    public static bool IsInternalLabBuild => false;
#endif

    public static bool IsPublicBuild => !IsInternalLabBuild;

    /// <summary>The engine's write phase is open only in an internal lab build.</summary>
    public static bool EngineWriteEnabled => IsInternalLabBuild;

    public static bool RealWriteAllowed => EngineWriteEnabled;

    /// <summary>The lock as recorded in an operation log.</summary>
    public string BuildKind => IsPublicBuild ? "Public" : "InternalLab";

    public bool RealWriteAllowedInBuild => RealWriteAllowed;
}
