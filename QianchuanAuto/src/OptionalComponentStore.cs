/*
 * Downloads, checks, unpacks and activates optional component packages listed in a catalog, then
 * hands out leases over the checked files. OptionalComponentStore.Prepare first prepares
 * dependencies recursively, then tries three sources in turn: files already inside the
 * installation, a directory named by a per-component current.json pointer, and a fresh download. A
 * fresh download is unpacked into a pending folder, checked against the manifest, optionally
 * self-tested, moved to a uniquely named directory, and only then recorded in the pointer.
 * OptionalComponentFeatures is the process-wide entry point: it runs one preparation at a time,
 * caches ready leases by id, and keeps preparations and a software-update hold from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace QianchuanAuto {
internal sealed class OptionalComponentStore {
    private readonly string install;
    /// <summary>
    /// Lives under the installation and holds one lock file and one archive directory per component
    /// id.
    /// </summary>
    private readonly string storage;
    private readonly Dictionary<string, OptionalComponent> catalog;
    /// <summary>
    /// By default this is the free bytes on the drive that holds the given path.
    /// </summary>
    private readonly Func<string, long> availableSpace;
    /// <summary>
    /// Optional check run on a candidate root before it is used; null skips it.
    /// </summary>
    private readonly Action<string, OptionalComponent, System.Threading.CancellationToken> selfTest;

    internal OptionalComponentStore(string installation, Dictionary<string, OptionalComponent> descriptors, Func<string, long> space = null,
        Action<string, OptionalComponent, System.Threading.CancellationToken> validateFeature = null) {
        install = Path.GetFullPath(installation);
        catalog = descriptors;
        storage = ElleLix.FileObjectTransfer.SafePath(install, ".components");
        availableSpace = space ?? delegate(string path) {
            return new DriveInfo(Path.GetPathRoot(path)).AvailableFreeSpace;
        };
        selfTest = validateFeature;
    }

    internal OptionalComponent Describe(string id) {
        OptionalComponent descriptor;
        if (!catalog.TryGetValue(id, out descriptor)) throw new InvalidDataException("未知组件。");
        return descriptor;
    }

    /// <summary>
    /// If the token is already cancelled when the task is queued, the task is cancelled without
    /// running Prepare.
    /// </summary>
    internal System.Threading.Tasks.Task<ComponentLease> PrepareAsync(string id, IProgress<ComponentProgress> progress, System.Threading.CancellationToken cancel) {
        return System.Threading.Tasks.Task.Run(delegate { return Prepare(id, progress, cancel); }, cancel);
    }

    private static void Report(IProgress<ComponentProgress> sink, OptionalComponent c, string phase, long bytes, string error = null) {
        // Example: 50 of 200 bytes gives 25; a ZipSize of 0 is divided as 1 and the result is
        // capped at 100.
        if (sink != null) sink.Report(new ComponentProgress {
            id = c.Id, name = c.Name, phase = phase, bytes = bytes, totalBytes = c.ZipSize,
            percent = (int)Math.Min(100, bytes * 100 / Math.Max(1, c.ZipSize)), error = error
        });
    }

    /// <summary>
    /// Returns a lease that owns the hash index only when every manifest file exists with the exact
    /// size and SHA-256, compared case-insensitively. A mismatch disposes the index and returns
    /// null. Exceptions, including stray files found by the dedicated tree check, dispose the index
    /// and are rethrown.
    /// </summary>
    private static ComponentLease Verify(string root, OptionalComponent c, bool dedicated = false) {
        var index = new ElleLix.VerifiedFileIndex();
        try {
            if (dedicated) CheckOwnedTree(root, c);
            foreach (var f in c.Files) {
                var path = ElleLix.FileObjectTransfer.SafePath(root, f.Path);
                if (!File.Exists(path) || new FileInfo(path).Length != f.Size || !string.Equals(
                    index.Hash(path), f.Sha256, StringComparison.OrdinalIgnoreCase)) { index.Dispose(); return null; }
            }
            return new ComponentLease(c.Id, root, index);
        } catch { index.Dispose(); throw; }
    }

    private ComponentLease Prepare(string id, IProgress<ComponentProgress> progress, System.Threading.CancellationToken cancel) {
        var c = Describe(id);
        var dependencies = new List<ComponentLease>();
        try {
            // Dependencies are prepared depth-first before this component. The finally block below
            // disposes each of these dependency leases on every path, success included.
            foreach (var dependency in c.Dependencies) dependencies.Add(Prepare(dependency, progress, cancel));
            cancel.ThrowIfCancellationRequested();
            // Not dedicated, because the installation root also holds files that are not part of
            // this component.
            var current = Verify(install, c);
            if (current != null) {
                CheckFeature(current, c, cancel);
                return Complete(current, c, dependencies, progress);
            }
            Directory.CreateDirectory(storage);
            var stateLock = ElleLix.FileObjectTransfer.SafePath(storage, c.Id + ".lock");
            // The exclusive lock file makes preparations of the same id, in any process, run one
            // at a time until this block exits.
            using (Acquire(stateLock, cancel)) {
                var archives = ElleLix.FileObjectTransfer.SafePath(storage, c.Id);
                Directory.CreateDirectory(archives);
                var pointer = ElleLix.FileObjectTransfer.SafePath(archives, "current.json");
                // Read only after taking the lock, so work finished by another holder is reused
                // instead of repeated.
                var existing = ReadCurrent(archives, pointer, c);
                if (existing != null) {
                    CheckFeature(existing, c, cancel);
                    return Complete(existing, c, dependencies, progress);
                }
                var archive = ElleLix.FileObjectTransfer.SafePath(archives, c.ZipSha256.ToLowerInvariant() + ".zip");
                // Bytes already on disk, from a finished archive or a partial .part file, lower
                // the download still needed.
                var verifiedArchive = File.Exists(archive) ? new FileInfo(archive).Length :
                    File.Exists(archive + ".part") ? new FileInfo(archive + ".part").Length : 0;
                // Example: ZipSize 100 MB with 40 MB already present and files totalling 250 MB
                // needs 60 + 250 MB plus 16 MiB headroom. The checked block throws
                // OverflowException instead of wrapping. The message rounds up to decimal
                // megabytes.
                var needed = checked(Math.Max(0, c.ZipSize - verifiedArchive) + c.Files.Sum(f => f.Size) + 16L * 1024 * 1024);
                if (availableSpace(archives) < needed) throw new IOException(
                    "磁盘空间不足：组件准备还需至少 " + Math.Ceiling(needed / 1000000.0).ToString(System.Globalization.CultureInfo.InvariantCulture) + " MB，已有组件和数据已保留。");
                Report(progress, c, "downloading", Math.Min(verifiedArchive, c.ZipSize));
                ElleLix.FileObjectTransfer.Download(c.DownloadUrl, archive, c.ZipSize, c.ZipSha256, cancel,
                    n => Report(progress, c, "downloading", n));
                Report(progress, c, "verifying", c.ZipSize);
                // The name depends only on the archive hash, so a pending folder left by an
                // interrupted run is reused, and Extract skips files that already match.
                var staging = ElleLix.FileObjectTransfer.SafePath(archives,
                    "pending-" + c.ZipSha256.ToLowerInvariant());
                Directory.CreateDirectory(staging);
                Extract(archive, staging, c, cancel);
                // The dedicated check rejects stray files. The self-test runs here, before the
                // folder is published, and the check lease is disposed before the move.
                using (var check = Verify(staging, c, true)) {
                    if (check == null) throw new InvalidDataException("组件文件校验失败，未启用。");
                    Report(progress, c, "checking", c.ZipSize);
                    if (selfTest != null) selfTest(staging, c, cancel);
                }
                cancel.ThrowIfCancellationRequested();
                // The random suffix gives each activation a fresh directory whose name fits the
                // hash-dash-32-hex pattern that ReadCurrent accepts.
                var directoryName = c.ZipSha256.ToLowerInvariant() + "-" + Guid.NewGuid().ToString("N");
                var destination = ElleLix.FileObjectTransfer.SafePath(archives, directoryName);
                Directory.Move(staging, destination);
                // The files are checked again after the move, and this lease is the one returned.
                var finalLease = Verify(destination, c, true);
                if (finalLease == null) throw new InvalidDataException("组件启用前校验失败。");
                try {
                    var previous = new Dictionary<string, object> { { "archiveSha256", c.ZipSha256.ToLowerInvariant() },
                        { "directory", directoryName } };
                    // The pointer is written only after the destination passes its check, so a
                    // failure earlier leaves the previous pointer in place.
                    Durable(pointer, ComponentCatalog.Json().Serialize(previous));
                }
                catch { finalLease.Dispose(); throw; }
                return Complete(finalLease, c, dependencies, progress);
            }
        } catch (Exception error) {
            // A failing dependency reports "failed" for itself and again for every component above
            // it as the exception rises through the recursion.
            Report(progress, c, "failed", 0, error.Message);
            throw;
        } finally {
            foreach (var dependency in dependencies) dependency.Dispose();
        }
    }

    private void CheckFeature(ComponentLease lease, OptionalComponent c, System.Threading.CancellationToken cancel) {
        // If the self-test throws, the reused lease is disposed so the caller gets nothing to
        // release.
        try { if (selfTest != null) selfTest(lease.Root, c, cancel); }
        catch { lease.Dispose(); throw; }
    }

    private static ComponentLease Complete(ComponentLease lease, OptionalComponent c,
        List<ComponentLease> dependencies, IProgress<ComponentProgress> progress) {
        // If Attach or reporting throws, the lease is disposed before rethrowing.
        try { lease.Attach(dependencies); Report(progress, c, "ready", c.ZipSize); return lease; }
        catch { lease.Dispose(); throw; }
    }

    /// <summary>
    /// Walks the tree with an explicit stack and rejects any linked directory and any file whose
    /// relative path is not in the manifest. Empty directories are allowed. Example: root C:\a\d
    /// and entry C:\a\d\Tools\x.exe give "Tools/x.exe".
    /// </summary>
    private static void CheckOwnedTree(string root, OptionalComponent c) {
        var owned = new HashSet<string>(c.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count != 0) {
            var directory = stack.Pop();
            // A missing directory is skipped, so a missing root passes this walk and fails later
            // on the file checks.
            if (!Directory.Exists(directory)) continue;
            if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("组件不允许链接目录。");
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory)) {
                var relative = entry.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
                ElleLix.FileObjectTransfer.SafePath(root, relative);
                if (Directory.Exists(entry)) stack.Push(entry);
                else if (!owned.Contains(relative)) throw new InvalidDataException("组件目录含未签名文件，未启用。");
            }
        }
    }

    /// <summary>
    /// Retries the exclusive open every 200 ms for up to 15 minutes while another holder keeps the
    /// file open. WaitOne returns true only when cancellation is signalled, which turns the wait
    /// into a cancellation exception. The lock file itself stays on disk.
    /// </summary>
    private static FileStream Acquire(string path, System.Threading.CancellationToken cancel) {
        var deadline = DateTime.UtcNow.AddMinutes(15);
        while (true) {
            cancel.ThrowIfCancellationRequested();
            try {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            } catch (IOException) {
                if (DateTime.UtcNow >= deadline) throw new IOException("其他窗口正在准备组件，请稍后重试。");
                if (cancel.WaitHandle.WaitOne(200)) cancel.ThrowIfCancellationRequested();
            }
        }
    }

    private static ComponentLease ReadCurrent(string directory, string pointer, OptionalComponent c) {
        if (!File.Exists(pointer)) return null;
        // A pointer over 4096 bytes is treated as corrupt and throws. A pointer with the wrong
        // hash or a malformed directory name returns null instead, which leads to a fresh
        // preparation.
        if (new FileInfo(pointer).Length > 4096) throw new InvalidDataException("组件本地记录无效。");
        var text = File.ReadAllText(pointer);
        var value = ComponentCatalog.Json().Deserialize<Dictionary<string, string>>(text);
        string archive, name;
        if (!value.TryGetValue("archiveSha256", out archive) || !value.TryGetValue("directory", out name) ||
            archive != c.ZipSha256.ToLowerInvariant() || !Regex.IsMatch(name ?? "", "^" +
            Regex.Escape(archive) + "-[0-9a-f]{32}$")) return null;
        return Verify(ElleLix.FileObjectTransfer.SafePath(directory, name), c, true);
    }

    private static void Extract(string archive, string root, OptionalComponent c, System.Threading.CancellationToken cancel) {
        var expected = c.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var zip = ZipFile.OpenRead(archive)) {
            if (zip.Entries.Count > 20000) throw new InvalidDataException("组件压缩包条目过多。");
            foreach (var entry in zip.Entries) {
                cancel.ThrowIfCancellationRequested();
                // The upper 16 bits hold the Unix mode, where file type 0xA000 marks a symlink.
                // Bit 0x400 is the Windows reparse-point attribute.
                if ((entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & 0x400) != 0)
                    throw new InvalidDataException("组件不允许链接文件。");
                // Directory entries only have their path checked. Folders are created when a file
                // needs them.
                if (entry.FullName.EndsWith("/")) {
                    ElleLix.FileObjectTransfer.SafePath(root, entry.FullName.TrimEnd('/'));
                    continue;
                }
                var name = entry.FullName.Replace('\\', '/');
                ComponentFile spec;
                // Duplicate names, names missing from the manifest, and declared sizes that differ
                // from it are all rejected before anything is written.
                if (!found.Add(name) || !expected.TryGetValue(name, out spec) || entry.Length != spec.Size)
                    throw new InvalidDataException("组件压缩内容与签名清单不符。");
                var destination = ElleLix.FileObjectTransfer.SafePath(root, spec.Path);
                // A file that already matches, for example from an interrupted run, is not written
                // again.
                if (!ElleLix.FileObjectTransfer.Matches(destination, spec.Size, spec.Sha256)) {
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    using (var input = entry.Open())
                    using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None)) {
                        var buffer = new byte[64 * 1024];
                        long copied = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0) {
                            cancel.ThrowIfCancellationRequested();
                            copied = checked(copied + read);
                            // Counting the bytes actually read limits the output to the manifest
                            // size, whatever the entry header claims.
                            if (copied > spec.Size) throw new InvalidDataException("组件展开超出签名大小。");
                            output.Write(buffer, 0, read);
                        }
                        if (copied != spec.Size) throw new InvalidDataException("组件文件不完整。");
                        output.Flush(true);
                    }
                }
            }
        }
        // Found names are all in the manifest, so equal counts mean every manifest file appeared
        // exactly once.
        if (found.Count != expected.Count) throw new InvalidDataException("组件压缩包缺少文件。");
    }

    /// <summary>
    /// Writes a uniquely named temporary file, flushes it to disk, then replaces or moves it over
    /// the target. The target is therefore either the old or the new content.
    /// </summary>
    private static void Durable(string file, string json) {
        var next = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new FileStream(next, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            var bytes = System.Text.Encoding.UTF8.GetBytes(json);
            output.Write(bytes, 0, bytes.Length);
            output.Flush(true);
        }
        if (File.Exists(file)) File.Replace(next, file, null);
        else File.Move(next, file);
    }
}

internal static class OptionalComponentFeatures {
    /// <summary>
    /// Lets only one preparation run at a time in this process.
    /// </summary>
    private static readonly System.Threading.SemaphoreSlim serial = new System.Threading.SemaphoreSlim(1, 1);
    private static readonly object gate = new object();
    private static readonly Dictionary<string, ComponentLease> ready = new Dictionary<string, ComponentLease>();
    /// <summary>
    /// Counts Prepare calls from the moment they are admitted until they exit, including time spent
    /// waiting on the semaphore.
    /// </summary>
    private static int pending;
    private static bool updateHeld;

    private sealed class UpdateHold : IDisposable {
        private int released;
        public void Dispose() {
            // Exchange makes repeated Dispose calls clear the flag only once.
            if (System.Threading.Interlocked.Exchange(ref released, 1) == 0) lock (gate) updateHeld = false;
        }
    }
    /// <summary>
    /// Returns null when a hold already exists or any preparation is pending. Callers must treat
    /// null as a refusal.
    /// </summary>
    internal static IDisposable HoldForSoftwareUpdate() {
        lock (gate) {
            if (updateHeld || pending != 0) return null;
            updateHeld = true;
            return new UpdateHold();
        }
    }
    internal static bool Busy {
        get { return System.Threading.Volatile.Read(ref pending) > 0; }
    }
    internal static bool Enabled {
        // Depends only on whether the catalog file sits beside the application.
        get { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "component-catalog.json")); }
    }
    internal static string RootFor(string id, string fallback = null) {
        lock (gate) {
            ComponentLease lease;
            // Falls back to the given path, or to the application directory, when no lease is
            // cached for the id.
            return ready.TryGetValue(id, out lease) ? lease.RootFor(id) : fallback ?? AppDomain.CurrentDomain.BaseDirectory;
        }
    }

    internal static async System.Threading.Tasks.Task Prepare(string id, IProgress<ComponentProgress> progress,
        System.Threading.CancellationToken cancel) {
        if (!Enabled) return;
        // Checking the hold and incrementing pending under the same lock that
        // HoldForSoftwareUpdate uses means a hold and a preparation never start together.
        lock (gate) {
            if (updateHeld) throw new InvalidOperationException("软件正在准备安装更新，请重开软件后再下载组件。");
            System.Threading.Interlocked.Increment(ref pending);
        }
        try {
            await serial.WaitAsync(cancel).ConfigureAwait(false);
            try {
                cancel.ThrowIfCancellationRequested();
                // An id that is already cached returns at once. The finally blocks still release
                // the semaphore and decrement pending.
                lock (gate) if (ready.ContainsKey(id)) return;
                var root = AppDomain.CurrentDomain.BaseDirectory;
                // The catalog is read fresh on each call and checked together with the running
                // assembly's version.
                var catalog = ComponentCatalog.ReadTrusted(Path.Combine(root, "component-catalog.json"),
                    System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
                var store = new OptionalComponentStore(root, catalog, null, SelfTest);
                var lease = await store.PrepareAsync(id, progress, cancel).ConfigureAwait(false);
                // Setting lease to null after Add hands ownership to the cache. Cancellation after
                // preparation disposes the lease, and it is not cached.
                try { cancel.ThrowIfCancellationRequested(); lock (gate) ready.Add(id, lease); lease = null; }
                finally { if (lease != null) lease.Dispose(); }
            } finally { serial.Release(); }
        } finally { System.Threading.Interlocked.Decrement(ref pending); }
    }

    /// <summary>
    /// Only the two ids handled here pass. Any other component fails its self-test and is never
    /// enabled.
    /// </summary>
    private static void SelfTest(string root, OptionalComponent component, System.Threading.CancellationToken cancel) {
        cancel.ThrowIfCancellationRequested();
        if (component.Id == "face-avatars") {
            foreach (var file in component.Files) if (file.Path.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) {
                cancel.ThrowIfCancellationRequested();
                using (var image = new System.Drawing.Bitmap(Path.Combine(root, file.Path))) {
                    // Each PNG must decode, and its width and height must both be between 1 and
                    // 8192.
                    if (image.Width < 1 || image.Height < 1 || image.Width > 8192 || image.Height > 8192)
                        throw new InvalidDataException("头像图片尺寸无效，组件未启用。");
                }
            }
            return;
        }
        if (component.Id == "speech") {
            var tools = Path.Combine(root, "Tools", "Speech");
            using (var process = new Process { StartInfo = new ProcessStartInfo(
                Path.Combine(tools, "whisper-cli.exe"), "--help") { WorkingDirectory = tools,
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true } }) {
                // Empty handlers drain the redirected output so the child process cannot block on
                // full pipes.
                process.OutputDataReceived += delegate { };
                process.ErrorDataReceived += delegate { };
                process.Start(); process.BeginOutputReadLine(); process.BeginErrorReadLine();
                try {
                    var deadline = DateTime.UtcNow.AddSeconds(20);
                    // Polls every 100 ms with a 20-second deadline and checks cancellation on each
                    // pass. A non-zero exit code fails the component.
                    while (!process.WaitForExit(100)) {
                        cancel.ThrowIfCancellationRequested();
                        if (DateTime.UtcNow > deadline) throw new TimeoutException("语音组件自检超时，未启用，请重试。");
                    }
                    if (process.ExitCode != 0) throw new InvalidDataException("语音组件无法在当前电脑运行，未启用。");
                } finally { if (!process.HasExited) { process.Kill(); process.WaitForExit(3000); } }
            }
            return;
        }
        throw new InvalidDataException("该组件未列入本轮按需范围。");
    }
}
}
