using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal static class Uninstaller {
    /// <summary>
    /// Refuses while one of the app's programs runs from the folder, since its files cannot be
    /// replaced or deleted then. Processes that cannot be inspected are passed over.
    /// </summary>
    public static void RequireClosed(string folder) {
        folder = Path.GetFullPath(folder);
        string[] programs = {
            Path.Combine(folder, "LayeredHuman.exe"), Path.Combine(folder, "AnatomyExplorer.exe")};
        foreach (Process process in Process.GetProcesses()) {
            string file;
            try { file = process.MainModule.FileName; }
            catch (Win32Exception) { continue; }
            catch (InvalidOperationException) { continue; }
            catch (NotSupportedException) { continue; }
            finally { process.Dispose(); }
            foreach (string program in programs)
                if (string.Equals(file, program, StringComparison.OrdinalIgnoreCase))
                    throw new Problem(Program.AppName + " is running. Close it, then try again.");
        }
    }

    /// <summary>
    /// With no folder, this is the uninstaller copy inside the installation. It cannot delete its
    /// own file while it runs, so it starts a copy of itself from the temporary folder to do the
    /// work, and returns at once.
    /// </summary>
    public static int Run(string folder, bool quiet) {
        try {
            if (folder == null) {
                string self = Application.ExecutablePath;
                string temp = Path.Combine(Path.GetTempPath(), "LayeredHuman-uninstall-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(temp);
                string copy = Path.Combine(temp, Program.UninstallerName);
                File.Copy(self, copy);
                string arguments = "--uninstall-from \"" + Path.GetDirectoryName(self) + "\"";
                // The copy stays quiet when this run is: --status is what makes a run quiet.
                if (quiet) arguments += " --status \"" + Path.Combine(temp, "status") + "\"";
                Process.Start(new ProcessStartInfo(copy, arguments) { UseShellExecute = false, WorkingDirectory = temp });
                return 0;
            }
            folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
            // The same test Installer.Run applies before it replaces a folder.
            if (!File.Exists(Path.Combine(folder, Program.PublicManifest))
                && !File.Exists(Path.Combine(folder, Program.LegacyManifest)))
                throw new Problem("The folder " + folder + " is not a " + Program.AppName
                    + " installation, so nothing was removed.");
            if (!quiet && MessageBox.Show("Remove " + Program.AppName + " from this PC?", Program.Title,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 0;
            RequireClosed(folder);
            // The uninstaller copy that started this run may still hold its file for a moment.
            for (int attempt = 1; ; attempt++) {
                try { Directory.Delete(folder, true); break; }
                catch (IOException) { if (attempt >= 10) throw; }
                catch (UnauthorizedAccessException) { if (attempt >= 10) throw; }
                Thread.Sleep(500);
            }
            Registry.CurrentUser.DeleteSubKeyTree(Program.UninstallKey, false);
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                                     "Layered Human.lnk"));
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                     "Layered Human.lnk"));
            if (!quiet) MessageBox.Show(Program.AppName + " was removed from this PC.", Program.Title,
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        } catch (Exception error) {
            if (!quiet) MessageBox.Show(error.Message, Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }
}
