/*
 * Asks for one line of text in a small modal dialog pre-filled with a given value. It returns the
 * trimmed text on OK and null on cancel.
 */
using System;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    // 小型输入弹窗
    internal sealed class JgInputDialog : Form
    {
        /// <summary>
        /// The box has a fixed width, and AutoSize with GrowAndShrink fits the dialog around it and
        /// the prompt.
        /// </summary>
        private readonly TextBox textBox = new TextBox { Width = 240 };

        private JgInputDialog(string title, string prompt, string value)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(10);

            textBox.Text = value;
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, AutoSize = true };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            layout.Controls.Add(new Label { Text = prompt, AutoSize = true });
            layout.Controls.Add(textBox);
            layout.Controls.Add(buttons);
            Controls.Add(layout);

            // Enter and Esc trigger OK and Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public static string Ask(IWin32Window owner, string title, string prompt, string value)
        {
            using (JgInputDialog dialog = new JgInputDialog(title, prompt, value))
            {
                // A blank or all-space entry confirmed with OK returns an empty string, not null,
                // so only null means the user backed out.
                return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.textBox.Text.Trim() : null;
            }
        }
    }
}
