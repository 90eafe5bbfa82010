/*
 * Each test gets its own Site. It publishes a release through the download server and runs the
 * built installer unattended with --status. It then checks the exit code, the status line
 * ("installed|" plus the version, or "failed|" plus the message) and the contents of the install
 * folder. The mutex test is the exception: it calls Main inside this process instead of starting
 * the program.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

public class InstallTests {
    [Fact]
    public void InstallsAReleaseUnattended() {
        using (var site = new Site()) {
            // Over one chunk of 4 MiB, so the file is put together from two chunks.
            var big = new byte[4 * 1024 * 1024 + 1000];
            // The fixed seed of 1 gives the same bytes on every run. With the server's ChunkSize
            // of 4194304, the file splits into one chunk of 4194304 bytes and one of 1000.
            new Random(1).NextBytes(big);
            // Files adds data/big.bin to the three files every release has.
            string files = site.Files("1.0.0", "data/big.bin", big);
            site.Publish(files, "1.0.0");
            string status;
            Assert.Equal(0, site.Install(site.App, out status));
            Assert.Equal("installed|1.0.0", status);
            Site.AssertInstalled(site.App, files);
        }
    }

    [Fact]
    public void UpdatesInPlaceAndRefusesAFolderThatIsNotAnInstallation() {
        using (var site = new Site()) {
            string status;
            site.Publish(site.Files("1.0.0", "old.txt", "only in 1.0.0"), "1.0.0");
            Assert.Equal(0, site.Install(site.App, out status));
            // Release 1.1.0 has only the three standard files, so old.txt from 1.0.0 must not
            // survive the update.
            string newer = site.Files("1.1.0");
            site.Publish(newer, "1.1.0");
            Assert.Equal(0, site.Install(site.App, out status));
            Assert.Equal("installed|1.1.0", status);
            Site.AssertInstalled(site.App, newer);
            Assert.False(File.Exists(Path.Combine(site.App, "old.txt")));
            // After an update, no folder named like the install with .old added may be left beside
            // it.
            Assert.False(Directory.Exists(site.App + ".old"));

            string other = Path.Combine(site.Root, "other");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "mine.txt"), "mine");
            // The folder holds a user's file and no manifest, so the installer must refuse it with
            // exit code 1.
            Assert.Equal(1, site.Install(other, out status));
            Assert.StartsWith("failed|The folder " + other + " already exists and is not", status);
            // Exactly one entry must remain, so the installer neither added nor removed anything
            // there.
            Assert.Equal(new[] {Path.Combine(other, "mine.txt")}, Directory.GetFileSystemEntries(other));
        }
    }

    [Fact]
    public void ResumeKeepsTheFilesThatTheLogVerified() {
        using (var site = new Site()) {
            string files = site.Files("1.0.0");
            site.Publish(files, "1.0.0");
            // Files of the right size but other bytes show whether they were fetched again.
            string partial = site.App + ".partial";
            Directory.CreateDirectory(partial);
            // Planted writes zero bytes of the real file's length. If the install fetched the file
            // again, its bytes would differ from these.
            byte[] kept = Planted(files, partial, "LayeredHuman.exe");
            Planted(files, partial, "AnatomyExplorer.exe");
            // Each log line is a relative path, a tab and a lowercase hex SHA-256, ended by a
            // newline. The second hash has the right length of 64 characters, but it is not the
            // file's digest.
            File.WriteAllText(Path.Combine(partial, ".verified"),
                "LayeredHuman.exe\t" + Digest(Path.Combine(files, "LayeredHuman.exe")) + "\n"
                + "AnatomyExplorer.exe\t" + new string('0', 64) + "\n");
            string status;
            Assert.Equal(0, site.Install(site.App, out status));
            Assert.Equal(kept, File.ReadAllBytes(Path.Combine(site.App, "LayeredHuman.exe")));
            // A line with another hash, as an older release leaves, does not count.
            Assert.Equal(File.ReadAllBytes(Path.Combine(files, "AnatomyExplorer.exe")),
                         File.ReadAllBytes(Path.Combine(site.App, "AnatomyExplorer.exe")));
        }
    }

    static byte[] Planted(string files, string partial, string name) {
        byte[] planted = new byte[new FileInfo(Path.Combine(files, name)).Length];
        File.WriteAllBytes(Path.Combine(partial, name), planted);
        return planted;
    }

    static string Digest(string path) {
        // This uses the installer's own Sha and Hex, so the log line has the same form as the
        // digests the installer works with.
        return Installer.Hex(Installer.Sha(File.ReadAllBytes(path)));
    }

    [Fact]
    public void TheInstallPointerWinsOnlyWhenStrictlyNewer() {
        using (var site = new Site()) {
            string status, channel = site.Files("1.9.0"), newer = site.Files("1.10.0");
            // 1.10.0 must beat 1.9.0. As text, "1.10.0" sorts before "1.9.0", so this passes only
            // if the parts are compared as numbers: 10 > 9.
            site.Publish(channel, "1.9.0", newer, "1.10.0");
            Assert.Equal(0, site.Install(Path.Combine(site.Root, "newer"), out status));
            Assert.Equal("installed|1.10.0", status);
            Site.AssertInstalled(Path.Combine(site.Root, "newer"), newer);

            // The pointer's 1.8.0 is older than the channel's 1.9.0, so the channel's release is
            // installed.
            site.Publish(channel, "1.9.0", site.Files("1.8.0"), "1.8.0");
            Assert.Equal(0, site.Install(Path.Combine(site.Root, "older"), out status));
            Assert.Equal("installed|1.9.0", status);

            // A damaged pointer, here one without its catalog, leaves the channel's release.
            site.Publish(channel, "1.9.0", newer, "1.10.0");
            string pointer = site.Published("updates/installs/windows-x64.json");
            // Renaming the key removes "catalog" from the pointer while the rest of it stays valid
            // JSON.
            File.WriteAllText(pointer, File.ReadAllText(pointer).Replace("\"catalog\"", "\"catalogue\""));
            Assert.Equal(0, site.Install(Path.Combine(site.Root, "damaged"), out status));
            Assert.Equal("installed|1.9.0", status);

            // So does a pointer that is not JSON, and one whose version is too long to compare.
            File.WriteAllText(pointer, "{\"schema\" 1}");
            Assert.Equal(0, site.Install(Path.Combine(site.Root, "malformed"), out status));
            Assert.Equal("installed|1.9.0", status);
            // The middle part has 20 digits, more than fit in a 64-bit integer, whose largest
            // value has 19.
            site.Publish(channel, "1.9.0", site.Files("1.0.0"), "1.99999999999999999999.0");
            Assert.Equal(0, site.Install(Path.Combine(site.Root, "long"), out status));
            Assert.Equal("installed|1.9.0", status);
        }
    }

    [Fact]
    public void BadReleasesEndInAFailedStatus() {
        using (var site = new Site()) {
            // One changed byte in the catalog and the manifest; their sizes stay as listed.
            site.Publish(site.Files("1.0.0"), "1.0.0");
            foreach (string json in Directory.GetFiles(site.Published("updates/releases"), "*.json",
                                                       SearchOption.AllDirectories)) {
                byte[] bytes = File.ReadAllBytes(json);
                // Flipping the lowest bit of the middle byte keeps each file's size. Only the
                // SHA-256 in the descriptors can reveal the change.
                bytes[bytes.Length / 2] ^= 1;
                File.WriteAllBytes(json, bytes);
            }
            AssertFails(site, "The download information did not pass its checksum.");

            // Publishing again writes a fresh release over the damaged files before the next case.
            site.Publish(site.Files("1.0.0"), "1.0.0");
            string channel = site.Published("updates/channels/stable.json");
            // JavaScriptSerializer writes no spaces, so "schema":1 appears exactly in this form in
            // the channel file.
            File.WriteAllText(channel, File.ReadAllText(channel).Replace("\"schema\":1", "\"schema\":2"));
            AssertFails(site, "This installer is too old for the current release.");

            // The extra file's name ends in a dot, which the installer is expected to reject as an
            // unsafe path.
            site.Publish(site.Files("1.0.0", "notes.", "a name Windows would shorten"), "1.0.0");
            AssertFails(site, "The file list has an unsafe path.");
        }
    }

    /// <summary>
    /// Every failure must end with exit code 1, a status line starting with the message, and no
    /// install folder created.
    /// </summary>
    static void AssertFails(Site site, string message) {
        string status;
        Assert.Equal(1, site.Install(site.App, out status));
        Assert.StartsWith("failed|" + message, status);
        Assert.False(Directory.Exists(site.App));
    }

    [Fact]
    public void ASecondInstallerEndsWhileTheFirstRuns() {
        // A named mutex is seen only inside one process under Mono, so Main runs in this one.
        using (var site = new Site()) {
            string status = Path.Combine(site.Root, "status");
            bool created;
            // The test holds the same mutex name the installer uses, so Main has to find another
            // installer already running. It should answer with exit code 3 and the status
            // "failed|already running".
            using (new Mutex(true, @"Local\LayeredHuman-install", out created)) {
                // Main is static and not public, so it is found by reflection with the NonPublic
                // and Static flags.
                MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(3, main.Invoke(null, new object[] {
                    new[] {"--status", status, "--dir", site.App, "--no-register", "--channel", site.Channel}}));
            }
            Assert.Equal("failed|already running", File.ReadAllText(status));
            Assert.False(Directory.Exists(site.App));
        }
    }
}
