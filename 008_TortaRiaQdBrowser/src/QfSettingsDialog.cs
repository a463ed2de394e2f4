using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.QdBrowser
{
    /// <summary>
    /// Modal editor for QfSettings; the caller reads Settings after an OK result. The options whose
    /// meaning the QF code reads get their own inputs; every other key is edited as text in the
    /// list below them.
    /// </summary>
    public sealed class QfSettingsDialog : Form
    {
        private readonly QfSettings settings;
        private readonly Func<string> pickCadText;
        private readonly TextBox locationInput = new TextBox();
        private readonly TextBox materialInput = new TextBox();
        private readonly TextBox thicknessInput = new TextBox();
        private readonly TextBox stickyWidthInput = new TextBox();
        private readonly TextBox marginInput = new TextBox();
        private readonly Button pickLocationButton = new Button();
        private readonly Button pickMaterialButton = new Button();
        private readonly DataGridView otherInput = new DataGridView();

        /// <summary>The flag options: key and label. A checked box stores "1", a clear one "0".</summary>
        private static readonly (string Key, string Label)[] FlagOptions =
        {
            ("E2", "C#高速模式（不调用QD核心）"),
            ("A87", "结果输出到清单面板（不插入表格）"),
            ("A10", "长边作为长度"),
            ("A72", "不限编号图层"),
            ("A44", "加工线搜索外扩"),
            ("A74", "按加工线长度统计"),
            ("A75", "粘条面积按加工线统计"),
        };

        private readonly Dictionary<string, CheckBox> flagInputs = new Dictionary<string, CheckBox>(StringComparer.Ordinal);

        /// <summary>Keys that have their own inputs above and are left out of the list.</summary>
        private static readonly HashSet<string> OwnInputKeys = new HashSet<string>(
            new[] { "A4", "A04", "A05", "A6", "A45" }.Concat(FlagOptions.Select(option => option.Key)),
            StringComparer.Ordinal);

        public QfSettingsDialog(QfSettings settings, Func<string> pickCadText = null)
        {
            this.settings = settings ?? QfSettings.Default;
            this.pickCadText = pickCadText;
            Text = "QF设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(460, 640);
            Font = new Font("Microsoft YaHei UI", 9F);

            locationInput.Text = this.settings.Get("A4", "");
            locationInput.Width = 200;
            QdBrowserSettingsDialog.ConfigurePickButton(this, pickCadText, pickLocationButton, locationInput);
            materialInput.Text = this.settings.Get("A04", "");
            materialInput.Width = 200;
            QdBrowserSettingsDialog.ConfigurePickButton(this, pickCadText, pickMaterialButton, materialInput);
            thicknessInput.Text = this.settings.Get("A05", "");
            stickyWidthInput.Text = this.settings.Get("A6", "");
            marginInput.Text = this.settings.Get("A45", "");

            Button okButton = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 76 };
            Button cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 76 };
            AcceptButton = okButton;
            CancelButton = cancelButton;

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 3,
                RowCount = 6 + FlagOptions.Length + 2
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));

            int row = 0;
            AddRow(layout, "部位", locationInput, pickLocationButton, row++);
            AddRow(layout, "材料", materialInput, pickMaterialButton, row++);
            AddRow(layout, "厚度", thicknessInput, null, row++);
            AddRow(layout, "粘条宽度", stickyWidthInput, null, row++);
            AddRow(layout, "外扩距离", marginInput, null, row++);
            foreach (var option in FlagOptions)
            {
                CheckBox input = new CheckBox { Text = option.Label, Checked = this.settings.Get(option.Key, "") == "1", AutoSize = true };
                flagInputs[option.Key] = input;
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
                layout.Controls.Add(input, 1, row);
                layout.SetColumnSpan(input, 2);
                row++;
            }

            // The remaining keys, in the order QfSettings lists them, as key and text value.
            otherInput.Dock = DockStyle.Fill;
            otherInput.AllowUserToAddRows = false;
            otherInput.AllowUserToDeleteRows = false;
            otherInput.RowHeadersVisible = false;
            otherInput.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            otherInput.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "参数", ReadOnly = true, FillWeight = 30 });
            otherInput.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "值", FillWeight = 70 });
            foreach (string key in this.settings.Keys.Where(key => !OwnInputKeys.Contains(key)))
            {
                otherInput.Rows.Add(key, this.settings.Get(key, ""));
            }
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            layout.Controls.Add(otherInput, 0, row);
            layout.SetColumnSpan(otherInput, 3);
            row++;

            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            layout.Controls.Add(buttons, 0, row);
            layout.SetColumnSpan(buttons, 3);
            Controls.Add(layout);
            DpiFontScaler.ApplyTo(this, DpiFontScaler.GetDpiScale(this));
        }

        /// <summary>
        /// Built fresh on each read, with text trimmed, so cancelling never changes the caller's
        /// instance. Keys not shown keep their values.
        /// </summary>
        public QfSettings Settings
        {
            get
            {
                var pairs = new List<(string Key, string Value)>
                {
                    ("A4", locationInput.Text.Trim()),
                    ("A04", materialInput.Text.Trim()),
                    ("A05", thicknessInput.Text.Trim()),
                    ("A6", stickyWidthInput.Text.Trim()),
                    ("A45", marginInput.Text.Trim()),
                };
                pairs.AddRange(flagInputs.Select(pair => (pair.Key, pair.Value.Checked ? "1" : "0")));
                foreach (DataGridViewRow gridRow in otherInput.Rows)
                {
                    pairs.Add((Convert.ToString(gridRow.Cells[0].Value) ?? string.Empty, (Convert.ToString(gridRow.Cells[1].Value) ?? string.Empty).Trim()));
                }
                return settings.With(pairs.ToArray());
            }
        }

        private static void AddRow(TableLayoutPanel layout, string label, Control input, Control button, int row)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.Controls.Add(new Label { Text = label, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, row);
            input.Dock = DockStyle.Fill;
            layout.Controls.Add(input, 1, row);
            if (button != null) layout.Controls.Add(button, 2, row);
            else layout.SetColumnSpan(input, 2);
        }
    }
}
