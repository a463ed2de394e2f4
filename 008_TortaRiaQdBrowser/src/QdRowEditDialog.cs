/*
 * A modal form that shows one labelled text box per field and hands the edited texts back in field
 * order. Fields that cannot be edited are shown read-only, skipped by Tab, and, when a reason is
 * given, marked with `*` and given that reason as a tooltip. After the dialog closes, the caller
 * reads Values, whose entries line up one for one with the fields that were passed in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.QdBrowser
{
    public sealed class QdRowEditDialog : Form
    {
        private readonly IReadOnlyList<QdRowEditField> fields;
        /// <summary>
        /// The boxes are added in the same order as the fields. Values depends on this, because
        /// index i of its result belongs to field i.
        /// </summary>
        private readonly List<TextBox> boxes = new List<TextBox>();

        public QdRowEditDialog(string title, IReadOnlyList<QdRowEditField> fields, bool dark)
        {
            this.fields = fields;
            Text = title;
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            KeyPreview = true;
            // The height allows 90 pixels for the buttons and hint, plus each field's row height,
            // and is capped at 640. For example, five single-line fields and one multiline field
            // give 90 + 150 + 68 = 308.
            ClientSize = new Size(420, Math.Min(640, 90 + fields.Sum(field => field.Multiline ? 68 : 30)));
            MinimumSize = new Size(360, 200);

            var tip = new ToolTip();

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                AutoScroll = true,
                Padding = new Padding(8),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            foreach (var field in fields)
            {
                var label = new Label
                {
                    Text = field.Header,
                    AutoSize = false,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleRight,
                };
                var box = new TextBox
                {
                    Text = field.Value.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
                    ReadOnly = !field.Editable,
                    Multiline = field.Multiline,
                    AcceptsReturn = field.Multiline,
                    ScrollBars = field.Multiline ? ScrollBars.Vertical : ScrollBars.None,
                    Height = field.Multiline ? 60 : 24,
                    Dock = DockStyle.Fill,
                    TabStop = field.Editable,
                };
                // ReadOnlyReason must not be null, because its Length is read here. Read-only
                // fields without a reason get neither the star nor a tooltip.
                if (!field.Editable && field.ReadOnlyReason.Length > 0)
                {
                    tip.SetToolTip(box, field.ReadOnlyReason);
                    tip.SetToolTip(label, field.ReadOnlyReason);
                    label.Text = field.Header + "*";
                }
                // These row heights must stay the same as the ones used in the ClientSize
                // calculation above, or the form will open at the wrong size.
                grid.RowStyles.Add(new RowStyle(SizeType.Absolute, field.Multiline ? 68 : 30));
                grid.Controls.Add(label);
                grid.Controls.Add(box);
                boxes.Add(box);
            }

            var hint = new Label
            {
                Text = "* 自动计算的列不能修改（鼠标停留看原因）。修改会写回编号文字，可用 CAD 的 UNDO 撤销。",
                Dock = DockStyle.Bottom,
                Height = 34,
                Padding = new Padding(8, 0, 8, 0),
                ForeColor = dark ? Color.Silver : SystemColors.GrayText,
            };

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 40,
                Padding = new Padding(6),
            };
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 80 };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 80 };
            // With right-to-left flow, Cancel, which is added first, sits on the far right, and OK
            // sits to its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;

            // Docking works from the last control added to the first, so the buttons dock at the
            // bottom, the hint docks above them, and the grid fills whatever space is left.
            Controls.Add(grid);
            Controls.Add(hint);
            Controls.Add(buttons);

            if (dark)
            {
                BackColor = Color.FromArgb(28, 28, 28);
                ForeColor = Color.WhiteSmoke;
                foreach (var box in boxes)
                {
                    box.BackColor = box.ReadOnly ? Color.FromArgb(45, 45, 45) : Color.FromArgb(20, 20, 20);
                    box.ForeColor = Color.WhiteSmoke;
                }
            }
            // Focus goes to the first editable box once the form is visible. If every field is
            // read-only, no box gets focus.
            Shown += (_, _) => boxes.FirstOrDefault(box => !box.ReadOnly)?.Focus();
            DpiFontScaler.ApplyTo(this, DpiFontScaler.GetDpiScale(this));
        }

        /// <summary>
        /// Line breaks are turned back into "\n" only. The texts are returned whatever button
        /// closed the dialog, so the caller has to check DialogResult first.
        /// </summary>
        public IReadOnlyList<string> Values => boxes.Select(box => box.Text.Replace("\r\n", "\n").Replace("\r", "\n")).ToArray();
    }
}
