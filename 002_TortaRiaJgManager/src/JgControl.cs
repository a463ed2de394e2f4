/*
 * Hosts a two-page editor: a grid that edits the processing rows of the selected scheme of a
 * JgDocumentModel, and a JgBlockPage that the tab buttons show in its place. The host supplies a
 * model, the drawing's linetypes and a directory through LoadModel. It hears back through events:
 * PickRequested asks for something to be picked in the drawing, and the picked value comes back
 * through ApplyPickResult, ApplyLinetypePick or ApplyRegions. ModelChanged hands out a copy after
 * each committed change. Each edit changes the live model in place, rebuilds the grid with
 * RefreshGrid and ends in Commit, which validates and records snapshots for undo and redo. The
 * loading flag makes grid callbacks ignore writes made by code, and Defer moves rebuilds out of
 * the callbacks that trigger them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    /// <summary>
    /// Keeps two documents apart: model, the working copy the grid edits, and committed, the last
    /// recorded state. Only Commit, LoadModel and RestoreSnapshot bring them back in step.
    /// </summary>
    public sealed class JgControl : UserControl
    {
        /// <summary>
        /// Column names serve as keys. Handlers switch on grid.Columns[i].Name, the merged-header
        /// painter looks columns up by them, and ColumnWidths stores widths under them, so a
        /// renamed column no longer matches its stored width.
        /// </summary>
        private const string ColName = "colName";
        /// <summary>
        /// Each ...Pick column is a button column placed right after the column it serves, and
        /// PaintMergedHeaders draws each pair under one title.
        /// </summary>
        private const string ColNamePick = "colNamePick";
        private const string ColPreview = "colPreview";
        private const string ColLinetype = "colLinetype";
        private const string ColLinetypePick = "colLinetypePick";
        private const string ColDetail = "colDetail";
        private const string ColDetailPick = "colDetailPick";
        private const string ColUnit = "colUnit";
        private const string ColMeasure = "colMeasure";
        private const string ColSticky = "colSticky";
        /// <summary>
        /// The narrow button column with the "…" caption; clicking it opens the sticky-width dialog
        /// through EditSticky.
        /// </summary>
        private const string ColStickyMore = "colStickyMore";
        /// <summary>
        /// Height of rows without a detail drawing. It is also the width of the "…" column, so that
        /// button is square at the default height.
        /// </summary>
        private const int DefaultRowHeight = 28;
        /// <summary>
        /// Detail rows start at Math.Round(28 × 3.5) = 98 pixels, so the detail image gets more
        /// room.
        /// </summary>
        private const double DetailRowFactor = 3.5;
        /// <summary>
        /// Once the undo list holds more than 50 snapshots, Commit drops the oldest one, so at most
        /// 50 steps can be undone.
        /// </summary>
        private const int MaxUndo = 50;
        /// <summary>
        /// Kept as fields because RefreshGrid refills their item lists on every rebuild; a combo
        /// cell can only show values that are in its column's items.
        /// </summary>
        private readonly DataGridViewComboBoxColumn linetypeColumn;
        private readonly DataGridViewComboBoxColumn unitColumn;
        /// <summary>
        /// Called on every BaseDirectory read, so its answer can change between reads. A null,
        /// empty or throwing answer falls back to the directory given to LoadModel.
        /// </summary>
        public Func<string> DirectoryProvider { get; set; }

        public string BaseDirectory
        {
            get
            {
                try
                {
                    // The provider may be null or may throw; both cases, and an empty answer, end
                    // at the fallback below.
                    string directory = DirectoryProvider?.Invoke();
                    if (!string.IsNullOrEmpty(directory)) return directory;
                }
                catch (Exception)
                {
                }
                // The directory passed to the last LoadModel call, or empty when none was given.
                return baseDirectory;
            }
        }

        /// <summary>
        /// Width the grid needs to show every visible column without horizontal scrolling: the row
        /// header, each visible column, a vertical scroll bar, 4 extra pixels and this control's
        /// padding. With the default widths the eleven columns add up to 888 and the row header
        /// adds 48.
        /// </summary>
        public int PreferredTableWidth =>
            grid.RowHeadersWidth + grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).Sum(c => c.Width)
            + SystemInformation.VerticalScrollBarWidth + 4 + Padding.Horizontal;

        // ---------------------------------------------------------------- controls
        private readonly ComboBox schemeBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 140,
            Margin = new Padding(0, 2, 4, 3),
        };
        /// <summary>
        /// Shows how many region rectangles the selected scheme has; it stays empty for the global
        /// scheme.
        /// </summary>
        private readonly Label regionLabel = new Label { AutoSize = true, Margin = new Padding(4, 6, 4, 0) };
        private readonly Label titleLabel = new Label
        {
            Text = "加工列表",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            Margin = new Padding(0),
        };
        /// <summary>
        /// Written only through SetStatus. RefreshGrid rewrites it with the row count and any
        /// warnings on every rebuild.
        /// </summary>
        private readonly Label statusLabel = new Label
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(8, 0, 8, 0),
            Margin = new Padding(0),
        };
        private readonly Button themeButton = MakeButton("样式切换");
        private readonly Button undoButton = MakeButton("撤销");
        private readonly Button redoButton = MakeButton("重做");
        /// <summary>
        /// Lists used as stacks, newest snapshot at the end. Each entry is a complete document
        /// clone.
        /// </summary>
        private readonly List<JgDocumentModel> undoStack = new List<JgDocumentModel>();
        private readonly List<JgDocumentModel> redoStack = new List<JgDocumentModel>();
        /// <summary>
        /// The state recorded by the last Commit, LoadModel or RestoreSnapshot. Commit pushes this
        /// onto the undo list, not model, because model already contains the new edit.
        /// </summary>
        private JgDocumentModel committed = JgDocumentModel.CreateDefault();
        private readonly CheckBox hidePickCheck = new CheckBox
        {
            Text = "拾取时临时关闭窗口",
            AutoSize = true,
            Margin = new Padding(8, 6, 8, 0),
        };
        private readonly ToolTip toolTip = new ToolTip();
        private readonly Button pickRegionButton = MakeButton("框选范围");
        private readonly Button showRegionButton = MakeButton("显示范围");
        private readonly Button deleteSchemeButton = MakeButton("删除方案");
        private readonly Button renameSchemeButton = MakeButton("重命名");
        /// <summary>
        /// Grid row i always mirrors row i of CurrentScheme. Handlers rely on that index match and
        /// check their bounds against CurrentScheme.Rows, not against the grid.
        /// </summary>
        private readonly DataGridView grid = new DataGridView();
        private readonly Button linePageButton = MakeButton("加工线");
        private readonly Button blockPageButton = MakeButton("图块加工");
        /// <summary>
        /// Holds the whole line page. ShowPage toggles its visibility against Blocks.
        /// </summary>
        private readonly Panel linePage = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
        public JgBlockPage Blocks { get; } = new JgBlockPage();

        // 在 SuppressPicks 设定的时刻之前，所有拾取发起都不处理。
        private DateTime suppressPicksUntil = DateTime.MinValue;
        /// <summary>
        /// Trimmed names whose rows disagree on unit, measure or sticky width anywhere in the
        /// model, as JgResolver found during the last RefreshGrid. OnCellFormatting tints their
        /// rows.
        /// </summary>
        private List<string> inconsistentNames = new List<string>();
        /// <summary>
        /// Drawing linetypes by name, ignoring case; a later entry with the same name replaces an
        /// earlier one. A row linetype missing here is painted as not loaded.
        /// </summary>
        private readonly Dictionary<string, JgLinetypeInfo> linetypes =
            new Dictionary<string, JgLinetypeInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Loaded detail images keyed by full path, ignoring case. A null value records a file that
        /// is missing or unreadable, so painting does not retry the disk on every repaint.
        /// </summary>
        private readonly Dictionary<string, Image> detailImages =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private string baseDirectory = string.Empty;
        /// <summary>
        /// Heights for plain rows and detail rows. They are changed by the two properties or by
        /// dragging a row edge in the grid.
        /// </summary>
        private int rowHeight = DefaultRowHeight;
        private int detailRowHeight = (int)Math.Round(DefaultRowHeight * DetailRowFactor);
        /// <summary>
        /// The working document that the grid edits in place. Public members only ever hand out
        /// clones of it.
        /// </summary>
        private JgDocumentModel model = JgDocumentModel.CreateDefault();
        /// <summary>
        /// Indices of rows in the current scheme that JgResolver reports as linetype conflicts.
        /// OnCellFormatting paints these rows red.
        /// </summary>
        private HashSet<int> conflicts = new HashSet<int>();
        /// <summary>
        /// Set while code writes to the grid or the scheme box, so that SelectedIndexChanged,
        /// CellValueChanged and RowHeightChanged ignore those writes.
        /// </summary>
        private bool loading;
        /// <summary>
        /// The unit editor combo that is currently hooked to OnUnitSelectionCommitted. It is kept
        /// so the handler can be removed before the grid reuses the combo for another column.
        /// </summary>
        private ComboBox editingCombo;
        private bool darkTheme = true;
        /// <summary>
        /// Painting runs on every repaint, so only the first paint exception of this control's life
        /// reaches the log.
        /// </summary>
        private bool paintErrorLogged;

        /// <summary>
        /// Builds the line page (scheme bar, edit bar, title, grid, footer) and stacks it with
        /// Blocks under a tab bar. It then wires the events and loads a default model with no
        /// linetypes, so the grid has rows before the host's first LoadModel.
        /// </summary>
        public JgControl()
        {
            Dock = DockStyle.Fill;
            Font = new Font("Microsoft YaHei UI", 9F);

            // ---------------------------------------------------------------- layout
            FlowLayoutPanel schemeBar = MakeBar();
            schemeBar.Controls.Add(MakeLabel("方案"));
            schemeBar.Controls.Add(schemeBox);
            Button newSchemeButton = MakeButton("新建方案");
            schemeBar.Controls.Add(newSchemeButton);
            schemeBar.Controls.Add(deleteSchemeButton);
            schemeBar.Controls.Add(renameSchemeButton);
            schemeBar.Controls.Add(MakeSpacer());
            schemeBar.Controls.Add(pickRegionButton);
            schemeBar.Controls.Add(showRegionButton);
            schemeBar.Controls.Add(regionLabel);

            FlowLayoutPanel editBar = MakeBar();
            Button addButton = MakeButton("增加");
            Button removeButton = MakeButton("删除");
            undoButton.Click += (_, _) => Undo();
            redoButton.Click += (_, _) => Redo();
            Button upButton = MakeButton("向上");
            Button downButton = MakeButton("向下");
            Button importButton = MakeButton("导入");
            Button exportButton = MakeButton("导出");
            editBar.Controls.AddRange(new Control[] { addButton, removeButton, undoButton, redoButton, upButton, downButton });
            editBar.Controls.Add(MakeSpacer());
            editBar.Controls.AddRange(new Control[] { importButton, exportButton });
            editBar.Controls.Add(MakeSpacer());
            Button applyLayerButton = MakeButton("修改加工线图层");
            // Sent with row index -1 because it concerns layers in the drawing rather than one
            // grid row.
            applyLayerButton.Click += (_, _) => RaisePick(JgPickKind.ApplyLayers, -1, append: false);
            editBar.Controls.Add(applyLayerButton);
            editBar.Controls.Add(MakeSpacer());
            editBar.Controls.Add(themeButton);
            Button closeButton = MakeButton("关闭");
            closeButton.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
            editBar.Controls.Add(closeButton);

            // Only raises HideDuringPickChanged; this control never hides its window itself.
            hidePickCheck.CheckedChanged += (_, _) => HideDuringPickChanged?.Invoke(this, EventArgs.Empty);
            TableLayoutPanel footer = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
            };
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            footer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            footer.Controls.Add(statusLabel, 0, 0);
            footer.Controls.Add(hidePickCheck, 1, 0);

            // The title uses the control font family, one point larger and bold.
            titleLabel.Font = new Font(Font.FontFamily, Font.Size + 1F, FontStyle.Bold);
            grid.Dock = DockStyle.Fill;
            grid.BorderStyle = BorderStyle.None;
            grid.ColumnHeadersHeight = 30;
            grid.RowTemplate.Height = DefaultRowHeight;
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = true;
            grid.AllowUserToResizeColumns = true;
            grid.AllowUserToOrderColumns = false;
            grid.RowHeadersVisible = true;
            grid.RowHeadersWidth = 48;
            grid.RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            grid.TopLeftHeaderCell.Value = "序号";
            // One current cell at a time; the pick buttons and the row handlers all work from
            // grid.CurrentCell.
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            // A cell enters edit mode as soon as it becomes current, so a single click opens a
            // combo list or a text box.
            grid.EditMode = DataGridViewEditMode.EditOnEnter;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;

            // The order of these Columns.Add calls fixes the order of the eleven values
            // RefreshGrid passes to Rows.Add. Adding or moving a column means changing that call
            // as well.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColName, HeaderText = "加工名称", Width = 110, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(PickColumn(ColNamePick));
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColPreview, HeaderText = "线型示例", ReadOnly = true, Width = 110, SortMode = DataGridViewColumnSortMode.NotSortable });
            linetypeColumn = new DataGridViewComboBoxColumn
            {
                Name = ColLinetype,
                HeaderText = "线型名称",
                Width = 120,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            grid.Columns.Add(linetypeColumn);
            grid.Columns.Add(PickColumn(ColLinetypePick));
            unitColumn = new DataGridViewComboBoxColumn
            {
                Name = ColUnit,
                HeaderText = "单位",
                Width = 64,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle =DataGridViewComboBoxDisplayStyle.ComboBox,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            grid.Columns.Add(unitColumn);
            DataGridViewComboBoxColumn measureColumn = new DataGridViewComboBoxColumn
            {
                Name = ColMeasure,
                HeaderText = "计量方式",
                Width = 84,
                FlatStyle = FlatStyle.Flat,
                DisplayStyle = DataGridViewComboBoxDisplayStyle.ComboBox,
                SortMode = DataGridViewColumnSortMode.NotSortable,
            };
            // The measure labels are fixed here once. The linetype and unit lists are refilled on
            // each RefreshGrid.
            measureColumn.Items.AddRange(JgMeasure.Labels.Cast<object>().ToArray());
            grid.Columns.Add(measureColumn);
            // Free text; OnCellValueChanged checks it with JgMeasure.IsValidWidth before storing.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColSticky, HeaderText = "粘条宽度", Width = 80, SortMode = DataGridViewColumnSortMode.NotSortable });
            // UseColumnTextForButtonValue shows "…" in every row. The cells carry no value of
            // their own.
            grid.Columns.Add(new DataGridViewButtonColumn
            {
                Name = ColStickyMore,
                HeaderText = string.Empty,
                Text = "…",
                UseColumnTextForButtonValue = true,
                Width = DefaultRowHeight,
                Resizable = DataGridViewTriState.False,
                FlatStyle = FlatStyle.Flat,
            });
            // Read-only; PaintDetail draws the image here. MinimumWidth 40 is also the lower bound
            // that ColumnWidths applies.
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = ColDetail, HeaderText = "节点大样", ReadOnly = true, Width = 160, MinimumWidth = 40, SortMode = DataGridViewColumnSortMode.NotSortable });
            grid.Columns.Add(PickColumn(ColDetailPick));

            // Custom painting covers row headers, column headers, the linetype preview and the
            // detail image. Other cells use default painting.
            grid.CellPainting += OnCellPainting;
            // Grid.Paint runs after the cells are painted, so the merged titles are drawn over the
            // separate header cells of each pair.
            grid.Paint += (_, e) =>
            {
                try { PaintMergedHeaders(e.Graphics); }
                catch (Exception ex) { LogPaintError("表头绘制", ex); }
            };
            // A width change moves the merged headers, which span two columns, so the whole grid
            // is repainted. The event to the host is held back while ColumnWidths applies stored
            // widths.
            grid.ColumnWidthChanged += (_, _) =>
            {
                grid.Invalidate();
                if (!applyingWidths) ColumnWidthsChanged?.Invoke(this, EventArgs.Empty);
            };
            // Scrolling shifts the merged headers too, so they are redrawn.
            grid.Scroll += (_, _) => grid.Invalidate();
            grid.CellToolTipTextNeeded += OnCellToolTipTextNeeded;
            grid.RowHeightChanged += OnRowHeightChanged;
            grid.CellFormatting += OnCellFormatting;
            grid.CellValueChanged += OnCellValueChanged;
            // Combo picks other than the unit are committed at once, so CellValueChanged fires
            // when a list item is chosen rather than when the cell is left. The unit combo accepts
            // typed text and is committed through SelectionChangeCommitted or in OnCellValidating.
            grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (grid.IsCurrentCellDirty && grid.CurrentCell is DataGridViewComboBoxCell && grid.CurrentCell.OwningColumn.Name != ColUnit)
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            grid.CellContentClick += OnCellContentClick;
            grid.CellMouseDown += OnCellMouseDown;
            grid.EditingControlShowing += OnEditingControlShowing;
            grid.CellValidating += OnCellValidating;
            // Grid data errors are not thrown; one example is a combo cell value that is not in
            // its item list.
            grid.DataError += (_, e) => { e.ThrowException = false; };

            // Rows: two auto-sized bars, a 30-pixel title, the grid taking the remaining height,
            // and a 30-pixel footer.
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Margin = new Padding(0) };
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            panel.Controls.Add(schemeBar, 0, 0);
            panel.Controls.Add(editBar, 0, 1);
            panel.Controls.Add(titleLabel, 0, 2);
            panel.Controls.Add(grid, 0, 3);
            panel.Controls.Add(footer, 0, 4);
            linePage.Controls.Add(panel);

            // ---------------------------------------------------------------- page tabs
            FlowLayoutPanel tabBar = MakeBar();
            tabBar.Controls.Add(linePageButton);
            tabBar.Controls.Add(blockPageButton);
            linePageButton.Click += (_, _) => ShowPage(blocks: false);
            blockPageButton.Click += (_, _) => ShowPage(blocks: true);
            // The line page is visible at start, and the block page stays hidden until its tab is
            // clicked.
            Blocks.Visible = false;
            // Block-page picks share the suppression window with RaisePick, but unlike RaisePick
            // they do not end a grid edit first.
            Blocks.PickRequested += (_, request) =>
            {
                if (DateTime.Now >= suppressPicksUntil) PickRequested?.Invoke(this, request);
            };
            Blocks.CloseRequested += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 , Margin = new Padding(0)};
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.Controls.Add(tabBar, 0, 0);
            Panel pages = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            pages.Controls.Add(linePage);
            pages.Controls.Add(Blocks);
            root.Controls.Add(pages, 0, 1);
            Controls.Add(root);
            // Sets the bold caption on the line-page tab to match the starting visibility.
            UpdatePageButtons();

            themeButton.Click += (_, _) => ThemeToggleRequested?.Invoke(this, EventArgs.Empty);
            // Ignored while code changes the selection; RefreshSchemeList and SelectSchemeIndex
            // rebuild the grid themselves.
            schemeBox.SelectedIndexChanged += (_, _) => { if (!loading) RefreshScheme(); };
            newSchemeButton.Click += (_, _) => NewScheme();
            deleteSchemeButton.Click += (_, _) => DeleteScheme();
            renameSchemeButton.Click += (_, _) => RenameScheme();
            pickRegionButton.Click += (_, _) => RaisePick(JgPickKind.Region, -1, append: false);
            showRegionButton.Click += (_, _) => RaisePick(JgPickKind.ShowRegion, -1, append: false);
            addButton.Click += (_, _) => AddRow();
            removeButton.Click += (_, _) => RemoveRow();
            // MoveRow takes -1 for up and +1 for down.
            upButton.Click += (_, _) => MoveRow(-1);
            downButton.Click += (_, _) => MoveRow(1);
            importButton.Click += (_, _) => Import();
            exportButton.Click += (_, _) => Export();

            // Loads a default document so the grid has rows before the host's first LoadModel.
            LoadModel(model, Array.Empty<JgLinetypeInfo>(), string.Empty);
        }

        // ---------------------------------------------------------------- pages

        /// <summary>当前显示的是不是图块加工这一页。</summary>
        public bool BlockPageActive => Blocks.Visible;

        private void ShowPage(bool blocks)
        {
            // Ends any cell edit first, so a pending value is committed before the grid is hidden.
            grid.EndEdit();
            linePage.Visible = !blocks;
            Blocks.Visible = blocks;
            // The block page is reloaded only when it is shown, and only if JgBlockPage reports a
            // change.
            if (blocks) Blocks.ReloadIfChanged();
            UpdatePageButtons();
        }

        private void UpdatePageButtons()
        {
            // The visible page is marked by a bold tab caption. A new Font object is created on
            // each call.
            linePageButton.Font = new Font(Font, linePage.Visible ? FontStyle.Bold : FontStyle.Regular);
            blockPageButton.Font = new Font(Font, Blocks.Visible ? FontStyle.Bold : FontStyle.Regular);
        }

        // ---------------------------------------------------------------- public API

        public event EventHandler<JgDocumentModel> ModelChanged;
        /// <summary>
        /// The request carries the kind, the current scheme index, a row index (-1 for scheme-wide
        /// or drawing-wide picks) and the append flag. The apply methods check those indices
        /// against the model again when the value comes back.
        /// </summary>
        public event EventHandler<JgPickRequest> PickRequested;
        public event EventHandler ThemeToggleRequested;
        public event EventHandler CloseRequested;
        public event EventHandler HideDuringPickChanged;
        /// <summary>
        /// Raised after the user drags a row edge, so the new heights can be saved.
        /// </summary>
        public event EventHandler RowHeightsChanged;

        public bool HideDuringPick
        {
            get => hidePickCheck.Checked;
            set => hidePickCheck.Checked = value;
        }

        public int RowHeight
        {
            get => rowHeight;
            set
            {
                // Clamped to 20..200: RowHeight = 10 stores 20 and RowHeight = 500 stores 200. The
                // value is applied to every plain row at once.
                rowHeight = Compatibility.Clamp(value, 20, 200);
                ApplyRowHeights();
            }
        }

        public int DetailRowHeight
        {
            get => detailRowHeight;
            set
            {
                // Clamped to 30..600, then applied to every row that has a detail file.
                detailRowHeight = Compatibility.Clamp(value, 30, 600);
                ApplyRowHeights();
            }
        }
        /// <summary>
        /// Returns a clone, so a caller cannot change the document behind the grid.
        /// </summary>
        public JgDocumentModel Model => model.Clone();
        /// <summary>
        /// SelectedIndex is -1 while the box has no selection; that case maps to scheme 0.
        /// </summary>
        public int CurrentSchemeIndex => Math.Max(0, schemeBox.SelectedIndex);

        public void LoadModel(JgDocumentModel newModel, IEnumerable<JgLinetypeInfo> drawingLinetypes,
            string drawingDirectory, int keepSchemeIndex = 0)
        {
            // Rebuilt from scratch; linetypes from the previous drawing are not kept.
            linetypes.Clear();
            foreach (JgLinetypeInfo info in drawingLinetypes)
                linetypes[info.Name] = info;
            // A null directory becomes empty, and DetailFullPath then returns relative paths
            // unchanged.
            baseDirectory = drawingDirectory ?? string.Empty;
            // Cached images belong to the previous directory, so they are disposed before anything
            // is drawn for the new one.
            ClearDetailImages();

            // The caller's model is cloned before Normalize, so later edits here never reach the
            // object that was passed in. Null loads the default document.
            model = (newModel ?? JgDocumentModel.CreateDefault()).Clone().Normalize();
            // Padding happens before committed is taken. The blank rows therefore belong to the
            // baseline and do not count as an undo step.
            foreach (JgScheme scheme in model.Schemes) PadBlankRows(scheme);
            committed = model.Clone();
            // Undo history belongs to the previous document and is dropped.
            undoStack.Clear();
            redoStack.Clear();

            // keepSchemeIndex is clamped in RefreshSchemeList: asking for index 5 with three
            // schemes selects index 2.
            RefreshSchemeList(keepSchemeIndex);
            UpdateUndoButtons();
        }

        /// <summary>
        /// Only the preview lookup changes. The linetype drop-down keeps its items until the next
        /// RefreshGrid.
        /// </summary>
        public void RefreshLinetypes(IEnumerable<JgLinetypeInfo> drawingLinetypes)
        {
            linetypes.Clear();
            foreach (JgLinetypeInfo info in drawingLinetypes) linetypes[info.Name] = info;
            grid.Invalidate();
        }

        /// <summary>
        /// The user expects blank rows to be there waiting to be filled in, so an empty scheme is given five.
        /// </summary>
        private static void PadBlankRows(JgScheme scheme)
        {
            // A scheme with any row at all, even a blank one, is left unchanged.
            if (scheme.Rows.Count != 0) return;
            for (int index = 0; index < 5; index++) scheme.Rows.Add(new JgRow());
        }

        public JgRow RowAt(int schemeIndex, int rowIndex)
        {
            // Returns null for an index out of range instead of throwing.
            if (schemeIndex < 0 || schemeIndex >= model.Schemes.Count) return null;
            if (rowIndex < 0 || rowIndex >= model.Schemes[schemeIndex].Rows.Count) return null;
            return model.Schemes[schemeIndex].Rows[rowIndex];
        }

        /// <summary>
        /// Clamped, so a selection left past the end after a scheme was removed still lands on the
        /// last scheme.
        /// </summary>
        private JgScheme CurrentScheme => model.Schemes[Compatibility.Clamp(CurrentSchemeIndex, 0, model.Schemes.Count - 1)];

        /// <summary>Applies a picked value to the row it was requested for.</summary>
        public void ApplyPickResult(JgPickRequest request, string value)
        {
            // The request's indices are checked against the model as it is now. If its scheme or
            // row no longer exists, the request is dropped with no change and no commit.
            if (request.SchemeIndex < 0 || request.SchemeIndex >= model.Schemes.Count) return;
            JgScheme scheme = model.Schemes[request.SchemeIndex];
            if (request.RowIndex < 0 || request.RowIndex >= scheme.Rows.Count) return;
            JgRow row = scheme.Rows[request.RowIndex];

            switch (request.Kind)
            {
                case JgPickKind.NameText:
                    // SanitizeName reports any change, but the message appears only when the text
                    // contained one of the reserved separator characters.
                    row.Name = JgResolver.SanitizeName(value, out bool sanitized);
                    if (sanitized && JgResolver.HasReservedChars(value)) SetStatus("文字中的 , : ; | 已替换为空格。");
                    break;
                case JgPickKind.Linetype:
                    row.Linetype = value;
                    break;
                case JgPickKind.Layers:
                    // With Append, the new layers are parsed and added after the row's existing
                    // ones before joining. Otherwise they replace the existing ones.
                    row.Layers = request.Append
                        ? JgResolver.JoinLayers(JgResolver.ParseLayers(row.Layers).Concat(JgResolver.ParseLayers(value)))
                        : JgResolver.JoinLayers(JgResolver.ParseLayers(value));
                    break;
                case JgPickKind.Detail:
                    row.Detail = value;
                    // A new pick may write new content at the same path, so the cached image is
                    // dropped and reloaded at the next paint.
                    ForgetDetailImage(value);
                    break;
            }

            // Switches the scheme box without triggering RefreshScheme; RefreshGrid then rebuilds
            // the rows of the request's scheme.
            SelectSchemeIndex(request.SchemeIndex);
            RefreshGrid(request.RowIndex);
            Commit();
        }

        /// <summary>
        /// Linetype pick sets the linetype; when the name is empty the name is taken from the layer.
        /// </summary>
        public void ApplyLinetypePick(JgPickRequest request, string linetype, string layer)
        {
            // A request whose scheme or row has gone is ignored.
            JgRow row = RowAt(request.SchemeIndex, request.RowIndex);
            if (row == null) return;
            row.Linetype = linetype;
            // The layer name fills only a blank name; a name already typed is never replaced.
            if (string.IsNullOrWhiteSpace(row.Name) && !string.IsNullOrWhiteSpace(layer))
            {
                row.Name = JgResolver.SanitizeName(layer, out _);
                // If another row already uses this name, the row takes over its unit, measure and
                // sticky width.
                AdoptSameNameSettings(row);
                SetStatus("加工名称为空，已填入图层名“" + row.Name + "”。");
            }
            SelectSchemeIndex(request.SchemeIndex);
            RefreshGrid(request.RowIndex);
            Commit();
        }

        public void ApplyRegions(int schemeIndex, IReadOnlyList<JgRect> regions)
        {
            // Index 0 is refused here, as in DeleteScheme and RenameScheme. RefreshScheme also
            // disables region picking for the global scheme.
            if (schemeIndex <= 0 || schemeIndex >= model.Schemes.Count) return;
            // The regions are copied into a new list, so the caller's list is not shared with the
            // model.
            model.Schemes[schemeIndex].Regions = regions.ToList();
            SelectSchemeIndex(schemeIndex);
            // Updates the region label and buttons, then rebuilds the grid for that scheme.
            RefreshScheme();
            Commit();
        }

        // ---------------------------------------------------------------- scheme / grid

        private void RefreshSchemeList(int selectIndex)
        {
            // Silences SelectedIndexChanged while the items are cleared and the selection is set,
            // so RefreshScheme runs exactly once, at the end.
            loading = true;
            schemeBox.Items.Clear();
            foreach (JgScheme scheme in model.Schemes)
                schemeBox.Items.Add(scheme.IsGlobal ? scheme.Name + "(默认)" : scheme.Name);
            schemeBox.SelectedIndex = Compatibility.Clamp(selectIndex, 0, model.Schemes.Count - 1);
            loading = false;
            RefreshScheme();
        }

        private void SelectSchemeIndex(int index)
        {
            // Changes the selection without triggering RefreshScheme. Callers rebuild the grid
            // themselves afterwards.
            if (schemeBox.SelectedIndex == index) return;
            loading = true;
            schemeBox.SelectedIndex = index;
            loading = false;
        }

        private void RefreshScheme()
        {
            JgScheme scheme = CurrentScheme;
            // The global scheme shows no region text. Another scheme shows either a not-set
            // notice, because it has no effect without a region, or its rectangle count.
            regionLabel.Text = scheme.IsGlobal
                ? string.Empty
                : (scheme.Regions.Count == 0 ? "范围: 未设置（不生效）" : string.Format("范围: {0} 个矩形", scheme.Regions.Count));
            pickRegionButton.Enabled = !scheme.IsGlobal;
            // Showing the region needs at least one rectangle.
            showRegionButton.Enabled = !scheme.IsGlobal && scheme.Regions.Count > 0;
            deleteSchemeButton.Enabled = !scheme.IsGlobal;
            renameSchemeButton.Enabled = !scheme.IsGlobal;
            RefreshGrid(-1);
        }

        private void RefreshGrid(int selectRow)
        {
            loading = true;
            JgScheme scheme = CurrentScheme;

            // 线型下拉只列图里已有的；本方案里没加载的也保留，免得编辑一下就丢了。
            object[] names = linetypes.Keys
                .Concat(scheme.Rows.Select(r => r.Linetype))
                .Where(n => !string.IsNullOrWhiteSpace(n) && !JgResolver.IsContinuousLinetype(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .Cast<object>()
                .ToArray();
            linetypeColumn.Items.Clear();
            // An empty first entry lets a row have no linetype.
            linetypeColumn.Items.Add(string.Empty);
            linetypeColumn.Items.AddRange(names);
            unitColumn.Items.Clear();
            // Offers the fixed unit choices plus every unit used anywhere in the model, compared
            // exactly. A unit typed in one scheme can then be picked in every scheme.
            unitColumn.Items.AddRange(JgMeasure.UnitChoices
                .Concat(model.Schemes.SelectMany(s => s.Rows).Select(r => JgMeasure.UnitText(r.Unit)))
                .Distinct(StringComparer.Ordinal)
                .Cast<object>().ToArray());

            // Mono's grid starts an edit of the first cell while rows are added, before it holds its
            // value; that edit stays empty and overwrites the cell when left. Rows go in without it.
            grid.EditMode = DataGridViewEditMode.EditProgrammatically;
            grid.Rows.Clear();
            for (int index = 0; index < scheme.Rows.Count; index++)
            {
                JgRow row = scheme.Rows[index];
                // The cell gets the matching entry from names, in the list's own spelling. A blank
                // or continuous linetype is not in names and shows as the empty entry.
                string item = names.Cast<string>().FirstOrDefault(n => StringComparer.OrdinalIgnoreCase.Equals(n, row.Linetype)) ?? string.Empty;
                // Blank rows show empty unit and measure cells instead of the defaults.
                bool blank = row.IsBlank;
                // Values follow the column order: name, pick, preview, linetype, pick, unit,
                // measure, sticky width, "…", detail, pick. Button and painted cells get null or
                // empty.
                grid.Rows.Add(row.Name, null, string.Empty, item, null,
                    blank ? null : JgMeasure.UnitText(row.Unit),
                    blank ? null : JgMeasure.Label(row.Measure),
                    JgMeasure.NormalizeWidth(row.StickyWidth), null, string.Empty, null);
            }
            grid.EditMode = DataGridViewEditMode.EditOnEnter;

            // Conflicts and inconsistent names are recomputed on every rebuild, so the row colours
            // always match the model.
            conflicts = JgResolver.FindConflicts(scheme);
            inconsistentNames = JgResolver.FindInconsistentNames(model);
            // Heights can only be set after the rows exist. ApplyRowHeights keeps loading set
            // while it works.
            ApplyRowHeights();
            loading = false;

            // Counts only filled rows, so a newly padded scheme with five blank rows reports 0.
            int filledCount = scheme.Rows.Count(r => !r.IsBlank);
            string status = conflicts.Count == 0
                ? string.Format("共 {0} 项。点“拾取”或右键单元格可到图中拾取；拖动列边线/行头下边线可调列宽、行高。", filledCount)
                : string.Format("共 {0} 项，{1} 行线型冲突（红色），QD 时取靠前的一行。", filledCount, conflicts.Count);
            // The inconsistent-name warning goes before the count message, so it is the first
            // thing read.
            if (inconsistentNames.Count > 0)
                status = "同名加工的单位/计量方式/粘条宽度不一致：" + string.Join("、", inconsistentNames)
                    + "（QD 按全图方案靠前的一行）。" + status;
            SetStatus(status);

            // A selectRow of -1 or past the end leaves the current cell where the rebuild put it.
            if (selectRow >= 0 && selectRow < grid.Rows.Count)
                grid.CurrentCell = grid.Rows[selectRow].Cells[ColName];
            grid.Invalidate();
        }

        // ---------------------------------------------------------------- editing

        private void OnCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Ignores writes made while loading, and rows outside the current scheme.
            if (loading || e.RowIndex < 0 || e.RowIndex >= CurrentScheme.Rows.Count) return;
            JgRow row = CurrentScheme.Rows[e.RowIndex];
            // A null cell value is treated as empty text.
            string value = Convert.ToString(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) ?? string.Empty;

            // The limit counts GBK bytes, so one Chinese character counts as two. An over-long
            // value is discarded by rebuilding the row from the unchanged model.
            if (JgResolver.GbkByteCount(value) > JgResolver.MaxFieldBytes)
            {
                ShowInfo(string.Format("内容超过 {0} 字节，未保存。", JgResolver.MaxFieldBytes));
                // The rebuild runs after this callback returns; the model is untouched.
                Defer(() => RefreshGrid(e.RowIndex));
                return;
            }

            switch (grid.Columns[e.ColumnIndex].Name)
            {
                case ColName:
                    row.Name = JgResolver.SanitizeName(value, out bool sanitized);
                    if (sanitized && JgResolver.HasReservedChars(value))
                        SetStatus("加工名称不能包含 , : ; |，已替换为空格。");
                    // A row renamed to an existing name takes over that name's settings.
                    AdoptSameNameSettings(row);
                    break;
                case ColLinetype:
                    row.Linetype = value.Trim();
                    break;
                case ColUnit:
                    // The default unit is stored as empty text, so a row that chose the default
                    // and a row that never chose a unit look the same in the model.
                    row.Unit = JgMeasure.IsDefaultUnit(value) ? string.Empty : value.Trim();
                    // The new unit is pushed to every row with the same name in every scheme.
                    SyncSameName(row);
                    break;
                case ColMeasure:
                    // The length measure is stored as empty text, like the default unit.
                    row.Measure = JgMeasure.FromLabel(value) == JgMeasure.Length ? string.Empty : JgMeasure.FromLabel(value);
                    SyncSameName(row);
                    break;
                case ColSticky:
                    // An invalid width is not stored. Rebuilding the row from the model brings the
                    // old text back.
                    if (!JgMeasure.IsValidWidth(value))
                    {
                        ShowInfo("粘条宽度写法：30，或多条 30 50*2（空格分开，*后为条数）。");
                        Defer(() => RefreshGrid(e.RowIndex));
                        return;
                    }
                    // The width is stored in JgMeasure's normalized form, the same form
                    // RefreshGrid displays.
                    row.StickyWidth = JgMeasure.NormalizeWidth(value);
                    SyncSameName(row);
                    break;
                default:
                    // Button and read-only columns change nothing, so they are neither rebuilt nor
                    // committed.
                    return;
            }
            // Both the rebuild and the commit wait until the grid has finished this event; the
            // model already holds the change.
            Defer(() => { RefreshGrid(e.RowIndex); Commit(); });
        }

        /// <summary>改单位/计量/粘条时，同名的一起改，保持一致。</summary>
        private void SyncSameName(JgRow source)
        {
            // Names are compared after trimming, exactly and with case. A blank name links no
            // rows.
            string name = (source.Name ?? string.Empty).Trim();
            if (name.Length == 0) return;
            foreach (JgRow row in model.Schemes.SelectMany(s => s.Rows))
            {
                // The source row itself is skipped; the rows it matches in every scheme copy its
                // unit, measure and sticky width.
                if (ReferenceEquals(row, source)) continue;
                if (StringComparer.Ordinal.Equals((row.Name ?? string.Empty).Trim(), name))
                    row.CopySettingsFrom(source);
            }
        }

        /// <summary> 名字已有：拿全图已有的来用，跟已有同名的保持一致。 </summary>
        private void AdoptSameNameSettings(JgRow row)
        {
            // Takes the settings of the first other row with the same trimmed name, searching
            // schemes in model order and rows in list order. With no match, the row keeps its own
            // settings.
            string name = (row.Name ?? string.Empty).Trim();
            if (name.Length == 0) return;
            JgRow existing = model.Schemes.SelectMany(s => s.Rows)
                .FirstOrDefault(r => !ReferenceEquals(r, row)
                    && StringComparer.Ordinal.Equals((r.Name ?? string.Empty).Trim(), name));
            if (existing != null) row.CopySettingsFrom(existing);
        }

        private void OnEditingControlShowing(object sender, DataGridViewEditingControlShowingEventArgs e)
        {
            // Editing controls are created by the grid, so the theme colours are applied each time
            // one is shown.
            ApplyEditingControlTheme(e.Control);
            // The grid reuses one combo for all combo columns, so the unit handler is removed
            // before the combo may serve another column.
            if (editingCombo != null)
            {
                editingCombo.SelectionChangeCommitted -= OnUnitSelectionCommitted;
                editingCombo = null;
            }
            if (e.Control is ComboBox combo)
            {
                // Only the unit combo lets the user type text; the other combos allow list picks
                // only.
                bool unit = grid.CurrentCell?.OwningColumn.Name == ColUnit;
                combo.DropDownStyle = unit ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
                if (unit)
                {
                    editingCombo = combo;
                    combo.SelectionChangeCommitted += OnUnitSelectionCommitted;
                }
            }
        }

        /// <summary>
        /// Commits a unit picked from the list at once, as CurrentCellDirtyStateChanged does for
        /// the other combos.
        /// </summary>
        private void OnUnitSelectionCommitted(object sender, EventArgs e) =>
            grid.CommitEdit(DataGridViewDataErrorContexts.Commit);

        private void OnCellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Checks only the unit column, and only while it is being edited.
            if (e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != ColUnit || !grid.IsCurrentCellInEditMode)
                return;
            string value = (Convert.ToString(e.FormattedValue) ?? string.Empty).Trim();
            // An empty unit becomes the default unit.
            if (value.Length == 0) value = JgMeasure.DefaultUnit;
            // Rejects the reserved separators and both ASCII and full-width parentheses. Cancel
            // keeps the user in the cell.
            if (JgResolver.HasReservedChars(value) || value.IndexOfAny(new[] { '(', ')', '（', '）' }) >= 0)
            {
                ShowInfo("单位不能包含 , : ; | 和括号。");
                e.Cancel = true;
                return;
            }
            // The typed unit is added to the column items before it is written, since a combo cell
            // needs its value in the item list.
            if (!unitColumn.Items.Contains(value)) unitColumn.Items.Add(value);
            if (grid.EditingControl is ComboBox editor) editor.Text = value;
            // Writing the cell value raises CellValueChanged, and OnCellValueChanged stores the
            // unit.
            grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value = value;
        }

        private void EditSticky(int rowIndex)
        {
            // Ignores clicks outside the current scheme's rows.
            if (rowIndex < 0 || rowIndex >= CurrentScheme.Rows.Count) return;
            // Commits any open edit before the modal dialog opens.
            grid.EndEdit();
            JgRow row = CurrentScheme.Rows[rowIndex];
            string result = JgStickyDialog.Ask(this, row);
            // Null means the dialog was cancelled; nothing changes.
            if (result == null) return;
            row.StickyWidth = result;
            // The new width is pushed to every row with the same name, as a typed width would be.
            SyncSameName(row);
            RefreshGrid(rowIndex);
            Commit();
        }

        // ---------------------------------------------------------------- paint

        private void OnCellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Errors are caught, because an exception escaping a paint handler would repeat on
            // every repaint.
            try { PaintCell(e); }
            catch (Exception ex) { LogPaintError("表格绘制", ex); }
        }

        private void LogPaintError(string where, Exception ex)
        {
            // Only the first paint error is logged; later ones are swallowed silently.
            if (paintErrorLogged) return;
            paintErrorLogged = true;
            JgLog.Write(where, ex);
        }

        private void PaintCell(DataGridViewCellPaintingEventArgs e)
        {
            // Column index -1 is the row header, including the corner cell.
            if (e.ColumnIndex < 0) { PaintRowHeader(e); return; }
            // Row index -1 is the column header row.
            if (e.RowIndex < 0) { PaintColumnHeader(e); return; }
            // Grid rows beyond the model, if any, get default painting.
            if (e.RowIndex >= CurrentScheme.Rows.Count) return;
            string column = grid.Columns[e.ColumnIndex].Name;
            if (column == ColDetail) { PaintDetail(e, CurrentScheme.Rows[e.RowIndex]); return; }
            // Only the preview and detail columns are drawn by hand; other cells get default
            // painting.
            if (column != ColPreview) return;

            e.PaintBackground(e.CellBounds, false);
            string linetype = CurrentScheme.Rows[e.RowIndex].Linetype;
            Color lineColor = darkTheme ? Color.White : Color.Black;
            // A row with no linetype gets only the background.
            if (!string.IsNullOrWhiteSpace(linetype))
            {
                Rectangle bounds = Rectangle.Inflate(e.CellBounds, -4, 0);
                // A linetype not found in the drawing is shown as grey "not loaded" text.
                if (!linetypes.TryGetValue(linetype, out JgLinetypeInfo info))
                    TextRenderer.DrawText(e.Graphics, "(未加载)", grid.Font, bounds, darkTheme ? Color.Gray : SystemColors.GrayText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                else if (!JgLinetypePreview.Draw(e.Graphics, bounds, info, lineColor, grid.Font))
                    TextRenderer.DrawText(e.Graphics, info.Description, grid.Font, bounds, lineColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
            // Handled stops the grid from painting the cell's own content over the drawing.
            e.Handled = true;
        }

        /// <summary>
        /// Set while the ColumnWidths setter runs, so ColumnWidthChanged does not raise
        /// ColumnWidthsChanged.
        /// </summary>
        private bool applyingWidths;

        /// <summary>用户改列宽后发出（套用存下的宽度时不发），调用方可以存一下。</summary>
        public event EventHandler ColumnWidthsChanged;

        /// <summary>
        /// 以 ";" 分隔的 "列名:宽度"。逐列按名字重设宽度，不是照搬存下来的数组，
        /// 这样加了列以后旧布局里的宽度不会套到别的列上。
        /// </summary>
        public string ColumnWidths
        {
            // Produces, with the default layout, "colName:110;colNamePick:44;colPreview:110;…" in
            // column order.
            get => string.Join(";", grid.Columns.Cast<DataGridViewColumn>().Select(c => c.Name + ":" + c.Width));
            set
            {
                applyingWidths = true;
                try
                {
                    // Null and empty input give one empty part, which the pair check skips.
                    foreach (string part in (value ?? string.Empty).Split(';'))
                    {
                        string[] pair = part.Split(':');
                        // Malformed parts and names of columns that no longer exist are skipped,
                        // and the other columns keep their widths.
                        if (pair.Length != 2 || !grid.Columns.Contains(pair[0])) continue;
                        if (!int.TryParse(pair[1], out int width)) continue;
                        // The fixed-width button columns keep their width even if a stored layout
                        // lists one.
                        if (grid.Columns[pair[0]].Resizable == DataGridViewTriState.False) continue;
                        // Clamped between the column's MinimumWidth and 1000: "colDetail:20" gives
                        // 40 and "colName:5000" gives 1000.
                        grid.Columns[pair[0]].Width = Compatibility.Clamp(width, grid.Columns[pair[0]].MinimumWidth, 1000);
                    }
                }
                finally { applyingWidths = false; }
            }
        }

        /// <summary>
        /// Header cells are filled flat with the header style colours, so the theme colours show
        /// instead of visual styles.
        /// </summary>
        private void PaintColumnHeader(DataGridViewCellPaintingEventArgs e)
        {
            DataGridViewCellStyle style = grid.ColumnHeadersDefaultCellStyle;
            using (SolidBrush back = new SolidBrush(style.BackColor))
                e.Graphics.FillRectangle(back, e.CellBounds);
            // Right and bottom grid lines are drawn on each header cell. The top line is added
            // because the header row starts at the grid's top edge.
            using (Pen border = new Pen(grid.GridColor))
            {
                e.Graphics.DrawLine(border, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                e.Graphics.DrawLine(border, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                if (e.RowIndex < 0)
                {
                    e.Graphics.DrawLine(border, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Top);
                    if (e.ColumnIndex < 0)
                        e.Graphics.DrawLine(border, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Left, e.CellBounds.Bottom - 1);
                }
            }
            // The column's HeaderText is centred; for paired columns PaintMergedHeaders draws over
            // it later.
            TextRenderer.DrawText(e.Graphics, Convert.ToString(e.Value) ?? string.Empty,
                style.Font ?? grid.Font, e.CellBounds, style.ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        }

        private void PaintRowHeader(DataGridViewCellPaintingEventArgs e)
        {
            // Numbers rows from 1 no matter what the header cell holds: grid row 0 shows "1". The
            // corner cell shows the fixed caption.
            string text = e.RowIndex < 0 ? "序号" : (e.RowIndex + 1).ToString();
            // The corner cell sits in the header row, so it uses the column header style.
            DataGridViewCellStyle style = e.RowIndex < 0 ? grid.ColumnHeadersDefaultCellStyle : grid.RowHeadersDefaultCellStyle;
            using (SolidBrush back = new SolidBrush(style.BackColor))
                e.Graphics.FillRectangle(back, e.CellBounds);
            using (Pen border = new Pen(grid.GridColor))
            {
                e.Graphics.DrawLine(border, e.CellBounds.Right - 1, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                e.Graphics.DrawLine(border, e.CellBounds.Left, e.CellBounds.Bottom - 1, e.CellBounds.Right - 1, e.CellBounds.Bottom - 1);
                if (e.RowIndex < 0)
                {
                    e.Graphics.DrawLine(border, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Right - 1, e.CellBounds.Top);
                    if (e.ColumnIndex < 0)
                        e.Graphics.DrawLine(border, e.CellBounds.Left, e.CellBounds.Top, e.CellBounds.Left, e.CellBounds.Bottom - 1);
                }
            }
            TextRenderer.DrawText(e.Graphics, text, style.Font ?? grid.Font, e.CellBounds, style.ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        }

        private void PaintDetail(DataGridViewCellPaintingEventArgs e, JgRow row)
        {
            // The background is painted first; then the image or the missing-file text goes on
            // top.
            e.PaintBackground(e.CellBounds, false);
            if (!string.IsNullOrWhiteSpace(row.Detail))
            {
                Rectangle bounds = Rectangle.Inflate(e.CellBounds, -3, -3);
                // Comes from the cache after the first load; null means the file is missing or
                // unreadable.
                Image image = DetailImage(row.Detail);
                if (image == null)
                    TextRenderer.DrawText(e.Graphics, "(大样文件缺失)", grid.Font, bounds,
                        darkTheme ? Color.Gray : SystemColors.GrayText,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
                else if (bounds.Width > 4 && bounds.Height > 4)
                {
                    // A white backing keeps a dark-lined drawing readable in the dark theme.
                    using (SolidBrush white = new SolidBrush(Color.White))
                        e.Graphics.FillRectangle(white, bounds);
                    // Fits the image inside the bounds while keeping its aspect ratio. A 160×98
                    // cell gives 154×92 bounds; a 400×200 image gives ratio min(0.385, 0.46) =
                    // 0.385, so it is drawn 154×77, offset (92 − 77) / 2 = 7 pixels from the top.
                    double ratio = Math.Min(bounds.Width / (double)Math.Max(1, image.Width),
                        bounds.Height / (double)Math.Max(1, image.Height));
                    int width = (int)(image.Width * ratio);
                    int height = (int)(image.Height * ratio);
                    e.Graphics.DrawImage(image, new Rectangle(bounds.Left + (bounds.Width - width) / 2,
                        bounds.Top + (bounds.Height - height) / 2, width, height));
                }
            }
            // The border is painted last, so the image never covers it.
            e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
            e.Handled = true;
        }

        public string DetailFullPath(string relative)
        {
            // A relative path is joined to BaseDirectory: "x.emf" with directory "dir" becomes
            // "dir\x.emf". Rooted paths, and any path when there is no directory, are returned
            // unchanged.
            string directory = BaseDirectory;
            return !Path.IsPathRooted(relative) && !string.IsNullOrEmpty(directory)
                ? Path.Combine(directory, relative) : relative;
        }

        private Image DetailImage(string relative)
        {
            // Keyed by full path, so the same relative name under two drawing directories means
            // two entries.
            string path = DetailFullPath(relative);
            if (detailImages.TryGetValue(path, out Image cached)) return cached;
            Image image = null;
            try
            {
                // The whole file is read into memory first, so the Metafile reads from the memory
                // stream and not from the file.
                if (File.Exists(path))
                    image = new Metafile(new MemoryStream(File.ReadAllBytes(path)));
            }
            catch (Exception)
            {
                image = null;
            }
            // Stored even when null, so a missing file is not checked again until
            // ForgetDetailImage or ClearDetailImages runs.
            detailImages[path] = image;
            return image;
        }

        private void ForgetDetailImage(string relative)
        {
            // Uses the same path mapping as DetailImage, so the same cache key is found.
            string path = DetailFullPath(relative);
            if (detailImages.TryGetValue(path, out Image old))
            {
                // Null entries stand for missing files and have nothing to dispose.
                old?.Dispose();
                detailImages.Remove(path);
            }
        }

        private void ClearDetailImages()
        {
            // Disposes every cached image, then empties the cache.
            foreach (Image image in detailImages.Values) image?.Dispose();
            detailImages.Clear();
        }

        private void ApplyRowHeights()
        {
            // 逐行写高度会反复触发 RowHeightChanged，回调里面又会改别的行，正在循环中迭代
            // 夹在中间的行会量到中间态的高度（表头被挤到十几像素）。先挡住回调再统一写。
            bool wasLoading = loading;
            loading = true;
            List<JgRow> rows = CurrentScheme.Rows;
            // Stops at the shorter of grid rows and model rows.
            for (int index = 0; index < grid.Rows.Count && index < rows.Count; index++)
            {
                // Rows with a detail file get the detail height; all other rows get the plain
                // height.
                int wanted = string.IsNullOrWhiteSpace(rows[index].Detail) ? rowHeight : detailRowHeight;
                // Only heights that differ are written, to avoid needless layout passes.
                if (grid.Rows[index].Height != wanted) grid.Rows[index].Height = wanted;
            }
            // Restores the earlier flag rather than clearing it, because RefreshGrid calls this
            // while it still has loading set.
            loading = wasLoading;
        }

        private void OnRowHeightChanged(object sender, DataGridViewRowEventArgs e)
        {
            // Ignores heights set by code and rows outside the model.
            if (loading || e.Row.Index < 0 || e.Row.Index >= CurrentScheme.Rows.Count) return;
            // The kind of row the user dragged decides which height changes. Dragging a plain row
            // to 250 stores 200; dragging a detail row to 10 stores 30.
            if (string.IsNullOrWhiteSpace(CurrentScheme.Rows[e.Row.Index].Detail))
                rowHeight = Compatibility.Clamp(e.Row.Height, 20, 200);
            else
                detailRowHeight = Compatibility.Clamp(e.Row.Height, 30, 600);
            // All rows of that kind follow the new height once the grid has finished the current
            // resize.
            Defer(ApplyRowHeights);
            RowHeightsChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            // Headers and rows outside the model get no custom tooltip.
            if (e.RowIndex < 0 || e.RowIndex >= CurrentScheme.Rows.Count || e.ColumnIndex < 0) return;
            if (grid.Columns[e.ColumnIndex].Name == ColDetail)
            {
                string detail = CurrentScheme.Rows[e.RowIndex].Detail;
                // A filled detail cell shows the resolved full path, so the user can see where the
                // file is looked for.
                e.ToolTipText = string.IsNullOrWhiteSpace(detail) ? "点“拾取”选择大样图元导出" : DetailFullPath(detail);
            }
            else if (grid.Columns[e.ColumnIndex].Name == ColUnit)
                e.ToolTipText = "QD 表头和合计行显示的单位，可直接输入";
            else if (grid.Columns[e.ColumnIndex].Name == ColMeasure)
                e.ToolTipText = "按长度：加工线长度；按个数：一块板上一条线算 1 个；按板面积：板上有这种线就算一次板面积";
            else if (grid.Columns[e.ColumnIndex].Name == ColSticky || grid.Columns[e.ColumnIndex].Name == ColStickyMore)
                e.ToolTipText = "这种加工线需要粘条时填宽度，如 30 或 30 50*2；编号在 SZ 设了粘条时，SZ 设置优先";
            else if (grid.Columns[e.ColumnIndex].Name == ColPreview)
            {
                string linetype = CurrentScheme.Rows[e.RowIndex].Linetype;
                // The tooltip shows the linetype name, plus its description when it has one;
                // unknown linetypes get none.
                if (linetypes.TryGetValue(linetype, out JgLinetypeInfo info))
                    e.ToolTipText = string.IsNullOrWhiteSpace(info.Description) ? info.Name : info.Name + "  " + info.Description;
            }
        }

        private void PaintMergedHeaders(Graphics g)
        {
            // Nothing is drawn while the column headers are hidden.
            if (!grid.ColumnHeadersVisible) return;
            Color back = grid.ColumnHeadersDefaultCellStyle.BackColor;
            Color fore = grid.ColumnHeadersDefaultCellStyle.ForeColor;
            // Each tuple pairs a column with the button column to its right and the title to draw
            // across both.
            foreach ((string first, string stub, string title) in new[]
            {
                (ColName, ColNamePick, "加工名称"),
                (ColLinetype, ColLinetypePick, "线型名称"),
                (ColSticky, ColStickyMore, "粘条宽度"),
                (ColDetail, ColDetailPick, "节点大样"),
            })
            {
                // A column scrolled out of view gives a zero-width display rectangle.
                Rectangle firstBounds = grid.GetCellDisplayRectangle(grid.Columns[first].Index, -1, false);
                Rectangle stubBounds = grid.GetCellDisplayRectangle(grid.Columns[stub].Index, -1, false);
                // The pair is skipped only when both columns are out of view. If one is visible,
                // its rectangle alone carries the title.
                if (firstBounds.Width == 0 && stubBounds.Width == 0) continue;
                Rectangle bounds = firstBounds.Width == 0 ? stubBounds
                    : stubBounds.Width == 0 ? firstBounds : Rectangle.Union(firstBounds, stubBounds);
                // Shrunk by one pixel so the right and bottom lines fall inside the header area.
                bounds.Width -= 1;
                bounds.Height -= 1;
                using (SolidBrush brush = new SolidBrush(back)) g.FillRectangle(brush, bounds);
                using (Pen pen = new Pen(grid.GridColor))
                {
                    // No left line is drawn; the right line of the cell before the pair forms it.
                    g.DrawLine(pen, bounds.Right, bounds.Top, bounds.Right, bounds.Bottom);
                    g.DrawLine(pen, bounds.Left, bounds.Bottom, bounds.Right, bounds.Bottom);
                    g.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right, bounds.Top);
                }
                TextRenderer.DrawText(g, title, grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font,
                    bounds, fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }

        private void OnCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // A conflict's red takes precedence: a row that is both in conflict and inconsistent
            // is shown red.
            if (e.RowIndex >= 0 && conflicts.Contains(e.RowIndex) && e.CellStyle != null)
            {
                e.CellStyle.BackColor = darkTheme ? Color.FromArgb(110, 32, 32) : Color.MistyRose;
                return;
            }
            // Rows whose trimmed name is in the inconsistent list are tinted yellow.
            if (e.RowIndex >= 0 && e.RowIndex < CurrentScheme.Rows.Count && e.CellStyle != null
                && inconsistentNames.Count > 0 && inconsistentNames.Contains((CurrentScheme.Rows[e.RowIndex].Name ?? string.Empty).Trim()))
                e.CellStyle.BackColor = darkTheme ? Color.FromArgb(100, 80, 20) : Color.LightYellow;
        }

        private void OnCellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on the header row are ignored.
            if (e.RowIndex < 0) return;
            // Only the three pick buttons and the "…" button act on a click; other columns fall
            // through.
            switch (grid.Columns[e.ColumnIndex].Name)
            {
                case ColNamePick:
                    RaisePick(JgPickKind.NameText, e.RowIndex, append: false);
                    break;
                case ColLinetypePick:
                    RaisePick(JgPickKind.Linetype, e.RowIndex, append: false);
                    break;
                case ColDetailPick:
                    RaisePick(JgPickKind.Detail, e.RowIndex, append: false);
                    break;
                case ColStickyMore:
                    EditSticky(e.RowIndex);
                    break;
            }
        }

        // ---------------------------------------------------------------- context menu

        private void OnCellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            // Only a right click on a real cell opens a menu.
            if (e.Button != MouseButtons.Right || e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string column = grid.Columns[e.ColumnIndex].Name;
            int rowIndex = e.RowIndex;
            // A new menu is built on every click, with items for the column under the mouse.
            ContextMenuStrip menu = new ContextMenuStrip();
            switch (column)
            {
                case ColName:
                case ColNamePick:
                    menu.Items.Add("拾取文字", null, (_, _) => RaisePick(JgPickKind.NameText, rowIndex, false));
                    break;
                case ColDetail:
                case ColDetailPick:
                    menu.Items.Add("拾取大样", null, (_, _) => RaisePick(JgPickKind.Detail, rowIndex, false));
                    // The detail path is read now and captured by the open-folder item; changes
                    // made while the menu is open do not affect it.
                    string detail = CurrentScheme.Rows[rowIndex].Detail;
                    if (!string.IsNullOrWhiteSpace(detail))
                    {
                        // Clearing goes through ApplyPickResult with an empty value, so it drops
                        // the cached image and commits just as a pick would.
                        menu.Items.Add("清除大样", null, (_, _) => ApplyPickResult(new JgPickRequest(JgPickKind.Detail, CurrentSchemeIndex, rowIndex, false), string.Empty));
                        menu.Items.Add("打开大样文件夹", null, (_, _) => OpenDetailFolder(detail));
                    }
                    break;
                case ColLinetype:
                case ColPreview:
                case ColLinetypePick:
                    menu.Items.Add("拾取线型", null, (_, _) => RaisePick(JgPickKind.Linetype, rowIndex, false));
                    break;
                default:
                    // Columns without menu items dispose the empty menu and leave the selection
                    // unchanged.
                    menu.Dispose();
                    return;
            }
            // Ends any edit and moves the current cell under the mouse, so the row being acted on
            // is the highlighted one.
            grid.EndEdit();
            grid.CurrentCell = grid.Rows[rowIndex].Cells[e.ColumnIndex];
            // Disposal waits until the menu has finished closing.
            menu.Closed += (_, _) => Defer(menu.Dispose);
            // Opens at the mouse position, converted to grid coordinates.
            menu.Show(grid, grid.PointToClient(Cursor.Position));
        }

        private void OpenDetailFolder(string relative)
        {
            // Resolved through DetailFullPath, like the image itself.
            string path = DetailFullPath(relative);
            try
            {
                // An existing file is selected in Explorer. Otherwise the folder is opened if it
                // exists; when neither exists, nothing happens.
                if (File.Exists(path))
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
                else if (Directory.Exists(Path.GetDirectoryName(path)))
                    System.Diagnostics.Process.Start("explorer.exe", "\"" + Path.GetDirectoryName(path) + "\"");
            }
            catch (Exception ex) { ShowInfo("无法打开文件夹：" + ex.Message); }
        }

        // ---------------------------------------------------------------- helpers

        private static DataGridViewButtonColumn PickColumn(string name) => new DataGridViewButtonColumn
        {
            Name = name,
            HeaderText = string.Empty,
            Text = "拾取",
            UseColumnTextForButtonValue = true,
            Width = 44,
            Resizable = DataGridViewTriState.False,
            FlatStyle = FlatStyle.Flat,
        };

        /// <summary>
        /// 暂停一切拾取发起一会儿，用于对话框刚关掉、还没释放干净的时候。
        /// </summary>
        public void SuppressPicks(TimeSpan duration) => suppressPicksUntil = DateTime.Now + duration;

        /// <summary>
        /// Picks that arrive inside the SuppressPicks window are dropped silently.
        /// </summary>
        private void RaisePick(JgPickKind kind, int rowIndex, bool append)
        {
            if (DateTime.Now < suppressPicksUntil) return;
            // Commits any open cell edit, so the pick works on the value the user sees.
            grid.EndEdit();
            PickRequested?.Invoke(this, new JgPickRequest(kind, CurrentSchemeIndex, rowIndex, append));
        }

        /// <summary>
        /// -1 when the grid has no current cell.
        /// </summary>
        private int CurrentRowIndex => grid.CurrentCell?.RowIndex ?? -1;

        private void AddRow()
        {
            // Commits any open edit before rows shift.
            grid.EndEdit();
            JgScheme scheme = CurrentScheme;
            // Inserts below the current row, or appends when there is none: with row 2 current,
            // the new row becomes row 3.
            int index = CurrentRowIndex >= 0 ? CurrentRowIndex + 1 : scheme.Rows.Count;
            scheme.Rows.Insert(index, new JgRow());
            RefreshGrid(index);
            Commit();
        }

        private void RemoveRow()
        {
            grid.EndEdit();
            int index = CurrentRowIndex;
            JgScheme scheme = CurrentScheme;
            if (index < 0 || index >= scheme.Rows.Count) return;
            scheme.Rows.RemoveAt(index);
            // Selects the row that moved into the gap, or the new last row. Removing row 3 of four
            // selects row 2; if no rows are left, -1 selects nothing.
            RefreshGrid(Math.Min(index, scheme.Rows.Count - 1));
            Commit();
        }

        private void MoveRow(int delta)
        {
            grid.EndEdit();
            int index = CurrentRowIndex;
            JgScheme scheme = CurrentScheme;
            int target = index + delta;
            // A move past either end is ignored: moving row 0 up gives target -1, and nothing
            // changes.
            if (index < 0 || target < 0 || target >= scheme.Rows.Count) return;
            JgRow row = scheme.Rows[index];
            // Removing first and then inserting at target swaps the row with its neighbour, since
            // delta is ±1.
            scheme.Rows.RemoveAt(index);
            scheme.Rows.Insert(target, row);
            RefreshGrid(target);
            Commit();
        }

        private void NewScheme()
        {
            // The dialog is prefilled with the first unused default name.
            string name = JgInputDialog.Ask(this, "新建方案", "方案名称:", NextSchemeName());
            // Null means the dialog was cancelled; rejected names have already been reported by
            // CheckSchemeName.
            if (name == null || !CheckSchemeName(name, selfIndex: -1)) return;
            JgScheme scheme = new JgScheme { Name = name };
            // A new scheme starts with blank rows, like schemes loaded through LoadModel.
            PadBlankRows(scheme);
            model.Schemes.Add(scheme);
            // The new scheme is last in the list and becomes the selected one.
            RefreshSchemeList(model.Schemes.Count - 1);
            Commit();
            SetStatus("请点击“框选范围”，到图中框选这个方案适用的区域。");
        }

        private void DeleteScheme()
        {
            int index = CurrentSchemeIndex;
            // Index 0 can never be deleted; the button is also disabled for the global scheme.
            if (index <= 0) return;
            if (MessageBox.Show(this, "删除方案“" + model.Schemes[index].Name + "”？", "加工管理器",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            model.Schemes.RemoveAt(index);
            // Selects the scheme before the removed one, which always exists since index is at
            // least 1.
            RefreshSchemeList(index - 1);
            Commit();
        }

        private void RenameScheme()
        {
            int index = CurrentSchemeIndex;
            // Index 0 cannot be renamed.
            if (index <= 0) return;
            string name = JgInputDialog.Ask(this, "重命名方案", "方案名称:", model.Schemes[index].Name);
            if (name == null || !CheckSchemeName(name, index)) return;
            model.Schemes[index].Name = name;
            RefreshSchemeList(index);
            Commit();
        }

        private bool CheckSchemeName(string name, int selfIndex)
        {
            // Blank or whitespace-only names are refused.
            if (string.IsNullOrWhiteSpace(name)) { ShowInfo("方案名称不能为空。"); return false; }
            for (int index = 0; index < model.Schemes.Count; index++)
            {
                // Duplicates are found by exact, case-sensitive comparison. selfIndex lets a
                // rename keep its own name, and -1 checks a new scheme against every scheme.
                if (index != selfIndex && StringComparer.Ordinal.Equals(model.Schemes[index].Name, name))
                {
                    ShowInfo("方案名称已存在。");
                    return false;
                }
            }
            // The name is held to the same GBK byte limit as cell values.
            if (JgResolver.GbkByteCount(name) > JgResolver.MaxFieldBytes) { ShowInfo("方案名称过长。"); return false; }
            return true;
        }

        private string NextSchemeName()
        {
            // Returns the first free numbered default name, filling gaps: if only the name with
            // number 2 exists, number 1 is returned.
            for (int index = 1; ; index++)
            {
                string name = "方案" + index;
                if (!model.Schemes.Any(s => StringComparer.Ordinal.Equals(s.Name, name))) return name;
            }
        }

        // ---------------------------------------------------------------- import / export

        private void Import()
        {
            using (OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = "加工管理器设置 (*.albemex.json)|*.albemex.json|JSON 文件 (*.json)|*.json",
                Title = "导入加工设置",
            })
            {
                // Cancelling the file dialog changes nothing.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                JgDocumentModel imported;
                // A file that fails to load is reported and the model is left untouched.
                try { imported = JgJsonFile.Load(dialog.FileName); }
                catch (Exception ex) { ShowInfo("导入失败：" + ex.Message); return; }
                // The imported document is validated before the current model is touched.
                string error = JgResolver.Validate(imported);
                if (error != null) { ShowInfo("导入失败：" + error); return; }

                // Yes merges into the current settings, No replaces them all, and Cancel stops the
                // import.
                DialogResult mode = MessageBox.Show(this, "是：合并到当前图纸设置\n否：替换当前图纸全部设置",
                    "导入加工设置", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (mode == DialogResult.Cancel) return;
                // Merging changes the current model in place; replacing takes the imported
                // document without its blank rows.
                if (mode == DialogResult.Yes) model.MergeFrom(imported);
                else model = imported.WithoutBlankRows();
                // Normalize runs before padding, so empty schemes from either path get their blank
                // rows.
                model.Normalize();
                foreach (JgScheme scheme in model.Schemes) PadBlankRows(scheme);

                // Keeps the current scheme index; RefreshSchemeList clamps it if the new model has
                // fewer schemes.
                RefreshSchemeList(CurrentSchemeIndex);
                Commit();
                // Region rectangles are coordinates from the drawing the file was exported from,
                // so the user is told to check them.
                if (imported.Schemes.Any(s => !s.IsGlobal && s.Regions.Count > 0))
                    ShowInfo("范围坐标来自其他图纸，请核对或重新框选范围。");
            }
        }

        private void Export()
        {
            // Commits any open edit so the exported file includes it.
            grid.EndEdit();
            using (SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "加工管理器设置 (*.albemex.json)|*.albemex.json|JSON 文件 (*.json)|*.json",
                Title = "导出加工设置",
                FileName = "加工设置.albemex.json",
                InitialDirectory = DefaultDataDirectory(),
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // Blank rows are stripped, so padding is never written to the file.
                try { JgJsonFile.Save(dialog.FileName, model.WithoutBlankRows()); }
                catch (Exception ex) { ShowInfo("导出失败：" + ex.Message); }
            }
        }

        /// <summary>插件程序集旁的 data 文件夹；没有时用程序集所在目录。</summary>
        private static string DefaultDataDirectory()
        {
            // Location can be empty for an assembly loaded from memory; the result is then only
            // "data" or empty.
            string assembly = Path.GetDirectoryName(typeof(JgControl).Assembly.Location) ?? string.Empty;
            string data = Path.Combine(assembly, "data");
            return Directory.Exists(data) ? data : assembly;
        }

        // ---------------------------------------------------------------- undo / redo

        /// <summary>
        /// Every committed change lands here. Keeps one copy per step in a list, at most MaxUndo steps.
        /// </summary>
        private void Commit()
        {
            // If validation fails, the message is shown and nothing is recorded. The model keeps
            // the edit, and the next successful Commit records it together with later edits.
            string error = JgResolver.Validate(model);
            if (error != null) { ShowInfo(error); return; }
            // Pushes the previous committed state, not the current model. The top of the undo list
            // is always the state before the latest change.
            undoStack.Add(committed);
            // Beyond 50 entries the oldest is dropped from the front.
            if (undoStack.Count > MaxUndo) undoStack.RemoveAt(0);
            // Any new change ends the redo chain.
            redoStack.Clear();
            committed = model.Clone();
            UpdateUndoButtons();
            // Listeners get a clone, so they cannot change the working model.
            ModelChanged?.Invoke(this, model.Clone());
        }

        private void Undo()
        {
            grid.EndEdit();
            // With states A then B committed, undo holds [A] and committed is B. Undo pushes B
            // onto redo, restores A and empties undo.
            if (undoStack.Count == 0) return;
            // The current state goes onto redo before the snapshot is restored, so Redo can return
            // to it.
            redoStack.Add(committed);
            RestoreSnapshot(undoStack[undoStack.Count - 1]);
            undoStack.RemoveAt(undoStack.Count - 1);
            SetStatus("已撤销。");
        }

        private void Redo()
        {
            grid.EndEdit();
            if (redoStack.Count == 0) return;
            // Mirrors Undo: the current state goes back onto undo, and the last undone state is
            // restored.
            undoStack.Add(committed);
            RestoreSnapshot(redoStack[redoStack.Count - 1]);
            redoStack.RemoveAt(redoStack.Count - 1);
            SetStatus("已重做。");
        }

        private void RestoreSnapshot(JgDocumentModel snapshot)
        {
            // Scheme and row positions are read before the model changes, so the user stays at the
            // same place if it still exists.
            int schemeIndex = CurrentSchemeIndex;
            int rowIndex = CurrentRowIndex;
            // Works on a clone, so later edits never change the snapshot held in a stack.
            model = snapshot.Clone().Normalize();
            committed = model.Clone();
            // Detail paths may differ in the restored state, so the image cache is reset.
            ClearDetailImages();
            // Clamped in case the restored state has fewer schemes.
            RefreshSchemeList(Math.Min(schemeIndex, model.Schemes.Count - 1));
            if (rowIndex >= 0 && rowIndex < grid.Rows.Count)
                grid.CurrentCell = grid.Rows[rowIndex].Cells[ColName];
            UpdateUndoButtons();
            // Unlike Commit, no validation and no stack push happen here; Undo and Redo move the
            // stacks themselves.
            ModelChanged?.Invoke(this, model.Clone());
        }

        private void UpdateUndoButtons()
        {
            // Buttons are enabled only when their stack has an entry.
            undoButton.Enabled = undoStack.Count > 0;
            redoButton.Enabled = redoStack.Count > 0;
        }

        // ---------------------------------------------------------------- keyboard

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // While a cell is being edited, the keys go on to the editor, so text editing keeps
            // its own undo.
            if (!grid.IsCurrentCellInEditMode)
            {
                if (keyData == (Keys.Z | Keys.Control)) { Undo(); return true; }
                // Both Ctrl+Y and Ctrl+Shift+Z redo.
                if (keyData == (Keys.Y | Keys.Control) || keyData == (Keys.Z | Keys.Shift | Keys.Control)) { Redo(); return true; }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// A modal message box owned by this control.
        /// </summary>
        private void ShowInfo(string message) =>
            MessageBox.Show(this, message, "加工管理器", MessageBoxButtons.OK, MessageBoxIcon.Information);

        // Invoked at the end of a cell's own callback: refreshing the grid (disposing the control
        // the callback is still running inside of) straight away kills the application.
        private void Defer(Action action)
        {
            // BeginInvoke needs a window handle. Before the handle exists, or after disposal, the
            // action runs at once instead.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
            else action();
        }

        /// <summary>
        /// The next RefreshGrid overwrites the text.
        /// </summary>
        private void SetStatus(string text) => statusLabel.Text = text;

        // ---------------------------------------------------------------- theme

        public void ApplyTheme(bool dark)
        {
            // Stored for the painting code, which chooses line, text and tint colours from it.
            darkTheme = dark;
            Color window = dark ? Color.FromArgb(20, 20, 20) : SystemColors.Control;
            Color text = dark ? Color.WhiteSmoke : SystemColors.ControlText;
            Color button = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            Color input = dark ? Color.FromArgb(38, 38, 38) : SystemColors.Window;
            Color inputText = dark ? Color.WhiteSmoke : SystemColors.WindowText;

            BackColor = window;
            ForeColor = text;
            // The recursive pass skips the grid and the block page, which are styled here and by
            // Blocks.ApplyTheme.
            ApplyThemeRecursive(this, window, text, button, input, inputText, dark);
            statusLabel.BackColor = dark ? Color.FromArgb(28, 28, 28) : SystemColors.Control;
            grid.BackgroundColor = dark ? window : SystemColors.Window;
            grid.GridColor = dark ? Color.DimGray : SystemColors.ControlDark;
            // Header visual styles are turned off, otherwise the header colours set below would be
            // ignored.
            grid.EnableHeadersVisualStyles = false;
            grid.DefaultCellStyle.BackColor = dark ? Color.FromArgb(28, 28, 28) : SystemColors.Window;
            grid.DefaultCellStyle.ForeColor = dark ? text : SystemColors.ControlText;
            grid.DefaultCellStyle.SelectionBackColor = dark ? Color.FromArgb(70, 70, 70) : SystemColors.Highlight;
            grid.DefaultCellStyle.SelectionForeColor = dark ? Color.White : SystemColors.HighlightText;
            // In the light theme, alternating rows use the window colour like the others, so no
            // striping shows.
            grid.AlternatingRowsDefaultCellStyle.BackColor = dark ? Color.FromArgb(34, 34, 34) : SystemColors.Window;
            grid.AlternatingRowsDefaultCellStyle.ForeColor = grid.DefaultCellStyle.ForeColor;
            grid.ColumnHeadersDefaultCellStyle.BackColor = button;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = text;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = button;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
            grid.RowHeadersDefaultCellStyle.BackColor = button;
            grid.RowHeadersDefaultCellStyle.ForeColor = text;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // The button columns get button colours, and flat buttons in the dark theme.
                if (column is DataGridViewButtonColumn pick)
                {
                    pick.DefaultCellStyle.BackColor = button;
                    pick.DefaultCellStyle.ForeColor = text;
                    pick.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
                }
                else if (column is DataGridViewComboBoxColumn combo)
                    combo.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
            }
            grid.Invalidate();
            // The block page applies its own theme.
            Blocks.ApplyTheme(dark);
            // Repaints this control and all its children with the new colours.
            Invalidate(true);
        }

        /// <summary>
        /// Applies the same palette as ApplyTheme to another container and its children.
        /// </summary>
        internal static void ApplyThemeTo(Control parent, bool dark)
        {
            Color window = dark ? Color.FromArgb(20, 20, 20) : SystemColors.Control;
            Color text = dark ? Color.WhiteSmoke : SystemColors.ControlText;
            Color button = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            Color input = dark ? Color.FromArgb(38, 38, 38) : SystemColors.Window;
            Color inputText = dark ? Color.WhiteSmoke : SystemColors.WindowText;
            parent.BackColor = window;
            parent.ForeColor = text;
            ApplyThemeRecursive(parent, window, text, button, input, inputText, dark);
        }

        /// <summary>
        /// Gives another grid the same colours as this control's grid gets in ApplyTheme.
        /// </summary>
        internal static void ApplyGridTheme(DataGridView target, bool dark)
        {
            Color window = dark ? Color.FromArgb(20, 20, 20) : SystemColors.Control;
            Color text = dark ? Color.WhiteSmoke : SystemColors.ControlText;
            Color button = dark ? Color.FromArgb(45, 45, 45) : SystemColors.Control;
            target.BackgroundColor = dark ? window : SystemColors.Window;
            target.GridColor = dark ? Color.DimGray : SystemColors.ControlDark;
            target.EnableHeadersVisualStyles = false;
            target.DefaultCellStyle.BackColor = dark ? Color.FromArgb(28, 28, 28) : SystemColors.Window;
            target.DefaultCellStyle.ForeColor = dark ? text : SystemColors.ControlText;
            target.DefaultCellStyle.SelectionBackColor = dark ? Color.FromArgb(70, 70, 70) : SystemColors.Highlight;
            target.DefaultCellStyle.SelectionForeColor = dark ? Color.White : SystemColors.HighlightText;
            target.AlternatingRowsDefaultCellStyle.BackColor = dark ? Color.FromArgb(34, 34, 34) : SystemColors.Window;
            target.AlternatingRowsDefaultCellStyle.ForeColor = target.DefaultCellStyle.ForeColor;
            target.ColumnHeadersDefaultCellStyle.BackColor = button;
            target.ColumnHeadersDefaultCellStyle.ForeColor = text;
            target.ColumnHeadersDefaultCellStyle.SelectionBackColor = button;
            target.ColumnHeadersDefaultCellStyle.SelectionForeColor = text;
            target.RowHeadersDefaultCellStyle.BackColor = button;
            target.RowHeadersDefaultCellStyle.ForeColor = text;
            foreach (DataGridViewColumn column in target.Columns)
            {
                if (column is DataGridViewButtonColumn pick)
                {
                    pick.DefaultCellStyle.BackColor = button;
                    pick.DefaultCellStyle.ForeColor = text;
                    pick.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
                }
                else if (column is DataGridViewComboBoxColumn combo)
                    combo.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
            }
            target.Invalidate();
        }

        private static void ApplyThemeRecursive(Control parent, Color back, Color fore, Color buttonBack, Color inputBack, Color inputFore, bool dark)
        {
            foreach (Control child in parent.Controls)
            {
                // 网格和图块页由各自的 ApplyTheme 负责。
                if (child is DataGridView || child is JgBlockPage) continue;
                // Buttons go flat with a grey border in the dark theme and use system visual
                // styles in the light one.
                if (child is Button button)
                {
                    // JgButton instances also get the theme through their Dark property.
                    if (button is JgButton themed) themed.Dark = dark;
                    button.UseVisualStyleBackColor = !dark;
                    button.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
                    button.FlatAppearance.BorderColor = Color.FromArgb(90, 90, 90);
                    button.BackColor = buttonBack;
                    button.ForeColor = fore;
                }
                else if (child is ComboBox combo)
                {
                    combo.FlatStyle = dark ? FlatStyle.Flat : FlatStyle.Standard;
                    combo.BackColor = inputBack;
                    combo.ForeColor = inputFore;
                }
                else if (child is TextBox textBox)
                {
                    textBox.BackColor = inputBack;
                    textBox.ForeColor = inputFore;
                }
                else
                {
                    // Any other control, such as a label or panel, gets the window colours.
                    child.BackColor = back;
                    child.ForeColor = fore;
                }
                // Recurses into every child that was not skipped, so nested panels and their
                // buttons are styled too.
                ApplyThemeRecursive(child, back, fore, buttonBack, inputBack, inputFore, dark);
            }
        }

        private void ApplyEditingControlTheme(Control control)
        {
            // The grid can show its editor before any theme is applied; null means there is no
            // editor.
            if (control == null) return;
            // Uses the same input colours as combo boxes and text boxes elsewhere.
            control.BackColor = darkTheme ? Color.FromArgb(38, 38, 38) : SystemColors.Window;
            control.ForeColor = darkTheme ? Color.WhiteSmoke : SystemColors.WindowText;
        }

        // ---------------------------------------------------------------- small builders

        internal static FlowLayoutPanel MakeBar() => new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = new Padding(0),
            Padding = new Padding(4, 3, 4, 0),
        };

        /// <summary>
        /// Top margin of 6 pixels, matching regionLabel, so the text lines up with the buttons next
        /// to it.
        /// </summary>
        internal static Label MakeLabel(string text) => new Label
        {
            Text = text,
            AutoSize = true,
            Margin = new Padding(2, 6, 2, 0),
        };

        /// <summary>
        /// An 8-pixel empty label that leaves a gap between button groups in a bar.
        /// </summary>
        internal static Control MakeSpacer() => new Label
        {
            Width = 8,
            Height = 1,
            Margin = new Padding(0),
        };

        /// <summary>
        /// Returns a JgButton so the theme code can set its Dark flag. It auto-sizes to its caption
        /// with a 44×26 minimum.
        /// </summary>
        internal static Button MakeButton(string text) => new JgButton
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = 26,
            MinimumSize = new Size(44, 26),
            Padding = new Padding(2, 0, 2, 0),
            Margin = new Padding(2, 0, 2, 3),
        };
    }
}
