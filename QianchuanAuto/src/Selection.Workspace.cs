/*
 * Builds the selection center's header and its browser card as WinForms control trees, and keeps
 * the platform navigation buttons highlighted to match the current page URL. BuildHeader lays out
 * a title, two status labels whose text depends on rememberedSelectionLogin, and a logout and
 * tutorial button pair. BuildBrowserCard stacks a navigation toolbar above a host panel that holds
 * three browser views. Each button from CreateSelectionNavigationButton keeps its target URL in
 * Tag and joins platformNavigationButtons, which UpdateSelectionNavigationButtonStates walks to
 * recolor buttons through IsSelectionNavigationTargetActive. BuildAssistantCard assigns the same
 * assistantBrowser field that BuildBrowserCard sets, so whichever runs last owns it.
 */
using System;
using System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Windows.Forms;

namespace QianchuanAuto
{
    internal sealed partial class SelectionCenterWorkspace : UserControl
    {
        /// <summary>
        /// Returns the outer padded panel. Inside it, a two-column grid puts the title in the
        /// stretching left cell of the 60-unit top row and the action buttons in the fixed right
        /// cell, while the status row spans both columns.
        /// </summary>
        private Control BuildHeader()
        {
            Panel header = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(2, 6, 2, 10),
                BackColor = AppTheme.Bg
            };
            TableLayoutPanel headerLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = AppTheme.Bg,
                ColumnCount = 2,
                RowCount = 2
            };
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            headerLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, TutorialUi.NativePixels(250)));
            headerLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60f));
            headerLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            header.Controls.Add(headerLayout);
            headerLayout.Controls.Add(new System.Windows.Forms.Label
            {
                Text = "选品中心",
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = AppTheme.WeightedFont(20, 800),
                ForeColor = Color.FromArgb(18, 34, 66),
                BackColor = AppTheme.Bg
            }, 0, 0);

            FlowLayoutPanel subtitlePanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = AppTheme.Bg,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            // Both labels are kept in fields for later updates. Their first text comes from
            // rememberedSelectionLogin, so the flag must be set before this runs: true shows the
            // shop-checking messages, false shows the scan-to-login prompts.
            selectionSubtitleLabel = new System.Windows.Forms.Label
            {
                Text = rememberedSelectionLogin ? "已保存店铺登录状态 · 正在自动校验" : "首次使用请在下方登录抖店 · 登录后将自动识别",
                Width = 470,
                Height = 30,
                Margin = Padding.Empty,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = AppTheme.Font(10f, FontStyle.Regular),
                ForeColor = Color.FromArgb(101, 118, 147),
                BackColor = AppTheme.Bg
            };
            subtitlePanel.Controls.Add(selectionSubtitleLabel);
            browserStateLabel = new System.Windows.Forms.Label
            {
                Text = rememberedSelectionLogin ? "●  正在校验店铺" : "●  等待扫码登录",
                Width = 230,
                Height = 30,
                Margin = new Padding(12, 0, 0, 0),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Font = AppTheme.WeightedFont(9.6f, 600),
                ForeColor = Color.FromArgb(18, 168, 90),
                BackColor = AppTheme.Bg
            };
            subtitlePanel.Controls.Add(browserStateLabel);
            headerLayout.Controls.Add(subtitlePanel, 0, 1);
            // Spanning both columns gives the two labels room for their combined 470 + 12 + 230 =
            // 712 units, instead of squeezing them into the stretching left column alone.
            headerLayout.SetColumnSpan(subtitlePanel, 2);

            Button tutorialButton = TutorialUi.CreateButton();
            tutorialButton.Click += delegate
            {
                // The owner is the top-level form, or FindForm's result when TopLevelControl is
                // not a Form. The "selection-center" key chooses which tutorial opens.
                TutorialUi.Open(TopLevelControl as Form ?? FindForm(), "selection-center");
            };
            // The logout button reuses the tutorial button's factory styling. The cast requires
            // that factory to return a RoundedButton, or an InvalidCastException is thrown here.
            // The button starts disabled, and nothing in this method enables it.
            RoundedButton logoutButton = (RoundedButton)TutorialUi.CreateButton();
            logoutButton.Name = "LogoutCurrentShopButton";
            logoutButton.Text = "退出当前店铺";
            logoutButton.AccessibleName = "退出当前店铺";
            logoutButton.SidebarIcon = SidebarIconKind.None;
            logoutButton.Enabled = false;
            logoutShopButton = logoutButton;
            // The handler is an async delegate, so the UI thread keeps pumping messages while
            // TryLogout(true) is awaited.
            logoutShopButton.Click += async delegate { await TryLogout(true); };
            FlowLayoutPanel headerActions = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(0, 1, 0, 0),
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                BackColor = AppTheme.Bg
            };
            logoutShopButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            tutorialButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Only the logout button has a right margin, which makes the gap between the two
            // buttons. Adding order places logout to the left of the tutorial button.
            logoutShopButton.Margin = new Padding(0, 0, TutorialUi.NativePixels(10), 0);
            tutorialButton.Margin = Padding.Empty;
            headerActions.Controls.Add(logoutShopButton);
            headerActions.Controls.Add(tutorialButton);
            headerLayout.Controls.Add(headerActions, 1, 0);
            return header;
        }
        /// <summary>
        /// A 64-unit toolbar row sits above a fill row for the browsers. The 1-unit padding on both
        /// the card and the grid keeps the content inside the rounded border.
        /// </summary>
        private CardPanel BuildBrowserCard()
        {
            CardPanel card = new CardPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(1),
                BackColor = Color.White,
                BorderColor = Color.FromArgb(219, 230, 245),
                Shadow = false,
                Radius = 12
            };
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(1),
                BackColor = Color.White,
                ColumnCount = 1,
                RowCount = 2
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            card.Controls.Add(layout);

            FlowLayoutPanel navigationToolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = new Padding(10, 10, 6, 10),
                BackColor = Color.FromArgb(248, 250, 253),
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            Font navigationBackFont = AppTheme.WeightedFont(10.0f, 650);
            // The back button is sized with no icon and a 196 minimum, and is kept in a field. It
            // is never added to platformNavigationButtons, so highlight updates leave its colors
            // alone. It starts disabled with a description saying there is no page to return to.
            navigationBackButton = new RoundedButton
            {
                Text = "←  返回上一级",
                IconText = string.Empty,
                AutoSize = false,
                Width = CalculateSelectionNavigationButtonWidth("←  返回上一级", navigationBackFont, 0, 196),
                Height = 44,
                Margin = new Padding(0, 0, 12, 0),
                Padding = new Padding(4, 0, 4, 0),
                Font = navigationBackFont,
                Radius = 11,
                BorderWidth = 1.35f,
                BorderColor = Color.FromArgb(94, 151, 255),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(23, 105, 255),
                HoverBackColor = Color.FromArgb(241, 246, 255),
                DownBackColor = Color.FromArgb(226, 237, 255),
                DisabledBackColor = Color.FromArgb(245, 247, 251),
                DisabledBorderColor = Color.FromArgb(215, 222, 234),
                DisabledForeColor = Color.FromArgb(143, 153, 170),
                SurfacePaintInset = 1,
                UseVisualStyleBackColor = false
            };
            navigationBackButton.Cursor = Cursors.Default;
            navigationBackButton.Enabled = false;
            navigationBackButton.AccessibleName = "返回上一级";
            navigationBackButton.AccessibleDescription = "当前没有可返回的上一级页面";
            navigationBackButton.Click += delegate { NavigateBackOneLevel(); };
            navigationToolbar.Controls.Add(navigationBackButton);
            // Each call registers its button for highlighting and adds it left to right in this
            // order.
            navigationToolbar.Controls.Add(CreateSelectionNavigationButton("罗盘选品", SelectionProductListUrl));
            navigationToolbar.Controls.Add(CreateSelectionNavigationButton("巨量百应", BuyinWorkspaceUrl));
            navigationToolbar.Controls.Add(CreateSelectionNavigationButton("精选联盟", AllianceSelectionUrl));
            navigationToolbar.Controls.Add(CreateSelectionNavigationButton("抖音首页", DouyinWebUrl));
            // An empty URL fails Uri.TryCreate, so every platform button starts with the inactive
            // white fill and the lighter border.
            UpdateSelectionNavigationButtonStates(string.Empty);
            layout.Controls.Add(navigationToolbar, 0, 0);

            Panel browserHost = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = Color.White
            };
            // All three views dock to fill the same host, so z-order and Visible decide which one
            // is seen. detailBrowser starts hidden.
            browser = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(245, 248, 253),
                DefaultBackgroundColor = Color.FromArgb(245, 248, 253),
                AccessibleName = "电商罗盘选品网页"
            };
            browserHost.Controls.Add(browser);
            detailBrowser = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = Color.FromArgb(245, 248, 253),
                DefaultBackgroundColor = Color.FromArgb(245, 248, 253),
                AccessibleName = "罗盘商品详情网页",
                Visible = false
            };
            browserHost.Controls.Add(detailBrowser);
            assistantBrowser = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = Color.White,
                DefaultBackgroundColor = Color.White,
                AccessibleName = BrandRuntime.Text("创爆选品中心界面")
            };
            browserHost.Controls.Add(assistantBrowser);
            // The assistant view is added last and then raised, so it covers the main browser
            // until other code changes visibility or order.
            assistantBrowser.BringToFront();
            layout.Controls.Add(browserHost, 0, 1);
            return card;
        }
        /// <summary>
        /// The button starts disabled. Its URL is stored in Tag for the later highlight comparison,
        /// and the closure also captures the URL so a click calls Navigate with it. The minimum
        /// width is 170.
        /// </summary>
        private Button CreateSelectionNavigationButton(string text, string url)
        {
            Font font = AppTheme.WeightedFont(9.8f, 600);
            RoundedButton button = new RoundedButton
            {
                Text = text,
                IconText = string.Empty,
                AutoSize = false,
                Width = CalculateSelectionNavigationButtonWidth(text, font, 0, 170),
                Height = 44,
                Margin = new Padding(0, 0, 10, 0),
                Padding = new Padding(3, 0, 3, 0),
                Font = font,
                Radius = 11,
                BorderWidth = 1.35f,
                BorderColor = Color.FromArgb(112, 163, 255),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(23, 105, 255),
                HoverBackColor = Color.FromArgb(241, 246, 255),
                DownBackColor = Color.FromArgb(226, 237, 255),
                DisabledBackColor = Color.FromArgb(245, 247, 251),
                DisabledGradientEndColor = Color.FromArgb(245, 247, 251),
                DisabledBorderColor = Color.FromArgb(226, 231, 240),
                DisabledForeColor = Color.FromArgb(154, 163, 180),
                DisabledIconForeColor = Color.FromArgb(154, 163, 180),
                SurfacePaintInset = 1,
                Enabled = false,
                Cursor = Cursors.Default,
                Tag = url,
                AccessibleName = text,
                AccessibleDescription = "打开" + text + "页面",
                UseVisualStyleBackColor = false
            };
            button.Click += delegate { Navigate(url); };
            // Registering the button here is the only way UpdateSelectionNavigationButtonStates
            // can find it.
            platformNavigationButtons.Add(button);
            return button;
        }
        /// <summary>
        /// Text is measured with a pixel-unit font at twice the source point size. At 96 DPI, a
        /// 10-point font is about 13.3 pixels, so the 20-pixel measuring font reads about 1.5 times
        /// wider and builds in slack. The result is the measured width plus 40, or plus iconSize +
        /// 56 when there is an icon, but never below minimumWidth. For example, a 120-wide measure
        /// with minimum 196 gives max(196, 160) = 196, and a 180-wide measure gives 220.
        /// </summary>
        private static int CalculateSelectionNavigationButtonWidth(string text, Font font, int iconSize, int minimumWidth)
        {
            Size textSize;
            // The temporary font is disposed after measuring. NoPrefix keeps '&' literal, and the
            // unbounded size with SingleLine prevents wrapping. Null text measures as empty, so
            // the result falls to the minimum or the gap.
            using (Font measureFont = new Font(font.FontFamily, font.SizeInPoints * 2f, font.Style, GraphicsUnit.Pixel))
            {
                textSize = TextRenderer.MeasureText(
                    text ?? string.Empty,
                    measureFont,
                    new Size(int.MaxValue, int.MaxValue),
                    TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
            int iconGap = iconSize > 0 ? iconSize + 56 : 40;
            return Math.Max(minimumWidth, textSize.Width + iconGap);
        }
        /// <summary>
        /// Entries that are not RoundedButton or are already disposed are skipped. A null Tag
        /// becomes an empty string, which never counts as active. An active button gets a pale blue
        /// fill and a solid blue border, while the text color stays the same in both states.
        /// Invalidate forces the repaint.
        /// </summary>
        private void UpdateSelectionNavigationButtonStates(string currentUrl)
        {
            foreach (Button navigationButton in platformNavigationButtons)
            {
                RoundedButton button = navigationButton as RoundedButton;
                if (button == null || button.IsDisposed) continue;
                string targetUrl = Convert.ToString(button.Tag) ?? string.Empty;
                bool active = IsSelectionNavigationTargetActive(targetUrl, currentUrl);
                button.BackColor = active ? Color.FromArgb(235, 243, 255) : Color.White;
                button.ForeColor = Color.FromArgb(23, 105, 255);
                button.BorderColor = active
                    ? Color.FromArgb(23, 105, 255)
                    : Color.FromArgb(112, 163, 255);
                button.Invalidate();
            }
        }
        /// <summary>
        /// Both strings must parse as absolute URIs with hosts that match ignoring case, or the
        /// result is false. The alliance entry is active on any path under its base path. The Buyin
        /// entry is active on its host except under the alliance path. Any other entry is active on
        /// every page of its host.
        /// </summary>
        private static bool IsSelectionNavigationTargetActive(string targetUrl, string currentUrl)
        {
            Uri target;
            Uri current;
            if (!Uri.TryCreate(targetUrl, UriKind.Absolute, out target) || !Uri.TryCreate(currentUrl, UriKind.Absolute, out current))
            {
                return false;
            }
            if (!string.Equals(target.Host, current.Host, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Trailing slashes are trimmed on both sides, so "/p/" and "/p" compare equal. The
            // test is a plain prefix check, so a path such as "/pq" also starts with "/p".
            string allianceBasePath = new Uri(AllianceSelectionUrl).AbsolutePath.TrimEnd('/');
            string currentPath = (current.AbsolutePath ?? string.Empty).TrimEnd('/');
            // Target URLs are compared through AbsoluteUri against the raw constants, so a match
            // requires the constant to already be in the normalized form that Uri produces.
            if (string.Equals(target.AbsoluteUri, AllianceSelectionUrl, StringComparison.OrdinalIgnoreCase))
            {
                return currentPath.StartsWith(allianceBasePath, StringComparison.OrdinalIgnoreCase);
            }

            // 根目录下的其他入口保持独立选择；百应与精选联盟同属一个抖店域名，不能只按域名配色。
            return !string.Equals(target.AbsoluteUri, BuyinWorkspaceUrl, StringComparison.OrdinalIgnoreCase)
                || !currentPath.StartsWith(allianceBasePath, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Replaces whatever view assistantBrowser held with a new one on the theme background, and
        /// returns it as a standalone control rather than one placed in a card layout.
        /// </summary>
        private Control BuildAssistantCard()
        {
            assistantBrowser = new BrowserPageView
            {
                Dock = DockStyle.Fill,
                Margin = Padding.Empty,
                BackColor = AppTheme.Bg,
                DefaultBackgroundColor = AppTheme.Bg,
                AccessibleName = BrandRuntime.Text("创爆数据助手网页")
            };
            return assistantBrowser;
        }
    }
}
