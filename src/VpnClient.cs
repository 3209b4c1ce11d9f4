/*
 * Builds a JSON configuration for the proxy core from a VLESS server description and the app
 * settings, and can also write it to disk. GenerateJson assembles nested dictionaries for the log,
 * dns, inbounds, outbounds and route sections. It then serializes them and pretty-prints the
 * result through SettingsManager.FormatJson, and GenerateAndSave wraps that call with a file
 * write. Routing rules are appended in a fixed order, and the final outbound is chosen from
 * failover mode, TUN use and the selected apps and domains. ResolveServerIpCidrs and
 * NormalizeProcessName prepare inputs for those rules, and VpnStatusChangedEventArgs carries
 * connection-state updates to event listeners.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;

namespace MyVpnWindows
{
    public static class ConfigGenerator
    {
        /// <summary>
        /// Generates the JSON first, then creates the target directory if needed, then writes the
        /// file, so a generation failure leaves no partial file behind; the returned string is
        /// exactly what was written, and IO exceptions propagate to the caller.
        /// </summary>
        public static string GenerateAndSave(VlessConfig vless, AppSettings settings, bool useTun, bool directFailoverMode, string outputPath)
        {
            string json = GenerateJson(vless, settings, useTun, directFailoverMode);
            // For a bare file name such as "config.json" the directory part is empty, so creation
            // is skipped and the file is written relative to the current directory.
            string directory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // UTF8Encoding(false) writes no byte order mark, so the file begins directly with the
            // JSON text.
            File.WriteAllText(outputPath, json, new System.Text.UTF8Encoding(false));
            return json;
        }

        /// <summary>
        /// Only vless is required; the call can block, because a hostname server address is
        /// resolved through DNS while the rules are built.
        /// </summary>
        public static string GenerateJson(VlessConfig vless, AppSettings settings, bool useTun, bool directFailoverMode)
        {
            if (vless == null) throw new ArgumentNullException(nameof(vless));
            // A null settings object falls back to defaults, and the null checks on SelectedApps
            // and Domains further down still guard the lists themselves.
            if (settings == null) settings = new AppSettings();

            var inbounds = new List<object>();
            if (useTun)
            {
                inbounds.Add(new Dictionary<string, object>
                {
                    ["type"] = "tun",
                    ["tag"] = "tun-in",
                    ["interface_name"] = "tun0",
                    ["address"] = new[] { "172.19.0.1/30" },
                    ["auto_route"] = true,
                    ["strict_route"] = true,
                    ["stack"] = "gvisor"
                });
                inbounds.Add(new Dictionary<string, object>
                {
                    ["type"] = "mixed",
                    ["tag"] = "mixed-in",
                    ["listen"] = "127.0.0.1",
                    ["listen_port"] = 10808
                });
            }
            else
            {
                inbounds.Add(new Dictionary<string, object>
                {
                    ["type"] = "mixed",
                    ["tag"] = "mixed-in",
                    ["listen"] = "127.0.0.1",
                    ["listen_port"] = 10808
                });
            }

            // Blank or whitespace values get defaults here, but flow is only emitted in the
            // reality branch below.
            string fingerprint = string.IsNullOrWhiteSpace(vless.Fingerprint) ? "chrome" : vless.Fingerprint;
            string flow = string.IsNullOrWhiteSpace(vless.Flow) ? "xtls-rprx-vision" : vless.Flow;

            Dictionary<string, object> proxyOutbound;
            // "cdn_proxy" and "httpupgrade" match case-insensitively and both produce an
            // httpupgrade transport over TLS with no reality block and no flow; any other value,
            // including null, takes the reality branch.
            if (string.Equals(vless.TransportType, "cdn_proxy", StringComparison.OrdinalIgnoreCase) || string.Equals(vless.TransportType, "httpupgrade", StringComparison.OrdinalIgnoreCase))
            {
                string effectivePath = string.IsNullOrWhiteSpace(vless.WsPath) ? "/ws-stream" : vless.WsPath;
                // The transport host uses Sni when it is set and the server address otherwise,
                // while the TLS server_name uses Sni or an empty string.
                proxyOutbound = new Dictionary<string, object>
                {
                    ["type"] = "vless",
                    ["tag"] = "proxy",
                    ["server"] = vless.Address,
                    ["server_port"] = vless.Port,
                    ["uuid"] = vless.Uuid,
                    ["tls"] = new Dictionary<string, object>
                    {
                        ["enabled"] = true,
                        ["server_name"] = vless.Sni ?? string.Empty,
                        ["utls"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["fingerprint"] = fingerprint
                        }
                    },
                    ["transport"] = new Dictionary<string, object>
                    {
                        ["type"] = "httpupgrade",
                        ["host"] = string.IsNullOrWhiteSpace(vless.Sni) ? vless.Address : vless.Sni,
                        ["path"] = effectivePath
                    }
                };
            }
            else
            {
                // Null Sni, PublicKey or ShortId become empty strings rather than missing keys, so
                // the reality and tls objects always carry every field.
                proxyOutbound = new Dictionary<string, object>
                {
                    ["type"] = "vless",
                    ["tag"] = "proxy",
                    ["server"] = vless.Address,
                    ["server_port"] = vless.Port,
                    ["uuid"] = vless.Uuid,
                    ["flow"] = flow,
                    ["tls"] = new Dictionary<string, object>
                    {
                        ["enabled"] = true,
                        ["server_name"] = vless.Sni ?? string.Empty,
                        ["utls"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["fingerprint"] = fingerprint
                        },
                        ["reality"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["public_key"] = vless.PublicKey ?? string.Empty,
                            ["short_id"] = vless.ShortId ?? string.Empty
                        }
                    }
                };
            }

            // The tags "proxy" and "direct" are the names that route rules and route.final refer
            // to.
            var directOutbound = new Dictionary<string, object>
            {
                ["type"] = "direct",
                ["tag"] = "direct"
            };

            var outbounds = new List<object>
            {
                proxyOutbound,
                directOutbound
            };

            var rules = new List<Dictionary<string, object>>();
            // Placed first, this rule rejects all UDP traffic to port 443 before sniffing or any
            // routing rule can see it.
            rules.Add(new Dictionary<string, object>
            {
                ["network"] = new[] { "udp" },
                ["port"] = new[] { 443 },
                ["action"] = "reject"
            });
            // Sniffing must come before the dns and the domain and domain_suffix rules below.
            // Without it, the protocol is unknown and connections that arrive as bare IPs through
            // the TUN would never match those rules.
            rules.Add(new Dictionary<string, object>
            {
                ["action"] = "sniff"
            });
            // Rule order matters. DNS hijacking comes right after sniffing so queries are answered
            // by the dns section before any routing rule can send them elsewhere.
            rules.Add(new Dictionary<string, object>
            {
                ["protocol"] = new[] { "dns" },
                ["action"] = "hijack-dns"
            });
            // Connections made by these two executables go out directly instead of being routed
            // back into the proxy outbound.
            rules.Add(new Dictionary<string, object>
            {
                ["process_name"] = new[] { "sing-box-win10.exe", "sing-box-win7.exe" },
                ["action"] = "route",
                ["outbound"] = "direct"
            });

            List<string> serverIpCidrs = ResolveServerIpCidrs(vless.Address);
            if (serverIpCidrs.Count > 0)
            {
                rules.Add(new Dictionary<string, object>
                {
                    ["ip_cidr"] = serverIpCidrs.ToArray(),
                    ["action"] = "route",
                    ["outbound"] = "direct"
                });
            }
            // Hostname servers also get a domain rule, so sniffed connections to that name go
            // direct even if DNS resolution here returned nothing.
            if (!System.Net.IPAddress.TryParse(vless.Address, out _) && !string.IsNullOrWhiteSpace(vless.Address))
            {
                rules.Add(new Dictionary<string, object>
                {
                    ["domain"] = new[] { vless.Address.Trim() },
                    ["action"] = "route",
                    ["outbound"] = "direct"
                });
            }
            // Outside failover mode this domain goes through the proxy, ahead of every user rule
            // and whatever the final outbound is.
            if (!directFailoverMode)
            {
                rules.Add(new Dictionary<string, object>
                {
                    ["domain"] = new[] { "cp.cloudflare.com" },
                    ["action"] = "route",
                    ["outbound"] = "proxy"
                });
            }

            // For example, " C:/Apps/Foo " is trimmed, has its slashes turned into backslashes, is
            // reduced to "Foo" and becomes "Foo.exe". Duplicates collapse case-insensitively,
            // keeping the first spelling.
            List<string> normalizedProcessNames = (settings.SelectedApps ?? new List<string>())
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(NormalizeProcessName)
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Leading dots are stripped, so ".example.com" becomes "example.com"; an entry made
            // only of dots becomes empty and is dropped.
            List<string> normalizedDomains = (settings.Domains ?? new List<string>())
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Select(d => d.Trim().TrimStart('.'))
                .Where(d => !string.IsNullOrWhiteSpace(d))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // In failover mode no user rules are added and everything unmatched goes direct. The
            // app list only matters with TUN and OnlySelectedApps. Otherwise, listed domains go
            // through the proxy and the rest goes direct, or everything goes through the proxy
            // when no domains are listed.
            string outboundRule;
            if (directFailoverMode)
            {
                // Failover mode: VPN (TUN) works, but traffic goes direct.
                outboundRule = "direct";
            }
            else if (!useTun)
            {
                if (normalizedDomains.Count > 0)
                {
                    rules.Add(new Dictionary<string, object>
                    {
                        ["domain_suffix"] = normalizedDomains.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                    outboundRule = "direct";
                }
                else
                {
                    outboundRule = "proxy";
                }
            }
            else if (settings.OnlySelectedApps)
            {
                if (normalizedProcessNames.Count > 0)
                {
                    rules.Add(new Dictionary<string, object>
                    {
                        ["process_name"] = normalizedProcessNames.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                }
                if (normalizedDomains.Count > 0)
                {
                    rules.Add(new Dictionary<string, object>
                    {
                        ["domain_suffix"] = normalizedDomains.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                }
                // Even when both lists are empty, the final outbound is direct here, so only the
                // fixed rules above send anything through the proxy.
                outboundRule = "direct";
            }
            else
            {
                if (normalizedDomains.Count > 0)
                {
                    rules.Add(new Dictionary<string, object>
                    {
                        ["domain_suffix"] = normalizedDomains.ToArray(),
                        ["action"] = "route",
                        ["outbound"] = "proxy"
                    });
                    outboundRule = "direct";
                }
                else
                {
                    outboundRule = "proxy";
                }
            }

            // Domain names that outbounds must resolve go through dns-bootstrap with IPv4-only
            // results, and route.final decides where unmatched traffic ends up.
            var route = new Dictionary<string, object>
            {
                ["auto_detect_interface"] = true,
                ["default_domain_resolver"] = new Dictionary<string, object>
                {
                    ["server"] = "dns-bootstrap",
                    ["strategy"] = "ipv4_only"
                },
                ["rules"] = rules,
                ["final"] = outboundRule
            };

            // The remote DNS-over-HTTPS server is defined separately so that its detour can be set
            // conditionally.
            var remoteDns = new Dictionary<string, object>
            {
                ["type"] = "https",
                ["tag"] = "dns-remote",
                ["server"] = "1.1.1.1",
                ["server_port"] = 443,
                ["path"] = "/dns-query",
                ["tls"] = new Dictionary<string, object>
                {
                    ["enabled"] = true,
                    ["server_name"] = "cloudflare-dns.com"
                }
            };

            // Outside failover, remote DNS queries travel through the proxy; in failover they go
            // out directly like all other traffic.
            if (!directFailoverMode)
            {
                remoteDns["detour"] = "proxy";
            }

            // Server order is bootstrap, local, then remote. Bootstrap never has a detour, so it
            // can resolve names before the proxy is usable, and queries default to dns-remote
            // through "final".
            var dnsConfig = new Dictionary<string, object>
            {
                ["servers"] = new List<Dictionary<string, object>>
                {
                    new Dictionary<string, object>
                    {
                        ["type"] = "https",
                        ["tag"] = "dns-bootstrap",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 443,
                        ["path"] = "/dns-query",
                        ["tls"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["server_name"] = "cloudflare-dns.com"
                        }
                    },
                    new Dictionary<string, object>
                    {
                        ["type"] = "local",
                        ["tag"] = "dns-local"
                    },
                    remoteDns
                },
                ["final"] = "dns-remote"
            };

            var config = new Dictionary<string, object>
            {
                ["log"] = new Dictionary<string, object>
                {
                    ["level"] = "info",
                    ["timestamp"] = true
                },
                ["dns"] = dnsConfig,
                ["inbounds"] = inbounds,
                ["outbounds"] = outbounds,
                ["route"] = route
            };

            // The serializer emits compact JSON, which FormatJson then re-indents for the saved
            // file.
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            string plainJson = serializer.Serialize(config);
            return SettingsManager.FormatJson(plainJson);
        }

        /// <summary>
        /// Expects a non-null value, which the callers guarantee by filtering out blank entries
        /// first; any directory part is discarded, so only the executable file name remains.
        /// </summary>
        private static string NormalizeProcessName(string value)
        {
            string normalized = Path.GetFileName(value.Trim().Replace('/', '\\'));
            if (!normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                normalized += ".exe";
            }
            return normalized;
        }

        /// <summary>
        /// Returns host routes for the server address. Trimming comes before parsing, so a padded
        /// literal IP still parses. DNS results outside IPv4 and IPv6 are ignored, duplicates are
        /// skipped, and any resolution exception is swallowed, leaving whatever was collected,
        /// often an empty list.
        /// </summary>
        private static List<string> ResolveServerIpCidrs(string address)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(address))
            {
                return result;
            }

            string value = address.Trim();
            if (System.Net.IPAddress.TryParse(value, out System.Net.IPAddress parsedIp))
            {
                string suffix = parsedIp.AddressFamily == AddressFamily.InterNetworkV6 ? "/128" : "/32";
                result.Add(parsedIp.ToString() + suffix);
                return result;
            }

            try
            {
                foreach (var ip in System.Net.Dns.GetHostAddresses(value))
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string cidr = ip.ToString() + "/32";
                        if (!result.Contains(cidr)) result.Add(cidr);
                    }
                    else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        string cidr = ip.ToString() + "/128";
                        if (!result.Contains(cidr)) result.Add(cidr);
                    }
                }
            }
            catch
            {
            }

            return result;
        }
    }


    /// <summary>
    /// Immutable payload for status-change events; CoreLogMessage stays null unless the caller
    /// passes a log line.
    /// </summary>
    public class VpnStatusChangedEventArgs : EventArgs
    {
        public VpnConnectionState State { get; }
        public string StatusText { get; }
        public string CoreLogMessage { get; }

        public VpnStatusChangedEventArgs(VpnConnectionState state, string statusText, string coreLogMessage = null)
        {
            State = state;
            StatusText = statusText;
            CoreLogMessage = coreLogMessage;
        }
    }

}
