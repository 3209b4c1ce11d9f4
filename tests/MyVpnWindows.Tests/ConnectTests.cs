/*
 * Tests ConnectFlow without a network: each fetch is a lambda giving a result, an exception or a
 * slow task, and Run wires the flow to fields that hold the current profile and subscription flag
 * and record connects and log lines. The checks cover fresh versus saved config, the stops before
 * connecting, the busy guard and a failing connect. The file also tests ConnectButtonLogic per VPN
 * state, CoreManager's TCP reachability check and its missing-core error, and CoreIntegrity
 * without a reference list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class ConnectTests
    {
        private static readonly VlessConfig SavedVless = new VlessConfig { Address = "saved.example", Port = 443 };
        private static readonly VlessConfig FreshVless = new VlessConfig { Address = "fresh.example", Port = 443 };

        private readonly ConnectFlow _flow = new ConnectFlow();
        private readonly List<VlessConfig> _connected = new List<VlessConfig>();
        private readonly List<string> _log = new List<string>();
        /// <summary>
        /// Starts as the saved profile; applying a fresh config replaces it, so falling back means
        /// connecting with it unchanged.
        /// </summary>
        private VlessConfig _current = SavedVless;
        /// <summary>
        /// True by default, so only rows that set it false stop at SubscriptionExpired.
        /// </summary>
        private bool _subscriptionActive = true;

        // The whole flow as MainWindow runs it: fresh config applied, then connect with it.
        [Fact]
        public async Task Connect_WithFreshConfig_Starts()
        {
            var fresh = new ClientConfigResult { SubscriptionActive = true, Vless = FreshVless };

            ConnectOutcome outcome = await Run(ct => Task.FromResult(fresh));

            Assert.Equal(ConnectOutcome.Started, outcome);
            Assert.Equal(ConfigSource.Fresh, _flow.LastConfigSource);
            // The same instance proves connect used the applied fresh profile.
            Assert.Same(FreshVless, Assert.Single(_connected));
            Assert.False(_flow.IsBusy);
        }

        [Fact]
        public async Task SlowFetch_FallsBackToSavedProfile()
        {
            // A 50 ms limit against a 30 s fetch: the flow gives up on the fetch and connects with
            // the saved profile. The delay takes ct, so it ends early if the flow cancels it.
            _flow.ConfigTimeout = TimeSpan.FromMilliseconds(50);

            ConnectOutcome outcome = await Run(async ct =>
            {
                await Task.Delay(TimeSpan.FromSeconds(30), ct);
                return new ClientConfigResult { Vless = FreshVless };
            });

            Assert.Equal(ConnectOutcome.Started, outcome);
            Assert.Equal(ConfigSource.Cache, _flow.LastConfigSource);
            Assert.Same(SavedVless, Assert.Single(_connected));
            // The timeout is logged exactly once, and the line names TimeoutException.
            Assert.Contains("TimeoutException", Assert.Single(_log));
        }

        /// <summary>
        /// Rows: an unauthorized fetch stops even with a saved profile; an offline fetch with an
        /// inactive subscription gives SubscriptionExpired; an offline fetch with an active
        /// subscription but no profile, or a whitespace address, gives NoConfig.
        /// </summary>
        [Theory]
        [InlineData(true, true, "saved.example", ConnectOutcome.Unauthorized)]
        [InlineData(false, false, "saved.example", ConnectOutcome.SubscriptionExpired)]
        [InlineData(false, true, null, ConnectOutcome.NoConfig)]
        [InlineData(false, true, " ", ConnectOutcome.NoConfig)]
        public async Task StopsBeforeConnect(bool unauthorized, bool active, string address, ConnectOutcome expected)
        {
            _subscriptionActive = active;
            _current = address == null ? null : new VlessConfig { Address = address };

            // Both fetches fail, so nothing is applied and the flow decides from the saved state
            // alone.
            ConnectOutcome outcome = await Run(ct => unauthorized
                ? Task.FromException<ClientConfigResult>(new UnauthorizedAccessException())
                : Task.FromException<ClientConfigResult>(new IOException("offline")));

            Assert.Equal(expected, outcome);
            Assert.Empty(_connected);
            Assert.False(_flow.IsBusy);
        }

        [Fact]
        public async Task SecondCallWhileRunning_IsBusy()
        {
            var release = new TaskCompletionSource<bool>();
            // The connect task completes only on release.SetResult, so the first run stays busy
            // until then.
            Task<ConnectOutcome> first = _flow.RunAsync(
                ct => Task.FromResult<ClientConfigResult>(null), null, () => true, () => SavedVless,
                v => release.Task, null);

            Assert.True(_flow.IsBusy);
            // A second call meanwhile returns Busy at once, without fetching or connecting.
            Assert.Equal(ConnectOutcome.Busy, await Run(ct => Task.FromResult<ClientConfigResult>(null)));
            Assert.Empty(_connected);

            release.SetResult(true);
            Assert.Equal(ConnectOutcome.Started, await first);
            // Once the first run ends the flow accepts a new run; since Run's apply reads
            // cfg.Vless, this Started result also shows apply is skipped when the fetch gives
            // null.
            Assert.Equal(ConnectOutcome.Started, await Run(ct => Task.FromResult<ClientConfigResult>(null)));
        }

        [Fact]
        public async Task FailingConnect_GivesFailedWithLastError()
        {
            var error = new InvalidOperationException("core failed");

            // The connect delegate throws directly instead of returning a faulted task, and the
            // flow still catches it.
            ConnectOutcome outcome = await _flow.RunAsync(
                ct => Task.FromResult<ClientConfigResult>(null), null, () => true, () => SavedVless,
                v => { throw error; }, null);

            Assert.Equal(ConnectOutcome.Failed, outcome);
            // LastError keeps the very exception thrown, not a wrapper.
            Assert.Same(error, _flow.LastError);
            Assert.False(_flow.IsBusy);
        }

        /// <summary>
        /// Columns: state, busy, can start, label key, enabled, disconnect style. Disconnected is
        /// enabled only when not busy and able to start, and Connecting is disabled even then;
        /// ConfiguringRoute stays enabled without disconnect style, while ConnectedTun and
        /// FailoverDirect show an enabled btn_disconnect whatever busy and canStart say.
        /// </summary>
        [Theory]
        [InlineData(VpnConnectionState.Disconnected, false, true, "btn_connect", true, false)]
        [InlineData(VpnConnectionState.Disconnected, true, true, "btn_connect", false, false)]
        [InlineData(VpnConnectionState.Disconnected, false, false, "btn_connect", false, false)]
        [InlineData(VpnConnectionState.Connecting, false, true, "btn_connecting", false, false)]
        [InlineData(VpnConnectionState.ConfiguringRoute, true, false, "btn_route_setup", true, false)]
        [InlineData(VpnConnectionState.ConnectedTun, true, false, "btn_disconnect", true, true)]
        [InlineData(VpnConnectionState.FailoverDirect, false, true, "btn_disconnect", true, true)]
        public void ConnectButton_Compute(VpnConnectionState state, bool busy, bool canStart, string label, bool enabled, bool disconnectStyle)
        {
            ConnectButtonView view = ConnectButtonLogic.Compute(state, busy, canStart);

            Assert.Equal(label, view.LabelKey);
            Assert.Equal(enabled, view.IsEnabled);
            Assert.Equal(disconnectStyle, view.IsDisconnectStyle);
        }

        [Fact]
        public async Task CheckServerReachable_OpenAndClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int openPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                // The listener accepts the TCP connect, so the check is true.
                Assert.True(await CoreManager.CheckServerReachableAsync("127.0.0.1", openPort));
            }
            finally
            {
                listener.Stop();
            }

            // The port was just freed, so nothing listens on it now.
            Assert.False(await CoreManager.CheckServerReachableAsync("127.0.0.1", openPort));
        }

        [Fact]
        public async Task ConnectAsync_WithoutCoreBinary_ThrowsCoreMissing()
        {
            TestAppData.Isolate();
            using (var core = new CoreManager())
            {
                // The path is read first so the error message can be compared exactly.
                string corePath = core.ResolveCoreExecutablePath();

                // No core binary is present at that path, so the connect fails before starting
                // anything.
                var ex = await Assert.ThrowsAsync<FileNotFoundException>(() => core.ConnectAsync(SavedVless, new AppSettings()));

                Assert.Equal(string.Format(LocalizationManager.T("err_core_missing"), corePath), ex.Message);
                // The failure must leave the state at Disconnected.
                Assert.Equal(VpnConnectionState.Disconnected, core.CurrentState);
            }
        }

        [Fact]
        public void VerifyFiles_WithoutReferenceList_ReportsRefMissing()
        {
            TestAppData.Isolate();

            // The temp folder holds no reference list, so the err_core_ref_missing text comes
            // back.
            Assert.Equal(LocalizationManager.T("err_core_ref_missing"), CoreIntegrity.VerifyFiles(Path.GetTempPath(), "wintun.dll"));
        }

        /// <summary>
        /// apply copies the fetched profile into _current, connect records into _connected, and
        /// each log line goes into _log.
        /// </summary>
        private Task<ConnectOutcome> Run(Func<CancellationToken, Task<ClientConfigResult>> fetch)
        {
            return _flow.RunAsync(
                fetch,
                cfg => _current = cfg.Vless,
                () => _subscriptionActive,
                () => _current,
                v => { _connected.Add(v); return Task.CompletedTask; },
                _log.Add);
        }
    }
}
