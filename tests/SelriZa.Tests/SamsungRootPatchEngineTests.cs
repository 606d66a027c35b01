using System.IO.Compression;

namespace SelriZa.Tests;

[Collection("adb")]
public sealed class SamsungRootPatchEngineTests
{
    private const string Engine = "SelriZa.SamsungRootPatchEngine";

    [Fact]
    public void Arguments_AreCheckedBeforeAnyPhoneIsTouched()
    {
        var usage = EngineProcess.Run(Engine, "only-one.img");
        Assert.Equal(64, usage.ExitCode);
        Assert.Contains("input.img output.img workdir", usage.Output);

        var workDir = Path.Combine(Path.GetTempPath(), "selriza-patch-" + Guid.NewGuid().ToString("N"));
        var missing = EngineProcess.Run(Engine, Path.Combine(workDir, "absent.img"), Path.Combine(workDir, "out.img"), workDir);
        Assert.Equal(2, missing.ExitCode);
        Assert.Contains("Input image not found", missing.Output);
    }

    [Fact]
    public void BootImage_IsPatchedOnThePhone_AndPulledBack()
    {
        var (engine, workDir) = PrepareEngine(withMagiskLibrary: true);
        AdbStub.Use(AdbStub.CopyPhone("normal"));

        var run = EngineProcess.Run(engine, Path.Combine(workDir, "boot.img"), Path.Combine(workDir, "patched.img"), workDir);

        Assert.True(run.ExitCode == 0, run.Output);
        Assert.Equal("BOOT\npatched-by-stage\n", File.ReadAllText(Path.Combine(workDir, "patched.img")));
    }

    [Fact]
    public void NoPhone_AndMissingApkEntry_StopTheRun()
    {
        var (engine, workDir) = PrepareEngine(withMagiskLibrary: false);
        AdbStub.Use(null);
        var noPhone = EngineProcess.Run(engine, Path.Combine(workDir, "boot.img"), Path.Combine(workDir, "patched.img"), workDir);
        Assert.Equal(30, noPhone.ExitCode);
        Assert.Contains("ADB device is not ready", noPhone.Output);

        AdbStub.Use(AdbStub.CopyPhone("normal"));
        var missingEntry = EngineProcess.Run(engine, Path.Combine(workDir, "boot.img"), Path.Combine(workDir, "patched.img"), workDir);
        Assert.NotEqual(0, missingEntry.ExitCode);
        Assert.Contains("lib/arm64-v8a/libmagisk.so", missingEntry.Output);
        Assert.False(File.Exists(Path.Combine(workDir, "patched.img")));
    }

    [Fact]
    public async Task RootPackage_IsBuiltThroughTheEngineWhereTheBuildPlacesIt()
    {
        var toolDir = Path.Combine(AppContext.BaseDirectory, "Tools", "SamsungRootPatchEngine");
        var apk = Path.Combine(toolDir, "Magisk-test.apk");
        var folder = Directory.CreateTempSubdirectory("selriza-rootpkg-").FullName;
        var ap = Path.Combine(folder, "AP_A525FXXU4CVJB_CL1.tar.md5");
        File.WriteAllText(Path.Combine(folder, "boot.img"), "BOOT\n");
        using (var writer = new System.Formats.Tar.TarWriter(File.Create(ap)))
            writer.WriteEntry(Path.Combine(folder, "boot.img"), "boot.img");
        WritePatchToolApk(apk, withMagiskLibrary: true);
        AdbStub.Use(AdbStub.CopyPhone("normal"));
        try
        {
            var result = await new SelriZa.UI.Services.Samsung.SamsungRootPackageBuilderService().BuildAsync(ap, CancellationToken.None);

            Assert.True(result.Success, result.Message);
            Assert.Equal(Path.Combine(toolDir, Engine), result.PatchEnginePath);
            using var package = new System.Formats.Tar.TarReader(File.OpenRead(result.OutputPackagePath));
            var entry = package.GetNextEntry()!;
            Assert.Equal("boot.img", entry.Name);
            Assert.Equal("BOOT\npatched-by-stage\n", new StreamReader(entry.DataStream!).ReadToEnd());
        }
        finally
        {
            File.Delete(apk);
        }
    }

    /// <summary>
    /// Copies the engine into its own folder beside a patch-tool APK made for the test.
    /// </summary>
    private static (string Engine, string WorkDir) PrepareEngine(bool withMagiskLibrary)
    {
        var root = Path.Combine(Path.GetTempPath(), "selriza-rootpatch-" + Guid.NewGuid().ToString("N"));
        var toolDir = Path.Combine(root, "tool");
        var workDir = Path.Combine(root, "work");
        Directory.CreateDirectory(toolDir);
        Directory.CreateDirectory(workDir);
        foreach (var suffix in new[] { ".dll", ".runtimeconfig.json", ".deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, Engine + suffix), Path.Combine(toolDir, Engine + suffix));

        WritePatchToolApk(Path.Combine(toolDir, "Magisk-test.apk"), withMagiskLibrary);
        File.WriteAllText(Path.Combine(workDir, "boot.img"), "BOOT\n");
        return (Path.Combine(toolDir, Engine), workDir);
    }

    /// <summary>A patch-tool APK whose boot_patch.sh appends a line to the image it is given and saves it as new-boot.img.</summary>
    internal static void WritePatchToolApk(string apkPath, bool withMagiskLibrary)
    {
        using var apk = ZipFile.Open(apkPath, ZipArchiveMode.Create);
        void Add(string name, string text)
        {
            using var writer = new StreamWriter(apk.CreateEntry(name).Open());
            writer.Write(text);
        }

        Add("assets/boot_patch.sh", "cat \"$1\" > new-boot.img\necho patched-by-stage >> new-boot.img\n");
        Add("assets/util_functions.sh", "");
        Add("assets/stub.apk", "");
        foreach (var library in new[] { "libmagiskboot", "libmagiskinit", "libinit-ld" })
            Add($"lib/arm64-v8a/{library}.so", "");
        if (withMagiskLibrary)
            Add("lib/arm64-v8a/libmagisk.so", "");
    }
}
