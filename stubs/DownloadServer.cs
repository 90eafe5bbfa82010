// A stand-in for the vendor's download server, for runs and tests on this machine. It publishes
// a folder of files as a release laid out the way Installer.Fetch reads it, and serves the
// published folder over HTTP on 127.0.0.1, whole or by byte range.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal static class DownloadServer {
    const int ChunkSize = 4 * 1024 * 1024;
    const string Pack = "AnatomyExplorer-Windows-pack-0000.bin";

    static int Main(string[] args) {
        if (args.Length >= 4 && args[0] == "publish") {
            Publish(args[1], args[2], args[3],
                    args.Length >= 6 ? args[4] : null, args.Length >= 6 ? args[5] : null);
            return 0;
        }
        if (args.Length == 3 && args[0] == "serve") {
            Serve(args[1], int.Parse(args[2]));
            Console.WriteLine("Serving " + args[1] + " on http://127.0.0.1:" + args[2] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
        Console.Error.WriteLine("usage: DownloadServer publish SITE FILES VERSION [POINTER_FILES POINTER_VERSION]\n"
                              + "       DownloadServer serve SITE PORT");
        return 2;
    }

    /// <summary>
    /// Publishes the files as the channel's release. With a second folder and version, that
    /// release is published too and named only by the install pointer; without them there is
    /// no pointer.
    /// </summary>
    public static void Publish(string site, string files, string version,
                               string pointerFiles, string pointerVersion) {
        var channel = Header(version);
        channel["channel"] = "stable";
        channel["platforms"] = new Dictionary<string, object> {
            {"windows-x64", Release(site, files, version)}};
        Write(Path.Combine(site, "updates/channels/stable.json"), Json(channel));

        string pointer = Path.Combine(site, "updates/installs/windows-x64.json");
        if (pointerFiles == null) { File.Delete(pointer); return; }
        var install = Header(pointerVersion);
        install["platform"] = "windows-x64";
        install["channel"] = "stable";
        install["catalog"] = Release(site, pointerFiles, pointerVersion);
        Write(pointer, Json(install));
    }

    static Dictionary<string, object> Header(string version) {
        return new Dictionary<string, object> {
            {"schema", 1}, {"version", version}, {"release_tag", "v" + version}};
    }

    /// <summary>
    /// Cuts every file into chunks, stores each distinct chunk gzipped once in one pack, and
    /// writes the pack, the manifest and the catalog. Returns the catalog's descriptor.
    /// </summary>
    static Dictionary<string, object> Release(string site, string folder, string version) {
        var blobs = new Dictionary<string, object>();
        var entries = new List<object>();
        var pack = new MemoryStream();
        folder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        string[] paths = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
        Array.Sort(paths, StringComparer.Ordinal);
        foreach (string path in paths) {
            byte[] data = File.ReadAllBytes(path);
            var chunks = new List<object>();
            for (int offset = 0; offset < data.Length; offset += ChunkSize) {
                byte[] raw = new byte[Math.Min(ChunkSize, data.Length - offset)];
                Buffer.BlockCopy(data, offset, raw, 0, raw.Length);
                string digest = Hex(raw);
                chunks.Add(digest);
                if (blobs.ContainsKey(digest)) continue;
                byte[] packed = Gzip(raw);
                blobs[digest] = new Dictionary<string, object> {
                    {"pack", Pack}, {"offset", pack.Length}, {"size", packed.Length}, {"raw_size", raw.Length}};
                pack.Write(packed, 0, packed.Length);
            }
            entries.Add(new Dictionary<string, object> {
                {"path", path.Substring(folder.Length + 1).Replace(Path.DirectorySeparatorChar, '/')},
                {"size", data.LongLength}, {"sha256", Hex(data)}, {"chunks", chunks}});
        }
        byte[] packBytes = pack.ToArray();
        Write(Path.Combine(site, "updates/packs/" + Hex(packBytes) + ".bin"), packBytes);

        string releaseFolder = Path.Combine(site, "updates/releases/v" + version + "/windows-x64");
        var manifest = Header(version);
        manifest["launcher"] = 1;
        manifest["platform"] = "windows-x64";
        manifest["packs"] = new Dictionary<string, object> {{Pack, packBytes.LongLength}};
        manifest["blobs"] = blobs;
        manifest["files"] = entries;
        var catalog = Header(version);
        catalog["platform"] = "windows-x64";
        catalog["channel"] = "stable";
        catalog["manifest"] = Stored(releaseFolder, Json(manifest));
        catalog["packs"] = new Dictionary<string, object> {{Pack, Descriptor(packBytes)}};
        return Stored(releaseFolder, Json(catalog));
    }

    // Writes a JSON document under its own SHA-256 and returns its descriptor.
    static Dictionary<string, object> Stored(string folder, byte[] json) {
        Write(Path.Combine(folder, Hex(json) + ".json"), json);
        return Descriptor(json);
    }

    static Dictionary<string, object> Descriptor(byte[] data) {
        return new Dictionary<string, object> {{"sha256", Hex(data)}, {"size", data.LongLength}};
    }

    static byte[] Json(object value) {
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = int.MaxValue;
        return new UTF8Encoding(false).GetBytes(serializer.Serialize(value));
    }

    static byte[] Gzip(byte[] raw) {
        var buffer = new MemoryStream();
        using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal)) gzip.Write(raw, 0, raw.Length);
        return buffer.ToArray();
    }

    static string Hex(byte[] data) {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
    }

    static void Write(string path, byte[] data) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
    }

    /// <summary>
    /// Serves the site folder as it is on disk at each request, so a test may change or damage
    /// it between runs. Stop the returned listener to end serving.
    /// </summary>
    public static HttpListener Serve(string site, int port) {
        string root = Path.GetFullPath(site).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var thread = new Thread(delegate() {
            while (listener.IsListening) {
                HttpListenerContext context;
                try { context = listener.GetContext(); } catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(delegate { Answer(root, context); });
            }
        });
        thread.IsBackground = true;
        thread.Start();
        return listener;
    }

    static void Answer(string root, HttpListenerContext context) {
        HttpListenerResponse response = context.Response;
        try {
            string path = Path.GetFullPath(root + Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/'));
            if (context.Request.HttpMethod != "GET" || !path.StartsWith(root) || !File.Exists(path)) {
                response.StatusCode = 404;
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            long first = 0, last = data.Length - 1;
            string range = context.Request.Headers["Range"];
            // Only a single bytes=FIRST-LAST or bytes=FIRST- range is read in this stub. HTTP also
            // allows suffix ranges such as bytes=-500 and lists of ranges; here those fail to
            // parse and get 500.
            if (range != null && range.StartsWith("bytes=")) {
                string[] ends = range.Substring(6).Split('-');
                first = long.Parse(ends[0]);
                if (ends[1].Length > 0) last = Math.Min(last, long.Parse(ends[1]));
                if (first > last) { response.StatusCode = 416; return; }
                response.StatusCode = 206;
                response.AddHeader("Content-Range", "bytes " + first + "-" + last + "/" + data.Length);
            }
            response.ContentLength64 = last - first + 1;
            response.OutputStream.Write(data, (int)first, (int)(last - first + 1));
        } catch (Exception) {
            response.StatusCode = 500;
        } finally {
            try { response.Close(); } catch (Exception) { }
        }
    }
}
