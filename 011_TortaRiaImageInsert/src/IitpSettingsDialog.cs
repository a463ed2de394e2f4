/*
 * Shows a modal form that collects image size, images per row, spacing, the size mode and whether
 * to label files, and exposes the result as an InsertSettings. Values are loaded from a per-user
 * registry key when the form is built. They are written back only after an OK click passes
 * validation; invalid input shows a warning and keeps the form open. The two size check boxes
 * decide which size boxes can be edited, and pressing Enter triggers OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TortaRia.ImageInsert
{
    public sealed class IitpSettingsDialog : Form
    {
        private const string RegistryPath = @"Software\HS_Toolbox\HS_INSERT_IMAGES";
        private readonly TextBox imageWidthBox;
        private readonly TextBox imageHeightBox;
        private readonly TextBox rowCountBox;
        private readonly TextBox horizontalSpacingBox;
        private readonly TextBox verticalSpacingBox;
        private readonly CheckBox actualSizeBox;
        private readonly CheckBox setSizeBox;
        private readonly CheckBox showFilenameBox;
        private readonly Button okButton;

        /// <summary>
        /// These defaults mirror the text box defaults. Settings is replaced only by a successful
        /// validation, so after a cancel it keeps these values.
        /// </summary>
        public InsertSettings Settings { get; private set; } = new InsertSettings(
            3000,
            2000,
            5,
            300,
            400,
            false,
            false,
            true);

        public IitpSettingsDialog()
        {
            Text = "批量插入图片--IITP";
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            // KeyPreview lets the form see Enter before the focused control does, and
            // ConfirmOnEnter turns it into an OK click.
            KeyPreview = true;
            ClientSize = new Size(340, 292);

            imageWidthBox = AddTextBox("图片长度(mm):", 18, "3000");
            imageHeightBox = AddTextBox("图片高度(mm):", 52, "2000");
            rowCountBox = AddTextBox("每行个数:", 86, "5");
            horizontalSpacingBox = AddTextBox("横向间距:", 120, "300");
            verticalSpacingBox = AddTextBox("竖向间距:", 154, "400");
            actualSizeBox = AddCheckBox("按实际图片尺寸", 190);
            setSizeBox = AddCheckBox("按设置尺寸插入", 216);
            showFilenameBox = AddCheckBox("显示文件名", 242);

            // DialogResult OK closes the form after the Click handler runs, unless ValidateAndSave
            // resets it to None.
            okButton = new Button { Text = "确定", Left = 170, Top = 260, Width = 70, DialogResult = DialogResult.OK };
            okButton.Click += ValidateAndSave;
            var cancelButton = new Button { Text = "取消", Left = 250, Top = 260, Width = 70, DialogResult = DialogResult.Cancel };
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            AcceptButton = okButton;
            CancelButton = cancelButton;

            actualSizeBox.CheckedChanged += (_, _) => UpdateEnabledState();
            setSizeBox.CheckedChanged += (_, _) => UpdateEnabledState();
            // Loading comes before UpdateEnabledState so the enabled boxes follow the stored check
            // box states. Font scaling comes after every control is added so ApplyTo reaches them
            // all.
            LoadSettings();
            UpdateEnabledState();
            // ApplyTo divides each non-inherited font size by the DPI scale, clamped to 1..3, with
            // a 6 pt floor. At 144 DPI the 9 pt form font becomes 6 pt.
            DpiFontScaler.ApplyTo(this, DpiFontScaler.GetDpiScale(this));
            Shown += (_, _) => ActiveControl = okButton;
            KeyDown += ConfirmOnEnter;
        }

        private TextBox AddTextBox(string label, int top, string defaultValue)
        {
            Controls.Add(new Label
            {
                Text = label,
                Left = 18,
                Top = top + 3,
                Width = 128,
                TextAlign = ContentAlignment.MiddleRight
            });
            var box = new TextBox { Left = 156, Top = top, Width = 100, Text = defaultValue };
            Controls.Add(box);
            return box;
        }

        private CheckBox AddCheckBox(string text, int top)
        {
            var box = new CheckBox { Text = text, Left = 156, Top = top, Width = 160 };
            Controls.Add(box);
            return box;
        }

        /// <summary>
        /// A missing key or value leaves the text box default in place. A check box counts as
        /// checked only for the stored string "1", and filename display defaults to on.
        /// </summary>
        private void LoadSettings()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
            {
                imageWidthBox.Text = Read(key, "image_width", imageWidthBox.Text);
                imageHeightBox.Text = Read(key, "image_height", imageHeightBox.Text);
                rowCountBox.Text = Read(key, "row_count", rowCountBox.Text);
                horizontalSpacingBox.Text = Read(key, "h_spacing", horizontalSpacingBox.Text);
                verticalSpacingBox.Text = Read(key, "v_spacing", verticalSpacingBox.Text);
                actualSizeBox.Checked = Read(key, "actual_size", "0") == "1";
                setSizeBox.Checked = Read(key, "set_size", "0") == "1";
                showFilenameBox.Checked = Read(key, "show_filename", "1") == "1";
            }
        }

        private static string Read(RegistryKey key, string name, string fallback)
        {
            // Whatever GetValue returns is turned into a string; a null key means the subkey does
            // not exist, so the fallback is used.
            return key?.GetValue(name)?.ToString() ?? fallback;
        }

        /// <summary>
        /// In actual-size mode both size boxes are disabled, and with set-size both are editable.
        /// With neither, only width is editable, because InsertPlanner then derives height from the
        /// image's aspect ratio.
        /// </summary>
        private void UpdateEnabledState()
        {
            imageWidthBox.Enabled = !actualSizeBox.Checked;
            imageHeightBox.Enabled = !actualSizeBox.Checked && setSizeBox.Checked;
        }

        /// <summary>
        /// Marking the key handled and suppressing it stops the focused control from also
        /// processing Enter.
        /// </summary>
        private void ConfirmOnEnter(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            e.Handled = true;
            e.SuppressKeyPress = true;
            okButton.PerformClick();
        }

        /// <summary>
        /// Fields are checked in order, and the first bad one shows its warning and skips the rest.
        /// Setting DialogResult to None cancels the close that the OK button would otherwise cause.
        /// </summary>
        private void ValidateAndSave(object sender, EventArgs e)
        {
            if (!TryPositiveDouble(imageWidthBox.Text, out double imageWidth, "图片长度") ||
                !TryPositiveDouble(imageHeightBox.Text, out double imageHeight, "图片高度") ||
                !TryPositiveInt(rowCountBox.Text, out int rowCount, "每行个数") ||
                !TryNonNegativeDouble(horizontalSpacingBox.Text, out double horizontal, "横向间距") ||
                !TryNonNegativeDouble(verticalSpacingBox.Text, out double vertical, "竖向间距"))
            {
                DialogResult = DialogResult.None;
                return;
            }

            Settings = new InsertSettings(
                imageWidth,
                imageHeight,
                rowCount,
                horizontal,
                vertical,
                actualSizeBox.Checked,
                setSizeBox.Checked,
                showFilenameBox.Checked);

            // The trimmed texts are stored, not parsed numbers, so the next load shows exactly
            // what passed validation. CreateSubKey opens the key or creates it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key?.SetValue("image_width", imageWidthBox.Text.Trim());
                key?.SetValue("image_height", imageHeightBox.Text.Trim());
                key?.SetValue("row_count", rowCountBox.Text.Trim());
                key?.SetValue("h_spacing", horizontalSpacingBox.Text.Trim());
                key?.SetValue("v_spacing", verticalSpacingBox.Text.Trim());
                key?.SetValue("actual_size", actualSizeBox.Checked ? "1" : "0");
                key?.SetValue("set_size", setSizeBox.Checked ? "1" : "0");
                key?.SetValue("show_filename", showFilenameBox.Checked ? "1" : "0");
            }
        }

        /// <summary>
        /// Parsing uses the invariant culture, so only '.' is a decimal point: "1.5" passes and
        /// "1,5" fails. Zero and negative values are rejected.
        /// </summary>
        private static bool TryPositiveDouble(string text, out double value, string label)
        {
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                value > 0)
            {
                return true;
            }

            MessageBox.Show(label + "请输入大于 0 的数字。", "IITP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Same as TryPositiveDouble except that 0 is accepted, so spacing may be zero.
        /// </summary>
        private static bool TryNonNegativeDouble(string text, out double value, string label)
        {
            if (double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
                value >= 0)
            {
                return true;
            }

            MessageBox.Show(label + "请输入不小于 0 的数字。", "IITP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// This is an integer-only parse: "2.5" fails and 0 is rejected.
        /// </summary>
        private static bool TryPositiveInt(string text, out int value, string label)
        {
            if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) &&
                value > 0)
            {
                return true;
            }

            MessageBox.Show(label + "请输入大于 0 的整数。", "IITP", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }
}
