using System;
using System.Threading;
using System.Windows;

namespace MyVpnWindows
{
    /// <summary>
    /// Старт: один экземпляр, восстановление системного прокси после прошлого запуска, главное окно.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Held for the whole run; a second start finds it taken.
        /// </summary>
        private Mutex _singleInstanceMutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Messages before the main window come in the saved language.
            LocalizationManager.CurrentLanguage = SettingsManager.Load().Language;

            bool createdNew;
            _singleInstanceMutex = new Mutex(true, "MyVpnWindows.SingleInstance", out createdNew);
            if (!createdNew)
            {
                MessageBox.Show(string.Format(LocalizationManager.T("app_already_running"), LocalizationManager.T("app_title")),
                    LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            try
            {
                CoreManager.RecoverSystemProxyIfNeeded();
            }
            catch (Exception ex)
            {
                MessageBox.Show(string.Format(LocalizationManager.T("app_proxy_recover_fail"), ex.Message),
                    LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private void App_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // Closing must exit, not hide to the tray, when Windows ends the session.
            (MainWindow as MainWindow)?.MarkExplicitExit();
        }
    }
}
