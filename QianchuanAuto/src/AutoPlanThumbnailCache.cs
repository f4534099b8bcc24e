/*
 * Turns remote image URLs into opaque local handles and serves each handle as a small 84 by 84 PNG
 * thumbnail. Register checks the candidate URLs, hashes the chosen one into a 64-character token
 * and stores the mapping. GetAsync resolves a handle from the cache, or from a download already
 * running for it, or starts LoadAsync. LoadAsync downloads the image, follows redirects itself and
 * passes the body to Normalize, which re-encodes it. Reset and Dispose cancel the shared lifetime
 * token and clear all state under one lock, and a per-generation stamp drops results that finish
 * after a reset.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable CS0067
#pragma warning disable CS0169
#pragma warning disable CS0414

namespace QianchuanAuto
{
    internal sealed class AutoPlanThumbnailCache : IDisposable
    {
        /// <summary>
        /// Every handle is this prefix plus a token, and GetAsync refuses any other URL.
        /// </summary>
        internal const string Origin = "https://auto-plan-thumbs.dorberel.local/";
        /// <summary>
        /// Both the download and Normalize's input are capped at 2,097,152 bytes.
        /// </summary>
        internal const int MaximumBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Guards the dictionaries, the queue, lifetime, generation and disposed.
        /// </summary>
        private readonly object sync = new object();
        private readonly HttpClient client;
        /// <summary>
        /// Maps a token to its source URI; Register stops adding new tokens once it holds 20000.
        /// </summary>
        private readonly Dictionary<string, Uri> sources = new Dictionary<string, Uri>();
        /// <summary>
        /// Finished thumbnails, evicted oldest-first through order once 128 are held.
        /// </summary>
        private readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();
        /// <summary>
        /// Loads in flight, so concurrent requests for one token share a single task.
        /// </summary>
        private readonly Dictionary<string, Task<byte[]>> active = new Dictionary<string, Task<byte[]>>();
        private readonly Queue<string> order = new Queue<string>();
        /// <summary>
        /// Lets at most three downloads run at once.
        /// </summary>
        private readonly SemaphoreSlim slots = new SemaphoreSlim(3, 3);
        private CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Goes into every token hash and is stamped on each load, so handles and results from
        /// before a Reset no longer match.
        /// </summary>
        private string generation = Guid.NewGuid().ToString("N");
        private bool disposed;

        /// <summary>
        /// The handler turns off automatic redirects so that LoadAsync can check each hop with
        /// Allowed; cookies, default credentials and the proxy are also off.
        /// </summary>
        internal AutoPlanThumbnailCache()
            : this(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, UseProxy = false })
        {
        }

        internal AutoPlanThumbnailCache(HttpMessageHandler handler)
        {
            client = new HttpClient(handler);
            // This limit applies to each request, while LoadAsync's 12-second limit covers the
            // whole load, including the wait for a slot.
            client.Timeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Accepts only absolute https URLs on port 443 with no user info or fragment, at most 4096
        /// characters long, whose host is a listed domain or a subdomain of one.
        /// </summary>
        internal static bool Allowed(Uri uri)
        {
            if (uri == null || !uri.IsAbsoluteUri || uri.AbsoluteUri.Length > 4096 ||
                uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443 || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0) return false;
            var hosts = new[] { "douyinpic.com", "byteimg.com", "byteimg.cn", "pstatp.com", "ecombdimg.com" };
            // Matching uses the ASCII host form, and the leading dot means a host that merely ends
            // with a listed name, with no dot before it, is rejected.
            return hosts.Any(s => uri.IdnHost.Equals(s, StringComparison.OrdinalIgnoreCase) ||
                                  uri.IdnHost.EndsWith("." + s, StringComparison.OrdinalIgnoreCase));
        }

        internal void Reset()
        {
            CancellationTokenSource old;
            lock (sync) { if (disposed) return; old = lifetime; lifetime = new CancellationTokenSource(); generation = Guid.NewGuid().ToString("N"); sources.Clear(); cache.Clear(); order.Clear(); active.Clear(); }
            // Cancelling after the lock is released means callbacks registered on the old token
            // run without sync held.
            old.Cancel(); old.Dispose();
        }

        /// <summary>
        /// Returns "" when none of the first eight URLs parses and passes Allowed, when scope or
        /// identity is blank, when the cache is disposed, or when the registry is full.
        /// </summary>
        internal string Register(string scope, string identity, IEnumerable<string> urls)
        {
            Uri selected = null;
            foreach (var raw in (urls ?? Enumerable.Empty<string>()).Take(8))
            {
                Uri uri; if (Uri.TryCreate(raw, UriKind.Absolute, out uri) && Allowed(uri)) { selected = uri; break; }
            }
            if (selected == null || string.IsNullOrWhiteSpace(scope) || string.IsNullOrWhiteSpace(identity)) return "";
            lock (sync)
            {
                if (disposed) return "";
                string token;
                // The lowercase hex SHA-256 of generation, scope, identity and URI joined by
                // newlines is always 64 characters, so the same inputs in one generation give the
                // same handle and overwrite rather than add.
                using (var sha = SHA256.Create()) token = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(generation + "\n" + scope + "\n" + identity + "\n" + selected.AbsoluteUri))).Replace("-", "").ToLowerInvariant();
                // A full registry still accepts tokens it already holds.
                if (sources.Count >= 20000 && !sources.ContainsKey(token)) return "";
                sources[token] = selected;
                return Origin + token;
            }
        }

        internal Task<byte[]> GetAsync(string requestUrl)
        {
            // Unknown or foreign URLs complete with null instead of throwing.
            if (requestUrl == null || !requestUrl.StartsWith(Origin, StringComparison.Ordinal)) return Task.FromResult((byte[])null);
            string token = requestUrl.Substring(Origin.Length);
            lock (sync)
            {
                Uri uri;
                byte[] bytes;
                // A token that is not 64 characters long cannot be a handle from Register.
                if (disposed || token.Length != 64 || !sources.TryGetValue(token, out uri)) return Task.FromResult((byte[])null);
                if (cache.TryGetValue(token, out bytes)) return Task.FromResult(bytes);
                Task<byte[]> task;
                if (active.TryGetValue(token, out task)) return task;
                // Caps the number of distinct loads; any beyond 24 get null at once rather than
                // waiting.
                if (active.Count >= 24) return Task.FromResult((byte[])null);
                // The generation and token are captured under the lock, so a later Reset makes
                // this load's result stale.
                var created = LoadAsync(token, uri, generation, lifetime.Token);
                active[token] = created;
                // Remove only this task; it must not remove a newer task for the same handle.
                created.ContinueWith(t => { lock (sync) { Task<byte[]> current; if (active.TryGetValue(token, out current) && ReferenceEquals(current, t)) active.Remove(token); } }, TaskScheduler.Default);
                return created;
            }
        }

        /// <summary>
        /// Every failure, timeout or cancellation ends as null through the catch, and the finally
        /// returns the slot only if it was taken.
        /// </summary>
        private async Task<byte[]> LoadAsync(string token, Uri uri, string version, CancellationToken cancelled)
        {
            bool held = false;
            try
            {
                using (var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelled))
                {
                    // A 12-second limit covers the slot wait, the redirects, the download and the
                    // decoding.
                    cts.CancelAfter(TimeSpan.FromSeconds(12));
                    var ct = cts.Token;
                    // A false result means no slot was taken within 3 seconds, so held stays false
                    // and nothing is released.
                    held = await slots.WaitAsync(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
                    if (!held) return null;
                    byte[] raw = null;
                    // Makes at most four requests; if the fourth response is also a redirect, raw
                    // stays null.
                    for (int i = 0; i < 4; i++)
                    {
                        // Checks every hop again, including the URLs reached by redirects.
                        if (!Allowed(uri)) return null;
                        using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
                        using (var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                        {
                            int code = (int)response.StatusCode;
                            if (code >= 300 && code <= 399 && response.Headers.Location != null)
                            {
                                // A relative Location header is resolved against the current URI
                                // before it is checked.
                                Uri redirected; if (Uri.TryCreate(uri, response.Headers.Location, out redirected) && Allowed(redirected)) { uri = redirected; continue; }
                                return null;
                            }
                            var length = response.Content.Headers.ContentLength;
                            // Rejects early on a declared oversize body; the read loop still
                            // counts bytes, because the length may be missing.
                            if (!response.IsSuccessStatusCode || (length.HasValue && length.Value > MaximumBytes)) return null;
                            var type = response.Content.Headers.ContentType == null ? "" : response.Content.Headers.ContentType.MediaType;
                            // Only these four declared types are decoded; the type chooses the
                            // signature check in Normalize.
                            if (type != "image/jpeg" && type != "image/png" && type != "image/gif" && type != "image/webp") return null;
                            using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var stream = new MemoryStream())
                            {
                                var buffer = new byte[8192];
                                int read;
                                while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
                                {
                                    // For example, 2,095,000 bytes held plus an 8,192-byte chunk
                                    // exceeds 2,097,152, so the body is rejected before it is
                                    // written.
                                    if (stream.Length + read > MaximumBytes) return null;
                                    stream.Write(buffer, 0, read);
                                }
                                byte[] body = stream.ToArray();
                                // Decoding runs on the thread pool and stays tied to the same
                                // token.
                                var bounded = await Task.Run(() => Normalize(body, type, ct), ct).ConfigureAwait(false);
                                raw = bounded;
                            }
                            break;
                        }
                    }
                    if (raw == null) return null;
                    lock (sync)
                    {
                        // Discard completions from a reset generation or waits cancelled by Dispose/reset.
                        if (disposed || version != generation || ct.IsCancellationRequested) return null;
                        while (cache.Count >= 128) cache.Remove(order.Dequeue());
                        cache[token] = raw; order.Enqueue(token);
                    }
                    // The bytes are returned even when evicted from the cache later.
                    return raw;
                }
            }
            catch { return null; }
            finally { if (held) slots.Release(); }
        }

        // Every successful fetch is decoded and re-encoded to a fixed local PNG.
        internal static byte[] Normalize(byte[] bytes, string type, CancellationToken ct)
        {
            // Every caller gets null for missing, tiny or oversize input.
            if (bytes == null || bytes.Length < 12 || bytes.Length > MaximumBytes) return null;
            if (type == "image/webp") return NormalizeWebp(bytes, ct);
            // The leading bytes must match the declared type's signature, or the body is rejected
            // before GDI+ sees it.
            if (type == "image/png" && (bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71)) return null;
            if (type == "image/jpeg" && (bytes[0] != 0xFF || bytes[1] != 0xD8)) return null;
            if (type == "image/gif" && Encoding.ASCII.GetString(bytes, 0, 3) != "GIF") return null;
            // Image data is validated on load, and embedded colour management is not used.
            using (var input = new MemoryStream(bytes))
            using (var image = Image.FromStream(input, false, true))
            {
                // The area cap is tighter than the sides: 4096 by 4096 is 16,777,216 pixels, so
                // that image fails.
                if (image.Width < 1 || image.Height < 1 || image.Width > 4096 || image.Height > 4096 || (long)image.Width * image.Height > 16000000L) return null;
                using (var output = new Bitmap(84, 84))
                using (var graphics = Graphics.FromImage(output))
                using (var png = new MemoryStream())
                {
                    ct.ThrowIfCancellationRequested(); graphics.Clear(Color.White);
                    // For a 400 by 200 image, scale is 0.21, giving w 84 and h 42 drawn at (0,
                    // 21), with white above and below.
                    double scale = Math.Min(84d / image.Width, 84d / image.Height);
                    int w = Math.Max(1, (int)(image.Width * scale)), h = Math.Max(1, (int)(image.Height * scale));
                    graphics.DrawImage(image, (84 - w) / 2, (84 - h) / 2, w, h);
                    output.Save(png, ImageFormat.Png); return png.ToArray();
                }
            }
        }

        // WebP has no static .NET decoder. Decode exactly one bounded image, the first animation frame, with
        // fixed FFmpeg arguments and no image bytes on the command line; PNG is then normalized identically.
        private static byte[] NormalizeWebp(byte[] bytes, CancellationToken ct)
        {
            // The dimensions are read from the container header and checked before FFmpeg is
            // started.
            if (bytes.Length < 30 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WEBP") return null;
            int width = 0, height = 0; string kind = Encoding.ASCII.GetString(bytes, 12, 4);
            // The extended header stores each size minus one in 24 little-endian bits; for
            // example, bytes 0x3F 0x01 0x00 give 1 + 63 + 256 = 320.
            if (kind == "VP8X") { width = 1 + bytes[24] + (bytes[25] << 8) + (bytes[26] << 16); height = 1 + bytes[27] + (bytes[28] << 8) + (bytes[29] << 16); }
            else if (kind == "VP8 " && bytes[23] == 0x9D && bytes[24] == 0x01 && bytes[25] == 0x2A) { width = (bytes[26] | (bytes[27] << 8)) & 0x3FFF; height = (bytes[28] | (bytes[29] << 8)) & 0x3FFF; }
            else if (kind == "VP8L" && bytes[20] == 0x2F) { width = 1 + bytes[21] + ((bytes[22] & 0x3F) << 8); height = 1 + (bytes[22] >> 6) + (bytes[23] << 2) + ((bytes[24] & 0x0F) << 10); }
            if (width < 1 || height < 1 || width > 4096 || height > 4096 || (long)width * height > 16000000L) return null;
            // Without the bundled executable, WebP images give null.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "FFmpeg", "ffmpeg.exe");
            if (!File.Exists(exe)) return null;
            using (var p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(exe, "-hide_banner -loglevel error -threads 1 -i pipe:0 -frames:v 1 -vf scale=84:84:force_original_aspect_ratio=decrease,pad=84:84:(ow-iw)/2:(oh-ih)/2:color=white -f image2pipe -vcodec png pipe:1")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
                if (!p.Start()) return null;
                // Reading stderr asynchronously and discarding it keeps that pipe from filling and
                // stalling FFmpeg.
                p.ErrorDataReceived += (_, __) => { };
                p.BeginErrorReadLine();
                // Cancellation, including the 12-second limit, kills the process, which ends the
                // blocking read below.
                using (ct.Register(() => { try { if (!p.HasExited) p.Kill(); } catch { } }))
                {
                    try
                    {
                        // Input is written on another task so FFmpeg can fill stdout while stdin
                        // is still being fed; closing stdin marks the end of input.
                        var write = Task.Run(() => { try { p.StandardInput.BaseStream.Write(bytes, 0, bytes.Length); } finally { p.StandardInput.Close(); } });
                        using (var output = new MemoryStream())
                        {
                            var buffer = new byte[8192]; int read;
                            // FFmpeg cannot emit more than one scaled 84px PNG because -frames:v 1 precedes the output sink.
                            const long PngOutputCap = 128L * 1024;
                            while ((read = p.StandardOutput.BaseStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                if (output.Length + read > PngOutputCap) return null;
                                output.Write(buffer, 0, read);
                            }
                            // Rethrows any write failure, which then ends as null in LoadAsync.
                            write.GetAwaiter().GetResult();
                            if (!p.WaitForExit(1000) || p.ExitCode != 0) return null;
                            // FFmpeg's output goes through the PNG path again, so WebP thumbnails
                            // meet the same checks and come out the same way.
                            return Normalize(output.ToArray(), "image/png", ct);
                        }
                    }
                    finally { try { if (!p.HasExited) p.Kill(); } catch { } }
                }
            }
        }

        /// <summary>
        /// Calls after the first do nothing; lifetime is cancelled outside the lock, as in Reset,
        /// before the client is disposed.
        /// </summary>
        public void Dispose()
        {
            CancellationTokenSource old;
            lock (sync) { if (disposed) return; disposed = true; old = lifetime; sources.Clear(); cache.Clear(); active.Clear(); order.Clear(); }
            old.Cancel(); old.Dispose(); client.Dispose();
        }
    }
}
