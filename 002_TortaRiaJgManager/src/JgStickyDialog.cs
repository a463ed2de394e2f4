/*
 * Edits one row's sticky-strip width in a modal dialog and returns the normalized text. The box
 * starts with the row's current width, normalized. OK closes the dialog only after
 * JgMeasure.IsValidWidth accepts the text; an invalid entry shows the format hint and leaves the
 * dialog open for correction.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    // 加工名称的粘条设置：写法 30 / 30 50*2。
    internal sealed class JgStickyDialog : Form
    {
        private readonly TextBox widthBox = new TextBox { Width = 200 };

        private JgStickyDialog(JgRow row)
        {
            // The title falls back to a placeholder when the row has no name, and trims the name
            // otherwise.
            Text = "粘条设置 - " + (string.IsNullOrWhiteSpace(row.Name) ? "(未填加工名称)" : row.Name.Trim());
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(10);
            Font = new Font("Microsoft YaHei UI", 9F);

            widthBox.Text = JgMeasure.NormalizeWidth(row.StickyWidth);
            Label hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                Margin = new Padding(0, 8, 0, 8),
                Text = "填写后，这种加工线所在的边按此宽度粘条，材料用编号的主材料。\n"
                    + "多条用空格分开，*后为条数，例如 30 50*2。留空表示不粘条。\n"
                    + "编号在 SZ 里设了粘条时：SZ 限定了加工名称的行只管对应的边，没限定的行管全部粘条边；"
                    + "SZ 没管到的边才按这里的宽度算。同名加工共用这个设置。"
            };
            // OK has no DialogResult of its own. Setting it in the click handler is what closes
            // the modal dialog, and that happens only after validation passes.
            Button ok = new Button { Text = "确定", AutoSize = true };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            ok.Click += (_, __) =>
            {
                if (!JgMeasure.IsValidWidth(widthBox.Text))
                {
                    MessageBox.Show(this, "粘条宽度写法：30，或多条 30 50*2。", "加工管理器", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                DialogResult = DialogResult.OK;
            };
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            FlowLayoutPanel row1 = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0) };
            row1.Controls.Add(new Label { Text = "粘条宽度:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
            row1.Controls.Add(widthBox);
            TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            layout.Controls.Add(row1);
            layout.Controls.Add(hint);
            layout.Controls.Add(buttons);
            Controls.Add(layout);

            // Because OK is the AcceptButton, pressing Enter runs the same validation as clicking
            // it.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        // 返回 null = 取消；返回 "" = 清掉粘条
        public static string Ask(IWin32Window owner, JgRow row)
        {
            using (JgStickyDialog dialog = new JgStickyDialog(row))
            {
                // The text is normalized again on the way out with the same
                // JgMeasure.NormalizeWidth that JgDrawingStore applies before writing.
                return dialog.ShowDialog(owner) == DialogResult.OK ? JgMeasure.NormalizeWidth(dialog.widthBox.Text) : null;
            }
        }
    }
}
