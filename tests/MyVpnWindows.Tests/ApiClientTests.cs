/*
 * Runs ApiClient and ConnectFlow over real HTTP against an ApiServer on a free loopback port.
 * StubBackend is an xUnit class fixture, so one server serves every test in ApiClientTests, and
 * each test makes its own user with a distinct code or a GUID login. DeadUrl gives a just-freed
 * port where connections are refused, which drives the mirror fall-over tests. The tests cover
 * sign-in by code and by password, the tariffs paths, a paid order turning the subscription on,
 * the update check, and fall-over to mirrors saved in settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using MyVpnWindows.Stubs;
using Xunit;

namespace MyVpnWindows.Tests
{
    /// <summary>The stand-in backend on a free loopback port, one for the test class.</summary>
    public sealed class StubBackend : IDisposable
    {
        /// <summary>
        /// Shared by every test of the class; MarkOrderPaid on it lets a test settle an order
        /// without any payment.
        /// </summary>
        public readonly ApiServer Server;

        public StubBackend()
        {
            Server = new ApiServer("http://127.0.0.1:" + FreePort() + "/", "127.0.0.1:" + FreePort());
            Server.Start();
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port; the listener is stopped at once so only the
            // number is kept.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class ApiClientTests : IClassFixture<StubBackend>
    {
        private readonly ApiServer _server;
        private readonly string _api;

        public ApiClientTests(StubBackend backend)
        {
            // xUnit builds a new instance for every test, so Isolate runs per test while the
            // server stays shared.
            TestAppData.Isolate();
            _server = backend.Server;
            _api = backend.Server.BaseUrl;
        }

        private static string DeadUrl()
        {
            // Each call probes a new port, and nothing listens on it, so requests there fail to
            // connect.
            return "http://127.0.0.1:" + StubBackend.FreePort();
        }

        [Fact]
        public async Task SignInWithCodeGivesTokenAndServerProfile()
        {
            // The code is sent with surrounding spaces and still accepted; a new account has no
            // active subscription, so its warning level is expired.
            ActivateCodeResult res = await ApiClient.ActivateCodeAsync(_api, " 123456 ");
            Assert.False(string.IsNullOrWhiteSpace(res.DeviceToken));
            Assert.True(res.UserId > 0);
            Assert.Equal("127.0.0.1", res.Vless.Address);
            // The only mirror the server reports is its own base URL.
            Assert.Equal(new[] { _api }, res.ApiMirrors);
            Assert.False(res.Subscription.IsActive);
            Assert.Equal("expired", res.Subscription.WarningLevel);

            // The server's detail is shown; a blank code sends nothing (the dead URL would say err_no_mirror).
            var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => ApiClient.ActivateCodeAsync(_api, "12ab56"));
            Assert.Equal("The code must be 6 digits.", refused.Message);
            // Any exception type is accepted here; only the localized message is pinned.
            var blank = await Assert.ThrowsAnyAsync<Exception>(() => ApiClient.ActivateCodeAsync(DeadUrl(), " "));
            Assert.Equal(LocalizationManager.T("err_enter_code"), blank.Message);
        }

        [Fact]
        public async Task RegisterThenLoginWithPassword()
        {
            // A GUID login keeps this user from clashing with logins already registered on the
            // shared server.
            string login = "user-" + Guid.NewGuid().ToString("N");
            ActivateCodeResult registered = await ApiClient.RegisterWithPasswordAsync(_api, login, "secret");
            var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => ApiClient.RegisterWithPasswordAsync(_api, login, "other"));
            Assert.Equal("This login is already taken.", taken.Message);

            var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => ApiClient.LoginWithPasswordAsync(_api, login, "wrong"));
            Assert.Equal("Wrong login or password.", wrong.Message);
            ActivateCodeResult loggedIn = await ApiClient.LoginWithPasswordAsync(_api, login, "secret");
            Assert.Equal(registered.UserId, loggedIn.UserId);
            // Each login issues a new device token for the same user id.
            Assert.NotEqual(registered.DeviceToken, loggedIn.DeviceToken);

            // A whitespace-only password is refused with the err_enter_login message.
            var blank = await Assert.ThrowsAnyAsync<Exception>(() => ApiClient.LoginWithPasswordAsync(_api, login, " "));
            Assert.Equal(LocalizationManager.T("err_enter_login"), blank.Message);
        }

        /// <summary>ConnectFlow as MainWindow runs it, with the device's config from the stand-in.</summary>
        private static async Task<ConnectOutcome> ConnectAsync(string api, string token, List<VlessConfig> connected)
        {
            ClientConfigResult applied = null;
            // Arguments follow RunAsync's order: fetch, apply the fetched result, whether the
            // subscription is active, the profile to use, start the connection, and a log sink
            // left null. applied stays null until a fetch succeeds, so after a failure both checks
            // see no subscription and no profile.
            ConnectOutcome outcome = await new ConnectFlow().RunAsync(
                ct => ApiClient.GetClientConfigAsync(api, token, false, ct),
                result => applied = result,
                () => applied != null && applied.SubscriptionActive,
                () => applied == null ? null : applied.Vless,
                vless =>
                {
                    // The connect is only recorded, so no core process starts.
                    connected.Add(vless);
                    return Task.CompletedTask;
                },
                null);
            return outcome;
        }

        [Fact]
        public async Task PaidOrderActivatesTheSubscriptionAndTheConnect()
        {
            ActivateCodeResult user = await ApiClient.ActivateCodeAsync(_api, "654321");
            var connected = new List<VlessConfig>();
            // Before paying, the fetched config is inactive, so the flow stops at
            // SubscriptionExpired and connects nothing.
            Assert.Equal(ConnectOutcome.SubscriptionExpired, await ConnectAsync(_api, user.DeviceToken, connected));

            ClientTariffsResult tariffs = await ApiClient.GetTariffsAsync(_api, user.DeviceToken);
            TariffPlanOption plan = tariffs.Tariffs[0];
            // Periods come back as 30, 90 and 180, so Periods[1] picks 90 days.
            int days = tariffs.Periods[1].DurationDays;
            CreatePaymentResult payment = await ApiClient.CreatePaymentAsync(_api, user.DeviceToken, user.UserId, plan.Id, days, "USDT");
            // The pay page lies under this server's own base URL.
            Assert.StartsWith(_api + "/pay/", payment.PaymentUrl);
            Assert.Equal("pending", (await ApiClient.GetOrderStatusAsync(_api, user.DeviceToken, payment.OrderId)).Status);

            // Marks the order paid directly on the server; true is expected for the order just
            // created.
            Assert.True(_server.MarkOrderPaid(payment.OrderId));
            OrderStatusResult paid = await ApiClient.GetOrderStatusAsync(_api, user.DeviceToken, payment.OrderId);
            Assert.Equal("paid", paid.Status);
            Assert.True(paid.Subscription.IsActive);
            Assert.Equal(plan.Name, paid.Subscription.PlanTitle);

            ClientConfigResult config = await ApiClient.GetClientConfigAsync(_api, user.DeviceToken, false);
            Assert.True(config.SubscriptionActive);
            // The expiry seen through the order status must match the one in the client config.
            Assert.Equal(paid.SubscriptionExpiresAt, config.SubscriptionExpiresAt);
            Assert.Equal(ConnectOutcome.Started, await ConnectAsync(_api, user.DeviceToken, connected));
            // Single proves the first, expired run added nothing and the second connected the
            // node's profile.
            Assert.Equal("127.0.0.1", connected.Single().Address);
        }

        [Fact]
        public async Task UnknownTokenIsUnauthorizedAndConnectsNothing()
        {
            // An unknown token gives UnauthorizedAccessException, which the flow turns into the
            // Unauthorized outcome.
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ApiClient.GetClientConfigAsync(_api, "unknown", false));
            var connected = new List<VlessConfig>();
            Assert.Equal(ConnectOutcome.Unauthorized, await ConnectAsync(_api, "unknown", connected));
            Assert.Empty(connected);
        }

        [Fact]
        public async Task TariffsComeFromTheClientPathWithTokenAndThePublicOneWithout()
        {
            ActivateCodeResult user = await ApiClient.ActivateCodeAsync(_api, "111111");
            ClientTariffsResult client = await ApiClient.GetTariffsAsync(_api, user.DeviceToken);
            Assert.False(client.LoadFailed);
            Assert.NotNull(client.Subscription);
            Assert.Equal(new[] { 30, 90, 180 }, client.Periods.Select(p => p.DurationDays));
            // Each plan needs a formatted 90-day price; indexing a missing key would throw.
            Assert.All(client.Tariffs, t => Assert.False(string.IsNullOrEmpty(t.PeriodFormattedPrices[90])));

            // An empty token takes the public path, which carries no subscription.
            ClientTariffsResult anonymous = await ApiClient.GetTariffsAsync(_api, string.Empty);
            Assert.Null(anonymous.Subscription);
            Assert.Equal(client.Tariffs.Count, anonymous.Tariffs.Count);
        }

        [Fact]
        public async Task UpdateCheckFindsNoOfferOnTheStandIn()
        {
            // With no update offered the check gives null rather than throwing.
            Assert.Null(await ApiClient.CheckForUpdateOfferAsync(_api, UpdateService.CreateDefault()));
        }

        [Fact]
        public async Task DeadBaseUrlFallsOverToASavedMirror()
        {
            ActivateCodeResult user = await ApiClient.ActivateCodeAsync(_api, "222222");
            // Both the base URL and the first saved mirror are refused ports, so getting this
            // user's config back proves the client moves on through the list to _api.
            SettingsManager.Save(new AppSettings { ApiMirrors = new List<string> { DeadUrl(), _api } });
            ClientConfigResult config = await ApiClient.GetClientConfigAsync(DeadUrl(), user.DeviceToken, false);
            Assert.Equal(user.UserId, config.UserId);
        }

        [Fact]
        public async Task NoMirrorAnsweringGivesNoMirrorError()
        {
            SettingsManager.Save(new AppSettings { ApiMirrors = new List<string> { DeadUrl() } });
            // When every candidate fails, the error is HttpRequestException carrying
            // err_no_mirror, not the socket error.
            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => ApiClient.GetClientConfigAsync(DeadUrl(), "token", false));
            Assert.Equal(LocalizationManager.T("err_no_mirror"), ex.Message);
        }
    }
}
