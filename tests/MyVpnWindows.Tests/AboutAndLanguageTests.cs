/*
 * Tests the language helpers and AppLog: legal-link URLs per language, normalising of the assigned
 * language code, translation fallback, right-to-left detection, and the size-capped log file. Each
 * test first calls TestAppData.Isolate. Dispose sets the language back to en because
 * LocalizationManager.CurrentLanguage is static and would otherwise carry into later tests.
 */
using System;
using System.IO;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class AboutAndLanguageTests : IDisposable
    {
        public AboutAndLanguageTests()
        {
            TestAppData.Isolate();
        }

        public void Dispose()
        {
            LocalizationManager.CurrentLanguage = "en";
        }

        // The links the About window opens for the app's language; the Impressum exists only in de and en.
        [Theory]
        [InlineData("de", "de", "de")]
        [InlineData("en", "en", "en")]
        [InlineData(" RU ", "ru", "en")]
        [InlineData("uk", "uk", "en")]
        [InlineData("fr", "en", "en")]
        [InlineData(null, "en", "en")]
        public void LegalLinks_PerLanguage(string lang, string pageLang, string impressumLang)
        {
            string site = LegalLinks.SiteBaseUrl;

            // The rows trace the rules: " RU " gives lang=ru for terms and privacy but en for the
            // Impressum, while "fr" and null give en for every page.
            Assert.Equal(site + "/terms?lang=" + pageLang, LegalLinks.TermsUrl(lang));
            Assert.Equal(site + "/privacy?lang=" + pageLang, LegalLinks.PrivacyUrl(lang));
            Assert.Equal(site + "/impressum?lang=" + impressumLang, LegalLinks.ImpressumUrl(lang));
        }

        [Theory]
        [InlineData(" RU ", "ru")]
        [InlineData("DE", "de")]
        [InlineData("xx", "en")]
        [InlineData("fr-FR", "en")]
        [InlineData(null, "en")]
        public void CurrentLanguage_Normalises(string assigned, string expected)
        {
            // Assigning normalises: a code is trimmed and lower-cased and kept only if known, so
            // "xx" and a regional code such as "fr-FR" read back as en.
            LocalizationManager.CurrentLanguage = assigned;

            Assert.Equal(expected, LocalizationManager.CurrentLanguage);
        }

        [Fact]
        public void T_FallsBackToEnglishThenKey()
        {
            string english = LocalizationManager.T("err_invoice");

            // Russian must have its own err_invoice text, or the fallback checks below could not
            // tell a translation from English.
            LocalizationManager.CurrentLanguage = "ru";
            Assert.NotEqual(english, LocalizationManager.T("err_invoice"));

            // The "fa" table has no err_ keys.
            LocalizationManager.CurrentLanguage = "fa";
            Assert.Equal(english, LocalizationManager.T("err_invoice"));
            // A key found in no table comes back as the key itself.
            Assert.Equal("no_such_key", LocalizationManager.T("no_such_key"));
        }

        [Theory]
        [InlineData("ar", true)]
        [InlineData(" FA", true)]
        [InlineData("ur", true)]
        [InlineData("en", false)]
        [InlineData("ru", false)]
        [InlineData(null, false)]
        public void IsRtlLanguage_ForRightToLeftCodes(string code, bool expected)
        {
            // Codes are trimmed and compared without case, so " FA" counts, and null gives false
            // rather than throwing.
            Assert.Equal(expected, LocalizationManager.IsRtlLanguage(code));
        }

        [Fact]
        public void AppLog_AppendsLines()
        {
            AppLog.Write("first");
            AppLog.Write("  ");
            AppLog.Write("second");

            string[] lines = File.ReadAllLines(AppLog.FilePath);
            // The whitespace-only message writes nothing, so three writes give two lines.
            Assert.Equal(2, lines.Length);
            // Each line starts with a bracketed yyyy-MM-dd HH:mm:ss timestamp.
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] first$", lines[0]);
            Assert.EndsWith("] second", lines[1]);
        }

        [Fact]
        public void AppLog_StartsOverPastLimit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(AppLog.FilePath));
            // One character over 256 KiB; the next write must start the file over rather than
            // append, leaving only its own line.
            File.WriteAllText(AppLog.FilePath, new string('x', 256 * 1024 + 1));

            AppLog.Write("fresh");

            Assert.EndsWith("] fresh", Assert.Single(File.ReadAllLines(AppLog.FilePath)));
        }
    }
}
