/*
 * Decides what an update must do to bring an install folder in line with a manifest. Build first
 * picks, for each applying manifest file, the object it should hold: a variant matching the
 * current flags, an alternate whose path exists, or the file itself. Need then reports whether
 * each local copy matches. Obsolete paths become deletions, and a deleted file whose content
 * equals a pending download is moved there instead. Finally, downloads the store can supply or
 * that repeat another hash are marked. Need writes to the given state's hash cache and the plan's
 * Checked counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Reborn.Core
{
    /// <summary>Quick věří cache hashů; Full (oprava instalace) hashuje každý soubor.</summary>
    public enum CheckMode { Quick, Full }

    public enum PlanAction { Download, Store, Delete, DeleteDir }

    public sealed class ProgressInfo
    {
        public string Phase;
        public string File;
        public long Done;
        public long Total;
        public int Index;
        public int Count;
    }

    /// <summary>Soubor manifestu s objektem zvoleným pro tuto instalaci.</summary>
    public sealed class PlanTarget
    {
        public string Path;
        public ManifestFile Source;
        public ManifestObject Obj;
        /// <summary>
        /// The key is empty for the base object or an alternate; otherwise it holds the canonical
        /// variant key.
        /// </summary>
        public string VariantKey = "";
    }

    public sealed class PlanItem
    {
        public PlanAction Action;
        public string Path;
        public PlanTarget Target;
        /// <summary>
        /// FromStore means the content is already in the store. Dup means another item already
        /// fetches the same hash.
        /// </summary>
        public bool FromStore;
        public bool Dup;
        /// <summary>
        /// On a delete item, the download path this existing file is moved to instead of being
        /// deleted.
        /// </summary>
        public string MoveTo;
        public string Reason;
    }

    public sealed class Plan
    {
        public List<PlanItem> Items = new List<PlanItem>();
        public List<PlanTarget> Targets = new List<PlanTarget>();
        /// <summary>
        /// Sums StoredSize once per distinct hash, skipping content already in the store.
        /// </summary>
        public long DownloadBytes;
        public List<string> Warnings = new List<string>();
        /// <summary>
        /// Counts files actually hashed by Need; cache hits are not counted.
        /// </summary>
        public int Checked;
    }

    public sealed class UpdateResult
    {
        public Plan Plan;
        public int Downloaded;
        public long DownloadedBytes;
        public int Deleted;
        public bool DataIniChanged;
    }

    public static class Planner
    {
        /// <summary>Platí soubor pro tuto instalaci (if_server, if_exists, hodnota volby)?</summary>
        internal static bool Applies(Manifest m, ManifestFile f, LauncherState st, string dir)
        {
            // A file tied to another main server, or to any server while MainServer is null, does
            // not apply.
            if (f.IfServer != null && f.IfServer != st.MainServer) return false;
            if (f.IfExists != null && !Exists(dir, f.IfExists)) return false;
            // Non-optional files apply once the server and existence checks pass.
            if (f.Mode != "optional") return true;
            string v;
            // Without a saved choice, the manifest's default value for the option is used.
            if (!st.Options.TryGetValue(f.OptionKey, out v)) v = m.GetOption(f.OptionKey).Default;
            return v == f.OptionValue;
        }

        static bool Exists(string dir, string path)
        {
            // Passing forRemove as true lets paths ending in '/' name folders. An invalid path
            // throws ManifestException.
            string p = PathRules.ToLocal(dir, path, true, false);
            return File.Exists(p) || Directory.Exists(p);
        }

        /// <summary>
        /// Plán změn. Převzaté soubory (Adopted), které se od vydání liší, se bez replaceAdopted
        /// ponechají s varováním – instalátor stáhne jen chybějící a poškozené. Mazaný soubor, jehož obsah
        /// potřebuje jiný stahovaný soubor, se na něj přesune (MoveTo). Soubor s variantami si ostatní
        /// varianty stáhne do úložiště (Store), aby přepnutí příznaků nic nestahovalo.
        /// </summary>
        public static Plan Build(Manifest m, LauncherState st, string installDir, CheckMode mode, bool replaceAdopted,
                                 Action<ProgressInfo> progress, CancellationToken ct)
        {
            var plan = new Plan();
            // The current flags are joined with '+' and canonicalized; an empty key means no
            // variant is selected.
            string flags = Manifest.CanonicalVariantKey(string.Join("+", st.Flags)) ?? "";
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in m.Files)
            {
                if (!Applies(m, f, st, installDir)) continue;
                var t = new PlanTarget { Path = f.Path, Source = f, Obj = f };
                ManifestObject v;
                // A variant match wins. Otherwise the first alternate whose key path exists is
                // used, and failing both the file object itself.
                if (flags.Length > 0 && f.Variants.TryGetValue(flags, out v)) { t.Obj = v; t.VariantKey = flags; }
                else foreach (var a in f.Alternates) if (Exists(installDir, a.Key)) { t.Obj = a.Value; break; }
                plan.Targets.Add(t); paths.Add(f.Path);
            }

            var downloads = new List<PlanItem>();
            foreach (var t in plan.Targets)
            {
                ct.ThrowIfCancellationRequested();
                // Need may hash files and updates st.HashCache as it goes.
                string reason = Need(t, st, installDir, mode, replaceAdopted, plan, progress, ct);
                if (reason != null) downloads.Add(new PlanItem { Action = PlanAction.Download, Path = t.Path, Target = t, Reason = reason });
            }

            // mazání: remove z vydání a soubory, které už neplatí (jiná hodnota volby, jiný server)
            var gone = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in m.Remove)
                if (!paths.Contains(r) && Exists(installDir, r)) gone[r] = "odstraněno z vydání";
            foreach (var f in m.Files)
                if (!paths.Contains(f.Path) && (f.IfServer != null || f.Mode == "optional") && Exists(installDir, f.Path)) gone[f.Path] = "už neplatí";
            foreach (var g in gone)
            {
                // A trailing '/' marks a folder removal.
                var it = new PlanItem { Action = g.Key.EndsWith("/") ? PlanAction.DeleteDir : PlanAction.Delete, Path = g.Key, Reason = g.Value };
                if (it.Action == PlanAction.Delete)
                {
                    string local = PathRules.ToLocal(installDir, g.Key, true, false), hash = null;
                    long len = new FileInfo(local).Length;
                    foreach (var d in downloads)
                    {
                        // Archive downloads, size mismatches and downloads whose parent folder
                        // does not exist yet are skipped. The deleted file's hash is computed
                        // lazily, at most once.
                        if (d.Target.Source.Archive != null || d.Target.Obj.Size != len
                            || !Directory.Exists(Path.GetDirectoryName(PathRules.ToLocal(installDir, d.Path, false, false)))) continue;
                        if ((hash = hash ?? Sha256Util.File(local, null, ct)) != d.Target.Obj.Sha256) continue;
                        it.MoveTo = d.Path; it.Reason += ", přesun na " + d.Path;
                        // The move replaces this download. The break is required because the list
                        // was just modified inside its own foreach.
                        downloads.Remove(d);
                        break;
                    }
                }
                plan.Items.Add(it);
            }

            var counted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in downloads)
            {
                d.FromStore = Store.Has(installDir, d.Target.Obj, false, ct);
                // If two downloads share a hash that is not in the store, the second one is Dup
                // and DownloadBytes counts StoredSize once. Store.Has is called without
                // verification.
                d.Dup = !d.FromStore && !counted.Add(d.Target.Obj.Sha256);
                if (!d.FromStore && !d.Dup) plan.DownloadBytes += d.Target.Obj.StoredSize;
                plan.Items.Add(d);
            }
            foreach (var t in plan.Targets)
            {
                // Only targets that have variants are handled; the base object is added under the
                // key "".
                if (t.Source.Variants.Count == 0) continue;
                var objs = new List<KeyValuePair<string, ManifestObject>>(t.Source.Variants);
                objs.Add(new KeyValuePair<string, ManifestObject>("", t.Source));
                foreach (var o in objs)
                {
                    // The object being installed and any object already in the store are skipped.
                    if (o.Value.Sha256 == t.Obj.Sha256 || Store.Has(installDir, o.Value, false, ct)) continue;
                    var it = new PlanItem
                    {
                        Action = PlanAction.Store, Path = t.Path, Reason = "varianta do úložiště",
                        Target = new PlanTarget { Path = t.Path, Source = t.Source, Obj = o.Value, VariantKey = o.Key }
                    };
                    // The counted set is shared with downloads, so a variant equal to a pending
                    // download is not counted twice.
                    it.Dup = !counted.Add(o.Value.Sha256);
                    if (!it.Dup) plan.DownloadBytes += o.Value.StoredSize;
                    plan.Items.Add(it);
                }
            }
            return plan;
        }

        /// <summary>Proč cíl stáhnout, nebo null, když sedí.</summary>
        static string Need(PlanTarget t, LauncherState st, string dir, CheckMode mode, bool replaceAdopted, Plan plan,
                           Action<ProgressInfo> progress, CancellationToken ct)
        {
            string local = PathRules.ToLocal(dir, t.Path, false, t.Source.Archive != null);
            // Archive targets count as present when their folder exists and are never hashed.
            if (t.Source.Archive != null) return Directory.Exists(local) ? null : "chybí";
            if (!File.Exists(local)) return "chybí";
            // A "once" file, once present, is never replaced.
            if (t.Source.Mode == "once") return null;
            var fi = new FileInfo(local);
            string hash = null;
            // Hashing happens only when the size matches. Otherwise hash stays null and the reason
            // becomes "jiná velikost".
            if (fi.Length == t.Obj.Size)
            {
                HashCacheEntry e;
                // Quick mode reuses a cache entry whose size and write time match. Full mode
                // always rehashes.
                if (mode == CheckMode.Quick && st.HashCache.TryGetValue(t.Path, out e)
                    && e.Size == fi.Length && e.MTimeTicks == fi.LastWriteTimeUtc.Ticks)
                    hash = e.Sha256;
                else
                {
                    if (progress != null) progress(new ProgressInfo
                    {
                        Phase = "kontrola", File = t.Path, Index = plan.Checked + 1, Count = plan.Targets.Count
                    });
                    plan.Checked++;
                    hash = Sha256Util.File(local, null, ct);
                    // The cache is refreshed in both modes.
                    st.HashCache[t.Path] = new HashCacheEntry { Size = fi.Length, MTimeTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = hash };
                }
            }
            if (hash == t.Obj.Sha256) return null;
            // A differing adopted file, even one of the wrong size, is kept with a warning unless
            // replaceAdopted is set.
            if (st.Adopted.Contains(t.Path) && !replaceAdopted)
            {
                plan.Warnings.Add("Převzatý soubor " + t.Path + " se liší od vydání – ponechán.");
                return null;
            }
            return hash == null ? "jiná velikost" : "jiný obsah";
        }
    }
}
