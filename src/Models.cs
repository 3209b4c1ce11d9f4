/*
 * Declares the data shapes the client passes around: its version, language choices, outcome enums
 * for loading config, connecting, installing updates and prompting for them, the downloader and
 * API transport interfaces, and the classes that hold decoded API answers for config, code
 * activation, order status, payment creation and tariffs. Apart from ApiHttpResponse.IsSuccess,
 * these types hold data only and check nothing. Any property can therefore be null or zero unless
 * the code that fills it sets it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace MyVpnWindows
{
    public static class AppVersion
    {
        public const string VersionName = "1.1.6";
        /// <summary>
        /// The whole-number form of VersionName, here 116 for 1.1.6; change the two constants
        /// together.
        /// </summary>
        public const int VersionCode = 116;
    }

    public sealed class LanguageOption
    {
        public string Code { get; set; }
        public string NativeName { get; set; }
        public string Flag { get; set; }
        public bool IsRtl { get; set; }
    }

    /// <summary>
    /// None is the first member, so it is also the default value of a ConfigSource field that was
    /// never set.
    /// </summary>
    public enum ConfigSource
    {
        None,
        Cache,
        Fresh
    }

    public enum ConnectOutcome
    {
        Busy,
        Unauthorized,
        SubscriptionExpired,
        NoConfig,
        Started,
        Failed
    }

    public enum VpnConnectionState
    {
        Disconnected,
        Connecting,
        ConfiguringRoute,
        ConnectedTun,
        ConnectedProxy,
        FailoverDirect
    }

    public enum UpdateInstallResult
    {
        Launched,
        VerificationFailed,
        AuthenticodeRejected
    }

    public enum UpdatePromptOutcome
    {
        NoUpdate,
        Postponed,
        Installing,
        UpdateFailed
    }

    public interface IUpdateDownloader
    {
        Task<bool> DownloadAsync(string url, string destinationPath, long maxBytes, CancellationToken ct);
    }

    /// <summary>
    /// Sends one API request; retryable says whether it may be repeated on a mirror.
    /// </summary>
    public interface IApiTransport
    {
        Task<ApiHttpResponse> SendAsync(HttpMethod method, string path, string token, string jsonBody, bool retryable, CancellationToken ct);
    }

    public sealed class ApiHttpResponse
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }

        /// <summary>
        /// True for any 2xx code, so 200 and 204 both count while 304 or 401 do not; Body is not
        /// looked at.
        /// </summary>
        public bool IsSuccess
        {
            get { return StatusCode >= 200 && StatusCode < 300; }
        }
    }

    /// <summary>
    /// Оплата требует входа на устройстве.
    /// </summary>
    public sealed class PaymentLoginRequiredException : Exception
    {
        public PaymentLoginRequiredException(string message) : base(message)
        {
        }
    }

    public sealed class SubscriptionInfo
    {
        public bool IsActive { get; set; }
        public string PlanTitle { get; set; }
        public string ExpiresAt { get; set; }
        public int DaysRemaining { get; set; }
        public int HoursRemaining { get; set; }
        /// <summary>none, 7d, 3d, 1d or expired.</summary>
        public string WarningLevel { get; set; }
    }

    public sealed class ClientConfigResult
    {
        public bool SubscriptionActive { get; set; }
        public int UserId { get; set; }
        public int DeviceLimit { get; set; }
        public string SubscriptionExpiresAt { get; set; }
        public SubscriptionInfo Subscription { get; set; }
        /// <summary>
        /// Unlike the lists in ClientTariffsResult, this one has no initialiser and may be null.
        /// </summary>
        public List<string> ApiMirrors { get; set; }
        public VlessConfig Vless { get; set; }
    }

    /// <summary>
    /// Carries the same account fields as ClientConfigResult, plus DeviceToken and minus the
    /// SubscriptionActive flag.
    /// </summary>
    public sealed class ActivateCodeResult
    {
        public string DeviceToken { get; set; }
        public int UserId { get; set; }
        public int DeviceLimit { get; set; }
        public string SubscriptionExpiresAt { get; set; }
        public SubscriptionInfo Subscription { get; set; }
        public List<string> ApiMirrors { get; set; }
        public VlessConfig Vless { get; set; }
    }

    public sealed class OrderStatusResult
    {
        public string Status { get; set; }
        public string SubscriptionExpiresAt { get; set; }
        public SubscriptionInfo Subscription { get; set; }
    }

    public sealed class CreatePaymentResult
    {
        public string OrderId { get; set; }
        public string PaymentUrl { get; set; }
        public string DirectGatewayUrl { get; set; }
        /// <summary>
        /// Both amounts stay text, so they are shown as received, with no parsing, rounding or
        /// culture formatting.
        /// </summary>
        public string AmountRub { get; set; }
        public string AmountUsdt { get; set; }
    }

    public sealed class ClientTariffsResult
    {
        /// <summary>
        /// The lists start empty rather than null, so a result that only has LoadFailed set can
        /// still be enumerated without null checks.
        /// </summary>
        public List<TariffPlanOption> Tariffs { get; set; } = new List<TariffPlanOption>();
        public List<TariffPeriodOption> Periods { get; set; } = new List<TariffPeriodOption>();
        public SubscriptionInfo Subscription { get; set; }
        public List<string> PaymentMethods { get; set; } = new List<string>();
        public bool LoadFailed { get; set; }
    }

    public sealed class TariffPlanOption
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public int DeviceLimit { get; set; }
        public bool IsDedicatedIp { get; set; }
        public string BasePriceUsdt { get; set; }
        public string PriceFormatted { get; set; }
        /// <summary>Дни периода → цена для показа.</summary>
        public Dictionary<int, string> PeriodFormattedPrices { get; set; } = new Dictionary<int, string>();
    }
}
