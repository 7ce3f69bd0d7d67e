/*
 * Checks a chosen install folder and the free disk space before installing, and puts the launcher
 * executable from a release manifest in place. CheckTarget and CheckSpace return a user-facing
 * message when something is wrong and null when the choice is acceptable. InstallLauncher returns
 * the launcher path once the file there matches the manifest's size and SHA-256.
 */
using System;
using System.IO;
using System.Threading;

namespace Reborn.Core
{
    public static class Install
    {
        /// <summary>Nesmí to být Program Files ani systémová složka.</summary>
        public static string CheckTarget(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return "Vyber složku.";
            string full;
            try { full = Path.GetFullPath(dir); }
            catch (Exception) { return "Neplatná cesta."; }
            foreach (var f in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                                      Environment.SpecialFolder.Windows })
            {
                string sf = Environment.GetFolderPath(f);
                // Both sides get a trailing separator so the prefix test matches whole path
                // components: "C:\Program Files" itself and "C:\Program Files\Game" are refused,
                // but "C:\Program FilesX" is not.
                if (!string.IsNullOrEmpty(sf) && (full + Path.DirectorySeparatorChar).StartsWith(sf.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return "Do " + sf + " hru neinstaluj – bez práv správce tam nemůže ukládat nastavení. "
                           + "Zvol např. C:\\Reborn.";
            }
            // An existing non-empty folder passes only if it already holds one of the three game
            // markers, so pointing at an existing installation is allowed.
            if (Directory.Exists(full) && Directory.GetFileSystemEntries(full).Length > 0
                && !File.Exists(Path.Combine(full, "reexe.exe"))
                && !File.Exists(Path.Combine(full, "rebpatch.inf"))
                && !Directory.Exists(Path.Combine(full, "RebornUpdate")))
                return "Složka není prázdná a není v ní hra. Zvol prázdnou nebo novou složku.";
            return null;
        }

        public static string CheckSpace(string dir, Plan plan)
        {
            try
            {
                long need = 0;
                foreach (var it in plan.Items)
                    if (it.Action == PlanAction.Download) need += it.Target.Obj.StoredSize + it.Target.Obj.Size;
                var di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir)));
                if (di.AvailableFreeSpace < need * 11 / 10)
                    return "Na disku je málo místa: potřeba asi " + (need / 1.073741824e9).ToString("0.0")
                           + " GB, volno " + (di.AvailableFreeSpace / 1.073741824e9).ToString("0.0") + " GB.";
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>Stáhne nový launcher do instalace (self-update).</summary>
        public static string InstallLauncher(LauncherEngine eng, Manifest m, CancellationToken ct)
        {
            if (m.Launcher == null) throw new ManifestException("Vydání neobsahuje launcher");
            string cur = Path.Combine(eng.InstallDir, "Reborn.exe");
            // The length is compared first, so the file is hashed only when its size already
            // matches.
            if (File.Exists(cur) && new FileInfo(cur).Length == m.Launcher.Size
                && Sha256Util.File(cur, null, ct) == m.Launcher.Sha256)
                return cur;
            string tmp = eng.Downloader.Fetch(m.Launcher, m.BaseUrls, null, ct);
            if (File.Exists(cur))
            {
                // An existing launcher is moved to the OldPath name instead of being deleted. If
                // that move fails, the IOException is ignored and ReplaceFile still runs.
                string old = SelfUpdate.OldPath(cur);
                FileOps.TryDelete(old);
                try { File.Move(cur, old); } catch (IOException) { }
            }
            FileOps.ReplaceFile(tmp, cur);
            Log.Info("Launcher " + m.Launcher.Version + " nainstalován do " + Log.Scrub(cur));
            return cur;
        }
    }
}
