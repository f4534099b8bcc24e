/*
 * Shows a small fixed dialog telling the user to run the repair tool, which saves a diagnostic
 * report to the desktop, and to send that ZIP with screenshots and the time to support. The static
 * current field keeps a single window: a second Open activates the existing one, and the
 * FormClosed handler clears the field only while it still points to the form that closed, so a
 * newer window is not forgotten.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace QianchuanAuto
{
    /// <summary>
    /// 客服入口 (home page "contactSupport", login window "support"): one window at a time; it tells
    /// the user what to send and opens the repair tool that exports the diagnostic report.
    /// </summary>
    internal sealed class CustomerSupportForm : Form
    {
        private static CustomerSupportForm current;

        internal static void Open(Form owner)
        {
            if (current != null && !current.IsDisposed) { current.Activate(); return; }
            var form = new CustomerSupportForm();
            current = form;
            form.FormClosed += delegate { if (ReferenceEquals(current, form)) current = null; };
            // The dialog is owned by whatever window VisibleOwner returns for the given owner, and
            // shown without an owner when that is null.
            Form visibleOwner = SoftwareDiagnosticCenter.VisibleOwner(owner);
            if (visibleOwner != null) form.Show(visibleOwner); else form.Show();
        }

        private CustomerSupportForm()
        {
            Text = BrandRuntime.Text("创爆") + " · 联系客服";
            Font = new Font("Microsoft YaHei UI", 9.5f);
            ClientSize = new Size(460, 220);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.White;
            var message = new Label
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24, 20, 24, 0),
                ForeColor = Color.FromArgb(65, 80, 102),
                Text = "遇到问题时，请先点击“软件修复工具”检查软件，检查完成后诊断报告会保存到桌面。\r\n\r\n"
                    + "请把诊断 ZIP、问题截图和发生时间一起发给客服，账号和任务资料不会被修改。"
            };
            // Right-to-left flow puts the first-added Close button at the right edge with the
            // repair button to its left.
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 12, 16, 12) };
            var close = new Button { Text = "关闭", Size = new Size(80, 36) };
            var repair = new Button { Text = "软件修复工具", Size = new Size(128, 36) };
            close.Click += delegate { Close(); };
            // The repair tool is opened for this dialog's owner when it has one, otherwise for the
            // dialog itself.
            repair.Click += delegate { SoftwareDiagnosticCenter.Open(Owner ?? this); };
            buttons.Controls.Add(close);
            buttons.Controls.Add(repair);
            Controls.Add(message);
            Controls.Add(buttons);
        }
    }
}
