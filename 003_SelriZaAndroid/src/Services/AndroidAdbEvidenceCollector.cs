using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

/// <summary>
/// Lists adb devices and reads one phone's evidence sections (the same sections a bugreport
/// import reads) into an analysed snapshot. Every command is read-only.
/// </summary>
public sealed class AndroidAdbEvidenceCollector
{
    private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(15), ReadTimeout = TimeSpan.FromSeconds(45);

    /// <summary>Identity first; the other names are the bugreport importer's section names.</summary>
    public static readonly IReadOnlyList<(string Name, IReadOnlyList<string> Arguments)> Commands =
    [
        ("Identity", ["shell", "getprop"]),
        ("Battery", ["shell", "dumpsys", "battery"]),
        ("Thermal", ["shell", "dumpsys", "thermalservice"]),
        ("USB", ["shell", "dumpsys", "usb"]),
        ("Logcat", ["logcat", "-d", "-t", "2000"]),
        ("Kernel", ["shell", "dmesg"]),
        ("Memory", ["shell", "cat", "/proc/meminfo"]),
        ("Storage", ["shell", "df", "-h"]),
    ];

    private readonly IAndroidEvidenceRunner _runner = new AndroidEvidenceProcessRunner();

    public Task<AndroidAdbRead> ListDevicesAsync(CancellationToken cancellationToken)
    {
        return _runner.RunAsync("", "devices", ["devices", "-l"], ListTimeout, cancellationToken);
    }

    /// <summary>One device per line after the header: serial, state, then the rest as description.</summary>
    public static List<AndroidAdbDevice> ParseDevices(string output)
    {
        var devices = new List<AndroidAdbDevice>();
        foreach (var line in output.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.StartsWith("List of devices", StringComparison.OrdinalIgnoreCase) || line.StartsWith('*'))
                continue;
            var parts = line.Split((char[]?)null, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                devices.Add(new AndroidAdbDevice(parts[0], parts[1], parts.Length > 2 ? parts[2] : ""));
        }

        return devices;
    }

    public async Task<AndroidAdbSnapshot> CollectAsync(string serial, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        var snapshot = new AndroidAdbSnapshot { Serial = serial };
        foreach (var (name, arguments) in Commands)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"{name} okunuyor ({snapshot.Reads.Count + 1}/{Commands.Count})...");
            snapshot.Reads.Add(await _runner.RunAsync(serial, name, arguments, ReadTimeout, cancellationToken));
        }

        AndroidAdbEvidenceAnalyzer.Analyze(snapshot);
        return snapshot;
    }
}
