using System.Diagnostics;
using Microsoft.Win32;
using SelriZa.Core.Models;

namespace SelriZa.Apple.Services;

/// <summary>
/// Media is not written to an iPhone directly: the restore hands the backup folder to Apple's
/// "Apple Devices" app for Windows, or opens its Microsoft Store page when it is missing.
/// </summary>
public class AppleMediaRestoreService
{
    private const string StoreLink = "ms-windows-store://pdp/?productid=9NP83LWLPZ9K";
    private const string PackagePrefix = "AppleInc.AppleDevices";
    private const string PackagesKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

    private readonly Action<string> _log;

    public AppleMediaRestoreService(Action<string> log)
    {
        _log = log;
    }

    /// <summary>Returns the hand-off message it logged: what the user is asked to do next.</summary>
    public string RestoreMedia(DeviceInfo device, string sourceFolder)
    {
        var folder = Path.GetFullPath(sourceFolder);
        if (!IsAppleDevicesInstalled())
        {
            const string missing = "Apple Devices kurulu degil. Microsoft Store sayfasi aciliyor.";
            _log(missing);
            if (!TryOpenStore(out var storeError))
                _log("Store sayfasi acilamadi: " + storeError + " Baglanti: " + StoreLink);
            return missing;
        }

        var handOff = $"{device.DeviceName}: Apple Devices > Fotograflar bolumunde su klasoru secip esitleyin: {folder}";
        _log(handOff);
        if (!TryStart("explorer.exe", folder, out var error))
            _log("Klasor acilamadi: " + error);
        return handOff;
    }

    /// <summary>True when the Apple Devices package is registered for the current Windows user.</summary>
    public static bool IsAppleDevicesInstalled()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        using var packages = Registry.CurrentUser.OpenSubKey(PackagesKey);
        return packages?.GetSubKeyNames().Any(name => name.StartsWith(PackagePrefix, StringComparison.OrdinalIgnoreCase)) == true;
    }

    public static bool TryOpenStore(out string error) => TryStart(StoreLink, string.Empty, out error);

    private static bool TryStart(string target, string arguments, out string error)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(target, arguments) { UseShellExecute = true });
            error = string.Empty;
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            error = ex.Message;
            return false;
        }
    }
}
