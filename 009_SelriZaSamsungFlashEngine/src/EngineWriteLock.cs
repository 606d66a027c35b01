namespace SelriZa.SamsungFlashEngine;

internal static class EngineWriteLock
{
#if EVVARA_INTERNAL_LAB_WRITE
    public static readonly bool IsInternalLabBuild = true;
#else
    public static readonly bool IsInternalLabBuild = false;
#endif

    public static readonly bool EnableSamsungRealWrite = true;

    public const string DisabledCode = "FLASH_DISABLED_IN_PREVIEW";
    public const string DisabledMessage = "Bu engine fazinda gercek flash kapalidir.";
    public const string PublicBuildLockCode = "WRITE_LOCKED_PUBLIC_BUILD";
    public const string PublicBuildLockMessage = "Public guvenli build icinde gercek write kapali. Lab argumani tek basina write acmaz.";

    public static bool IsPublicBuild => !IsInternalLabBuild;
    public static bool SupportsRealWrite => IsInternalLabBuild;
    public static string BuildMode => IsInternalLabBuild ? "internal-lab" : "public";
    public static string WriteMode => !IsInternalLabBuild
        ? "disabled-public"
        : EnableSamsungRealWrite
            ? "internal-lab-write-armed"
            : "internal-lab-locked";

    public static bool CanWrite(EngineCommandLineOptions options)
        => RealWriteAllowed(options);

    public static bool RealWriteRequested(EngineCommandLineOptions options)
        => options.EnableRealWriteLab;

    public static bool RealWriteAllowed(EngineCommandLineOptions options)
        => IsInternalLabBuild && EnableSamsungRealWrite && options.EnableRealWriteLab;

    public static string BuildLockCode(EngineCommandLineOptions options)
        => options.EnableRealWriteLab && IsPublicBuild
            ? PublicBuildLockCode
            : DisabledCode;

    public static string BuildLockMessage(EngineCommandLineOptions options)
        => options.EnableRealWriteLab && IsPublicBuild
            ? PublicBuildLockMessage
            : DisabledMessage;

    public static string BuildLockReason(EngineCommandLineOptions options)
    {
        if (!EnableSamsungRealWrite)
        {
            return "Internal lab build flag write icin kapali.";
        }

        if (options.EnableRealWriteLab && IsPublicBuild)
        {
            return PublicBuildLockMessage;
        }

        return options.EnableRealWriteLab
            ? "Write allowed."
            : "Lab argumani verilmedi.";
    }
}
