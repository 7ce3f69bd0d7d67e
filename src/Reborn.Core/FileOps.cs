/*
 * Keeps updater file work inside the install folder. PathRules validates each manifest path before
 * it is mapped to a local path. File replacements write a ".new" sibling first and then move it
 * over the destination, a pattern shared by FileOps.WriteAllBytesAtomic and Store.Put. The store
 * keeps content under RebornUpdate/store, named by SHA-256, so equal content is held once.
 * Archives extracts zips within the limits the manifest declares, DataIni regenerates data.ini
 * from the manifest and the state, and Migration records files of an older patcher's install in
 * LauncherState.Adopted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace Reborn.Core
{
    /// <summary>Cesty z manifestu: relativní, oddělené '/', nikdy mimo složku instalace. Adresář (končí '/') smí být jen archiv
    /// (<c>dir</c>) nebo cesta, která se jen maže (<c>forRemove</c>).</summary>
    public static class PathRules
    {
        /// <summary>
        /// Banning backslash and ':' leaves '/' as the only separator and rules out drive-letter
        /// prefixes; the other characters are ones Windows forbids in file names.
        /// </summary>
        static readonly char[] Bad = { '\\', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>Důvod odmítnutí, nebo null.</summary>
        public static string Check(string path, bool dir, bool forRemove)
        {
            if (string.IsNullOrEmpty(path)) return "prázdná cesta";
            // A trailing '/' is accepted only when the caller asks for a directory or a removal.
            if (path.EndsWith("/", StringComparison.Ordinal) && !dir && !forRemove) return "adresář není povolen";
            if (path.StartsWith("/", StringComparison.Ordinal)) return "absolutní cesta";
            foreach (char c in path)
                if (c < 0x20 || Array.IndexOf(Bad, c) >= 0) return "nepovolený znak";
            // Checks run in order and the first failure wins. For example, "maps/" splits to
            // ["maps"] after trimming, so it passes. "a//b" fails on its empty segment, and
            // "x/../y" fails on "..".
            string[] parts = path.TrimEnd('/').Split('/');
            foreach (var s in parts)
                if (s.Length == 0 || s == "." || s == "..") return "neplatná část cesty '" + s + "'";
            return null;
        }

        /// <summary>Plná cesta ve složce instalace; neplatná cesta → ManifestException.</summary>
        public static string ToLocal(string installDir, string path, bool forRemove, bool dir)
        {
            string reason = Check(path, dir, forRemove);
            if (reason != null) throw new ManifestException("Cesta '" + path + "' odmítnuta: " + reason);
            // ToLocal takes forRemove before dir, the reverse of Check. The trailing '/' is
            // dropped, so "data/maps/" maps to the folder installDir\data\maps on Windows.
            return Path.Combine(installDir, path.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar));
        }
    }

    public static class FileOps
    {
        /// <summary>Soubor existuje a nejde otevřít pro zápis (drží ho jiný proces).</summary>
        public static bool IsLocked(string path)
        {
            if (!File.Exists(path)) return false;
            // FileShare.None fails if any other handle is open. Access denied also counts as
            // locked, so a read-only file reports true as well.
            try { using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return false; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>Přesune src na místo dst (vytvoří složku); dst je vždy starý, nebo celý nový soubor.</summary>
        public static void ReplaceFile(string src, string dst)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            // The two-argument File.Move throws when the target exists, so the old file is deleted
            // first.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(src, dst);
        }

        public static void TryDelete(string path)
        {
            // Errors are swallowed, so a file that cannot be deleted simply stays.
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        public static void WriteAllBytesAtomic(string path, byte[] bytes)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // A failed write only affects the ".new" sibling and leaves the existing file
            // untouched. A leftover ".new" file is overwritten by the next call.
            File.WriteAllBytes(path + ".new", bytes);
            ReplaceFile(path + ".new", path);
        }
    }

    /// <summary>Úložiště variant: RebornUpdate/store/&lt;sha256&gt;, rozbalený obsah.</summary>
    public static class Store
    {
        public static string PathFor(string dir, ManifestObject obj)
        {
            // Entries are named only by hash, so two manifest objects with the same SHA-256 share
            // one store entry.
            return Path.Combine(dir, "RebornUpdate", "store", obj.Sha256);
        }

        public static bool Has(string dir, ManifestObject obj, bool verify, CancellationToken ct)
        {
            var fi = new FileInfo(PathFor(dir, obj));
            // Size is always compared, but the hash is computed only when verify is set. Has(...,
            // false, ...) therefore accepts any file of the right length.
            return fi.Exists && fi.Length == obj.Size && (!verify || Sha256Util.File(fi.FullName, null, ct) == obj.Sha256);
        }

        /// <summary>Zkopíruje soubor do úložiště; originál zůstává volajícímu.</summary>
        public static void Put(string dir, ManifestObject obj, string file)
        {
            string p = PathFor(dir, obj);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // Overwriting ".new" lets a Put that was interrupted earlier be retried; the source
            // file is left in place.
            File.Copy(file, p + ".new", true);
            FileOps.ReplaceFile(p + ".new", p);
        }
    }

    public static class Archives
    {
        /// <summary>Rozbalí zip do destDir. Víc položek nebo bajtů, než uvádí manifest, nebo položka
        /// mimo složku → InvalidDataException a složka se smaže.</summary>
        public static void ExtractZipDir(string zip, string destDir, long unpackedSize, long entryCount, CancellationToken ct)
        {
            // The root ends with a separator, so a sibling folder such as "game2" cannot pass the
            // prefix check meant for "game".
            string root = Path.GetFullPath(destDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            try
            {
                using (var za = new ZipArchive(File.OpenRead(zip), ZipArchiveMode.Read))
                {
                    // The entry count is checked before anything is written.
                    if (za.Entries.Count > entryCount)
                        throw new InvalidDataException("Archiv má víc položek (" + za.Entries.Count + ") než uvádí manifest (" + entryCount + ")");
                    long total = 0;
                    Directory.CreateDirectory(root);
                    foreach (var e in za.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        // Backslashes in entry names are treated as '/'. The full path is then
                        // resolved, so ".." segments surface in the prefix check below.
                        string to = Path.GetFullPath(Path.Combine(root, e.FullName.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
                        if (!to.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            throw new InvalidDataException("Položka archivu míří mimo složku: " + e.FullName);
                        // Names ending in '/' are directory entries and carry no data.
                        if (e.FullName.EndsWith("/")) { Directory.CreateDirectory(to); continue; }
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        using (var s = e.Open())
                        using (var f = new FileStream(to, FileMode.Create, FileAccess.Write))
                        {
                            var buf = new byte[1 << 16]; int n;
                            while ((n = s.Read(buf, 0, buf.Length)) > 0)
                            {
                                // The total accumulates across all entries, so unpackedSize bounds
                                // the whole archive. With unpackedSize 100, a first read of 150
                                // bytes throws before any of those bytes is written.
                                total += n;
                                if (total > unpackedSize)
                                    throw new InvalidDataException("Archiv je větší, než uvádí manifest (" + unpackedSize + " B)");
                                f.Write(buf, 0, n);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, cancellation included, deletes the whole destination folder before
                // the exception is rethrown.
                try { if (Directory.Exists(root)) Directory.Delete(root, true); } catch (IOException) { }
                throw;
            }
        }
    }

    public static class DataIni
    {
        /// <summary>Zapíše data.ini ([Data], GRF číslované od 0) podle Manifest.DataIniFor;
        /// "@options" jsou platné soubory s data_ini. Vrací, zda se soubor změnil.</summary>
        public static bool Write(Manifest m, LauncherState st, string installDir)
        {
            var sb = new StringBuilder("[Data]\r\n");
            int i = 0;
            // The predicate passed to DataIniFor reports whether a path exists as a file or a
            // folder inside the install folder.
            foreach (var e in m.DataIniFor(p => File.Exists(Path.Combine(installDir, p)) || Directory.Exists(Path.Combine(installDir, p))))
            {
                // One counter numbers every line. If DataIniFor yields "a.grf", "@options",
                // "b.grf" and one applying data_ini file "c.grf" exists, the lines are 0=a.grf,
                // 1=c.grf, 2=b.grf.
                if (e != "@options") { sb.Append(i++).Append('=').Append(e).Append("\r\n"); continue; }
                foreach (var f in m.Files)
                    if (f.DataIni && Planner.Applies(m, f, st, installDir)) sb.Append(i++).Append('=').Append(f.Path).Append("\r\n");
            }
            string path = Path.Combine(installDir, "data.ini");
            // Identical content returns false without writing, so the file is not touched.
            if (File.Exists(path) && File.ReadAllText(path, Encoding.ASCII) == sb.ToString()) return false;
            FileOps.WriteAllBytesAtomic(path, Encoding.ASCII.GetBytes(sb.ToString()));
            return true;
        }
    }

    public static class Migration
    {
        /// <summary>Složka se hrou od starého patcheru (rebpatch.inf, reexe.exe) a bez stavu launcheru:
        /// její soubory se jednou zapíšou do Adopted. Vrací poznámku, jinak null.</summary>
        public static string Adopt(string installDir, LauncherState st)
        {
            // An existing state.json means the launcher already manages this folder, so adoption
            // happens only before the first save.
            if (File.Exists(LauncherState.FilePath(installDir))) return null;
            if (!File.Exists(Path.Combine(installDir, "rebpatch.inf")) && !File.Exists(Path.Combine(installDir, "reexe.exe"))) return null;
            string root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // Paths are stored relative and '/'-separated to match manifest paths. Anything
                // under RebornUpdate/ belongs to the launcher and is skipped.
                string rel = f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
                if (!rel.StartsWith("RebornUpdate/", StringComparison.OrdinalIgnoreCase)) st.Adopted.Add(rel);
            }
            // The count covers the whole Adopted set. The state changes only in memory, so the
            // caller must save it.
            string note = "Převzata instalace starého patcheru: " + st.Adopted.Count + " souborů";
            Log.Info(note);
            return note;
        }
    }

    public static class SelfUpdate
    {
        /// <summary>Kam se odsune běžící launcher, než ho nahradí nový.</summary>
        public static string OldPath(string exe)
        {
            // For example, Launcher.exe becomes Launcher.exe.old.
            return exe + ".old";
        }
    }
}
