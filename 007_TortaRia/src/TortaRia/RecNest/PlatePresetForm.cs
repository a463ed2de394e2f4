/*
 * Edits an ordered list of plate length-by-width presets in a modal dialog and returns it as text.
 * The rows are PlatePreset objects from PlatePresetList. Selecting a row copies its sizes into the
 * two text boxes, and Add and Update parse those boxes back through the same entry parser used for
 * stored text. Duplicates are found by comparing ToString forms, and Remove keeps at least one
 * row. Presets is written only when OK runs Save; after Cancel it is still null.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.RecNest;

public sealed class PlatePresetForm : Form
{
    private readonly ListBox _list = new() { Name = "CT_PRESET_LIST", Dock = DockStyle.Fill, IntegralHeight = false, Margin = new Padding(2) };
    private readonly TextBox _length = new() { Name = "ET_PRESET_LENGTH", Width = 70, Margin = new Padding(2) };
    private readonly TextBox _width = new() { Name = "ET_PRESET_WIDTH", Width = 70, Margin = new Padding(2) };
    /// <summary>
    /// Backing field for Presets; it stays null until Save runs.
    /// </summary>
    private string _presets;

    public PlatePresetForm(string presets)
    {
        Text = "板件预设列表"; StartPosition = FormStartPosition.CenterParent; AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Microsoft YaHei UI", 9); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = ShowInTaskbar = false; ClientSize = new Size(330, 300);
        var root = new TableLayoutPanel { Name = "TLP_PRESET_ROOT", Dock = DockStyle.Fill, Padding = new Padding(8), ColumnCount = 2, RowCount = 3 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); root.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize)); root.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(root);

        var editor = new FlowLayoutPanel { Name = "FLP_PRESET_EDIT", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, 0, 4) };
        editor.Controls.Add(new Label { Text = "长度", AutoSize = true, Margin = new Padding(2, 6, 0, 0) }); editor.Controls.Add(_length);
        editor.Controls.Add(new Label { Text = "宽度", AutoSize = true, Margin = new Padding(6, 6, 0, 0) }); editor.Controls.Add(_width);
        root.Controls.Add(editor, 0, 0); root.SetColumnSpan(editor, 2);
        root.Controls.Add(_list, 0, 1);

        var commands = new FlowLayoutPanel { Name = "FLP_PRESET_CMDS", FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(4, 0, 0, 0) };
        commands.Controls.Add(MakeButton("BTN_PRESET_ADD", "添加", Add));
        commands.Controls.Add(MakeButton("BTN_PRESET_UPDATE", "更新", Update));
        commands.Controls.Add(MakeButton("BTN_PRESET_REMOVE", "删除", Remove));
        commands.Controls.Add(MakeButton("BTN_PRESET_UP", "上移", (_, __) => Move(-1)));
        commands.Controls.Add(MakeButton("BTN_PRESET_DOWN", "下移", (_, __) => Move(1)));
        commands.Controls.Add(MakeButton("BTN_PRESET_DEFAULT", "恢复默认", (_, __) => Load(PlatePresetList.DefaultText)));
        root.Controls.Add(commands, 1, 1);

        var ok = new Button { Name = "BTN_PRESET_OK", Text = "确定", AutoSize = true, MinimumSize = new Size(80, 28) };
        // Cancel closes through its own DialogResult. OK has none, so Save can set Presets before
        // it sets the result and closes.
        var cancel = new Button { Name = "BTN_PRESET_CANCEL", Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = new Size(80, 28) };
        ok.Click += Save;
        var bottom = new FlowLayoutPanel { Name = "FLP_PRESET_BOTTOM", FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        bottom.Controls.Add(cancel); bottom.Controls.Add(ok); root.Controls.Add(bottom, 0, 2); root.SetColumnSpan(bottom, 2);
        AcceptButton = ok; CancelButton = cancel; _list.SelectedIndexChanged += (_, __) => SelectionChanged();
        // Loading after the SelectedIndexChanged handler is attached makes the first row's sizes
        // appear in the text boxes at once.
        Load(presets);
    }

    public string Presets { get => _presets; private set => _presets = value; }

    private void Load(string text)
    {
        _list.Items.Clear();
        var presets = PlatePresetList.Parse(text);
        // Null, blank or wholly unparsable text falls back to the defaults, so the list never
        // opens empty. The restore-defaults button uses the same path.
        if (presets.Count == 0) presets = PlatePresetList.Parse(PlatePresetList.DefaultText);
        _list.Items.AddRange(presets.Cast<object>().ToArray()); if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private bool TryCurrent(out PlatePreset preset)
    {
        // Joining the boxes with '*' applies the stored-text rules: invariant-culture numbers,
        // both positive and finite. A box holding its own '*' or 'x' yields more than two parts
        // and is rejected. A comma decimal such as '600,5' is also rejected.
        if (PlatePresetList.TryParseEntry(_length.Text + "*" + _width.Text, out preset)) return true;
        MessageBox.Show(this, "长度和宽度必须是正数。", "输入错误", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false;
    }

    /// <summary>
    /// exceptIndex lets Update ignore the row it is replacing, so saving a row with unchanged sizes
    /// is not reported as a duplicate. Add passes -1 to compare every row.
    /// </summary>
    private bool Contains(PlatePreset preset, int exceptIndex)
    {
        for (int i = 0; i < _list.Items.Count; i++) if (i != exceptIndex && _list.Items[i].ToString() == preset.ToString()) return true;
        return false;
    }

    private void Add(object sender, EventArgs e)
    {
        if (!TryCurrent(out var preset)) return;
        if (Contains(preset, -1)) { MessageBox.Show(this, "该预设已经存在。", "预设列表", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        _list.Items.Add(preset); _list.SelectedIndex = _list.Items.Count - 1;
    }

    private void Update(object sender, EventArgs e)
    {
        int index = _list.SelectedIndex;
        if (index < 0) { MessageBox.Show(this, "请选择一条预设。", "预设列表", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        if (!TryCurrent(out var preset)) return;
        if (Contains(preset, index)) { MessageBox.Show(this, "该预设已经存在。", "预设列表", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        _list.Items[index] = preset; _list.SelectedIndex = index;
    }

    private void Remove(object sender, EventArgs e)
    {
        int index = _list.SelectedIndex; if (index < 0) return;
        if (_list.Items.Count <= 1) { MessageBox.Show(this, "至少保留一条预设。", "预设列表", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // Selection goes to the row that moved into the removed slot, or to the new last row.
        // Removing index 2 of 3 rows selects index 1; removing index 0 selects the row that was
        // index 1.
        _list.Items.RemoveAt(index); _list.SelectedIndex = Math.Min(index, _list.Items.Count - 1);
    }

    private void Move(int direction)
    {
        // Moves past either end, such as up from row 0, do nothing, and so do moves with nothing
        // selected.
        int from = _list.SelectedIndex, to = from + direction; if (from < 0 || to < 0 || to >= _list.Items.Count) return;
        object item = _list.Items[from]; _list.Items.RemoveAt(from); _list.Items.Insert(to, item); _list.SelectedIndex = to;
    }

    private void Save(object sender, EventArgs e)
    {
        // The cast holds because items only ever come from Parse or TryParseEntry. The list order
        // becomes the stored order.
        Presets = PlatePresetList.Format(_list.Items.Cast<PlatePreset>()); DialogResult = DialogResult.OK; Close();
    }

    private static Button MakeButton(string name, string text, EventHandler click)
    {
        var b = new Button { Name = name, Text = text, AutoSize = true, MinimumSize = new Size(80, 26), Margin = new Padding(0, 0, 0, 4) }; b.Click += click; return b;
    }

    private void SelectionChanged()
    {
        if (!(_list.SelectedItem is PlatePreset preset)) return;
        // The '0.#' format keeps one decimal, so 600.25 is shown as 600.3, and that shown text is
        // what Add and Update parse.
        _length.Text = preset.Length.ToString("0.#", CultureInfo.InvariantCulture);
        _width.Text = preset.Width.ToString("0.#", CultureInfo.InvariantCulture);
    }
}
