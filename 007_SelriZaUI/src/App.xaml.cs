/*
 * Starts the WPF application as a single instance, routes unhandled exceptions from the
 * dispatcher, the AppDomain and unobserved tasks into file logs, and shows the main window before
 * its heavier setup runs. A named global mutex held in a static field decides whether this process
 * continues; a second process shows a message and shuts down. Two log helpers write to separate
 * places: one overwrites a per-user error file with the full exception, the other appends
 * timestamped lines to a machine-wide log.
 */
using System;
using System.IO;
using System.Windows;

namespace SelriZa.UI
{
    public partial class App : Application
    {
        /// <summary>
        /// Held in a static field so the mutex created at startup stays referenced for the process
        /// lifetime, which keeps the single-instance claim in place.
        /// </summary>
        private static System.Threading.Mutex? _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            WriteStartupLog("App.OnStartup basladi.");
            // Handlers are attached before the mutex check and window creation so failures in
            // those steps are logged too.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            // The Global prefix makes the name shared across sessions on the machine;
            // isNewInstance is false when another process already created the mutex.
            _mutex = new System.Threading.Mutex(true, "Global\\SelriZa_SINGLE_INSTANCE", out bool isNewInstance);

            if (!isNewInstance)
            {
                System.Windows.MessageBox.Show("EVVARA Backup zaten calisiyor.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            try
            {
                base.OnStartup(e);
                // While the main window is being constructed, a window that opens and closes
                // inside its constructor cannot end the application.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;

                WriteStartupLog("MainWindow olusturuluyor.");
                var main = new MainWindow(false, "Baslatiliyor. Lisans durumu kontrol ediliyor...");
                MainWindow = main;
                ShutdownMode = ShutdownMode.OnMainWindowClose;
                main.Show();
                WriteStartupLog("MainWindow.Show cagrildi.");

                // ApplicationIdle priority lets the window paint before initialization runs; the
                // follow-up flush starts only after initialization finishes and is not awaited.
                Dispatcher.BeginInvoke(new Action(async () =>
                {
                    await main.InitializeAfterFirstPaintAsync();
                    _ = Services.PanicArchiveDeliveryService.Instance.FlushSafelyAsync();
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                LogStartupError(ex);
                System.Windows.MessageBox.Show(
                    "Uygulama acilirken hata olustu.\nHata kaydi SelriZa log klasorune yazildi.",
                    "EVVARA Backup",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                Shutdown();
            }
        }

        /// <summary>
        /// Setting Handled keeps the dispatcher running instead of ending the process; the message
        /// goes to the main window when one of that type exists, otherwise to a message box.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogStartupError(e.Exception);

            if (MainWindow is MainWindow main)
            {
                main.ReportStartupIssue(e.Exception.Message);
            }
            else
            {
                System.Windows.MessageBox.Show(e.Exception.Message, "EVVARA Backup", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Only logs, because this event cannot stop the process from terminating.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                LogStartupError(ex);
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            LogStartupError(e.Exception);
            // Marks the exception as observed so the runtime does not escalate it.
            e.SetObserved();
        }

        /// <summary>
        /// Each call overwrites the error file, so only the latest exception's full text remains;
        /// the message also goes to the startup log, and any failure while logging is swallowed.
        /// </summary>
        private static void LogStartupError(Exception ex)
        {
            try
            {
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelriZa", "Logs");
                Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, "selriza_startup_error.txt");
                File.WriteAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]{Environment.NewLine}{ex}");
                WriteStartupLog("Exception: " + ex.Message);
            }
            catch { }
        }

        /// <summary>
        /// Appends under the common application data folder shared by all users; failures such as
        /// missing write permission are ignored so callers never see an exception.
        /// </summary>
        public static void WriteStartupLog(string message)
        {
            try
            {
                var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelriZa");
                Directory.CreateDirectory(dir);
                File.AppendAllText(System.IO.Path.Combine(dir, "startup-license.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
            }
            catch { }
        }
    }
}
