using System.Security.Cryptography;
using System.Text.Json;
using SelriZa.UI.Models.Mtk;
using SelriZa.UI.Services.Mtk;

namespace SelriZa.Tests;

/// <summary>MTK unlock/relock services on a support matrix and a loader the test makes.</summary>
public sealed class MtkTests
{
    private static readonly MtkSupportProfile Redmi = new()
    {
        Brand = "Xiaomi", Model = "Redmi 9A", Product = "dandelion", Codename = "dandelion", Chipset = "MT6762",
        SupportStatus = MtkSupportStatus.Supported, RequiresLoaderProfile = true, SupportsRelock = true
    };

    [Fact]
    public async Task MatrixMatch_LoaderChoice_PlanGateDryRun_LabReport_AndMatrixRoundTrip()
    {
        var helio = new MtkSupportProfile { Chipset = "MT6765", SupportStatus = MtkSupportStatus.ResearchCandidate };
        var matrix = new[] { Redmi, helio };
        var device = new MtkDeviceInfo { DeviceFound = true, Product = "dandelion", Chipset = "MT6762", BootloaderState = MtkUnlockState.Locked };
        var support = MtkSupportMatrixService.Match(device, matrix);
        Assert.Equal(MtkSupportMatchType.Product, support.MatchType);
        Assert.True(support.CanStartRealOperation);
        var byChipset = MtkSupportMatrixService.Match(new MtkDeviceInfo { DeviceFound = true, Chipset = "mt6765" }, matrix);
        Assert.Equal(MtkSupportMatchType.Chipset, byChipset.MatchType);
        Assert.False(byChipset.CanStartRealOperation);
        var unknown = MtkSupportMatrixService.Match(new MtkDeviceInfo { DeviceFound = true, Product = "nowhere" }, matrix);
        Assert.Equal(MtkSupportMatchType.None, unknown.MatchType);
        // The chipset-only profile has no brand or model, and the supported one is neither certified
        // nor tied to an engine profile: the matrix validation counts each as an error.
        var validation = new MtkSupportMatrixValidationService().ValidateProfiles(matrix);
        Assert.False(validation.IsValid);
        Assert.Equal(4, validation.ErrorCount);
        Assert.Contains(validation.Messages, m => m.Code == "BRAND_REQUIRED");

        // A loader file whose hash is recorded is chosen; with automatic choice off, none is.
        var folder = Directory.CreateTempSubdirectory("selriza-mtk-").FullName;
        var loaderPath = Path.Combine(folder, "MTK_AllInOne_DA.bin");
        File.WriteAllBytes(loaderPath, [1, 2, 3, 4]);
        var loader = new MtkDaLoaderProfile
        {
            ProfileId = "da-6762", DisplayName = "MT6762 DA", Chipset = "MT6762", Product = "dandelion", FilePath = loaderPath, FileName = "MTK_AllInOne_DA.bin",
            IsEnabled = true, Sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(loaderPath))), SourceName = "shop", LicenseNote = "own"
        };
        var engine = new MtkEngineProfile { ProfileName = "dry" };
        var settings = new MtkEngineSettings { MtkLoaderAutoSelectEnabled = true, MtkLoaderAllowManualOverride = true, MtkLoaderRequireHashValidation = true };
        var selector = new MtkLoaderAutoSelectionService();
        var chosen = selector.Select(device, Redmi, engine, MtkOperationType.UnlockBootloader, [loader], new MtkAuthorizedLoaderLibrary(), settings);
        Assert.True(chosen.SelectionStatus == MtkLoaderSelectionStatus.Ready, string.Join(" | ", chosen.Candidates.SelectMany(c => c.BlockingReasons)));
        Assert.Equal("da-6762", chosen.SelectedLoaderProfile?.ProfileId);
        settings.MtkLoaderAutoSelectEnabled = false;
        Assert.Equal(MtkLoaderSelectionStatus.Missing, selector.Select(device, Redmi, engine, MtkOperationType.UnlockBootloader, [loader], new MtkAuthorizedLoaderLibrary(), settings).SelectionStatus);

        // The dry-run engine is all this code has: the plan stays a dry run and the gate refuses a real start.
        var adapter = new DryRunMtkEngineAdapter();
        var engineStatus = adapter.GetStatus(engine);
        var plan = new MtkUnlockPlanBuilder().Build(MtkOperationType.UnlockBootloader, device, support, engineStatus);
        Assert.True(plan.IsDryRun);
        Assert.False(plan.CanExecute);
        var gate = new MtkSafetyGateService();
        var checks = gate.BuildChecks(MtkOperationType.UnlockBootloader, device, support);
        Assert.False(gate.CanStart(MtkOperationType.UnlockBootloader, device, unknown, engineStatus, checks, out var reason));
        Assert.Equal("Cihaz destek matrisinde yok.", reason);
        Assert.False(gate.CanStart(MtkOperationType.RelockBootloader, device, support, MtkEngineStatus.ExternalReady, checks, out reason));
        Assert.Equal("Relock icin bootloader Unlocked okunmali.", reason);
        // Every required confirmation opens the gate's safety step; one left unticked names what is missing.
        checks.Checks.ForEach(check => check.Confirmed = true);
        Assert.True(gate.CanStart(MtkOperationType.UnlockBootloader, device, support, MtkEngineStatus.ExternalReady, checks, out reason), reason);
        checks.Checks[1].Confirmed = false;
        Assert.False(gate.CanStart(MtkOperationType.UnlockBootloader, device, support, MtkEngineStatus.ExternalReady, checks, out reason));
        Assert.Contains(checks.Checks[1].Text, reason);
        Assert.Contains(checks.Checks[1].Id, checks.Message);
        var dryRun = await adapter.ExecuteAsync(plan, device, engine, CancellationToken.None);
        Assert.True(dryRun.IsDryRun && dryRun.Success);
        Assert.Equal(plan.Commands.Count, dryRun.Logs.Count);

        var lab = new MtkLabVerificationService();
        var session = lab.CreateSession("teknisyen", device, support, engine, engineStatus, checks);
        // The loader match as the window runs it, from the stored loader profiles and settings.
        var loaderProfiles = new MtkDaLoaderProfileService();
        loaderProfiles.SaveProfiles([loader]);
        var loaderMatch = new MtkDaLoaderMatchService().Match(device, support, engine, MtkOperationType.UnlockBootloader);
        File.Delete(loaderProfiles.ProfilesPath);
        Assert.Equal("da-6762", loaderMatch.Profile?.ProfileId);
        var eligibility = new MtkOperationEligibilityService().Evaluate(MtkOperationType.UnlockBootloader, device, support, engineStatus, engine, checks, new MtkCertificationResult(), loaderMatch);
        Assert.DoesNotContain("Bu cihaz icin DA/Loader profili eksik.", eligibility.DisabledReasons);
        Assert.Contains("Bu cihaz icin DA/Loader profili eksik.", new MtkOperationEligibilityService().Evaluate(MtkOperationType.UnlockBootloader, device, support, engineStatus, engine, checks, new MtkCertificationResult()).Summary);
        lab.RunReadOnlyTests(session, device, support, engine, engineStatus, checks, validation, eligibility);
        lab.RunDryRunSimulation(session, plan, plan, eligibility, eligibility, dryRun);
        Assert.Equal(session.Steps.Count, session.Steps.Select(step => step.StepName).Distinct().Count());
        // A passed dry run with a named engine profile, but no certification, is recommended for the profile-ready tier.
        Assert.Equal(MtkLabRecommendation.PromoteToTier4_ProfileReady, new MtkLabRecommendationService().BuildRecommendation(session, out _));
        var noDevice = lab.CreateSession("teknisyen", new MtkDeviceInfo(), unknown, engine, engineStatus, checks);
        lab.RunReadOnlyTests(noDevice, new MtkDeviceInfo(), unknown, engine, engineStatus, checks, validation, eligibility);
        // Without a device the read-only run is blocked, and every operation stays closed.
        Assert.Equal(MtkLabRecommendation.BlockAllOperations, new MtkLabRecommendationService().BuildRecommendation(noDevice, out _));
        var reports = new MtkLabReportService();
        var report = await reports.SaveAsync(session, CancellationToken.None);
        Assert.True(File.Exists(report));
        Assert.Equal(0, Assert.Single(reports.LoadHistory(), item => item.ReportPath == report).BlockingCount);

        var source = Path.Combine(folder, "matrix.json");
        File.WriteAllText(source, JsonSerializer.Serialize(matrix, new JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } }));
        var io = new MtkSupportMatrixImportExportService();
        var imported = await io.ImportSupportMatrixAsync(source, overwrite: true, CancellationToken.None);
        Assert.True(imported.Success, imported.Message);
        Assert.Equal((2, 1, 1), (imported.RecordCount, imported.SupportedCount, imported.CandidateCount));
        Assert.Equal(MtkSupportMatchType.Product, MtkSupportMatrixService.Match(device).MatchType);
        var exported = Path.Combine(folder, "export.json");
        Assert.True((await io.ExportSupportMatrixAsync(exported, CancellationToken.None)).Success);
        Assert.Equal(File.ReadAllText(source), File.ReadAllText(exported));
        Directory.Delete(folder, true);
    }
}
