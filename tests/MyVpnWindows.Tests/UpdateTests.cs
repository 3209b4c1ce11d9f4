/*
 * Tests the update path. It covers checking a signed offer from the server JSON, downloading the
 * installer from its mirrors, checking the file's hash and Authenticode result, and launching it.
 * It also covers the prompt flow that ties these steps together. MakeService swaps every outside
 * effect for state on the test instance. An Ed25519 key pair made with BouncyCastle for this run
 * signs the offers. FakeDownloader serves bytes from a dictionary, and _launched records installer
 * paths instead of running them. Signatures are made over ReleaseVerifier.BuildManifest, so they
 * match what the service checks. Tests that write files call TestAppData.Isolate first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// The key pair is generated once per test run and shared through a static field, so every
        /// signature matches TestKeyHex and no fixed key is needed.
        /// </summary>
        private static readonly AsymmetricCipherKeyPair KeyPair = MakeKeyPair();
        /// <summary>
        /// The encoded public key in hex, the form ReleaseVerifier.VerifySignature takes as its key
        /// argument.
        /// </summary>
        private static readonly string TestKeyHex =
            ReleaseVerifier.ToHex(((Ed25519PublicKeyParameters)KeyPair.Public).GetEncoded());

        private static readonly byte[] GoodBytes = Encoding.ASCII.GetBytes("installer v117");
        /// <summary>
        /// Offers claim this hash, and a downloaded installer is accepted only if its bytes hash to
        /// it.
        /// </summary>
        private static readonly string GoodSha = Sha(GoodBytes);

        /// <summary>
        /// xUnit builds a new instance for each test, so these fields reset to an empty downloader,
        /// no launches, a valid Authenticode result and a configured key.
        /// </summary>
        private readonly FakeDownloader _downloader = new FakeDownloader();
        private readonly List<string> _launched = new List<string>();
        private AuthenticodeResult _authenticode = AuthenticodeResult.Valid;
        private bool _keyConfigured = true;

        // The whole flow: offer checked, user agrees, installer downloaded, verified and launched.
        [Fact]
        public async Task UpdateAtStart_ChecksDownloadsVerifiesAndLaunches()
        {
            TestAppData.Isolate();
            UpdateService service = MakeService();
            _downloader.Files["https://cdn.example/setup.exe"] = GoodBytes;
            // The offer has no single download_url, only a one-entry download_urls list.
            string json = OfferJson(117, GoodSha, Sign("windows", 117, GoodSha), urls: new[] { "https://cdn.example/setup.exe" });

            // RunAsync takes three delegates: fetch the offer, ask the user, and install. Here the
            // user always agrees.
            UpdatePromptOutcome outcome = await UpdatePromptFlow.RunAsync(
                () => Task.FromResult(service.CheckOffer(json, "https://api.example")),
                offer => Task.FromResult(true),
                offer => service.DownloadVerifyAndLaunchAsync(offer));

            Assert.Equal(UpdatePromptOutcome.Installing, outcome);
            string launched = Assert.Single(_launched);
            // The launched file holds exactly the bytes that were served for the URL.
            Assert.Equal(GoodBytes, File.ReadAllBytes(launched));
        }

        [Theory]
        [InlineData(false, 117, false)] // no key configured
        [InlineData(true, 116, false)]  // not newer than the running version
        [InlineData(true, 117, true)]   // signature over another hash
        public void CheckOffer_RejectsOffer(bool keyConfigured, int versionCode, bool badSignature)
        {
            _keyConfigured = keyConfigured;
            // With badSignature the signature covers the hash of other bytes while the offer still
            // claims GoodSha, so the manifest does not match.
            string signed = badSignature ? Sha(new byte[] { 1 }) : GoodSha;
            string json = OfferJson(versionCode, GoodSha, Sign("windows", versionCode, signed), single: "https://cdn.example/a.exe");

            // Every rejection returns null rather than throwing.
            Assert.Null(MakeService().CheckOffer(json, "https://api.example"));
        }

        [Fact]
        public void CheckOffer_PutsSingleDownloadUrlFirstOnce()
        {
            UpdateService service = MakeService();
            string sig = Sign("windows", 117, GoodSha);

            // The single download_url is put first, then download_urls follow. When the same URL
            // appears in both, it is kept once. BaseUrl comes from the second argument.
            UpdateOffer joined = service.CheckOffer(
                OfferJson(117, GoodSha, sig, "https://a.example/s.exe", new[] { "https://b.example/s.exe" }), "https://api.example");
            UpdateOffer same = service.CheckOffer(
                OfferJson(117, GoodSha, sig, "https://b.example/s.exe", new[] { "https://b.example/s.exe" }), "https://api.example");

            Assert.Equal(new[] { "https://a.example/s.exe", "https://b.example/s.exe" }, joined.DownloadUrls);
            Assert.Equal("https://api.example", joined.BaseUrl);
            Assert.Equal(new[] { "https://b.example/s.exe" }, same.DownloadUrls);
        }

        [Fact]
        public async Task Download_SkipsMirrorWithWrongFileAndUsesNext()
        {
            TestAppData.Isolate();
            UpdateService service = MakeService();
            // The bad mirror serves different bytes, so its hash fails and the service moves on to
            // the next URL in order.
            _downloader.Files["https://bad.example/s.exe"] = Encoding.ASCII.GetBytes("tampered");
            _downloader.Files["https://good.example/s.exe"] = GoodBytes;

            UpdateInstallResult result = await service.DownloadVerifyAndLaunchAsync(
                Offer("https://bad.example/s.exe", "https://good.example/s.exe"));

            Assert.Equal(UpdateInstallResult.Launched, result);
            Assert.Equal(new[] { "https://bad.example/s.exe", "https://good.example/s.exe" }, _downloader.Requested);
            string launched = Assert.Single(_launched);
            Assert.Equal(GoodBytes, File.ReadAllBytes(launched));
            // Only the verified installer is left in UpdatesDir. The tampered download is not
            // kept.
            Assert.Equal(new[] { launched }, Directory.GetFiles(service.UpdatesDir));
        }

        [Fact]
        public async Task Download_ResolvesRelativeUrlAndSkipsPlainHttp()
        {
            TestAppData.Isolate();
            UpdateService service = MakeService();
            _downloader.Files["https://mirror.example/files/s.exe"] = GoodBytes;
            UpdateOffer offer = Offer("http://plain.example/s.exe", "/files/s.exe");
            offer.BaseUrl = "https://mirror.example";

            Assert.Equal(UpdateInstallResult.Launched, await service.DownloadVerifyAndLaunchAsync(offer));
            Assert.Equal(new[] { "https://mirror.example/files/s.exe" }, _downloader.Requested);
        }

        [Fact]
        public async Task Download_NoMirrorVerifies_GivesVerificationFailed()
        {
            TestAppData.Isolate();
            UpdateService service = MakeService();
            // missing.example has no entry in Files, so the fake reports failure the way a 404
            // would.
            _downloader.Files["https://bad.example/s.exe"] = Encoding.ASCII.GetBytes("tampered");

            UpdateInstallResult result = await service.DownloadVerifyAndLaunchAsync(
                Offer("https://bad.example/s.exe", "https://missing.example/s.exe"));

            Assert.Equal(UpdateInstallResult.VerificationFailed, result);
            Assert.Empty(_launched);
            // When every mirror fails, nothing is launched and no file is left behind.
            Assert.Empty(Directory.GetFiles(service.UpdatesDir));
        }

        /// <summary>
        /// Invalid is always rejected. Unsigned is accepted unless RequireAuthenticode is set.
        /// </summary>
        [Theory]
        [InlineData(AuthenticodeResult.Invalid, false, UpdateInstallResult.AuthenticodeRejected)]
        [InlineData(AuthenticodeResult.Unsigned, false, UpdateInstallResult.Launched)]
        [InlineData(AuthenticodeResult.Unsigned, true, UpdateInstallResult.AuthenticodeRejected)]
        public async Task Download_AppliesAuthenticodeResult(AuthenticodeResult authenticode, bool require, UpdateInstallResult expected)
        {
            TestAppData.Isolate();
            _authenticode = authenticode;
            UpdateService service = MakeService();
            service.RequireAuthenticode = require;
            _downloader.Files["https://good.example/s.exe"] = GoodBytes;

            Assert.Equal(expected, await service.DownloadVerifyAndLaunchAsync(Offer("https://good.example/s.exe")));
            bool launched = expected == UpdateInstallResult.Launched;
            Assert.Equal(launched ? 1 : 0, _launched.Count);
            // A rejected installer is removed from UpdatesDir as well as not being launched.
            Assert.Equal(launched ? 1 : 0, Directory.GetFiles(service.UpdatesDir).Length);
        }

        /// <summary>
        /// A null offer gives NoUpdate without asking. A declined prompt gives Postponed without
        /// installing. Any install result other than Launched gives UpdateFailed.
        /// </summary>
        [Theory]
        [InlineData(false, true, UpdateInstallResult.Launched, UpdatePromptOutcome.NoUpdate)]
        [InlineData(true, false, UpdateInstallResult.Launched, UpdatePromptOutcome.Postponed)]
        [InlineData(true, true, UpdateInstallResult.Launched, UpdatePromptOutcome.Installing)]
        [InlineData(true, true, UpdateInstallResult.VerificationFailed, UpdatePromptOutcome.UpdateFailed)]
        [InlineData(true, true, UpdateInstallResult.AuthenticodeRejected, UpdatePromptOutcome.UpdateFailed)]
        public async Task PromptFlow_Outcomes(bool hasOffer, bool userAgrees, UpdateInstallResult install, UpdatePromptOutcome expected)
        {
            int asked = 0, installed = 0;

            // Only the delegates' results matter here, so an empty UpdateOffer is enough.
            UpdatePromptOutcome outcome = await UpdatePromptFlow.RunAsync(
                () => Task.FromResult(hasOffer ? new UpdateOffer() : null),
                offer => { asked++; return Task.FromResult(userAgrees); },
                offer => { installed++; return Task.FromResult(install); });

            Assert.Equal(expected, outcome);
            Assert.Equal(hasOffer ? 1 : 0, asked);
            Assert.Equal(hasOffer && userAgrees ? 1 : 0, installed);
        }

        [Fact]
        public void VerifySignature_WithTestKey()
        {
            string sig = Sign("windows", 117, GoodSha);

            // The manifest lowercases platform and hash, so these still verify.
            Assert.True(ReleaseVerifier.VerifySignature(TestKeyHex, "Windows", 117, GoodSha.ToUpperInvariant(), sig));
            // The signature binds each field of the manifest, so changing the version, platform or
            // hash makes verification fail.
            Assert.False(ReleaseVerifier.VerifySignature(TestKeyHex, "windows", 118, GoodSha, sig));
            Assert.False(ReleaseVerifier.VerifySignature(TestKeyHex, "macos", 117, GoodSha, sig));
            Assert.False(ReleaseVerifier.VerifySignature(TestKeyHex, "windows", 117, Sha(new byte[] { 1 }), sig));
            Assert.False(ReleaseVerifier.VerifySignature(new string('0', 64), "windows", 117, GoodSha, sig));
        }

        /// <summary>
        /// Starts from CreateDefault and replaces every hook. VerifySignature checks against the
        /// run's test key rather than any built-in key.
        /// </summary>
        private UpdateService MakeService()
        {
            UpdateService service = UpdateService.CreateDefault();
            service.IsPublicKeyConfigured = () => _keyConfigured;
            service.VerifySignature = (p, v, h, s) => ReleaseVerifier.VerifySignature(TestKeyHex, p, v, h, s);
            service.VerifyAuthenticode = path => _authenticode;
            service.Downloader = _downloader;
            service.LaunchInstaller = path => _launched.Add(path);
            service.UpdatesDir = UpdateService.DefaultUpdatesDir;
            return service;
        }

        /// <summary>
        /// Builds a correctly signed version-117 offer with the given URLs in order, skipping JSON
        /// parsing.
        /// </summary>
        private static UpdateOffer Offer(params string[] urls)
        {
            return new UpdateOffer
            {
                VersionCode = 117,
                Sha256 = GoodSha,
                Signature = Sign("windows", 117, GoodSha),
                DownloadUrls = urls.ToList()
            };
        }

        /// <summary>
        /// Matches the fields of a server response. download_url is added only when single is
        /// given, so tests cover both the absent and the present case.
        /// </summary>
        private static string OfferJson(int versionCode, string sha, string sig, string single = null, string[] urls = null)
        {
            var root = new Dictionary<string, object>
            {
                { "update_available", true },
                { "platform", "windows" },
                { "version_name", "1.1.7" },
                { "version_code", versionCode },
                { "sha256_checksum", sha },
                { "signature", sig },
                { "download_urls", urls ?? new string[0] }
            };
            if (single != null)
                root["download_url"] = single;
            return new JavaScriptSerializer().Serialize(root);
        }

        /// <summary>
        /// Keys come from SecureRandom, so they differ on each run.
        /// </summary>
        private static AsymmetricCipherKeyPair MakeKeyPair()
        {
            var generator = new Ed25519KeyPairGenerator();
            generator.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            return generator.GenerateKeyPair();
        }

        /// <summary>
        /// Signs the UTF-8 bytes of the manifest for these fields and returns the signature as
        /// Base64, the encoding the offers carry.
        /// </summary>
        private static string Sign(string platform, int versionCode, string sha)
        {
            byte[] msg = Encoding.UTF8.GetBytes(ReleaseVerifier.BuildManifest(platform, versionCode, sha));
            var signer = new Ed25519Signer();
            signer.Init(true, KeyPair.Private);
            signer.BlockUpdate(msg, 0, msg.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }

        private static string Sha(byte[] data)
        {
            // Uses ReleaseVerifier.ToHex so the hash has the same text form that offers carry.
            using (SHA256 sha = SHA256.Create())
                return ReleaseVerifier.ToHex(sha.ComputeHash(data));
        }

        // Writes the bytes given for a URL; unknown URLs fail like a 404.
        private sealed class FakeDownloader : IUpdateDownloader
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly List<string> Requested = new List<string>();

            /// <summary>
            /// maxBytes and the token are ignored. The URL is recorded before the lookup, so
            /// Requested also lists mirrors that failed.
            /// </summary>
            public Task<bool> DownloadAsync(string url, string destinationPath, long maxBytes, CancellationToken ct)
            {
                Requested.Add(url);
                byte[] data;
                if (!Files.TryGetValue(url, out data))
                    return Task.FromResult(false);
                File.WriteAllBytes(destinationPath, data);
                return Task.FromResult(true);
            }
        }
    }
}
