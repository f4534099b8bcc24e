/*
 * Loads, edits and saves pixel offsets for two groups of layout controls on this form, a
 * "generation count" group and a "generation ratio" group, and builds a role plan for a given
 * image count. Offsets live in form fields as unscaled integers and are saved as comma-separated
 * text files. The ratio group is edited by dragging: ToggleGenerationRatioDragEditing turns the
 * mode on and off, and HandleGenerationRatioDragMessage turns raw mouse messages into offsets
 * through the ApplyGenerationRatio*Drag methods, which clamp the values and reposition the
 * controls. The count group is nudged from a modal dialog with arrow buttons. Saving happens on
 * mouse-up and when drag mode ends.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Principal;
using System.Drawing.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Clipboard = System.Windows.Forms.Clipboard;
using Control = System.Windows.Forms.Control;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using MessageBox = System.Windows.Forms.MessageBox;
using Panel = System.Windows.Forms.Panel;
using Application = System.Windows.Forms.Application;
using QianchuanDiagnostics;

namespace QianchuanAuto
{
    internal sealed partial class DouyinAiGraphicCleanForm : Form
    {
        /// <summary>
        /// Reads the count-group offsets file. A missing file, a wrong field count or an unparsable
        /// field returns early and leaves every field as it was. Only a thrown exception resets all
        /// six offsets to zero.
        /// </summary>
        private void LoadGenerationCountPositions()
        {
            try
            {
                string path = GenerationCountPositionsPath();
                if (!File.Exists(path)) return;
                // The file holds label X, label Y, choices X, choices Y and, optionally, status X
                // and status Y, in that order. int.TryParse ignores surrounding whitespace, so a
                // trailing newline on the last value still parses.
                string[] parts = File.ReadAllText(path, Encoding.UTF8).Split(',');
                if (parts.Length != 4 && parts.Length != 6) return;
                int labelX, labelY, choicesX, choicesY;
                // All four leading values must parse before any field is assigned, so a half-valid
                // file never applies a partial update.
                if (!int.TryParse(parts[0], out labelX) || !int.TryParse(parts[1], out labelY) || !int.TryParse(parts[2], out choicesX) || !int.TryParse(parts[3], out choicesY)) return;
                // Values are clamped to the range -5000 to 5000. A stored 9000 loads as 5000.
                generationCountLabelOffsetX = Math.Max(-5000, Math.Min(5000, labelX));
                generationCountLabelOffsetY = Math.Max(-5000, Math.Min(5000, labelY));
                generationCountChoicesOffsetX = Math.Max(-5000, Math.Min(5000, choicesX));
                generationCountChoicesOffsetY = Math.Max(-5000, Math.Min(5000, choicesY));
                int statusX, statusY;
                // A 4-field file leaves the status offsets untouched. A 6-field file whose last
                // two values don't parse also keeps the status offsets but still applies the first
                // four.
                if (parts.Length == 6 && int.TryParse(parts[4], out statusX) && int.TryParse(parts[5], out statusY))
                {
                    generationCountStatusOffsetX = Math.Max(-5000, Math.Min(5000, statusX));
                    generationCountStatusOffsetY = Math.Max(-5000, Math.Min(5000, statusY));
                }
            }
            catch
            {
                // A read or parse exception resets all six offsets, including status, to zero.
                generationCountLabelOffsetX = 0;
                generationCountLabelOffsetY = 0;
                generationCountChoicesOffsetX = 0;
                generationCountChoicesOffsetY = 0;
                generationCountStatusOffsetX = 0;
                generationCountStatusOffsetY = 0;
            }
        }
        private void SaveGenerationCountPositions()
        {
            try
            {
                // Always writes six fields, in the same order LoadGenerationCountPositions reads
                // them, so the file is upgraded to the 6-field form on the first save.
                string[] parts = new string[] { generationCountLabelOffsetX.ToString(), generationCountLabelOffsetY.ToString(), generationCountChoicesOffsetX.ToString(), generationCountChoicesOffsetY.ToString(), generationCountStatusOffsetX.ToString(), generationCountStatusOffsetY.ToString() };
                // Written as UTF-8 without a byte-order mark. Any failure is logged and swallowed,
                // so the in-memory offsets survive a failed save.
                File.WriteAllText(GenerationCountPositionsPath(), String.Join(",", parts), new UTF8Encoding(false));
            }
            catch (Exception ex) { IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:81384 DouyinAiGraphicCleanForm.SaveGenerationCountPositions", null); }
        }
        /// <summary>
        /// Sets the move cursor (or the default one) on the control and, recursively, on every
        /// nested child, so the cursor doesn't revert over inner controls.
        /// </summary>
        private void SetGenerationCountDragCursor(Control source, bool enabled)
        {
            if (source == null || source.IsDisposed) return;
            source.Cursor = enabled ? Cursors.SizeAll : Cursors.Default;
            foreach (Control child in source.Controls)
                SetGenerationCountDragCursor(child, enabled);
        }
        /// <summary>
        /// Lays out the ratio label and choices at fixed sizes and positions inside their host. It
        /// returns silently if any of the three controls is missing or disposed.
        /// </summary>
        private void PositionGenerationRatioControls()
        {
            if (generationRatioPositionHost == null || generationRatioPositionHost.IsDisposed ||
                generationRatioPositionLabel == null || generationRatioPositionLabel.IsDisposed ||
                generationRatioPositionChoices == null || generationRatioPositionChoices.IsDisposed)
            {
                return;
            }
            // Vertical position is half of (host height minus S(32)), lifted by S(8) and floored
            // at 0, so a host shorter than the controls pins them to the top edge.
            int verticalCenter = Math.Max(0, (generationRatioPositionHost.ClientSize.Height - S(32)) / 2 - S(8));
            generationRatioPositionHost.SuspendLayout();
            // The label is S(118) wide, but the choices start at S(104), so the two overlap.
            generationRatioPositionLabel.Size = new Size(S(118), S(32));
            var labelLocation = new Point(0, Math.Max(0, verticalCenter));
            generationRatioPositionLabel.Location = labelLocation;
            generationRatioPositionChoices.Size = new Size(S(480), S(32));
            generationRatioPositionChoices.Location = new Point(S(104), verticalCenter);
            // Because the choices are brought to front last, they paint above the label where the
            // two overlap.
            generationRatioPositionLabel.BringToFront();
            generationRatioPositionChoices.BringToFront();
            // ResumeLayout(false) skips an immediate layout pass so the explicit locations stay as
            // set; Refresh then repaints right away, which matters during a drag.
            generationRatioPositionHost.ResumeLayout(false);
            generationRatioPositionHost.Refresh();
        }
        /// <summary>
        /// Centers the edit button and the hint label inside the status host, then shifts the hint
        /// by the stored status offsets.
        /// </summary>
        private void PositionGenerationRatioStatusControls()
        {
            if (generationRatioStatusPositionHost == null || generationRatioStatusPositionHost.IsDisposed ||
                generationRatioEditButton == null || generationRatioEditButton.IsDisposed ||
                generationRatioEditHintLabel == null || generationRatioEditHintLabel.IsDisposed)
            {
                return;
            }
            int buttonY = (generationRatioStatusPositionHost.ClientSize.Height - generationRatioEditButton.Height) / 2;
            int hintX = (generationRatioStatusPositionHost.ClientSize.Width - generationRatioEditHintLabel.Width) / 2;
            int hintY = (generationRatioStatusPositionHost.ClientSize.Height - generationRatioEditHintLabel.Height) / 2 - S(5);
            generationRatioStatusPositionHost.SuspendLayout();
            // The button is centered horizontally within a left strip S(88) wide, not within the
            // whole host.
            generationRatioEditButton.Location = new Point((S(88) - generationRatioEditButton.Width) / 2, buttonY);
            // The hint base matches the one ApplyGenerationRatioStatusDrag uses: centered, then
            // raised S(5). Both methods must keep the same base, or stored offsets will land in
            // the wrong place.
            generationRatioEditHintLabel.Location = new Point(hintX + SignedS(generationRatioStatusOffsetX), hintY + SignedS(generationRatioStatusOffsetY));
            // The button is brought to front last, so it stays clickable above the hint when the
            // hint is dragged over it.
            generationRatioEditHintLabel.BringToFront();
            generationRatioEditButton.BringToFront();
            generationRatioStatusPositionHost.ResumeLayout(false);
            generationRatioStatusPositionHost.Refresh();
        }
        /// <summary>
        /// Flips drag-edit mode. Any half-finished drag is abandoned by clearing the target and
        /// releasing mouse capture on both hosts, so a later mouse move can't apply an offset.
        /// </summary>
        private void ToggleGenerationRatioDragEditing()
        {
            generationRatioDragEditing = !generationRatioDragEditing;
            generationRatioDragTarget = null;
            if (generationRatioPositionHost != null && !generationRatioPositionHost.IsDisposed)
            {
                generationRatioPositionHost.Capture = false;
            }
            if (generationRatioStatusPositionHost != null && !generationRatioStatusPositionHost.IsDisposed)
            {
                generationRatioStatusPositionHost.Capture = false;
            }
            // Offsets are saved only when leaving edit mode; entering it writes nothing.
            if (!generationRatioDragEditing)
            {
                SaveGenerationRatioPositions();
            }
            if (generationRatioEditButton != null && !generationRatioEditButton.IsDisposed)
            {
                generationRatioEditButton.Text = generationRatioDragEditing ? "完成" : "编辑";
                generationRatioEditButton.BackColor = generationRatioDragEditing ? Color.FromArgb(238, 246, 255) : Color.White;
            }
            if (generationRatioEditHintLabel != null && !generationRatioEditHintLabel.IsDisposed)
            {
                // In edit mode the hint shows drag instructions. Otherwise it shows a bullet and
                // the current image ratio taken from contentPlanState.
                generationRatioEditHintLabel.Text = generationRatioDragEditing ? "拖动比例、选项或状态文字" : "●  当前" + contentPlanState.ImageRatio;
            }
            // The edit hint label gets the move cursor along with the label and the choices,
            // because it is also a drag target.
            SetGenerationRatioDragCursor(generationRatioPositionLabel, generationRatioDragEditing);
            SetGenerationRatioDragCursor(generationRatioPositionChoices, generationRatioDragEditing);
            SetGenerationRatioDragCursor(generationRatioEditHintLabel, generationRatioDragEditing);
        }
        /// <summary>
        /// Mouse-message hook for ratio drag editing. It returns true when the message is consumed,
        /// and false when drag mode is off, a control is missing, or the press misses every target.
        /// </summary>
        private bool HandleGenerationRatioDragMessage(ref Message message)
        {
            if (!generationRatioDragEditing || generationRatioPositionHost == null || generationRatioPositionHost.IsDisposed || generationRatioPositionLabel == null || generationRatioPositionLabel.IsDisposed || generationRatioPositionChoices == null || generationRatioPositionChoices.IsDisposed)
                return false;
            // Screen coordinates are read at handling time; all hit tests and deltas below are in
            // screen pixels.
            Point mouse = Control.MousePosition;
            // A left press picks the drag target and records the offset it starts from.
            if (message.Msg == WmLButtonDown)
            {
                // A missing hint label yields Rectangle.Empty, whose Contains is false, so the
                // status target simply can't be picked.
                Rectangle statusRectangle = generationRatioEditHintLabel != null && !generationRatioEditHintLabel.IsDisposed ? generationRatioEditHintLabel.RectangleToScreen(generationRatioEditHintLabel.ClientRectangle) : Rectangle.Empty;
                Rectangle choicesRectangle = generationRatioPositionChoices.RectangleToScreen(generationRatioPositionChoices.ClientRectangle);
                Rectangle labelRectangle = generationRatioPositionLabel.RectangleToScreen(generationRatioPositionLabel.ClientRectangle);
                // Hit-test priority is status, then choices, then label. Where the choices overlap
                // the label, a press there grabs the choices.
                if (statusRectangle.Contains(mouse))
                {
                    generationRatioDragTarget = generationRatioEditHintLabel;
                    generationRatioDragStartOffsetX = generationRatioStatusOffsetX;
                    generationRatioDragStartOffsetY = generationRatioStatusOffsetY;
                }
                else if (choicesRectangle.Contains(mouse))
                {
                    generationRatioDragTarget = generationRatioPositionChoices;
                    generationRatioDragStartOffsetX = generationRatioChoicesOffsetX;
                    generationRatioDragStartOffsetY = generationRatioChoicesOffsetY;
                }
                else if (labelRectangle.Contains(mouse))
                {
                    generationRatioDragTarget = generationRatioPositionLabel;
                    generationRatioDragStartOffsetX = generationRatioLabelOffsetX;
                    generationRatioDragStartOffsetY = generationRatioLabelOffsetY;
                }
                else return false;
                // Moves are measured from this press point against the starting offset, so
                // rounding doesn't accumulate across mouse-move messages.
                generationRatioDragStartScreen = mouse;
                // Capture goes to the host that owns the target, so moves and the release still
                // arrive when the pointer leaves the control.
                if (ReferenceEquals(generationRatioDragTarget, generationRatioEditHintLabel) && generationRatioStatusPositionHost != null && !generationRatioStatusPositionHost.IsDisposed)
                    generationRatioStatusPositionHost.Capture = true;
                else
                    generationRatioPositionHost.Capture = true;
                return true;
            }
            // 0x0200 is WM_MOUSEMOVE. It applies the live offset without saving.
            if (message.Msg == 0x0200 && generationRatioDragTarget != null)
            {
                float scale = Math.Max(0.01f, unifiedScale);
                // The screen delta is divided by unifiedScale to get offset units. At scale 1.5, a
                // 30-pixel move gives Math.Round(20.0) = 20. The 0.01 floor keeps a zero scale
                // from dividing by zero.
                int deltaX = (int)Math.Round((mouse.X - generationRatioDragStartScreen.X) / scale);
                int deltaY = (int)Math.Round((mouse.Y - generationRatioDragStartScreen.Y) / scale);
                ApplyGenerationRatioDrag(generationRatioDragTarget, generationRatioDragStartOffsetX + deltaX, generationRatioDragStartOffsetY + deltaY);
                return true;
            }
            // 0x0202 is WM_LBUTTONUP. It applies the final position, releases capture on both
            // hosts, clears the target and saves.
            if (message.Msg == 0x0202 && generationRatioDragTarget != null)
            {
                float scale = Math.Max(0.01f, unifiedScale);
                int deltaX = (int)Math.Round((mouse.X - generationRatioDragStartScreen.X) / scale);
                int deltaY = (int)Math.Round((mouse.Y - generationRatioDragStartScreen.Y) / scale);
                ApplyGenerationRatioDrag(generationRatioDragTarget, generationRatioDragStartOffsetX + deltaX, generationRatioDragStartOffsetY + deltaY);
                generationRatioPositionHost.Capture = false;
                if (generationRatioStatusPositionHost != null && !generationRatioStatusPositionHost.IsDisposed)
                    generationRatioStatusPositionHost.Capture = false;
                generationRatioDragTarget = null;
                SaveGenerationRatioPositions();
                return true;
            }
            // Any other message, and any move or release with no drag target, passes through
            // unhandled.
            return false;
        }
        /// <summary>
        /// Converts a requested offset for the label or choices into a bounded host position, then
        /// stores the offset that position actually corresponds to. This means a drag past the edge
        /// saves the clamped value, not the requested one.
        /// </summary>
        private void ApplyGenerationRatioDrag(Control target, int requestedOffsetX, int requestedOffsetY)
        {
            // The status hint lives in a different host with a different base point, so it is
            // handed off to its own method.
            if (ReferenceEquals(target, generationRatioEditHintLabel)) { ApplyGenerationRatioStatusDrag(requestedOffsetX, requestedOffsetY); return; }
            if (generationRatioPositionHost == null || generationRatioPositionHost.IsDisposed || target == null || target.IsDisposed) return;
            float scale = Math.Max(0.01f, unifiedScale);
            // The base block is S(598) wide and S(32) tall, centered in the host. A host narrower
            // than the block gives a negative contentX.
            int contentX = (generationRatioPositionHost.ClientSize.Width - S(598)) / 2;
            int contentY = (generationRatioPositionHost.ClientSize.Height - S(32)) / 2;
            // The choices' base sits S(118) to the right of the label's base.
            int baseX = contentX + (ReferenceEquals(target, generationRatioPositionChoices) ? S(118) : 0);
            int requestedX = baseX + SignedS(requestedOffsetX);
            int requestedY = contentY + SignedS(requestedOffsetY);
            // Clamp the target by its own shape, but never by another control's hit area.
            // This keeps label and options independently draggable.
            int minVisibleWidth = Math.Min(target.Width, S(24));
            int minVisibleHeight = Math.Min(target.Height, S(14));
            // At least min(size, S(24) by S(14)) of the target stays inside the host. For a
            // 100-pixel-wide target with a minimum visible width of 24, minX is -76 and maxX is
            // host width minus 24.
            int minX = -target.Width + minVisibleWidth;
            int maxX = generationRatioPositionHost.ClientSize.Width - minVisibleWidth;
            int minY = -target.Height + minVisibleHeight;
            int maxY = generationRatioPositionHost.ClientSize.Height - minVisibleHeight;
            int boundedX = Math.Max(minX, Math.Min(maxX, requestedX));
            int boundedY = Math.Max(minY, Math.Min(maxY, requestedY));
            // The bounded position is turned back into unscaled offset units. At scale 2, a
            // bounded position 41 pixels past the base stores Math.Round(20.5), which is 20
            // because Math.Round rounds half to even.
            int resultOffsetX = (int)Math.Round((boundedX - baseX) / scale);
            int resultOffsetY = (int)Math.Round((boundedY - contentY) / scale);
            // Any target other than the choices is treated as the label.
            if (ReferenceEquals(target, generationRatioPositionChoices)) { generationRatioChoicesOffsetX = resultOffsetX; generationRatioChoicesOffsetY = resultOffsetY; }
            else { generationRatioLabelOffsetX = resultOffsetX; generationRatioLabelOffsetY = resultOffsetY; }
            PositionGenerationRatioControls();
        }
        /// <summary>
        /// Same clamp-and-store logic as ApplyGenerationRatioDrag, but measured against the
        /// centered, S(5)-raised base of the hint inside the status host.
        /// </summary>
        private void ApplyGenerationRatioStatusDrag(int requestedOffsetX, int requestedOffsetY)
        {
            if (generationRatioStatusPositionHost == null || generationRatioStatusPositionHost.IsDisposed || generationRatioEditHintLabel == null || generationRatioEditHintLabel.IsDisposed) return;
            float scale = Math.Max(0.01f, unifiedScale);
            // This base must match PositionGenerationRatioStatusControls, or the stored offset and
            // the drawn position drift apart.
            int baseX = (generationRatioStatusPositionHost.ClientSize.Width - generationRatioEditHintLabel.Width) / 2;
            int baseY = (generationRatioStatusPositionHost.ClientSize.Height - generationRatioEditHintLabel.Height) / 2 - S(5);
            int requestedX = baseX + SignedS(requestedOffsetX);
            int requestedY = baseY + SignedS(requestedOffsetY);
            int minVisibleWidth = Math.Min(generationRatioEditHintLabel.Width, S(24));
            int minVisibleHeight = Math.Min(generationRatioEditHintLabel.Height, S(14));
            int minX = -generationRatioEditHintLabel.Width + minVisibleWidth;
            int maxX = generationRatioStatusPositionHost.ClientSize.Width - minVisibleWidth;
            int minY = -generationRatioEditHintLabel.Height + minVisibleHeight;
            int maxY = generationRatioStatusPositionHost.ClientSize.Height - minVisibleHeight;
            int boundedX = Math.Max(minX, Math.Min(maxX, requestedX));
            int boundedY = Math.Max(minY, Math.Min(maxY, requestedY));
            // Storing the offset from the clamped position means a hint dragged out of bounds
            // reloads at the edge.
            generationRatioStatusOffsetX = (int)Math.Round((boundedX - baseX) / scale);
            generationRatioStatusOffsetY = (int)Math.Round((boundedY - baseY) / scale);
            PositionGenerationRatioStatusControls();
        }
        /// <summary>
        /// The ratio layout file sits in a product folder under local application data.
        /// CreateDirectory does nothing if the folder already exists, so each call is cheap and
        /// idempotent.
        /// </summary>
        private static string GenerationRatioPositionsPath()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BrandRuntime.StorageProduct);
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "generation-ratio-layout.txt");
        }
        /// <summary>
        /// Mirrors LoadGenerationCountPositions for the ratio fields: early returns keep the
        /// current values, and only an exception zeroes all six.
        /// </summary>
        private void LoadGenerationRatioPositions()
        {
            try
            {
                string path = GenerationRatioPositionsPath();
                if (!File.Exists(path)) return;
                string[] parts = File.ReadAllText(path, Encoding.UTF8).Split(',');
                // Accepts 4 fields (label and choices only) or 6 fields (adding status); any other
                // count is ignored.
                if (parts.Length != 4 && parts.Length != 6) return;
                int labelX, labelY, choicesX, choicesY;
                if (!int.TryParse(parts[0], out labelX) || !int.TryParse(parts[1], out labelY) || !int.TryParse(parts[2], out choicesX) || !int.TryParse(parts[3], out choicesY)) return;
                generationRatioLabelOffsetX = Math.Max(-5000, Math.Min(5000, labelX));
                generationRatioLabelOffsetY = Math.Max(-5000, Math.Min(5000, labelY));
                generationRatioChoicesOffsetX = Math.Max(-5000, Math.Min(5000, choicesX));
                generationRatioChoicesOffsetY = Math.Max(-5000, Math.Min(5000, choicesY));
                int statusX, statusY;
                // The status offsets are applied only from a 6-field file whose last two values
                // both parse.
                if (parts.Length == 6 && int.TryParse(parts[4], out statusX) && int.TryParse(parts[5], out statusY))
                {
                    generationRatioStatusOffsetX = Math.Max(-5000, Math.Min(5000, statusX));
                    generationRatioStatusOffsetY = Math.Max(-5000, Math.Min(5000, statusY));
                }
            }
            catch
            {
                // An exception resets the status offsets too, not just the four that were being
                // read.
                generationRatioLabelOffsetX = 0;
                generationRatioLabelOffsetY = 0;
                generationRatioChoicesOffsetX = 0;
                generationRatioChoicesOffsetY = 0;
                generationRatioStatusOffsetX = 0;
                generationRatioStatusOffsetY = 0;
            }
        }
        /// <summary>
        /// Writes all six ratio offsets in load order as BOM-less UTF-8. Failures are logged and
        /// swallowed.
        /// </summary>
        private void SaveGenerationRatioPositions()
        {
            try
            {
                string[] parts = new string[] { generationRatioLabelOffsetX.ToString(), generationRatioLabelOffsetY.ToString(), generationRatioChoicesOffsetX.ToString(), generationRatioChoicesOffsetY.ToString(), generationRatioStatusOffsetX.ToString(), generationRatioStatusOffsetY.ToString() };
                File.WriteAllText(GenerationRatioPositionsPath(), String.Join(",", parts), new UTF8Encoding(false));
            }
            catch (Exception ex) { IgnoredExceptionLog.Write(ex, "QianchuanAuto.cs:81675 DouyinAiGraphicCleanForm.SaveGenerationRatioPositions", null); }
        }
        /// <summary>
        /// Recursive cursor update, so nested children of a drag target also show the move cursor.
        /// </summary>
        private void SetGenerationRatioDragCursor(Control source, bool enabled)
        {
            if (source == null || source.IsDisposed) return;
            source.Cursor = enabled ? Cursors.SizeAll : Cursors.Default;
            foreach (Control child in source.Controls)
                SetGenerationRatioDragCursor(child, enabled);
        }
        /// <summary>
        /// Modal nudge dialog for the count group. A pair of toggle buttons selects the label or
        /// the choices, a cross of arrow buttons moves the selected one by 4, and reset buttons
        /// zero the offsets. Each change repositions the live controls immediately; nothing in this
        /// dialog writes the offsets to disk.
        /// </summary>
        private void ShowGenerationCountPositionDialog()
        {
            // The using block disposes the dialog and its controls once ShowDialog returns.
            using (Form dialog = new Form())
            {
                dialog.Text = "手动调节";
                // Manual start position lets the Shown handler place the dialog under the host
                // after its real size is known.
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.BackColor = Color.White;
                dialog.ClientSize = new Size(S(470), S(338));
                // Five rows: title, target toggles, position readout, arrow pad (which takes all
                // remaining height), and the action buttons.
                var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, BackColor = Color.White, Padding = SP(18, 12, 18, 12) };
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(36)));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(48)));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(32)));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, S(42)));
                root.Controls.Add(NewLabel("手动调节位置", 11.2F, FontStyle.Bold, AppTheme.Text, ContentAlignment.MiddleLeft), 0, 0);
                // Captured by every handler below; false means the label is selected, true means
                // the choices.
                bool adjustChoices = false;
                var targetRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White, Margin = Padding.Empty };
                targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                targetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                var labelTarget = NewButton("生成数量文字", false);
                var choicesTarget = NewButton("3 / 6 / 9 / 12 选项", false);
                foreach (var button in new[] { labelTarget, choicesTarget })
                {
                    button.Dock = DockStyle.None;
                    button.Anchor = AnchorStyles.None;
                    button.Size = new Size(S(190), S(36));
                    button.Margin = Padding.Empty;
                    button.Font = ScaledFont(9.2F, FontStyle.Bold);
                }
                targetRow.Controls.Add(labelTarget, 0, 0);
                targetRow.Controls.Add(choicesTarget, 1, 0);
                root.Controls.Add(targetRow, 0, 1);
                var positionLabel = NewLabel("", 9.0F, FontStyle.Regular, AppTheme.Muted, ContentAlignment.MiddleLeft);
                // The readout shows the raw stored offsets of the selected target, not scaled
                // screen pixels.
                Action updatePositionLabel = () =>
                {
                    string name = adjustChoices ? "3 / 6 / 9 / 12 选项" : "生成数量文字";
                    int x = adjustChoices ? generationCountChoicesOffsetX : generationCountLabelOffsetX;
                    int y = adjustChoices ? generationCountChoicesOffsetY : generationCountLabelOffsetY;
                    positionLabel.Text = name + "    水平 " + x + " px    垂直 " + y + " px";
                };
                // The selected toggle gets the light-blue fill and primary border, and the other
                // gets the plain style.
                Action updateTargetStyles = () =>
                {
                    labelTarget.BackColor = adjustChoices ? Color.White : Color.FromArgb(238, 246, 255);
                    labelTarget.ForeColor = adjustChoices ? AppTheme.Text : AppTheme.PrimaryDark;
                    labelTarget.BorderColor = adjustChoices ? AppTheme.Line : AppTheme.Primary;
                    choicesTarget.BackColor = adjustChoices ? Color.FromArgb(238, 246, 255) : Color.White;
                    choicesTarget.ForeColor = adjustChoices ? AppTheme.PrimaryDark : AppTheme.Text;
                    choicesTarget.BorderColor = adjustChoices ? AppTheme.Primary : AppTheme.Line;
                };
                labelTarget.Click += delegate { adjustChoices = false; updateTargetStyles(); updatePositionLabel(); };
                choicesTarget.Click += delegate { adjustChoices = true; updateTargetStyles(); updatePositionLabel(); };
                // Called once at build time so the label toggle starts highlighted and the readout
                // matches it.
                updateTargetStyles();
                updatePositionLabel();
                root.Controls.Add(positionLabel, 0, 2);
                var pad = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 3, BackColor = Color.White, Margin = Padding.Empty };
                // 3x3 grid; only the middle row and the middle column get buttons, so the corners
                // stay empty.
                for (int i = 0; i < 3; i++) { pad.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F)); pad.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33F)); }
                var up = NewButton("↑  上移", false); var left = NewButton("←  左移", false); var reset = NewButton("恢复当前", false); var right = NewButton("右移  →", false); var down = NewButton("↓  下移", false);
                foreach (var direction in new[] { up, left, reset, right, down })
                {
                    direction.Dock = DockStyle.None;
                    direction.Anchor = AnchorStyles.None;
                    direction.Size = new Size(S(118), S(36));
                    direction.Margin = Padding.Empty;
                    direction.ForeColor = AppTheme.Primary;
                    direction.BorderColor = AppTheme.Primary;
                    direction.Font = ScaledFont(9.2F, FontStyle.Bold);
                }
                // Nudges are clamped to -80 to 80 horizontally and -20 to 20 vertically, much
                // tighter than the ±5000 load range. An offset loaded as 200 becomes min(80, 204)
                // = 80 on the first right press.
                Action<int,int> moveCurrentTarget = delegate(int deltaX, int deltaY)
                {
                    if (adjustChoices)
                    {
                        generationCountChoicesOffsetX = Math.Max(-80, Math.Min(80, generationCountChoicesOffsetX + deltaX));
                        generationCountChoicesOffsetY = Math.Max(-20, Math.Min(20, generationCountChoicesOffsetY + deltaY));
                    }
                    else
                    {
                        generationCountLabelOffsetX = Math.Max(-80, Math.Min(80, generationCountLabelOffsetX + deltaX));
                        generationCountLabelOffsetY = Math.Max(-20, Math.Min(20, generationCountLabelOffsetY + deltaY));
                    }
                    updatePositionLabel();
                    PositionGenerationCountControls();
                };
                // Each arrow press moves the target by 4 offset units.
                up.Click += delegate { moveCurrentTarget(0, -4); };
                left.Click += delegate { moveCurrentTarget(-4, 0); };
                right.Click += delegate { moveCurrentTarget(4, 0); };
                down.Click += delegate { moveCurrentTarget(0, 4); };
                // Resets only the selected target; the other target and the status offsets keep
                // their values.
                reset.Click += delegate
                {
                    if (adjustChoices) { generationCountChoicesOffsetX = 0; generationCountChoicesOffsetY = 0; }
                    else { generationCountLabelOffsetX = 0; generationCountLabelOffsetY = 0; }
                    updatePositionLabel();
                    PositionGenerationCountControls();
                };
                pad.Controls.Add(up, 1, 0); pad.Controls.Add(left, 0, 1); pad.Controls.Add(reset, 1, 1); pad.Controls.Add(right, 2, 1); pad.Controls.Add(down, 1, 2);
                root.Controls.Add(pad, 0, 3);

                var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.White, Margin = Padding.Empty };
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                var resetAll = NewButton("全部恢复默认", false);
                resetAll.Dock = DockStyle.None;
                resetAll.Anchor = AnchorStyles.Left;
                resetAll.Size = new Size(S(132), S(36));
                resetAll.Margin = Padding.Empty;
                resetAll.ForeColor = AppTheme.Primary;
                resetAll.BorderColor = AppTheme.Primary;
                resetAll.Font = ScaledFont(9.0F, FontStyle.Bold);
                // Zeros the label and choices offsets but leaves the status offsets unchanged.
                resetAll.Click += delegate
                {
                    generationCountLabelOffsetX = 0;
                    generationCountLabelOffsetY = 0;
                    generationCountChoicesOffsetX = 0;
                    generationCountChoicesOffsetY = 0;
                    updatePositionLabel();
                    PositionGenerationCountControls();
                };
                var done = NewButton("完成", true);
                done.Dock = DockStyle.None;
                done.Anchor = AnchorStyles.Right;
                done.Size = new Size(S(112), S(36));
                done.Margin = Padding.Empty;
                done.Click += delegate { dialog.Close(); };
                actions.Controls.Add(resetAll, 0, 0);
                actions.Controls.Add(done, 1, 0);
                root.Controls.Add(actions, 0, 4);
                dialog.Controls.Add(root);
                // Places the dialog S(8) below the count host and centered on it. If the host is
                // gone, the dialog stays where Manual start placed it.
                dialog.Shown += delegate
                {
                    if (generationCountPositionHost == null || generationCountPositionHost.IsDisposed) return;
                    Point below = generationCountPositionHost.PointToScreen(new Point(0, generationCountPositionHost.Height + S(8)));
                    // The working area of the screen holding this form excludes the taskbar.
                    Rectangle area = Screen.FromControl(this).WorkingArea;
                    int x = below.X + (generationCountPositionHost.Width - dialog.Width) / 2;
                    int y = below.Y;
                    // Clamped so the whole dialog stays on that screen. Near the bottom edge it
                    // moves up, and may then cover the host.
                    x = Math.Max(area.Left, Math.Min(x, area.Right - dialog.Width));
                    y = Math.Max(area.Top, Math.Min(y, area.Bottom - dialog.Height));
                    dialog.Location = new Point(x, y);
                };
                // Shown modally with this form as owner, so the form can't be used until "完成"
                // closes it.
                dialog.ShowDialog(this);
            }
        }
        /// <summary>
        /// Groups the role plan into "name + count + 张" entries joined by " · ". For 9 the counts
        /// are 1, 1, 3, 2, 1 and 1.
        /// </summary>
        private string GetGenerationStructureSummary(int count)
        {
            // GroupBy keeps the order in which each role first appears, so the summary follows the
            // plan order.
            return String.Join(" · ", GenerationStructureRoles(count).GroupBy(role => role).Select(group => group.Key + group.Count() + "张").ToArray());
        }
        /// <summary>
        /// Builds one role per image: cover first and call to action last, with the pain point,
        /// selling points, detail proofs and usage scenes in between. The list length always equals
        /// the clamped count.
        /// </summary>
        private static List<string> GenerationStructureRoles(int count)
        {
            // Counts outside 3 to 12 are clamped, so 0 plans 3 images and 20 plans 12.
            count = Math.Max(3, Math.Min(12, count));
            var roles = new List<string> { "封面吸引" };
            if (count >= 5) roles.Add("用户痛点");
            // Counts up to 6 get one selling point. Above that, 1 + (count - 5) / 2 in integer
            // division, capped at 4: 7 → 2, 9 → 3, 11 and 12 → 4.
            int sellingPoints = count <= 6 ? 1 : Math.Min(4, 1 + (count - 5) / 2);
            roles.AddRange(Enumerable.Repeat("核心卖点", sellingPoints));
            // Usage-scene slots: none for 3, two for 12, otherwise one.
            int trailingRoleSlots = count == 3 ? 0 : (count == 12 ? 2 : 1);
            // Detail proofs fill whatever is left after reserving the scenes and the final call to
            // action. For 12: 12 - 6 - 2 - 1 = 3. Across 3 to 12 this number is 0 or more, so
            // Enumerable.Repeat never receives a negative count.
            roles.AddRange(Enumerable.Repeat("细节证明", count - roles.Count - trailingRoleSlots - 1));
            roles.AddRange(Enumerable.Repeat("使用场景", trailingRoleSlots));
            roles.Add("行动引导");
            return roles;
        }
    }
}
