using System;
using System.Collections.Generic;
using System.IO;

namespace MyVpnWindows
{
    /// <summary>
    /// Целостность ядра (sing-box.exe, wintun.dll) перед запуском:
    /// эталонные SHA-256 лежат в core.sha256, зашитом в exe как ресурс.
    ///
    /// КЭШ ХЭШЕЙ. Ключ кэша — путь + длина + время записи: любое изменение
    /// файла сбрасывает проверенность и требует повторного хэширования.
    /// </summary>
    public static class CoreIntegrity
    {
        private const string ResourceName = "core.sha256";
        private static readonly object Sync = new object();
        /// <summary>
        /// Filled once by LoadExpected and never reloaded, even when it ends up empty.
        /// </summary>
        private static Dictionary<string, string> _expected; // имя файла -> hex SHA-256
        private static readonly Dictionary<string, string> VerifiedCache =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// null = все перечисленные файлы целы и их эталонные хэши известны.
        /// Иначе — строка-причина для ошибки UI/журнала.
        /// Файл без эталонного хэша = отказ (нечем сверить — выдавать нельзя).
        /// </summary>
        public static string VerifyFiles(string coreDir, params string[] fileNames)
        {
            Dictionary<string, string> expected = LoadExpected();
            // With no reference hashes nothing can be checked, so every call fails until the
            // process restarts.
            if (expected == null || expected.Count == 0)
                return LocalizationManager.T("err_core_ref_missing");

            // Stops at the first failing file and reports only that one. An empty list passes with
            // null.
            foreach (string name in fileNames)
            {
                string path = Path.Combine(coreDir, name);
                if (!File.Exists(path))
                    return string.Format(LocalizationManager.T("err_file_missing"), name);
                string want;
                if (!expected.TryGetValue(name, out want))
                    return string.Format(LocalizationManager.T("err_no_ref_hash"), name);

                // Кэш: ключ — реальный путь + длина + write-time.
                FileInfo fi = new FileInfo(path);
                // A replaced file normally changes its length or write time, which forces a fresh
                // hash.
                string cacheKey = path + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
                lock (Sync)
                {
                    string prev;
                    // The dictionary is keyed by path and holds the last verified key, so a
                    // mismatch triggers a fresh hash.
                    if (VerifiedCache.TryGetValue(path, out prev) && prev == cacheKey)
                        continue; // этот файл этим кэшем уже подтверждён
                }

                // Hashing runs outside the lock, so two threads may hash the same file
                // concurrently. Both results agree.
                string got = ReleaseVerifier.ComputeFileSha256(path);
                if (!string.Equals(got, want, StringComparison.OrdinalIgnoreCase))
                    return string.Format(LocalizationManager.T("err_hash_mismatch"), name);

                // Recorded only after a match, so failed files are hashed again on every call.
                lock (Sync) VerifiedCache[path] = cacheKey;
            }
            return null;
        }

        private static Dictionary<string, string> LoadExpected()
        {
            lock (Sync)
            {
                if (_expected != null) return _expected;
                Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream(ResourceName))
                    {
                        // A missing resource leaves the map empty. VerifyFiles then reports
                        // err_core_ref_missing.
                        if (stream != null)
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                string line;
                                while ((line = reader.ReadLine()) != null)
                                {
                                    line = line.Trim();
                                    if (line.Length == 0 || line.StartsWith("#")) continue;
                                    // Формат: "<hex>  <filename>" (как у sha256sum) или со звёздочкой.
                                    string[] parts = line.Split(new[] { ' ', '\t', '*' }, StringSplitOptions.RemoveEmptyEntries);
                                    // Example: "<64 hex>  sing-box.exe" or "<64 hex>
                                    // *sing-box.exe" both map "sing-box.exe" to the lowercased
                                    // hex. A later duplicate name overwrites an earlier one, and
                                    // lines with a hash of any other length are skipped.
                                    if (parts.Length >= 2 && parts[0].Length == 64)
                                        map[parts[1]] = parts[0].ToLowerInvariant();
                                }
                            }
                        }
                    }
                }
                catch { }
                _expected = map;
                return _expected;
            }
        }
    }
}
