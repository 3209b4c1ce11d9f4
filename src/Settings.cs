/*
 * Keeps the app's settings as JSON under the roaming AppData folder and turns vless links into
 * VlessConfig objects. Load and Save round-trip AppSettings through JavaScriptSerializer. Save
 * pretty-prints the output with FormatJson and swaps it in through a temp file, and Load replaces
 * null lists so callers never need null checks on them. VlessConfig is both stored in the settings
 * as CachedVless and built by VlessParser.TryParse. ParseDomainsText turns multi-line text into
 * the deduplicated form kept in Domains.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace MyVpnWindows
{
    /// <summary>
    /// JavaScriptSerializer builds this class through its parameterless constructor and sets only
    /// the keys present in the file, so the initialisers here are the values for any key the file
    /// lacks.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Empty until the user picks a language, which makes MainWindow show the language picker.
        /// </summary>
        public string Language { get; set; } = string.Empty;
        public string ApiBaseUrl { get; set; } = "https://vpn-api.example";
        public List<string> ApiMirrors { get; set; } = new List<string>();
        public string DeviceToken { get; set; } = string.Empty;
        public int UserId { get; set; }
        public int DeviceLimit { get; set; }
        public string SubscriptionExpiresAt { get; set; } = string.Empty;
        public VlessConfig CachedVless { get; set; }
        public string VlessUrl { get; set; } = string.Empty;
        public bool OnlySelectedApps { get; set; }
        public List<string> SelectedApps { get; set; } = new List<string>();
        public List<string> CustomAppPaths { get; set; } = new List<string>();
        public List<string> Domains { get; set; } = new List<string>();
    }

    public static class SettingsManager
    {
        public static string AppDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MyVpnWindows"); }
        }

        /// <summary>
        /// The core's config, written by ConfigGenerator and passed to the core with run -c.
        /// </summary>
        public static string ConfigFilePath
        {
            get { return Path.Combine(AppDataFolder, "config.json"); }
        }

        private static string SettingsFilePath
        {
            get { return Path.Combine(AppDataFolder, "settings.json"); }
        }

        /// <summary>
        /// A missing or unreadable file gives defaults; lists are never null afterwards.
        /// </summary>
        public static AppSettings Load()
        {
            AppSettings settings = null;
            // Any failure, whether I/O, malformed JSON or a value of the wrong type, is swallowed
            // and yields defaults; the bad file stays in place until the next Save overwrites it.
            try
            {
                if (File.Exists(SettingsFilePath))
                    settings = new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(SettingsFilePath, Encoding.UTF8));
            }
            catch
            {
            }
            if (settings == null)
                settings = new AppSettings();
            // An explicit null in the file, such as "Domains": null, survives deserialising and is
            // replaced here with an empty list; strings get no such fix, so "Language": null stays
            // null.
            settings.ApiMirrors = settings.ApiMirrors ?? new List<string>();
            settings.SelectedApps = settings.SelectedApps ?? new List<string>();
            settings.CustomAppPaths = settings.CustomAppPaths ?? new List<string>();
            settings.Domains = settings.Domains ?? new List<string>();
            return settings;
        }

        /// <summary>
        /// Written to a temp file that then takes the place of the old one, so a crash never
        /// leaves half a file.
        /// </summary>
        public static void Save(AppSettings settings)
        {
            string path = SettingsFilePath;
            Directory.CreateDirectory(AppDataFolder);
            string tempPath = path + ".tmp";
            // new UTF8Encoding(false) writes no byte order mark, and Load's Encoding.UTF8 reads
            // the file either way. A .tmp left by an earlier crash is simply overwritten.
            File.WriteAllText(tempPath, FormatJson(new JavaScriptSerializer().Serialize(settings)), new UTF8Encoding(false));
            // File.Replace needs the target to exist, hence the branch for the first save; the
            // null backup name keeps no backup copy. Exceptions here are not caught and reach the
            // caller.
            if (File.Exists(path))
                File.Replace(tempPath, path, null);
            else
                File.Move(tempPath, path);
        }

        /// <summary>
        /// One domain per non-blank line, trimmed; a repeat is dropped ignoring case.
        /// </summary>
        public static List<string> ParseDomainsText(string text)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Splitting on both \r and \n with empty entries removed handles \n and \r\n endings
            // alike; null text gives an empty list.
            foreach (string line in (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string domain = line.Trim();
                // A whitespace-only line trims to empty and is skipped. The first spelling wins,
                // so "Example.com" followed by "example.com" keeps only "Example.com".
                if (domain.Length > 0 && seen.Add(domain))
                    result.Add(domain);
            }
            return result;
        }

        /// <summary>
        /// Indents JavaScriptSerializer's one-line output by two spaces a level. String contents,
        /// escapes included, are copied as they are.
        /// </summary>
        public static string FormatJson(string json)
        {
            // Example: {"a":[],"b":{"c":1}} becomes a line with {, then two-space lines "a": [],
            // and "b": {, then a four-space line "c": 1, then a two-space }, and finally }.
            var sb = new StringBuilder();
            int indent = 0;
            bool inString = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                if (inString)
                {
                    // Inside a string every character is copied, and a backslash copies the next
                    // one too. An escaped \" therefore does not end the string, and braces, commas
                    // or colons inside strings are never treated as structure.
                    sb.Append(c);
                    if (c == '\\' && i + 1 < json.Length)
                        sb.Append(json[++i]);
                    else if (c == '"')
                        inString = false;
                    continue;
                }
                switch (c)
                {
                    case '"':
                        inString = true;
                        sb.Append(c);
                        break;
                    case '{':
                    case '[':
                        sb.Append(c);
                        // An empty object or list stays on one line.
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']'))
                        {
                            sb.Append(json[++i]);
                            break;
                        }
                        indent++;
                        sb.AppendLine().Append(' ', indent * 2);
                        break;
                    case '}':
                    case ']':
                        // The input must be balanced, as serializer output is; an unmatched closer
                        // would take indent below zero, and StringBuilder.Append throws on a
                        // negative repeat count.
                        indent--;
                        sb.AppendLine().Append(' ', indent * 2).Append(c);
                        break;
                    case ',':
                        sb.Append(c).AppendLine().Append(' ', indent * 2);
                        break;
                    case ':':
                        sb.Append(": ");
                        break;
                    default:
                        // Whitespace outside strings is dropped, so text that is already indented
                        // gets re-indented rather than indented twice.
                        if (!char.IsWhiteSpace(c))
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Stored inside AppSettings as CachedVless, so every public property here is written to
    /// settings.json except the one marked ScriptIgnore.
    /// </summary>
    public sealed class VlessConfig
    {
        public string Address { get; set; }
        public int Port { get; set; }
        public string Uuid { get; set; }
        public string Sni { get; set; }
        public string Fingerprint { get; set; }
        public string Flow { get; set; }
        /// <summary>tcp (REALITY), httpupgrade or cdn_proxy.</summary>
        public string TransportType { get; set; }
        public string WsPath { get; set; }
        public string PublicKey { get; set; }
        public string ShortId { get; set; }

        /// <summary>
        /// Node and channel for the window; the same transport split as ConfigGenerator makes.
        /// </summary>
        [ScriptIgnore]
        public string DisplaySummary
        {
            get
            {
                // The comparison ignores case; any other value, including null, empty or tcp,
                // counts as direct.
                bool multi = string.Equals(TransportType, "httpupgrade", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(TransportType, "cdn_proxy", StringComparison.OrdinalIgnoreCase);
                return string.Format(LocalizationManager.T("vless_summary"), Address, Port,
                    LocalizationManager.T(multi ? "transport_multi" : "transport_direct"));
            }
        }
    }

    /// <summary>
    /// Reads vless://uuid@host:port?query#name links.
    /// </summary>
    public static class VlessParser
    {
        public static bool TryParse(string url, out VlessConfig config, out string error)
        {
            config = null;
            error = LocalizationManager.T("err_load_routing");
            string text = (url ?? string.Empty).Trim();
            const string Scheme = "vless://";
            if (!text.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
                return false;
            text = text.Substring(Scheme.Length);

            // The name after # is not kept.
            int hash = text.IndexOf('#');
            if (hash >= 0)
                text = text.Substring(0, hash);
            string query = string.Empty;
            int q = text.IndexOf('?');
            if (q >= 0)
            {
                query = text.Substring(q + 1);
                text = text.Substring(0, q);
            }
            // Drops a path slash, as in host:443/?type=tcp, which would otherwise be left in the
            // port text and fail to parse.
            text = text.TrimEnd('/');

            // The split is at the last @, so an @ in the user part stays in the uuid; an @ at
            // position 0 means an empty user part and fails.
            int at = text.LastIndexOf('@');
            if (at <= 0)
                return false;
            string uuid = Uri.UnescapeDataString(text.Substring(0, at));
            string hostPort = text.Substring(at + 1);

            string host;
            string portText;
            // [::1]:443 gives host ::1 and port 443; a missing ] or a missing colon right after
            // it, as in [::1] alone, fails.
            if (hostPort.StartsWith("["))
            {
                // IPv6: [::1]:443, kept without the brackets.
                int close = hostPort.IndexOf(']');
                if (close < 0 || close + 1 >= hostPort.Length || hostPort[close + 1] != ':')
                    return false;
                host = hostPort.Substring(1, close - 1);
                portText = hostPort.Substring(close + 2);
            }
            else
            {
                // Without brackets the last colon splits host from port, and a link with no colon
                // fails.
                int colon = hostPort.LastIndexOf(':');
                if (colon < 0)
                    return false;
                host = hostPort.Substring(0, colon);
                portText = hostPort.Substring(colon + 1);
            }
            int port;
            // int.TryParse accepts a sign, but the range check turns away 0, negatives and values
            // such as 70000.
            if (string.IsNullOrWhiteSpace(uuid) || string.IsNullOrWhiteSpace(host)
                || !int.TryParse(portText, out port) || port < 1 || port > 65535)
                return false;

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys match ignoring case, a pair without = gives an empty value, and a repeated key
            // keeps its last value. Uri.UnescapeDataString decodes percent escapes but leaves +
            // unchanged.
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                values[Uri.UnescapeDataString(key)] = eq < 0 ? string.Empty : Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            // A missing parameter reads as an empty string, so no field set below is ever null
            // after a successful parse.
            Func<string, string> get = key => values.TryGetValue(key, out string v) ? v : string.Empty;

            config = new VlessConfig
            {
                Address = host,
                Port = port,
                Uuid = uuid,
                TransportType = get("type"),
                Sni = get("sni"),
                Fingerprint = get("fp"),
                Flow = get("flow"),
                PublicKey = get("pbk"),
                ShortId = get("sid"),
                WsPath = get("path")
            };
            error = null;
            return true;
        }
    }
}
