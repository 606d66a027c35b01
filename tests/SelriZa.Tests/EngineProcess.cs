using System.Diagnostics;

namespace SelriZa.Tests;

/// <summary>Starts a console engine built beside the tests and returns its exit code and output.</summary>
internal static class EngineProcess
{
    public static (int ExitCode, string Output) Run(string assemblyName, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }
}
