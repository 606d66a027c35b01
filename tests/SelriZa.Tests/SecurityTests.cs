using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelriZa.Core.Models;
using SelriZa.Security.Services;
using SelriZa.UI.Models;
using SelriZa.UI.Services;

namespace SelriZa.Tests;

[Collection("adb")]
public sealed class SecurityTests
{
    private const string Cleaner = "com.cleaner.boost.pro", Notes = "com.example.notes";

    [Fact]
    public void Scan_RatesTheAdwareLikeApp_AndCleanupRemovesIt()
    {
        var phone = AdbStub.CopyPhone("apps");
        AdbStub.Use(phone);
        var device = new DeviceInfo { AdbDeviceId = "APPS0001", Model = "Redmi Note 10" };
        var scanner = new VirusScanService();

        var results = scanner.ScanDevice(device);

        Assert.Equal("__SUMMARY__", results[0].Package);
        var cleaner = Assert.Single(results, r => r.Package == Cleaner);
        Assert.True(cleaner.RiskScore >= 55, cleaner.RiskScore + ": " + string.Join(", ", cleaner.Reasons));
        Assert.DoesNotContain(results, r => r.Package == Notes);
        Assert.Contains(scanner.CleanNotificationSpam(device).Actions, a => a.Target == Cleaner);

        var report = scanner.UninstallPackages(device, new[] { Cleaner, Notes + ".missing" });
        Assert.Equal(1, report.SuccessCount);
        Assert.False(Directory.Exists(Path.Combine(phone, "packages", Cleaner)));
        Assert.Contains(report.ToLogLines(), line => line.Contains(Notes + ".missing"));
        Assert.DoesNotContain(scanner.ScanDevice(device), r => r.Package == Cleaner);
    }

    [Fact]
    public void MarkAsClean_KeepsAnAppOutOfTheNextScan()
    {
        AdbStub.Use(AdbStub.CopyPhone("apps"));
        var device = new DeviceInfo { AdbDeviceId = "APPS0001" };
        var scanner = new VirusScanService();

        scanner.MarkAsClean(device, Cleaner);

        Assert.DoesNotContain(scanner.ScanDevice(device), r => r.Package == Cleaner);
    }

    [Fact]
    public async Task WifiAdb_EnablesPairsConnectsAndDisconnectsOnLoopback()
    {
        var phone = AdbStub.CopyPhone("apps");
        File.WriteAllText(Path.Combine(phone, "pair_code"), "482913");
        AdbStub.Use(phone);
        var adb = new AdbManagerService();

        Assert.True(adb.ValidateIp("127.0.0.1"));
        Assert.False(adb.ValidateIp("127.0.0.300"));
        Assert.False((await adb.ConnectWifiAsync("127.0.0.1")).Success);
        Assert.True((await adb.EnableTcpIpAsync("APPS0001")).Success);
        Assert.False((await adb.PairWifiAsync("127.0.0.1", "37099", "000000")).Success);
        Assert.True((await adb.PairWifiAsync("127.0.0.1", "37099", "482913")).Success);
        var connected = await adb.ConnectWifiAsync("127.0.0.1");
        Assert.True(connected.Success, connected.Message);
        Assert.Equal("127.0.0.1:5555", connected.Endpoint);
        Assert.True((await adb.DisconnectWifiAsync(connected.Endpoint)).Success);
    }
}

public sealed class LicenceTests
{
    [Fact]
    public void AbsentForgedAndForeignLicences_AreRefused()
    {
        var licence = new LicenseService();
        Assert.False(licence.IsLicenseValid());
        Assert.Equal(0, licence.GetRemainingDays());

        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string Sign(string hardwareId)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { Program = "SelriZa", HardwareId = hardwareId, ExpireDate = "99991231", IssuedAtUtc = "2026-12-19T00:00:00Z", LicenseId = "T-1" });
            static string Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return "EVVARA2." + Url(payload) + "." + Url(forger.SignData(payload, HashAlgorithmName.SHA256));
        }

        foreach (var key in new[] { Sign(licence.GetHardwareId()), Sign("0123456789ABCDEF"), "EVVARA2.e30.AAAA", "not-a-licence" })
        {
            Assert.False(licence.ValidateLicense(key));
            Assert.Throws<InvalidOperationException>(() => licence.SaveLicense(key));
        }

        Assert.False(licence.IsLicenseValid());
    }
}

public sealed class SignInTests
{
    [Fact]
    public async Task PanelRefusesLoginAndSession_AndAnUnreachablePanelIsOffline()
    {
        using (var panel = new StubServer("licence-panel"))
        {
            var auth = new ApiAuthService(new HttpClient { BaseAddress = new Uri(panel.BaseUrl) });

            var login = await auth.LoginAsync("teknisyen", "yanlis", "HW-1");
            Assert.False(login.Success);
            Assert.Equal("Kullanici adi veya sifre hatali.", login.ErrorMessage);

            var stored = new LoginResponse { Success = true, CustomerId = 1, UserId = 2, LicenseId = 3, ProgramName = "SelriZa" };
            var session = await auth.ValidatePersistedSessionAsync(stored, "teknisyen", "HW-1");
            Assert.False(session.IsValid);
            Assert.Equal("VALIDATE_SESSION_TAMPER", session.Code);
            Assert.True(session.ShouldClearSession);
            Assert.True(await auth.IsApiAvailableAsync());
        }

        // Port 1 on this machine has no listener, so the panel counts as unreachable.
        var offline = new ApiAuthService(new HttpClient { BaseAddress = new Uri("http://127.0.0.1:1") });
        var result = await offline.ValidatePersistedSessionAsync("teknisyen", "sifre", "HW-1");
        Assert.True(result.IsOffline);
        Assert.False(result.ShouldClearSession);
        Assert.False(await offline.IsApiAvailableAsync());
    }
}
