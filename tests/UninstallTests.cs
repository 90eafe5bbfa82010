using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// The test runner runs with HOME at a folder of its own, so Mono's registry and desktop here are
// the tests' own, shared with the programs they start.
public class UninstallTests {
    static Site Installed() {
        var site = new Site();
        site.Publish(site.Files("1.0.0"), "1.0.0");
        string status;
        Assert.Equal(0, site.Install(site.App, out status));
        return site;
    }

    [Fact]
    public void UninstallFromRemovesTheInstallationItsKeyAndShortcut() {
        using (var site = Installed()) {
            // Registering cannot finish under Mono, so the key and the shortcut are made here.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Program.UninstallKey))
                key.SetValue("InstallLocation", site.App);
            string shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                                           "Layered Human.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(shortcut));
            File.WriteAllText(shortcut, "");
            Assert.Equal(0, site.Run("--uninstall-from", site.App, "--status", Path.Combine(site.Root, "status")));
            Assert.False(Directory.Exists(site.App));
            Assert.Null(Registry.CurrentUser.OpenSubKey(Program.UninstallKey));
            Assert.False(File.Exists(shortcut));
        }
    }

    [Fact]
    public void AFolderThatIsNotAnInstallationIsLeftAsItWas() {
        using (var site = new Site()) {
            string mine = Path.Combine(site.App, "mine.txt");
            Directory.CreateDirectory(site.App);
            File.WriteAllText(mine, "mine");
            Assert.Equal(1, site.Run("--uninstall-from", site.App, "--status", Path.Combine(site.Root, "status")));
            Assert.Equal(new[] {mine}, Directory.GetFileSystemEntries(site.App));
        }
    }

    [Fact]
    public void ARunningAppBlocksUninstallAndUpdate() {
        using (var site = Installed()) {
            // A native program under the app's name shows that path as its main module.
            string app = Path.Combine(site.App, "LayeredHuman.exe");
            File.Copy("/bin/sleep", app, true);
            using (Process running = Process.Start(new ProcessStartInfo(app, "60") { UseShellExecute = false })) {
                try {
                    Thread.Sleep(500);
                    Assert.Equal(1, site.Run("--uninstall-from", site.App, "--status", Path.Combine(site.Root, "status")));
                    Assert.True(File.Exists(app));
                    string status;
                    Assert.Equal(1, site.Install(site.App, out status));
                    Assert.Equal("failed|Layered Human is running. Close it, then try again.", status);
                } finally {
                    running.Kill();
                }
            }
        }
    }

    [Fact]
    public void TheUninstallerCopyRemovesTheInstallationThroughACopyOfItself() {
        using (var site = Installed()) {
            Assert.Equal(0, site.Start(Path.Combine(site.App, Program.UninstallerName),
                                       "--uninstall", "--status", Path.Combine(site.Root, "status")));
            // The copy that it starts does the removing, after it has ended.
            for (int i = 0; i < 600 && Directory.Exists(site.App); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(site.App));
        }
    }
}
