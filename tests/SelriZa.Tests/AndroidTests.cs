using System.IO.Compression;
using System.Text.Json;
using SelriZa.Android.Models;
using SelriZa.Android.Services;
using SelriZa.Core.Enums;
using SelriZa.Core.Models;

namespace SelriZa.Tests;

public sealed class AndroidTests
{
    private const string Bugreport = """
        == dumpstate: 2026-12-01 10:00:00
        ------ SYSTEM PROPERTIES (getprop) ------
        [ro.product.manufacturer]: [samsung]
        [ro.product.model]: [SM-A525F]
        [ro.build.version.release]: [13]
        [ro.boot.bootreason]: [kernel_panic]
        DUMP OF SERVICE battery:
          present: true
          health: 3
          temperature: 482
        ------ SYSTEM LOG (logcat -v threaded -d *:v) ------
        12-01 09:58:11.000  1000  1000 E subsys-restart: modem crashed, restarting
        ------ DISK FREE (df -k) ------
        /dev/block/dm-8 115343360 113000000 2343360  98% /data
        """;

    [Fact]
    public async Task BugreportZip_IsImported_IntoFindingsAndReport()
    {
        var dir = Directory.CreateTempSubdirectory("selriza-bugreport-").FullName;
        var zipPath = Path.Combine(dir, "bugreport-a52q.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(zip.CreateEntry("bugreport-a52q-2026.txt").Open()))
            writer.Write(Bugreport);

        var snapshot = await AndroidBugreportImporter.ImportAsync(zipPath, CancellationToken.None);

        Assert.Equal("SM-A525F", snapshot.Model);
        Assert.Equal(64, snapshot.SourceHash.Length);
        Assert.Equal(AndroidReadStatus.Read, snapshot.Reads.Single(r => r.Id == "Identity").Status);
        Assert.Equal(AndroidReadStatus.Unavailable, snapshot.Reads.Single(r => r.Id == "Thermal").Status);
        var areas = snapshot.Findings.Select(f => f.Area).ToList();
        Assert.Contains("Açılış", areas);
        Assert.Contains("Modem / RF", areas);
        Assert.Contains("Depolama", areas);
        Assert.Equal(2, snapshot.Findings.Count(f => f.Area == "Batarya"));
        Assert.True(AndroidAdbEvidenceAnalyzer.MatchesModel(snapshot, "a525f"));
        Assert.False(AndroidAdbEvidenceAnalyzer.MatchesModel(snapshot, "SM-G991B"));
        var report = AndroidAdbEvidenceAnalyzer.BuildReport(snapshot, true);
        Assert.Contains("subsys-restart: modem crashed", report);
        Assert.Contains("===== Battery =====", report);
    }

    [Fact]
    public async Task Bugreport_RejectsFreeText_AndZipsWithoutOneReport()
    {
        var dir = Directory.CreateTempSubdirectory("selriza-bugreport-").FullName;
        var text = Path.Combine(dir, "notes.txt");
        File.WriteAllText(text, "Telefon açılmıyor, batarya şişmiş olabilir.");
        await Assert.ThrowsAsync<InvalidDataException>(() => AndroidBugreportImporter.ImportAsync(text, CancellationToken.None));

        var zipPath = Path.Combine(dir, "two.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "bugreport-1.txt", "bugreport-2.txt" })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(Bugreport);
        }

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => AndroidBugreportImporter.ImportAsync(zipPath, CancellationToken.None));
        Assert.Contains("tek bir ana bugreport", error.Message);
        Assert.Throws<InvalidDataException>(() => AndroidBugreportImporter.Parse(Bugreport + "\n[ro.product.model]: [SM-G991B]", "x.txt"));
    }

    [Fact]
    public void EvidenceProcessRunner_ClassifiesDeniedMissingAndFailedReads()
    {
        Assert.Equal(AndroidReadStatus.Read, AndroidEvidenceProcessRunner.Classify("Battery", 0, "level: 80", "", false).Status);
        Assert.Equal(AndroidReadStatus.Denied, AndroidEvidenceProcessRunner.Classify("Kernel", 1, "", "dmesg: klogctl: Permission denied", false).Status);
        Assert.Equal(AndroidReadStatus.Unavailable, AndroidEvidenceProcessRunner.Classify("Thermal", 0, "Can't find service: thermalservice", "", false).Status);
        Assert.Equal(AndroidReadStatus.Failed, AndroidEvidenceProcessRunner.Classify("USB", 1, "", "error: closed", false).Status);
        var devices = AndroidAdbEvidenceCollector.ParseDevices("List of devices attached\nR58M\tdevice usb:1-1 model:SM_A525F\nX1\tunauthorized usb:1-2\n");
        Assert.Equal(new[] { true, false }, devices.Select(d => d.CanRead));
    }
}

