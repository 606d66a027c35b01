/*
 * Builds the whole main window's control tree in code rather than markup. It creates each panel,
 * stores the controls that the rest of the partial class reads into internal fields, and attaches
 * click handlers defined elsewhere in the class. InitializeComponent must run before any of those
 * fields are read, since each stays null until it is assigned there. The helpers Stack, Layer and
 * Tabs add children in the order given, so argument order decides both on-screen order and, for
 * Layer, which element is drawn on top. The settings paths and UiSettings describe a JSON file
 * that holds the chosen theme.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using SelriZa.Backup;
using SelriZa.Core.Interfaces;
using SelriZa.Core.Models;
using SelriZa.Diagnostics;
using SelriZa.Compatibility;
using SelriZa.PanicArchive;
using SelriZa.UI.Views.License;
using SelriZa.UI.Services;
using Microsoft.Web.WebView2.Core;
using Forms = System.Windows.Forms;

namespace SelriZa.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Sits under the common application data directory, so a settings file here is shared by every
    /// Windows user on the machine rather than kept per user.
    /// </summary>
    private static readonly string UiSettingsFolder = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "SelriZa");

    /// <summary>
    /// Full path of the JSON settings file, placed directly inside the machine-wide SelriZa folder.
    /// </summary>
    private static readonly string UiSettingsPath = System.IO.Path.Combine(
        UiSettingsFolder,
        "ui-settings.json");

    /// <summary>
    /// Shape of the JSON settings document; when it is read with System.Text.Json, a file without a
    /// Theme property keeps the initializer value below.
    /// </summary>
    private sealed class UiSettings
    {
        /// <summary>
        /// Defaults to "Black" both for a new instance and for any file that omits the property.
        /// </summary>
        public string Theme { get; set; } = "Black";
    }

    /// <summary>
    /// Every control field below is assigned exactly once, inside InitializeComponent, as its
    /// control is created and placed in a panel.
    /// </summary>
    internal Border operationsPanel;
    internal Button btnRefreshDevices;
    internal Button btnDeviceReport;
    internal Button btnAppleServiceCenter;
    internal Button btnAndroidFaultAnalysis;
    internal Button btnAndroidToIphoneTransfer;
    internal Button btnBackupPhotos;
    internal Button btnBackupVideos;
    internal Button btnBackupContacts;
    internal Button btnRestoreBackup;
    internal Button btnDeviceHardwareTest;
    internal Button btnHardwareTestLogAnalysis;
    internal Button btnVirusScan;
    internal Button btnFirmwareDownloadCenter;
    internal Button btnImeiQuery;
    internal Button btnKnowledgeCenter;
    internal Button btnOpenWifiAdb;
    internal Button btnSamsungFirmwareFlash;
    internal Button btnXiaomiFastbootFlash;
    internal Button btnMtkUnlockRelock;
    internal Button btnMtkPartitionManager;
    internal TextBlock txtAppVersion;
    internal TextBlock txtConnectedDeviceMini;
    internal TextBlock txtLicenseStatus;
    internal Button btnLicenseLogout;

    internal Border updateInfoPanel;
    internal TextBlock txtUpdateTitle;
    internal TextBlock txtUpdateVersion;
    internal TextBlock txtUpdateNotes;
    internal TextBlock txtUpdateStatus;
    internal Button btnDownloadUpdate;

    internal Border appleDevicesWarningPanel;
    internal TextBlock txtAppleDevicesWarning;
    internal Button btnInstallAppleDevices;

    internal Grid dashboardPanel;
    internal Border deviceOverviewPanel;
    internal Image imgDeviceOverviewPhoto;
    internal TextBlock txtDeviceOverviewIcon;
    internal TextBlock txtDeviceOverviewTitle;
    internal TextBlock txtDeviceOverviewSubtitle;
    internal TextBlock txtOverviewModel;
    internal TextBlock txtOverviewAndroid;
    internal TextBlock txtOverviewCpu;
    internal TextBlock txtOverviewRam;
    internal TextBlock txtOverviewBattery;
    internal TextBlock txtOverviewStorage;
    internal TextBlock txtOverviewDisplay;
    internal TextBlock txtOverviewFps;
    internal TextBlock txtOverviewBatteryTemp;
    internal TextBlock txtOverviewConnection;
    internal Border overviewStatusBadge;
    internal Ellipse overviewStatusDot;
    internal TextBlock txtOverviewStatus;

    internal Border deviceInfoPanel;
    internal Border devicePresenceBadge;
    internal Ellipse devicePresenceDot;
    internal TextBlock txtDevicePresenceStatus;
    internal ComboBox cmbDevices;
    internal TextBlock txtDeviceName;
    internal TextBlock txtModel;
    internal TextBlock txtPlatform;
    internal TextBlock txtDeviceVersion;
    internal TextBlock txtConnectionType;
    internal TextBlock txtBatteryStatusPanel;
    internal TextBlock txtAdbAccess;
    internal TextBlock txtBackupFolder;
    internal TextBlock txtManufacturer;
    internal TextBlock txtSerialNumberPanel;
    internal TextBlock txtBaseband;
    internal TextBlock txtImei1;
    internal TextBlock txtImei2;
    internal TextBlock txtMediaAccess;
    internal TextBlock txtStorageChipRisk;
    internal TextBlock txtStorageChipType;
    internal TextBlock txtStorageChipVendor;
    internal TextBlock txtStorageChipModel;
    internal TextBlock txtStorageChipSerial;
    internal TextBlock txtStorageChipRevision;
    internal TextBlock txtStorageChipWriteState;
    internal TextBlock txtStorageChipHealth;
    internal TextBlock txtStorageChipSource;
    internal TextBlock txtStorageChipRiskMessage;
    internal TextBox txtStorageChipRawEvidence;

    internal Border virusScanActionBanner;
    internal TextBlock txtVirusScanActionTitle;
    internal TextBlock txtVirusScanActionDetail;
    internal Button btnDashboardVirusScan;
    internal Border dashboardVirusScanOverlay;

    internal Border logPanel;
    internal RichTextBox txtLog;

    internal Border virusResultsPanel;
    internal TextBlock txtVirusResultsSummary;
    internal Border virusScanStatusPanel;
    internal TextBlock txtVirusScanRunningTitle;
    internal TextBlock txtVirusScanRunningDetail;
    internal TabItem tabVirusAll;
    internal DataGrid gridVirusAll;
    internal TabItem tabVirusReview;
    internal DataGrid gridVirusReview;
    internal TabItem tabVirusHighRisk;
    internal DataGrid gridVirusHighRisk;
    internal Button btnVirusResultSelectAll;
    internal Button btnVirusResultClearSelection;
    internal Button btnVirusResultDeleteSelected;

    /// <summary>
    /// Unlike the settings, info and Wi-Fi ADB overlays, this panel is not collapsed when built, so
    /// it starts visible and, because it is layered after the main area, it is drawn over it.
    /// </summary>
    internal Border licenseLockPanel;
    internal LicenseActivationView licenseActivationView;

    internal Border statusPanel;
    internal TextBlock txtProgressStatus;
    internal TextBlock txtStatusConnectedDevice;
    internal TextBlock txtRestoreCurrentFile;
    internal ProgressBar progressMain;
    internal Button btnStopBackup;

    internal Border embeddedModulePanel;
    internal Button btnCloseEmbeddedModule;
    internal TextBlock txtEmbeddedModuleTitle;
    internal ScrollViewer embeddedModuleScrollViewer;
    internal ContentControl embeddedModuleHost;

    internal Border settingsOverlay;
    internal Button btnThemeBlack;
    internal Button btnThemeMetal;
    internal Button btnThemeWhite;
    internal Button btnInstallAdbDriver;
    internal Button btnInstallSamsungDriver;
    internal Button btnInstallMtkDriver;
    internal Button btnInstallQualcommDriver;
    internal Button btnInstallUnisocDriver;
    internal Button btnInstallAppleDriver;
    internal Button btnInstallAllDrivers;
    internal TextBlock txtDriverInstallStatus;
    internal PasswordBox txtCurrentLicensePassword;
    internal PasswordBox txtNewLicensePassword;
    internal PasswordBox txtConfirmLicensePassword;
    internal TextBlock txtPasswordChangeStatus;

    internal Border infoOverlay;
    internal TextBlock txtInfoLicenseStatus;
    internal TextBlock txtInfoUserName;
    internal TextBlock txtInfoUserId;
    internal TextBlock txtInfoCustomerId;
    internal TextBlock txtInfoLicenseId;
    internal TextBlock txtInfoExpireDate;

    internal Border wifiAdbOverlay;
    internal Button btnCloseWifiAdb;
    internal TextBox txtWifiAdbIpAddress;
    internal TextBox txtWifiAdbPairPort;
    internal TextBox txtWifiAdbPairCode;
    internal Button btnEnableWifiAdbOverUsb;
    internal Button btnConnectWifiAdb;
    internal Button btnDisconnectWifiAdb;

    /// <summary>
    /// Some handlers are attached to more than one button; for example, BtnRefreshDevices_Click
    /// fires from the navigation button and from an unnamed button in the overview panel, so sender
    /// can differ. A WPF element can have only one parent, so placing an existing field control in
    /// a second panel would throw. statusPanel is added before logPanel, so it takes the bottom
    /// edge with the log above it, and the last child fills the remaining space. The final Layer
    /// stacks the overlays above mainArea in argument order.
    /// </summary>
    public void InitializeComponent()
    {
        operationsPanel = new Border
        {
            Child = Stack(
                CreateButton(BtnCloseEmbeddedModule_Click),
                btnRefreshDevices = CreateButton(BtnRefreshDevices_Click),
                btnDeviceReport = CreateButton(BtnDeviceReport_Click),
                btnAppleServiceCenter = CreateButton(BtnAppleServiceCenter_Click),
                btnAndroidFaultAnalysis = CreateButton(BtnAndroidFaultAnalysis_Click),
                btnAndroidToIphoneTransfer = CreateButton(BtnAndroidToIphoneTransfer_Click),
                btnBackupPhotos = CreateButton(BtnBackupPhotos_Click),
                btnBackupVideos = CreateButton(BtnBackupVideos_Click),
                CreateButton(BtnBackupWhatsApp_Click),
                btnBackupContacts = CreateButton(BtnBackupContacts_Click),
                btnRestoreBackup = CreateButton(BtnRestoreBackup_Click),
                btnDeviceHardwareTest = CreateButton(BtnDeviceHardwareTest_Click),
                btnHardwareTestLogAnalysis = CreateButton(BtnHardwareTestLogAnalysis_Click),
                btnVirusScan = CreateButton(BtnVirusScan_Click),
                btnFirmwareDownloadCenter = CreateButton(BtnFirmwareDownloadCenter_Click),
                btnImeiQuery = CreateButton(BtnImeiQuery_Click),
                btnKnowledgeCenter = CreateButton(BtnKnowledgeCenter_Click),
                btnOpenWifiAdb = CreateButton(BtnOpenWifiAdb_Click),
                btnSamsungFirmwareFlash = CreateButton(BtnSamsungFirmwareFlash_Click),
                btnXiaomiFastbootFlash = CreateButton(BtnXiaomiFastbootFlash_Click),
                btnMtkUnlockRelock = CreateButton(BtnMtkUnlockRelock_Click),
                btnMtkPartitionManager = CreateButton(BtnMtkPartitionManager_Click),
                CreateButton(BtnOpenSettings_Click),
                CreateButton(BtnOpenInfo_Click),
                txtAppVersion = new TextBlock(),
                txtConnectedDeviceMini = new TextBlock(),
                txtLicenseStatus = new TextBlock(),
                btnLicenseLogout = CreateButton(BtnLicenseLogout_Click))
        };

        updateInfoPanel = new Border
        {
            Child = Stack(
                txtUpdateTitle = new TextBlock(),
                txtUpdateVersion = new TextBlock(),
                txtUpdateNotes = new TextBlock(),
                txtUpdateStatus = new TextBlock(),
                btnDownloadUpdate = CreateButton(BtnDownloadUpdate_Click))
        };

        appleDevicesWarningPanel = new Border
        {
            Child = Stack(
                txtAppleDevicesWarning = new TextBlock(),
                btnInstallAppleDevices = CreateButton(BtnInstallAppleDevices_Click))
        };

        deviceOverviewPanel = new Border
        {
            Child = Stack(
                imgDeviceOverviewPhoto = new Image(),
                txtDeviceOverviewIcon = new TextBlock(),
                txtDeviceOverviewTitle = new TextBlock(),
                txtDeviceOverviewSubtitle = new TextBlock(),
                txtOverviewModel = new TextBlock(),
                txtOverviewAndroid = new TextBlock(),
                txtOverviewCpu = new TextBlock(),
                txtOverviewRam = new TextBlock(),
                txtOverviewBattery = new TextBlock(),
                txtOverviewStorage = new TextBlock(),
                txtOverviewDisplay = new TextBlock(),
                txtOverviewFps = new TextBlock(),
                txtOverviewBatteryTemp = new TextBlock(),
                txtOverviewConnection = new TextBlock(),
                overviewStatusBadge = new Border
                {
                    Child = Stack(
                        overviewStatusDot = new Ellipse(),
                        txtOverviewStatus = new TextBlock())
                },
                CreateButton(BtnRefreshDevices_Click))
        };

        deviceInfoPanel = new Border
        {
            Child = Stack(
                devicePresenceBadge = new Border
                {
                    Child = Stack(
                        devicePresenceDot = new Ellipse(),
                        txtDevicePresenceStatus = new TextBlock())
                },
                CreateButton(BtnDeviceReport_Click),
                cmbDevices = new ComboBox(),
                txtDeviceName = new TextBlock(),
                txtModel = new TextBlock(),
                txtPlatform = new TextBlock(),
                txtDeviceVersion = new TextBlock(),
                txtConnectionType = new TextBlock(),
                txtBatteryStatusPanel = new TextBlock(),
                txtAdbAccess = new TextBlock(),
                txtBackupFolder = new TextBlock(),
                txtManufacturer = new TextBlock(),
                txtSerialNumberPanel = new TextBlock(),
                txtBaseband = new TextBlock(),
                txtImei1 = new TextBlock(),
                txtImei2 = new TextBlock(),
                txtMediaAccess = new TextBlock(),
                txtStorageChipRisk = new TextBlock(),
                txtStorageChipType = new TextBlock(),
                txtStorageChipVendor = new TextBlock(),
                txtStorageChipModel = new TextBlock(),
                txtStorageChipSerial = new TextBlock(),
                txtStorageChipRevision = new TextBlock(),
                txtStorageChipWriteState = new TextBlock(),
                txtStorageChipHealth = new TextBlock(),
                txtStorageChipSource = new TextBlock(),
                txtStorageChipRiskMessage = new TextBlock(),
                txtStorageChipRawEvidence = new TextBox())
        };
        cmbDevices.SelectionChanged += CmbDevices_SelectionChanged;

        virusScanActionBanner = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Stack(
                txtVirusScanActionTitle = new TextBlock(),
                txtVirusScanActionDetail = new TextBlock())
        };

        dashboardPanel = Layer(
            Stack(
                deviceOverviewPanel,
                deviceInfoPanel,
                virusScanActionBanner,
                CreateButton(BtnBackupPhotos_Click),
                CreateButton(BtnAndroidFaultAnalysis_Click),
                Layer(
                    btnDashboardVirusScan = CreateButton(BtnVirusScan_Click),
                    dashboardVirusScanOverlay = new Border { Visibility = Visibility.Collapsed }),
                CreateButton(BtnApplePanicAnalyzer_Click),
                CreateButton(BtnAndroidToIphoneTransfer_Click),
                CreateButton(BtnKnowledgeCenter_Click),
                CreateButton(BtnOpenWifiAdb_Click),
                CreateButton(BtnSamsungFirmwareFlash_Click),
                CreateButton(BtnXiaomiFastbootFlash_Click),
                CreateButton(BtnPerakendeTakipWhatsApp_Click),
                CreateButton(BtnTeknikServisTakipWhatsApp_Click),
                CreateButton(BtnApartmanYonetimiInfo_Click),
                CreateButton(BtnExportDiagnosticApk_Click),
                CreateButton(BtnInstallDiagnosticApk_Click),
                CreateButton(BtnOpenPcThermalMonitor_Click)));

        logPanel = new Border
        {
            Child = Stack(
                CreateButton(BtnClearLog_Click),
                CreateButton(BtnExportLog_Click),
                txtLog = new RichTextBox())
        };
        txtLog.TextChanged += txtLog_TextChanged;

        virusResultsPanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Stack(
                txtVirusResultsSummary = new TextBlock(),
                CreateButton(BtnCloseVirusResults_Click),
                virusScanStatusPanel = new Border
                {
                    Child = Stack(
                        txtVirusScanRunningTitle = new TextBlock(),
                        txtVirusScanRunningDetail = new TextBlock())
                },
                Tabs(
                    tabVirusAll = new TabItem { Content = gridVirusAll = new DataGrid() },
                    tabVirusReview = new TabItem { Content = gridVirusReview = new DataGrid() },
                    tabVirusHighRisk = new TabItem { Content = gridVirusHighRisk = new DataGrid() }),
                btnVirusResultSelectAll = CreateButton(BtnVirusResultSelectAll_Click),
                btnVirusResultClearSelection = CreateButton(BtnVirusResultClearSelection_Click),
                btnVirusResultDeleteSelected = CreateButton(BtnVirusResultDeleteSelected_Click))
        };

        licenseLockPanel = new Border
        {
            Child = licenseActivationView = new LicenseActivationView()
        };

        statusPanel = new Border
        {
            Child = Stack(
                txtProgressStatus = new TextBlock(),
                txtStatusConnectedDevice = new TextBlock(),
                txtRestoreCurrentFile = new TextBlock(),
                progressMain = new ProgressBar(),
                btnStopBackup = CreateButton(BtnStopBackup_Click))
        };

        embeddedModulePanel = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Stack(
                btnCloseEmbeddedModule = CreateButton(BtnCloseEmbeddedModule_Click),
                txtEmbeddedModuleTitle = new TextBlock(),
                embeddedModuleScrollViewer = new ScrollViewer
                {
                    Content = embeddedModuleHost = new ContentControl()
                })
        };

        settingsOverlay = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Stack(
                CreateButton(BtnCloseSettings_Click),
                btnThemeBlack = CreateButton(BtnThemeBlack_Click),
                btnThemeMetal = CreateButton(BtnThemeMetal_Click),
                btnThemeWhite = CreateButton(BtnThemeWhite_Click),
                btnInstallAdbDriver = CreateButton(BtnInstallAdbDriver_Click),
                btnInstallSamsungDriver = CreateButton(BtnInstallSamsungDriver_Click),
                btnInstallMtkDriver = CreateButton(BtnInstallMtkDriver_Click),
                btnInstallQualcommDriver = CreateButton(BtnInstallQualcommDriver_Click),
                btnInstallUnisocDriver = CreateButton(BtnInstallUnisocDriver_Click),
                btnInstallAppleDriver = CreateButton(BtnInstallAppleDriver_Click),
                btnInstallAllDrivers = CreateButton(BtnInstallAllDrivers_Click),
                txtDriverInstallStatus = new TextBlock(),
                CreateButton(BtnOpenDriverInstallLog_Click),
                txtCurrentLicensePassword = new PasswordBox(),
                txtNewLicensePassword = new PasswordBox(),
                txtConfirmLicensePassword = new PasswordBox(),
                txtPasswordChangeStatus = new TextBlock(),
                CreateButton(BtnChangeLicensePassword_Click))
        };

        infoOverlay = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Stack(
                CreateButton(BtnCloseInfo_Click),
                txtInfoLicenseStatus = new TextBlock(),
                txtInfoUserName = new TextBlock(),
                txtInfoUserId = new TextBlock(),
                txtInfoCustomerId = new TextBlock(),
                txtInfoLicenseId = new TextBlock(),
                txtInfoExpireDate = new TextBlock())
        };

        wifiAdbOverlay = new Border
        {
            Visibility = Visibility.Collapsed,
            Child = Stack(
                btnCloseWifiAdb = CreateButton(BtnCloseWifiAdb_Click),
                txtWifiAdbIpAddress = new TextBox(),
                txtWifiAdbPairPort = new TextBox(),
                txtWifiAdbPairCode = new TextBox(),
                btnEnableWifiAdbOverUsb = CreateButton(BtnEnableWifiAdbOverUsb_Click),
                btnConnectWifiAdb = CreateButton(BtnConnectWifiAdb_Click),
                btnDisconnectWifiAdb = CreateButton(BtnDisconnectWifiAdb_Click))
        };

        var mainArea = new DockPanel();
        DockPanel.SetDock(operationsPanel, Dock.Left);
        DockPanel.SetDock(statusPanel, Dock.Bottom);
        DockPanel.SetDock(logPanel, Dock.Bottom);
        mainArea.Children.Add(operationsPanel);
        mainArea.Children.Add(statusPanel);
        mainArea.Children.Add(logPanel);
        mainArea.Children.Add(Stack(updateInfoPanel, appleDevicesWarningPanel, dashboardPanel));

        Content = Layer(
            mainArea,
            virusResultsPanel,
            embeddedModulePanel,
            licenseLockPanel,
            settingsOverlay,
            infoOverlay,
            wifiAdbOverlay);
    }

    /// <summary>
    /// Only the Click handler is set on the new button; content, size and style are left at their
    /// defaults.
    /// </summary>
    private static Button CreateButton(RoutedEventHandler handler)
    {
        var button = new Button();
        button.Click += handler;
        return button;
    }

    /// <summary>
    /// A new StackPanel is vertical by default, so children appear top to bottom in argument order.
    /// </summary>
    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }
        return panel;
    }

    /// <summary>
    /// With no rows or columns defined, the Grid puts every child in its single cell, and later
    /// children paint over earlier ones. Overlays rely on this to cover whatever was added before
    /// them while they are visible.
    /// </summary>
    private static Grid Layer(params UIElement[] children)
    {
        var grid = new Grid();
        foreach (var child in children)
        {
            grid.Children.Add(child);
        }
        return grid;
    }

    /// <summary>
    /// Tab items are added in argument order, which is the order the tab headers appear in.
    /// </summary>
    private static TabControl Tabs(params TabItem[] items)
    {
        var tabControl = new TabControl();
        foreach (var item in items)
        {
            tabControl.Items.Add(item);
        }
        return tabControl;
    }
}
