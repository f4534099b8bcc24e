/*
 * Static helpers that extend a host form, passed in as `target`, with a generation-records panel,
 * local copies of generated original images, an in-app image viewer and job archive download and
 * extraction. The host's members are reached by name through Read, Call and Text, and per-host
 * state lives in ConditionalWeakTable instances keyed by the host object. Record rows are fetched
 * from the host's aiService and shaped into dictionaries for a web surface, and thumbnails are
 * filled in later as JPEG data URLs. Originals flow from ScheduleOriginal into SaveOriginalAsync,
 * which downloads, validates and indexes them on disk and caches decoded bitmaps in an
 * OriginalStore. EnrichGenerateState and EnrichUploadState read that progress back into the state
 * dictionaries. The viewer and ResolveGeneratedImageAsync open an original, waiting for a download
 * when no local file exists yet.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO.Compression;
using System.Windows.Forms;

namespace QianchuanAuto {
    /// <summary>
    /// Every public entry point takes the host object and reaches its members only by name, so a
    /// renamed host member shows up at run time as a MissingMemberException from Read, and a
    /// renamed or overloaded method as an InvalidOperationException from the Single lookup in Call.
    /// </summary>
    public static class MaterialHistoryActions {
        /// <summary>
        /// Flags for reflective lookups that cover public and non-public, instance and static
        /// members, so private host fields, properties and methods can be read, set and called.
        /// </summary>
        private const System.Reflection.BindingFlags Members =
            System.Reflection.BindingFlags.Instance |
            System.Reflection.BindingFlags.Static |
            System.Reflection.BindingFlags.Public |
            System.Reflection.BindingFlags.NonPublic;
        /// <summary>
        /// Records-panel state for one host. Jobs is replaced as a whole on each successful
        /// refresh. Previews maps "jobId|previewUrl" to a JPEG data URL. Pending holds the keys
        /// whose thumbnail is being built, so one key is not rendered twice at once. PreviewGate
        /// lets at most two thumbnails render concurrently.
        /// </summary>
        private sealed class RecordsSession {
            internal bool Visible;
            internal bool Loading;
            internal string Error = "";
            internal List<object> Jobs = new List<object>();
            internal readonly Dictionary<string, string> Previews =
                new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly HashSet<string> Pending = new HashSet<string>(StringComparer.Ordinal);
            internal readonly SemaphoreSlim PreviewGate = new SemaphoreSlim(2, 2);
        }
        /// <summary>
        /// Outcome holder for PrepareOriginals: Pending is cleared when a run ends, RetryAfter is
        /// pushed 30 seconds ahead after success or 60 after failure, and Error keeps the last
        /// failure message.
        /// </summary>
        private sealed class Preparation {
            public bool Pending;
            public DateTime RetryAfter;
            public string JobId = "";
            public string Error = "";
        }
        /// <summary>
        /// One record per "jobId|url" in an OriginalStore. Saved together with Length and WriteTime
        /// tells whether the file on disk is still the one that was saved. Pending is the running
        /// or last save task. DownloadedBytes and TotalBytes are written from the download callback
        /// and read elsewhere through Interlocked. Phase moves from waiting to downloading,
        /// sometimes through validating, and ends at ready or failed. RetryAfter holds back
        /// non-forced restarts after a failure.
        /// </summary>
        private sealed class OriginalEntry {
            internal string JobId;
            internal string Url;
            internal string Path;
            internal int Slot;
            internal long Length;
            internal DateTime WriteTime;
            internal DateTime RetryAfter;
            internal volatile bool Saved;
            internal long DownloadedBytes;
            internal long TotalBytes;
            internal Task<string> Pending;
            internal string Preview = "";
            internal string Error = "";
            internal volatile string Phase = "waiting";
        }

        /// <summary>
        /// A cached decoded bitmap, with the file's write time and length at decode time for
        /// staleness checks, its estimated memory size (width × height × 4 bytes) and an access
        /// stamp used to evict the least recently used item.
        /// </summary>
        private sealed class DecodedOriginal {
            internal Bitmap Image;
            internal DateTime WriteTime;
            internal long Length;
            internal long Bytes;
            internal long Access;
        }

        /// <summary>
        /// Per-host store for originals. Sync guards Entries and the decoded cache, IndexSync
        /// serialises rewrites of job index files, WorkGate allows four saves at a time and
        /// decodeGate two viewer decodes. Cancel is signalled by Dispose and stops every wait and
        /// download that was given its token. RefreshQueued is a 0/1 flag so only one UI refresh is
        /// posted at a time.
        /// </summary>
        private sealed class OriginalStore : IDisposable {
            internal readonly object Sync = new object();
            internal readonly object IndexSync = new object();
            internal readonly SemaphoreSlim WorkGate = new SemaphoreSlim(4, 4);
            private readonly SemaphoreSlim decodeGate = new SemaphoreSlim(2, 2);
            internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();
            internal readonly Dictionary<string, OriginalEntry> Entries =
                new Dictionary<string, OriginalEntry>(StringComparer.Ordinal);
            /// <summary>
            /// Decoded bitmaps are keyed by file path ignoring case, so two spellings of one path
            /// that differ only in letter case share a cache slot, while Entries compares its keys
            /// ordinally.
            /// </summary>
            private readonly Dictionary<string, DecodedOriginal> decoded =
                new Dictionary<string, DecodedOriginal>(StringComparer.OrdinalIgnoreCase);
            private long bytes;
            private long access;
            private bool disposed;
            internal int RefreshQueued;

            /// <summary>
            /// Returns a fresh copy of the cached bitmap only while the file still exists with the
            /// same last write time and length it had when cached; otherwise it returns null, so a
            /// file replaced on disk is decoded again. The access stamp is bumped so this item
            /// becomes the last candidate for eviction. The caller owns the copy and must dispose
            /// it; the cached bitmap stays owned by the store.
            /// </summary>
            internal Bitmap CloneReady(string path) {
                var file = new FileInfo(path);
                lock (Sync) {
                    DecodedOriginal item;
                    if (disposed || !file.Exists || !decoded.TryGetValue(path, out item) ||
                        item.WriteTime != file.LastWriteTimeUtc || item.Length != file.Length) {
                        return null;
                    }
                    item.Access = ++access;
                    return new Bitmap(item.Image);
                }
            }

            /// <summary>
            /// Takes ownership of `bitmap`: it is either stored or disposed here, so callers must
            /// not touch it afterwards. An older item for the same path is released first, so its
            /// bytes are not counted twice.
            /// </summary>
            internal void Remember(string path, Bitmap bitmap) {
                var file = new FileInfo(path);
                lock (Sync) {
                    if (disposed) {
                        bitmap.Dispose();
                        return;
                    }
                    DecodedOriginal old;
                    if (decoded.TryGetValue(path, out old)) {
                        bytes -= old.Bytes;
                        old.Image.Dispose();
                        decoded.Remove(path);
                    }
                    // Size limit is 134217728 bytes (128 MiB): 8192 × 4096 × 4 is exactly the
                    // limit and is kept, while 8192 × 4097 × 4 is over it, so that bitmap is
                    // disposed and never cached.
                    long estimated = (long)bitmap.Width * bitmap.Height * 4L;
                    if (estimated > 134217728L) {
                        bitmap.Dispose();
                        return;
                    }
                    decoded[path] = new DecodedOriginal {
                        Image = bitmap,
                        WriteTime = file.LastWriteTimeUtc,
                        Length = file.Length,
                        Bytes = estimated,
                        Access = ++access
                    };
                    bytes += estimated;
                    // Evicts the lowest access stamps until the cache holds at most 128 MiB and 8
                    // items. The new item has the highest stamp and is never over the byte limit
                    // alone, so the loop ends before removing it. For example, a ninth item evicts
                    // the single oldest one.
                    while (bytes > 134217728L || decoded.Count > 8) {
                        var oldest = decoded.OrderBy(p => p.Value.Access).First();
                        bytes -= oldest.Value.Bytes;
                        oldest.Value.Image.Dispose();
                        decoded.Remove(oldest.Key);
                    }
                }
            }

            /// <summary>
            /// Checks the cache without waiting, then checks it again after entering decodeGate,
            /// because another caller may have decoded the same path while this one waited. The
            /// wait and the decode task both use Cancel's token, so after Dispose this throws
            /// OperationCanceledException instead of decoding.
            /// </summary>
            internal async Task<Bitmap> ReadAsync(string path) {
                var cached = CloneReady(path);
                if (cached != null) {
                    return cached;
                }
                await decodeGate.WaitAsync(Cancel.Token);
                try {
                    cached = CloneReady(path);
                    // The copy for the caller is made before Remember, which may dispose
                    // decodedBitmap when it is oversized or the store is disposed, so the returned
                    // image does not depend on whether caching succeeded.
                    return cached ?? await Task.Run(delegate {
                        var decodedBitmap = DecodeOriginal(path);
                        var result = new Bitmap(decodedBitmap);
                        Remember(path, decodedBitmap);
                        return result;
                    }, Cancel.Token);
                } finally {
                    decodeGate.Release();
                }
            }

            /// <summary>
            /// Cancels first so pending waits and downloads stop, then marks the store disposed
            /// under Sync so later Remember calls dispose their bitmap instead of storing it.
            /// Entries are left in place, but no new bitmaps are cached.
            /// </summary>
            public void Dispose() {
                Cancel.Cancel();
                lock (Sync) {
                    disposed = true;
                    foreach (var item in decoded.Values) item.Image.Dispose();
                    decoded.Clear();
                    bytes = 0;
                }
            }
        }
        /// <summary>
        /// Side tables keyed by the host object. A ConditionalWeakTable drops its value once the
        /// key is collected, so this state does not keep a closed host alive. Operations holds the
        /// busy keys used by Begin and End.
        /// </summary>
        private static readonly ConditionalWeakTable<object, HashSet<string>> Operations =
            new ConditionalWeakTable<object, HashSet<string>>();
        private static readonly ConditionalWeakTable<object, Preparation> Preparations =
            new ConditionalWeakTable<object, Preparation>();
        private static readonly ConditionalWeakTable<object, SemaphoreSlim> DownloadLocks =
            new ConditionalWeakTable<object, SemaphoreSlim>();
        private static readonly ConditionalWeakTable<object, LocalImageViewer> ImageViewers =
            new ConditionalWeakTable<object, LocalImageViewer>();
        private static readonly ConditionalWeakTable<object, OriginalStore> OriginalStores =
            new ConditionalWeakTable<object, OriginalStore>();
        private static readonly ConditionalWeakTable<object, RecordsSession> RecordSessions =
            new ConditionalWeakTable<object, RecordsSession>();

        /// <summary>
        /// GetOrCreateValue creates an empty session on first use, so an unseen host reads as
        /// hidden.
        /// </summary>
        public static bool RecordsVisible(object target) {
            return RecordSessions.GetOrCreateValue(target).Visible;
        }
        /// <summary>
        /// Marks the panel visible and asks the surface to redraw without fetching;
        /// ShowRecordsAsync also refreshes.
        /// </summary>
        public static void OpenRecords(object target) {
            RecordSessions.GetOrCreateValue(target).Visible = true;
            PushRecords(target);
        }
        public static void CloseRecords(object target) {
            RecordSessions.GetOrCreateValue(target).Visible = false;
            PushRecords(target);
        }
        /// <summary>
        /// Asks the host's web surface to pull fresh state. It does nothing for a disposed control
        /// host or a null surface, while a host without a materialGenerateWebSurface member makes
        /// Read throw.
        /// </summary>
        private static void PushRecords(object target) {
            var form = target as Control;
            if (form != null && form.IsDisposed) return;
            object surface = Read(target, "materialGenerateWebSurface");
            if (surface != null) Call(surface, "RefreshWebState");
        }
        /// <summary>
        /// The command is trimmed and compared ignoring case, and null counts as empty, so it
        /// returns false.
        /// </summary>
        public static bool IsRecordsCommand(string command) {
            string[] names = {
                "showRecords", "refreshRecords", "closeRecords",
                "viewRecord", "openRecordFolder", "recordThumbnails"
            };
            return names.Contains((command ?? "").Trim(), StringComparer.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Shows the panel at once with whatever rows the session already has, then refreshes them.
        /// </summary>
        public static async Task ShowRecordsAsync(object target) {
            var session = RecordSessions.GetOrCreateValue(target);
            session.Visible = true;
            PushRecords(target);
            await RefreshRecordsAsync(target).ConfigureAwait(true);
        }
        /// <summary>
        /// Loading works as a re-entry guard: a call made while a refresh is still awaited returns
        /// at once instead of starting a second fetch. On any failure Jobs keeps the last good list
        /// and Error carries a notice. The finally block always clears Loading and pushes state, so
        /// the panel does not stay in its loading state.
        /// </summary>
        public static async Task RefreshRecordsAsync(object target) {
            var session = RecordSessions.GetOrCreateValue(target);
            if (session.Loading) return;
            session.Loading = true;
            session.Error = "";
            PushRecords(target);
            try {
                string json = await (Task<string>)Call(Read(target, "aiService"),
                    "GetImageGenerationJobsJsonAsync", CancellationToken.None);
                // The host parses the JSON, and only jobs with a non-blank ProductId are kept.
                var jobs = ((IEnumerable)Call(target, "ParseGenerationJobList", json)).Cast<object>()
                    .Where(job => !string.IsNullOrWhiteSpace(Text(job, "ProductId"))).ToList();
                foreach (var job in jobs) {
                    // Each job is passed to the host to fill in shop context before the list is
                    // published.
                    Call(target, "EnrichLegacyGenerationJobShopContext", job);
                }
                session.Jobs = jobs;
                // Sends the count of active jobs and the total, for example (3, 10) when 3 of 10
                // jobs are still running.
                Call(target, "UpdateGenerationRecordsButton",
                    jobs.Count(job => (bool)Call(target, "IsGenerationJobActive", job)),
                    jobs.Count);
            } catch (Exception) {
                session.Error = "记录暂时无法刷新，已保留上次结果。";
            } finally {
                session.Loading = false;
                PushRecords(target);
            }
        }
        /// <summary>
        /// Builds plain dictionaries for the web surface. Rows are produced only while the panel is
        /// visible, so a hidden panel sends an empty list. The preview is looked up with the same
        /// "jobId|PreviewUrl" key QueueRecordPreview stores under, and is "" until that thumbnail
        /// exists. Count and progress values are passed on as read, without conversion.
        /// </summary>
        public static Dictionary<string, object> RecordsState(object target) {
            var session = RecordSessions.GetOrCreateValue(target);
            var rows = new List<Dictionary<string, object>>();
            if (session.Visible) {
                foreach (var job in session.Jobs) {
                    string id = Text(job, "JobId");
                    string key = id + "|" + Text(job, "PreviewUrl");
                    string preview;
                    session.Previews.TryGetValue(key, out preview);
                    rows.Add(new Dictionary<string, object> {
                        { "id", id },
                        { "productId", Text(job, "ProductId") },
                        { "name", Text(job, "ProductName") },
                        { "shop", Text(job, "ShopName") },
                        { "shopLabel", Call(target, "GenerationJobShopLabel", job) },
                        { "style", Text(job, "MaterialStyle") },
                        { "aspect", Text(job, "AspectRatio") },
                        { "quality", Text(job, "ImageQuality") },
                        { "createdAt", Text(job, "CreatedAt") },
                        { "status", Text(job, "Status") },
                        { "statusText", Call(target, "GenerationJobStatusText", job) },
                        { "completed", Read(job, "CompletedImageCount") },
                        { "requested", Read(job, "RequestedImageCount") },
                        { "progress", Read(job, "Progress") },
                        { "error", Text(job, "Error") },
                        { "preview", preview ?? "" }
                    });
                }
            }
            return new Dictionary<string, object> {
                { "visible", session.Visible }, { "loading", session.Loading },
                { "error", session.Error }, { "rows", rows }
            };
        }
        /// <summary>
        /// The command is lowercased, so matching ignores case. Show, close and refresh need no
        /// payload. Every other command, including unrecognised ones, must carry an "id" naming a
        /// job in the current list or it throws; with a valid id only viewRecord and
        /// openRecordFolder act.
        /// </summary>
        public static async Task HandleRecordsCommandAsync(
                object target, string command, Dictionary<string, object> payload) {
            string action = (command ?? "").Trim().ToLowerInvariant();
            switch (action) {
                case "showrecords":
                    await ShowRecordsAsync(target).ConfigureAwait(true);
                    return;
                case "closerecords":
                    CloseRecords(target);
                    return;
                case "refreshrecords":
                    await RefreshRecordsAsync(target).ConfigureAwait(true);
                    return;
            }
            var session = RecordSessions.GetOrCreateValue(target);
            if (action == "recordthumbnails") {
                // Only an object[] under "ids" is used; any other payload shape is treated as no
                // ids.
                object[] ids = payload != null && payload.ContainsKey("ids")
                    ? payload["ids"] as object[] : null;
                // At most 20 thumbnails are queued per request.
                foreach (string id in (ids ?? new object[0]).Select(Convert.ToString).Distinct().Take(20)) {
                    // A job is matched on exact JobId text; ids missing from the current list are
                    // skipped.
                    var job = session.Jobs.FirstOrDefault(item => Text(item, "JobId") == id);
                    if (job != null) QueueRecordPreview(target, session, job);
                }
                return;
            }
            string jobId = payload != null && payload.ContainsKey("id")
                ? Convert.ToString(payload["id"]) : "";
            var known = session.Jobs.FirstOrDefault(job => Text(job, "JobId") == jobId);
            if (known == null) throw new InvalidOperationException("这条记录已不存在，请刷新后重试。");
            // OpenFolder returns before its work finishes, so this command completes without
            // waiting for the download.
            if (action == "viewrecord") await ViewAsync(target, jobId, known).ConfigureAwait(true);
            else if (action == "openrecordfolder") OpenFolder(target, jobId);
        }
        /// <summary>
        /// Fire-and-forget thumbnail builder; the outer catch logs anything that escapes. It
        /// returns early when there is no preview URL, the key is cached, or the key is already
        /// pending (HashSet.Add returns false). The host renders a 160-pixel thumbnail on the
        /// thread pool, which is re-encoded as a JPEG data URL. A null image yields "" and that
        /// empty value is cached, so it is not requested again. Render failures are swallowed, and
        /// the key leaves Pending so a later request can retry.
        /// </summary>
        private static async void QueueRecordPreview(
                object target, RecordsSession session, object job) {
            try {
                string url = Text(job, "PreviewUrl");
                string key = Text(job, "JobId") + "|" + url;
                if (url.Length == 0 || session.Previews.ContainsKey(key) ||
                        !session.Pending.Add(key)) return;
                await session.PreviewGate.WaitAsync().ConfigureAwait(true);
                try {
                    string dataUrl = await Task.Run(delegate {
                        using (var source = Call(target, "CreateGeneratedThumbnail", url, 160) as Image)
                        using (var stream = new MemoryStream()) {
                            if (source == null) return "";
                            source.Save(stream, ImageFormat.Jpeg);
                            return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
                        }
                    }).ConfigureAwait(true);
                    // Once 200 previews are stored the whole map is cleared before adding, so it
                    // never grows past 200. Rows whose previews were dropped show "" until their
                    // thumbnails are requested again.
                    if (session.Previews.Count >= 200) session.Previews.Clear();
                    session.Previews[key] = dataUrl;
                    PushRecords(target);
                } catch (Exception) {
                } finally {
                    session.Pending.Remove(key);
                    session.PreviewGate.Release();
                }
            } catch (Exception error) {
                BrowserStability.Log("event-boundary", error);
            }
        }
        /// <summary>
        /// GetValue creates at most one store per host. For a Control host the store is disposed
        /// with the control, which cancels its downloads and frees its cached bitmaps.
        /// </summary>
        private static OriginalStore StoreFor(object target) {
            return OriginalStores.GetValue(target, owner => {
                var store = new OriginalStore();
                var control = owner as Control;
                if (control != null) control.Disposed += delegate { store.Dispose(); };
                return store;
            });
        }
        /// <summary>
        /// Rejects zero-size images and those over 67108864 pixels: 8192 × 8192 passes, 8193 × 8192
        /// throws. It returns a standalone copy, so the file handle Image.FromFile holds is
        /// released when `image` is disposed.
        /// </summary>
        private static Bitmap DecodeOriginal(string path) {
            using (var image = Image.FromFile(path)) {
                if (image.Width < 1 || image.Height < 1 ||
                        (long)image.Width * image.Height > 67108864L) {
                    throw new InvalidDataException("原图尺寸无效。");
                }
                return new Bitmap(image);
            }
        }

        private static string OriginalPreview(Bitmap image) {
            // Scales so the longer side is at most 520 pixels and never enlarges. For 2048 × 1024
            // the scale is 520 / 2048 ≈ 0.254, giving 520 × 260; each side is at least 1.
            double scale = Math.Min(1, 520d / Math.Max(image.Width, image.Height));
            using (var small = new Bitmap(Math.Max(1, (int)(image.Width * scale)),
                    Math.Max(1, (int)(image.Height * scale))))
            using (var graphics = Graphics.FromImage(small))
            using (var stream = new MemoryStream()) {
                // White fill under the drawing, so transparent areas become white in the JPEG,
                // which has no alpha channel.
                graphics.Clear(Color.White);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, new Rectangle(0, 0, small.Width, small.Height));
                small.Save(stream, ImageFormat.Jpeg);
                return "data:image/jpeg;base64," + Convert.ToBase64String(stream.ToArray());
            }
        }

        /// <summary>
        /// Works only when the displayed job id matches the qc_ pattern. On the UI thread it first
        /// creates the viewer's window handles, then schedules a save for each asset whose URL lies
        /// under /jobs/&lt;jobId&gt;/. The asset list is copied with ToArray before iterating.
        /// Every exception is logged and swallowed, because this runs during state enrichment.
        /// </summary>
        public static void QueueGeneratedOriginals(object target) {
            try {
                string jobId = Text(target, "displayedGenerationJobId");
                if (!Regex.IsMatch(jobId ?? "", @"^qc_[A-Za-z0-9_]+$")) return;
                var owner = target as Control;
                if (owner != null && !owner.IsDisposed && !owner.InvokeRequired) {
                    var viewer = ImageViewers.GetValue(target, _ => new LocalImageViewer());
                    viewer.PrepareHiddenWindow();
                }
                foreach (var asset in ((IEnumerable)Read(target, "generatedAssets")).Cast<object>().ToArray()) {
                    if (asset != null && IsJobImage(Text(asset, "Url"), jobId)) ScheduleOriginal(target, asset, false);
                }
            } catch (Exception ignored) {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored,
                    "MaterialHistoryActions.cs:299 MaterialHistoryActions.QueueGeneratedOriginals", null);
            }
        }

        /// <summary>
        /// Finds or creates the entry for "jobId|url" under store.Sync, so concurrent callers share
        /// one entry and see its Pending task. It returns early when the saved file is unchanged
        /// (writing LocalPath back to the asset), when a save is running, or during the retry delay
        /// unless retryNow is set. retryNow skips only that delay and never starts a second save
        /// over a running one. Otherwise progress is reset and a new save starts.
        /// </summary>
        private static OriginalEntry ScheduleOriginal(object target, object asset, bool retryNow) {
            var store = StoreFor(target);
            string jobId = Text(target, "displayedGenerationJobId");
            string url = Text(asset, "Url");
            string storeKey = jobId + "|" + url;
            lock (store.Sync) {
                OriginalEntry entry;
                if (!store.Entries.TryGetValue(storeKey, out entry)) {
                    string existing = Text(asset, "LocalPath");
                    // Uses the asset's own LocalPath when it already points at an existing local
                    // image; otherwise the path is derived from the URL, which throws for a URL
                    // outside the job.
                    string path = IsLocalImage(existing) ? Path.GetFullPath(existing)
                        : LocalJobImagePath(target, jobId, url);
                    entry = new OriginalEntry { JobId = jobId, Url = url,
                        Slot = Convert.ToInt32(Read(asset, "Slot")), Path = path };
                    store.Entries[storeKey] = entry;
                }
                var file = new FileInfo(entry.Path);
                // Saved alone is not enough: a file deleted or rewritten since saving changes its
                // length or write time and triggers a new save.
                if (entry.Saved && file.Exists && file.Length == entry.Length
                        && file.LastWriteTimeUtc == entry.WriteTime) {
                    asset.GetType().GetProperty("LocalPath", Members).SetValue(asset, entry.Path, null);
                    return entry;
                }
                if (entry.Pending != null && !entry.Pending.IsCompleted) {
                    return entry;
                }
                if (!retryNow && DateTime.UtcNow < entry.RetryAfter) {
                    return entry;
                }
                entry.Saved = false;
                entry.Error = "";
                entry.Phase = "waiting";
                Interlocked.Exchange(ref entry.DownloadedBytes, 0);
                Interlocked.Exchange(ref entry.TotalBytes, 0);
                object service = Read(target, "aiService");
                string dataRoot = Text(target, "DataRoot");
                // The task is stored inside the lock, so a caller that enters next sees it as
                // running and waits on the same save.
                entry.Pending = SaveOriginalAsync(target, asset, service, dataRoot, store, entry);
                return entry;
            }
        }

        /// <summary>
        /// Waits for a WorkGate slot (four at a time), then does the file work on the thread pool.
        /// It returns the saved path, or null on failure with Phase set to failed and a 60-second
        /// retry delay. `started` records whether the gate was entered, so the slot is released
        /// only when it was taken.
        /// </summary>
        private static async Task<string> SaveOriginalAsync(object target, object asset, object service,
                string dataRoot, OriginalStore store, OriginalEntry entry) {
            bool started = false;
            var watch = Stopwatch.StartNew();
            Action download = delegate {
                store.Cancel.Token.ThrowIfCancellationRequested();
                // An existing final file is decoded to confirm it is a usable image; it is not
                // downloaded again.
                Directory.CreateDirectory(Path.GetDirectoryName(entry.Path));
                Bitmap decodedImage = null;
                // A unique .part name keeps concurrent saves of the same path from writing one
                // file. The finally block deletes it after any failure, including a failed decode.
                string partial = entry.Path + "." + Guid.NewGuid().ToString("N") + ".part";
                try {
                    if (File.Exists(entry.Path)) {
                        decodedImage = DecodeOriginal(entry.Path);
                    } else {
                        var lastRefresh = Stopwatch.StartNew();
                        // Byte counts are recorded on every callback, but UI refreshes are limited
                        // to one per 400 ms.
                        Action<long, long> progress = delegate(long received, long total) {
                            Interlocked.Exchange(ref entry.DownloadedBytes, received);
                            Interlocked.Exchange(ref entry.TotalBytes, total);
                            if (lastRefresh.ElapsedMilliseconds < 400) return;
                            lastRefresh.Restart();
                            QueueOriginalRefresh(target, entry.JobId, store);
                        };
                        Call(service, "DownloadFileWithProgress",
                            entry.Url, partial, 120000, store.Cancel.Token, progress);
                        entry.Phase = "validating";
                        decodedImage = DecodeOriginal(partial);
                        store.Cancel.Token.ThrowIfCancellationRequested();
                        // If another writer created the final file during the download, that file
                        // is kept and decoded instead, and the downloaded part is discarded by the
                        // finally block.
                        if (File.Exists(entry.Path)) {
                            decodedImage.Dispose();
                            decodedImage = DecodeOriginal(entry.Path);
                        } else {
                            File.Move(partial, entry.Path);
                        }
                    }
                    // The preview is built before Remember, which takes ownership of the bitmap
                    // and may dispose it.
                    string preview = OriginalPreview(decodedImage);
                    var file = new FileInfo(entry.Path);
                    WriteOriginalIndex(dataRoot, store, entry, file);
                    store.Remember(entry.Path, decodedImage);
                    // Ownership has passed to the cache; clearing the local stops the finally
                    // block from disposing the cached bitmap.
                    decodedImage = null;
                    entry.Length = file.Length;
                    entry.WriteTime = file.LastWriteTimeUtc;
                    entry.Preview = preview;
                    // Saved is set after Length, WriteTime and Preview, so the freshness check in
                    // ScheduleOriginal compares against this file's values.
                    entry.Saved = true;
                    entry.Phase = "ready";
                } finally {
                    if (decodedImage != null) decodedImage.Dispose();
                    if (File.Exists(partial)) File.Delete(partial);
                }
            };
            try {
                await store.WorkGate.WaitAsync(store.Cancel.Token);
                started = true;
                entry.Phase = "downloading";
                await Task.Run(download, store.Cancel.Token);
                // LocalPath is set on the asset passed in and then, while the same job is still
                // displayed, on every asset in generatedAssets with the same URL, which may be
                // separate objects after the host reloads its list.
                asset.GetType().GetProperty("LocalPath", Members).SetValue(asset, entry.Path, null);
                if (!store.Cancel.IsCancellationRequested &&
                        Text(target, "displayedGenerationJobId") == entry.JobId) {
                    foreach (var item in ((IEnumerable)Read(target, "generatedAssets")).Cast<object>()) {
                        if (Text(item, "Url") == entry.Url) {
                            item.GetType().GetProperty("LocalPath", Members)
                                .SetValue(item, entry.Path, null);
                        }
                    }
                    try { Call(target, "UpdateQianchuanImageUploadButtonState"); }
                    catch (Exception ignored) {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored,
                            "MaterialHistoryActions.cs:393 MaterialHistoryActions.SaveOriginalAsync", null);
                    }
                }
                return entry.Path;
            } catch (Exception error) {
                entry.Saved = false;
                entry.Phase = "failed";
                // Cancellation and other errors get different notices, but both wait 60 seconds
                // before a non-forced retry.
                entry.Error = error is OperationCanceledException ? "保存已暂停，下次打开自动继续" : "保存失败，点击图片重试";
                entry.RetryAfter = DateTime.UtcNow.AddSeconds(60);
                return null;
            } finally {
                // Always releases a taken slot, queues a UI refresh and logs timing with the slot,
                // saved flag and byte count.
                if (started) store.WorkGate.Release();
                QueueOriginalRefresh(target, entry.JobId, store);
                try {
                    Call(target, "LogMaterialPerf", "OriginalPreparation", watch.ElapsedMilliseconds,
                        "slot=" + entry.Slot + ", saved=" + entry.Saved + ", bytes=" +
                            Interlocked.Read(ref entry.DownloadedBytes));
                } catch (Exception ignored) {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored,
                        "MaterialHistoryActions.cs:410 MaterialHistoryActions.SaveOriginalAsync", null);
                }
            }
        }

        /// <summary>
        /// Posts the host's button-state update to its UI thread, but only one post is outstanding
        /// at a time: further calls while one is queued are dropped. The flag is reset after the
        /// posted work runs, or when BeginInvoke throws because the handle is gone. Non-control
        /// hosts and controls without a handle are skipped. The update runs only if the same job is
        /// still displayed.
        /// </summary>
        private static void QueueOriginalRefresh(object target, string jobId, OriginalStore store) {
            Action refresh = delegate {
                var control = target as Control;
                if (control == null || control.IsDisposed || !control.IsHandleCreated) return;
                if (Interlocked.CompareExchange(ref store.RefreshQueued, 1, 0) != 0) return;
                try {
                    control.BeginInvoke((Action)(delegate {
                        try {
                            if (!control.IsDisposed && Text(target, "displayedGenerationJobId") == jobId) {
                                Call(target, "UpdateQianchuanImageUploadButtonState");
                            }
                        } catch (Exception error) { BrowserStability.Log("original-progress", error); }
                        finally { Interlocked.Exchange(ref store.RefreshQueued, 0); }
                    }));
                } catch (InvalidOperationException) {
                    Interlocked.Exchange(ref store.RefreshQueued, 0);
                }
            };
            refresh();
        }

        /// <summary>
        /// Keeps one JSON index per job in its folder, keyed by URL, with slot, local path, length
        /// and write time in round-trip "o" format. The read-modify-write runs under IndexSync so
        /// parallel saves in one store do not drop each other's entries. The JSON goes to a
        /// temporary file that then replaces or becomes the index, so the index file is not left
        /// half-written. MaxJsonLength is 4 MiB; a malformed existing index throws and fails the
        /// save.
        /// </summary>
        private static void WriteOriginalIndex(string dataRoot, OriginalStore store,
                OriginalEntry entry, FileInfo file) {
            string jobFolder = Path.Combine(dataRoot, "generated_materials", entry.JobId);
            Directory.CreateDirectory(jobFolder);
            string index = Path.Combine(jobFolder, "local-originals.v1.json");
            lock (store.IndexSync) {
                var serializer = new JavaScriptSerializer { MaxJsonLength = 4194304 };
                var values = File.Exists(index)
                    ? serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(index))
                    : new Dictionary<string, object>();
                values[entry.Url] = new Dictionary<string, object> {
                    { "slot", entry.Slot }, { "localPath", entry.Path },
                    { "length", file.Length }, { "lastWriteUtc", file.LastWriteTimeUtc.ToString("o") }
                };
                string temporary = index + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try {
                    File.WriteAllText(temporary, serializer.Serialize(values),
                        new UTF8Encoding(false));
                    if (File.Exists(index)) File.Replace(temporary, index, null);
                    else File.Move(temporary, index);
                } finally {
                    if (File.Exists(temporary)) File.Delete(temporary);
                }
            }
        }

        /// <summary>
        /// Adds the records state, schedules any missing originals, and then annotates each asset
        /// dictionary that has a store entry with localSaved, a status text (saved, saving or the
        /// entry's error) and, once saved, the local preview. Assets without an entry are left
        /// unchanged. If "generatedAssets" is not an enumerable of dictionaries, nothing is
        /// annotated.
        /// </summary>
        public static Dictionary<string, object> EnrichGenerateState(
                Dictionary<string, object> state, object target) {
            state["generationHistory"] = RecordsState(target);
            QueueGeneratedOriginals(target);
            OriginalStore store = StoreFor(target);
            string jobId = Text(target, "displayedGenerationJobId");
            object rawAssets;
            IEnumerable<Dictionary<string, object>> assets =
                state.TryGetValue("generatedAssets", out rawAssets)
                    ? rawAssets as IEnumerable<Dictionary<string, object>> : null;
            foreach (var asset in assets ?? Enumerable.Empty<Dictionary<string, object>>()) {
                string key = jobId + "|" + Convert.ToString(asset["url"]);
                OriginalEntry entry;
                lock (store.Sync) {
                    if (!store.Entries.TryGetValue(key, out entry)) continue;
                }
                asset["localSaved"] = entry.Saved;
                asset["localStatus"] = entry.Saved ? "本地已保存"
                    : String.IsNullOrEmpty(entry.Error) ? "正在保存原图" : entry.Error;
                if (entry.Saved && !String.IsNullOrEmpty(entry.Preview)) {
                    asset["preview"] = entry.Preview;
                }
            }
            return state;
        }

        /// <summary>
        /// Returns the local preview only for a saved entry of the displayed job; any other case or
        /// any exception yields "".
        /// </summary>
        public static string LocalGeneratedPreview(object target, string imageUrl) {
            try {
                var store = StoreFor(target);
                string key = Text(target, "displayedGenerationJobId") + "|" + imageUrl;
                lock (store.Sync) {
                    OriginalEntry entry;
                    return store.Entries.TryGetValue(key, out entry) && entry.Saved ? entry.Preview : "";
                }
            } catch {
                return "";
            }
        }

        /// <summary>
        /// Tries in order: a path that is already a local image (returned fully qualified), then
        /// any store entry for the same URL whose file exists, whatever its job, then a path
        /// derived from a qc_ job id in the URL. If none exists the input is returned unchanged,
        /// and it never throws.
        /// </summary>
        public static string ExistingOriginalPath(object target, string imageUrl) {
            try {
                if (IsLocalImage(imageUrl)) return Path.GetFullPath(imageUrl);
                var store = StoreFor(target);
                lock (store.Sync) {
                    OriginalEntry ready = store.Entries.Values.FirstOrDefault(item =>
                        item.Url == imageUrl && IsLocalImage(item.Path));
                    if (ready != null) return ready.Path;
                }
                Uri uri;
                if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out uri)) return imageUrl;
                // For a URL path such as /files/jobs/qc_ab12/png/1.png the job group is "qc_ab12".
                var match = Regex.Match(uri.AbsolutePath, @"/jobs/(?<job>qc_[A-Za-z0-9_]+)/");
                if (!match.Success) return imageUrl;
                string path = LocalJobImagePath(target, match.Groups["job"].Value, imageUrl);
                return IsLocalImage(path) ? path : imageUrl;
            } catch {
                return imageUrl;
            }
        }

        /// <summary>
        /// Looks for a field first and then a property, public or not, instance or static, and
        /// throws MissingMemberException when neither exists.
        /// </summary>
        private static object Read(object target, string name) {
            Type type = target.GetType();
            var field = type.GetField(name,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (field != null) return field.GetValue(target);
            PropertyInfo property = type.GetProperty(name,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (property != null) return property.GetValue(target, null);
            throw new MissingMemberException(type.FullName, name);
        }

        /// <summary>
        /// Picks the only method with this name and argument count; argument types are not
        /// compared, so two overloads with the same count make Single throw.
        /// TargetInvocationException is unwrapped so callers see the host method's own exception.
        /// </summary>
        private static object Call(object target, string name, params object[] arguments) {
            System.Reflection.MethodInfo method = target.GetType().GetMethods(Members)
                .Single(m => m.Name == name && m.GetParameters().Length == arguments.Length);
            try {
                return method.Invoke(target, arguments);
            } catch (System.Reflection.TargetInvocationException error) {
                throw error.InnerException ?? error;
            }
        }

        /// <summary>
        /// Convert.ToString turns a null value into "", so callers compare strings without null
        /// checks.
        /// </summary>
        private static string Text(object target, string name) {
            return Convert.ToString(Read(target, name));
        }

        /// <summary>
        /// The host's top-level control when the host is a control, used to parent the viewer and
        /// notices; null otherwise.
        /// </summary>
        static Control Owner(object target) {
            var control = target as Control;
            return control == null ? null : control.TopLevelControl ?? control;
        }

        /// <summary>
        /// Writes the header label when it exists and is alive, and always forwards the message to
        /// the host's SetStatus with 0 as second argument.
        /// </summary>
        static void Status(object target, string message) {
            var label = Read(target, "generationRecordsHeaderStatusLabel") as Label;
            if (label != null && !label.IsDisposed) label.Text = message;
            Call(target, "SetStatus", message, 0);
        }

        /// <summary>
        /// The message is the title, a full-width colon and the exception text, shown both in the
        /// status line and as a notice.
        /// </summary>
        private static void ShowFailure(object target, string title, Exception error) {
            string message = title + "：" + error.Message;
            Status(target, message);
            InlineWorkspaceFeedback.Notice(Owner(target), message, title,
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Per-host busy set: Begin returns false when the key is already held, so a repeated click
        /// is ignored, and every successful Begin must be paired with End in a finally block. Keys
        /// used here are "view", "folder:&lt;jobId&gt;" and "image:&lt;jobId&gt;:&lt;slot&gt;".
        /// </summary>
        static bool Begin(object target, string key) {
            var running = Operations.GetOrCreateValue(target);
            lock (running) return running.Add(key);
        }

        static void End(object target, string key) {
            var running = Operations.GetOrCreateValue(target);
            lock (running) running.Remove(key);
        }

        /// <summary>
        /// Wraps the shop filter combo in a FilterFrame placed in the combo's own table cell. A
        /// second call sees the frame as parent and returns, so the wrap happens once. It also
        /// returns when the combo is missing or not inside a TableLayoutPanel. The cell is read
        /// before the combo is removed from the layout, so the frame lands in the same position.
        /// </summary>
        public static void StyleFilter(object target) {
            var combo = Read(target, "generationRecordsShopFilterBox") as ComboBox;
            if (combo == null || combo.Parent is FilterFrame) return;
            var layout = combo.Parent as TableLayoutPanel;
            if (layout == null) return;
            TableLayoutPanelCellPosition position = layout.GetPositionFromControl(combo);
            var frame = new FilterFrame { Dock = DockStyle.Fill, Margin = new Padding(6),
                BackColor = Color.White };
            combo.AccessibleName = "按店铺筛选生成记录";
            combo.Font = new Font("Microsoft YaHei UI", 10.5f, FontStyle.Bold);
            combo.ForeColor = Color.FromArgb(28, 45, 74);
            combo.BackColor = Color.White;
            combo.FlatStyle = FlatStyle.Flat;
            combo.Dock = DockStyle.None;
            combo.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            combo.Margin = Padding.Empty;
            combo.DropDownWidth = Math.Max(combo.DropDownWidth, 280);
            layout.Controls.Remove(combo);
            frame.Controls.Add(combo);
            frame.Resize += delegate { frame.PlaceCombo(combo); };
            // Focus changes repaint the frame so its border colour follows focus.
            combo.Enter += delegate { frame.Invalidate(); };
            combo.Leave += delegate { frame.Invalidate(); };
            layout.Controls.Add(frame, position.Column, position.Row);
            frame.PlaceCombo(combo);
        }
        /// <summary>
        /// Runs one view at a time per host. The host restores the job, and the displayed job id is
        /// then compared with the requested one ignoring case; a restore that finishes without
        /// switching jobs is reported as a failure. Only after that check is the panel hidden and
        /// the surface shown.
        /// </summary>
        public static async Task ViewAsync(object target, string jobId, object knownJob) {
            if (String.IsNullOrWhiteSpace(jobId) || !Begin(target, "view")) return;
            try {
                Status(target, "正在加载生成结果，请稍候…");
                await ((Task)Call(target, "RestoreGenerationJobAsync", jobId, true, knownJob)).ConfigureAwait(true);
                if (!String.Equals(Text(target, "displayedGenerationJobId"), jobId,
                        StringComparison.OrdinalIgnoreCase)) {
                    throw new InvalidOperationException(
                        "未能恢复这条记录。请确认原店铺商品已同步；也可以点击“打开目录”下载并查看原图。");
                }
                Call(target, "HideGenerationRecordsPanel");
                var surface = Read(target, "materialGenerateWebSurface") as Control;
                if (surface != null && !surface.IsDisposed) {
                    surface.Visible = true;
                    Call(surface, "ActivateForUser");
                    Call(surface, "RefreshWebState");
                    surface.BringToFront();
                }
                Status(target, "已打开生成结果：" + jobId);
            } catch (Exception error) { ShowFailure(target, "查看结果失败", error); }
            finally { End(target, "view"); }
        }
        /// <summary>
        /// Fire-and-forget: invalid ids and an open already running for the same job return
        /// silently. The archive is downloaded and extracted if needed, and the folder is opened
        /// through the shell. The outer catch logs whatever the inner handling lets escape.
        /// </summary>
        public static async void OpenFolder(object target, string jobId) {
            try {
                if (!Regex.IsMatch(jobId ?? "", "^qc_[A-Za-z0-9_]+$") || !Begin(target, "folder:" + jobId)) return;
                try {
                    Status(target, "正在准备原图目录，首次打开将下载云端图片…");
                    string folder = await DownloadJobAsync(target, jobId, CancellationToken.None);
                    var info = new ProcessStartInfo { FileName = folder, UseShellExecute = true };
                    Process.Start(info);
                    Status(target, "已打开原图目录：" + folder);
                } catch (Exception error) { ShowFailure(target, "打开目录失败", error); }
                finally { End(target, "folder:" + jobId); }
            } catch (Exception error) { BrowserStability.Log("event-boundary", error); }
        }
        /// <summary>
        /// With a displayed job it opens that job's folder without waiting; otherwise it creates
        /// and opens the generated_materials root under DataRoot.
        /// </summary>
        public static void OpenOutput(object target) {
            string jobId = Text(target, "displayedGenerationJobId");
            if (!String.IsNullOrWhiteSpace(jobId)) { OpenFolder(target, jobId); return; }
            try {
                string folder = Path.Combine(Text(target, "DataRoot"), "generated_materials");
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
                Status(target, "已打开素材输出目录：" + folder);
            } catch (Exception error) { ShowFailure(target, "打开输出目录失败", error); }
        }
        public static bool IsOpenGeneratedCommand(string command) {
            return string.Equals((command ?? "").Trim(), "openGenerated", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Returns true only for a message from one fixed https origin whose JSON has type
        /// "command" and command openGenerated; the command then starts without being awaited. The
        /// substring test skips deserialising unrelated messages. Any parse error returns false, so
        /// the message stays available to other handlers.
        /// </summary>
        public static bool TryHandlePreviewMessage(object surface, object eventArgs) {
            Dictionary<string, object> envelope;
            try {
                Uri sourceUri;
                if (!Uri.TryCreate(Text(eventArgs, "Source"), UriKind.Absolute, out sourceUri)
                        || sourceUri.Scheme != "https"
                        || sourceUri.Host != "material-generate.dorberel.local") return false;
                string json = Text(eventArgs, "WebMessageAsJson");
                if (json.IndexOf("openGenerated", StringComparison.OrdinalIgnoreCase) < 0) return false;
                envelope = Call(Read(surface, "serializer"),
                    "DeserializeObject", json) as Dictionary<string, object>;
                object type;
                object command;
                if (envelope == null || !envelope.TryGetValue("type", out type) ||
                        !string.Equals(Convert.ToString(type), "command",
                            StringComparison.OrdinalIgnoreCase) ||
                        !envelope.TryGetValue("command", out command) ||
                        !IsOpenGeneratedCommand(Convert.ToString(command))) return false;
            } catch { return false; }
            object rawPayload;
            envelope.TryGetValue("payload", out rawPayload);
            // A missing or non-dictionary payload becomes an empty dictionary, which the command
            // handler rejects with its own message.
            RunPreviewCommandAsync(surface, rawPayload as Dictionary<string, object> ??
                new Dictionary<string, object>());
            return true;
        }
        /// <summary>
        /// Calls the surface's commandHandler delegate with "openGenerated". A failure becomes a
        /// toast on the surface, and timing is logged on the delegate's target object when it has
        /// one. The outer catch logs anything escaping this async void method.
        /// </summary>
        private static async void RunPreviewCommandAsync(object surface, Dictionary<string, object> payload) {
            try {
                var watch = Stopwatch.StartNew();
                Func<string, Dictionary<string, object>, Task> handler = null;
                string result = "ok";
                try {
                    handler = (Func<string, Dictionary<string, object>, Task>)Read(surface, "commandHandler");
                    await handler("openGenerated", payload).ConfigureAwait(true);
                } catch (Exception error) {
                    result = "error";
                    try { Call(surface, "SendToast", "图片打开失败：" + error.Message, true); }
                    catch (Exception ignored) {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored,
                            "MaterialHistoryActions.cs:715 MaterialHistoryActions.RunPreviewCommandAsync", null);
                    }
                } finally {
                    watch.Stop();
                    try { if (handler != null && handler.Target != null) Call(handler.Target, "LogMaterialPerf",
                            "OpenGenerated:complete", watch.ElapsedMilliseconds, "result=" + result); }
                    catch (Exception ignored) {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored,
                            "MaterialHistoryActions.cs:725 MaterialHistoryActions.RunPreviewCommandAsync", null);
                    }
                }
            } catch (Exception error) { BrowserStability.Log("event-boundary", error); }
        }
        /// <summary>
        /// The payload needs a slot of at least 1 and a non-blank url, otherwise it throws; a slot
        /// of "3" parses to 3, while "0" or "x" is rejected. A second open of the same job and slot
        /// while one runs is ignored. The viewer is reused per host and recreated when disposed. A
        /// quick preview is shown first, then the original is resolved (possibly waiting for a
        /// download) and loaded. Errors are shown in the viewer and rethrown.
        /// </summary>
        public static async Task OpenGeneratedCommandAsync(object target, Dictionary<string, object> payload) {
            int slot = 0;
            if (payload == null || !payload.ContainsKey("slot") ||
                    !Int32.TryParse(Convert.ToString(payload["slot"]), out slot) || slot < 1 ||
                    !payload.ContainsKey("url") || String.IsNullOrWhiteSpace(Convert.ToString(payload["url"]))) {
                throw new InvalidOperationException("请双击一张已经生成的图片。");
            }
            string busyKey = "image:" + Text(target, "displayedGenerationJobId") + ":" + slot;
            if (!Begin(target, busyKey)) return;
            var viewer = ImageViewers.GetValue(target, _ => new LocalImageViewer());
            if (viewer.IsDisposed) {
                ImageViewers.Remove(target);
                viewer = ImageViewers.GetValue(target, _ => new LocalImageViewer());
            }
            // The returned request number ties the later preview, load and error calls to this
            // open, so results of an earlier open are ignored.
            int request = viewer.BeginImage(Owner(target), slot, Convert.ToString(payload["url"]));
            try {
                Status(target, BrandRuntime.Text("正在创爆内查看图片…"));
                // A cached original from the same URL is kept on screen instead of being covered
                // by a preview.
                if (!viewer.HasOriginal) {
                    string candidate = LocalGeneratedPreview(target,
                        Convert.ToString(payload["url"]));
                    if (String.IsNullOrEmpty(candidate)) {
                        candidate = Convert.ToString(Call(target,
                            "GeneratedMaterialWebPreviewDataUrl",
                            Convert.ToString(payload["url"])));
                    }
                    viewer.ShowPreview(candidate, request);
                }
                string path = await ResolveGeneratedImageAsync(
                    target, slot, Convert.ToString(payload["url"])).ConfigureAwait(true);
                await viewer.LoadOriginalAsync(StoreFor(target), path, request).ConfigureAwait(true);
                Status(target, BrandRuntime.Text("已在创爆内打开本地原图：") + path);
            } catch (Exception error) {
                viewer.ShowError(error.Message, request);
                throw;
            } finally { End(target, busyKey); }
        }
        /// <summary>
        /// Finds the asset by slot and requires its URL to match exactly; a mismatch means the
        /// displayed job changed since the click, and it throws. The recorded LocalPath wins, then
        /// the derived job path if that file exists; otherwise a save is forced past its retry
        /// delay and awaited. A failed save returns null, which becomes an IOException carrying the
        /// entry's error.
        /// </summary>
        internal static async Task<string> ResolveGeneratedImageAsync(object target, int slot,
                string expectedUrl) {
            var asset = ((IEnumerable)Read(target, "generatedAssets")).Cast<object>()
                .FirstOrDefault(a => Convert.ToInt32(Read(a, "Slot")) == slot);
            if (asset == null || !String.Equals(Text(asset, "Url"), expectedUrl,
                    StringComparison.Ordinal)) {
                throw new InvalidOperationException("图片所属任务已切换，请重新双击当前图片。");
            }
            string recordedLocalPath = Text(asset, "LocalPath");
            if (IsLocalImage(recordedLocalPath)) return Path.GetFullPath(recordedLocalPath);
            string sourceJobId = Text(target, "displayedGenerationJobId");
            string originalPath = LocalJobImagePath(target, sourceJobId, expectedUrl);
            string path;
            if (IsLocalImage(originalPath)) path = originalPath;
            else {
                var entry = ScheduleOriginal(target, asset, true);
                path = await entry.Pending.ConfigureAwait(true);
                if (!IsLocalImage(path)) throw new IOException(entry.Error);
            }
            asset.GetType().GetProperty("LocalPath", Members).SetValue(asset, path, null);
            // The button state is refreshed only if the job that was resolved is still the one
            // displayed.
            if (String.Equals(Text(target, "displayedGenerationJobId"), sourceJobId, StringComparison.Ordinal)) {
                Call(target, "UpdateQianchuanImageUploadButtonState");
            }
            return path;
        }
        /// <summary>
        /// True for a non-blank rooted path that does not start with two backslashes, has an image
        /// extension and exists on disk.
        /// </summary>
        static bool IsLocalImage(string path) {
            return !String.IsNullOrWhiteSpace(path) && Path.IsPathRooted(path)
                && !path.StartsWith(@"\\", StringComparison.Ordinal) && IsImage(path) && File.Exists(path);
        }
        /// <summary>
        /// Maps the URL path after /jobs/&lt;jobId&gt;/ into the job folder under DataRoot. For
        /// /api/jobs/qc_ab12/png/slot%201.png the unescaped remainder is "png/slot 1.png", giving
        /// generated_materials\qc_ab12\png\slot 1.png. Results outside the folder (for example
        /// through ".."), remainders with a colon and non-image extensions throw. The file need not
        /// exist.
        /// </summary>
        static string LocalJobImagePath(object target, string jobId, string imageUrl) {
            if (!Regex.IsMatch(jobId ?? "", "^qc_[A-Za-z0-9_]+$") || !IsJobImage(imageUrl, jobId)) {
                throw new InvalidOperationException("当前图片没有有效的生成任务，请从生成记录重新打开。");
            }
            string root = Path.Combine(Text(target, "DataRoot"), "generated_materials", jobId);
            string basePath = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
            string relativePath = Uri.UnescapeDataString(new Uri(imageUrl).AbsolutePath);
            string marker = "/jobs/" + jobId + "/";
            string relative = relativePath.Substring(relativePath.IndexOf(marker, StringComparison.Ordinal) + marker.Length);
            string path = Path.GetFullPath(Path.Combine(basePath, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(basePath, StringComparison.OrdinalIgnoreCase)
                    || relative.Contains(":") || !IsImage(path)) {
                throw new InvalidOperationException("生成图片路径无效。");
            }
            return path;
        }

        /// <summary>
        /// Reusable viewer form. Each BeginImage bumps requestVersion and returns it, and later
        /// calls act only while their number is current and the form is visible. A user close hides
        /// the form and bumps the version, so loads still in flight discard their results.
        /// </summary>
        private sealed class LocalImageViewer : Form {
            private readonly Panel canvas;
            private readonly PictureBox picture;
            private readonly Label info;
            private readonly Button folderButton;
            private string currentUrl = "", currentPath = "";
            private DateTime currentWriteTime;
            private int requestVersion;
            private bool actualSize;
            internal bool HasOriginal { get; private set; }
            internal long LastDecodeMilliseconds { get; private set; }

            internal LocalImageViewer() {
                Text = BrandRuntime.Text("创爆 · 图片预览");
                Font = new Font("Microsoft YaHei UI", 10.5f);
                BackColor = Color.FromArgb(245, 248, 253);
                MinimumSize = new Size(640, 460);
                StartPosition = FormStartPosition.Manual; KeyPreview = true;
                var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50,
                    Padding = new Padding(10, 8, 10, 6), BackColor = Color.White, WrapContents = false };
                var fit = ViewerButton("适应窗口"); var actual = ViewerButton("原始大小");
                folderButton = ViewerButton("打开图片目录"); folderButton.Width = 136;
                folderButton.Enabled = false;
                fit.Click += delegate { actualSize = false; LayoutImage(); };
                actual.Click += delegate { actualSize = true; LayoutImage(); };
                folderButton.Click += delegate {
                    if (String.IsNullOrWhiteSpace(currentPath)) return;
                    try { Process.Start(new ProcessStartInfo { FileName = Path.GetDirectoryName(currentPath),
                        UseShellExecute = true }); }
                    catch (Exception error) { info.Text = "打开目录失败：" + error.Message; }
                };
                toolbar.Controls.AddRange(new Control[] { fit, actual, folderButton });
                info = new Label { Dock = DockStyle.Bottom, Height = 36, Padding = new Padding(12, 0, 12, 0),
                    TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(76, 95, 123),
                    BackColor = Color.White, AutoEllipsis = true };
                canvas = new Panel { Dock = DockStyle.Fill, AutoScroll = true,
                    Padding = new Padding(8) };
                picture = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = BackColor };
                canvas.Controls.Add(picture); Controls.Add(canvas); Controls.Add(info); Controls.Add(toolbar);
                KeyDown += delegate(object sender, KeyEventArgs e) {
                    if (e.KeyCode == Keys.Escape) { Close(); e.Handled = true; }
                };
            }
            private static Button ViewerButton(string text) {
                var button = new Button { Text = text, Width = 108, Height = 34,
                    FlatStyle = FlatStyle.Flat, BackColor = Color.White,
                    ForeColor = Color.FromArgb(23, 104, 242), Margin = new Padding(0, 0, 8, 0),
                    Cursor = Cursors.Hand };
                button.FlatAppearance.BorderColor = Color.FromArgb(185, 205, 237);
                return button;
            }
            /// <summary>
            /// Creates the native handles of the form, canvas and picture box without showing
            /// anything, and only once per instance.
            /// </summary>
            internal void PrepareHiddenWindow() {
                if (IsDisposed || IsHandleCreated) return;
                _ = Handle;
                _ = canvas.Handle;
                _ = picture.Handle;
            }
            /// <summary>
            /// A new URL clears the shown image and its state, while the same URL keeps an original
            /// already loaded. Only a hidden form is resized and centred: the size is at most 1100
            /// × 900 inside the monitor's working area less margins, so a 1366 × 728 area gives
            /// 1100 × 658, subject to MinimumSize.
            /// </summary>
            internal int BeginImage(Control owner, int slot, string url) {
                requestVersion++;
                if (currentUrl != url) {
                    currentUrl = url; currentPath = "";
                    HasOriginal = false; folderButton.Enabled = false;
                    actualSize = false; ReplaceImage(null);
                }
                Text = BrandRuntime.Text("创爆 · 第 ") + slot + " 张原图";
                info.Text = HasOriginal ? ("本地原图 · " + picture.Image.Width + " × " + picture.Image.Height)
                    : "正在读取本地原图…";
                if (!Visible) {
                    Rectangle area = owner == null ? Screen.PrimaryScreen.WorkingArea
                        : Screen.FromControl(owner).WorkingArea;
                    Size = new Size(Math.Min(1100, area.Width - 80), Math.Min(900, area.Height - 70));
                    Location = new Point(area.Left + (area.Width - Width) / 2,
                        area.Top + (area.Height - Height) / 2);
                    if (owner != null) Show(owner); else Show();
                }
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                BringToFront(); Activate();
                return requestVersion;
            }
            /// <summary>
            /// Ignored when the request is stale, an original is already shown, or the text is not
            /// a data:image URL with a comma. The base64 after the comma is decoded and copied into
            /// a Bitmap so the stream can be closed. Failures are logged and the image is left as
            /// it was.
            /// </summary>
            internal void ShowPreview(string dataUrl, int request) {
                if (!Current(request) || HasOriginal || String.IsNullOrWhiteSpace(dataUrl)) return;
                int comma = dataUrl.IndexOf(',');
                if (comma < 0 || !dataUrl.StartsWith("data:image/", StringComparison.Ordinal)) return;
                try {
                    byte[] bytes = Convert.FromBase64String(dataUrl.Substring(comma + 1));
                    using (var stream = new MemoryStream(bytes))
                    using (var source = Image.FromStream(stream)) {
                        ReplaceImage(new Bitmap(source));
                    }
                    info.Text = "预览图已显示，正在读取原图…";
                } catch (Exception ignored) {
                    QianchuanDiagnostics.IgnoredExceptionLog.Write(ignored,
                        "MaterialHistoryActions.cs:869 MaterialHistoryActions.LocalImageViewer.ShowPreview", null);
                }
            }
            /// <summary>
            /// Skips the load when the same path with the same write time is already shown. The
            /// bitmap from the store is this viewer's own copy: it is disposed if the request went
            /// stale during the decode, otherwise handed to ReplaceImage. The write time is read
            /// before decoding, so a file changed during the decode is loaded again next time.
            /// </summary>
            internal async Task LoadOriginalAsync(OriginalStore store, string path, int request) {
                if (!Current(request)) return;
                DateTime writeTime = File.GetLastWriteTimeUtc(path);
                if (HasOriginal && currentPath == path && currentWriteTime == writeTime) return;
                var watch = Stopwatch.StartNew();
                Bitmap image = await store.ReadAsync(path).ConfigureAwait(true);
                watch.Stop();
                if (!Current(request)) { image.Dispose(); return; }
                LastDecodeMilliseconds = watch.ElapsedMilliseconds;
                currentPath = path; currentWriteTime = writeTime; HasOriginal = true;
                folderButton.Enabled = true; ReplaceImage(image);
                info.Text = "本地原图 · " + image.Width + " × " + image.Height + " · " + Path.GetFileName(path) + " · 按 Esc 关闭";
                picture.Refresh();
            }
            internal void ShowError(string message, int request) {
                if (Current(request)) info.Text = "原图读取失败：" + message;
            }
            /// <summary>
            /// A request is current only while the form is undisposed, visible and no newer
            /// BeginImage or user close has happened.
            /// </summary>
            private bool Current(int request) {
                return !IsDisposed && request == requestVersion && Visible;
            }
            /// <summary>
            /// The old image is disposed only after the picture box has let go of it.
            /// </summary>
            private void ReplaceImage(Image image) {
                Image old = picture.Image; picture.Image = image;
                if (old != null) old.Dispose();
                LayoutImage();
            }
            /// <summary>
            /// Fit mode docks and zooms the picture to the canvas; actual size gives it the image's
            /// own size inside the scrolling canvas. Either way the scroll position returns to the
            /// top-left.
            /// </summary>
            private void LayoutImage() {
                picture.Dock = actualSize ? DockStyle.None : DockStyle.Fill;
                picture.SizeMode = actualSize ? PictureBoxSizeMode.Normal : PictureBoxSizeMode.Zoom;
                if (actualSize && picture.Image != null) picture.Size = picture.Image.Size;
                canvas.AutoScrollPosition = Point.Empty;
            }
            /// <summary>
            /// A user close is turned into a hide, so the instance and its handles are reused;
            /// other close reasons proceed normally.
            /// </summary>
            protected override void OnFormClosing(FormClosingEventArgs e) {
                if (e.CloseReason == CloseReason.UserClosing) {
                    e.Cancel = true; requestVersion++; Hide();
                }
                base.OnFormClosing(e);
            }
            /// <summary>
            /// Disposes the bitmap still shown, which the viewer created.
            /// </summary>
            protected override void Dispose(bool disposing) {
                if (disposing && picture != null) { Image old = picture.Image; picture.Image = null;
                    if (old != null) old.Dispose(); }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Panel that draws a rounded 1.5-pixel border around the filter combo, blue while the
        /// combo has focus. ResizeRedraw repaints the whole border on every resize.
        /// </summary>
        private sealed class FilterFrame : Panel {
            public FilterFrame() { DoubleBuffered = true; ResizeRedraw = true; }
            /// <summary>
            /// Insets the combo by half the font height (at least 8) on each side and centres it
            /// vertically, at least 3 from the top, with a width of at least 40. For a 200 × 40
            /// client area, font height 19 and a preferred combo height of 25, that gives x = 9, y
            /// = 7 and width 182.
            /// </summary>
            internal void PlaceCombo(ComboBox combo) {
                int horizontal = Math.Max(8, Font.Height / 2);
                combo.SetBounds(horizontal,
                    Math.Max(3, (ClientSize.Height - combo.PreferredHeight) / 2),
                    Math.Max(40, ClientSize.Width - horizontal * 2), combo.PreferredHeight);
            }
            protected override void OnPaint(PaintEventArgs e) {
                base.OnPaint(e);
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The bounds are inset by one pixel and shrunk so the 1.5-pixel pen stays inside
                // the panel.
                RectangleF bounds = new RectangleF(1, 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
                // The corner radius is 8 unless the panel is too small, then half its smaller
                // side; the four arcs run clockwise from the top-left corner.
                float radius = Math.Min(8, Math.Min(bounds.Width, bounds.Height) / 2);
                float diameter = radius * 2;
                using (var path = new GraphicsPath())
                using (var pen = new Pen(ContainsFocus ? Color.FromArgb(31, 101, 240)
                        : Color.FromArgb(163, 189, 231), 1.5f)) {
                    path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
                    path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
                    path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
                    path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
                    path.CloseFigure(); e.Graphics.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// True for an absolute http or https URL whose path contains "/jobs/&lt;jobId&gt;/" with
        /// exact case. An empty jobId matches only a path containing "/jobs//".
        /// </summary>
        static bool IsJobImage(string imageUrl, string jobId) {
            Uri uri;
            return Uri.TryCreate(imageUrl, UriKind.Absolute, out uri) &&
                (uri.Scheme == "http" || uri.Scheme == "https") &&
                uri.AbsolutePath.IndexOf("/jobs/" + jobId + "/", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Downloads the job archive, then, if the same job is still displayed, sets LocalPath on
        /// every job asset whose derived path lies inside the job folder and exists, and refreshes
        /// the upload views. Success delays the next run by 30 seconds and failure by 60 with the
        /// error recorded. Pending is always cleared, and the outer catch logs anything escaping.
        /// </summary>
        private static async void PrepareOriginals(object target, string jobId, Preparation preparation) {
            try {
                try {
                    await DownloadJobAsync(target, jobId, CancellationToken.None);
                    if (!String.Equals(Text(target, "displayedGenerationJobId"), jobId, StringComparison.Ordinal)) return;
                    var assets = ((IEnumerable)Read(target, "generatedAssets")).Cast<object>().ToList();
                    string prefix = Path.GetFullPath(Path.Combine(Text(target, "DataRoot"),
                        "generated_materials", jobId)) + Path.DirectorySeparatorChar;
                    foreach (object asset in assets) {
                        string url = Text(asset, "Url");
                        if (!IsJobImage(url, jobId)) continue;
                        string relative = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
                        string marker = "/jobs/" + jobId + "/";
                        string suffix = relative.Substring(relative.IndexOf(marker,
                            StringComparison.Ordinal) + marker.Length);
                        string path = Path.GetFullPath(Path.Combine(prefix,
                            suffix.Replace('/', Path.DirectorySeparatorChar)));
                        if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && File.Exists(path)) {
                            asset.GetType().GetProperty("LocalPath", Members).SetValue(asset, path, null);
                        }
                    }
                    Call(target, "UpdateQianchuanImageUploadButtonState");
                    Call(target, "RefreshQianchuanImageUploadWorkspace");
                    Status(target, "原图已保存到本机，可以查看和上传。");
                    preparation.RetryAfter = DateTime.UtcNow.AddSeconds(30);
                } catch (Exception error) {
                    preparation.Error = error.Message;
                    preparation.RetryAfter = DateTime.UtcNow.AddSeconds(60);
                } finally {
                    preparation.Pending = false;
                }
            } catch (Exception error) { BrowserStability.Log("event-boundary", error); }
        }

        /// <summary>
        /// Acts only while the upload tab is selected and a qc_ job is displayed; otherwise the
        /// state is returned unchanged. It looks at visible assets selected in state["queue"] and
        /// schedules saves for those missing a local file. When none are missing the state is
        /// returned unchanged; otherwise starting is blocked and per-item status and overall
        /// progress are filled in.
        /// </summary>
        public static Dictionary<string, object> EnrichUploadState(
                Dictionary<string, object> state, object target) {
            var tabs = Read(target, "materialTabs") as TabControl;
            var uploadPage = Read(target, "materialUploadTabPage") as TabPage;
            if (tabs == null || tabs.SelectedTab != uploadPage) return state;
            string jobId = Text(target, "displayedGenerationJobId");
            if (!Regex.IsMatch(jobId ?? "", "^qc_[A-Za-z0-9_]+$")) return state;
            QueueGeneratedOriginals(target);
            var visible = ((IEnumerable)Call(target, "VisibleQianchuanUploadAssets")).Cast<object>().ToList();
            var selectedIds = new HashSet<string>(((state["queue"] as IEnumerable<Dictionary<string, object>>) ?? Enumerable.Empty<Dictionary<string, object>>()).Where(item => item.ContainsKey("selected") && Convert.ToBoolean(item["selected"])).Select(item => Convert.ToString(item["id"])), StringComparer.Ordinal);
            visible = visible.Where(a => selectedIds.Contains(Convert.ToString(Call(target, "QianchuanUploadWorkspaceItemId", a)))).ToList();
            var missing = visible.Where(a => !File.Exists(Text(a, "LocalPath")) && IsJobImage(Text(a, "Url"), jobId)).ToList();
            if (missing.Count == 0) return state;
            var entries = missing.Select(a => ScheduleOriginal(target, a, false)).ToList();
            bool running = entries.Any(e => e.Pending != null && !e.Pending.IsCompleted);
            // Checked again after scheduling, because ScheduleOriginal writes LocalPath back for
            // originals that are already saved.
            if (missing.All(a => File.Exists(Text(a, "LocalPath")))) return state;
            int saved = visible.Count(a => File.Exists(Text(a, "LocalPath")));
            string error = running ? "原图准备 " + saved + "/" + visible.Count + "，正在下载并校验，完成后可上传…" : "原图保存失败，请点击对应图片重试。";
            foreach (Dictionary<string, object> item in state["queue"] as IEnumerable<Dictionary<string, object>> ?? Enumerable.Empty<Dictionary<string, object>>()) {
                object match = missing.FirstOrDefault(a => Convert.ToString(Call(target, "QianchuanUploadWorkspaceItemId", a)) == Convert.ToString(item["id"]));
                if (match != null) {
                    if (String.IsNullOrWhiteSpace(Convert.ToString(item["preview"]))) {
                        item["preview"] = Call(target, "GeneratedMaterialWebPreviewDataUrl", Text(match, "Url"));
                    }
                    var entry = entries[missing.IndexOf(match)];
                    long received = Interlocked.Read(ref entry.DownloadedBytes), total = Interlocked.Read(ref entry.TotalBytes);
                    // Per-item status follows the entry's phase. The download percentage is capped
                    // at 99, so 100 appears only as saved; 50 of 200 bytes shows 25%.
                    item["status"] = entry.Saved ? "待上传"
                        : (entry.Phase == "waiting" ? "等待下载"
                           : entry.Phase == "validating" ? "校验原图中"
                           : entry.Phase == "failed" ? "下载失败"
                           : total > 0 ? "下载原图 " + Math.Min(99, 100 * received / total) + "%"
                           : "下载原图中");
                }
            }
            state["canStart"] = false;
            state["preparingOriginals"] = true;
            state["stage"] = running ? "正在准备原图 " + saved + "/" + visible.Count : "原图准备失败";
            // Each saved image counts as 1, and each missing entry with a known size adds its
            // downloaded fraction capped at 0.95, over the visible count. With 4 visible, 1 saved
            // and two halfway, the total is 1 + 0.5 + 0.5 = 2, giving 50%; the result is capped at
            // 99.
            double completedWork = saved;
            foreach (var entry in entries) {
                long total = Interlocked.Read(ref entry.TotalBytes);
                if (total > 0) completedWork += Math.Min(.95,
                    (double)Interlocked.Read(ref entry.DownloadedBytes) / total);
            }
            state["progress"] = Math.Min(99, (int)(100 * completedWork / Math.Max(1, visible.Count)));
            state["progressMeta"] = "原图已就绪 " + saved + "/" + visible.Count + " 张";
            state["log"] = error;
            // The validation message is replaced only when it is empty or already the
            // missing-original notice, so other validation errors stay visible.
            string current = Convert.ToString(state["validationMessage"]);
            if (String.IsNullOrWhiteSpace(current) || current.Contains("原图缺失")) state["validationMessage"] = error;
            return state;
        }
        /// <summary>
        /// One download per host at a time; later callers wait on the semaphore and then reuse a
        /// finished folder through the marker check.
        /// </summary>
        internal static async Task<string> DownloadJobAsync(object target, string jobId, CancellationToken cancellationToken) {
            var gate = DownloadLocks.GetValue(target, _ => new SemaphoreSlim(1, 1));
            await gate.WaitAsync(cancellationToken);
            try { return await DownloadJobCoreAsync(target, jobId, cancellationToken); }
            finally { gate.Release(); }
        }
        /// <summary>
        /// Requires a download URL and at least one completed image. A marker file records
        /// "jobId|completed|UpdatedAt", so more completed images or a new update time downloads
        /// again. The zip goes to a uniquely named temporary file that is always deleted, and the
        /// marker is written only after extraction succeeds. The png subfolder is returned when
        /// present, otherwise the job folder.
        /// </summary>
        private static async Task<string> DownloadJobCoreAsync(object target, string jobId, CancellationToken cancellationToken) {
            if (!Regex.IsMatch(jobId ?? "", "^qc_[A-Za-z0-9_]+$")) throw new ArgumentException("任务编号无效。");
            object service = Read(target, "aiService");
            var jobTask = (Task)Call(service, "GetImageGenerationJobAsync", jobId, cancellationToken);
            await jobTask;
            // The result is read through reflection because the task's result type is not known
            // here.
            object job = jobTask.GetType().GetProperty("Result").GetValue(jobTask, null);
            string url = Text(job, "DownloadUrl");
            if (String.IsNullOrWhiteSpace(url)) throw new InvalidOperationException("该任务还没有可下载的原图包，请待生成完成后重试。");
            int completed = Convert.ToInt32(Read(job, "CompletedImageCount"));
            if (completed <= 0) throw new InvalidOperationException("该任务没有已生成的图片。");
            string outputRoot = Path.Combine(Text(target, "DataRoot"), "generated_materials");
            string folder = Path.Combine(outputRoot, jobId);
            string marker = Path.Combine(folder, ".download-complete");
            string archiveId = jobId + "|" + completed + "|" + Text(job, "UpdatedAt");
            // Reuse also needs at least `completed` images on disk, so deleted images trigger a
            // fresh download even when the marker matches.
            if (File.Exists(marker) && File.ReadAllText(marker) == archiveId && CountImages(folder) >= completed) {
                return Directory.Exists(Path.Combine(folder, "png")) ? Path.Combine(folder, "png") : folder;
            }
            Directory.CreateDirectory(outputRoot);
            string temporary = Path.Combine(outputRoot, ".download-" + jobId + "-" + Guid.NewGuid().ToString("N") + ".zip");
            try {
                string downloadUrl = url;
                CancellationToken downloadCancellation = cancellationToken;
                await Task.Run(() => { Call(service, "DownloadFile", downloadUrl, temporary, 300000, downloadCancellation); }, downloadCancellation);
                await Task.Run(() => ExtractImages(temporary, folder, completed), downloadCancellation);
                File.WriteAllText(marker, archiveId);
                return Directory.Exists(Path.Combine(folder, "png")) ? Path.Combine(folder, "png") : folder;
            } finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        /// <summary>
        /// Counts image files by extension in the folder and all subfolders; a missing folder
        /// counts as 0.
        /// </summary>
        static int CountImages(string folder) {
            if (!Directory.Exists(folder)) return 0;
            return Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Count(IsImage);
        }
        /// <summary>
        /// Decides by extension alone, ignoring case.
        /// </summary>
        static bool IsImage(string file) {
            string extension = Path.GetExtension(file).ToLowerInvariant();
            return extension == ".png" || extension == ".jpg" || extension == ".jpeg" || extension == ".webp";
        }
        /// <summary>
        /// Entries with an empty Name are directories and are skipped. Every path is checked before
        /// anything is written, then the image count is checked. Only images, .json and .txt files
        /// are extracted, each through a .part file that is size-checked and, except for WebP,
        /// decoded before being moved into place. A failure stops the loop, and files already moved
        /// stay.
        /// </summary>
        internal static void ExtractImages(string archivePath, string folder, int expectedImages) {
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            using (var archive = ZipFile.OpenRead(archivePath)) {
                // Validate the whole package before creating a single output file.
                var entries = archive.Entries.Where(e => !String.IsNullOrEmpty(e.Name)).ToList();
                foreach (var entry in entries) {
                    string target = Path.GetFullPath(Path.Combine(basePath,
                        entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // A name such as "../x.png" resolves outside the base folder and a name with a
                    // colon could point elsewhere; either rejects the whole package.
                    if (entry.FullName.IndexOf(':') >= 0 || !target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("素材包包含无效路径。");
                }
                // Image entries are counted by name: with 4 completed images and only 3 image
                // entries the package is rejected.
                if (entries.Count(e => IsImage(e.FullName)) < expectedImages)
                    throw new InvalidDataException("素材包图片数量不完整，请重试下载。");
                foreach (ZipArchiveEntry entry in entries) {
                    string extension = Path.GetExtension(entry.FullName).ToLowerInvariant();
                    if (!(IsImage(entry.FullName) || extension == ".json" || extension == ".txt")) continue;
                    string destination = Path.GetFullPath(Path.Combine(basePath,
                        entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    // Preserve an existing local asset, but never accept a truncated same-name file.
                    if (File.Exists(destination)) {
                        // An existing file with the same length as the entry's uncompressed size
                        // is left as it is and not rewritten.
                        if (new FileInfo(destination).Length != entry.Length)
                            throw new InvalidDataException("本地同名文件大小不一致，请保留该文件并换一个输出目录后重试。");
                        continue;
                    }
                    string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
                    try {
                        entry.ExtractToFile(temporary, false);
                        if (new FileInfo(temporary).Length != entry.Length)
                            throw new InvalidDataException("图片下载不完整。");
                        // WebP files are moved without a decode check; other images must decode to
                        // a non-empty size.
                        if (IsImage(destination) && extension != ".webp") using (var image = Image.FromFile(temporary)) {
                            if (image.Width < 1 || image.Height < 1) throw new InvalidDataException("图片数据无效。");
                        }
                        File.Move(temporary, destination);
                    } finally { if (File.Exists(temporary)) File.Delete(temporary); }
                }
            }
        }
    }
}
