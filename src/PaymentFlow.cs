/*
 * Creates a payment invoice and guards the pay button. PaymentFlow.CreateAsync validates its
 * inputs and posts the order to the payments endpoint; only on a 404 does it retry with a reduced
 * body on the checkout endpoint. Both successful responses go through ParseResponse. PaymentGate
 * decides whether paying is allowed and lets one PayAsync call run at a time through an
 * interlocked flag.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MyVpnWindows
{
    /// <summary>
    /// Создание счёта: POST /api/v1/payments/create с JWT устройства и
    /// payment_method; если сервер отвечает 404, используется запасной путь
    /// /api/v1/client/checkout. Работает через <see cref="IApiTransport"/>.
    /// </summary>
    public static class PaymentFlow
    {
        public const string CreatePath = "/api/v1/payments/create";
        public const string CheckoutPath = "/api/v1/client/checkout";

        /// <summary>
        /// Fails before any request when planId is not positive (reported with the
        /// tariffs_load_failed text) or when the device token is blank (reported as login
        /// required). The token is trimmed before sending. A 401 from either endpoint raises
        /// PaymentLoginRequiredException. Any other failure from the first endpoint except 404, and
        /// any failure from the checkout endpoint, raises InvalidOperationException with the
        /// server's error detail when one can be extracted.
        /// </summary>
        public static async Task<CreatePaymentResult> CreateAsync(
            IApiTransport transport,
            string deviceToken,
            int userId,
            int planId,
            int durationDays,
            string paymentMethod,
            CancellationToken ct = default(CancellationToken))
        {
            if (transport == null)
                throw new ArgumentNullException("transport");
            if (planId <= 0)
                throw new InvalidOperationException(LocalizationManager.T("tariffs_load_failed"));
            if (string.IsNullOrWhiteSpace(deviceToken))
                throw new PaymentLoginRequiredException(LocalizationManager.T("pay_login_required"));

            string token = deviceToken.Trim();
            var serializer = new JavaScriptSerializer();
            // paymentMethod is sent under both provider and payment_method, and source carries the
            // fixed value windows.
            var body = new System.Collections.Generic.Dictionary<string, object>
            {
                { "plan_id", planId },
                { "duration_days", durationDays },
                { "provider", paymentMethod },
                { "payment_method", paymentMethod },
                { "source", "windows" }
            };
            // user_id is sent only for a positive id, so 0 or a negative value omits the field.
            if (userId > 0)
                body["user_id"] = userId;
            string jsonBody = serializer.Serialize(body);

            ApiHttpResponse resp = await transport.SendAsync(HttpMethod.Post, CreatePath, token, jsonBody, false, ct).ConfigureAwait(false);
            if (resp.IsSuccess)
                return ParseResponse(resp.Body);
            if (resp.StatusCode == 401)
                throw new PaymentLoginRequiredException(LocalizationManager.T("pay_login_required"));
            if (resp.StatusCode != 404)
                throw new InvalidOperationException(ErrorText(resp));

            // 404 — запасной путь checkout: plan_id/duration_days/payment_method.
            var cbody = new System.Collections.Generic.Dictionary<string, object>
            {
                { "plan_id", planId },
                { "duration_days", durationDays },
                { "payment_method", paymentMethod }
            };
            // The fallback body leaves out provider, source and user_id.
            string cjson = serializer.Serialize(cbody);
            ApiHttpResponse cresp = await transport.SendAsync(HttpMethod.Post, CheckoutPath, token, cjson, false, ct).ConfigureAwait(false);
            if (cresp.IsSuccess)
                return ParseResponse(cresp.Body);
            if (cresp.StatusCode == 401)
                throw new PaymentLoginRequiredException(LocalizationManager.T("pay_login_required"));
            throw new InvalidOperationException(ErrorText(cresp));
        }

        /// <summary>
        /// Prefers the detail text the server put in the body; otherwise the localized err_invoice
        /// template is filled with the status code, e.g. 500.
        /// </summary>
        private static string ErrorText(ApiHttpResponse r)
        {
            string detail = ApiClient.TryExtractErrorDetail(r.Body);
            return detail ?? string.Format(LocalizationManager.T("err_invoice"), r.StatusCode);
        }

        /// <summary>
        /// Deserialization errors are swallowed, so invalid JSON and a null result both end in the
        /// err_empty_payment error. PaymentUrl falls back to direct_gateway_url when payment_url is
        /// blank, while DirectGatewayUrl keeps its own value either way. The amounts are read as
        /// strings.
        /// </summary>
        public static CreatePaymentResult ParseResponse(string jsonText)
        {
            var serializer = new JavaScriptSerializer();
            System.Collections.Generic.Dictionary<string, object> outer = null;
            try
            {
                outer = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(jsonText);
            }
            catch
            {
            }
            if (outer == null)
                throw new InvalidOperationException(LocalizationManager.T("err_empty_payment"));
            string url = ApiClient.GetString(outer, "payment_url");
            string direct = ApiClient.GetString(outer, "direct_gateway_url");
            if (string.IsNullOrWhiteSpace(url))
                url = direct;
            return new CreatePaymentResult
            {
                OrderId = ApiClient.GetString(outer, "order_id"),
                PaymentUrl = url,
                DirectGatewayUrl = direct,
                AmountRub = ApiClient.GetString(outer, "amount_rub"),
                AmountUsdt = ApiClient.GetString(outer, "amount_usdt")
            };
        }
    }

    /// <summary>
    /// Состояние кнопки «Перейти к оплате»: пока тарифы не загружены
    /// (SelectedPlanId == 0) или нет согласия, оплата недоступна; флаг
    /// выполнения пропускает ровно один запрос за раз.
    /// </summary>
    public sealed class PaymentGate
    {
        /// <summary>
        /// 0 when idle and 1 while a pay delegate runs; changed only through Interlocked and read
        /// with Volatile.Read.
        /// </summary>
        private int _inFlight;

        public bool ConsentAccepted { get; set; }
        public bool TariffsAvailable { get; set; }
        public int SelectedPlanId { get; set; }

        public bool IsBusy
        {
            get { return Volatile.Read(ref _inFlight) != 0; }
        }

        public bool CanPay
        {
            get { return ConsentAccepted && TariffsAvailable && SelectedPlanId > 0 && !IsBusy; }
        }

        /// <summary>
        /// Выполнить оплату, если CanPay: повторный вход во время выполнения
        /// возвращает null (no-op), не запуская второй pay().
        /// </summary>
        public async Task<CreatePaymentResult> PayAsync(Func<Task<CreatePaymentResult>> pay)
        {
            if (pay == null)
                throw new ArgumentNullException("pay");
            // The same conditions as CanPay apart from IsBusy, which is instead tested and set
            // atomically on the next line, so two concurrent calls cannot both pass.
            if (!ConsentAccepted || !TariffsAvailable || SelectedPlanId <= 0)
                return null;
            if (Interlocked.CompareExchange(ref _inFlight, 1, 0) != 0)
                return null;
            try
            {
                return await pay();
            }
            finally
            {
                // Reset in finally so a throwing pay delegate still frees the gate; its exception
                // then propagates to the caller.
                Interlocked.Exchange(ref _inFlight, 0);
            }
        }
    }

    /// <summary>
    /// Период тарифа: число дней, отданное сервером, и необязательная скидка.
    /// </summary>
    public sealed class TariffPeriodOption
    {
        public int DurationDays { get; set; }
        /// <summary>
        /// null when the server gave no discount_percent for the period; TariffCatalog.Parse
        /// decides which value wins when several sources name the same day count.
        /// </summary>
        public int? DiscountPercent { get; set; }
    }
}
