/*
 * Holds the helpers behind the About window. It builds the legal page URLs from a normalized page
 * language and opens links or the licenses folder through the shell. It also gives the translated
 * list of third-party components. A failure to open a link or the folder is written to AppLog and
 * never thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace MyVpnWindows
{
    /// <summary>
    /// Ссылки на юридические страницы сайта.
    /// Параметр ?lang выбирает языковую версию страницы.
    /// </summary>
    public static class LegalLinks
    {
        public const string SiteBaseUrl = "https://vpn-site.example";
        private static readonly string[] PageLangs = new[] { "de", "en", "ru", "uk" };

        /// <summary>
        /// Normalizes any UI language to a page language. Null becomes empty and falls back to
        /// "en", " RU " becomes "ru", and "fr" becomes "en".
        /// </summary>
        private static string PageLang(string lang)
        {
            string value = (lang ?? string.Empty).Trim().ToLowerInvariant();
            return PageLangs.Contains(value) ? value : "en";
        }

        public static string TermsUrl(string lang)
        {
            return SiteBaseUrl + "/terms?lang=" + PageLang(lang);
        }

        public static string PrivacyUrl(string lang)
        {
            return SiteBaseUrl + "/privacy?lang=" + PageLang(lang);
        }

        /// <summary>Impressum существует только на de и en страницах.</summary>
        public static string ImpressumUrl(string lang)
        {
            // Only "de" stays as it is. For example, "ru" and "uk" both give lang=en here, while
            // TermsUrl keeps them.
            return SiteBaseUrl + "/impressum?lang=" + (PageLang(lang) == "de" ? "de" : "en");
        }

        public static void Open(string url)
        {
            try
            {
                // UseShellExecute hands the URL to the system's default handler, such as a
                // browser. Only the exception type name is logged, not the URL or the message.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Write("Не удалось открыть ссылку: " + ex.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Реестр сторонних компонентов. Строки берутся из ключей локализации.
    /// </summary>
    public static class ThirdPartyComponents
    {
        public static readonly IReadOnlyList<string> LineKeys = new[]
        {
            "about_tp_singbox",
            "about_tp_wintun",
            "about_tp_bouncycastle",
            "about_tp_other"
        };

        public static IReadOnlyList<string> Lines()
        {
            // Keys are translated in their LineKeys order each time this is called, so the current
            // language is used.
            return LineKeys.Select(LocalizationManager.T).ToList();
        }
    }

    /// <summary>Папка с лицензиями сторонних компонентов.</summary>
    public static class LicensesFolder
    {
        public const string FolderName = "licenses";

        /// <summary>Файлы, ДОЛЖНЫЕ присутствовать.</summary>
        public static readonly IReadOnlyList<string> ExpectedFiles = new[]
        {
            @"sing-box\LICENSE",
            @"sing-box\GPL-3.0.txt",
            @"sing-box\SOURCE.txt",
            @"wintun\LICENSE.txt",
            @"bouncycastle\LICENSE.txt",
            "THIRD-PARTY-NOTICES.txt"
        };

        public static string PathFor(string baseDirectory)
        {
            // A null base directory gives the relative path "licenses", which then resolves
            // against the process's current directory.
            return System.IO.Path.Combine(baseDirectory ?? string.Empty, FolderName);
        }

        public static string DefaultPath
        {
            get { return PathFor(AppDomain.CurrentDomain.BaseDirectory); }
        }

        /// <summary>Открывает папку в проводнике; нет папки — запись в журнал, не краш.</summary>
        public static void Open()
        {
            // Resolves under the application base directory, which is the install folder rather
            // than the working directory.
            string dir = DefaultPath;
            if (!System.IO.Directory.Exists(dir))
            {
                AppLog.Write("Папка licenses не найдена в каталоге установки");
                return;
            }
            try
            {
                // Shell-executing a directory path opens it in the file manager.
                Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                AppLog.Write("Не удалось открыть папку licenses: " + ex.GetType().Name);
            }
        }
    }
}
