// STAND-IN for the release server patcher.hra.example, which is not reachable here. Not the real server:
// it makes a signed Reborn release of a folder (its own Ed25519 key, not the release key) and serves it
// over HTTP on 127.0.0.1. Usage: PatchServer.exe <gameDir> <port> <launcher.exe> <news.json>
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Security;
using Reborn.Core;

namespace Reborn.Stubs
{
    /// <summary>Vydání ve složce Root: objekty pod objects/, manifest pod &lt;kanál&gt;/manifest.json (+ .sig).</summary>
    public sealed class Release
    {
        public readonly string Root;
        public readonly string KeyId;
        public readonly string PublicKeyHex;
        public readonly JsonValue Manifest;
        readonly byte[] privateKey = new byte[32];

        public Release(string root, string baseUrl, long version, string keyId)
        {
            Root = root; KeyId = keyId;
            // A new random key is made on every run, unlike the fixed release key. Clients must be
            // given the printed key_id and public key.
            Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePrivateKey(new SecureRandom(), privateKey);
            var pub = new byte[32];
            Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.GeneratePublicKey(privateKey, 0, pub, 0);
            PublicKeyHex = ToHex(pub);
            Manifest = JsonValue.NewObject().Set("schema", JsonValue.Num(1)).Set("product", JsonValue.Str("reborn"))
                .Set("channel", JsonValue.Str(new LauncherState().Channel)).Set("version", JsonValue.Num(version))
                .Set("created", JsonValue.Str(DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")))
                .Set("expires", JsonValue.Str(DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")))
                .Set("key_id", JsonValue.Str(keyId))
                .Set("base_urls", JsonValue.NewArray().Add(JsonValue.Str(baseUrl + "objects/")))
                .Set("files", JsonValue.NewArray()).Set("data_ini", JsonValue.NewArray());
        }

        static string ToHex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>Uloží obsah jako gzip objekt pod jeho SHA-256 a vrátí jeho popis pro manifest.</summary>
        public JsonValue Object(byte[] content)
        {
            string sha;
            using (var h = SHA256.Create()) sha = ToHex(h.ComputeHash(content));
            var ms = new MemoryStream();
            using (var g = new GZipStream(ms, CompressionMode.Compress)) g.Write(content, 0, content.Length);
            byte[] gz = ms.ToArray();
            var o = JsonValue.NewObject().Set("sha256", JsonValue.Str(sha)).Set("size", JsonValue.Num(content.Length))
                .Set("encoding", JsonValue.Str("gzip")).Set("stored_size", JsonValue.Num(gz.Length));
            string p = Path.Combine(Root, "objects", sha.Substring(0, 2), sha + ".gz");
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllBytes(p, gz);
            return o;
        }

        /// <summary>Soubor hry jako managed objekt; .grf v kořeni jde i do data.ini.</summary>
        public JsonValue AddFile(string path, byte[] content)
        {
            var f = Object(content).Set("path", JsonValue.Str(path)).Set("mode", JsonValue.Str("managed"));
            if (path.IndexOf('/') < 0 && path.EndsWith(".grf", StringComparison.OrdinalIgnoreCase))
            {
                f.Set("data_ini", JsonValue.Bool(true));
                Manifest["data_ini"].Add(JsonValue.Str(path));
            }
            Manifest["files"].Add(f);
            return f;
        }

        /// <summary>Podepíše manifest a zapíše &lt;kanál&gt;/manifest.json a manifest.json.sig.</summary>
        public void Publish()
        {
            byte[] body = new UTF8Encoding(false).GetBytes(Manifest.ToJson());
            var sig = new byte[64];
            Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Sign(privateKey, 0, body, 0, body.Length, sig, 0);
            string dir = Path.Combine(Root, Manifest.ReqStr("channel"));
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, "manifest.json"), body);
            File.WriteAllBytes(Path.Combine(dir, "manifest.json.sig"), sig);
        }
    }

    /// <summary>Statický HTTP server složky na 127.0.0.1:port.</summary>
    public sealed class Server : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root;

        public Server(string root, int port)
        {
            this.root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); }
                catch (Exception) { return; }
                string p = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/')));
                if (p.StartsWith(root, StringComparison.Ordinal) && File.Exists(p))
                {
                    byte[] b = File.ReadAllBytes(p);
                    c.Response.ContentLength64 = b.Length;
                    c.Response.OutputStream.Write(b, 0, b.Length);
                }
                else c.Response.StatusCode = 404;
                try { c.Response.Close(); } catch (Exception) { }
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Použití: PatchServer.exe <složka hry> <port> <launcher.exe> <news.json>");
                return 2;
            }
            string game = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int port = int.Parse(args[1]);
            string url = "http://127.0.0.1:" + port + "/";
            string root = Path.Combine(Path.GetTempPath(), "reborn-patchserver-" + port);
            if (Directory.Exists(root)) Directory.Delete(root, true);
            var rel = new Release(root, url, long.Parse(DateTime.UtcNow.ToString("yyyyMMddHHmmss")), "reborn-stub");
            foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                rel.AddFile(f.Substring(game.Length).Replace(Path.DirectorySeparatorChar, '/'), File.ReadAllBytes(f));
            // Launcher version and min_version are always 3.1.0, whatever executable is passed.
            rel.Manifest.Set("launcher", rel.Object(File.ReadAllBytes(args[2]))
                .Set("version", JsonValue.Str("3.1.0")).Set("min_version", JsonValue.Str("3.1.0")));
            File.Copy(args[3], Path.Combine(root, "news.json"));
            rel.Manifest.Set("news_url", JsonValue.Str(url + "news.json"));
            rel.Publish();
            Console.WriteLine("key_id " + rel.KeyId);
            Console.WriteLine("public_key " + rel.PublicKeyHex);
            using (new Server(root, port))
            {
                Console.WriteLine("Servíruji " + url + " (" + rel.Manifest["files"].Items.Count + " souborů), ukonči Ctrl+C");
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