[Collection("adb")]
public sealed class AndroidAdbTests
{
    [Fact]
    public async Task LiveEvidence_IsCollectedFromThePhone()
    {
        AdbStub.Use(AdbStub.PhoneData("normal"));
        var collector = new AndroidAdbEvidenceCollector();

        var list = await collector.ListDevicesAsync(CancellationToken.None);
        var device = Assert.Single(AndroidAdbEvidenceCollector.ParseDevices(list.Output));
        var snapshot = await collector.CollectAsync(device.Serial, null, CancellationToken.None);

        Assert.Equal("SM-A525F", snapshot.Model);
        Assert.Equal(AndroidReadStatus.Read, snapshot.Reads.Single(r => r.Id == "Battery").Status);
        Assert.Equal(AndroidReadStatus.Unavailable, snapshot.Reads.Single(r => r.Id == "Thermal").Status);
    }

    [Fact]
    public void Contacts_AreExportedThroughAdbWhenTheHelperIsMissing()
    {
        AdbStub.Use(AdbStub.PhoneData("normal"));
        var output = Path.Combine(Directory.CreateTempSubdirectory("selriza-contacts-").FullName, "contacts.json");
        var device = new DeviceInfo { DeviceId = "R58M12345AB", ConnectionType = DeviceConnectionType.Adb };

        var result = new AndroidContactService().ExportContacts(device, output);

        Assert.True(result.Success, result.Message);
        Assert.Contains("2 kisi", result.Message);
        var contacts = JsonDocument.Parse(File.ReadAllText(output)).RootElement;
        Assert.Equal("Ayşe Yılmaz", contacts[0].GetProperty("name").GetString());
        Assert.Equal("0212 444 55 66", contacts[1].GetProperty("phone").GetString());
    }
    [Fact]
    public void Helper_HeartbeatIsWritten_AndHardwareTestNeedsTheHelperApk()
    {
        var phone = AdbStub.CopyPhone("normal");
        AdbStub.Use(phone);
        var device = new DeviceInfo { AdbDeviceId = "R58M12345AB", Model = "SM-A525F" };

        new AndroidHelperSessionService().SendHeartbeat(device);
        var heartbeat = File.ReadAllText(Path.Combine(phone, "fs", "sdcard", "Android", "data", "com.evvara.backup", "files", "SelriZa", "pc_connection_heartbeat.txt"));
        Assert.InRange(long.Parse(heartbeat), DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        var test = new AndroidContactService().StartHardwareTest(device);
        Assert.False(test.Success);
        Assert.Contains("SelriZaHelper.apk", test.Message);
    }

    [Fact]
    public void HardwareTestLog_IsPulledFromThePhone_WithItsTimeoutLines()
    {
        var phone = AdbStub.CopyPhone("normal");
        var folder = Path.Combine(phone, "fs", "sdcard", "Android", "data", "com.evvara.backup", "files", "SelriZa");
        Directory.CreateDirectory(folder);
        // A test line that reports a timeout is log content, not an adb error.
        File.WriteAllText(Path.Combine(folder, "hardware_test_log_s1.txt"), "# DeviceModel=SM-A525F\n[10:00:01] GPS/GNSS: TIMEOUT | fix timeout\n");
        File.WriteAllText(Path.Combine(folder, "hardware_test_status_s1.txt"), "DONE\n");
        AdbStub.Use(phone);

        var result = new HardwareTestManualLogCollectorService().CollectLatest();

        Assert.Contains("fix timeout", result.MergedContent);
    }
}

public sealed class HardwareTestReportTests
{
    private const string GoodLog = """
        # DeviceModel=SM-A525F
        # DeviceSerial=R58M12345AB
        [10:00:01] Ekran dokunmatik: PASS
        [10:00:02] Hoparlör: PASS
        [10:00:03] Titreşim: PASS
        [10:00:04] Arka kamera: PASS | 64MP
        [10:00:05] Wi-Fi: PASS
        [RF] Baseband=A525FXXS6EWK1
        """;

