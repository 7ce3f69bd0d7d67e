/*
 * Reads the server-status and news JSON into display models, skipping missing or wrongly typed
 * sections instead of failing. Counts and text lengths are capped and NUL characters are stripped.
 * Every link is screened with LinkPolicy.Classify, and only rejected ones are dropped. NewsFeed
 * also offers lookup by server id and a plain-text rendering for diagnostics. LinkPolicy sorts a
 * URL into trusted, needing the user's confirmation, or refused, and can produce its normalized
 * form.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Reborn.Core
{
    public sealed class ServerStatus
    {
        public string Id;
        public string Name;
        public bool Online;
        public long Players;
        public long Vendors;
        public string LastRestart;
    }

    /// <summary>Jeden prvek zprávy.</summary>
    public sealed class NewsSpan
    {
        public string Text;
        public bool Bold;
        public bool Italic;
        public bool Strike;
        public bool Highlight;
        public bool Restart;   // 🔄 → Po restartu serveru
        /// <summary>zalomení řádku</summary>
        public bool LineBreak;
        public string Url;     // ověřeno LinkPolicy při načtení
    }

    public sealed class NewsItem
    {
        public string Server;
        public string Date;
        public string Author;
        public List<NewsSpan> Spans = new List<NewsSpan>();
    }

    public sealed class NewsLink
    {
        public string Title;
        public string Url;
    }

    public sealed class NewsFeed
    {
        public List<ServerStatus> Servers = new List<ServerStatus>();
        public List<NewsItem> Items = new List<NewsItem>();
        public List<NewsLink> Links = new List<NewsLink>();
        public string Generated;

        /// <summary>
        /// Limits applied in Parse: items per feed, spans per item, and characters per span text.
        /// </summary>
        public const int MaxItems = 200;
        public const int MaxSpans = 500;
        public const int MaxText = 20000;

        public static NewsFeed Parse(byte[] json)
        {
            // Only a root that is not an object is rejected here. Errors from JsonValue.Parse
            // propagate to the caller as they are.
            JsonValue root = JsonValue.Parse(json);
            if (root.Kind != JsonKind.Object)
            {
                throw new JsonException("novinky nejsou objekt");
            }
            NewsFeed f = new NewsFeed();
            f.Generated = root.OptStr("generated", null);
            JsonValue servers = root["servers"];
            if (servers != null && servers.Kind == JsonKind.Array)
            {
                foreach (JsonValue s in servers.Items)
                {
                    // Names are clipped to 100 characters and last_restart to 40. A missing id or
                    // name becomes an empty string, and missing counts become zero.
                    f.Servers.Add(new ServerStatus {
                        Id = s.OptStr("id", ""), Name = Clip(s.OptStr("name", ""), 100),
                        Online = s.OptBool("online", false), Players = s.OptLong("players", 0),
                        Vendors = s.OptLong("vendors", 0), LastRestart = Clip(s.OptStr("last_restart", null), 40) });
                }
            }
            JsonValue news = root["news"];
            if (news != null && news.Kind == JsonKind.Array)
            {
                foreach (JsonValue n in news.Items)
                {
                    // Items beyond MaxItems are ignored.
                    if (f.Items.Count >= MaxItems)
                    {
                        break;
                    }
                    NewsItem it = new NewsItem { Server = n.OptStr("server", ""), Date = Clip(n.OptStr("date", ""), 40), Author = Clip(n.OptStr("author", null), 40) };
                    JsonValue runs = n["runs"];
                    if (runs != null && runs.Kind == JsonKind.Array)
                    {
                        foreach (JsonValue r in runs.Items)
                        {
                            if (it.Spans.Count >= MaxSpans)
                            {
                                break;
                            }
                            if (r.Kind != JsonKind.Object)
                            {
                                // A non-object run ends this item's span list. The spans read so
                                // far are kept, and the item is still added.
                                break;
                            }
                            NewsSpan s = new NewsSpan
                            {
                                Text = Clip(r.OptStr("t", ""), MaxText),
                                Bold = r.OptBool("b", false), Italic = r.OptBool("i", false), Strike = r.OptBool("s", false),
                                Highlight = r.OptBool("hl", false), Restart = r.OptBool("restart", false), LineBreak = r.OptBool("br", false),
                            };
                            string href = r.OptStr("href", null);
                            // Both trusted and confirm-needed links are kept. A rejected link is
                            // dropped and the span stays as plain text.
                            if (href != null && LinkPolicy.Classify(href) != LinkKind.Rejected)
                            {
                                s.Url = href;
                            }
                            // A restart span's text is replaced with a fixed sentence, whatever t
                            // contained.
                            if (s.Restart)
                            {
                                s.Text = "Po restartu serveru.";
                            }
                            it.Spans.Add(s);
                        }
                    }
                    f.Items.Add(it);
                }
            }
            JsonValue links = root["links"];
            if (links != null && links.Kind == JsonKind.Array)
            {
                foreach (JsonValue l in links.Items)
                {
                    string href = l.OptStr("url", null);
                    if (href != null && LinkPolicy.Classify(href) != LinkKind.Rejected)
                    {
                        // The title defaults to the URL and is clipped to 60 characters. Entries
                        // without an acceptable url are skipped.
                        f.Links.Add(new NewsLink { Title = Clip(l.OptStr("title", href), 60), Url = href });
                    }
                }
            }
            return f;
        }

        private static string Clip(string s, int max)
        {
            if (s == null)
            {
                return null;
            }
            // NUL characters are removed before clipping, so the limit counts only the remaining
            // characters.
            s = s.Replace("\0", "");
            return s.Length <= max ? s : s.Substring(0, max);
        }

        public ServerStatus GetServer(string id)
        {
            foreach (ServerStatus s in Servers)
            {
                if (s.Id == id)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>Textová podoba pro diagnostiku. Odkaz jen jako text.</summary>
        public string ToPlainText(string server = null, int max = 10)
        {
            StringBuilder b = new StringBuilder();
            foreach (ServerStatus s in Servers)
            {
                b.Append(s.Name).Append(": ").Append(s.Online ? "ONLINE, hráčů " + s.Players + ", obchodníků " + s.Vendors : "OFFLINE")
                 .Append(s.LastRestart != null ? ", restart " + s.LastRestart : "").Append('\n');
            }
            int shown = 0;
            foreach (NewsItem it in Items)
            {
                if (server != null && it.Server != server)
                {
                    continue;
                }
                // shown is incremented for each matching item, so max 10 prints exactly ten. Items
                // filtered out by server do not count.
                if (shown++ >= max)
                {
                    break;
                }
                b.Append('\n').Append(it.Date).Append(" [").Append(it.Server).Append("] ");
                foreach (NewsSpan sp in it.Spans)
                {
                    // A line-break span emits only a newline and ignores its text.
                    if (sp.LineBreak)
                    {
                        b.Append('\n');
                        continue;
                    }
                    string t = sp.Text;
                    // Only bold is marked, with asterisks. Italic, strike, highlight and restart
                    // styling do not show in plain text.
                    if (sp.Bold)
                    {
                        t = "*" + t + "*";
                    }
                    b.Append(t);
                    if (sp.Url != null)
                    {
                        b.Append(" <").Append(sp.Url).Append('>');
                    }
                }
                if (it.Author != null)
                {
                    b.Append(" [").Append(it.Author).Append(']');
                }
                b.Append('\n');
            }
            return b.ToString();
        }
    }

    public enum LinkKind { Rejected, Trusted, NeedsConfirm }

    public static class LinkPolicy
    {
        /// <summary>Trusted: https na výchozím portu na vlastní doméně nebo její subdoméně.
        /// Jiné http(s) odkazy vyžadují potvrzení; jiná schémata, příliš dlouhé adresy
        /// a adresy s přihlašovacími údaji se odmítají.</summary>
        public static LinkKind Classify(string url)
        {
            Uri uri;
            // An empty URL, one longer than 2000 characters, or one that is not absolute is
            // Rejected.
            if (string.IsNullOrEmpty(url) || url.Length > 2000 || !Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return LinkKind.Rejected;
            }
            if (uri.Scheme != "https" && uri.Scheme != "http")
            {
                return LinkKind.Rejected;
            }
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return LinkKind.Rejected;
            }
            string host = uri.Host.ToLowerInvariant();
            // Trusted needs https, the default port, and a host equal to the own domain or ending
            // in a dot followed by it. A host that merely ends with the name without the dot, or
            // any http link, is NeedsConfirm.
            if (uri.Scheme == "https" && uri.IsDefaultPort && (host == "gameserver.example" || host.EndsWith(".gameserver.example", StringComparison.Ordinal)))
            {
                return LinkKind.Trusted;
            }
            return LinkKind.NeedsConfirm;
        }

        /// <summary>Kanonická zobrazovaná/otevíraná adresa.</summary>
        public static string Normalize(string url)
        {
            if (Classify(url) == LinkKind.Rejected)
            {
                return null;
            }
            // Returns the escaped AbsoluteUri form that Uri produces, or null for rejected input.
            return new Uri(url, UriKind.Absolute).AbsoluteUri;
        }
    }
}
