/*
 * Runs one update pass for an installation folder: get a signed manifest, plan, carry out the plan
 * and persist state. FetchManifest tries each configured root in order and verifies body and
 * signature against the channel and the anti-rollback floor from LastAccepted. It caches verified
 * bytes under RebornUpdate and falls back to that cache only when every root fails. Execute walks
 * the plan items in order, downloading or reusing stored objects, unpacking archives, deleting or
 * renaming, and updating State's hash cache and adopted set. Update chains BuildPlan and Execute
 * over the shared State and Downloader.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace Reborn.Core
{
    /// <summary>
    /// Jeden běh aktualizace: načíst manifest, spočítat plán, provést, uložit stav.
    /// Synchronní, jedno vlákno, volající dodá cancel + progress.
    /// </summary>
    public sealed class LauncherEngine
    {
        public readonly string InstallDir;
        public readonly EngineConfig Config;
        public readonly Downloader Downloader;
        public LauncherState State;
        public bool LastManifestFromCache;
        public string LastManifestSource;

        public LauncherEngine(string installDir, EngineConfig cfg, IHttpTransport http)
        {
            // Normalised to a full path so that all later Path.Combine results are absolute.
            InstallDir = Path.GetFullPath(installDir);
            Config = cfg;
            Downloader = new Downloader(http, InstallDir);
            State = LauncherState.Load(InstallDir);
            if (State.MainServer == null)
            {
                // When state has no main server, it is guessed from whether classic.grf exists in
                // the folder.
                State.MainServer = File.Exists(Path.Combine(InstallDir, "classic.grf"))
                    ? "classic" : "renewal";
                Log.Info("Hlavní server odvozen: " + State.MainServer);
            }
        }

        string CachePath(string channel, string ext)
        {
            // For channel "stable", gives RebornUpdate\manifest-stable.json, and with ext ".sig"
            // the signature beside it.
            return Path.Combine(InstallDir, "RebornUpdate", "manifest-" + channel + ".json" + ext);
        }

        /// <summary>Uložený manifest; starší než minVersion nebo neplatný se zahazuje.</summary>
        VerifiedManifest LoadCached(long minVersion)
        {
            string p = CachePath(State.Channel, "");
            string s = CachePath(State.Channel, ".sig");
            if (!File.Exists(p) || !File.Exists(s)) return null;
            try
            {
                // Only ManifestException is turned into null. Other exceptions, such as read
                // errors, propagate to the caller.
                return ManifestVerifier.Verify(File.ReadAllBytes(p), File.ReadAllBytes(s), Config.Keys,
                    State.Channel, minVersion, Config.UtcNow());
            }
            catch (ManifestException e)
            {
                Log.Warn("Uložený manifest neplatí: " + e.Message);
                return null;
            }
        }

        public long LastAccepted()
        {
            long v = State.GetLastVersion(State.Channel);
            // The cache is read with floor 0 so it can raise the floor above the stored version:
            // state 12 with a cached 14 yields 14.
            var c = LoadCached(0);
            if (c != null && c.Manifest.Version > v) v = c.Manifest.Version;
            return v;
        }

        /// <summary>
        /// Stažení manifestu s anti-rollbackem a cachí. Server nedostupný → poslední cache.
        /// </summary>
        public VerifiedManifest FetchManifest(CancellationToken ct)
        {
            long min = LastAccepted();
            var errors = new List<string>();
            foreach (var root in Config.Roots)
            {
                string url = root + State.Channel + "/manifest.json";
                try
                {
                    // Size caps for the two requests: 16 << 20 is 16 MiB for the body and 1024
                    // bytes for the signature.
                    byte[] body = Downloader.GetBytes(url, 16 << 20, ct);
                    byte[] sig = Downloader.GetBytes(url + ".sig", 1024, ct);
                    var vm = ManifestVerifier.Verify(body, sig, Config.Keys, State.Channel, min, Config.UtcNow());
                    // The cache is rewritten only after verification succeeds, as two separate
                    // atomic writes, body first.
                    FileOps.WriteAllBytesAtomic(CachePath(State.Channel, ""), body);
                    FileOps.WriteAllBytesAtomic(CachePath(State.Channel, ".sig"), sig);
                    // This change is in memory only. It reaches disk at a later State.Save.
                    State.LastVersion[State.Channel] = vm.Manifest.Version;
                    LastManifestFromCache = false; LastManifestSource = url;
                    Log.Info("Manifest " + State.Channel + " " + vm.Manifest.Version + " z " + url
                             + " (klíč " + vm.KeyId + ")" + (vm.Expired ? " – PROŠLÁ PLATNOST" : ""));
                    return vm;
                }
                catch (OperationCanceledException) { throw; }
                catch (ManifestException e)
                {
                    Log.Error("Manifest z " + url + " odmítnut: " + e.Message);
                    errors.Add(e.Message);
                }
                catch (Exception e) when (e is IOException || e is WebException || e is DownloadException)
                {
                    Log.Warn("Manifest z " + url + " nejde stáhnout: " + e.Message);
                    errors.Add(url + ": " + e.Message);
                }
            }
            // The cache fallback uses the same floor as the live fetch.
            var cached = LoadCached(min);
            if (cached != null)
            {
                LastManifestFromCache = true; LastManifestSource = "cache";
                Log.Warn("Server nedostupný, používám uložený manifest " + cached.Manifest.Version);
                return cached;
            }
            // Collected messages are joined with " | ".
            throw new DownloadException("Nepodařilo se získat platný manifest: " + string.Join(" | ", errors.ToArray()));
        }

        public Plan BuildPlan(Manifest m, CheckMode mode, bool replaceAdopted,
                              Action<ProgressInfo> progress, CancellationToken ct)
        {
            if (m.SchemaTooNew)
                throw new ManifestException("Vydání vyžaduje novější launcher.");
            return Planner.Build(m, State, InstallDir, mode, replaceAdopted, progress, ct);
        }

        public UpdateResult Execute(Manifest m, Plan plan, Action<ProgressInfo> progress, CancellationToken ct)
        {
            var r = new UpdateResult { Plan = plan };
            // nejdřív zjistit zámky ještě před stahováním
            foreach (var it in plan.Items)
            {
                if (it.Action == PlanAction.DeleteDir || it.Action == PlanAction.Store) continue;
                if (it.Target == null || it.Target.Source.Archive == null)
                {
                    string lp = PathRules.ToLocal(InstallDir, it.Path,
                        it.Action != PlanAction.Download, false);
                    if (FileOps.IsLocked(lp))
                        throw new FileLockedException(lp, null);
                }
            }

            // Progress counts stored (download) bytes, matching the plan's DownloadBytes total.
            long total = plan.DownloadBytes;
            long done = 0;
            int idx = 0, count = plan.Items.Count;
            foreach (var it in plan.Items)
            {
                ct.ThrowIfCancellationRequested();
                idx++;
                if (it.Action == PlanAction.Download)
                {
                    var t = it.Target;
                    string local = PathRules.ToLocal(InstallDir, t.Path, false, t.Source.Archive != null);
                    long before = done;
                    if (progress != null) progress(new ProgressInfo
                    {
                        Phase = "stahování", File = t.Path, Done = done, Total = total, Index = idx, Count = count
                    });
                    // Stažené ověřené bajty – z úložiště variant nebo ze serveru
                    string store = null;
                    // Targets with an IfServer source or alternates also get their downloaded
                    // object kept in the store.
                    bool wantStore = t.Source.IfServer != null || t.Source.Alternates.Count > 0;
                    if (it.FromStore && Store.Has(InstallDir, t.Obj, true, ct))
                    {
                        // The stored object is copied to a temporary file, and that copy is the
                        // one installed or unpacked below.
                        store = Path.Combine(InstallDir, "RebornUpdate", "tmp", t.Obj.Sha256 + ".sw");
                        Directory.CreateDirectory(Path.GetDirectoryName(store));
                        File.Copy(Store.PathFor(InstallDir, t.Obj), store, true);
                    }
                    else
                    {
                        store = Downloader.Fetch(t.Obj, m.BaseUrls, delegate(long n)
                        {
                            // The clamp keeps one file's progress within its stored size: with
                            // before 1000 and StoredSize 500, callbacks summing 700 still stop at
                            // 1500.
                            done = Math.Min(done + n, before + t.Obj.StoredSize);
                            if (progress != null) progress(new ProgressInfo
                            {
                                Phase = "stahování", File = t.Path, Done = done, Total = total,
                                Index = idx, Count = count
                            });
                        }, ct);
                        // Snaps progress to the exact end of this file even if the callbacks
                        // reported less.
                        done = before + t.Obj.StoredSize;
                        // Put runs while the fetched temporary file still exists, before it is
                        // installed below.
                        if (wantStore && !Store.Has(InstallDir, t.Obj, false, CancellationToken.None))
                            Store.Put(InstallDir, t.Obj, store);
                    }
                    if (t.Source.Archive != null)
                    {
                        if (progress != null) progress(new ProgressInfo
                        {
                            Phase = "rozbalování", File = t.Path, Done = done, Total = total, Index = idx, Count = count
                        });
                        // The expected unpacked size and entry count go to the extractor. Archive
                        // targets get no hash-cache entry.
                        Archives.ExtractZipDir(store, local, t.Source.UnpackedSize, t.Source.EntryCount, ct);
                        FileOps.TryDelete(store);
                    }
                    else
                    {
                        FileOps.ReplaceFile(store, local);
                        var fi = new FileInfo(local);
                        // Records the installed file's size and write time, together with the
                        // manifest hash, under the target path.
                        State.HashCache[t.Path] = new HashCacheEntry
                        {
                            Size = fi.Length, MTimeTicks = fi.LastWriteTimeUtc.Ticks, Sha256 = t.Obj.Sha256
                        };
                    }
                    // A freshly installed path stops being listed as adopted.
                    State.Adopted.Remove(t.Path);
                    r.Downloaded++; r.DownloadedBytes += t.Obj.StoredSize;
                    Log.Info("Nainstalováno " + t.Path + (t.VariantKey.Length > 0 ? " [" + t.VariantKey + "]" : "")
                             + " (" + it.Reason + ")");
                    // State is saved after every fifth download, so an interrupted run keeps most
                    // of its recorded progress.
                    if (r.Downloaded % 5 == 0) State.Save(InstallDir);
                }
                else if (it.Action == PlanAction.Store)
                {
                    var t = it.Target;
                    // Varianta, která v úložišti ještě není, se stáhne a uloží.
                    if (!Store.Has(InstallDir, t.Obj, false, CancellationToken.None))
                    {
                        long before = done;
                        string store = Downloader.Fetch(t.Obj, m.BaseUrls, delegate(long n)
                        {
                            done = Math.Min(done + n, before + t.Obj.StoredSize);
                            if (progress != null) progress(new ProgressInfo
                            {
                                Phase = "stahování", File = t.Path + " (varianta)", Done = done,
                                Total = total, Index = idx, Count = count
                            });
                        }, ct);
                        // For items marked Dup, done keeps only what the callbacks reported,
                        // instead of jumping by the full stored size.
                        if (!it.Dup) done = before + t.Obj.StoredSize;
                        Store.Put(InstallDir, t.Obj, store);
                        Log.Info("Uložena varianta " + t.Path + " (" + t.Obj.Sha256.Substring(0, 12) + ")");
                    }
                }
                else if (it.Action == PlanAction.Delete)
                {
                    string local = PathRules.ToLocal(InstallDir, it.Path, true, false);
                    try
                    {
                        if (it.MoveTo != null)
                        {
                            // přejmenování – přepíše případný existující cíl
                            string to = PathRules.ToLocal(InstallDir, it.MoveTo, true, false);
                            // The existing target is removed first because File.Move throws when
                            // the destination exists.
                            FileOps.TryDelete(to);
                            File.Move(local, to);
                        }
                        else File.Delete(local);
                    }
                    catch (IOException e) { throw new FileLockedException(local, e); }
                    State.HashCache.Remove(it.Path);
                    r.Deleted++; Log.Info("Smazáno " + it.Path + " (" + it.Reason + ")");
                }
                else // DeleteDir
                {
                    // Deletes recursively, with all contents.
                    Directory.Delete(PathRules.ToLocal(InstallDir, it.Path, true, false), true);
                    r.Deleted++; Log.Info("Smazán adresář " + it.Path + " (" + it.Reason + ")");
                }
            }

            // Runs after all items: write DataIni, prune the hash cache, save state, then clean
            // the downloader's temporary files.
            r.DataIniChanged = DataIni.Write(m, State, InstallDir);
            PruneHashCache(plan);
            State.Save(InstallDir);
            Downloader.CleanupTmp();
            return r;
        }

        void PruneHashCache(Plan plan)
        {
            // Keeps entries for every plan target, compared case-insensitively, and for files
            // still on disk. An entry absent from both, such as a deleted file no longer in the
            // plan, is dropped.
            var inPlan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in plan.Targets) inPlan.Add(t.Path);
            var drop = new List<string>();
            // Keys are gathered first because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var k in State.HashCache.Keys)
                if (!inPlan.Contains(k) && !File.Exists(Path.Combine(InstallDir, k))) drop.Add(k);
            foreach (var k in drop) State.HashCache.Remove(k);
        }

        /// <summary>Celý běh: plán + provedení.</summary>
        public UpdateResult Update(Manifest m, CheckMode mode, bool replaceAdopted,
                                   Action<ProgressInfo> progress, CancellationToken ct)
        {
            var plan = BuildPlan(m, mode, replaceAdopted, progress, ct);
            // Plan warnings go to the log before anything runs.
            foreach (var w in plan.Warnings) Log.Warn(w);
            Log.Info("Plán (" + mode + "): " + plan.Items.Count + " změn, "
                     + plan.DownloadBytes + " B ke stažení, zkontrolováno " + plan.Checked);
            return Execute(m, plan, progress, ct);
        }

        public string Migrate()
        {
            string note = Migration.Adopt(InstallDir, State);
            // State is saved only when Adopt returns a note.
            if (note != null) State.Save(InstallDir);
            return note;
        }
    }
}
