/*
 * A borderless Label that draws one menu node as a clickable row 30 pixels high, docked to the top
 * of its container. Group nodes get a trailing "  >" marker and a tinted default background, and
 * colours come from the node's style when they parse. Hover and an open submenu both switch the
 * row to the highlight colour. The control forwards mouse down, enter and leave through its own
 * events after updating that state. Clicks on it do not activate its window.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.AsdToolbox
{
    public sealed class ToolboxItemControl : Label
    {
        public const string FixedFontFamily = "Microsoft YaHei";
        /// <summary>
        /// Win32 WM_MOUSEACTIVATE message and its MA_NOACTIVATE reply.
        /// </summary>
        private const int WmMouseActivate = 0x0021;
        private const int MaNoActivate = 3;
        /// <summary>
        /// Background restored when neither hover nor an open submenu applies.
        /// </summary>
        private readonly Color normalBackColor;
        private readonly Color hoverBackColor = Color.FromArgb(104, 164, 208);
        private bool isHovered;
        private bool hasOpenSubmenu;

        public ToolboxItemControl(ToolboxMenuNode node)
            : this(node, 11)
        {
        }

        public ToolboxItemControl(ToolboxMenuNode node, int fontSize)
        {
            Node = node;
            AutoSize = false;
            Height = 30;
            Dock = DockStyle.Top;
            TextAlign = ContentAlignment.MiddleLeft;
            Padding = new Padding(6, 0, 4, 0);
            AutoEllipsis = true;
            Font = CreateFont(node.Style, fontSize);
            Text = node.IsGroup ? node.Title + "  >" : node.Title;
            var background = ResolveColor(node.Style?.Background);
            normalBackColor = background ?? (node.IsGroup ? Color.FromArgb(236, 242, 247) : Color.White);
            BackColor = normalBackColor;
            ForeColor = ResolveColor(node.Style?.Foreground) ?? Color.FromArgb(32, 45, 58);
            Cursor = Cursors.Hand;
            BorderStyle = BorderStyle.None;
        }

        public ToolboxMenuNode Node { get; }

        /// <summary>
        /// Set by the owner when this item's submenu opens or closes; the setter repaints the
        /// highlight at once.
        /// </summary>
        public bool HasOpenSubmenu
        {
            get { return hasOpenSubmenu; }
            set
            {
                hasOpenSubmenu = value;
                UpdateHighlight();
            }
        }

        public event MouseEventHandler ItemMouseDown;
        public event EventHandler ItemMouseEnter;
        public event EventHandler ItemMouseLeave;

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            ItemMouseDown?.Invoke(this, e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            isHovered = true;
            UpdateHighlight();
            // The highlight is updated before subscribers run, so they already see the hover
            // colour.
            ItemMouseEnter?.Invoke(this, e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            isHovered = false;
            UpdateHighlight();
            ItemMouseLeave?.Invoke(this, e);
        }

        private void UpdateHighlight()
        {
            BackColor = isHovered || hasOpenSubmenu ? hoverBackColor : normalBackColor;
        }

        /// <summary>
        /// Answering WM_MOUSEACTIVATE with MA_NOACTIVATE stops a click from activating this window,
        /// so focus stays where it was. Base processing is skipped for that message.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmMouseActivate)
            {
                m.Result = new IntPtr(MaNoActivate);
                return;
            }
            base.WndProc(ref m);
        }

        public static Font CreateFont(ToolboxMenuStyle style)
        {
            return CreateFont(style, 11);
        }

        public static Font CreateFont(ToolboxMenuStyle style, float dpiScale)
        {
            return CreateFont(style, 11);
        }

        public static Font CreateFont(ToolboxMenuStyle style, int fontSize)
        {
            // Size is clamped to 6..30 points; for example, 40 becomes 30.
            var size = Compatibility.Clamp(fontSize, 6, 30);
            // If constructing the primary family throws, the UI variant of the same family is
            // tried at the same size.
            try
            {
                return new Font(FixedFontFamily, size, FontStyle.Regular, GraphicsUnit.Point);
            }
            catch
            {
                return new Font("Microsoft YaHei UI", size, FontStyle.Regular, GraphicsUnit.Point);
            }
        }

        private static Color? ResolveColor(string value)
        {
            // A null result makes the constructor fall back to its default colours.
            return ToolboxColor.Parse(value);
        }
    }
}
