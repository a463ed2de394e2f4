/*
 * Shows a modal list of strings, each with an unticked checkbox, and returns the ones the user
 * ticked. Ask builds the dialog, runs it against the owner and reads CheckedItems only when the
 * dialog ended with OK. The select-all button sets every box at once, and Enter and Esc map to the
 * add and cancel buttons.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    // 复选式弹窗：列表里每项左边一个勾，全选 / 全不选；返回勾选项
    internal sealed class JgChecklistDialog : Form
    {
        /// <summary>
        /// CheckOnClick makes one click toggle a tick instead of first selecting the item.
        /// IntegralHeight off keeps the box at exactly 320 pixels instead of snapping to whole
        /// rows.
        /// </summary>
        private readonly CheckedListBox list = new CheckedListBox { Width = 320, Height = 320, CheckOnClick = true, IntegralHeight = false };

        private JgChecklistDialog(string title, string prompt, IEnumerable<string> items)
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
            Font = new Font("Microsoft YaHei UI", 9F);

            foreach (string item in items)
            {
                list.Items.Add(item, false);
            }
            Button all = new Button { Text = "全选", AutoSize = true };
            all.Click += (_, __) =>
            {
                // Works as a toggle: if any item is unticked, every item gets ticked, and only
                // when all are already ticked are they all cleared. With three items and one
                // ticked, check is true; pressed again, check is false. On an empty list Any is
                // false and the loop does nothing.
                bool check = System.Linq.Enumerable.Any(System.Linq.Enumerable.Range(0, list.Items.Count), i => !list.GetItemChecked(i));
                for (int i = 0; i < list.Items.Count; i++)
                {
                    list.SetItemChecked(i, check);
                }
            };
            Button ok = new Button { Text = "加入列表", DialogResult = DialogResult.OK, AutoSize = true };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };

            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            buttons.Controls.Add(all);

            TableLayoutPanel layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            layout.Controls.Add(new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(320, 0), Margin = new Padding(0, 0, 0, 6) });
            layout.Controls.Add(list);
            layout.Controls.Add(buttons);
            Controls.Add(layout);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        public static List<string> Ask(IWin32Window owner, string title, string prompt, IEnumerable<string> items)
        {
            using (JgChecklistDialog dialog = new JgChecklistDialog(title, prompt, items))
            {
                // Returns the ticked items in list order. It returns an empty list when OK is
                // pressed with nothing ticked and null on cancel, so callers must tell null from
                // empty.
                return dialog.ShowDialog(owner) == DialogResult.OK
                    ? new List<string>(System.Linq.Enumerable.Cast<string>(dialog.list.CheckedItems))
                    : null;
            }
        }
    }
}
