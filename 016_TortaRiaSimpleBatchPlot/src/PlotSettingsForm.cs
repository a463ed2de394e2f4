/*
 * Shows a modal WinForms dialog that edits batch-plot settings kept in numbered profiles, and
 * turns the current control state into a PlotOptions value. The constructor builds and positions
 * the controls, wires their events, and then loads the active profile through ApplySettings. While
 * applyingSettings is set, programmatic changes do not trigger profile switches, paper refreshes
 * or file-name rewrites. The paper list depends on the output target and the chosen printer.
 * RefreshPaperChoices rebuilds that list and remembers the last pick for each target/printer
 * context. Settings are saved to the active profile on OK, on a profile switch and on closing, and
 * a failed save keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.SimpleBatchPlot
{
    public sealed class PlotSettingsForm : Form
    {
        private readonly string drawingPath;
        /// <summary>
        /// Persists per-profile settings; when none is passed in, a store on
        /// HsPpSettings.RegistryPath is created.
        /// </summary>
        private readonly HsPpProfileStore profileStore;
        /// <summary>
        /// Maps a printer name to the papers it offers; it is only called for names found in
        /// installedPrinters, and defaults to an empty list.
        /// </summary>
        private readonly Func<string, IReadOnlyList<PaperSizeSpec>> paperProvider;
        /// <summary>
        /// Case-insensitive set of printer names used to validate the printer choice and to decide
        /// whether the paper provider may be queried.
        /// </summary>
        private readonly HashSet<string> installedPrinters;
        /// <summary>
        /// Set while ApplySettings or a profile revert writes to controls, so event handlers can
        /// tell programmatic changes from user input.
        /// </summary>
        private bool applyingSettings;
        /// <summary>
        /// One-based profile number; profileRadioButtons is indexed with activeProfile - 1.
        /// </summary>
        private int activeProfile;
        /// <summary>
        /// Set while UpdateFileNamePreview rewrites the file name box, so its TextChanged handler
        /// does not treat that write as user typing.
        /// </summary>
        private bool updatingFileName;
        private readonly RadioButton frameBlocksRadioButton = new RadioButton { Text = "选择图框块(图框/TK)", AutoSize = true };
        private readonly RadioButton autoGroupsRadioButton = new RadioButton { Text = "自动分组选择对象", AutoSize = true };
        /// <summary>
        /// Each radio pair sits in its own panel so page source and output mode are exclusive
        /// within the pair but independent of each other.
        /// </summary>
        private readonly Panel pageSourcePanel = new Panel { Left = 105, Top = 14, Width = 300, Height = 55 };
        private readonly TextBox groupGapTextBox = new TextBox { Width = 80 };
        private readonly RadioButton pdfModeRadioButton = new RadioButton { Text = "打印成PDF", AutoSize = true };
        private readonly RadioButton paperModeRadioButton = new RadioButton { Text = "打印到纸张", AutoSize = true };
        private readonly Panel outputModePanel = new Panel { Left = 105, Top = 104, Width = 300, Height = 26 };
        private readonly ComboBox printerComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
        private readonly TextBox printCopiesTextBox = new TextBox { Width = 60 };
        private readonly ComboBox paperComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 425, DropDownWidth = 500 };
        private readonly ComboBox plotStyleComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        private readonly TextBox marginTextBox = new TextBox { Width = 60 };
        private readonly TextBox baseFileNameTextBox = new TextBox { Width = 180 };
        private readonly CheckBox mergePdfCheckBox = new CheckBox { Text = "合并 PDF", AutoSize = true };
        private readonly CheckBox addDateCheckBox = new CheckBox { Text = "增加日期", AutoSize = true };
        private readonly ComboBox outputFolderModeComboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 125 };
        private readonly TextBox outputFolderTextBox = new TextBox { Width = 270 };
        private readonly CheckBox openOutputFolderCheckBox = new CheckBox { Text = "打开所在文件夹", AutoSize = true };
        private readonly CheckBox openPdfFileCheckBox = new CheckBox { Text = "打开 PDF 文件", AutoSize = true };
        /// <summary>
        /// One radio button per profile, built in the constructor; the count comes from the store.
        /// </summary>
        private readonly RadioButton[] profileRadioButtons = new RadioButton[HsPpProfileStore.ProfileCount];
        private readonly Label paperStatusLabel = new Label { Left = 18, Top = 418, Width = 524, Height = 48, ForeColor = Color.Firebrick };
        /// <summary>
        /// Storage name of the paper last requested or picked; CaptureSettings falls back to it
        /// when the combo has no selection, so a paper missing from the current list is still
        /// saved.
        /// </summary>
        private string requestedPaperName = string.Empty;
        /// <summary>
        /// Key for paperSelections: "PDF" in PDF mode, otherwise "Printer:" followed by the printer
        /// name.
        /// </summary>
        private string paperContext = string.Empty;
        /// <summary>
        /// File name as the user typed it, without the date suffix shown in the text box.
        /// </summary>
        private string baseFileName = string.Empty;
        /// <summary>
        /// Date suffix currently appended in the text box, or empty when the date option is off.
        /// </summary>
        private string displayedDateSuffix = string.Empty;
        /// <summary>
        /// Remembers the last paper picked in each paper context, so switching between PDF and
        /// printers, or between printers, restores the earlier choice.
        /// </summary>
        private readonly Dictionary<string, string> paperSelections = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public PlotSettingsForm(
            IEnumerable<string> plotStyles,
            string drawingPath,
            Func<string, IReadOnlyList<PaperSizeSpec>> paperProvider = null,
            HsPpProfileStore profileStore = null,
            IEnumerable<string> printers = null)
        {
            this.drawingPath = drawingPath ?? string.Empty;
            // The fallback provider returns no papers, so paper mode shows the "no papers read"
            // status until a real provider is given.
            this.paperProvider = paperProvider ?? delegate { return Array.Empty<PaperSizeSpec>(); };
            this.profileStore = profileStore ?? new HsPpProfileStore(HsPpSettings.RegistryPath);
            // When no printer list is passed in, the system's installed printers are enumerated.
            installedPrinters = new HashSet<string>(printers ?? GetPrinters(), StringComparer.OrdinalIgnoreCase);
            activeProfile = this.profileStore.ActiveProfile;
            Text = "HS_PP 批量打印";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(560, 520);
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            pageSourcePanel.Controls.AddRange(new Control[] { frameBlocksRadioButton, autoGroupsRadioButton });
            outputModePanel.Controls.AddRange(new Control[] { pdfModeRadioButton, paperModeRadioButton });
            plotStyleComboBox.Items.AddRange(PlotStyleSelector.Clean(plotStyles).Cast<object>().ToArray());
            printerComboBox.Items.AddRange(installedPrinters.OrderBy(delegate(string name) { return name; }, StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray());
            outputFolderModeComboBox.Items.AddRange(new object[]
            {
                "图纸目录",
                "图纸目录\\PDF",
                "桌面",
                "自定义"
            });
            Button browseButton = new Button { Text = "...", Width = 32 };
            browseButton.Click += delegate { BrowseOutputFolder(); };
            Button okButton = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 80 };
            Button cancelButton = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 80 };
            // Resetting DialogResult to None keeps the form open when validation or saving fails;
            // otherwise the OK button's DialogResult closes it.
            okButton.Click += delegate(object sender, EventArgs args) { if (!TrySaveSettings()) DialogResult = DialogResult.None; };
            AcceptButton = okButton;
            CancelButton = cancelButton;
            Controls.AddRange(new Control[]
            {
                CreateLabel("页面来源", 18, 18), pageSourcePanel,
                CreateLabel("分组间距", 18, 75), groupGapTextBox,
                CreateLabel("输出方式", 18, 110), outputModePanel,
                CreateLabel("打印机", 18, 145), printerComboBox,
                CreateLabel("纸张", 18, 180), paperComboBox,
                CreateLabel("打印样式", 250, 215), plotStyleComboBox,
                CreateLabel("份数", 18, 215), printCopiesTextBox,
                CreateLabel("边距%", 18, 250), marginTextBox,
                CreateLabel("文件名", 18, 285), baseFileNameTextBox, addDateCheckBox,
                mergePdfCheckBox,
                CreateLabel("保存位置", 18, 320), outputFolderModeComboBox, outputFolderTextBox, browseButton,
                openOutputFolderCheckBox, openPdfFileCheckBox,
                okButton, cancelButton
            });
            groupGapTextBox.Left = 105; groupGapTextBox.Top = 71;
            frameBlocksRadioButton.Left = 0; frameBlocksRadioButton.Top = 2;
            autoGroupsRadioButton.Left = 0; autoGroupsRadioButton.Top = 29;
            pdfModeRadioButton.Left = 0; pdfModeRadioButton.Top = 4;
            paperModeRadioButton.Left = 115; paperModeRadioButton.Top = 4;
            printerComboBox.Left = 105; printerComboBox.Top = 141;
            paperComboBox.Left = 105; paperComboBox.Top = 176;
            plotStyleComboBox.Left = 330; plotStyleComboBox.Top = 211;
            printCopiesTextBox.Left = 105; printCopiesTextBox.Top = 211;
            marginTextBox.Left = 105; marginTextBox.Top = 246;
            baseFileNameTextBox.Left = 105; baseFileNameTextBox.Top = 281;
            addDateCheckBox.Left = 300; addDateCheckBox.Top = 284;
            mergePdfCheckBox.Left = 410; mergePdfCheckBox.Top = 284;
            outputFolderModeComboBox.Left = 105; outputFolderModeComboBox.Top = 316;
            outputFolderTextBox.Left = 235; outputFolderTextBox.Top = 316;
            browseButton.Left = 510; browseButton.Top = 315;
            openOutputFolderCheckBox.Left = 105; openOutputFolderCheckBox.Top = 353;
            openPdfFileCheckBox.Left = 250; openPdfFileCheckBox.Top = 353;
            okButton.Left = 375; okButton.Top = 390;
            cancelButton.Left = 465; cancelButton.Top = 390;
            // Every control added so far moves down 40 pixels to make room for the profile row.
            // The profile panel and label are added afterwards, so they are not moved, and
            // OK/Cancel are then placed explicitly.
            foreach (Control control in Controls) control.Top += 40;
            okButton.Top = 475; cancelButton.Top = 475;
            Panel profilePanel = new Panel { Left = 105, Top = 9, Width = 440, Height = 28 };
            for (int i = 0; i < profileRadioButtons.Length; i++)
            {
                // The profile number is captured per iteration, so each radio's handler switches
                // to its own profile and not to the final loop value.
                int profile = i + 1;
                RadioButton radio = new RadioButton { Text = "配置" + profile, Left = i * 86, Top = 3, AutoSize = true };
                profileRadioButtons[i] = radio;
                // CheckedChanged fires on both the radio being unchecked and the one being
                // checked, so only the newly checked one acts. Checks made under applyingSettings
                // are ignored.
                radio.CheckedChanged += delegate { if (radio.Checked && !applyingSettings) SwitchProfile(profile); };
                profilePanel.Controls.Add(radio);
            }
            Controls.AddRange(new Control[] { CreateLabel("配置", 18, 8), profilePanel, paperStatusLabel });
            frameBlocksRadioButton.CheckedChanged += delegate { UpdateModeControls(); };
            autoGroupsRadioButton.CheckedChanged += delegate { UpdateModeControls(); };
            // Only the radio that becomes checked refreshes papers, so switching mode rebuilds the
            // list once rather than twice.
            pdfModeRadioButton.CheckedChanged += delegate { if (!applyingSettings && pdfModeRadioButton.Checked) RefreshPaperChoices(); UpdateModeControls(); };
            paperModeRadioButton.CheckedChanged += delegate { if (!applyingSettings && paperModeRadioButton.Checked) RefreshPaperChoices(); UpdateModeControls(); };
            // A printer change matters only in paper mode; in PDF mode the list does not depend on
            // the printer.
            printerComboBox.SelectedIndexChanged += delegate { if (!applyingSettings && paperModeRadioButton.Checked) RefreshPaperChoices(); };
            paperComboBox.SelectedIndexChanged += delegate
            {
                PaperSizeSpec paper = paperComboBox.SelectedItem as PaperSizeSpec;
                if (paper != null)
                {
                    // Records the user's pick so it is what gets saved and requested, even if a
                    // later list rebuild no longer contains it.
                    requestedPaperName = paper.StorageName;
                    paperStatusLabel.Text = string.Empty;
                }
            };
            outputFolderModeComboBox.SelectedIndexChanged += delegate { UpdateOutputFolderText(); };
            addDateCheckBox.CheckedChanged += delegate { if (!applyingSettings) UpdateFileNamePreview(); };
            baseFileNameTextBox.TextChanged += delegate
            {
                if (applyingSettings || updatingFileName) return;
                string text = baseFileNameTextBox.Text;
                // Strips the displayed date suffix so baseFileName keeps only the user's part. For
                // example, if the text is "Plan" followed by the current "_" plus eight-digit
                // suffix, baseFileName becomes "Plan". If an edit breaks the suffix, the whole
                // text becomes the base and the suffix is appended again.
                baseFileName = displayedDateSuffix.Length > 0 && text.EndsWith(displayedDateSuffix, StringComparison.Ordinal)
                    ? text.Substring(0, text.Length - displayedDateSuffix.Length) : text;
                UpdateFileNamePreview();
            };
            // Closing by any route, including Cancel, saves the current state to the active
            // profile. A failed save cancels the close.
            FormClosing += delegate(object sender, FormClosingEventArgs args) { if (!SaveCurrentProfile()) args.Cancel = true; };
            Shown += delegate { okButton.Focus(); };
            KeyDown += delegate(object sender, KeyEventArgs args)
            {
                // Space stays a toggle for check boxes and radios and types into text boxes;
                // elsewhere Enter and Space both press OK.
                if (args.KeyCode == Keys.Space && (ActiveControl is TextBoxBase || ActiveControl is CheckBox || ActiveControl is RadioButton))
                    return;
                // Marking the key handled and suppressing it stops the focused control, such as a
                // combo box, from also reacting to Enter or Space.
                if (args.KeyCode != Keys.Return && args.KeyCode != Keys.Space) return;
                args.Handled = true;
                args.SuppressKeyPress = true;
                okButton.PerformClick();
            };
            // Loading runs after all handlers are wired. ApplySettings guards them with
            // applyingSettings, and its own RefreshPaperChoices call builds the initial paper
            // list.
            ApplySettings(this.profileStore.Load(activeProfile));
            DpiFontScaler.ApplyTo(this, DpiFontScaler.GetDpiScale(this), DpiFontScaler.CompactMinFontSize);
        }

        /// <summary>
        /// Builds the plot request from the controls as they are now. It throws
        /// InvalidOperationException when no paper is selected, and unparsable numbers fall back to
        /// defaults.
        /// </summary>
        public PlotOptions ToOptions()
        {
            PlotOutputMode outputMode = autoGroupsRadioButton.Checked ? PlotOutputMode.AutoGroups : PlotOutputMode.FrameBlocks;
            PlotTarget target = paperModeRadioButton.Checked ? PlotTarget.Paper : PlotTarget.Pdf;
            // SelectedIndex is -1 when nothing is selected; Math.Max maps that to the first folder
            // mode.
            OutputFolderMode folderMode = (OutputFolderMode)Math.Max(0, outputFolderModeComboBox.SelectedIndex);
            string outputFolder = OutputPathService.ResolveOutputFolder(folderMode, outputFolderTextBox.Text, drawingPath);
            return new PlotOptions(
                outputMode,
                target,
                ParseDouble(groupGapTextBox.Text, AutoGroupService.DefaultGap),
                (paperComboBox.SelectedItem as PaperSizeSpec) ?? throw new InvalidOperationException("请选择打印机支持的纸张。"),
                Convert.ToString(plotStyleComboBox.SelectedItem, CultureInfo.InvariantCulture) ?? string.Empty,
                ParseDouble(marginTextBox.Text, 1),
                mergePdfCheckBox.Checked,
                baseFileName,
                Convert.ToString(printerComboBox.SelectedItem, CultureInfo.InvariantCulture) ?? string.Empty,
                ParseInt(printCopiesTextBox.Text, 1),
                folderMode,
                outputFolder,
                openOutputFolderCheckBox.Checked,
                openPdfFileCheckBox.Checked,
                addDateCheckBox.Checked);
        }

        private static Label CreateLabel(string text, int left, int top)
        {
            // Labels are drawn 4 pixels below the given top so their text lines up with the text
            // boxes and combos placed at the same row.
            return new Label { Text = text, Left = left, Top = top + 4, Width = 80, AutoSize = false };
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" gives 1.5 while "1,5" fails and returns the
        /// fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double result)
                ? result : fallback;
        }

        private static int ParseInt(string text, int fallback)
        {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
                ? result : fallback;
        }

        /// <summary>
        /// Installed printer names, sorted case-insensitively.
        /// </summary>
        private static IReadOnlyList<string> GetPrinters()
        {
            return PrinterSettings.InstalledPrinters.Cast<string>()
                .OrderBy(delegate(string name) { return name; }, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// PDF mode enables the margin, file name, merge, folder and open-after options. Paper mode
        /// enables only printer and copies. The group gap applies only to automatic grouping.
        /// </summary>
        private void UpdateModeControls()
        {
            bool pdf = pdfModeRadioButton.Checked;
            groupGapTextBox.Enabled = autoGroupsRadioButton.Checked;
            printerComboBox.Enabled = !pdf;
            printCopiesTextBox.Enabled = !pdf;
            marginTextBox.Enabled = pdf;
            baseFileNameTextBox.Enabled = pdf;
            addDateCheckBox.Enabled = pdf;
            mergePdfCheckBox.Enabled = pdf;
            outputFolderModeComboBox.Enabled = pdf;
            // Only the Custom entry ("自定义") takes a typed folder.
            outputFolderTextBox.Enabled = pdf && Math.Max(0, outputFolderModeComboBox.SelectedIndex) == (int)OutputFolderMode.Custom;
            openOutputFolderCheckBox.Enabled = pdf;
            openPdfFileCheckBox.Enabled = pdf;
        }

        /// <summary>
        /// Ignored while applying settings, because ApplySettings sets the folder text itself after
        /// setting the mode.
        /// </summary>
        private void UpdateOutputFolderText()
        {
            if (applyingSettings) return;
            OutputFolderMode mode = (OutputFolderMode)Math.Max(0, outputFolderModeComboBox.SelectedIndex);
            // For non-custom modes the box shows the folder the mode resolves to. In Custom mode
            // the typed text is left as it is.
            if (mode != OutputFolderMode.Custom) outputFolderTextBox.Text = OutputPathService.ResolveOutputFolder(mode, outputFolderTextBox.Text, drawingPath);
            UpdateModeControls();
        }

        private void BrowseOutputFolder()
        {
            // The browser opens at the folder currently in the text box.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = outputFolderTextBox.Text })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    // Selecting Custom first makes UpdateOutputFolderText leave the box alone, and
                    // the chosen path then replaces the text.
                    outputFolderModeComboBox.SelectedIndex = (int)OutputFolderMode.Custom;
                    outputFolderTextBox.Text = dialog.SelectedPath;
                }
        }

        /// <summary>
        /// Runs when OK is pressed. In paper mode the printer must be installed, because a saved
        /// but uninstalled printer can still appear in the list. A paper must be selected in either
        /// mode. Only then is the profile saved.
        /// </summary>
        private bool TrySaveSettings()
        {
            if (paperModeRadioButton.Checked && !installedPrinters.Contains(printerComboBox.Text))
            {
                MessageBox.Show(this, "请选择已安装的打印机。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                printerComboBox.Focus();
                return false;
            }
            if (!(paperComboBox.SelectedItem is PaperSizeSpec))
            {
                MessageBox.Show(this, "请选择打印机支持的纸张。", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                paperComboBox.Focus();
                return false;
            }
            return SaveCurrentProfile();
        }

        /// <summary>
        /// Snapshot of the controls in the form the profile store saves. When no paper is selected,
        /// requestedPaperName keeps the earlier choice instead of losing it.
        /// </summary>
        private HsPpSettings CaptureSettings()
        {
            return new HsPpSettings(
                autoGroupsRadioButton.Checked ? PlotOutputMode.AutoGroups : PlotOutputMode.FrameBlocks,
                paperModeRadioButton.Checked ? PlotTarget.Paper : PlotTarget.Pdf,
                ParseDouble(groupGapTextBox.Text, AutoGroupService.DefaultGap),
                (paperComboBox.SelectedItem as PaperSizeSpec)?.StorageName ?? requestedPaperName,
                plotStyleComboBox.Text,
                ParseDouble(marginTextBox.Text, HsPpSettings.Default.MarginPercent),
                mergePdfCheckBox.Checked,
                baseFileName,
                printerComboBox.Text,
                ParseInt(printCopiesTextBox.Text, 1),
                (OutputFolderMode)Math.Max(0, outputFolderModeComboBox.SelectedIndex),
                outputFolderTextBox.Text,
                openOutputFolderCheckBox.Checked,
                openPdfFileCheckBox.Checked,
                addDateCheckBox.Checked);
        }

        private bool SaveCurrentProfile()
        {
            // Any exception from the store is shown to the user and reported as false, so callers
            // can keep the dialog or profile unchanged.
            try { profileStore.Save(activeProfile, CaptureSettings()); return true; }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存配置失败：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Saves the outgoing profile before loading the new one. If that save fails, the previous
        /// radio is re-checked under applyingSettings, so the revert does not call back into this
        /// method. After a switch the new profile is saved at once, storing any values
        /// ApplySettings adjusted.
        /// </summary>
        private void SwitchProfile(int profile)
        {
            if (profile == activeProfile) return;
            if (!SaveCurrentProfile())
            {
                applyingSettings = true;
                profileRadioButtons[activeProfile - 1].Checked = true;
                applyingSettings = false;
                return;
            }
            HsPpSettings settings = profileStore.Load(profile);
            activeProfile = profile;
            ApplySettings(settings);
            SaveCurrentProfile();
        }

        /// <summary>
        /// Writes a profile's values into every control while applyingSettings suppresses the event
        /// handlers. Mode-dependent enabling is updated once at the end, after the guard is
        /// cleared.
        /// </summary>
        private void ApplySettings(HsPpSettings saved)
        {
            applyingSettings = true;
            try
            {
                profileRadioButtons[activeProfile - 1].Checked = true;
                frameBlocksRadioButton.Checked = saved.OutputMode == PlotOutputMode.FrameBlocks;
                autoGroupsRadioButton.Checked = saved.OutputMode == PlotOutputMode.AutoGroups;
                groupGapTextBox.Text = saved.GroupGap.ToString("0.###", CultureInfo.InvariantCulture);
                pdfModeRadioButton.Checked = saved.Target == PlotTarget.Pdf;
                paperModeRadioButton.Checked = saved.Target == PlotTarget.Paper;
                printCopiesTextBox.Text = saved.PrintCopies.ToString(CultureInfo.InvariantCulture);
                marginTextBox.Text = saved.MarginPercent.ToString("0.###", CultureInfo.InvariantCulture);
                // With a PDF target the file name always restarts from the drawing's name; with a
                // paper target the saved name is used unless it is empty.
                baseFileName = saved.Target == PlotTarget.Pdf ? OutputPathService.DrawingStem(drawingPath)
                    : (string.IsNullOrEmpty(saved.BaseFileName) ? OutputPathService.DrawingStem(drawingPath) : saved.BaseFileName);
                mergePdfCheckBox.Checked = saved.MergePdf;
                addDateCheckBox.Checked = saved.AddDate;
                openOutputFolderCheckBox.Checked = saved.OpenOutputFolder;
                openPdfFileCheckBox.Checked = saved.OpenPdfFile;
                plotStyleComboBox.SelectedItem = PlotStyleSelector.Choose(plotStyleComboBox.Items.Cast<string>(), saved.PlotStyleName);
                // A saved printer that is not installed is still added so it appears selected, but
                // TrySaveSettings rejects it and no papers are read for it.
                if (!string.IsNullOrEmpty(saved.PrinterName) && !printerComboBox.Items.Contains(saved.PrinterName))
                    printerComboBox.Items.Add(saved.PrinterName);
                // With no saved printer, the first installed printer in list order is chosen.
                printerComboBox.SelectedItem = string.IsNullOrEmpty(saved.PrinterName)
                    ? printerComboBox.Items.Cast<string>().FirstOrDefault(installedPrinters.Contains)
                    : saved.PrinterName;
                // The enum's value is used directly as the combo index, so the mode order must
                // match the four items added in the constructor.
                outputFolderModeComboBox.SelectedIndex = (int)saved.OutputFolderMode;
                outputFolderTextBox.Text = OutputPathService.ResolveOutputFolder(saved.OutputFolderMode, saved.OutputFolder, drawingPath);
                // Remembered picks from the previous profile are dropped, and the empty context
                // stops RefreshPaperChoices from storing the old list's selection under a key.
                paperSelections.Clear();
                paperContext = string.Empty;
                RefreshPaperChoices(saved.PaperName);
                UpdateFileNamePreview();
            }
            finally { applyingSettings = false; }
            UpdateModeControls();
        }

        /// <summary>
        /// Redisplays the base name plus the current date suffix. The selection is clamped to the
        /// base part, so the caret never lands inside the suffix. For example, with base "Plan" and
        /// the caret at 9, the selection becomes start 4, length 0.
        /// </summary>
        private void UpdateFileNamePreview()
        {
            int selectionStart = Math.Min(baseFileNameTextBox.SelectionStart, baseFileName.Length);
            int selectionLength = Math.Min(baseFileNameTextBox.SelectionLength, baseFileName.Length - selectionStart);
            displayedDateSuffix = addDateCheckBox.Checked ? "_" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty;
            updatingFileName = true;
            try
            {
                baseFileNameTextBox.Text = baseFileName + displayedDateSuffix;
                baseFileNameTextBox.Select(selectionStart, selectionLength);
            }
            finally { updatingFileName = false; }
        }

        /// <summary>
        /// Rebuilds the paper list for the current target and printer and selects a paper. An
        /// explicit preferredName wins, then the pick remembered for the context, then a default.
        /// If nothing fits, the reason is shown in paperStatusLabel.
        /// </summary>
        private void RefreshPaperChoices(string preferredName = null)
        {
            // Stores the outgoing context's pick before the context changes. This is skipped
            // during ApplySettings, because the combo then still holds the previous profile's
            // list.
            if (!applyingSettings)
            {
                PaperSizeSpec selected = paperComboBox.SelectedItem as PaperSizeSpec;
                if (selected != null) paperSelections[paperContext] = selected.StorageName;
            }
            paperContext = pdfModeRadioButton.Checked ? "PDF" : "Printer:" + printerComboBox.Text;
            if (preferredName == null && paperSelections.TryGetValue(paperContext, out string remembered))
                preferredName = remembered;
            // Recorded even if the name turns out not to be in the list, so saving keeps the
            // requested paper.
            requestedPaperName = preferredName ?? string.Empty;
            paperComboBox.Items.Clear();
            paperStatusLabel.Text = string.Empty;
            try
            {
                // PDF mode offers every known paper. A printer's own list is queried only for
                // installed printers; any other name yields an empty list.
                IReadOnlyList<PaperSizeSpec> rawChoices = pdfModeRadioButton.Checked
                    ? PaperSizeSpec.All
                    : (installedPrinters.Contains(printerComboBox.Text)
                        ? paperProvider(printerComboBox.Text)
                        : Array.Empty<PaperSizeSpec>());
                paperComboBox.Items.AddRange(rawChoices.Cast<object>().ToArray());
                PaperSizeSpec selected = rawChoices.FirstOrDefault(paper =>
                    string.Equals(paper.StorageName, preferredName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(paper.Name, preferredName, StringComparison.OrdinalIgnoreCase));
                // When a paper-mode name matches no entry exactly but is a standard paper's Name,
                // printer papers whose storage name contains that name as a separate token are
                // candidates. For example, "A3" matches "ISO_A3" but not "A30" or "XA3".
                if (selected == null && paperModeRadioButton.Checked)
                {
                    PaperSizeSpec legacyPaper = PaperSizeSpec.All.FirstOrDefault(paper => paper.Name == preferredName);
                    if (legacyPaper != null)
                    {
                        PaperSizeSpec[] candidates = rawChoices.Where(paper =>
                            System.Text.RegularExpressions.Regex.IsMatch(paper.StorageName,
                                "(^|[^A-Z0-9])" + legacyPaper.Name + "([^A-Z0-9]|$)",
                                System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
                        // MediaNameSelector picks one storage name among the candidates, and the
                        // matching entry is selected.
                        string canonicalName = MediaNameSelector.Choose(candidates.Select(paper => paper.StorageName), legacyPaper, false, false);
                        selected = candidates.FirstOrDefault(paper => paper.StorageName == canonicalName);
                    }
                }
                // The default is used only when nothing was requested: the standard default in PDF
                // mode, otherwise the printer's first paper. A requested but missing paper stays
                // unselected, so the user is told to choose again.
                selected = selected ?? (preferredName == null
                    ? (pdfModeRadioButton.Checked ? PaperSizeSpec.Default : rawChoices.FirstOrDefault())
                    : null);
                paperComboBox.SelectedItem = selected;
                if (selected == null)
                    paperStatusLabel.Text = rawChoices.Count == 0
                        ? "未读取到打印机纸张，请检查打印机及驱动。"
                        : "原纸张已不在当前列表中，请重新选择纸张。";
            }
            catch (Exception ex)
            {
                // The list is cleared on a provider failure so no partial list stays selectable,
                // and the error text is shown instead.
                paperComboBox.Items.Clear();
                paperStatusLabel.Text = "读取打印机纸张失败：" + ex.Message;
            }
        }
    }

}
