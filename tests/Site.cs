using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests share one X display, one Mono registry and the process environment.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A test's own folder, with the stand-in download server serving a site inside it, and the
/// built installer run against that server as a user runs it.
/// </summary>
internal class Site : IDisposable {
    public readonly string Root = Path.Combine(Path.GetTempPath(), "installer-test-" + Guid.NewGuid().ToString("N"));
    public readonly string App;
    public readonly string Origin;
    readonly HttpListener listener;

    public Site() {
        Directory.CreateDirectory(Root);
        App = Path.Combine(Root, "app");
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        listener = DownloadServer.Serve(Published(""), port);
        Origin = "http://127.0.0.1:" + port;
    }

    public string Channel { get { return Origin + "/updates/channels/stable.json"; } }

    public string Published(string path) { return Path.Combine(Root, "site", path); }

    /// <summary>
    /// A folder with the three files every release needs, each naming the version, and the
    /// extra files given as name and content pairs.
    /// </summary>
    public string Files(string version, params object[] extra) {
        string folder = Path.Combine(Root, "files-" + Guid.NewGuid().ToString("N"));
        var files = new Dictionary<string, object> {
            {"LayeredHuman.exe", "LayeredHuman " + version}, {"AnatomyExplorer.exe", "AnatomyExplorer " + version},
            {"_internal/VERSION", version}};
        for (int i = 0; i < extra.Length; i += 2) files[(string)extra[i]] = extra[i + 1];
        foreach (var file in files) {
            string path = Path.Combine(folder, file.Key);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (file.Value is byte[]) File.WriteAllBytes(path, (byte[])file.Value);
            else File.WriteAllText(path, (string)file.Value);
        }
        return folder;
    }

    public void Publish(string files, string version, string pointerFiles = null, string pointerVersion = null) {
        DownloadServer.Publish(Published(""), files, version, pointerFiles, pointerVersion);
    }

    /// <summary>Installs unattended into the folder and returns the exit code and the status line.</summary>
    public int Install(string folder, out string status) {
        string file = Path.Combine(Root, "status");
        File.Delete(file);
        int code = Run("--status", file, "--dir", folder, "--no-register", "--channel", Channel);
        status = File.ReadAllText(file);
        return code;
    }

    public int Run(params string[] args) {
        return Start(typeof(Installer).Assembly.Location, args);
    }

    public int Start(string program, params string[] args) {
        var start = new ProcessStartInfo(program, "\"" + string.Join("\" \"", args) + "\"");
        start.UseShellExecute = false;
        start.EnvironmentVariables["INSTALLER_ORIGIN"] = Origin;
        using (Process process = Process.Start(start)) {
            Assert.True(process.WaitForExit(120000), "The program did not end.");
            return process.ExitCode;
        }
    }

    /// <summary>Every file of the release stands in the folder byte for byte, beside what Finish adds.</summary>
    public static void AssertInstalled(string folder, string files) {
        foreach (string file in Directory.GetFiles(files, "*", SearchOption.AllDirectories))
            Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(folder + file.Substring(files.Length)));
        foreach (string added in new[] {Program.PublicManifest, Program.LegacyManifest, Program.UninstallerName})
            Assert.True(File.Exists(Path.Combine(folder, added)), added);
        Assert.False(Directory.Exists(folder + ".partial"));
    }

    public void Dispose() {
        listener.Close();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
