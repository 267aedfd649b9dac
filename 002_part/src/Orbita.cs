/*
 * Installs a browser-based app for the current user from a zip embedded in this executable, or,
 * with the single argument --check, self-tests the bundled server. Main shows a small dialog whose
 * Install button calls Install. Install refuses while the installed Orbita.exe is running,
 * extracts the listed files into root, writes the uninstall registry key and replaces old
 * shortcuts. Verify extracts the files into a temp folder, starts node through Server, reads the
 * announced address through Address and probes the served pages. The static path fields are shared
 * by Install, Shortcut and the dialog.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Orbita
{
    private const string Product = "Dordetro Cosmos";
    private const string Reg = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OrbitaAura";
    /// <summary>
    /// A per-user folder under local app data. It is also the WorkingDirectory given to every
    /// shortcut.
    /// </summary>
    private static string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OrbitaAura");
    private static string exe = Path.Combine(root, "Orbita.exe");
    private static string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Product + ".lnk");
    private static string start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), Product + ".lnk");
    /// <summary>
    /// Extract reads these names from the embedded app.zip, and Verify reuses the same list to
    /// delete the temp copies, so a name added here is both extracted and cleaned up.
    /// </summary>
    private static string[] files = new string[] { "Orbita.exe", "node.exe", "NODE-LICENSE.txt", "index.html", "style.css", "app.js", "hills.svg", "models.mjs", "server.mjs", "LEEME.md" };

    private static Process Server(string dir, int port, bool open)
    {
        var si = new ProcessStartInfo(Path.Combine(dir, "node.exe"), "server.mjs --desktop");
        // Standard output must be redirected because Address reads the server's first line from
        // it; standard error is read only when that line never comes.
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.WorkingDirectory = dir;
        // The wanted port is passed through the environment, but the server may answer on another
        // one, which Verify expects when the port is taken.
        si.EnvironmentVariables["ORBITA_PORT"] = port.ToString();
        // Drops any inherited NODE_OPTIONS so the user's own node settings don't change how the
        // bundled server starts.
        si.EnvironmentVariables.Remove("NODE_OPTIONS");
        return Process.Start(si);
    }

    private static void Error(string msg)
    {
        MessageBox.Show(msg, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            Application.EnableVisualStyles();
            // This is checked before either mode runs, so --check also fails on 32-bit Windows and
            // returns 1.
            if (!Environment.Is64BitOperatingSystem) throw new Exception("Se necesita Windows de 64 bits.");
            // Only the exact single argument --check selects the self-test; any other arguments
            // open the install dialog.
            if (args.Length == 1 && args[0] == "--check") { Verify(); return 0; }
            using (var f = new Form())
            {
                f.Text = "Instalar " + Product;
                f.ClientSize = new Size(480, 300);
                f.StartPosition = FormStartPosition.CenterScreen;
                f.FormBorderStyle = FormBorderStyle.FixedDialog;
                f.MaximizeBox = false;
                f.MinimizeBox = false;
                f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                f.BackColor = Color.White;
                f.Font = new Font("Segoe UI", 10);
                var title = new Label() { Text = Product, Left = 25, Top = 20, Width = 425, Height = 48, ForeColor = Color.FromArgb(90, 70, 205), Font = new Font("Segoe UI", 21, FontStyle.Bold) };
                var text = new Label() { Text = "Universo personal de productividad   ·   v1.1.1\n\nSe instalará para tu usuario y se abrirá en tu navegador.\nLas tareas se guardan en el perfil del navegador.", Left = 29, Top = 74, Height = 92, Width = 440 };
                var link = new CheckBox() { Text = "Crear acceso directo en el escritorio", Checked = true, Top = 169, Left = 30, Width = 415 };
                var run = new CheckBox() { Text = "Abrir " + Product + " al terminar", Checked = true, Top = 197, Left = 30, Width = 415 };
                var cancel = new Button() { Text = "Cancelar", DialogResult = DialogResult.Cancel, Left = 200, Top = 244, Width = 110, Height = 36 };
                var go = new Button() { Text = "Instalar", BackColor = title.ForeColor, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Left = 320, Top = 244, Width = 130, Height = 36 };
                go.Click += delegate
                {
                    // Install runs synchronously on the UI thread, so the button is disabled and
                    // the form repainted first to show the busy text while the window cannot
                    // redraw.
                    go.Enabled = false;
                    go.Text = "Instalando…";
                    f.Refresh();
                    try
                    {
                        Install(link.Checked);
                        if (run.Checked) Process.Start(exe);
                        else MessageBox.Show("Instalación completada. Abre " + Product + " desde Inicio.", Product);
                        f.Close();
                    }
                    catch (Exception ex)
                    {
                        Error(ex.Message);
                        // On failure the dialog stays open and the button is restored so the user
                        // can retry, for example after closing the running app.
                        go.Enabled = true;
                        go.Text = "Instalar";
                    }
                };
                f.Controls.AddRange(new Control[] { title, text, link, run, cancel, go });
                f.CancelButton = cancel;
                cancel.Click += delegate { f.Close(); };
                Application.Run(f);
            }
            return 0;
        }
        catch (Exception ex)
        {
            // In check mode the full exception goes to standard error instead of a message box, so
            // a caller without a screen gets text and exit code 1.
            if (args.Length == 1 && args[0] == "--check") { Console.Error.WriteLine(ex); return 1; }
            Error(ex.Message);
            return 1;
        }
    }

    private static string Address(Process p)
    {
        // Waits at most 15 seconds for the server's first output line; on timeout the process is
        // killed so it isn't left running.
        var task = p.StandardOutput.ReadLineAsync();
        if (!task.Wait(15000))
        {
            if (!p.HasExited) p.Kill();
            throw new Exception("El servidor tardó demasiado en iniciar.");
        }
        var line = task.Result;
        // A null line means standard output closed, usually because node exited, so its error
        // output is added to the message.
        if (line == null) throw new Exception("No se pudo iniciar " + Product + ".\n" + p.StandardError.ReadToEnd());
        if (!Regex.IsMatch(line, @"^http://127\.0\.0\.1:\d{1,5}$")) throw new Exception("Dirección local inesperada.");
        return line;
    }

    private static void Extract(string dir)
    {
        Directory.CreateDirectory(dir);
        using (var z = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip")))
        {
            foreach (string p in files)
            {
                // File.Create overwrites existing files, so installing over an earlier version
                // replaces them in place.
                using (var s = z.GetEntry(p).Open()) using (var o = File.Create(Path.Combine(dir, p))) s.CopyTo(o);
            }
        }
    }

    private static void Verify()
    {
        string dir = Path.Combine(Path.GetTempPath(), "OrbitaCheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            Extract(dir);
            // Port 0 lets the system pick a free loopback port; the listener keeps it occupied
            // while the server starts, so the server is tested against a busy port.
            var hold = new TcpListener(IPAddress.Loopback, 0);
            hold.Start();
            int port = ((IPEndPoint)hold.LocalEndpoint).Port;
            using (var p = Server(dir, port, false))
            {
                try
                {
                    using (var web = new WebClient())
                    {
                        web.Proxy = null;
                        string url = Address(p);
                        hold.Stop();
                        // The root page must carry the product name and app.js the storage key
                        // orbita.v1.
                        if (!web.DownloadString(url + "/").Contains(Product) || !web.DownloadString(url + "/app.js").Contains("orbita.v1")) throw new Exception("Identidad o almacenamiento incorrectos.");
                        // The server was asked for the held port, so getting that port back means
                        // it did not move to a free one.
                        if (new Uri(url).Port == port) throw new Exception("No se cambió el puerto ocupado.");
                        using (var again = Server(dir, port, false))
                        {
                            // A second start with the same port must print the same URL and exit
                            // with code 0 within 5 seconds, rather than keep a second server
                            // running.
                            try { if (Address(again) != url || !again.WaitForExit(5000) || again.ExitCode != 0) throw new Exception("No se reutilizó el servidor."); }
                            finally { if (!again.HasExited) again.Kill(); }
                        }
                        // Polls /state up to 30 times, 200 ms apart (about 6 seconds). Connection
                        // errors are swallowed and retried, and the loop fails early if the server
                        // exits.
                        for (int i = 0; i < 30; i++)
                        {
                            try { if (web.DownloadString(url + "/state").Contains("orbita")) break; } catch (WebException) { }
                            if (p.HasExited || i == 29) throw new Exception("Fallo al iniciar el servidor");
                            Thread.Sleep(200);
                        }
                        foreach (string route in new string[] { "/", "/app.js", "/hills.svg", "/style.css" })
                        {
                            // Each asset must be at least 200 bytes, which catches empty or stub
                            // responses; the exception message is just the failing route.
                            if (web.DownloadData(url + route).Length < 200) throw new Exception(route);
                        }
                    }
                }
                finally
                {
                    // Releases the held port also when Address threw before the first Stop.
                    hold.Stop();
                    if (!p.HasExited)
                    {
                        // Killing and waiting lets the process end before the cleanup below
                        // deletes its files.
                        p.Kill();
                        p.WaitForExit();
                    }
                }
            }
        }
        finally
        {
            // Deletes the known files one by one, plus port.txt, because Directory.Delete without
            // recursion removes only an empty folder.
            foreach (string p in files) File.Delete(Path.Combine(dir, p));
            File.Delete(Path.Combine(dir, "port.txt"));
            if (Directory.Exists(dir)) Directory.Delete(dir);
        }
    }

    private static void Shortcut(string path)
    {
        // WScript.Shell is created late-bound through COM; CreateShortcut returns an object for
        // the path, and Save writes the .lnk.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        dynamic item = shell.CreateShortcut(path);
        item.TargetPath = exe;
        item.WorkingDirectory = root;
        item.IconLocation = exe + ",0";
        item.Save();
    }

    private static void Install(bool link)
    {
        foreach (Process p in Process.GetProcessesByName("Orbita"))
        {
            // Blocks only copies of the installed Orbita.exe in this user session, whose files
            // would be overwritten; same-named processes elsewhere, or whose main module can't be
            // read (elevated or of another bitness), are ignored.
            try { if (p.SessionId == Process.GetCurrentProcess().SessionId && p.MainModule.FileName == exe) throw new Exception("Antes de actualizar, cierra " + Product + " u Órbita desde el icono junto al reloj. Si hay un aviso de la versión anterior, ciérralo también."); }
            catch (Win32Exception) { }
        }
        // A non-empty folder is accepted only when the uninstall key already exists, treating it
        // as an earlier install; otherwise extraction never starts.
        using (var old = Registry.CurrentUser.OpenSubKey(Reg))
            if (Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length > 0 && old == null) throw new Exception("La carpeta de destino ya contiene otros archivos: " + root);
        Extract(root);
        using (var k = Registry.CurrentUser.CreateSubKey(Reg))
        {
            k.SetValue("DisplayName", Product);
            k.SetValue("DisplayVersion", "1.1.1");
            k.SetValue("DisplayIcon", exe);
            k.SetValue("InstallLocation", root);
            // The exe path is quoted so it survives spaces in the profile folder.
            k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
            k.SetValue("NoModify", 1);
            k.SetValue("NoRepair", 1);
        }
        Shortcut(start);
        if (link) Shortcut(desktop);
        foreach (string p in new string[] { start, desktop })
        {
            // Shortcuts with the older name are replaced only when they point at this same exe,
            // compared case-insensitively.
            string old = Path.Combine(Path.GetDirectoryName(p), "Órbita y Aura.lnk");
            if (!File.Exists(old)) continue;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            if (!string.Equals((string)shell.CreateShortcut(old).TargetPath, exe, StringComparison.OrdinalIgnoreCase)) continue;
            // A missing replacement is created before the old link is deleted, so an old desktop
            // link yields a new one even when the desktop box was unchecked.
            if (!File.Exists(p)) Shortcut(p);
            File.Delete(old);
        }
    }
}
