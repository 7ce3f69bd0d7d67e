/*
 * Provides a shared colour theme, a flat progress bar and stateless helpers for the game client.
 * Theme holds the colours and a flat-button styler used by windows such as the installer.
 * FlatProgress paints a bar proportional to Value out of Maximum. Game starts the client or the
 * side-by-side test client and checks for a running client in a folder. It also reads and writes
 * the HKCU fullscreen flag, deletes the client's registry settings, probes a TCP port, opens
 * normalised URLs and reads the .NET Framework release. Several helpers swallow errors and return
 * a fallback instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows.Forms;

namespace Reborn.Launcher
{
    // ------------------------- theme + small UI helpers -------------------------
    internal static class Theme
    {
        public static readonly System.Drawing.Color Blue      = System.Drawing.Color.FromArgb(43, 91, 136);
        public static readonly System.Drawing.Color BlueDark  = System.Drawing.Color.FromArgb(29, 63, 96);
        public static readonly System.Drawing.Color BlueLight = System.Drawing.Color.FromArgb(227, 237, 248);
        public static readonly System.Drawing.Color Back      = System.Drawing.Color.FromArgb(238, 241, 245);
        public static readonly System.Drawing.Color Line      = System.Drawing.Color.FromArgb(211, 218, 227);
        public static readonly System.Drawing.Color Text      = System.Drawing.Color.FromArgb(27, 36, 48);
        public static readonly System.Drawing.Color Muted     = System.Drawing.Color.FromArgb(85, 97, 112);
        public static readonly System.Drawing.Color Ok        = System.Drawing.Color.FromArgb(29, 122, 53);
        public static readonly System.Drawing.Color OkDark    = System.Drawing.Color.FromArgb(20, 89, 42);
        public static readonly System.Drawing.Color Disabled  = System.Drawing.Color.FromArgb(169, 179, 190);
        public static readonly System.Drawing.Color OnBlue    = System.Drawing.Color.FromArgb(219, 231, 243);
        public static readonly System.Drawing.Color Error     = System.Drawing.Color.FromArgb(180, 35, 35);
        public const string FontName = "Segoe UI";

        /// <summary>
        /// Uses the same colour for hover and press. UseVisualStyleBackColor is set to false so
        /// BackColor actually applies. Returns the button so calls can be chained.
        /// </summary>
        public static Button Flat(Button b, System.Drawing.Color back, System.Drawing.Color hover, System.Drawing.Color fore)
        {
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.FlatAppearance.MouseOverBackColor = hover;
            b.FlatAppearance.MouseDownBackColor = hover;
            b.BackColor = back; b.ForeColor = fore; b.UseVisualStyleBackColor = false;
            b.Cursor = Cursors.Hand;
            return b;
        }
    }

    /// <summary>Plochý progress bar kreslený vlastními barvami (bez visual styles).</summary>
    internal sealed class FlatProgress : Control
    {
        private int value;
        private int max = 1000;
        public FlatProgress()
        {
            // Owner-drawn and double-buffered, and repainted on every resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 6;
        }
        /// <summary>
        /// Clamps into 0..Maximum, e.g. 1500 with the default 1000 becomes 1000. Each set repaints.
        /// </summary>
        public int Value { get { return value; } set { this.value = Math.Max(0, Math.Min(max, value)); Invalidate(); } }
        /// <summary>
        /// Kept at 1 or more, so OnPaint never divides by zero.
        /// </summary>
        public int Maximum { get { return max; } set { max = Math.Max(1, value); Invalidate(); } }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (var b = new System.Drawing.SolidBrush(Theme.BlueLight)) e.Graphics.FillRectangle(b, ClientRectangle);
            // Computed in long to avoid int overflow. For example, a 600 px width at value 250 of
            // 1000 gives 150 px.
            int w = (int)((long)ClientSize.Width * value / max);
            if (w > 0) using (var b = new System.Drawing.SolidBrush(Theme.Blue)) e.Graphics.FillRectangle(b, 0, 0, w, ClientSize.Height);
        }
    }

    // ------------------------- game helpers -------------------------
    /// <summary>Operace s klientem: hra, side-by-side klient <c>Test2021/</c>,
    /// registr (<c>HKCU\Software\Gravity Soft\Ragnarok</c> + starý VirtualStore), fullscreen, porty.</summary>
    internal static class Game
    {
        public const string RegKey = @"Software\Gravity Soft\Ragnarok";

        /// <summary>Běží ve složce instalace proces <c>reexe</c>?</summary>
        public static bool IsRunning(string installDir)
        {
            foreach (Process p in Process.GetProcessesByName("reexe"))
            {
                // Compares each reexe's folder with the install folder, ignoring case and trailing
                // slashes, so C:\Reborn\ matches C:\Reborn\reexe.exe. Each Process object is
                // disposed whichever branch is taken.
                try { if (string.Equals(Path.GetDirectoryName(p.MainModule.FileName), installDir.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase)) return true; }
                catch (Exception) { return true; } // nejde přečíst (práva) → bezpečněji říct „běží"
                finally { p.Dispose(); }
            }
            return false;
        }

        /// <summary>Cesta ke spustitelnému souboru testovacího klienta.</summary>
        public static string TestExe(string installDir) { return Path.Combine(installDir, "Test2021", "RagexeRE.exe"); }

        /// <summary>Side-by-side start testovacího klienta s argumentem <c>1sak1</c>.</summary>
        public static void StartTest(string installDir)
        {
            string exe = TestExe(installDir);
            if (!File.Exists(exe)) throw new FileNotFoundException("Testovací klient není nainstalovaný – zapni ho v Nastavení a nech doběhnout stahování.");
            // Shell execute, with the test client's own folder as the working directory.
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), Arguments = "1sak1", UseShellExecute = true };
            Core.Log.Info("Start testovacího klienta kRO 2021");
            // Disposing only releases the handle; the client keeps running.
            using (var p = Process.Start(psi)) { }
        }

        /// <summary>Spustí reexe; při <paramref name="replay"/> s argumentem <c>-Replay</c>.</summary>
        public static void Start(string installDir, bool replay)
        {
            string exe = Path.Combine(installDir, "reexe.exe");
            if (!File.Exists(exe)) throw new FileNotFoundException("Chybí reexe.exe – spusť opravu instalace.");
            // The game runs with the install folder as its working directory, through shell
            // execute.
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = installDir, UseShellExecute = true };
            if (replay) psi.Arguments = "-Replay";
            Core.Log.Info("Start hry" + (replay ? " (replay)" : ""));
            using (var p = Process.Start(psi)) { }
        }

        /// <summary>
        /// Counts WMI sound devices. If the query fails, a card is assumed to be present.
        /// </summary>
        public static bool HasSoundCard()
        {
            try
            {
                using (var q = new System.Management.ManagementObjectSearcher("Select ProductName from Win32_SoundDevice"))
                using (var c = q.Get()) return c.Count > 0;
            }
            catch (Exception) { return true; }
        }

        /// <summary>true = celá obrazovka, false = okno, null = nemám zapsáno.</summary>
        public static bool? GetFullscreen()
        {
            try
            {
                using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    object v = k == null ? null : k.GetValue("ISFULLSCREENMODE");
                    // Only a DWORD value counts, and any non-zero value means fullscreen. A
                    // missing key or any other value type gives null.
                    if (v is int) return ((int)v) != 0;
                }
            }
            catch (Exception) { }
            return null;
        }

        public static void SetFullscreen(bool full)
        {
            // Creates the key when it is missing and writes 1 or 0 as a DWORD. Errors propagate to
            // the caller.
            using (var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey))
                k.SetValue("ISFULLSCREENMODE", full ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
        }

        /// <summary>Smaže uložené nastavení klienta (<c>HKCU\Software\Gravity Soft\Ragnarok</c> + zastaralý VirtualStore).</summary>
        public static int ResetRegistry()
        {
            // Counts the trees actually deleted: the HKCU VirtualStore copy, the HKCU key and the
            // HKLM key, so the result is 0 to 3. A missing key throws ArgumentException and is not
            // counted.
            int removed = 0;
            foreach (string sub in new[] {
                @"Software\Classes\VirtualStore\MACHINE\SOFTWARE\Gravity Soft\Ragnarok",
                RegKey })
            {
                try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(sub); removed++; }
                catch (ArgumentException) { /* není */ }
                catch (Exception e) { Core.Log.Warn("Registr " + sub + ": " + e.Message); }
            }
            try { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Gravity Soft\Ragnarok"); removed++; } catch (Exception) { /* není nebo chybí práva */ }
            Core.Log.Info("Smazáno " + removed + " klíčů registru Ragnaroku");
            return removed;
        }

        /// <summary>true = na portu se dá do 4 s navázat spojení.</summary>
        public static bool TestPort(string host, int port)
        {
            try
            {
                using (var c = new TcpClient())
                {
                    IAsyncResult h = c.BeginConnect(host, port, null, null);
                    // Waits at most 4000 ms. After a timeout, disposing the client abandons the
                    // pending connect. A refused connection throws in EndConnect and yields false.
                    if (!h.AsyncWaitHandle.WaitOne(4000)) return false;   // timeout
                    c.EndConnect(h);
                    return true;
                }
            }
            catch (Exception) { return false; }
        }

        /// <summary>Otevře odkaz v prohlížeči – jen pokud ho propustí <c>LinkPolicy.Normalize</c>.</summary>
        public static void OpenUrl(string url)
        {
            // A null result means the URL was rejected and nothing opens. Otherwise the normalised
            // form is opened, not the original.
            string norm = Core.LinkPolicy.Normalize(url);
            if (norm == null) return;
            Process.Start(new ProcessStartInfo(norm) { UseShellExecute = true }).Dispose();
        }

        public static string NetFrameworkRelease()
        {
            try
            {
                // Returns the Release value as text, or "?" when the key is missing or reading
                // fails. A missing value converts to an empty string.
                using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    return k == null ? "?" : Convert.ToString(k.GetValue("Release"));
            }
            catch (Exception) { return "?"; }
        }
    }
}
