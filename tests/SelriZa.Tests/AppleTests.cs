using SelriZa.Apple.Models;
using SelriZa.Apple.Services;

namespace SelriZa.Tests;

public sealed class ApplePanicTests
{
    private static readonly string IphoneData = Path.Combine(AdbStub.RepoRoot, "tests", "data", "iphone");
    private static string SensorPanicIps => File.ReadAllText(Directory.GetFiles(Path.Combine(IphoneData, "crashes"))[0]);

    internal const string WatchdogText = """
        Incident Identifier: 11111111-2222-3333-4444-555555555555
        Date/Time: 2026-11-20 08:00:00 +0300
        Hardware Model: iPhone12,1
        userspace watchdog timeout: no successful checkins from com.apple.backboardd
        """;

    [Fact]
    public void IpsPanic_WithSensorResetCode_PointsAtTheMissingSensor()
    {
        var result = new ApplePanicAnalyzerService().AnalyzeText("panic-full.ips", SensorPanicIps);

        Assert.Equal("iPhone14,5", result.ProductModel);
        Assert.Equal("6A1B2C3D-0000-1111-2222-333344445555", result.IncidentId);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 10, 15, 0, TimeSpan.FromHours(3)), result.Timestamp);
        var analysis = result.Analysis!;
        Assert.Equal("SMC / Sensor / I2C Bus Panic", analysis.Category);
        Assert.Contains(analysis.ResetCodeDecodes, d => d.HexCode == "0x80000");
        Assert.Contains(analysis.KeywordMappings, k => k.Keyword == "mic1");
        Assert.NotEmpty(analysis.PartCandidates);
        Assert.True(analysis.ConfidenceScore >= 40, analysis.ConfidenceScore.ToString());
        var report = new ApplePanicReportService();
        Assert.Contains("iPhone14,5", report.BuildTextExport(result));
        Assert.Contains("\"IncidentId\"", report.BuildJsonExport(result));
    }

    [Fact]
    public void TextPanic_WithoutPanicString_IsStillTriaged()
    {
        var result = new ApplePanicAnalyzerService().AnalyzeText("watchdog.txt", WatchdogText);
        Assert.Equal("iPhone12,1", result.ProductModel);
        Assert.Equal("Watchdog", result.Analysis!.Category);
        Assert.Empty(result.Analysis.ResetCodeDecodes);

        // The same text saved as .ips is not JSON, and is still diagnosed rather than reported as unread.
        var asIps = new ApplePanicAnalyzerService().AnalyzeText("watchdog.ips", WatchdogText);
        Assert.Equal("Watchdog", asIps.Analysis!.Category);
        Assert.False(asIps.HasInputError);
        Assert.DoesNotContain("OCR", new ApplePanicReportService().BuildTextExport(asIps));

        var empty = new ApplePanicAnalyzerService().AnalyzeText("notes.txt", "telefon kendi kendine kapaniyor");
        Assert.Equal("Unknown", empty.Analysis!.Category);
        Assert.Equal("Low", empty.Analysis.ConfidenceLevel);
    }

    [Fact]
    public void Connectivity_TakesTheImeiFromDiagnostics_WhenDeviceInfoLacksIt()
    {
        var result = new AppleConnectivityAnalysisService().Analyze(new AppleDeviceInfoResult(),
            new AppleDiagnosticsRawResult { IdeviceInfoRaw = "InternationalMobileEquipmentIdentity: 356789101234567\nBasebandVersion: 3.02.01" });

        Assert.Equal(("356789101234567", "Normal"), (result.Imei, result.ImeiStatus));
        Assert.Equal("3.02.01", result.BasebandVersion);
    }

    [Fact]
    public void PassiveFaceId_KeepsASuspectedFault_BesideANormalTrueDepth()
    {
        var report = new AppleHardwareAnalysisReport();
        report.PreAnalysis.BiometricCamera = new AppleBiometricCameraAnalysisResult { FaceIdStatus = "Sorun Suphesi", TrueDepthStatus = "Normal" };

        var result = new AppleFaceIdLiveTestService().AnalyzePassiveSignals(report);

        Assert.Equal("Sorun Suphesi", result.FaceIdStatus);
        Assert.NotEqual("Normal", result.Status);
    }

    [Fact]
    public async Task Folder_OfPanics_IsTriagedNewestFirst()
    {
        var folder = Directory.CreateTempSubdirectory("selriza-panics-").FullName;
        var ips = Path.Combine(folder, "panic-full-2026-12-01.ips");
        var text = Path.Combine(folder, "watchdog-2026-11-20.txt");
        File.WriteAllText(ips, SensorPanicIps);
        File.WriteAllText(text, WatchdogText);
        var logs = new[] { text, ips }.Select((path, i) => new AppleDevicePanicLogItem
        {
            FileName = Path.GetFileName(path), LocalPath = path, FileExtension = Path.GetExtension(path),
            LastModified = new DateTime(2026, 11, 20).AddDays(i * 11), DeviceName = "Servis iPhone"
        });

        var triage = await new ApplePanicTriageService().AnalyzeLogsAsync(logs);

        Assert.Equal(2, triage.TotalLogCount);
        Assert.Equal(2, triage.AnalyzedLogCount);
        Assert.Equal("SMC / Sensor / I2C Bus Panic", triage.Items[0].Category);
        Assert.False(string.IsNullOrWhiteSpace(triage.CategoryDistributionSummary));
    }
}

