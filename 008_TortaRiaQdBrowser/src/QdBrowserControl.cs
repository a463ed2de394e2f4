/*
 * A Windows Forms panel shows a parts list in a DataGridView and turns user actions into requests
 * for its host. Rows come either from editable source records, filtered by local deletions and
 * arranged by QdDisplayRows and QdTableSchema, or from model records shown as given; an edit
 * started on model records first asks the host to reload editable records. Cell edits, whole-row
 * edits and manual-row adds, updates and deletes go out as RowEditRequested or
 * ManualRowChangeRequested, and only requests that come back with Applied set get an inverse
 * closure on the undo stack. Local deletions, the header sort and column widths the user dragged
 * survive rebuilds, while exports, settings and activation are passed on through events.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.QdBrowser
{
    public sealed class QdBrowserControl : UserControl
    {
#pragma warning disable CA1416
        /// <summary>
        /// The rows currently shown, in display order. Snapshots, exports, menu state and
        /// CurrentRecords read this list, while the grid rows are filled separately by
        /// PopulateGridRows, each row's Tag pointing at the same record.
        /// </summary>
        private readonly BindingList<QdRecord> records = new BindingList<QdRecord>();
        private readonly DataGridView grid = new DataGridView();
        private readonly Label titleLabel = new Label();
        private readonly FlowLayoutPanel toolbar = new FlowLayoutPanel();
        private readonly ContextMenuStrip tableMenu = new ContextMenuStrip();
        private readonly Label statusLabel = new Label();
        private QdBrowserSettings settings = QdBrowserSettings.Default;

        /// <summary>
        /// The editable source the table is rebuilt from. Null means the table shows model records
        /// from SetModelRecords, which is the state EnsureEditableRecord and OnCellBeginEdit check
        /// before letting an edit through.
        /// </summary>
        private List<QdRecord> sourceRecords;
        private QdTableSettings sourceSettings = QdTableSettings.Default;
        /// <summary>
        /// Handles hidden for this output only, matched ignoring case; source records with a blank
        /// handle are never filtered out by this set.
        /// </summary>
        private readonly HashSet<string> deletedSourceHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Manual row ids to hide, passed to QdDisplayRows.Build and counted together with the
        /// deleted handles for the status line and the restore menu item.
        /// </summary>
        private readonly HashSet<string> hiddenManualRowIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Each entry undoes one change and returns whether it worked. Entries come from
        /// ApplyRowEdit, ApplyManualChange, DeleteCurrentRow and RestoreRowsDeletedForThisOutput;
        /// the undo actions themselves never push, so there is no redo.
        /// </summary>
        private readonly Stack<Func<bool>> undoStack = new Stack<Func<bool>>();
        private ToolStripMenuItem editRowMenuItem;
        private ToolStripMenuItem addRowMenuItem;
        private ToolStripMenuItem deleteRowMenuItem;
        private ToolStripMenuItem restoreRowsMenuItem;
        private ToolStripMenuItem undoMenuItem;
        /// <summary>
        /// Formatted cell text captured when an edit begins. It is non-null only between an
        /// accepted OnCellBeginEdit and its OnCellEndEdit, so it also marks that an edit is in
        /// progress.
        /// </summary>
        private string editingOldText;
        /// <summary>
        /// Sort state keeps both the grid column index and its header text, so a rebuild that puts
        /// a different column at the same index drops the sort instead of sorting by the wrong
        /// column.
        /// </summary>
        private int sortColumnIndex = -1;
        private string sortColumnHeader;
        private bool sortDescending;
        /// <summary>
        /// Set once the user drags a column width; FitColumnsToContent then stops auto-sizing until
        /// SetRecords or SetModelRecords resets it.
        /// </summary>
        private bool userResizedColumns;
        /// <summary>
        /// True while code changes widths itself, so the ColumnWidthChanged handler does not
        /// mistake that for a user resize.
        /// </summary>
        private bool fittingColumns;
        /// <summary>
        /// Display order before any header sort; every header click re-sorts from this list and
        /// RestoreOriginalOrder shows it again.
        /// </summary>
        private List<QdRecord> unsortedRecords = new List<QdRecord>();

        /// <summary>
        /// ApplyRowEdit and ApplyManualChange read the request's Applied flag after raising these
        /// two events; only an applied request gets an undo entry.
        /// </summary>
        public event EventHandler<QdRowEditRequest> RowEditRequested;
        public event EventHandler<QdManualRowChangeRequest> ManualRowChangeRequested;
        /// <summary>Asked to reload the table from the drawing's marks before an edit; returns false
        /// when that is not possible, so the edit is refused.</summary>
        public Func<bool> EditableReloadRequested { get; set; }

        /// <summary>
        /// Takes a title and the fields and returns one value per field, or null to cancel;
        /// EditCurrentRow ignores a result whose count differs from the field count. Defaults to
        /// ShowRowEditDialog and can be replaced.
        /// </summary>
        public Func<string, IReadOnlyList<QdRowEditField>, IReadOnlyList<string>> RowEditor { get; set; }
        /// <summary>
        /// Every user notice goes through this action, so assigning another action replaces the
        /// default message box.
        /// </summary>
        public Action<string> Notify { get; set; }

        /// <summary>
        /// Raised with a non-summary record, from Enter or from a double-click that does not start
        /// an edit.
        /// </summary>
        public event EventHandler<QdRecord> RecordActivated;
        public event EventHandler SettingsRequested;
        /// <summary>
        /// Both export events carry the snapshot built by CreateSnapshot at the moment of the
        /// request.
        /// </summary>
        public event EventHandler<QdTableSnapshot> ExportToCadRequested;
        public event EventHandler<QdTableSnapshot> ExportToExcelRequested;
        public event EventHandler<QdOrderExport> CopyToOrderRequested;
        public event EventHandler ThemeToggleRequested;
        public event EventHandler ClosePanelRequested;
        public event EventHandler FloatToggleRequested;

        public QdBrowserControl()
        {
            // The default row editor is the modal QdRowEditDialog and the default notice is an
            // information message box owned by the form holding this control.
            RowEditor = ShowRowEditDialog;
            Notify = message => MessageBox.Show(FindForm(), message, "清单对单", MessageBoxButtons.OK, MessageBoxIcon.Information);

            Dock = DockStyle.Fill;

            statusLabel.Dock = DockStyle.Bottom;
            statusLabel.AutoSize = false;
            statusLabel.Height = 22;
            statusLabel.TextAlign = ContentAlignment.MiddleLeft;
            // Status and title start hidden; UpdateStatus shows the status only while rows are
            // deleted, and ConfigureTitle shows the title only for non-blank text.
            statusLabel.Visible = false;

            titleLabel.Dock = DockStyle.Top;
            titleLabel.AutoSize = false;
            titleLabel.Height = 28;
            titleLabel.TextAlign = ContentAlignment.MiddleCenter;
            titleLabel.Visible = false;

            toolbar.Dock = DockStyle.Top;
            toolbar.AutoSize = true;
            toolbar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            toolbar.WrapContents = true;
            toolbar.FlowDirection = FlowDirection.LeftToRight;
            toolbar.Padding = new Padding(3);
            // Toolbar buttons call the same methods as the context menu and the keyboard
            // shortcuts, so an action behaves alike from each entry point.
            toolbar.Controls.Add(CreateToolbarButton("增加行", 62, AddRowBelowCurrent));
            toolbar.Controls.Add(CreateToolbarButton("删除行", 62, DeleteCurrentRow));
            toolbar.Controls.Add(CreateToolbarButton("恢复删除", 76, RestoreRowsDeletedForThisOutput));
            toolbar.Controls.Add(CreateToolbarButton("恢复排序", 76, RestoreOriginalOrder));
            Button undoButton = CreateToolbarButton("撤销", 54, Undo);
            toolbar.Controls.Add(undoButton);
            // The flow break after the undo button ends the first line of buttons, so the
            // settings, export and panel buttons start on the next line.
            toolbar.SetFlowBreak(undoButton, true);
            toolbar.Controls.Add(CreateToolbarButton("设置", 54, RequestSettings));
            toolbar.Controls.Add(CreateToolbarButton("输出CAD", 76, RequestCadExport));
            toolbar.Controls.Add(CreateToolbarButton("输出Excel", 84, RequestExcelExport));
            toolbar.Controls.Add(CreateToolbarButton("复制到订单", 90, RequestCopyToOrder));
            toolbar.Controls.Add(CreateToolbarButton("样式切换", 76, RequestThemeToggle));
            // Kept in a field so SetFloatingState can change its text later.
            floatButton = CreateToolbarButton("浮动", 54, () => FloatToggleRequested?.Invoke(this, EventArgs.Empty));
            toolbar.Controls.Add(floatButton);
            toolbar.Controls.Add(CreateToolbarButton("关闭", 54, RequestClose));

            grid.Dock = DockStyle.Fill;
            // Columns come only from ConfigureColumns, each carrying its QdTableColumn in Tag;
            // adding and deleting rows by the grid itself is off because rows change through
            // AddRowBelowCurrent and DeleteCurrentRow.
            grid.AutoGenerateColumns = false;
            grid.ReadOnly = false;
            // Editing starts on typing or F2, not on a click; double-click is handled by
            // OnCellDoubleClick.
            grid.EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.RowHeadersWidth = 28;
            grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            grid.MultiSelect = true;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AllowUserToResizeColumns = true;
            grid.ColumnHeaderMouseClick += OnColumnHeaderMouseClick;
            // Any width change outside FitColumnsToContent and RestoreColumnWidths counts as a
            // user resize and later stops automatic fitting.
            grid.ColumnWidthChanged += (_, __) =>
            {
                if (!fittingColumns)
                {
                    userResizedColumns = true;
                }
            };
            grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 28;
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            grid.DefaultCellStyle.Padding = new Padding(2, 3, 2, 3);
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.RowTemplate.MinimumHeight = 28;
            // Copying selected cells to the clipboard always includes the header row.
            grid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            // The edit items are kept in fields so UpdateEditMenuItems can enable them and relabel
            // the delete item each time the menu opens.
            addRowMenuItem = AddMenuItem("在下方新增一行(Ins)", AddRowBelowCurrent);
            deleteRowMenuItem = AddMenuItem("删除本行（仅本次输出）(Del)", DeleteCurrentRow);
            restoreRowsMenuItem = AddMenuItem("恢复本次删除的行", RestoreRowsDeletedForThisOutput);
            undoMenuItem = AddMenuItem("撤销(Ctrl+Z)", Undo);
            editRowMenuItem = AddMenuItem("整行编辑…", EditCurrentRow);
            tableMenu.Items.Add(new ToolStripSeparator());
            tableMenu.Opening += (_, __) => UpdateEditMenuItems();
            tableMenu.Items.Add("设置", null, delegate { RequestSettings(); });
            tableMenu.Items.Add(new ToolStripSeparator());
            tableMenu.Items.Add("输出清单到CAD", null, delegate { RequestCadExport(); });
            tableMenu.Items.Add("输出清单到Excel表格", null, delegate { RequestExcelExport(); });
            tableMenu.Items.Add("复制到订单软件（剪贴板）", null, delegate { RequestCopyToOrder(); });
            tableMenu.Items.Add(new ToolStripSeparator());
            tableMenu.Items.Add("样式切换", null, delegate { RequestThemeToggle(); });
            tableMenu.Items.Add(new ToolStripSeparator());
            tableMenu.Items.Add("关闭面板", null, delegate { RequestClose(); });
            grid.ContextMenuStrip = tableMenu;
            grid.CellFormatting += FormatSchemaCell;
            grid.CellPainting += PaintDoubleUnderline;
            grid.CellDoubleClick += OnCellDoubleClick;
            grid.CellBeginEdit += OnCellBeginEdit;
            grid.CellEndEdit += OnCellEndEdit;
            // Right-click moves the current row first, so context-menu commands act on the row
            // under the pointer.
            grid.MouseDown += SelectRowOnRightClick;
            grid.KeyDown += (_, e) =>
            {
                // Enter is marked handled so it activates the record instead of the grid's usual
                // move to the next row.
                if (e.KeyCode == Keys.Return)
                {
                    e.Handled = true;
                    ActivateCurrentRecord();
                }
                else if (e.KeyCode == Keys.Z && e.Control)
                {
                    e.Handled = true;
                    Undo();
                }
                else if (e.KeyCode == Keys.Insert)
                {
                    e.Handled = true;
                    AddRowBelowCurrent();
                }
                else if (e.KeyCode == Keys.Delete)
                {
                    e.Handled = true;
                    DeleteCurrentRow();
                }
            };

            // Docking is laid out from the last-added control back: the title takes the top edge,
            // the toolbar sits under it, the status label takes the bottom and the grid, added
            // first, fills what is left.
            Controls.Add(grid);
            Controls.Add(statusLabel);
            Controls.Add(toolbar);
            Controls.Add(titleLabel);
            DpiFontScaler.ApplyTo(this, DpiFontScaler.GetDpiScale(this));
            ApplySettings(QdBrowserSettings.Load());
        }

        /// <summary>
        /// Buttons stay out of the tab order, and with the visual-style background turned off the
        /// colours set by ApplyTheme actually show.
        /// </summary>
        private static Button CreateToolbarButton(string text, int width, Action action)
        {
            Button button = new Button
            {
                Text = text,
                Size = new Size(width, 28),
                Margin = new Padding(2, 1, 2, 1),
                TabStop = false,
                UseVisualStyleBackColor = false
            };
            button.Click += delegate { action(); };
            return button;
        }

        private Button floatButton;

        private void RequestSettings()
        {
            SettingsRequested?.Invoke(this, EventArgs.Empty);
        }

        private void RequestCadExport()
        {
            ExportToCadRequested?.Invoke(this, CreateSnapshot());
        }

        private void RequestExcelExport()
        {
            ExportToExcelRequested?.Invoke(this, CreateSnapshot());
        }

        private void RequestCopyToOrder()
        {
            // Unlike CreateSnapshot, the order copy leaves out summary rows except sticky strips,
            // and uses visible schema columns only; the order lines, though, are built from every
            // displayed record, summaries included.
            List<QdRecord> exportedRecords = records.Where(record => !record.IsSummary || record.IsStickyStrip).ToList();
            QdTableColumn[] exportedColumns = grid.Columns
                .Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .Select(column => column.Tag as QdTableColumn)
                .Where(column => column != null)
                .ToArray();
            QdTableSnapshot tableSnapshot = QdTableSnapshot.FromRecords(
                titleLabel.Visible ? titleLabel.Text : string.Empty,
                exportedColumns,
                exportedRecords,
                settings.ExportHeaderText);
            CopyToOrderRequested?.Invoke(
                this,
                new QdOrderExport(tableSnapshot, QdRecordSummarizer.BuildOrderLines(records)));
        }

        private void RequestThemeToggle()
        {
            ThemeToggleRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>The floating button reflects where the panel currently is.</summary>
        public void SetFloatingState(bool floating)
        {
            if (floatButton != null)
            {
                floatButton.Text = floating ? "停靠" : "浮动";
            }
        }

        private void RequestClose()
        {
            ClosePanelRequested?.Invoke(this, EventArgs.Empty);
        }

        public void ApplySettings(QdBrowserSettings newSettings)
        {
            // A null argument falls back to the defaults. The theme is reapplied on every call,
            // and FormatSchemaCell reads settings.UseDarkTheme again whenever cells are formatted.
            settings = newSettings ?? QdBrowserSettings.Default;
            ApplyTheme(settings.UseDarkTheme);
        }

        public void SetRecords(IEnumerable<QdRecord> newRecords)
        {
            // Uses table settings freshly loaded through QdTableSettings.Load.
            SetRecords(newRecords, QdTableSettings.Load());
        }

        public void SetRecords(IEnumerable<QdRecord> newRecords, QdTableSettings settings)
        {
            // Starts a new editable table: undo history, local deletions, hidden manual rows, sort
            // and user column widths are all dropped before rebuilding without keeping the
            // position. Columns are fitted now and again after pending messages through
            // ScheduleFitColumnsToContent.
            undoStack.Clear();
            deletedSourceHandles.Clear();
            hiddenManualRowIds.Clear();
            // The incoming sequence is enumerated once into a new list, which every later rebuild
            // reads.
            sourceRecords = newRecords.ToList();
            sourceSettings = settings;
            ClearSortState();
            userResizedColumns = false;
            RebuildFromSource(false);
            FitColumnsToContent();
            ScheduleFitColumnsToContent();
        }

        public void ReloadRecords(IEnumerable<QdRecord> newRecords, QdTableSettings settings)
        {
            // Refreshes the same table after a change: undo history, deletions, sort and user
            // widths stay, the current cell and scroll position are restored, and the single fit
            // does nothing after a user resize.
            sourceRecords = newRecords.ToList();
            sourceSettings = settings;
            RebuildFromSource(true);
            FitColumnsToContent();
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the displayed list.
        /// </summary>
        public IReadOnlyList<QdRecord> CurrentRecords => records.ToList();

        /// <summary>
        /// False after SetModelRecords until an editable source is set again.
        /// </summary>
        public bool IsEditableSource => sourceRecords != null;

        private void RebuildFromSource(bool keepPosition)
        {
            // Rows whose non-blank handle was deleted locally are dropped, QdDisplayRows.Build
            // arranges the rest with the hidden manual ids, the columns and title come from the
            // schema, and the saved sort is applied on top.
            List<QdRecord> source = sourceRecords ?? new List<QdRecord>();
            // Position is read before ConfigureColumns clears the grid, since afterwards there is
            // no current cell to read.
            int selectedRow = grid.CurrentCell?.RowIndex ?? -1;
            int selectedColumn = grid.CurrentCell?.ColumnIndex ?? 0;
            int firstDisplayedRow = grid.FirstDisplayedScrollingRowIndex;
            IReadOnlyList<QdRecord> displayRecords = QdDisplayRows.Build(
                source.Where(record => string.IsNullOrWhiteSpace(record.Handle) ||
                    !deletedSourceHandles.Contains(record.Handle)),
                sourceSettings,
                hiddenManualRowIds);
            // Rebuilding re-sizes (and would override) the columns, so keep a deliberate resize.
            Dictionary<string, int> widthsBefore = userResizedColumns ? CurrentColumnWidths() : null;
            ConfigureColumns(QdTableSchema.BuildColumns(displayRecords, sourceSettings));
            RestoreColumnWidths(widthsBefore);
            ConfigureTitle(QdTableSchema.BuildTitle(sourceSettings));
            // The unsorted order is saved before sorting, so RestoreOriginalOrder and later header
            // clicks start from it.
            unsortedRecords = displayRecords.ToList();
            ReplaceRecords(ApplySort(displayRecords));
            UpdateStatus();

            // PopulateGridRows moves to the first cell, so the old position is put back here,
            // clamped to the new size. Example: row 12 selected with 9 rows left gives row 8;
            // column 5 with 4 columns gives column 3.
            if (keepPosition && grid.Rows.Count > 0 && grid.Columns.Count > 0 && selectedRow >= 0)
            {
                int row = Math.Min(selectedRow, grid.Rows.Count - 1);
                int column = Math.Min(Math.Max(selectedColumn, 0), grid.Columns.Count - 1);
                grid.CurrentCell = grid.Rows[row].Cells[column];
                if (firstDisplayedRow >= 0 && firstDisplayedRow < grid.Rows.Count)
                {
                    grid.FirstDisplayedScrollingRowIndex = firstDisplayedRow;
                }
            }
        }

        private void ReplaceRecords(IReadOnlyList<QdRecord> displayRecords)
        {
            // List-change events are suspended during the refill and raised once by ResetBindings
            // instead of once per added record.
            records.RaiseListChangedEvents = false;
            records.Clear();
            foreach (QdRecord record in displayRecords)
            {
                records.Add(record);
            }

            records.RaiseListChangedEvents = true;
            records.ResetBindings();
            // The grid is filled separately from the list, row by row, through PopulateGridRows.
            PopulateGridRows(displayRecords);
        }

        public void SetModelRecords(IEnumerable<QdRecord> modelRecords, string title = "")
        {
            // Clearing sourceRecords makes the table model-only: it is not rebuilt from a source,
            // DeletedRowCount reports zero, and the first edit attempt asks the host for an
            // editable reload.
            sourceRecords = null;
            undoStack.Clear();
            deletedSourceHandles.Clear();
            hiddenManualRowIds.Clear();
            UpdateStatus();

            List<QdRecord> modelRows = modelRecords.ToList();
            ClearSortState();
            userResizedColumns = false;
            unsortedRecords = modelRows.ToList();
            // Model records get exact columns from BuildExactColumns and are shown as given, with
            // no display-row building and no sort.
            ConfigureColumns(QdTableSchema.BuildExactColumns(modelRows));
            ConfigureTitle(title);

            records.RaiseListChangedEvents = false;
            records.Clear();
            foreach (QdRecord record in modelRows)
            {
                records.Add(record);
            }

            records.RaiseListChangedEvents = true;
            records.ResetBindings();
            PopulateGridRows(modelRows);
            FitColumnsToContent();
            ScheduleFitColumnsToContent();
        }

        public int GetPreferredTableWidth()
        {
            // Adds the visible column widths, the row header width and a visible vertical
            // scrollbar's width, then hands the sum plus 36 to Compatibility.Clamp with 420 as the
            // lower bound and the larger of 820 and the working width minus 80 as the upper.
            // Example: 600 of columns plus 28 of row headers gives 664 on a 1920-wide working
            // area, where the upper bound is 1840.
            FitColumnsToContent();
            int width = grid.RowHeadersVisible ? grid.RowHeadersWidth : 0;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                if (column.Visible)
                {
                    width += column.Width;
                }
            }

            // The grid's own vertical scrollbar is found among its child controls; only a visible
            // one adds width.
            if (grid.Controls.OfType<VScrollBar>().Any(scrollBar => scrollBar.Visible))
            {
                width += SystemInformation.VerticalScrollBarWidth;
            }

            int workingWidth = Screen.FromControl(this).WorkingArea.Width;
            int maximumWidth = Math.Max(820, workingWidth - 80);
            return Compatibility.Clamp(width + 36, 420, maximumWidth);
        }

        public void RefreshTableLayout()
        {
            // Also the deferred step posted by ScheduleFitColumnsToContent.
            FitColumnsToContent();
            grid.PerformLayout();
            grid.Invalidate();
        }

        private void ConfigureColumns(IEnumerable<QdTableColumn> columns)
        {
            // Rows are cleared before columns, and each new column keeps its QdTableColumn in Tag,
            // which every value, edit, sort and export lookup in this control reads back.
            grid.Rows.Clear();
            grid.Columns.Clear();

            int index = 0;
            foreach (QdTableColumn column in columns)
            {
                // Sorting is programmatic and driven by OnColumnHeaderMouseClick. The minimum
                // width is the schema width capped at 60: a 45-wide column can shrink to 45, a
                // 120-wide one to 60.
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "QdColumn" + index.ToString(CultureInfo.InvariantCulture),
                    HeaderText = column.HeaderText,
                    Width = column.Width,
                    MinimumWidth = Math.Min(column.Width, 60),
                    SortMode = DataGridViewColumnSortMode.Programmatic,
                    HeaderCell = { Style = { WrapMode = DataGridViewTriState.False } },
                    Tag = column
                });
                index++;
            }

        }

        private void ConfigureTitle(string title)
        {
            titleLabel.Text = title;
            // A hidden title is also left out of snapshots and order copies.
            titleLabel.Visible = !string.IsNullOrWhiteSpace(title);
        }

        private void PopulateGridRows(IEnumerable<QdRecord> newRecords)
        {
            grid.Rows.Clear();
            if (grid.Columns.Count == 0)
            {
                return;
            }

            foreach (QdRecord record in newRecords)
            {
                // Cell values come from each column's GetValue, with a column lacking a schema
                // giving empty text; FormatSchemaCell later replaces the shown text with the
                // formatted value.
                string[] values = grid.Columns
                    .Cast<DataGridViewColumn>()
                    .Select(column => (column.Tag as QdTableColumn)?.GetValue(record) ?? string.Empty)
                    .ToArray();
                int rowIndex = grid.Rows.Add(values);
                DataGridViewRow row = grid.Rows[rowIndex];
                row.Tag = record;
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    DataGridViewCell cell = row.Cells[column.Index];
                    QdTableColumn schemaColumn = column.Tag as QdTableColumn;
                    // Read-only is decided per cell by QdEditRules through CellEditable, so one
                    // column can be editable in one row and locked in another.
                    cell.ReadOnly = schemaColumn == null || !CellEditable(record, schemaColumn);
                }
            }

            // Selection moves to the top-left cell whenever rows exist; callers that need the old
            // position restore it afterwards.
            if (grid.Rows.Count > 0)
            {
                grid.CurrentCell = grid.Rows[0].Cells[0];
            }
        }

        private QdTableSnapshot CreateSnapshot()
        {
            // Snapshots carry only visible schema columns, the title only when shown, every
            // displayed record including summaries, and the export header text from the browser
            // settings.
            QdTableColumn[] columns = grid.Columns
                .Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .Select(column => column.Tag as QdTableColumn)
                .Where(column => column != null)
                .ToArray();
            return QdTableSnapshot.FromRecords(
                titleLabel.Visible ? titleLabel.Text : string.Empty,
                columns,
                records,
                settings.ExportHeaderText);
        }

        private void ApplyTheme(bool dark)
        {
            if (dark)
            {
                Color widePanel = Color.FromArgb(20, 20, 20);
                Color tablePanel = Color.FromArgb(28, 28, 28);
                Color grey = Color.FromArgb(45, 45, 45);
                Color whiteText = Color.WhiteSmoke;

                BackColor = widePanel;
                titleLabel.BackColor = widePanel;
                titleLabel.ForeColor = whiteText;
                toolbar.BackColor = widePanel;
                foreach (Button button in toolbar.Controls.OfType<Button>())
                {
                    button.BackColor = grey;
                    button.ForeColor = whiteText;
                }

                grid.BackgroundColor = widePanel;
                grid.GridColor = Color.DimGray;
                // Header visual styles are turned off in dark mode; with them on, the header
                // colours set below would not show.
                grid.EnableHeadersVisualStyles = false;
                grid.DefaultCellStyle.BackColor = tablePanel;
                grid.DefaultCellStyle.ForeColor = whiteText;
                grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(70, 70, 70);
                grid.DefaultCellStyle.SelectionForeColor = Color.White;
                grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(34, 34, 34);
                grid.AlternatingRowsDefaultCellStyle.ForeColor = whiteText;
                grid.ColumnHeadersDefaultCellStyle.BackColor = grey;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = whiteText;
                grid.RowHeadersDefaultCellStyle.BackColor = grey;
                grid.RowHeadersDefaultCellStyle.ForeColor = whiteText;
            }
            else
            {
                // Light mode goes back to system colours and turns header visual styles on again.
                BackColor = SystemColors.Control;
                titleLabel.BackColor = SystemColors.Control;
                titleLabel.ForeColor = SystemColors.ControlText;
                toolbar.BackColor = SystemColors.Control;
                foreach (Button button in toolbar.Controls.OfType<Button>())
                {
                    button.BackColor = SystemColors.Control;
                    button.ForeColor = SystemColors.ControlText;
                }

                grid.BackgroundColor = SystemColors.Window;
                grid.GridColor = SystemColors.ControlDark;
                grid.EnableHeadersVisualStyles = true;
                grid.DefaultCellStyle.BackColor = SystemColors.Window;
                grid.DefaultCellStyle.ForeColor = SystemColors.ControlText;
                grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
                grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
                grid.AlternatingRowsDefaultCellStyle.BackColor = SystemColors.Window;
                grid.AlternatingRowsDefaultCellStyle.ForeColor = SystemColors.ControlText;
                grid.ColumnHeadersDefaultCellStyle.BackColor = SystemColors.Control;
                grid.ColumnHeadersDefaultCellStyle.ForeColor = SystemColors.ControlText;
                grid.RowHeadersDefaultCellStyle.BackColor = SystemColors.Control;
                grid.RowHeadersDefaultCellStyle.ForeColor = SystemColors.ControlText;
            }

            // Repaint at once; cell backgrounds for manual rows and greyed text are chosen again
            // in FormatSchemaCell.
            grid.Invalidate();
            toolbar.Invalidate(true);
            titleLabel.Invalidate();
        }

        private void SelectRowOnRightClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
            {
                return;
            }

            DataGridView.HitTestInfo hit = grid.HitTest(e.X, e.Y);
            if (hit.RowIndex >= 0)
            {
                grid.ClearSelection();
                grid.Rows[hit.RowIndex].Selected = true;
                // A click on the row header reports column -1, so the current cell falls back to
                // column 0.
                grid.CurrentCell = grid.Rows[hit.RowIndex].Cells[Math.Max(hit.ColumnIndex, 0)];
            }
        }

        private void ActivateCurrentRecord()
        {
            QdRecord record = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as QdRecord;
            // Summary rows, sticky strips included, never raise RecordActivated.
            if (record != null && !record.IsSummary)
            {
                RecordActivated?.Invoke(this, record);
            }
        }

        private void FormatSchemaCell(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            QdTableColumn schemaColumn = grid.Columns[e.ColumnIndex].Tag as QdTableColumn;
            QdRecord record = grid.Rows[e.RowIndex].Tag as QdRecord;
            if (schemaColumn == null || record == null)
            {
                return;
            }

            // The display text is recomputed from the record and the schema column on each format
            // pass rather than taken from the stored cell value.
            string value = schemaColumn.GetValue(record);
            e.Value = FormatCellText(value);
            // Manual rows get a green background, darker in the dark theme.
            if (e.CellStyle != null && record.ManualRow != null)
            {
                e.CellStyle.BackColor = settings.UseDarkTheme
                    ? Color.FromArgb(28, 58, 36)
                    : Color.FromArgb(226, 244, 226);
            }

            // Read-only cells of ordinary rows and sticky strips are greyed; other summary rows
            // keep the normal colour.
            if (e.CellStyle != null && (!record.IsSummary || record.IsStickyStrip) && grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly)
            {
                e.CellStyle.ForeColor = settings.UseDarkTheme ? Color.Gray : SystemColors.GrayText;
            }

            if (e.CellStyle != null)
            {
                // Single and double underlines both set the underline font style, and
                // PaintDoubleUnderline adds the second line; a new Font is created only when the
                // style actually differs.
                bool underline = GetCellUnderlineKind(e.RowIndex, e.ColumnIndex) != QdCellUnderlineKind.None;
                Font baseFont = e.CellStyle.Font ?? grid.Font;
                FontStyle style = underline
                    ? baseFont.Style | FontStyle.Underline
                    : baseFont.Style & ~FontStyle.Underline;
                if (baseFont.Style != style)
                {
                    e.CellStyle.Font = new Font(baseFont, style);
                }
            }

            // Marking the formatting applied stops the grid from converting e.Value again.
            e.FormattingApplied = true;
        }

        /// <summary>A double-underlined cell gets a second line drawn below its underlined text.</summary>
        private void PaintDoubleUnderline(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0
                || GetCellUnderlineKind(e.RowIndex, e.ColumnIndex) != QdCellUnderlineKind.Double)
            {
                return;
            }

            DataGridViewCellStyle style = e.CellStyle;
            Graphics graphics = e.Graphics;
            if (style == null || graphics == null)
            {
                return;
            }

            // The cell is painted normally first, then the extra line is drawn over it and the
            // event marked handled.
            e.Paint(e.ClipBounds, e.PaintParts);
            int underlineTop = e.CellBounds.Top + e.CellBounds.Height / 2 + grid.Font.Height / 2 + 3;
            int inset = Math.Max(8, e.CellBounds.Width / 4);
            using (Pen pen = new Pen(style.ForeColor))
            {
                graphics.DrawLine(pen, e.CellBounds.Left + inset, underlineTop,
                    e.CellBounds.Right - inset, underlineTop);
            }

            e.Handled = true;
        }

        private QdCellUnderlineKind GetCellUnderlineKind(int rowIndex, int columnIndex)
        {
            if (rowIndex < 0 || columnIndex < 0 || rowIndex >= grid.Rows.Count)
            {
                return QdCellUnderlineKind.None;
            }

            QdRecord record = grid.Rows[rowIndex].Tag as QdRecord;
            if (record == null)
            {
                return QdCellUnderlineKind.None;
            }

            // Headers and values of the whole row, hidden columns included, go to
            // QdCadCellFormatter; each grid column is built from a QdTableColumn in
            // ConfigureColumns, so positions in these arrays match grid column indexes.
            QdTableColumn[] columns = grid.Columns
                .Cast<DataGridViewColumn>()
                .Select(column => column.Tag as QdTableColumn)
                .Where(column => column != null)
                .ToArray();
            string[] rowValues = columns
                .Select(column => column.GetValue(record))
                .ToArray();
            return QdCadCellFormatter.GetUnderlineKind(
                columns.Select(column => column.HeaderText).ToArray(),
                rowValues,
                columnIndex);
        }

        private ToolStripMenuItem AddMenuItem(string text, Action action)
        {
            ToolStripMenuItem item = new ToolStripMenuItem(text, null, delegate { action(); });
            tableMenu.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Null when no row is current or the current row has no record.
        /// </summary>
        private QdRecord CurrentRecord => grid.CurrentRow?.Tag as QdRecord;

        private IReadOnlyList<QdTableColumn> VisibleColumns()
        {
            return grid.Columns.Cast<DataGridViewColumn>()
                .Where(column => column.Visible)
                .Select(column => column.Tag as QdTableColumn)
                .Where(column => column != null)
                .ToArray();
        }

        private void UpdateEditMenuItems()
        {
            QdRecord current = CurrentRecord;
            // Edit and delete need a current non-summary row; adding needs any non-summary row,
            // because AddRowBelowCurrent anchors on a row above a selected summary; restore needs
            // something hidden and undo needs history.
            bool rowSelected = current != null && !current.IsSummary;
            if (editRowMenuItem != null)
            {
                editRowMenuItem.Enabled = rowSelected;
            }

            if (addRowMenuItem != null)
            {
                addRowMenuItem.Enabled = records.Any(item => !item.IsSummary);
            }

            if (deleteRowMenuItem != null)
            {
                deleteRowMenuItem.Enabled = rowSelected;
                // Manual rows are deleted through ManualRowChangeRequested instead of being hidden
                // for this output, so their delete item gets its own label.
                deleteRowMenuItem.Text = current?.ManualRow != null ? "删除这条新增行(Del)" : "删除本行（仅本次输出）(Del)";
            }

            if (restoreRowsMenuItem != null)
            {
                restoreRowsMenuItem.Enabled = deletedSourceHandles.Count + hiddenManualRowIds.Count > 0;
            }

            if (undoMenuItem != null)
            {
                undoMenuItem.Enabled = undoStack.Count > 0;
            }
        }


        private void UpdateStatus()
        {
            int deleted = DeletedRowCount();
            // The status line appears only while rows are deleted or hidden, and shows their
            // count.
            statusLabel.Text = deleted > 0
                ? string.Format("本次输出已删除 {0} 行（只影响这一次，可“恢复删除”）", deleted)
                : string.Empty;
            statusLabel.Visible = deleted > 0;
        }

        private int DeletedRowCount()
        {
            if (sourceRecords == null)
            {
                return 0;
            }

            // Counts source records, not handles: two records sharing a deleted handle count
            // twice, and a deleted handle no source record carries counts nothing. Each hidden
            // manual id adds one.
            int count = sourceRecords.Count(record =>
                !string.IsNullOrWhiteSpace(record.Handle) && deletedSourceHandles.Contains(record.Handle));
            return count + hiddenManualRowIds.Count;
        }

        /// <summary>Select the first row the predicate accepts.</summary>
        public bool SelectRecord(Func<QdRecord, bool> predicate)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                QdRecord record = row.Tag as QdRecord;
                if (record != null && predicate(record))
                {
                    // The current column index is kept, clamped into range, so selecting another
                    // row does not jump back to the first column.
                    grid.CurrentCell = row.Cells[Math.Max(0, Math.Min(grid.CurrentCell?.ColumnIndex ?? 0, grid.Columns.Count - 1))];
                    return true;
                }
            }

            return false;
        }

        public int UndoCount => undoStack.Count;

        /// <summary>Whether the cell under the given header can be typed into, for the first row
        /// passing the predicate.</summary>
        public bool IsCellEditable(Func<QdRecord, bool> rowPredicate, string header)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                QdRecord record = row.Tag as QdRecord;
                if (record == null || !rowPredicate(record))
                {
                    continue;
                }

                // The column is matched by exact header text across all columns, hidden ones
                // included, and the answer is that cell's ReadOnly flag as set by
                // PopulateGridRows.
                DataGridViewColumn column = grid.Columns.Cast<DataGridViewColumn>()
                    .FirstOrDefault(item => (item.Tag as QdTableColumn)?.HeaderText == header);
                return column != null && !row.Cells[column.Index].ReadOnly;
            }

            return false;
        }

        private bool CellEditable(QdRecord record, QdTableColumn column)
        {
            string reason;
            // The reason QdEditRules gives is dropped here; EditCurrentRow passes it to the row
            // editor instead.
            return QdEditRules.CanEdit(record, column, sourceSettings, out reason);
        }

        /// <summary>The columns of a manually added row; duplicate fields are not offered again.</summary>
        private IReadOnlyList<QdTableColumn> ManualColumns()
        {
            return VisibleColumns().Where(column => !column.IsDuplicateField).ToArray();
        }

        /// <summary>The edit commands act on the records this table was built from. A table without
        /// them is reloaded once and the row is looked up again.</summary>
        private QdRecord EnsureEditableRecord(QdRecord record)
        {
            if (sourceRecords != null)
            {
                return record;
            }

            // Handles are collected before the reload so the row can be found again among whatever
            // rows the reload produces.
            HashSet<string> handles = new HashSet<string>(QdEditRules.TargetHandles(record), StringComparer.OrdinalIgnoreCase);
            // The reload must both report success and leave sourceRecords set; otherwise the edit
            // is refused with a notice.
            if (EditableReloadRequested == null || !EditableReloadRequested() || sourceRecords == null)
            {
                Notify("这张清单没有对应的编号文字，不能编辑。请用 QDD 重新选择编号。");
                return null;
            }

            // The first non-summary row sharing any old handle is selected and returned; with no
            // handles or no match the user is told to pick the row again and the edit stops.
            if (handles.Count > 0
                && SelectRecord(item => !item.IsSummary && QdEditRules.TargetHandles(item).Any(handles.Contains)))
            {
                return CurrentRecord;
            }

            Notify("已切换为按编号文字读取的清单，请重新选中要编辑的行。");
            return null;
        }

        private void OnCellBeginEdit(object sender, DataGridViewCellCancelEventArgs e)
        {
            QdRecord record = grid.Rows[e.RowIndex].Tag as QdRecord;
            QdTableColumn schemaColumn = grid.Columns[e.ColumnIndex].Tag as QdTableColumn;
            if (record == null || schemaColumn == null || !CellEditable(record, schemaColumn))
            {
                e.Cancel = true;
                return;
            }

            // On a model table the edit is cancelled and the reload posted for later, so the grid
            // is not rebuilt inside its own begin-edit event; once a row is found, editing
            // restarts at the same column index of the new current row.
            if (sourceRecords == null)
            {
                e.Cancel = true;
                int column = e.ColumnIndex;
                RunLater(() =>
                {
                    if (EnsureEditableRecord(record) != null)
                    {
                        // The reload rebuilds the grid, so locate the cell it is edited in now.
                        if (grid.CurrentRow != null && column < grid.Columns.Count)
                        {
                            grid.CurrentCell = grid.CurrentRow.Cells[column];
                            grid.BeginEdit(true);
                        }
                    }
                });
                return;
            }

            // Recording the old text arms OnCellEndEdit; edits cancelled above leave it null.
            editingOldText = FormatCellText(schemaColumn.GetValue(record));
        }

        private void OnCellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // No old text means the edit did not pass the checks in OnCellBeginEdit, so there is
            // nothing to commit.
            if (editingOldText == null)
            {
                return;
            }

            string oldText = editingOldText;
            editingOldText = null;
            DataGridViewCell cell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
            QdRecord record = grid.Rows[e.RowIndex].Tag as QdRecord;
            QdTableColumn schemaColumn = grid.Columns[e.ColumnIndex].Tag as QdTableColumn;
            string newText = Convert.ToString(cell.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            // Text equal to the old value, as compared by SameText, simply puts the old value
            // back.
            if (record == null || schemaColumn == null || SameText(oldText, newText))
            {
                cell.Value = oldText;
                return;
            }

            // Put the value back while the edit is being accepted; the real change is decided by
            // whoever owns the drawing, after confirmation.
            cell.Value = oldText;
            string header = schemaColumn.HeaderText;
            // The commit runs after the end-edit event returns, and carries the header rather than
            // the index so CommitCellEdit finds the column again by header.
            RunLater(() => CommitCellEdit(record, header, newText));
        }

        public void CommitCellEdit(QdRecord record, string header, string newValue)
        {
            // The column is found by exact header among visible non-duplicate columns, and the
            // value and editability are checked again because the commit runs later than the edit.
            QdTableColumn column = VisibleColumns()
                .FirstOrDefault(item => StringComparer.Ordinal.Equals(item.HeaderText, header) && !item.IsDuplicateField);
            if (column == null || !CellEditable(record, column))
            {
                return;
            }

            string oldValue = FormatCellText(column.GetValue(record));
            if (SameText(oldValue, newValue))
            {
                return;
            }

            // A manual row is replaced whole: each manual column keeps its current text except the
            // edited header, which gets the new value; the old row goes along so the change can be
            // undone.
            if (record.ManualRow != null)
            {
                QdRowEditField[] mfields = ManualColumns()
                    .Select(item => new QdRowEditField(item.HeaderText, FormatCellText(item.GetValue(record)), true))
                    .ToArray();
                string[] mvalues = mfields
                    .Select(field => StringComparer.Ordinal.Equals(field.Header, header) ? newValue : field.Value)
                    .ToArray();
                QdManualRow next = new QdManualRow(record.ManualRow.Id, record.ManualRow.AnchorHandle,
                    ManualCellsFrom(mfields, mvalues));
                ApplyManualChange(new QdManualRowChangeRequest(QdManualRowChangeKind.Update, next, string.Empty),
                    record.ManualRow);
                return;
            }

            // A source row sends a single change with the header, old and new text and the
            // column's CellIndex.
            ApplyRowEdit(record, new[] { new QdCellChange(header, oldValue, newValue, column.CellIndex) });
        }

        private bool ApplyRowEdit(QdRecord record, IReadOnlyList<QdCellChange> changes, bool recordUndo = true)
        {
            QdRowEditRequest request = new QdRowEditRequest(record, changes);
            RowEditRequested?.Invoke(this, request);
            // The inverse changes are bound to the same record and replayed with recordUndo false,
            // so undoing adds no new entry; an unapplied request leaves the stack as it was.
            if (request.Applied && recordUndo)
            {
                QdCellChange[] inverse = changes.Select(change => change.Inverse()).ToArray();
                undoStack.Push(() => ApplyRowEdit(record, inverse, false));
            }

            return request.Applied;
        }

        private bool ApplyManualChange(QdManualRowChangeRequest request, QdManualRow previous, bool recordUndo = true)
        {
            // Where a deleted row goes back on undo: after the manual row that preceded it.
            string insertAfter = request.Kind == QdManualRowChangeKind.Delete
                ? PreviousManualRowId(request.Row)
                : string.Empty;
            // The position used for undoing a delete is worked out before the request is raised,
            // from the source records as they stand at that moment.
            ManualRowChangeRequested?.Invoke(this, request);
            // An applied add is undone by deleting the same row, an update by updating back to the
            // previous row when one was given, and a delete by adding the row again after
            // insertAfter.
            if (request.Applied && recordUndo)
            {
                switch (request.Kind)
                {
                    case QdManualRowChangeKind.Add:
                        undoStack.Push(() => ApplyManualChange(
                            new QdManualRowChangeRequest(QdManualRowChangeKind.Delete, request.Row, string.Empty),
                            null, false));
                        break;
                    case QdManualRowChangeKind.Update:
                        if (previous != null)
                        {
                            undoStack.Push(() => ApplyManualChange(
                                new QdManualRowChangeRequest(QdManualRowChangeKind.Update, previous, string.Empty),
                                null, false));
                        }

                        break;
                    case QdManualRowChangeKind.Delete:
                        undoStack.Push(() => ApplyManualChange(
                            new QdManualRowChangeRequest(QdManualRowChangeKind.Add, request.Row, insertAfter),
                            null, false));
                        break;
                }
            }

            return request.Applied;
        }

        private string PreviousManualRowId(QdManualRow row)
        {
            // The anchor is the source record whose handle matches the row's anchor handle,
            // ignoring case; without one the position is unknown.
            QdRecord anchor = (sourceRecords ?? new List<QdRecord>())
                .FirstOrDefault(item => StringComparer.OrdinalIgnoreCase.Equals(item.Handle, row.AnchorHandle));
            if (anchor == null)
            {
                return string.Empty;
            }

            int position = anchor.AttachedManualRows.ToList().FindIndex(item => StringComparer.Ordinal.Equals(item.Id, row.Id));
            // FirstPosition ("^") marks the first manual row under its anchor, so it goes back before every other
            // manual row; an empty id means the position is not known.
            if (position == 0)
            {
                return QdManualRowChangeRequest.FirstPosition;
            }

            // Example: a row at index 2 among its anchor's manual rows returns the id at index 1;
            // a row not found, index -1, returns an empty id.
            return position > 0 ? anchor.AttachedManualRows[position - 1].Id : string.Empty;
        }

        public void Undo()
        {
            // While a cell is being edited undo does nothing and the stack stays as it is.
            if (grid.IsCurrentCellInEditMode)
            {
                return;
            }

            if (undoStack.Count == 0)
            {
                Notify("没有可以撤销的修改。");
                return;
            }

            // The entry is popped before it runs, so a failed undo is dropped rather than kept for
            // another try.
            undoStack.Pop()();
        }

        public void EditCurrentRow()
        {
            QdRecord record = CurrentRecord;
            if (record == null)
            {
                return;
            }

            // Sticky strip rows pass although they are summaries; other summary rows are refused.
            if (record.IsSummary && !record.IsStickyStrip)
            {
                Notify("汇总行是自动计算的，不能修改。");
                return;
            }

            // May reload the table and return a different record object for the same row, or null
            // when the edit must stop.
            record = EnsureEditableRecord(record);
            if (record == null)
            {
                return;
            }

            QdRecord current = record;
            // Manual rows edit only the manual columns, other rows every visible column; each
            // field carries whether it is editable and, if not, the reason from QdEditRules.
            IReadOnlyList<QdTableColumn> columns = current.ManualRow != null ? ManualColumns() : VisibleColumns();
            QdRowEditField[] fields = columns
                .Select(column =>
                {
                    string reason;
                    bool editable = QdEditRules.CanEdit(current, column, sourceSettings, out reason);
                    return new QdRowEditField(column.HeaderText, FormatCellText(column.GetValue(current)), editable, reason);
                })
                .ToArray();
            if (!fields.Any(field => field.Editable))
            {
                Notify("这一行没有可修改的列。");
                return;
            }

            IReadOnlyList<string> values = RowEditor(
                current.ManualRow != null ? "修改新增行" : "修改 " + FirstLine(current.Number), fields);
            // A cancelled editor returns null, and a value list of the wrong length is ignored as
            // well.
            if (values == null || values.Count != fields.Length)
            {
                return;
            }
            // For a manual row all values, changed or not, become the new row through
            // ManualCellsFrom.
            if (current.ManualRow != null)
            {
                QdManualRow next = new QdManualRow(current.ManualRow.Id, current.ManualRow.AnchorHandle,
                    ManualCellsFrom(fields, values));
                ApplyManualChange(new QdManualRowChangeRequest(QdManualRowChangeKind.Update, next, string.Empty),
                    current.ManualRow);
                return;
            }

            // For source rows only editable fields whose text really changed become changes, each
            // with its column's CellIndex. Example: of five fields, two editable and one of those
            // changed, one change is sent; with none changed no request is raised.
            QdCellChange[] changes = fields
                .Select((field, index) => new { Field = field, NewValue = values[index] ?? string.Empty })
                .Where(item => item.Field.Editable && !SameText(item.Field.Value, item.NewValue))
                .Select(item => new QdCellChange(item.Field.Header, item.Field.Value, item.NewValue,
                    columns[Array.IndexOf(fields, item.Field)].CellIndex))
                .ToArray();
            if (changes.Length != 0)
            {
                ApplyRowEdit(current, changes);
            }
        }

        public void AddRowBelowCurrent()
        {
            QdRecord anchor = CurrentRecord;
            // On a summary row the anchor becomes the nearest non-summary row above it. Example: a
            // summary at row 5 under plain rows 3 and 4 anchors on row 4; a summary with no plain
            // row above leaves no anchor.
            if (anchor != null && anchor.IsSummary && grid.CurrentRow != null)
            {
                int row = grid.CurrentRow.Index;
                anchor = null;
                for (int index = row - 1; index >= 0 && anchor == null; index--)
                {
                    if (grid.Rows[index].Tag is QdRecord candidate && !candidate.IsSummary)
                    {
                        anchor = candidate;
                    }
                }
            }

            if (anchor == null)
            {
                Notify("请先选中一行编号，新增的行会跟在它下面。");
                return;
            }

            anchor = EnsureEditableRecord(anchor);
            if (anchor == null)
            {
                return;
            }

            string anchorHandle;
            string insertAfterId = string.Empty;
            // Below a manual row the new row shares its anchor handle and goes right after it;
            // below a source row it hangs on the first target handle some source record carries,
            // with no insert-after id.
            if (anchor.ManualRow != null)
            {
                anchorHandle = anchor.ManualRow.AnchorHandle;
                insertAfterId = anchor.ManualRow.Id;
            }
            else
            {
                HashSet<string> sourceHandles = new HashSet<string>(
                    (sourceRecords ?? new List<QdRecord>()).Select(item => item.Handle),
                    StringComparer.OrdinalIgnoreCase);
                anchorHandle = QdEditRules.TargetHandles(anchor).FirstOrDefault(sourceHandles.Contains) ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(anchorHandle))
            {
                Notify("这一行没有对应的编号文字，不能在它下面新增行。");
                return;
            }

            QdRecord current = anchor;
            // Field values come from the anchor row through PrefillForNewRow, and the new row gets
            // a fresh id from QdManualRow.NewId.
            QdRowEditField[] fields = ManualColumns()
                .Select(column => new QdRowEditField(column.HeaderText,
                    PrefillForNewRow(column.HeaderText, FormatCellText(column.GetValue(current))), true))
                .ToArray();
            IReadOnlyList<QdManualCell> cells = ManualCellsFrom(fields, fields.Select(field => field.Value).ToArray());
            QdManualRow newRow = new QdManualRow(QdManualRow.NewId(), anchorHandle, cells);
            if (!ApplyManualChange(
                new QdManualRowChangeRequest(QdManualRowChangeKind.Add, newRow, insertAfterId), null))
            {
                return;
            }

            // After an applied add the new row is selected by its id, the current cell moves to
            // the Number column, and editing starts once pending messages are processed.
            if (SelectRecord(item => item.ManualRow != null && StringComparer.Ordinal.Equals(item.ManualRow.Id, newRow.Id))
                && grid.CurrentRow != null)
            {
                DataGridViewColumn first = grid.Columns.Cast<DataGridViewColumn>()
                    .FirstOrDefault(column => QdEditFieldMap.FromHeader((column.Tag as QdTableColumn)?.HeaderText ?? string.Empty) == QdEditField.Number);
                if (first != null)
                {
                    grid.CurrentCell = grid.CurrentRow.Cells[first.Index];
                    RunLater(() => grid.BeginEdit(true));
                }
            }
        }

        public void DeleteCurrentRow()
        {
            QdRecord record = CurrentRecord;
            if (record == null)
            {
                return;
            }

            // Summary rows, sticky strips included, cannot be deleted; the notice differs between
            // the two kinds.
            if (record.IsSummary)
            {
                Notify(record.IsStickyStrip
                    ? "粘条行跟着编号走，不能单独删除；可以删除它上面的编号行，或改它的尺寸/数量。"
                    : "汇总行是自动计算的，不能删除。");
                return;
            }

            record = EnsureEditableRecord(record);
            if (record == null)
            {
                return;
            }

            // Manual rows are deleted through the host, with an undo entry that adds them back;
            // source rows are only hidden inside this control.
            if (record.ManualRow != null)
            {
                ApplyManualChange(
                    new QdManualRowChangeRequest(QdManualRowChangeKind.Delete, record.ManualRow, string.Empty),
                    record.ManualRow);
                return;
            }

            // Only handles not already hidden are added, and undo removes just those. Example:
            // target handles A and B with A already hidden store only B, so undoing leaves A
            // hidden.
            string[] handles = QdEditRules.TargetHandles(record)
                .Where(handle => !deletedSourceHandles.Contains(handle))
                .ToArray();
            deletedSourceHandles.UnionWith(handles);
            undoStack.Push(() =>
            {
                deletedSourceHandles.ExceptWith(handles);
                RebuildFromSource(true);
                return true;
            });
            // The deletion only changes the local handle set, so a rebuild keeping the position is
            // all that is needed.
            RebuildFromSource(true);
        }

        public void RestoreRowsDeletedForThisOutput()
        {
            if (deletedSourceHandles.Count + hiddenManualRowIds.Count == 0)
            {
                return;
            }

            // Both sets are copied before clearing, so the undo entry can hide exactly the same
            // rows again.
            string[] handles = deletedSourceHandles.ToArray();
            string[] manualIds = hiddenManualRowIds.ToArray();
            deletedSourceHandles.Clear();
            hiddenManualRowIds.Clear();
            undoStack.Push(() =>
            {
                deletedSourceHandles.UnionWith(handles);
                hiddenManualRowIds.UnionWith(manualIds);
                RebuildFromSource(true);
                return true;
            });
            RebuildFromSource(true);
        }

        private void OnCellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            QdRecord record = grid.Rows[e.RowIndex].Tag as QdRecord;
            string header = (grid.Columns[e.ColumnIndex].Tag as QdTableColumn)?.HeaderText ?? string.Empty;
            // An editable cell outside the Number column starts editing; the Number column, a
            // read-only cell or a row without record activates the current record instead.
            if (record != null
                && QdEditFieldMap.FromHeader(header) != QdEditField.Number
                && !grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ReadOnly)
            {
                grid.BeginEdit(true);
                return;
            }

            ActivateCurrentRecord();
        }

        private void RunLater(Action action)
        {
            // BeginInvoke runs the action after the current event handler has finished; without a
            // live handle it cannot post, so the action runs at once.
            if (IsHandleCreated && !IsDisposed)
            {
                BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        /// <summary>A new row copies box, location, material and sizes from the row it follows,
        /// starts with quantity 1 and leaves everything else empty.</summary>
        private static string PrefillForNewRow(string header, string value)
        {
            switch (QdEditFieldMap.FromHeader(header))
            {
                case QdEditField.BoxNo:
                case QdEditField.Location:
                case QdEditField.Material:
                case QdEditField.Length:
                case QdEditField.Height:
                case QdEditField.Thickness:
                    return value;
                case QdEditField.Quantity:
                    return "1";
                default:
                    return string.Empty;
            }
        }

        /// <summary>The stored cells of a manual row: empty and strip columns are left out, and once
        /// both length and height are known the area is not stored.</summary>
        private static IReadOnlyList<QdManualCell> ManualCellsFrom(IReadOnlyList<QdRowEditField> fields, IReadOnlyList<string> values)
        {
            // Values are trimmed, with CRLF turned into LF, before the empty check, so
            // whitespace-only entries are dropped. Example: length 600, height 400 and area 0.24
            // store only length and height if both sizes pass IsPositiveNumber; with height empty
            // the area is kept.
            List<(string Header, string Value)> pairs = fields
                .Select((field, index) => (field.Header, Value: (values[index] ?? string.Empty).Replace("\r\n", "\n").Trim()))
                .Where(pair => pair.Value.Length > 0 && !QdEditFieldMap.Normalize(pair.Header).Contains("粘条"))
                .ToList();
            bool sizeKnown = pairs.Any(pair => QdEditFieldMap.FromHeader(pair.Header) == QdEditField.Length
                    && QdXDataKeys.IsPositiveNumber(pair.Value))
                && pairs.Any(pair => QdEditFieldMap.FromHeader(pair.Header) == QdEditField.Height
                    && QdXDataKeys.IsPositiveNumber(pair.Value));
            return pairs
                .Where(pair => !sizeKnown || QdEditFieldMap.FromHeader(pair.Header) != QdEditField.Area)
                .Select(pair => new QdManualCell(pair.Header, pair.Value))
                .ToArray();
        }

        private static bool SameText(string left, string right)
        {
            // Ordinal comparison after NormalizeLineBreaks and trimming, so texts that differ only
            // in line-break form or outer whitespace count as equal.
            return StringComparer.Ordinal.Equals(
                QdTableSnapshot.NormalizeLineBreaks(left ?? string.Empty).Trim(),
                QdTableSnapshot.NormalizeLineBreaks(right ?? string.Empty).Trim());
        }

        private static string FirstLine(string value)
        {
            // Example: "A12", a newline and "B" give "A12…"; text without a newline comes back
            // whole.
            string text = QdTableSnapshot.NormalizeLineBreaks(value ?? string.Empty);
            int newline = text.IndexOf('\n');
            return newline >= 0 ? text.Substring(0, newline) + "…" : text;
        }

        private IReadOnlyList<string> ShowRowEditDialog(string title, IReadOnlyList<QdRowEditField> fields)
        {
            // The dialog follows the current theme, is disposed after closing, and its values are
            // returned only on OK.
            using (QdRowEditDialog dialog = new QdRowEditDialog(title, fields, settings.UseDarkTheme))
            {
                return dialog.ShowDialog(FindForm()) == DialogResult.OK ? dialog.Values : null;
            }
        }

        private static string FormatCellText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            // MText paragraph breaks (\P) and stored newlines all become one line break;
            // adjacent breaks collapse into one.
            string unified = value.Replace("\\\\P", Environment.NewLine)
                .Replace("\\P", Environment.NewLine)
                .Replace("\r\n", "\n")
                .Replace("\r", "\n");
            // The doubled-backslash form is replaced first, so it leaves no stray backslash
            // behind. Example: "A\PB" becomes A, a break, B; "A\r\n\r\nB" collapses to a single
            // break between A and B.
            while (unified.Contains("\n\n"))
            {
                unified = unified.Replace("\n\n", "\n");
            }
            // Breaks end up as Environment.NewLine, which the wrapping cells show as separate
            // lines.
            return unified.Replace("\n", Environment.NewLine);
        }

        private void FitColumnsToContent()
        {
            if (grid.Columns.Count == 0 || userResizedColumns)
            {
                return;
            }

            // Auto-sizing raises ColumnWidthChanged; the flag, reset in finally even on error,
            // keeps those events from counting as a user resize.
            fittingColumns = true;
            try
            {
                grid.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
            }
            finally
            {
                fittingColumns = false;
            }
        }

        private Dictionary<string, int> CurrentColumnWidths()
        {
            // Keys join index and header, for example "2|Length", so a width returns only to a
            // column at the same position with the same header.
            Dictionary<string, int> widths = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (DataGridViewColumn column in grid.Columns)
            {
                widths[ColumnKey(column)] = column.Width;
            }

            return widths;
        }

        private void RestoreColumnWidths(Dictionary<string, int> widths)
        {
            if (widths == null)
            {
                return;
            }

            fittingColumns = true;
            try
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    if (widths.TryGetValue(ColumnKey(column), out int width))
                    {
                        column.Width = width;
                    }
                }
            }
            finally
            {
                fittingColumns = false;
            }
        }

        private static string ColumnKey(DataGridViewColumn column)
        {
            return column.Index.ToString(CultureInfo.InvariantCulture) + "|" + column.HeaderText;
        }

        private void ClearSortState()
        {
            sortColumnIndex = -1;
            sortColumnHeader = null;
            sortDescending = false;
        }

        private void OnColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 0 || !(grid.Columns[e.ColumnIndex].Tag is QdTableColumn))
            {
                return;
            }

            // A pending edit is ended first, since the rows are about to be replaced.
            grid.EndEdit();
            DataGridViewColumn column = grid.Columns[e.ColumnIndex];
            // The same column and header flip to descending only from ascending; anything else
            // sorts ascending. Example: three clicks on one header give ascending, descending,
            // ascending; a click on another header starts ascending.
            sortDescending = sortColumnIndex == e.ColumnIndex
                && StringComparer.Ordinal.Equals(sortColumnHeader, column.HeaderText)
                && !sortDescending;
            sortColumnIndex = e.ColumnIndex;
            sortColumnHeader = column.HeaderText;
            // Sorting always starts from unsortedRecords, never from the order currently shown.
            ShowRecordsKeepingWidths(ApplySort(unsortedRecords));
        }

        private void RestoreOriginalOrder()
        {
            grid.EndEdit();
            ClearSortState();
            ShowRecordsKeepingWidths(unsortedRecords);
        }

        private void ShowRecordsKeepingWidths(IReadOnlyList<QdRecord> displayRecords)
        {
            // Widths are saved and put back around the row replacement, and RestoreColumnWidths
            // sets the fitting flag so this does not count as a user resize.
            Dictionary<string, int> widths = CurrentColumnWidths();
            ReplaceRecords(displayRecords);
            RestoreColumnWidths(widths);
        }

        private IReadOnlyList<QdRecord> ApplySort(IReadOnlyList<QdRecord> displayRecords)
        {
            // Glyphs are cleared on each column first, so only the active sort column shows one.
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.HeaderCell.SortGlyphDirection = SortOrder.None;
            }

            // A sort index out of range, a header that changed, or a column without schema clears
            // the sort and returns the rows unchanged.
            if (sortColumnIndex < 0 || sortColumnIndex >= grid.Columns.Count
                || !StringComparer.Ordinal.Equals(grid.Columns[sortColumnIndex].HeaderText, sortColumnHeader)
                || !(grid.Columns[sortColumnIndex].Tag is QdTableColumn sortColumn))
            {
                ClearSortState();
                return displayRecords;
            }

            grid.Columns[sortColumnIndex].HeaderCell.SortGlyphDirection = sortDescending
                ? SortOrder.Descending
                : SortOrder.Ascending;
            // Grouped ordering is passed to QdColumnSort only for editable tables whose row order
            // groups rows; model tables always sort ungrouped.
            bool rowsGrouped = sourceRecords != null && sourceSettings.RowOrder.GroupsRows;
            return QdColumnSort.Sort(displayRecords, sortColumn.GetValue, sortDescending, rowsGrouped);
        }

        private void ScheduleFitColumnsToContent()
        {
            // Without a handle nothing is posted, so only the caller's immediate fit runs.
            if (!IsHandleCreated)
            {
                return;
            }

            BeginInvoke((Action)RefreshTableLayout);
        }
#pragma warning restore CA1416
    }
}
