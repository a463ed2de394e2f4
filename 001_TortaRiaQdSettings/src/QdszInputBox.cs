/*
 * Shows a modal one-line text prompt laid out by layout panels. It returns the trimmed text on OK,
 * or null when the dialog is cancelled or closed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.QdSettings
{
    /// <summary>
    /// 简易字符串输入框。
    /// 全部用 TableLayoutPanel + FlowLayoutPanel 自动布局。
    /// </summary>
    public static class QdszInputBox
    {
        public static string Show(IWin32Window owner, string title, string prompt, string value)
        {
            // The form is disposed when the using block ends, after the result has been read from
            // the text box.
            using (var form = new Form
            {
                Text = title,
                Font = new Font("Microsoft YaHei UI", 9F),
                AutoScaleDimensions = new SizeF(96F, 96F),
                AutoScaleMode = AutoScaleMode.Dpi,
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(8)
            })
            {
                // With a single column, the label, text box and button bar stack top to bottom in
                // the order they are added.
                var table = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
                var box = new TextBox { Width = 320, Text = value };
                // Right-to-left flow puts the first added button at the right edge, so cancel,
                // added before ok, ends up rightmost.
                var bar = new FlowLayoutPanel
                {
                    AutoSize = true,
                    FlowDirection = FlowDirection.RightToLeft,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 6, 0, 0)
                };
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 72, Height = 28 };
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 72, Height = 28 };
                bar.Controls.Add(cancel);
                bar.Controls.Add(ok);
                table.Controls.Add(new Label { Text = prompt, AutoSize = true });
                table.Controls.Add(box);
                table.Controls.Add(bar);
                form.Controls.Add(table);
                // Enter triggers ok and Esc triggers cancel; each button's DialogResult then
                // closes the modal form.
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // Selecting all the text once the form is shown lets typing replace the suggested
                // value instead of appending to it.
                form.Shown += (_, __) => box.SelectAll();
                // Callers can treat null and blank text alike as no answer; OK with only spaces
                // yields an empty string.
                return form.ShowDialog(owner) == DialogResult.OK ? box.Text.Trim() : null;
            }
        }
    }

}
