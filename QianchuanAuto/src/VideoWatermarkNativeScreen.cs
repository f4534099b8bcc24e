/*
 * Mirrors the video watermark studio in a WinForms panel: user actions go to the studio as named
 * commands, and the studio's state is read back into the controls. RefreshState re-reads the state
 * after every command and on a 600 ms timer while the panel is visible. The state drives the video
 * list, the settings controls, the thumbnail frame, the status line and whether the buttons are
 * enabled. While a refresh writes to the controls, the loading flag stops their change events from
 * sending commands back to the studio. Regions dragged on the thumbnail are kept as fractions of
 * the image and sent with the other settings.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// The video watermark page's native screen, shown when its web page is missing: it sends the
    /// studio the commands the web page sends and shows the studio's state.
    /// </summary>
    internal sealed class VideoWatermarkNativeScreen : Panel
    {
        /// <summary>
        /// The order of each array must match the order of the matching combo box's labels, because
        /// a box's SelectedIndex is used directly as the index here and Array.IndexOf maps stored
        /// values back to an index.
        /// </summary>
        private static readonly string[] Modes = { "both", "remove", "add" }, Methods = { "auto", "manual" }, Qualities = { "ai", "fast" };
        private readonly VideoWatermarkStudio studio;
        private readonly ListView list = new ListView { Dock = DockStyle.Left, Width = 360, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        private readonly PictureBox frame = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(30, 34, 42), Cursor = Cursors.Cross };
        private readonly ComboBox modeBox = Choice("去除并添加水印", "只去除水印", "只添加水印"), methodBox = Choice("自动检测文字", "手动框选区域"), qualityBox = Choice("AI 修复", "快速修复");
        private readonly TextBox textBox = new TextBox { Width = 200 };
        private readonly Label messageLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
        private readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Right, Width = 220, Maximum = 100 };
        private readonly List<Button> jobButtons = new List<Button>();
        /// <summary>
        /// Polls the studio so changes the studio makes on its own, such as job progress, reach the
        /// screen.
        /// </summary>
        private readonly Timer stateTimer = new Timer { Interval = 600 };
        /// <summary>
        /// The selected video's regions as fractions of the image; replaced by a copy from the
        /// studio whenever the selection changes.
        /// </summary>
        private List<WatermarkRegion> regions = new List<WatermarkRegion>();
        /// <summary>
        /// Both start null, so the first refresh always loads the settings and the thumbnail.
        /// </summary>
        private string shownId, shownThumbnail;
        private Point? dragStart;
        private Rectangle dragRect;
        /// <summary>
        /// True only while RefreshState writes to the controls; the handlers check it so a refresh
        /// does not send commands.
        /// </summary>
        private bool loading;

        internal VideoWatermarkNativeScreen(VideoWatermarkStudio business)
        {
            studio = business;
            BackColor = AppTheme.Bg; Font = AppTheme.Font(9f);
            list.Columns.Add("视频", 150); list.Columns.Add("状态", 70); list.Columns.Add("成片 / 说明", 130);
            // Also skipped when the row is already the studio's selection, so a refresh that only
            // selects a row does not send a redundant select command.
            list.SelectedIndexChanged += delegate { if (!loading && list.SelectedItems.Count == 1 && (string)list.SelectedItems[0].Tag != (string)studio.State()["selectedId"]) Command("select", Payload("id", list.SelectedItems[0].Tag)); };
            // A drag starts only over a loaded image; dragRect is kept in the picture box's client
            // coordinates.
            frame.MouseDown += (sender, e) => { if (frame.Image != null) { dragStart = e.Location; dragRect = Rectangle.Empty; } };
            frame.MouseMove += (sender, e) => { if (dragStart.HasValue) { dragRect = Rectangle.FromLTRB(Math.Min(dragStart.Value.X, e.X), Math.Min(dragStart.Value.Y, e.Y), Math.Max(dragStart.Value.X, e.X), Math.Max(dragStart.Value.Y, e.Y)); frame.Invalidate(); } };
            frame.MouseUp += (sender, e) => MarkRegion();
            frame.Paint += PaintRegions;
            modeBox.SelectedIndexChanged += delegate { SendSettings(); };
            methodBox.SelectedIndexChanged += delegate { SendSettings(); };
            qualityBox.SelectedIndexChanged += delegate { SendSettings(); };
            // Text is sent on leaving the box, and only if it differs from the studio's stored
            // text, so tabbing through the box sends nothing.
            textBox.Leave += delegate { if (shownId != null && textBox.Text != (string)Settings()["Text"]) SendSettings(); };

            var settingsPanel = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 230, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(10), BackColor = AppTheme.Panel };
            settingsPanel.Controls.AddRange(new Control[] { Caption("处理方式"), modeBox, Caption("去除方式（在画面上拖动框选区域）"), methodBox, Caption("修复质量"), qualityBox, Caption("水印文字"), textBox,
                ToolButton("清除框选", false, () => { regions.Clear(); SendSettings(); }), ToolButton("应用到全部视频", false, () => Command("applyAll", null)) });
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8, 8, 8, 4) };
            toolbar.Controls.AddRange(new Control[] { ToolButton("添加视频", false, () => Command("add", null)), ToolButton("添加文件夹", false, () => Command("folder", null)),
                ToolButton("移除", false, () => { if (list.SelectedItems.Count == 1) Command("remove", Payload("id", list.SelectedItems[0].Tag)); }), ToolButton("输出目录", false, () => Command("output", null)),
                ToolButton("检测文字", false, () => Command("detect", null)), ToolButton("生成预览", false, () => Command("preview", null)), ToolButton("开始处理", true, () => Command("start", null)) });
            // Cancel and open output are taken out of jobButtons so they stay enabled while a job
            // is busy.
            Button cancel = ToolButton("取消", false, () => Command("cancel", null)), open = ToolButton("打开输出", false, () => Command("openOutput", null));
            jobButtons.Remove(cancel); jobButtons.Remove(open);
            toolbar.Controls.AddRange(new Control[] { cancel, open });
            var status = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(10, 6, 10, 6) };
            status.Controls.Add(messageLabel); status.Controls.Add(progressBar);
            // The Fill frame is added first so it takes only the space the docked toolbar, status
            // bar, list and settings panel leave.
            Controls.Add(frame); Controls.Add(settingsPanel); Controls.Add(list); Controls.Add(status); Controls.Add(toolbar);
            stateTimer.Tick += delegate { if (Visible) RefreshState(); };
            stateTimer.Start();
            VisibleChanged += delegate { if (Visible) RefreshState(); };
        }

        private static ComboBox Choice(params string[] labels)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            box.Items.AddRange(labels);
            return box;
        }
        private static Label Caption(string text) { return new Label { Text = text, AutoSize = true, ForeColor = AppTheme.Muted, Margin = new Padding(0, 10, 0, 2) }; }
        /// <summary>
        /// Every button made here joins jobButtons and is disabled while the studio reports busy,
        /// unless it is removed again afterwards.
        /// </summary>
        private Button ToolButton(string text, bool primary, Action click)
        {
            var button = new Button { Text = text, AutoSize = true, Height = 32 };
            AppTheme.StyleButton(button, primary);
            button.Click += delegate { click(); };
            jobButtons.Add(button);
            return button;
        }
        private static Dictionary<string, object> Payload(string key, object value) { return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase) { { key, value } }; }

        /// <summary>A failed command is shown as the web page shows it: "操作未完成" and the reason.</summary>
        private void Command(string name, Dictionary<string, object> payload)
        {
            // A null payload becomes an empty case-insensitive dictionary. The state is refreshed
            // even after a failure, so the screen shows whatever the studio holds.
            try { studio.Command(name, payload ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)); }
            catch (Exception error) { InlineWorkspaceFeedback.Notice(this, "操作未完成：" + error.Message, "视频水印", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            RefreshState();
        }

        /// <summary>
        /// Round-trips the studio's settings through the JSON serializer to get a detached
        /// dictionary copy that can be edited without touching the studio's object.
        /// </summary>
        private Dictionary<string, object> Settings() { return (Dictionary<string, object>)BatchStudioEngine.Json().DeserializeObject(BatchStudioEngine.Json().Serialize(studio.State()["settings"])); }

        private void SendSettings()
        {
            // Returns while any box has no selection, which happens when a stored value is not in
            // its array.
            if (loading || modeBox.SelectedIndex < 0 || methodBox.SelectedIndex < 0 || qualityBox.SelectedIndex < 0) return;
            Dictionary<string, object> settings = Settings();
            settings["Mode"] = Modes[modeBox.SelectedIndex]; settings["Method"] = Methods[methodBox.SelectedIndex]; settings["Quality"] = Qualities[qualityBox.SelectedIndex];
            settings["Text"] = textBox.Text; settings["Regions"] = regions;
            // The settings go through the serializer once more, so the region objects reach the
            // studio as plain dictionaries.
            Command("settings", BatchStudioEngine.Json().Deserialize<Dictionary<string, object>>(BatchStudioEngine.Json().Serialize(settings)));
        }

        /// <summary>The dragged box becomes a region in fractions of the frame; boxes under 4 pixels are ignored.</summary>
        private void MarkRegion()
        {
            if (!dragStart.HasValue) return;
            dragStart = null;
            // Clipping to the image bounds ignores the part of a drag that falls on the letterbox
            // bars.
            Rectangle image = ImageBounds(), box = Rectangle.Intersect(dragRect, image);
            dragRect = Rectangle.Empty; frame.Invalidate();
            if (box.Width < 4 || box.Height < 4) return;
            // For example, with image bounds at (50,0) sized 400x300, a box from (150,30) to
            // (250,90) becomes x 0.25, y 0.1, w 0.25, h 0.2.
            regions.Add(new WatermarkRegion { x = (box.X - image.X) / (double)image.Width, y = (box.Y - image.Y) / (double)image.Height, w = box.Width / (double)image.Width, h = box.Height / (double)image.Height });
            SendSettings();
        }

        /// <summary>
        /// Returns the rectangle the Zoom size mode draws the image in. For example, a 1000x400
        /// image in a 500x300 box gives scale min(0.5, 0.75) = 0.5, so 500x200 at (0,50).
        /// </summary>
        private Rectangle ImageBounds()
        {
            if (frame.Image == null) return Rectangle.Empty;
            double scale = Math.Min(frame.ClientSize.Width / (double)frame.Image.Width, frame.ClientSize.Height / (double)frame.Image.Height);
            int width = (int)(frame.Image.Width * scale), height = (int)(frame.Image.Height * scale);
            return new Rectangle((frame.ClientSize.Width - width) / 2, (frame.ClientSize.Height - height) / 2, width, height);
        }

        private void PaintRegions(object sender, PaintEventArgs e)
        {
            Rectangle image = ImageBounds();
            using (var pen = new Pen(Color.Red, 2))
            {
                // Saved regions are scaled back from fractions to the current image bounds, so
                // they follow the image when the panel is resized.
                foreach (WatermarkRegion r in regions)
                    e.Graphics.DrawRectangle(pen, image.X + (int)(r.x * image.Width), image.Y + (int)(r.y * image.Height), (int)(r.w * image.Width), (int)(r.h * image.Height));
                if (dragRect.Width > 0) e.Graphics.DrawRectangle(pen, dragRect);
            }
        }

        private void RefreshState()
        {
            Dictionary<string, object> state = studio.State();
            WatermarkItem[] items = (WatermarkItem[])state["items"];
            string selectedId = (string)state["selectedId"];
            bool busy = (bool)state["busy"];
            loading = true;
            try
            {
                // The rows are rebuilt only when the list of ids or their order changes. Otherwise
                // cells are updated in place, and only where the text differs.
                if (!list.Items.Cast<ListViewItem>().Select(x => (string)x.Tag).SequenceEqual(items.Select(x => x.Media.Id)))
                {
                    list.Items.Clear();
                    foreach (WatermarkItem item in items) list.Items.Add(new ListViewItem(new[] { item.Media.Name, "", "" }) { Tag = item.Media.Id });
                }
                for (int i = 0; i < items.Length; i++)
                {
                    ListViewItem row = list.Items[i];
                    // A media error takes the place of the output file name in the note column.
                    string note = items[i].Media.Error != "" ? items[i].Media.Error : Path.GetFileName(items[i].Media.LastOutput);
                    if (row.SubItems[1].Text != items[i].Media.Status) row.SubItems[1].Text = items[i].Media.Status;
                    if (row.SubItems[2].Text != note) row.SubItems[2].Text = note;
                    // Changing Selected raises SelectedIndexChanged, but the loading flag stops it
                    // from sending a select command.
                    if (row.Selected != (items[i].Media.Id == selectedId)) row.Selected = items[i].Media.Id == selectedId;
                }
                // The settings are loaded into the controls only when another video is selected, so
                // the user's edits are not overwritten by the next refresh.
                if (shownId != selectedId)
                {
                    shownId = selectedId;
                    var settings = (WatermarkSettings)state["settings"];
                    // An unknown stored value gives index -1, which clears the box; SendSettings
                    // then does nothing until the user picks a value.
                    modeBox.SelectedIndex = Array.IndexOf(Modes, settings.Mode); methodBox.SelectedIndex = Array.IndexOf(Methods, settings.Method); qualityBox.SelectedIndex = Array.IndexOf(Qualities, settings.Quality);
                    textBox.Text = settings.Text;
                    // The regions are copied field by field, so drawing or clearing regions here
                    // never changes the studio's own region objects.
                    regions = settings.Regions.Select(r => new WatermarkRegion { x = r.x, y = r.y, w = r.w, h = r.h, start = r.start, end = r.end, enabled = r.enabled, protect = r.protect }).ToList();
                }
                WatermarkItem selected = items.FirstOrDefault(x => x.Media.Id == selectedId);
                string thumbnail = selected == null ? "" : selected.Media.Thumbnail;
                if (thumbnail != shownThumbnail)
                {
                    shownThumbnail = thumbnail;
                    Image old = frame.Image;
                    // Only the part of the thumbnail after the last '/' is used, as a file name
                    // inside the studio's cache folder.
                    string file = Path.Combine(studio.Cache, thumbnail.Substring(thumbnail.LastIndexOf('/') + 1));
                    // The bytes are read into memory first, so the Image holds no open handle on
                    // the cache file.
                    frame.Image = thumbnail != "" && File.Exists(file) ? Image.FromStream(new MemoryStream(File.ReadAllBytes(file))) : null;
                    // The old image is disposed only after the frame shows the new one, so the
                    // frame never paints a disposed image.
                    if (old != null) old.Dispose();
                }
                frame.Invalidate();
                // While the studio is busy, every job button is disabled.
                foreach (Button button in jobButtons) button.Enabled = !busy;
                messageLabel.Text = Convert.ToString(state["message"]) + ((string)state["output"] == "" ? "" : "　输出：" + state["output"]);
                // Progress is a fraction scaled to percent and clamped to 0..100. For example,
                // 0.456 becomes 45, and 1.2 becomes 100.
                progressBar.Value = Math.Max(0, Math.Min(100, (int)(Convert.ToDouble(state["progress"]) * 100)));
            }
            finally { loading = false; }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed so it can no longer tick and refresh a disposed panel. The
            // current thumbnail is disposed here because the panel created it.
            if (disposing) { stateTimer.Dispose(); if (frame.Image != null) frame.Image.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
