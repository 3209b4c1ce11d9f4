using System;
using System.IO;
using Xunit;

// Tests share the process-wide app-data folder and the current language, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyVpnWindows.Tests
{
    internal static class TestAppData
    {
        /// <summary>
        /// Points SettingsManager.AppDataFolder at a fresh folder: Mono takes ApplicationData from
        /// XDG_CONFIG_HOME.
        /// </summary>
        public static string Isolate()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "myvpn-tests", Guid.NewGuid().ToString("N")));
            LocalizationManager.CurrentLanguage = "en";
            return SettingsManager.AppDataFolder;
        }
    }
}
