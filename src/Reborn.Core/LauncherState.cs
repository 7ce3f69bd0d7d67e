/*
 * Holds the launcher's per-install state and reads and writes it as RebornUpdate/state.json
 * through JsonValue. Load returns a fresh state when the file is missing or a JsonException
 * occurs. Save writes every field through FileOps.WriteAllBytesAtomic under the member names Load
 * reads. The planner and migration change an instance in memory (hash cache, adopted files), so
 * those changes persist only if Save is called afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Reborn.Core
{
    /// <summary>Poslední známý hash souboru; platí, dokud se nezmění velikost a čas zápisu.</summary>
    public sealed class HashCacheEntry
    {
        public long Size;
        /// <summary>
        /// Stores the last write time as UTC ticks. The planner reuses the cached hash only while
        /// both this and Size still equal the file's current values.
        /// </summary>
        public long MTimeTicks;
        public string Sha256;
    }

    /// <summary>Uložený stav launcheru: RebornUpdate/state.json (JSON z JsonValue).</summary>
    public sealed class LauncherState
    {
        public string Channel = "stable";
        public string MainServer;
        public Dictionary<string, long> LastVersion = new Dictionary<string, long>(StringComparer.Ordinal);
        /// <summary>
        /// Keys are manifest paths compared case-insensitively, as Windows compares file names;
        /// Adopted uses the same comparer.
        /// </summary>
        public Dictionary<string, HashCacheEntry> HashCache = new Dictionary<string, HashCacheEntry>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Adopted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Zvolené hodnoty voleb manifestu (id → hodnota); chybí-li, platí OptionDef.Default.</summary>
        public Dictionary<string, string> Options = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>Zapnuté příznaky variant (Manifest.VariantFlags).</summary>
        public HashSet<string> Flags = new HashSet<string>(StringComparer.Ordinal);

        internal static string FilePath(string dir)
        {
            return Path.Combine(dir, "RebornUpdate", "state.json");
        }

        public long GetLastVersion(string channel)
        {
            long v;
            // A channel never recorded yields version 0.
            return LastVersion.TryGetValue(channel, out v) ? v : 0;
        }

        /// <summary>Chybějící soubor = čerstvý stav (kanál stable, bez hlavního serveru).</summary>
        public static LauncherState Load(string dir)
        {
            var st = new LauncherState();
            string p = FilePath(dir);
            // A missing file gives the defaults: the stable channel and no main server.
            if (!File.Exists(p)) return st;
            try
            {
                var j = JsonValue.Parse(File.ReadAllBytes(p));
                st.Channel = j.OptStr("channel", st.Channel);
                st.MainServer = j.OptStr("main_server", null);
                // Values read from the file overwrite same-named keys.
                foreach (var kv in j.ReqObj("last_version").Members) st.LastVersion[kv.Key] = kv.Value.AsLong();
                foreach (var kv in j.ReqObj("options").Members) st.Options[kv.Key] = kv.Value.StringValue;
                foreach (var v in j.ReqArr("flags").Items) st.Flags.Add(v.StringValue);
                foreach (var v in j.ReqArr("adopted").Items) st.Adopted.Add(v.StringValue);
                foreach (var kv in j.ReqObj("hash_cache").Members)
                    st.HashCache[kv.Key] = new HashCacheEntry
                    {
                        Size = kv.Value.ReqLong("size"), MTimeTicks = kv.Value.ReqLong("mtime"), Sha256 = kv.Value.ReqStr("sha256")
                    };
            }
            catch (JsonException e)
            {
                // Values already read are discarded, so a corrupt file never yields a half-loaded
                // state. Only JsonException is caught here, so I/O errors propagate to the caller.
                Log.Warn("Stav launcheru je poškozený, začínám znovu: " + e.Message);
                return new LauncherState();
            }
            return st;
        }

        public void Save(string dir)
        {
            var j = JsonValue.NewObject()
                .Set("channel", JsonValue.Str(Channel))
                .Set("main_server", JsonValue.Str(MainServer));
            var lv = JsonValue.NewObject();
            // Versions, and later sizes and ticks, are written as JSON numbers.
            foreach (var kv in LastVersion) lv.Set(kv.Key, JsonValue.Num(kv.Value));
            var opts = JsonValue.NewObject();
            foreach (var kv in Options) opts.Set(kv.Key, JsonValue.Str(kv.Value));
            var flags = JsonValue.NewArray();
            foreach (var f in Flags) flags.Add(JsonValue.Str(f));
            var adopted = JsonValue.NewArray();
            foreach (var a in Adopted) adopted.Add(JsonValue.Str(a));
            var hc = JsonValue.NewObject();
            foreach (var kv in HashCache)
                hc.Set(kv.Key, JsonValue.NewObject().Set("size", JsonValue.Num(kv.Value.Size))
                    .Set("mtime", JsonValue.Num(kv.Value.MTimeTicks)).Set("sha256", JsonValue.Str(kv.Value.Sha256)));
            j.Set("last_version", lv).Set("options", opts).Set("flags", flags).Set("adopted", adopted).Set("hash_cache", hc);
            // Writes UTF-8 without a byte-order mark, via the ".new"-then-move replacement.
            FileOps.WriteAllBytesAtomic(FilePath(dir), new UTF8Encoding(false).GetBytes(j.ToJson()));
        }
    }
}
