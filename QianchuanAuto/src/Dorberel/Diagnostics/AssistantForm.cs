/*
 * Runs a diagnostic scan, analyzes the resulting report and shows its findings in a grid with a
 * details pane, inside a dialog that stays centred on its owner. Scan and repair both call uiProbe
 * on the UI thread, then run Collector.Run on the thread pool, and pass the report path to
 * LoadReport. LoadReport reads the report with ReportReader, analyzes it with DiagnosticAnalyzer
 * and fills the grid; the import button feeds an outside report through the same path. The running
 * flag and the shared cancellation source gate every button while work is in progress. analysis
 * and packagePath decide whether the save and open-report buttons are enabled.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Dorberel.Diagnostics {
    public sealed class AssistantForm : Form {
        /// <summary>
        /// Used as the fill and border of primary buttons, the text colour of secondary buttons,
        /// and the status colour once a report has loaded.
        /// </summary>
        private readonly Color Blue = Color.FromArgb(38, 105, 238);
        private readonly Button scan = new Button();
        private readonly Button import = new Button();
        private readonly Button save = new Button();
        private readonly Button package = new Button();
        private readonly Button choose = new Button();
        private readonly Button close = new Button();
        private readonly Label status = new Label();
        private readonly Label headline = new Label();
        private readonly Label empty = new Label();
        private readonly DataGridView findings = new DataGridView();
        private readonly TextBox details = new TextBox();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly TableLayoutPanel outer = new TableLayoutPanel();
        private readonly TableLayoutPanel body = new TableLayoutPanel();
        private readonly FlowLayoutPanel reportActions = new FlowLayoutPanel();
        private readonly Button nativeRepair = new Button();
        /// <summary>
        /// Set by ConfigureRepair; when it is null the repair button stays hidden and RepairAsync
        /// returns at once.
        /// </summary>
        private Func<CancellationToken, Task<string>> repairAction;
        /// <summary>
        /// analysis stays null until a report loads and gates SaveConclusion; packagePath is the
        /// full path of a loaded .zip report and is null for a .json report.
        /// </summary>
        private Analysis analysis; private string packagePath;
        /// <summary>
        /// Stops a second scan or repair from starting; while it is true, the scan button cancels
        /// instead of starting.
        /// </summary>
        private bool running;
        /// <summary>
        /// Non-null only while a scan or repair runs; each finally block disposes it and resets it
        /// to null, and closing the form cancels it.
        /// </summary>
        private CancellationTokenSource cancellation;
        private string installDirectory;
        private readonly string dataDirectory;
        /// <summary>
        /// Called on the UI thread before the background collection, and its result is handed to
        /// Collector.Run.
        /// </summary>
        private readonly Func<object> uiProbe;
        /// <summary>
        /// Passed through to Collector.Run along with the operation's cancellation token.
        /// </summary>
        private readonly Func<CancellationToken, object> nativeProbe;
        public bool SnapshotMode { get; set; }
        /// <summary>
        /// In snapshot mode the form shows without taking focus, and CenterOnParent does nothing.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return SnapshotMode; } }
        /// <summary>
        /// Uses the application base directory as the install directory, with no data directory and
        /// no probes.
        /// </summary>
        public AssistantForm() : this(AppDomain.CurrentDomain.BaseDirectory, null, null, null) { }
        public AssistantForm(string install, string data, Func<object> ui, Func<CancellationToken, object> native) {
            installDirectory = install;
            dataDirectory = data;
            uiProbe = ui;
            nativeProbe = native;
            Text = "软件修复工具"; Font = new Font("Microsoft YaHei UI", 9.5f);
            AutoScaleDimensions = new SizeF(96f, 96f); AutoScaleMode = AutoScaleMode.Dpi;
            // Size already includes the window frame around the 560x300 client area, so the window
            // can never shrink below its first size.
            ClientSize = new Size(560, 300); MinimumSize = Size;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterParent; BackColor = Color.White;
            outer.Dock = DockStyle.Fill; outer.Padding = new Padding(20, 14, 20, 0); outer.ColumnCount = 1; outer.RowCount = 5;
            // The rows are the header, the stretching result area, the report-action row, a 3px
            // progress strip and the footer; the action row has height 0 until LoadReport gives it
            // 50 pixels times the DPI scale.
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 48)); outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 3)); outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            Controls.Add(outer);

            var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Margin = Padding.Empty };
            // The middle column has width 0, so the hidden directory button takes no room.
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0)); top.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            status.Text = "●  尚未检查"; status.ForeColor = Color.FromArgb(121,133,152); status.Dock = DockStyle.Fill; status.TextAlign = ContentAlignment.MiddleLeft;
            status.AutoEllipsis = true; status.Margin = Padding.Empty;
            top.Controls.Add(status, 0, 0);
            StyleButton(import, "导入报告", false, 104); import.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            top.Controls.Add(import, 2, 0);
            StyleButton(choose, "选择软件目录", false, 112); choose.Visible = false;
            top.Controls.Add(choose, 1, 0);
            outer.Controls.Add(top, 0, 0);

            // The stage stacks the empty-state label and the result body in one cell; LoadReport
            // hides the label and brings the body to the front.
            var stage = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty }; outer.Controls.Add(stage, 0, 1);
            empty.Text = "检查软件问题，生成诊断报告。\r\n\r\n检查完成后，报告自动保存到桌面。";
            empty.Dock = DockStyle.Fill; empty.TextAlign = ContentAlignment.MiddleCenter; empty.ForeColor = Color.FromArgb(121,133,152); empty.Font = new Font(Font.FontFamily, 11f);
            stage.Controls.Add(empty);

            body.Dock = DockStyle.Fill; body.ColumnCount = 1; body.RowCount = 3; body.Margin = Padding.Empty; body.Visible = false;
            body.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 55)); body.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
            headline.Dock = DockStyle.Fill; headline.TextAlign = ContentAlignment.MiddleLeft; headline.ForeColor = Color.FromArgb(65,80,102); headline.AutoEllipsis = true; headline.Margin = Padding.Empty;
            body.Controls.Add(headline, 0, 0);
            StyleGrid(findings);
            findings.Columns.Add("level", "类型"); findings.Columns.Add("module", "模块"); findings.Columns.Add("title", "发现的问题");
            findings.Columns[0].Width = 84; findings.Columns[1].Width = 104; findings.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            body.Controls.Add(findings, 0, 1);
            details.Dock = DockStyle.Fill; details.Multiline = true; details.ReadOnly = true; details.BorderStyle = BorderStyle.None; details.BackColor = Color.FromArgb(248,250,253); details.ScrollBars = ScrollBars.Vertical;
            details.Margin = new Padding(0,10,0,0);
            body.Controls.Add(details, 0, 2);
            stage.Controls.Add(body);

            // Controls flow from right to left, so the first one added (package) sits at the right
            // edge.
            reportActions.Dock = DockStyle.Fill; reportActions.FlowDirection = FlowDirection.RightToLeft; reportActions.WrapContents = false;
            reportActions.Margin = new Padding(0,8,0,0); reportActions.Visible = false;
            StyleButton(package, "打开报告", false, 104); StyleButton(save, "保存结论", false, 96);
            save.Enabled = false; package.Enabled = false;
            reportActions.Controls.Add(package); reportActions.Controls.Add(save);
            StyleButton(nativeRepair, "修复支持的故障", true, 128); nativeRepair.Visible = false;
            reportActions.Controls.Add(nativeRepair);
            // The running check stops a repair from starting while a scan or another repair is in
            // progress.
            nativeRepair.Click += async delegate { if (!running) await RepairAsync(); };
            outer.Controls.Add(reportActions, 0, 2);
            progress.Dock=DockStyle.Fill; progress.Margin=Padding.Empty; progress.Style=ProgressBarStyle.Marquee; progress.Visible=false;
            outer.Controls.Add(progress, 0, 3);

            var footer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = new Padding(0,15,0,0) };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); footer.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 188));
            // Draws a one-pixel separator along the top edge of the footer.
            footer.Paint += delegate(object sender, PaintEventArgs e){ using (Pen p=new Pen(Color.FromArgb(231,236,244))) e.Graphics.DrawLine(p,0,0,footer.ClientSize.Width,0); };
            var note = new Label { Text = "保留账号和任务资料。", Dock = DockStyle.Fill, ForeColor = Color.FromArgb(139,150,168), TextAlign = ContentAlignment.TopLeft, Padding=new Padding(0,10,0,0), AutoEllipsis=true, Margin=Padding.Empty };
            footer.Controls.Add(note, 0, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Margin = Padding.Empty };
            // With right-to-left flow, close sits at the right edge and the primary scan button
            // sits to its left.
            StyleButton(close, "关闭", false, 64); close.FlatAppearance.BorderSize = 0; StyleButton(scan, "开始检查", true, 112);
            buttons.Controls.Add(close); buttons.Controls.Add(scan); footer.Controls.Add(buttons, 1, 0); outer.Controls.Add(footer, 0, 4);

            // One button both starts work and cancels it; because the cancellation source is
            // shared, it also cancels a running repair.
            scan.Click += async delegate { if (!running) await ScanAsync(); else if (cancellation != null) cancellation.Cancel(); };
            close.Click += delegate { Close(); };
            import.Click += delegate { using (OpenFileDialog dialog=new OpenFileDialog{Filter="本软件诊断报告|*.json;*.zip",Title="选择客户发来的诊断报告"}) if(dialog.ShowDialog(this)==DialogResult.OK) try{LoadReport(dialog.FileName,false);}catch(Exception error){ShowError(error.Message);} };
            findings.SelectionChanged += delegate { ShowSelected(); };
            save.Click += delegate { SaveConclusion(); };
            package.Click += delegate { if(!string.IsNullOrEmpty(packagePath) && File.Exists(packagePath)) try{Process.Start("explorer.exe","/select,\""+packagePath+"\"");}catch{ShowError("无法打开文件位置，请到桌面查找诊断 ZIP。");} };
            // Cancelling here lets a pending scan or repair stop; the continuations check
            // IsDisposed before they touch any control.
            FormClosing += delegate { if(cancellation!=null) cancellation.Cancel(); };
            // The dialog recentres when it is first shown and whenever its own size changes while
            // it is visible.
            Shown += delegate { CenterOnParent(); }; this.SizeChanged += delegate { if(Visible) CenterOnParent(); };
            Form positionOwner = null;
            // The handler is subscribed on Shown, when Owner is known, and removed on FormClosed
            // so the owner stops calling into a closed form.
            EventHandler ownerMoved = delegate { if(!IsDisposed) CenterOnParent(); };
            Shown += delegate { positionOwner = Owner; if(positionOwner!=null){positionOwner.LocationChanged += ownerMoved;positionOwner.SizeChanged += ownerMoved;} };
            FormClosed += delegate { if(positionOwner!=null){positionOwner.LocationChanged -= ownerMoved;positionOwner.SizeChanged -= ownerMoved;} };
        }
        /// <summary>
        /// Centres the form on the owner's client rectangle, then clamps it into the working area
        /// of the owner's screen. For example, an owner client rectangle at (100,100) of 800x600
        /// and a 580x340 form give x=210 and y=230. The outer Math.Max applies last, so on a form
        /// wider than the screen the left edge wins over the right.
        /// </summary>
        public void CenterOnParent() {
            // Does nothing while the form is minimized or maximized, or when the owner is missing,
            // disposed or hidden.
            if (SnapshotMode || Owner == null || Owner.IsDisposed || !Owner.Visible || WindowState != FormWindowState.Normal) return;
            Rectangle parent = Owner.RectangleToScreen(Owner.ClientRectangle);
            Rectangle area = Screen.FromControl(Owner).WorkingArea;
            int x = parent.Left + (parent.Width - Width) / 2;
            int y = parent.Top + (parent.Height - Height) / 2;
            Location = new Point(Math.Max(area.Left, Math.Min(x, area.Right - Width)), Math.Max(area.Top, Math.Min(y, area.Bottom - Height)));
        }
        /// <summary>
        /// A null action hides the repair button; the button only shows once LoadReport makes the
        /// report-action row visible.
        /// </summary>
        public void ConfigureRepair(string label, Func<CancellationToken, Task<string>> action) {
            repairAction = action; nativeRepair.Text = label; nativeRepair.Visible = action != null;
        }
        /// <summary>
        /// Runs the configured repair, then collects and loads a fresh report to check the result,
        /// and puts the repair's message above that report's details.
        /// </summary>
        private async Task RepairAsync() {
            if (repairAction == null) return;
            // The local tokenSource keeps the background lambda and the finally block on this
            // source, even though the field is reset to null afterwards.
            running = true; cancellation = new CancellationTokenSource(); var tokenSource=cancellation;
            scan.Text = "取消修复"; import.Enabled = false; choose.Enabled=false; save.Enabled=false; package.Enabled=false; nativeRepair.Enabled=false; progress.Visible=true;
            status.Text = "●  正在修复千川检查…";
            try {
                string message = await repairAction(tokenSource.Token);
                string displayedMessage = message;
                // A cancel that arrives after the repair action returns skips the check collection
                // and lands in the cancelled branch.
                tokenSource.Token.ThrowIfCancellationRequested();
                object ui = uiProbe == null ? null : uiProbe();
                // Collection runs on the thread pool so the UI stays responsive; the UI probe has
                // already run on the UI thread.
                string reportPath = await Task.Run(delegate { return Collector.Run(installDirectory,dataDirectory,null,null,false,tokenSource.Token,ui,nativeProbe); });
                // The form may have been closed during the await, so controls are touched only
                // while it still exists.
                if (!IsDisposed) {
                    LoadReport(reportPath, true);
                    status.Text = "●  修复已核验 · 新报告已保存到桌面";
                    // LoadReport has just filled details with the first finding or the no-findings
                    // text, so the repair message goes above it.
                    details.Text = displayedMessage + "\r\n\r\n" + details.Text;
                }
            } catch (OperationCanceledException) { if(!IsDisposed) status.Text="●  已取消修复检查"; }
            catch (Exception error) { if(!IsDisposed) { status.Text="●  仍需处理"; details.Text=error.Message; ShowError(error.Message); }
            } finally { if(!IsDisposed) { scan.Text=analysis==null?"开始检查":"重新检查"; import.Enabled=true;choose.Enabled=true;save.Enabled=analysis!=null;package.Enabled=!string.IsNullOrEmpty(packagePath);nativeRepair.Enabled=true; progress.Visible=false; running=false; } tokenSource.Dispose(); cancellation=null; }
        }
        /// <summary>
        /// Primary buttons are blue with white text; secondary buttons are white with blue text and
        /// a light border; every button is 38px tall.
        /// </summary>
        private void StyleButton(Button button, string text, bool primary, int width) {
            button.Text = text; button.Size = new Size(width, 38); button.Margin = new Padding(4,0,0,0);
            button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize=1; button.FlatAppearance.BorderColor=primary?Blue:Color.FromArgb(211,222,240);
            button.BackColor=primary?Blue:Color.White; button.ForeColor=primary?Color.White:Blue; button.Cursor=Cursors.Hand; button.UseVisualStyleBackColor=false;
        }
        private void StyleGrid(DataGridView grid) {
            grid.Dock=DockStyle.Fill; grid.BackgroundColor=Color.White; grid.BorderStyle=BorderStyle.None; grid.ReadOnly=true; grid.MultiSelect=false; grid.RowHeadersVisible=false;
            grid.AllowUserToAddRows=false;grid.AllowUserToDeleteRows=false;grid.AllowUserToResizeRows=false;grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;
            grid.CellBorderStyle=DataGridViewCellBorderStyle.SingleHorizontal; grid.GridColor=Color.FromArgb(233,238,245);
            grid.EnableHeadersVisualStyles=false; grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(246,248,251);
            grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.FromArgb(99,116,139);grid.ColumnHeadersBorderStyle=DataGridViewHeaderBorderStyle.None;grid.ColumnHeadersHeight=32;grid.RowTemplate.Height=34;
            grid.DefaultCellStyle.Padding=new Padding(4,3,4,3);grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(231,240,255);
            grid.DefaultCellStyle.SelectionForeColor=Color.FromArgb(28,57,99);
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(45,60,80);
            grid.Margin = Padding.Empty;
        }
        /// <summary>
        /// Same flow as RepairAsync without the repair step; the empty-state label shows progress
        /// and outcome until a report loads.
        /// </summary>
        private async Task ScanAsync() {
            running=true; cancellation=new CancellationTokenSource();
            var tokenSource=cancellation; scan.Text="取消检查"; import.Enabled=false; choose.Enabled=false; save.Enabled=false; package.Enabled=false; nativeRepair.Enabled=false; progress.Visible=true; status.Text="●  正在检查…"; empty.Text="正在检查软件与日志…\r\n\r\n通常约20至60秒，请保持故障窗口打开。";
            // The probe runs on the UI thread before the background collection; the collector gets
            // the same token that the scan button cancels.
            try { object ui =uiProbe==null?null:uiProbe(); string reportPath=await Task.Run(delegate{return Collector.Run(installDirectory,dataDirectory,null,null,false,tokenSource.Token,ui,nativeProbe);});
                // A report that loads successfully replaces the empty label, so the cancel and
                // error branches only reword that label.
                if(!IsDisposed) LoadReport(reportPath,true);
            } catch (OperationCanceledException) { if(!IsDisposed) { status.Text="●  已取消检查"; empty.Text="检查已取消，账号和任务资料保留。"; }
            } catch (Exception error) { if(!IsDisposed){ status.Text="●  检查未完成"; empty.Text="检查未完成，请重新检查。"; ShowError(error.Message); } }
            finally { if(!IsDisposed){ scan.Text=analysis==null?"开始检查":"重新检查"; import.Enabled=true;choose.Enabled=true;save.Enabled=analysis!=null;package.Enabled=!string.IsNullOrEmpty(packagePath);nativeRepair.Enabled=true; progress.Visible=false; running=false; } tokenSource.Dispose(); cancellation=null; }
        }
        /// <summary>
        /// analysis and packagePath are assigned only after reading and analysis succeed, so a file
        /// that throws leaves the previous result and grid in place.
        /// </summary>
        public void LoadReport(string path, bool local) {
            Analysis result=new DiagnosticAnalyzer().Analyze(ReportReader.Read(path));
            // packagePath is set only for a .zip path, which is what enables the open-report
            // button.
            analysis=result; packagePath=string.Equals(Path.GetExtension(path),".zip",StringComparison.OrdinalIgnoreCase)?Path.GetFullPath(path):null; findings.Rows.Clear();
            // Each row's Tag holds its Finding for ShowSelected; two level strings get red or
            // amber text, and any other level is grey.
            foreach (Finding finding in analysis.Findings) { var row=findings.Rows[findings.Rows.Add(new object[]{finding.Level,finding.Module,finding.Title})]; row.Tag=finding; row.Cells[0].Style.ForeColor = finding.Level=="异常记录"?Color.FromArgb(199,62,57):finding.Level=="需要核实"?Color.FromArgb(174,109,23):Color.FromArgb(115,128,146); }
            headline.Text="异常 "+analysis.Confirmed+"  ·  待核实 "+analysis.Attention+"  ·  历史 "+analysis.Historical;
            status.Text=local?"●  检查完成 · 报告已保存到桌面":"●  已导入报告";
            status.ForeColor=Blue;
            save.Enabled=true;
            package.Enabled=packagePath!=null;
            // While a scan or repair is still running, the button keeps its cancel role; the
            // caller's finally block sets the final label.
            scan.Text=running ? "取消检查" : "重新检查";
            // At 144 DPI the scale is 1.5, so the action row becomes 75px and the client height
            // becomes at least 660px; Math.Max never shrinks a taller window.
            SuspendLayout(); empty.Visible=false; body.Visible=true; body.BringToFront(); reportActions.Visible=true; outer.RowStyles[2].Height=50f*CurrentScale; ClientSize=new Size(ClientSize.Width,Math.Max(ClientSize.Height,(int)Math.Round(440f*CurrentScale))); ResumeLayout(true);
            // Selecting the first row fills details right away, without waiting for a selection
            // event.
            if(findings.Rows.Count>0){findings.Rows[0].Selected=true;findings.CurrentCell=findings.Rows[0].Cells[0];ShowSelected();}
            else details.Text="当前记录未确认明确异常。\r\n若故障仍在，请把完整 ZIP 报告和问题截图发给客服。\r\n未发现异常不代表所有功能正常。";
        }
        /// <summary>
        /// Scale relative to 96 DPI; for example, 120 DPI gives 1.25.
        /// </summary>
        private float CurrentScale { get { using(var graphics=CreateGraphics()) return graphics.DpiX/96f; } }
        /// <summary>
        /// Does nothing when no row is selected or the row's Tag is not a Finding.
        /// </summary>
        private void ShowSelected() {
            if(findings.SelectedRows.Count==0) return;
            Finding finding=findings.SelectedRows[0].Tag as Finding;
            if(finding==null) return;
            details.Text=finding.Title+"\r\n证据时间："+finding.Time+"\r\n\r\n"+finding.Evidence+"\r\n\r\n处理建议："+finding.Advice+"\r\n\r\n以上是报告中的记录，不代表当前实时状态。";
        }
        /// <summary>
        /// The default file name carries the current timestamp and the dialog opens on the desktop;
        /// the text is written as UTF-8 with a byte-order mark.
        /// </summary>
        private void SaveConclusion() {
            if(analysis==null) return;
            using(SaveFileDialog saveDialog=new SaveFileDialog{Filter="中文诊断结论|*.txt",FileName="软件诊断结论-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".txt",InitialDirectory=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)}) {
                if(saveDialog.ShowDialog(this)!=DialogResult.OK) return;
                // A failed write shows a message and leaves the status text unchanged.
                try { File.WriteAllText(saveDialog.FileName,analysis.ToText(),new UTF8Encoding(true)); status.Text="●  结论已保存"; } catch { ShowError("文件保存失败，请选择可以写入的目录。"); }
            }
        }
        /// <summary>
        /// Every error goes through this method and is shown with the information icon, owned by
        /// this form.
        /// </summary>
        private void ShowError(string message) { MessageBox.Show(this,message,"软件修复工具",MessageBoxButtons.OK,MessageBoxIcon.Information); }

        /// <summary>
        /// Creates the handle of the given control and then, depth first, of every child control.
        /// </summary>
        public void CreateHandles(Control control) { control.CreateControl(); foreach(Control child in control.Controls) CreateHandles(child); }
        public void ShowCoverage() { }

        /// <summary>
        /// Throws if any visible button extends past its parent's client area by more than 1px.
        /// Once a report has loaded, it also throws if the details pane is under 60px high or the
        /// grid is under 70px high.
        /// </summary>
        public void VerifyLayout() {
            foreach(Button button in new[] {scan,close,import,choose,save,package,nativeRepair}) {
                if (!button.Visible) continue;
                // The +1 allows for one pixel of rounding at the right and bottom edges.
                if(button.Left<0 || button.Right>button.Parent.ClientSize.Width+1 || button.Bottom>button.Parent.ClientSize.Height+1)
                    throw new InvalidOperationException("检查窗口按钮超出可见区域："+button.Text);
            }
            // The size checks apply only after a report has loaded, because the result body is
            // hidden before that.
            if (analysis != null && (details.ClientSize.Height<60 || findings.ClientSize.Height<70))
                throw new InvalidOperationException("检查结果区域空间不足。");
        }
    }
}
