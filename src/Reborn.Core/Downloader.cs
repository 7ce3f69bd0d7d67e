/*
 * Downloads update objects over HTTP and checks them against the manifest. Downloader gets
 * response bodies through an IHttpTransport, and every body passes through Copy, which enforces a
 * byte cap and checks cancellation. Fetch tries each base URL in turn. It writes into .part files
 * under the install's RebornUpdate/tmp folder, unpacks gzip, and checks size and SHA-256. It
 * returns the verified file, named by its hash, and the caller must move it out before CleanupTmp
 * empties the folder. EngineConfig holds the server roots, trusted keys and a replaceable clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;

namespace Reborn.Core
{
    /// <summary>Nastavení běhu: kořeny serveru, důvěryhodné klíče, hodiny.</summary>
    public sealed class EngineConfig
    {
        public string LauncherVersion;
        public List<string> Roots = new List<string> { "https://patcher.hra.example/" };
        public IList<TrustedKey> Keys = TrustedKeys.Default();
        /// <summary>
        /// Replaceable clock; the default reads the system UTC time.
        /// </summary>
        public Func<DateTime> UtcNow = () => DateTime.UtcNow;
    }

    /// <summary>HTTP vrstva downloaderu: tělo odpovědi jako proud, chyba jako WebException.</summary>
    public interface IHttpTransport
    {
        /// <summary>
        /// The caller disposes the returned stream. Failures come back as WebException, which Fetch
        /// treats as a reason to try the next base URL.
        /// </summary>
        Stream Get(string url);
    }

    public sealed class WebTransport : IHttpTransport
    {
        public string UserAgent;

        public Stream Get(string url)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = UserAgent;
            // Timeout (30 s) bounds the wait for the response. ReadWriteTimeout (60 s) bounds each
            // read from the body stream.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            // GetResponse also throws WebException for HTTP error statuses such as 404. The error
            // response is closed before rethrowing so that its connection is released.
            try { return req.GetResponse().GetResponseStream(); }
            catch (WebException e) { if (e.Response != null) e.Response.Close(); throw; }
        }
    }

    public sealed class Downloader
    {
        readonly IHttpTransport http;
        readonly string tmpDir;

        public Downloader(IHttpTransport http, string installDir)
        {
            this.http = http;
            // All temporary files of every Fetch share this single folder inside the install
            // directory.
            tmpDir = Path.Combine(installDir, "RebornUpdate", "tmp");
        }

        /// <summary>Celé tělo odpovědi; víc než maxBytes se odmítne.</summary>
        public byte[] GetBytes(string url, int maxBytes, CancellationToken ct)
        {
            using (var s = http.Get(url))
            using (var ms = new MemoryStream())
            {
                // No progress callback is used here. A body larger than maxBytes throws
                // DownloadException and nothing is returned.
                Copy(s, ms, maxBytes, null, ct);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Reads in 64 KiB chunks and checks cancellation after each read. It throws before writing
        /// the chunk that pushes the running total past max, so at most max bytes ever reach the
        /// target. Example: max 100 and a 150-byte body read in one chunk gives got = 150 &gt; 100,
        /// so the method throws with nothing written. progress receives each chunk's size, not the
        /// running total.
        /// </summary>
        static void Copy(Stream from, Stream to, long max, Action<long> progress, CancellationToken ct)
        {
            var buf = new byte[1 << 16];
            long got = 0; int n;
            while ((n = from.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                got += n;
                if (got > max) throw new DownloadException("Odpověď je větší než očekávaných " + max + " B");
                to.Write(buf, 0, n);
                if (progress != null) progress(n);
            }
        }

        /// <summary>Stáhne objekt z první base URL, která dá správný obsah (velikost + SHA-256),
        /// gzip rozbalí. Vrací soubor v RebornUpdate/tmp, který si volající přesune.</summary>
        public string Fetch(ManifestObject obj, List<string> baseUrls, Action<long> progress, CancellationToken ct)
        {
            Directory.CreateDirectory(tmpDir);
            // Every temporary name derives from the expected hash: <hash>.part holds the download,
            // <hash>.raw the unpacked gzip, and <hash> the verified result. A retry with the next
            // URL overwrites them because of FileMode.Create.
            string dst = Path.Combine(tmpDir, obj.Sha256), part = dst + ".part", raw = dst + ".raw";
            var errors = new List<string>();
            foreach (var b in baseUrls)
            {
                string url = b + obj.ObjectRelUrl;
                try
                {
                    using (var s = http.Get(url))
                    using (var f = new FileStream(part, FileMode.Create, FileAccess.Write))
                        Copy(s, f, obj.StoredSize, progress, ct);
                    if (obj.Encoding == "gzip")
                    {
                        using (var g = new GZipStream(File.OpenRead(part), CompressionMode.Decompress))
                        using (var f = new FileStream(raw, FileMode.Create, FileAccess.Write))
                            Copy(g, f, obj.Size, null, ct);
                        FileOps.ReplaceFile(raw, part);
                    }
                    // After ReplaceFile(raw, part), the check reads part, so gzip objects are
                    // verified on their unpacked bytes. The hash comparison is an exact string
                    // match.
                    if (new FileInfo(part).Length != obj.Size || Sha256Util.File(part, null, ct) != obj.Sha256)
                        throw new DownloadException("obsah nesedí s manifestem (velikost nebo SHA-256)");
                    FileOps.ReplaceFile(part, dst);
                    return dst;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception e) when (e is IOException || e is WebException || e is DownloadException || e is InvalidDataException)
                {
                    Log.Warn("Stažení " + url + " selhalo: " + e.Message);
                    errors.Add(url + ": " + e.Message);
                }
            }
            // Reached when every URL failed, or at once when baseUrls is empty. The message joins
            // each URL's error with " | ".
            FileOps.TryDelete(part);
            throw new DownloadException("Soubor " + obj.Sha256 + " se nepodařilo stáhnout: " + string.Join(" | ", errors.ToArray()));
        }

        /// <summary>Vyprázdní RebornUpdate/tmp.</summary>
        public void CleanupTmp()
        {
            if (!Directory.Exists(tmpDir)) return;
            // Deletes only files directly in tmp; subfolders are left in place.
            foreach (var f in Directory.GetFiles(tmpDir)) FileOps.TryDelete(f);
        }
    }
}
