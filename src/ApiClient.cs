/*
 * Wraps the backend's HTTP API. Each public ApiClient call builds a path, sends it through an
 * HttpApiTransport and reads the JSON body into result objects with the Get* helpers, which return
 * a fallback instead of throwing when a key is missing or has the wrong type. HttpApiTransport
 * sends a request to the given base URL. For a retryable request it moves on through the mirror
 * list from settings until some base answers below 500. Failures surface as exceptions that carry
 * either the server's "detail" text or a localized message with the status code. A 401 from the
 * config endpoint gets its own exception type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace MyVpnWindows
{
    /// <summary>
    /// Вызовы бэкенда (вход, конфиг устройства, тарифы, оплата, обновление) и помощники JSON
    /// над словарями JavaScriptSerializer.
    /// </summary>
    public static class ApiClient
    {
        /// <summary>
        /// Returns an empty string, never null, when the dictionary is null, the key is missing or
        /// its value is null. Other values are converted with the invariant culture, so a number
        /// reads the same under any system locale.
        /// </summary>
        public static string GetString(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null)
                return string.Empty;
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Numbers and numeric strings convert to int. A bool is refused up front because
        /// Convert.ToInt32(true) would give 1. A value that cannot convert or overflows Int32, such
        /// as "abc" or 3000000000, throws inside Convert and yields fallback.
        /// </summary>
        public static int GetInt(Dictionary<string, object> dict, string key, int fallback)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null || value is bool)
                return fallback;
            try
            {
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Accepts a JSON bool, or a string bool.TryParse understands, such as "true" or "False" in
        /// any case. Values such as "1", "yes" or a number give fallback.
        /// </summary>
        public static bool GetBool(Dictionary<string, object> dict, string key, bool fallback)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value == null)
                return fallback;
            if (value is bool b)
                return b;
            bool parsed;
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
        }

        /// <summary>
        /// Never returns null. A string is rejected first because it is itself IEnumerable and
        /// would otherwise be split into characters. Any other enumerable, such as a JSON array, is
        /// read item by item with null and blank items dropped, so ["a", null, " "] gives ["a"].
        /// </summary>
        public static List<string> GetStringList(Dictionary<string, object> dict, string key)
        {
            var result = new List<string>();
            object value;
            if (dict == null || !dict.TryGetValue(key, out value) || value is string || !(value is IEnumerable items))
                return result;
            foreach (object item in items)
            {
                string s = item == null ? null : Convert.ToString(item, CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(s))
                    result.Add(s);
            }
            return result;
        }

        /// <summary>
        /// Returns null both when the key is missing and when its value is not a JSON object.
        /// </summary>
        public static Dictionary<string, object> GetDict(Dictionary<string, object> dict, string key)
        {
            object value;
            if (dict == null || !dict.TryGetValue(key, out value))
                return null;
            return value as Dictionary<string, object>;
        }

        /// <summary>
        /// A null dictionary, for example from a missing "subscription" key, gives null rather than
        /// an inactive subscription. Missing fields inside fall back to false, empty strings and 0.
        /// </summary>
        public static SubscriptionInfo ParseSubscriptionFromDict(Dictionary<string, object> dict)
        {
            if (dict == null)
                return null;
            return new SubscriptionInfo
            {
                IsActive = GetBool(dict, "is_active", false),
                PlanTitle = GetString(dict, "plan_title"),
                ExpiresAt = GetString(dict, "expires_at"),
                DaysRemaining = GetInt(dict, "days_remaining", 0),
                HoursRemaining = GetInt(dict, "hours_remaining", 0),
                WarningLevel = GetString(dict, "warning_level")
            };
        }

        /// <summary>
        /// The "detail" text of an error body, else null.
        /// </summary>
        public static string TryExtractErrorDetail(string body)
        {
            Dictionary<string, object> root = TryParseObject(body);
            object detail;
            // Only a non-blank string counts. A detail that is a list or an object yields null, so
            // callers fall back to their own message.
            if (root != null && root.TryGetValue("detail", out detail) && detail is string text && !string.IsNullOrWhiteSpace(text))
                return text.Trim();
            return null;
        }

        /// <summary>
        /// false once more than maxBytes have arrived.
        /// </summary>
        public static async Task<bool> CopyLimitedAsync(Stream source, Stream destination, long maxBytes)
        {
            // Reads in 81920-byte chunks and checks the running total before each write. The chunk
            // that crosses the limit is never written, but earlier chunks already are. With
            // maxBytes 100000 and two full chunks, the total reaches 163840 and the method returns
            // false after writing only the first 81920 bytes.
            byte[] buffer = new byte[81920];
            long total = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
            {
                total += read;
                if (total > maxBytes)
                    return false;
                await destination.WriteAsync(buffer, 0, read).ConfigureAwait(false);
            }
            return true;
        }

        /// <summary>
        /// Not async, so a blank code throws ArgumentException straight from the call, before any
        /// Task exists. The code is trimmed before sending.
        /// </summary>
        public static Task<ActivateCodeResult> ActivateCodeAsync(string baseUrl, string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException(LocalizationManager.T("err_enter_code"));
            return AuthAsync(baseUrl, "/api/v1/auth/activate", new Dictionary<string, object> { { "code", code.Trim() } }, "err_server");
        }

        /// <summary>
        /// The login is trimmed but the password is sent exactly as typed, so leading or trailing
        /// spaces stay part of it. Blank input throws at call time, as in ActivateCodeAsync.
        /// </summary>
        public static Task<ActivateCodeResult> LoginWithPasswordAsync(string baseUrl, string login, string password)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
                throw new ArgumentException(LocalizationManager.T("err_enter_login"));
            return AuthAsync(baseUrl, "/api/v1/auth/login", new Dictionary<string, object> { { "login", login.Trim() }, { "password", password } }, "err_login");
        }

        /// <summary>
        /// Same checks and body shape as LoginWithPasswordAsync; only the endpoint and the
        /// localized error keys differ.
        /// </summary>
        public static Task<ActivateCodeResult> RegisterWithPasswordAsync(string baseUrl, string login, string password)
        {
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
                throw new ArgumentException(LocalizationManager.T("err_enter_login_reg"));
            return AuthAsync(baseUrl, "/api/v1/auth/register", new Dictionary<string, object> { { "login", login.Trim() }, { "password", password } }, "err_register");
        }

        /// <summary>
        /// Shared by the three sign-in calls. It posts the body as JSON with retry enabled, and
        /// errorKey picks the localized message used when the server sends no "detail".
        /// </summary>
        private static async Task<ActivateCodeResult> AuthAsync(string baseUrl, string path, Dictionary<string, object> body, string errorKey)
        {
            // Sign-in creates no invoice, so it may go on to a mirror.
            ApiHttpResponse resp = await new HttpApiTransport(baseUrl)
                .SendAsync(HttpMethod.Post, path, null, new JavaScriptSerializer().Serialize(body), true, CancellationToken.None)
                .ConfigureAwait(false);
            if (!resp.IsSuccess)
                throw new InvalidOperationException(ErrorText(resp, errorKey));
            // A body that is not a JSON object gives a null root, which GetString turns into an
            // empty token. So a bad body and a missing token both end in err_empty_auth.
            Dictionary<string, object> root = TryParseObject(resp.Body);
            string token = GetString(root, "device_token").Trim();
            if (token.Length == 0)
                throw new InvalidOperationException(LocalizationManager.T("err_empty_auth"));
            // Vless is null when vless_url is absent or rejected by the parser, and ApiMirrors is
            // an empty list rather than null.
            return new ActivateCodeResult
            {
                DeviceToken = token,
                UserId = GetInt(root, "user_id", 0),
                DeviceLimit = GetInt(root, "device_limit", 0),
                SubscriptionExpiresAt = GetString(root, "subscription_expires_at"),
                Subscription = ParseSubscriptionFromDict(GetDict(root, "subscription")),
                ApiMirrors = GetStringList(root, "api_mirrors"),
                Vless = ParseVless(root)
            };
        }

        /// <summary>
        /// 401 means the device was unbound and throws UnauthorizedAccessException.
        /// </summary>
        public static async Task<ClientConfigResult> GetClientConfigAsync(string baseUrl, string token, bool forceRotate, CancellationToken ct = default(CancellationToken))
        {
            // The rotate flag is sent as a lowercase query value.
            string path = "/api/v1/client/config?rotate=" + (forceRotate ? "true" : "false");
            ApiHttpResponse resp = await new HttpApiTransport(baseUrl).SendAsync(HttpMethod.Get, path, token, null, true, ct).ConfigureAwait(false);
            // Checked before IsSuccess so an unbound device surfaces as
            // UnauthorizedAccessException, which callers can tell apart from other failures that
            // become InvalidOperationException.
            if (resp.StatusCode == 401)
                throw new UnauthorizedAccessException(LocalizationManager.T("err_device_unbound"));
            if (!resp.IsSuccess)
                throw new InvalidOperationException(ErrorText(resp, "err_config"));
            Dictionary<string, object> root = TryParseObject(resp.Body);
            // Unlike the order-status call, a config body that does not parse is an error rather
            // than an empty result.
            if (root == null)
                throw new InvalidOperationException(LocalizationManager.T("err_empty_config"));
            return new ClientConfigResult
            {
                SubscriptionActive = GetBool(root, "subscription_active", false),
                UserId = GetInt(root, "user_id", 0),
                DeviceLimit = GetInt(root, "device_limit", 0),
                SubscriptionExpiresAt = GetString(root, "subscription_expires_at"),
                Subscription = ParseSubscriptionFromDict(GetDict(root, "subscription")),
                ApiMirrors = GetStringList(root, "api_mirrors"),
                Vless = ParseVless(root)
            };
        }

        /// <summary>
        /// Loading and parsing tariffs happen in TariffCatalog; this only supplies a transport for
        /// baseUrl.
        /// </summary>
        public static Task<ClientTariffsResult> GetTariffsAsync(string baseUrl, string token)
        {
            return TariffCatalog.LoadAsync(new HttpApiTransport(baseUrl), token);
        }

        /// <summary>
        /// Payment creation is handed to PaymentFlow the same way, and whether that request is
        /// retried is decided there.
        /// </summary>
        public static Task<CreatePaymentResult> CreatePaymentAsync(string baseUrl, string token, int userId, int planId, int durationDays, string paymentMethod)
        {
            return PaymentFlow.CreateAsync(new HttpApiTransport(baseUrl), token, userId, planId, durationDays, paymentMethod);
        }

        public static async Task<OrderStatusResult> GetOrderStatusAsync(string baseUrl, string token, string orderId)
        {
            // A null orderId becomes an empty segment, giving "/api/v1/payments//status".
            // EscapeDataString keeps characters such as '/' or '?' inside the id from changing the
            // path.
            string path = "/api/v1/payments/" + Uri.EscapeDataString(orderId ?? string.Empty) + "/status";
            ApiHttpResponse resp = await new HttpApiTransport(baseUrl).SendAsync(HttpMethod.Get, path, token, null, true, CancellationToken.None).ConfigureAwait(false);
            if (!resp.IsSuccess)
                throw new InvalidOperationException(ErrorText(resp, "err_server"));
            // A body that does not parse does not throw here: Status and SubscriptionExpiresAt
            // come back empty and Subscription is null.
            Dictionary<string, object> root = TryParseObject(resp.Body);
            return new OrderStatusResult
            {
                Status = GetString(root, "status"),
                SubscriptionExpiresAt = GetString(root, "subscription_expires_at"),
                Subscription = ParseSubscriptionFromDict(GetDict(root, "subscription"))
            };
        }

        /// <summary>
        /// The answer and the base URL that gave it go to UpdateService.CheckOffer.
        /// </summary>
        public static async Task<UpdateOffer> CheckForUpdateOfferAsync(string baseUrl, UpdateService updateService)
        {
            var transport = new HttpApiTransport(baseUrl);
            // version_code is formatted with the invariant culture, so the number carries no
            // locale-specific formatting.
            string path = "/api/v1/client/update?platform=windows&version_code=" + updateService.CurrentVersionCode.ToString(CultureInfo.InvariantCulture);
            ApiHttpResponse resp = await transport.SendAsync(HttpMethod.Get, path, null, null, true, CancellationToken.None).ConfigureAwait(false);
            // A non-success status means no offer rather than an exception. The transport itself
            // can still throw when no base URL answers at all.
            if (!resp.IsSuccess)
                return null;
            // AnsweredBaseUrl can be a mirror rather than baseUrl when the retry loop moved past
            // the primary.
            return updateService.CheckOffer(resp.Body, transport.AnsweredBaseUrl);
        }

        private static VlessConfig ParseVless(Dictionary<string, object> root)
        {
            VlessConfig vless;
            // The parser's third output is discarded. Any failure, including an empty vless_url,
            // simply yields null.
            return VlessParser.TryParse(GetString(root, "vless_url"), out vless, out _) ? vless : null;
        }

        private static string ErrorText(ApiHttpResponse resp, string key)
        {
            // The server's "detail" text wins. Otherwise the localized text for key is formatted
            // with the numeric status code as its argument.
            return TryExtractErrorDetail(resp.Body) ?? string.Format(LocalizationManager.T(key), resp.StatusCode);
        }

        private static Dictionary<string, object> TryParseObject(string json)
        {
            try
            {
                // Null is read as an empty string. An empty, malformed or non-object body, such as
                // a JSON array, gives null instead of an exception.
                return new JavaScriptSerializer().DeserializeObject(json ?? string.Empty) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// IApiTransport over HttpClient. A request that may be repeated goes on to the mirrors saved
    /// in settings after a network error or a 5xx; one that may not is sent once.
    /// </summary>
    public sealed class HttpApiTransport : IApiTransport
    {
        /// <summary>
        /// One HttpClient serves every transport instance. Its 15-second Timeout applies to each
        /// attempt separately, so trying three bases that all time out takes about 45 seconds.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// The primary base URL, always tried first.
        /// </summary>
        private readonly string _baseUrl;

        public HttpApiTransport(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        /// <summary>The base URL of the last answer.</summary>
        public string AnsweredBaseUrl { get; private set; }

        /// <summary>
        /// With retryable false, only _baseUrl is used: network errors propagate unchanged and only
        /// HttpClient's timeout becomes TimeoutException. With retryable true, cancellation through
        /// ct still propagates, because both catch filters let it pass.
        /// </summary>
        public async Task<ApiHttpResponse> SendAsync(HttpMethod method, string path, string token, string jsonBody, bool retryable, CancellationToken ct)
        {
            if (!retryable)
            {
                try
                {
                    return await SendOnceAsync(_baseUrl, method, path, token, jsonBody, ct).ConfigureAwait(false);
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                    // HttpClient's timeout: the server may have acted on the request.
                    throw new TimeoutException(LocalizationManager.T("pay_status_unknown"));
                }
            }

            // Candidates are the primary URL followed by the mirrors from settings, loaded again
            // on every call. Blanks are dropped and duplicates are removed ignoring case, so a
            // mirror equal to the primary is not tried twice.
            var bases = new List<string> { _baseUrl };
            bases.AddRange(SettingsManager.Load().ApiMirrors);
            foreach (string baseUrl in bases.Where(b => !string.IsNullOrWhiteSpace(b)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    ApiHttpResponse resp = await SendOnceAsync(baseUrl, method, path, token, jsonBody, ct).ConfigureAwait(false);
                    // A 4xx answer is returned as it is, because another mirror would refuse the
                    // same request. Only a 5xx, a connection error or a timeout moves on to the
                    // next base.
                    if (resp.StatusCode < 500)
                        return resp;
                }
                catch (HttpRequestException)
                {
                }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                {
                }
            }
            // Reached when every base failed or answered 5xx; no 5xx body is handed back.
            throw new HttpRequestException(LocalizationManager.T("err_no_mirror"));
        }

        private async Task<ApiHttpResponse> SendOnceAsync(string baseUrl, HttpMethod method, string path, string token, string jsonBody, CancellationToken ct)
        {
            string root = baseUrl.Trim().TrimEnd('/');
            using (var request = new HttpRequestMessage(method, root + path))
            {
                // A blank token sends no Authorization header, which the unauthenticated calls
                // rely on.
                if (!string.IsNullOrWhiteSpace(token))
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.Trim());
                // Callers that pass a null body, such as GET requests, send no content and no
                // content type.
                if (jsonBody != null)
                    request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await Http.SendAsync(request, ct).ConfigureAwait(false))
                {
                    // The body is read for every status code, so error answers keep their "detail"
                    // text for the caller.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // Set only after a full answer arrives, including a 5xx that the retry loop
                    // then skips. After a failed call it therefore holds the last base that
                    // answered, not necessarily one that succeeded.
                    AnsweredBaseUrl = root;
                    return new ApiHttpResponse { StatusCode = (int)response.StatusCode, Body = body };
                }
            }
        }
    }
}
