/*
 * Turns the raw argument array into an EngineCommandLineOptions in one left-to-right pass. Each
 * token is tested in a fixed order: the global flags, then the command words, then the blocked
 * names, then a switch of value options and toggles, and anything left over goes to
 * UnknownArguments. Options that take a value read it through ReadValue, which moves the shared
 * loop index past the value so the value is not parsed as its own token. A later token overrides
 * an earlier one, so for "--no-pit --pit x" the pit path wins.
 */
namespace SelriZa.SamsungFlashEngine;

internal static class EngineArgumentParser
{
    /// <summary>
    /// Blocked names are matched case-insensitively and are only recorded in
    /// BlockedUnsupportedArguments; they never set an option.
    /// </summary>
    private static readonly HashSet<string> BlockedArgumentNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "--normal-csc",
        "--root",
    };

    public static EngineCommandLineOptions Parse(string[] args)
    {
        var options = new EngineCommandLineOptions();

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];

            if (string.Equals(arg, "--version", StringComparison.OrdinalIgnoreCase))
            {
                options.ShowVersion = true;
                continue;
            }

            if (string.Equals(arg, "--json", StringComparison.OrdinalIgnoreCase))
            {
                options.Json = true;
                continue;
            }

            if (string.Equals(arg, "--enable-real-write-lab", StringComparison.OrdinalIgnoreCase))
            {
                options.EnableRealWriteLab = true;
                continue;
            }

            // A command word may appear anywhere among the options, and if several appear the last
            // one wins. It is stored lowercased so callers compare against one spelling.
            if (string.Equals(arg, "capabilities", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "validate", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "detect", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "handshake", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "transport-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "transport-scan", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "odin-probe", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "pit-dump", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "plan-write", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "write-audit", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "self-test", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(arg, "flash", StringComparison.OrdinalIgnoreCase))
            {
                options.Command = arg.ToLowerInvariant();
                continue;
            }

            if (BlockedArgumentNames.Contains(arg))
            {
                options.BlockedUnsupportedArguments.Add(arg);
                // For a blocked name that takes a value, the next token is consumed as well,
                // unless it starts with "--", so that value is not reported as an unknown
                // argument.
                if (RequiresValue(arg) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    i++;
                }
                continue;
            }

            // Lowercasing here makes the case labels case-insensitive. UnknownArguments still
            // receives the original spelling.
            switch (arg.ToLowerInvariant())
            {
                case "--bl":
                    options.BlPath = ReadValue(args, ref i, arg, options);
                    break;
                case "--ap":
                    options.ApPath = ReadValue(args, ref i, arg, options);
                    break;
                case "--cp":
                    options.CpPath = ReadValue(args, ref i, arg, options);
                    break;
                case "--csc":
                    options.CscPath = ReadValue(args, ref i, arg, options);
                    break;
                case "--userdata":
                case "--user-data":
                    options.UserDataPath = ReadValue(args, ref i, arg, options);
                    break;
                // --pit and --no-pit each reset the other's field, so whichever comes last
                // decides.
                case "--pit":
                    options.PitPath = ReadValue(args, ref i, arg, options);
                    options.NoPit = false;
                    break;
                case "--mode":
                    options.Mode = ReadValue(args, ref i, arg, options);
                    break;
                case "--device":
                    options.Device = ReadValue(args, ref i, arg, options);
                    break;
                case "--port":
                    options.Port = ReadValue(args, ref i, arg, options);
                    break;
                case "--no-pit":
                    options.NoPit = true;
                    options.PitPath = string.Empty;
                    break;
                // Each toggle pair sets both booleans. Once either form appears, exactly one of
                // the pair is true, and if neither appears both stay false, which tells a caller
                // the choice was left unspecified.
                case "--repartition":
                case "--re-partition":
                    options.RePartition = true;
                    options.NoRePartition = false;
                    break;
                case "--no-repartition":
                    options.RePartition = false;
                    options.NoRePartition = true;
                    break;
                case "--nand-erase":
                    options.NandErase = true;
                    options.NoNandErase = false;
                    break;
                case "--no-nand-erase":
                    options.NoNandErase = true;
                    options.NandErase = false;
                    break;
                case "--reboot":
                case "--auto-reboot":
                    options.AutoReboot = true;
                    break;
                case "--no-reboot":
                case "--no-auto-reboot":
                    options.AutoReboot = false;
                    break;
                default:
                    options.UnknownArguments.Add(arg);
                    break;
            }
        }

        return options;
    }

    /// <summary>
    /// Returns the next token and moves index onto it, so the loop's own increment then steps past
    /// the value. If there is no next token, or it starts with "--", it returns empty and leaves
    /// index alone. For example, ["--ap", "--json"] gives an empty ApPath, and --json is still
    /// parsed. A value that starts with "--" therefore cannot be passed, although "-x" is accepted.
    /// </summary>
    private static string ReadValue(string[] args, ref int index, string optionName, EngineCommandLineOptions options)
    {
        if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            return string.Empty;
        }

        index++;
        return args[index];
    }

    /// <summary>
    /// A case-insensitive check used by the blocked-argument branch to decide whether to skip a
    /// following value.
    /// </summary>
    private static bool RequiresValue(string arg)
        => string.Equals(arg, "--pit", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(arg, "--userdata", StringComparison.OrdinalIgnoreCase) ||
           string.Equals(arg, "--user-data", StringComparison.OrdinalIgnoreCase);
}
