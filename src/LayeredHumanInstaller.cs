/*
 * Runs a per-user Windows installer from the command line. Main parses its options and sends
 * uninstall requests to Uninstaller before anything else. Otherwise it takes a session-wide named
 * mutex so that only one install runs at a time. With --status it installs without a window and
 * writes the result to that file; without it, InstallerForm drives the install. Before an
 * interactive install that registers itself, the uninstall keys in the registry are checked for an
 * existing copy, and the user chooses what to do.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// An exception that carries only a message.
/// </summary>
internal class Problem : Exception { public Problem(string message) : base(message) { } }

// Bytes done, bytes in all, and a status text, or null to keep the text shown.
internal delegate void Progress(long done, long total, string message);

internal class FileEntry {
    public string Path; public long Size; public string Sha256; public string[] Chunks;
}
internal class Blob {
    public string Pack; public long Offset; public int Size; public int RawSize;
}
internal class Release {
    public string Version; public string Tag; public string ManifestJson; public string LegacyManifestJson;
    public long TotalBytes;
    public List<FileEntry> Files = new List<FileEntry>();
    /// <summary>
    /// Blobs and PackUrls are dictionaries keyed by string, so a duplicate key overwrites the
    /// earlier entry when set by indexer.
    /// </summary>
    public Dictionary<string, Blob> Blobs = new Dictionary<string, Blob>();
    public Dictionary<string, string> PackUrls = new Dictionary<string, string>();
}

internal static class Program {
    public const string AppName = "Layered Human";
    public const string Title = "Install Layered Human";
    // INSTALLER_ORIGIN points the downloads at another server, such as the stand-in in stubs/.
    public static string Origin {
        get { return Environment.GetEnvironmentVariable("INSTALLER_ORIGIN") ?? "https://downloads.vendor.example"; }
    }
    public const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\LayeredHuman";
    public const string LegacyUninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{BF742270-7363-48E6-81D2-B588178D84A6}_is1";
    public const string UninstallerName = "Uninstall Layered Human.exe";
    public const string PublicManifest = "LayeredHuman-Windows-update.json";
    public const string LegacyManifest = "AnatomyExplorer-Windows-update.json";

    [STAThread]
    static int Main(string[] args) {
        // Default target is the user's local application data folder, under Programs\Layered
        // Human.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);
        string status = null;
        string channel = Origin + "/updates/channels/stable.json";
        bool register = true, uninstall = false;
        string uninstallFrom = null;
        // An option that needs a value is skipped when it comes last, unknown arguments are
        // ignored, and a repeated option keeps its last value. --dir is made absolute against the
        // current directory.
        for (int i = 0; i < args.Length; i++) {
            if (args[i] == "--dir" && i + 1 < args.Length) dir = Path.GetFullPath(args[++i]);
            else if (args[i] == "--status" && i + 1 < args.Length) status = args[++i];
            else if (args[i] == "--channel" && i + 1 < args.Length) channel = args[++i];
            else if (args[i] == "--no-register") register = false;
            else if (args[i] == "--uninstall") uninstall = true;
            else if (args[i] == "--uninstall-from" && i + 1 < args.Length) uninstallFrom = args[++i];
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Uninstall is handled before the mutex is taken, so it is not blocked by a running
        // install. The second argument is true whenever --status was given.
        if (uninstall || uninstallFrom != null) return Uninstaller.Run(uninstallFrom, status != null);

        bool created;
        // created is false when another process in this session already holds the mutex. That case
        // exits with code 3.
        using (var once = new Mutex(true, @"Local\LayeredHuman-install", out created)) {
            if (!created) { Report(status, "failed|already running", "Layered Human is already being installed in another window."); return 3; }
            // These settings apply to the whole process and must be set before any request is
            // made. They allow TLS 1.2 and up to 16 parallel connections per host.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            ServicePointManager.DefaultConnectionLimit = 16;
            // The user is only asked in interactive mode with registration on. Declining exits
            // with code 0.
            if (register && status == null && !ConfirmFreshInstall(dir)) return 0;

            if (status != null) {
                try {
                    // Without a window, the first delegate always returns false and the second
                    // does nothing. The status file gets "installed|version" with exit code 0, or
                    // "failed|message" with exit code 1.
                    var installer = new Installer(dir, channel, register, delegate { return false; }, delegate { });
                    installer.Run();
                    File.WriteAllText(status, "installed|" + installer.InstalledVersion);
                    return 0;
                } catch (Exception ex) {
                    File.WriteAllText(status, "failed|" + ex.Message);
                    return 1;
                }
            }
            var form = new InstallerForm(dir, channel, register);
            Application.Run(form);
            return form.Result;
        }
    }

    private static void Report(string status, string line, string message) {
        if (status != null) File.WriteAllText(status, line);
        else MessageBox.Show(message, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Hives are tried in the order HKCU then HKLM, each in the 64-bit view then the 32-bit view,
    /// and the first key found wins. Returns "" if that key has no string InstallLocation, and null
    /// only when no key exists anywhere.
    /// </summary>
    public static string RegisteredLocation(string key) {
        foreach (RegistryHive hive in new RegistryHive[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine }) {
            foreach (RegistryView view in new RegistryView[] { RegistryView.Registry64, RegistryView.Registry32 }) {
                using (var root = RegistryKey.OpenBaseKey(hive, view)) {
                    using (var k = root.OpenSubKey(key)) {
                        if (k != null) return k.GetValue("InstallLocation") as string ?? "";
                    }
                }
            }
        }
        return null;
    }

    // True to carry on installing a copy. A fresh install would otherwise happily
    // drop a second copy next to the one already present, under the same shortcuts.
    private static bool ConfirmFreshInstall(string destination) {
        // The current key is checked first, then the legacy one.
        string existing = RegisteredLocation(UninstallKey) ?? RegisteredLocation(LegacyUninstallKey);
        if (existing == null) return true;
        string app = Path.Combine(existing, "LayeredHuman.exe");
        // If neither executable exists, app keeps the legacy name, and the check below stops it
        // from starting.
        if (!File.Exists(app)) app = Path.Combine(existing, "AnatomyExplorer.exe");
        var answer = MessageBox.Show(
            "Layered Human is already installed on this PC, and it keeps itself up to date.\n\n"
            + "Yes: open it now.\nNo: install a fresh copy anyway.\nCancel: do nothing.",
            Title, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
        if (answer == DialogResult.Yes) {
            // Yes never installs, even when neither executable is found.
            // A key without InstallLocation gives a relative path, which names no installation.
            if (Path.IsPathRooted(app) && File.Exists(app)) Process.Start(new ProcessStartInfo(app) { UseShellExecute = true, WorkingDirectory = existing });
            return false;
        }
        // No continues with the install; Cancel or closing the box ends it.
        return answer == DialogResult.No;
    }
}
