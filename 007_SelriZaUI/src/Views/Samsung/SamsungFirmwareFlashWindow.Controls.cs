using System.Windows.Controls;

namespace SelriZa.UI.Views.Samsung
{
    /// <summary>
    /// The named controls of the window, which InitializeComponent (SamsungFirmwareFlashWindow.5)
    /// builds in code.
    /// </summary>
    public partial class SamsungFirmwareFlashWindow
    {
        private bool _contentLoaded;

        /// <summary>No markup is loaded, so there is nothing to connect.</summary>
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
        }

        internal TextBlock txtConnectionState = null!;
        internal TextBlock txtLastScanTime = null!;
        internal ComboBox cmbExternalEngineProfile = null!;
        internal TextBox txtExternalEnginePath = null!;
        internal TextBox txtExternalEngineArgs = null!;
        internal CheckBox chkSafetyAcknowledge = null!;
        internal TextBlock txtSafetySnapshot = null!;
        internal TextBox txtExternalCommandPreview = null!;
        internal CheckBox chkEnableRealFlash = null!;
        internal TextBox txtRealFlashModelCode = null!;
        internal TextBox txtRealFlashConfirmation = null!;
        internal CheckBox chkAutoReboot = null!;
        internal CheckBox chkFResetTime = null!;
        internal CheckBox chkDeviceInfo = null!;
        internal CheckBox chkFlashLock = null!;
        internal CheckBox chkDecompressData = null!;
        internal CheckBox chkExpertMode = null!;
        internal TextBox txtExpertModelCode = null!;
        internal CheckBox chkNandErase = null!;
        internal CheckBox chkRePartition = null!;
        internal TextBox txtPitPath = null!;
        internal TextBox txtBlPath = null!;
        internal TextBox txtApPath = null!;
        internal TextBox txtCpPath = null!;
        internal TextBox txtCscPath = null!;
        internal TextBlock txtCscMode = null!;
        internal TextBox txtUserDataPath = null!;
        internal TextBox txtRootPackagePath = null!;
        internal TextBlock txtRiskLevel = null!;
        internal ComboBox cmbDetectedSamsungDevices = null!;
        internal ListView lstFlashCommands = null!;
        internal ProgressBar progressDryRun = null!;
        internal ProgressBar progressNativeTransfer = null!;
        internal RichTextBox txtSamsungLog = null!;
        internal RichTextBox txtArchiveAnalysis = null!;
        internal TextBlock txtArchiveAnalysisStatus = null!;
        internal TextBlock txtDetectedDeviceDetails = null!;
        internal TextBlock txtDriverMessage = null!;
        internal TextBlock txtEngineCrossCheck = null!;
        internal TextBlock txtEngineDeviceReadiness = null!;
        internal TextBlock txtEngineSelfTest = null!;
        internal TextBlock txtExternalEngineStatus = null!;
        internal TextBlock txtHeimdallPlan = null!;
        internal TextBlock txtLabReadiness = null!;
        internal TextBlock txtLabTestPackage = null!;
        internal TextBlock txtNativeTransferStatus = null!;
        internal TextBlock txtOperationLogPath = null!;
        internal TextBlock txtPlanSummary = null!;
        internal TextBlock txtRealFlashGateStatus = null!;
        internal TextBlock txtRecoveryReadiness = null!;
        internal TextBlock txtTransferPlan = null!;

        /// <summary>The whole operation log as text (the log box keeps only its last lines); not shown.</summary>
        internal TextBox txtOperationLog = new();
    }
}
