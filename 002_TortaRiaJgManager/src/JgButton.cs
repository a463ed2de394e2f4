using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    /// <summary>
    /// 管理器里的按钮。夜间样式是平面按钮，悬停、按下时稍微变亮；日间样式用系统外观。
    /// The theme code sets the flat style, colours and border itself; Dark adds the hover and
    /// pressed shades that go with them.
    /// </summary>
    internal sealed class JgButton : Button
    {
        private bool dark;

        public bool Dark
        {
            get => dark;
            set
            {
                dark = value;
                FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(62, 62, 62) : Color.Empty;
                FlatAppearance.MouseDownBackColor = dark ? Color.FromArgb(80, 80, 80) : Color.Empty;
                Invalidate();
            }
        }
    }
}
