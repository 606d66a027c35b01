/*
 * A settings dialog for hardware test reports. The constructor copies the stored settings into
 * text boxes, checkboxes and the export-format combo box. Save rebuilds a settings object from
 * those controls, fills in defaults for a blank company name or footer, stores it through the same
 * service instance and closes the dialog with a true result. Cancel closes it with false.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SelriZa.Android.Models;
using SelriZa.Android.Services;

namespace SelriZa.UI.Views;

public partial class HardwareTestReportSettingsWindow : Window
{
    private readonly HardwareTestReportSettingsService _settingsService = new();

    public HardwareTestReportSettingsWindow()
    {
        InitializeComponent();
        // This must run after InitializeComponent, because the named controls do not exist before
        // it.
        LoadSettings();
    }

    private void LoadSettings()
    {
        var settings = _settingsService.Load();

        txtCompanyName.Text = settings.CompanyName;
        txtTechnicianName.Text = settings.TechnicianName;
        txtServicePhone.Text = settings.ServicePhone;
        txtServiceAddress.Text = settings.ServiceAddress;
        txtLogoPath.Text = settings.LogoPath;
        txtFooterNote.Text = settings.FooterNote;

        chkCustomerSignature.IsChecked = settings.ShowCustomerSignature;
        chkTechnicianSignature.IsChecked = settings.ShowTechnicianSignature;
        chkIncludeRawLogHash.IsChecked = settings.IncludeRawLogHash;
        chkIncludeTransferSummary.IsChecked = settings.IncludeTransferSummary;

        SelectExportFormat(settings.DefaultExportFormat);
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, so "== true" turns an unset state into false. If no item is
        // selected or its content is null, the export format falls back to "Html".
        var settings = new HardwareTestReportSettings
        {
            CompanyName = txtCompanyName.Text.Trim(),
            TechnicianName = txtTechnicianName.Text.Trim(),
            ServicePhone = txtServicePhone.Text.Trim(),
            ServiceAddress = txtServiceAddress.Text.Trim(),
            LogoPath = txtLogoPath.Text.Trim(),
            FooterNote = txtFooterNote.Text.Trim(),
            ShowCustomerSignature = chkCustomerSignature.IsChecked == true,
            ShowTechnicianSignature = chkTechnicianSignature.IsChecked == true,
            DefaultExportFormat = (cmbDefaultExportFormat.SelectedItem as ComboBoxItem)?.Content?.ToString()?.Trim() ?? "Html",
            IncludeRawLogHash = chkIncludeRawLogHash.IsChecked == true,
            IncludeTransferSummary = chkIncludeTransferSummary.IsChecked == true
        };

        if (string.IsNullOrWhiteSpace(settings.CompanyName))
            settings.CompanyName = "SelriZa";

        if (string.IsNullOrWhiteSpace(settings.FooterNote))
            settings.FooterNote = new HardwareTestReportSettings().FooterNote;

        _settingsService.Save(settings);
        // Setting DialogResult closes a window that was opened with ShowDialog.
        DialogResult = true;
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void SelectExportFormat(string format)
    {
        foreach (var item in cmbDefaultExportFormat.Items.OfType<ComboBoxItem>())
        {
            // The match ignores case, so a stored "html" selects an "Html" item. The first match
            // wins.
            if (string.Equals(item.Content?.ToString(), format, System.StringComparison.OrdinalIgnoreCase))
            {
                cmbDefaultExportFormat.SelectedItem = item;
                return;
            }
        }

        // A format that matches no item selects the first entry.
        cmbDefaultExportFormat.SelectedIndex = 0;
    }
}
