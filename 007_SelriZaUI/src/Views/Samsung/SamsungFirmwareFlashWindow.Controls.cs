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
    }
}
