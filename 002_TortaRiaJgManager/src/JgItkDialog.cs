/*
 * Shows a modal dialog for inserting blocks beside numbered labels. The dialog is pre-filled from
 * the stored JgItkOptions. Ask loads the options and builds the form from them. After OK, it
 * copies the radio buttons and numeric boxes back onto that same options object, saves it and
 * returns it. Cancel or closing the dialog returns null and saves nothing. The constructor stacks
 * two radio groups, a label/value grid, a hint and an OK/Cancel row in one single-column table.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    internal sealed class JgItkDialog : Form
    {
        /// <summary>
        /// WinForms makes radio buttons exclusive per parent container. The four position buttons
        /// share one group panel and the two order buttons share another, so one choice in each set
        /// stays independent of the other set.
        /// </summary>
        private readonly RadioButton up = new RadioButton { Text = "上↑", AutoSize = true };
        private readonly RadioButton down = new RadioButton { Text = "下↓", AutoSize = true };
        private readonly RadioButton left = new RadioButton { Text = "左←", AutoSize = true };
        private readonly RadioButton right = new RadioButton { Text = "右→", AutoSize = true };
        private readonly RadioButton vertical = new RadioButton { Text = "↑上下↓", AutoSize = true };
        private readonly RadioButton horizontal = new RadioButton { Text = "←左右→", AutoSize = true };
        /// <summary>
        /// Stored options must lie inside these Minimum..Maximum ranges, because assigning Value
        /// outside them in the constructor throws ArgumentOutOfRangeException.
        /// </summary>
        private readonly NumericUpDown count = new NumericUpDown { Minimum = 1, Maximum = 100, Width = 80 };
        private readonly NumericUpDown textGap = new NumericUpDown { Minimum = -100000, Maximum = 100000, Width = 80 };
        private readonly NumericUpDown blockGap = new NumericUpDown { Minimum = -100000, Maximum = 100000, Width = 80 };

        private JgItkDialog(string blockName, JgItkOptions options)
        {
            Text = "按编号批量插入图块 - " + blockName;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(10);
            Font = new Font("Microsoft YaHei UI", 9F);

            // An unknown Position code leaves all four buttons unchecked. If none is checked when
            // OK is pressed, Ask falls through to "z", the same code the left button maps to.
            up.Checked = options.Position == "s";
            down.Checked = options.Position == "x";
            left.Checked = options.Position == "z";
            right.Checked = options.Position == "y";
            // Any Order other than "zy" selects vertical, so exactly one of these two buttons
            // starts checked.
            vertical.Checked = options.Order != "zy";
            horizontal.Checked = options.Order == "zy";
            count.Value = options.Count;
            textGap.Value = options.TextGap;
            blockGap.Value = options.BlockGap;

            var positionGroup = Group("相对编号的位置", up, down, left, right);
            var orderGroup = Group("图块排列顺序(多块时)", vertical, horizontal);
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Margin = new Padding(0, 6, 0, 0) };
            AddRow(grid, "图块个数", count);
            AddRow(grid, "与编号间距", textGap);
            AddRow(grid, "图块间距(多块时)", blockGap);
            var tip = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(320, 0),
                Margin = new Padding(0, 6, 0, 6),
                Text = "确定后到图中选择编号文字（图层名含“编号”或“bh”），每个编号旁插入图块，图层为“加工图块”。与 ITK 命令的位置规则相同。"
            };
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            // With right-to-left flow, the first-added cancel button sits at the right edge and OK
            // appears to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            root.Controls.Add(positionGroup);
            root.Controls.Add(orderGroup);
            root.Controls.Add(grid);
            root.Controls.Add(tip);
            root.Controls.Add(buttons);
            Controls.Add(root);
            // Enter triggers OK and Esc triggers cancel. Each button's DialogResult closes the
            // modal form with that result.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// Puts the radio buttons in a non-wrapping horizontal flow inside an auto-sizing group
        /// box, so each set stays on one line as one exclusive choice.
        /// </summary>
        private static GroupBox Group(string title, params RadioButton[] items)
        {
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
            flow.Controls.AddRange(items);
            return new GroupBox
            {
                Text = title,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Fill,
                Padding = new Padding(6),
                Controls = { flow }
            };
        }

        /// <summary>
        /// Adds a caption and its input as consecutive cells. In the two-column table they sit side
        /// by side, and the next pair starts a new row.
        /// </summary>
        private static void AddRow(TableLayoutPanel table, string label, Control input)
        {
            table.Controls.Add(new Label { Text = label + ":", AutoSize = true, Margin = new Padding(0, 6, 6, 0) });
            table.Controls.Add(input);
        }

        public static JgItkOptions Ask(IWin32Window owner, string blockName)
        {
            var options = JgItkOptions.Load();
            using (var dialog = new JgItkDialog(blockName, options))
            {
                if (dialog.ShowDialog(owner) != DialogResult.OK)
                    return null;

                // Checks up, down and right in turn, then falls back to "z". These are the same
                // codes the constructor maps to up, down, right and left.
                options.Position = dialog.up.Checked ? "s" : dialog.down.Checked ? "x" : dialog.right.Checked ? "y" : "z";
                // Vertical is written as "sx", so after one confirmed run any unrecognised stored
                // order becomes "sx".
                options.Order = dialog.horizontal.Checked ? "zy" : "sx";
                // NumericUpDown values are decimals. Within the 1–100 and ±100000 ranges they fit
                // in int.
                options.Count = (int)dialog.count.Value;
                options.TextGap = (int)dialog.textGap.Value;
                options.BlockGap = (int)dialog.blockGap.Value;
                // Saving before returning lets the next Ask pre-fill with these choices.
                options.Save();
                return options;
            }
        }
    }
}
