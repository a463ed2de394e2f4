/*
 * Hosts the manager control in a window whose position, theme, hide-during-pick flag, row heights
 * and column widths persist in JgSettings. The constructor pushes saved values into the control
 * and subscribes to its change events to write them back. Closing by the user only hides the
 * window. The minimum width follows the table's preferred width so that columns are not clipped.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    public sealed class JgForm : Form
    {
        public JgControl Control { get; } = new JgControl();
        private readonly JgSettings settings = JgSettings.Load();

        public JgForm()
        {
            Text = "HS加工管理器";
            Font = new Font("Microsoft YaHei UI", 9F);
            MinimumSize = new Size(520, 280);
            Size = new Size(860, 460);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Controls.Add(Control);
            // Saved bounds are used only when they still touch some screen's working area and are
            // at least 400 by 200. Otherwise the window opens centered at 860 by 460.
            if (settings.Bounds.HasValue && IsOnScreen(settings.Bounds.Value))
            {
                StartPosition = FormStartPosition.Manual;
                Bounds = settings.Bounds.Value;
            }

            // 主题按钮立刻换色并记住；拾取时是否隐藏也记住
            Control.ThemeToggleRequested += (_, __) =>
            {
                settings.UseDarkTheme = !settings.UseDarkTheme;
                settings.Save();
                Control.ApplyTheme(settings.UseDarkTheme);
            };
            Control.ApplyTheme(settings.UseDarkTheme);
            Control.HideDuringPick = settings.HideDuringPick;
            Control.HideDuringPickChanged += (_, __) =>
            {
                settings.HideDuringPick = Control.HideDuringPick;
                settings.Save();
            };
            Control.CloseRequested += (_, __) => Close();
            // Saved heights of zero or less are skipped, and the control keeps its own values.
            if (settings.RowHeight > 0)
            {
                Control.RowHeight = settings.RowHeight;
            }
            if (settings.DetailRowHeight > 0)
            {
                Control.DetailRowHeight = settings.DetailRowHeight;
            }
            if (!string.IsNullOrEmpty(settings.ColumnWidths))
            {
                Control.ColumnWidths = settings.ColumnWidths;
            }
            Control.ColumnWidthsChanged += (_, __) =>
            {
                // Column widths are only kept in memory here; they are saved to disk when the form
                // closes.
                settings.ColumnWidths = Control.ColumnWidths;
                FitMinimumWidth();
            };
            // 表格画好后再量一次要的宽度
            Control.HandleCreated += (_, __) => FitMinimumWidth();
            Control.RowHeightsChanged += (_, __) =>
            {
                settings.RowHeight = Control.RowHeight;
                settings.DetailRowHeight = Control.DetailRowHeight;
                settings.Save();
            };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Bounds are recorded only in the normal state, so a maximized window does not
            // overwrite the last restored size.
            if (WindowState == FormWindowState.Normal)
            {
                settings.Bounds = Bounds;
            }
            settings.ColumnWidths = Control.ColumnWidths;
            settings.Save();

            // 用户点关闭按钮时只隐藏窗口；其他原因关闭时才真正销毁
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // Cancelling keeps the form and its control alive so they can be shown again. Any
                // other close reason falls through to the base handling.
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnFormClosing(e);
        }

        // 表格要求的总宽变了，最小宽度得跟着走
        private void FitMinimumWidth()
        {
            // Frame is the width outside the client area. For example, an 860-wide window with an
            // 844-wide client gives 16, so a 700-pixel table asks for 716, and any table under 504
            // falls back to the 520 floor.
            int frame = Width - ClientSize.Width;
            int want = Math.Max(520, Control.PreferredTableWidth + frame);
            MinimumSize = new Size(want, MinimumSize.Height);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            FitMinimumWidth();
        }

        // 记住的位置如果已经在屏幕外（换了显示器或分辨率），就回到默认居中
        private static bool IsOnScreen(Rectangle bounds)
        {
            return Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(bounds)) && bounds.Width >= 400 && bounds.Height >= 200;
        }
    }
}
