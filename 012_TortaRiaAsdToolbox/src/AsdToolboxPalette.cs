/*
 * Hosts the toolbox control in an AutoCAD palette and keeps the palette's width, height, location,
 * dock side and auto-hide setting in saved settings. The palette is created on the first show.
 * Show, RestoreStartup, Toggle and Close go through a PaletteVisibilitySession, which calls back
 * into ShowCore or CloseCore. After the first show, a 150 ms timer commits a finished manual width
 * drag, reports any pending user show or hide, and saves auto-hide and placement. The
 * isRestoringPlacement, isApplyingConfiguredWidth and isShuttingDown flags, and the session's quit
 * state, make the event handlers and save methods ignore changes while the code itself moves or
 * resizes the palette, so those changes are not stored as user choices.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Security;
using System.Windows.Forms;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace TortaRia.AsdToolbox
{
    public sealed class AsdToolboxPalette
    {
        /// <summary>
        /// Null until EnsureWindow first builds the palette. The control is assigned just before
        /// it, which is what the control! dereferences elsewhere rely on.
        /// </summary>
        private PaletteSet? paletteSet;
        private AsdToolboxControl? control;
        /// <summary>
        /// The data last pushed into the control. It is compared by reference with each
        /// ToolboxDataLoader.Load result, so UpdateData runs only when the loader hands back a
        /// different instance.
        /// </summary>
        private ToolboxData? currentData;
        /// <summary>
        /// These two flags are set while this class resizes, docks or shows the palette itself.
        /// Size, state and save paths check them so those self-made changes are neither recorded
        /// nor saved.
        /// </summary>
        private bool isRestoringPlacement;
        private bool isApplyingConfiguredWidth;
        /// <summary>
        /// Stays false until the first ShowWindow finishes. Until then, size handling, timer ticks
        /// and every save path do nothing, so no placement is written before the saved one has been
        /// applied.
        /// </summary>
        private bool presentationInitialized;
        private bool preferredAutoHide;
        private bool isShuttingDown;
        private bool isSynchronizingPresentation;
        /// <summary>
        /// Set by StateChanged when a Show or Hide happens outside this class's own work.
        /// SynchronizeVisibility reports it to the session once and then clears it.
        /// </summary>
        private bool visibilityCheckPending;
        /// <summary>
        /// While the mouse button is held, HandleSizeChanged records the control width in
        /// pendingManualWidth. CommitManualWidthChange saves it after the button is released, or
        /// when the palette closes or the program quits.
        /// </summary>
        private bool manualWidthChange;
        private int pendingManualWidth;
        /// <summary>
        /// In-memory copy of the saved placement. Width changes only through SaveConfiguredWidth.
        /// Height, position and dock change only through SaveCurrentPlacement.
        /// </summary>
        private PalettePlacement preferredPlacement = PaletteWidthSettings.DefaultPlacement;
        /// <summary>
        /// Starts from the saved startup-open flag and writes each visible state it decides back
        /// through the callback.
        /// </summary>
        private readonly PaletteVisibilitySession visibility = new(
            PaletteVisibilitySettings.LoadStartupOpen(),
            visible => PaletteVisibilitySettings.Save(visible));
        private readonly System.Windows.Forms.Timer presentationTimer = new() { Interval = 150 };

        public AsdToolboxPalette()
        {
            // The timer is started only in ShowWindow, so ticks begin after the first show.
            presentationTimer.Tick += (_, _) => SynchronizePresentation();
        }

        public void Show()
        {
            visibility.Show(ShowCore);
        }

        public bool StartupPending => visibility.StartupPending;

        public void RestoreStartup()
        {
            visibility.Restore(ShowCore);
        }

        public void Toggle()
        {
            // A show or hide the user made on the palette itself is only flagged, not yet
            // reported. Replaying it first lets the session decide between ShowCore and CloseCore
            // from the real state.
            SynchronizeVisibility();
            visibility.Toggle(ShowCore, CloseCore);
        }

        private void ShowCore()
        {
            // A new window applies the saved placement. An existing one first saves its current
            // state; see ShowWindow.
            var data = ToolboxDataLoader.Load();
            var created = EnsureWindow(data);
            ShowWindow(created);
        }

        /// <summary>
        /// Invalidate forces the loader to read again. With no window yet there is nothing to
        /// update, and the next ShowCore loads its own data.
        /// </summary>
        public void Refresh()
        {
            ToolboxDataLoader.Invalidate();
            var data = ToolboxDataLoader.Load();
            if (paletteSet == null)
            {
                currentData = null;
                return;
            }

            control!.UpdateData(data.Nodes, data.Descriptions, data.SearchIndex, data.PaletteTitle);
            paletteSet.Text = data.PaletteTitle;
            currentData = data;
        }

        /// <summary>
        /// Returns true only when it has just built the palette. An existing palette only gets new
        /// content, and only if the data instance has changed.
        /// </summary>
        private bool EnsureWindow(ToolboxData data)
        {
            if (paletteSet != null)
            {
                if (!ReferenceEquals(currentData, data))
                {
                    control!.UpdateData(data.Nodes, data.Descriptions, data.SearchIndex, data.PaletteTitle);
                    paletteSet.Text = data.PaletteTitle;
                    currentData = data;
                }
                return false;
            }

            // Placement and auto-hide are read from settings once here, when the palette is built.
            // Later they are changed only by this class's save paths.
            preferredPlacement = ResolveStartupPlacement(data.Nodes);
            preferredAutoHide = PalettePresentationPolicy.LoadAutoHide();
            currentData = data;
            control = new AsdToolboxControl(
                data.Nodes,
                data.Descriptions,
                data.SearchIndex,
                data.PaletteTitle);
            control.CurrentSidebarWidth = preferredPlacement.Width;
            // A width chosen in the control is saved and applied at once. ApplyConfiguredWidth
            // skips resizing while the palette is hidden or rolled up, but the saved width is
            // still used later.
            control.SidebarWidthRequested += (_, width) => SetConfiguredWidth(width);
            control.CloseSidebarRequested += (_, _) => Close();
            control.ToggleColorStyleRequested += (_, _) => ToggleColorStyle();
            paletteSet = new PaletteSet(data.PaletteTitle)
            {
                DockEnabled = PaletteWidthSettings.EnabledDockSides,
                MinimumSize = new Size(50, 180),
                Style = ResolvePaletteStyle(),
            };
            paletteSet.SizeChanged += (_, _) => HandleSizeChanged();
            // Only Hide and Show transitions that this class did not cause, and that happen
            // outside shutdown and quit, mark a visibility check; the timer or Toggle consumes it.
            // Auto-hide is checked on every state change, behind its own guards.
            paletteSet.StateChanged += (_, args) =>
            {
                if (!isRestoringPlacement && !isApplyingConfiguredWidth && !isShuttingDown && !visibility.IsQuitting &&
                    (args.NewState == StateEventIndex.Hide || args.NewState == StateEventIndex.Show))
                {
                    visibilityCheckPending = true;
                }

                SaveAutoHidePreference();
            };
            // Stops the ticks once the control is gone.
            control.Disposed += (_, _) => presentationTimer.Stop();
            paletteSet.Add(data.PaletteTitle, control);
            return true;
        }

        /// <summary>
        /// The width comes from ResolveStartupWidth, given the menu nodes and the stored or newly
        /// set width. Height, position and dock come from the saved placement.
        /// </summary>
        private static PalettePlacement ResolveStartupPlacement(
            System.Collections.Generic.IReadOnlyList<ToolboxMenuNode> nodes)
        {
            var savedPlacement = PaletteWidthSettings.LoadPlacement();
            var startupWidth = PaletteWidthSettings.ResolveStartupWidth(
                nodes,
                PaletteWidthSettings.LoadOrInitializeWidth());
            return new PalettePlacement(
                startupWidth,
                savedPlacement.Height,
                savedPlacement.X,
                savedPlacement.Y,
                savedPlacement.Dock);
        }

        private void ApplyPreferredPlacement()
        {
            if (paletteSet == null)
            {
                return;
            }

            // Inside this flag, the resize and dock events raised below are ignored by
            // HandleSizeChanged, the StateChanged handler and the save methods.
            isRestoringPlacement = true;
            try
            {
                paletteSet.DockEnabled = PaletteWidthSettings.EnabledDockSides;
                // The palette is undocked first so that the size is applied to a floating window.
                // It is docked to the saved side afterwards unless the saved mode is "Floating".
                paletteSet.Dock = Autodesk.AutoCAD.Windows.DockSides.None;
                paletteSet.MinimumSize = new Size(50, 180);
                paletteSet.Size = new Size(preferredPlacement.Width, preferredPlacement.Height);
                paletteSet.TitleBarLocation = PaletteSetTitleBarLocation.Left;
                if (paletteSet.AutoRollUp != preferredAutoHide)
                {
                    paletteSet.AutoRollUp = preferredAutoHide;
                }

                if (preferredPlacement.Dock != "Floating")
                {
                    paletteSet.Dock = PaletteWidthSettings.ToDockSide(preferredPlacement);
                }

                paletteSet.RecalculateDockSiteLayout();
                // The width is applied again after the dock layout has been recalculated.
                CommitWidth(preferredPlacement.Width);
                if (preferredPlacement.Dock == "Floating")
                {
                    // The saved point is passed with the final size and every screen's working
                    // area, so it is resolved after the size is set.
                    paletteSet.Location = PaletteWidthSettings.ResolveFloatingLocation(
                        new Point(preferredPlacement.X, preferredPlacement.Y),
                        paletteSet.Size,
                        Screen.AllScreens.Select(screen => screen.WorkingArea).ToArray());
                }
            }
            finally
            {
                isRestoringPlacement = false;
            }
        }

        private void ShowWindow(bool created)
        {
            if (paletteSet == null)
            {
                return;
            }

            // An existing window saves any pending width, auto-hide and placement before it is
            // shown again. A new window has nothing to save and instead applies the saved
            // placement below.
            if (!created)
            {
                CommitManualWidthChange();
                SaveAutoHidePreference();
                SaveCurrentPlacement();
            }

            isRestoringPlacement = true;
            try
            {
                // Showing inside isRestoringPlacement keeps the resulting Show state change from
                // being reported to the session as a user action.
                paletteSet.Visible = true;
                if (created)
                {
                    ApplyPreferredPlacement();
                }
            }
            finally
            {
                isRestoringPlacement = false;
            }

            // From here on, size events, timer ticks and saves are active.
            presentationInitialized = true;
            presentationTimer.Start();
        }

        private static PaletteSetStyles ResolvePaletteStyle()
        {
            // With the AutoCAD title chrome enabled, the palette gets the close, auto-hide and
            // properties buttons and uses the palette name as its title. Otherwise it is only
            // snappable, with none of those buttons.
            return PaletteChromeSettings.ShowAutoCadTitleChrome
                ? PaletteSetStyles.ShowCloseButton |
                  PaletteSetStyles.ShowAutoHideButton |
                  PaletteSetStyles.ShowPropertiesMenu |
                  PaletteSetStyles.UsePaletteNameAsTitleForSingle
                : PaletteSetStyles.Snappable;
        }

        private void SetConfiguredWidth(int requestedWidth)
        {
            SaveConfiguredWidth(requestedWidth);
            ApplyConfiguredWidth();
        }

        /// <summary>
        /// Normalizes the width, persists it, then copies it into preferredPlacement and the
        /// control. If SaveWidth throws, the in-memory width stays unchanged.
        /// </summary>
        private void SaveConfiguredWidth(int requestedWidth)
        {
            var width = PaletteWidthSettings.NormalizeWidth(requestedWidth);
            PaletteWidthSettings.SaveWidth(width);
            preferredPlacement = new PalettePlacement(
                width,
                preferredPlacement.Height,
                preferredPlacement.X,
                preferredPlacement.Y,
                preferredPlacement.Dock);
            if (control is not null)
            {
                control.CurrentSidebarWidth = width;
            }
        }

        private void Close()
        {
            visibility.Close(CloseCore);
        }

        /// <summary>
        /// State is saved while the palette is still visible, because the save methods skip a
        /// palette that is neither visible nor anchored.
        /// </summary>
        private void CloseCore()
        {
            if (paletteSet != null)
            {
                CommitManualWidthChange();
                SaveAutoHidePreference();
                SaveCurrentPlacement();
                paletteSet.Visible = false;
                // Clears a flag that the hide just above may have set, so that this self-made hide
                // is not reported back to the session.
                visibilityCheckPending = false;
            }
        }

        private void ToggleColorStyle()
        {
            // The loader is expected to produce new data for the next style. Content is pushed
            // only for a different instance, but the title is always reassigned.
            ToolboxColorStyleSettings.AdvanceStyleIndex();
            var data = ToolboxDataLoader.Load();
            if (!ReferenceEquals(currentData, data))
            {
                control?.UpdateData(data.Nodes, data.Descriptions, data.SearchIndex, data.PaletteTitle);
                currentData = data;
            }

            if (paletteSet != null)
            {
                paletteSet.Text = data.PaletteTitle;
            }
        }

        private void ApplyConfiguredWidth()
        {
            // Resizing is skipped while the palette is hidden or rolled up, during shutdown, and
            // during this class's own placement or width work. The width was already saved by
            // SaveConfiguredWidth.
            if (isRestoringPlacement ||
                isApplyingConfiguredWidth ||
                paletteSet == null ||
                isShuttingDown ||
                !paletteSet.Visible ||
                paletteSet.RolledUp)
            {
                return;
            }

            isApplyingConfiguredWidth = true;
            try
            {
                // Drops any drag in progress, so it cannot later overwrite the width that was just
                // chosen.
                manualWidthChange = false;
                CommitWidth(preferredPlacement.Width);
            }
            finally
            {
                isApplyingConfiguredWidth = false;
            }
        }

        private void CommitWidth(int width)
        {
            if (paletteSet == null)
            {
                return;
            }

            // Height is kept at least 180, matching the palette's minimum size; for example, a
            // height of 120 becomes 180 while the width is set.
            var currentHeight = Math.Max(180, paletteSet.DeviceIndependentSize.Height);
            paletteSet.Size = new Size(width, (int)Math.Round(currentHeight));

            // A docked palette has its dock side set again from preferredPlacement after the
            // resize.
            if (paletteSet.Dock != Autodesk.AutoCAD.Windows.DockSides.None)
            {
                paletteSet.Dock = PaletteWidthSettings.ToDockSide(preferredPlacement);
            }
        }

        /// <summary>
        /// Timer tick. Does nothing before the first show, during shutdown or quit, during this
        /// class's own changes, or when a tick is already running.
        /// </summary>
        private void SynchronizePresentation()
        {
            if (!presentationInitialized ||
                isRestoringPlacement ||
                isApplyingConfiguredWidth ||
                isShuttingDown ||
                visibility.IsQuitting ||
                isSynchronizingPresentation ||
                paletteSet == null)
            {
                return;
            }

            isSynchronizingPresentation = true;
            try
            {
                // A drag is committed only after every mouse button is up, so intermediate widths
                // seen during the drag are never saved.
                if (manualWidthChange && PaletteWindowGeometry.GetMouseButtons() == MouseButtons.None)
                {
                    CommitManualWidthChange();
                }

                SynchronizeVisibility();
                SaveAutoHidePreference();
                SaveCurrentPlacement();
            }
            finally
            {
                isSynchronizingPresentation = false;
            }
        }

        /// <summary>
        /// Records a width during a user drag but never saves it; CommitManualWidthChange does that
        /// later. Size changes without the manual-width mouse button held are ignored.
        /// </summary>
        private void HandleSizeChanged()
        {
            if (!presentationInitialized ||
                isRestoringPlacement ||
                isApplyingConfiguredWidth ||
                isShuttingDown ||
                paletteSet == null)
            {
                return;
            }

            if (!PalettePresentationPolicy.IsManualWidthButtonDown(
                PaletteWindowGeometry.GetMouseButtons()))
            {
                return;
            }

            var floating = paletteSet.Dock == Autodesk.AutoCAD.Windows.DockSides.None;
            if (!TryGetPaletteBounds(floating, out var bounds))
            {
                return;
            }

            var cursor = Cursor.Position;
            var currentWidth = control!.Width;
            // The cursor position is checked against the palette bounds only on the first event of
            // a drag. After manualWidthChange is set, later events during the same drag skip this
            // check.
            if (!manualWidthChange &&
                !PalettePresentationPolicy.IsWidthDrag(
                    true,
                    paletteSet.Visible,
                    paletteSet.RolledUp,
                    floating,
                    cursor,
                    bounds))
            {
                return;
            }

            // Widths below 50, the palette's minimum width, are not recorded.
            if (currentWidth < 50)
            {
                return;
            }

            manualWidthChange = true;
            // The control's width is recorded, not the palette's size.
            pendingManualWidth = currentWidth;
        }

        /// <summary>
        /// Needs the control's window handle. A floating palette is measured through the handle's
        /// window, and a docked one through the control.
        /// </summary>
        private bool TryGetPaletteBounds(bool floating, out Rectangle bounds)
        {
            bounds = Rectangle.Empty;
            if (control is null || !control.IsHandleCreated)
            {
                return false;
            }

            return floating
                ? PaletteWindowGeometry.TryGetFloatingBounds(control.Handle, out bounds)
                : PaletteWindowGeometry.TryGetDockedBounds(control, out bounds);
        }

        private void CommitManualWidthChange()
        {
            if (!manualWidthChange || paletteSet == null)
            {
                return;
            }

            // The flag is cleared before any other check, so a drag is committed at most once even
            // when it is then skipped.
            manualWidthChange = false;
            if (isRestoringPlacement || isApplyingConfiguredWidth || isShuttingDown)
            {
                return;
            }

            var requestedWidth = PaletteWidthSettings.NormalizeWidth(pendingManualWidth);
            // If the normalized width equals the current preferred width (for example 300 and
            // 300), nothing is written.
            if (requestedWidth == preferredPlacement.Width)
            {
                return;
            }

            // Storage failures are ignored. SaveWidth runs before preferredPlacement is updated,
            // so a failed save leaves the old width in memory.
            try
            {
                SaveConfiguredWidth(requestedWidth);
            }
            catch (SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        private void SynchronizeVisibility()
        {
            if (!visibilityCheckPending ||
                !presentationInitialized ||
                isRestoringPlacement ||
                isApplyingConfiguredWidth ||
                isShuttingDown ||
                visibility.IsQuitting ||
                paletteSet == null)
            {
                return;
            }

            // The pending flag is consumed once, and the session receives the current Visible and
            // Anchored values.
            visibilityCheckPending = false;
            visibility.ObservePresentation(paletteSet.Visible, paletteSet.Anchored);
        }

        /// <summary>
        /// Runs once per quit. Saving errors propagate, but the session still enters quit mode in
        /// the finally block. After that, IsQuitting makes every save path return.
        /// </summary>
        public void BeginQuit()
        {
            if (isShuttingDown || visibility.IsQuitting)
            {
                return;
            }

            // The last user show or hide is reported before anything is saved.
            SynchronizeVisibility();
            try
            {
                CommitManualWidthChange();
                SaveAutoHidePreference();
                SaveCurrentPlacement();
            }
            finally
            {
                visibility.BeginQuit();
                visibilityCheckPending = false;
            }
        }

        public void CancelQuit()
        {
            // Drops any visibility change noted around the cancelled quit before the session
            // resumes.
            visibilityCheckPending = false;
            visibility.CancelQuit();
        }

        /// <summary>
        /// Skipped when the palette is neither visible nor anchored. preferredAutoHide changes only
        /// when SaveAutoHide reports success, so a failed save is tried again on a later tick.
        /// </summary>
        private void SaveAutoHidePreference()
        {
            if (!presentationInitialized ||
                isRestoringPlacement ||
                isApplyingConfiguredWidth ||
                isShuttingDown ||
                visibility.IsQuitting ||
                paletteSet == null ||
                (!paletteSet.Visible && !paletteSet.Anchored))
            {
                return;
            }

            var autoHide = paletteSet.AutoRollUp;
            if (autoHide == preferredAutoHide)
            {
                return;
            }

            if (PalettePresentationPolicy.SaveAutoHide(autoHide))
            {
                preferredAutoHide = autoHide;
            }
        }

        private void SaveCurrentPlacement()
        {
            if (!presentationInitialized ||
                isRestoringPlacement ||
                isApplyingConfiguredWidth ||
                isShuttingDown ||
                visibility.IsQuitting ||
                paletteSet == null ||
                (!paletteSet.Visible && !paletteSet.Anchored))
            {
                return;
            }

            var dock = PalettePresentationPolicy.GetDockMode(
                paletteSet.Dock != Autodesk.AutoCAD.Windows.DockSides.None,
                paletteSet.Anchored);
            // Only a visible, not rolled-up floating palette takes its location and height from
            // its actual window. Other modes keep the stored X, Y and height and update only the
            // dock mode.
            var isFloating = dock == "Floating" && paletteSet.Visible && !paletteSet.RolledUp;
            var location = new Point(preferredPlacement.X, preferredPlacement.Y);
            if (isFloating)
            {
                if (control is null ||
                    !control.IsHandleCreated ||
                    !PaletteWindowGeometry.TryGetFloatingBounds(control.Handle, out var bounds))
                {
                    // A floating palette whose bounds cannot be read saves nothing on this pass.
                    return;
                }

                location = bounds.Location;
            }

            var height = isFloating
                ? (int)Math.Round(paletteSet.DeviceIndependentSize.Height)
                : preferredPlacement.Height;
            // Width always comes from preferredPlacement, because the width is owned by the
            // configured-width path.
            var placement = PaletteWidthSettings.NormalizePlacement(new PalettePlacement(
                preferredPlacement.Width,
                height,
                location.X,
                location.Y,
                dock));
            // Compared after normalization and without width, so a write happens only when dock,
            // X, Y or height actually changes.
            if (placement.Dock == preferredPlacement.Dock &&
                placement.X == preferredPlacement.X &&
                placement.Y == preferredPlacement.Y &&
                placement.Height == preferredPlacement.Height)
            {
                return;
            }

            // Storage failures are ignored. preferredPlacement is replaced only after a successful
            // save, so a failed save is retried on a later tick.
            try
            {
                PaletteWidthSettings.SavePlacement(placement);
                preferredPlacement = placement;
            }
            catch (SecurityException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (System.IO.IOException)
            {
            }
        }

        public void Shutdown()
        {
            if (isShuttingDown)
            {
                return;
            }

            visibilityCheckPending = false;
            // Stopping the timer first prevents any further tick during or after the final save.
            presentationTimer.Stop();
            try
            {
                CommitManualWidthChange();
                SaveAutoHidePreference();
                SaveCurrentPlacement();
            }
            finally
            {
                visibility.Stop();
                // isShuttingDown is set only after the final save, because every save method
                // returns early once it is true. Set in finally, it also holds when saving throws.
                isShuttingDown = true;
                presentationTimer.Dispose();
            }
        }
    }
}
