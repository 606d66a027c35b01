namespace SelriZa.Core.Models;

/// <summary>
/// Everything AdbReadInfoService reads from an Android phone, as display text; "-" marks a value that could not be read.
/// </summary>
public class DeviceReadInfo
{
    public string Brand { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public string DeviceCodeName { get; set; } = string.Empty;
    public string ProductName { get; set; } = string.Empty;
    public string AndroidVersion { get; set; } = string.Empty;
    public string SdkVersion { get; set; } = string.Empty;
    public string BuildId { get; set; } = string.Empty;
    public string BuildFingerprint { get; set; } = string.Empty;
    public string BuildType { get; set; } = string.Empty;
    public string BuildTags { get; set; } = string.Empty;
    public string SoftwareVersion { get; set; } = string.Empty;
    public string SecurityPatch { get; set; } = string.Empty;
    public string TimeZone { get; set; } = string.Empty;
    public string Cpu { get; set; } = string.Empty;
    public string SupportedAbis { get; set; } = string.Empty;
    public string SocManufacturer { get; set; } = string.Empty;
    public string SocModel { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Board { get; set; } = string.Empty;
    public string HardwareInfo { get; set; } = string.Empty;
    public string HardwareVersionInfo { get; set; } = string.Empty;
    public string KernelVersion { get; set; } = string.Empty;
    public string BootloaderVersion { get; set; } = string.Empty;
    public string BasebandVersion { get; set; } = string.Empty;
    public string SerialNumber { get; set; } = string.Empty;
    public string AndroidId { get; set; } = string.Empty;
    public string OperatorName { get; set; } = string.Empty;
    public string NetworkType { get; set; } = string.Empty;
    public string SimState { get; set; } = string.Empty;
    public string SelinuxState { get; set; } = string.Empty;
    public string DebuggableState { get; set; } = string.Empty;
    public string VerifiedBootState { get; set; } = string.Empty;
    public string BootloaderLocked { get; set; } = string.Empty;
    public string DeviceState { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string BuildDateUtc { get; set; } = string.Empty;
    public string RootAccess { get; set; } = string.Empty;
    public string CryptoState { get; set; } = string.Empty;
    public string CpuModel { get; set; } = string.Empty;
    public string CpuCores { get; set; } = string.Empty;
    public string CpuMaxFrequency { get; set; } = string.Empty;
    public string BatteryLevel { get; set; } = string.Empty;
    public string BatteryStatus { get; set; } = string.Empty;
    public string BatteryHealth { get; set; } = string.Empty;
    public string BatteryTemperature { get; set; } = string.Empty;
    public string BatteryVoltage { get; set; } = string.Empty;
    public string BatteryTechnology { get; set; } = string.Empty;
    public string TotalRam { get; set; } = string.Empty;
    public string AvailableRam { get; set; } = string.Empty;
    public string TotalStorage { get; set; } = string.Empty;
    public string AvailableStorage { get; set; } = string.Empty;
    public string StorageType { get; set; } = string.Empty;
    public string StorageModel { get; set; } = string.Empty;
    public string StorageVendor { get; set; } = string.Empty;
    public string StorageSerial { get; set; } = string.Empty;
    public string StorageCid { get; set; } = string.Empty;
    public string StorageBus { get; set; } = string.Empty;
    public string StorageAccessNote { get; set; } = string.Empty;
    public string ScreenResolution { get; set; } = string.Empty;
    public string ScreenDensity { get; set; } = string.Empty;
    public string ScreenRefreshRate { get; set; } = string.Empty;
    public string Imei1 { get; set; } = string.Empty;
    public string Imei2 { get; set; } = string.Empty;
    public string ImeiSource { get; set; } = string.Empty;
}
