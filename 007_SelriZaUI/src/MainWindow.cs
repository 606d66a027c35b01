/*
 * Gates the main window behind a licence check and runs the startup work that follows an unlock. A
 * persisted panel session is revalidated against the API, and the outcome is recorded in
 * _lastValidationFailureCode and _lastValidationFailureMessage. BuildStartupLicenseLockMessage
 * later reads those fields to pick the lock text. HasValidAccess accepts either an active session
 * or a valid local licence, and the local licence counts only while the API probe reports the API
 * unavailable. ApplyLicenseState applies the result to the panels, the lock view and the status
 * text, and StartUnlockedServicesIfNeeded then runs ADB, device and update startup once per
 * unlock.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using SelriZa.Android.Services;
using SelriZa.Android.Models;
using SelriZa.Apple.Models;
using SelriZa.Apple.Services;
using SelriZa.Backup.Services;
using SelriZa.Core.Models;
using SelriZa.Compatibility;
using SelriZa.Security.Services;
using SelriZa.UI.Models;
using SelriZa.UI.Services;
using SelriZa.Diagnostics;
using SelriZa.UI.Views.License;
using SelriZa.UI.Views.Samsung;
using SelriZa.UI.Views.Xiaomi;

namespace SelriZa.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Picks one of two validation calls. When the store holds a validation payload, it sends
        /// the stored user name and password with the hardware ID; otherwise it sends the current
        /// session object with the user name and hardware ID. Success replaces the stored session.
        /// An offline result or an unflagged failure keeps the local session. A rejection flagged
        /// ShouldClearSession wipes it. Nothing is returned, so callers read the two failure fields
        /// instead.
        /// </summary>
        private async Task ValidatePersistedSessionAsync()
        {
            // With no session to check, the method validates nothing and leaves the failure fields
            // holding whatever they already had.
            if (!CustomerSessionStore.HasActiveSession || CustomerSessionStore.Current == null)
            {
                return;
            }

            // Captured once, so the non-payload branch sends the same session object that passed
            // the check above.
            var currentSession = CustomerSessionStore.Current!;
            var validation = CustomerSessionStore.HasValidationPayload
                ? await _apiAuthService.ValidatePersistedSessionAsync(
                    CustomerSessionStore.PersistedUserName,
                    CustomerSessionStore.PersistedPassword,
                    _licenseService.GetHardwareId())
                : await _apiAuthService.ValidatePersistedSessionAsync(
                    currentSession,
                    CustomerSessionStore.PersistedUserName,
                    _licenseService.GetHardwareId());
            // Both conditions are needed because Set stores validation.Response. A valid result
            // without a response falls through to the failure path.
            if (validation.IsValid && validation.Response != null)
            {
                // Clearing the fields keeps BuildStartupLicenseLockMessage from showing the text
                // of an earlier failure.
                _lastValidationFailureCode = null;
                _lastValidationFailureMessage = null;
                CustomerSessionStore.Set(validation.Response);
                App.WriteStartupLog("validate-session HTTP status: " + FormatHttpStatus(validation));
                App.WriteStartupLog("validate-session Success: true");
                Log("VALIDATE_SUCCESS: Panel oturum dogrulamasi basarili. Local session guncellendi.");
                ActivityLogService.Track("License", "ValidateSession", "Success", "Kayitli oturum dogrulandi.");
                return;
            }

            App.WriteStartupLog("validate-session HTTP status: " + FormatHttpStatus(validation));
            App.WriteStartupLog("validate-session Success: false");
            App.WriteStartupLog("FailureCode/Message: " + validation.Code + " / " + (validation.ErrorMessage ?? string.Empty));

            // An offline result leaves the local session untouched. A blank code becomes
            // VALIDATE_API_OFFLINE, which BuildStartupLicenseLockMessage turns into the
            // API-not-verified lock text.
            if (validation.IsOffline)
            {
                _lastValidationFailureCode = string.IsNullOrWhiteSpace(validation.Code) ? "VALIDATE_API_OFFLINE" : validation.Code;
                _lastValidationFailureMessage = string.IsNullOrWhiteSpace(validation.ErrorMessage) ? "API dogrulanamadi / yerel oturum kullaniliyor." : validation.ErrorMessage;
                Log(_lastValidationFailureCode + ": " + _lastValidationFailureMessage + " Gecerli local session varsa korunacak.");
                return;
            }

            // Non-offline failures also default a blank code to VALIDATE_API_OFFLINE, but the
            // message is kept exactly as returned, even when it is null.
            _lastValidationFailureCode = string.IsNullOrWhiteSpace(validation.Code) ? "VALIDATE_API_OFFLINE" : validation.Code;
            _lastValidationFailureMessage = validation.ErrorMessage;
            // Only a rejection flagged ShouldClearSession removes the session, and
            // ClearInvalidSession receives the recorded code and message.
            if (validation.ShouldClearSession)
            {
                CustomerSessionStore.ClearInvalidSession(_lastValidationFailureCode, _lastValidationFailureMessage);
                Log(_lastValidationFailureCode + ": Panel oturumu reddetti. Local session temizlendi.");
                return;
            }

            // Any other failure keeps the session, so HasActiveSession can still unlock the UI
            // afterwards.
            Log(_lastValidationFailureCode + ": Validate sonucu gecici/ayristirilamayan hata. Local session korunacak.");
        }

        /// <summary>
        /// Writes the numeric code for the startup log, for example 401 becomes "401", and writes
        /// "none" when the result carries no status.
        /// </summary>
        private static string FormatHttpStatus(SessionValidationResult validation)
        {
            return validation.HttpStatusCode.HasValue
                ? ((int)validation.HttpStatusCode.Value).ToString()
                : "none";
        }

        /// <summary>
        /// _startupInfoShown is never reset in this code, so the modal window appears at most once
        /// per window lifetime, including after a logout and a new login.
        /// </summary>
        private void ShowInfoOnStart()
        {
            if (_startupInfoShown)
            {
                return;
            }

            _startupInfoShown = true;
            var infoWindow = new InfoWindow();
            // ShowDialog blocks until the window is closed, so StartUnlockedServicesIfNeeded
            // reaches device setup only after the user dismisses it.
            infoWindow.ShowDialog();
        }

        /// <summary>
        /// lockMessage is used only when access is refused; a null value falls back to the default
        /// text. This method never starts the unlocked services. Any exception locks the UI instead
        /// of propagating.
        /// </summary>
        private void CheckLicense(string? lockMessage = null)
        {
            try
            {
                Log("Lisans kontrol ediliyor...");

                if (!HasValidAccess())
                {
                    Log("Geçerli lisans bulunamadı. Ana UI kilitli modda.");
                    ApplyLicenseState(false, lockMessage ?? GetDefaultLicenseLockMessage());
                    return;
                }

                // Passing null makes ApplyLicenseState set the progress status to "Hazır".
                ApplyLicenseState(true, null);

                if (CustomerSessionStore.HasActiveSession)
                {
                    Log("API girisi dogrulandi. Ana lisans sistemi aktif.");
                }
                else
                {
                    // No active session here means HasValidAccess succeeded through the local
                    // fallback, which it allows only after the API probe failed.
                    Log("Panel API ulasilamadi. Yerel lisans fallback olarak kullaniliyor.");
                    int remainingDays = _licenseService.GetRemainingDays();
                    Log($"Lisans kalan gün: {remainingDays}");
                }

                ShowLicenseStatus();
            }
            catch (Exception ex)
            {
                Log("Lisans kontrol hatası: " + ex.Message);
                ApplyLicenseState(false, "Lisans doğrulama sırasında hata oluştu. Devam etmek için lisans girişi yapın.");
            }
        }

        /// <summary>
        /// Rechecks access instead of trusting the event. If the check fails, the UI stays locked
        /// and no services start.
        /// </summary>
        private void LicenseActivationView_ActivationSucceeded(object? sender, EventArgs e)
        {
            if (!HasValidAccess())
            {
                ApplyLicenseState(false, "Lisans doğrulanamadı. Lütfen bilgilerinizi kontrol edin.");
                return;
            }

            Log("Lisans aktivasyonu başarılı. Ana UI kilidi kaldırıldı.");
            // Setting this flag before starting services marks that the unlock came from the
            // activation view; logout resets it.
            _activationSucceededDuringStartup = true;
            ApplyLicenseState(true, "Lisans aktif");
            ShowLicenseStatus();
            StartUnlockedServicesIfNeeded();
            ActivityLogService.Track("License", "Login", "Success", "Lisans oturumu aktif edildi.");
        }

        private void BtnLicenseLogout_Click(object sender, RoutedEventArgs e)
        {
            // With no session and no licensed access there is nothing to log out of, so the lock
            // state and status are simply refreshed without asking the user.
            if (!CustomerSessionStore.HasActiveSession && !_hasLicensedAccess)
            {
                ApplyLicenseState(false, GetDefaultLicenseLockMessage());
                ShowLicenseStatus();
                return;
            }

            var confirm = MessageBox.Show(
                this,
                "API oturumu kapatılacak. Devam edilsin mi?",
                "Oturumdan Çıkış",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The logout is tracked and the monitor stopped before the session is cleared.
                // Both flags are reset so that the next successful activation runs
                // StartUnlockedServicesIfNeeded again.
                ActivityLogService.Track("License", "Logout", "Success", "Kullanici oturumu kapatti.");
                StopDeviceMonitor();
                CustomerSessionStore.Clear();
                _activationSucceededDuringStartup = false;
                _unlockedServicesStarted = false;
                ApplyLicenseState(false, "Oturum kapatıldı. Devam etmek için lisans girişi yapın.");
                ShowLicenseStatus();
                Log("API oturumu kapatıldı.");
            }
            catch (Exception ex)
            {
                Log("Oturum kapatma hatası: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Oturumdan Çıkış", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// The single place where licence access is applied to the UI. Operations and the dashboard
        /// also require that no operation is running. The update panel stays enabled while an
        /// update is available, even when the UI is locked.
        /// </summary>
        private void ApplyLicenseState(bool hasAccess, string? lockMessage)
        {
            _hasLicensedAccess = hasAccess;

            licenseLockPanel.Visibility = hasAccess
                ? Visibility.Collapsed
                : Visibility.Visible;

            operationsPanel.IsEnabled = hasAccess && !_isOperationRunning;
            dashboardPanel.IsEnabled = hasAccess && !_isOperationRunning;
            updateInfoPanel.IsEnabled = hasAccess || _isUpdateAvailable;
            appleDevicesWarningPanel.IsEnabled = hasAccess;
            deviceInfoPanel.IsEnabled = hasAccess;
            logPanel.IsEnabled = hasAccess;
            statusPanel.IsEnabled = hasAccess;

            // Locking stops device monitoring, hides the Wi-Fi ADB overlay and passes the reason
            // to the activation view, using the default text when none is given.
            if (!hasAccess)
            {
                StopDeviceMonitor();
                wifiAdbOverlay.Visibility = Visibility.Collapsed;
                licenseActivationView.SetReason(lockMessage ?? GetDefaultLicenseLockMessage());
                licenseActivationView.SetStatus(string.Empty, false);
                txtProgressStatus.Text = "Lisans gerekli";
            }
            else
            {
                licenseActivationView.SetStatus(string.Empty, false);
                txtProgressStatus.Text = string.IsNullOrWhiteSpace(lockMessage)
                    ? "Hazır"
                    : lockMessage;
            }

            // The running-state setters run again after the panel changes above, so their control
            // states are applied on top of the new licence state.
            SetOperationRunningState(_isOperationRunning);
            SetWifiAdbOperationState(_isWifiAdbOperationRunning);

            // Reapplied last, so a mandatory update lock overrides whatever the licence state just
            // enabled.
            if (_isUpdateAvailable)
            {
                SetMandatoryUpdateLock(true);
            }
        }

        /// <summary>
        /// Guard for user operations. HasValidAccess may block on the API probe. If access is valid
        /// but the UI is still locked, for example because the API went offline and the local
        /// licence now applies, the UI is unlocked and services are started before returning true.
        /// </summary>
        private bool RequireLicensedAccess(string operationName)
        {
            if (HasValidAccess())
            {
                if (!_hasLicensedAccess)
                {
                    ApplyLicenseState(true, null);
                    StartUnlockedServicesIfNeeded();
                }

                return true;
            }

            var lockMessage = GetDefaultLicenseLockMessage();
            ApplyLicenseState(false, lockMessage);
            Log(operationName + " iptal edildi. Geçerli lisans bulunamadı.");
            return false;
        }

        /// <summary>
        /// Checks run in priority order: session cleanup on load, then an invalid persisted
        /// session, then the local licence. A GetRemainingDays exception gives the not-found text.
        /// Zero or fewer days gives the expired text, and a positive count also ends in the
        /// not-found text. For example, 0 days gives expired and 12 days gives not found.
        /// </summary>
        private string GetDefaultLicenseLockMessage()
        {
            if (CustomerSessionStore.HadSessionCleanupOnLoad)
            {
                return "Oturum bilgileriniz yenilenecek. Lütfen bir kez giriş yapın.";
            }

            if (CustomerSessionStore.HadInvalidPersistedSessionOnLoad)
            {
                return "Oturum güvenliği doğrulanamadı. Devam etmek için lisans girişi yapın.";
            }

            int remainingDays;

            try
            {
                remainingDays = _licenseService.GetRemainingDays();
            }
            catch
            {
                return "Lisans bulunamadı. Devam etmek için lisans girişi yapın.";
            }

            if (remainingDays <= 0)
            {
                return "Lisans süreniz dolmuş. Program modülleri kilitlendi. Lütfen lisansınızı yenileyin.";
            }

            return "Lisans bulunamadı. Devam etmek için lisans girişi yapın.";
        }

        /// <summary>
        /// Starts with the same two load checks as GetDefaultLicenseLockMessage, then maps the
        /// recorded validation code using exact ordinal matches. For example, VALIDATE_PARSE_ERROR
        /// gives the API-not-verified text. Only the cleanup branch writes a startup log line.
        /// </summary>
        private string BuildStartupLicenseLockMessage(bool apiAvailable)
        {
            if (CustomerSessionStore.HadSessionCleanupOnLoad)
            {
                App.WriteStartupLog("Login ekranina dusme nedeni: session temizlendi");
                return "Oturum bilgileriniz yenilenecek. Lütfen bir kez giriş yapın.";
            }

            if (CustomerSessionStore.HadInvalidPersistedSessionOnLoad)
            {
                return "Oturum güvenliği doğrulanamadı. Devam etmek için lisans girişi yapın.";
            }

            if (string.Equals(_lastValidationFailureCode, "VALIDATE_LICENSE_EXPIRED", StringComparison.Ordinal))
            {
                return "Lisans süreniz dolmuş. Program modülleri kilitlendi. Lütfen lisansınızı yenileyin.";
            }

            if (string.Equals(_lastValidationFailureCode, "VALIDATE_LICENSE_PASSIVE", StringComparison.Ordinal))
            {
                return "Lisans pasif durumda. Devam etmek için lisansınızı kontrol edin.";
            }

            if (string.Equals(_lastValidationFailureCode, "VALIDATE_USER_PASSIVE", StringComparison.Ordinal))
            {
                return "Kullanıcı hesabı pasif durumda. Devam etmek için panel hesabınızı kontrol edin.";
            }

            if (string.Equals(_lastValidationFailureCode, "VALIDATE_HARDWARE_MISMATCH", StringComparison.Ordinal))
            {
                return "Bu lisans farklı bir cihazla eşleşmiş görünüyor. Devam etmek için lisans girişi yapın.";
            }

            if (string.Equals(_lastValidationFailureCode, "VALIDATE_API_OFFLINE", StringComparison.Ordinal)
                || string.Equals(_lastValidationFailureCode, "VALIDATE_PARSE_ERROR", StringComparison.Ordinal))
            {
                return "API doğrulanamadı. Devam etmek için lisans girişi yapın.";
            }

            // Reached only when no known code was recorded. An unknown code with a reachable API
            // falls through to the default message, whose first two checks are already known to be
            // false here.
            if (!apiAvailable)
            {
                return "API bağlantısı kurulamadı. Devam etmek için lisans girişi yapın.";
            }

            return GetDefaultLicenseLockMessage();
        }

        /// <summary>
        /// Runs only when the UI is unlocked and services have not started yet. The flag is set
        /// before any work, so a failing step is not retried on the next unlock call. The separate
        /// try blocks mean an ADB failure does not skip the info window or device setup.
        /// </summary>
        private void StartUnlockedServicesIfNeeded()
        {
            if (!_hasLicensedAccess || _unlockedServicesStarted)
            {
                return;
            }

            _unlockedServicesStarted = true;

            try
            {
                _adbManager.EnsureAdbInstalled();
            }
            catch (Exception ex)
            {
                App.WriteStartupLog("ADB hazırlığı hata: " + ex.Message);
                Log("ADB hazırlığı hata verdi: " + ex.Message);
            }

            try
            {
                ShowInfoOnStart();
            }
            catch (Exception ex)
            {
                App.WriteStartupLog("Başlangıç bilgi penceresi hata: " + ex.Message);
                Log("Başlangıç bilgi penceresi hata verdi: " + ex.Message);
            }

            try
            {
                // These three calls share one try block, so an exception in an earlier call skips
                // the later ones.
                RefreshConnectedDevicesAsync(false);
                CheckAppleDevicesOnStartup();
                StartDeviceMonitor();
            }
            catch (Exception ex)
            {
                App.WriteStartupLog("Cihaz hazırlığı hata: " + ex.Message);
                Log("Cihaz hazırlığı hata verdi: " + ex.Message);
            }

            // The task is discarded. RunUnlockedBackgroundStartupAsync catches its own exceptions,
            // so a failing update check only shows up as log lines.
            _ = RunUnlockedBackgroundStartupAsync();
        }

        private async Task RunUnlockedBackgroundStartupAsync()
        {
            try
            {
                await CheckForUpdatesSilentlyOnceAsync();
            }
            catch (Exception ex)
            {
                App.WriteStartupLog("Update kontrol hata: " + ex.Message);
                Log("Update kontrol hata verdi: " + ex.Message);
            }
        }

        /// <summary>
        /// Subscribes the backup progress handler and resets selection, folder and operation state.
        /// The handler queues its UI updates through Dispatcher.BeginInvoke so the controls are
        /// only touched on the UI thread.
        /// </summary>
        private void InitializeDefaultState()
        {
            _backupService.DetailedProgressChanged += progress =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // A zero or negative total resets the bar to ready, which also avoids dividing
                    // by zero below.
                    if (progress.TotalFiles <= 0)
                    {
                        progressMain.IsIndeterminate = false;
                        progressMain.Value = 0;
                        txtProgressStatus.Text = "Hazır";
                        return;
                    }

                    // The percentage is truncated, not rounded. For example, 37 of 120 files gives
                    // 30.83, which becomes 30. A processed count above the total is clamped to 100
                    // below.
                    var percent = (int)(((double)progress.ProcessedFiles / progress.TotalFiles) * 100);

                    if (percent > 100)
                    {
                        percent = 100;
                    }

                    progressMain.IsIndeterminate = false;
                    progressMain.Value = percent;
                    txtProgressStatus.Text =
                        $"Yedekleniyor {progress.ProcessedFiles}/{progress.TotalFiles} (%{percent}) - {ShortenStatusText(progress.CurrentFileName, 48)}";
                });
            };

            _currentDevice = null;
            _backupFolderPath = GetDefaultBackupRootPath();
            txtBackupFolder.Text = "Yedek Klasörü: " + _backupFolderPath;
            txtProgressStatus.Text = "Hazır";
            progressMain.Value = 0;
            SetSelectedDevice(null, false);
            SetOperationRunningState(false);
            SetWifiAdbOperationState(false);

            Log("EVVARA Backup başlatıldı.");
            Log("Varsayılan yedek klasörü: " + _backupFolderPath);
        }

        /// <summary>
        /// Prefers the entry assembly's informational version with any text after '+' removed, for
        /// example "2.4.1+abc123" becomes "2.4.1". Otherwise it formats the assembly version.
        /// </summary>
        private static string GetApplicationVersion()
        {
            var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var informationalVersion = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
                .InformationalVersion;

            if (!string.IsNullOrWhiteSpace(informationalVersion))
            {
                var normalizedVersion = informationalVersion
                    .Split('+', StringSplitOptions.None)[0]
                    .Trim();

                if (!string.IsNullOrWhiteSpace(normalizedVersion))
                {
                    return normalizedVersion;
                }
            }

            var version = assembly.GetName().Version;
            if (version == null)
            {
                return "-";
            }

            return version.Revision > 0
                ? version.ToString()
                : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// Validates input locally in a fixed order before calling the API: an active session, a
        /// stored user name, all three fields filled, a new password of at least 6 characters, and
        /// an exact ordinal match with the confirmation. Every outcome, including exceptions, is
        /// reported in txtPasswordChangeStatus.
        /// </summary>
        private async void BtnChangeLicensePassword_Click(object sender, RoutedEventArgs e)
        {
            if (!CustomerSessionStore.HasActiveSession)
            {
                txtPasswordChangeStatus.Text = "Sifre degistirmek icin API oturumu gerekli.";
                return;
            }

            // The user name comes from the persisted store, not from the session object, so a
            // session without a stored name cannot change the password.
            var userName = CustomerSessionStore.PersistedUserName;
            if (string.IsNullOrWhiteSpace(userName))
            {
                txtPasswordChangeStatus.Text = "Kullanici adi oturumda bulunamadi. Cikis yapip tekrar giris yapin.";
                return;
            }

            var currentPassword = txtCurrentLicensePassword.Password ?? string.Empty;
            var newPassword = txtNewLicensePassword.Password ?? string.Empty;
            var confirmPassword = txtConfirmLicensePassword.Password ?? string.Empty;

            if (string.IsNullOrWhiteSpace(currentPassword) ||
                string.IsNullOrWhiteSpace(newPassword) ||
                string.IsNullOrWhiteSpace(confirmPassword))
            {
                txtPasswordChangeStatus.Text = "Tum sifre alanlarini doldurun.";
                return;
            }

            if (newPassword.Length < 6)
            {
                txtPasswordChangeStatus.Text = "Yeni sifre en az 6 karakter olmali.";
                return;
            }

            if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
            {
                txtPasswordChangeStatus.Text = "Yeni sifre tekrari eslesmiyor.";
                return;
            }

            try
            {
                txtPasswordChangeStatus.Text = "Sifre degistirme istegi gonderiliyor...";

                var result = await _apiAuthService.ChangePasswordAsync(
                    userName,
                    currentPassword,
                    newPassword,
                    _licenseService.GetHardwareId());

                // The fields are cleared only on success. The server's message takes priority over
                // the built-in text.
                if (result.Success)
                {
                    txtCurrentLicensePassword.Password = string.Empty;
                    txtNewLicensePassword.Password = string.Empty;
                    txtConfirmLicensePassword.Password = string.Empty;
                    txtPasswordChangeStatus.Text = string.IsNullOrWhiteSpace(result.Message)
                        ? "Sifre basariyla degistirildi."
                        : result.Message;
                    Log("Lisans sifresi degistirildi.");
                    return;
                }

                txtPasswordChangeStatus.Text = string.IsNullOrWhiteSpace(result.ErrorMessage)
                    ? "Sifre degistirilemedi."
                    : result.ErrorMessage;
            }
            catch (Exception ex)
            {
                txtPasswordChangeStatus.Text = "Sifre degistirme hatasi: " + ex.Message;
            }
        }

        /// <summary>
        /// Copies txtLicenseStatus as it stands, so ShowLicenseStatus must run first for this panel
        /// to be current. Missing values show "-". Unlimited sessions show "Suresiz"; otherwise the
        /// expiry date is shown as dd.MM.yyyy.
        /// </summary>
        private void RefreshLicenseInfoPanel()
        {
            var session = CustomerSessionStore.Current;

            txtInfoLicenseStatus.Text = txtLicenseStatus.Text;
            txtInfoUserName.Text = CustomerSessionStore.PersistedUserName ?? "-";
            txtInfoUserId.Text = session?.UserId?.ToString() ?? "-";
            txtInfoCustomerId.Text = session?.CustomerId?.ToString() ?? "-";
            txtInfoLicenseId.Text = session?.LicenseId?.ToString() ?? "-";

            txtInfoExpireDate.Text = session?.IsUnlimited == true
                ? "Suresiz"
                : session?.ExpireDate?.ToString("dd.MM.yyyy") ?? "-";
        }

        /// <summary>
        /// Dispatcher.Invoke runs the body synchronously on the UI thread, so this can be called
        /// from other threads. An active API session is described from the session data; otherwise
        /// the local licence's remaining days are used.
        /// </summary>
        private void ShowLicenseStatus()
        {
            Dispatcher.Invoke(() =>
            {
                btnLicenseLogout.Visibility = CustomerSessionStore.HasActiveSession
                    ? Visibility.Visible
                    : Visibility.Collapsed;

                if (CustomerSessionStore.HasActiveSession)
                {
                    var session = CustomerSessionStore.Current;
                    if (session?.IsUnlimited == true)
                    {
                        txtLicenseStatus.Text = "API Oturumu / Suresiz";
                        return;
                    }

                    if (session?.ExpireDate != null)
                    {
                        // Only calendar dates are compared, so the time of day is ignored. An
                        // expiry two calendar days ahead shows 2, and an expiry today gives 0,
                        // which reads as expired.
                        var remainingByPanel = (session.ExpireDate.Value.Date - DateTime.Now.Date).Days;
                        txtLicenseStatus.Text = remainingByPanel <= 0
                            ? "API Oturumu / Lisans suresi dolmus"
                            : $"API Oturumu / Kalan: {remainingByPanel} gun";
                        return;
                    }

                    txtLicenseStatus.Text = "API Oturumu Aktif";
                    return;
                }

                int remainingDays;

                try
                {
                    remainingDays = _licenseService.GetRemainingDays();
                }
                catch
                {
                    txtLicenseStatus.Text = "Yerel Yedek Lisans / Gecersiz";
                    return;
                }

                // 9999 or more remaining days is treated as unlimited. Zero or fewer days, or an
                // exception, shows the local licence as invalid.
                if (remainingDays >= 9999)
                {
                    txtLicenseStatus.Text = "Yerel Yedek Lisans / Suresiz";
                    return;
                }

                if (remainingDays <= 0)
                {
                    txtLicenseStatus.Text = "Yerel Yedek Lisans / Gecersiz";
                    return;
                }

                txtLicenseStatus.Text = $"Yerel Yedek Lisans / Kalan: {remainingDays} gun";
            });
        }

        /// <summary>
        /// An active session grants access without any network call. Otherwise CanUseLocalFallback
        /// decides, and it can block while probing the API.
        /// </summary>
        private bool HasValidAccess()
        {
            if (CustomerSessionStore.HasActiveSession)
            {
                return true;
            }

            return CanUseLocalFallback();
        }

        /// <summary>
        /// A reachable API without a session returns false even when the local licence is valid.
        /// The local licence applies only when the probe fails or reports the API unavailable.
        /// </summary>
        private bool CanUseLocalFallback()
        {
            bool apiAvailable;

            try
            {
                // This blocks the calling thread (usually the UI thread) until the availability
                // probe finishes. The probe runs on the thread pool, so its continuations never wait
                // for the blocked UI thread. Any exception from the probe counts as "API
                // unavailable", which lets the local licence apply.
                apiAvailable = Task.Run(() => _apiAuthService.IsApiAvailableAsync())
                    .GetAwaiter()
                    .GetResult();
            }
            catch
            {
                apiAvailable = false;
            }

            if (apiAvailable)
            {
                return false;
            }

            // Ağ/API bağlantı hatalarında local lisans fallback
            return _licenseService.IsLicenseValid();
        }

        /// <summary>
        /// Cleanup runs before base.OnClosed. The two flash windows are closed and cleared, and
        /// errors from either are ignored. A heartbeat clear is attempted for each connected device
        /// that has ADB access.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            StopDeviceMonitor();

            try
            {
                _samsungFirmwareFlashWindow?.Close();
                _samsungFirmwareFlashWindow = null;
                _xiaomiFastbootFlashWindow?.Close();
                _xiaomiFastbootFlashWindow = null;
            }
            catch
            {
            }

            // ToList takes a snapshot of the devices before the loop. Each device's errors are
            // swallowed on their own, so one failure does not stop the others.
            foreach (var device in _connectedDevices.Where(x => x.HasAdbAccess).ToList())
            {
                try
                {
                    _helperSessionService.ClearHeartbeat(device);
                }
                catch
                {
                }
            }

            base.OnClosed(e);
        }
    }
}
