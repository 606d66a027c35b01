/*
 * Builds this window's whole interface in code as one vertical stack inside a scroll viewer, and
 * assembles a lab test package from a flash plan. InitializeComponent creates every control
 * through small static helpers, keeps each one in a field and wires buttons, selectors and check
 * boxes to their handlers. The package builder walks the plan's selected files and pairs each one
 * with its archive analysis by slot. Where the transfer check passes, it copies the file to a test
 * location and records per-file start and finish flags along with an overall status.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using SelriZa.UI.Models.Samsung;
using SelriZa.UI.Services;
using SelriZa.UI.Services.Samsung;
using Forms = System.Windows.Forms;

namespace SelriZa.UI.Views.Samsung
{
    public partial class SamsungFirmwareFlashWindow : Window
    {
        /// <summary>
        /// Matches a whole line such as "boot.img transfer %100", capturing name "boot.img" and
        /// percent "100"; the lazy name stops at the last " transfer %", and the percent group
        /// takes one to three digits without limiting them to 100.
        /// </summary>
        private static readonly Regex NativeTransferProgressRegex = new(
            @"^(?<name>.+?) transfer %(?<percent>\d{1,3})$",
            RegexOptions.Compiled);

        /// <summary>
        /// The _contentLoaded flag turns repeated calls into no-ops, so controls and event
        /// subscriptions are never duplicated; controls appear top to bottom in the order they are
        /// added to root.
        /// </summary>
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }

            _contentLoaded = true;

            var root = new StackPanel { Margin = new Thickness(12) };

            txtConnectionState = AddTextBlock(root);

            cmbDetectedSamsungDevices = new ComboBox { Margin = new Thickness(0, 4, 0, 4) };
            cmbDetectedSamsungDevices.SelectionChanged += CmbDetectedSamsungDevices_SelectionChanged;
            root.Children.Add(cmbDetectedSamsungDevices);

            txtDetectedDeviceDetails = AddTextBlock(root);
            txtDriverMessage = AddTextBlock(root);
            txtLastScanTime = AddTextBlock(root);
            txtPlanSummary = AddTextBlock(root);
            txtNativeTransferStatus = AddTextBlock(root);
            progressNativeTransfer = AddProgressBar(root);
            txtSamsungLog = AddRichTextBox(root);
            txtArchiveAnalysisStatus = AddTextBlock(root);
            txtArchiveAnalysis = AddRichTextBox(root);
            progressDryRun = AddProgressBar(root);

            lstFlashCommands = new ListView { Height = 160, Margin = new Thickness(0, 4, 0, 4) };
            root.Children.Add(lstFlashCommands);

            txtExternalEngineStatus = AddTextBlock(root);

            var engineButtons = AddButtonRow(root);
            AddButton(engineButtons, "Cihaz hazırlığı", BtnEngineDeviceReadiness_Click);
            AddButton(engineButtons, "Motoru algıla", BtnEngineDetect_Click);
            AddButton(engineButtons, "Handshake", BtnEngineHandshake_Click);
            AddButton(engineButtons, "Yazım hattı dry-run", BtnEngineWritePipelineDryRun_Click);
            AddButton(engineButtons, "Self-test", BtnEngineSelfTest_Click);
            AddButton(engineButtons, "Heimdall plan önizleme", BtnHeimdallPlanPreview_Click);
            AddButton(engineButtons, "Heimdall imajlarını hazırla", BtnHeimdallStageImages_Click);

            txtEngineDeviceReadiness = AddTextBlock(root);
            txtEngineSelfTest = AddTextBlock(root);
            txtTransferPlan = AddTextBlock(root);
            txtHeimdallPlan = AddTextBlock(root);

            var simulationButtons = AddButtonRow(root);
            AddButton(simulationButtons, "Sim: cihaz yok", BtnSimDeviceNotFound_Click);
            AddButton(simulationButtons, "Sim: AP eksik", BtnSimApMissing_Click);
            AddButton(simulationButtons, "Sim: PIT seçili", BtnSimPitSelected_Click);
            AddButton(simulationButtons, "Sim: USERDATA", BtnSimUserData_Click);
            AddButton(simulationButtons, "Sim: zaman aşımı", BtnSimTimeout_Click);
            AddButton(simulationButtons, "Sim: kullanıcı iptali", BtnSimUserCancel_Click);
            AddButton(simulationButtons, "Sim: yazım kapalı", BtnSimWriteDisabled_Click);

            txtRecoveryReadiness = AddTextBlock(root);

            cmbExternalEngineProfile = new ComboBox { Margin = new Thickness(0, 4, 0, 4) };
            root.Children.Add(cmbExternalEngineProfile);

            txtExternalEnginePath = AddTextBox(root);
            AddButton(AddButtonRow(root), "Motor seç", BtnSelectExternalEngine_Click);
            txtExternalEngineArgs = AddTextBox(root);
            AddButton(AddButtonRow(root), "Motor smoke test", BtnEngineSmokeTest_Click);

            chkSafetyAcknowledge = AddCheckBox(root, "Riskleri okudum ve anladım");
            AddButton(AddButtonRow(root), "Güvenlik özeti oluştur", BtnBuildSafetySnapshot_Click);
            txtSafetySnapshot = AddTextBlock(root);

            var previewButtons = AddButtonRow(root);
            AddButton(previewButtons, "Komut önizleme", BtnPreviewExternalCommand_Click);
            AddButton(previewButtons, "Önizleme logunu kaydet", BtnSaveExternalPreviewLog_Click);

            txtExternalCommandPreview = AddTextBox(root);
            txtExternalCommandPreview.IsReadOnly = true;
            txtExternalCommandPreview.TextWrapping = TextWrapping.Wrap;
            txtExternalCommandPreview.MinHeight = 60;

            txtEngineCrossCheck = AddTextBlock(root);
            txtLabReadiness = AddTextBlock(root);
            AddButton(AddButtonRow(root), "Lab test paketi oluştur", BtnCreateLabTestPackage_Click);
            txtLabTestPackage = AddTextBlock(root);

            chkEnableRealFlash = AddCheckBox(root, "Gerçek flashlamayı etkinleştir");
            txtRealFlashModelCode = AddTextBox(root);
            txtRealFlashConfirmation = AddTextBox(root);
            AddButton(AddButtonRow(root), "Kontrollü flash başlat", BtnStartControlledFlash_Click);
            txtRealFlashGateStatus = AddTextBlock(root);
            txtOperationLogPath = AddTextBlock(root);

            chkAutoReboot = AddCheckBox(root, "Auto Reboot");
            chkFResetTime = AddCheckBox(root, "F. Reset Time");
            chkDeviceInfo = AddCheckBox(root, "Device Info");
            chkFlashLock = AddCheckBox(root, "Flash Lock");
            chkDecompressData = AddCheckBox(root, "Decompress Data");

            chkExpertMode = AddCheckBox(root, "Expert Mode");
            chkExpertMode.Checked += ExpertModeChanged;
            chkExpertMode.Unchecked += ExpertModeChanged;

            txtExpertModelCode = AddTextBox(root);
            chkNandErase = AddCheckBox(root, "Nand Erase");
            chkRePartition = AddCheckBox(root, "Re-Partition");

            txtPitPath = AddTextBox(root);
            AddButton(AddButtonRow(root), "PIT seç", BtnSelectPit_Click);
            txtBlPath = AddTextBox(root);
            AddButton(AddButtonRow(root), "BL seç", BtnSelectBl_Click);
            txtApPath = AddTextBox(root);
            AddButton(AddButtonRow(root), "AP seç", BtnSelectAp_Click);
            txtCpPath = AddTextBox(root);
            AddButton(AddButtonRow(root), "CP seç", BtnSelectCp_Click);
            txtCscPath = AddTextBox(root);
            AddButton(AddButtonRow(root), "CSC seç", BtnSelectCsc_Click);
            txtCscMode = AddTextBlock(root);
            txtUserDataPath = AddTextBox(root);
            AddButton(AddButtonRow(root), "USERDATA seç", BtnSelectUserData_Click);
            txtRiskLevel = AddTextBlock(root);
            txtRootPackagePath = AddTextBox(root);
            AddButton(AddButtonRow(root), "Root paketi seç", BtnSelectRootPackage_Click);

            var actionButtons = AddButtonRow(root);
            AddButton(actionButtons, "Cihazları tara", BtnScanSamsungDevices_Click);
            AddButton(actionButtons, "Firmware klasörü seç", BtnSelectFirmwareFolder_Click);
            AddButton(actionButtons, "Firmware doğrula", BtnValidateFirmware_Click);
            AddButton(actionButtons, "Plan oluştur", BtnBuildPlan_Click);
            AddButton(actionButtons, "Dry-run başlat", BtnStartDryRun_Click);
            AddButton(actionButtons, "Root paketi oluştur", BtnCreateSamsungRootPackage_Click);
            AddButton(actionButtons, "Kontrollü flash başlat", BtnStartControlledFlash_Click);
            AddButton(actionButtons, "İptal", BtnCancelExecution_Click);
            AddButton(actionButtons, "Sıfırla", BtnReset_Click);
            AddButton(actionButtons, "Logu temizle", BtnClearSamsungLog_Click);
            AddButton(actionButtons, "Kapat", BtnClose_Click);

            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = root
            };
        }

        /// <summary>
        /// Each helper appends its control to the panel before returning it, so the caller's order
        /// of calls alone decides the layout position.
        /// </summary>
        private static TextBlock AddTextBlock(Panel panel)
        {
            var textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2)
            };
            panel.Children.Add(textBlock);
            return textBlock;
        }

        private static TextBox AddTextBox(Panel panel)
        {
            var textBox = new TextBox { Margin = new Thickness(0, 2, 0, 2) };
            panel.Children.Add(textBox);
            return textBox;
        }

        private static CheckBox AddCheckBox(Panel panel, string text)
        {
            var checkBox = new CheckBox
            {
                Content = text,
                Margin = new Thickness(0, 2, 0, 2)
            };
            panel.Children.Add(checkBox);
            return checkBox;
        }

        private static ProgressBar AddProgressBar(Panel panel)
        {
            var progressBar = new ProgressBar
            {
                Height = 14,
                Minimum = 0,
                Maximum = 100,
                Margin = new Thickness(0, 4, 0, 4)
            };
            panel.Children.Add(progressBar);
            return progressBar;
        }

        private static RichTextBox AddRichTextBox(Panel panel)
        {
            var richTextBox = new RichTextBox
            {
                Height = 160,
                IsReadOnly = true,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 4, 0, 4)
            };
            panel.Children.Add(richTextBox);
            return richTextBox;
        }

        private static WrapPanel AddButtonRow(Panel panel)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            panel.Children.Add(row);
            return row;
        }

        /// <summary>
        /// The click handler is attached here; the two "Kontrollü flash başlat" buttons both run
        /// the same handler.
        /// </summary>
        private static Button AddButton(Panel panel, string text, RoutedEventHandler handler)
        {
            var button = new Button
            {
                Content = text,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(0, 0, 6, 6)
            };
            button.Click += handler;
            panel.Children.Add(button);
            return button;
        }

        /// <summary>
        /// Produces a package record only and never flashes; fields about the detected device fall
        /// back to empty strings when no device is selected.
        /// </summary>
        private async Task<SamsungLabTestPackage> CreateControlledLabTestPackageAsync(
            string operationId,
            SamsungFlashPlan plan,
            CancellationToken cancellationToken)
        {
            var package = new SamsungLabTestPackage
            {
                CreatedUtc = DateTime.UtcNow,
                FirmwarePath = plan.Folder,
                DetectedModel = _selectedDetectedDevice?.DisplayName ?? "",
                DetectedModelCode = _selectedDetectedDevice?.ProductId ?? "",
                DetectedSerial = _selectedDetectedDevice?.PnpDeviceId ?? "",
                SelectedCsc = plan.SelectedCsc,
                OperationId = operationId,
                NativeTransferStatus = "mock-download plan hazır; gerçek yazım yok",
                DryRunSummary = plan.SlotSummary
            };

            foreach (var file in plan.SelectedFiles)
            {
                // Cancellation checked here propagates out of the method, but a cancellation
                // raised inside the copy below is caught by the general catch and recorded as a
                // transfer error.
                cancellationToken.ThrowIfCancellationRequested();
                // Takes the first analysis whose slot matches, or null when none does; that result
                // feeds the transfer check.
                var analysis = _lastArchiveAnalyses.FirstOrDefault(x => x.Slot == file.Slot);

                var lpFile = new SamsungLabTestPackageFile
                {
                    Slot = file.Slot,
                    FileName = file.FileName,
                    SourcePath = file.FullPath,
                    SizeBytes = file.SizeBytes,
                    Selected = file.IsSelected,
                    NativeTransferStarted = false,
                    NativeTransferFinished = false
                };

                if (CanRunNativeTransfer(file, analysis))
                {
                    try
                    {
                        // Model and region each fall back through the listed sources to "UNKNOWN",
                        // e.g. a plan with no Model and no selected device uses "UNKNOWN".
                        var testCopyPath = await CopyFirmwareFileToTestTempAsync(
                            operationId,
                            plan.Model ?? _selectedDetectedDevice?.DisplayName ?? "UNKNOWN",
                            plan.Csc ?? plan.CscMode ?? plan.RegionCode ?? "UNKNOWN",
                            file.FullPath,
                            cancellationToken);

                        lpFile.TestCopyPath = testCopyPath;
                        lpFile.NativeTransferStarted = true;
                        // Finished is true only when the copy returned a non-blank path.
                        lpFile.NativeTransferFinished = !string.IsNullOrWhiteSpace(testCopyPath);

                        package.NativeTransferStatus = "Condor-native dosya transferi denendi";
                    }
                    catch (Exception ex)
                    {
                        // The package-level status is overwritten per attempted file, so it
                        // reflects the last file that tried a transfer.
                        lpFile.NativeTransferStatus = "Transfer sırasında hata oluştu";
                        lpFile.NativeTransferStarted = true;
                        lpFile.NativeTransferFinished = false;
                        package.NativeTransferStatus = $"Transfer hatası: {ex.Message}";
                    }
                }

                package.SelectedFiles.Add(lpFile);
            }

            // When no file even started a transfer, both the status and the dry-run summary are
            // replaced with the not-supported messages.
            if (!package.SelectedFiles.Any(x => x.NativeTransferStarted || x.NativeTransferFinished))
            {
                package.NativeTransferStatus = "Native transfer desteklenmedi; ICondor ownership korunuyor";
                package.DryRunSummary = "Gerçek flashlama başlatılmadı. Firmware dosyası motor/Condor kapsamına aktarılmadı. Platform motoru hazır değilse motor tamamen hazır kabul edilmez.";
            }

            return package;
        }
    }
}
