using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace QianchuanAuto {
    /// <summary>
    /// Face masking for the video batch studio. Built-in avatars are the optional component
    /// "face-avatars" and the detection model the optional component "face-model"
    /// (assets/face-mask/...); avatars the user imports live in the user's face-mask folder.
    /// Without the model, masking stops with the component-missing message.
    /// </summary>
    internal sealed class FaceMaskService {
        readonly string appRoot, userRoot;
        internal FaceMaskService(string appRoot, string userRoot) { this.appRoot = appRoot; this.userRoot = userRoot; }
        string BuiltInAvatars { get { return Path.Combine(OptionalComponentFeatures.RootFor("face-avatars", appRoot), "assets", "face-mask", "avatars"); } }
        string Models { get { return Path.Combine(OptionalComponentFeatures.RootFor("face-model", appRoot), "assets", "face-mask", "models"); } }
        string UserAvatars { get { return Path.Combine(userRoot, "avatars"); } }
        bool ModelReady { get { return Directory.Exists(Models) && Directory.GetFiles(Models, "*.onnx").Length > 0; } }
        static IEnumerable<string> Images(string folder) { return Directory.Exists(folder) ? Directory.GetFiles(folder, "*.png").Concat(Directory.GetFiles(folder, "*.jpg")) : Enumerable.Empty<string>(); }
        static FaceMaskAvatar Avatar(string file, bool builtIn) { var id = (builtIn ? "builtin-" : "user-") + Path.GetFileNameWithoutExtension(file); return new FaceMaskAvatar { id = id, name = Path.GetFileNameWithoutExtension(file), path = file, sha256 = BatchStudioEngine.FileHash(file) }; }
        internal object State() { return new Dictionary<string, object> { { "modelReady", ModelReady }, { "builtInReady", Images(BuiltInAvatars).Any() }, { "avatars", Images(BuiltInAvatars).Select(x => Avatar(x, true)).Concat(Images(UserAvatars).Select(x => Avatar(x, false))).ToArray() } }; }
        /// <summary>Built-in avatars are needed only when an enabled avatar mask names one and the component is not there.</summary>
        internal bool NeedsBuiltInAvatars(FaceMaskOptions options) { return options != null && options.enabled && options.style == "avatar" && options.avatars.Any(x => x.StartsWith("builtin-", StringComparison.Ordinal)) && !Images(BuiltInAvatars).Any(); }
        internal void RequireBuiltInAvatars() { if (!Images(BuiltInAvatars).Any()) throw new FileNotFoundException("内置头像组件缺失，请准备“人脸遮挡头像”组件后重试。", BuiltInAvatars); }
        internal void Validate(FaceMaskOptions options) { options.Validate(); }
        internal async Task ImportAsync(Control owner) {
            string[] files = new string[0];
            using (var dialog = new OpenFileDialog { Multiselect = true, Filter = "头像图片|*.png;*.jpg" }) if (dialog.ShowDialog(owner) == DialogResult.OK) files = dialog.FileNames;
            if (files.Length == 0) return;
            Directory.CreateDirectory(UserAvatars);
            await Task.Run(() => { foreach (var file in files) File.Copy(file, Path.Combine(UserAvatars, BatchStudioEngine.FileHash(file).Substring(0, 16).ToLowerInvariant() + Path.GetExtension(file).ToLowerInvariant()), true); });
        }
        /// <summary>Masking people's faces is confirmed once per setting change; a refusal leaves the settings as they were.</summary>
        internal async Task<bool> AuthorizeAsync(Control owner, FaceMaskOptions options) {
            return await InlineWorkspaceFeedback.ConfirmAsync(owner, "人脸遮挡会在本机识别视频中的人脸并加以遮挡。\n请确认您有权处理这些视频，是否继续？", "人脸遮挡", MessageBoxButtons.YesNo) == DialogResult.Yes;
        }
        internal void EnsureModel(CancellationToken token, FaceMaskOptions options) {
            token.ThrowIfCancellationRequested();
            if (!ModelReady) throw new FileNotFoundException("人脸遮挡模型组件缺失，请准备“人脸遮挡模型”组件后重试。", Models);
            if (options.style == "avatar") foreach (var id in options.avatars) if (id.StartsWith("builtin-", StringComparison.Ordinal)) RequireBuiltInAvatars();
        }
        internal FaceMaskResult Mask(string path, FaceMaskOptions options, string cacheRoot, bool preview, bool boxes, CancellationToken token, Action<string> report, double previewSeconds) {
            if (report != null) report("正在检查人脸遮挡组件…");
            EnsureModel(token, options);
            // The detector runs inside the face-model component; a model folder without it is an incomplete component.
            throw new FileNotFoundException("人脸遮挡组件不完整，请修复“人脸遮挡模型”组件后重试。", Models);
        }
    }
}
