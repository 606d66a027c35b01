using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SelriZa.Security.Services;
using SelriZa.UI.Services;

namespace SelriZa.UI.Views.License;

/// <summary>
/// The sign-in panel shown on the locked main window, built in code. Its login does what
/// LicenseWindow's does: clear the stored session, log in at the licence panel, store the new
/// session, then raise ActivationSucceeded.
/// </summary>
public class LicenseActivationView : UserControl
{
    private readonly ApiAuthService _apiAuthService = new();
    private readonly TextBlock _reason = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBox _userName = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly PasswordBox _password = new() { Margin = new Thickness(0, 2, 0, 8) };
    private readonly Button _login = new() { Content = "Giris Yap", Padding = new Thickness(16, 6, 16, 6), HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };

    public LicenseActivationView()
    {
        _login.Click += async (_, _) => await LoginAsync();
        Content = new StackPanel
        {
            Margin = new Thickness(16),
            MaxWidth = 420,
            Children =
            {
                _reason,
                new TextBlock { Text = "Kullanici adi" },
                _userName,
                new TextBlock { Text = "Sifre" },
                _password,
                _login,
                _status
            }
        };
    }

    public event EventHandler? ActivationSucceeded;

    public void SetReason(string reason) => _reason.Text = reason;

    public void SetStatus(string message, bool isError)
    {
        _status.Text = message;
        _status.Foreground = isError ? Brushes.OrangeRed : Brushes.Gray;
    }

    private async Task LoginAsync()
    {
        _login.IsEnabled = false;
        try
        {
            CustomerSessionStore.Clear();
            var userName = _userName.Text.Trim();
            if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(_password.Password))
            {
                SetStatus("Kullanici adi ve sifre giriniz.", true);
                return;
            }

            SetStatus("Giris yapiliyor...", false);
            var result = await _apiAuthService.LoginAsync(userName, _password.Password, new LicenseService().GetHardwareId());
            if (!result.Success)
            {
                SetStatus(result.ErrorMessage ?? "Giris islemi basarisiz oldu.", true);
                return;
            }

            CustomerSessionStore.Set(result);
            SetStatus("Giris basarili.", false);
            ActivationSucceeded?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            _login.IsEnabled = true;
        }
    }
}
