/*
 * Custom-paints the batch queue grid and handles the queue's row actions. The cell painter draws
 * the header tri-state checkbox, a thumbnail with the file name, a progress bar, a coloured status
 * pill, an "open" folder icon and a "more" glyph, using two shared helpers for checkboxes and
 * rounded paths. ApplyQueueFilter hides rows by search keyword and status-filter index without
 * touching the bound items list. OpenBatchItemOutput and ShowBatchItemMenu act on a single item,
 * and the menu's remove action is blocked while the `running` flag is set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace QianchuanAuto
{
    internal sealed partial class VideoBatchProcessForm : Form
    {
        /// <summary>
        /// CellPainting handler: the row-header column (index -1) is left alone, and any case that
        /// returns before setting Handled falls back to the grid's default painting.
        /// </summary>
        private void PaintBatchQueueCell(object sender, DataGridViewCellPaintingEventArgs e) { if (e.ColumnIndex < 0) return; string columnName=queueGrid.Columns[e.ColumnIndex].Name;
            // The header checkbox is derived from the items list. With 3 items and 1 selected, any
            // is true and all is false, so a mixed dash is drawn. With an empty list both are
            // false, so the box is unchecked.
            if (e.RowIndex < 0) { if (!string.Equals(columnName,"IsSelected",StringComparison.Ordinal)) return; e.PaintBackground(e.ClipBounds,false); bool any=System.Linq.Enumerable.Any(items,entry=>entry.IsSelected); bool all=items.Count>0&&System.Linq.Enumerable.All(items,entry=>entry.IsSelected); DrawBatchSelectionBox(e.Graphics,e.CellBounds,all,any && !all); e.Paint(e.ClipBounds,DataGridViewPaintParts.Border); e.Handled=true; return; }
            // Columns are matched by DataPropertyName, except "More", which is matched by column
            // Name. Any other column returns unhandled and is painted normally.
            string propertyName=queueGrid.Columns[e.ColumnIndex].DataPropertyName; if(!string.Equals(propertyName,"IsSelected",StringComparison.Ordinal)&&!string.Equals(propertyName,"FileName",StringComparison.Ordinal)&&!string.Equals(propertyName,"Status",StringComparison.Ordinal)&&!string.Equals(propertyName,"ProgressText",StringComparison.Ordinal)&&!string.Equals(propertyName,"OutputName",StringComparison.Ordinal)&&!string.Equals(columnName,"More",StringComparison.Ordinal)) return;
            // Background gets the selection highlight only when the row is selected. Everything
            // after this draws over it, and the border is added last.
            e.PaintBackground(e.ClipBounds,(e.State & DataGridViewElementStates.Selected)!=0);
            string text=Convert.ToString(e.FormattedValue,System.Globalization.CultureInfo.CurrentCulture)??string.Empty;
            // The row may not be bound to a VideoBatchItem, so every branch below tolerates a null
            // item and falls back to the formatted text.
            VideoBatchItem item=queueGrid.Rows[e.RowIndex].DataBoundItem as VideoBatchItem;
            if(string.Equals(propertyName,"IsSelected",StringComparison.Ordinal))
            {
                DrawBatchSelectionBox(e.Graphics,e.CellBounds,item!=null && item.IsSelected,false);
            }
            else if(string.Equals(propertyName,"FileName",StringComparison.Ordinal))
            {
                // Thumbnail is a fixed 88 px wide box, inset 8 px from the left and 5 px from the
                // top and bottom.
                Rectangle thumbRect=new Rectangle(e.CellBounds.Left+8,e.CellBounds.Top+5,88,e.CellBounds.Height-10);
                // Clipping to the rounded path gives the image or placeholder rounded corners. The
                // placeholder's play triangle is 13 px wide and 16 px tall around the centre. The
                // clip is reset before the name is drawn so the text is not cut off.
                using(GraphicsPath path=CreateBatchRoundPath(thumbRect,7)){e.Graphics.SetClip(path);if(item!=null&&item.Thumbnail!=null)e.Graphics.DrawImage(item.Thumbnail,thumbRect);else{using(System.Drawing.Drawing2D.LinearGradientBrush brush=new System.Drawing.Drawing2D.LinearGradientBrush(thumbRect,Color.FromArgb(218,232,250),Color.FromArgb(237,244,252),20f))e.Graphics.FillRectangle(brush,thumbRect);Point[] play=new[]{new Point(thumbRect.Left+thumbRect.Width/2-4,thumbRect.Top+thumbRect.Height/2-8),new Point(thumbRect.Left+thumbRect.Width/2-4,thumbRect.Top+thumbRect.Height/2+8),new Point(thumbRect.Left+thumbRect.Width/2+9,thumbRect.Top+thumbRect.Height/2)};using(SolidBrush playBrush=new SolidBrush(System.Drawing.Color.FromArgb(110,AppTheme.Primary)))e.Graphics.FillPolygon(playBrush,play);}e.Graphics.ResetClip();}
                // Name runs from 14 px right of the thumbnail to 4 px before the cell edge, is at
                // least 20 px wide, and is truncated with an ellipsis.
                Rectangle nameRect=new Rectangle(thumbRect.Right+14,e.CellBounds.Top,Math.Max(20,e.CellBounds.Right-thumbRect.Right-18),e.CellBounds.Height);TextRenderer.DrawText(e.Graphics,item==null?text:item.FileName,queueGrid.Font,nameRect,AppTheme.Text,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);
            }
            else if(string.Equals(propertyName,"ProgressText",StringComparison.Ordinal))
            {
                // A value like "45%" parses to 45; a failed parse leaves 0, and the result is
                // clamped to 0–100. Bar width is the cell width minus 12 left padding, 8 gap, the
                // label width (at least 48) and 10 right padding, with a floor of 36: a 200 px
                // cell gives 122, and 45% fills round(54.9)=55 px, never less than 2. The fill
                // uses Success at 100% or when the status starts with "已完成", otherwise Primary.
                int percent=0;int.TryParse(text.Trim().TrimEnd('%'),System.Globalization.NumberStyles.Integer,System.Globalization.CultureInfo.InvariantCulture,out percent);percent=Math.Max(0,Math.Min(100,percent));string label=percent.ToString()+"%";Size labelSize=TextRenderer.MeasureText(label,queueGrid.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.Left | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);int labelWidth=Math.Max(48,labelSize.Width+6);int barWidth=Math.Max(36,e.CellBounds.Width-12-8-labelWidth-10);Rectangle track=new Rectangle(e.CellBounds.Left+12,e.CellBounds.Top+(e.CellBounds.Height-8)/2,barWidth,8);using(GraphicsPath trackPath=CreateBatchRoundPath(track,4)){using(SolidBrush trackBrush=new SolidBrush(System.Drawing.Color.FromArgb(229,234,243)))e.Graphics.FillPath(trackBrush,trackPath);}if(percent>0){Rectangle fill=new Rectangle(track.Left,track.Top,Math.Max(2,(int)Math.Round(track.Width*percent/100.0)),track.Height);Color fillColor=percent<100&&(item==null||!(item.Status??string.Empty).StartsWith("已完成",StringComparison.Ordinal))?AppTheme.Primary:AppTheme.Success;using(GraphicsPath fillPath=CreateBatchRoundPath(fill,4))using(SolidBrush fillBrush=new SolidBrush(fillColor))e.Graphics.FillPath(fillBrush,fillPath);}Rectangle labelRect=new Rectangle(track.Right+8,e.CellBounds.Top,labelWidth,e.CellBounds.Height);TextRenderer.DrawText(e.Graphics,label,queueGrid.Font,labelRect,AppTheme.Muted,TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            }
            else if(string.Equals(propertyName,"Status",StringComparison.Ordinal))
            {
                // "就绪" is displayed as "等待中". The colours are then chosen by the first substring
                // test that matches, so the order of the tests matters.
                if(string.Equals(text,"就绪",StringComparison.Ordinal))text="等待中";Color bg;Color border;Color dot;
                // Text containing both "完成" and "失败" skips this green branch and falls through to
                // the red one.
                if(text.IndexOf("完成",StringComparison.Ordinal)>=0&&text.IndexOf("失败",StringComparison.Ordinal)<0){bg=Color.FromArgb(237,250,243);border=Color.FromArgb(183,231,207);dot=Color.FromArgb(30,157,94);}
                else if(text.IndexOf("失败",StringComparison.Ordinal)>=0||text.IndexOf("取消",StringComparison.Ordinal)>=0){bg=Color.FromArgb(254,242,242);border=Color.FromArgb(248,194,194);dot=Color.FromArgb(220,61,61);}
                else if(text.IndexOf("处理中",StringComparison.Ordinal)>=0){bg=Color.FromArgb(255,248,235);border=Color.FromArgb(250,210,139);dot=Color.FromArgb(231,137,18);}
                else if(text.IndexOf("就绪",StringComparison.Ordinal)>=0||text.IndexOf("等待",StringComparison.Ordinal)>=0){bg=Color.FromArgb(239,246,255);border=Color.FromArgb(177,207,251);dot=AppTheme.Primary;}
                else {bg=Color.FromArgb(246,248,252);border=AppTheme.Line;dot=AppTheme.Muted;}
                Size textSize=TextRenderer.MeasureText(text,queueGrid.Font,new Size(int.MaxValue,int.MaxValue),TextFormatFlags.Left|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.NoPadding);
                // Pill width is the text width plus 42, at least 82, and capped at the cell width
                // minus 14. For example, 40 px of text gives 82 and 60 px gives 102.
                int pillWidth=Math.Min(e.CellBounds.Width-14,Math.Max(82,textSize.Width+42));
                // Pill is 34 px tall, vertically centred, with a 7 px left inset.
                Rectangle pill=new Rectangle(e.CellBounds.Left+7,e.CellBounds.Top+(e.CellBounds.Height-34)/2,pillWidth,34);
                using(GraphicsPath path=CreateBatchRoundPath(pill,7)){using(SolidBrush pillBrush=new SolidBrush(bg))using(Pen pillBorder=new Pen(border)){e.Graphics.FillPath(pillBrush,path);e.Graphics.DrawPath(pillBorder,path);}}
                // Dot, an 8 px gap and the text are centred as one group but kept at least 8 px
                // from the pill's left edge. The text uses the dot colour and ends in an ellipsis
                // if the pill is too narrow.
                int dotSize=7;int contentWidth=dotSize+8+textSize.Width;int contentLeft=pill.Left+Math.Max(8,(pill.Width-contentWidth)/2);using(SolidBrush dotBrush=new SolidBrush(dot))e.Graphics.FillEllipse(dotBrush,contentLeft,pill.Top+(pill.Height-dotSize)/2,dotSize,dotSize);Rectangle textRect=new Rectangle(contentLeft+dotSize+8,pill.Top,Math.Max(18,pill.Right-contentLeft-dotSize-12),pill.Height);TextRenderer.DrawText(e.Graphics,text,queueGrid.Font,textRect,dot,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix|TextFormatFlags.EndEllipsis);
            }
            else if(string.Equals(propertyName,"OutputName",StringComparison.Ordinal))
            {
                // The folder icon is drawn with plain lines. The label is always "打开", whatever
                // the OutputName value is.
                int iconX=e.CellBounds.Left+12;int iconY=e.CellBounds.Top+(e.CellBounds.Height-18)/2;Rectangle folderIcon=new Rectangle(iconX,iconY,20,18);using(Pen pen=new Pen(AppTheme.Muted,1.5f)){e.Graphics.DrawRectangle(pen,folderIcon.Left+1,folderIcon.Top+5,16,11);e.Graphics.DrawLine(pen,folderIcon.Left+2,folderIcon.Top+5,folderIcon.Left+7,folderIcon.Top+5);e.Graphics.DrawLine(pen,folderIcon.Left+3,folderIcon.Top+3,folderIcon.Left+9,folderIcon.Top+3);}int textLeft=folderIcon.Right+6;int textWidth=Math.Max(24,e.CellBounds.Width-42);Rectangle textRect=new Rectangle(textLeft,e.CellBounds.Top,textWidth,e.CellBounds.Height);TextRenderer.DrawText(e.Graphics,"打开",queueGrid.Font,textRect,AppTheme.Text,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix);
            }
            else
            {
                // The font is created on every paint, so the finally block disposes it even if
                // drawing throws.
                Rectangle dotRect=new Rectangle(e.CellBounds.Left,e.CellBounds.Top,e.CellBounds.Width,e.CellBounds.Height);Font dotFont=AppTheme.Font(14f,FontStyle.Bold);
                try { TextRenderer.DrawText(e.Graphics,"⋮",dotFont,dotRect,AppTheme.Muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPrefix);
                }finally{dotFont.Dispose();}
            }
            // Setting Handled stops the grid from painting over the custom drawing.
            e.Paint(e.ClipBounds,DataGridViewPaintParts.Border);e.Handled=true; }
        /// <summary>
        /// Draws a 20 px box centred in the bounds, filled Primary when checked or mixed. It sets
        /// antialiasing on the caller's Graphics, and that setting stays in effect for later
        /// drawing in the same paint call.
        /// </summary>
        private static void DrawBatchSelectionBox(Graphics graphics,Rectangle bounds,bool isChecked,bool isMixed) { graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias; Rectangle box=new Rectangle(bounds.Left+(bounds.Width-20)/2, bounds.Top+(bounds.Height-20)/2, 20, 20); Color fill=isChecked||isMixed?AppTheme.Primary:AppTheme.Panel; Color border=isChecked||isMixed?AppTheme.Primary:Color.FromArgb(182,194,211); using(GraphicsPath path=CreateBatchRoundPath(box,5))using(SolidBrush brush=new SolidBrush(fill))using(Pen pen=new Pen(border,1.15f))
                { graphics.FillPath(brush,path); graphics.DrawPath(pen,path); }
            // The mixed state takes precedence: a white dash is drawn instead of the checkmark
            // even if isChecked is also true.
            if(isMixed){using(Pen pen=new Pen(Color.White,1.8f))
                { pen.StartCap=pen.EndCap=System.Drawing.Drawing2D.LineCap.Round; graphics.DrawLine(pen,box.Left+4.5f,box.Top+box.Height/2f,box.Right-4.5f,box.Top+box.Height/2f); }}
            else if(isChecked){using(Pen pen=new Pen(Color.White,1.8f))
                { pen.StartCap=pen.EndCap=System.Drawing.Drawing2D.LineCap.Round; pen.LineJoin=System.Drawing.Drawing2D.LineJoin.Round; graphics.DrawLines(pen,new[]{new PointF(box.Left+4.2f,box.Top+8.7f),new PointF(box.Left+7.1f,box.Top+11.4f),new PointF(box.Right-3.8f,box.Top+5.3f)}); }}
        }
        /// <summary>
        /// The radius is doubled into an arc diameter and capped at the rectangle's smaller side. A
        /// 122×8 track with radius 4 gives r=8, which makes fully round ends. A 2 px-wide fill
        /// gives r=2, so a plain rectangle is returned. The caller owns and disposes the path.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateBatchRoundPath(Rectangle rect,int radius) { GraphicsPath path=new GraphicsPath(); int r=Math.Max(1,Math.Min(radius*2,Math.Min(rect.Width,rect.Height))); if(r<=2){path.AddRectangle(rect);path.CloseFigure();return path;} path.AddArc(rect.Left,rect.Top,r,r,180,90);path.AddArc(rect.Right-r,rect.Top,r,r,270,90);path.AddArc(rect.Right-r,rect.Bottom-r,r,r,0,90);path.AddArc(rect.Left,rect.Bottom-r,r,r,90,90);path.CloseFigure();return path; }
        /// <summary>
        /// The search box's placeholder text "搜索文件" counts as no keyword, and keyword matching is
        /// case-insensitive. Filter index 0 shows everything. Index 1 matches waiting, ready or
        /// probing statuses, index 2 processing, index 3 statuses starting with "已完成", and index 4
        /// failed, cancelled or skipped ones. CurrentCell is cleared first because DataGridView
        /// throws when the row holding the current cell is hidden. Exceptions are logged and
        /// ignored, so a failure can leave only some rows updated.
        /// </summary>
        private void ApplyQueueFilter() { if(queueGrid==null||queueGrid.IsDisposed)return; string keyword=queueSearchBox==null||queueSearchBox.Text=="搜索文件"?string.Empty:(queueSearchBox.Text??string.Empty).Trim(); int filterIndex=queueStatusFilterBox==null?0:Math.Max(0,queueStatusFilterBox.SelectedIndex); try { queueGrid.CurrentCell=null; foreach(DataGridViewRow row in queueGrid.Rows) { VideoBatchItem item=row.DataBoundItem as VideoBatchItem; if(item==null)continue; string status=item.Status??string.Empty; bool matchKeyword=string.IsNullOrWhiteSpace(keyword)||(item.FileName??string.Empty).IndexOf(keyword,StringComparison.OrdinalIgnoreCase)>=0; bool matchStatus=filterIndex==0||(filterIndex==1&&(status.IndexOf("等待",StringComparison.Ordinal)>=0||status.IndexOf("就绪",StringComparison.Ordinal)>=0||status.IndexOf("探测",StringComparison.Ordinal)>=0))||(filterIndex==2&&status.IndexOf("处理中",StringComparison.Ordinal)>=0)||(filterIndex==3&&status.StartsWith("已完成",StringComparison.Ordinal))||(filterIndex==4&&(status.IndexOf("失败",StringComparison.Ordinal)>=0||status.IndexOf("取消",StringComparison.Ordinal)>=0||status.IndexOf("跳过",StringComparison.Ordinal)>=0)); row.Visible=matchKeyword&&matchStatus; } } catch(Exception ex) { QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"QianchuanAuto.cs:116451 VideoBatchProcessForm.ApplyQueueFilter",null); } }
        /// <summary>
        /// If the output file exists, Explorer opens with that file selected. Otherwise the folder
        /// typed in the output box is opened, and if neither exists nothing happens. Errors are
        /// shown to the user as a notice instead of being thrown.
        /// </summary>
        private void OpenBatchItemOutput(VideoBatchItem item) { if(item==null)return; try { if(!string.IsNullOrWhiteSpace(item.OutputPath) && System.IO.File.Exists(item.OutputPath)) { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(){FileName="explorer.exe",Arguments="/select,"+Quote(item.OutputPath),UseShellExecute=true}); return; } string fallback=outputBox==null?string.Empty:(outputBox.Text??string.Empty).Trim(); if(!string.IsNullOrWhiteSpace(fallback) && System.IO.Directory.Exists(fallback)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(){FileName=fallback,UseShellExecute=true}); } catch(Exception ex) { InlineWorkspaceFeedback.Notice(this,"无法打开输出位置："+ex.Message,"提示",MessageBoxButtons.OK,MessageBoxIcon.Asterisk); } }
        /// <summary>
        /// A new menu is built for each call and handed to TransientMenuLifecycle for disposal
        /// after it closes. "Remove" is disabled while running, and its handler checks `running`
        /// again because the state can change while the menu is open. It disposes the item's
        /// thumbnail before removing the item, then refreshes the summary and stats.
        /// </summary>
        private void ShowBatchItemMenu(VideoBatchItem item) { if(item==null||queueGrid==null)return; ContextMenuStrip menu=new ContextMenuStrip{Font=AppTheme.Font(9f,FontStyle.Regular)}; menu.Items.Add("打开源文件位置",null,(object sender,EventArgs e)=>{try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo{FileName="explorer.exe",Arguments="/select,"+Quote(item.InputPath),UseShellExecute=true});}catch(Exception ex){QianchuanDiagnostics.IgnoredExceptionLog.Write(ex,"QianchuanAuto.cs:116482 VideoBatchProcessForm.ShowBatchItemMenu",null);}}); menu.Items.Add("打开输出位置",null,(object sender,EventArgs e)=>OpenBatchItemOutput(item)); ToolStripItem removeItem=menu.Items.Add("移除任务",null,(object sender,EventArgs e)=>{if(running)return;if(item.Thumbnail!=null)item.Thumbnail.Dispose();items.Remove(item);RefreshWorkflowSummary();RefreshQueueStats();}); removeItem.Enabled=!running; TransientMenuLifecycle.DisposeAfterClosed(menu,this); menu.Show(Cursor.Position); }
    }
}