[Collection("adb")]
public sealed class AppleDeviceTests
{
    private static readonly string IphoneData = Path.Combine(AdbStub.RepoRoot, "tests", "data", "iphone");

    [Fact]
    public async Task ConnectedIphone_IsPreAnalysed_ThroughItsTools()
    {
        AdbStub.Use(null);
        Environment.SetEnvironmentVariable("IPHONE_STUB_DEVICE", IphoneData);
        try
        {
            var report = await new AppleHardwareAnalysisService().AnalyzeConnectedDeviceAsync(CancellationToken.None);

            Assert.True(report.ConnectionDiagnostic!.Status == "Ready", report.ConnectionDiagnostic.OverallMessage);
            Assert.Equal("libimobiledevice", report.ActiveProvider);
            Assert.Equal("iPhone14,5", report.DeviceInfo!.ProductType);
            Assert.Equal(128000000000, report.DeviceInfo.TotalDiskCapacity);
            Assert.NotNull(report.PreAnalysis);
            Assert.False(string.IsNullOrWhiteSpace(report.TechnicalReport!.PlainTextReport));
            Assert.Contains("iPhone14,5", report.CustomerReport!.PlainTextReport + report.TechnicalReport.PlainTextReport);

            var pulled = await new ApplePanicDeviceReadService().ReadAvailableLogsAsync();
            Assert.True(pulled.Success, pulled.Message);
            var triage = await new ApplePanicTriageService().AnalyzeLogsAsync(pulled.Logs);
            Assert.Equal("SMC / Sensor / I2C Bus Panic", Assert.Single(triage.Items).Category);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IPHONE_STUB_DEVICE", null);
        }
    }

    [Fact]
    public async Task PulledPanics_AreTriagedNewestFirst_UnderTheIphonesName()
    {
        var phone = AdbStub.CopyFolder(IphoneData);
        File.SetLastWriteTime(Path.Combine(phone, "crashes", "panic-full-2026-12-01-101500.000.ips"), new DateTime(2026, 12, 1, 10, 15, 0));
        var watchdog = Path.Combine(phone, "crashes", "watchdog-panic-2026-11-20.ips");
        File.WriteAllText(watchdog, ApplePanicTests.WatchdogText);
        File.SetLastWriteTime(watchdog, new DateTime(2026, 11, 20, 8, 0, 0));
        AdbStub.Use(null);
        Environment.SetEnvironmentVariable("IPHONE_STUB_DEVICE", phone);
        try
        {
            var pulled = await new ApplePanicDeviceReadService().ReadAvailableLogsAsync();
            Assert.True(pulled.Success, pulled.Message);
            Assert.Equal("Servis iPhone", pulled.DeviceName);
            var triage = await new ApplePanicTriageService().AnalyzeLogsAsync(pulled.Logs);
            Assert.Equal(["SMC / Sensor / I2C Bus Panic", "Watchdog"], triage.Items.Select(x => x.Category));
        }
        finally
        {
            Environment.SetEnvironmentVariable("IPHONE_STUB_DEVICE", null);
        }
    }

    [Fact]
    public async Task FaceIdLiveTest_ReadsTrueDepthLinesFromTheSyslog()
    {
        Environment.SetEnvironmentVariable("IPHONE_STUB_DEVICE", IphoneData);
        try
        {
            var syslog = Path.Combine(AdbStub.RepoRoot, "stubs", "idevicesyslog");
            var result = await new AppleFaceIdLiveTestService().RunAsync("00008110-001A2B3C4D5E801E", syslog, TimeSpan.FromSeconds(2), CancellationToken.None);

            Assert.Equal(2, result.RawSyslogLines.Count);
            Assert.Contains(result.EvidenceLines, line => line.Contains("infrared camera", StringComparison.OrdinalIgnoreCase));
            Assert.False(string.IsNullOrWhiteSpace(result.FaceIdStatus));
            Assert.Equal("Cihaz yok", (await new AppleFaceIdLiveTestService().RunAsync("", syslog, TimeSpan.FromSeconds(1), CancellationToken.None)).Status);
        }
        finally
        {
            Environment.SetEnvironmentVariable("IPHONE_STUB_DEVICE", null);
        }
    }

    [Fact]
    public async Task NoIphone_StopsAtTheMissingAppleService()
    {
        AdbStub.Use(null);
        var report = await new AppleHardwareAnalysisService().AnalyzeConnectedDeviceAsync(CancellationToken.None);
        Assert.Equal("AppleMobileDeviceServiceMissing", report.ConnectionDiagnostic!.FailureStage);
    }
}
