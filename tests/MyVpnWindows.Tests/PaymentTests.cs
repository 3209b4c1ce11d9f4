/*
 * Tests the payment path without a network: PaymentGate, PaymentFlow and TariffCatalog talk to
 * FakeTransport, which records each request and answers from replies queued in call order. The
 * gate tests check that paying needs consent, tariffs and a plan and lets one call through at a
 * time. The flow tests pin the create body, the fall-back to the checkout path on 404, login
 * errors on 401, and how error bodies and bad responses become messages. Tariff parsing is tested
 * on the wrapped and the flat JSON forms, and loading falls back from the client path to the
 * public one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class PaymentTests
    {
        /// <summary>
        /// A minimal invoice reply; amount_usdt is present but not asserted.
        /// </summary>
        private const string InvoiceJson =
            "{\"order_id\":\"ord-7\",\"payment_url\":\"https://pay.example/ord-7\",\"amount_usdt\":\"4.99\"}";

        /// <summary>
        /// xUnit makes a new instance per test, so every test starts with no calls and no queued
        /// replies.
        /// </summary>
        private readonly FakeTransport _transport = new FakeTransport();

        public PaymentTests()
        {
            TestAppData.Isolate();
        }

        // The whole flow as MainWindow runs it: the gate lets one pay through, which creates the invoice.
        [Fact]
        public async Task Pay_CreatesInvoiceThroughGate()
        {
            // All three conditions hold, so CanPay is true and the pay delegate runs.
            var gate = new PaymentGate { ConsentAccepted = true, TariffsAvailable = true, SelectedPlanId = 3 };
            _transport.Reply(200, InvoiceJson);

            CreatePaymentResult result = await gate.PayAsync(
                () => PaymentFlow.CreateAsync(_transport, " jwt ", 42, 3, 30, "card"));

            Assert.Equal("ord-7", result.OrderId);
            Assert.Equal("https://pay.example/ord-7", result.PaymentUrl);
            Call call = Assert.Single(_transport.Calls);
            Assert.Equal(HttpMethod.Post, call.Method);
            Assert.Equal(PaymentFlow.CreatePath, call.Path);
            Assert.Equal("jwt", call.Token);
            Assert.False(call.Retryable);
            Dictionary<string, object> body = call.Json();
            // Keys are sorted so only the set of fields is checked, not their order.
            Assert.Equal(new[] { "duration_days", "payment_method", "plan_id", "provider", "source", "user_id" }, body.Keys.OrderBy(k => k));
            Assert.Equal("card", body["provider"]);
            Assert.Equal("windows", body["source"]);
            // JavaScriptSerializer reads JSON integers back as int, so 42 matches the boxed value.
            Assert.Equal(42, body["user_id"]);
        }

        /// <summary>
        /// Each row breaks one condition: no consent, no tariffs, or plan id 0.
        /// </summary>
        [Theory]
        [InlineData(false, true, 3)]
        [InlineData(true, false, 3)]
        [InlineData(true, true, 0)]
        public async Task Gate_BlocksWithoutConsentTariffsOrPlan(bool consent, bool tariffs, int planId)
        {
            var gate = new PaymentGate { ConsentAccepted = consent, TariffsAvailable = tariffs, SelectedPlanId = planId };
            int calls = 0;

            Assert.False(gate.CanPay);
            // A blocked gate returns null without calling the delegate, which calls staying 0
            // proves.
            Assert.Null(await gate.PayAsync(() => { calls++; return Task.FromResult(new CreatePaymentResult()); }));
            Assert.Equal(0, calls);
        }

        [Fact]
        public async Task Gate_LetsOneCallAtATime()
        {
            var gate = new PaymentGate { ConsentAccepted = true, TariffsAvailable = true, SelectedPlanId = 3 };
            var pending = new TaskCompletionSource<CreatePaymentResult>();
            int calls = 0;
            Func<Task<CreatePaymentResult>> pay = () => { calls++; return pending.Task; };

            // pending stays incomplete until SetResult, so the first pay remains in flight.
            Task<CreatePaymentResult> first = gate.PayAsync(pay);
            Assert.False(gate.CanPay);
            // While it runs, CanPay is false and a second call returns null without invoking pay.
            Assert.Null(await gate.PayAsync(pay));
            Assert.Equal(1, calls);

            var result = new CreatePaymentResult();
            pending.SetResult(result);
            Assert.Same(result, await first);
            // The first call returns the delegate's own result, and the gate opens again.
            Assert.True(gate.CanPay);

            // A pay that throws frees the gate too.
            await Assert.ThrowsAsync<InvalidOperationException>(() => gate.PayAsync(() => throw new InvalidOperationException()));
            Assert.True(gate.CanPay);
        }

        [Fact]
        public async Task Create_404FallsBackToCheckoutWithShortBody()
        {
            // Replies are used in order: 404 for the create path, then 200 for the checkout path.
            _transport.Reply(404, "{\"detail\":\"Not Found\"}");
            _transport.Reply(200, InvoiceJson);

            CreatePaymentResult result = await PaymentFlow.CreateAsync(_transport, "jwt", 42, 3, 90, "crypto");

            Assert.Equal("ord-7", result.OrderId);
            Assert.Equal(new[] { PaymentFlow.CreatePath, PaymentFlow.CheckoutPath }, _transport.Calls.Select(c => c.Path));
            Call checkout = _transport.Calls[1];
            Assert.Equal("jwt", checkout.Token);
            Dictionary<string, object> body = checkout.Json();
            // The checkout body is the short form with plan, days and method only, though the
            // token is still sent.
            Assert.Equal(new[] { "duration_days", "payment_method", "plan_id" }, body.Keys.OrderBy(k => k));
            Assert.Equal(90, body["duration_days"]);
            Assert.Equal("crypto", body["payment_method"]);
        }

        /// <summary>
        /// Rows: 401 on the create path, or 404 then 401 from checkout; both end in
        /// PaymentLoginRequiredException.
        /// </summary>
        [Theory]
        [InlineData(401)]
        [InlineData(404, 401)]
        public async Task Create_401_RequiresLogin(params int[] statuses)
        {
            foreach (int status in statuses)
                _transport.Reply(status, "{}");

            var ex = await Assert.ThrowsAsync<PaymentLoginRequiredException>(
                () => PaymentFlow.CreateAsync(_transport, "jwt", 0, 3, 30, "card"));

            Assert.Equal(LocalizationManager.T("pay_login_required"), ex.Message);
            // One request per queued reply: nothing is sent after the 401.
            Assert.Equal(statuses.Length, _transport.Calls.Count);
            // A user id of 0 is left out of the body.
            Assert.False(_transport.Calls[0].Json().ContainsKey("user_id"));
        }

        /// <summary>
        /// A JSON detail becomes the message as it is; a body that isn't JSON gives err_invoice
        /// formatted with the status, here 502.
        /// </summary>
        [Theory]
        [InlineData("{\"detail\":\"Plan is archived\"}", "Plan is archived")]
        [InlineData("<html>Bad gateway</html>", null)]
        public async Task Create_ServerError_DetailWinsOverTemplate(string body, string expected)
        {
            _transport.Reply(502, body);

            var ex = await Assert.ThrowsAsync<InvalidOperationException>(
                () => PaymentFlow.CreateAsync(_transport, "jwt", 42, 3, 30, "card"));

            Assert.Equal(expected ?? string.Format(LocalizationManager.T("err_invoice"), 502), ex.Message);
            // Only a 404 leads to the checkout path; a 502 ends after one request.
            Assert.Single(_transport.Calls);
        }

        [Fact]
        public async Task Create_WithoutTokenOrPlan_SendsNothing()
        {
            await Assert.ThrowsAsync<PaymentLoginRequiredException>(() => PaymentFlow.CreateAsync(_transport, " ", 42, 3, 30, "card"));
            // For plan 0 a sent request would also throw InvalidOperationException from
            // FakeTransport, so only the empty Calls list proves nothing was sent.
            await Assert.ThrowsAsync<InvalidOperationException>(() => PaymentFlow.CreateAsync(_transport, "jwt", 42, 0, 30, "card"));
            Assert.Empty(_transport.Calls);
        }

        [Fact]
        public void ParseResponse_FallsBackToDirectGatewayUrl()
        {
            // A whitespace payment_url counts as missing, so direct_gateway_url is used; when both
            // are set payment_url wins.
            CreatePaymentResult direct = PaymentFlow.ParseResponse("{\"payment_url\":\" \",\"direct_gateway_url\":\"https://gw.example/1\"}");
            CreatePaymentResult both = PaymentFlow.ParseResponse("{\"payment_url\":\"https://pay.example/1\",\"direct_gateway_url\":\"https://gw.example/1\"}");

            Assert.Equal("https://gw.example/1", direct.PaymentUrl);
            Assert.Equal("https://pay.example/1", both.PaymentUrl);
            // Text that isn't JSON gives err_empty_payment rather than a parse exception.
            var ex = Assert.Throws<InvalidOperationException>(() => PaymentFlow.ParseResponse("not json"));
            Assert.Equal(LocalizationManager.T("err_empty_payment"), ex.Message);
        }

        [Fact]
        public void ParseTariffs_WrappedForm()
        {
            // The plan with id 0 is dropped, and its 365-day price with it; 30 and 90 come from
            // the top-level periods, 180 only from the plans' period_prices.
            const string json = "{\"payment_methods\":[\"card\",\"crypto\"],\"tariffs\":["
                + "{\"id\":1,\"name\":\"Basic\",\"price_usdt\":\"3\",\"period_prices\":{"
                + "\"90\":{\"price_formatted\":\"$8\",\"discount_percent\":5},"
                + "\"30\":{\"price_formatted\":\"$3\",\"discount_percent\":7},"
                + "\"180\":{\"price_formatted\":\"$15\",\"discount_percent\":20}}},"
                + "{\"id\":2,\"name\":\"Pro\",\"period_prices\":{\"180\":{\"price_formatted\":\"$25\",\"discount_percent\":25}}},"
                + "{\"id\":0,\"name\":\"Broken\",\"period_prices\":{\"365\":{\"price_formatted\":\"$1\"}}}],"
                + "\"periods\":[{\"duration_days\":90,\"discount_percent\":10},{\"duration_days\":30}]}";

            ClientTariffsResult r = TariffCatalog.Parse(json);

            Assert.Equal(new[] { 1, 2 }, r.Tariffs.Select(t => t.Id));
            Assert.Equal("3", r.Tariffs[0].BasePriceUsdt);
            // PeriodFormattedPrices is keyed by day count as a number.
            Assert.Equal("$25", r.Tariffs[1].PeriodFormattedPrices[180]);
            Assert.Equal(new[] { "card", "crypto" }, r.PaymentMethods);
            // Sorted by days; the top-level list wins, then the first plan's discount.
            Assert.Equal(new[] { 30, 90, 180 }, r.Periods.Select(p => p.DurationDays));
            // For 30 the top-level entry wins even without a discount, so null and not Basic's 7;
            // for 90 it gives 10 over Basic's 5; 180 is not top-level, so Basic's 20 is taken over
            // Pro's 25.
            Assert.Equal(new int?[] { null, 10, 20 }, r.Periods.Select(p => p.DiscountPercent));
        }

        [Fact]
        public void ParseTariffs_FlatForm()
        {
            // In the flat form each element is a plan with its own duration_days and
            // price_formatted; a period_prices entry overrides it, so plan 6 shows $2.5 for 30
            // days, not $3, and lends period 30 its 15 percent.
            const string json = "[{\"id\":5,\"duration_days\":90,\"price_formatted\":\"$8\"},"
                + "{\"id\":6,\"duration_days\":30,\"price_formatted\":\"$3\",\"period_prices\":{\"30\":{\"price_formatted\":\"$2.5\",\"discount_percent\":15}}}]";

            ClientTariffsResult r = TariffCatalog.Parse(json);

            Assert.Equal(new[] { 5, 6 }, r.Tariffs.Select(t => t.Id));
            Assert.Equal("$8", r.Tariffs[0].PeriodFormattedPrices[90]);
            Assert.Equal("$2.5", r.Tariffs[1].PeriodFormattedPrices[30]);
            Assert.Equal(new[] { 30, 90 }, r.Periods.Select(p => p.DurationDays));
            Assert.Equal(new int?[] { 15, null }, r.Periods.Select(p => p.DiscountPercent));
        }

        [Fact]
        public async Task LoadTariffs_FallsBackToPublicPath()
        {
            // The client path answers 500, so the loader tries the public path, sending no token.
            _transport.Reply(500, "{}");
            _transport.Reply(200, "[{\"id\":5,\"duration_days\":30}]");

            ClientTariffsResult r = await TariffCatalog.LoadAsync(_transport, "jwt");

            Assert.False(r.LoadFailed);
            Assert.Equal(5, Assert.Single(r.Tariffs).Id);
            Assert.Equal(new[] { TariffCatalog.ClientTariffsPath, TariffCatalog.PublicTariffsPath }, _transport.Calls.Select(c => c.Path));
            Assert.Equal(new[] { "jwt", null }, _transport.Calls.Select(c => c.Token));

            // An empty list on both paths ends as LoadFailed.
            _transport.Reply(200, "{\"tariffs\":[]}");
            _transport.Reply(200, "{\"tariffs\":[]}");
            // An empty tariffs list counts as a failure on each path, so both queued replies are
            // used before LoadFailed is set.
            Assert.True((await TariffCatalog.LoadAsync(_transport, "jwt")).LoadFailed);
        }

        /// <summary>
        /// One recorded request; Body keeps the raw JSON and Json parses it when a test needs
        /// fields.
        /// </summary>
        private sealed class Call
        {
            public HttpMethod Method;
            public string Path;
            public string Token;
            public string Body;
            public bool Retryable;

            public Dictionary<string, object> Json()
            {
                return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Body);
            }
        }

        // Records each request and answers from a queue.
        private sealed class FakeTransport : IApiTransport
        {
            public readonly List<Call> Calls = new List<Call>();
            private readonly Queue<ApiHttpResponse> _replies = new Queue<ApiHttpResponse>();

            public void Reply(int status, string body)
            {
                _replies.Enqueue(new ApiHttpResponse { StatusCode = status, Body = body });
            }

            public Task<ApiHttpResponse> SendAsync(HttpMethod method, string path, string token, string jsonBody, bool retryable, CancellationToken ct)
            {
                // Each call is recorded before the reply is taken, so a request with no reply
                // queued still shows in Calls.
                Calls.Add(new Call { Method = method, Path = path, Token = token, Body = jsonBody, Retryable = retryable });
                // With no reply left, SendAsync throws directly instead of returning a faulted
                // task.
                if (_replies.Count == 0)
                    throw new InvalidOperationException("unexpected request " + path);
                return Task.FromResult(_replies.Dequeue());
            }
        }
    }
}
