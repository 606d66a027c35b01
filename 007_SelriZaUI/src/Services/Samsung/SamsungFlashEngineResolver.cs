using System.Diagnostics;
using System.Text.Json;
using SelriZa.UI.Models.Samsung;

namespace SelriZa.UI.Services.Samsung;

/// <summary>
/// Finds the Samsung flash engine (the typed path, else SelriZa.SamsungFlashEngine beside the
/// program or under Tools\SamsungFlashEngine) and reads what it can do from its
/// "capabilities --json" answer. The write lock of this build is applied on top.
/// </summary>
public class SamsungFlashEngineResolver : ISamsungFlashEngineResolver
{
    public const string EngineFileName = "SelriZa.SamsungFlashEngine";

    public SamsungResolvedEngine Resolve(string? typedPath)
    {
        var candidates = new[]
        {
            typedPath,
            Path.Combine(AppContext.BaseDirectory, EngineFileName + ".exe"),
            Path.Combine(AppContext.BaseDirectory, "Tools", "SamsungFlashEngine", EngineFileName + ".exe"),
            Path.Combine(AppContext.BaseDirectory, EngineFileName)
        };
        var path = candidates.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x) && File.Exists(x));
        var result = new SamsungResolvedEngine
        {
            IsFound = path is not null,
            EnginePath = path ?? string.Empty,
            Source = path is null ? "Bulunamadi" : path == typedPath ? "Kullanici yolu" : "Program klasoru",
            IsInternalLabBuild = SamsungEngineWriteLock.IsInternalLabBuild,
            IsPublicBuild = SamsungEngineWriteLock.IsPublicBuild,
            EngineWriteEnabled = SamsungEngineWriteLock.EngineWriteEnabled,
            RealWriteAllowed = SamsungEngineWriteLock.RealWriteAllowed,
            BuildMode = SamsungEngineWriteLock.IsPublicBuild ? "public" : "internal-lab",
            WriteMode = SamsungEngineWriteLock.RealWriteAllowed ? "lab-write" : "disabled-public",
            WriteLockReason = SamsungEngineWriteLock.RealWriteAllowed ? string.Empty : "Public guvenli build icinde gercek write kapali.",
            EngineProviderType = "Hybrid CLI",
            Message = path is null ? "Samsung flash engine bulunamadi." : "Samsung flash engine bulundu."
        };
        if (path is null)
            return result;

        try
        {
            var capabilities = RunJson(path, "capabilities --json");
            using var document = JsonDocument.Parse(capabilities);
            var root = document.RootElement;
            bool Flag(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;
            result.CapabilitiesJson = capabilities;
            result.EngineName = root.TryGetProperty("engine", out var engine) ? engine.GetString() ?? string.Empty : string.Empty;
            result.EngineVersion = root.TryGetProperty("version", out var version) ? version.GetString() ?? string.Empty : string.Empty;
            result.IsCliSupported = Flag("supportsCommandLineAutomation");
            result.SupportsNormalCsc = Flag("supportsNormalCsc");
            result.SupportsUserData = Flag("supportsUserData");
            result.SupportsPit = Flag("supportsPit");
            result.SupportsRePartition = Flag("supportsRePartition");
            result.SupportsNandErase = Flag("supportsNandErase");
            result.SupportsRealWrite = Flag("supportsRealWrite") && SamsungEngineWriteLock.RealWriteAllowed;
            result.RequiresLabWriteFlag = Flag("requiresLabWriteFlag");
        }
        catch (Exception ex) when (ex is JsonException or System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            result.Message = "Engine yetenekleri okunamadi: " + ex.Message;
        }

        return result;
    }

    internal static string RunJson(string path, string arguments)
    {
        var start = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("dotnet", $"\"{path}\" {arguments}")
            : new ProcessStartInfo(path, arguments);
        start.RedirectStandardOutput = true;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit(15000);
        return output.Trim();
    }
}
