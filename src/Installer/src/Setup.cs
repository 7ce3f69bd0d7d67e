/*
 * Shows one installer window where the user picks a target folder, a main server and shortcut
 * options, then runs the whole install on a background thread. The folder is checked through
 * Install.CheckTarget on every text change, and the install button stays enabled only while the
 * folder passes and no run is in progress. Start reads the choices on the UI thread. The worker
 * then saves the server choice to launcher state, fetches the manifest, plans, checks space,
 * downloads, installs the launcher, makes shortcuts and starts it. The worker changes controls
 * only through Ui, and the busy flag and the cancellation source link it to OnFormClosing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Reborn.Core;
using Reborn.Launcher;

namespace Reborn.Setup
{
    /// <summary>Instalační okno pro nového hráče – velké, jasné, jeden cíl: NAINSTALOVAT.
    /// Volba serveru (Renewal / Classic) se zapíše do stavu launcheru.</summary>
    internal sealed class SetupForm : Form
    {
        /// <summary>
        /// Server base URLs from the command line. They replace cfg.Roots only when the list is
        /// non-empty; otherwise the value EngineConfig sets is kept.
        /// </summary>
        private readonly List<string> roots;
        /// <summary>
        /// Set by Start. OnFormClosing checks that it is still alive before offering to cancel.
        /// </summary>
        private Thread worker;
        /// <summary>
        /// True from Start until the worker's final Ui callback resets it. It is written only on
        /// the UI thread. CheckDir reads it to keep the install button off, and OnFormClosing reads
        /// it to decide whether to prompt.
        /// </summary>
        private bool busy;
        private readonly TextBox tbDir = new TextBox();
        private readonly RadioButton rbRenewal = new RadioButton();
        private readonly RadioButton rbClassic = new RadioButton();
        private readonly CheckBox cbDesktop = new CheckBox();
        private readonly CheckBox cbStart = new CheckBox();
        private readonly Label lblInfo = new Label();
        private readonly Label lblStatus = new Label();
        private readonly Label lblWarn = new Label();
        private readonly FlatProgress progress = new FlatProgress();
        private readonly Button btnInstall = new Button();
        private readonly Button btnBrowse = new Button();
        /// <summary>
        /// One token for the whole run, cancelled only in OnFormClosing. The worker passes it to
        /// every engine and install call. An OperationCanceledException from those calls is
        /// swallowed and changes no UI.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        public SetupForm(List<string> roots)
        {
            this.roots = roots;
            SuspendLayout();
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            Text = "Reborn – instalace 3.1.0  ·  (c) jnovak 2026";
            // ikona z exe
            try { Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch (Exception) { }
            Font = new Font(Theme.FontName, 9.5f);
            ForeColor = Theme.Text; BackColor = Color.White;
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false;
            ClientSize = new Size(620, 400);
            StartPosition = FormStartPosition.CenterScreen;
            Build();
            ResumeLayout(true);
            // An explicit call is needed because the default folder is assigned in Build before
            // the TextChanged handler is attached. Without it, the warning and the button state
            // would not reflect the default path.
            CheckDir();
        }

        private void Build()
        {
            var head = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = Theme.Blue, Padding = new Padding(12, 0, 16, 0) };
            var icon = new PictureBox { Dock = DockStyle.Left, Width = 40, SizeMode = PictureBoxSizeMode.CenterImage, BackColor = Theme.Blue };
            // Scales the form icon to 32 px for the header. On failure the picture box stays
            // empty.
            try { if (Icon != null) icon.Image = new Icon(Icon, 32, 32).ToBitmap(); } catch (Exception) { }
            var title = new Label { Text = "Reborn – instalace hry", ForeColor = Color.White, BackColor = Theme.Blue,
                Font = new Font(Theme.FontName, 15f, FontStyle.Bold), Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
            // WinForms docks the last-added control first. The icon therefore takes the left edge,
            // and the title fills the rest.
            head.Controls.Add(title); head.Controls.Add(icon);
            var stripe = new Panel { Dock = DockStyle.Top, Height = 3, BackColor = Theme.BlueDark };

            var body = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(20, 16, 20, 8) };
            var lblDir = new Label { Text = "Kam hru nainstalovat:", AutoSize = true, Location = new Point(20, 16) };
            tbDir.SetBounds(20, 40, 470, 26);
            tbDir.Text = DefaultDir();
            // Attached after the default text is set, so the constructor's own CheckDir call
            // covers the initial value.
            tbDir.TextChanged += (s, e) => CheckDir();
            btnBrowse.Text = "Vybrat…"; btnBrowse.SetBounds(500, 39, 100, 28);
            Theme.Flat(btnBrowse, Theme.Back, Theme.Line, Theme.Text);
            btnBrowse.Click += (s, e) => Browse();
            lblWarn.SetBounds(20, 72, 580, 36);
            lblWarn.ForeColor = Theme.Error;

            var lblServer = new Label { Text = "Hrát hlavně:", AutoSize = true, Location = new Point(20, 112) };
            rbRenewal.Text = "Renewal"; rbRenewal.Checked = true; rbRenewal.SetBounds(120, 109, 100, 24);
            rbClassic.Text = "Classic"; rbClassic.SetBounds(225, 109, 100, 24);

            cbDesktop.Text = "Zástupce na ploše"; cbDesktop.Checked = true; cbDesktop.SetBounds(20, 142, 280, 24);
            cbStart.Text = "Zástupce v nabídce Start"; cbStart.Checked = true; cbStart.SetBounds(20, 166, 280, 24);

            lblInfo.SetBounds(20, 200, 580, 80);
            lblInfo.ForeColor = Theme.Muted;
            lblInfo.Text = "Stáhne se celý klient (asi 2,9 GB, na disku 3,1 GB) z patcher.hra.example. Stahování lze přerušit a příště pokračuje.\n" +
                "Pokud ve složce už hra je, stáhne se jen to, co chybí nebo je poškozené.\n" +
                "Hra potřebuje .NET Framework 4.8 (Windows 10 a 11 ho mají).";
            body.Controls.AddRange(new Control[] { lblDir, tbDir, btnBrowse, lblWarn, lblServer, rbRenewal, rbClassic,
                cbDesktop, cbStart, lblInfo });

            var foot = new Panel { Dock = DockStyle.Bottom, Height = 72, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12) };
            var footLine = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = Theme.Line };
            btnInstall.Text = "NAINSTALOVAT"; btnInstall.Dock = DockStyle.Right; btnInstall.Width = 200;
            btnInstall.Font = new Font(Theme.FontName, 13f, FontStyle.Bold);
            Theme.Flat(btnInstall, Theme.Ok, Theme.OkDark, Color.White);
            // Theme.Flat fixes the back colour, so this handler swaps it to show the disabled
            // state; the button does not grey out by itself.
            btnInstall.EnabledChanged += (s, e) => btnInstall.BackColor = btnInstall.Enabled ? Theme.Ok : Theme.Disabled;
            btnInstall.Click += (s, e) => Start();
            var gap = new Panel { Dock = DockStyle.Right, Width = 16, BackColor = Color.White };
            var left = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            lblStatus.Dock = DockStyle.Top; lblStatus.Height = 26; lblStatus.AutoEllipsis = true;
            lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            var pWrap = new Panel { Dock = DockStyle.Top, Height = 14, BackColor = Color.White, Padding = new Padding(0, 4, 0, 4) };
            progress.Dock = DockStyle.Fill; pWrap.Controls.Add(progress);
            left.Controls.Add(pWrap); left.Controls.Add(lblStatus);
            // The last-added control docks first: the button takes the right edge, the gap sits
            // beside it, and the left panel fills the remainder.
            foot.Controls.Add(left); foot.Controls.Add(gap); foot.Controls.Add(btnInstall);

            // The order sets the docking: head is added last, so it docks at the very top, with
            // stripe below it. The foot docks at the bottom with footLine above it, and body fills
            // what is left.
            Controls.Add(body); Controls.Add(footLine); Controls.Add(foot); Controls.Add(stripe); Controls.Add(head);
            lblStatus.Text = "Připraveno.";
        }

        /// <summary>Když je instalátor vedle hry, navrhne právě tuhle složku.</summary>
        private static string DefaultDir()
        {
            // If reexe.exe or rebpatch.inf sits beside the installer, that folder is offered.
            // Otherwise it uses the Windows drive root plus Reborn, e.g. C:\Windows gives
            // C:\Reborn. An empty Windows path falls back to C:\.
            string here = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
            if (File.Exists(Path.Combine(here, "reexe.exe")) || File.Exists(Path.Combine(here, "rebpatch.inf"))) return here;
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string drive = win.Length > 0 ? Path.GetPathRoot(win) : "";
            return Path.Combine(string.IsNullOrEmpty(drive) ? "C:\\" : drive, "Reborn");
        }

        /// <summary>Ověří cílovou složku; je-li v ní classic.grf, předvolí Classic.</summary>
        private bool CheckDir()
        {
            // Only switches to Classic and never back. After leaving a folder with classic.grf,
            // Classic stays selected. Path errors from half-typed text are ignored here.
            try { if (File.Exists(Path.Combine(tbDir.Text.Trim(), "classic.grf"))) rbClassic.Checked = true; } catch (Exception) { }
            // A null result means the folder is acceptable; any other value is the message shown
            // in lblWarn.
            string err = Install.CheckTarget(tbDir.Text.Trim());
            lblWarn.Text = err ?? "";
            btnInstall.Enabled = err == null && !busy;
            return err == null;
        }

        private void Browse()
        {
            using (var fd = new FolderBrowserDialog())
            {
                fd.Description = "Vyber složku pro hru Reborn (např. C:\\Reborn)";
                fd.ShowNewFolderButton = true;
                if (Directory.Exists(tbDir.Text)) fd.SelectedPath = tbDir.Text;
                if (fd.ShowDialog(this) != DialogResult.OK) return;
                string p = fd.SelectedPath;
                // vybraná složka sama nevyhovuje: navrhnout složku Reborn uvnitř
                if (Install.CheckTarget(p) != null && Install.CheckTarget(Path.Combine(p, "Reborn")) == null)
                    p = Path.Combine(p, "Reborn");
                // Assigning Text fires TextChanged, which revalidates through CheckDir.
                tbDir.Text = p;
            }
        }

        /// <summary>
        /// Calls from the worker are queued to the UI thread with BeginInvoke, and calls on the UI
        /// thread run directly. After disposal, or when the handle is gone during closing, the
        /// action is dropped.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed) return;
            try { if (InvokeRequired) BeginInvoke(a); else a(); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Below 1 GiB it prints MB with one decimal, otherwise GB with two. For example, 524288000
        /// B gives 500.0 MB and 1610612736 B gives 1.50 GB. The decimal separator follows the
        /// current culture.
        /// </summary>
        private static string Gb(long b) { return b < 1024 * 1024 * 1024 ? (b / 1048576.0).ToString("0.0") + " MB" : (b / 1073741824.0).ToString("0.00") + " GB"; }

        private void Start()
        {
            // Revalidates the folder, because the button may be clicked right after an edit that
            // only now fails.
            if (busy || !CheckDir()) return;
            string dir = Path.GetFullPath(tbDir.Text.Trim());
            // Control values are read here on the UI thread. The worker never reads controls
            // directly.
            bool desktop = cbDesktop.Checked, startMenu = cbStart.Checked;
            string server = rbClassic.Checked ? "classic" : "renewal";
            busy = true;
            // The install button stays off after this, because CheckDir also checks busy.
            btnInstall.Enabled = btnBrowse.Enabled = tbDir.Enabled = cbDesktop.Enabled = cbStart.Enabled = rbRenewal.Enabled = rbClassic.Enabled = false;
            worker = new Thread(() =>
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // Logging is set up only after the folder exists, so the log lands inside the
                    // game folder named in the error box.
                    Log.Init(dir);
                    Log.Info("RebornSetup 3.1.0 do " + Log.Scrub(dir) + ", OS " + Environment.OSVersion.VersionString);
                    // 1) server: volba uživatele se zapíše před stahováním
                    var cfg = new EngineConfig { LauncherVersion = "3.1.0" };
                    if (roots.Count > 0) cfg.Roots = roots;
                    var run = new LauncherEngine(dir, cfg, new WebTransport { UserAgent = "RebornSetup/3.1.0" });
                    // Migrate runs on the engine's state before MainServer is set and saved into
                    // the install folder.
                    run.Migrate();
                    run.State.MainServer = server; run.State.Save(dir);
                    Log.Info("Hlavní server z instalátoru: " + server);
                    Ui(() => lblStatus.Text = "Hledám aktuální vydání…");
                    Manifest m = run.FetchManifest(cts.Token).Manifest;
                    // Quick mode plan. The callback shows each file as it is checked.
                    Plan plan = run.BuildPlan(m, CheckMode.Quick, false, p => { Ui(() => lblStatus.Text = "Kontroluji " + p.File); }, cts.Token);
                    string spaceErr = Install.CheckSpace(dir, plan);
                    // Throwing IOException sends a space shortage through the general catch, which
                    // shows its text verbatim.
                    if (spaceErr != null) throw new IOException(spaceErr);
                    long lastUi = 0; long total = plan.DownloadBytes;
                    UpdateResult res = run.Execute(m, plan, p =>
                    {
                        long now = Environment.TickCount;
                        // Throttles UI updates to one per 300 ms, except when Done reaches Total,
                        // so the last update always shows. lastUi is touched only inside this
                        // callback.
                        if (now - lastUi < 300 && p.Done < p.Total) return; lastUi = now;
                        // Scales the bar to Maximum (1000). For example, 750 MB done of 3000 MB
                        // gives 250. The text shows the plan's DownloadBytes as the total, while
                        // the bar uses p.Total.
                        Ui(() => { progress.Value = p.Total > 0 ? (int)(p.Done * progress.Maximum / p.Total) : 0;
                            lblStatus.Text = (p.Phase == "rozbalování" ? "Rozbaluji " : "Stahuji ") + p.File + " – " + Gb(p.Done) + " / " + Gb(total); });
                    }, cts.Token);
                    // 2) launcher do složky hry
                    string exe = Install.InstallLauncher(run, m, cts.Token);
                    // 3) zástupci
                    if (desktop) Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), exe, dir);
                    if (startMenu) Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), exe, dir);
                    Log.Info("Instalace hotová: staženo " + res.Downloaded + " souborů, " + res.DownloadedBytes + " B");
                    Ui(() =>
                    {
                        // busy is cleared before Close so OnFormClosing does not ask about an
                        // install that has already finished. A failed launch is only logged, and
                        // the form still closes.
                        progress.Value = progress.Maximum; lblStatus.Text = "Hotovo. Spouštím Reborn…";
                        // Starts the launcher directly with the game folder as its working
                        // directory. Dispose releases the process handle without waiting.
                        try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = dir, UseShellExecute = false }).Dispose(); }
                        catch (Exception ex) { Log.Error("Spuštění launcheru", ex); }
                        busy = false; Close();
                    });
                }
                catch (OperationCanceledException) { /* uživatel přerušil */ }
                catch (Exception ex)
                {
                    Log.Error("Instalace", ex);
                    // Manifest and download failures get a generic retry message, because resuming
                    // is possible. Any other exception shows its own message.
                    string msg = ex is ManifestException || ex is DownloadException ? "Hru se nepodařilo stáhnout nebo ověřit. Zkontroluj připojení a zkus to znovu – stahování bude pokračovat." : ex.Message;
                    Ui(() => { busy = false; lblStatus.Text = msg;
                        btnBrowse.Enabled = tbDir.Enabled = cbDesktop.Enabled = cbStart.Enabled = rbRenewal.Enabled = rbClassic.Enabled = true;
                        // After busy is reset, CheckDir decides whether the relabelled button is
                        // enabled again.
                        CheckDir(); btnInstall.Text = "ZKUSIT ZNOVU";
                        MessageBox.Show(this, msg + "\n\nPodrobnosti: složka hry\\RebornUpdate\\logs", "Reborn – instalace", MessageBoxButtons.OK, MessageBoxIcon.Error); });
                }
            }) { IsBackground = true, Name = "reborn-setup" };
            // As a background thread, the worker cannot keep the process alive once the form has
            // closed.
            worker.Start();
        }

        /// <summary>
        /// Creates Reborn.lnk through late-bound WScript.Shell COM, with the icon taken from index
        /// 0 of the launcher exe. An empty folder or a missing ProgID returns silently. Any other
        /// failure is logged as a warning, so shortcuts never fail the install.
        /// </summary>
        private static void Shortcut(string folder, string exe, string dir)
        {
            try
            {
                if (string.IsNullOrEmpty(folder)) return;
                Type t = Type.GetTypeFromProgID("WScript.Shell"); if (t == null) return;
                object sh = Activator.CreateInstance(t);
                object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[] { Path.Combine(folder, "Reborn.lnk") });
                Type lt = lnk.GetType();
                lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { exe });
                lt.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, lnk, new object[] { dir });
                lt.InvokeMember("IconLocation", BindingFlags.SetProperty, null, lnk, new object[] { exe + ",0" });
                lt.InvokeMember("Description", BindingFlags.SetProperty, null, lnk, new object[] { "Reborn – Ragnarok Online" });
                lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
                Log.Info("Zástupce: " + Log.Scrub(Path.Combine(folder, "Reborn.lnk")));
            }
            catch (Exception e) { Log.Warn("Zástupce v " + Log.Scrub(folder) + ": " + e.Message); }
        }

        /// <summary>
        /// Prompts only while the worker is running; answering No cancels the close. On Yes it
        /// cancels the token and waits at most 3 s for the worker, then closes anyway.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (busy && worker != null && worker.IsAlive)
            {
                if (MessageBox.Show(this, "Instalace ještě běží. Přerušit? (Příště bude pokračovat, kde skončila.)", "Reborn – instalace",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
                cts.Cancel(); worker.Join(3000);
            }
            base.OnFormClosing(e);
        }
    }

    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            // Requesting TLS 1.3 where the runtime does not support it throws
            // NotSupportedException, and TLS 1.2 alone is then used.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            var roots = new List<string>();
            // Scans each adjacent pair of arguments, so "--server" may appear several times. A
            // value without a trailing slash gets one, e.g. "x" becomes "x/". Values rejected by
            // IsAllowedBaseUrl are dropped silently.
            for (int i = 0; i + 1 < args.Length; i++)   // volitelné: --server <url> (opakovatelné)
            {
                string u = args[i + 1].EndsWith("/") ? args[i + 1] : args[i + 1] + "/";
                if (args[i] == "--server" && Manifest.IsAllowedBaseUrl(u, true)) roots.Add(u);
            }
            System.Windows.Forms.Application.Run(new SetupForm(roots));
        }
    }
}
