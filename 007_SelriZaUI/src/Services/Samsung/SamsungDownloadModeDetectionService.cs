using System.Text.RegularExpressions;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Lists the Samsung USB devices Windows reports (pnputil /enum-devices /connected). Samsung's
/// vendor id with the download-mode product id (04E8:685D) marks a phone in Download Mode.
/// </summary>
public class SamsungDownloadModeDetectionService : ISamsungDownloadModeDetectionService
{
    private const string SamsungVendorId = "04E8";
    private const string DownloadModeProductId = "685D";
    private static readonly Regex IdRegex = new(@"VID_(?<vid>[0-9A-F]{4})&PID_(?<pid>[0-9A-F]{4})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public async Task<IReadOnlyList<SamsungDetectedDevice>> DetectAsync(CancellationToken cancellationToken)
    {
        var devices = new List<SamsungDetectedDevice>();
        foreach (var block in Regex.Split((await ReadConnectedDevicesAsync(cancellationToken)).Replace("\r\n", "\n"), @"\n\s*\n"))
        {
            var id = IdRegex.Match(block);
            if (!id.Success || !id.Groups["vid"].Value.Equals(SamsungVendorId, StringComparison.OrdinalIgnoreCase))
                continue;
            string Field(string name) => Regex.Match(block, @"(?m)^\s*" + name + @":\s*(?<v>.+)$").Groups["v"].Value.Trim();
            var pid = id.Groups["pid"].Value.ToUpperInvariant();
            var description = Field("Device Description");
            var comPort = Regex.Match(description, @"\((?<port>COM\d+)\)").Groups["port"].Value;
            devices.Add(new SamsungDetectedDevice
            {
                VendorId = SamsungVendorId,
                ProductId = pid,
                PnpDeviceId = Field("Instance ID"),
                DisplayName = description,
                Manufacturer = Field("Manufacturer Name"),
                ClassName = Field("Class Name"),
                Service = Field("Driver Name"),
                ComPort = comPort,
                IsLikelyDownloadMode = pid == DownloadModeProductId,
                DetectionMessage = pid == DownloadModeProductId ? "Download Mode (Odin) cihazi." : "Samsung cihaz (Download Mode degil)."
            });
        }

        return devices;
    }

    /// <summary>A missing pnputil (not Windows) reads as no devices.</summary>
    private static async Task<string> ReadConnectedDevicesAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("pnputil.exe", "/enum-devices /connected") { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true })!;
            var output = await process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            return output;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return string.Empty;
        }
    }
}
