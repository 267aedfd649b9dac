/*
 * Starts a bundled Node.js server from the per-user install folder, reads the local address it
 * prints as its first output line and opens that address in the default browser. It then keeps a
 * tray icon alive until the user quits or the server exits, and kills the server on the way out.
 * With the single argument --uninstall, Main takes the removal path instead, which deletes the
 * installed files, matching shortcuts and the per-user uninstall registry key.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;

class Orbita
{
    /// <summary>
    /// Remove compares the running path against exe, and deletes a shortcut only when it points at
    /// exe.
    /// </summary>
    static string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OrbitaAura"), exe = Path.Combine(root, "Orbita.exe"), desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Dordetro Cosmos.lnk"), start = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Dordetro Cosmos.lnk");
    const string Product = "Dordetro Cosmos", Reg = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\OrbitaAura";
    /// <summary>
    /// Remove deletes every entry here except Orbita.exe, which is still running and is moved aside
    /// last.
    /// </summary>
    static string[] files = { "Orbita.exe", "node.exe", "NODE-LICENSE.txt", "index.html", "style.css", "app.js", "hills.svg", "models.mjs", "server.mjs", "LEEME.md" };
    static Process Server(string dir, int port, bool open)
    {
        ProcessStartInfo si = new ProcessStartInfo(Path.Combine(dir, "node.exe"), "server.mjs --desktop");
        si.RedirectStandardOutput = true;
        si.RedirectStandardError = true;
        // Redirecting output requires UseShellExecute to be false, and Address reads the
        // redirected standard output.
        si.UseShellExecute = false;
        si.CreateNoWindow = true;
        si.WorkingDirectory = dir;
        // The port reaches the server only through ORBITA_PORT, and removing NODE_OPTIONS keeps an
        // inherited value from affecting how node runs server.mjs.
        si.EnvironmentVariables["ORBITA_PORT"] = port.ToString();
        si.EnvironmentVariables.Remove("NODE_OPTIONS");
        return Process.Start(si);
    }
    static void Error(string msg)
    {
        MessageBox.Show(msg, Product, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
    [STAThread]
    static int Main(string[] args)
    {
        try
        {
            Application.EnableVisualStyles();
            if (args.Length == 1 && args[0] == "--uninstall")
            {
                Remove();
                return 0;
            }
            using (Process p = Server(root, 5173, true))
            {
                string url = Address(p);
                Process.Start(url);
                // If the server ends within 800 ms after the browser is opened, the launcher
                // returns without showing a tray icon.
                if (p.WaitForExit(800)) return 0;
                using (NotifyIcon tray = new NotifyIcon())
                {
                    EventHandler open = delegate { Process.Start(url); };
                    tray.Icon = Icon.ExtractAssociatedIcon(exe);
                    tray.Text = Product;
                    tray.Visible = true;
                    tray.ContextMenuStrip = new ContextMenuStrip();
                    tray.DoubleClick += open;
                    tray.ContextMenuStrip.Items.Add("Abrir Dordetro Cosmos", null, open);
                    tray.ContextMenuStrip.Items.Add("Salir", null, delegate { Application.Exit(); });
                    // Polling every two seconds ends the message loop once the server has exited
                    // on its own.
                    Timer timer = new Timer { Interval = 2000 };
                    timer.Tick += delegate { if (p.HasExited) Application.Exit(); };
                    timer.Start();
                    // Run has no form, so it returns only through Application.Exit. The finally
                    // block hides the icon so it doesn't linger in the tray, and kills the server
                    // if it is still running.
                    try { Application.Run(); }
                    finally
                    {
                        tray.Visible = false;
                        if (!p.HasExited) p.Kill();
                    }
                }
            }
            return 0;
        }
        catch (Exception e)
        {
            // With --check, the full exception goes to standard error instead of a message box.
            if (args.Length == 1 && args[0] == "--check")
            {
                Console.Error.WriteLine(e);
                return 1;
            }
            Error(e.Message);
            return 1;
        }
    }
    static string Address(Process p)
    {
        Task<string> task = p.StandardOutput.ReadLineAsync();
        // Only the first line is awaited. After 15 seconds the server is killed so it doesn't keep
        // running unseen.
        if (!task.Wait(15000))
        {
            if (!p.HasExited) p.Kill();
            throw new Exception("El servidor tardó demasiado en iniciar.");
        }
        string url = task.Result;
        // A null line means standard output closed before any line was written, so the server's
        // standard error is shown instead.
        if (url == null) throw new Exception("No se pudo iniciar Dordetro Cosmos.\n" + p.StandardError.ReadToEnd());
        // Any other first line is not the local address, so the server is killed here too.
        if (!Regex.IsMatch(url, "^http://127\\.0\\.0\\.1:\\d{1,5}$"))
        {
            if (!p.HasExited) p.Kill();
            throw new Exception("Dirección local inesperada.");
        }
        return url;
    }
    static void Remove()
    {
        // Outside the installed copy, Remove returns silently and Main still exits with 0.
        if (!StringComparer.OrdinalIgnoreCase.Equals(Application.ExecutablePath, exe)) return;
        if (MessageBox.Show("¿Desinstalar Dordetro Cosmos? Los datos guardados en tu navegador se conservarán.", Product, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        // Another launcher running from the same exe stops the uninstall before anything is
        // deleted, and Main shows the exception as an error box. A process whose main module can't
        // be read (another user's, elevated or of another bitness) is skipped.
        foreach (Process p in Process.GetProcessesByName("Orbita"))
            try { if (p.Id != Process.GetCurrentProcess().Id && p.MainModule.FileName == exe) throw new Exception("Primero cierra Dordetro Cosmos u Órbita desde el icono junto al reloj."); }
            catch (Win32Exception) { }
        foreach (string f in files)
            if (f != "Orbita.exe") File.Delete(Path.Combine(root, f));
        File.Delete(Path.Combine(root, "port.txt"));
        foreach (string link in new[] { start, desktop })
            if (File.Exists(link))
            {
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                // The shortcut's target is read through the WScript.Shell COM object.
                if (shell.CreateShortcut(link).TargetPath == exe) File.Delete(link);
            }
        // A running executable cannot delete itself; move it out to the temporary folder instead.
        File.Move(exe, Path.Combine(Path.GetTempPath(), "Orbita-" + Guid.NewGuid().ToString("N") + ".tmp"));
        // The folder is removed only when empty, so files not created by the install keep it in
        // place.
        if (Directory.GetFileSystemEntries(root).Length == 0) Directory.Delete(root);
        Registry.CurrentUser.DeleteSubKey(Reg, false);
    }
}
