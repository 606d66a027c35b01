namespace SelriZa.Tests;

/// <summary>
/// Points adb at stubs/adb (on PATH, also as adb.exe) and at one phone folder through
/// ADB_STUB_PHONE; null means no phone attached. Tests using it run in the "adb" collection,
/// one at a time, because both settings are process-wide.
/// </summary>
internal static class AdbStub
{
    public static string RepoRoot { get; } = FindRepoRoot();

    public static string PhoneData(string name) => Path.Combine(RepoRoot, "tests", "data", "phones", name);

    public static void Use(string? phoneFolder)
    {
        var stubs = Path.Combine(RepoRoot, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        if (!path.StartsWith(stubs + Path.PathSeparator, StringComparison.Ordinal))
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("ADB_STUB_PHONE", phoneFolder);

        // Some services take adb.exe only from the program's own folder.
        var besideProgram = Path.Combine(AppContext.BaseDirectory, "adb.exe");
        if (!File.Exists(besideProgram))
            File.CreateSymbolicLink(besideProgram, Path.Combine(stubs, "adb"));
    }

    /// <summary>A fresh copy of a phone folder, so shell commands can write into it.</summary>
    public static string CopyPhone(string name) => CopyFolder(PhoneData(name));

    /// <summary>A fresh copy of a test device folder under the temp folder.</summary>
    public static string CopyFolder(string source)
    {
        var target = Path.Combine(Path.GetTempPath(), "selriza-phone-" + Guid.NewGuid().ToString("N"));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }

        return target;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "SelriZa.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new InvalidOperationException("SelriZa.sln not found above " + AppContext.BaseDirectory);
    }
}

[CollectionDefinition("adb", DisableParallelization = true)]
public sealed class AdbCollection
{
}