    private const string FailingLog = """
        # DeviceModel=SM-A525F
        # DeviceSerial=R58M12345AB
        [10:00:01] Ekran dokunmatik: PASS
        [10:00:02] Hoparlör: FAIL | ses yok
        [10:00:03] Arka kamera: FAIL | açılmadı
        [10:00:04] Şarj: FAIL | akım 0 mA
        [10:00:05] SIM: ENVIRONMENT_REQUIRED | SIM takılı değil
        """;

    [Fact]
    public void Logs_AreScored_FromHealthyToFailingToEmpty()
    {
        var builder = new HardwareTestReportBuilder();

        var good = builder.Build(GoodLog, "good.txt");
        var failing = builder.Build(FailingLog, "failing.txt");
        var empty = builder.Build("", "empty.txt");

        Assert.Equal("SM-A525F", good.DeviceModel);
        Assert.Equal(5, good.Entries.Count(e => e.Status == HardwareTestStatus.Pass && !e.IsRfDetail));
        Assert.True(good.HealthScore > failing.HealthScore, $"{good.HealthScore} <= {failing.HealthScore}");
        Assert.True(failing.DeliveryRisk > good.DeliveryRisk);
        Assert.Equal(3, failing.StatusCounts[HardwareTestStatus.Fail]);
        Assert.Contains(failing.Findings, f => f.RiskLevel >= HardwareTestRiskLevel.High);
        Assert.Empty(empty.Entries);
        Assert.False(string.IsNullOrWhiteSpace(failing.TechnicianReportText));
        Assert.False(string.IsNullOrWhiteSpace(empty.CustomerReportText));
        // A passing GPS line that counts its satellites is no environment limit.
        var gps = builder.Build(GoodLog + "\n[10:00:06] GPS/GNSS: PASS | 9 uydu", "gps.txt");
        Assert.DoesNotContain(gps.Findings, f => f.Status == HardwareTestStatus.EnvironmentRequired);
    }

    [Fact]
    public void Report_IsExportedAndKeptInHistoryOnce()
    {
        var report = new HardwareTestReportBuilder().Build(FailingLog + "\n[10:00:09] Run: INFO " + Guid.NewGuid(), "failing.txt");
        var export = new HardwareTestReportExportService();
        var dir = Directory.CreateTempSubdirectory("selriza-hwreport-").FullName;

        Assert.Contains("SM-A525F", File.ReadAllText(export.ExportTxt(report, Path.Combine(dir, "r.txt"))));
        Assert.Contains("<html", File.ReadAllText(export.ExportHtml(report, Path.Combine(dir, "r.html"))), StringComparison.OrdinalIgnoreCase);
        Assert.Equal(report.RawLogHash.Length > 0, File.ReadAllText(export.ExportJson(report, null, Path.Combine(dir, "r.json"))).Contains(report.RawLogHash));

        var history = new HardwareTestReportHistoryService();
        var first = history.SaveToHistory(report, new HardwareTestTransferSummary());
        var again = history.SaveToHistory(report, new HardwareTestTransferSummary());
        Assert.Equal(first.HtmlReportPath, again.HtmlReportPath);
        Assert.Single(history.GetLatest(500), item => item.SourceLogHash == report.RawLogHash);
        Assert.NotNull(new HardwareTestReportSettingsService().Load());
    }

    [Fact]
    public void RfSummary_IsParsed_AndMissingSimAndOperatorLowerTheScore()
    {
        var parser = new RfSummaryParser();
        var advisor = new RfDiagnosticAdvisor();
        const string healthy = "[RF-TEST]\nSIM=READY\nOperator=Turkcell\nBaseband=A525FXXS6EWK1\nServiceState=IN_SERVICE\n[RF-CELL]\nRAT=LTE\nRegistered=true\nBand=3\nRSRP=-95\nRSRQ=-10\nSINR=12\n";
        const string broken = "[RF-TEST]\nSIM=ABSENT\nOperator=\nBaseband=A525FXXS6EWK1\n";

        var good = advisor.Evaluate(parser.Parse(healthy))!;
        var bad = advisor.Evaluate(parser.Parse(broken))!;

        Assert.Single(parser.Parse(healthy)!.Cells);
        Assert.True(good.Score > bad.Score, $"{good.Score} <= {bad.Score}");
        Assert.Contains(bad.PossibleIssues, issue => issue.Contains("SIM"));
        Assert.Null(parser.Parse("[OTHER]\nx=1"));
    }
}
