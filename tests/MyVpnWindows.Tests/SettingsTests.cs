/*
 * Tests that settings survive a save and a load, that share links parse, and that the routing
 * config built from settings has the expected shape. The constructor gives every test its own
 * isolated app-data folder, so a settings.json written in one test cannot reach another. The
 * persistence tests write and read that file through SettingsManager. The parser tests pass share
 * links to VlessParser. The routing tests hand one parsed node and chosen AppSettings to
 * ConfigGenerator, then read the JSON back as nested Dictionary<string, object> and enumerable
 * values.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Shared link for a node with Reality security. The fragment Node%201 is the URL-encoded
        /// node name, and RealityLinkIsRead pins each query parameter this link carries.
        /// </summary>
        private const string RealityLink = "vless://11111111-2222-3333-4444-555555555555@127.0.0.1:443?type=tcp&security=reality&sni=www.example.com&fp=firefox&pbk=PUBKEY_x-1&sid=ab12&flow=xtls-rprx-vision#Node%201";

        /// <summary>
        /// xUnit creates a new instance for each test, so Isolate runs before every test rather
        /// than once for the class.
        /// </summary>
        public SettingsTests()
        {
            TestAppData.Isolate();
        }

        [Fact]
        public void SavedSettingsSurviveARestart()
        {
            VlessConfig vless;
            Assert.True(VlessParser.TryParse(RealityLink, out vless, out _));
            var settings = new AppSettings
            {
                Language = "de",
                ApiBaseUrl = "http://127.0.0.1:1",
                ApiMirrors = new List<string> { "http://127.0.0.1:2" },
                DeviceToken = "tok",
                UserId = 7,
                DeviceLimit = 3,
                SubscriptionExpiresAt = "2027-01-01T00:00:00Z",
                CachedVless = vless,
                OnlySelectedApps = true,
                SelectedApps = new List<string> { "game.exe" },
                CustomAppPaths = new List<string> { @"C:\Games\game.exe" },
                Domains = new List<string> { "example.com" }
            };
            SettingsManager.Save(settings);
            // The second save writes over a file that already exists, so the round trip also
            // covers overwriting.
            SettingsManager.Save(settings);

            AppSettings loaded = SettingsManager.Load();
            var serializer = new JavaScriptSerializer();
            // Comparing the serialized forms checks every public property at once, including
            // nested lists and the cached node, with no custom equality code.
            Assert.Equal(serializer.Serialize(settings), serializer.Serialize(loaded));
            Assert.Equal("127.0.0.1", loaded.CachedVless.Address);
        }

        [Fact]
        public void BrokenOrNullFieldsGiveDefaults()
        {
            Directory.CreateDirectory(SettingsManager.AppDataFolder);
            string path = Path.Combine(SettingsManager.AppDataFolder, "settings.json");
            // Loading malformed text must not throw. Load returns a fresh AppSettings instead, and
            // the next asserts pin two of its defaults.
            File.WriteAllText(path, "{ not json");
            AppSettings broken = SettingsManager.Load();
            Assert.Equal("https://vpn-api.example", broken.ApiBaseUrl);
            Assert.Equal(string.Empty, broken.Language);

            // Explicit JSON nulls for the list properties must come back as empty lists, so
            // callers can enumerate them without null checks.
            File.WriteAllText(path, "{\"Domains\":null,\"SelectedApps\":null,\"ApiMirrors\":null,\"CustomAppPaths\":null}");
            AppSettings nulls = SettingsManager.Load();
            Assert.NotNull(nulls.Domains);
            Assert.NotNull(nulls.SelectedApps);
            Assert.NotNull(nulls.ApiMirrors);
            Assert.NotNull(nulls.CustomAppPaths);
        }

        [Fact]
        public void DomainsTextIsOnePerLineWithoutRepeats()
        {
            // Each line is trimmed and blank lines are dropped. Repeats are removed
            // case-insensitively, keeping the first spelling: A.COM is dropped because a.com came
            // first, while B.org keeps its capital letter.
            Assert.Equal(new[] { "a.com", "B.org" }, SettingsManager.ParseDomainsText(" a.com \r\n\r\n  \nB.org\nA.COM\n"));
            // Null text gives an empty result rather than an exception.
            Assert.Empty(SettingsManager.ParseDomainsText(null));
        }

        [Fact]
        public void RealityLinkIsRead()
        {
            VlessConfig c;
            string error;
            Assert.True(VlessParser.TryParse(RealityLink, out c, out error));
            Assert.Null(error);
            Assert.Equal("11111111-2222-3333-4444-555555555555", c.Uuid);
            Assert.Equal(443, c.Port);
            Assert.Equal("tcp", c.TransportType);
            Assert.Equal("www.example.com", c.Sni);
            Assert.Equal("firefox", c.Fingerprint);
            Assert.Equal("PUBKEY_x-1", c.PublicKey);
            Assert.Equal("ab12", c.ShortId);
            Assert.Equal("xtls-rprx-vision", c.Flow);
            Assert.Equal("Node: 127.0.0.1:443 | Channel: Direct stream", c.DisplaySummary);
        }

        [Fact]
        public void HttpUpgradeLinkWithIpv6HostIsRead()
        {
            VlessConfig c;
            // The scheme is matched case-insensitively. The percent-encoded user part decodes to
            // id@x, the IPv6 host loses its brackets, and the encoded path decodes to /ws?ed=2048.
            Assert.True(VlessParser.TryParse("VLESS://id%40x@[::1]:8443?type=httpupgrade&sni=cdn.example&path=%2Fws%3Fed%3D2048", out c, out _));
            Assert.Equal("::1", c.Address);
            Assert.Equal(8443, c.Port);
            Assert.Equal("id@x", c.Uuid);
            Assert.Equal("/ws?ed=2048", c.WsPath);
            // This test expects the channel label to follow the transport: httpupgrade gives
            // Multi-node here, while the tcp link above gives Direct stream.
            Assert.Equal("Node: ::1:8443 | Channel: Multi-node", c.DisplaySummary);
        }

        /// <summary>
        /// The cases are, in order: wrong scheme, empty id, empty host, no port, port 0, port 65536
        /// (one above the 16-bit maximum) and an unclosed IPv6 bracket.
        /// </summary>
        [Theory]
        [InlineData("vmess://id@host:443")]
        [InlineData("vless://@host:443")]
        [InlineData("vless://id@:443")]
        [InlineData("vless://id@host")]
        [InlineData("vless://id@host:0")]
        [InlineData("vless://id@host:65536")]
        [InlineData("vless://id@[::1:443")]
        public void BadLinkGivesRoutingError(string url)
        {
            VlessConfig c;
            string error;
            Assert.False(VlessParser.TryParse(url, out c, out error));
            // On failure the out config is null and the error is the localized routing message, so
            // callers can show it as it is.
            Assert.Null(c);
            Assert.Equal(LocalizationManager.T("err_load_routing"), error);
        }

        /// <summary>
        /// The TryParse result is ignored because RealityLinkIsRead already shows that RealityLink
        /// parses.
        /// </summary>
        private static VlessConfig Node()
        {
            VlessConfig vless;
            VlessParser.TryParse(RealityLink, out vless, out _);
            return vless;
        }

        /// <summary>
        /// Builds the config for the shared node and parses it back, so tests check structure
        /// rather than exact text.
        /// </summary>
        private static Dictionary<string, object> Generate(AppSettings settings, bool useTun, bool failover)
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(ConfigGenerator.GenerateJson(Node(), settings, useTun, failover));
        }

        private static Dictionary<string, object> Route(Dictionary<string, object> config)
        {
            return (Dictionary<string, object>)config["route"];
        }

        /// <summary>Rules that send something to the proxy, as "key=values".</summary>
        private static List<string> ProxyRules(Dictionary<string, object> config)
        {
            // For example, a rule {"domain":["a","b"],"outbound":"proxy","action":"route"} becomes
            // "domain=a,b". Each value is treated as a list, and keys keep their JSON order.
            return ((IEnumerable)Route(config)["rules"]).Cast<Dictionary<string, object>>()
                .Where(r => r.ContainsKey("outbound") && (string)r["outbound"] == "proxy")
                .Select(r => string.Join(";", r.Where(kv => kv.Key != "action" && kv.Key != "outbound")
                    .Select(kv => kv.Key + "=" + string.Join(",", ((IEnumerable)kv.Value).Cast<object>()))))
                .ToList();
        }

        [Fact]
        public void AllTrafficGoesThroughTheTunnel()
        {
            Dictionary<string, object> config = Generate(new AppSettings(), true, false);
            Assert.Equal("proxy", Route(config)["final"]);
            // With no apps or domains selected, the only proxy rule is the fixed check domain.
            // That same rule comes first in every routed test below.
            Assert.Equal(new[] { "domain=cp.cloudflare.com" }, ProxyRules(config));
            var inbounds = ((IEnumerable)config["inbounds"]).Cast<Dictionary<string, object>>().Select(i => (string)i["type"]);
            // Tunnel mode adds a tun inbound ahead of the mixed inbound.
            Assert.Equal(new[] { "tun", "mixed" }, inbounds);
            // The protocol is known only once sniffed, so DNS hijacking must come after the sniff.
            var actions = ((IEnumerable)Route(config)["rules"]).Cast<Dictionary<string, object>>().Select(r => r["action"]).ToList();
            Assert.True(actions.IndexOf("sniff") < actions.IndexOf("hijack-dns"));
        }

        [Fact]
        public void SelectedAppsAndDomainsGoThroughTheTunnelTheRestDirect()
        {
            var settings = new AppSettings
            {
                OnlySelectedApps = true,
                SelectedApps = new List<string> { " foo ", "Foo.EXE", "bar.exe" },
                Domains = new List<string> { ".example.com", "Example.com", "test.org" }
            };
            Dictionary<string, object> config = Generate(settings, true, false);
            Assert.Equal("direct", Route(config)["final"]);
            // Process names are trimmed, lowercased, given .exe when it is missing, and
            // deduplicated, so " foo " and "Foo.EXE" both become foo.exe. Domains lose a leading
            // dot and dedupe case-insensitively. Because only selected apps are routed, final is
            // direct.
            Assert.Equal(new[]
            {
                "domain=cp.cloudflare.com",
                "process_name=foo.exe,bar.exe",
                "domain_suffix=example.com,test.org"
            }, ProxyRules(config));
        }

        [Fact]
        public void ProxyModeRoutesOnlyTheDomains()
        {
            var settings = new AppSettings { OnlySelectedApps = true, SelectedApps = new List<string> { "foo.exe" }, Domains = new List<string> { "example.com" } };
            // Without the tunnel, no process_name rule is emitted even though apps are selected,
            // and mixed is the only inbound.
            Dictionary<string, object> config = Generate(settings, false, false);
            Assert.Equal("direct", Route(config)["final"]);
            Assert.Equal(new[] { "domain=cp.cloudflare.com", "domain_suffix=example.com" }, ProxyRules(config));
            Assert.Equal(new[] { "mixed" }, ((IEnumerable)config["inbounds"]).Cast<Dictionary<string, object>>().Select(i => (string)i["type"]));
        }

        [Fact]
        public void FailoverSendsEverythingDirect()
        {
            var settings = new AppSettings { Domains = new List<string> { "example.com" } };
            Dictionary<string, object> config = Generate(settings, true, true);
            // In failover even the check-domain rule disappears. No DNS server has a detour, so no
            // DNS query is sent through an outbound.
            Assert.Equal("direct", Route(config)["final"]);
            Assert.Empty(ProxyRules(config));
            var dns = ((IEnumerable)((Dictionary<string, object>)config["dns"])["servers"]).Cast<Dictionary<string, object>>();
            Assert.DoesNotContain(dns, s => s.ContainsKey("detour"));
        }

        [Fact]
        public void FormattedJsonParsesBackToTheSameObject()
        {
            var serializer = new JavaScriptSerializer();
            // The string holds braces, brackets, a colon, a comma, an escaped quote and a
            // backslash. A formatter must not treat any of them as structure inside a string. The
            // empty object and empty array cover the empty cases.
            var value = new Dictionary<string, object>
            {
                ["text"] = "a {b}, [c]: \"d\" \\ e",
                ["empty"] = new Dictionary<string, object>(),
                ["none"] = new object[0],
                ["list"] = new object[] { 1, "x,y", new Dictionary<string, object> { ["k"] = true } }
            };
            string plain = serializer.Serialize(value);
            string formatted = SettingsManager.FormatJson(plain);
            // This expects a two-space indent and a space after the colon. Removing \r makes the
            // check independent of line endings.
            Assert.Contains("\n  \"text\": \"a {b}, [c]: \\\"d\\\" \\\\ e\",", formatted.Replace("\r", ""));
            // Parsing the formatted text back and serializing it again must give exactly the plain
            // text. This shows FormatJson changes only whitespace.
            Assert.Equal(plain, serializer.Serialize(serializer.DeserializeObject(formatted)));
        }
    }
}
