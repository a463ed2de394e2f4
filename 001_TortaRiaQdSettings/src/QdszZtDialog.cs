/*
 * Modal editor for a fixed number of strip rows, with a list of saved presets and recent entries.
 * The constructor builds one RowEditor per slot from the given rows, and Rows reads them back
 * trimmed, with widths normalized. ReloadPresetList rebuilds the list from QdszSettings after
 * every save, rename or delete. The presets and recent fields therefore mirror what was last
 * loaded. Clicking OK records the current rows in the recent list before the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.QdSettings
{
    /// <summary>“粘条设置”：编辑 QD 后续要用的粘条数据。</summary>
    public sealed class QdszZtDialog : Form
    {
        /// <summary>
        /// One editor per row slot, in slot order; ShowRows and Rows index it in step with the row
        /// list.
        /// </summary>
        private readonly List<RowEditor> editors = new List<RowEditor>();
        private readonly ListBox presetList = new ListBox
        {
            Width = 540,
            Height = 128,
            HorizontalScrollbar = true,
            IntegralHeight = false,
            Margin = new Padding(3, 0, 4, 0)
        };
        private readonly ToolTip presetTip = new ToolTip();
        /// <summary>
        /// Snapshots replaced by ReloadPresetList. SaveAs and RenameSelected check name clashes
        /// against presets, and DeleteSelected filters recent by object reference.
        /// </summary>
        private List<QdszZtPreset> presets = new List<QdszZtPreset>();
        private List<QdszZtPreset> recent = new List<QdszZtPreset>();

        public QdszZtDialog(IReadOnlyList<StripRow> rows, IReadOnlyList<string> layers)
        {
            Text = "更多粘条设置";
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(0, 0, 8, 8);

            var table = new TableLayoutPanel
            {
                Location = new Point(8, 8),
                ColumnCount = 1,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };
            table.Controls.Add(new Label { Text = "宽度可写多条：30 50*2 表示 30 宽 1 条、50 宽 2 条；没填宽度的行不写入。", AutoSize = true, Margin = new Padding(3, 3, 3, 6) });

            // Eight columns: the 加工 and 限定图层 captions sit above the check boxes, with blank
            // captions above their combos.
            var grid = new TableLayoutPanel { ColumnCount = 8, AutoSize = true };
            foreach (var head in new[] { "材料", "编号", "宽度", "厚度", "加工", "", "限定图层", "" })
                grid.Controls.Add(new Label { Text = head, AutoSize = true, Anchor = AnchorStyles.Left });
            // If rows is shorter than the slot count, the remaining slots get an empty StripRow;
            // rows beyond the slot count are ignored. Every row's two combos list the same layers.
            for (var i = 0; i < QdszKeys.ZtRowCount; i++)
            {
                var v = i < rows.Count ? rows[i] : new StripRow();
                var editor = new RowEditor
                {
                    Material = Box(70, v.Material),
                    Number = Box(60, v.Number),
                    Width = Box(90, v.Width),
                    Thick = Box(50, v.Thick),
                    JgOn = new CheckBox
                    {
                        AutoSize = true,
                        Checked = v.JgOn,
                        Margin = new Padding(6, 6, 0, 0)
                    },
                    Jg = LayerCombo(layers, v.Jg),
                    LayerOn = new CheckBox
                    {
                        AutoSize = true,
                        Checked = v.LayerOn,
                        Margin = new Padding(6, 6, 0, 0)
                    },
                    Layer = LayerCombo(layers, v.Layer)
                };
                // Both combos follow their check boxes from here on. The two lines after these set
                // the starting enabled state, because Checked was assigned in the initializer
                // before these handlers were attached.
                editor.JgOn.CheckedChanged += (_, __) => editor.Jg.Enabled = editor.JgOn.Checked;
                editor.LayerOn.CheckedChanged += (_, __) => editor.Layer.Enabled = editor.LayerOn.Checked;
                editor.Jg.Enabled = v.JgOn;
                editor.Layer.Enabled = v.LayerOn;
                editors.Add(editor);
                // The add order must match the eight header captions, since the grid fills its
                // eight columns left to right, row by row.
                grid.Controls.AddRange(new Control[]
                {
                    editor.Material, editor.Number, editor.Width, editor.Thick,
                    editor.JgOn, editor.Jg, editor.LayerOn, editor.Layer
                });
            }
            table.Controls.Add(grid);

            // 按钮区靠右
            var bar = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 72, Height = 28 };
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 72, Height = 28 };
            var clear = new Button { Text = "清空", AutoSize = true, Height = 28 };
            // Passing an empty list makes ShowRows blank every slot; the stored presets are not
            // touched.
            clear.Click += (_, __) => ShowRows(new List<StripRow>());
            // Runs when OK is clicked, before the modal form closes. It loads the recent list,
            // passes it and the current rows to QdszZtPresets.AddRecent, and saves the result.
            ok.Click += (_, __) => QdszSettings.SaveZtRecent(QdszZtPresets.AddRecent(QdszSettings.LoadZtRecent(), Rows));
            bar.Controls.Add(cancel);
            bar.Controls.Add(ok);
            // With right-to-left flow the buttons read clear, OK, cancel from left to right.
            bar.Controls.Add(clear);
            table.Controls.Add(BuildPresetPanel());
            table.Controls.Add(bar);

            Controls.Add(table);
            AcceptButton = ok;
            CancelButton = cancel;
            // First fill of the preset list, with nothing selected.
            ReloadPresetList(null);
        }

        /// <summary>方案区：保存 / 调用 / 改名 / 删除。</summary>
        private Control BuildPresetPanel()
        {
            // Two columns: the caption spans both columns on row 0, the list sits in column 0 of
            // row 1 and the button stack in column 1.
            var panel = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            var label = new Label
            {
                Text = "粘条方案（双击调用；★ 为保存的方案，下面是最近使用）",
                AutoSize = true,
                Margin = new Padding(3, 3, 3, 4)
            };
            panel.Controls.Add(label, 0, 0);
            panel.SetColumnSpan(label, 2);
            panel.Controls.Add(presetList, 0, 1);

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0)
            };
            var load = new Button { Text = "调用", Width = 72, Height = 24, Margin = new Padding(0, 0, 0, 2) };
            var saveAs = new Button { Text = "保存为…", Width = 72, Height = 24, Margin = new Padding(0, 0, 0, 2) };
            var overwrite = new Button { Text = "覆盖", Width = 72, Height = 24, Margin = new Padding(0, 0, 0, 2) };
            var rename = new Button { Text = "改名", Width = 72, Height = 24, Margin = new Padding(0, 0, 0, 2) };
            var remove = new Button { Text = "删除", Width = 72, Height = 24, Margin = new Padding(0) };
            presetTip.SetToolTip(load, "把选中的方案填到上面的粘条行（点确定后生效）");
            presetTip.SetToolTip(saveAs, "把上面当前的粘条设置存为一个方案（同名则覆盖）");
            presetTip.SetToolTip(overwrite, "用上面当前的粘条设置更新选中的方案");
            presetTip.SetToolTip(rename, "修改选中方案的名称；最近使用的记录改名后变成方案");
            presetTip.SetToolTip(remove, "删除选中的方案或最近使用记录");
            load.Click += (_, __) => LoadSelected();
            saveAs.Click += (_, __) => SaveAs();
            overwrite.Click += (_, __) => Overwrite();
            rename.Click += (_, __) => RenameSelected();
            remove.Click += (_, __) => DeleteSelected();
            presetList.DoubleClick += (_, __) => LoadSelected();
            // The Delete key acts like the delete button; Handled stops further handling of the
            // key.
            presetList.KeyDown += (_, e) =>
            {
                if (e.KeyCode != Keys.Delete)
                    return;
                DeleteSelected();
                e.Handled = true;
            };
            // The separator line is a plain string, not a PresetItem, so selecting it clears the
            // tooltip.
            presetList.SelectedIndexChanged += (_, __) =>
                presetTip.SetToolTip(presetList, presetList.SelectedItem is PresetItem item ? StripSettings.Summary(item.Preset.Rows) : string.Empty);
            buttons.Controls.AddRange(new Control[] { load, saveAs, overwrite, rename, remove });
            panel.Controls.Add(buttons, 1, 1);
            return panel;
        }

        /// <summary>
        /// Reloads both collections from QdszSettings and rebuilds the list. Saved presets come
        /// first; the separator and the recent entries follow only when recent entries exist.
        /// select is matched by name among saved presets only, so a recent entry is never
        /// reselected; null leaves nothing selected.
        /// </summary>
        private void ReloadPresetList(QdszZtPreset select)
        {
            presets = QdszSettings.LoadZtPresets();
            recent = QdszSettings.LoadZtRecent();
            presetList.BeginUpdate();
            presetList.Items.Clear();
            foreach (var p in presets)
                presetList.Items.Add(new PresetItem(p, false));
            if (recent.Count > 0)
            {
                presetList.Items.Add("—— 最近使用 ——");
                foreach (var r in recent)
                    presetList.Items.Add(new PresetItem(r, true));
            }
            presetList.EndUpdate();
            if (select != null)
                for (var i = 0; i < presetList.Items.Count; i++)
                    if (presetList.Items[i] is PresetItem item && !item.IsRecent && item.Preset.Name == select.Name)
                        presetList.SelectedIndex = i;
        }

        /// <summary>
        /// Returns the selected PresetItem, or shows a hint and returns null. With needPreset true,
        /// recent entries are rejected too, for actions that work only on saved presets. The
        /// separator line is never accepted.
        /// </summary>
        private PresetItem Selected(bool needPreset)
        {
            if (presetList.SelectedItem is PresetItem item && !(needPreset && item.IsRecent))
                return item;
            MessageBox.Show(this, needPreset ? "请先在列表里选中一个方案（★ 开头的）。" : "请先在列表里选中一个方案或最近使用记录。",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return null;
        }

        /// <summary>
        /// Only fills the editors; nothing is stored by this action.
        /// </summary>
        private void LoadSelected()
        {
            var item = Selected(false);
            if (item != null)
                ShowRows(item.Preset.Rows);
        }

        /// <summary>
        /// The summary of the current rows is offered as the default name. The name is cleaned
        /// before the clash check, so the check compares the name that will actually be stored. The
        /// reload then selects the new preset.
        /// </summary>
        private void SaveAs()
        {
            var rows = Rows;
            if (StripSettings.IsEmpty(rows))
            {
                MessageBox.Show(this, "上面还没有填写粘条宽度，不能保存。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var name = QdszInputBox.Show(this, "保存粘条方案", "方案名称：", StripSettings.Summary(rows));
            // Null from a cancelled input box and blank text both abort.
            if (string.IsNullOrWhiteSpace(name))
                return;
            name = QdszZtPresets.CleanName(name);
            if (presets.Any(p => p.Name == name) && MessageBox.Show(this, $"已有方案“{name}”，覆盖它？", Text,
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            var updated = QdszZtPresets.Save(presets, name, rows);
            QdszSettings.SaveZtPresets(updated);
            ReloadPresetList(updated.First(p => p.Name == name));
        }

        /// <summary>
        /// Requires a saved preset rather than a recent entry, and rows that are not empty. The
        /// confirmation shows the old and new summaries before the rows are saved under the same
        /// name.
        /// </summary>
        private void Overwrite()
        {
            var item = Selected(true);
            if (item == null)
                return;
            var rows = Rows;
            if (StripSettings.IsEmpty(rows))
            {
                MessageBox.Show(this, "上面还没有填写粘条宽度，不能覆盖。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            var confirm = MessageBox.Show(this,
                $"用上面当前的设置覆盖方案“{item.Preset.Name}”？\n原来：{StripSettings.Summary(item.Preset.Rows)}\n改为：{StripSettings.Summary(rows)}",
                Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (confirm != DialogResult.OK)
                return;
            var updated = QdszZtPresets.Save(presets, item.Preset.Name, rows);
            QdszSettings.SaveZtPresets(updated);
            // item.Preset is the object from before the save, but ReloadPresetList matches by
            // name, so the overwritten preset is selected again.
            ReloadPresetList(item.Preset);
        }

        /// <summary>
        /// For a recent entry, its rows are saved as a new preset under the chosen name, while the
        /// recent record stays in the recent list. For a saved preset, QdszZtPresets.Rename changes
        /// its name in the stored list.
        /// </summary>
        private void RenameSelected()
        {
            var item = Selected(false);
            if (item == null)
                return;
            var name = QdszInputBox.Show(this, item.IsRecent ? "存为粘条方案" : "方案改名", "方案名称：", item.Preset.Name);
            if (string.IsNullOrWhiteSpace(name))
                return;
            name = QdszZtPresets.CleanName(name);
            // Renaming a saved preset to its own name skips the overwrite question; any other
            // existing name must be confirmed.
            if ((item.IsRecent || name != item.Preset.Name) && presets.Any(p => p.Name == name)
                && MessageBox.Show(this, $"已有方案“{name}”，覆盖它？", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            var updated = item.IsRecent
                ? QdszZtPresets.Save(presets, name, item.Preset.Rows)
                : QdszZtPresets.Rename(presets, item.Preset.Name, name);
            QdszSettings.SaveZtPresets(updated);
            ReloadPresetList(updated.First(p => p.Name == name));
        }

        /// <summary>
        /// A recent entry is removed by reference against the loaded recent list, so of two recent
        /// records with equal contents only the chosen one goes. A saved preset is removed by name.
        /// </summary>
        private void DeleteSelected()
        {
            if (!(Selected(false) is PresetItem item))
                return;
            var what = item.IsRecent ? "删除这条最近使用记录？\n" : $"删除方案“{item.Preset.Name}”？\n";
            if (MessageBox.Show(this, what + StripSettings.Summary(item.Preset.Rows), Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            if (item.IsRecent)
                QdszSettings.SaveZtRecent(recent.Where(r => !ReferenceEquals(r, item.Preset)));
            else
                QdszSettings.SaveZtPresets(QdszZtPresets.Delete(presets, item.Preset.Name));
            ReloadPresetList(null);
        }

        /// <summary>
        /// Writes rows into the editors slot by slot and blanks the slots past the end of rows.
        /// Enabled is set alongside Checked so each combo matches its check box.
        /// </summary>
        private void ShowRows(IReadOnlyList<StripRow> rows)
        {
            for (var i = 0; i < editors.Count; i++)
            {
                var v = i < rows.Count ? rows[i] : new StripRow();
                var e = editors[i];
                e.Material.Text = v.Material;
                e.Number.Text = v.Number;
                e.Width.Text = v.Width;
                e.Thick.Text = v.Thick;
                e.Jg.Text = v.Jg;
                e.Layer.Text = v.Layer;
                e.JgOn.Checked = v.JgOn;
                e.LayerOn.Checked = v.LayerOn;
                e.Jg.Enabled = v.JgOn;
                e.Layer.Enabled = v.LayerOn;
            }
        }

        /// <summary>
        /// Builds a new list on each read, with one row per editor, blank rows included. Text is
        /// trimmed, and widths go through StripSettings.NormalizeWidth.
        /// </summary>
        public List<StripRow> Rows => editors.Select(e => new StripRow
        {
            Material = e.Material.Text.Trim(),
            Number = e.Number.Text.Trim(),
            Width = StripSettings.NormalizeWidth(e.Width.Text),
            Thick = e.Thick.Text.Trim(),
            JgOn = e.JgOn.Checked,
            Jg = e.Jg.Text.Trim(),
            LayerOn = e.LayerOn.Checked,
            Layer = e.Layer.Text.Trim()
        }).ToList();

        private static TextBox Box(int width, string text)
            => new TextBox { Width = width, Text = text, Margin = new Padding(0, 2, 4, 2) };

        /// <summary>
        /// The combo accepts typed text, so text may be a layer name that is not among the listed
        /// layers.
        /// </summary>
        private static ComboBox LayerCombo(IReadOnlyList<string> layers, string text)
        {
            var combo = new ComboBox
            {
                Width = 110,
                DropDownStyle = ComboBoxStyle.DropDown,
                Margin = new Padding(0, 2, 4, 2)
            };
            foreach (var layer in layers)
                combo.Items.Add(layer);
            combo.Text = text;
            return combo;
        }

        /// <summary>粘条方案列表的一行：方案（带 ★）或最近使用记录。</summary>
        private sealed class PresetItem
        {
            public PresetItem(QdszZtPreset preset, bool isRecent)
            {
                Preset = preset;
                IsRecent = isRecent;
            }

            public QdszZtPreset Preset { get; }
            public bool IsRecent { get; }

            /// <summary>
            /// ListBox shows items through ToString: saved presets get a star and their rows'
            /// summary, while recent entries show only their name.
            /// </summary>
            public override string ToString()
                => IsRecent
                    ? $"最近  {Preset.Name}"
                    : $"★ {Preset.Name}    {StripSettings.Summary(Preset.Rows)}";
        }

        /// <summary>
        /// Holds the eight controls of one row slot; the Jg and Layer combos are enabled only while
        /// their check boxes are ticked.
        /// </summary>
        private sealed class RowEditor
        {
        public TextBox Material { get; set; }
        public TextBox Number { get; set; }
        public TextBox Width { get; set; }
        public TextBox Thick { get; set; }
        public CheckBox JgOn { get; set; }
        public ComboBox Jg { get; set; }
        public CheckBox LayerOn { get; set; }
        public ComboBox Layer { get; set; }
        }
    }

}
