/*
 * Collects a user name and password, sends them with this machine's hardware ID to an API login,
 * and on success stores the result in the customer session store and closes the dialog with a true
 * result. The hardware ID is read once when the window is created and reused for every attempt.
 */
using System;
using System.Windows;
using SelriZa.Security.Services;
using SelriZa.UI.Services;

namespace SelriZa.UI;

public partial class LicenseWindow : Window
{
    private readonly LicenseService _licenseService = new();
    private readonly ApiAuthService _apiAuthService = new(null);
    private readonly string _hardwareId;

    public LicenseWindow()
    {
        InitializeComponent();
        _hardwareId = _licenseService.GetHardwareId();
    }

    /// <summary>
    /// The button stays disabled during an attempt and is re-enabled in finally, including after
    /// early returns.
    /// </summary>
    private async void BtnApiLogin_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            BtnApiLogin.IsEnabled = false;

            // Clearing before validation means any failed or abandoned attempt leaves no stored
            // session.
            SelriZa.UI.Services.CustomerSessionStore.Clear();

            var userName = txtUserName.Text.Trim();
            // The password is not trimmed, so surrounding spaces are sent as typed, though an
            // all-whitespace password is rejected below.
            var password = txtPassword.Password;
            var hardwareId = _hardwareId;

            if (string.IsNullOrWhiteSpace(userName))
            {
                System.Windows.MessageBox.Show("Kullanici adi giriniz.");
                return;
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                System.Windows.MessageBox.Show("Sifre giriniz.");
                return;
            }

            var result = await _apiAuthService.LoginAsync(userName, password, hardwareId);

            if (!result.Success)
            {
                System.Windows.MessageBox.Show(
                    result.ErrorMessage ?? "Giris islemi basarisiz oldu.",
                    "EVVARA Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            SelriZa.UI.Services.CustomerSessionStore.Set(result);

            System.Windows.MessageBox.Show(
                "Giris basarili.",
                "EVVARA Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // Setting DialogResult throws InvalidOperationException unless the window was opened
            // with ShowDialog; that exception lands in the catch below.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(
                "API giris hatasi : " + ex.Message,
                "EVVARA Backup",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            BtnApiLogin.IsEnabled = true;
        }
    }
}
