/*
 * Holds the parsed command line as mutable state filled in by EngineArgumentParser. Every string
 * starts empty except Device, which starts as "auto", so an empty string means the option was not
 * given or had no value.
 */
namespace SelriZa.SamsungFlashEngine;

internal sealed class EngineCommandLineOptions
{
    public bool ShowVersion { get; set; }

    public bool Json { get; set; }

    public string Command { get; set; } = string.Empty;

    public string BlPath { get; set; } = string.Empty;

    public string ApPath { get; set; } = string.Empty;

    public string CpPath { get; set; } = string.Empty;

    public string CscPath { get; set; } = string.Empty;

    public string UserDataPath { get; set; } = string.Empty;

    public string PitPath { get; set; } = string.Empty;

    public string Mode { get; set; } = string.Empty;

    public string Device { get; set; } = "auto";

    public string Port { get; set; } = string.Empty;

    /// <summary>
    /// The No* flags sit beside their positive counterparts so that, when both are false, the
    /// option can be read as not given at all.
    /// </summary>
    public bool NoPit { get; set; }

    public bool RePartition { get; set; }

    public bool NoRePartition { get; set; }

    public bool NandErase { get; set; }

    public bool NoNandErase { get; set; }

    public bool AutoReboot { get; set; }

    public bool EnableRealWriteLab { get; set; }

    /// <summary>
    /// Both lists are created per instance and exposed get-only; the parser appends to them rather
    /// than replacing them.
    /// </summary>
    public List<string> UnknownArguments { get; } = [];

    public List<string> BlockedUnsupportedArguments { get; } = [];
}
