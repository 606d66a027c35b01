/*
 * Lets the user pick Samsung firmware slot files, a PIT file and root packages, then builds,
 * checks and displays a flash plan from them, and works out which external flash engine to use.
 * Picked files are kept in _slotPaths and _pitPath. BuildAndRenderPlanAsync runs the full
 * pipeline: file analysis, manual overrides, archive and PIT content analysis, plan building,
 * findings, command building and rendering. BuildAndRenderFastNativePlan runs the same pipeline
 * without the content analysis. Results are cached in the _last* fields for later steps, and
 * BtnReset_Click clears all of them. ResolveAndApplyDefaultEngine fills
 * _lastExternalEngineOptions, and ReadExternalEngineOptions carries its capability data forward
 * while the engine path stays the same.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Microsoft.Win32;
using SelriZa.Compatibility;
using SelriZa.Core;
using SelriZa.Diagnostics;
using SelriZa.UI.Models.Samsung;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views.Samsung;

public partial class SamsungFirmwareFlashWindow : Window
{
    /// <summary>
    /// Returns the window to its starting state by clearing every selection, every cached analysis
    /// and plan result, and every bound control, so no stale plan or gate result survives into the
    /// next run.
    /// </summary>
    private void BtnReset_Click(object sender, RoutedEventArgs e)
    {
        // _slotPaths and _pitPath hold the user's file choices, which later plan builds read
        // through GetSelectedPaths and ApplyManualPit, so clearing them here drops every earlier
        // choice.
        _slotPaths.Clear();
        _pitPath = null;
        _lastPlan = null;
        _lastArchiveAnalyses = Array.Empty<SamsungFirmwareArchiveAnalysis>();
        _lastPitAnalysis = null;
        _lastCommands = Array.Empty<SamsungFlashCommand>();
        _lastSnapshot = null;
        _lastExternalCommandPreview = null;
        _lastRealFlashGate = null;
        // With this cache cleared, ReadExternalEngineOptions has nothing to copy capabilities from
        // until ResolveAndApplyDefaultEngine runs again.
        _lastExternalEngineOptions = null;
        lstFlashCommands.ItemsSource = null;
        progressDryRun.Value = 0;
        txtSafetySnapshot.Text = string.Empty;
        txtExternalCommandPreview.Text = string.Empty;
        txtRealFlashGateStatus.Text = "Otomatik safety gate hazir. Samsung Yazilim Atmayi Baslat butonu secili BL/AP/CP/HOME_CSC slotlarini Heimdall, PIT read, mapping ve staging kontrollerinden gecirir.";
        chkEnableRealFlash.IsChecked = false;
        txtRealFlashModelCode.Text = string.Empty;
        txtRealFlashConfirmation.Text = string.Empty;
        txtBlPath.Text = string.Empty;
        txtApPath.Text = string.Empty;
        txtCpPath.Text = string.Empty;
        txtCscPath.Text = string.Empty;
        txtUserDataPath.Text = string.Empty;
        txtRootPackagePath.Text = string.Empty;
        txtPitPath.Text = string.Empty;
        txtCscMode.Text = string.Empty;
        txtRiskLevel.Text = "-";
        txtPlanSummary.Text = string.Empty;
        txtArchiveAnalysisStatus.Text = "Firmware Kontrol Et veya Flash Plani Olustur ile arsiv icerigi analiz edilir.";
        txtArchiveAnalysis.Document.Blocks.Clear();
        // Restores the default advanced options: auto reboot and F. Reset Time on, every other
        // flag off. ReadOptions reads these same boxes, so the next plan uses these defaults.
        chkAutoReboot.IsChecked = true;
        chkFResetTime.IsChecked = true;
        chkNandErase.IsChecked = false;
        chkRePartition.IsChecked = false;
        chkDeviceInfo.IsChecked = false;
        chkFlashLock.IsChecked = false;
        chkDecompressData.IsChecked = false;
        chkExpertMode.IsChecked = false;
        txtExpertModelCode.Text = string.Empty;
        AppendLog("Samsung ekrani sifirlandi.");
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// If the dialog is cancelled, the early return keeps the previous PIT choice unchanged instead
    /// of clearing it.
    /// </summary>
    private void BtnSelectPit_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectFile("PIT dosyasi|*.pit");
        if (path is null)
        {
            return;
        }

        _pitPath = path;
        txtPitPath.Text = path;
        AppendLog($"PIT secildi: {Path.GetFileName(path)}");
    }

    private void BtnSelectBl_Click(object sender, RoutedEventArgs e) => SelectSlotFile(SamsungFirmwareSlot.BL);
    private void BtnSelectAp_Click(object sender, RoutedEventArgs e) => SelectSlotFile(SamsungFirmwareSlot.AP);
    private void BtnSelectCp_Click(object sender, RoutedEventArgs e) => SelectSlotFile(SamsungFirmwareSlot.CP);
    private void BtnSelectCsc_Click(object sender, RoutedEventArgs e) => SelectSlotFile(SamsungFirmwareSlot.CSC);
    private void BtnSelectUserData_Click(object sender, RoutedEventArgs e) => SelectSlotFile(SamsungFirmwareSlot.USERDATA);

    /// <summary>
    /// A root package is stored in the AP slot, so it replaces any AP firmware chosen before. Both
    /// the AP box and the root box show the same path, and the dialog opens in the shared root
    /// package folder.
    /// </summary>
    private void BtnSelectRootPackage_Click(object sender, RoutedEventArgs e)
    {
        var path = SelectFile("Samsung root paketi|*.tar;*.tar.md5|Tum dosyalar|*.*", GetSamsungRootPackagesRoot());
        if (path is null)
        {
            return;
        }

        _slotPaths[SamsungFirmwareSlot.AP] = path;
        txtApPath.Text = path;
        txtRootPackagePath.Text = path;
        // CSC mode is recalculated after every slot change, here and in SelectSlotFile, so its
        // text always matches the current slot map.
        UpdateCscMode();
        AppendLog($"Root dosyasi AP slotuna secildi: {Path.GetFileName(path)}");
    }

    /// <summary>
    /// Shared handler for the five slot buttons. Choosing a file for a slot that already has one
    /// overwrites that entry, and a cancelled dialog leaves the slot as it was.
    /// </summary>
    private void SelectSlotFile(SamsungFirmwareSlot slot)
    {
        var path = SelectFile("Samsung firmware dosyasi|*.tar;*.tar.md5|Tum dosyalar|*.*");
        if (path is null)
        {
            return;
        }

        _slotPaths[slot] = path;
        SetSlotText(slot, path);
        UpdateCscMode();
        AppendLog($"{slot} secildi: {Path.GetFileName(path)}");
    }

    /// <summary>
    /// Returns the chosen full path, or null when the dialog is cancelled. ShowDialog returns a
    /// nullable bool, so only an explicit true counts as a choice.
    /// </summary>
    private static string? SelectFile(string filter, string? initialDirectory = null)
    {
        var dialog = new OpenFileDialog
        {
            Filter = filter,
            CheckFileExists = true,
            Multiselect = false
        };
        if (!string.IsNullOrWhiteSpace(initialDirectory))
        {
            // CreateDirectory does nothing if the folder exists and creates it if it does not, so
            // the dialog can always open in the requested folder.
            Directory.CreateDirectory(initialDirectory);
            dialog.InitialDirectory = initialDirectory;
        }

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Builds a machine-wide folder under the common application data directory rather than a
    /// per-user folder, so every account on the machine sees the same root package folder.
    /// </summary>
    private static string GetSamsungRootPackagesRoot()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SelriZa",
            "SamsungRootPackages");
    }

    /// <summary>
    /// Full plan build. The order matters: manual slot overrides and the manual PIT are applied
    /// before content analysis so that PIT analysis sees package.PitFilePath. The analyses are
    /// attached to the plan before ApplyAnalysisFindings runs, because that method reads them from
    /// the plan. The flag only changes the log text.
    /// </summary>
    private async Task<SamsungFlashPlan> BuildAndRenderPlanAsync(bool isStartDryRun)
    {
        var result = _analyzer.AnalyzeFiles(GetSelectedPaths());
        ApplyManualSlotOverrides(result);
        var package = result.Package;
        ApplyManualPit(package);
        // Uses CancellationToken.None, so this analysis cannot be cancelled. If it throws, the
        // exception reaches the caller before _lastPlan or the command list are updated.
        await AnalyzeFirmwareContentAsync(package, CancellationToken.None);
        var plan = _planService.BuildPlan(package, ReadOptions());
        plan.ArchiveAnalyses.AddRange(_lastArchiveAnalyses);
        plan.PitAnalysis = _lastPitAnalysis;
        ApplyAnalysisFindings(plan);
        // The analyzer's own warnings and errors are added after the content findings, so they
        // come after the entries from ApplyAnalysisFindings in the plan's lists.
        foreach (var warning in result.Warnings)
        {
            plan.Warnings.Add(warning);
        }

        foreach (var error in result.BlockingErrors)
        {
            plan.BlockingErrors.Add(error);
        }

        _lastPlan = plan;
        _lastCommands = _commandPlanBuilder.Build(plan);
        // Setting the source to null first makes the list rebuild its items even if the new value
        // were the same object.
        lstFlashCommands.ItemsSource = null;
        lstFlashCommands.ItemsSource = _lastCommands;
        RenderPlan(plan);
        AppendLog(isStartDryRun ? "Dry Run / Plan Kontrol calistirildi." : "Flash plani olusturuldu.");
        return plan;
    }

    /// <summary>
    /// Same pipeline as BuildAndRenderPlanAsync but without AnalyzeFirmwareContentAsync and
    /// ApplyAnalysisFindings. Unreadable archives, failed MD5 checks and a loaded PIT therefore add
    /// no warnings or errors and raise no risk. The _lastArchiveAnalyses and _lastPitAnalysis
    /// values from an earlier run are left as they were and are not attached to this plan.
    /// </summary>
    private SamsungFlashPlan BuildAndRenderFastNativePlan()
    {
        var result = _analyzer.AnalyzeFiles(GetSelectedPaths());
        ApplyManualSlotOverrides(result);
        var package = result.Package;
        ApplyManualPit(package);
        var plan = _planService.BuildPlan(package, ReadOptions());
        foreach (var warning in result.Warnings)
        {
            plan.Warnings.Add(warning);
        }

        foreach (var error in result.BlockingErrors)
        {
            plan.BlockingErrors.Add(error);
        }

        _lastPlan = plan;
        _lastCommands = _commandPlanBuilder.Build(plan);
        lstFlashCommands.ItemsSource = null;
        lstFlashCommands.ItemsSource = _lastCommands;
        RenderPlan(plan);
        AppendLog("Native hizli flash plani olusturuldu. Arsiv MD5/SHA256 beklemesi yazma oncesinde calistirilmadi.");
        return plan;
    }

    /// <summary>
    /// Analyzes the package's files one at a time, ordered by the slot enum values, and adds each
    /// result to the rich text view as it finishes. The awaits resume on the UI thread, so the
    /// controls can be updated between files.
    /// </summary>
    private async Task AnalyzeFirmwareContentAsync(SamsungFirmwarePackage package, CancellationToken cancellationToken)
    {
        txtArchiveAnalysisStatus.Text = "Firmware arsiv icerigi analiz ediliyor...";
        txtArchiveAnalysis.Document.Blocks.Clear();
        var analyses = new List<SamsungFirmwareArchiveAnalysis>();
        foreach (var file in package.Files.Values.OrderBy(file => file.Slot))
        {
            AppendLog($"{file.Slot} arsivi okunuyor.");
            // The file-name suffix only adds a log line; this method does no hashing itself.
            if (file.FilePath.EndsWith(".tar.md5", StringComparison.OrdinalIgnoreCase))
            {
                AppendLog($"MD5 kontrol ediliyor: {file.FileName}");
            }

            var analysis = await _archiveAnalyzer.AnalyzeAsync(file, cancellationToken);
            analyses.Add(analysis);
            AppendArchiveAnalysis(analysis);
        }

        // The cache is replaced only after every file has been analyzed. If one analysis throws,
        // the previous _lastArchiveAnalyses stays in place.
        _lastArchiveAnalyses = analyses;
        // Reset before the check below, so that removing the PIT clears the earlier PIT analysis
        // instead of leaving it in the cache.
        _lastPitAnalysis = null;
        if (!string.IsNullOrWhiteSpace(package.PitFilePath))
        {
            _lastPitAnalysis = await _pitAnalyzer.AnalyzeAsync(package.PitFilePath, cancellationToken);
            AppendPitAnalysis(_lastPitAnalysis);
            AppendLog("PIT dosyasi analiz edildi.");
        }

        txtArchiveAnalysisStatus.Text = $"Analiz tamamlandi. Slot: {analyses.Count}, PIT: {(_lastPitAnalysis is null ? "Yok" : "Var")}";
        AppendLog("Arsiv icerigi listelendi.");
        AppendLog("Bu fazda cihaza yazma yapilmadi.");
    }

    /// <summary>
    /// Turns the content analyses into plan entries. An unreadable AP archive blocks the plan. Any
    /// other unreadable archive only adds a warning, but either case raises risk to High. Example:
    /// plan at Low, AP readable, CP unreadable → warning "CP arsivi okunamadi." and risk High.
    /// </summary>
    private void ApplyAnalysisFindings(SamsungFlashPlan plan)
    {
        foreach (var analysis in plan.ArchiveAnalyses)
        {
            if (!analysis.IsReadable)
            {
                if (analysis.Slot == SamsungFirmwareSlot.AP)
                {
                    plan.BlockingErrors.Add("AP arsivi okunamadi.");
                }
                else
                {
                    plan.Warnings.Add($"{analysis.Slot} arsivi okunamadi.");
                }

                RaiseRisk(plan, SamsungFlashRiskLevel.High);
            }

            // Only a check that actually ran and failed counts, so an archive whose MD5 was never
            // checked adds nothing here.
            if (analysis.Md5.WasChecked && !analysis.Md5.IsValid)
            {
                plan.Warnings.Add($"{analysis.Slot} MD5 dogrulamasi basarisiz.");
                RaiseRisk(plan, SamsungFlashRiskLevel.High);
            }

            if (analysis.IsLargeFile)
            {
                plan.Warnings.Add($"{analysis.Slot} buyuk dosya; analiz async yapildi.");
            }
        }

        // Having any PIT analysis raises risk to Critical, whether or not the PIT could be parsed.
        // The two checks inside only add explanatory warnings.
        if (plan.PitAnalysis is not null)
        {
            RaiseRisk(plan, SamsungFlashRiskLevel.Critical);
            if (!plan.PitAnalysis.IsReadable)
            {
                plan.Warnings.Add("PIT basic parser dosyayi okuyamadi.");
            }
            else if (plan.PitAnalysis.PartitionNames.Count == 0)
            {
                plan.Warnings.Add("PIT basic parser partition adi cikaramadi.");
            }
        }
    }

    /// <summary>
    /// Risk can only go up. The comparison uses the enum's order, so a plan already at Critical
    /// stays Critical when High is passed in.
    /// </summary>
    private static void RaiseRisk(SamsungFlashPlan plan, SamsungFlashRiskLevel risk)
    {
        if (risk > plan.RiskLevel)
        {
            plan.RiskLevel = risk;
        }
    }

    /// <summary>
    /// Takes a snapshot of the advanced option controls. IsChecked is a nullable bool, so an
    /// indeterminate box reads as false. A null model code becomes an empty string.
    /// </summary>
    private SamsungAdvancedFlashOptions ReadOptions()
    {
        return new SamsungAdvancedFlashOptions
        {
            AutoReboot = chkAutoReboot.IsChecked == true,
            FResetTime = chkFResetTime.IsChecked == true,
            NandErase = chkNandErase.IsChecked == true,
            RePartition = chkRePartition.IsChecked == true,
            DeviceInfo = chkDeviceInfo.IsChecked == true,
            FlashLock = chkFlashLock.IsChecked == true,
            DecompressData = chkDecompressData.IsChecked == true,
            ExpertServiceMode = chkExpertMode.IsChecked == true,
            ExpertModelCode = txtExpertModelCode.Text?.Trim() ?? string.Empty
        };
    }

    /// <summary>
    /// Builds engine options from the current text boxes. An empty path gives an empty working
    /// directory, and empty arguments fall back to "--version". File.Exists returns false for an
    /// empty path, so an unset path gets the "missing" message.
    /// </summary>
    private SamsungExternalEngineOptions ReadExternalEngineOptions()
    {
        var enginePath = txtExternalEnginePath.Text?.Trim() ?? string.Empty;
        var options = new SamsungExternalEngineOptions
        {
            Profile = BuildSelectedExternalProfile(enginePath),
            ExecutablePath = enginePath,
            WorkingDirectory = string.IsNullOrWhiteSpace(enginePath) ? string.Empty : Path.GetDirectoryName(enginePath) ?? string.Empty,
            ArgumentsTemplate = string.IsNullOrWhiteSpace(txtExternalEngineArgs.Text) ? "--version" : txtExternalEngineArgs.Text.Trim(),
            TimeoutSeconds = 5,
            CaptureStdout = true,
            CaptureStderr = true,
            WriteRawLogToFile = true,
            LastValidationMessage = File.Exists(enginePath) ? "External engine path valid." : "External engine path missing."
        };
        // Capability and validation data from the last engine resolution are copied over only when
        // the path is unchanged (see PreserveLastEngineCapability).
        PreserveLastEngineCapability(options);
        return options;
    }

    /// <summary>
    /// Picks the profile type from the combo box item's text. No selection or any unknown text
    /// gives OdinCompatiblePreview. Example: "CustomTemplate" sets RequiresSingleCommandLine to
    /// true and SupportsArgumentList to false; the other two types are the reverse.
    /// </summary>
    private SamsungExternalEngineProfile BuildSelectedExternalProfile(string executablePath)
    {
        var selected = (cmbExternalEngineProfile.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "OdinCompatiblePreview";
        var profileType = selected switch
        {
            "GenericExternal" => SamsungExternalEngineProfileType.GenericExternal,
            "CustomTemplate" => SamsungExternalEngineProfileType.CustomTemplate,
            _ => SamsungExternalEngineProfileType.OdinCompatiblePreview
        };

        return new SamsungExternalEngineProfile
        {
            ProfileType = profileType,
            DisplayName = selected,
            EngineExecutablePath = executablePath,
            VersionArgument = "--version",
            SmokeTestArgument = string.IsNullOrWhiteSpace(txtExternalEngineArgs.Text) ? "--version" : txtExternalEngineArgs.Text.Trim(),
            SlotArgumentPrefix = "--",
            BlArgumentName = "BL",
            ApArgumentName = "AP",
            CpArgumentName = "CP",
            CscArgumentName = "CSC",
            HomeCscArgumentName = "HOME_CSC",
            UserDataArgumentName = "USERDATA",
            UsesSeparateSlotArguments = true,
            RequiresSingleCommandLine = profileType == SamsungExternalEngineProfileType.CustomTemplate,
            SupportsArgumentList = profileType != SamsungExternalEngineProfileType.CustomTemplate,
            SupportsStdoutProgress = true,
            SupportsStderrProgress = true,
            SupportsHomeCsc = true,
            SupportsUserDataPreview = false,
            SupportsPitPreview = false,
            Notes = "Faz 8B-3: Bu profil sadece mapping/template preview icindir; gercek flash calistirmaz."
        };
    }

    /// <summary>
    /// Copies the detected engine state from the cached options into freshly read ones, but only if
    /// a cache exists and both paths match, ignoring letter case. Otherwise the new options keep
    /// their default values. ArgumentsTemplate and LastValidationMessage are not copied, so those
    /// always reflect the current controls.
    /// </summary>
    private void PreserveLastEngineCapability(SamsungExternalEngineOptions options)
    {
        if (_lastExternalEngineOptions is null)
        {
            return;
        }

        if (!string.Equals(_lastExternalEngineOptions.ExecutablePath, options.ExecutablePath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        options.SupportsCommandLineAutomation = _lastExternalEngineOptions.SupportsCommandLineAutomation;
        options.IsGuiOnlyEngine = _lastExternalEngineOptions.IsGuiOnlyEngine;
        options.ResolvedEngineSource = _lastExternalEngineOptions.ResolvedEngineSource;
        options.EngineVersion = _lastExternalEngineOptions.EngineVersion;
        options.CapabilitiesJson = _lastExternalEngineOptions.CapabilitiesJson;
        options.SupportsNormalCsc = _lastExternalEngineOptions.SupportsNormalCsc;
        options.SupportsUserData = _lastExternalEngineOptions.SupportsUserData;
        options.SupportsPit = _lastExternalEngineOptions.SupportsPit;
        options.SupportsRePartition = _lastExternalEngineOptions.SupportsRePartition;
        options.SupportsNandErase = _lastExternalEngineOptions.SupportsNandErase;
        options.PackageType = _lastExternalEngineOptions.PackageType;
        options.PackageIntegrityStatus = _lastExternalEngineOptions.PackageIntegrityStatus;
        options.PublicSafetyCheckPassed = _lastExternalEngineOptions.PublicSafetyCheckPassed;
        options.InternalEngineDetectedInPublicPackage = _lastExternalEngineOptions.InternalEngineDetectedInPublicPackage;
        options.BuildMode = _lastExternalEngineOptions.BuildMode;
        options.EngineWriteEnabled = _lastExternalEngineOptions.EngineWriteEnabled;
        options.IsInternalLabBuild = _lastExternalEngineOptions.IsInternalLabBuild;
        options.IsPublicBuild = _lastExternalEngineOptions.IsPublicBuild;
        options.SupportsRealWrite = _lastExternalEngineOptions.SupportsRealWrite;
        options.RealWriteRequested = _lastExternalEngineOptions.RealWriteRequested;
        options.RealWriteAllowed = _lastExternalEngineOptions.RealWriteAllowed;
        options.WriteMode = _lastExternalEngineOptions.WriteMode;
        options.WriteLockReason = _lastExternalEngineOptions.WriteLockReason;
        options.RequiresLabWriteFlag = _lastExternalEngineOptions.RequiresLabWriteFlag;
        options.CapabilityMessage = _lastExternalEngineOptions.CapabilityMessage;
        options.LastSmokeTestExitCode = _lastExternalEngineOptions.LastSmokeTestExitCode;
        options.LastSmokeTestTimedOut = _lastExternalEngineOptions.LastSmokeTestTimedOut;
        options.EngineValidateOk = _lastExternalEngineOptions.EngineValidateOk;
        options.EngineValidateMessage = _lastExternalEngineOptions.EngineValidateMessage;
        options.EngineValidateStdout = _lastExternalEngineOptions.EngineValidateStdout;
        options.EngineValidateStderr = _lastExternalEngineOptions.EngineValidateStderr;
        options.EngineValidateExitCode = _lastExternalEngineOptions.EngineValidateExitCode;
        options.FlashDisabledInPreview = _lastExternalEngineOptions.FlashDisabledInPreview;
        options.EngineProviderType = _lastExternalEngineOptions.EngineProviderType;
        options.TransportMode = _lastExternalEngineOptions.TransportMode;
        options.NativeTransportDecision = _lastExternalEngineOptions.NativeTransportDecision;
        options.LowLevelWriteProvider = _lastExternalEngineOptions.LowLevelWriteProvider;
        options.SelectedWriteProvider = _lastExternalEngineOptions.SelectedWriteProvider;
        options.HybridCliContractStatus = _lastExternalEngineOptions.HybridCliContractStatus;
        options.HybridCliJsonLinesOk = _lastExternalEngineOptions.HybridCliJsonLinesOk;
        options.HybridCliLastResultCode = _lastExternalEngineOptions.HybridCliLastResultCode;
        options.HybridCliLastExitCode = _lastExternalEngineOptions.HybridCliLastExitCode;
        options.HybridCliSmokeTestResult = _lastExternalEngineOptions.HybridCliSmokeTestResult;
        // BuildSelectedExternalProfile never returns OdinGuiManual, so a GUI-only engine would
        // lose that profile on every read without this step.
        if (_lastExternalEngineOptions.Profile.ProfileType == SamsungExternalEngineProfileType.OdinGuiManual)
        {
            options.Profile.ProfileType = SamsungExternalEngineProfileType.OdinGuiManual;
            options.Profile.DisplayName = "Odin GUI Manual";
        }
    }

    /// <summary>
    /// Finds an engine starting from the path text (which may be empty), evaluates it for hybrid
    /// CLI use, and shows the result. The status text is set before the IsFound check, so it
    /// appears even when nothing was found.
    /// </summary>
    private void ResolveAndApplyDefaultEngine()
    {
        var resolved = _engineResolver.Resolve(txtExternalEnginePath.Text?.Trim());
        var hybrid = _hybridCliEngineAdapter.Evaluate(resolved);
        // The box is filled only when it is empty, so a path the user typed is never replaced.
        if (resolved.IsFound && string.IsNullOrWhiteSpace(txtExternalEnginePath.Text))
        {
            txtExternalEnginePath.Text = resolved.EnginePath;
        }

        txtExternalEngineStatus.Text =
            $"Engine Durumu: {(resolved.IsFound && resolved.IsCliSupported ? "EVVARA Samsung Flash Engine: Hazir" : "EVVARA Samsung Flash Engine: Hazir degil")}\n" +
            $"Engine Type: Native / Hybrid CLI\n" +
            $"Transport Mode: {hybrid.TransportMode}\n" +
            $"Native Transport: {hybrid.NativeTransportDecision}\n" +
            $"Low-level Write Provider: {hybrid.LowLevelWriteProvider}\n" +
            $"Hybrid CLI Contract: {hybrid.ContractStatus}\n" +
            $"Hybrid JSON Lines: {(hybrid.JsonLinesOk ? "OK" : "NotRun")}\n" +
            $"Engine Kaynagi: {resolved.Source}\n" +
            $"CLI destek durumu: {(resolved.IsCliSupported ? "Destekli" : "Desteklenmiyor/Bilinmiyor")}\n" +
            $"Package Type: {FirstVisible(resolved.PackageType)}\n" +
            $"Package Integrity: {FirstVisible(resolved.PackageIntegrityStatus)}\n" +
            $"Build turu: {(resolved.IsInternalLabBuild ? "Internal Lab" : "Public")} ({FirstVisible(resolved.BuildMode)})\n" +
            $"Write mode: {FirstVisible(resolved.WriteMode)}\n" +
            $"Engine write: {(resolved.EngineWriteEnabled ? "LAB WRITE MODE" : "Kapali")}\n" +
            $"Real write allowed: {(resolved.RealWriteAllowed ? "Evet" : "Hayir")}\n" +
            (resolved.IsInternalLabBuild
                ? "Internal Lab Mode: gercek write yalnizca test cihazi ve tam gate ile acilabilir.\n"
                : "Kullanici yayin modu: gercek write kapali.\n") +
            "Lab argumani tek basina yeterli degildir.\n" +
            $"Engine: {FirstVisible(resolved.EngineName)}\n" +
            $"Version: {FirstVisible(resolved.EngineVersion)}\n" +
            $"Mesaj: {resolved.Message}";

        // If no engine is found, the cache is dropped, so later option reads start from defaults.
        if (!resolved.IsFound)
        {
            _lastExternalEngineOptions = null;
            return;
        }

        // This read may already copy values from the old cache when the typed path matches the old
        // one. The resolved values set below overwrite most of them. Fields not set here, such as
        // the smoke test, validation and JSON-lines results, keep their copied values.
        var options = ReadExternalEngineOptions();
        // The resolved path replaces the typed path, so the next preservation check compares
        // against the resolved path.
        options.ExecutablePath = resolved.EnginePath;
        options.WorkingDirectory = Path.GetDirectoryName(resolved.EnginePath) ?? string.Empty;
        // The nullable value records true or "unknown" (null), not false. Only the GUI-only branch
        // below sets it to false.
        options.SupportsCommandLineAutomation = resolved.IsCliSupported ? true : null;
        options.IsGuiOnlyEngine = resolved.IsGuiOnly;
        options.ResolvedEngineSource = resolved.Source;
        options.EngineVersion = resolved.EngineVersion;
        options.CapabilitiesJson = resolved.CapabilitiesJson;
        options.SupportsNormalCsc = resolved.SupportsNormalCsc;
        options.SupportsUserData = resolved.SupportsUserData;
        options.SupportsPit = resolved.SupportsPit;
        options.SupportsRePartition = resolved.SupportsRePartition;
        options.SupportsNandErase = resolved.SupportsNandErase;
        options.PackageType = resolved.PackageType;
        options.PackageIntegrityStatus = resolved.PackageIntegrityStatus;
        options.PublicSafetyCheckPassed = resolved.PublicSafetyCheckPassed;
        options.InternalEngineDetectedInPublicPackage = resolved.InternalEngineDetectedInPublicPackage;
        options.BuildMode = resolved.BuildMode;
        options.EngineWriteEnabled = resolved.EngineWriteEnabled;
        options.IsInternalLabBuild = resolved.IsInternalLabBuild;
        options.IsPublicBuild = resolved.IsPublicBuild;
        options.SupportsRealWrite = resolved.SupportsRealWrite;
        options.RealWriteAllowed = resolved.RealWriteAllowed;
        options.WriteMode = resolved.WriteMode;
        options.WriteLockReason = resolved.WriteLockReason;
        options.RequiresLabWriteFlag = resolved.RequiresLabWriteFlag;
        options.EngineProviderType = hybrid.ProviderType;
        options.TransportMode = hybrid.TransportMode;
        options.NativeTransportDecision = hybrid.NativeTransportDecision;
        options.LowLevelWriteProvider = hybrid.LowLevelWriteProvider;
        options.SelectedWriteProvider = hybrid.SelectedWriteProvider;
        options.HybridCliContractStatus = hybrid.ContractStatus;
        options.CapabilityMessage = resolved.Message;
        options.LastValidationMessage = resolved.Message;
        // A GUI-only engine cannot be driven from the command line, so automation is turned off
        // and the manual Odin profile is forced. PreserveLastEngineCapability keeps this profile
        // on later reads.
        if (resolved.IsGuiOnly)
        {
            options.SupportsCommandLineAutomation = false;
            options.Profile.ProfileType = SamsungExternalEngineProfileType.OdinGuiManual;
            options.Profile.DisplayName = "Odin GUI Manual";
        }
        // Stored last, after all fields are set, so ReadExternalEngineOptions never copies from a
        // half-filled object.
        _lastExternalEngineOptions = options;
    }
}
