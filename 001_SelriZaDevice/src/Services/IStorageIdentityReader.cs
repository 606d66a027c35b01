/*
 * Holds the data shapes for storage identity probing. A probe names one shell script, where its
 * result came from and an optional target field. A command result carries the exit code, the
 * timeout flag and the captured output and error text of one adb run.
 */
namespace SelriZa.Device.Services;

/// <summary>ADB shell üzerinden çalıştırılan tek bir depolama kimliği sorgusu.</summary>
public sealed class StorageIdentityProbe
{
    public StorageIdentityProbe(string name, string source, string shellScript, string targetField = "")
    {
        Name = name;
        Source = source;
        ShellScript = shellScript;
        TargetField = targetField;
    }

    public string Name { get; }
    public string Source { get; }
    public string ShellScript { get; }
    public string TargetField { get; }
}

internal sealed class StorageIdentityCommandResult
{
    /// <summary>
    /// StorageIdentityService sets this to -1 when the run timed out and the process was killed.
    /// </summary>
    public int ExitCode { get; set; }

    public bool TimedOut { get; set; }

    public string Output { get; set; } = string.Empty;

    public string Error { get; set; } = string.Empty;
}
