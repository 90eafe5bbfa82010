/*
 * Downloads and installs an application release, then optionally registers it for the current
 * user. Run calls Fetch, which follows a chain of documents: a channel file, an optional install
 * pointer, a catalog named by its hash, and a manifest named by its hash. Each document is
 * cross-checked, and Fetch collects the file list into a Release that Download, Finish and
 * Register then share. Download rebuilds each file from gzip chunks, fetched by byte range out of
 * pack files by eight threads, into a ".partial" sibling folder, and records finished files so a
 * rerun resumes. Finish verifies and cleans that folder, then swaps it into place. Http supplies
 * size-limited GETs with retries and single range requests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Run is the only public entry point; InstalledVersion and Shortcut, Sha and Hex are also public.
/// </summary>
internal class Installer {
    /// <summary>
    /// Cap on a chunk's uncompressed size; compressed chunk sizes may exceed it by up to 65536
    /// bytes.
    /// </summary>
    const int ChunkSize = 4 * 1024 * 1024;
    /// <summary>
    /// Number of download threads started by Download.
    /// </summary>
    const int Workers = 8;
    /// <summary>
    /// Lowercase 64-digit hex, the exact form Hex produces, so digests compare as plain strings.
    /// </summary>
    static readonly Regex Hash = new Regex("^[0-9a-f]{64}$");
    /// <summary>
    /// Three dot-separated numbers such as "2.10.3"; Newer relies on this shape.
    /// </summary>
    static readonly Regex Version = new Regex("^[0-9]+\\.[0-9]+\\.[0-9]+$");
    /// <summary>
    /// Pack names in the manifest must look like this, with exactly four digits.
    /// </summary>
    static readonly Regex PackName = new Regex("^AnatomyExplorer-Windows-pack-[0-9]{4}\\.bin$");

    readonly string destination;
    /// <summary>
    /// Staging folder beside the destination; files are built here and moved in only when complete.
    /// </summary>
    readonly string partial;
    readonly string channelUrl;
    readonly bool register;
    /// <summary>
    /// Polled before each chunk and after each network read; returning true stops the install with
    /// a Problem.
    /// </summary>
    readonly Func<bool> cancelled;
    /// <summary>
    /// Called with bytes done, bytes total and a status message, or null when only the numbers
    /// change.
    /// </summary>
    readonly Progress progress;
    /// <summary>
    /// Set as soon as the release is known, before any download, so it holds the version even when
    /// a later step fails.
    /// </summary>
    public string InstalledVersion;

    public Installer(string destination, string channelUrl, bool register,
                     Func<bool> cancelled, Progress progress) {
        // Trimming the trailing separator makes the ".partial" and ".old" names siblings rather
        // than children: "C:\Apps\X\" becomes "C:\Apps\X", so partial is "C:\Apps\X.partial".
        this.destination = Path.GetFullPath(destination)
            .TrimEnd(Path.DirectorySeparatorChar);
        partial = this.destination + ".partial";
        this.channelUrl = channelUrl;
        this.register = register;
        this.cancelled = cancelled;
        this.progress = progress;
    }

    /// <summary>
    /// Fetch has to come first, because CheckSpace needs the release's total size and the version
    /// must be known.
    /// </summary>
    public void Run() {
        progress(0, 0, "Finding the newest version...");
        Release release = Fetch();
        InstalledVersion = release.Version;

        // An existing folder is replaced only if it holds one of the two manifest files that
        // Finish writes.
        if (Directory.Exists(destination)) {
            bool ours = File.Exists(Path.Combine(destination, Program.PublicManifest))
                     || File.Exists(Path.Combine(destination, Program.LegacyManifest));
            if (!ours)
                throw new Problem("The folder " + destination
                    + " already exists and is not a Layered Human installation. "
                    + "Move or delete it, then run this installer again.");
            Uninstaller.RequireClosed(destination);
        }
        CheckSpace(release);

        // An existing partial folder is kept, so files from an interrupted run stay available for
        // Download to reuse.
        Directory.CreateDirectory(partial);
        Download(release);
        Finish(release);
        if (register) Register(release);
    }

    /// <summary>
    /// The length limit is raised because the catalog and manifest may reach 16 MB, beyond the
    /// serializer's default.
    /// </summary>
    static JavaScriptSerializer Json() {
        var serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = int.MaxValue;
        serializer.RecursionLimit = 64;
        return serializer;
    }

    /// <summary>
    /// The serializer turns JSON objects into dictionaries; an array, string, number or null here
    /// becomes a Problem naming the part.
    /// </summary>
    static Dictionary<string, object> Object(object value, string what) {
        var map = value as Dictionary<string, object>;
        if (map == null) throw new Problem("The download information is damaged (" + what
            + "). Try again later.");
        return map;
    }

    /// <summary>
    /// A missing key or a value that is not a JSON string, such as a number or null, is rejected.
    /// </summary>
    static string Text(Dictionary<string, object> map, string key) {
        object value;
        if (!map.TryGetValue(key, out value) || !(value is string))
            throw new Problem("The download information is damaged (" + key + "). Try again later.");
        return (string)value;
    }

    /// <summary>
    /// Accepts only the int, long or decimal values the serializer gives for numbers, then rejects
    /// negative, fractional or over-long values: 12.5 fails, 3 returns 3.
    /// </summary>
    static long Number(Dictionary<string, object> map, string key) {
        object value;
        if (!map.TryGetValue(key, out value)
                || !(value is int || value is long || value is decimal))
            throw new Problem("The download information is damaged (" + key + "). Try again later.");

        decimal number = Convert.ToDecimal(value);
        if (number < 0 || number != decimal.Truncate(number)
                || number > long.MaxValue)
            throw new Problem("The download information is damaged (" + key + ").");
        return (long)number;
    }

    /// <summary>
    /// Reads a sha256 and size pair; the size must lie between 1 and the caller's maximum (16 MB
    /// for documents, 80 MB for packs).
    /// </summary>
    void Descriptor(Dictionary<string, object> map, out string sha,
                    out long size, long maximum) {
        sha = Text(map, "sha256");
        size = Number(map, "size");
        if (!Hash.IsMatch(sha) || size <= 0 || size > maximum)
            throw new Problem("The download information is damaged (descriptor).");
    }

    /// <summary>
    /// The download limit equals the expected size, so a longer response fails in Http.Read; a
    /// shorter one or a wrong hash fails here.
    /// </summary>
    byte[] Checked(string url, string sha, long size) {
        byte[] bytes = Http.Get(url, size, cancelled);
        if (bytes.LongLength != size || Hex(Sha(bytes)) != sha)
            throw new Problem("The download information did not pass its checksum. Try again later.");
        return bytes;
    }

    /// <summary>
    /// Only the channel is unhashed; each later document is fetched by the hash named in the one
    /// before it. Version, tag, platform and channel are checked again at each step.
    /// </summary>
    Release Fetch() {
        JavaScriptSerializer serializer = Json();
        // The channel is capped at 1 MB and validated by its fields, since no hash covers it.
        Dictionary<string, object> channel = Object(serializer.DeserializeObject(
            Encoding.UTF8.GetString(Http.Get(channelUrl, 1024 * 1024, cancelled))),
            "channel");
        var release = new Release();
        release.Version = Text(channel, "version");
        release.Tag = Text(channel, "release_tag");

        // The tag must be "v" plus the version, e.g. "v1.4.2"; any other schema, channel name or
        // tag means this installer cannot read the release.
        if (Number(channel, "schema") != 1 || Text(channel, "channel") != "stable"
            || !Version.IsMatch(release.Version) || release.Tag != "v" + release.Version)
            throw new Problem("This installer is too old for the current release."
                + " Download it again from vendor.example.");

        // Only the windows-x64 entry is used; its descriptor names the catalog.
        Dictionary<string, object> platforms = Object(channel["platforms"], "platforms");
        if (!platforms.ContainsKey("windows-x64"))
            throw new Problem("There is no Windows release right now. Try again later.");
        string sha; long size;
        Descriptor(Object(platforms["windows-x64"], "platform"), out sha, out size, 16 * 1024 * 1024);

        // An optional install pointer may name a newer release than the channel.
        byte[] pointerBytes = Http.Get(
            Program.Origin + "/updates/installs/windows-x64.json",
            65536, cancelled, true);
        // The pointer is optional. It is ignored when absent, when unreachable after retries, when
        // damaged (Problem, a missing key, malformed JSON or a version too long to compare), when
        // it fails any check, or when it is not strictly newer. In all those cases the channel's
        // version, tag and catalog descriptor stay in use.
        if (pointerBytes != null) {
            try {
                Dictionary<string, object> pointer = Object(serializer.DeserializeObject(
                    Encoding.UTF8.GetString(pointerBytes)), "install pointer");
                string pointerVersion = Text(pointer, "version");
                string pointerTag = Text(pointer, "release_tag");
                string pointerCatalogSha; long pointerCatalogSize;
                Descriptor(Object(pointer["catalog"], "catalog"),
                    out pointerCatalogSha, out pointerCatalogSize, 16 * 1024 * 1024);
                if (Number(pointer, "schema") == 1
                    && Text(pointer, "platform") == "windows-x64"
                    && Text(pointer, "channel") == "stable"
                    && Version.IsMatch(pointerVersion) && pointerTag == "v" + pointerVersion
                    && Newer(pointerVersion, release.Version)) {
                    // Version, tag and catalog descriptor are replaced together, so the catalog
                    // URL, its hash and every later cross-check refer to the same release.
                    release.Version = pointerVersion;
                    release.Tag = pointerTag;
                    sha = pointerCatalogSha;
                    size = pointerCatalogSize;
                }
            } catch (Problem) {
            } catch (KeyNotFoundException) {
            } catch (ArgumentException) {
            } catch (OverflowException) {
            }
        }

        // The catalog and manifest live under the release tag and are named by their own hash,
        // e.g. ".../releases/v1.4.2/windows-x64/<sha>.json".
        string prefix = Program.Origin + "/updates/releases/" + release.Tag + "/windows-x64/";
        Dictionary<string, object> catalog = Object(serializer.DeserializeObject(
            Encoding.UTF8.GetString(Checked(prefix + sha + ".json", sha, size))), "catalog");
        // The catalog must name the release chosen above, whether that came from the channel or
        // the pointer.
        if (Number(catalog, "schema") != 1 || Text(catalog, "platform") != "windows-x64"
            || Text(catalog, "version") != release.Version || Text(catalog, "release_tag") != release.Tag
            || Text(catalog, "channel") != "stable")
            throw new Problem("The release information does not match. Try again later.");
        // The sha and size variables are reused, now describing the manifest.
        Descriptor(Object(catalog["manifest"], "manifest"), out sha, out size, 16 * 1024 * 1024);
        Dictionary<string, object> packs = Object(catalog["packs"], "packs");

        // The raw text is kept, so Finish writes exactly the bytes whose hash was checked.
        byte[] manifestBytes = Checked(prefix + sha + ".json", sha, size);
        release.ManifestJson = Encoding.UTF8.GetString(manifestBytes);
        Dictionary<string, object> manifest = Object(serializer.DeserializeObject(release.ManifestJson), "file list");
        if (Number(manifest, "schema") != 1 || Number(manifest, "launcher") != 1
            || Text(manifest, "platform") != "windows-x64" || Text(manifest, "version") != release.Version
            || Text(manifest, "release_tag") != release.Tag)
            throw new Problem("The file list does not match the release. Try again later.");

        // The manifest maps pack names to sizes and the catalog maps them to descriptors. Equal
        // counts plus every manifest name being in the catalog make the two name sets identical,
        // and each size must agree.
        Dictionary<string, object> indexedPacks = Object(manifest["packs"], "packs");
        if (indexedPacks.Count != packs.Count)
            throw new Problem("The file list and its catalog differ.");
        foreach (var pack in indexedPacks) {
            if (!PackName.IsMatch(pack.Key) || !packs.ContainsKey(pack.Key))
                throw new Problem("The file list names an unknown pack.");
            string packSha; long packSize;
            Descriptor(Object(packs[pack.Key], "pack"), out packSha, out packSize, 80L * 1024 * 1024);
            if (packSize != Convert.ToInt64(pack.Value))
                throw new Problem("The file list and its catalog differ.");
            // Packs are fetched by content hash, not by name.
            release.PackUrls[pack.Key] = Program.Origin + "/updates/packs/"
                + packSha + ".bin";
        }

        // Blobs are keyed by the SHA-256 of their uncompressed data, which Chunk verifies. A blob
        // must fit inside its pack: in a 1000-byte pack, offset 900 with size 150 reaches 1050 and
        // is rejected.
        Dictionary<string, object> blobs = Object(manifest["blobs"], "chunks");
        foreach (var item in blobs) {
            Dictionary<string, object> entry = Object(item.Value, "chunk");
            var blob = new Blob();
            blob.Pack = Text(entry, "pack");
            blob.Offset = Number(entry, "offset");
            blob.Size = (int)Number(entry, "size");
            blob.RawSize = (int)Number(entry, "raw_size");
            if (!Hash.IsMatch(item.Key) || !indexedPacks.ContainsKey(blob.Pack)
                || blob.RawSize <= 0 || blob.RawSize > ChunkSize || blob.Size <= 0
                || blob.Size > ChunkSize + 65536
                || blob.Offset + blob.Size > Convert.ToInt64(indexedPacks[blob.Pack]))
                throw new Problem("The file list has a damaged chunk entry.");
            release.Blobs[item.Key] = blob;
        }

        // Paths compare case-insensitively, as on Windows file systems, so "A/b" and "a/B" count
        // as duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var legacyFiles = new List<object>();
        // The serializer gives JSON arrays as object[]; a missing, non-array or empty list is
        // rejected.
        object[] files = manifest["files"] as object[];
        if (files == null || files.Length == 0)
            throw new Problem("The file list is empty.");
        foreach (object raw in files) {
            Dictionary<string, object> file = Object(raw, "file");
            var entry = new FileEntry();
            entry.Path = SafePath(Text(file, "path"));
            entry.Size = Number(file, "size");
            entry.Sha256 = Text(file, "sha256");
            // A file needs a chunks array; an empty array is valid only for a zero-byte file,
            // since the sizes must then sum to 0.
            object[] chunks = file.ContainsKey("chunks") ? file["chunks"] as object[] : null;
            if (!Hash.IsMatch(entry.Sha256) || chunks == null || !paths.Add(entry.Path))
                throw new Problem("The file list has a damaged file entry.");
            entry.Chunks = new string[chunks.Length];
            long total = 0;
            // Every digest must be in the blob table, and the raw sizes must add up to the file
            // size: chunks of 4194304 and 1000 bytes need a size of 4195304.
            for (int i = 0; i < chunks.Length; i++) {
                string digest = chunks[i] as string;
                if (digest == null || !release.Blobs.ContainsKey(digest))
                    throw new Problem("The file list is missing a chunk.");
                entry.Chunks[i] = digest;
                total += release.Blobs[digest].RawSize;
            }
            if (total != entry.Size)
                throw new Problem("The file list has inconsistent sizes.");
            release.Files.Add(entry);
            release.TotalBytes += entry.Size;
            // The second manifest lists every file except LayeredHuman.exe.
            if (entry.Path != "LayeredHuman.exe") legacyFiles.Add(raw);
        }
        // All three paths must be present, matched case-insensitively through the paths set.
        string[] launchers = {"LayeredHuman.exe", "AnatomyExplorer.exe",
                               "_internal/VERSION"};
        foreach (string launcher in launchers)
            if (!paths.Contains(launcher))
                throw new Problem("The release is incomplete. Try again later.");
        // An absent or empty symlinks array is accepted; any link entry is rejected.
        if (manifest.ContainsKey("symlinks") && manifest["symlinks"] is object[]
            && ((object[])manifest["symlinks"]).Length > 0)
            throw new Problem("The release contains links, which Windows installs do not use.");

        // A shallow copy with only the files list replaced; it is serialized again, so its text
        // can differ from the downloaded manifest.
        var legacyManifest = new Dictionary<string, object>(manifest,
            StringComparer.Ordinal);
        legacyManifest["files"] = legacyFiles;
        release.LegacyManifestJson = serializer.Serialize(legacyManifest);
        return release;
    }

    /// <summary>
    /// Compares the three numeric parts from left to right: "1.10.0" beats "1.9.9" because 10 &gt;
    /// 9, which a string comparison would miss. Equal versions give false. A part too long for a
    /// long throws OverflowException, which Fetch's pointer handler catches.
    /// </summary>
    static bool Newer(string a, string b) {
        string[] left = a.Split('.');
        string[] right = b.Split('.');
        for (int i = 0; i < 3; i++) {
            long l = long.Parse(left[i]), r = long.Parse(right[i]);
            if (l != r) return l > r;
        }
        return false;
    }

    /// <summary>
    /// Rejects absolute paths, backslashes and colons (drive letters and alternate data streams).
    /// It also rejects empty segments such as "a//b" or a trailing "/", "." and "..", and segments
    /// ending in a dot or space, which Windows trims so that "a." would clash with "a". The name is
    /// returned unchanged, with forward slashes.
    /// </summary>
    static string SafePath(string name) {
        if (string.IsNullOrEmpty(name) || name.Length > 240 || name.StartsWith("/")
            || name.Contains("\\") || name.Contains(":"))
            throw new Problem("The file list has an unsafe path.");
        string[] parts = name.Split('/');
        foreach (string part in parts) {
            if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".")
                || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new Problem("The file list has an unsafe path.");
        }
        return name;
    }

    /// <summary>
    /// A second guard after path resolution: the full path must lie strictly under root plus a
    /// separator, compared case-insensitively, so a path equal to the root also fails.
    /// </summary>
    string Target(string root, string name) {
        string candidate = Path.GetFullPath(Path.Combine(
            root, name.Replace('/', Path.DirectorySeparatorChar)));
        if (!candidate.StartsWith(root + Path.DirectorySeparatorChar,
                                  StringComparison.OrdinalIgnoreCase))
            throw new Problem("The file list has an unsafe path.");
        return candidate;
    }

    /// <summary>
    /// Checks the destination's drive; the partial folder is its sibling and so is on the same
    /// drive. A 3.0e9-byte payload needs 3.0e9 + 536870912 bytes, shown as 3.5 GB, with GB meaning
    /// 1e9 bytes.
    /// </summary>
    void CheckSpace(Release release) {
        // Require headroom beyond the payload itself.
        const long Margin = 512L * 1024 * 1024;
        string drive = Path.GetPathRoot(destination);
        long free = new DriveInfo(drive).AvailableFreeSpace;
        long needed = release.TotalBytes + Margin;
        if (free < needed)
            throw new Problem(string.Format(
                "Layered Human needs {0:0.0} GB of free space on {1}, and {2:0.0} GB is free."
                + " Free some space, then run this installer again.",
                needed / 1e9, drive, free / 1e9));
    }

    /// <summary>
    /// A file counts as done only if the marker lists its path and hash, it exists, and its length
    /// matches; its hash is not recomputed. Done files start the progress total so the bar resumes
    /// where it left off.
    /// </summary>
    void Download(Release release) {
        string markerPath = Path.Combine(partial, ".verified");
        var verified = new HashSet<string>(StringComparer.Ordinal);
        if (File.Exists(markerPath))
            foreach (string line in File.ReadAllLines(markerPath)) verified.Add(line);

        List<FileEntry> todo = new List<FileEntry>();
        long progressBytes = 0;
        foreach (FileEntry entry in release.Files) {
            string path = Target(partial, entry.Path);
            if (verified.Contains(entry.Path + "\t" + entry.Sha256) && File.Exists(path)
                && new FileInfo(path).Length == entry.Size)
                progressBytes += entry.Size;
            else
                todo.Add(entry);
        }
        // Largest files first, so the longest downloads start early instead of running alone at
        // the end.
        todo.Sort(delegate(FileEntry a, FileEntry b) { return b.Size.CompareTo(a.Size); });

        // Starting at -1 makes the first Interlocked.Increment return 0, and each index goes to
        // exactly one worker.
        int next = -1;
        Exception failure = null;
        object gate = new object();
        // The marker is opened for appending, so entries from earlier runs remain. Writes go
        // through the gate lock and are flushed line by line, so an interrupted run keeps every
        // completed entry.
        using (StreamWriter log = new StreamWriter(markerPath, true, Encoding.ASCII)) {
            var threads = new Thread[Workers];
            for (int w = 0; w < Workers; w++) threads[w] = new Thread(delegate() {
                int i;
                try {
                    while ((i = Interlocked.Increment(ref next)) < todo.Count) {
                        // After any failure, workers stop before starting their next file; files
                        // already in progress run until they finish or fail.
                        lock (gate) { if (failure != null) return; }
                        FileEntry entry = todo[i];
                        WriteFile(release, entry, Target(partial, entry.Path),
                            delegate(long bytes) {
                                // Atomic: several workers can complete chunks simultaneously.
                                long shown = Interlocked.Add(ref progressBytes, bytes);
                                progress(shown, release.TotalBytes, null);
                            });
                        // A line is logged only after WriteFile has checked the file and moved it
                        // to its final name.
                        lock (gate) { log.WriteLine(entry.Path + "\t" + entry.Sha256);
                                      log.Flush(); }
                    }
                } catch (Exception error) {
                    // Only the first error is kept; later ones from other workers are dropped.
                    lock (gate) { if (failure == null) failure = error; }
                }
            });
            // Background threads do not keep the process alive; Join waits for all eight before
            // the marker file is closed.
            foreach (Thread thread in threads) thread.IsBackground = true;
            foreach (Thread thread in threads) thread.Start();
            foreach (Thread thread in threads) thread.Join();
        }
        // A Problem such as cancellation or a failed checksum is thrown as is; any other error is
        // wrapped with a hint that rerunning resumes.
        if (failure != null) {
            if (failure is Problem) throw failure;
            throw new Problem("The download stopped: " + failure.Message
                + "\n\nRun the installer again to carry on where it left off.");
        }
    }

    /// <summary>
    /// Chunks are streamed into a ".download" file and hashed as they are written, so the whole
    /// file is never held in memory. The final name appears only after the size and hash match.
    /// </summary>
    void WriteFile(Release release, FileEntry entry, string path,
                   Action<long> advanced) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        string temp = path + ".download";
        using (SHA256 total = SHA256.Create()) {
            using (FileStream output = new FileStream(temp, FileMode.Create,
                                                      FileAccess.Write,
                                                      FileShare.None, 1 << 20)) {
                foreach (string digest in entry.Chunks) {
                    if (cancelled()) throw new Problem(
                        "Installation was cancelled. Run the installer again to carry on.");
                    Blob blob = release.Blobs[digest];
                    byte[] data = Chunk(release, blob, digest);
                    output.Write(data, 0, data.Length);
                    // A null output buffer just feeds the bytes to the hash.
                    total.TransformBlock(data, 0, data.Length, null, 0);
                    advanced(data.Length);
                }
                // Flushing to disk before the length check and rename means a renamed file is
                // fully written.
                output.Flush(true);
            }
            // Finishing with an empty block completes the hash so that total.Hash can be read.
            total.TransformFinalBlock(new byte[0], 0, 0);
            if (new FileInfo(temp).Length != entry.Size
                || Hex(total.Hash) != entry.Sha256) {
                throw new Problem("A downloaded file failed its checksum: " + entry.Path
                    + ". Run the installer again.");
            }
        }
        // File.Move will not overwrite, so a stale copy at the final name is removed first.
        if (File.Exists(path)) File.Delete(path);
        File.Move(temp, path);
    }

    /// <summary>
    /// Fetches one compressed chunk by byte range and inflates it into a buffer of exactly RawSize
    /// bytes. It demands that the stream ends right there and that the SHA-256 matches the blob
    /// key. Up to six attempts are made, but a Problem such as cancellation passes straight
    /// through.
    /// </summary>
    byte[] Chunk(Release release, Blob blob, string digest) {
        for (int attempt = 1; ; attempt++) {
            try {
                byte[] pack = Http.Range(release.PackUrls[blob.Pack],
                                         blob.Offset, blob.Size, cancelled);
                byte[] output = new byte[blob.RawSize];
                using (GZipStream gzip = new GZipStream(new MemoryStream(pack),
                                                        CompressionMode.Decompress)) {
                    int filled = 0, count;
                    while (filled < output.Length
                           && (count = gzip.Read(output, filled,
                                                 output.Length - filled)) > 0)
                        filled += count;
                    if (filled != output.Length || gzip.ReadByte() != -1)
                        throw new InvalidDataException("chunk size differs");
                }
                if (Hex(Sha(output)) != digest)
                    throw new InvalidDataException("chunk checksum differs");
                return output;
            } catch (Problem) {
                throw;
            } catch (Exception error) {
                // An error status comes with a response that holds its connection until closed.
                var web = error as WebException;
                if (web != null && web.Response != null) web.Response.Close();
                // After the sixth failure the error becomes a Problem, which Download rethrows
                // unchanged.
                if (attempt >= 6) throw new Problem("The download kept failing ("
                    + error.Message + "). Check the internet connection, then run "
                    + "the installer again; it carries on where it left off.");
                // Waits grow as the square of the attempt: 1, 4, 9, 16 and 25 seconds, 55 seconds
                // in all.
                Thread.Sleep(1000 * attempt * attempt);
            }
        }
    }

    /// <summary>
    /// Only sizes are checked here, since hashes were checked when each file was written. Anything
    /// else under the partial folder is deleted, including the ".verified" marker, leftover
    /// ".download" files and files a previous release had.
    /// </summary>
    void Finish(Release release) {
        progress(release.TotalBytes, release.TotalBytes, "Checking the installation...");
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry entry in release.Files) {
            string path = Target(partial, entry.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != entry.Size)
                throw new Problem("Installation check failed: " + entry.Path
                    + ". Run the installer again.");
            expected.Add(path);
        }
        foreach (string path in Directory.GetFiles(partial, "*", SearchOption.AllDirectories))
            if (!expected.Contains(path)) File.Delete(path);

        // Both manifests are written after the cleanup so they are not deleted, and without a byte
        // order mark.
        File.WriteAllText(Path.Combine(partial, Program.PublicManifest),
                          release.ManifestJson, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(partial, Program.LegacyManifest),
                          release.LegacyManifestJson, new UTF8Encoding(false));
        // Copy this installer into the bundle as its uninstaller.
        File.Copy(Application.ExecutablePath,
                  Path.Combine(partial, Program.UninstallerName), true);
        // Both files are known to exist: the first is a required path and the second was just
        // written.
        foreach (string hidden in new[] {"AnatomyExplorer.exe",
                                      Program.LegacyManifest}) {
            string path = Path.Combine(partial, hidden);
            File.SetAttributes(path, File.GetAttributes(path)
                | FileAttributes.Hidden);
        }

        // The old installation is renamed aside before the new one moves in, and renamed back if
        // the new one cannot move in. Deleting the backup is best-effort because files in it may
        // still be locked. A leftover ".old" folder is removed at the start of the next swap.
        if (Directory.Exists(destination)) {
            string backup = destination + ".old";
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            Directory.Move(destination, backup);
            // If the new folder cannot move in, the backup is moved back and the error is
            // rethrown.
            try { Directory.Move(partial, destination); }
            catch (Exception) { Directory.Move(backup, destination); throw; }
            try { Directory.Delete(backup, true); }
            catch (IOException) {} catch (UnauthorizedAccessException) {}
        } else {
            Directory.Move(partial, destination);
        }
    }

    /// <summary>
    /// Writes the uninstall entry under the current user's registry hive, then adds Start menu and
    /// desktop shortcuts.
    /// </summary>
    void Register(Release release) {
        string exe = Path.Combine(destination, "LayeredHuman.exe");
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Program.UninstallKey)) {
            key.SetValue("DisplayName", Program.AppName);
            key.SetValue("DisplayVersion", release.Version);
            key.SetValue("Publisher", "Sample Publisher");
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", destination);
            key.SetValue("URLInfoAbout", "https://vendor.example");
            // The local date in yyyyMMdd form.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("UninstallString",
                "\"" + Path.Combine(destination, Program.UninstallerName) + "\" --uninstall");
            // Setting these to 1 hides the Modify and Repair actions in the Windows app list.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size is given in kilobytes and clamped to the DWORD range: 3,000,000,000 bytes
            // becomes 2,929,687.
            key.SetValue("EstimatedSize",
                (int)Math.Min(int.MaxValue, release.TotalBytes / 1024), RegistryValueKind.DWord);
        }
        // The current user's Start menu Programs folder; the next shortcut goes on the desktop.
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                              "Layered Human.lnk"), exe);
        Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                              "Layered Human.lnk"), exe);
    }

    /// <summary>
    /// Uses the WScript.Shell COM object through late binding, so no interop assembly is needed.
    /// CreateShortcut returns a shortcut object whose properties are set by reflection, and Save
    /// writes the .lnk file. The ",0" suffix selects the executable's first icon.
    /// </summary>
    public static void Shortcut(string link, string target) {
        Type shell = Type.GetTypeFromProgID("WScript.Shell");
        object wshell = Activator.CreateInstance(shell);
        object item = shell.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod,
            null, wshell, new object[] {link});
        Type type = item.GetType();
        type.InvokeMember("TargetPath", BindingFlags.SetProperty, null, item,
            new object[] {target});
        type.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, item,
            new object[] {Path.GetDirectoryName(target)});
        type.InvokeMember("IconLocation", BindingFlags.SetProperty, null, item,
            new object[] {target + ",0"});
        type.InvokeMember("Description", BindingFlags.SetProperty, null, item,
            new object[] {Program.AppName});
        type.InvokeMember("Save", BindingFlags.InvokeMethod, null, item, null);
    }

    public static byte[] Sha(byte[] data) {
        using (SHA256 sha = SHA256.Create()) return sha.ComputeHash(data);
    }

    /// <summary>
    /// Two lowercase digits per byte, so a 32-byte SHA-256 becomes the 64 characters the Hash
    /// pattern expects.
    /// </summary>
    public static string Hex(byte[] bytes) {
        StringBuilder builder = new StringBuilder(bytes.Length * 2);
        foreach (byte value in bytes) builder.Append(value.ToString("x2"));
        return builder.ToString();
    }
}

/// <summary>
/// Redirects and automatic decompression are off, so each response must come directly from the
/// requested URL and byte counts match what was sent. Reads and the connection time out after 60
/// seconds.
/// </summary>
internal static class Http {
    static HttpWebRequest Request(string url) {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.UserAgent = "LayeredHuman-Installer/1.0";
        request.Timeout = 60000;
        request.ReadWriteTimeout = 60000;
        request.AutomaticDecompression = DecompressionMethods.None;
        request.AllowAutoRedirect = false;
        return request;
    }

    /// <summary>
    /// Reads 64 KB blocks into memory, checking for cancellation after each one. More than limit
    /// bytes fails, while exactly limit passes; the resulting InvalidDataException is retried by
    /// Get like a network error.
    /// </summary>
    static byte[] Read(HttpWebResponse response, long limit, Func<bool> cancelled) {
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream buffer = new MemoryStream()) {
            byte[] temp = new byte[1 << 16];
            int count;
            while ((count = stream.Read(temp, 0, temp.Length)) > 0) {
                if (cancelled()) throw new Problem(
                    "Installation was cancelled. Run the installer again to carry on.");
                buffer.Write(temp, 0, count);
                if (buffer.Length > limit) throw new InvalidDataException("response too large");
            }
            return buffer.ToArray();
        }
    }

    public static byte[] Get(string url, long limit, Func<bool> cancelled) {
        return Get(url, limit, cancelled, false);
    }

    /// <summary>
    /// Makes up to five attempts, with waits of 1, 4, 9 and 16 seconds. A status that arrives as a
    /// response but is not 200 is turned into a WebException and retried. When optional is true, a
    /// 404 returns null at once and exhausting the retries returns null instead of throwing.
    /// </summary>
    public static byte[] Get(string url, long limit, Func<bool> cancelled,
                             bool optional) {
        for (int attempt = 1; ; attempt++) {
            try {
                HttpWebRequest request = Request(url);
                request.Headers.Add("Cache-Control", "no-cache");
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new WebException("HTTP " + (int)response.StatusCode);
                    return Read(response, limit, cancelled);
                }
            } catch (Problem) {
                throw;
            } catch (WebException error) {
                HttpWebResponse response = error.Response as HttpWebResponse;
                if (optional && response != null
                    && response.StatusCode == HttpStatusCode.NotFound) {
                    response.Close();
                    return null;
                }
                // The error response holds its connection until it is closed.
                if (response != null) response.Close();
                if (attempt >= 5) {
                    if (optional) return null;
                    throw new Problem("Could not reach downloads.vendor.example ("
                        + error.Message + "). Check the internet connection, then try again.");
                }
                Thread.Sleep(1000 * attempt * attempt);
            } catch (Exception error) {
                if (attempt >= 5) {
                    if (optional) return null;
                    throw new Problem("Could not reach downloads.vendor.example ("
                        + error.Message + "). Check the internet connection, then try again.");
                }
                Thread.Sleep(1000 * attempt * attempt);
            }
        }
    }

    /// <summary>
    /// Makes a single attempt, because Chunk does the retrying. The range end is inclusive: offset
    /// 100 with size 50 asks for bytes 100 to 149. A 200 reply carrying the whole pack is rejected,
    /// and so is a reply shorter than size.
    /// </summary>
    public static byte[] Range(string url, long offset, int size, Func<bool> cancelled) {
        HttpWebRequest request = Request(url);
        request.AddRange(offset, offset + size - 1);
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (response.StatusCode != HttpStatusCode.PartialContent)
                throw new WebException("range not honoured (HTTP "
                    + (int)response.StatusCode + ")");
            byte[] data = Read(response, size, cancelled);
            if (data.Length != size) throw new InvalidDataException("short range");
            return data;
        }
    }
}
