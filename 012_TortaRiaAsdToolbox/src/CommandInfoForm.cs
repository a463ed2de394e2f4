/*
 * A small fixed-size, topmost dialog that shows a menu node's title as a bold header, and the
 * command's category, alias, full command and description as read-only text. It opens at a given
 * screen point or centered on the screen. It can also be shown without taking focus, through both
 * the ShowWithoutActivation override and an extra window style.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TortaRia.AsdToolbox
{
    public sealed class CommandInfoForm : Form
    {
        /// <summary>
        /// The Win32 WS_EX_NOACTIVATE extended window style.
        /// </summary>
        private const int WsExNoActivate = 0x08000000;
        private readonly bool showWithoutActivation;

        public CommandInfoForm(ToolboxMenuNode node, CommandDescription description)
            : this(node, description, null, false)
        {
        }

        public CommandInfoForm(ToolboxMenuNode node, CommandDescription description, Point startLocation)
            : this(node, description, startLocation, false)
        {
        }

        public CommandInfoForm(
            ToolboxMenuNode node,
            CommandDescription description,
            Point startLocation,
            bool showWithoutActivation)
            : this(node, description, (Point?)startLocation, showWithoutActivation)
        {
        }

        /// <summary>
        /// All public overloads lead here. A null point means no location was given, which is
        /// different from (0,0). Only the four-argument public overload can turn on showing without
        /// activation.
        /// </summary>
        private CommandInfoForm(
            ToolboxMenuNode node,
            CommandDescription description,
            Point? startLocation,
            bool showWithoutActivation)
        {
            this.showWithoutActivation = showWithoutActivation;
            Text = "命令说明";
            if (startLocation is not null)
            {
                // Location is honoured only with the Manual start position.
                StartPosition = FormStartPosition.Manual;
                Location = startLocation.Value;
            }
            else
            {
                StartPosition = FormStartPosition.CenterScreen;
            }

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            Width = 380;
            Height = 230;

            var header = new Label
            {
                Text = node.Title,
                Dock = DockStyle.Top,
                Height = 36,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(12, 0, 12, 0),
                Font = DpiFontScaler.CreateFont(
                    "Microsoft YaHei UI",
                    12f,
                    FontStyle.Bold,
                    DpiFontScaler.GetDpiScale(this)),
            };

            var text = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = DpiFontScaler.CreateFont(
                    "Microsoft YaHei UI",
                    10f,
                    FontStyle.Regular,
                    DpiFontScaler.GetDpiScale(this)),
                Padding = new Padding(12),
                Text =
                    $"类目：{description.Category}\r\n" +
                    $"简化命令：{description.Alias}\r\n" +
                    $"完整命令：{description.Command}\r\n\r\n" +
                    $"功能：{description.Description}",
            };

            // WinForms docks the last-added control first, so the header takes the top strip and
            // the text box fills what is left.
            Controls.Add(text);
            Controls.Add(header);
        }

        /// <summary>
        /// This override only stops activation when the form is first shown. The extra window style
        /// in CreateParams also keeps a click on the form from activating it.
        /// </summary>
        protected override bool ShowWithoutActivation => showWithoutActivation;

        protected override CreateParams CreateParams
        {
            get
            {
                var createParams = base.CreateParams;
                if (showWithoutActivation)
                {
                    createParams.ExStyle |= WsExNoActivate;
                }
                return createParams;
            }
        }
    }
}
