/*
 * xUnit tests for manifest signature checks, manifest validation, news feed parsing and plain-text
 * output, link classification, and the JSON reader and writer. Signatures use an Ed25519 key
 * generated once per test run. The Verify helper signs a manifest built by ManifestJson and checks
 * it against a trusted-key list that holds only Priv's public half, under key id "test" and
 * channel "stable". Its default clock lies between the manifest's created and expires stamps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Org.BouncyCastle.Security;
using Reborn.Core;
using Xunit;
using Bc = Org.BouncyCastle.Math.EC.Rfc8032.Ed25519;

namespace Reborn.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// A JSON fragment with a well-formed 64-hex-digit sha256 and a size of 1, appended to each
        /// file entry. Each test then fails, if at all, on the rule it targets.
        /// </summary>
        const string Sha = "\"sha256\":\"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa\",\"size\":1";

        /// <summary>
        /// Builds a schema-1 manifest with fixed created/expires stamps, one base URL, data_ini
        /// listing a.grf, and a lang option whose values are cz and en. files goes inside the files
        /// array. extra is appended raw after that array, so it must start with a comma.
        /// </summary>
        static string ManifestJson(string files, string extra = "", long version = 5, string channel = "stable",
                                   string product = "reborn", string keyId = "test")
        {
            return "{\"schema\":1,\"product\":\"" + product + "\",\"channel\":\"" + channel + "\",\"version\":" + version
                + ",\"created\":\"2026-01-01T00:00:00Z\",\"expires\":\"2026-02-01T00:00:00Z\",\"key_id\":\"" + keyId + "\""
                + ",\"base_urls\":[\"http://127.0.0.1/o/\"],\"data_ini\":[\"a.grf\"]"
                + ",\"options\":{\"lang\":{\"default\":\"cz\",\"values\":{\"cz\":\"Čeština\",\"en\":\"English\"}}}"
                + ",\"files\":[" + files + "]" + extra + "}";
        }

        /// <summary>
        /// Generated once for the class. Verify always trusts the public key of this key, so
        /// signing with any other key must be refused.
        /// </summary>
        static readonly byte[] Priv = NewKey();
        static byte[] NewKey()
        {
            var k = new byte[32];
            Bc.GeneratePrivateKey(new SecureRandom(), k);
            return k;
        }
        static string PubHex(byte[] priv)
        {
            var pub = new byte[32];
            Bc.GeneratePublicKey(priv, 0, pub, 0);
            // Gives uppercase hex, unlike Release.ToHex in PatchServer, which lowercases.
            return BitConverter.ToString(pub).Replace("-", "");
        }
        static byte[] Sign(byte[] priv, byte[] body)
        {
            var sig = new byte[64];
            Bc.Sign(priv, 0, body, 0, body.Length, sig, 0);
            return sig;
        }

        /// <summary>
        /// The signature always covers the untampered body. tamper replaces only the bytes handed
        /// to the verifier, which produces a signature mismatch.
        /// </summary>
        static VerifiedManifest Verify(string json, byte[] priv = null, long lastAccepted = 0, string keyId = "test",
                                       DateTime? now = null, byte[] tamper = null)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] sig = Sign(priv ?? Priv, body);
            return ManifestVerifier.Verify(tamper ?? body, sig, new List<TrustedKey> { new TrustedKey(keyId, PubHex(Priv)) },
                "stable", lastAccepted, now ?? new DateTime(2026, 1, 15));
        }

        [Fact]
        public void Verify_AcceptsReleaseSignedByHandedInKey_AndFlagsExpiry()
        {
            string json = ManifestJson("{\"path\":\"a.grf\",\"mode\":\"managed\"," + Sha + "}");
            // lastAccepted equal to the manifest version (5) is accepted, so only a lower version
            // counts as a rollback.
            var vm = Verify(json, lastAccepted: 5);
            Assert.Equal("test", vm.KeyId);
            Assert.Equal(5, vm.Manifest.Version);
            Assert.False(vm.Expired);
            // A clock past expires marks the result Expired instead of throwing.
            Assert.True(Verify(json, now: new DateTime(2026, 3, 1)).Expired);
        }

        [Theory]
        [InlineData("tampered")]
        [InlineData("otherkey")]
        [InlineData("channel")]
        [InlineData("product")]
        [InlineData("rollback")]
        [InlineData("keyid")]
        public void Verify_Refuses(string what)
        {
            // Each case changes exactly one input. For "keyid" the manifest names key "jiny" while
            // the trusted key is "test".
            string json = ManifestJson("", channel: what == "channel" ? "beta" : "stable",
                product: what == "product" ? "other" : "reborn", keyId: what == "keyid" ? "jiny" : "test");
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] tampered = null;
            // With empty files and extra, the body ends in "[]}", so this flips the low bit of the
            // "[" and turns it into "Z".
            if (what == "tampered") { tampered = (byte[])body.Clone(); tampered[tampered.Length - 3] ^= 1; }
            // For "rollback", lastAccepted 6 is above the manifest's version 5.
            Assert.Throws<ManifestException>(() => Verify(json, what == "otherkey" ? NewKey() : Priv,
                what == "rollback" ? 6 : 0, tamper: tampered));
        }

        [Fact]
        public void Verify_DefaultKeysRefuseTestSignedRelease()
        {
            // The manifest claims a key id from the default list but is signed with the test key.
            byte[] body = Encoding.UTF8.GetBytes(ManifestJson("", keyId: "reborn-2026-a"));
            var e = Assert.Throws<ManifestException>(() => ManifestVerifier.Verify(body, Sign(Priv, body),
                TrustedKeys.Default(), "stable", 0, DateTime.UtcNow));
            // The text means "manifest signature is invalid". It ties the refusal to the signature
            // check rather than to another rule.
            Assert.Contains("Podpis manifestu je neplatný", e.Message);
        }

        /// <summary>
        /// Each entry breaks one rule, and message is a substring of the expected error: a path
        /// leaving the install, an unknown mode, an option value not listed (de), a zip archive
        /// without mode once, a data_ini GRF outside the root, paths differing only in letter case,
        /// and a malformed sha256.
        /// </summary>
        [Theory]
        [InlineData("{\"path\":\"../a.grf\",\"mode\":\"managed\"," + Sha + "}", "odmítnuta")]
        [InlineData("{\"path\":\"a.grf\",\"mode\":\"sometimes\"," + Sha + "}", "neznámý mode")]
        [InlineData("{\"path\":\"a.grf\",\"mode\":\"optional\",\"option\":\"lang=de\"," + Sha + "}", "neznámá volba")]
        [InlineData("{\"path\":\"d/\",\"archive\":\"zip\",\"mode\":\"managed\",\"unpacked_size\":1,\"count\":1," + Sha + "}", "archiv jen s mode once")]
        [InlineData("{\"path\":\"d/a.grf\",\"data_ini\":true,\"mode\":\"managed\"," + Sha + "}", "GRF v kořeni")]
        [InlineData("{\"path\":\"a.grf\",\"mode\":\"managed\"," + Sha + "},{\"path\":\"A.grf\",\"mode\":\"once\"," + Sha + "}", "Duplicitní")]
        [InlineData("{\"path\":\"a.grf\",\"mode\":\"managed\",\"sha256\":\"AB\",\"size\":1}", "neplatný sha256")]
        public void Parse_RefusesInvalidManifest(string files, string message)
        {
            var e = Assert.Throws<ManifestException>(() => Manifest.Parse(Encoding.UTF8.GetBytes(ManifestJson(files))));
            Assert.Contains(message, e.Message);
        }

        [Fact]
        public void Parse_SkipsFilesForNewerLauncher_AndReadsOnlyMetadataOfNewerSchema()
        {
            // Entries under files_ext carry min_launcher. The one requiring 3.10.0 is dropped
            // without failing the parse, and the one requiring 3.1.0 is kept.
            var m = Manifest.Parse(Encoding.UTF8.GetBytes(ManifestJson("", ",\"files_ext\":["
                + "{\"path\":\"new.dat\",\"min_launcher\":\"3.10.0\",\"mode\":\"managed\"," + Sha + "},"
                + "{\"path\":\"ok.dat\",\"min_launcher\":\"3.1.0\",\"mode\":\"managed\"," + Sha + "}]")));
            Assert.Equal(new[] { "ok.dat" }, m.Files.ConvertAll(f => f.Path).ToArray());

            // Schema 2 with an invalid path still parses: the version is read, SchemaTooNew is set
            // and no file entries are checked or returned.
            var future = Manifest.Parse(Encoding.UTF8.GetBytes(
                ManifestJson("{\"path\":\"../bad\"}").Replace("\"schema\":1", "\"schema\":2")));
            Assert.True(future.SchemaTooNew);
            Assert.Equal(5, future.Version);
            Assert.Empty(future.Files);
        }

        [Fact]
        public void News_ParseAndPlainText()
        {
            // The runs cover bold text, a line break, a restart marker whose own text "x" does not
            // appear in the output, and a javascript link.
            var f = NewsFeed.Parse(Encoding.UTF8.GetBytes("{\"servers\":["
                + "{\"id\":\"renewal\",\"name\":\"Renewal\",\"online\":true,\"players\":12,\"vendors\":3,\"last_restart\":\"dnes\"},"
                + "{\"id\":\"classic\",\"name\":\"Classic\",\"online\":false}],"
                + "\"news\":[{\"server\":\"renewal\",\"date\":\"1.12.\",\"author\":\"GM\",\"runs\":["
                + "{\"t\":\"Patch\",\"b\":true},{\"br\":true},{\"restart\":true,\"t\":\"x\"},"
                + "{\"t\":\" web\",\"href\":\"javascript:alert(1)\"}]}]}"));
            Assert.Null(f.Items[0].Spans[3].Url);
            // Trace: an online server lists players, vendors and restart; an offline one shows
            // only OFFLINE. Bold renders as *Patch*, br as a newline, and the restart run as a
            // fixed sentence ("After server restart."). The rejected link keeps only its text, and
            // the author follows in brackets.
            Assert.Equal("Renewal: ONLINE, hráčů 12, obchodníků 3, restart dnes\nClassic: OFFLINE\n"
                + "\n1.12. [renewal] *Patch*\nPo restartu serveru. web [GM]\n", f.ToPlainText());
        }

        /// <summary>
        /// Only https on the default port to the listed host or its www subdomain is trusted. Plain
        /// http, another port or a lookalike host needs confirmation. A script scheme or embedded
        /// credentials is rejected.
        /// </summary>
        [Theory]
        [InlineData("https://gameserver.example/forum", LinkKind.Trusted)]
        [InlineData("https://www.gameserver.example/", LinkKind.Trusted)]
        [InlineData("http://gameserver.example/", LinkKind.NeedsConfirm)]
        [InlineData("https://gameserver.example:8443/", LinkKind.NeedsConfirm)]
        [InlineData("https://evilgameserver.example/", LinkKind.NeedsConfirm)]
        [InlineData("javascript:alert(1)", LinkKind.Rejected)]
        [InlineData("https://user:pw@gameserver.example/", LinkKind.Rejected)]
        public void LinkPolicy_Classify(string url, LinkKind kind)
        {
            Assert.Equal(kind, LinkPolicy.Classify(url));
        }

        /// <summary>
        /// Cases: a duplicate key, a lone high-surrogate escape, trailing text after the value, and
        /// nesting 100 arrays deep, which must already exceed the parser's depth limit.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,\"a\":2}")]
        [InlineData("\"\\ud800\"")]
        [InlineData("{} x")]
        [InlineData("deep")]
        public void Json_ParseErrors(string json)
        {
            if (json == "deep") json = new string('[', 100) + new string(']', 100);
            Assert.Throws<JsonException>(() => JsonValue.Parse(json));
        }

        [Fact]
        public void Json_WriteParseRoundTrip()
        {
            // The string covers a quote, a non-ASCII letter, a backslash, a newline, a control
            // character and a character outside the BMP.
            var v = JsonValue.NewObject().Set("t", JsonValue.Str("\"ř\\\n\u0001😀"))
                .Set("a", JsonValue.NewArray().Add(JsonValue.Num(-5)).Add(JsonValue.Bool(true)).Add(JsonValue.Null));
            foreach (bool indent in new[] { true, false })
                Assert.Equal(v.ToJson(false), JsonValue.Parse(v.ToJson(indent)).ToJson(false));
            // The embedded newline must therefore appear escaped in compact output.
            Assert.DoesNotContain("\n", v.ToJson(false));
        }
    }
}
