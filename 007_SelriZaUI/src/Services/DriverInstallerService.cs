/*
 * Finds a PowerShell driver-installer script and a Drivers folder by probing fixed locations. It
 * then runs the script elevated, passing the driver folder and a category as parameters. The run
 * blocks until the script exits and returns its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SelriZa.UI.Services
{
    internal static class DriverInstallerService
    {
        /// <summary>
        /// The "runas" verb requests elevation and needs UseShellExecute = true, so output cannot
        /// be captured. Only the exit code comes back, or -1 when Process.Start returns no process.
        /// The calling thread is blocked until the script ends.
        /// </summary>
        internal static int RunDriverInstallerProcess(string scriptPath, string driverRoot, string category)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArgument(scriptPath)
                    + " -DriverRoot " + QuoteArgument(driverRoot)
                    + " -Category " + QuoteArgument(category),
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(scriptPath) ?? AppContext.BaseDirectory
            };

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return -1;
            }

            process.WaitForExit();
            return process.ExitCode;
        }

        internal static string ResolveDriverInstallerScriptPath()
        {
            var baseDirectory = AppContext.BaseDirectory;
            var candidates = new List<string>
            {
                Path.Combine(baseDirectory, "Installer", "Install-UsbDrivers.ps1"),
                Path.Combine(Directory.GetCurrentDirectory(), "Installer", "Install-UsbDrivers.ps1")
            };

            var current = new DirectoryInfo(baseDirectory);
            // The loop checks the base directory and then at most seven parents, stopping early at
            // the root. The base directory is therefore probed twice, once in the list above and
            // once here.
            for (var i = 0; i < 8 && current is not null; i++, current = current.Parent)
            {
                candidates.Add(Path.Combine(current.FullName, "Installer", "Install-UsbDrivers.ps1"));
            }

            // Returns the first candidate that exists, or null when none does. The ! only silences
            // the nullable warning, so a null result still reaches the caller.
            return candidates.FirstOrDefault(File.Exists)!;
        }

        internal static string ResolveDriverRootPath()
        {
            var baseDirectory = AppContext.BaseDirectory;
            var candidates = new List<string>
            {
                Path.Combine(baseDirectory, "Drivers"),
                Path.Combine(Directory.GetCurrentDirectory(), "Installer", "Drivers")
            };

            var current = new DirectoryInfo(baseDirectory);
            for (var i = 0; i < 8 && current is not null; i++, current = current.Parent)
            {
                candidates.Add(Path.Combine(current.FullName, "Installer", "Drivers"));
            }

            // Uses the same probing order as the script search but checks for directories. This
            // also returns null when nothing matches.
            return candidates.FirstOrDefault(Directory.Exists)!;
        }

        internal static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes and turns each inner quote into \", so a path with
            // spaces stays one argument. Example: C:\My Tools\x.ps1 becomes "C:\My Tools\x.ps1".
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }
    }
}
