/*
 * Runs the preparation of one optional component at a time with cancel and retry, and decides
 * which signed install profile a package carries. OptionalComponentPage posts phase events through
 * a callback, then runs a follow-up action once the component is ready; a generation counter keeps
 * a cancelled or superseded run from clearing retry or posting a late failure.
 * ComponentInstallProfile checks the RSA signature on release-manifest.json, finds the single
 * signed row for install-profile.json, verifies that file's size and hash, and accepts only two
 * profile shapes. ValidateTransition uses it to refuse installing a package of a different kind
 * over an existing one.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace QianchuanAuto
{
    /// <summary>Owns one in-progress optional-component preparation; callbacks post versioned UI events.</summary>
    internal sealed class OptionalComponentPage : IDisposable
    {
        /// <summary>
        /// generation is bumped by every Run, Cancel and idle ClearPending; a run compares its
        /// captured revision with it to learn whether it still owns retry and error reporting.
        /// </summary>
        private readonly Action<object> send; private CancellationTokenSource cancellation; private Func<Task> retry; private bool disposed, running; private int generation;
        internal OptionalComponentPage(Action<object> post) { send = post; }
        internal bool Running { get { return running; } }
        /// <summary>
        /// Events are dropped once disposed, which is why the Cancel inside Dispose sends nothing.
        /// </summary>
        private void Post(string phase, ComponentProgress progress = null, string error = null) { if (!disposed) send(new { type = "componentPreparation", phase, progress, error }); }
        internal async Task Run(string id, Func<Task> action)
        {
            if (running || disposed) return;
            // retry replays the same id and action, so a later Retry goes through the full
            // preparation again.
            int revision = ++generation; retry = () => Run(id, action); running = true; cancellation = new CancellationTokenSource();
            var token = cancellation.Token;
            // Progress invokes its handler through the context captured at construction, so
            // reports can arrive after Prepare finishes; clearing reporting in finally drops those
            // late ones.
            bool ready = false; bool reporting = true; var progress = new Progress<ComponentProgress>(p => { if (reporting && !token.IsCancellationRequested) Post(p.phase, p, null); });
            // Disposal during Prepare returns silently, though finally still resets running and
            // frees the token source.
            try { Post("preparing"); await OptionalComponentFeatures.Prepare(id, progress, token); token.ThrowIfCancellationRequested(); if (disposed) return; ready = true; }
            catch (OperationCanceledException) { retry = null; Post("cancelled"); }
            catch (Exception error) { Post("failed", null, Reason(error)); }
            finally { reporting = false; running = false; cancellation.Dispose(); cancellation = null; }
            // running is already false from here on, so a Cancel during the action has no token to
            // trip; it posts "cancelled" and bumps generation instead.
            if (!ready || disposed) return;
            Post("ready");
            // If Cancel or ClearPending has changed generation, a failure of action is not posted
            // and retry is left as they set it.
            try { await action(); if (revision == generation) retry = null; }
            catch (Exception error) { if (revision == generation) Post("failed", null, Reason(error)); }
        }
        /// <summary>
        /// IOExceptions are classified by their inner exception, and a failed download check
        /// appends the inner message; anything unmatched shows its own message.
        /// </summary>
        private static string Reason(Exception error) { if (error is UnauthorizedAccessException) return "没有组件目录写入权限，请检查安装目录权限后重试。"; if (error is WebException) return "无法连接组件下载服务，请检查网络后重试。"; if (error is IOException && error.InnerException is WebException) return "组件下载中断或服务暂不可用，请检查网络后重试。"; if (error is IOException && error.InnerException is InvalidDataException) return "组件下载校验失败，未使用下载内容。请重试：" + error.InnerException.Message; return error.Message; }
        /// <summary>
        /// Returns a completed task while a run is active or once success or cancellation has
        /// cleared retry.
        /// </summary>
        internal Task Retry() { return running || retry == null ? Task.FromResult(0) : retry(); }
        internal void Cancel() { generation++; retry = null; if (cancellation != null) cancellation.Cancel(); else Post("cancelled"); }
        internal void ClearPending() { if (!running) { generation++; retry = null; } }
        /// <summary>
        /// disposed is set before Cancel so its fallback post is suppressed.
        /// </summary>
        public void Dispose() { disposed = true; Cancel(); }
    }
    /// <summary>Optional package profile. The public core proof is verified before it is trusted.</summary>
    internal static class ComponentInstallProfile
    {
        internal const string FileName = "install-profile.json";
        private sealed class Envelope { public string CoreProof, CoreSignature; }
        private sealed class FileRow { public string Path, Sha256; public long Size; }
        private sealed class Core { public int SchemaVersion; public string AppId, PackageKind; public FileRow[] Files; }
        private sealed class Profile { public int SchemaVersion; public string InstallProfile; public string[] OptionalComponents; }
        internal static string Read(string root, string fallback = null) { return ReadWithKey(root, fallback, BrandTrust.Find("dorberel").PublicKeyXml); }
        internal static string ReadWithKey(string root, string fallback, string key)
        {
            var path = ElleLix.FileObjectTransfer.SafePath(root, FileName);
            var manifest = ElleLix.FileObjectTransfer.SafePath(root, "release-manifest.json");
            // A profile file without a manifest is rejected as unsigned; with neither file the
            // package is treated as full-v1.
            if (!File.Exists(manifest)) { if (File.Exists(path)) throw new InvalidDataException("安装模式缺少发布签名。"); return "full-v1"; }
            // 16777216 bytes is 16 MiB, the same limit the serializer uses.
            if (new FileInfo(manifest).Length > 16777216L) throw new InvalidDataException("安装清单过大。");
            var text = File.ReadAllText(manifest, Encoding.UTF8);
            var serializer = new JavaScriptSerializer { MaxJsonLength = 16777216, RecursionLimit = 32 };
            var envelope = serializer.Deserialize<Envelope>(text);
            if (envelope == null || string.IsNullOrEmpty(envelope.CoreProof)) throw new InvalidDataException("安装清单公共签名缺失。");
            var proof = Convert.FromBase64String(envelope.CoreProof);
            // The signature covers the raw proof bytes and is checked before they are parsed.
            using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(key); if (!rsa.VerifyData(proof, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.CoreSignature))) throw new InvalidDataException("安装模式发布签名无效。"); }
            // This decoder throws on invalid UTF-8 rather than substituting characters.
            var core = serializer.Deserialize<Core>(new UTF8Encoding(false, true).GetString(proof));
            if (core == null || core.SchemaVersion != 1 || core.AppId != "shared-desktop-core" || core.PackageKind != "shared-core-v1" || core.Files == null) throw new InvalidDataException("安装模式公共身份无效。");
            var rows = core.Files.Where(f => f != null && string.Equals(f.Path, FileName, StringComparison.OrdinalIgnoreCase)).ToArray();
            // A profile file present but absent from the signed list falls through to the
            // uniqueness check and is rejected.
            if (rows.Length == 0 && !File.Exists(path)) return "full-v1";
            if (rows.Length != 1 || rows[0].Size > 4096L) throw new InvalidDataException("安装模式没有唯一的发布签名记录。");
            // The fallback folder is used only when root lacks the file, and its copy must still
            // match the signed size and hash.
            if (!File.Exists(path) && fallback != null) path = ElleLix.FileObjectTransfer.SafePath(fallback, FileName);
            if (!ElleLix.FileObjectTransfer.Matches(path, rows[0].Size, rows[0].Sha256)) throw new InvalidDataException("安装模式文件校验失败。");
            var profile = serializer.Deserialize<Profile>(File.ReadAllText(path, Encoding.UTF8));
            if (profile == null || profile.SchemaVersion != 1 || profile.OptionalComponents == null) throw new InvalidDataException("安装模式格式无效。");
            if (profile.InstallProfile == "full-v1" && profile.OptionalComponents.Length == 0) return profile.InstallProfile;
            // Sorting ignores order, but the list must be exactly these two names, so duplicates
            // or extras are rejected.
            if (profile.InstallProfile == "base-v1" && profile.OptionalComponents.OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(new[] { "face-avatars", "speech" })) return profile.InstallProfile;
            throw new InvalidDataException("安装模式或按需组件范围未经支持。");
        }
        internal static void ValidateTransition(string installed, string incoming, string fallback = null)
        {
            var mode = Read(incoming, fallback);
            // Read throws on any invalid profile, so a broken installed or incoming package also
            // stops the transition.
            if (File.Exists(Path.Combine(installed, "release-manifest.json")) && Read(installed) != mode) throw new InvalidDataException("安装包类型与原安装不匹配，请使用相同类型的安装包；已有组件和数据未更改。");
        }
        internal static bool PreserveLegacyPath(string relative)
        {
            // Separators are normalized first; null becomes empty and yields false.
            string value = (relative ?? "").Replace('\\', '/');
            return value.StartsWith("Tools/", StringComparison.OrdinalIgnoreCase) || value.StartsWith("assets/face-mask/avatars/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
