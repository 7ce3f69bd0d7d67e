// Příklad: Reborn.Core tak, jak ho volá launcher.
// Example.exe <installDir> <serverRoot> <keyId> <publicKeyHex>
using System;
using System.Collections.Generic;
using System.Threading;
using Reborn.Core;

namespace Reborn.Example
{
    /// <summary>
    /// Nothing in the code was given a comment, or meant to have one.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any argument count other than four prints the usage line to stderr and exits with
            // code 2, which is kept apart from the 1 used for runtime failures.
            if (args.Length != 4)
            {
                Console.Error.WriteLine("Použití: Example.exe <složka instalace> <kořen serveru> <key_id> <veřejný klíč hex>");
                return 2;
            }
            // Engine log lines are echoed to the console, so they appear alongside the summary
            // lines printed below.
            Log.Echo = Console.WriteLine;
            try
            {
                // The configuration holds one server root and one trusted key, and both come from
                // the command line.
                var cfg = new EngineConfig
                {
                    LauncherVersion = "3.1.0",
                    Roots = new List<string> { args[1] },
                    Keys = new List<TrustedKey> { new TrustedKey(args[2], args[3]) },
                };
                var eng = new LauncherEngine(args[0], cfg, new WebTransport { UserAgent = "RebornExample/3.1.0" });
                // Migration runs before the manifest is fetched, so the steps after it see
                // whatever state it leaves behind.
                eng.Migrate();
                Manifest m = eng.FetchManifest(CancellationToken.None).Manifest;
                UpdateResult r = eng.Update(m, CheckMode.Quick, false, null, CancellationToken.None);
                Console.WriteLine("Staženo " + r.Downloaded + " souborů (" + r.DownloadedBytes + " B), smazáno " + r.Deleted
                                  + ", data.ini " + (r.DataIniChanged ? "zapsán" : "beze změny"));
                Console.WriteLine("Launcher: " + Install.InstallLauncher(eng, m, CancellationToken.None));
                if (m.NewsUrl != null)
                    Console.WriteLine(NewsFeed.Parse(eng.Downloader.GetBytes(m.NewsUrl, 1 << 20, CancellationToken.None)).ToPlainText());
                return 0;
            }
            catch (Exception e)
            {
                // An exception from any step above ends the run with its message only and exit
                // code 1.
                Console.Error.WriteLine("Chyba: " + e.Message);
                return 1;
            }
        }
    }
}
