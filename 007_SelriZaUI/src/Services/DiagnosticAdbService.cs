/*
 * Runs the adb command-line tool to install or push an APK. Each command builds a hidden adb
 * process with redirected output, optionally targets one device with "-s", and hands the process
 * to RunAdbProcessAsync. That method waits up to a timeout and returns the exit code with stdout
 * and stderr combined. A non-zero exit code is returned rather than thrown; only a failed start or
 * a timeout raise exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SelriZa.UI.Services
{
    internal static class DiagnosticAdbService
    {
        /// <summary>
        /// Probe order: next to the executable, then Tools\Fastboot under it, then a
        /// SelriZa.UI\Tools\Fastboot layout under the current directory. Without a hit it falls
        /// back to a bare "adb", which is looked up on PATH when the process starts.
        /// </summary>
        internal static string ResolveBundledAdbPath()
        {
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            return new[]
            {
                Path.Combine(baseDir, "adb.exe"),
                Path.Combine(baseDir, "Tools", "Fastboot", "adb.exe"),
                Path.Combine(Environment.CurrentDirectory, "SelriZa.UI", "Tools", "Fastboot", "adb.exe")
            }.FirstOrDefault(File.Exists) ?? "adb";
        }

        /// <summary>
        /// Runs "adb [-s serial] install -r apk", where -r lets an already installed package be
        /// replaced. The three-minute limit covers both transfer and installation. ArgumentList
        /// passes each argument separately, so paths with spaces need no manual quoting.
        /// </summary>
        internal static async Task<(int ExitCode, string Output)> RunAdbInstallApkAsync(string adbPath, string adbSerial, string apkPath)
        {
            using var process = CreateAdbProcess(adbPath);
            AddAdbSerialArguments(process.StartInfo, adbSerial);
            process.StartInfo.ArgumentList.Add("install");
            process.StartInfo.ArgumentList.Add("-r");
            process.StartInfo.ArgumentList.Add(apkPath);
            return await RunAdbProcessAsync(process, TimeSpan.FromMinutes(3), "ADB APK kurulumu zaman asimina ugradi.");
        }

        /// <summary>
        /// Runs "adb [-s serial] push apk remotePath", which copies the file to remotePath on the
        /// device without installing it.
        /// </summary>
        internal static async Task<(int ExitCode, string Output)> RunAdbPushApkAsync(string adbPath, string adbSerial, string apkPath, string remotePath)
        {
            using var process = CreateAdbProcess(adbPath);
            AddAdbSerialArguments(process.StartInfo, adbSerial);
            process.StartInfo.ArgumentList.Add("push");
            process.StartInfo.ArgumentList.Add(apkPath);
            process.StartInfo.ArgumentList.Add(remotePath);
            return await RunAdbProcessAsync(process, TimeSpan.FromMinutes(3), "ADB APK kopyalama zaman asimina ugradi.");
        }

        internal static Process CreateAdbProcess(string adbPath)
        {
            // UseShellExecute must be false for stdout and stderr to be redirected. The caller
            // owns the returned Process and disposes it, as both command methods do with using.
            return new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = adbPath,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                }
            };
        }

        /// <summary>
        /// This must be called before the command arguments are added, because adb accepts "-s"
        /// only as a global option ahead of the command. A blank serial adds nothing and leaves the
        /// device choice to adb.
        /// </summary>
        internal static void AddAdbSerialArguments(ProcessStartInfo startInfo, string adbSerial)
        {
            if (!string.IsNullOrWhiteSpace(adbSerial))
            {
                startInfo.ArgumentList.Add("-s");
                startInfo.ArgumentList.Add(adbSerial.Trim());
            }
        }

        internal static async Task<(int ExitCode, string Output)> RunAdbProcessAsync(Process process, TimeSpan timeoutValue, string timeoutMessage)
        {
            if (!process.Start())
            {
                throw new InvalidOperationException("ADB islemi baslatilamadi.");
            }

            // Both streams are read from the moment the process starts, so neither pipe can fill
            // up and stall adb while this method waits for exit.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(timeoutValue);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill failures are swallowed, such as when the process exits between the check
                // and the call, so the caller still receives the TimeoutException.
                try
                {
                    if (!process.HasExited)
                    {
                        process.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                }

                throw new TimeoutException(timeoutMessage);
            }

            // Stdout comes first, then a newline, then stderr. A run that writes nothing to stderr
            // still ends with that newline.
            return (process.ExitCode, await outputTask + Environment.NewLine + await errorTask);
        }
    }
}
