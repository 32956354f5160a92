/*
 * Starts the desktop app. A per-user mutex allows one instance, and an activation dialog runs if
 * the stored license is not active. A Chrome or Edge of major version 117 or later is then
 * located. The gzip-compressed page and the icon come from embedded resources and are handed to
 * LocalServer with port 42382 and the license check. BrowserContext then opens server.Url in an
 * app-mode browser window with its own profile and runs the message loop until that window is
 * gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Program
{
    /// <summary>
    /// Reads an embedded resource fully into memory. A missing resource throws IOException, which
    /// Main reports as a startup failure.
    /// </summary>
    internal static byte[] Resource(string name)
    {
        using (Stream input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (MemoryStream output = new MemoryStream())
        {
            if (input == null) { throw new IOException("Hiányos alkalmazástelepítés."); }
            input.CopyTo(output);
            return output.ToArray();
        }
    }

    /// <summary>
    /// Per-user local application data folder that holds license.dat, browser.path and the
    /// BrowserData profile.
    /// </summary>
    internal static string DataFolder
    {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LantaLio", "KeziszerszamVBF"); }
    }

    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Shell.SetCurrentProcessExplicitAppUserModelID("BrireTor.KeziszerszamVBF.Desktop");

        bool createdNew;
        // The Local\ mutex is per session and is also named per user. A second launch hands over
        // to Shell.Activate and exits. The mutex is held until Main leaves this block.
        using (Mutex mutex = new Mutex(true, @"Local\BrireTor.KeziszerszamVBF.Desktop." + Environment.UserName, out createdNew))
        {
            if (!createdNew)
            {
                Shell.Activate("BrireTor.KeziszerszamVBF.Desktop");
                return;
            }

            try
            {
                Directory.CreateDirectory(DataFolder);
                LicenseManager license = new LicenseManager(DataFolder, "keziszerszam");
                if (!license.IsActive())
                {
                    using (Activation form = new Activation(license))
                    {
                        if (form.ShowDialog() != DialogResult.OK) { return; }
                    }
                }
                // IsActive is read from disk again after the dialog instead of trusting the dialog
                // result.
                if (!license.IsActive()) { throw new IOException("Az alkalmazás még nincs aktiválva."); }

                // Browser throws IOException when a remembered browser is missing or too old. The
                // generic catch below shows that message.
                string browser = Browser();
                if (browser == null)
                {
                    MessageBox.Show("A műszerkapcsolathoz friss Google Chrome vagy Microsoft Edge szükséges. Telepítsd vagy frissítsd valamelyiket, majd indítsd újra az alkalmazást.", "GE Kéziszerszám VBF", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                byte[] html;
                using (MemoryStream compressed = new MemoryStream(Resource("app.html.gz")))
                using (GZipStream gz = new GZipStream(compressed, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream()) { gz.CopyTo(output); html = output.ToArray(); }

                // license.IsActive is passed as a method rather than as a result, so it can be
                // evaluated again later.
                using (LocalServer server = new LocalServer(42382, html, Resource("app.ico"), license.IsActive))
                using (BrowserContext context = new BrowserContext(browser, server.Url))
                {
                    Application.Run(context);
                }
            }
            catch (System.Net.Sockets.SocketException)
            {
                // A socket error is reported as the local endpoint being busy, separately from
                // other startup failures.
                MessageBox.Show("Az alkalmazás helyi kapcsolati pontja foglalt. Zárd be a korábbi példányát, és próbáld újra. A tárolt munkák megmaradtak.", "GE Kéziszerszám VBF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception exception)
            {
                MessageBox.Show("Az indítás nem sikerült. " + exception.Message, "GE Kéziszerszám VBF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    /// <summary>
    /// Once a browser is chosen, its path is saved in browser.path and reused. If that browser
    /// later disappears or drops below major version 117, startup fails rather than switching,
    /// which keeps the BrowserData profile with one browser. Otherwise Chrome candidates come
    /// before Edge. For each, App Paths entries under the user and machine hives, native and
    /// WOW6432Node, come first, then the usual install folders. The first candidate that qualifies
    /// is saved.
    /// </summary>
    internal static string Browser()
    {
        string remembered = Path.Combine(DataFolder, "browser.path");
        if (File.Exists(remembered))
        {
            string executable = File.ReadAllText(remembered).Trim();
            if (File.Exists(executable) && FileVersionInfo.GetVersionInfo(executable).FileMajorPart >= 117) { return executable; }
            throw new IOException("Az alkalmazás korábban használt Chrome/Edge böngészője nem található vagy elavult. Telepítsd újra vagy frissítsd azt, hogy a saját adattárad változatlanul elérhető maradjon.");
        }

        List<string> candidates = new List<string>();
        foreach (string executable in new[] { "chrome.exe", "msedge.exe" })
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            foreach (string registryPath in new[]
            {
                @"Software\Microsoft\Windows\CurrentVersion\App Paths\",
                @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\App Paths\"
            })
            using (RegistryKey key = root.OpenSubKey(registryPath + executable))
            { if (key != null) { candidates.Add(Convert.ToString(key.GetValue(""))); } }

            if (executable == "chrome.exe")
            {
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Google\Chrome\Application\chrome.exe"));
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Google\Chrome\Application\chrome.exe"));
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe"));
            }
            else
            {
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), @"Microsoft\Edge\Application\msedge.exe"));
                candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Microsoft\Edge\Application\msedge.exe"));
            }
        }

        foreach (string raw in candidates)
        {
            try
            {
                // Registry values may be quoted, so the quotes are trimmed. An error on one
                // candidate is swallowed so the next one is tried.
                string executable = raw.Trim(new[] { '"' });
                if (File.Exists(executable) && FileVersionInfo.GetVersionInfo(executable).FileMajorPart >= 117)
                {
                    Directory.CreateDirectory(DataFolder);
                    File.WriteAllText(remembered, executable);
                    return executable;
                }
            }
            catch { }
        }
        return null;
    }
}

/// <summary>
/// Modal dialog that collects the activation code. The click handler disables input and runs
/// Activate on a worker thread. Back on the UI thread it closes with OK on success, or shows the
/// exception message and re-enables input.
/// </summary>
internal sealed class Activation : Form
{
    private readonly LicenseManager license;
    private readonly TextBox code;
    private readonly Button activate;
    private readonly Label status;

    internal Activation(LicenseManager license)
    {
        this.license = license;
        Text = "GE Kéziszerszám VBF – Aktiválás";
        Icon = new Icon(new MemoryStream(Program.Resource("app.ico")));
        ClientSize = new Size(540, 350);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Dpi;

        Label title = new Label { Text = "GE Kéziszerszám VBF", Left = 28, Top = 23, Width = 480, Height = 38, Font = new Font("Segoe UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(23, 109, 115) };
        Label text = new Label { Text = "Az első aktiváláshoz internetkapcsolat szükséges.\nA PC külön eszközhelyet használ az aktiválásnál.", Left = 28, Top = 75, Width = 480, Height = 55 };
        code = new TextBox { Left = 28, Top = 151, Width = 480, MaxLength = 80, AccessibleName = "E-mailben kapott aktiválókód" };
        activate = new Button { Text = "Aktiválás", Left = 28, Top = 197, Width = 145, Height = 40, BackColor = Color.FromArgb(23, 109, 115), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        activate.Click += async (s, e) =>
        {
            activate.Enabled = false; code.Enabled = false;
            status.Text = "Aktiválás folyamatban…";
            // The text is read on the UI thread before Task.Run, because the worker must not touch
            // controls.
            string entered = code.Text;
            try
            {
                await System.Threading.Tasks.Task.Run(() => license.Activate(entered));
                // IsDisposed guards against the form having been closed while the request ran.
                if (!IsDisposed) { DialogResult = DialogResult.OK; Close(); }
            }
            catch (Exception exception)
            {
                if (!IsDisposed)
                {
                    status.Text = exception.Message;
                    activate.Enabled = true; code.Enabled = true; code.Focus();
                }
            }
        };
        // status is assigned after the click handler is attached, but that is fine because the
        // handler only runs after construction finishes.
        status = new Label { Text = "Írd be az e-mailben kapott aktiválókódot.", Left = 28, Top = 252, Width = 480, Height = 78 };
        Controls.AddRange(new Control[] { title, text, new Label { Text = "Aktiválókód", Left = 28, Top = 123, Width = 480 }, code, activate, status });
        // Pressing Enter in the code box triggers activation.
        AcceptButton = activate;
    }
}

/// <summary>
/// Keeps the message loop alive while the app-mode browser window exists, and tags each found
/// window with this executable's identity, title and icon.
/// </summary>
internal sealed class BrowserContext : ApplicationContext
{
    private readonly string profile;
    private readonly Process process;
    private readonly Icon icon;
    private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 750 };
    private bool seen;
    private int missing;
    private int ticks;
    private DateTime started = DateTime.UtcNow;
    /// <summary>
    /// Process IDs counted as this app: the started process plus any chrome.exe or msedge.exe whose
    /// command line contains the profile path. IDs are only ever added, never removed.
    /// </summary>
    private HashSet<uint> owners = new HashSet<uint>();

    internal BrowserContext(string browser, string url)
    {
        profile = Path.Combine(Program.DataFolder, "BrowserData");
        Directory.CreateDirectory(profile);
        icon = new Icon(new MemoryStream(Program.Resource("app.ico")));
        // The dedicated user data directory separates this app's browser state from the user's
        // normal profile.
        ProcessStartInfo start = new ProcessStartInfo(browser, "--user-data-dir=\"" + profile + "\" --no-first-run --no-default-browser-check --app=\"" + url + "\"");
        start.UseShellExecute = false;
        process = Process.Start(start);
        owners.Add((uint)process.Id);
        timer.Tick += Tick;
        timer.Start();
    }

    /// <summary>
    /// Queries WMI for browser processes using this profile. Any query error is ignored and the
    /// existing set is kept.
    /// </summary>
    private void FindOwners()
    {
        try
        {
            using (System.Management.ManagementObjectSearcher searcher = new System.Management.ManagementObjectSearcher("SELECT ProcessId,CommandLine FROM Win32_Process WHERE Name='chrome.exe' OR Name='msedge.exe'"))
            {
                foreach (System.Management.ManagementObject row in searcher.Get())
                using (row)
                {
                    string commandLine = Convert.ToString(row["CommandLine"]);
                    if (commandLine.IndexOf(profile, StringComparison.OrdinalIgnoreCase) >= 0) { owners.Add(Convert.ToUInt32(row["ProcessId"])); }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Runs every 750 ms. Owners are refreshed on ticks 0, 8, 16 and so on, roughly every 6
    /// seconds. After a window has been seen, 4 consecutive ticks without one, about 3 seconds, end
    /// the app. If no window appears within 50 seconds, a message is shown and the app exits. Any
    /// exception also stops the timer and exits.
    /// </summary>
    private void Tick(object sender, EventArgs e)
    {
        try
        {
            if (ticks++ % 8 == 0) { FindOwners(); }
            List<nint> windows = Shell.Windows(owners, "GE Kéziszerszám VBF", "BrireTor.KeziszerszamVBF.Desktop");
            foreach (nint window in windows)
            {
                seen = true;
                // A COM failure on one window is ignored so the remaining windows are still
                // processed and the loop keeps running.
                try { Shell.Identity(window, Application.ExecutablePath, "GE Kéziszerszám VBF", "BrireTor.KeziszerszamVBF.Desktop", icon.Handle); }
                catch (System.Runtime.InteropServices.COMException) { }
            }
            if (windows.Count > 0) { missing = 0; } else { missing++; }
            if (seen && missing >= 4)
            {
                timer.Stop();
                ExitThread();
            }
            else if (!seen && (DateTime.UtcNow - started).TotalSeconds > 50)
            {
                timer.Stop();
                MessageBox.Show("Az alkalmazásablak nem indult el. Zárd be a korábbi példányát, majd indítsd újra.", "GE Kéziszerszám VBF");
                ExitThread();
            }
        }
        catch (Exception)
        {
            timer.Stop();
            ExitThread();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing the Process object releases its handle only; it does not close the browser.
        if (disposing) { timer.Dispose(); process.Dispose(); icon.Dispose(); }
        base.Dispose(disposing);
    }
}
