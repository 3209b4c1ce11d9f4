/*
 * Runs an external core binary as a child process and keeps the machine's traffic routed through
 * it. It starts in TUN mode and falls back to system-proxy mode when the TUN driver reports errors
 * during startup. ConnectAsync checks the server by TCP and may ask the
 * OnRequestConfigRefreshAsync callback for a new config. It then starts the core either normally
 * or in a direct "failover" mode, which CheckNowAsync re-evaluates after fifteen minutes. Core
 * output is parsed line by line to trigger fallback, server checks and a size-capped log file, and
 * Windows per-user proxy settings are saved to a JSON backup before being overwritten and restored
 * from it on stop. Background tasks share the flags _userRequestedConnect, _inFailoverMode and
 * _useTun, so each async path rechecks them after every await.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace MyVpnWindows
{
    /// <summary>
    /// Holds at most one core process in _singBoxProcess. Starting a new one first kills the
    /// previous one under _syncRoot. Dispose unsubscribes from network events and stops the core,
    /// restoring the system proxy.
    /// </summary>
    public class CoreManager : IDisposable
    {
        /// <summary>
        /// Local endpoint the core is expected to listen on. In proxy mode it is written as the
        /// Windows proxy server, and the route probe always sends its test request through it.
        /// </summary>
        private const string ProxyAddress = "127.0.0.1:10808";

        private const string InternetSettingsRegPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        /// <summary>
        /// Option codes passed to InternetSetOption after a registry change so running applications
        /// reread the proxy settings.
        /// </summary>
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;
        /// <summary>
        /// Every reachability check in this class uses this default. A server that silently drops
        /// the connection attempt is reported unreachable after 2.5 s.
        /// </summary>
        private const int TcpCheckTimeoutMs = 2500;
        /// <summary>
        /// After a TUN start, driver errors on stderr within this 90 s window switch to proxy mode.
        /// VerifyRouteAsync also waits this long plus 5 s for tun0 to appear.
        /// </summary>
        private const int TunStartupErrorWindowMs = 90_000;
        /// <summary>
        /// Last output line containing "FATAL", cut to 300 characters. It is cleared on each start
        /// and appended to the status when the core exits on its own.
        /// </summary>
        private string _lastFatalLine;

        /// <summary>
        /// 5 × 1024 × 1024 = 5,242,880 bytes. Reaching it moves sing-box.log to sing-box.log.1 and
        /// replaces any earlier .1 file, so at most one older log is kept.
        /// </summary>
        private const long MaxSingBoxLogBytes = 5L * 1024L * 1024L;

        /// <summary>
        /// Delay before the single scheduled CheckNowAsync while traffic runs direct.
        /// </summary>
        private static readonly TimeSpan FailoverRetryDelay = TimeSpan.FromMinutes(15);

        /// <summary>
        /// Static lock shared by all instances for the proxy registry values and the backup file.
        /// _systemProxyManaged is true from this process's first proxy write until a restore, which
        /// separates our own backup from one left on disk by an earlier run.
        /// </summary>
        private static readonly object SystemProxySync = new object();
        private static bool _systemProxyManaged;

        /// <summary>
        /// _syncRoot serializes process start, kill and the switch to connected. The log writer has
        /// its own lock so output callbacks never wait on a process transition.
        /// </summary>
        private readonly object _syncRoot = new object();
        private readonly object _singBoxLogSync = new object();
        /// <summary>
        /// _pendingFallbackProcess is the TUN process being replaced by a proxy-mode start. Its
        /// Exited event is ignored so the switch is not reported as a lost link.
        /// </summary>
        private Process _singBoxProcess;
        private Process _pendingFallbackProcess;
        private StreamWriter _singBoxLogWriter;
        private string _singBoxLogPath;
        private long _singBoxLogBytes;
        /// <summary>
        /// The server config and settings used for every start, replaced by ConnectAsync,
        /// ApplySettingsIfConnectedAsync and successful domain rotation.
        /// </summary>
        private VlessConfig _currentVless;
        private AppSettings _currentSettings;
        /// <summary>
        /// DateTime.MinValue turns off the stderr driver-error check, because UtcNow is never
        /// earlier than MinValue.
        /// </summary>
        private DateTime _tunStartupDeadlineUtc = DateTime.MinValue;

        /// <summary>
        /// _userRequestedConnect is the user's intent to stay connected, and every background path
        /// checks it before acting. _useTun selects the mode of the next start: each ConnectAsync
        /// resets it to true and a fallback sets it to false. _inFailoverMode means the core routes
        /// traffic directly instead of through the server.
        /// </summary>
        private bool _userRequestedConnect;
        private bool _useTun = true;
        private bool _inFailoverMode;
        /// <summary>
        /// Interlocked 0/1 guards. _switchingToProxyGuard allows one fallback per TUN attempt and
        /// is reset by ConnectAsync and after a proxy-mode start. _checkingServerGuard stops
        /// overlapping CheckNowAsync runs.
        /// </summary>
        private int _switchingToProxyGuard;
        private int _checkingServerGuard;
        /// <summary>
        /// _failoverTimerCts cancels the one pending retry and is swapped atomically.
        /// _lastStderrFailoverCheckUtc limits stderr-triggered server checks to one per 8 s.
        /// </summary>
        private CancellationTokenSource _failoverTimerCts;
        private DateTime _lastStderrFailoverCheckUtc = DateTime.MinValue;

        /// <summary>
        /// The key is localized each time CurrentStatusText is read, so a language change shows on
        /// the next read. The detail is appended untranslated.
        /// </summary>
        private string _statusKey = "status_disconnected";
        private string _statusDetail;

        public CoreManager()
        {
            // Major version 10 or higher selects the win10 build and anything lower selects the
            // win7 build, for example 6 from "6.1".
            DetectedOsMajorVersion = DetectWindowsMajorVersion();
            SelectedCoreBinaryName = DetectedOsMajorVersion >= 10 ? "sing-box-win10.exe" : "sing-box-win7.exe";
            // Static event: Dispose removes this handler, otherwise the static event keeps this
            // instance alive and firing.
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        }

        /// <summary>
        /// Определяет мажорную версию ОС из реестра (HKLM, 64-битное представление):
        /// читается CurrentMajorVersionNumber, а при его отсутствии — мажорная часть CurrentVersion.
        /// </summary>
        public static int DetectWindowsMajorVersion()
        {
            try
            {
                // The 64-bit view makes a 32-bit process read the real key instead of the
                // WOW6432Node redirect.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false))
                {
                    if (key != null)
                    {
                        object value = key.GetValue("CurrentMajorVersionNumber");
                        int major;
                        // Values that are missing, non-numeric or not positive fall through to
                        // CurrentVersion.
                        if (value != null && int.TryParse(value.ToString(), out major) && major > 0)
                        {
                            return major;
                        }

                        object current = key.GetValue("CurrentVersion");
                        if (current != null)
                        {
                            // Only the part before the first dot is used, e.g. "6.1" gives 6.
                            string[] parts = current.ToString().Split('.');
                            int cur;
                            if (parts.Length > 0 && int.TryParse(parts[0], out cur) && cur > 0)
                            {
                                return cur;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Падаем на нативный ответ ниже.
            }

            // Reached only when the registry gives nothing usable or throws.
            return Environment.OSVersion.Version.Major;
        }

        /// <summary>
        /// Returns the first existing binary among the probed folders. If none exists it returns
        /// the default path anyway, so callers must check File.Exists, as ConnectAsync does before
        /// connecting.
        /// </summary>
        public string ResolveCoreExecutablePath()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;

            // Ядра лежат в подпапке "core" рядом с exe.
            // Сначала смотрим рядом, затем поднимаемся на случай необычной структуры (dev-запуск).
            string[] roots =
            {
                Path.Combine(appDir, "core"),
                Path.GetFullPath(Path.Combine(appDir, @"..\core")),
                Path.GetFullPath(Path.Combine(appDir, @"..\..\core")),
                Path.GetFullPath(Path.Combine(appDir, @"..\..\..\core"))
            };

            // Probe order example: with the exe in C:\App\bin\Debug\ the folders are
            // bin\Debug\core, bin\core, App\core, then C:\core.
            foreach (var root in roots)
            {
                string candidate = Path.Combine(root, SelectedCoreBinaryName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            // Ожидаемый путь по умолчанию для сообщения об отсутствующем файле (папка "core" рядом с exe).
            return Path.Combine(appDir, "core", SelectedCoreBinaryName);
        }

        public event EventHandler<VpnStatusChangedEventArgs> StatusChanged;
        public event EventHandler<string> LogReceived;

        /// <summary>
        /// Asked for a new server config when the current one is unreachable, and every call site
        /// here passes true. A null result or blank Address is ignored, and exceptions are caught
        /// and logged by the caller.
        /// </summary>
        public Func<bool, Task<VlessConfig>> OnRequestConfigRefreshAsync { get; set; }

        public VpnConnectionState CurrentState { get; private set; } = VpnConnectionState.Disconnected;

        /// <summary>
        /// A null detail adds nothing, so only the localized text remains.
        /// </summary>
        public string CurrentStatusText => LocalizationManager.T(_statusKey) + _statusDetail;

        /// <summary>True, если менеджер считает, что маршрут нужно поддерживать (VPN или failover).</summary>
        public bool IsConnectedOrFailover => _userRequestedConnect;

        /// <summary>True, если последний запущенный режим был с TUN.</summary>
        public bool IsUsingTun => _useTun;

        /// <summary>
        /// Set once in the constructor and fixes which core binary and integrity file list are used
        /// for the instance's lifetime.
        /// </summary>
        public int DetectedOsMajorVersion { get; }

        public string SelectedCoreBinaryName { get; }

        /// <summary>
        /// Проверка достижимости VLESS-сервера (TCP-connect).
        /// </summary>
        public static async Task<bool> CheckServerReachableAsync(string host, int port, int timeoutMs = TcpCheckTimeoutMs)
        {
            // Blank hosts and ports outside 1–65535 return false without touching the network.
            if (string.IsNullOrWhiteSpace(host) || port <= 0 || port > 65535)
            {
                return false;
            }

            try
            {
                using (var tcpClient = new TcpClient())
                using (var timeoutCts = new CancellationTokenSource())
                {
                    // This connect has no timeout of its own here, so it races a Task.Delay of
                    // timeoutMs.
                    Task connectTask = tcpClient.ConnectAsync(host.Trim(), port);
                    Task timeoutTask = Task.Delay(timeoutMs, timeoutCts.Token);

                    // Example: a host that drops the SYN lets the 2500 ms delay win, and the
                    // method returns false.
                    Task completed = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                    if (completed == connectTask)
                    {
                        // Stops the pending delay timer once the connect finishes first.
                        timeoutCts.Cancel();
                        // A refused or failed connect rethrows here and lands in the outer catch
                        // as false.
                        await connectTask.ConfigureAwait(false);
                        return tcpClient.Connected;
                    }

                    // Closing the client ends the pending connect, and awaiting it afterwards
                    // observes its exception so nothing is left unobserved.
                    tcpClient.Close();
                    try
                    {
                        await connectTask.ConfigureAwait(false);
                    }
                    catch
                    {
                        // ignore
                    }

                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Throws ArgumentNullException, FileNotFoundException when the binary is missing, and
        /// InvalidOperationException when integrity fails (the status is reset to Disconnected
        /// first). Calling it while connected tears down the running core and starts over.
        /// Otherwise it ends with a normal start, a failover start, or nothing if the user
        /// disconnected during the awaits.
        /// </summary>
        public async Task ConnectAsync(VlessConfig vless, AppSettings settings)
        {
            if (vless == null)
            {
                throw new ArgumentNullException(nameof(vless));
            }

            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }
            string corePath = ResolveCoreExecutablePath();
            if (!File.Exists(corePath))
            {
                throw new FileNotFoundException(
                    string.Format(LocalizationManager.T("err_core_missing"), corePath),
                    corePath);
            }

            // Stops any running core and restores the proxy but keeps intent unchanged, so a
            // repeat connect replaces the old core instead of running beside it. The intent is set
            // again just below.
            StopInternal(resetUserIntent: false);
            _currentVless = vless;
            _currentSettings = settings;
            _userRequestedConnect = true;
            _switchingToProxyGuard = 0;

            UpdateStatus(VpnConnectionState.Connecting, "status_connecting");

            string coreDir = Path.GetDirectoryName(corePath) ?? AppDomain.CurrentDomain.BaseDirectory;
            // Copying wintun.dll comes before the integrity check so the copied file is the one
            // verified.
            EnsureWintunDllAvailable(coreDir);

            // Returns null when the files pass, otherwise an error message.
            string integrityError = CoreIntegrity.VerifyFiles(coreDir, new[] { SelectedCoreBinaryName, "wintun.dll" });
            if (integrityError != null)
            {
                EmitLog("Проверка целостности ядра не пройдена: " + integrityError);
                _userRequestedConnect = false;
                UpdateStatus(VpnConnectionState.Disconnected, "status_disconnected");
                throw new InvalidOperationException(integrityError);
            }

            // Every connect starts in TUN mode, even if an earlier session fell back to proxy.
            _useTun = true;
            EmitLog(string.Format("Выбрано ядро: {0} (OS Major: {1}), режим по умолчанию: TUN", SelectedCoreBinaryName, DetectedOsMajorVersion));

            bool serverReachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port).ConfigureAwait(false);
            // A Disconnect during the await clears the intent. Returning here keeps the core from
            // being started after the user disconnected.
            if (!_userRequestedConnect)
            {
                return;
            }

            // Если сервер недоступен и есть бэкенд для ротации — сначала попробуем ротацию домена,
            // прежде чем включать режим обхода (Failover).
            if (!serverReachable && OnRequestConfigRefreshAsync != null)
            {
                EmitLog(string.Format("Сервер {0}:{1} не ответил. Запрос ротации домена у бэкенда...", _currentVless.Address, _currentVless.Port));
                try
                {
                    var newConfig = await OnRequestConfigRefreshAsync(true).ConfigureAwait(false);
                    if (newConfig != null && !string.IsNullOrWhiteSpace(newConfig.Address))
                    {
                        _currentVless = newConfig;
                        // Повторная проверка с новым доменом
                        serverReachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    EmitLog("Не удалось выполнить ротацию домена при подключении: " + ex.Message);
                }
            }

            if (!_userRequestedConnect)
            {
                return;
            }

            // Reachable means a normal start followed by route verification. Otherwise the core
            // starts with direct routing and one retry timer.
            if (serverReachable)
            {
                _inFailoverMode = false;
                CancelFailoverTimer();
                StartSingBoxProcess(useTun: _useTun, directFailoverMode: false);
            }
            else
            {
                EmitLog(string.Format("Сервер {0}:{1} не ответил за {2} мс. Запуск в режиме direct (Failover) с повтором через 15 минут.", _currentVless.Address, _currentVless.Port, TcpCheckTimeoutMs));
                _inFailoverMode = true;
                StartSingBoxProcess(useTun: _useTun, directFailoverMode: true);
                ScheduleSingleFailoverTimer();
            }
        }

        /// <summary>
        /// Re-evaluates the server and restarts the core only when the mode changes or the server
        /// was rotated. Runs from the failover timer, the network-change handler and external
        /// callers. It cancels any pending timer first and re-arms one only when the server stays
        /// unreachable.
        /// </summary>
        public async Task CheckNowAsync()
        {
            if (!_userRequestedConnect || _currentVless == null || _currentSettings == null)
            {
                return;
            }

            // Защита от параллельных проверок (например, таймер и клик пользователя одновременно).
            if (Interlocked.CompareExchange(ref _checkingServerGuard, 1, 0) != 0)
            {
                return;
            }

            try
            {
                CancelFailoverTimer();

                EmitLog(string.Format("Проверка доступности сервера {0}:{1}...", _currentVless.Address, _currentVless.Port));
                bool serverReachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port).ConfigureAwait(false);
                // Tracks whether _currentVless was replaced. A new server needs a restart even if
                // the core was already in normal mode.
                bool rotated = false;
                if (!_userRequestedConnect)
                {
                    return;
                }

                // Перед тем как уйти в режим Failover (или продлить его),
                // попробуем выполнить ротацию домена на случай, если текущий заблокирован.
                if (!serverReachable && OnRequestConfigRefreshAsync != null)
                {
                    EmitLog("Запрос ротации домена у бэкенда...");
                    try
                    {
                        var newConfig = await OnRequestConfigRefreshAsync(true).ConfigureAwait(false);
                        if (newConfig != null && !string.IsNullOrWhiteSpace(newConfig.Address))
                        {
                            _currentVless = newConfig;
                            rotated = true;
                            serverReachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port).ConfigureAwait(false);
                        }
                    }
                    catch (Exception ex)
                    {
                        EmitLog("Ошибка ротации домена: " + ex.Message);
                    }
                }

                if (!_userRequestedConnect)
                {
                    return;
                }

                if (serverReachable)
                {
                    // Example: failover plus a now-reachable server causes a restart in normal
                    // mode; normal mode plus an unrotated reachable server leaves the core
                    // running.
                    bool wasFailover = _inFailoverMode;
                    _inFailoverMode = false;

                    // A core already running in normal mode on the same server is left alone.
                    // Leaving failover or a rotated server needs a restart.
                    if (wasFailover || rotated)
                    {
                        EmitLog("Сервер снова доступен! Переключение маршрутизации обратно на VLESS (proxy).");
                        RestartSingBoxWithCurrentMode();
                    }
                    else
                    {
                        EmitLog("Сервер доступен, перезапуск ядра не требуется.");
                    }
                }
                else
                {
                    EmitLog("Сервер по-прежнему недоступен. Трафик идет напрямую (повтор через 15 мин).");
                    // Example: the timer fires while already in failover and the server is still
                    // down; there is no restart, the status is refreshed and a new timer is armed.
                    if (!_inFailoverMode)
                    {
                        _inFailoverMode = true;
                        RestartSingBoxWithCurrentMode();
                    }
                    else
                    {
                        // Если мы уже были в режиме Failover, просто обновляем статус в UI
                        UpdateStatus(VpnConnectionState.FailoverDirect, "status_failover");
                    }

                    ScheduleSingleFailoverTimer();
                }
            }
            finally
            {
                // Released in finally so an exception cannot block all later checks.
                Interlocked.Exchange(ref _checkingServerGuard, 0);
            }
        }

        /// <summary>
        /// Always stores the new config so a later connect uses it. It reconnects only while
        /// connected, and on failure it stops and reports Disconnected instead of rethrowing.
        /// </summary>
        public async Task ApplySettingsIfConnectedAsync(VlessConfig vless, AppSettings settings)
        {
            _currentVless = vless;
            _currentSettings = settings;

            if (_userRequestedConnect && vless != null && settings != null)
            {
                try
                {
                    // ConnectAsync сам оставит процесс с failover, если сервер недоступен
                    await ConnectAsync(vless, settings).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    EmitLog("Не удалось применить настройки: " + ex.Message);
                    try { StopInternal(resetUserIntent: true); } catch { }
                    UpdateStatus(VpnConnectionState.Disconnected, "status_disconnected");
                }
            }
        }

        /// <summary>
        /// Runs on the thread pool because StopInternal can block up to 8 s waiting for the core to
        /// exit, plus registry and file work.
        /// </summary>
        public Task DisconnectAsync()
        {
            return Task.Run(() => Disconnect());
        }

        public void Disconnect()
        {
            StopInternal(resetUserIntent: true);
            UpdateStatus(VpnConnectionState.Disconnected, "status_disconnected");
            EmitLog("VPN отключен, системный прокси сброшен.");
        }

        /// <summary>
        /// Order: cancel the timer, close the stderr window, restore the proxy, then kill the core
        /// in finally so a failed proxy restore still stops the process. ConnectAsync passes false
        /// to keep the intent while it restarts.
        /// </summary>
        private void StopInternal(bool resetUserIntent)
        {
            if (resetUserIntent)
            {
                _userRequestedConnect = false;
            }

            CancelFailoverTimer();
            _tunStartupDeadlineUtc = DateTime.MinValue;

            try
            {
                SetSystemProxy(enable: false, proxyServer: ProxyAddress);
            }
            catch (Exception ex)
            {
                EmitLog("Не удалось восстановить системный прокси: " + ex.Message);
            }
            finally
            {
                KillSingBoxProcess();
            }
        }

        private void StartSingBoxProcess(bool useTun, bool directFailoverMode)
        {
            // Holds _syncRoot for the whole start, including PrepareCleanTun's sleeps, so status
            // changes through TryMarkConnected wait until the new process is in place.
            lock (_syncRoot)
            {
                // Kill happens before intent is checked, so a start after disconnect still cleans
                // up any old core.
                KillSingBoxProcess();
                _lastFatalLine = null;

                if (useTun)
                {
                    // Clears leftover cores and a stale tun0 before the new TUN adapter is
                    // created.
                    PrepareCleanTun();
                }

                // Bails out after the cleanup if the user disconnected meanwhile (PrepareCleanTun
                // can sleep up to 5 s) or no config is set.
                if (!_userRequestedConnect || _currentVless == null || _currentSettings == null)
                {
                    return;
                }

                string corePath = ResolveCoreExecutablePath();
                string coreDir = Path.GetDirectoryName(corePath) ?? AppDomain.CurrentDomain.BaseDirectory;
                string configPath = SettingsManager.ConfigFilePath;

                // Конфигурация генерируется и в failover-режиме: маршрутизация идёт напрямую,
                // а повторная проверка позже вернёт трафик через сервер.
                ConfigGenerator.GenerateAndSave(_currentVless, _currentSettings, useTun, directFailoverMode, configPath);
                // Opened before launch so the first output lines already reach the file.
                OpenSingBoxLog();

                // Proxy mode points the system proxy at the local endpoint. TUN mode restores any
                // saved snapshot so proxy settings from an earlier proxy-mode run do not stay in
                // place.
                if (!useTun)
                {
                    SetSystemProxy(enable: true, proxyServer: ProxyAddress);
                }
                else
                {
                    SetSystemProxy(enable: false, proxyServer: ProxyAddress);
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = corePath,
                    Arguments = "run -c \"" + configPath + "\"",
                    WorkingDirectory = coreDir,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    StandardErrorEncoding = Encoding.UTF8,
                    StandardOutputEncoding = Encoding.UTF8
                };

                Process proc = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
                // Completed when stderr signals end of stream (null Data), so the exit handler can
                // wait for trailing lines such as a FATAL message. Continuations run
                // asynchronously and not on the reader thread.
                var stderrOutputCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                proc.OutputDataReceived += (s, e) => HandleSingBoxOutput(e.Data, false);
                proc.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data == null)
                    {
                        stderrOutputCompletion.TrySetResult(true);
                        return;
                    }

                    HandleSingBoxOutput(e.Data, true);
                };
                // The closure captures this exact proc so the handler can tell whether it is still
                // the current process.
                proc.Exited += (s, e) => HandleSingBoxExited(proc, stderrOutputCompletion.Task);

                try
                {
                    // Assigned before Start so an immediate Exited event already matches
                    // _singBoxProcess.
                    _singBoxProcess = proc;
                    // TUN starts get a 90 s error window from now; proxy starts get MinValue,
                    // which disables it.
                    _tunStartupDeadlineUtc = useTun ? DateTime.UtcNow.AddMilliseconds(TunStartupErrorWindowMs) : DateTime.MinValue;
                    proc.Start();
                    proc.BeginOutputReadLine();
                    proc.BeginErrorReadLine();
                }
                catch (Exception ex)
                {
                    // Cleared only if no other start has replaced it.
                    if (ReferenceEquals(_singBoxProcess, proc))
                    {
                        _singBoxProcess = null;
                    }

                    try
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                            proc.WaitForExit(2000);
                        }
                    }
                    catch
                    {
                    }
                    finally
                    {
                        try
                        {
                            proc.Dispose();
                        }
                        catch
                        {
                        }

                        // Releases anything waiting on stderr completion, since this process will
                        // never send end of stream.
                        stderrOutputCompletion.TrySetResult(true);
                        CloseSingBoxLog();
                    }

                    EmitLog("Ошибка запуска " + SelectedCoreBinaryName + ": " + ex.Message);
                    if (!useTun)
                    {
                        try
                        {
                            SetSystemProxy(enable: false, proxyServer: ProxyAddress);
                        }
                        catch (Exception proxyEx)
                        {
                            EmitLog("Не удалось восстановить системный прокси: " + proxyEx.Message);
                        }
                    }

                    // A launch failure is terminal: intent is cleared and the user must connect
                    // again.
                    _userRequestedConnect = false;
                    _tunStartupDeadlineUtc = DateTime.MinValue;
                    CancelFailoverTimer();
                    UpdateStatus(VpnConnectionState.Disconnected, "status_disconnected");
                    return;
                }

                // Only a live current process gets a status here. A process that already exited is
                // handled by its Exited event.
                if (_userRequestedConnect && ReferenceEquals(_singBoxProcess, proc) && IsProcessRunning(proc))
                {
                    if (directFailoverMode)
                    {
                        UpdateActiveConnectedStatus(useTun, directFailoverMode);
                    }
                    else
                    {
                        // Связь с сервером есть, но работу тоннеля нужно подтвердить тест-запросом
                        // через свой прокси: только успешный ответ переводит в «Подключено».
                        UpdateStatus(VpnConnectionState.ConfiguringRoute, "status_route_setup");
                        // Fire-and-forget. The process is passed so verification stops as soon as
                        // this instance is replaced or killed.
                        Task.Run(() => VerifyRouteAsync(proc, useTun));
                    }
                }

                if (!useTun)
                {
                    // Re-arms the fallback guard after a proxy-mode start. Stderr fallback can no
                    // longer trigger then, because it requires _useTun.
                    Interlocked.Exchange(ref _switchingToProxyGuard, 0);
                }
            }
        }

        /// <summary>
        /// Проверяет фактическую маршрутизацию через ядро (а не только связность с сервером):
        /// для TUN — появление адаптера tun0 и тест-запрос через локальный прокси ядра;
        /// для System Proxy — только тест-запрос. Только успешный ответ переводит в «Подключено».
        /// </summary>
        private async Task VerifyRouteAsync(Process proc, bool useTun)
        {
            // The first phase polls roughly once a second: 95,000 ms for TUN (90,000 + 5,000) and
            // 30,000 ms for proxy mode (20,000 + 10,000). Each probe may add up to 4 s.
            const int StabilityWindowMs = 20_000;
            // Для TUN — запас сверх окна ошибок запуска, пока поднимается tun0.
            int firstPhaseMs = useTun ? TunStartupErrorWindowMs + 5_000 : StabilityWindowMs + 10_000;
            try
            {
                DateTime start = DateTime.UtcNow;
                bool tunUp = false;

                while ((DateTime.UtcNow - start).TotalMilliseconds < firstPhaseMs)
                {
                    // Rechecked on every pass because a restart, fallback or disconnect can
                    // replace the process between awaits.
                    if (!IsRouteProcessCurrent(proc))
                    {
                        return;
                    }

                    // Keeps the last poll's result, so after the loop it tells whether tun0 was up
                    // on the final attempt.
                    tunUp = !useTun || IsTunAdapterUp();
                    bool result = tunUp && await ProbeViaLocalProxyAsync().ConfigureAwait(false);
                    if (result)
                    {
                        if (TryMarkConnected(proc, useTun))
                        {
                            EmitLog("Маршрут подтверждён: тестовый запрос через узел прошёл.");
                        }
                        return;
                    }

                    await Task.Delay(1000).ConfigureAwait(false);
                }

                if (!IsRouteProcessCurrent(proc))
                {
                    return;
                }

                // No adapter ever came up, so the problem is treated as a TUN failure and the core
                // restarts in proxy mode.
                if (useTun && !tunUp)
                {
                    EmitLog("Адаптер tun0 не поднялся за отведённое время. Переключение в режим System Proxy.");
                    TriggerFallbackToSystemProxy("tun0 did not come up");
                    return;
                }

                // Узел не отвечает на тест-запрос: проверяем, жив ли сам сервер.
                bool serverReachable = _currentVless != null &&
                    await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port).ConfigureAwait(false);
                if (!IsRouteProcessCurrent(proc))
                {
                    return;
                }

                if (!serverReachable)
                {
                    // This may rotate the domain or switch to failover, and does nothing if
                    // failover is already active.
                    await VerifyServerOnErrorAndFailoverAsync().ConfigureAwait(false);
                    return;
                }

                // Up to 180,000 ms with 5 s pauses, at most 36 probes and fewer when probes hit
                // their 4 s timeout.
                EmitLog("Узел доступен, но маршрут не подтверждён. Повторные проверки каждые 5 с (до 3 минут).");
                UpdateStatus(VpnConnectionState.ConfiguringRoute, "status_route_unconfirmed");

                DateTime retryStart = DateTime.UtcNow;
                while ((DateTime.UtcNow - retryStart).TotalMilliseconds < 180_000)
                {
                    await Task.Delay(5000).ConfigureAwait(false);
                    if (!IsRouteProcessCurrent(proc))
                    {
                        return;
                    }

                    if (await ProbeViaLocalProxyAsync().ConfigureAwait(false))
                    {
                        if (TryMarkConnected(proc, useTun))
                        {
                            EmitLog("Маршрут подтверждён при повторной проверке.");
                        }
                        return;
                    }
                }

                if (!IsRouteProcessCurrent(proc))
                {
                    return;
                }

                EmitLog("Маршрут не подтвердился за 3 минуты. Переключение в режим direct (повтор через 15 мин).");
                // After three minutes the core restarts with direct routing and one retry timer is
                // armed.
                _inFailoverMode = true;
                RestartSingBoxWithCurrentMode();
                ScheduleSingleFailoverTimer();
            }
            catch (Exception ex)
            {
                EmitLog("Ошибка проверки маршрута: " + ex.Message);
                // Disconnects only if this process is still current or none is running. If a newer
                // start owns the state, it is left alone.
                if (_userRequestedConnect && (_singBoxProcess == null || ReferenceEquals(_singBoxProcess, proc)))
                {
                    try
                    {
                        StopInternal(resetUserIntent: true);
                    }
                    catch
                    {
                    }
                    UpdateStatus(VpnConnectionState.Disconnected, "status_disconnected");
                }
            }
        }

        /// <summary>
        /// Current means intent is set, the same instance is still stored, and it has not exited.
        /// </summary>
        private bool IsRouteProcessCurrent(Process proc)
        {
            return _userRequestedConnect && ReferenceEquals(_singBoxProcess, proc) && IsProcessRunning(proc);
        }

        /// <summary>
        /// Переводит маршрут в состояние «Подключено» атомарно под тем же замком,
        /// что и другие переходы процесса.
        /// </summary>
        private bool TryMarkConnected(Process proc, bool useTun)
        {
            // The lock stops a concurrent StartSingBoxProcess from replacing the process between
            // this check and the status change, so a stale verification cannot mark a new process
            // connected.
            lock (_syncRoot)
            {
                if (!IsRouteProcessCurrent(proc))
                {
                    return false;
                }

                UpdateActiveConnectedStatus(useTun, directFailoverMode: false);
                return true;
            }
        }

        /// <summary>
        /// Needs an interface named tun0 with status Up. Enumeration errors count as down.
        /// </summary>
        private static bool IsTunAdapterUp()
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Any(n => string.Equals(n.Name, "tun0", StringComparison.OrdinalIgnoreCase)
                              && n.OperationalStatus == OperationalStatus.Up);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Успешной маршрутизацией считается: 204 (generate_204) или любой ответ с кодом 200–499,
        /// кроме 407 Proxy Authentication Required.
        /// </summary>
        private static bool IsRouteProbeStatusOk(int code)
        {
            // Examples: 204 passes, 302 passes because redirects are not followed, 404 passes, 407
            // from the local proxy fails, 503 fails.
            return code == 204 || (code >= 200 && code < 500 && code != 407);
        }

        /// <summary>
        /// Выполняет тест-запрос через локальный прокси ядра (127.0.0.1:10808).
        /// Успешным считается ответ тестового сервера с подходящим кодом — при незапущенном ядре
        /// или недоступном узле запрос завершается ошибкой/таймаутом.
        /// </summary>
        private static async Task<bool> ProbeViaLocalProxyAsync()
        {
            try
            {
                // A new request with KeepAlive off is built each time, so no pooled connection
                // carries over between probes or core restarts.
                var request = (HttpWebRequest)WebRequest.Create("http://cp.cloudflare.com/generate_204");
                request.Proxy = new WebProxy("http://" + ProxyAddress);
                request.AllowAutoRedirect = false;
                request.KeepAlive = false;

                Task<WebResponse> responseTask = request.GetResponseAsync();
                // The request's Timeout property does not apply to GetResponseAsync, so a 4 s race
                // limits the probe.
                Task completed = await Task.WhenAny(responseTask, Task.Delay(4000)).ConfigureAwait(false);
                if (!ReferenceEquals(completed, responseTask))
                {
                    try
                    {
                        request.Abort();
                    }
                    catch
                    {
                    }

                    // Если после Abort позже придёт исключение, не дадим ему остаться ненаблюдаемым.
                    responseTask.ContinueWith(t => { var _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                    return false;
                }

                using (var response = (HttpWebResponse)(await responseTask.ConfigureAwait(false)))
                {
                    return IsRouteProbeStatusOk((int)response.StatusCode);
                }
            }
            #pragma warning disable CA1031
            catch (WebException webEx)
            {
                // Сервер ответил кодом ошибки — это тоже HTTP-ответ.
                bool ok = false;
                try
                {
                    var http = webEx.Response as HttpWebResponse;
                    if (http != null)
                    {
                        ok = IsRouteProbeStatusOk((int)http.StatusCode);
                    }

                    webEx.Response?.Dispose();
                }
                catch
                {
                    // ignore
                }
                return ok;
            }
            catch
            {
                return false;
            }
            #pragma warning restore CA1031
        }

        /// <summary>
        /// Kills leftover cores from this app folder, then polls for tun0 up to 10 × 500 ms = 5 s.
        /// If it is still there, it logs and lets the start continue. It runs under _syncRoot, so
        /// other transitions wait meanwhile.
        /// </summary>
        private void PrepareCleanTun()
        {
            try
            {
                KillOrphanedCores();
            }
            catch
            {
                // ignore
            }

            // Остатки прошлого адаптера tun0 (ядро убито при смене режима) мешают
            // созданию нового адаптера — ждём его исчезновения до 5 с.
            for (int attempt = 0; attempt < 10; attempt++)
            {
                bool exists = false;
                try
                {
                    exists = NetworkInterface.GetAllNetworkInterfaces()
                        .Any(n => string.Equals(n.Name, "tun0", StringComparison.OrdinalIgnoreCase));
                }
                catch
                {
                    // Перечисление интерфейсов недоступно — продолжаем без ожидания.
                }

                if (!exists)
                {
                    return;
                }

                if (attempt == 0)
                {
                    EmitLog("Адаптер tun0 остался от прошлого сеанса, ожидание его удаления...");
                }

                Thread.Sleep(500);
            }

            // Адаптер не исчез: возможен конфликт Wintun (другой VPN или ARM64-эмуляция). Сообщаем явно.
            EmitLog("Адаптер tun0 не исчез за 5 с; возможен конфликт Wintun (другой VPN / ARM64-эмуляция).");
        }

        /// <summary>
        /// HasExited throws when no process was started or its handle is unavailable, and that
        /// counts as not running.
        /// </summary>
        private static bool IsProcessRunning(Process process)
        {
            try
            {
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// If wintun.dll is missing next to the core, copies the first one found in the app folder
        /// or app\core. A failed copy or no source only logs, so TUN still starts and relies on
        /// stderr errors to trigger fallback.
        /// </summary>
        private void EnsureWintunDllAvailable(string coreDir)
        {
            string dllPath = Path.Combine(coreDir, "wintun.dll");
            if (File.Exists(dllPath))
            {
                return;
            }

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] roots = new[]
            {
                Path.Combine(appDir, "wintun.dll"),
                Path.Combine(appDir, "core", "wintun.dll")
            };

            foreach (string src in roots)
            {
                if (File.Exists(src))
                {
                    try
                    {
                        File.Copy(src, dllPath);
                        EmitLog("wintun.dll скопирован рядом с ядром: " + dllPath);
                        return;
                    }
                    catch (Exception ex)
                    {
                        EmitLog("Не удалось скопировать wintun.dll в " + dllPath + ": " + ex.Message);
                    }
                }
            }

            EmitLog("wintun.dll не найден рядом с ядром (" + dllPath + "); TUN будет запущен, fallback возможен только при ошибке Wintun в StandardError.");
        }

        /// <summary>
        /// Restarts with the current mode flags and does nothing once the user has disconnected.
        /// </summary>
        private void RestartSingBoxWithCurrentMode()
        {
            if (!_userRequestedConnect)
            {
                return;
            }
            StartSingBoxProcess(_useTun, _inFailoverMode);
        }

        /// <summary>
        /// Failover takes precedence over the TUN/proxy distinction in the reported state.
        /// </summary>
        private void UpdateActiveConnectedStatus(bool useTun, bool directFailoverMode)
        {
            if (directFailoverMode)
            {
                UpdateStatus(VpnConnectionState.FailoverDirect, "status_failover");
            }
            else if (useTun)
            {
                UpdateStatus(VpnConnectionState.ConnectedTun, "status_connected_tun");
            }
            else
            {
                UpdateStatus(VpnConnectionState.ConnectedProxy, "status_connected_proxy");
            }
        }


        /// <summary>
        /// Called on the process reader threads for both streams. Each line goes to the log file
        /// and UI and may be recorded as fatal. Stderr then gets two checks: a driver error inside
        /// the TUN window triggers fallback, and a server-connection error outside failover starts
        /// a throttled server check.
        /// </summary>
        private void HandleSingBoxOutput(string line, bool isErrorStream)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            WriteSingBoxOutput(line, isErrorStream);
            EmitLog(line);

            if (line.IndexOf("FATAL", StringComparison.OrdinalIgnoreCase) >= 0)
                _lastFatalLine = line.Length > 300 ? line.Substring(0, 300) : line;

            if (!_userRequestedConnect) return;

            // Example: a stderr line "ERROR create tun: access denied" within 90 s of a TUN start
            // matches both keyword groups and triggers fallback.
            if (isErrorStream && _useTun && DateTime.UtcNow <= _tunStartupDeadlineUtc && IsWintunOrDriverError(line))
            {
                TriggerFallbackToSystemProxy(reason: line);
                return;
            }

            if (isErrorStream && !_inFailoverMode && IsServerConnectionError(line))
            {
                var now = DateTime.UtcNow;
                // A burst of timeout lines produces one check, and matching lines within the next
                // 8 s are ignored.
                bool shouldCheck = (now - _lastStderrFailoverCheckUtc).TotalSeconds >= 8;
                if (shouldCheck)
                {
                    _lastStderrFailoverCheckUtc = now;
                    Task.Run(async () =>
                    {
                        try
                        {
                            await VerifyServerOnErrorAndFailoverAsync().ConfigureAwait(false);
                        }
                        catch (Exception ex)
                        {
                            EmitLog("Ошибка проверки VLESS-сервера: " + ex.Message);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Async void event handler. Exits of replaced processes and of the one being replaced by
        /// fallback are ignored. KillSingBoxProcess clears _singBoxProcess before killing, so
        /// deliberate stops fail the reference check. Any other exit is treated as a lost link:
        /// intent cleared, proxy restored, log closed, status set with the last fatal line.
        /// </summary>
        private async void HandleSingBoxExited(Process exitedProcess, Task stderrOutputCompletion)
        {
            if (!_userRequestedConnect || !ReferenceEquals(_singBoxProcess, exitedProcess))
                return;

            // Waits up to 1 s for stderr to drain so _lastFatalLine includes the core's final
            // message.
            await Task.WhenAny(stderrOutputCompletion, Task.Delay(1000)).ConfigureAwait(false);

            // Rechecked after the wait because a disconnect or restart may have happened during
            // it.
            if (!_userRequestedConnect || !ReferenceEquals(_singBoxProcess, exitedProcess))
                return;

            if (ReferenceEquals(_pendingFallbackProcess, exitedProcess))
                return;

            int exitCode = SafeGetExitCode(exitedProcess);
            _tunStartupDeadlineUtc = DateTime.MinValue;
            _userRequestedConnect = false;
            CancelFailoverTimer();
            try { SetSystemProxy(enable: false, proxyServer: ProxyAddress); } catch (Exception ex) { EmitLog("Не удалось восстановить системный прокси: " + ex.Message); }
            CloseSingBoxLog();

            EmitLog(string.Format("Процесс {0} завершился без ошибки инициализации Wintun (код {1}).", SelectedCoreBinaryName, exitCode));
            UpdateStatus(VpnConnectionState.Disconnected, "status_link_lost", string.IsNullOrEmpty(_lastFatalLine) ? null : " " + _lastFatalLine);
        }


        /// <summary>
        /// ExitCode throws when the process has not exited or cannot be queried, and -1 is reported
        /// instead.
        /// </summary>
        private static int SafeGetExitCode(Process proc)
        {
            try
            {
                return proc.ExitCode;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Both a TUN-related marker and an error marker must appear. "wintun: load library failed"
        /// matches; "tun started" does not.
        /// </summary>
        private static bool IsWintunOrDriverError(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            string l = line.ToLowerInvariant();
            bool hasWintun = l.Contains("wintun") || l.Contains("open tun") || l.Contains("create tun") || l.Contains("configure tun") || l.Contains("start tun");
            bool hasError = l.Contains("error") || l.Contains("fatal") || l.Contains("failed") || l.Contains("unable") || l.Contains("cannot") || l.Contains("denied") || l.Contains("not found") || l.Contains("load library") || l.Contains("code signing") || l.Contains("signature") || l.Contains("0x");
            return hasWintun && hasError;
        }

        /// <summary>
        /// The line must mention the outbound, "proxy" or the server address, and also a
        /// connection-failure phrase. "outbound/vless ... i/o timeout" matches.
        /// </summary>
        private bool IsServerConnectionError(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;
            string l = line.ToLowerInvariant();
            bool relatedToVless = l.Contains("outbound/vless") || l.Contains("proxy") ||
                                  (_currentVless != null && !string.IsNullOrEmpty(_currentVless.Address) && l.Contains(_currentVless.Address.ToLowerInvariant()));
            bool connError = l.Contains("connection refused") || l.Contains("i/o timeout") || l.Contains("network is unreachable") ||
                             l.Contains("no route to host") || l.Contains("connectex") || l.Contains("tls handshake timeout") ||
                             l.Contains("context deadline exceeded");
            return relatedToVless && connError;
        }

        /// <summary>
        /// Runs once per guard cycle. The reason is saved to core-error.log and the current process
        /// is marked as pending fallback so its exit is ignored. TUN is disabled at once so further
        /// stderr lines skip this path. The restart runs on the thread pool so the caller, an
        /// output callback or the verification loop, returns right away.
        /// </summary>
        private void TriggerFallbackToSystemProxy(string reason)
        {
            if (Interlocked.CompareExchange(ref _switchingToProxyGuard, 1, 0) != 0) return;

            WriteCoreError(reason);
            _pendingFallbackProcess = _singBoxProcess;
            _useTun = false;
            _tunStartupDeadlineUtc = DateTime.MinValue;

            Task.Run(() =>
            {
                if (!_userRequestedConnect) return;
                try
                {
                    EmitLog("Обнаружена ошибка TUN/wintun (" + reason + "). Автоматическое переключение в режим System Proxy (127.0.0.1:10808)...");
                    _useTun = false;
                    SetSystemProxy(enable: true, proxyServer: ProxyAddress);
                    // StartSingBoxProcess kills the TUN process, which also clears
                    // _pendingFallbackProcess, and keeps the current failover mode.
                    StartSingBoxProcess(useTun: false, directFailoverMode: _inFailoverMode);
                }
                catch (Exception ex)
                {
                    EmitLog("Не удалось переключиться в режим System Proxy: " + ex.Message);
                    // A failed switch is terminal: intent is cleared and everything is torn down
                    // to Disconnected.
                    _userRequestedConnect = false;
                    CancelFailoverTimer();
                    CloseSingBoxLog();
                    try { SetSystemProxy(enable: false, proxyServer: ProxyAddress); } catch (Exception proxyEx) { EmitLog("Не удалось восстановить системный прокси: " + proxyEx.Message); }
                    UpdateStatus(VpnConnectionState.Disconnected, "status_disconnected");
                }
            });
        }

        /// <summary>
        /// Does nothing in failover or when the server answers. An unreachable server first gets a
        /// rotation attempt; a reachable rotated server restarts the core normally. In every other
        /// case, including a rotated server that is also unreachable (serverReachable stays false),
        /// it switches to failover with a retry timer.
        /// </summary>
        private async Task VerifyServerOnErrorAndFailoverAsync()
        {
            if (!_userRequestedConnect || _inFailoverMode || _currentVless == null) return;

            bool serverReachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port).ConfigureAwait(false);
            if (!_userRequestedConnect || _inFailoverMode) return;

            // Попытка ротации домена при ошибке прокси
            if (!serverReachable && OnRequestConfigRefreshAsync != null)
            {
                EmitLog(string.Format("Сервер {0}:{1} не отвечает. Запрос ротации домена у бэкенда...", _currentVless.Address, _currentVless.Port));
                try
                {
                    var newConfig = await OnRequestConfigRefreshAsync(true).ConfigureAwait(false);
                    if (newConfig != null && !string.IsNullOrWhiteSpace(newConfig.Address))
                    {
                        _currentVless = newConfig;
                        bool reachable = await CheckServerReachableAsync(_currentVless.Address, _currentVless.Port).ConfigureAwait(false);
                        // Stops if the user disconnected or another path entered failover during
                        // the await.
                        if (!_userRequestedConnect || _inFailoverMode) return;
                        
                        if (reachable)
                        {
                            EmitLog(string.Format("Успешная ротация на {0}:{1} (SNI: {2}). Перезапуск ядра без ухода в Failover.", _currentVless.Address, _currentVless.Port, _currentVless.Sni));
                            _inFailoverMode = false;
                            RestartSingBoxWithCurrentMode();
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    EmitLog("Не удалось выполнить ротацию домена: " + ex.Message);
                }
            }

            if (!serverReachable)
            {
                EmitLog(string.Format("Потеряна связь с VLESS-сервером {0}:{1}. Переключение в режим direct (повтор через 15 мин).", _currentVless.Address, _currentVless.Port));
                _inFailoverMode = true;
                RestartSingBoxWithCurrentMode();
                ScheduleSingleFailoverTimer();
            }
        }

        /// <summary>
        /// Keeps at most one pending retry by cancelling the previous one. After 15 min it calls
        /// CheckNowAsync, which cancels and disposes this source itself before checking. The token
        /// also goes to Task.Run so a timer cancelled before starting never runs.
        /// </summary>
        private void ScheduleSingleFailoverTimer()
        {
            CancelFailoverTimer();
            var cts = new CancellationTokenSource();
            _failoverTimerCts = cts;
            var token = cts.Token;

            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(FailoverRetryDelay, token).ConfigureAwait(false);
                    if (token.IsCancellationRequested || !_userRequestedConnect) return;
                    await CheckNowAsync().ConfigureAwait(false);
                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    EmitLog("Ошибка таймера повторной проверки: " + ex.Message);
                }
            }, token);
        }

        /// <summary>
        /// Swapping to null first hands each source to one caller only, so it is never cancelled or
        /// disposed twice.
        /// </summary>
        private void CancelFailoverTimer()
        {
            var cts = Interlocked.Exchange(ref _failoverTimerCts, null);
            if (cts != null)
            {
                try { cts.Cancel(); } catch { }
                try { cts.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Acts only when the network becomes available while connected. It waits 1 s, then runs
        /// one check, which CheckNowAsync's guard drops if another check is running.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (!_userRequestedConnect || !e.IsAvailable) return;
            EmitLog("Обнаружена смена состояния сети (сеть доступна). Выполняется однократная проверка VLESS-сервера...");
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(1000).ConfigureAwait(false);
                    if (_userRequestedConnect) await CheckNowAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    EmitLog("Ошибка проверки после смены сети: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Restores the proxy from any backup file on disk and clears the managed flag, and does
        /// nothing without a backup. Until this runs, enabling the proxy throws while a backup this
        /// process did not write exists.
        /// </summary>
        public static void RecoverSystemProxyIfNeeded()
        {
            lock (SystemProxySync)
            {
                string backupPath = GetSystemProxyBackupPath();
                if (File.Exists(backupPath))
                {
                    RestoreSystemProxy(backupPath);
                    _systemProxyManaged = false;
                }
            }
        }

        /// <summary>
        /// Matches both core builds by process name but kills only those whose executable path
        /// starts with the app's base directory, so same-named binaries elsewhere are left alone.
        /// Processes whose module cannot be read are skipped.
        /// </summary>
        public static void KillOrphanedCores()
        {
            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] names = new[] { "sing-box-win10", "sing-box-win7" };

            foreach (var name in names)
            {
                Process[] procs;
                try
                {
                    procs = Process.GetProcessesByName(name);
                }
                catch
                {
                    continue;
                }

                foreach (Process proc in procs)
                {
                    try
                    {
                        string fileName = proc.MainModule?.FileName ?? string.Empty;
                        if (fileName.StartsWith(appDir, StringComparison.OrdinalIgnoreCase))
                        {
                            proc.Kill();
                            proc.WaitForExit(3000);
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                    finally
                    {
                        try { proc.Dispose(); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Disable restores from the backup if one exists and otherwise changes nothing. Enable
        /// refuses when a backup from elsewhere exists, saves a snapshot only when none exists,
        /// then writes ProxyEnable and ProxyServer and notifies the system.
        /// </summary>
        public static void SetSystemProxy(bool enable, string proxyServer = ProxyAddress)
        {
            lock (SystemProxySync)
            {
                string backupPath = GetSystemProxyBackupPath();
                if (!enable)
                {
                    // Сброс выполняется только из снимка, сохранённого при первом включении.
                    if (File.Exists(backupPath))
                    {
                        RestoreSystemProxy(backupPath);
                        _systemProxyManaged = false;
                    }
                    return;
                }

                // Снимок сохраняется один раз на всё время управления прокси: если ядро перезапускается
                // (failover/ротация/fallback) без отключения, повторный снимок затёр бы уже подменённые настройки,
                // и восстановление вернуло бы наш адрес вместо исходного.
                if (File.Exists(backupPath) && !_systemProxyManaged)
                {
                    // Бэкап остался от прошлого запуска: до восстановления пользовательских настроек
                    // прокси не перехватываем.
                    throw new InvalidOperationException(LocalizationManager.T("err_proxy_restore"));
                }
                if (!File.Exists(backupPath))
                {
                    ProxySettingsSnapshot currentSnapshot = ReadSystemProxySnapshot();
                    SaveSystemProxySnapshot(backupPath, currentSnapshot);
                }

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsRegPath))
                {
                    if (key == null)
                    {
                        throw new InvalidOperationException(LocalizationManager.T("err_proxy_open"));
                    }

                    // Only these two values are written; other proxy values in the key are not
                    // touched here.
                    key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
                    key.SetValue("ProxyServer", proxyServer, RegistryValueKind.String);
                }

                NotifySystemProxyChanged();
                _systemProxyManaged = true;
            }
        }

        private static string GetSystemProxyBackupPath()
        {
            // Kept in the app data folder so it survives a crash and can be restored by
            // RecoverSystemProxyIfNeeded.
            return Path.Combine(SettingsManager.AppDataFolder, "proxy-settings-backup.json");
        }

        /// <summary>
        /// Records whether each value existed separately from its value, so restore can delete
        /// values that were absent. A missing key leaves both flags false, and restoring then
        /// deletes both values.
        /// </summary>
        private static ProxySettingsSnapshot ReadSystemProxySnapshot()
        {
            ProxySettingsSnapshot snapshot = new ProxySettingsSnapshot();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(InternetSettingsRegPath, false))
            {
                if (key == null)
                {
                    return snapshot;
                }

                string[] names = key.GetValueNames();
                snapshot.HasProxyEnable = names.Contains("ProxyEnable", StringComparer.OrdinalIgnoreCase);
                if (snapshot.HasProxyEnable)
                {
                    snapshot.ProxyEnable = Convert.ToInt32(key.GetValue("ProxyEnable"));
                }

                snapshot.HasProxyServer = names.Contains("ProxyServer", StringComparer.OrdinalIgnoreCase);
                if (snapshot.HasProxyServer)
                {
                    // Read unexpanded, with its registry kind saved, so restore writes back the
                    // same raw string and type.
                    snapshot.ProxyServer = key.GetValue("ProxyServer", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames) as string ?? string.Empty;
                    snapshot.ProxyServerKind = (int)key.GetValueKind("ProxyServer");
                }
            }

            return snapshot;
        }

        private static void SaveSystemProxySnapshot(string backupPath, ProxySettingsSnapshot snapshot)
        {
            // Writes a temporary file first and then replaces or moves it, so the backup file is
            // not left half written.
            string tempPath = backupPath + ".tmp";
            string json = new JavaScriptSerializer().Serialize(snapshot);
            File.WriteAllText(tempPath, json, new UTF8Encoding(false));
            if (File.Exists(backupPath))
            {
                File.Replace(tempPath, backupPath, null);
            }
            else
            {
                File.Move(tempPath, backupPath);
            }
        }

        /// <summary>
        /// Throws if the JSON deserializes to null. The backup is deleted only after the registry
        /// writes and notification succeed, so a failed restore leaves it in place for another try.
        /// </summary>
        private static void RestoreSystemProxy(string backupPath)
        {
            string json = File.ReadAllText(backupPath, Encoding.UTF8);
            ProxySettingsSnapshot snapshot = new JavaScriptSerializer().Deserialize<ProxySettingsSnapshot>(json);
            if (snapshot == null)
            {
                throw new InvalidDataException(LocalizationManager.T("err_proxy_backup_corrupt"));
            }

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(InternetSettingsRegPath))
            {
                if (key == null)
                {
                    throw new InvalidOperationException(LocalizationManager.T("err_proxy_open"));
                }

                if (snapshot.HasProxyEnable)
                {
                    // Present values are written back exactly; absent ones are deleted, with false
                    // meaning no error if already gone.
                    key.SetValue("ProxyEnable", snapshot.ProxyEnable, RegistryValueKind.DWord);
                }
                else
                {
                    key.DeleteValue("ProxyEnable", false);
                }

                if (snapshot.HasProxyServer)
                {
                    key.SetValue("ProxyServer", snapshot.ProxyServer ?? string.Empty, (RegistryValueKind)snapshot.ProxyServerKind);
                }
                else
                {
                    key.DeleteValue("ProxyServer", false);
                }
            }

            NotifySystemProxyChanged();
            File.Delete(backupPath);
        }

        private static void NotifySystemProxyChanged()
        {
            // Settings-changed and then refresh, so running apps pick up the registry change.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        private void KillSingBoxProcess()
        {
            // Clears the field before killing, so this process's Exited handler sees a different
            // current process and ignores the exit. A matching pending-fallback reference is
            // cleared too.
            lock (_syncRoot)
            {
                Process proc = _singBoxProcess;
                _singBoxProcess = null;
                if (ReferenceEquals(_pendingFallbackProcess, proc))
                {
                    _pendingFallbackProcess = null;
                }

                if (proc != null)
                {
                    try
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                            // Waits up to 8 s; a timeout is only logged and the handle is disposed
                            // anyway.
                            if (!proc.WaitForExit(8_000))
                            {
                                EmitLog("Ядро не завершилось за 8 с после Kill.");
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                    finally
                    {
                        try { proc.Dispose(); } catch { }
                    }
                }
            }

            // The log is closed outside the process lock; it has its own lock.
            CloseSingBoxLog();
        }

        /// <summary>
        /// Rotates an existing file already at the cap, then appends. The byte counter starts from
        /// the real file length so the cap covers earlier sessions.
        /// </summary>
        private void OpenSingBoxLog()
        {
            lock (_singBoxLogSync)
            {
                _singBoxLogPath = Path.Combine(SettingsManager.AppDataFolder, "sing-box.log");

                if (File.Exists(_singBoxLogPath))
                {
                    long currentSize = new FileInfo(_singBoxLogPath).Length;
                    if (currentSize >= MaxSingBoxLogBytes)
                    {
                        RotateSingBoxLog(reopenWriter: false);
                    }
                }

                _singBoxLogWriter = new StreamWriter(
                    new FileStream(_singBoxLogPath, FileMode.Append, FileAccess.Write, FileShare.Read),
                    new UTF8Encoding(false))
                {
                    AutoFlush = true
                };

                _singBoxLogBytes = new FileInfo(_singBoxLogPath).Length;
            }
        }

        private void WriteSingBoxOutput(string line, bool isErrorStream)
        {
            lock (_singBoxLogSync)
            {
                if (_singBoxLogWriter == null) return;

                try
                {
                    string stream = isErrorStream ? "stderr" : "stdout";
                    string text = string.Format("[{0:yyyy-MM-dd HH:mm:ss}] [{1}] {2}", DateTime.Now, stream, line);
                    _singBoxLogWriter.WriteLine(text);
                    // Counts UTF-8 bytes of the line plus newline. Example: 5,242,800 bytes so far
                    // plus a 100-byte line gives 5,242,900 ≥ 5,242,880, so the log rotates.
                    _singBoxLogBytes += Encoding.UTF8.GetByteCount(text + Environment.NewLine);

                    if (_singBoxLogBytes >= MaxSingBoxLogBytes)
                    {
                        RotateSingBoxLog();
                    }
                }
                catch (Exception ex)
                {
                    // A write failure turns off file logging until the next OpenSingBoxLog.
                    try
                    {
                        _singBoxLogWriter.Dispose();
                    }
                    catch
                    {
                        // ignore
                    }

                    _singBoxLogWriter = null;
                    EmitLog("Ошибка записи sing-box.log: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Callers must hold _singBoxLogSync, and both callers do. OpenSingBoxLog passes false
        /// because it opens its own append writer right after.
        /// </summary>
        private void RotateSingBoxLog(bool reopenWriter = true)
        {
            if (_singBoxLogWriter != null)
            {
                _singBoxLogWriter.Dispose();
                _singBoxLogWriter = null;
            }

            string rotatedPath = _singBoxLogPath + ".1";
            if (File.Exists(rotatedPath))
            {
                File.Delete(rotatedPath);
            }

            if (File.Exists(_singBoxLogPath))
            {
                File.Move(_singBoxLogPath, rotatedPath);
            }

            if (reopenWriter)
            {
                _singBoxLogWriter = new StreamWriter(
                    new FileStream(_singBoxLogPath, FileMode.Create, FileAccess.Write, FileShare.Read),
                    new UTF8Encoding(false))
                {
                    AutoFlush = true
                };
            }

            _singBoxLogBytes = 0L;
        }

        /// <summary>
        /// Appended without any size cap, separate from the rotated core log.
        /// </summary>
        private void WriteCoreError(string line)
        {
            try
            {
                string errPath = Path.Combine(SettingsManager.AppDataFolder, "core-error.log");
                File.AppendAllText(errPath, line + Environment.NewLine, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                EmitLog("Не удалось записать core-error.log: " + ex.Message);
            }
        }

        /// <summary>
        /// Also resets the path and counter, so writes after closing are dropped until the log is
        /// reopened.
        /// </summary>
        private void CloseSingBoxLog()
        {
            lock (_singBoxLogSync)
            {
                if (_singBoxLogWriter == null) return;

                try
                {
                    _singBoxLogWriter.Dispose();
                }
                #pragma warning disable CA1031
                catch
                {
                    // ignore
                }
                #pragma warning restore CA1031
                finally
                {
                    _singBoxLogWriter = null;
                    _singBoxLogPath = null;
                    _singBoxLogBytes = 0L;
                }
            }
        }

        /// <summary>
        /// Sets state, key and detail together, then raises StatusChanged synchronously on the
        /// calling thread, which may be a pool or process reader thread.
        /// </summary>
        private void UpdateStatus(VpnConnectionState state, string statusKey, string detail = null, string logMsg = null)
        {
            CurrentState = state;
            _statusKey = statusKey;
            _statusDetail = detail;

            StatusChanged?.Invoke(this, new VpnStatusChangedEventArgs(state, CurrentStatusText, logMsg));
        }

        /// <summary>
        /// Blank messages are dropped; others get a local-time prefix before LogReceived fires.
        /// </summary>
        private void EmitLog(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            string line = string.Format("[{0:HH:mm:ss}] {1}", DateTime.Now, message);
            LogReceived?.Invoke(this, line);
        }

        /// <summary>
        /// Unsubscribes the static event and stops fully, clearing intent, killing the core and
        /// restoring the proxy.
        /// </summary>
        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            StopInternal(true);
        }

        /// <summary>
        /// Called only with a null handle and no buffer, purely as a change notification.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        /// <summary>
        /// Serialized to the backup by JavaScriptSerializer. The Has* flags separate an absent
        /// value from zero or empty, and ProxyServerKind stores the RegistryValueKind as an int.
        /// </summary>
        private sealed class ProxySettingsSnapshot
        {
            public bool HasProxyEnable { get; set; }

            public int ProxyEnable { get; set; }

            public bool HasProxyServer { get; set; }

            public string ProxyServer { get; set; }

            public int ProxyServerKind { get; set; }
        }
    }
}
