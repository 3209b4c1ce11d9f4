/*
 * Runs the client's connect and self-update sequences, along with a few small helpers. ConnectFlow
 * fetches a fresh client config under a timeout and falls back to the saved profile if that fails.
 * It then checks the subscription and passes the VLESS profile to a connect callback.
 * UpdateService builds an UpdateOffer only after its signature verifies, downloads the installer
 * over HTTPS into a per-run file, re-hashes and re-verifies it through a held read handle, checks
 * Authenticode and launches it. UpdatePromptFlow chains check, prompt and install, and
 * HttpUpdateDownloader performs the size-capped download.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Resources;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.XPath;
using Microsoft.Win32;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;
using WinFormsMessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using WinFormsMessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using MediaBrush = System.Windows.Media.Brush;
using MediaBorder = System.Windows.Controls.Border;
using MediaButton = System.Windows.Controls.Button;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaControl = System.Windows.Controls.Control;
using MediaPanel = System.Windows.Controls.Panel;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace MyVpnWindows
{
    /// <summary>
    /// Handles one connect attempt at a time. IsBusy stays set for the whole of RunAsync and is
    /// cleared in finally. LastConfigSource and LastError describe the most recent run, so the
    /// caller can read them after it returns.
    /// </summary>
    public sealed class ConnectFlow
    {
        /// <summary>
        /// Initial value of ConfigTimeout: a client/config request slower than six seconds is
        /// abandoned and the saved profile is used instead.
        /// </summary>
        public static readonly TimeSpan DefaultConfigTimeout = TimeSpan.FromSeconds(6);

        public bool IsBusy { get; private set; }

        /// <summary>
        /// Cache when the fetch failed and the saved profile was used, Fresh after a fetched config
        /// was applied, None otherwise.
        /// </summary>
        public ConfigSource LastConfigSource { get; private set; }

        public Exception LastError { get; private set; }

        /// <summary>
        /// Read by each fetch, so a change applies from the next RunAsync.
        /// </summary>
        public TimeSpan ConfigTimeout { get; set; } = DefaultConfigTimeout;

        /// <summary>
        /// Runs the steps in a fixed order: fetch config, apply it, check subscription, read the
        /// profile, connect. Null callbacks are skipped or treated as empty, except that a null
        /// connect ends in Failed. Any exception outside the config fetch, including one from
        /// applyConfig or connect, ends in Failed with LastError set.
        /// </summary>
        public async Task<ConnectOutcome> RunAsync(
            Func<CancellationToken, Task<ClientConfigResult>> fetchConfig,
            Action<ClientConfigResult> applyConfig,
            Func<bool> isSubscriptionActive,
            Func<VlessConfig> currentVless,
            Func<VlessConfig, Task> connect,
            Action<string> log)
        {
            // A second call while a run is in progress returns Busy without touching LastError or
            // LastConfigSource.
            if (IsBusy)
                return ConnectOutcome.Busy;

            IsBusy = true;
            LastError = null;
            // Reset so a value from an earlier run never carries into this one; it stays None if
            // the fetch returns null without throwing.
            LastConfigSource = ConfigSource.None;
            try
            {
                ClientConfigResult fresh = null;
                try
                {
                    fresh = await FetchWithTimeoutAsync(fetchConfig);
                }
                catch (UnauthorizedAccessException)
                {
                    // An authorization failure stops the attempt outright instead of falling back
                    // to the cached profile; finally still clears IsBusy.
                    return ConnectOutcome.Unauthorized;
                }
                catch (Exception configEx)
                {
                    // Any other fetch failure, including the TimeoutException from
                    // FetchWithTimeoutAsync and a null fetchConfig, is not fatal: the connect
                    // continues with whatever profile currentVless returns.
                    LastConfigSource = ConfigSource.Cache;
                    if (log != null)
                        log("client/config недоступен (" + configEx.GetType().Name + "); подключение по сохранённому профилю.");
                }

                if (fresh != null)
                {
                    if (applyConfig != null)
                        applyConfig(fresh);
                    // Set only after applyConfig returned, so if it throws the run ends as Failed
                    // and the source stays None.
                    LastConfigSource = ConfigSource.Fresh;
                }

                // Checked whether or not the fetch succeeded, so an inactive subscription blocks
                // connecting even from the cached profile.
                if (isSubscriptionActive != null && !isSubscriptionActive())
                    return ConnectOutcome.SubscriptionExpired;

                VlessConfig vless = currentVless == null ? null : currentVless();
                // A profile with a blank Address counts as missing: the result is NoConfig and
                // connect is never called.
                if (vless == null || string.IsNullOrWhiteSpace(vless.Address))
                    return ConnectOutcome.NoConfig;

                await connect(vless);
                // Started only means the connect task finished without throwing.
                return ConnectOutcome.Started;
            }
            catch (Exception ex)
            {
                LastError = ex;
                return ConnectOutcome.Failed;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Races the fetch against a delay of ConfigTimeout on one shared CancellationTokenSource,
        /// so the loser is cancelled: on timeout the fetch is asked to stop, on success the pending
        /// delay is cancelled. Example: with the default 6 s and a fetch taking 8 s, the delay
        /// wins. The token is cancelled and a TimeoutException is thrown whose message shows the
        /// timeout rounded to whole seconds, here 6.
        /// </summary>
        private async Task<ClientConfigResult> FetchWithTimeoutAsync(Func<CancellationToken, Task<ClientConfigResult>> fetchConfig)
        {
            if (fetchConfig == null)
                throw new InvalidOperationException("no config source");

            using (var cts = new CancellationTokenSource())
            {
                Task<ClientConfigResult> fetchTask = fetchConfig(cts.Token);
                Task winner = await Task.WhenAny(fetchTask, Task.Delay(ConfigTimeout, cts.Token));
                if (winner != fetchTask)
                {
                    cts.Cancel();
                    // The abandoned fetch may still fault later; reading t.Exception marks that
                    // exception as observed so it is not reported as an unobserved task exception.
                    fetchTask.ContinueWith(
                        t => { var ignored = t.Exception; },
                        TaskContinuationOptions.OnlyOnFaulted);
                    throw new TimeoutException(string.Format("client/config: нет ответа за {0:0} с", ConfigTimeout.TotalSeconds));
                }

                cts.Cancel();
                // Awaiting the finished task rethrows its own exception, so an
                // UnauthorizedAccessException from the fetch reaches RunAsync's dedicated catch.
                return await fetchTask;
            }
        }
    }

    /// <summary>
    /// Result of ConnectButtonLogic.Compute: a label key plus enabled and disconnect-style flags
    /// for the connect button.
    /// </summary>
    public sealed class ConnectButtonView
    {
        public string LabelKey { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsDisconnectStyle { get; set; }
    }

    public static class ConnectButtonLogic
    {
        /// <summary>
        /// Only the Disconnected state depends on isBusy and canStartConnect; for example,
        /// Disconnected with isBusy true gives a disabled btn_connect. Connecting is always
        /// disabled, and ConfiguringRoute stays clickable without the disconnect style. Every other
        /// state falls to the default and shows an enabled disconnect button.
        /// </summary>
        public static ConnectButtonView Compute(VpnConnectionState state, bool isBusy, bool canStartConnect)
        {
            switch (state)
            {
                case VpnConnectionState.Disconnected:
                    return new ConnectButtonView { LabelKey = "btn_connect", IsEnabled = !isBusy && canStartConnect };
                case VpnConnectionState.Connecting:
                    return new ConnectButtonView { LabelKey = "btn_connecting", IsEnabled = false };
                case VpnConnectionState.ConfiguringRoute:
                    return new ConnectButtonView { LabelKey = "btn_route_setup", IsEnabled = true };
                default:
                    return new ConnectButtonView { LabelKey = "btn_disconnect", IsEnabled = true, IsDisconnectStyle = true };
            }
        }
    }

    public static class TimeLeftFormatter
    {
        public const int MaxDaysWithHours = 3;

        /// <summary>
        /// Inclusive cutoff: 3 days left returns true, 4 returns false, and zero or negative counts
        /// also return true.
        /// </summary>
        public static bool ShowHours(int daysRemaining)
        {
            return daysRemaining <= MaxDaysWithHours;
        }
    }

    /// <summary>
    /// Appends timestamped lines to client.log in the app data folder. Sync serializes writers
    /// inside this process, and every I/O error is swallowed so logging never throws into the
    /// caller.
    /// </summary>
    public static class AppLog
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// 256 KiB, or 262,144 bytes. The size check runs before the append, so the file can exceed
        /// this by one message until the next write deletes it.
        /// </summary>
        private const long MaxBytes = 256L * 1024L;

        public static string FilePath
        {
            get { return Path.Combine(SettingsManager.AppDataFolder, "client.log"); }
        }

        public static void Write(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
                return;
            try
            {
                lock (Sync)
                {
                    string path = FilePath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    var fi = new FileInfo(path);
                    // Rotation is a plain delete: once the file is over the limit, all earlier
                    // lines are dropped and the log restarts with this message.
                    if (fi.Exists && fi.Length > MaxBytes)
                        File.Delete(path);
                    // Each entry is one line prefixed with the local time in yyyy-MM-dd HH:mm:ss
                    // form, written as UTF-8.
                    File.AppendAllText(path, string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, message, Environment.NewLine), Encoding.UTF8);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// When built by CheckOffer, Sha256 is lower-cased, DownloadUrls has at least one entry, and
    /// BaseUrl is the server address that relative URLs are joined to.
    /// </summary>
    public sealed class UpdateOffer
    {
        public string Platform { get; set; } = "windows";
        public string VersionName { get; set; } = string.Empty;
        public int VersionCode { get; set; }
        public string Sha256 { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
        public List<string> DownloadUrls { get; set; } = new List<string>();
        public string BaseUrl { get; set; } = string.Empty;
    }

    /// <summary>
    /// All external effects go through settable delegates and Downloader; CreateDefault supplies
    /// the real implementations and other callers can substitute their own. CheckOffer builds the
    /// offer that DownloadVerifyAndLaunchAsync consumes.
    /// </summary>
    public sealed class UpdateService
    {
        /// <summary>
        /// 300 MiB, or 314,572,800 bytes. It is passed to the downloader as the cap both for the
        /// advertised Content-Length and for the bytes actually copied.
        /// </summary>
        public const long MaxInstallerBytes = 300L * 1024L * 1024L;

        public Func<bool> IsPublicKeyConfigured { get; set; }
        public Func<string, int, string, string, bool> VerifySignature { get; set; }
        public Func<string, AuthenticodeResult> VerifyAuthenticode { get; set; }
        public bool RequireAuthenticode { get; set; }
        public IUpdateDownloader Downloader { get; set; }
        public Action<string> LaunchInstaller { get; set; }
        public string UpdatesDir { get; set; }
        public int CurrentVersionCode { get; set; }

        public static string DefaultUpdatesDir
        {
            get { return Path.Combine(SettingsManager.AppDataFolder, "updates"); }
        }

        /// <summary>
        /// Authenticode is checked but not required: Invalid rejects the installer, while Unsigned
        /// is accepted because RequireAuthenticode is false. The out value from
        /// AuthenticodeVerifier.Verify is discarded. The installer is started through the shell
        /// with /SILENT plus the close- and restart-applications switches.
        /// </summary>
        public static UpdateService CreateDefault()
        {
            return new UpdateService
            {
                IsPublicKeyConfigured = () => ReleaseVerifier.IsPublicKeyConfigured,
                VerifySignature = ReleaseVerifier.VerifySignature,
                VerifyAuthenticode = (path) => { int _; return AuthenticodeVerifier.Verify(path, out _); },
                RequireAuthenticode = false,
                Downloader = new HttpUpdateDownloader(),
                LaunchInstaller = (path) =>
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = path,
                        Arguments = "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS",
                        UseShellExecute = true
                    });
                },
                UpdatesDir = DefaultUpdatesDir,
                CurrentVersionCode = AppVersion.VersionCode
            };
        }

        public const string InstallerFilePattern = "GaltetraSetup_*.exe";

        /// <summary>
        /// Removes earlier downloads, which all match InstallerFilePattern. A file that cannot be
        /// deleted is skipped, and any other error, including a missing folder, is swallowed.
        /// </summary>
        public static void CleanupOldInstallers(string updatesDir)
        {
            try
            {
                if (string.IsNullOrEmpty(updatesDir) || !Directory.Exists(updatesDir))
                    return;
                foreach (string f in Directory.GetFiles(updatesDir, InstallerFilePattern))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null at the first failed check, in this order: no public key, unparsable JSON,
        /// update_available false, version_code not above CurrentVersionCode, empty signature or
        /// checksum, signature mismatch, no download URL. Example: with CurrentVersionCode 41,
        /// version_code 41 is dropped and 42 goes on to the signature check.
        /// </summary>
        public UpdateOffer CheckOffer(string responseText, string usedBaseUrl)
        {
            if (IsPublicKeyConfigured == null || !IsPublicKeyConfigured())
                return null;

            Dictionary<string, object> root;
            try
            {
                root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(responseText ?? string.Empty);
            }
            catch
            {
                return null;
            }
            if (root == null)
                return null;
            if (!ApiClient.GetBool(root, "update_available", false))
                return null;
            string platform = ApiClient.GetString(root, "platform");
            // A missing platform defaults to windows, and that value is what the signature is
            // verified against and stored in the offer.
            if (string.IsNullOrWhiteSpace(platform))
                platform = "windows";
            int vc = ApiClient.GetInt(root, "version_code", 0);
            // The normalized checksum is the value passed to VerifySignature and later compared
            // with the downloaded file's hash.
            string sha = ApiClient.GetString(root, "sha256_checksum").Trim().ToLowerInvariant();
            string sig = ApiClient.GetString(root, "signature").Trim();
            if (vc <= CurrentVersionCode || string.IsNullOrEmpty(sig) || string.IsNullOrEmpty(sha))
                return null;
            if (VerifySignature == null || !VerifySignature(platform, vc, sha, sig))
                return null;

            List<string> urls = ApiClient.GetStringList(root, "download_urls");
            string single = ApiClient.GetString(root, "download_url");
            // A single download_url goes to the front unless the list already has it verbatim.
            // Example: urls a, b with download_url c become c, a, b, while download_url a leaves
            // the list unchanged.
            if (!string.IsNullOrWhiteSpace(single) && !urls.Contains(single))
                urls.Insert(0, single);
            if (urls.Count == 0)
                return null;

            return new UpdateOffer
            {
                Platform = platform,
                VersionName = ApiClient.GetString(root, "version_name"),
                VersionCode = vc,
                Sha256 = sha,
                Signature = sig,
                DownloadUrls = urls,
                BaseUrl = usedBaseUrl ?? string.Empty
            };
        }

        /// <summary>
        /// Tries each offered URL in order until one yields a file whose SHA-256 equals the offer's
        /// checksum and whose signature verifies against the recomputed hash. A failed URL deletes
        /// the partial file and the next one is tried. The verified file stays open through
        /// lockedInstaller until after launch. Returns VerificationFailed if no URL passes,
        /// AuthenticodeRejected when Authenticode fails, and Launched otherwise; cancellation is
        /// rethrown after cleanup.
        /// </summary>
        public async Task<UpdateInstallResult> DownloadVerifyAndLaunchAsync(UpdateOffer offer, CancellationToken ct = default(CancellationToken))
        {
            if (offer == null)
                throw new ArgumentNullException("offer");
            Directory.CreateDirectory(UpdatesDir);
            CleanupOldInstallers(UpdatesDir);
            // A fresh GUID name means a leftover file that cleanup could not delete never collides
            // with this download, and the name still matches InstallerFilePattern so a later call
            // removes it.
            string installerPath = Path.Combine(UpdatesDir, "GaltetraSetup_" + Guid.NewGuid().ToString("N") + ".exe");

            FileStream lockedInstaller = null;
            try
            {
                foreach (string rawUrl in offer.DownloadUrls)
                {
                    if (string.IsNullOrWhiteSpace(rawUrl))
                        continue;
                    string url = rawUrl.Trim();
                    // A path starting with a slash is appended to the base URL the offer came
                    // from, e.g. BaseUrl followed by /files/setup.exe.
                    if (url.StartsWith("/"))
                        url = offer.BaseUrl + url;
                    // Only HTTPS is accepted, and it is checked after joining, so a relative path
                    // under a non-HTTPS BaseUrl is skipped too.
                    if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        bool ok = await Downloader.DownloadAsync(url, installerPath, MaxInstallerBytes, ct).ConfigureAwait(false);
                        if (!ok)
                        {
                            TryDelete(installerPath);
                            continue;
                        }
                        // Opened with FileShare.Read, so other processes can read the file but not
                        // write or delete it while the handle is held. The hash below is computed
                        // through this same handle.
                        lockedInstaller = new FileStream(installerPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        string hash = ComputeStreamSha256(lockedInstaller);
                        // Both checks use the recomputed hash: it must equal the offer's checksum,
                        // and VerifySignature is run again over it together with the offer's
                        // platform and version code.
                        if (!string.Equals(hash, offer.Sha256, StringComparison.OrdinalIgnoreCase)
                            || !VerifySignature(offer.Platform, offer.VersionCode, hash, offer.Signature))
                        {
                            lockedInstaller.Dispose();
                            lockedInstaller = null;
                            TryDelete(installerPath);
                            continue;
                        }
                        // Leaves the loop with lockedInstaller still open; the non-null handle is
                        // the success signal checked after the loop.
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        if (lockedInstaller != null)
                        {
                            try
                            {
                                lockedInstaller.Dispose();
                            }
                            catch
                            {
                            }
                            lockedInstaller = null;
                        }
                        TryDelete(installerPath);
                        throw;
                    }
                    catch
                    {
                        if (lockedInstaller != null)
                        {
                            try
                            {
                                lockedInstaller.Dispose();
                            }
                            catch
                            {
                            }
                            lockedInstaller = null;
                        }
                        TryDelete(installerPath);
                    }
                }

                // No URL produced a verified file; this also covers an empty list or one holding
                // only blank or non-HTTPS entries.
                if (lockedInstaller == null)
                {
                    TryDelete(installerPath);
                    return UpdateInstallResult.VerificationFailed;
                }

                // Checked on the file while the read handle is still held.
                AuthenticodeResult authenticode = VerifyAuthenticode(installerPath);
                if (authenticode == AuthenticodeResult.Invalid
                    || (authenticode == AuthenticodeResult.Unsigned && RequireAuthenticode))
                {
                    lockedInstaller.Dispose();
                    lockedInstaller = null;
                    TryDelete(installerPath);
                    return UpdateInstallResult.AuthenticodeRejected;
                }

                // Хэндл проверенного инсталлятора освобождается только после запуска (в finally).
                LaunchInstaller(installerPath);
                return UpdateInstallResult.Launched;
            }
            finally
            {
                // Also runs when LaunchInstaller throws: the handle is released, the exception
                // reaches the caller, and the file is left for the next cleanup.
                if (lockedInstaller != null)
                    lockedInstaller.Dispose();
            }
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Rewinds first, so the stream must be seekable and the hash always covers the whole
        /// stream, whatever its earlier position; the stream is left open.
        /// </summary>
        public static string ComputeStreamSha256(Stream stream)
        {
            stream.Position = 0;
            using (var sha = SHA256.Create())
                return ReleaseVerifier.ToHex(sha.ComputeHash(stream));
        }
    }

    public static class UpdatePromptFlow
    {
        /// <summary>
        /// Each step runs only if the previous one allows it: no offer gives NoUpdate, a declined
        /// prompt gives Postponed, and any install result other than Launched gives UpdateFailed.
        /// Exceptions from the delegates are not caught here and reach the caller.
        /// </summary>
        public static async Task<UpdatePromptOutcome> RunAsync(
            Func<Task<UpdateOffer>> checkOffer,
            Func<UpdateOffer, Task<bool>> askUserToUpdate,
            Func<UpdateOffer, Task<UpdateInstallResult>> install)
        {
            UpdateOffer offer = await checkOffer();
            if (offer == null)
                return UpdatePromptOutcome.NoUpdate;

            bool userConfirmed = await askUserToUpdate(offer);
            if (!userConfirmed)
                return UpdatePromptOutcome.Postponed;

            UpdateInstallResult result = await install(offer);
            return result == UpdateInstallResult.Launched
                ? UpdatePromptOutcome.Installing
                : UpdatePromptOutcome.UpdateFailed;
        }
    }

    public sealed class HttpUpdateDownloader : IUpdateDownloader
    {
        /// <summary>
        /// Returns false for a non-success status, or for an advertised Content-Length above
        /// maxBytes, before any of the body is read. Without a Content-Length the limit is enforced
        /// while copying, and going over it throws InvalidDataException instead of returning false.
        /// ResponseHeadersRead lets the body stream to disk instead of being buffered in memory.
        /// </summary>
        public async Task<bool> DownloadAsync(string url, string destinationPath, long maxBytes, CancellationToken ct)
        {
            // A new HttpClient per call, with a five-minute overall timeout for the whole
            // download.
            using (var downloadClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) })
            using (var fileResp = await downloadClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                if (!fileResp.IsSuccessStatusCode)
                    return false;
                long? cl = fileResp.Content.Headers.ContentLength;
                if (cl.HasValue && cl.Value > maxBytes)
                    return false;
                // FileMode.Create overwrites any existing file at the destination, and
                // FileShare.None keeps the partial file exclusive until the stream closes.
                using (Stream netStream = await fileResp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var fs = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    bool copied = await ApiClient.CopyLimitedAsync(netStream, fs, maxBytes).ConfigureAwait(false);
                    if (!copied)
                        throw new InvalidDataException("installer too large");
                }
            }
            return true;
        }
    }
}
