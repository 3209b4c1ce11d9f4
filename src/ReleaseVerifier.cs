using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace MyVpnWindows
{
    /// <summary>
    /// Проверка релизов: Ed25519-подпись манифеста зашитым публичным ключом
    /// PublicKeyHex и SHA-256 файлов.
    /// </summary>
    public static class ReleaseVerifier
    {
        public const string PublicKeyHex =
            "52a29306dcdb93746ebe35df3751899fcdf94e571a99f763d0681f76463786ed";

        public const bool RequireAuthenticode = false;

        /// <summary>
        /// Первая строка подписываемого текста манифеста.
        /// </summary>
        public const string ManifestHeader = "GALTETRA-RELEASE-V1";

        /// <summary>
        /// true, если зашитый ключ — 32 байта в hex и не нулевая заглушка.
        /// </summary>
        public static bool IsPublicKeyConfigured
        {
            get
            {
                byte[] b = TryDecodeHex(PublicKeyHex);
                if (b == null || b.Length != 32) return false;
                foreach (byte x in b) if (x != 0) return true;
                return false;
            }
        }

        /// <summary>
        /// Каноничный текст манифеста, подписываемый Ed25519: по строке на поле с LF,
        /// включая концевой LF; номер версии — в инвариантной культуре.
        /// </summary>
        public static string BuildManifest(string platform, int versionCode, string sha256Hex)
        {
            // Example: ("Windows", 115, "AB12…") gives four lines: ManifestHeader,
            // "platform=windows", "version_code=115" and "sha256=ab12…", each ending in LF. The
            // signer must produce the same bytes, including the lowercasing and the final LF.
            return ManifestHeader + "\n"
                + "platform=" + (platform ?? string.Empty).ToLowerInvariant() + "\n"
                + "version_code=" + versionCode.ToString(CultureInfo.InvariantCulture) + "\n"
                + "sha256=" + (sha256Hex ?? string.Empty).ToLowerInvariant() + "\n";
        }

        /// <summary>
        /// Проверяет Ed25519-подпись манифеста зашитым ключом PublicKeyHex.
        /// </summary>
        public static bool VerifySignature(string platform, int versionCode, string sha256Hex, string signatureBase64)
        {
            return VerifySignature(PublicKeyHex, platform, versionCode, sha256Hex, signatureBase64);
        }

        /// <summary>
        /// Проверка подписи с явно переданным публичным ключом: подпись
        /// 64 байта над UTF-8 байтами манифеста, ключ из 32 байт hex; всё иное —
        /// false, НИКОГДА не исключение. Нулевой ключ-заглушка всегда даёт false.
        /// </summary>
        public static bool VerifySignature(string publicKeyHex, string platform, int versionCode,
            string sha256Hex, string signatureBase64)
        {
            try
            {
                byte[] pub = TryDecodeHex(publicKeyHex);
                if (pub == null || pub.Length != 32) return false; // ключ не настроен
                bool allZero = true;
                foreach (byte x in pub) if (x != 0) { allZero = false; break; }
                if (allZero) return false; // нулевой ключ-заглушка

                // These checks return early so that blank input never reaches the Base64 decoder.
                if (string.IsNullOrWhiteSpace(signatureBase64) || string.IsNullOrWhiteSpace(sha256Hex))
                    return false;
                // Invalid Base64 throws FormatException, which the catch below turns into false.
                byte[] sig = Convert.FromBase64String(signatureBase64.Trim());
                // Ed25519 signatures are always 64 bytes, so any other length cannot verify.
                if (sig.Length != 64) return false;

                // The manifest is rebuilt from the arguments rather than taken from the sender, so
                // every field is covered by the signature.
                byte[] msg = Encoding.UTF8.GetBytes(BuildManifest(platform, versionCode, sha256Hex));
                Ed25519Signer verifier = new Ed25519Signer();
                verifier.Init(false, new Ed25519PublicKeyParameters(pub, 0));
                verifier.BlockUpdate(msg, 0, msg.Length);
                return verifier.VerifySignature(sig);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// SHA-256 файла.
        /// </summary>
        public static string ComputeFileSha256(string filePath)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                return ToHex(sha.ComputeHash(fs));
            }
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, matching the lowercased hashes from
        /// core.sha256. For example, {0x0A, 0xFF} becomes "0aff".
        /// </summary>
        public static string ToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static byte[] TryDecodeHex(string hex)
        {
            // Returns null for null, empty or odd-length input, and for any non-hex character.
            // Both letter cases are accepted: "0aFf" gives {0x0A, 0xFF}.
            if (string.IsNullOrEmpty(hex) || hex.Length % 2 != 0) return null;
            byte[] data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
            {
                int hi = HexVal(hex[2 * i]);
                int lo = HexVal(hex[2 * i + 1]);
                if (hi < 0 || lo < 0) return null;
                data[i] = (byte)((hi << 4) | lo);
            }
            return data;
        }

        private static int HexVal(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }
    }
}
