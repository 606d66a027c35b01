using System.Formats.Tar;

namespace SelriZa.Tests;

public sealed class SamsungFlashEngineTests : IDisposable
{
    private const string Engine = "SelriZa.SamsungFlashEngine";
    private readonly string _dir = Directory.CreateTempSubdirectory("selriza-fw-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Tar(string name, string entry)
    {
        var path = Path.Combine(_dir, name);
        var source = Path.Combine(_dir, entry);
        File.WriteAllText(source, "firmware " + entry);
        using (var writer = new TarWriter(File.Create(path)))
            writer.WriteEntry(source, entry);
        return path;
    }

    private string[] Slots(string command, params string[] extra) =>
        new[] { command, "--bl", Tar("BL_T.tar", "sboot.bin"), "--ap", Tar("AP_T.tar", "boot.img.lz4"), "--csc", Tar("HOME_CSC_T.tar", "cache.img"),
            "--mode", "home-csc", "--no-pit", "--no-repartition" }.Concat(extra).ToArray();

    [Fact]
    public void Validate_AcceptsTarSlots_AndNamesTheFirstBadFile()
    {
        var ok = EngineProcess.Run(Engine, Slots("validate", "--json"));
        Assert.Equal(0, ok.ExitCode);
        Assert.Contains("\"code\":\"VALIDATION_OK\"", ok.Output);

        var zip = Path.Combine(_dir, "CP_T.zip");
        File.WriteAllText(zip, "x");
        var bad = EngineProcess.Run(Engine, Slots("validate", "--json", "--cp", zip));
        Assert.Equal(2, bad.ExitCode);
        Assert.Contains("CP_INVALID_EXTENSION", bad.Output);

        var noRepartitionChoice = EngineProcess.Run(Engine, "validate", "--json", "--ap", Tar("AP_T.tar", "boot.img"), "--mode", "home-csc", "--no-pit");
        Assert.Contains("REPARTITION_NOT_CONFIGURED", noRepartitionChoice.Output);
    }

    [Fact]
    public void WriteAudit_BuildsThePlan_AndSaysNoGoInAPublicBuild()
    {
        var (exitCode, output) = EngineProcess.Run(Engine, Slots("write-audit"));
        Assert.Equal(2, exitCode);
        Assert.Contains("\"transferPlanOk\":true", output);
        Assert.Contains("IsInternalLabBuild=false", output);
        Assert.Contains("WRITE_AUDIT_NO_GO", output);
    }

    [Fact]
    public void FlashPreview_ListsSlotsInOdinOrder_AndRefusesTheLabArgument()
    {
        var (exitCode, output) = EngineProcess.Run(Engine, Slots("flash", "--json", "--enable-real-write-lab"));
        Assert.Equal(20, exitCode);
        var slots = output.Split('\n').Where(line => line.Contains("transfer-plan-item"))
            .Select(line => line.Split("\"slot\":\"")[1].Split('"')[0]).ToArray();
        Assert.Equal(new[] { "BL", "AP", "HOME_CSC" }, slots);
        Assert.Contains("\"entries\":[\"boot.img.lz4\"]", output);
        Assert.Contains("WRITE_LOCKED_PUBLIC_BUILD", output);
    }

    [Fact]
    public void Capabilities_ReportAPublicBuildThatCannotWrite()
    {
        var (exitCode, output) = EngineProcess.Run(Engine, "capabilities", "--json");
        Assert.Equal(0, exitCode);
        Assert.Contains("\"buildMode\": \"public\"", output);
        Assert.Contains("\"realWriteAllowed\": false", output);
    }

    [Fact]
    public void SelfTest_PassesInThePublicBuild()
    {
        var (exitCode, output) = EngineProcess.Run(Engine, "self-test");
        Assert.Equal(0, exitCode);
        Assert.Contains("SELF_TEST_OK", output);
    }

    [Fact]
    public void PlanWrite_WithoutADownloadModeDevice_StopsAtDeviceNotFound()
    {
        var (exitCode, output) = EngineProcess.Run(Engine, Slots("plan-write"));
        Assert.Equal(30, exitCode);
        Assert.Contains("DEVICE_NOT_FOUND", output);
    }

    [Fact]
    public void OdinProbe_WithoutAPort_AsksForOne()
    {
        var probe = EngineProcess.Run(Engine, "odin-probe", "--json");
        Assert.Contains("--port is required.", probe.Output);
    }
}
