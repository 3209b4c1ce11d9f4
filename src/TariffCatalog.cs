/*
 * Loads the tariff catalogue and turns its JSON into a ClientTariffsResult. LoadAsync tries the
 * client endpoint when a device token is present, then the public endpoint, and marks LoadFailed
 * if neither yields a non-empty plan list. Parse accepts either a wrapping object with tariffs,
 * periods, subscription and payment methods, or a bare list of plans. ParsePlan reads one plan and
 * records each period length it sees in a shared discount map, which becomes Periods, sorted by
 * day count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MyVpnWindows
{
    /// <summary>
    /// Каталог тарифов: GET /api/v1/client/tariffs (с JWT устройства), при
    /// неудаче — GET /api/v1/public/tariffs. Дни и цены приходят с сервера.
    /// </summary>
    public static class TariffCatalog
    {
        public const string ClientTariffsPath = "/api/v1/client/tariffs";
        public const string PublicTariffsPath = "/api/v1/public/tariffs";

        /// <summary>
        /// A blank or missing token skips the client endpoint entirely. A failure there, including
        /// a response with zero tariffs, falls through to the public endpoint, so a valid token
        /// with an empty client list returns the public list. LoadFailed is set only when both
        /// paths give nothing.
        /// </summary>
        public static async Task<ClientTariffsResult> LoadAsync(
            IApiTransport transport, string deviceToken, CancellationToken ct = default(CancellationToken))
        {
            if (transport == null)
                throw new ArgumentNullException("transport");

            string token = string.IsNullOrWhiteSpace(deviceToken) ? null : deviceToken.Trim();
            if (token != null)
            {
                ClientTariffsResult r = await TryLoadAsync(transport, ClientTariffsPath, token, ct).ConfigureAwait(false);
                if (r != null)
                    return r;
            }
            ClientTariffsResult pub = await TryLoadAsync(transport, PublicTariffsPath, null, ct).ConfigureAwait(false);
            if (pub != null)
                return pub;
            return new ClientTariffsResult { LoadFailed = true };
        }

        private static async Task<ClientTariffsResult> TryLoadAsync(
            IApiTransport transport, string path, string token, CancellationToken ct)
        {
            try
            {
                ApiHttpResponse r = await transport.SendAsync(HttpMethod.Get, path, token, null, true, ct).ConfigureAwait(false);
                if (!r.IsSuccess)
                    return null;
                ClientTariffsResult parsed = Parse(r.Body);
                // A parsed response with no plans counts as a failure, so the next source is
                // tried.
                return parsed.Tariffs.Count > 0 ? parsed : null;
            }
            catch (Exception)
            {
                // Оба пути — best-effort: любая ошибка (сеть, JSON, 401/5xx)
                // уходит в следующий путь / LoadFailed, потребитель даёт фолбэк.
                return null;
            }
        }

        /// <summary>
        /// Bad JSON never throws here: unparsable input yields an empty result. In the object form,
        /// tariffs are parsed before periods, so a periods entry overwrites any discount a plan's
        /// period_prices recorded for the same day count, even with null when the entry lacks
        /// discount_percent. Example: period_prices 30 with discount 5, followed by a periods entry
        /// of 30 days with discount 10, gives 30 days at 10.
        /// </summary>
        public static ClientTariffsResult Parse(string json)
        {
            var result = new ClientTariffsResult();
            object root;
            try
            {
                root = new JavaScriptSerializer().DeserializeObject(json ?? string.Empty);
            }
            catch
            {
                return result;
            }

            // Keyed by day count; SortedDictionary makes Periods come out in ascending order, e.g.
            // 90, 30 and 365 become 30, 90, 365.
            var periodDiscounts = new SortedDictionary<int, int?>();
            var rootDict = root as Dictionary<string, object>;
            if (rootDict != null)
            {
                result.Subscription = ApiClient.ParseSubscriptionFromDict(ApiClient.GetDict(rootDict, "subscription"));
                result.PaymentMethods = ApiClient.GetStringList(rootDict, "payment_methods");

                object tariffsObj;
                if (rootDict.TryGetValue("tariffs", out tariffsObj) && tariffsObj is System.Collections.IEnumerable tEnum)
                {
                    foreach (object o in tEnum)
                    {
                        TariffPlanOption plan = ParsePlan(o as Dictionary<string, object>, periodDiscounts);
                        if (plan != null)
                            result.Tariffs.Add(plan);
                    }
                }
                object periodsObj;
                if (rootDict.TryGetValue("periods", out periodsObj) && periodsObj is System.Collections.IEnumerable pEnum)
                {
                    foreach (object o in pEnum)
                    {
                        var pDict = o as Dictionary<string, object>;
                        if (pDict == null)
                            continue;
                        int days = ApiClient.GetInt(pDict, "duration_days", 0);
                        // Entries whose duration_days reads as 0 or less are ignored.
                        if (days > 0)
                            periodDiscounts[days] = pDict.ContainsKey("discount_percent")
                                ? new int?(ApiClient.GetInt(pDict, "discount_percent", 0))
                                : null;
                    }
                }
            }
            else
            {
                // Форма без обёртки (фолбэк для старых/тестовых ответов): корневой список.
                var list = root as System.Collections.IEnumerable;
                // A string is also IEnumerable, so it is excluded explicitly; otherwise a JSON
                // string root would be walked character by character.
                if (list != null && !(root is string))
                {
                    foreach (object o in list)
                    {
                        var dict = o as Dictionary<string, object>;
                        if (dict == null)
                            continue;
                        TariffPlanOption plan = ParsePlan(dict, periodDiscounts);
                        if (plan == null)
                            continue;
                        // In this form each plan stands for one period. Its own price_formatted
                        // becomes that period's price unless period_prices already set one, and
                        // the period is registered with no discount if it is not yet known.
                        int days = ApiClient.GetInt(dict, "duration_days", 0);
                        if (days > 0)
                        {
                            if (!plan.PeriodFormattedPrices.ContainsKey(days))
                                plan.PeriodFormattedPrices[days] = plan.PriceFormatted;
                            if (!periodDiscounts.ContainsKey(days))
                                periodDiscounts[days] = null;
                        }
                        result.Tariffs.Add(plan);
                    }
                }
            }

            result.Periods = periodDiscounts
                .Select(kv => new TariffPeriodOption { DurationDays = kv.Key, DiscountPercent = kv.Value })
                .ToList();
            return result;
        }

        /// <summary>
        /// Returns null for a non-object entry or a plan without a positive id, so such entries are
        /// dropped. Keys of period_prices are day counts as text, such as 30; non-numeric or
        /// non-positive keys and non-object values are skipped. Existing keys are not overwritten,
        /// so among plans the first one to mention a day count sets its discount.
        /// </summary>
        private static TariffPlanOption ParsePlan(Dictionary<string, object> t, SortedDictionary<int, int?> periodDiscounts)
        {
            if (t == null)
                return null;
            int id = ApiClient.GetInt(t, "id", 0);
            if (id <= 0)
                return null;
            var plan = new TariffPlanOption
            {
                Id = id,
                Code = ApiClient.GetString(t, "code"),
                Name = ApiClient.GetString(t, "name"),
                DeviceLimit = ApiClient.GetInt(t, "device_limit", 0),
                IsDedicatedIp = ApiClient.GetBool(t, "is_dedicated_ip", false),
                BasePriceUsdt = ApiClient.GetString(t, "base_price_usdt"),
                PriceFormatted = ApiClient.GetString(t, "price_formatted")
            };
            // base_price_usdt takes priority; price_usdt is read only when it is blank.
            if (string.IsNullOrWhiteSpace(plan.BasePriceUsdt))
                plan.BasePriceUsdt = ApiClient.GetString(t, "price_usdt");

            Dictionary<string, object> periodPrices = ApiClient.GetDict(t, "period_prices");
            if (periodPrices != null)
            {
                foreach (KeyValuePair<string, object> kv in periodPrices)
                {
                    int days;
                    if (!int.TryParse(kv.Key, out days) || days <= 0)
                        continue;
                    var pp = kv.Value as Dictionary<string, object>;
                    if (pp == null)
                        continue;
                    plan.PeriodFormattedPrices[days] = ApiClient.GetString(pp, "price_formatted");
                    if (!periodDiscounts.ContainsKey(days))
                        periodDiscounts[days] = pp.ContainsKey("discount_percent")
                            ? new int?(ApiClient.GetInt(pp, "discount_percent", 0))
                            : null;
                }
            }
            return plan;
        }
    }
}
