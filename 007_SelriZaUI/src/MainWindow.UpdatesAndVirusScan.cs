/*
 * Drives two features of the main window: a mandatory update and a device virus scan. When an
 * update manifest is known, EnforceMandatoryUpdateAsync locks most panels, warns once, and hands
 * off to DownloadAndLaunchMandatoryUpdateAsync, which downloads the zip through the update service
 * and opens its folder in Explorer. UpdateUpdateInfoPanel copies the shared update flags into the
 * panel. The virus scan runs the scan service on a worker thread, drops the summary pseudo-entry,
 * logs a prioritized digest, may offer notification cleanup once per connection, and shows the
 * results in a separate window. The _virusResultItems list is the shared state behind the inline
 * grids and the selection buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SelriZa.Core.Models;
using SelriZa.UI.Services;
using SelriZa.UI.Updates;
using SelriZa.UI.ViewModels;
using SelriZa.Security.Services;

namespace SelriZa.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds the update panel from _isUpdateAvailable, _latestUpdateManifest and
        /// _mandatoryUpdateInProgress, so it can be called after any of them changes. With no
        /// update or no manifest, the panel, notes and status are collapsed and nothing else is
        /// touched.
        /// </summary>
        private void UpdateUpdateInfoPanel()
        {
            if (!_isUpdateAvailable || _latestUpdateManifest == null)
            {
                updateInfoPanel.Visibility = Visibility.Collapsed;
                txtUpdateNotes.Visibility = Visibility.Collapsed;
                txtUpdateStatus.Visibility = Visibility.Collapsed;
                return;
            }

            txtUpdateVersion.Text = "Zorunlu guncelleme mevcut: " + _latestUpdateManifest.Version;

            // Blank or whitespace-only notes collapse the notes block instead of showing an empty
            // line. Other notes are trimmed before they are shown.
            if (string.IsNullOrWhiteSpace(_latestUpdateManifest.Notes))
            {
                txtUpdateNotes.Text = string.Empty;
                txtUpdateNotes.Visibility = Visibility.Collapsed;
            }
            else
            {
                txtUpdateNotes.Text = _latestUpdateManifest.Notes.Trim();
                txtUpdateNotes.Visibility = Visibility.Visible;
            }

            txtUpdateStatus.Text = "Bu surumu kullanmaya devam etmek icin guncelleme zorunlu.";
            txtUpdateStatus.Visibility = Visibility.Visible;

            // While a download runs, the button shows the in-progress text and is disabled.
            // Together with the guard in DownloadAndLaunchMandatoryUpdateAsync, this stops a
            // second concurrent download.
            btnDownloadUpdate.Content = _mandatoryUpdateInProgress ? "Indiriliyor" : "Zorunlu Guncelle";
            btnDownloadUpdate.IsEnabled = !_mandatoryUpdateInProgress;
            updateInfoPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs the silent update check at most once for this window instance.
        /// </summary>
        private async Task CheckForUpdatesSilentlyOnceAsync()
        {
            if (_updateCheckStarted)
            {
                return;
            }

            // The flag is set before the await, so a second call that arrives while the first
            // check is still running returns at once. It is never cleared here, so a failed check
            // is not retried through this method.
            _updateCheckStarted = true;
            await CheckForUpdatesSilentlyAsync();
        }

        private async void BtnDownloadUpdate_Click(object sender, RoutedEventArgs e)
        {
            await DownloadAndLaunchMandatoryUpdateAsync();
        }

        /// <summary>
        /// Does nothing unless both an update and its manifest are known. Otherwise it locks the
        /// UI, refreshes the panel, shows the warning dialog only the first time, and starts a
        /// download attempt on every call.
        /// </summary>
        private async Task EnforceMandatoryUpdateAsync()
        {
            if (!_isUpdateAvailable || _latestUpdateManifest == null)
            {
                return;
            }

            SetMandatoryUpdateLock(true);
            UpdateUpdateInfoPanel();

            // The prompt flag makes the modal warning appear only once. Later enforcement calls go
            // straight to the download.
            if (!_mandatoryUpdatePromptShown)
            {
                _mandatoryUpdatePromptShown = true;
                MessageBox.Show(
                    this,
                    "Yeni surum mevcut: " + _latestUpdateManifest.Version + "\n\nProgrami kullanmaya devam etmek icin guncelleme zorunlu. Zip paketi indirilecek ve klasoru acilacak. Kurulumu kullanici manuel yapacak.",
                    "Zorunlu Guncelleme",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }

            await DownloadAndLaunchMandatoryUpdateAsync();
        }

        private async Task DownloadAndLaunchMandatoryUpdateAsync()
        {
            // Returns early when there is no manifest or a download is already running.
            // Overlapping clicks or enforcement calls therefore start only one download.
            if (_latestUpdateManifest == null || _mandatoryUpdateInProgress)
            {
                return;
            }

            try
            {
                _mandatoryUpdateInProgress = true;
                SetMandatoryUpdateLock(true);
                btnDownloadUpdate.Content = "Indiriliyor";
                btnDownloadUpdate.IsEnabled = false;
                txtUpdateStatus.Text = "Zorunlu guncelleme indiriliyor...";
                txtUpdateStatus.Visibility = Visibility.Visible;

                Log("Zorunlu guncelleme indiriliyor...");

                // A failed result is reported through its ErrorMessage in the status line, the log
                // and a dialog, and then the method returns. The finally block still re-enables
                // the button so the user can retry.
                var result = await _updateDownloadService.DownloadAsync(_latestUpdateManifest);
                if (!result.Success)
                {
                    txtUpdateStatus.Text = "Guncelleme indirilemedi. Tekrar deneyin.";
                    Log("Zorunlu guncelleme indirilemedi: " + result.ErrorMessage);
                    MessageBox.Show(this, result.ErrorMessage, "Guncelleme Indirme", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                txtUpdateStatus.Text = "Guncelleme zip paketi indirildi.";
                Log("Zorunlu guncelleme zip paketi indirildi: " + result.FilePath);

                // The folder is taken from the returned file path. A null, blank or missing
                // directory stops the method here rather than passing a bad path to Explorer.
                var folderPath = Path.GetDirectoryName(result.FilePath);
                if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
                {
                    txtUpdateStatus.Text = "Guncelleme klasoru acilamadi.";
                    Log("Zorunlu guncelleme klasoru bulunamadi: " + result.FilePath);
                    MessageBox.Show(this, "Guncelleme klasoru bulunamadi.", "Guncelleme Paketi", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                txtUpdateStatus.Text = "Guncelleme zip paketi indirildi. Klasor acildi.";
                Log("Guncelleme klasoru aciliyor: " + folderPath);
                // The /select switch opens Explorer with the downloaded zip highlighted, and the
                // quotes keep paths with spaces intact. If starting the process throws, the catch
                // below replaces the success status with the start-failure text, even though the
                // file was downloaded.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = "/select,\"" + result.FilePath + "\"",
                    UseShellExecute = true
                });

                MessageBox.Show(
                    this,
                    "Guncelleme zip paketi indirildi. Acilan klasorden zip dosyasini kullanarak kurulumu manuel yapabilirsiniz.",
                    "Guncelleme Paketi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                txtUpdateStatus.Text = "Guncelleme baslatilamadi. Tekrar deneyin.";
                Log("Zorunlu guncelleme hatasi: " + ex.Message);
                MessageBox.Show(this, ex.Message, "Zorunlu Guncelleme", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Runs after success, failure and exception alike. The in-progress flag is
                // cleared; while an update is still flagged as available, the button becomes a
                // retry button and the lock is reapplied, so the rest of the window stays disabled
                // after every attempt.
                _mandatoryUpdateInProgress = false;
                if (_isUpdateAvailable)
                {
                    btnDownloadUpdate.Content = "Tekrar Dene";
                    btnDownloadUpdate.IsEnabled = true;
                    SetMandatoryUpdateLock(true);
                }
            }
        }

        /// <summary>
        /// Only locking is implemented: passing false returns without changing any panel. With true
        /// it disables the working panels but keeps the update and log panels enabled, so the user
        /// can still retry the download and read its log.
        /// </summary>
        private void SetMandatoryUpdateLock(bool locked)
        {
            if (!locked)
            {
                return;
            }

            operationsPanel.IsEnabled = false;
            dashboardPanel.IsEnabled = false;
            appleDevicesWarningPanel.IsEnabled = false;
            deviceInfoPanel.IsEnabled = false;
            statusPanel.IsEnabled = false;
            updateInfoPanel.IsEnabled = true;
            logPanel.IsEnabled = true;
            txtProgressStatus.Text = "Zorunlu guncelleme gerekli";
        }

        /// <summary>
        /// Runs one scan for the selected device, from the worker-thread scan to the results
        /// window. It tracks Started in the activity log, then Cancelled, Success or Failed,
        /// together with the elapsed time.
        /// </summary>
        private async void BtnVirusScan_Click(object sender, RoutedEventArgs e)
        {
            // A null device means nothing usable is selected. The scan is not started and nothing
            // is tracked.
            var selectedDevice = RequireSelectedDevice("Virüs taraması", false, true);
            if (selectedDevice == null)
            {
                MessageBox.Show("Önce cihaz seçilmeli.", "Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var activityStartedAt = Stopwatch.StartNew();
            ActivityLogService.Track("VirusScan", "Scan", "Started", "Virus taramasi baslatildi.", selectedDevice);

            try
            {
                // A new token source is created for each scan and kept in the field. The finally
                // block disposes and nulls it, so the next operation cannot reuse a disposed
                // source.
                _backupCancelToken = new CancellationTokenSource();
                SetOperationRunningState(true);
                ShowVirusScanRunning(selectedDevice);

                Log("Virüs taraması başlatıldı...");
                txtProgressStatus.Text = "Virüs taraması çalışıyor...";

                progressMain.IsIndeterminate = true;
                progressMain.Value = 0;

                // ScanDevice is synchronous, so Task.Run moves it off the UI thread. The await
                // resumes on the UI thread before any control below is touched.
                var results = await Task.Run(() => _virusScanService.ScanDevice(selectedDevice, _backupCancelToken.Token));

                // Cancellation is checked after the scan returns, and any partial results that
                // came back are discarded. The return still passes through the finally block.
                if (_backupCancelToken.IsCancellationRequested)
                {
                    progressMain.IsIndeterminate = false;
                    progressMain.Value = 0;
                    txtProgressStatus.Text = "Virüs taraması durduruldu.";
                    Log("Virüs taraması kullanıcı tarafından durduruldu.");
                    HideVirusScanRunningVisuals();
                    ActivityLogService.Track("VirusScan", "Scan", "Cancelled", "Kullanici tarafindan durduruldu.", selectedDevice, activityStartedAt.Elapsed);
                    return;
                }

                // A null result is treated as an empty scan, so the filters and counts below need
                // no null checks.
                if (results == null)
                {
                    results = new List<ScanResult>();
                }

                // The entry whose package is __SUMMARY__ carries the report and is not an app. It
                // is left out of the counts and results but is still passed to
                // LogVirusScanSummary, which logs its Reasons lines.
                var realResults = results
                    .Where(x => x.Package != "__SUMMARY__")
                    .ToList();

                Log("=== TARAMA TAMAMLANDI ===");
                Log($"Taranan user app sayısı: {realResults.Count}");
                if (realResults.Count == 0)
                {
                    Log("Filtre dışı user app bulunamadı.");
                }
                else
                {
                    LogVirusScanSummary(results, realResults);
                }

                var device = selectedDevice;

                // Notification spam is detected by a case-sensitive substring match on the reasons
                // of every app. A single match in any app is enough to offer the cleanup.
                var hasNotification = realResults.Any(x =>
                    x.Reasons.Any(r => r.Contains("Bildirim"))
                );
                // The key identifies the current device connection. It lets the cleanup prompt
                // appear once per connection rather than after every scan.
                var notificationCleanupKey = GetNotificationCleanupConnectionKey(device);

                if (hasNotification)
                {
                    if (!string.IsNullOrWhiteSpace(notificationCleanupKey)
                        && _notificationCleanupCompletedConnections.Contains(notificationCleanupKey))
                    {
                        Log("Bu cihaz bağlantısı için bildirim temizleme daha önce uygulandı. Uyarı tekrar gösterilmiyor.");
                    }
                    else
                    {
                        var cleanupResult = MessageBox.Show(
                            "Reklam bildirimleri tespit edildi.\nTemizlemek ister misiniz?",
                            "Bildirim Virüsü",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question);

                        if (cleanupResult == MessageBoxResult.Yes)
                        {
                            var cleanupReport = _virusScanService.CleanNotificationSpam(device);
                            // The key is recorded only after the user accepted and the cleanup
                            // ran. A blank key is never stored, so such a device is asked again on
                            // every scan.
                            if (!string.IsNullOrWhiteSpace(notificationCleanupKey))
                            {
                                _notificationCleanupCompletedConnections.Add(notificationCleanupKey);
                            }
                            foreach (var line in cleanupReport.ToLogLines())
                            {
                                Log(line);
                            }
                        }
                        else
                        {
                            Log("Bildirim temizleme iptal edildi.");
                        }
                    }
                }

                // Each ScanResult is flattened into a display item, with the reason list joined
                // into one comma-separated string; for example, reasons A and B become "A, B".
                var virusItems = realResults.Select(x => new ScanResultItem
                {
                    AppName = x.AppName,
                    Package = x.Package,
                    ApkPath = x.ApkPath,
                    HasLauncherEntry = x.HasLauncherEntry,
                    FirstInstallTime = x.FirstInstallTime,
                    LastUpdateTime = x.LastUpdateTime,
                    RiskScore = x.RiskScore,
                    ReasonsText = string.Join(", ", x.Reasons),
                    InstallSource = x.InstallSource,
                    RiskClass = x.RiskClass,
                    Confidence = x.Confidence,
                    ReasonSummary = x.ReasonSummary,
                    SuggestedAction = x.SuggestedAction
                }).ToList();

                // Both branches open the results window, so a scan that found nothing still ends
                // with an empty result being shown.
                if (virusItems.Any())
                {
                    Log($"Ana panelde {virusItems.Count} user app listelenecek.");
                    ShowInlineVirusResults(virusItems, device);
                }
                else
                {
                    Log("Listelenecek user app bulunamadı.");
                    ShowInlineVirusResults(new List<ScanResultItem>(), device);
                }

                progressMain.IsIndeterminate = false;
                progressMain.Value = 100;
                txtProgressStatus.Text = "Virüs taraması tamamlandı.";
                ActivityLogService.Track("VirusScan", "Scan", "Success", $"Taranan user app: {realResults.Count}, listelenen risk: {virusItems.Count}", selectedDevice, activityStartedAt.Elapsed);
            }
            catch (Exception ex)
            {
                // On failure the progress bar is reset and the inline result area is hidden and
                // cleared, so no stale results from an earlier scan stay visible.
                progressMain.IsIndeterminate = false;
                progressMain.Value = 0;
                Log("Virüs tarama hatası: " + ex.Message);
                HideInlineVirusResults(true);
                ActivityLogService.Track("VirusScan", "Scan", "Failed", ex.Message, selectedDevice, activityStartedAt.Elapsed);
            }
            finally
            {
                _backupCancelToken?.Dispose();
                _backupCancelToken = null;
                SetOperationRunningState(false);
            }
        }

        /// <summary>
        /// Resets the shared result state for the new device, unbinds the three grids and resets
        /// their tab headers before showing the running visuals.
        /// </summary>
        private void ShowVirusScanRunning(DeviceInfo device)
        {
            _virusResultItems.Clear();
            _virusResultDevice = device;

            gridVirusAll.ItemsSource = null;
            gridVirusReview.ItemsSource = null;
            gridVirusHighRisk.ItemsSource = null;
            tabVirusAll.Header = "Tum User App'ler";
            tabVirusReview.Header = "Incelenmesi Gerekenler";
            tabVirusHighRisk.Header = "Yuksek Risk";

            // FirstVisibleValue picks the display name from the label, name, model and serial
            // number, with a fixed text as the last candidate.
            var targetName = DeviceReportFormatter.FirstVisibleValue(
                device.SelectionLabel,
                device.DeviceName,
                device.Model,
                device.SerialNumber,
                "Secili cihaz");
            txtVirusResultsSummary.Text = $"{targetName} taraniyor. User app listesi okunuyor, risk adaylari ayriliyor. Sistem paketleri isleme alinmaz.";
            txtVirusScanRunningTitle.Text = "Uygulamalar taraniyor";
            txtVirusScanRunningDetail.Text = $"{targetName} uzerindeki kullanici uygulamalari okunuyor. Sonuc tamamlaninca bulunan adaylar burada listelenecek; sistem uygulamalari kaldirma listesine eklenmez.";
            txtVirusScanActionTitle.Text = "Virüs taraması çalışıyor";
            txtVirusScanActionDetail.Text = $"{targetName} taranıyor. User app listesi okunuyor, risk adayları ayrılıyor; sistem paketlerine dokunulmaz.";
            virusScanActionBanner.Visibility = Visibility.Visible;
            dashboardVirusScanOverlay.Visibility = Visibility.Visible;
            virusScanStatusPanel.Visibility = Visibility.Visible;
            virusResultsPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Stores the items as the shared result list, turning a null list into an empty one. It
        /// then collapses the inline status and result panels and shows the results in a separate
        /// window instead.
        /// </summary>
        private void ShowInlineVirusResults(List<ScanResultItem> items, DeviceInfo device)
        {
            _virusResultItems.Clear();
            _virusResultItems.AddRange(items ?? new List<ScanResultItem>());
            _virusResultDevice = device;

            virusScanStatusPanel.Visibility = Visibility.Collapsed;
            HideVirusScanRunningVisuals();
            virusResultsPanel.Visibility = Visibility.Collapsed;

            // ToList gives the window its own list, so later clears of _virusResultItems do not
            // empty the open window. The item objects themselves are still shared.
            OpenVirusResultsWindow(_virusResultItems.ToList(), device);
        }

        private void OpenVirusResultsWindow(List<ScanResultItem> items, DeviceInfo device)
        {
            // The window is owned by this one and shown without blocking it. It receives Log, so
            // its actions write to the same log.
            var window = new Views.RiskliUygulamalarWindow(items, device, Log)
            {
                Owner = this
            };
            window.Show();
        }

        /// <summary>
        /// Logs the summary entry's report lines, then the riskiest apps, then a short preview of
        /// all apps.
        /// </summary>
        private void LogVirusScanSummary(List<ScanResult> results, List<ScanResult> realResults)
        {
            var summary = results.FirstOrDefault(x => x.Package == "__SUMMARY__");
            if (summary != null)
            {
                Log("=== TARAMA RAPORU ===");
                foreach (var line in summary.Reasons)
                {
                    Log(line);
                }
            }

            // An app is prioritized when its score is at least 60 or its class counts as high
            // risk. The list is ordered by score, then by package name, and capped at 30. For
            // scores 80, 60 and 59 with no high-risk class, only 80 and 60 are logged.
            var prioritized = realResults
                .Where(x => x.RiskScore >= 60 || IsVirusHighRiskClass(x.RiskClass))
                .OrderByDescending(x => x.RiskScore)
                .ThenBy(x => x.Package)
                .Take(30)
                .ToList();

            if (!prioritized.Any())
            {
                Log("Önemli risk adayı bulunmadı. Tam user app listesi panelde gösteriliyor.");
                LogVirusScanPreview(realResults, "User app listesi", 15);
                return;
            }

            Log($"Önemli risk adayları loga yazılıyor: {prioritized.Count}/{realResults.Count}");
            foreach (var r in prioritized)
            {
                // The reason shown is chosen from the summary text and the first raw reason, with
                // "-" as the candidate when the reason list is empty.
                var why = DeviceReportFormatter.FirstVisibleValue(
                    r.ReasonSummary,
                    r.Reasons.FirstOrDefault() ?? "-");
                Log($"{r.Package} | Risk: {r.RiskScore} | {why}");
            }

            // The preview runs in both branches, so the full-list digest is always logged after
            // the candidates.
            LogVirusScanPreview(realResults, "User app listesi", 15);
        }

        private void LogVirusScanPreview(List<ScanResult> realResults, string title, int limit)
        {
            if (realResults == null || realResults.Count == 0)
            {
                return;
            }

            // Math.Max keeps at least one row even for a zero or negative limit. With 20 apps and
            // a limit of 15, 15 rows are logged and the trailing line reports 5 remaining.
            var visible = realResults
                .OrderByDescending(x => x.RiskScore)
                .ThenBy(x => x.Package)
                .Take(Math.Max(1, limit))
                .ToList();

            Log($"--- {title} log önizleme: {visible.Count}/{realResults.Count} ---");
            foreach (var r in visible)
            {
                var appName = DeviceReportFormatter.FirstVisibleValue(r.AppName, r.Package);
                // The risk column prefers the class name and falls back to the numeric score.
                var riskLevel = DeviceReportFormatter.FirstVisibleValue(r.RiskClass, r.RiskScore.ToString());
                Log($"{appName} | {r.Package} | Risk: {riskLevel}");
            }

            if (realResults.Count > visible.Count)
            {
                Log($"Tam liste ana panelde gösteriliyor. Kalan: {realResults.Count - visible.Count}");
            }
        }

        /// <summary>
        /// Hides the inline status, running visuals and result panels. Only when clearItems is true
        /// does it also drop the stored results and device, unbind the grids and reset the summary
        /// text.
        /// </summary>
        private void HideInlineVirusResults(bool clearItems)
        {
            virusScanStatusPanel.Visibility = Visibility.Collapsed;
            HideVirusScanRunningVisuals();
            virusResultsPanel.Visibility = Visibility.Collapsed;

            if (!clearItems)
            {
                return;
            }

            _virusResultItems.Clear();
            _virusResultDevice = null;
            gridVirusAll.ItemsSource = null;
            gridVirusReview.ItemsSource = null;
            gridVirusHighRisk.ItemsSource = null;
            txtVirusResultsSummary.Text = "Tarama bekleniyor...";
        }

        private void HideVirusScanRunningVisuals()
        {
            virusScanActionBanner.Visibility = Visibility.Collapsed;
            dashboardVirusScanOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Binds the three tabs from the shared list: all items sorted by app name and then
        /// package, ignoring case, plus the review and high-risk subsets chosen by their
        /// predicates. The tab headers and the summary show the three counts.
        /// </summary>
        private void BindInlineVirusResults()
        {
            var sorted = _virusResultItems
                .OrderBy(x => x.AppName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => x.Package, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var review = sorted.Where(IsVirusReviewCandidate).ToList();
            var highRisk = sorted.Where(IsVirusHighRiskCandidate).ToList();

            gridVirusAll.ItemsSource = sorted;
            gridVirusReview.ItemsSource = review;
            gridVirusHighRisk.ItemsSource = highRisk;

            tabVirusAll.Header = $"Tum User App'ler ({sorted.Count})";
            tabVirusReview.Header = $"Incelenmesi Gerekenler ({review.Count})";
            tabVirusHighRisk.Header = $"Yuksek Risk ({highRisk.Count})";
            txtVirusResultsSummary.Text = sorted.Count == 0
                ? "Cihazda listelenecek user app bulunamadi. Sistem uygulamalari tarama sonucuna eklenmez."
                : $"Bulunan user app: {sorted.Count} | Incelenecek: {review.Count} | Guclu aday: {highRisk.Count} | Sistem paketleri haric";
        }

        /// <summary>
        /// Items.Refresh makes each grid re-read its rows, so IsSelected changes made directly on
        /// the items become visible.
        /// </summary>
        private void RefreshInlineVirusResults()
        {
            gridVirusAll.Items.Refresh();
            gridVirusReview.Items.Refresh();
            gridVirusHighRisk.Items.Refresh();
        }

        /// <summary>
        /// Closes the panel without clearing, so the stored results and the selection survive.
        /// </summary>
        private void BtnCloseVirusResults_Click(object sender, RoutedEventArgs e)
        {
            HideInlineVirusResults(false);
        }

        /// <summary>
        /// Selection is set on every stored item, including items not shown in the current tab, and
        /// then the grids are refreshed.
        /// </summary>
        private void BtnVirusResultSelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _virusResultItems)
            {
                item.IsSelected = true;
            }

            RefreshInlineVirusResults();
        }

        /// <summary>
        /// Mirrors select-all: clears IsSelected on every stored item and refreshes the grids.
        /// </summary>
        private void BtnVirusResultClearSelection_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _virusResultItems)
            {
                item.IsSelected = false;
            }

            RefreshInlineVirusResults();
        }
    }
}
