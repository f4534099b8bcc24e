/*
 * Serves registered local files over plain HTTP on a loopback port the system picks, so a page can
 * fetch them by URL. RegisterFile maps a random token to a full path under a lock and returns a
 * URL carrying that token. Revoke removes the token, and Dispose cancels, stops the listener and
 * clears all mappings. A background accept loop hands each connection to its own task, which reads
 * the request headers and looks up the token. It answers OPTIONS with 204, a known GET with 200
 * plus the file bytes, and other requests with 404, closing the connection after each response.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.IO.Compression;

namespace QianchuanAuto
{
    internal sealed class OneCutLoopbackFileServer : IDisposable
    {
        private readonly System.Net.Sockets.TcpListener listener;
        private readonly Task acceptTask;
        private readonly object sync = new object();
        /// <summary>
        /// Maps access token to full file path; ordinal comparison matches tokens only character
        /// for character. Guarded by sync because request tasks read it while callers register and
        /// revoke.
        /// </summary>
        private readonly Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly System.Threading.CancellationTokenSource cancellation = new System.Threading.CancellationTokenSource();

        public OneCutLoopbackFileServer()
        {
            // Port 0 lets the system choose a free port, which RegisterFile reads back from
            // LocalEndpoint; binding to loopback keeps the server off other network interfaces.
            listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start(8);
            acceptTask = Task.Run(() => AcceptLoop());
        }

        public string RegisterFile(string taskId, string path)
        {
            path = Path.GetFullPath(path);
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("待上传的本地素材不存在。", path);
            }
            // Two GUIDs in N format give a 64-character hex token that is hard to guess.
            string token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
            lock (sync) { files[token] = path; }
            System.Net.IPEndPoint endpoint = (System.Net.IPEndPoint)listener.LocalEndpoint;
            return "http://127.0.0.1:" + endpoint.Port.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/material/" + Uri.EscapeDataString(taskId ?? string.Empty) + "?token=" + token;
        }

        public void Revoke(string url)
        {
            try
            {
                Uri uri = new Uri(url);
                string token = System.Web.HttpUtility.ParseQueryString(uri.Query)["token"];
                // A URL without a token is ignored, and any parse failure is logged rather than
                // thrown.
                if (string.IsNullOrWhiteSpace(token)) { return; }
                lock (sync) { files.Remove(token); }
            }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutQianchuanGateway.cs:468 OneCutLoopbackFileServer.Revoke", null);
            }
        }

        private void AcceptLoop()
        {
            // Loops until Dispose cancels; listener.Stop then makes AcceptTcpClient throw, which
            // ends the loop through one of the catch branches.
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    System.Net.Sockets.TcpClient client = listener.AcceptTcpClient();
                    // Each client runs on its own task so a slow transfer does not block accepting
                    // the next connection.
                    Task.Run(() => HandleClient(client));
                }
                catch (System.Net.Sockets.SocketException)
                {
                    // A socket error while not cancelled is swallowed and the loop keeps
                    // accepting.
                    if (cancellation.IsCancellationRequested) { break; }
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
            }
        }

        private void HandleClient(System.Net.Sockets.TcpClient client)
        {
            using (client)
            using (System.Net.Sockets.NetworkStream stream = client.GetStream())
            {
                try
                {
                    // Only the request line is used; GET /material/x?token=abc HTTP/1.1 splits
                    // into method, target and version.
                    string requestLine = ReadHeaders(stream).FirstOrDefault() ?? string.Empty;
                    string[] parts = requestLine.Split(' ');
                    if (parts.Length < 2)
                    {
                        WriteStatus(stream, 400, "Bad Request", 0);
                        return;
                    }

                    // Prefixing the host turns the request target into an absolute URI so its
                    // query can be parsed.
                    Uri uri = new Uri("http://127.0.0.1" + parts[1]);
                    string token = System.Web.HttpUtility.ParseQueryString(uri.Query)["token"];
                    string path;
                    lock (sync) { files.TryGetValue(token ?? string.Empty, out path); }
                    // OPTIONS gets 204 whatever the token, answering browser preflight checks with
                    // the CORS headers from WriteStatus.
                    if (string.Equals(parts[0], "OPTIONS", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteStatus(stream, 204, "No Content", 0);
                        return;
                    }
                    if (!string.Equals(parts[0], "GET", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    {
                        WriteStatus(stream, 404, "Not Found", 0);
                        return;
                    }

                    System.IO.FileInfo info = new System.IO.FileInfo(path);
                    // Headers go first with the exact length, then the file streams in 128 KiB
                    // chunks; FileShare.Read lets others read the file meanwhile.
                    WriteStatus(stream, 200, "OK", info.Length);
                    using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, true))
                    {
                        file.CopyTo(stream, 131072);
                    }
                }
                catch
                {
                    // Any failure tries to send a 500; if the stream is already broken, that
                    // second failure is logged.
                    try { WriteStatus(stream, 500, "Internal Server Error", 0); }
                    catch (Exception ex)
                    {
                        QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutQianchuanGateway.cs:524 OneCutLoopbackFileServer.HandleClient", null);
                    }
                }
            }
        }
        /// <summary>
        /// Reads one byte at a time up to the blank line ending the headers, returning at most 100
        /// lines; end of stream returns whatever was read.
        /// </summary>
        private static System.Collections.Generic.IList<string> ReadHeaders(System.IO.Stream stream)
        {
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            System.Collections.Generic.List<byte> current = new System.Collections.Generic.List<byte>();
            int previous = -1;
            while (lines.Count < 100)
            {
                int value = stream.ReadByte();
                if (value < 0) { break; }
                if (previous == 13 && value == 10)
                {
                    // The CR was appended before its LF arrived, so it is dropped here.
                    if (current.Count > 0) { current.RemoveAt(current.Count - 1); }
                    string line = System.Text.Encoding.ASCII.GetString(current.ToArray());
                    current.Clear();
                    previous = -1;
                    // An empty line marks the end of the headers.
                    if (line.Length == 0) { break; }
                    lines.Add(line);
                    continue;
                }
                current.Add((byte)value);
                previous = value;
                // One line over 8192 bytes aborts the request, which HandleClient turns into a
                // 500.
                if (current.Count > 8192) { throw new System.IO.InvalidDataException("HTTP 请求头过长。"); }
            }
            return lines;
        }

        private static void WriteStatus(System.IO.Stream stream, int code, string reason, long contentLength)
        {
            // Every response, preflight and errors included, carries the same content type, CORS
            // headers for one fixed HTTPS origin, no-store caching and Connection: close.
            string line = "HTTP/1.1 " + code.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + reason + "\r\n" +
                "Content-Type: video/mp4\r\n" +
                "Content-Length: " + contentLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\r\n" +
                "Access-Control-Allow-Origin: https://qianchuan.jinritemai.com\r\n" +
                "Access-Control-Allow-Methods: GET, OPTIONS\r\n" +
                "Access-Control-Allow-Headers: Content-Type\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: close\r\n\r\n";
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(line);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        public void Dispose()
        {
            // Cancelling first lets the accept loop treat the socket error caused by Stop as
            // shutdown and exit.
            try { cancellation.Cancel(); }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutQianchuanGateway.cs:571 OneCutLoopbackFileServer.Dispose", null);
            }
            try { listener.Stop(); }
            catch (Exception ex)
            {
                QianchuanDiagnostics.IgnoredExceptionLog.Write(ex, "OneCutQianchuanGateway.cs:572 OneCutLoopbackFileServer.Dispose", null);
            }
            // With the mappings cleared, a request for an old URL can only get 404.
            lock (sync) { files.Clear(); }
            cancellation.Dispose();
        }
    }
}
