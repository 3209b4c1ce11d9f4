// A stand-in for the backend (sign-in, billing and config service), for tries and tests.
// It keeps its state in memory, answers unpaid: no order is ever paid through HTTP,
// only through MarkOrderPaid in-process. It holds no signing key and offers no update.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace MyVpnWindows.Stubs
{
    /// <summary>
    /// Serves a JSON HTTP API from in-memory state. Start runs a background thread that takes each
    /// request from the HttpListener and queues it on the thread pool, where Route picks a handler
    /// by method and path, and any exception becomes a 500 with a detail field. Each successful
    /// Activate, Register and Login adds a device with a random token, and Authorize maps that
    /// token, sent later as a Bearer header, back to its device and user. The dictionaries and user
    /// counter are touched only while holding the gate lock. Dispose stops the listener, which ends
    /// the accept loop.
    /// </summary>
    public sealed class ApiServer : IDisposable
    {
        private sealed class User
        {
            public int Id;
            public string Login;
            public string Password;
            public string PlanTitle = "";
            public int DeviceLimit = 1;
            public DateTime? ExpiresAt;
        }

        private sealed class Device
        {
            public int UserId;
            public Guid Uuid;
        }

        private sealed class Order
        {
            public string Id;
            public int UserId;
            public Plan Plan;
            public int Days;
            public decimal AmountUsdt;
            public bool Paid;
        }

        private sealed class Plan
        {
            public int Id;
            public string Code;
            public string Name;
            public int DeviceLimit;
            public bool DedicatedIp;
            public decimal BasePriceUsdt;
        }

        // The stand-in's own catalog: price per 30 days, and the discount per period.
        private static readonly Plan[] Plans =
        {
            new Plan { Id = 1, Code = "basic", Name = "Basic", DeviceLimit = 1, BasePriceUsdt = 3.00m },
            new Plan { Id = 2, Code = "family", Name = "Family", DeviceLimit = 5, BasePriceUsdt = 6.00m },
            new Plan { Id = 3, Code = "dedicated", Name = "Dedicated IP", DeviceLimit = 3, DedicatedIp = true, BasePriceUsdt = 12.00m },
        };

        private static readonly int[][] Periods = { new[] { 30, 0 }, new[] { 90, 10 }, new[] { 180, 20 } };

        private const decimal RubPerUsdt = 95m;

        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private readonly string nodeHost;
        private readonly int nodePort;

        // One lock guards all the state below.
        private readonly object gate = new object();
        private readonly Dictionary<int, User> users = new Dictionary<int, User>();
        private readonly Dictionary<string, User> byLogin = new Dictionary<string, User>(StringComparer.Ordinal);
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>(StringComparer.Ordinal);
        private readonly Dictionary<string, Order> orders = new Dictionary<string, Order>(StringComparer.Ordinal);
        private int nextUserId = 1;

        public ApiServer(string prefix, string node)
        {
            if (string.IsNullOrEmpty(prefix))
            {
                throw new ArgumentException("prefix is empty", nameof(prefix));
            }
            if (!prefix.EndsWith("/", StringComparison.Ordinal))
            {
                prefix += "/";
            }
            listener.Prefixes.Add(prefix);
            BaseUrl = prefix.TrimEnd('/');

            // node is "host:port"; an IPv6 host may come bare or in [brackets].
            int colon = node?.LastIndexOf(':') ?? -1;
            if (colon <= 0 || !int.TryParse(node.Substring(colon + 1), NumberStyles.None, CultureInfo.InvariantCulture, out nodePort))
            {
                throw new ArgumentException("node must be host:port", nameof(node));
            }
            nodeHost = node.Substring(0, colon).Trim('[', ']');
        }

        public string BaseUrl { get; }

        public void Start()
        {
            listener.Start();
            var loop = new Thread(Serve) { IsBackground = true, Name = "ApiServer" };
            loop.Start();
        }

        public bool MarkOrderPaid(string orderId)
        {
            lock (gate)
            {
                if (orderId == null || !orders.TryGetValue(orderId, out var order))
                {
                    return false;
                }
                if (!order.Paid)
                {
                    order.Paid = true;
                    var user = users[order.UserId];
                    user.ExpiresAt = DateTime.UtcNow.AddDays(order.Days);
                    user.PlanTitle = order.Plan.Name;
                    user.DeviceLimit = order.Plan.DeviceLimit;
                }
                return true;
            }
        }

        public void Dispose()
        {
            try
            {
                listener.Stop();
                listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stopped or disposed: leave; else try again.
                    if (!listener.IsListening)
                    {
                        return;
                    }
                    continue;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            try
            {
                Route(context);
            }
            catch (Exception ex)
            {
                try
                {
                    Send(context, 500, Detail(ex.Message));
                }
                catch (Exception)
                {
                    // The client is gone.
                }
            }
        }

        private void Route(HttpListenerContext context)
        {
            var request = context.Request;
            string method = request.HttpMethod;
            string path = request.Url.AbsolutePath.TrimEnd('/');
            bool get = method == "GET";
            bool post = method == "POST";

            if (post && path == "/api/v1/auth/activate")
            {
                Activate(context);
            }
            else if (post && path == "/api/v1/auth/register")
            {
                Register(context);
            }
            else if (post && path == "/api/v1/auth/login")
            {
                Login(context);
            }
            else if (get && path == "/api/v1/client/config")
            {
                Config(context);
            }
            else if (get && path == "/api/v1/public/tariffs")
            {
                Send(context, 200, Catalog());
            }
            else if (get && path == "/api/v1/client/tariffs")
            {
                ClientTariffs(context);
            }
            else if (post && (path == "/api/v1/payments/create" || path == "/api/v1/client/checkout"))
            {
                CreateOrder(context);
            }
            else if (get && path.StartsWith("/api/v1/payments/", StringComparison.Ordinal) && path.EndsWith("/status", StringComparison.Ordinal))
            {
                string id = path.Substring("/api/v1/payments/".Length);
                OrderStatus(context, Uri.UnescapeDataString(id.Substring(0, id.Length - "/status".Length)));
            }
            else if (get && path.StartsWith("/pay/", StringComparison.Ordinal))
            {
                PayPage(context, Uri.UnescapeDataString(path.Substring("/pay/".Length)));
            }
            else if (get && path == "/api/v1/client/update")
            {
                // No signing key here, so never an update.
                Send(context, 200, new Dictionary<string, object> { ["update_available"] = false });
            }
            else
            {
                Send(context, 404, Detail("Not found: " + method + " " + request.Url.AbsolutePath));
            }
        }

        // ---- sign-in ----

        private void Activate(HttpListenerContext context)
        {
            var body = ReadBody(context);
            string code = Text(body, "code").Trim();
            if (code.Length != 6 || !IsDigits(code))
            {
                Send(context, 400, Detail("The code must be 6 digits."));
                return;
            }
            lock (gate)
            {
                var user = NewUser(null, null);
                Send(context, 200, AuthAnswer(user, NewDevice(user)));
            }
        }

        private void Register(HttpListenerContext context)
        {
            var body = ReadBody(context);
            string login = Text(body, "login").Trim();
            string password = Text(body, "password");
            if (login.Length == 0 || password.Trim().Length == 0)
            {
                Send(context, 400, Detail("Login and password are required."));
                return;
            }
            lock (gate)
            {
                if (byLogin.ContainsKey(login))
                {
                    Send(context, 409, Detail("This login is already taken."));
                    return;
                }
                var user = NewUser(login, password);
                Send(context, 200, AuthAnswer(user, NewDevice(user)));
            }
        }

        private void Login(HttpListenerContext context)
        {
            var body = ReadBody(context);
            string login = Text(body, "login").Trim();
            string password = Text(body, "password");
            lock (gate)
            {
                if (!byLogin.TryGetValue(login, out var user) || user.Password != password)
                {
                    Send(context, 401, Detail("Wrong login or password."));
                    return;
                }
                Send(context, 200, AuthAnswer(user, NewDevice(user)));
            }
        }

        // ---- client ----

        private void Config(HttpListenerContext context)
        {
            bool rotate = string.Equals(context.Request.QueryString["rotate"], "true", StringComparison.OrdinalIgnoreCase);
            lock (gate)
            {
                if (!Authorize(context, out var device, out var user))
                {
                    return;
                }
                if (rotate)
                {
                    // A fresh uuid for this device.
                    device.Uuid = Guid.NewGuid();
                }
                var answer = Account(user, device);
                answer["subscription_active"] = IsActive(user);
                Send(context, 200, answer);
            }
        }

        private void ClientTariffs(HttpListenerContext context)
        {
            lock (gate)
            {
                if (!Authorize(context, out _, out var user))
                {
                    return;
                }
                var answer = Catalog();
                answer["subscription"] = Subscription(user);
                Send(context, 200, answer);
            }
        }

        // ---- billing ----

        private void CreateOrder(HttpListenerContext context)
        {
            var body = ReadBody(context);
            lock (gate)
            {
                if (!Authorize(context, out _, out var user))
                {
                    return;
                }
                int planId = Number(body, "plan_id");
                int days = Number(body, "duration_days");
                var plan = Array.Find(Plans, p => p.Id == planId);
                if (plan == null)
                {
                    Send(context, 400, Detail("Unknown plan_id."));
                    return;
                }
                if (Array.Find(Periods, p => p[0] == days) == null)
                {
                    Send(context, 400, Detail("No price for duration_days " + days + "."));
                    return;
                }
                // provider, payment_method, source and user_id are taken as given; the order is the token's user's.
                var order = new Order { Id = "ord_" + RandomHex(8), UserId = user.Id, Plan = plan, Days = days, AmountUsdt = Price(plan, days) };
                orders[order.Id] = order;
                Send(context, 200, new Dictionary<string, object>
                {
                    ["order_id"] = order.Id,
                    ["payment_url"] = BaseUrl + "/pay/" + Uri.EscapeDataString(order.Id),
                    ["amount_usdt"] = Money(order.AmountUsdt),
                    ["amount_rub"] = Money(order.AmountUsdt * RubPerUsdt),
                });
            }
        }

        private void OrderStatus(HttpListenerContext context, string orderId)
        {
            lock (gate)
            {
                if (!Authorize(context, out _, out var user))
                {
                    return;
                }
                if (!orders.TryGetValue(orderId, out var order) || order.UserId != user.Id)
                {
                    Send(context, 404, Detail("Unknown order."));
                    return;
                }
                Send(context, 200, new Dictionary<string, object>
                {
                    ["status"] = order.Paid ? "paid" : "pending",
                    ["subscription_expires_at"] = Iso(user.ExpiresAt),
                    ["subscription"] = Subscription(user),
                });
            }
        }

        private void PayPage(HttpListenerContext context, string orderId)
        {
            lock (gate)
            {
                if (!orders.ContainsKey(orderId))
                {
                    Send(context, 404, Detail("Unknown order."));
                    return;
                }
            }
            string id = WebUtility.HtmlEncode(orderId);
            string html = "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Order " + id + "</title></head><body>"
                + "<p>Order " + id + ": this stand-in server takes no payment. The order stays pending.</p></body></html>";
            Write(context, 200, "text/html; charset=utf-8", html);
        }

        // ---- answers (call under the lock) ----

        private Dictionary<string, object> AuthAnswer(User user, string token)
        {
            var answer = Account(user, devices[token]);
            answer["device_token"] = token;
            return answer;
        }

        private Dictionary<string, object> Account(User user, Device device)
        {
            return new Dictionary<string, object>
            {
                ["user_id"] = user.Id,
                ["device_limit"] = user.DeviceLimit,
                ["subscription_expires_at"] = Iso(user.ExpiresAt),
                ["subscription"] = Subscription(user),
                ["api_mirrors"] = new[] { BaseUrl },
                ["vless_url"] = VlessUrl(device.Uuid),
            };
        }

        private static Dictionary<string, object> Subscription(User user)
        {
            bool active = IsActive(user);
            var left = active ? user.ExpiresAt.Value - DateTime.UtcNow : TimeSpan.Zero;
            string warning = !active ? "expired"
                : left <= TimeSpan.FromDays(1) ? "1d"
                : left <= TimeSpan.FromDays(3) ? "3d"
                : left <= TimeSpan.FromDays(7) ? "7d"
                : "none";
            return new Dictionary<string, object>
            {
                ["is_active"] = active,
                ["plan_title"] = user.PlanTitle,
                ["expires_at"] = Iso(user.ExpiresAt),
                ["days_remaining"] = left.Days,
                ["hours_remaining"] = left.Hours,
                ["warning_level"] = warning,
            };
        }

        private static Dictionary<string, object> Catalog()
        {
            var tariffs = new List<object>();
            foreach (var plan in Plans)
            {
                var periodPrices = new Dictionary<string, object>();
                foreach (var period in Periods)
                {
                    periodPrices[period[0].ToString(CultureInfo.InvariantCulture)] = new Dictionary<string, object>
                    {
                        ["price_formatted"] = Money(Price(plan, period[0])) + " USDT",
                        ["discount_percent"] = period[1],
                    };
                }
                tariffs.Add(new Dictionary<string, object>
                {
                    ["id"] = plan.Id,
                    ["code"] = plan.Code,
                    ["name"] = plan.Name,
                    ["device_limit"] = plan.DeviceLimit,
                    ["is_dedicated_ip"] = plan.DedicatedIp,
                    ["base_price_usdt"] = Money(plan.BasePriceUsdt),
                    ["price_formatted"] = Money(plan.BasePriceUsdt) + " USDT",
                    ["period_prices"] = periodPrices,
                });
            }
            var periods = new List<object>();
            foreach (var period in Periods)
            {
                periods.Add(new Dictionary<string, object> { ["duration_days"] = period[0], ["discount_percent"] = period[1] });
            }
            return new Dictionary<string, object>
            {
                ["tariffs"] = tariffs,
                ["periods"] = periods,
                ["payment_methods"] = new[] { "USDT" },
            };
        }

        private string VlessUrl(Guid uuid)
        {
            string host = nodeHost.Contains(":") ? "[" + nodeHost + "]" : nodeHost;
            return "vless://" + uuid.ToString("D") + "@" + host + ":" + nodePort.ToString(CultureInfo.InvariantCulture)
                + "?type=tcp&security=reality&sni=" + nodeHost + "&fp=chrome&flow=xtls-rprx-vision#stand-in";
        }

        // ---- state helpers (call under the lock) ----

        private User NewUser(string login, string password)
        {
            var user = new User { Id = nextUserId++, Login = login, Password = password };
            users[user.Id] = user;
            if (login != null)
            {
                byLogin[login] = user;
            }
            return user;
        }

        private string NewDevice(User user)
        {
            string token = RandomHex(32);
            devices[token] = new Device { UserId = user.Id, Uuid = Guid.NewGuid() };
            return token;
        }

        // Finds the device of the Bearer token, or answers 401.
        private bool Authorize(HttpListenerContext context, out Device device, out User user)
        {
            user = null;
            string header = context.Request.Headers["Authorization"] ?? "";
            string token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
            if (token.Length == 0 || !devices.TryGetValue(token, out device))
            {
                device = null;
                Send(context, 401, Detail("Unknown or missing device token."));
                return false;
            }
            user = users[device.UserId];
            return true;
        }

        private static bool IsActive(User user)
        {
            return user.ExpiresAt.HasValue && user.ExpiresAt.Value > DateTime.UtcNow;
        }

        // ---- small helpers ----

        private static decimal Price(Plan plan, int days)
        {
            var period = Array.Find(Periods, p => p[0] == days);
            decimal full = plan.BasePriceUsdt * days / 30m;
            return Math.Round(full * (100 - period[1]) / 100m, 2);
        }

        private static string Money(decimal value)
        {
            return value.ToString("0.00", CultureInfo.InvariantCulture);
        }

        private static string Iso(DateTime? utc)
        {
            return utc.HasValue ? utc.Value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture) : "";
        }

        private static bool IsDigits(string s)
        {
            foreach (char c in s)
            {
                if (c < '0' || c > '9')
                {
                    return false;
                }
            }
            return true;
        }

        private static string RandomHex(int bytes)
        {
            var buffer = new byte[bytes];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(buffer);
            }
            var sb = new StringBuilder(bytes * 2);
            foreach (byte b in buffer)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static Dictionary<string, object> Detail(string text)
        {
            return new Dictionary<string, object> { ["detail"] = text };
        }

        // The body as a JSON object; empty or not an object gives an empty one.
        private Dictionary<string, object> ReadBody(HttpListenerContext context)
        {
            string text;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
            {
                text = reader.ReadToEnd();
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return new Dictionary<string, object>();
            }
            object parsed;
            try
            {
                parsed = json.DeserializeObject(text);
            }
            catch (ArgumentException)
            {
                return new Dictionary<string, object>();
            }
            return parsed as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        private static string Text(Dictionary<string, object> body, string key)
        {
            return body.TryGetValue(key, out var value) && value is string s ? s : "";
        }

        // An int field, as a number or a numeric string; 0 when missing or bad.
        private static int Number(Dictionary<string, object> body, string key)
        {
            if (!body.TryGetValue(key, out var value) || value == null)
            {
                return 0;
            }
            try
            {
                decimal d = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return d == decimal.Truncate(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        private void Send(HttpListenerContext context, int status, object answer)
        {
            Write(context, status, "application/json; charset=utf-8", json.Serialize(answer));
        }

        private static void Write(HttpListenerContext context, int status, string contentType, string text)
        {
            var response = context.Response;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.OutputStream.Close();
        }
    }
}
