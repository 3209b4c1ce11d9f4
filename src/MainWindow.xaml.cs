/*
 * Runs the main window of a Windows VPN client: sign-in, the server and subscription summary,
 * split-tunnel settings, tariff purchase with order polling, the connect toggle, and a tray icon
 * that keeps the app alive when the window is closed. All state lives in the `_settings` object,
 * which is loaded once in the constructor, changed by handlers and saved through SettingsManager
 * after each change. Network calls go through ApiClient, often continuing off the UI thread with
 * ConfigureAwait(false). Those continuations marshal every control and field update back through
 * the Dispatcher. CoreManager owns the tunnel and reports state changes, which drive the status
 * banner, the connect button and the tray tooltip.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Input;
using System.Windows.Resources;
using Bitmap = System.Drawing.Bitmap;
using DrawingColor = System.Drawing.Color;
using SdIcon = System.Drawing.Icon;
using SdSystemIcons = System.Drawing.SystemIcons;
using WpfColor = System.Windows.Media.Color;
using WpfApp = System.Windows.Application;
using WpfInput = System.Windows.Input;
using WfContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WfNotifyIcon = System.Windows.Forms.NotifyIcon;
using WfToolStripItem = System.Windows.Forms.ToolStripItem;
using WfToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WfToolStripSeparator = System.Windows.Forms.ToolStripSeparator;

namespace MyVpnWindows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Releases the native icon handle that Bitmap.GetHicon creates for the tray icon;
        /// PerformCleanupOnExit calls it once, with the handle kept in `_nativeIconHandle`.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Created in the constructor before any UI code runs, because ApplyLanguageAndRtl reads
        /// its current state and OS version while labels are first filled.
        /// </summary>
        private readonly CoreManager _coreManager;
        /// <summary>
        /// Loaded by LoadSettingsIntoUi and then shared by every handler. Most handlers assume it
        /// is non-null after construction, and the same instance is saved after each change.
        /// </summary>
        private AppSettings _settings;
        /// <summary>
        /// Server config used for connecting. It comes from the settings cache, from a parsed URL,
        /// from the backend config or from sign-in. Null or an empty Address means no server is
        /// known, which keeps the connect button disabled.
        /// </summary>
        private VlessConfig? _parsedVless;
        /// <summary>
        /// Latest subscription details from any backend reply. They feed the warning banner and the
        /// plan-title variant of the status line, and logout resets them to null.
        /// </summary>
        private SubscriptionInfo? _currentSubscription;
        /// <summary>
        /// True when the last tariff load failed or returned no plans. It shows the retry panel and
        /// blocks payment.
        /// </summary>
        private bool _tariffsLoadFailed;
        private List<TariffPlanOption> _loadedTariffs = new List<TariffPlanOption>();
        private List<TariffPeriodOption> _loadedPeriods = new List<TariffPeriodOption>();
        /// <summary>
        /// Plan id taken from the list box selection. Zero means no plan, which happens when the
        /// list is empty.
        /// </summary>
        private int _selectedPlanId;
        /// <summary>
        /// Period length in days used to look up plan prices. It is reset to the first loaded
        /// period when the current value is not offered, and to 0 when no periods exist.
        /// </summary>
        private int _selectedDurationDays;
        /// <summary>
        /// Upper-case provider code sent with CreatePaymentAsync; ProviderButton_Click replaces it
        /// from a button Tag.
        /// </summary>
        private string _selectedPaymentProvider = "USDT";
        /// <summary>
        /// Cancels the previous order-status polling loop when a new payment starts, and on exit.
        /// </summary>
        private CancellationTokenSource? _paymentPollingCts;
        /// <summary>
        /// Gathers consent, tariff availability and plan id; its CanPay value drives the pay
        /// button, and its PayAsync wraps the payment request.
        /// </summary>
        private readonly PaymentGate _paymentGate = new PaymentGate();
        /// <summary>
        /// Runs the fetch-config, apply, check and connect sequence for ToggleConnectionAsync and
        /// keeps the last error for the failure message.
        /// </summary>
        private readonly ConnectFlow _connectFlow = new ConnectFlow();
        private readonly UpdateService _updateService = UpdateService.CreateDefault();
        /// <summary>
        /// Tray icon created in InitializeTrayIcon. It is set to null after disposal in
        /// PerformCleanupOnExit, so a second cleanup skips it.
        /// </summary>
        private WfNotifyIcon? _notifyIcon = null;
        /// <summary>
        /// Kept so UpdateAuthAndServerVisuals can enable or disable the tray connect item in step
        /// with the window button.
        /// </summary>
        private WfToolStripMenuItem? _trayToggleMenuItem = null;
        private IntPtr _nativeIconHandle = IntPtr.Zero;
        /// <summary>
        /// Set only by ExitApplication or MarkExplicitExit. While false, closing the window hides
        /// it to the tray instead.
        /// </summary>
        private bool _isExplicitExit = false;
        /// <summary>
        /// Set for the whole connect or disconnect run, so repeated clicks or tray toggles return
        /// early and the button reads as busy.
        /// </summary>
        private bool _isConnectingBusy = false;
        /// <summary>
        /// One flag shared by code activation, login and register, so only one sign-in request runs
        /// at a time.
        /// </summary>
        private bool _isActivatingBusy = false;
        /// <summary>
        /// True while the constructor fills controls, so radio Checked events raised by
        /// LoadSettingsIntoUi do not save settings or reconfigure the tunnel.
        /// </summary>
        private bool _isInitializingUi = true;
        /// <summary>
        /// Defaults to true until a backend config says otherwise. When false, the expired texts
        /// are shown and connecting is blocked.
        /// </summary>
        private bool _isSubscriptionActive = true;

        public MainWindow()
        {
            InitializeComponent();

            // Фиксируем окно в пределах рабочей области экрана, чтобы избежать
            // вертикального скроллинга всего окна при крайне маленьком
            // разрешении экрана или очень большом масштабировании.
            double workAreaHeight = SystemParameters.WorkArea.Height;
            // Clamps the height 20 pixels below the work area. For example, with a work area of
            // 700 and a height of 800, the height becomes max(MinHeight, 680), so MinHeight still
            // wins on very small screens.
            if (workAreaHeight > 0 && Height > workAreaHeight - 20)
            {
                Height = Math.Max(MinHeight, workAreaHeight - 20);
            }
            // A MaxHeight above the work area is lowered to it; the > 0 checks skip both clamps
            // when the work area reports no height.
            if (MaxHeight > workAreaHeight && workAreaHeight > 0)
            {
                MaxHeight = workAreaHeight;
            }

            _coreManager = new CoreManager();
            // The status event may arrive off the UI thread; CoreManager_StatusChanged re-posts it
            // through the Dispatcher.
            _coreManager.StatusChanged += CoreManager_StatusChanged;
            // Lets CoreManager ask for a fresh or rotated server config through the same backend
            // path and result handling the window uses.
            _coreManager.OnRequestConfigRefreshAsync = RefreshConfigFromBackendAsync;

            // The tray icon is created before settings load because UpdateAuthAndServerVisuals,
            // called inside LoadSettingsIntoUi, toggles the tray menu item.
            InitializeTrayIcon();
            LoadSettingsIntoUi();

            // Cleared only after controls are filled, so later radio and domain edits are saved
            // and applied live.
            _isInitializingUi = false;

            // Not awaited. Startup network work runs after the window exists, and its results
            // arrive through the Dispatcher.
            _ = RunStartupTasksAsync();
        }

        private void InitializeTrayIcon()
        {
            // The tooltip starts in the disconnected state; ApplyStatusVisuals rewrites it on
            // every status change.
            _notifyIcon = new WfNotifyIcon
            {
                Text = LocalizationManager.T("app_title") + " — " + LocalizationManager.T("status_disconnected"),
                Visible = true,
                Icon = LoadTrayIconFromPng()
            };

            WfContextMenuStrip contextMenu = new WfContextMenuStrip();
            WfToolStripMenuItem openMenuItem = new WfToolStripMenuItem(LocalizationManager.T("tray_open"));
            openMenuItem.Click += (s, e) => RestoreFromTray();

            _trayToggleMenuItem = new WfToolStripMenuItem(LocalizationManager.T("tray_toggle"));
            // Uses the same guarded toggle as the window button, so a click while busy does
            // nothing.
            _trayToggleMenuItem.Click += async (s, e) => await ToggleConnectionAsync();

            WfToolStripMenuItem exitMenuItem = new WfToolStripMenuItem(LocalizationManager.T("tray_exit"));
            // Exit from the tray menu bypasses the hide-on-close behaviour in Window_Closing.
            exitMenuItem.Click += (s, e) => ExitApplication();

            contextMenu.Items.Add(openMenuItem);
            contextMenu.Items.Add(_trayToggleMenuItem);
            contextMenu.Items.Add(new WfToolStripSeparator());
            contextMenu.Items.Add(exitMenuItem);

            _notifyIcon.ContextMenuStrip = contextMenu;
            _notifyIcon.DoubleClick += (s, e) => RestoreFromTray();
        }

        /// <summary>
        /// Tries three sources in order: the embedded pack resource, then the file of the same name
        /// next to the executable, then the stock shield icon. Each failure is swallowed so the
        /// tray icon always gets some image.
        /// </summary>
        private SdIcon LoadTrayIconFromPng()
        {
            try
            {
                // A missing resource may throw or return null; both cases fall through to the file
                // lookup.
                StreamResourceInfo? resourceStream = WpfApp.GetResourceStream(new Uri("pack://application:,,,/ico.png"));
                if (resourceStream != null && resourceStream.Stream != null)
                {
                    using (Stream stream = resourceStream.Stream)
                    using (Bitmap bitmap = new Bitmap(stream))
                    {
                        // The handle made by GetHicon is stored for release with DestroyIcon on
                        // exit. The bitmap and stream can be disposed here because the icon uses
                        // the handle, not the bitmap.
                        _nativeIconHandle = bitmap.GetHicon();
                        return SdIcon.FromHandle(_nativeIconHandle);
                    }
                }
            }
            catch { }

            try
            {
                string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ico.png");
                if (File.Exists(path))
                {
                    using (Bitmap bitmap = new Bitmap(path))
                    {
                        _nativeIconHandle = bitmap.GetHicon();
                        return SdIcon.FromHandle(_nativeIconHandle);
                    }
                }
            }
            catch { }

            // The system icon creates no handle, so `_nativeIconHandle` stays zero and cleanup
            // skips DestroyIcon.
            return SdSystemIcons.Shield;
        }

        private void LoadSettingsIntoUi()
        {
            _settings = SettingsManager.Load();
            
            // Without a saved language, English is used and the picker overlay is shown until the
            // user chooses one. LanguageOptionButton_Click then saves the choice.
            if (string.IsNullOrWhiteSpace(_settings.Language))
            {
                LocalizationManager.CurrentLanguage = "en";
                LanguageSelectionOverlay.Visibility = Visibility.Visible;
            }
            else
            {
                LocalizationManager.CurrentLanguage = _settings.Language;
                LanguageSelectionOverlay.Visibility = Visibility.Collapsed;
            }

            // An empty language is normalised to "en" inside ApplyLanguageAndRtl, so labels are
            // always filled.
            ApplyLanguageAndRtl(_settings.Language);

            // The cached config takes priority over re-parsing the stored URL. A successful parse
            // is copied into the cache in memory and written the next time settings are saved.
            if (_settings.CachedVless != null && !string.IsNullOrWhiteSpace(_settings.CachedVless.Address))
            {
                _parsedVless = _settings.CachedVless;
            }
            else if (!string.IsNullOrWhiteSpace(_settings.VlessUrl))
            {
                if (VlessParser.TryParse(_settings.VlessUrl, out VlessConfig? config, out _))
                {
                    _parsedVless = config;
                    _settings.CachedVless = config;
                }
            }

            // Checking a radio raises TunnelModeRadio_Changed, which returns early because
            // `_isInitializingUi` is still true.
            if (_settings.OnlySelectedApps)
            {
                SelectedAppsRadio.IsChecked = true;
            }
            else
            {
                AllTrafficRadio.IsChecked = true;
            }

            UpdateSelectedAppsSummary();

            if (_settings.Domains != null && _settings.Domains.Count > 0)
            {
                // Stored domains are shown one per line; SaveCurrentUiToSettings parses the text
                // back through SettingsManager.ParseDomainsText.
                DomainsTextBox.Text = string.Join(Environment.NewLine, _settings.Domains);
            }
            else
            {
                DomainsTextBox.Text = string.Empty;
            }

            UpdateAuthAndServerVisuals();
            // The tunnel cannot be up yet, so the status starts as disconnected.
            ApplyStatusVisuals(VpnConnectionState.Disconnected, LocalizationManager.T("status_disconnected"));
        }

        private void ApplyLanguageAndRtl(string langCode)
        {
            // For example, " AR " becomes "ar". The flow direction comes from that code, so a
            // right-to-left language mirrors the whole window.
            string code = string.IsNullOrWhiteSpace(langCode) ? "en" : langCode.Trim().ToLowerInvariant();
            LocalizationManager.CurrentLanguage = code;
            FlowDirection = LocalizationManager.GetFlowDirection(code);

            Title = LocalizationManager.T("app_title");
            HeaderTitleText.Text = LocalizationManager.T("app_title");
            UpdateCoreInfoText();
            OpenLanguagePickerButton.Content = LocalizationManager.T("lang_btn");
            MinimizeToTrayButton.Content = LocalizationManager.T("to_tray");

            NavConnectionTabButton.Content = LocalizationManager.T("tab_connection");
            NavTariffsTabButton.Content = LocalizationManager.T("tab_tariffs");
            SubscriptionWarningText.Text = LocalizationManager.T("warning_expiring");
            RenewBannerButton.Content = LocalizationManager.T("btn_renew_banner");

            CheckNowButton.Content = LocalizationManager.T("btn_check_now");

            AuthTitleLabel.Text = LocalizationManager.T("auth_title");
            GetCodeBotLinkText.Text = LocalizationManager.T("get_code_bot");
            AuthModeCodeBtn.Content = LocalizationManager.T("auth_mode_code");
            AuthModeLoginBtn.Content = LocalizationManager.T("auth_mode_login");
            AuthModeGoogleBtn.Content = LocalizationManager.T("auth_mode_google");
            ActivateCodeButton.Content = LocalizationManager.T("btn_activate_code");
            LoginSubmitButton.Content = LocalizationManager.T("btn_login");
            RegisterSubmitButton.Content = LocalizationManager.T("btn_register");
            GoogleAuthHintText.Text = LocalizationManager.T("google_hint");
            GoogleSignInButton.Content = LocalizationManager.T("btn_google_login");
            ServerAndSubTitleLabel.Text = LocalizationManager.T("server_and_sub");
            LogoutButton.Content = LocalizationManager.T("btn_logout");

            AppsModeTitleLabel.Text = LocalizationManager.T("apps_mode_title");
            SelectAppsButton.Content = LocalizationManager.T("btn_select_apps");
            AllTrafficRadio.Content = LocalizationManager.T("radio_all_traffic");
            SelectedAppsRadio.Content = LocalizationManager.T("radio_selected_apps");
            AppsModeHintText.Text = LocalizationManager.T("apps_mode_hint");

            DomainsTitleLabel.Text = LocalizationManager.T("domains_title");
            DomainsSubtitleLabel.Text = LocalizationManager.T("domains_subtitle");

            ExitAppButton.Content = LocalizationManager.T("btn_exit");

            TariffsHeaderLabel.Text = LocalizationManager.T("tariffs_header");
            TariffsSelectPlanLabel.Text = LocalizationManager.T("tariffs_select_plan");
            TariffsSelectPeriodLabel.Text = LocalizationManager.T("tariffs_select_period");
            TariffsSelectProviderLabel.Text = LocalizationManager.T("tariffs_select_provider");
            ProviderFreekassaBtn.Content = LocalizationManager.T("pay_method_card");
            PayNowButton.Content = LocalizationManager.T("btn_pay");
            AboutButton.ToolTip = LocalizationManager.T("about_title");
            TariffsErrorText.Text = LocalizationManager.T("tariffs_load_failed");
            TariffsRetryButton.Content = LocalizationManager.T("btn_retry");
            ConsentPrefixRun.Text = LocalizationManager.T("consent_prefix");
            ConsentTermsRun.Text = LocalizationManager.T("consent_terms");
            ConsentAndRun.Text = LocalizationManager.T("consent_and");
            ConsentPrivacyRun.Text = LocalizationManager.T("consent_privacy");
            ConsentSuffixRun.Text = LocalizationManager.T("consent_suffix");
            // Period buttons are rebuilt because their labels come from localized format strings.
            PopulatePeriodButtons();

            LoginEmailTextBox.ToolTip = LocalizationManager.T("login_tip");
            LoginPasswordBox.ToolTip = LocalizationManager.T("password_tip");

            // These three calls rewrite text that other methods compose from localized strings,
            // using the current core state so the status line switches language too.
            UpdateSelectedAppsSummary();
            UpdateAuthAndServerVisuals();
            ApplyStatusVisuals(_coreManager.CurrentState, _coreManager.CurrentStatusText);
        }

        private void UpdateCoreInfoText()
        {
            // Shown as the core label with the detected Windows major version and the app version.
            // RunUpdatePromptAsync calls it again to replace the temporary downloading text.
            CoreInfoText.Text = $"{LocalizationManager.T("core_active")} (Windows NT {_coreManager.DetectedOsMajorVersion}.x x64) | v{AppVersion.VersionName}";
        }

        private void OpenLanguagePickerButton_Click(object sender, RoutedEventArgs e)
        {
            LanguageSelectionOverlay.Visibility = Visibility.Visible;
        }

        private void LanguageOptionButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string langCode && !string.IsNullOrWhiteSpace(langCode))
            {
                // The button Tag holds the language code. It is normalised and saved before being
                // applied, so a restart keeps the choice.
                _settings.Language = langCode.Trim().ToLowerInvariant();
                SettingsManager.Save(_settings);
                ApplyLanguageAndRtl(_settings.Language);
                LanguageSelectionOverlay.Visibility = Visibility.Collapsed;
            }
        }

        private async Task RunStartupTasksAsync()
        {
            // The fallback base URL is used only if settings are missing or hold no base URL.
            string apiBaseUrl = _settings?.ApiBaseUrl ?? "https://vpn-api.example";

            // Стираем установщики из прошлой версии, если обновление уже сработало.
            UpdateService.CleanupOldInstallers(_updateService.UpdatesDir);

            // Обновление — в фоне, чтобы старт окна не ждал сеть.
            _ = Task.Run(() => RunUpdatePromptAsync(apiBaseUrl));

            // Токен есть — проверяем статус и конфиг устройства.
            if (!string.IsNullOrWhiteSpace(_settings?.DeviceToken))
            {
                // Refreshing first lets the subscription and server config come in before tariffs
                // load. A subscription in the tariff reply then overwrites `_currentSubscription`.
                await RefreshConfigFromBackendAsync(false);
            }

            // Тарифы нужны для вкладки оплаты и баннера подписки.
            await LoadTariffsIntoUiAsync();
        }

        /// <summary>
        /// Runs on a thread-pool thread. Every UI action, such as the dialog, the status text and
        /// message boxes, is sent through Dispatcher.InvokeAsync, and the download continues off
        /// the UI thread with ConfigureAwait(false).
        /// </summary>
        private async Task RunUpdatePromptAsync(string apiBaseUrl)
        {
            try
            {
                // UpdatePromptFlow calls the three delegates in order: check for an offer, ask the
                // user, then install. It returns an outcome, handled below.
                UpdatePromptOutcome outcome = await UpdatePromptFlow.RunAsync(
                    checkOffer: () => ApiClient.CheckForUpdateOfferAsync(apiBaseUrl, _updateService),
                    askUserToUpdate: offer => Dispatcher.InvokeAsync(() =>
                    {
                        // Модалка апдейта всегда появляется поверх приложения.
                        RestoreFromTray();
                        // The window is restored first so the modal dialog has a visible owner
                        // even when the app sits in the tray.
                        return UpdatePromptWindow.Ask(this, offer);
                    }).Task,
                    install: async offer =>
                    {
                        await Dispatcher.InvokeAsync(() => CoreInfoText.Text = LocalizationManager.T("update_downloading")).Task;
                        return await _updateService.DownloadVerifyAndLaunchAsync(offer).ConfigureAwait(false);
                    }).ConfigureAwait(false);

                // A failed download or check restores the core info text, which was replaced by
                // the downloading message, and warns the user.
                if (outcome == UpdatePromptOutcome.UpdateFailed)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        UpdateCoreInfoText();
                        RestoreFromTray();
                        MessageBox.Show(this, LocalizationManager.T("update_verify_failed"), LocalizationManager.T("app_title"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                }
                else if (outcome == UpdatePromptOutcome.Postponed)
                {
                    AppLog.Write("Обновление отложено пользователем («Позже»): предложение повторится при следующем запуске.");
                }
            }
            catch (Exception ex)
            {
                // Only the exception type name is logged. The same warning is then shown, and a
                // failure to show it is swallowed so the background task ends quietly.
                AppLog.Write("Ошибка обновления: " + ex.GetType().Name);
                try
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        UpdateCoreInfoText();
                        RestoreFromTray();
                        MessageBox.Show(this, LocalizationManager.T("update_verify_failed"), LocalizationManager.T("app_title"),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Fetches tariffs and subscription with the current token, which may be empty, then
        /// applies every change on the UI thread. Any exception leaves the previous lists and
        /// selection unchanged.
        /// </summary>
        private async Task LoadTariffsIntoUiAsync()
        {
            try
            {
                string tariffsApiBaseUrl = _settings?.ApiBaseUrl ?? "https://vpn-api.example";
                string deviceToken = _settings?.DeviceToken ?? string.Empty;

                ClientTariffsResult tariffsResult = await ApiClient.GetTariffsAsync(tariffsApiBaseUrl, deviceToken).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    // A missing subscription in the reply leaves the current one and its banner as
                    // they were.
                    if (tariffsResult.Subscription != null)
                    {
                        _currentSubscription = tariffsResult.Subscription;
                        ApplySubscriptionWarningBanner(_currentSubscription);
                    }

                    // A load with zero plans counts as a failure: the retry panel shows and
                    // payment stays blocked.
                    _tariffsLoadFailed = tariffsResult.LoadFailed || tariffsResult.Tariffs == null || tariffsResult.Tariffs.Count == 0;
                    _loadedTariffs = _tariffsLoadFailed ? new List<TariffPlanOption>() : (tariffsResult.Tariffs ?? new List<TariffPlanOption>());
                    // Periods are kept even when plans failed to load, so the period buttons still
                    // render.
                    _loadedPeriods = tariffsResult.Periods ?? new List<TariffPeriodOption>();

                    // Keeps the user's period if the server still offers it, otherwise picks the
                    // first. For example, with a selection of 0 and periods of 30 and 90 days, 30
                    // is chosen.
                    if (_loadedPeriods.Count > 0 && !_loadedPeriods.Exists(p => p.DurationDays == _selectedDurationDays))
                    {
                        _selectedDurationDays = _loadedPeriods[0].DurationDays;
                    }

                    // With no periods the selection becomes 0, which makes UpdatePayButtonState
                    // report tariffs as unavailable.
                    if (_loadedPeriods.Count == 0)
                    {
                        _selectedDurationDays = 0;
                    }

                    TariffsErrorPanel.Visibility = _tariffsLoadFailed ? Visibility.Visible : Visibility.Collapsed;
                    PopulatePeriodButtons();
                    PopulateTariffPlansListBox();
                    UpdatePayButtonState();
                });
            }
            catch (Exception)
            {
                // Ignore tariff load errors
            }
        }

        private void TariffsRetryButton_Click(object sender, RoutedEventArgs e)
        {
            // Hidden straight away; LoadTariffsIntoUiAsync shows the panel again if the reload
            // still fails.
            TariffsErrorPanel.Visibility = Visibility.Collapsed;
            _ = LoadTariffsIntoUiAsync();
        }

        private void PopulatePeriodButtons()
        {
            PeriodButtonsPanel.Children.Clear();
            // One column per period so the buttons share the row evenly. The minimum of 1 avoids
            // zero columns when the list is empty.
            PeriodButtonsPanel.Columns = Math.Max(1, _loadedPeriods.Count);

            foreach (TariffPeriodOption period in _loadedPeriods)
            {
                // For example, a 30-day period with a 10 percent discount gets the period_days
                // text for 30 followed by the period_discount text for 10. A null or zero discount
                // adds nothing.
                string label = string.Format(LocalizationManager.T("period_days"), period.DurationDays);
                if (period.DiscountPercent.HasValue && period.DiscountPercent.Value > 0)
                {
                    label += " " + string.Format(LocalizationManager.T("period_discount"), period.DiscountPercent.Value);
                }

                bool isSelected = (period.DurationDays == _selectedDurationDays);

                Button periodBtn = new Button
                {
                    Content = label,
                    Tag = period.DurationDays,
                    Style = (Style)FindResource("SecondaryButton"),
                    Margin = new Thickness(2, 0, 2, 0)
                };

                // Only the selected period gets the active brush pair; the others keep the style's
                // colours.
                if (isSelected)
                {
                    periodBtn.Background = new SolidColorBrush(WpfColor.FromRgb(37, 99, 235));
                    periodBtn.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(59, 130, 246));
                }

                periodBtn.Click += PeriodButton_Click;
                PeriodButtonsPanel.Children.Add(periodBtn);
            }
        }

        /// <summary>
        /// Rebuilds the plan list with prices for the selected period and restores the previous
        /// plan selection. Setting SelectedIndex raises SelectionChanged, which writes
        /// `_selectedPlanId`.
        /// </summary>
        private void PopulateTariffPlansListBox()
        {
            TariffPlansListBox.Items.Clear();
            int defaultIndex = 0;

            for (int i = 0; i < _loadedTariffs.Count; i++)
            {
                TariffPlanOption plan = _loadedTariffs[i];

                // Цена тарифа для выбранного периода.
                string? priceString = null;
                // A plan without a non-blank price for this period is listed by name only;
                // SelectedPlanHasPrice then reports false, so it cannot be paid for.
                if (plan.PeriodFormattedPrices != null && plan.PeriodFormattedPrices.TryGetValue(_selectedDurationDays, out string? priceVal) && !string.IsNullOrWhiteSpace(priceVal))
                {
                    priceString = priceVal;
                }

                string dedicatedLabel = plan.IsDedicatedIp ? " [Dedicated IP]" : string.Empty;

                ListBoxItem item = new ListBoxItem
                {
                    Content = priceString != null ? $"{plan.Name}{dedicatedLabel} — {priceString}" : $"{plan.Name}{dedicatedLabel}",
                    Tag = plan.Id
                };
                TariffPlansListBox.Items.Add(item);

                // If the previous plan id is not found, defaultIndex stays 0 and the first plan
                // becomes selected.
                if (plan.Id == _selectedPlanId)
                {
                    defaultIndex = i;
                }
            }

            if (TariffPlansListBox.Items.Count > 0)
            {
                TariffPlansListBox.SelectedIndex = defaultIndex;
            }
            else
            {
                // An empty list means no plan, so the id is reset to 0.
                _selectedPlanId = 0;
            }

            UpdatePayButtonState();
        }

        private void UpdatePayButtonState()
        {
            // Rebuilds the gate inputs from the live controls and fields each time; callers run it
            // after any change that might affect payment.
            _paymentGate.ConsentAccepted = PaymentConsentCheckBox.IsChecked == true;
            // Tariffs count as available only with a successful load, at least one plan, a chosen
            // period and a price for the selected plan in that period.
            _paymentGate.TariffsAvailable = !_tariffsLoadFailed
                && _loadedTariffs.Count > 0
                && _selectedDurationDays > 0
                && SelectedPlanHasPrice();
            _paymentGate.SelectedPlanId = _selectedPlanId;
            PayNowButton.IsEnabled = _paymentGate.CanPay;
        }

        private bool SelectedPlanHasPrice()
        {
            // Looks up the selected plan by id. A plan id of 0, or one not in the loaded list,
            // gives null and therefore false.
            TariffPlanOption? plan = _loadedTariffs.Find(p => p.Id == _selectedPlanId);
            return plan != null && plan.PeriodFormattedPrices != null
                && plan.PeriodFormattedPrices.TryGetValue(_selectedDurationDays, out string? price)
                && !string.IsNullOrWhiteSpace(price);
        }

        private void PaymentConsentCheckBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdatePayButtonState();
        }

        private void TermsLink_Click(object sender, RoutedEventArgs e)
        {
            // The legal page address depends on the saved language, which may be null before a
            // language is chosen.
            LegalLinks.Open(LegalLinks.TermsUrl(_settings?.Language));
        }

        private void PrivacyLink_Click(object sender, RoutedEventArgs e)
        {
            LegalLinks.Open(LegalLinks.PrivacyUrl(_settings?.Language));
        }

        private void AboutButton_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow(_settings?.Language) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// TimeLeftFormatter.ShowHours decides from the day count whether hours are shown. The
        /// first format gets days only; the second gets days and hours.
        /// </summary>
        private static string FormatTimeLeft(SubscriptionInfo sub, string daysKey, string daysHoursKey)
        {
            return TimeLeftFormatter.ShowHours(sub.DaysRemaining)
                ? string.Format(LocalizationManager.T(daysHoursKey), sub.DaysRemaining, sub.HoursRemaining)
                : string.Format(LocalizationManager.T(daysKey), sub.DaysRemaining);
        }

        private void ApplySubscriptionWarningBanner(SubscriptionInfo? sub)
        {
            if (sub == null)
            {
                SubscriptionWarningBanner.Visibility = Visibility.Collapsed;
                return;
            }

            // A null level counts as "none". The level is trimmed and lower-cased, so " 3D "
            // matches "3d".
            string level = (sub.WarningLevel ?? "none").Trim().ToLowerInvariant();
            // The banner shows for the 7d, 3d, 1d and expired levels, and for any inactive
            // subscription even when the level is "none".
            bool showWarning = level == "7d" || level == "3d" || level == "1d" || level == "expired" || !sub.IsActive;

            if (showWarning)
            {
                SubscriptionWarningBanner.Visibility = Visibility.Visible;

                // The hours text is used only for the 1d level with hours left. For example, level
                // 1d with 5 hours uses sub_warn_hours; with 0 hours it falls to the generic text.
                if (level == "1d" && sub.HoursRemaining > 0)
                {
                    SubscriptionWarningText.Text = string.Format(LocalizationManager.T("sub_warn_hours"), sub.HoursRemaining);
                }
                else if ((level == "3d" || level == "7d") && sub.DaysRemaining > 0)
                {
                    SubscriptionWarningText.Text = FormatTimeLeft(sub, "sub_warn_days_only", "sub_warn_days");
                }
                else
                {
                    SubscriptionWarningText.Text = LocalizationManager.T("warning_expiring");
                }
            }
            else
            {
                SubscriptionWarningBanner.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Returns the config in use after a refresh. Without a token it returns the current config
        /// unchanged. If the device is no longer recognised it clears the session and returns null.
        /// On any other error it keeps the current config.
        /// </summary>
        private async Task<VlessConfig?> RefreshConfigFromBackendAsync(bool forceRotate)
        {
            if (_settings == null || string.IsNullOrWhiteSpace(_settings.DeviceToken))
            {
                return _parsedVless;
            }

            try
            {
                // The continuation leaves the UI thread, so all state changes happen inside the
                // Dispatcher call. `_parsedVless` is read only after that call completes.
                ClientConfigResult result = await ApiClient.GetClientConfigAsync(_settings.ApiBaseUrl, _settings.DeviceToken, forceRotate).ConfigureAwait(false);

                await Dispatcher.InvokeAsync(() =>
                {
                    ApplyClientConfig(result);
                });

                return _parsedVless;
            }
            catch (UnauthorizedAccessException)
            {
                await Dispatcher.InvokeAsync(HandleDeviceUnbound);
                return null;
            }
            catch (Exception)
            {
                return _parsedVless;
            }
        }

        /// <summary>
        /// Runs on the UI thread. It copies positive or non-blank reply values into settings, so a
        /// zero or empty value never wipes a stored one, then saves and refreshes the panels.
        /// </summary>
        private void ApplyClientConfig(ClientConfigResult result)
        {
            _isSubscriptionActive = result.SubscriptionActive;

            if (result.UserId > 0) _settings!.UserId = result.UserId;
            if (!string.IsNullOrWhiteSpace(result.SubscriptionExpiresAt)) _settings!.SubscriptionExpiresAt = result.SubscriptionExpiresAt;
            if (result.DeviceLimit > 0) _settings!.DeviceLimit = result.DeviceLimit;

            if (result.Subscription != null)
            {
                _currentSubscription = result.Subscription;
                if (!string.IsNullOrWhiteSpace(result.Subscription.ExpiresAt)) _settings!.SubscriptionExpiresAt = result.Subscription.ExpiresAt;
                ApplySubscriptionWarningBanner(_currentSubscription);
            }

            // The first mirror becomes the base URL for all later calls, if it is not blank.
            if (result.ApiMirrors != null && result.ApiMirrors.Count > 0)
            {
                _settings!.ApiMirrors = result.ApiMirrors;
                if (!string.IsNullOrWhiteSpace(result.ApiMirrors[0])) _settings!.ApiBaseUrl = result.ApiMirrors[0];
            }

            // A new config replaces the cached one only when the subscription is active.
            if (result.SubscriptionActive && result.Vless != null)
            {
                _parsedVless = result.Vless;
                _settings!.CachedVless = result.Vless;
            }
            else if (!result.SubscriptionActive)
            {
                // Тариф истёк: кэш не затираем (после продления сервер вернёт свежий конфиг)
                if (_coreManager.IsConnectedOrFailover) _coreManager.Disconnect();
            }
            // Подписка активна, но конфига нет: сохранённый клиентский конфиг не затираем.

            SettingsManager.Save(_settings!);
            UpdateAuthAndServerVisuals();
        }

        /// <summary>
        /// Drops the device token and server config and disconnects. Language, apps and domains
        /// stay, and the auth panel shows again.
        /// </summary>
        private void HandleDeviceUnbound()
        {
            if (_coreManager.IsConnectedOrFailover) _coreManager.Disconnect();
            _settings!.DeviceToken = string.Empty;
            _settings.CachedVless = null;
            _parsedVless = null;
            SettingsManager.Save(_settings);
            UpdateAuthAndServerVisuals();
        }

        /// <summary>
        /// Chooses among three states: no token shows the sign-in panel, an inactive subscription
        /// shows the expired texts, and an active one shows the plan line and server summary. In
        /// every case the window button and the tray item are kept in step.
        /// </summary>
        private void UpdateAuthAndServerVisuals()
        {
            bool hasToken = _settings != null && !string.IsNullOrWhiteSpace(_settings.DeviceToken);

            if (!hasToken)
            {
                AuthPanel.Visibility = Visibility.Visible;
                SubscribedPanel.Visibility = Visibility.Collapsed;
                ConnectToggleButton.IsEnabled = false;
                if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = false;
                TariffsCurrentSubSummaryText.Text = LocalizationManager.T("auth_title");
                return;
            }

            AuthPanel.Visibility = Visibility.Collapsed;
            SubscribedPanel.Visibility = Visibility.Visible;

            if (!_isSubscriptionActive)
            {
                SubscriptionStatusText.Text = LocalizationManager.T("sub_expired");
                SubscriptionStatusText.Foreground = new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
                ParsedServerInfoText.Text = LocalizationManager.T("sub_expired");
                ParsedServerInfoText.Foreground = new SolidColorBrush(WpfColor.FromRgb(248, 113, 113));
                TariffsCurrentSubSummaryText.Text = LocalizationManager.T("sub_expired");
                ConnectToggleButton.IsEnabled = false;
                if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = false;
            }
            else
            {
                // The text is built as "active until", the date, then the device limit. When the
                // subscription carries a plan title, the plan title and time left replace the
                // device limit.
                string subDate = FormatSubscriptionDate(_settings.SubscriptionExpiresAt);
                string statusText = LocalizationManager.T("sub_active_until") + ": " + subDate + " " + string.Format(LocalizationManager.T("sub_up_to_devices"), _settings.DeviceLimit);

                if (_currentSubscription != null && !string.IsNullOrWhiteSpace(_currentSubscription.PlanTitle))
                {
                    statusText = _currentSubscription.PlanTitle + " • " + LocalizationManager.T("sub_active_until") + ": " + subDate + " " + FormatTimeLeft(_currentSubscription, "sub_time_left_days", "sub_time_left");
                }

                SubscriptionStatusText.Text = statusText;
                SubscriptionStatusText.Foreground = new SolidColorBrush(WpfColor.FromRgb(16, 185, 129));
                TariffsCurrentSubSummaryText.Text = statusText;

                // Пока конфига сервера нет — показываем «Загрузка…»
                // и оставляем кнопку недоступной.
                if (_parsedVless != null && !string.IsNullOrWhiteSpace(_parsedVless.Address))
                {
                    ParsedServerInfoText.Text = _parsedVless.DisplaySummary;
                    ParsedServerInfoText.Foreground = new SolidColorBrush(WpfColor.FromRgb(56, 189, 248));
                    // A busy connect run keeps the button disabled even when a server is known.
                    ConnectToggleButton.IsEnabled = !_isConnectingBusy;
                    if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = true;
                }
                else
                {
                    ParsedServerInfoText.Text = LocalizationManager.T("loading_server");
                    ParsedServerInfoText.Foreground = new SolidColorBrush(WpfColor.FromRgb(148, 163, 184));
                    ConnectToggleButton.IsEnabled = false;
                    if (_trayToggleMenuItem != null) _trayToggleMenuItem.Enabled = false;
                }
            }
        }

        /// <summary>
        /// An empty value shows the generic "active" word. A parsed value without an offset is
        /// treated as UTC, converted to local time and shown day-first. Text that cannot be parsed
        /// is returned as is.
        /// </summary>
        private static string FormatSubscriptionDate(string isoDate)
        {
            if (string.IsNullOrWhiteSpace(isoDate)) return LocalizationManager.T("sub_active_word");
            if (DateTimeOffset.TryParse(isoDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset dt))
            {
                return dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            }
            return isoDate;
        }

        private void NavConnectionTabButton_Click(object sender, RoutedEventArgs e) => SwitchMainTab(false);
        private void NavTariffsTabButton_Click(object sender, RoutedEventArgs e) => SwitchMainTab(true);
        private void RenewBannerButton_Click(object sender, RoutedEventArgs e) => SwitchMainTab(true);

        /// <summary>
        /// Both tabs use the same active and inactive brush pairs. Opening the tariffs tab reloads
        /// tariffs each time, so prices and subscription stay current.
        /// </summary>
        private void SwitchMainTab(bool showTariffs)
        {
            SolidColorBrush activeBg = new SolidColorBrush(WpfColor.FromRgb(37, 99, 235));
            SolidColorBrush activeBorder = new SolidColorBrush(WpfColor.FromRgb(59, 130, 246));
            SolidColorBrush inactiveBg = new SolidColorBrush(WpfColor.FromRgb(51, 65, 85));
            SolidColorBrush inactiveBorder = new SolidColorBrush(WpfColor.FromRgb(71, 85, 105));

            if (showTariffs)
            {
                ConnectionViewGrid.Visibility = Visibility.Collapsed;
                TariffsViewBorder.Visibility = Visibility.Visible;
                NavTariffsTabButton.Background = activeBg;
                NavTariffsTabButton.BorderBrush = activeBorder;
                NavConnectionTabButton.Background = inactiveBg;
                NavConnectionTabButton.BorderBrush = inactiveBorder;
                _ = LoadTariffsIntoUiAsync();
            }
            else
            {
                TariffsViewBorder.Visibility = Visibility.Collapsed;
                ConnectionViewGrid.Visibility = Visibility.Visible;
                NavConnectionTabButton.Background = activeBg;
                NavConnectionTabButton.BorderBrush = activeBorder;
                NavTariffsTabButton.Background = inactiveBg;
                NavTariffsTabButton.BorderBrush = inactiveBorder;
            }
        }

        private void AuthModeCodeBtn_Click(object sender, RoutedEventArgs e) => SetAuthMode(0);
        private void AuthModeLoginBtn_Click(object sender, RoutedEventArgs e) => SetAuthMode(1);
        private void AuthModeGoogleBtn_Click(object sender, RoutedEventArgs e) => SetAuthMode(2);

        /// <summary>
        /// Mode 0 is the code panel, 1 is email and password, and 2 is browser sign-in. Exactly one
        /// panel is shown and its tab button is highlighted.
        /// </summary>
        private void SetAuthMode(int mode)
        {
            SolidColorBrush activeBg = new SolidColorBrush(WpfColor.FromRgb(37, 99, 235));
            SolidColorBrush activeBorder = new SolidColorBrush(WpfColor.FromRgb(59, 130, 246));
            SolidColorBrush inactiveBg = new SolidColorBrush(WpfColor.FromRgb(51, 65, 85));
            SolidColorBrush inactiveBorder = new SolidColorBrush(WpfColor.FromRgb(71, 85, 105));

            AuthCodeModePanel.Visibility = (mode == 0) ? Visibility.Visible : Visibility.Collapsed;
            AuthLoginModePanel.Visibility = (mode == 1) ? Visibility.Visible : Visibility.Collapsed;
            AuthGoogleModePanel.Visibility = (mode == 2) ? Visibility.Visible : Visibility.Collapsed;

            AuthModeCodeBtn.Background = (mode == 0) ? activeBg : inactiveBg;
            AuthModeCodeBtn.BorderBrush = (mode == 0) ? activeBorder : inactiveBorder;
            AuthModeLoginBtn.Background = (mode == 1) ? activeBg : inactiveBg;
            AuthModeLoginBtn.BorderBrush = (mode == 1) ? activeBorder : inactiveBorder;
            AuthModeGoogleBtn.Background = (mode == 2) ? activeBg : inactiveBg;
            AuthModeGoogleBtn.BorderBrush = (mode == 2) ? activeBorder : inactiveBorder;
        }

        /// <summary>
        /// Sign-in by code, login and register all end here. The reply becomes the stored identity
        /// and server config, the subscription is assumed active, and tariffs reload for the new
        /// token.
        /// </summary>
        private void ApplyAuthenticatedResult(ActivateCodeResult res)
        {
            if (res == null) return;
            if (res.UserId > 0) _settings!.UserId = res.UserId;
            _settings!.DeviceToken = res.DeviceToken;
            _settings.SubscriptionExpiresAt = res.SubscriptionExpiresAt;
            // A limit of zero or less from the server is stored as 1. For example, a reply with
            // DeviceLimit 0 shows "up to 1 device".
            _settings.DeviceLimit = res.DeviceLimit > 0 ? res.DeviceLimit : 1;

            if (res.Subscription != null)
            {
                _currentSubscription = res.Subscription;
                if (!string.IsNullOrWhiteSpace(res.Subscription.ExpiresAt)) _settings.SubscriptionExpiresAt = res.Subscription.ExpiresAt;
                ApplySubscriptionWarningBanner(_currentSubscription);
            }

            if (res.ApiMirrors != null && res.ApiMirrors.Count > 0)
            {
                _settings.ApiMirrors = res.ApiMirrors;
            }

            // The reply's config replaces the cache even when it is null. In that case the server
            // line shows the loading text until a refresh supplies one.
            _settings.CachedVless = res.Vless;
            _parsedVless = res.Vless;
            _isSubscriptionActive = true;

            // Saving through SaveCurrentUiToSettings also records the current tunnel mode and
            // domains together with the new identity.
            SaveCurrentUiToSettings();
            UpdateAuthAndServerVisuals();
            _ = LoadTariffsIntoUiAsync();
        }

        private async void ActivateCodeButton_Click(object sender, RoutedEventArgs e)
        {
            await ActivateCodeFromInputAsync();
        }

        private async void ActivationCodeTextBox_KeyDown(object sender, WpfInput.KeyEventArgs e)
        {
            if (e.Key == WpfInput.Key.Return)
            {
                e.Handled = true;
                await ActivateCodeFromInputAsync();
            }
        }

        /// <summary>
        /// Returns early while any sign-in request is running. An empty code only shows a hint. On
        /// success the code box is cleared; on failure the text stays and the server's message is
        /// shown.
        /// </summary>
        private async Task ActivateCodeFromInputAsync()
        {
            if (_isActivatingBusy) return;

            string code = ActivationCodeTextBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(code))
            {
                MessageBox.Show(this, LocalizationManager.T("placeholder_code"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                _isActivatingBusy = true;
                ActivateCodeButton.IsEnabled = false;
                ActivateCodeButton.Content = LocalizationManager.T("btn_checking");
                ActivateCodeResult res = await ApiClient.ActivateCodeAsync(_settings.ApiBaseUrl, code);
                // Cleared only after the request succeeded, so a failed attempt keeps the code for
                // retrying.
                ActivationCodeTextBox.Text = string.Empty;
                ApplyAuthenticatedResult(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isActivatingBusy = false;
                ActivateCodeButton.IsEnabled = true;
                ActivateCodeButton.Content = LocalizationManager.T("btn_activate_code");
            }
        }

        private async void LoginSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same busy flag as code activation. The password box is emptied only after a
            // successful login.
            if (_isActivatingBusy) return;
            string email = LoginEmailTextBox.Text?.Trim() ?? string.Empty;
            string pass = LoginPasswordBox.Password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pass))
            {
                MessageBox.Show(this, LocalizationManager.T("msg_enter_login"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                _isActivatingBusy = true;
                LoginSubmitButton.IsEnabled = false;
                RegisterSubmitButton.IsEnabled = false;
                ActivateCodeResult res = await ApiClient.LoginWithPasswordAsync(_settings.ApiBaseUrl, email, pass);
                LoginPasswordBox.Password = string.Empty;
                ApplyAuthenticatedResult(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isActivatingBusy = false;
                LoginSubmitButton.IsEnabled = true;
                RegisterSubmitButton.IsEnabled = true;
            }
        }

        private async void RegisterSubmitButton_Click(object sender, RoutedEventArgs e)
        {
            // Same flow as login, but with its own empty-input message and the register endpoint.
            if (_isActivatingBusy) return;
            string email = LoginEmailTextBox.Text?.Trim() ?? string.Empty;
            string pass = LoginPasswordBox.Password ?? string.Empty;
            if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(pass))
            {
                MessageBox.Show(this, LocalizationManager.T("msg_enter_login_reg"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                _isActivatingBusy = true;
                LoginSubmitButton.IsEnabled = false;
                RegisterSubmitButton.IsEnabled = false;
                ActivateCodeResult res = await ApiClient.RegisterWithPasswordAsync(_settings.ApiBaseUrl, email, pass);
                LoginPasswordBox.Password = string.Empty;
                ApplyAuthenticatedResult(res);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                _isActivatingBusy = false;
                LoginSubmitButton.IsEnabled = true;
                RegisterSubmitButton.IsEnabled = true;
            }
        }

        private void GoogleSignInButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the sign-in page in the default browser. The window itself gets no result from
            // this step.
            try
            {
                Process.Start(new ProcessStartInfo("https://vpn-api.example/api/v1/auth/google/login?source=windows")
                {
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void TariffPlansListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The plan id comes from the item Tag. A cleared selection keeps the previous id, but
            // the pay state is still rechecked.
            if (TariffPlansListBox.SelectedItem is ListBoxItem listBoxItem)
            {
                if (listBoxItem.Tag is int selectedPlanId)
                {
                    _selectedPlanId = selectedPlanId;
                }
            }
            UpdatePayButtonState();
        }

        private void PeriodButton_Click(object sender, RoutedEventArgs e)
        {
            // Zero or non-int tags are ignored. Both lists are rebuilt so the highlight and the
            // per-period prices follow the new choice.
            if (sender is Button btn && btn.Tag is int days && days > 0)
            {
                _selectedDurationDays = days;
                PopulatePeriodButtons();
                PopulateTariffPlansListBox();
            }
        }

        private void ProviderButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string provider && !string.IsNullOrWhiteSpace(provider))
            {
                // Stored upper-case, so a Tag written in any case sends the same code.
                _selectedPaymentProvider = provider.Trim().ToUpperInvariant();

                SolidColorBrush activeBg = new SolidColorBrush(WpfColor.FromRgb(37, 99, 235));
                SolidColorBrush activeBorder = new SolidColorBrush(WpfColor.FromRgb(59, 130, 246));
                SolidColorBrush inactiveBg = new SolidColorBrush(WpfColor.FromRgb(51, 65, 85));
                SolidColorBrush inactiveBorder = new SolidColorBrush(WpfColor.FromRgb(71, 85, 105));

                // The provider array holds a single button, so the clicked button is always the
                // one that gets the active colours.
                Button[] providerBtns = { ProviderFreekassaBtn };
                foreach (Button pBtn in providerBtns)
                {
                    bool isMatch = (pBtn == btn);
                    pBtn.Background = isMatch ? activeBg : inactiveBg;
                    pBtn.BorderBrush = isMatch ? activeBorder : inactiveBorder;
                }
            }
        }

        /// <summary>
        /// Payment is blocked only when there is no token and no positive user id; the user is then
        /// sent to the connection tab to sign in.
        /// </summary>
        private async void PayNowButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_settings?.DeviceToken) && _settings?.UserId <= 0)
            {
                SwitchMainTab(false);
                MessageBox.Show(this, LocalizationManager.T("auth_title"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Rechecked just before paying, in case consent or the selection changed without an
            // event.
            UpdatePayButtonState();
            if (!_paymentGate.CanPay)
            {
                return;
            }

            try
            {
                PayNowButton.IsEnabled = false;
                // ConfigureAwait(true) keeps the continuation on the UI thread, which the control,
                // browser and polling calls below need. A null result from the gate ends the
                // handler, and finally still re-enables the button when allowed.
                CreatePaymentResult? payment = await _paymentGate.PayAsync(
                    () => ApiClient.CreatePaymentAsync(_settings!.ApiBaseUrl, _settings.DeviceToken, _settings.UserId, _selectedPlanId, _selectedDurationDays, _selectedPaymentProvider))
                    .ConfigureAwait(true);
                if (payment == null)
                {
                    return;
                }
                string? paymentUrl = payment.PaymentUrl;
                if (!string.IsNullOrWhiteSpace(paymentUrl))
                {
                    Process.Start(new ProcessStartInfo(paymentUrl) { UseShellExecute = true });
                }
                if (!string.IsNullOrWhiteSpace(payment.OrderId))
                {
                    // Polling starts only when the server returned an order id; without one the
                    // payment page still opens but no success message will follow.
                    StartOrderStatusPolling(payment.OrderId);
                }
            }
            catch (PaymentLoginRequiredException exHandled)
            {
                // Для оплаты нужен вход — переключаем на вкладку подключения и показываем причину.
                SwitchMainTab(false);
                MessageBox.Show(this, exHandled.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                UpdatePayButtonState();
            }
        }

        /// <summary>
        /// Polls the order every 3 seconds for up to 10 minutes, so about 200 requests at most. It
        /// stops on "paid", on cancellation or when the deadline passes, and then hides the waiting
        /// text.
        /// </summary>
        private void StartOrderStatusPolling(string orderId)
        {
            try
            {
                // A new payment cancels the previous loop so only one order is ever polled. Errors
                // from a disposed source are ignored.
                _paymentPollingCts?.Cancel();
                _paymentPollingCts?.Dispose();
            }
            catch { }

            _paymentPollingCts = new CancellationTokenSource();
            CancellationToken ct = _paymentPollingCts.Token;

            PaymentPollingStatusText.Text = LocalizationManager.T("polling_waiting");
            PaymentPollingStatusText.Visibility = Visibility.Visible;

            _ = Task.Run(async () =>
            {
                DateTime deadline = DateTime.UtcNow.AddMinutes(10);
                while (!ct.IsCancellationRequested && DateTime.UtcNow < deadline)
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                        // Request errors are swallowed by the general catch below and the loop
                        // keeps polling until the deadline.
                        OrderStatusResult statusRes = await ApiClient.GetOrderStatusAsync(_settings!.ApiBaseUrl, _settings.DeviceToken, orderId).ConfigureAwait(false);

                        if (string.Equals(statusRes.Status, "paid", StringComparison.OrdinalIgnoreCase))
                        {
                            // The config is refreshed before the UI is updated, so a renewed
                            // subscription also brings a fresh server config when the backend
                            // sends one.
                            await RefreshConfigFromBackendAsync(false).ConfigureAwait(false);
                            await Dispatcher.InvokeAsync(() =>
                            {
                                if (!string.IsNullOrWhiteSpace(statusRes.SubscriptionExpiresAt))
                                {
                                    _settings!.SubscriptionExpiresAt = statusRes.SubscriptionExpiresAt;
                                }
                                if (statusRes.Subscription != null)
                                {
                                    _currentSubscription = statusRes.Subscription;
                                }
                                // Marked active after payment regardless of what the refresh
                                // returned, which hides the banner and lets the user connect.
                                _isSubscriptionActive = true;
                                SubscriptionWarningBanner.Visibility = Visibility.Collapsed;
                                PaymentPollingStatusText.Visibility = Visibility.Collapsed;

                                SettingsManager.Save(_settings!);
                                UpdateAuthAndServerVisuals();

                                MessageBox.Show(this, LocalizationManager.T("payment_success_msg"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                            });
                            break;
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    PaymentPollingStatusText.Visibility = Visibility.Collapsed;
                });
            }, ct);
        }

        /// <summary>
        /// The tunnel is closed before the identity is cleared. Language, apps and domains are
        /// kept. The stored URL is emptied too, so the next start has no config to parse.
        /// </summary>
        private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            if (_coreManager.IsConnectedOrFailover) await _coreManager.DisconnectAsync();
            _settings!.DeviceToken = string.Empty;
            _settings.UserId = 0;
            _settings.SubscriptionExpiresAt = string.Empty;
            _settings.CachedVless = null;
            _settings.VlessUrl = string.Empty;
            _parsedVless = null;
            _currentSubscription = null;
            SubscriptionWarningBanner.Visibility = Visibility.Collapsed;
            SaveCurrentUiToSettings();
            UpdateAuthAndServerVisuals();
        }

        private void TelegramBotLink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // The link is opened in the default browser. Failures are ignored, and the event is
            // always marked handled so the window does not navigate itself.
            try { Process.Start(new ProcessStartInfo { FileName = e.Uri.AbsoluteUri, UseShellExecute = true }); } catch { }
            e.Handled = true;
        }

        private void UpdateSelectedAppsSummary()
        {
            if (_settings != null && _settings.SelectedApps != null && _settings.SelectedApps.Count > 0)
            {
                // For example, two apps give the prefix, "(2):" and both names joined by commas.
                SelectedAppsSummaryText.Text = $"{LocalizationManager.T("apps_selected_prefix")} ({_settings.SelectedApps.Count}): {string.Join(", ", _settings.SelectedApps)}";
            }
            else
            {
                SelectedAppsSummaryText.Text = LocalizationManager.T("apps_none_selected");
            }
        }

        /// <summary>
        /// Copies the tunnel mode and domain text into settings and saves them. A null
        /// `_parsedVless` leaves the cached config untouched, which is why logout and unbind clear
        /// the cache themselves before calling it.
        /// </summary>
        private void SaveCurrentUiToSettings()
        {
            if (_settings == null) _settings = new AppSettings();
            _settings.OnlySelectedApps = SelectedAppsRadio.IsChecked == true;
            _settings.Domains = SettingsManager.ParseDomainsText(DomainsTextBox.Text);
            if (_parsedVless != null) _settings.CachedVless = _parsedVless;
            SettingsManager.Save(_settings);
        }

        private async void SelectAppsButton_Click(object sender, RoutedEventArgs e)
        {
            AppSelectorWindow selector = new AppSelectorWindow(_settings!.SelectedApps, _settings.CustomAppPaths)
            {
                Owner = this
            };

            // Settings change only when the dialog returns true. If connected, the new app list is
            // applied to the running tunnel straight away.
            if (selector.ShowDialog() == true)
            {
                _settings.SelectedApps = selector.SelectedExeNames ?? new List<string>();
                _settings.CustomAppPaths = selector.CustomAppPaths ?? new List<string>();
                UpdateSelectedAppsSummary();
                SaveCurrentUiToSettings();

                if (_coreManager.IsConnectedOrFailover && _parsedVless != null)
                {
                    await _coreManager.ApplySettingsIfConnectedAsync(_parsedVless, _settings);
                }
            }
        }

        /// <summary>
        /// Runs for either radio. Changes are saved and pushed to an active tunnel, but not while
        /// the constructor fills the controls.
        /// </summary>
        private async void TunnelModeRadio_Changed(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;
            SaveCurrentUiToSettings();
            if (_coreManager.IsConnectedOrFailover && _parsedVless != null)
            {
                await _coreManager.ApplySettingsIfConnectedAsync(_parsedVless, _settings!);
            }
        }

        /// <summary>
        /// Domains are saved on focus loss rather than per keystroke, then applied to the running
        /// tunnel.
        /// </summary>
        private async void DomainsTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_isInitializingUi) return;
            SaveCurrentUiToSettings();
            if (_coreManager.IsConnectedOrFailover && _parsedVless != null)
            {
                await _coreManager.ApplySettingsIfConnectedAsync(_parsedVless, _settings!);
            }
        }

        private async void ConnectToggleButton_Click(object sender, RoutedEventArgs e)
        {
            await ToggleConnectionAsync();
        }

        /// <summary>
        /// One entry point for the window button and the tray item. When connected it disconnects;
        /// otherwise it checks sign-in and split-tunnel input, runs ConnectFlow, and maps the
        /// outcome to a message.
        /// </summary>
        private async Task ToggleConnectionAsync()
        {
            if (_isConnectingBusy) return;

            if (_coreManager.IsConnectedOrFailover)
            {
                _isConnectingBusy = true;
                // finally clears the busy flag even if disconnect throws, then refreshes both
                // button states.
                try { await _coreManager.DisconnectAsync(); }
                finally { _isConnectingBusy = false; UpdateAuthAndServerVisuals(); UpdateActionButtonVisuals(_coreManager.CurrentState); }
            }
            else
            {
                if (_settings == null || string.IsNullOrWhiteSpace(_settings.DeviceToken))
                {
                    RestoreFromTray();
                    MessageBox.Show(this, LocalizationManager.T("auth_title"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // Saved before the check below so it sees the current radio and domain text.
                SaveCurrentUiToSettings();

                // Selected-apps mode with no apps and no domains would route nothing through the
                // tunnel, so connecting is refused.
                if (_settings.OnlySelectedApps && (_settings.SelectedApps == null || _settings.SelectedApps.Count == 0) && (_settings.Domains == null || _settings.Domains.Count == 0))
                {
                    RestoreFromTray();
                    MessageBox.Show(this, LocalizationManager.T("apps_empty_warn"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                ConnectOutcome outcome;
                try
                {
                    _isConnectingBusy = true;
                    ConnectToggleButton.IsEnabled = false;
                    ConnectToggleButton.Content = LocalizationManager.T("btn_connecting");

                    // The URL and token are copied before the await, so the fetch uses the values
                    // from the moment of the click.
                    string apiBaseUrl = _settings.ApiBaseUrl;
                    string deviceToken = _settings.DeviceToken;

                    // ConnectFlow receives the config fetch, ApplyClientConfig to store it, and
                    // getters for subscription state and server config. The connect step shows the
                    // server summary and starts the tunnel. AppLog.Write records each step.
                    outcome = await _connectFlow.RunAsync(
                        ct => ApiClient.GetClientConfigAsync(apiBaseUrl, deviceToken, false, ct),
                        ApplyClientConfig,
                        () => _isSubscriptionActive,
                        () => _parsedVless,
                        vless =>
                        {
                            ParsedServerInfoText.Text = vless.DisplaySummary;
                            ParsedServerInfoText.Foreground = new SolidColorBrush(WpfColor.FromRgb(56, 189, 248));
                            return _coreManager.ConnectAsync(vless, _settings!);
                        },
                        AppLog.Write);
                }
                finally
                {
                    _isConnectingBusy = false;
                    UpdateAuthAndServerVisuals();
                    UpdateActionButtonVisuals(_coreManager.CurrentState);
                }

                switch (outcome)
                {
                    case ConnectOutcome.Unauthorized:
                        HandleDeviceUnbound();
                        RestoreFromTray();
                        MessageBox.Show(this, LocalizationManager.T("auth_title"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case ConnectOutcome.SubscriptionExpired:
                        RestoreFromTray();
                        SwitchMainTab(true);
                        MessageBox.Show(this, LocalizationManager.T("sub_expired"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    case ConnectOutcome.NoConfig:
                        RestoreFromTray();
                        MessageBox.Show(this, LocalizationManager.T("msg_routing_fail"), LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    // A failed connect may leave a half-started core, so a synchronous disconnect
                    // resets it before the error is shown. ConnectFlow's last error message is
                    // shown if present.
                    case ConnectOutcome.Failed:
                        // Чистим зависшее состояние, если оно осталось.
                        try { _coreManager.Disconnect(); } catch { }
                        UpdateAuthAndServerVisuals();
                        UpdateActionButtonVisuals(_coreManager.CurrentState);
                        string errText = _connectFlow.LastError?.Message ?? LocalizationManager.T("msg_routing_fail");
                        MessageBox.Show(this, errText, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
        }

        private async void CheckNowButton_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled for the whole check, so it cannot start twice; it is shown
            // only in the direct failover state.
            CheckNowButton.IsEnabled = false;
            CheckNowButton.Content = LocalizationManager.T("btn_checking");
            try
            {
                await _coreManager.CheckNowAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, LocalizationManager.T("app_title"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                CheckNowButton.Content = LocalizationManager.T("btn_check_now");
                CheckNowButton.IsEnabled = true;
            }
        }

        private void CoreManager_StatusChanged(object? sender, VpnStatusChangedEventArgs e)
        {
            // BeginInvoke queues the update on the UI thread without blocking the thread that
            // raised the event.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ApplyStatusVisuals(e.State, e.StatusText);
            }));
        }

        private void ApplyStatusVisuals(VpnConnectionState state, string statusText)
        {
            StatusTextBlock.Text = statusText;

            // Each state sets the dot, banner and text colours. Only FailoverDirect shows the
            // Check now button.
            switch (state)
            {
                case VpnConnectionState.Disconnected:
                    StatusIndicatorDot.Fill = new SolidColorBrush(WpfColor.FromRgb(148, 163, 184));
                    StatusBannerBorder.Background = new SolidColorBrush(WpfColor.FromRgb(30, 41, 59));
                    StatusBannerBorder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(71, 85, 105));
                    StatusTextBlock.Foreground = new SolidColorBrush(WpfColor.FromRgb(226, 232, 240));
                    CheckNowButton.Visibility = Visibility.Collapsed;
                    break;
                case VpnConnectionState.ConnectedTun:
                case VpnConnectionState.ConnectedProxy:
                    StatusIndicatorDot.Fill = new SolidColorBrush(WpfColor.FromRgb(16, 185, 129));
                    StatusBannerBorder.Background = new SolidColorBrush(WpfColor.FromRgb(6, 78, 59));
                    StatusBannerBorder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(16, 185, 129));
                    StatusTextBlock.Foreground = new SolidColorBrush(WpfColor.FromRgb(209, 250, 229));
                    CheckNowButton.Visibility = Visibility.Collapsed;
                    break;
                case VpnConnectionState.Connecting:
                case VpnConnectionState.ConfiguringRoute:
                    StatusIndicatorDot.Fill = new SolidColorBrush(WpfColor.FromRgb(59, 130, 246));
                    StatusBannerBorder.Background = new SolidColorBrush(WpfColor.FromRgb(30, 58, 138));
                    StatusBannerBorder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(59, 130, 246));
                    StatusTextBlock.Foreground = new SolidColorBrush(WpfColor.FromRgb(219, 234, 254));
                    CheckNowButton.Visibility = Visibility.Collapsed;
                    break;
                case VpnConnectionState.FailoverDirect:
                    StatusIndicatorDot.Fill = new SolidColorBrush(WpfColor.FromRgb(245, 158, 11));
                    StatusBannerBorder.Background = new SolidColorBrush(WpfColor.FromRgb(120, 53, 15));
                    StatusBannerBorder.BorderBrush = new SolidColorBrush(WpfColor.FromRgb(245, 158, 11));
                    StatusTextBlock.Foreground = new SolidColorBrush(WpfColor.FromRgb(254, 243, 199));
                    CheckNowButton.Visibility = Visibility.Visible;
                    break;
            }

            UpdateActionButtonVisuals(state);

            if (_notifyIcon != null)
            {
                string trayText = LocalizationManager.T("app_title") + " — " + statusText;
                // The tooltip is cut to 63 characters. For example, a 70-character title and
                // status keep only their first 63 characters.
                if (trayText.Length > 63) trayText = trayText.Substring(0, 63);
                _notifyIcon.Text = trayText;
            }
        }

        private bool CanStartConnect()
        {
            // Connecting is possible only with a token, an active subscription and a server config
            // with a non-blank address; the button logic also uses the busy flag.
            return _settings != null
                && !string.IsNullOrWhiteSpace(_settings.DeviceToken)
                && _isSubscriptionActive
                && _parsedVless != null && !string.IsNullOrWhiteSpace(_parsedVless.Address);
        }

        /// <summary>
        /// Подпись, доступность и цвет кнопки подключения по текущему состоянию:
        /// «Отключить» — красная, иначе синяя в отключённом состоянии и серая в промежуточных.
        /// </summary>
        private void UpdateActionButtonVisuals(VpnConnectionState state)
        {
            // ConnectButtonLogic works out the label key, enabled state and disconnect styling
            // from the state, the busy flag and CanStartConnect.
            ConnectButtonView view = ConnectButtonLogic.Compute(state, _isConnectingBusy, CanStartConnect());
            ConnectToggleButton.Content = LocalizationManager.T(view.LabelKey);
            ConnectToggleButton.IsEnabled = view.IsEnabled;

            if (view.IsDisconnectStyle)
            {
                ConnectToggleButton.Background = new SolidColorBrush(WpfColor.FromRgb(220, 38, 38));
            }
            else
            {
                // Отключено — синяя, прочие состояния — серая.
                ConnectToggleButton.Background = state == VpnConnectionState.Disconnected
                    ? new SolidColorBrush(WpfColor.FromRgb(37, 99, 235))
                    : new SolidColorBrush(WpfColor.FromRgb(71, 85, 105));
            }
        }

        private void MinimizeToTray_Click(object sender, RoutedEventArgs e) => HideToTray();

        private void Window_StateChanged(object? sender, EventArgs e)
        {
            // Minimising is turned into hiding, so the app lives only in the tray while out of
            // view.
            if (WindowState == WindowState.Minimized) HideToTray();
        }

        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            // Closing without an explicit exit is cancelled and turned into hiding to the tray, so
            // the tunnel keeps running.
            if (!_isExplicitExit)
            {
                e.Cancel = true;
                HideToTray();
            }
            else
            {
                PerformCleanupOnExit();
            }
        }

        private void HideToTray()
        {
            // Settings are saved first so domain edits still in the text box are not lost when the
            // window hides.
            SaveCurrentUiToSettings();
            Hide();
            if (_notifyIcon != null) _notifyIcon.Visible = true;
        }

        /// <summary>
        /// Public so other windows and the update flow can bring the window back. Restoring a
        /// minimised state before Activate makes the window actually appear in front.
        /// </summary>
        public void RestoreFromTray()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        private void ExitAppButton_Click(object sender, RoutedEventArgs e) => ExitApplication();

        /// <summary>
        /// Lets code outside this class mark the exit, so the next Closing runs cleanup instead of
        /// hiding.
        /// </summary>
        public void MarkExplicitExit() => _isExplicitExit = true;

        public void ExitApplication()
        {
            // The flag is set before Shutdown so any Closing raised during shutdown does not
            // cancel it.
            _isExplicitExit = true;
            PerformCleanupOnExit();
            WpfApp.Current.Shutdown();
        }

        /// <summary>
        /// Each step has its own try so one failure does not stop the rest. The tray icon is set to
        /// null and the icon handle to zero, so a repeated call skips both.
        /// </summary>
        public void PerformCleanupOnExit()
        {
            try
            {
                _paymentPollingCts?.Cancel();
                _paymentPollingCts?.Dispose();
            }
            catch { }

            try
            {
                SaveCurrentUiToSettings();
            }
            catch { }

            try
            {
                // Disposing the core manager ends the tunnel it owns before the process exits.
                _coreManager?.Dispose();
            }
            catch { }

            if (_notifyIcon != null)
            {
                try
                {
                    // The icon is hidden before disposal, so it does not stay in the notification
                    // area after exit.
                    _notifyIcon.Visible = false;
                    _notifyIcon.Dispose();
                }
                catch { }
                _notifyIcon = null;
            }

            if (_nativeIconHandle != IntPtr.Zero)
            {
                try
                {
                    DestroyIcon(_nativeIconHandle);
                }
                catch { }
                _nativeIconHandle = IntPtr.Zero;
            }
        }
    }
}
