namespace SelriZa.Device.Services;

/// <summary>
/// adb.exe beside the application or in Tools\Fastboot, else "adb" from PATH.
/// </summary>
public static class AdbPathResolver
{
    public static string Resolve() => AdbCommandService.ResolveAdbPath();
}
