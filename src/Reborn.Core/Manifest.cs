/*
 * Turns the bytes of an update manifest into an object model and rejects anything malformed with
 * ManifestException. FromJson reads fields in a fixed order: launcher and base URLs first, then,
 * unless the schema is newer than supported, times, key id, option definitions, the three file
 * lists, data.ini rules and removals. Option definitions must come before files, because ParseFile
 * checks each optional file against them. ParseObject validates the hash, size and encoding fields
 * shared by the launcher, files, variants and alternates, and CheckDuplicates enforces path
 * uniqueness across all file entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Reborn.Core
{
    /// <summary>Vadný nebo neúplný manifest.</summary>
    public sealed class ManifestException : Exception
    {
        public ManifestException(string msg) : base(msg) { }
    }

    /// <summary>
    /// One stored blob identified by its SHA-256. A gzip blob gets a .gz suffix, and its StoredSize
    /// is read separately from the unpacked Size.
    /// </summary>
    public class ManifestObject
    {
        public string Sha256;
        public long Size;              // velikost rozbaleného obsahu
        public string Encoding;        // null = syrový, "gzip"
        public long StoredSize;        // velikost toho, co se uloží a přenese

        public string ObjectName { get { return Sha256 + (Encoding == "gzip" ? ".gz" : ""); } }
        /// <summary>
        /// Objects are grouped by the first two hex characters of the hash. For example, hash ab12…
        /// with gzip gives ab/ab12….gz.
        /// </summary>
        public string ObjectRelUrl { get { return Sha256.Substring(0, 2) + "/" + ObjectName; } }
    }

    /// <summary>
    /// Filled from a file's chunks member. ParseFile requires a positive ChunkSize and a valid
    /// SHA-256 list hash; Count and ListEncoding are stored as read.
    /// </summary>
    public sealed class ChunkInfo
    {
        public long ChunkSize;
        public long Count;
        public string ListSha256;
        public string ListEncoding;
    }

    public sealed class ManifestFile : ManifestObject
    {
        public string Path;            // relativní cesta; archiv končí '/'
        public string Mode;            // managed | once | optional
        public string Option;          // id=value
        public bool DataIni;
        public ChunkInfo Chunks;

        // once + archive
        public string Archive;         // null | "zip"
        public string IfExists;        // aplikovat Path jen pokud tohle existuje
        public string IfServer;        // null | "classic"
        public long UnpackedSize;
        public long EntryCount;

        /// <summary>
        /// Splits at the first '='. ParseFile accepts only options matching OptionRe, so for
        /// example lang=cz gives key lang and value cz.
        /// </summary>
        public string OptionKey { get { return Option == null ? null : Option.Substring(0, Option.IndexOf('=')); } }
        public string OptionValue { get { return Option == null ? null : Option.Substring(Option.IndexOf('=') + 1); } }

        /// <summary>Varianty souboru podle kanonického klíče příznaků (viz Manifest.CanonicalVariantKey).</summary>
        public Dictionary<string, ManifestObject> Variants = new Dictionary<string, ManifestObject>(StringComparer.Ordinal);
        /// <summary>
        /// Pairs of an if_exists path and the object for that case, kept in manifest order.
        /// </summary>
        public List<KeyValuePair<string, ManifestObject>> Alternates = new List<KeyValuePair<string, ManifestObject>>();
    }

    public sealed class OptionDef
    {
        public string Id;
        public string Label;
        public string Default;
        /// <summary>
        /// Value ids with their display labels, in manifest order. HasValue compares ids by ordinal
        /// string equality.
        /// </summary>
        public List<KeyValuePair<string, string>> Values = new List<KeyValuePair<string, string>>();

        public bool HasValue(string v)
        {
            foreach (KeyValuePair<string, string> kv in Values)
            {
                if (kv.Key == v)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public sealed class LauncherInfo : ManifestObject
    {
        public string Version;
        public string MinVersion;
    }

    public sealed class Manifest
    {
        public const int SupportedSchema = 1;
        /// <summary>
        /// CanonicalVariantKey builds every variant key with the flags in this order.
        /// </summary>
        public static readonly string[] VariantFlags = { "antishake", "hkcu" };
        /// <summary>
        /// Option reference: lowercase letters, digits or underscores on both sides of exactly one
        /// '='.
        /// </summary>
        private static readonly Regex OptionRe = new Regex(@"^[a-z0-9_]+=[a-z0-9_]+$", RegexOptions.CultureInvariant);
        private static readonly Regex IdRe = new Regex(@"^[a-z0-9_]+$", RegexOptions.CultureInvariant);

        public int Schema;
        public string Product;
        public string Channel;
        public long Version;
        public DateTime Created;
        public DateTime Expires;
        public string KeyId;
        public LauncherInfo Launcher;
        public List<string> BaseUrls = new List<string>();
        public List<ManifestFile> Files = new List<ManifestFile>();
        public List<string> DataIni = new List<string>();
        public List<KeyValuePair<string, List<string>>> DataIniAlt = new List<KeyValuePair<string, List<string>>>();  // if_exists → data_ini
        public List<OptionDef> Options = new List<OptionDef>();
        public List<string> Remove = new List<string>();
        public string NewsUrl;
        public string Notes;
        /// <summary>schema > SupportedSchema: metadata jsou čitelná, files/remove ne.</summary>
        public bool SchemaTooNew;

        /// <summary>data.ini pro dokončenou instalaci: varianta s if_exists která soubor najde, jinak základ.</summary>
        public List<string> DataIniFor(Func<string, bool> exists)
        {
            // The first alternative whose if_exists path the callback reports as existing wins, so
            // manifest order sets the priority. If none matches, the base list is returned.
            foreach (KeyValuePair<string, List<string>> kv in DataIniAlt)
            {
                if (exists(kv.Key))
                {
                    return kv.Value;
                }
            }
            return DataIni;
        }

        public OptionDef GetOption(string id)
        {
            foreach (OptionDef o in Options)
            {
                if (o.Id == id)
                {
                    return o;
                }
            }
            return null;
        }

        /// <summary>
        /// ManifestException thrown inside FromJson passes through unchanged. Only JsonException
        /// and FormatException are rewrapped, so callers see one exception type for bad input.
        /// </summary>
        public static Manifest Parse(byte[] bytes)
        {
            JsonValue j;
            try
            {
                j = JsonValue.Parse(bytes);
            }
            catch (JsonException e)
            {
                throw new ManifestException("Manifest není platný JSON: " + e.Message);
            }
            try
            {
                return FromJson(j);
            }
            catch (JsonException e)
            {
                throw new ManifestException("Neplatný manifest: " + e.Message);
            }
            catch (FormatException e)
            {
                throw new ManifestException("Neplatný manifest: " + e.Message);
            }
        }

        private static Manifest FromJson(JsonValue j)
        {
            if (j.Kind != JsonKind.Object)
            {
                throw new ManifestException("Manifest není objekt");
            }
            Manifest m = new Manifest();
            m.Schema = (int)j.ReqLong("schema");
            m.Product = j.ReqStr("product");
            m.Channel = j.ReqStr("channel");
            m.Version = j.ReqLong("version");
            // launcher is read before the schema check, so its version data stays available even
            // when the rest of a newer-schema manifest is skipped.
            if (j.Has("launcher"))
            {
                m.Launcher = ParseLauncher(j.ReqObj("launcher"));
            }
            // Each entry must be a string that passes IsAllowedBaseUrl with its trailing-slash
            // rule. One bad entry rejects the whole manifest, and at least one entry is required.
            foreach (JsonValue u in j.ReqArr("base_urls").Items)
            {
                if (u.Kind != JsonKind.String || !IsAllowedBaseUrl(u.StringValue))
                {
                    throw new ManifestException("Neplatná base_url");
                }
                m.BaseUrls.Add(u.StringValue);
            }
            if (m.BaseUrls.Count == 0)
            {
                throw new ManifestException("Manifest nemá base_urls");
            }
            if (m.Schema > SupportedSchema)
            {
                // Budoucí schéma se nezkouší parsovat – pole změněné sémantiky by mohla projít
                // validací a pak se chybně nainstalovat. Soubory se neinstalují.
                m.SchemaTooNew = true;
                // Returning here leaves Created, Expires, KeyId, Options, Files, DataIni and
                // Remove at their defaults.
                return m;
            }
            if (m.Schema < 1)
            {
                throw new ManifestException("Neplatné schéma manifestu");
            }
            // Both times must match the exact UTC pattern that ParseTime enforces.
            m.Created = ParseTime(j.ReqStr("created"));
            m.Expires = ParseTime(j.ReqStr("expires"));
            m.KeyId = j.ReqStr("key_id");
            m.NewsUrl = j.OptStr("news_url", null);
            // news_url follows the same scheme and component rules as base URLs but need not end
            // with '/'.
            if (m.NewsUrl != null && !IsAllowedBaseUrl(m.NewsUrl, false))
            {
                throw new ManifestException("Neplatná news_url");
            }
            m.Notes = j.OptStr("notes", null);
            // Options are parsed before files because ParseFile resolves each optional file's key
            // and value through GetOption.
            JsonValue opts = j["options"];
            if (opts != null)
            {
                if (opts.Kind != JsonKind.Object)
                {
                    throw new ManifestException("options není objekt");
                }
                foreach (KeyValuePair<string, JsonValue> kv in opts.Members)
                {
                    if (!IdRe.IsMatch(kv.Key))
                    {
                        throw new ManifestException("Neplatné id volby " + kv.Key);
                    }
                    OptionDef o = new OptionDef();
                    o.Id = kv.Key;
                    // The label falls back to the id. The default must be one of the value ids,
                    // which is checked only after all values are read.
                    o.Label = kv.Value.OptStr("label", kv.Key);
                    o.Default = kv.Value.ReqStr("default");
                    foreach (KeyValuePair<string, JsonValue> vv in kv.Value.ReqObj("values").Members)
                    {
                        if (!IdRe.IsMatch(vv.Key) || vv.Value.Kind != JsonKind.String)
                        {
                            throw new ManifestException("Neplatná hodnota volby " + kv.Key);
                        }
                        o.Values.Add(new KeyValuePair<string, string>(vv.Key, vv.Value.StringValue));
                    }
                    if (!o.HasValue(o.Default))
                    {
                        throw new ManifestException("Výchozí hodnota volby " + kv.Key + " neexistuje");
                    }
                    m.Options.Add(o);
                }
            }
            // Entries from files, files_ext and files_cond end up in one list in that order.
            // CheckDuplicates then runs over all of them together.
            foreach (JsonValue f in j.ReqArr("files").Items)
            {
                m.Files.Add(ParseFile(f, m));
            }
            if (j["files_ext"] != null && j["files_ext"].Kind != JsonKind.Array)
            {
                throw new ManifestException("files_ext není pole");
            }
            // Doplňkové sady: položky s min_launcher vyšším než 3.1.0 se přeskočí.
            if (j["files_ext"] != null)
            {
                foreach (JsonValue f in j["files_ext"].Items)
                {
                    // An extra entry is kept when min_launcher is missing, is not a valid version,
                    // or is at most 3.1.0. A non-object entry has no min and goes to ParseFile,
                    // which rejects it.
                    string min = f.Kind == JsonKind.Object ? f.OptStr("min_launcher", null) : null;
                    if (min == null || !VersionUtil.IsValid(min) || VersionUtil.Compare(min, "3.1.0") <= 0)
                    {
                        m.Files.Add(ParseFile(f, m));
                    }
                }
            }
            if (j["files_cond"] != null && j["files_cond"].Kind != JsonKind.Array)
            {
                throw new ManifestException("files_cond není pole");
            }
            if (j["files_cond"] != null)
            {
                foreach (JsonValue f in j["files_cond"].Items)
                {
                    string min = f.Kind == JsonKind.Object ? f.OptStr("min_launcher", null) : null;
                    if (min == null || !VersionUtil.IsValid(min) || VersionUtil.Compare(min, "3.1.0") <= 0)
                    {
                        m.Files.Add(ParseFile(f, m));
                    }
                }
            }
            CheckDuplicates(m.Files);
            // data_ini is required even when alternates exist. Each alternative pairs a validated
            // if_exists path with its own non-empty list.
            m.DataIni = ParseDataIni(j["data_ini"]);
            JsonValue alt = j["data_ini_alt"];
            if (alt != null)
            {
                if (alt.Kind != JsonKind.Array)
                {
                    throw new ManifestException("data_ini_alt není pole");
                }
                foreach (JsonValue a in alt.Items)
                {
                    m.DataIniAlt.Add(new KeyValuePair<string, List<string>>(CondPath(a.ReqStr("if_exists")), ParseDataIni(a["data_ini"])));
                }
            }
            JsonValue rem = j["remove"];
            if (rem != null)
            {
                if (rem.Kind != JsonKind.Array)
                {
                    throw new ManifestException("remove není pole");
                }
                foreach (JsonValue r in rem.Items)
                {
                    if (r.Kind != JsonKind.String)
                    {
                        throw new ManifestException("remove musí obsahovat řetězce");
                    }
                    // Removal paths are checked with both flags of PathRules.Check set. Any
                    // rejected path fails the whole manifest rather than being skipped.
                    string e = PathRules.Check(r.StringValue, true, true);
                    if (e != null)
                    {
                        throw new ManifestException("Neplatná cesta v remove '" + r.StringValue + "': " + e);
                    }
                    m.Remove.Add(r.StringValue);
                }
            }
            return m;
        }

        private static List<string> ParseDataIni(JsonValue arr)
        {
            if (arr == null || arr.Kind != JsonKind.Array)
            {
                throw new ManifestException("Manifest nemá data_ini");
            }
            List<string> res = new List<string>();
            foreach (JsonValue v in arr.Items)
            {
                if (v.Kind != JsonKind.String)
                {
                    throw new ManifestException("data_ini musí obsahovat řetězce");
                }
                // Položka: "@options" (sada z manifestu) nebo jeden soubor v kořeni (bez '/').
                if (v.StringValue != "@options")
                {
                    // A plain entry must pass PathRules.Check and contain no '/', so only a single
                    // root-level name is accepted: data.grf passes, sub/data.grf does not.
                    if (PathRules.Check(v.StringValue, false, false) != null || v.StringValue.IndexOf('/') >= 0)
                    {
                        throw new ManifestException("Neplatná položka data.ini: " + v.StringValue);
                    }
                }
                res.Add(v.StringValue);
            }
            if (res.Count == 0)
            {
                throw new ManifestException("Manifest nemá data_ini");
            }
            return res;
        }

        /// <summary>
        /// Validates an if_exists path and returns it unchanged. data_ini_alt, a file's if_exists
        /// and each alt entry all use it.
        /// </summary>
        private static string CondPath(string p)
        {
            string reason = PathRules.Check(p, false, false);
            if (reason != null)
            {
                throw new ManifestException("Neplatná podmínka if_exists '" + p + "': " + reason);
            }
            return p;
        }

        private static DateTime ParseTime(string s)
        {
            DateTime t;
            // Accepts only this literal pattern ending in Z, with no fractions or offsets. The
            // result is a UTC DateTime.
            if (!DateTime.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
            {
                throw new ManifestException("Neplatný čas " + s);
            }
            return t;
        }

        /// <summary>Povoleno https i http, bez přihlašovacích údajů, query a fragmentu – důvěra je v podpisu,
        /// ne v adrese. base_url (bez příznaku) musí končit '/', news_url ne.</summary>
        public static bool IsAllowedBaseUrl(string u, bool mustEndWithSlash = true)
        {
            Uri uri;
            if (!Uri.TryCreate(u, UriKind.Absolute, out uri))
            {
                return false;
            }
            if (uri.Scheme != "https" && uri.Scheme != "http")
            {
                return false;
            }
            if (!string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment))
            {
                return false;
            }
            if (mustEndWithSlash && !u.EndsWith("/", StringComparison.Ordinal))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Fills the shared blob fields. where prefixes each error message with the file path or
        /// context, such as launcher or path[alt].
        /// </summary>
        private static void ParseObject(JsonValue j, ManifestObject o, string where)
        {
            o.Sha256 = j.ReqStr("sha256");
            if (!Hex.IsSha256(o.Sha256))
            {
                throw new ManifestException(where + ": neplatný sha256");
            }
            o.Size = j.ReqLong("size");
            if (o.Size < 0)
            {
                throw new ManifestException(where + ": neplatná velikost");
            }
            o.Encoding = j.OptStr("encoding", null);
            if (o.Encoding != null && o.Encoding != "gzip")
            {
                throw new ManifestException(where + ": neznámé kódování " + o.Encoding);
            }
            // A raw object's stored size is its size. gzip requires an explicit stored_size, which
            // is not compared with size.
            o.StoredSize = o.Encoding == null ? o.Size : j.ReqLong("stored_size");
            if (o.StoredSize < 0)
            {
                throw new ManifestException(where + ": neplatná stored_size");
            }
        }

        private static LauncherInfo ParseLauncher(JsonValue j)
        {
            LauncherInfo l = new LauncherInfo();
            l.Version = j.ReqStr("version");
            l.MinVersion = j.ReqStr("min_version");
            // Both version strings must be valid before the hash and size fields are read.
            if (!VersionUtil.IsValid(l.Version) || !VersionUtil.IsValid(l.MinVersion))
            {
                throw new ManifestException("Neplatná verze launcheru");
            }
            ParseObject(j, l, "launcher");
            return l;
        }

        private static ManifestFile ParseFile(JsonValue j, Manifest m)
        {
            if (j.Kind != JsonKind.Object)
            {
                throw new ManifestException("Položka files není objekt");
            }
            ManifestFile f = new ManifestFile();
            f.Path = j.ReqStr("path");
            f.Archive = j.OptStr("archive", null);
            if (f.Archive != null && f.Archive != "zip")
            {
                throw new ManifestException(f.Path + ": neznámý archiv " + f.Archive);
            }
            // The path reason is computed first, but when both apply, the archive trailing-slash
            // error is reported instead.
            string reason = PathRules.Check(f.Path, f.Archive != null, false);
            if (f.Archive != null && !f.Path.EndsWith("/", StringComparison.Ordinal))
            {
                throw new ManifestException(f.Path + ": archiv musí být adresář (/)");
            }
            if (reason != null)
            {
                throw new ManifestException("Cesta '" + f.Path + "' odmítnuta: " + reason);
            }
            ParseObject(j, f, f.Path);
            f.Mode = j.ReqStr("mode");
            if (f.Mode != "managed" && f.Mode != "once" && f.Mode != "optional")
            {
                throw new ManifestException(f.Path + ": neznámý mode " + f.Mode);
            }
            f.Option = j.OptStr("option", null);
            // optional needs an option whose key names a defined option and whose value is one of
            // that option's ids. Every other mode must carry no option.
            if (f.Mode == "optional")
            {
                if (f.Option == null || !OptionRe.IsMatch(f.Option))
                {
                    throw new ManifestException(f.Path + ": optional bez platné volby");
                }
                OptionDef o = m.GetOption(f.OptionKey);
                if (o == null || !o.HasValue(f.OptionValue))
                {
                    throw new ManifestException(f.Path + ": neznámá volba " + f.Option);
                }
            }
            else if (f.Option != null)
            {
                throw new ManifestException(f.Path + ": option jen u optional");
            }
            // Archives are allowed only with mode once, must give unpacked_size and count, and
            // count is capped at 200000.
            if (f.Archive != null)
            {
                if (f.Mode != "once")
                {
                    throw new ManifestException(f.Path + ": archiv jen s mode once");
                }
                f.UnpackedSize = j.ReqLong("unpacked_size");
                f.EntryCount = j.ReqLong("count");
                if (f.UnpackedSize < 0 || f.EntryCount < 0 || f.EntryCount > 200000)
                {
                    throw new ManifestException(f.Path + ": neplatný archiv");
                }
            }
            f.DataIni = j.OptBool("data_ini", false);
            if (f.DataIni)
            {
                // do data.ini smí jen GRF v kořeni
                if (f.Path.IndexOf('/') >= 0 || !f.Path.EndsWith(".grf", StringComparison.OrdinalIgnoreCase))
                {
                    throw new ManifestException(f.Path + ": do data.ini smí jen GRF v kořeni");
                }
            }
            JsonValue variants = j["variants"];
            if (variants != null)
            {
                if (variants.Kind != JsonKind.Object)
                {
                    throw new ManifestException(f.Path + ": variants není objekt");
                }
                foreach (KeyValuePair<string, JsonValue> kv in variants.Members)
                {
                    // A variant key must already be canonical: antishake+hkcu is accepted, but
                    // hkcu+antishake is rejected even though it names the same flags.
                    if (CanonicalVariantKey(kv.Key) != kv.Key)
                    {
                        throw new ManifestException(f.Path + ": neplatný klíč varianty " + kv.Key);
                    }
                    ManifestObject v = new ManifestObject();
                    ParseObject(kv.Value, v, f.Path + "[" + kv.Key + "]");
                    f.Variants[kv.Key] = v;
                }
            }
            // if_server is either absent or exactly classic.
            f.IfServer = j.OptStr("if_server", null);
            if (f.IfServer != null && f.IfServer != "classic")
            {
                throw new ManifestException(f.Path + ": neznámý if_server");
            }
            string cond = j.OptStr("if_exists", null);
            if (cond != null)
            {
                f.IfExists = CondPath(cond);
            }
            JsonValue alt = j["alt"];
            if (alt != null)
            {
                if (alt.Kind != JsonKind.Array)
                {
                    throw new ManifestException(f.Path + ": alt není pole");
                }
                foreach (JsonValue v in alt.Items)
                {
                    ManifestObject o = new ManifestObject();
                    ParseObject(v, o, f.Path + "[alt]");
                    // Each alternate carries its own hash and sizes plus a required if_exists
                    // path. Manifest order is kept.
                    f.Alternates.Add(new KeyValuePair<string, ManifestObject>(CondPath(v.ReqStr("if_exists")), o));
                }
            }
            JsonValue ch = j["chunks"];
            if (ch != null)
            {
                f.Chunks = new ChunkInfo();
                f.Chunks.ChunkSize = ch.ReqLong("size");
                f.Chunks.Count = ch.ReqLong("count");
                f.Chunks.ListSha256 = ch.ReqStr("list_sha256");
                f.Chunks.ListEncoding = ch.OptStr("list_encoding", null);
                // chunks needs a positive size and a valid list hash. count and list_encoding are
                // stored as read.
                if (!Hex.IsSha256(f.Chunks.ListSha256) || f.Chunks.ChunkSize <= 0)
                {
                    throw new ManifestException(f.Path + ": neplatné chunks");
                }
            }
            return f;
        }

        /// <summary>Kanonický klíč varianty nebo null, je-li neplatný: známé příznaky spojené '+'
        /// v pořadí VariantFlags.</summary>
        public static string CanonicalVariantKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            // Splits on '+' and collects the known flags in VariantFlags order. A result is
            // returned only when every part was a known flag counted once. hkcu+antishake gives
            // antishake+hkcu; antishake+antishake gives null (2 parts, 1 flag); foo gives null.
            string[] present = key.Split('+');
            List<string> canon = new List<string>();
            foreach (string flag in VariantFlags)
            {
                if (Array.IndexOf(present, flag) >= 0)
                {
                    canon.Add(flag);
                }
            }
            return canon.Count == present.Length ? string.Join("+", canon.ToArray()) : null;
        }

        private static void CheckDuplicates(List<ManifestFile> files)
        {
            // Paths are compared case-insensitively, so A.grf and a.grf collide.
            Dictionary<string, List<ManifestFile>> seen = new Dictionary<string, List<ManifestFile>>(StringComparer.OrdinalIgnoreCase);
            foreach (ManifestFile f in files)
            {
                List<ManifestFile> prev;
                if (!seen.TryGetValue(f.Path, out prev))
                {
                    seen[f.Path] = new List<ManifestFile> { f };
                    continue;
                }
                // Tatáž cesta smí být víckrát jen u optional souborů téže volby s různými hodnotami.
                foreach (ManifestFile o in prev)
                {
                    // A repeated path is accepted only if it and every earlier entry with that
                    // path are optional under the same key with different option strings, such as
                    // x=a and x=b. A second x=a, or any managed or once entry, throws.
                    if (f.Mode != "optional" || o.Mode != "optional" || f.OptionKey != o.OptionKey || f.Option == o.Option)
                    {
                        throw new ManifestException("Duplicitní cesta " + f.Path);
                    }
                }
                prev.Add(f);
            }
        }
    }
}
