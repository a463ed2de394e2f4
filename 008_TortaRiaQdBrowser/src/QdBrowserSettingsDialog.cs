/*
 * Dialog form for editing a QdBrowserSettings. The constructor copies each setting into an input,
 * lays the inputs out in a three-column grid, then scales fonts and applies dark or light colours.
 * Settings builds a fresh object from whatever the inputs hold when it is read, so a caller reads
 * it after the dialog closes. The location and material rows each have a pick button that runs the
 * caller's pickCadText function and puts its text into that row's box. The theme flag has no input
 * and passes through unchanged.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.QdBrowser
{
    public sealed class QdBrowserSettingsDialog : Form
    {
        /// <summary>
        /// Optional; when null, both pick buttons are disabled and clicking does nothing.
        /// </summary>
        private readonly Func<string> pickCadText;
        /// <summary>
        /// Taken from the incoming settings and copied unchanged into Settings, since the dialog
        /// has no control for it.
        /// </summary>
        private readonly bool useDarkTheme;
        private readonly NumericUpDown radiusInput = new NumericUpDown();
        private readonly TextBox locationInput = new TextBox();
        private readonly TextBox materialInput = new TextBox();
        private readonly Button pickLocationButton = new Button();
        private readonly Button pickMaterialButton = new Button();
        private readonly CheckBox handwriteModeInput = new CheckBox();
        private readonly CheckBox showHandwriteProcessingInput = new CheckBox();
        private readonly CheckBox showHandwriteSummaryInput = new CheckBox();
        private readonly CheckBox numberAfterInput = new CheckBox();
        private readonly CheckBox showCadTitleInput = new CheckBox();

        public QdBrowserSettingsDialog(QdBrowserSettings settings, Func<string> pickCadText = null)
        {
            this.pickCadText = pickCadText;
            useDarkTheme = settings.UseDarkTheme;
            Text = "QDD设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(430, 310);
            Font = new Font("Microsoft YaHei UI", 9F);

            // Minimum and Maximum are set before Value, because NumericUpDown throws on a Value
            // outside its range.
            radiusInput.Minimum = 1M;
            radiusInput.Maximum = 10000000M;
            radiusInput.DecimalPlaces = 2;
            radiusInput.Increment = 100M;
            // Clamps into the input's range before converting, so a stored 20000000 shows as
            // 10000000 and 0.5 shows as 1.
            radiusInput.Value = (decimal)Math.Min((double)radiusInput.Maximum, Math.Max((double)radiusInput.Minimum, settings.JumpRadius));
            radiusInput.Width = 180;

            locationInput.Text = settings.Location;
            locationInput.Width = 180;
            ConfigurePickButton(this, pickCadText, pickLocationButton, locationInput);

            materialInput.Text = settings.Material;
            materialInput.Width = 180;
            ConfigurePickButton(this, pickCadText, pickMaterialButton, materialInput);

            handwriteModeInput.Text = "手写模式";
            handwriteModeInput.Checked = settings.HandwriteMode;
            handwriteModeInput.AutoSize = true;
            // Toggling handwrite mode re-enables or disables its three dependent options at once.
            handwriteModeInput.CheckedChanged += delegate { UpdateHandwriteState(); };

            showHandwriteProcessingInput.Text = "显示加工";
            showHandwriteProcessingInput.Checked = settings.ShowHandwriteProcessing;
            showHandwriteProcessingInput.AutoSize = true;

            showHandwriteSummaryInput.Text = "输出合计项";
            showHandwriteSummaryInput.Checked = settings.ShowHandwriteSummary;
            showHandwriteSummaryInput.AutoSize = true;

            numberAfterInput.Text = "编号置后";
            numberAfterInput.Checked = settings.NumberAfter;
            numberAfterInput.AutoSize = true;

            showCadTitleInput.Text = "显示\"石材下料清单\"标题";
            showCadTitleInput.Checked = settings.ShowCadTitle;
            showCadTitleInput.AutoSize = true;

            // The DialogResult on each button closes the form with that result, and AcceptButton
            // and CancelButton map Enter and Esc to them.
            Button okButton = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 76 };
            Button cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 76 };
            AcceptButton = okButton;
            CancelButton = cancelButton;

            // Rows 0 to 2 hold label, input and pick button. Rows 3 to 7 hold the check boxes, and
            // row 8 holds the OK and Cancel buttons.
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12),
                ColumnCount = 3,
                RowCount = 9
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));

            AddLabel(layout, "视口半径", 0);
            layout.Controls.Add(radiusInput, 1, 0);
            layout.SetColumnSpan(radiusInput, 2);

            AddLabel(layout, "部位", 1);
            layout.Controls.Add(locationInput, 1, 1);
            layout.Controls.Add(pickLocationButton, 2, 1);

            AddLabel(layout, "材料", 2);
            layout.Controls.Add(materialInput, 1, 2);
            layout.Controls.Add(pickMaterialButton, 2, 2);

            // Check boxes start in column 1 and span to column 2, so they line up with the text
            // inputs while the label column stays empty.
            layout.Controls.Add(handwriteModeInput, 1, 3);
            layout.Controls.Add(showHandwriteProcessingInput, 1, 4);
            layout.Controls.Add(showHandwriteSummaryInput, 1, 5);
            layout.Controls.Add(numberAfterInput, 1, 6);
            layout.Controls.Add(showCadTitleInput, 1, 7);
            layout.SetColumnSpan(handwriteModeInput, 2);
            layout.SetColumnSpan(showHandwriteProcessingInput, 2);
            layout.SetColumnSpan(showHandwriteSummaryInput, 2);
            layout.SetColumnSpan(numberAfterInput, 2);
            layout.SetColumnSpan(showCadTitleInput, 2);

            // With right-to-left flow, Cancel is added first and so sits rightmost, with OK to its
            // left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill };
            buttons.Controls.Add(cancelButton);
            buttons.Controls.Add(okButton);
            layout.Controls.Add(buttons, 0, 8);
            layout.SetColumnSpan(buttons, 3);
            Controls.Add(layout);
            // Sets the initial enabled state to match the loaded handwrite flag.
            UpdateHandwriteState();
            // Runs after every control is in the tree, so font scaling and the recursive colouring
            // reach them all.
            DpiFontScaler.ApplyTo(this, DpiFontScaler.GetDpiScale(this));
            ApplyTheme(useDarkTheme);
        }

        public QdBrowserSettings Settings
        {
            get
            {
                // Texts are trimmed; disabled check boxes still contribute their Checked values.
                return new QdBrowserSettings(
                    (double)radiusInput.Value,
                    locationInput.Text.Trim(),
                    materialInput.Text.Trim(),
                    useDarkTheme,
                    handwriteModeInput.Checked,
                    showHandwriteProcessingInput.Checked,
                    numberAfterInput.Checked,
                    showCadTitleInput.Checked,
                    showHandwriteSummaryInput.Checked);
            }
        }

        private void UpdateHandwriteState()
        {
            // The three dependent options are editable only while handwrite mode is checked.
            showHandwriteProcessingInput.Enabled = handwriteModeInput.Checked;
            showHandwriteSummaryInput.Enabled = handwriteModeInput.Checked;
            numberAfterInput.Enabled = handwriteModeInput.Checked;
        }

        // Also used by QfSettingsDialog, whose 部位/材料 inputs pick text the same way.
        internal static void ConfigurePickButton(Form dialog, Func<string> pickCadText, Button button, TextBox target)
        {
            // Used for both the location and material rows: the button fills only its own target
            // box.
            button.Text = "提取";
            button.Width = 58;
            // With no picker the button stays disabled; PickTextInto also checks for null before
            // doing anything.
            button.Enabled = pickCadText != null;
            button.Click += delegate { PickTextInto(dialog, pickCadText, target); };
        }

        private static void PickTextInto(Form dialog, Func<string> pickCadText, TextBox target)
        {
            if (pickCadText == null) return;
            // The dialog is hidden while pickCadText runs, and the finally block shows and
            // activates it again even if the picker throws.
            dialog.Hide();
            try
            {
                string text = pickCadText();
                // A null or blank result leaves the existing text untouched.
                if (!string.IsNullOrWhiteSpace(text)) target.Text = text.Trim();
            }
            finally
            {
                dialog.Show();
                dialog.Activate();
            }
        }

        private void ApplyTheme(bool dark)
        {
            Color back = dark ? Color.FromArgb(28, 28, 28) : SystemColors.Control;
            Color fore = dark ? Color.WhiteSmoke : SystemColors.ControlText;
            Color inputBack = dark ? Color.FromArgb(38, 38, 38) : SystemColors.Window;
            Color inputFore = dark ? Color.WhiteSmoke : SystemColors.WindowText;
            BackColor = back;
            ForeColor = fore;
            // Colours the form itself, then walks every child control recursively.
            foreach (Control child in Controls) ApplyTheme(child, back, fore, inputBack, inputFore);
        }

        private static void ApplyTheme(Control control, Color back, Color fore, Color inputBack, Color inputFore)
        {
            // Text boxes and numeric inputs get the input colours. Everything else, including
            // labels, buttons, check boxes and panels, gets the form colours.
            control.BackColor = control is TextBox || control is NumericUpDown ? inputBack : back;
            control.ForeColor = control is TextBox || control is NumericUpDown ? inputFore : fore;
            foreach (Control child in control.Controls) ApplyTheme(child, back, fore, inputBack, inputFore);
        }

        private static void AddLabel(TableLayoutPanel layout, string text, int row)
        {
            // Each label fills its column-0 cell and is right-aligned against its input.
            layout.Controls.Add(new Label { Text = text, TextAlign = ContentAlignment.MiddleRight, Dock = DockStyle.Fill }, 0, row);
        }
    }
}
