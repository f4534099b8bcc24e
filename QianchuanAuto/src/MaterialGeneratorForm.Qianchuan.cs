using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class MaterialGeneratorForm
    {
#if false // duplicate: the copy the callers use is built
        /// <summary>刷新图片素材上传共用页的当前账户与千川 Token 展示。</summary>
        private void RefreshQianchuanImageUploadWorkspaceState()
        {
            // The account and token boxes are updated only when both exist; the log box is handled
            // separately.
            if (qianchuanUploadWorkspaceAccountBox != null && qianchuanUploadWorkspaceTokenBox != null)
            {
                // Video mode shows the video upload account and every other type shows the image
                // account, so the box follows the active asset type.
                qianchuanUploadWorkspaceAccountBox.Text = string.Equals(activeQianchuanAssetType, QianchuanMaterialKind.Video, StringComparison.Ordinal)
                    ? currentQianchuanVideoUploadAccountText
                    : currentQianchuanUploadAccountText;
                // This always shows the general token, even when the image upload uses a separate
                // upload token.
                qianchuanUploadWorkspaceTokenBox.Text = qianchuanToken ?? string.Empty;
                if (qianchuanUploadWorkspaceTabLabel != null)
                {
                    qianchuanUploadWorkspaceTabLabel.Text = string.Equals(activeQianchuanAssetType, QianchuanMaterialKind.Video, StringComparison.Ordinal)
                        ? "视频素材 · 官方分段上传"
                        : "图片素材 · 素材图像换页";
                    qianchuanUploadWorkspaceTabLabel.ForeColor = string.Equals(activeQianchuanAssetType, QianchuanMaterialKind.Video, StringComparison.Ordinal)
                        ? Color.FromArgb(121, 85, 61)
                        : Color.FromArgb(45, 111, 207);
                }
            }
            if (qianchuanUploadWorkspaceLogBox != null)
            {
                // An empty or whitespace log shows a waiting line instead of a blank box.
                qianchuanUploadWorkspaceLogBox.Text = string.IsNullOrWhiteSpace(qianchuanUploadWorkspaceLog)
                    ? ("等待" + GenerationKindName() + "加载…")
                    : qianchuanUploadWorkspaceLog;
            }
            RefreshMaterialWebCaptureState();
        }
#endif

    }
}
