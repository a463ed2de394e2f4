// Stand-in for AutoCAD: Autodesk.AutoCAD.Windows palette sets. A PaletteSet is a plain tool window
// that holds the added controls; docked to a side, it stands against that side of the screen's
// working area at the full working height.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides
    {
        None = 0,
        Left = 0x1000,
        Right = 0x2000,
        Top = 0x4000,
        Bottom = 0x8000,
    }

    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 2,
        ShowAutoHideButton = 4,
        ShowCloseButton = 8,
        Snappable = 32,
        UsePaletteNameAsTitleForSingle = 128,
    }

    public enum PaletteSetTitleBarLocation
    {
        Right = 0,
        Left = 1,
    }

    public enum StateEventIndex
    {
        Hide = 0,
        Show = 1,
    }

    public class PaletteSetStateEventArgs : EventArgs
    {
        internal PaletteSetStateEventArgs(StateEventIndex newState) { NewState = newState; }
        public StateEventIndex NewState { get; }
    }

    public delegate void PaletteSetStateEventHandler(object sender, PaletteSetStateEventArgs e);

    public class PaletteSetSizeEventArgs : EventArgs
    {
        internal PaletteSetSizeEventArgs(double width, double height) { Width = width; Height = height; }
        public double Width { get; }
        public double Height { get; }
    }

    public delegate void PaletteSetSizeEventHandler(object sender, PaletteSetSizeEventArgs e);

    public class PaletteSet
    {
        private readonly Form window;
        private DockSides dock;

        public PaletteSet(string name)
        {
            window = new Form
            {
                Text = name,
                FormBorderStyle = FormBorderStyle.SizableToolWindow,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
            };
            // The close button hides the palette set, as AutoCAD's does; it is not destroyed.
            window.FormClosing += (_, e) =>
            {
                if (e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                window.Hide();
            };
            window.VisibleChanged += (_, _) => StateChanged?.Invoke(this, new PaletteSetStateEventArgs(window.Visible ? StateEventIndex.Show : StateEventIndex.Hide));
            window.SizeChanged += (_, _) => SizeChanged?.Invoke(this, new PaletteSetSizeEventArgs(window.Width, window.Height));
        }

        public event PaletteSetStateEventHandler StateChanged;
        public event PaletteSetSizeEventHandler SizeChanged;

        public string Text
        {
            get => window.Text;
            set => window.Text = value;
        }

        public bool Visible
        {
            get => window.Visible;
            set => window.Visible = value;
        }

        public DockSides DockEnabled { get; set; }

        /// <summary>The side the palette set stands against; None floats it where it is.</summary>
        public DockSides Dock
        {
            get => dock;
            set
            {
                dock = value;
                RecalculateDockSiteLayout();
            }
        }

        public Size MinimumSize
        {
            get => window.MinimumSize;
            set => window.MinimumSize = value;
        }

        public Size Size
        {
            get => window.Size;
            set => window.Size = value;
        }

        public Point Location
        {
            get => window.Location;
            set => window.Location = value;
        }

        /// <summary>The size in device-independent units (1/96 inch).</summary>
        public System.Windows.Size DeviceIndependentSize
        {
            get
            {
                using (Graphics graphics = window.CreateGraphics())
                    return new System.Windows.Size(window.Width * 96.0 / graphics.DpiX, window.Height * 96.0 / graphics.DpiY);
            }
        }

        public PaletteSetStyles Style { get; set; }

        public PaletteSetTitleBarLocation TitleBarLocation { get; set; }

        public bool AutoRollUp { get; set; }

        /// <summary>A minimized window stands for a rolled-up palette set.</summary>
        public bool RolledUp => window.WindowState == FormWindowState.Minimized;

        /// <summary>The stand-in has no anchor bars, so no palette set is anchored.</summary>
        public bool Anchored => false;

        /// <summary>Adds a palette: the control fills the window.</summary>
        public void Add(string name, Control control)
        {
            control.Dock = DockStyle.Fill;
            window.Controls.Add(control);
        }

        /// <summary>Puts a docked palette set against its side of the working area of the screen it is on.</summary>
        public void RecalculateDockSiteLayout()
        {
            Rectangle area = Screen.FromControl(window).WorkingArea;
            if ((dock & DockSides.Left) != 0) window.Bounds = new Rectangle(area.Left, area.Top, window.Width, area.Height);
            else if ((dock & DockSides.Right) != 0) window.Bounds = new Rectangle(area.Right - window.Width, area.Top, window.Width, area.Height);
            else if ((dock & DockSides.Top) != 0) window.Bounds = new Rectangle(area.Left, area.Top, area.Width, window.Height);
            else if ((dock & DockSides.Bottom) != 0) window.Bounds = new Rectangle(area.Left, area.Bottom - window.Height, area.Width, window.Height);
        }
    }
}
