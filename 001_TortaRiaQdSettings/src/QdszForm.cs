using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.QdSettings
{
    /// <summary>
    /// “开单设置管理器”：one row per QdszKeys.Fields plus the strip row, showing what the listed
    /// numbers hold and what 应用 writes. Every drawing action is raised as a QdszRequest through
    /// Requested; Commands does the work and feeds the numbers back through LoadRecords.
    /// </summary>
    public sealed class QdszForm : Form
    {
        /// <summary>
        /// Options, filter and bounds load once when the form is built; options are saved when
        /// they change, the filter and bounds when the form closes.
        /// </summary>
        private readonly QdszSettings settings = QdszSettings.Load();
        private readonly List<FieldRow> rows = new List<FieldRow>();
        private readonly ToolTip tip = new ToolTip();
        private readonly TextBox filterBox = new TextBox { Name = "filterBox", Width = 140, Margin = new Padding(0, 4, 4, 0) };
        private readonly CheckBox followBox = Option("followSelectionCheck", "跟随选择");
        private readonly CheckBox liveBox = Option("liveUpdateCheck", "实时更新");
        private readonly CheckBox hidePickBox = Option("hidePickCheck", "拾取时隐藏窗口");
        private readonly CheckBox continuousBox = Option("continuousCheck", "保持窗口");
        private readonly CheckBox stripCheck = new CheckBox { Name = "stripCheck", Text = "粘条", AutoSize = true, Anchor = AnchorStyles.Left };
        private readonly Label stripSummary = Cell("stripSummary");
        private readonly Label stripMixed = Cell("stripMixed");
        private readonly Label statusLabel = new Label { Name = "statusLabel", AutoSize = true, Margin = new Padding(3, 6, 3, 0) };
        private List<QdszRecord> records = new List<QdszRecord>();
        private List<StripRow> ztRows;
        // Set when the strip dialog was accepted, so that empty strip rows clear the strips.
        private bool stripEdited;
        // Set while the form fills the boxes itself, so that only the user's typing counts as an edit.
        private bool loading;

        public QdszForm()
        {
            Text = "开单设置管理器";
            Font = new Font("Microsoft YaHei UI", 9F);
            MinimumSize = new Size(520, 420);
            Size = new Size(620, 480);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            MinimizeBox = false;
            // Saved bounds are used only when they still fit on a screen.
            if (settings.Bounds.HasValue && IsOnScreen(settings.Bounds.Value))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = settings.Bounds.Value;
            }

            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(6) };
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.Controls.Add(BuildTopBar(), 0, 0);
            table.Controls.Add(BuildFieldGrid(), 0, 1);
            table.Controls.Add(BuildOptions(), 0, 2);
            table.Controls.Add(statusLabel, 0, 3);
            table.Controls.Add(BuildBottomBar(), 0, 4);
            Controls.Add(table);
            ShowStatus();
        }

        /// <summary>Reads the drawing's layer names for the strip dialog.</summary>
        public Func<IReadOnlyList<string>> LayerProvider { get; set; }

        public event EventHandler<QdszRequest> Requested;

        public bool Continuous
        {
            get => continuousBox.Checked;
            set => continuousBox.Checked = value;
        }

        public bool FollowSelection
        {
            get => followBox.Checked;
            set => followBox.Checked = value;
        }

        /// <summary>Under FollowSelection, a pick without numbers empties the list too.</summary>
        public bool LiveUpdate
        {
            get => liveBox.Checked;
            set => liveBox.Checked = value;
        }

        public bool HidePick
        {
            get => hidePickBox.Checked;
            set => hidePickBox.Checked = value;
        }

        /// <summary>The keywords that 仅框选过滤 and 过滤 keep, separated by ',' or '，'; never null.</summary>
        public string Filter => filterBox.Text.Trim();

        /// <summary>
        /// The ticked items. A ticked box that is empty is left out unless the user emptied it,
        /// in which case 应用 clears that item; the strip rows likewise count when they hold a width
        /// or came from the strip dialog.
        /// </summary>
        public QdszEdit CurrentEdit()
        {
            var edit = new QdszEdit();
            // With 拾取时隐藏窗口, 框选 writes this edit straight to the picked numbers, so a box that
            // is merely empty must not clear what they hold.
            foreach (FieldRow row in rows.Where(r => r.Check.Checked))
            {
                if (row.Value.Text.Trim().Length > 0 || row.Edited)
                {
                    edit.Fields[row.Field.App] = row.Value.Text;
                }
            }
            if (stripCheck.Checked && (!StripSettings.IsEmpty(ztRows) || stripEdited))
            {
                edit.ZtRows = ztRows.Select(r => r.Clone()).ToList();
            }
            return edit;
        }

        /// <summary>A value picked in the drawing fills its field, which is ticked.</summary>
        public void ApplyPickedValue(string app, string value)
        {
            FieldRow row = rows.FirstOrDefault(r => r.Field.App == app);
            if (row == null)
            {
                return;
            }
            row.Value.Text = value ?? string.Empty;
            row.Check.Checked = true;
        }

        /// <summary>
        /// Takes over the settings of a reference number: every field shows its value, and the
        /// fields and strip rows it holds are ticked.
        /// </summary>
        public void ApplyReference(QdszRecord reference)
        {
            loading = true;
            try
            {
                foreach (FieldRow row in rows)
                {
                    string value = reference.Get(row.Field.App);
                    row.Value.Text = value;
                    row.Edited = false;
                    if (value.Length > 0)
                    {
                        row.Check.Checked = true;
                    }
                }
            }
            finally
            {
                loading = false;
            }
            List<StripRow> strip = StripSettings.Parse(reference.Get(QdszKeys.ZtWidth), reference.Get(QdszKeys.ZtJg), reference.Get(QdszKeys.ZtLayer));
            if (!StripSettings.IsEmpty(strip))
            {
                SetStrip(strip);
                stripCheck.Checked = true;
            }
        }

        /// <summary>
        /// Shows the listed numbers. A new list (keepEdits false) fills each box with the value its
        /// numbers share, and keeps what is typed where they differ or hold nothing.
        /// </summary>
        public void LoadRecords(List<QdszRecord> records, int numberCountBeforeFilter, bool keepEdits)
        {
            this.records = records ?? new List<QdszRecord>();
            loading = true;
            try
            {
                foreach (FieldRow row in rows)
                {
                    List<string> values = this.records.Select(r => r.Get(row.Field.App)).ToList();
                    QdszAggregate aggregate = QdszAggregate.Of(values);
                    row.Mixed.Text = Describe(values);
                    if (!keepEdits)
                    {
                        row.Edited = false;
                        if (!aggregate.IsMixed && aggregate.Value.Length > 0)
                        {
                            row.Value.Text = aggregate.Value;
                        }
                    }
                }
            }
            finally
            {
                loading = false;
            }

            // The strip rows are compared by their canonical key, so equal settings written
            // differently count as one value.
            QdszAggregate strips = QdszAggregate.Of(this.records.Select(r =>
                StripSettings.Key(r.Get(QdszKeys.ZtWidth), r.Get(QdszKeys.ZtJg), r.Get(QdszKeys.ZtLayer))));
            stripMixed.Text = Describe(this.records.Select(r => StripSettings.Summary(StripSettings.Parse(
                r.Get(QdszKeys.ZtWidth), r.Get(QdszKeys.ZtJg), r.Get(QdszKeys.ZtLayer)))).ToList());
            if (!keepEdits)
            {
                stripEdited = false;
                if (!strips.IsMixed && strips.Value.Length > 0 && !StripSettings.IsEmpty(StripSettings.FromKey(strips.Value)))
                {
                    SetStrip(StripSettings.FromKey(strips.Value));
                }
            }
            ShowStatus(numberCountBeforeFilter);
        }

        /// <summary>After writing, the written values go into the history and become the last values.</summary>
        public void Applied(QdszEdit edit)
        {
            foreach (KeyValuePair<string, string> item in edit.Fields)
            {
                QdszSettings.AddHistory(item.Key, item.Value);
            }
            foreach (FieldRow row in rows)
            {
                FillHistory(row);
            }
            QdszSettings.SaveLast(rows.ToDictionary(r => r.Field.App, r => r.Value.Text), ztRows);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Bounds are saved only in Normal state, so a maximized window does not overwrite the
            // restore size.
            if (WindowState == FormWindowState.Normal)
            {
                settings.Bounds = Bounds;
            }
            settings.Filter = Filter;
            settings.Save();

            // Commands keeps this one form and its handlers, so closing only hides it. Closes not
            // started by the user or the code dispose it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        private Control BuildTopBar()
        {
            var bar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0) };
            filterBox.Text = settings.Filter;
            tip.SetToolTip(filterBox, "编号文字包含其中任一关键字的才保留，多个用逗号分隔");
            // Enter in the filter box refilters the list, as the 过滤 button does.
            filterBox.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Enter)
                    return;
                e.SuppressKeyPress = true;
                Raise(new QdszRequest(QdszRequestKind.Refilter));
            };
            bar.Controls.Add(RequestButton("selectButton", "框选", QdszRequestKind.Select));
            bar.Controls.Add(RequestButton("filterSelectButton", "仅框选过滤", QdszRequestKind.FilterSelect));
            bar.Controls.Add(new Label { Text = "过滤：", AutoSize = true, Margin = new Padding(8, 8, 0, 0) });
            bar.Controls.Add(filterBox);
            bar.Controls.Add(RequestButton("refilterButton", "过滤", QdszRequestKind.Refilter));
            bar.Controls.Add(RequestButton("refreshButton", "刷新", QdszRequestKind.Refresh));
            return bar;
        }

        private Control BuildFieldGrid()
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true, Margin = new Padding(0, 6, 0, 0) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55F));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
            foreach (var head in new[] { "写入", "设置值", "", "所选编号中的值" })
                grid.Controls.Add(new Label { Text = head, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = SystemColors.GrayText });

            Dictionary<string, string> last = QdszSettings.LoadLastValues();
            foreach (QdszField field in QdszKeys.Fields)
            {
                var row = new FieldRow
                {
                    Field = field,
                    Check = new CheckBox
                    {
                        Name = "check_" + field.App,
                        Text = field.Label,
                        AutoSize = true,
                        Anchor = AnchorStyles.Left,
                        Checked = QdszSettings.LoadChecked(field.App, field.DefaultChecked)
                    },
                    Value = new ComboBox
                    {
                        Name = "value_" + field.App,
                        DropDownStyle = ComboBoxStyle.DropDown,
                        Anchor = AnchorStyles.Left | AnchorStyles.Right,
                        Margin = new Padding(0, 2, 4, 2)
                    },
                    Mixed = Cell("mixed_" + field.App)
                };
                FillHistory(row);
                row.Value.Text = last.TryGetValue(field.App, out var value) ? value : string.Empty;
                row.Check.CheckedChanged += (_, __) => QdszSettings.SaveChecked(row.Field.App, row.Check.Checked);
                row.Value.TextChanged += (_, __) => row.Edited |= !loading;
                if (field.Hint.Length > 0)
                {
                    tip.SetToolTip(row.Check, field.Hint);
                }
                var pick = new Button { Name = "pick_" + field.App, Text = "拾取", AutoSize = true, Margin = new Padding(0, 2, 4, 2) };
                tip.SetToolTip(pick, "从图中的文字或标注拾取" + field.Label);
                pick.Click += (_, __) => Raise(new QdszRequest(QdszRequestKind.PickValue) { App = row.Field.App });
                rows.Add(row);
                grid.Controls.AddRange(new Control[] { row.Check, row.Value, pick, row.Mixed });
            }

            stripCheck.Checked = QdszSettings.LoadChecked(QdszKeys.ZtWidth, false);
            stripCheck.CheckedChanged += (_, __) => QdszSettings.SaveChecked(QdszKeys.ZtWidth, stripCheck.Checked);
            SetStrip(QdszSettings.LoadLastZt() ?? new List<StripRow>());
            var stripButton = new Button { Name = "stripButton", Text = "设置…", AutoSize = true, Margin = new Padding(0, 2, 4, 2) };
            stripButton.Click += (_, __) => EditStrip();
            grid.Controls.AddRange(new Control[] { stripCheck, stripSummary, stripButton, stripMixed });
            // The rows keep their own height; an empty last row takes the space left over.
            grid.RowCount = QdszKeys.Fields.Length + 3;
            for (var i = 0; i < grid.RowCount - 1; i++)
                grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            return grid;
        }

        private Control BuildOptions()
        {
            var bar = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, 4, 0, 0) };
            followBox.Checked = settings.FollowSelection;
            liveBox.Checked = settings.LiveUpdate;
            hidePickBox.Checked = settings.HidePick;
            continuousBox.Checked = settings.Continuous;
            tip.SetToolTip(followBox, "在图中选择编号后，列表自动换成所选编号");
            tip.SetToolTip(liveBox, "跟随选择时，所选没有编号也清空列表");
            tip.SetToolTip(hidePickBox, "在图中选择时隐藏本窗口；隐藏时框选会把勾选的项目直接写入所选编号");
            tip.SetToolTip(continuousBox, "应用后不关闭窗口");
            foreach (CheckBox box in new[] { followBox, liveBox, hidePickBox, continuousBox })
            {
                box.CheckedChanged += (_, __) => SaveOptions();
                bar.Controls.Add(box);
            }
            return bar;
        }

        private Control BuildBottomBar()
        {
            // With RightToLeft flow the first button added sits rightmost.
            var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            var apply = new Button { Name = "applyButton", Text = "应用", Width = 72, Height = 28 };
            apply.Click += (_, __) => Raise(new QdszRequest(QdszRequestKind.Apply) { Edit = CurrentEdit() });
            var stats = new Button { Name = "statsButton", Text = "输出合计", Width = 80, Height = 28 };
            stats.Click += (_, __) => OutputStats();
            Button reset = RequestButton("resetButton", "清除", QdszRequestKind.Reset, 72, 28);
            Button reference = RequestButton("referenceButton", "参照", QdszRequestKind.PickReference, 72, 28);
            tip.SetToolTip(reset, "选择编号，清除它们的全部开单信息");
            tip.SetToolTip(reference, "拾取一个编号，把它的开单信息带入本窗口");
            bar.Controls.AddRange(new Control[] { apply, stats, reset, reference });
            return bar;
        }

        private void OutputStats()
        {
            if (records.Count == 0)
            {
                statusLabel.Text = "没有编号可合计，请先框选编号。";
                return;
            }
            Raise(new QdszRequest(QdszRequestKind.OutputStats) { Lines = ReportFormatter.OutputLines(records) });
        }

        private void EditStrip()
        {
            IReadOnlyList<string> layers = LayerProvider?.Invoke() ?? new List<string>();
            using (var dialog = new QdszZtDialog(ztRows, layers))
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                SetStrip(dialog.Rows);
            }
            stripEdited = true;
            stripCheck.Checked = true;
        }

        private void SetStrip(List<StripRow> strip)
        {
            ztRows = strip;
            string summary = StripSettings.Summary(strip);
            stripSummary.Text = summary.Length > 0 ? summary : "（无）";
            tip.SetToolTip(stripSummary, summary);
        }

        private void Raise(QdszRequest request)
        {
            // The filter is remembered whenever a request may use it.
            settings.Filter = Filter;
            Requested?.Invoke(this, request);
        }

        private void SaveOptions()
        {
            settings.FollowSelection = FollowSelection;
            settings.LiveUpdate = LiveUpdate;
            settings.HidePick = HidePick;
            settings.Continuous = Continuous;
            settings.Filter = Filter;
            settings.Save();
        }

        private void ShowStatus(int before = 0)
        {
            statusLabel.Text = records.Count == 0
                ? "未选编号：点“框选”选择要设置的编号。"
                : before > records.Count
                    ? string.Format("已选 {0} 个编号（过滤前 {1} 个）", records.Count, before)
                    : string.Format("已选 {0} 个编号", records.Count);
        }

        private void FillHistory(FieldRow row)
        {
            // Changing the items can change the text, so the text is put back.
            string text = row.Value.Text;
            bool wasLoading = loading;
            loading = true;
            row.Value.BeginUpdate();
            row.Value.Items.Clear();
            row.Value.Items.AddRange(QdszSettings.LoadHistory(row.Field.App).Cast<object>().ToArray());
            row.Value.EndUpdate();
            row.Value.Text = text;
            loading = wasLoading;
        }

        private Button RequestButton(string name, string text, QdszRequestKind kind, int width = 0, int height = 26)
        {
            var button = new Button { Name = name, Text = text, Height = height, Margin = new Padding(0, 2, 4, 2) };
            if (width > 0)
                button.Width = width;
            else
                button.AutoSize = true;
            button.Click += (_, __) => Raise(new QdszRequest(kind));
            return button;
        }

        // What the listed numbers hold: their one value, （空） when none holds it, or the different
        // values, most frequent first.
        private static string Describe(List<string> values)
        {
            if (values.Count == 0)
                return string.Empty;
            QdszAggregate aggregate = QdszAggregate.Of(values);
            if (!aggregate.IsMixed)
                return aggregate.Value.Length > 0 ? aggregate.Value : "（空）";
            List<string> shown = aggregate.Distinct.Take(3).ToList();
            if (aggregate.Distinct.Count > 3)
                shown.Add("…");
            if (values.Any(v => v.Length == 0))
                shown.Add("（空）");
            return "多值：" + string.Join(" / ", shown);
        }

        private static Label Cell(string name)
            => new Label { Name = name, AutoSize = false, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };

        private static CheckBox Option(string name, string text)
            => new CheckBox { Name = name, Text = text, AutoSize = true, Margin = new Padding(3, 3, 12, 3) };

        // 记住的位置如果已经在屏幕外（换了显示器或分辨率），就回到默认居中
        private static bool IsOnScreen(Rectangle bounds)
        {
            return Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)) && bounds.Width >= 400 && bounds.Height >= 200;
        }

        /// <summary>One field row: its tick, the value to write and what the numbers hold.</summary>
        private sealed class FieldRow
        {
            public QdszField Field { get; set; }
            public CheckBox Check { get; set; }
            public ComboBox Value { get; set; }
            public Label Mixed { get; set; }
            // The user has typed in the box since the list was loaded.
            public bool Edited { get; set; }
        }
    }
}
