using System;
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// Mouse state and window bounds for the palette's width tracking, taken from WinForms.
    /// </summary>
    public static class PaletteWindowGeometry
    {
        public static MouseButtons GetMouseButtons() => Control.MouseButtons;

        /// <summary>
        /// The screen bounds of the floating window that holds the control with this handle.
        /// </summary>
        public static bool TryGetFloatingBounds(IntPtr handle, out Rectangle bounds)
        {
            var form = Control.FromHandle(handle)?.FindForm();
            bounds = form?.Bounds ?? Rectangle.Empty;
            return form != null;
        }

        /// <summary>
        /// The screen bounds of the docked host window: the window that holds the control.
        /// </summary>
        public static bool TryGetDockedBounds(Control control, out Rectangle bounds)
        {
            var form = control?.FindForm();
            bounds = form?.Bounds ?? Rectangle.Empty;
            return form != null;
        }
    }
}
