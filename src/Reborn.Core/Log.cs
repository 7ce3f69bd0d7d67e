/*
 * Collects launcher log lines in two places at once: an in-memory buffer of the latest 300 lines
 * and, once Init has set the directory, a file for each day under the install folder. The shared
 * Lock guards both. Each line passes through Scrub so the user's profile path is masked, then goes
 * to the optional Echo callback. Before Init, lines reach only the buffer and Echo.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Reborn.Core
{
    public static class Log
    {
        private static readonly object Lock = new object();
        private static string dir;
        /// <summary>
        /// Oldest line at the head and newest at the tail. Write trims it to at most RecentMax
        /// entries after each append.
        /// </summary>
        private static readonly LinkedList<string> Recent = new LinkedList<string>();
        private const int RecentMax = 300;
        /// <summary>
        /// Optional listener that receives each fully formatted line after it has been stored. It
        /// runs on the thread that logged the line.
        /// </summary>
        public static Action<string> Echo;

        public static void Init(string installDir)
        {
            lock (Lock)
            {
                // dir is assigned before the folder is created. If creation fails, Write still
                // tries this path and silently loses only the file output.
                dir = Path.Combine(installDir, "RebornUpdate", "logs");
                try
                {
                    Directory.CreateDirectory(dir);
                    foreach (string f in Directory.GetFiles(dir, "launcher-*.log"))
                    {
                        // Files whose last write is more than seven days before now are deleted.
                        // IO and access errors during cleanup are swallowed, so Init does not
                        // throw for them.
                        if (File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-7))
                        {
                            File.Delete(f);
                        }
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        public static string Scrub(string s)
        {
            if (s == null)
            {
                return null;
            }
            try
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                // A profile path of three characters or fewer is left alone, for example a bare
                // drive root such as C:\, which would otherwise rewrite every path on that drive.
                if (!string.IsNullOrEmpty(home) && home.Length > 3)
                {
                    s = s.Replace(home, "%USERPROFILE%");
                }
            }
            catch (Exception)
            {
            }
            return s;
        }

        private static void Write(string level, string msg)
        {
            // Timestamp formatting and Scrub run before Lock is taken, so only the buffer and file
            // updates are serialized.
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + level + " " + Scrub(msg);
            lock (Lock)
            {
                Recent.AddLast(line);
                while (Recent.Count > RecentMax)
                {
                    Recent.RemoveFirst();
                }
                if (dir != null)
                {
                    try
                    {
                        // One file for each local calendar day, named launcher- plus the yyyyMMdd
                        // date. Each line ends in CRLF and is written as UTF-8.
                        File.AppendAllText(Path.Combine(dir, "launcher-" + DateTime.Now.ToString("yyyyMMdd") + ".log"), line + "\r\n", Encoding.UTF8);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
            // Echo is called after Lock is released, so a slow handler does not hold up other
            // threads that are writing log lines.
            if (Echo != null)
            {
                Echo(line);
            }
        }

        public static void Info(string m) { Write("INFO ", m); }
        public static void Warn(string m) { Write("WARN ", m); }
        public static void Error(string m) { Write("CHYBA", m); }
        /// <summary>
        /// Appends the exception type name, message and stack trace, so this one entry spans
        /// several lines in both the buffer and the file.
        /// </summary>
        public static void Error(string m, Exception ex) { Write("CHYBA", m + ": " + ex.GetType().Name + ": " + ex.Message + "\r\n" + ex.StackTrace); }

        public static string[] RecentLines()
        {
            lock (Lock)
            {
                // Copies under Lock, so the caller gets an oldest-first snapshot that later writes
                // cannot change.
                string[] r = new string[Recent.Count];
                Recent.CopyTo(r, 0);
                return r;
            }
        }
    }
}
