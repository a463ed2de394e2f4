/*
 * Keeps an in-memory JgBlockTable as the single source of truth and rebuilds the grid from it in
 * RefreshGrid. Every edit clones the table as a snapshot, changes the live table, then hands the
 * snapshot to Apply, which validates, writes the CSV and pushes the snapshot onto the undo list,
 * or puts the snapshot back if validation or saving fails. The file's UTC write time and length
 * are remembered after each load and save, so Save can warn before overwriting outside edits and
 * ReloadIfChanged can quietly reread. Drawing picks leave through PickRequested, and the host
 * answers by calling ApplyPickedName or ApplyScan.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    /// <summary>
    /// “图块加工”页：每行一个图块，规则从上往下，靠前的优先；“单位”与“计量方式”各一列
    /// （下拉选择）。每改一项直接写回 csv —— 这张表就是 QD 读的那张，
    /// 没有“保存”按钮。带撤销，最近 50 步。
    /// </summary>
    public sealed class JgBlockPage : UserControl
    {
        /// <summary>
        /// Columns are looked up by these names in every handler, so renaming one means updating
        /// every switch and comparison below.
        /// </summary>
        const string ColName = "colBlockName";
        const string ColPick = "colBlockPick";
        const string ColInsert = "colBlockInsert";
        const string ColUnit = "colBlockUnit";
        const string ColMeasure = "colBlockMeasure";
        const string ColFactor = "colBlockFactor";
        const string ColState = "colBlockState";
        /// <summary>
        /// First entry of the measure drop-down; choosing it sends this text to MeasureFromLabel
        /// like any other label.
        /// </summary>
        const string Unset = "(未设置)";
        /// <summary>
        /// Apply keeps the undo list at this many snapshots by dropping the oldest one.
        /// </summary>
        const int MaxUndo = 50;

        readonly Label titleLabel = new Label
        {
            Text = "图块加工统计计量方式", Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter, Margin = new Padding(0),
        };
        readonly DataGridView grid = new DataGridView();
        readonly Label statusLabel = new Label
        {
            Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 8, 0), Margin = new Padding(0),
        };
        readonly Button undoButton = JgControl.MakeButton("撤销");
        readonly TextBox searchBox = new TextBox { Width = 200, Margin = new Padding(2, 2, 2, 3) };
        readonly ToolTip toolTip = new ToolTip();
        /// <summary>
        /// Built by RefreshGrid; ApplyFilter puts it back when the search box is emptied.
        /// </summary>
        string defaultStatus = string.Empty;
        /// <summary>
        /// Kept as a field because RefreshGrid rebuilds its items and OnCellValidating adds units
        /// the user types.
        /// </summary>
        readonly DataGridViewComboBoxColumn unitColumn;
        /// <summary>
        /// Whole-table snapshots, newest last; Undo pops from the end. Reload clears it, so undo
        /// never reaches across a reread of the file.
        /// </summary>
        readonly List<JgBlockTable> undoStack = new List<JgBlockTable>();
        /// <summary>
        /// Null means no CSV was found: the grid is disabled and Save returns false.
        /// </summary>
        string csvPath;
        JgBlockTable table = new JgBlockTable();
        /// <summary>
        /// Stamp of the file as last loaded or saved. A loadedLength of -1 marks that no file
        /// existed, which FileChanged uses when the file is still missing.
        /// </summary>
        DateTime loadedWriteTime;
        long loadedLength;
        /// <summary>
        /// True while RefreshGrid fills rows, so OnCellValueChanged ignores values the code itself
        /// writes.
        /// </summary>
        bool loading;
        ComboBox editingCombo;          // 单位列的编辑控件，用完即撤 SelectionChangeCommitted
        /// <summary>
        /// Read by OnEditingControlShowing to colour each new editing control.
        /// </summary>
        bool darkTheme = true;

        /// <summary>
        /// The host performs the pick in the drawing and calls back ApplyPickedName or ApplyScan
        /// with the result.
        /// </summary>
        public event EventHandler<JgPickRequest> PickRequested;
        public event EventHandler CloseRequested;

        public JgBlockPage()
        {
            Dock = DockStyle.Fill;
            Font = new Font("Microsoft YaHei UI", 9F);

            // ---- 第一排：编辑按钮
            var row1 = JgControl.MakeBar();
            var addButton = JgControl.MakeButton("增加");
            var removeButton = JgControl.MakeButton("删除");
            var upButton = JgControl.MakeButton("向上");
            var downButton = JgControl.MakeButton("向下");
            var pickButton = JgControl.MakeButton("从图中拾取图块");
            var scanButton = JgControl.MakeButton("列出图中未设置的图块");
            var itkButton = JgControl.MakeButton("按编号批量插入");
            var reloadButton = JgControl.MakeButton("重新载入");
            var excelButton = JgControl.MakeButton("用Excel打开");
            var closeButton = JgControl.MakeButton("关闭");

            // The undo button is a field so UpdateUndoButton can enable it; the other buttons only
            // need their Click handlers below.
            row1.Controls.AddRange(new Control[] { addButton, removeButton, undoButton, upButton, downButton });
            row1.Controls.Add(JgControl.MakeSpacer());
            row1.Controls.AddRange(new Control[] { reloadButton, excelButton });
            row1.Controls.Add(JgControl.MakeSpacer());
            row1.Controls.Add(closeButton);

            // ---- 第二排：搜索 + 从图中拾取
            var row2 = JgControl.MakeBar();
            row2.Controls.Add(JgControl.MakeLabel("搜索"));
            row2.Controls.Add(searchBox);
            row2.Controls.Add(JgControl.MakeSpacer());
            row2.Controls.AddRange(new Control[] { pickButton, scanButton, itkButton });

            toolTip.SetToolTip(searchBox, "输入图块名称的一部分，只显示匹配的行；Esc 清空");

            // ---- 网格
            grid.Dock = DockStyle.Fill;
            grid.BorderStyle = BorderStyle.None;
            grid.ColumnHeadersHeight = 30;
            grid.RowTemplate.Height = 28;
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.AllowUserToOrderColumns = false;
            grid.RowHeadersWidth = 48;
            grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;  // 表头不许拖，宽度算得满
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // Entering a cell starts editing at once, so drop-downs open on the first click;
            // RefreshGrid turns this off while it adds rows.
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ColName, HeaderText = "图块名称", Width = 160,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            // With UseColumnTextForButtonValue the cell values stay null, which is why RefreshGrid
            // passes null for both button columns.
            grid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = ColPick, HeaderText = string.Empty, Text = "拾取", UseColumnTextForButtonValue = true,
                Width = 44, Resizable = DataGridViewTriState.False, FlatStyle = FlatStyle.Flat,
            });
            grid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = ColInsert, HeaderText = "插入", Text = "插入", UseColumnTextForButtonValue = true,
                Width = 48, Resizable = DataGridViewTriState.False, FlatStyle = FlatStyle.Flat,
            });
            // Its items are not fixed here; RefreshGrid fills them from the preset units and from
            // the units already in the table.
            unitColumn = new DataGridViewComboBoxColumn
            {
                Name = ColUnit, HeaderText = "单位", Width = 70, FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            grid.Columns.Add(unitColumn);
            var measureColumn = new DataGridViewComboBoxColumn
            {
                Name = ColMeasure, HeaderText = "计量方式", Width = 96, FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            // Unset goes first, followed by the labels in MeasureLabels order.
            measureColumn.Items.Add(Unset);
            measureColumn.Items.AddRange(JgBlockTable.MeasureLabels.Cast<object>().ToArray());
            grid.Columns.Add(measureColumn);
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ColFactor, HeaderText = "系数", Width = 90,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });
            // Read-only; RefreshGrid fills it with the duplicate-name or missing-measure notes.
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = ColState, HeaderText = "说明", ReadOnly = true, MinimumWidth = 120,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            });

            grid.TopLeftHeaderCell.Value = "序号";
            grid.RowHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.CellValueChanged += OnCellValueChanged;
            // Header clicks arrive with RowIndex -1 and are ignored. A row pick passes the row so
            // the picked name lands in that row; insert also requires the row to already have a
            // name.
            grid.CellContentClick += (_, e) =>
            {
                if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name == ColPick)
                {
                    RaisePick(JgPickKind.BlockName, e.RowIndex);
                }
                else if (e.RowIndex >= 0 && grid.Columns[e.ColumnIndex].Name == ColInsert)
                {
                    RaiseRowPick(JgPickKind.BlockInsert, e.RowIndex);
                }
            };
            // 下拉一选就提交，不用先跳出单元格
            grid.CurrentCellDirtyStateChanged += (_, __) =>
            {
                // Measure edits commit on selection. The unit column is left out because it
                // accepts typed text and is committed through OnUnitSelectionCommitted or
                // OnCellValidating instead.
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell
                    && grid.CurrentCell.OwningColumn.Name != ColUnit)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            // 单位列可以手输新单位：ComboBox 编辑时的内容不落到单元格里，得在这儿接住
            grid.EditingControlShowing += OnEditingControlShowing;
            grid.CellValidating += OnCellValidating;
            grid.CellToolTipTextNeeded += (_, e) =>
            {
                // Only column header cells get tips (RowIndex is -1 there); data cells and the
                // row-header column return without one.
                if (e.RowIndex >= 0 || e.ColumnIndex < 0)
                {
                    return;
                }
                switch (grid.Columns[e.ColumnIndex].Name)
                {
                    case ColName:
                        e.ToolTipText = "与图中图块名完全相同才会统计";
                        break;
                    case ColMeasure:
                        e.ToolTipText = "按长度/高度/最长边/周长/面积：用所在板的尺寸；按个数：图块个数。都再乘以板数量和系数";
                        break;
                    case ColInsert:
                        e.ToolTipText = "把这一行的图块插入到图中：跟随光标连续放置，回车结束";
                        break;
                }
            };
            grid.DataError += (_, e) => e.ThrowException = false;   // 脏值（比如表里没有的单位）不弹框

            // ---- 布局
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = new Padding(0),
            };
            // The two button bars size to their content, the title and status bars are 30 pixels
            // each, and the grid takes the remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            layout.Controls.Add(row1, 0, 0);
            layout.Controls.Add(row2, 0, 1);
            layout.Controls.Add(titleLabel, 0, 2);
            layout.Controls.Add(grid, 0, 3);
            layout.Controls.Add(statusLabel, 0, 4);
            Controls.Add(layout);

            // 搜索：回车定位过滤后的第一行；Esc 清空。过滤只隐藏行（Rows.Visible），不动 table/undoStack，
            // 所以撤销在搜索状态下正常工作。
            searchBox.TextChanged += (_, __) => ApplyFilter();
            searchBox.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    // Clearing the text raises TextChanged, so ApplyFilter shows every row again.
                    searchBox.Clear();
                    e.SuppressKeyPress = true;
                    return;
                }
                if (e.KeyCode == Keys.Return)
                {
                    // Blank rows always stay visible, so the first visible row can be an empty
                    // one.
                    var first = grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => r.Visible);
                    if (first != null)
                    {
                        grid.CurrentCell = first.Cells[ColName];
                        grid.Focus();
                    }
                    e.SuppressKeyPress = true;
                }
            };
            addButton.Click += (_, __) => AddRow();
            removeButton.Click += (_, __) => RemoveRow();
            undoButton.Click += (_, __) => Undo();
            upButton.Click += (_, __) => MoveRow(-1);
            downButton.Click += (_, __) => MoveRow(1);
            pickButton.Click += (_, __) => RaisePick(JgPickKind.BlockName, -1);
            scanButton.Click += (_, __) => RaisePick(JgPickKind.BlockScan, -1);
            itkButton.Click += (_, __) => RaiseRowPick(JgPickKind.BlockItk, CurrentRowIndex);
            reloadButton.Click += (_, __) => Reload(true);
            excelButton.Click += (_, __) => OpenInExcel();
            closeButton.Click += (_, __) => CloseRequested?.Invoke(this, EventArgs.Empty);
            // Set after Font is assigned, so the title is one point larger than the page font and
            // bold.
            titleLabel.Font = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Bold);

            // The undo list starts empty, so the button starts disabled.
            UpdateUndoButton();
        }

        public string CsvPath => csvPath;

        /// <summary>
        /// A path equal to the current one, ignoring case (for example C:\A.csv and c:\a.csv), only
        /// triggers a reread if the file changed; any other path, null included, replaces the table
        /// through Reload.
        /// </summary>
        public void SetCsvPath(string path)
        {
            // Two nulls compare equal as empty strings; the path != null test sends a null path on
            // to Reload so the page is still reset.
            if (StringComparer.OrdinalIgnoreCase.Equals(path ?? string.Empty, csvPath ?? string.Empty) && path != null)
            {
                ReloadIfChanged();
                return;
            }
            csvPath = path;
            Reload(false);
        }

        /// <summary>切回来时用：文件在 Excel 里改过就静默重读，没改过什么也不做。</summary>
        public void ReloadIfChanged()
        {
            // Reload(false) sets the default status first; the message below then replaces it.
            if (csvPath != null && File.Exists(csvPath) && FileChanged())
            {
                Reload(false);
                SetStatus("文件已在外部修改，已重新载入。");
            }
        }

        /// <summary>
        /// Replaces the live table with the file's content, or with an empty table. Any pending
        /// cell edit is ended first, and the undo list is cleared because its snapshots describe
        /// content that is no longer loaded.
        /// </summary>
        void Reload(bool userAsked)
        {
            grid.EndEdit();
            undoStack.Clear();
            UpdateUndoButton();
            try
            {
                if (csvPath != null && File.Exists(csvPath))
                {
                    table = JgBlockTable.Load(csvPath);
                    RememberFileStamp();
                }
                else
                {
                    table = new JgBlockTable();
                    // With no file, FileChanged reports false while the file stays missing and
                    // true once one appears, because any real length differs from -1.
                    loadedWriteTime = DateTime.MinValue;
                    loadedLength = -1;
                }
            }
            catch (Exception ex)
            {
                // The stamp is left as it was, so the next save still compares against the last
                // good load.
                table = new JgBlockTable();
                ShowInfo("读取失败：" + ex.Message);
            }
            // Without a path there is nothing to save to, so editing is blocked entirely.
            grid.Enabled = csvPath != null;
            RefreshGrid(-1);
            if (userAsked)
            {
                SetStatus("已重新载入。");
            }
        }

        void RememberFileStamp()
        {
            var info = new FileInfo(csvPath);
            loadedWriteTime = info.LastWriteTimeUtc;
            loadedLength = info.Length;
        }

        /// <summary>
        /// A missing file counts as changed only if one had been loaded before. Otherwise the write
        /// time or the length differing is enough: a rewrite that keeps the same size within the
        /// clock's resolution still shows up through the length of any other change.
        /// </summary>
        bool FileChanged()
        {
            if (csvPath == null || !File.Exists(csvPath))
            {
                return loadedLength >= 0;
            }
            var info = new FileInfo(csvPath);
            return info.LastWriteTimeUtc != loadedWriteTime || info.Length != loadedLength;
        }

        void RefreshGrid(int selectRow)
        {
            loading = true;
            // 单位列的下拉项 = 约定几种 + 表里现有的 + 手输过的（容错），去重
            unitColumn.Items.Clear();
            // Order is presets first, then trimmed units from the table; empty strings are dropped
            // and duplicates removed case-sensitively, so every unit already stored is a valid
            // choice for its combo cell.
            unitColumn.Items.AddRange(JgBlockTable.UnitChoices
                .Concat(table.Rows.Select(r => r.Unit.Trim())).Where(u => u.Length > 0)
                .Distinct(StringComparer.Ordinal).Cast<object>().ToArray());
            var dup = new HashSet<string>(table.DuplicateNames(), StringComparer.Ordinal);
            // Mono's grid starts an edit of the first cell while rows are added, before it holds its
            // value; that edit stays empty and overwrites the cell when left. Rows go in without it.
            grid.EditMode = DataGridViewEditMode.EditProgrammatically;
            grid.Rows.Clear();
            for (int i = 0; i < table.Rows.Count; i++)
            {
                var row = table.Rows[i];
                string unit = row.Unit.Trim();
                // Blank rows get no note; a duplicate name takes precedence over a missing
                // measure. Every row whose trimmed name is in the duplicate set gets the note.
                string state = row.IsBlank ? string.Empty
                    : dup.Contains(row.Name.Trim()) ? "名称重复，QD 只认第一行"
                    : row.Measure < 0 ? "未设置计量方式，不统计"
                    : string.Empty;
                // Rows with a measure and an empty factor show "1", but the table keeps the empty
                // value until that cell is edited.
                grid.Rows.Add(
                    row.Name,
                    null,                          // “拾取”按钮
                    null,                          // “插入”按钮
                    unit.Length == 0 ? null : unit,
                    row.IsBlank ? null : JgBlockTable.MeasureLabel(row.Measure),
                    row.Measure >= 0 && row.Factor.Trim().Length == 0 ? "1" : row.Factor,
                    state);
                // Row headers number from 1, matching the row numbers shown in status messages.
                grid.Rows[i].HeaderCell.Value = (i + 1).ToString();
            }
            // Restored only after every row holds its value; selecting a cell below then starts a
            // normal edit.
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            loading = false;

            // Runs after loading is cleared; a selectRow that is -1 or out of range leaves the
            // current cell alone.
            if (selectRow >= 0 && selectRow < grid.Rows.Count)
            {
                grid.CurrentCell = grid.Rows[selectRow].Cells[ColName];
            }

            int valid = table.Rows.Count(r => !r.IsBlank);
            // The status reports the count of non-blank rows, or the missing-file hint when no
            // path is set.
            defaultStatus = csvPath == null
                ? "找不到 定义QD图块加工统计计量方式.csv，请确认 hs_用户自定义命令 目录在 CAD 支持路径中。"
                : $"共 {valid} 项，改动直接保存到 {csvPath}（所有图纸共用）。";
            SetStatus(defaultStatus);
            // Re-applied so a rebuild keeps the current search.
            ApplyFilter();
        }

        /// <summary>按图块名称过滤行显示（搜索框）。状态栏同步显示“找到 X 项”，清空时恢复 defaultStatus。</summary>
        void ApplyFilter()
        {
            // A search of only spaces trims to empty and shows every row.
            string key = searchBox.Text.Trim();

            // 当前单元格所在行被过滤掉时，把当前单元格清掉——否则回车会落到隐藏单元格上，像什么都没发生
            if (grid.CurrentCell != null && grid.CurrentCell.RowIndex < table.Rows.Count
                && key.Length > 0 && !Matches(table.Rows[grid.CurrentCell.RowIndex], key))
            {
                grid.EndEdit();
                grid.CurrentCell = null;
            }

            int found = 0;
            for (int i = 0; i < grid.Rows.Count && i < table.Rows.Count; i++)
            {
                bool visible = key.Length == 0 || Matches(table.Rows[i], key);
                // Visibility is assigned only when it actually differs.
                if (grid.Rows[i].Visible != visible)
                {
                    grid.Rows[i].Visible = visible;
                }
                // Blank rows stay visible but are not counted. Searching for "门" over rows "木门",
                // "铁门" and "" shows all three and reports 2 found.
                if (visible && table.Rows[i].Name.Trim().Length > 0)
                {
                    found++;
                }
            }

            if (key.Length == 0)
            {
                // The default text is restored only if the status still shows a search result, so
                // messages such as the undo notice are left in place.
                if (statusLabel.Text.StartsWith("搜索“", StringComparison.Ordinal))
                {
                    SetStatus(defaultStatus);
                }
            }
            else
            {
                SetStatus($"搜索“{key}”：找到 {found} 项（共 {table.Rows.Count(r => !r.IsBlank)} 项）。Esc 清空搜索。");
            }
        }

        /// <summary>图块名称包含 key 则匹配（大小写不敏感）；空名行（新建未填）永远命中。</summary>
        static bool Matches(JgBlockRow row, string key)
        {
            // Names are trimmed before matching; the key has already been trimmed by ApplyFilter.
            string name = row.Name.Trim();
            return name.Length == 0 || name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        void OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores rebuilds, header cells and rows the table no longer has.
            if (loading || e.RowIndex < 0 || e.RowIndex >= table.Rows.Count)
            {
                return;
            }
            // Taken before any change so Apply can either restore it or push it as the undo step.
            var snapshot = table.Clone();
            var row = table.Rows[e.RowIndex];
            // A null cell value becomes an empty string, and surrounding spaces are removed before
            // storing.
            string value = (Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) ?? string.Empty).Trim();

            switch (grid.Columns[e.ColumnIndex].Name)
            {
                case ColName:
                    row.Name = value;
                    // Naming a row that has no measure yet gives it the default measure, and a
                    // unit only if its unit is empty.
                    if (row.Measure < 0 && value.Length > 0)
                    {
                        row.Measure = 5;                               // 给名称的行默认“按个数”，与图中拾取的行一致
                        row.Unit = row.Unit.Trim().Length == 0 ? "个" : row.Unit;
                    }
                    break;
                case ColUnit:
                    row.Unit = value;
                    break;
                case ColMeasure:
                    row.Measure = JgBlockTable.MeasureFromLabel(value);
                    break;
                case ColFactor:
                    row.Factor = value;
                    break;
                // Button and note columns carry no table data, so no snapshot is used.
                default:
                    return;
            }
            // 值正规化要真刷新网格（“按个数”的空单位补成“个”等），放到编辑提交之外做
            BeginInvoke((Action)(() => Apply(snapshot, e.RowIndex)));
        }

        /// <summary>
        /// Order matters: validate, then save, and only then push the snapshot, so the undo list
        /// only holds states that were written to the file. A validation or save failure puts the
        /// snapshot back as the live table without touching the undo list.
        /// </summary>
        void Apply(JgBlockTable before, int selectRow)
        {
            string validationError = table.Validate();
            if (validationError != null)
            {
                ShowInfo(validationError);
                // The snapshot object itself becomes the live table; it is not cloned again.
                table = before;
                RefreshGrid(selectRow);
                return;
            }
            if (Save())
            {
                undoStack.Add(before);
                if (undoStack.Count > MaxUndo)
                {
                    undoStack.RemoveAt(0);
                }
                UpdateUndoButton();
            }
            else
            {
                table = before;
            }
            RefreshGrid(selectRow);
        }

        /// <summary>写回 csv；若文件在打开管理器后被外部改过，问一次再写，不悄悄覆盖掉 Excel 里的修改。</summary>
        bool Save()
        {
            // No path means nothing is written, and Apply puts the snapshot back.
            if (csvPath == null)
            {
                return false;
            }
            // If the file changed outside and the user does not choose Yes, the reload is queued
            // with BeginInvoke so it runs after Apply has finished restoring the snapshot and
            // refreshing.
            if (FileChanged()
                && MessageBox.Show(this,
                    "文件在打开加工管理器之后被修改过（可能是在 Excel 中编辑）。\n是：用这里的内容覆盖\n否：放弃这次修改，重新载入文件",
                    "图块加工", MessageBoxButtons.YesNo, MessageBoxIcon.Warning)
                    != DialogResult.Yes)
            {
                BeginInvoke((Action)(() => Reload(true)));
                return false;
            }
            try
            {
                string dir = Path.GetDirectoryName(csvPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);            // 工作目录刚建的时候还没有这个 csv
                }
                table.Save(csvPath);
                // Re-stamped right after writing, so this page's own write is not mistaken for an
                // outside change next time.
                RememberFileStamp();
                table.MarkSaved();
                return true;
            }
            catch (IOException ex)
            {
                ShowInfo("保存失败，文件可能正在 Excel 中打开，请关闭后再修改。\n" + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                ShowInfo("保存失败，没有写入权限：" + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// -1 when no cell is current, for example after ApplyFilter hides the current row.
        /// </summary>
        int CurrentRowIndex => grid.CurrentCell?.RowIndex ?? -1;

        /// <summary>
        /// Inserts a blank row below the current row, or at the end when none is current (current
        /// row 2 gives insert at 3). Nothing is saved until the row gets content, so the snapshot
        /// is pushed directly instead of going through Apply.
        /// </summary>
        void AddRow()
        {
            grid.EndEdit();
            var snapshot = table.Clone();
            int insertAt = CurrentRowIndex >= 0 ? CurrentRowIndex + 1 : table.Rows.Count;
            table.Rows.Insert(insertAt, new JgBlockRow());
            RefreshGrid(insertAt);
            undoStack.Add(snapshot);
            UpdateUndoButton();
        }

        void RemoveRow()
        {
            grid.EndEdit();
            int index = CurrentRowIndex;
            if (index < 0 || index >= table.Rows.Count)
            {
                return;
            }
            var snapshot = table.Clone();
            table.Rows.RemoveAt(index);
            // Keeps the selection at the same index, or on the new last row; an emptied table
            // gives -1, so nothing is selected.
            Apply(snapshot, Math.Min(index, table.Rows.Count - 1));
        }

        /// <summary>
        /// delta is -1 or 1; a move past either end returns unchanged, for example index 0 with -1
        /// gives target -1.
        /// </summary>
        void MoveRow(int delta)
        {
            grid.EndEdit();
            int index = CurrentRowIndex;
            int target = index + delta;
            if (index < 0 || target < 0 || target >= table.Rows.Count)
            {
                return;
            }
            var snapshot = table.Clone();
            var row = table.Rows[index];
            table.Rows.RemoveAt(index);
            table.Rows.Insert(target, row);
            Apply(snapshot, target);
        }

        /// <summary>
        /// Restores the newest snapshot and writes it to the file. The undo is not pushed anywhere,
        /// so there is no redo.
        /// </summary>
        void Undo()
        {
            grid.EndEdit();
            if (undoStack.Count == 0)
            {
                return;
            }
            var back = undoStack[undoStack.Count - 1];
            undoStack.RemoveAt(undoStack.Count - 1);
            var current = table;
            // Cloned so the stored snapshot and the live table are never the same object.
            table = back.Clone();
            if (!Save())
            {
                table = current;
            }
            UpdateUndoButton();
            // The refresh keeps the same row index selected.
            RefreshGrid(CurrentRowIndex);
            SetStatus("已撤销。");
        }

        void UpdateUndoButton()
        {
            undoButton.Enabled = undoStack.Count > 0;
        }

        /// <summary>
        /// Row -1 from the toolbar means the picked name is appended as a new row; a grid row index
        /// means it fills that row.
        /// </summary>
        void RaisePick(JgPickKind kind, int rowIndex)
        {
            grid.EndEdit();
            if (csvPath == null)
            {
                ShowInfo("找不到 定义QD图块加工统计计量方式.csv。");
                return;
            }
            PickRequested?.Invoke(this, new JgPickRequest(kind, -1, rowIndex, false));
        }

        /// <summary>
        /// Used for per-row insert and for the batch insert, both of which need a row that has a
        /// name.
        /// </summary>
        void RaiseRowPick(JgPickKind kind, int rowIndex)
        {
            grid.EndEdit();
            if (NameAt(rowIndex).Length == 0)
            {
                ShowInfo("请先选中一行有图块名称的行。");
                return;
            }
            PickRequested?.Invoke(this, new JgPickRequest(kind, -1, rowIndex, false));
        }

        /// <summary>指定行的图块名称（已 trim）；无效行返回空串。</summary>
        public string NameAt(int rowIndex)
        {
            // Also used by RaiseRowPick; out-of-range rows, -1 included, give an empty string.
            return rowIndex >= 0 && rowIndex < table.Rows.Count ? table.Rows[rowIndex].Name.Trim() : string.Empty;
        }

        /// <summary>从图中拾取了一个图块名。已在表中：定位；否则填进指定行（rowIndex&lt;0 则追加一行）。</summary>
        public void ApplyPickedName(int rowIndex, string name)
        {
            // Blank picks are ignored. A name already held by a different row only selects that
            // row. For example, picking "A" that sits at row 3 while targeting row 0 moves the
            // selection to row 3 and changes nothing.
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return;
            }
            int existing = table.Rows.FindIndex(r => StringComparer.Ordinal.Equals(r.Name.Trim(), name));
            if (existing >= 0 && existing != rowIndex)
            {
                RefreshGrid(existing);
                SetStatus($"图块 {name} 已在第 {existing + 1} 行。");
                return;
            }

            var snapshot = table.Clone();
            JgBlockRow target;
            // Any out-of-range rowIndex, -1 included, appends a new row instead.
            if (rowIndex >= 0 && rowIndex < table.Rows.Count)
            {
                target = table.Rows[rowIndex];
            }
            else
            {
                target = new JgBlockRow();
                table.Rows.Add(target);
                rowIndex = table.Rows.Count - 1;
            }
            target.Name = name;
            if (target.Measure < 0)
            {
                target.Measure = 5;                              // 按个数：最常见，省一次操作
                target.Unit = target.Unit.Trim().Length == 0 ? "个" : target.Unit;
            }
            Apply(snapshot, rowIndex);
        }

        /// <summary>批量扫描相关：把图中还没设置的图块一次追加成多行（checklist 确认）。</summary>
        public void ApplyScan(IReadOnlyList<string> drawingNames)
        {
            // Names are compared as given, then de-duplicated and sorted ordinally before the
            // checklist is shown.
            var missing = drawingNames.Where(n => !table.Contains(n))
                .Distinct(StringComparer.Ordinal).OrderBy(n => n, StringComparer.Ordinal).ToList();
            if (missing.Count == 0)
            {
                ShowInfo("图中的图块都已设置计量方式。");
                return;
            }
            var chosen = JgChecklistDialog.Ask(this, "图中未设置的图块",
                $"以下 {missing.Count} 种图块在图中有、表里没有，QD 不会统计。勾选要加入的（默认按个数，系数 1）：", missing);
            // A cancelled dialog or an empty selection changes nothing.
            if (chosen == null || chosen.Count == 0)
            {
                return;
            }
            var snapshot = table.Clone();
            // All chosen names are added before a single Apply, so the whole batch is one save and
            // one undo step.
            foreach (var name in chosen)
            {
                table.Rows.Add(new JgBlockRow { Name = name, Unit = "个", Measure = 5, Factor = "1" });
            }
            // Selects the last appended row.
            Apply(snapshot, table.Rows.Count - 1);
        }

        /// <summary>
        /// Opens the file with the shell's default application and does not wait for it; changes
        /// come back through ReloadIfChanged or the reload button.
        /// </summary>
        void OpenInExcel()
        {
            if (csvPath == null || !File.Exists(csvPath))
            {
                ShowInfo("找不到 定义QD图块加工统计计量方式.csv。");
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo(csvPath) { UseShellExecute = true });
                SetStatus("在 Excel 中改完并关闭后，切回本页或点“重新载入”。");
            }
            catch (Exception ex)
            {
                ShowInfo("无法打开：" + ex.Message);
            }
        }

        /// <summary>
        /// The grid reuses editing controls, so the unit handler is detached from the previous
        /// combo before it is possibly attached again; otherwise one combo could commit other
        /// columns' edits.
        /// </summary>
        void OnEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            if (e.Control != null)
            {
                e.Control.BackColor = darkTheme ? Color.FromArgb(38, 38, 38) : SystemColors.Window;
                e.Control.ForeColor = darkTheme ? Color.WhiteSmoke : SystemColors.WindowText;
            }
            if (editingCombo != null)
            {
                editingCombo.SelectionChangeCommitted -= OnUnitSelectionCommitted;
                editingCombo = null;
            }
            if (e.Control is ComboBox combo)
            {
                bool editingUnit = grid.CurrentCell?.OwningColumn.Name == ColUnit;
                // Only the unit combo allows typing; the other combos stay list-only.
                combo.DropDownStyle = editingUnit ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
                if (editingUnit)
                {
                    editingCombo = combo;
                    combo.SelectionChangeCommitted += OnUnitSelectionCommitted;
                }
            }
        }

        /// <summary>
        /// Commits a unit chosen from the list at once, the same way other combos commit through
        /// CurrentCellDirtyStateChanged.
        /// </summary>
        void OnUnitSelectionCommitted(object sender, EventArgs e)
        {
            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        }

        /// <summary>
        /// Acts only on the unit column while it is being edited.
        /// </summary>
        void OnCellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            if (e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != ColUnit || !grid.IsCurrentCellInEditMode)
            {
                return;
            }
            string typed = (Convert.ToString(e.FormattedValue) ?? string.Empty).Trim();
            if (typed.Contains(',') || typed.Contains(JgBlockTable.Marker))
            {
                ShowInfo("单位不能包含逗号和“标记”。");
                // Cancelling keeps the user in the cell until the text is changed.
                e.Cancel = true;
                return;
            }
            // 手输的新单位记进下拉表；ComboBox 的编辑内容不落到单元格里，在这儿接住
            if (typed.Length > 0 && !unitColumn.Items.Contains(typed))
            {
                // Added to the items first so the combo cell accepts the typed value instead of
                // raising DataError.
                unitColumn.Items.Add(typed);
            }
            if (grid.EditingControl is ComboBox combo)
            {
                combo.Text = typed;
            }
            // Writing the cell value raises CellValueChanged, which saves the unit through Apply.
            grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = typed.Length == 0 ? null : typed;
        }

        /// <summary>跟随加工管理器窗口的暗/亮样式，整页重染。</summary>
        public void ApplyTheme(bool dark)
        {
            // Stored so editing controls created later use the same colours.
            darkTheme = dark;
            JgControl.ApplyThemeTo(this, dark);
            statusLabel.BackColor = dark ? Color.FromArgb(28, 28, 28) : SystemColors.Control;
            JgControl.ApplyGridTheme(grid, dark);
        }

        void ShowInfo(string message)
        {
            MessageBox.Show(this, message, "图块加工", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        void SetStatus(string text)
        {
            statusLabel.Text = text;
        }
    }
}
