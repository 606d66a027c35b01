namespace SelriZa.Tests;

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
}
