namespace SelriZa.Device.Interfaces;

/// <summary>
/// ADB komutlarını çalıştıran güvenli servis sözleşmesi.
/// </summary>
public interface IAdbCommandService
{
    /// <summary>
    /// Returns ids of adb devices in "device" state only, skipping others.
    /// </summary>
    List<string> GetConnectedDeviceIds();

    string ExecuteShellCommand(string deviceId, string command);

    string ExecuteAdbCommand(string command);
}
