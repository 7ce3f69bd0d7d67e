/*
 * Integration tests that run LauncherEngine against a real HTTP server on the loopback address.
 * Each test instance builds a release with PatchServer's Release class in its own temp folder and
 * serves that folder with Server. An engine then receives the release's public key. Update bundles
 * the usual sequence: Publish re-signs the current manifest, a new engine with a WebTransport
 * fetches it, and the update runs. Tests can therefore keep editing rel.Manifest between runs.
 * Dispose stops the server and removes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Reborn.Core;
using Reborn.Stubs;
using Xunit;

namespace Reborn.Tests
{
    /// <summary>Vydání z PatchServer stand-inu servírované na 127.0.0.1, klíč předaný v EngineConfig.Keys.</summary>
    public sealed class EngineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance per test, so each test gets its own folder, port and
        /// release key.
        /// </summary>
        readonly string tmp = Path.Combine(Path.GetTempPath(), "reborn-" + Guid.NewGuid().ToString("N"));
        readonly string dir, url;
        readonly Server server;
        readonly Release rel;
        readonly CancellationToken ct = CancellationToken.None;

        public EngineTests()
        {
            dir = Path.Combine(tmp, "game");
            // Binding to port 0 lets the OS pick a free port, which is released again and then
            // handed to Server.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            url = "http://127.0.0.1:" + port + "/";
            // Server and Release share the srv folder, so objects and manifests written by Publish
            // are served directly. Missing paths answer 404.
            server = new Server(Path.Combine(tmp, "srv"), port);
            rel = new Release(Path.Combine(tmp, "srv"), url, 1, "test");
            // Listed before any AddFile, so data.ini gets data.grf at index 0 and rdata.grf after
            // it.
            rel.Manifest["data_ini"].Add(S("data.grf"));
        }

        public void Dispose()
        {
            server.Dispose();
            try { Directory.Delete(tmp, true); } catch (IOException) { }
        }

        static byte[] B(string s) { return Encoding.UTF8.GetBytes(s); }
        static JsonValue S(string s) { return JsonValue.Str(s); }
        string Read(string p) { return File.ReadAllText(Path.Combine(dir, p)); }
        bool Has(string p) { return File.Exists(Path.Combine(dir, p)); }

        /// <summary>
        /// Changes the mode after AddFile set "managed". It returns the entry already placed in the
        /// manifest, so later Set calls by a test still reach the next Publish.
        /// </summary>
        JsonValue Add(string path, string content, string mode = "managed")
        {
            return rel.AddFile(path, B(content)).Set("mode", S(mode));
        }

        EngineConfig Config()
        {
            // LauncherVersion 3.1.0 meets the launcher entries' min_version in these tests.
            return new EngineConfig { LauncherVersion = "3.1.0", Keys = new List<TrustedKey> { new TrustedKey(rel.KeyId, rel.PublicKeyHex) } };
        }

        LauncherEngine Engine()
        {
            var cfg = Config();
            cfg.Roots = new List<string> { url };
            return new LauncherEngine(dir, cfg, new WebTransport());
        }

        /// <summary>
        /// The state callback runs after the engine is built and before the manifest is fetched. A
        /// test can use it to change server, options or flags for that run.
        /// </summary>
        UpdateResult Update(CheckMode mode = CheckMode.Quick, bool replaceAdopted = false, Action<LauncherState> state = null)
        {
            rel.Publish();
            var e = Engine();
            if (state != null) state(e.State);
            return e.Update(e.FetchManifest(ct).Manifest, mode, replaceAdopted, null, ct);
        }

        /// <summary>
        /// Takes name/content pairs: Zip("a.txt", "A") yields one entry a.txt containing A.
        /// </summary>
        static byte[] Zip(params string[] nameContent)
        {
            var ms = new MemoryStream();
            using (var z = new ZipArchive(ms, ZipArchiveMode.Create))
                for (int i = 0; i < nameContent.Length; i += 2)
                    using (var s = z.CreateEntry(nameContent[i]).Open()) s.Write(B(nameContent[i + 1]), 0, nameContent[i + 1].Length);
            return ms.ToArray();
        }

        [Fact]
        public void InstallerSequence_InstallsRelease()
        {
            Add("rdata.grf", "grf");
            Add("data/x.txt", "x");
            // Archive entry for folder skin/: unpacked_size 2 matches the bytes "A" plus "B", and
            // count 2 matches the two entries.
            rel.Manifest["files"].Add(rel.Object(Zip("a.txt", "A", "sub/b.txt", "B")).Set("path", S("skin/"))
                .Set("mode", S("once")).Set("archive", S("zip")).Set("unpacked_size", JsonValue.Num(2)).Set("count", JsonValue.Num(2)));
            rel.Manifest.Set("launcher", rel.Object(B("exe")).Set("version", S("3.1.0")).Set("min_version", S("3.1.0")));
            rel.Publish();

            // jako pracovní vlákno SetupForm.Start
            var cfg = Config();
            cfg.Roots = new List<string> { url };
            var run = new LauncherEngine(dir, cfg, new WebTransport { UserAgent = "RebornSetup/3.1.0" });
            run.Migrate();
            run.State.MainServer = "classic"; run.State.Save(dir);
            Manifest m = run.FetchManifest(ct).Manifest;
            Plan plan = run.BuildPlan(m, CheckMode.Quick, false, null, ct);
            Assert.Null(Install.CheckSpace(dir, plan));
            UpdateResult res = run.Execute(m, plan, null, ct);
            string exe = Install.InstallLauncher(run, m, ct);

            // Three objects: rdata.grf, data/x.txt and the skin archive. The launcher comes
            // separately through InstallLauncher.
            Assert.Equal(3, res.Downloaded);
            Assert.Equal("grf", Read("rdata.grf"));
            Assert.Equal("x", Read("data/x.txt"));
            Assert.Equal("B", Read("skin/sub/b.txt"));
            Assert.Equal("[Data]\r\n0=data.grf\r\n1=rdata.grf\r\n", Read("data.ini"));
            Assert.Equal(Path.Combine(dir, "Reborn.exe"), exe);
            Assert.Equal("exe", Read("Reborn.exe"));
            var st = LauncherState.Load(dir);
            Assert.Equal("classic", st.MainServer);
            // The accepted release version is recorded per channel, here version 1 for stable.
            Assert.Equal(1, st.GetLastVersion("stable"));
            Assert.True(st.HashCache.ContainsKey("data/x.txt"));
        }

        [Fact]
        public void Update_RepairsManagedFiles_LeavesOnceFiles_AppliesRemove()
        {
            Add("m.txt", "managed");
            Add("o.txt", "once", "once");
            rel.Manifest.Set("remove", JsonValue.NewArray().Add(S("junk.txt")).Add(S("olddir/")));
            // A first run fetches both files, and a second run with nothing changed downloads
            // nothing.
            Assert.Equal(2, Update().Downloaded);
            Assert.Equal(0, Update().Downloaded);

            File.WriteAllText(Path.Combine(dir, "m.txt"), "damaged!");
            // A once file changed by the player must survive later updates.
            File.WriteAllText(Path.Combine(dir, "o.txt"), "player's");
            // junk.txt holds the same content as the new n.txt ("nn"), so it can supply n.txt.
            File.WriteAllText(Path.Combine(dir, "junk.txt"), "nn");
            Directory.CreateDirectory(Path.Combine(dir, "olddir"));
            File.WriteAllText(Path.Combine(dir, "olddir", "f"), "f");
            Add("n.txt", "nn");
            var r = Update();
            Assert.Equal(1, r.Downloaded);   // n.txt vznikl přesunem junk.txt (MoveTo)
            Assert.Equal(2, r.Deleted);
            Assert.Equal("managed", Read("m.txt"));
            Assert.Equal("player's", Read("o.txt"));
            Assert.Equal("nn", Read("n.txt"));
            Assert.False(Has("junk.txt"));
            Assert.False(Directory.Exists(Path.Combine(dir, "olddir")));

            // Quick věří cache (stejná velikost i čas), oprava (Full) hashuje
            string p = Path.Combine(dir, "m.txt");
            // "managed" and "MANAGED" are both 7 bytes. With the same modification time, the size
            // and time a Quick check compares stay unchanged.
            var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            File.SetLastWriteTimeUtc(p, t);
            // The time was changed, so this run rechecks m.txt and records the new time in the
            // cache.
            Assert.Equal(0, Update().Downloaded);
            File.WriteAllText(p, "MANAGED");
            File.SetLastWriteTimeUtc(p, t);
            Assert.Equal(0, Update().Downloaded);
            Assert.Equal(1, Update(CheckMode.Full).Downloaded);
            Assert.Equal("managed", Read("m.txt"));
        }

        [Fact]
        public void Update_FollowsOptionsServerFilesPresentAndVariants()
        {
            rel.Manifest.Set("options", JsonValue.NewObject().Set("lang", JsonValue.NewObject().Set("default", S("cz"))
                .Set("values", JsonValue.NewObject().Set("cz", S("Čeština")).Set("en", S("English")))));
            Add("lang.txt", "cz", "optional").Set("option", S("lang=cz"));
            Add("lang.txt", "en", "optional").Set("option", S("lang=en"));
            Add("classic.txt", "c").Set("if_server", S("classic"));
            Add("ifx.txt", "i").Set("if_exists", S("marker.txt"));
            Add("alt.txt", "base").Set("alt", JsonValue.NewArray().Add(rel.Object(B("alt")).Set("if_exists", S("marker.txt"))));
            JsonValue shake = rel.Object(B("shake"));
            Add("var.txt", "plain").Set("variants", JsonValue.NewObject().Set("antishake", shake));

            Update(state: s => s.MainServer = "renewal");
            Assert.Equal("cz", Read("lang.txt"));
            Assert.False(Has("classic.txt"));
            Assert.False(Has("ifx.txt"));
            Assert.Equal("base", Read("alt.txt"));
            Assert.Equal("plain", Read("var.txt"));
            // Even unselected, the variant object is fetched into RebornUpdate/store under its
            // hash.
            Assert.True(File.Exists(Path.Combine(dir, "RebornUpdate", "store", shake.ReqStr("sha256"))));

            File.WriteAllText(Path.Combine(dir, "marker.txt"), "");
            // The marker now exists, and the server, lang option and antishake flag all change.
            // Every conditional file switches in this single run.
            var r = Update(state: s => { s.MainServer = "classic"; s.Options["lang"] = "en"; s.Flags.Add("antishake"); });
            Assert.Equal("en", Read("lang.txt"));
            Assert.Equal("c", Read("classic.txt"));
            Assert.Equal("i", Read("ifx.txt"));
            Assert.Equal("alt", Read("alt.txt"));
            Assert.Equal("shake", Read("var.txt"));
            Assert.Contains(r.Plan.Items, it => it.Path == "var.txt" && it.FromStore);

            r = Update(state: s => { s.MainServer = "renewal"; s.Flags.Clear(); });
            Assert.False(Has("classic.txt"));
            Assert.Equal("plain", Read("var.txt"));
            // Switching back removes classic.txt and restores plain content with zero bytes
            // downloaded.
            Assert.Equal(0, r.Plan.DownloadBytes);
        }

        [Fact]
        public void FetchManifest_RefusesRollback_AndFallsBackToCache()
        {
            Add("a.txt", "a");
            // Version 5 is accepted first; republishing 4 then simulates a rollback on the server.
            rel.Manifest.Set("version", JsonValue.Num(5));
            Update();
            rel.Manifest.Set("version", JsonValue.Num(4));
            rel.Publish();
            var e = Engine();
            // The rollback is refused, and the engine falls back to the cached manifest at version
            // 5.
            Assert.Equal(5, e.FetchManifest(ct).Manifest.Version);
            Assert.True(e.LastManifestFromCache);
            File.Delete(Path.Combine(dir, "RebornUpdate", "manifest-stable.json"));
            // Without the cache the refusal surfaces; the message means "older version".
            Assert.Contains("starší verzi", Assert.Throws<DownloadException>(() => Engine().FetchManifest(ct)).Message);

            rel.Manifest.Set("version", JsonValue.Num(6));
            Update();
            // With the server stopped, the fetch fails, and the cached version 6 is used.
            server.Dispose();
            e = Engine();
            Assert.Equal(6, e.FetchManifest(ct).Manifest.Version);
            Assert.True(e.LastManifestFromCache);
        }

        [Fact]
        public void Fetch_TriesNextBaseUrl_AndFailsWhenAllFail()
        {
            string sha = Add("a.txt", "good").ReqStr("sha256");
            // bad/ mirrors the objects/ layout of <first two hex digits>/<hash>.gz but holds
            // non-gzip bytes. Unpacking fails there, and Fetch moves on to objects/.
            string bad = Path.Combine(tmp, "srv", "bad", sha.Substring(0, 2), sha + ".gz");
            Directory.CreateDirectory(Path.GetDirectoryName(bad));
            File.WriteAllBytes(bad, B("not gzip"));
            rel.Manifest.Set("base_urls", JsonValue.NewArray().Add(S(url + "bad/")).Add(S(url + "objects/")));
            Update();
            Assert.Equal("good", Read("a.txt"));

            // Deleting the file forces another download. With bad/ corrupt and none/ answering
            // 404, every URL fails.
            File.Delete(Path.Combine(dir, "a.txt"));
            rel.Manifest.Set("base_urls", JsonValue.NewArray().Add(S(url + "bad/")).Add(S(url + "none/")));
            Assert.Throws<DownloadException>(() => Update());
        }

        [Fact]
        public void Adopted_KeptByInstaller_ReplacedOnRequest()
        {
            Directory.CreateDirectory(dir);
            // Files left by another patcher, including reexe.exe, make Migrate adopt the folder.
            File.WriteAllText(Path.Combine(dir, "reexe.exe"), "old");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "old patcher");
            Add("a.txt", "new");
            rel.Publish();
            Assert.NotNull(Engine().Migrate());
            var r = Update();
            Assert.Equal("old patcher", Read("a.txt"));
            // By default the adopted a.txt is kept and one warning is reported; replaceAdopted
            // overwrites it.
            Assert.Single(r.Plan.Warnings);
            Update(replaceAdopted: true);
            Assert.Equal("new", Read("a.txt"));
        }

        [Theory]
        [InlineData(1, 100, "b.txt")]
        [InlineData(2, 3, "b.txt")]
        [InlineData(2, 100, "../b.txt")]
        public void Archive_RefusesMoreThanStatedOrEscapingEntry(int count, int size, string second)
        {
            Directory.CreateDirectory(tmp);
            string zip = Path.Combine(tmp, "a.zip"), dest = Path.Combine(tmp, "x", "skin");
            File.WriteAllBytes(zip, Zip("a.txt", "AA", second, "BB"));
            Assert.Throws<InvalidDataException>(() => Archives.ExtractZipDir(zip, dest, size, count, ct));
            // A refused archive leaves neither the destination folder nor any escaped file.
            Assert.False(Directory.Exists(dest));
            Assert.False(File.Exists(Path.Combine(tmp, "x", "b.txt")));
        }

        [Theory]
        [InlineData("../a.grf")]
        [InlineData("data/../../a.grf")]
        [InlineData("/etc/passwd")]
        [InlineData("C:/Windows/a.dll")]
        [InlineData("data\\..\\..\\a")]
        [InlineData("data/")]
        public void PathRules_RefusesPathsLeavingInstall(string path)
        {
            // Check reports an error string, and ToLocal throws for the same input.
            Assert.NotNull(PathRules.Check(path, false, false));
            Assert.Throws<ManifestException>(() => PathRules.ToLocal(dir, path, false, false));
        }
    }
}
