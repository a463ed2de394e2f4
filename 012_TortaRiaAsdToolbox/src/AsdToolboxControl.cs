/*
 * Hosts a docked command toolbox: a search box above a scrolling list of root menu items, with
 * cascading popup forms for child nodes, description forms and a settings dialog. Clicks on items
 * in the list or in any popup go through HandleNodeClick, which asks ToolboxClickRouter for an
 * action and then opens a popup, sends a command to the active AutoCAD document, opens a link or
 * shows a description. Open popups are tracked in activePopups so that whole levels can be closed
 * together. An application-wide message filter and a polling timer both run an outside-click check
 * that closes popups and descriptions. Typing restarts a short delay before search results appear
 * in a popup, and hovering a command arms a one-second timer for a hover description.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// Width, closing and color changes are only requested through events. Whoever subscribes to
    /// them must carry them out.
    /// </summary>
    public sealed class AsdToolboxControl : UserControl
    {
        /// <summary>
        /// Fallback target for OpenLink when a node has no link of its own.
        /// </summary>
        private const string LinkUrl = "https://downloads.example";
        /// <summary>
        /// Pixel width of the clear button docked at the right of the search box. The text box
        /// fills the rest of the row.
        /// </summary>
        private const int CompactClearButtonWidth = 16;

        private readonly Panel listPanel = new Panel();
        private readonly TextBox searchBox = new TextBox();
        private readonly Button clearSearchButton = new Button();
        private readonly ContextMenuStrip blankAreaMenu = new ContextMenuStrip();
        /// <summary>
        /// Every open popup at any level. Each popup removes itself in its FormClosed handler. The
        /// list drives level closing, outside-click checks and the HasOpenSubmenu flags.
        /// </summary>
        private readonly List<ToolboxPopupForm> activePopups = new List<ToolboxPopupForm>();
        /// <summary>
        /// Forms opened through the ShowDescription click action. Hover descriptions are tracked
        /// separately in hoverDescriptionForm.
        /// </summary>
        private readonly List<CommandInfoForm> activeDescriptionForms = new List<CommandInfoForm>();
        /// <summary>
        /// Registered for the whole application in the constructor and removed in Dispose. It
        /// therefore sees mouse-down messages for every window on this UI thread, not only this
        /// control.
        /// </summary>
        private readonly PopupDismissMessageFilter dismissMessageFilter;
        /// <summary>
        /// While popups are open, checks every 30 ms whether a mouse button is down. If one is, it
        /// runs the outside-click check at the cursor position.
        /// </summary>
        private readonly Timer popupDismissTimer = new Timer { Interval = 30 };
        /// <summary>
        /// Debounces typing: each text change restarts this 180 ms delay, so the search popup
        /// appears only after typing pauses.
        /// </summary>
        private readonly Timer searchPopupTimer = new Timer { Interval = 180 };
        /// <summary>
        /// One-second delay before a command's hover description appears.
        /// </summary>
        private readonly Timer hoverDescriptionTimer = new Timer { Interval = 1000 };
        /// <summary>
        /// Top-level nodes rendered in listPanel. UpdateData replaces them, and they are
        /// re-rendered when the search is cleared or the settings change.
        /// </summary>
        private IReadOnlyList<ToolboxMenuNode> rootNodes;
        private CommandDescriptionStore descriptions;
        private CommandSearchIndex searchIndex;
        /// <summary>
        /// Trimmed search text captured on typing or on a click in the search box. ShowSearchPopup
        /// reads it later, when the timer fires.
        /// </summary>
        private string pendingSearchQuery = string.Empty;
        /// <summary>
        /// Loaded once at construction and replaced only through the settings dialog. Item height,
        /// font size and popup behaviour are all read from it.
        /// </summary>
        private ToolboxRuntimeSettings runtimeSettings = ToolboxRuntimeSettings.Load();
        /// <summary>
        /// The single hover description currently shown, or null.
        /// </summary>
        private CommandInfoForm hoverDescriptionForm;
        /// <summary>
        /// This field and the next two hold the target captured by StartHoverDescription until the
        /// hover timer fires. ShowHoverDescription rejects them unless the node and control are set
        /// and the level is at least 1.
        /// </summary>
        private ToolboxMenuNode pendingHoverDescriptionNode;
        private Control pendingHoverDescriptionControl;
        private int pendingHoverDescriptionMenuLevel;

        /// <summary>
        /// Raised with the confirmed width after the settings dialog closes with OK.
        /// </summary>
        public event EventHandler<int> SidebarWidthRequested;
        public event EventHandler CloseSidebarRequested;
        public event EventHandler ToggleColorStyleRequested;
        public event EventHandler<ToolboxRuntimeSettings> SettingsChanged;

        /// <summary>
        /// Seeds the width field of the settings dialog. Inside this class only that dialog changes
        /// it.
        /// </summary>
        public int CurrentSidebarWidth { get; set; } = 130;

        public AsdToolboxControl(IReadOnlyList<ToolboxMenuNode> nodes, CommandDescriptionStore descriptions, CommandSearchIndex searchIndex, string paletteTitle)
        {
            rootNodes = nodes;
            this.descriptions = descriptions;
            this.searchIndex = searchIndex;
            dismissMessageFilter = new PopupDismissMessageFilter(this);
            // Must be paired with RemoveMessageFilter in Dispose. Otherwise the application keeps
            // the filter, and through it this control, and keeps calling into it.
            Application.AddMessageFilter(dismissMessageFilter);
            popupDismissTimer.Tick += delegate { ClosePopupsForCurrentMouseDown(); };
            searchPopupTimer.Tick += delegate { ShowSearchPopup(); };
            hoverDescriptionTimer.Tick += delegate { ShowHoverDescription(); };
            Dock = DockStyle.Fill;
            Color listBackground = ToolboxMenuBackground.ResolveListBackgroundColor(rootNodes);
            BackColor = listBackground;

            Panel searchPanel = new Panel { Dock = DockStyle.Top, Height = 38, Padding = new Padding(2, 6, 2, 5), BackColor = Color.FromArgb(42, 68, 92) };
            searchBox.Dock = DockStyle.Fill;
            searchBox.BorderStyle = BorderStyle.FixedSingle;
            searchBox.Font = DpiFontScaler.CreateFont("Microsoft YaHei UI", 9F, FontStyle.Regular, DpiFontScaler.GetDpiScale(this));
            Compatibility.SetPlaceholder(searchBox, "搜索命令");
            // Clicking a non-empty search box reopens the results at once, without waiting for the
            // debounce timer, for example after an outside click has closed them.
            searchBox.MouseDown += delegate
            {
                if (!string.IsNullOrWhiteSpace(searchBox.Text))
                {
                    pendingSearchQuery = searchBox.Text.Trim();
                    ShowSearchPopup();
                }
            };
            // Every edit goes to RefreshList, which either restores the root list or restarts the
            // search delay.
            searchBox.TextChanged += delegate { RefreshList(); };
            clearSearchButton.Dock = DockStyle.Right;
            clearSearchButton.Width = CompactClearButtonWidth;
            clearSearchButton.FlatStyle = FlatStyle.Flat;
            clearSearchButton.FlatAppearance.BorderSize = 0;
            clearSearchButton.Text = "X";
            clearSearchButton.Font = DpiFontScaler.CreateFont("Microsoft YaHei UI", 8F, FontStyle.Bold, DpiFontScaler.GetDpiScale(this));
            clearSearchButton.BackColor = Color.FromArgb(232, 238, 243);
            clearSearchButton.ForeColor = Color.FromArgb(42, 68, 92);
            clearSearchButton.Cursor = Cursors.Hand;
            // Clearing the box fires TextChanged, so RefreshList closes the popups and re-renders
            // the root nodes.
            clearSearchButton.Click += delegate
            {
                searchBox.Clear();
                searchBox.Focus();
            };
            searchPanel.Controls.Add(searchBox);
            // WinForms docks the last-added control first, so the button takes its 16 pixels on
            // the right before the text box fills the rest.
            searchPanel.Controls.Add(clearSearchButton);

            listPanel.Dock = DockStyle.Fill;
            listPanel.AutoScroll = true;
            listPanel.BackColor = listBackground;
            ConfigureBlankAreaMenu();
            listPanel.ContextMenuStrip = blankAreaMenu;
            RenderNodes(rootNodes);
            // By the same docking order, the search panel takes the top 38 pixels and the list
            // fills what remains.
            Controls.Add(listPanel);
            Controls.Add(searchPanel);
        }

        /// <summary>
        /// Closes popups and the hover description first, because they still refer to the old
        /// nodes. Clearing the box re-renders only if it held text, since no TextChanged fires
        /// otherwise. The explicit RenderNodes covers the case where the box was already empty.
        /// </summary>
        public void UpdateData(IReadOnlyList<ToolboxMenuNode> nodes, CommandDescriptionStore descriptions, CommandSearchIndex searchIndex, string paletteTitle)
        {
            ClosePopups();
            CloseHoverDescription();
            rootNodes = nodes;
            this.descriptions = descriptions;
            this.searchIndex = searchIndex;
            Color listBackground = ToolboxMenuBackground.ResolveListBackgroundColor(rootNodes);
            BackColor = listBackground;
            listPanel.BackColor = listBackground;
            searchBox.Clear();
            RenderNodes(rootNodes);
        }

        /// <summary>
        /// The message filter is removed and the timers are stopped before base disposal, so no
        /// later tick or filtered message calls into this control.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                ClosePopups();
                Application.RemoveMessageFilter(dismissMessageFilter);
                popupDismissTimer.Stop();
                popupDismissTimer.Dispose();
                searchPopupTimer.Stop();
                searchPopupTimer.Dispose();
                hoverDescriptionTimer.Stop();
                hoverDescriptionTimer.Dispose();
                blankAreaMenu.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Item height comes from the row-spacing setting. A mouse press hands the node to
        /// HandleNodeClick as popup level 1, with the popup placed at the item's right edge and the
        /// list's top.
        /// </summary>
        private ToolboxItemControl CreateItem(ToolboxMenuNode node)
        {
            ToolboxItemControl item = new ToolboxItemControl(node, runtimeSettings.FontSize);
            item.Height = ToolboxPopupForm.CalculateItemHeight(runtimeSettings.RowSpacing);
            item.ContextMenuStrip = null;
            item.ItemMouseDown += delegate(object sender, MouseEventArgs e)
            {
                HandleNodeClick(node, e.Button, GetTopAlignedPopupLocation(item), 1, item);
            };
            return item;
        }

        /// <summary>
        /// The color and close items only raise events. The settings item applies the dialog result
        /// in place.
        /// </summary>
        private void ConfigureBlankAreaMenu()
        {
            ToolStripMenuItem settingsItem = new ToolStripMenuItem("设置");
            settingsItem.Click += delegate
            {
                // A null result means the dialog was cancelled, and nothing changes.
                SettingsDialogResult result = PromptForSettings(runtimeSettings, CurrentSidebarWidth);
                if (result != null)
                {
                    runtimeSettings = result.Settings;
                    // The settings and the auto-hide flag are saved before any event is raised.
                    // RenderNodes then rebuilds the items so the new font size and row spacing
                    // take effect.
                    ToolboxRuntimeSettings.Save(runtimeSettings);
                    PaletteVisibilitySettings.SaveStartupAutoHide(result.StartupAutoHide);
                    CurrentSidebarWidth = result.Width;
                    SidebarWidthRequested?.Invoke(this, result.Width);
                    SettingsChanged?.Invoke(this, runtimeSettings);
                    RenderNodes(rootNodes);
                }
            };

            ToolStripMenuItem colorItem = new ToolStripMenuItem("更换颜色样式");
            colorItem.Click += delegate
            {
                ToggleColorStyleRequested?.Invoke(this, EventArgs.Empty);
            };

            ToolStripMenuItem closeItem = new ToolStripMenuItem("关闭侧边栏");
            closeItem.Click += delegate
            {
                CloseSidebarRequested?.Invoke(this, EventArgs.Empty);
            };

            blankAreaMenu.Items.Add(settingsItem);
            blankAreaMenu.Items.Add(colorItem);
            blankAreaMenu.Items.Add(new ToolStripSeparator());
            blankAreaMenu.Items.Add(closeItem);
        }

        /// <summary>
        /// Shows a modal dialog seeded from the current settings and width. It returns null for any
        /// result but OK. The using block disposes the form and all inputs after their values have
        /// been read.
        /// </summary>
        private static SettingsDialogResult PromptForSettings(ToolboxRuntimeSettings currentSettings, int currentWidth)
        {
            using (Form form = new Form())
            using (NumericUpDown widthInput = new NumericUpDown())
            using (NumericUpDown rowSpacingInput = new NumericUpDown())
            using (NumericUpDown fontSizeInput = new NumericUpDown())
            using (NumericUpDown popupCapacityInput = new NumericUpDown())
            using (CheckBox keepMenuOpen = new CheckBox())
            using (CheckBox keepDescriptionOpen = new CheckBox())
            using (CheckBox startupAutoHideInput = new CheckBox())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                // NumericUpDown.Value throws ArgumentOutOfRangeException outside Minimum..Maximum,
                // so the seeded values below must fall within each input's range.
                ToolboxRuntimeSettings normalizedSettings = ToolboxRuntimeSettings.Normalize(currentSettings);
                form.Text = "设置";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ClientSize = new Size(290, 262);
                DpiFontScaler.ApplyTo(form, DpiFontScaler.GetDpiScale(form));

                Label widthLabel = new Label { Text = "宽度大小", Location = new Point(12, 12), Width = 160, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
                widthInput.Minimum = new decimal(50);
                widthInput.Maximum = new decimal(1200);
                widthInput.Value = PaletteWidthSettings.NormalizeWidth(currentWidth);
                widthInput.Location = new Point(182, 10);
                widthInput.Width = 90;

                Label rowSpacingLabel = new Label { Text = "行间距", Location = new Point(12, 42), Width = 160, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
                // Row spacing accepts negative values, from -8 up to 32.
                rowSpacingInput.Minimum = new decimal(-8);
                rowSpacingInput.Maximum = new decimal(32);
                rowSpacingInput.Value = normalizedSettings.RowSpacing;
                rowSpacingInput.Location = new Point(182, 42);
                rowSpacingInput.Width = 90;

                Label fontSizeLabel = new Label { Text = "字号", Location = new Point(12, 72), Width = 160, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
                fontSizeInput.Minimum = new decimal(6);
                fontSizeInput.Maximum = new decimal(30);
                fontSizeInput.Value = normalizedSettings.FontSize;
                fontSizeInput.Location = new Point(182, 72);
                fontSizeInput.Width = 90;

                Label popupCapacityLabel = new Label { Text = "二级/三级菜单个数", Location = new Point(12, 102), Width = 160, Height = 22, TextAlign = ContentAlignment.MiddleLeft };
                // Stored as ChildMenuItemCount, from 3 to 60.
                popupCapacityInput.Minimum = new decimal(3);
                popupCapacityInput.Maximum = new decimal(60);
                popupCapacityInput.Value = normalizedSettings.ChildMenuItemCount;
                popupCapacityInput.Location = new Point(182, 102);
                popupCapacityInput.Width = 90;

                keepMenuOpen.Text = "手动关闭二级/三级菜单";
                keepMenuOpen.Checked = normalizedSettings.KeepChildMenusOpen;
                keepMenuOpen.Location = new Point(12, 132);
                keepMenuOpen.Width = 230;

                keepDescriptionOpen.Text = "手动关闭右键说明";
                keepDescriptionOpen.Checked = normalizedSettings.KeepDescriptionOpen;
                keepDescriptionOpen.Location = new Point(12, 162);
                keepDescriptionOpen.Width = 230;

                startupAutoHideInput.Text = "自动隐藏侧边栏";
                // Auto-hide is not part of ToolboxRuntimeSettings. It is read and saved separately
                // through PaletteVisibilitySettings.
                startupAutoHideInput.Checked = PaletteVisibilitySettings.LoadStartupAutoHide();
                startupAutoHideInput.Location = new Point(12, 192);
                startupAutoHideInput.Width = 230;

                ok.Text = "确定";
                // A button's DialogResult closes the modal form with that result. AcceptButton and
                // CancelButton map Enter and Esc to these buttons.
                ok.DialogResult = DialogResult.OK;
                ok.Location = new Point(102, 226);
                ok.Width = 72;
                cancel.Text = "取消";
                cancel.DialogResult = DialogResult.Cancel;
                cancel.Location = new Point(182, 226);
                cancel.Width = 72;

                form.Controls.Add(widthLabel);
                form.Controls.Add(widthInput);
                form.Controls.Add(rowSpacingLabel);
                form.Controls.Add(rowSpacingInput);
                form.Controls.Add(fontSizeLabel);
                form.Controls.Add(fontSizeInput);
                form.Controls.Add(popupCapacityLabel);
                form.Controls.Add(popupCapacityInput);
                form.Controls.Add(keepMenuOpen);
                form.Controls.Add(keepDescriptionOpen);
                form.Controls.Add(startupAutoHideInput);
                form.Controls.Add(ok);
                form.Controls.Add(cancel);
                form.AcceptButton = ok;
                form.CancelButton = cancel;

                if (form.ShowDialog() != DialogResult.OK)
                {
                    return null;
                }

                // The confirmed values are normalized again. The width is also passed through
                // NormalizeWidth inside SettingsDialogResult. decimal.ToInt32 drops any fractional
                // part.
                ToolboxRuntimeSettings next = ToolboxRuntimeSettings.Normalize(new ToolboxRuntimeSettings(
                    keepMenuOpen.Checked,
                    decimal.ToInt32(popupCapacityInput.Value),
                    keepDescriptionOpen.Checked,
                    decimal.ToInt32(rowSpacingInput.Value),
                    decimal.ToInt32(fontSizeInput.Value)));
                return new SettingsDialogResult(next, decimal.ToInt32(widthInput.Value), startupAutoHideInput.Checked);
            }
        }

        /// <summary>
        /// X is the source control's right edge in screen coordinates, and Y is always the top of
        /// the list panel. Every popup placed this way therefore starts level with the list top,
        /// not with the clicked row. For a control whose screen left is 400 and whose width is 130,
        /// the popup's x is 530.
        /// </summary>
        private Point GetTopAlignedPopupLocation(Control sourceControl)
        {
            int x = sourceControl.PointToScreen(new Point(sourceControl.Width, 0)).X;
            int y = listPanel.PointToScreen(Point.Empty).Y;
            return new Point(x, y);
        }

        /// <summary>
        /// A blank query cancels any pending search, closes popups and restores the root list.
        /// Otherwise Stop followed by Start resets the 180 ms countdown.
        /// </summary>
        private void RefreshList()
        {
            pendingSearchQuery = searchBox.Text.Trim();
            searchPopupTimer.Stop();
            if (string.IsNullOrWhiteSpace(pendingSearchQuery))
            {
                ClosePopups();
                RenderNodes(rootNodes);
            }
            else
            {
                searchPopupTimer.Start();
            }
        }

        /// <summary>
        /// Runs from the search timer or a click in the search box. Stopping the timer makes the
        /// popup open once per pause. At most 30 matches are shown as a level-1 popup beside the
        /// list, and no popup appears when nothing matches.
        /// </summary>
        private void ShowSearchPopup()
        {
            searchPopupTimer.Stop();
            ClosePopups();
            string query = pendingSearchQuery;
            if (string.IsNullOrWhiteSpace(query))
            {
                return;
            }

            IReadOnlyList<ToolboxMenuNode> results = searchIndex.Search(query, 30);
            if (results.Count == 0)
            {
                return;
            }

            ShowPopup("搜索结果", results, GetSearchPopupLocation(), 1);
            // Focus returns to the search box with the caret at the end of the text, so typing can
            // continue while the popup is shown.
            searchBox.Focus();
            searchBox.SelectionStart = searchBox.TextLength;
            searchBox.SelectionLength = 0;
        }

        private Point GetSearchPopupLocation()
        {
            return listPanel.PointToScreen(new Point(listPanel.Width, 0));
        }

        /// <summary>
        /// Any popup is closed first, since popups refer to items that are about to be disposed.
        /// </summary>
        private void RenderNodes(IReadOnlyList<ToolboxMenuNode> nodes)
        {
            ClosePopups();
            // Layout is suspended while the whole list is replaced. The finally block resumes it
            // even if creating an item throws.
            listPanel.SuspendLayout();
            try
            {
                // A copy is taken before Clear so the detached items can still be disposed. Clear
                // only removes them from the panel.
                Control[] oldItems = listPanel.Controls.Cast<Control>().ToArray();
                listPanel.Controls.Clear();
                foreach (Control oldItem in oldItems)
                {
                    oldItem.Dispose();
                }
                // Nodes are added from last to first, so nodes[0] ends up with the highest index
                // in listPanel.Controls.
                for (int i = nodes.Count - 1; i >= 0; i--)
                {
                    listPanel.Controls.Add(CreateItem(nodes[i]));
                }
            }
            finally
            {
                listPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Central dispatcher for the list and for every popup, which receive it as a callback. Any
        /// pending or visible hover description is dropped first. ToolboxClickRouter then picks one
        /// action from the node, the mouse button and the level.
        /// </summary>
        private void HandleNodeClick(ToolboxMenuNode node, MouseButtons button, Point popupLocation, int popupLevel, ToolboxItemControl sourceItem)
        {
            CancelHoverDescription();
            CloseHoverDescription();
            ToolboxClickAction action = ToolboxClickRouter.GetAction(node, button, popupLevel);
            switch (action)
            {
                case ToolboxClickAction.ShowPopup:
                    ShowPopup(node.Title, node.Children, popupLocation, popupLevel, sourceItem);
                    break;
                case ToolboxClickAction.ExecuteCommand:
                    ClosePopups();
                    ExecuteCommand(node.Command);
                    break;
                case ToolboxClickAction.OpenLink:
                    // OpenLink falls back to LinkUrl when the node has no link.
                    OpenLink(node.MiddleClickLink);
                    break;
                case ToolboxClickAction.ShowDescription:
                    // DescriptionPopupPolicy decides from the node and the settings whether popups
                    // stay open under the description. The form opens at the cursor.
                    if (DescriptionPopupPolicy.ShouldClosePopupsBeforeDescription(node, runtimeSettings))
                    {
                        ClosePopups();
                    }

                    ShowDescription(node, Cursor.Position);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Unless child menus are set to stay open, popups at this level and deeper close first. A
        /// new level-2 popup thus replaces open level-2 and level-3 popups but keeps level 1. The
        /// popup receives callbacks into this control for positioning, clicks and hover, so nested
        /// popups reuse the same methods.
        /// </summary>
        private void ShowPopup(string title, IReadOnlyList<ToolboxMenuNode> nodes, Point location, int popupLevel, ToolboxItemControl sourceItem = null)
        {
            if (!runtimeSettings.KeepChildMenusOpen)
            {
                ClosePopupsFromLevel(popupLevel);
            }

            ToolboxPopupForm popup = new ToolboxPopupForm(
                title,
                nodes,
                location,
                popupLevel,
                runtimeSettings,
                (_, control) => GetTopAlignedPopupLocation(control),
                HandleNodeClick,
                StartHoverDescription,
                (_, control, __) => CancelHoverDescription(control),
                sourceItem);
            // On close, popups whose ParentPopup is this one are closed, which cascades down the
            // chain. The snapshot is needed because each of those closes edits activePopups. The
            // source item's submenu flag is then recomputed from the popups that remain, and the
            // dismiss timer stops once none are left.
            popup.FormClosed += delegate
            {
                foreach (ToolboxPopupForm child in activePopups.Where(child => ReferenceEquals(child.ParentPopup, popup)).ToArray())
                {
                    child.Close();
                }

                activePopups.Remove(popup);
                if (sourceItem != null && !sourceItem.IsDisposed)
                {
                    sourceItem.HasOpenSubmenu = activePopups.Any(other => ReferenceEquals(other.SourceItem, sourceItem));
                }

                if (activePopups.Count == 0)
                {
                    popupDismissTimer.Stop();
                }
            };
            // ShowPopup is the only place popups enter this list. Registration happens before
            // Show, so the outside-click checks see the popup at once.
            activePopups.Add(popup);
            if (sourceItem != null)
            {
                sourceItem.HasOpenSubmenu = true;
            }
            popupDismissTimer.Start();
            popup.Show(this);
        }

        /// <summary>
        /// The description is looked up by command, or by title when the node has no command.
        /// Several such forms may be open at once, and each removes itself from
        /// activeDescriptionForms on close.
        /// </summary>
        private void ShowDescription(ToolboxMenuNode node, Point startLocation)
        {
            string key = string.IsNullOrWhiteSpace(node.Command) ? node.Title : node.Command;
            CommandInfoForm form = new CommandInfoForm(node, descriptions.Find(key), startLocation);
            form.FormClosed += delegate { activeDescriptionForms.Remove(form); };
            activeDescriptionForms.Add(form);
            form.Show(this);
        }

        /// <summary>
        /// Called by popups when the pointer enters an item. Any earlier hover is cancelled. Only
        /// non-group nodes with a command at menu level 1 or deeper arm the timer.
        /// </summary>
        private void StartHoverDescription(ToolboxMenuNode node, Control sourceControl, int menuLevel)
        {
            CancelHoverDescription();
            CloseHoverDescription();
            if (menuLevel < 1 || node.IsGroup || string.IsNullOrWhiteSpace(node.Command))
            {
                return;
            }

            pendingHoverDescriptionNode = node;
            pendingHoverDescriptionControl = sourceControl;
            pendingHoverDescriptionMenuLevel = menuLevel;
            hoverDescriptionTimer.Start();
        }

        private void CancelHoverDescription()
        {
            hoverDescriptionTimer.Stop();
            pendingHoverDescriptionNode = null;
            pendingHoverDescriptionControl = null;
            pendingHoverDescriptionMenuLevel = 0;
            CloseHoverDescription();
        }

        /// <summary>
        /// Called when the pointer leaves an item. It does nothing if the item is not the pending
        /// target and no hover form is showing. While a hover form is open, leaving any item closes
        /// it.
        /// </summary>
        private void CancelHoverDescription(Control sourceControl)
        {
            if (!ReferenceEquals(pendingHoverDescriptionControl, sourceControl) && hoverDescriptionForm == null)
            {
                return;
            }

            CancelHoverDescription();
        }

        /// <summary>
        /// Timer tick handler. The form appears only if the pointer is still inside the source
        /// control's screen rectangle. It is placed 8 pixels to the right of the control's right
        /// edge.
        /// </summary>
        private void ShowHoverDescription()
        {
            hoverDescriptionTimer.Stop();
            ToolboxMenuNode node = pendingHoverDescriptionNode;
            Control sourceControl = pendingHoverDescriptionControl;
            if (node == null || sourceControl == null || pendingHoverDescriptionMenuLevel < 1)
            {
                CancelHoverDescription();
                return;
            }

            if (!sourceControl.RectangleToScreen(sourceControl.ClientRectangle).Contains(Cursor.Position))
            {
                CancelHoverDescription();
                return;
            }

            CloseHoverDescription();
            hoverDescriptionForm = CreateDescriptionForm(node, GetHoverDescriptionLocation(sourceControl));
            // Nulls the field when the form is closed by other means, such as the user.
            hoverDescriptionForm.FormClosed += delegate { hoverDescriptionForm = null; };
            hoverDescriptionForm.Show(this);
            // Only the pending fields are cleared here, because CancelHoverDescription would also
            // close the form just shown.
            ClearPendingHoverDescription();
        }

        private static Point GetHoverDescriptionLocation(Control sourceControl)
        {
            return sourceControl.PointToScreen(new Point(sourceControl.Width + 8, 0));
        }

        /// <summary>
        /// Uses the same key rule as ShowDescription. The form is built with an extra true argument
        /// that ShowDescription does not pass.
        /// </summary>
        private CommandInfoForm CreateDescriptionForm(ToolboxMenuNode node, Point startLocation)
        {
            string key = string.IsNullOrWhiteSpace(node.Command) ? node.Title : node.Command;
            return new CommandInfoForm(node, descriptions.Find(key), startLocation, true);
        }

        private void ClearPendingHoverDescription()
        {
            hoverDescriptionTimer.Stop();
            pendingHoverDescriptionNode = null;
            pendingHoverDescriptionControl = null;
            pendingHoverDescriptionMenuLevel = 0;
        }

        /// <summary>
        /// Nothing happens for a blank command or when no document is active. The trailing space
        /// ends the command-name input on the command line, and the call activates the document
        /// without echoing the string.
        /// </summary>
        private static void ExecuteCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return;
            }

            try
            {
                Autodesk.AutoCAD.Internal.Utils.SetFocusToDwgView();
            }
            catch
            {
                // A focus/UI failure must not prevent command transmission.
            }

            document.SendStringToExecute(command + " ", true, false, false);
        }

        /// <summary>
        /// Also drops the hover description but leaves click-opened description forms alone. Each
        /// Close runs that popup's FormClosed handler, which edits activePopups, so the loop walks
        /// a copy and clears the list at the end.
        /// </summary>
        private void ClosePopups()
        {
            CancelHoverDescription();
            CloseHoverDescription();
            foreach (ToolboxPopupForm popup in activePopups.ToArray())
            {
                popup.Close();
            }
            activePopups.Clear();
            popupDismissTimer.Stop();
        }

        /// <summary>
        /// Timer tick: runs the outside-click check only while popups exist and some mouse button
        /// is held.
        /// </summary>
        private void ClosePopupsForCurrentMouseDown()
        {
            if (activePopups.Count > 0 && Control.MouseButtons != MouseButtons.None)
            {
                ClosePopupsForOutsideClick(Cursor.Position);
            }
        }

        /// <summary>
        /// Makes two independent checks. Description forms close when policy allows and the point
        /// lies in none of them. Popups close when policy allows and the point is outside the
        /// search box, the list panel and every visible popup. Presses on the list or search box
        /// are therefore left to their own handlers.
        /// </summary>
        private void ClosePopupsForOutsideClick(Point screenPoint)
        {
            if (activeDescriptionForms.Count > 0 && DescriptionPopupPolicy.ShouldCloseDescriptionForOutsideClick(runtimeSettings) && !activeDescriptionForms.Any(form => form.Visible && form.Bounds.Contains(screenPoint)))
            {
                CloseDescriptions();
            }

            // When policy keeps popups open, the popup check is skipped, even if descriptions were
            // closed just above.
            if (!DescriptionPopupPolicy.ShouldClosePopupsForOutsideClick(runtimeSettings))
            {
                return;
            }

            if (activePopups.Count > 0 && !IsPointInsideMenuSurface(screenPoint))
            {
                ClosePopups();
            }
        }

        private bool IsPointInsideMenuSurface(Point screenPoint)
        {
            if (searchBox.Visible && searchBox.RectangleToScreen(searchBox.ClientRectangle).Contains(screenPoint))
            {
                return true;
            }
            if (listPanel.Visible && listPanel.RectangleToScreen(listPanel.ClientRectangle).Contains(screenPoint))
            {
                return true;
            }

            return activePopups.Any(popup => popup.Visible && popup.Bounds.Contains(screenPoint));
        }

        /// <summary>
        /// Closes popups whose level is greater than or equal to popupLevel. For example, level 2
        /// closes levels 2 and 3 and keeps level 1.
        /// </summary>
        private void ClosePopupsFromLevel(int popupLevel)
        {
            foreach (ToolboxPopupForm popup in activePopups.Where(popup => popup.MenuLevel >= popupLevel).ToArray())
            {
                popup.Close();
            }
        }

        private void CloseDescriptions()
        {
            foreach (CommandInfoForm form in activeDescriptionForms.ToArray())
            {
                form.Close();
            }
            activeDescriptionForms.Clear();
        }

        /// <summary>
        /// The field is cleared before Close, so the FormClosed handler and any re-entrant call
        /// find no form to close again.
        /// </summary>
        private void CloseHoverDescription()
        {
            if (hoverDescriptionForm == null)
            {
                return;
            }

            CommandInfoForm form = hoverDescriptionForm;
            hoverDescriptionForm = null;
            form.Close();
        }

        /// <summary>
        /// The trimmed link, or LinkUrl when the link is blank, is opened through the shell, so a
        /// web address goes to the system's default handler.
        /// </summary>
        private static void OpenLink(string link)
        {
            string target = string.IsNullOrWhiteSpace(link) ? LinkUrl : link.Trim();
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = target,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Bundles the dialog outcome: the normalized settings, the width after NormalizeWidth and
        /// the auto-hide choice.
        /// </summary>
        private sealed class SettingsDialogResult
        {
            public SettingsDialogResult(ToolboxRuntimeSettings settings, int width, bool startupAutoHide)
            {
                Settings = settings;
                Width = PaletteWidthSettings.NormalizeWidth(width);
                StartupAutoHide = startupAutoHide;
            }

            public ToolboxRuntimeSettings Settings { get; }
            public int Width { get; }
            public bool StartupAutoHide { get; }
        }

        /// <summary>
        /// Pre-filters every message on the UI thread's queue. On a left, right or middle button
        /// press in a client or non-client area, it runs the owner's outside-click check at the
        /// cursor. It always returns false, so the message is still delivered normally.
        /// </summary>
        private sealed class PopupDismissMessageFilter : IMessageFilter
        {
            /// <summary>
            /// Windows mouse-button-down message codes: the first three for client areas, the last
            /// three for non-client areas such as title bars.
            /// </summary>
            private const int WmLButtonDown = 0x0201;
            private const int WmRButtonDown = 0x0204;
            private const int WmMButtonDown = 0x0207;
            private const int WmNcLButtonDown = 0x00A1;
            private const int WmNcRButtonDown = 0x00A4;
            private const int WmNcMButtonDown = 0x00A7;

            private readonly AsdToolboxControl owner;

            public PopupDismissMessageFilter(AsdToolboxControl owner)
            {
                this.owner = owner;
            }

            public bool PreFilterMessage(ref Message m)
            {
                if (IsMouseDownMessage(m.Msg))
                {
                    owner.ClosePopupsForOutsideClick(Cursor.Position);
                }

                return false;
            }

            private static bool IsMouseDownMessage(int message)
            {
                return message == WmLButtonDown
                    || message == WmRButtonDown
                    || message == WmMButtonDown
                    || message == WmNcLButtonDown
                    || message == WmNcRButtonDown
                    || message == WmNcMButtonDown;
            }
        }
    }
}
