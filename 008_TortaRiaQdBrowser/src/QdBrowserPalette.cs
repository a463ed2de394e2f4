/*
 * Wraps a QdBrowserControl in an AutoCAD PaletteSet, which is created lazily on first use and can
 * be docked at the right or left edge or floated. Callers subscribe to the control's events
 * through this class. The record-loading methods pass data to the control and then resize the
 * palette to the table's preferred width. The floating choice is stored as "1" or "0" under a
 * current-user registry key. ToggleFloating writes it and ShowDockedRight reads it, and
 * QdBrowserSettings uses the same key path for its own values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.AutoCAD.Windows;

namespace TortaRia.QdBrowser
{
    public sealed class QdBrowserPalette
    {
        /// <summary>
        /// Lower bound for the palette height when fitting to content, and the height of a newly
        /// created palette.
        /// </summary>
        private const int DefaultHeight = 480;
        /// <summary>
        /// Null until EnsurePalette first runs; members that only read it treat null as hidden and
        /// not floating.
        /// </summary>
        private PaletteSet paletteSet;
        private readonly QdBrowserControl control = new QdBrowserControl();
        private const string RegistryPath = @"Software\SelraVex\TALLALOR";
        private const string FloatingValue = "Floating";
        /// <summary>
        /// Extra width added to the preferred table width whenever the palette floats.
        /// </summary>
        private const int FloatingTitleBarWidth = 24;

        public QdBrowserPalette()
        {
            // A close request only hides the palette, so the same PaletteSet and control are
            // reused by the next Show.
            control.ClosePanelRequested += delegate { Hide(); };
            control.FloatToggleRequested += delegate
            {
                ToggleFloating();
            };
        }

        public bool IsFloating
        {
            // False before the palette exists, so the first ToggleFloating call always floats.
            get { return paletteSet != null && paletteSet.Dock == DockSides.None; }
        }

        public void ToggleFloating()
        {
            bool floating = !IsFloating;
            // The preference is written before the layout changes, so the next ShowDockedRight
            // opens in the newly chosen mode.
            SaveFloatingPreference(floating);
            if (floating) Float(center: true);
            else { EnsurePalette().Dock = DockSides.Right; FitToContentWidth(); }
            control.SetFloatingState(floating);
        }

        private void Float(bool center)
        {
            PaletteSet ps = EnsurePalette();
            ps.Visible = true;
            ps.Dock = DockSides.None;
            // Falls back to a 1600x900 area when there is no primary screen. For example, a
            // 1920x1040 work area and a 900 preferred table width give w = min(1880, 924) = 924.
            Rectangle wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1600, 900);
            int w = Math.Min(wa.Width - 40, control.GetPreferredTableWidth() + FloatingTitleBarWidth);
            // Height is at least 560 and leaves a 40-pixel margin: from a 480-high palette in a
            // 1040-high area, h = min(1000, 560) = 560, and the centred left edge is (1920 - 924)
            // / 2 = 498.
            int h = Math.Min(wa.Height - 40, Math.Max(ps.Size.Height, 560));
            ps.Size = new Size(w, h);
            if (center) ps.Location = new Point(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2);
            control.RefreshTableLayout();
        }

        private static bool LoadFloatingPreference()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    // A missing key, a missing or non-string value, or any registry error all read
                    // as docked.
                    return (key?.GetValue(FloatingValue) as string) == "1";
                }
            }
            catch (Exception) { return false; }
        }

        private static void SaveFloatingPreference(bool floating)
        {
            try
            {
                // CreateSubKey makes the key if needed; any exception is swallowed, so a failure
                // only loses the remembered mode.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegistryPath))
                    key?.SetValue(FloatingValue, floating ? "1" : "0");
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Each event here passes add and remove straight to the inner control, so handlers are
        /// held by the control and this class keeps no list.
        /// </summary>
        public event EventHandler<QdRecord> RecordActivated
        {
            add { control.RecordActivated += value; }
            remove { control.RecordActivated -= value; }
        }
        public event EventHandler SettingsRequested
        {
            add { control.SettingsRequested += value; }
            remove { control.SettingsRequested -= value; }
        }
        public event EventHandler<QdTableSnapshot> ExportToCadRequested
        {
            add { control.ExportToCadRequested += value; }
            remove { control.ExportToCadRequested -= value; }
        }
        public event EventHandler ThemeToggleRequested
        {
            add { control.ThemeToggleRequested += value; }
            remove { control.ThemeToggleRequested -= value; }
        }
        public void ApplySettings(QdBrowserSettings settings)
        {
            control.ApplySettings(settings);
        }
        public event EventHandler<QdTableSnapshot> ExportToExcelRequested
        {
            add { control.ExportToExcelRequested += value; }
            remove { control.ExportToExcelRequested -= value; }
        }
        public event EventHandler<QdOrderExport> CopyToOrderRequested
        {
            add { control.CopyToOrderRequested += value; }
            remove { control.CopyToOrderRequested -= value; }
        }
        public void Show()
        {
            EnsurePalette().Visible = true;
        }

        public void ShowDockedRight()
        {
            PaletteSet ps = EnsurePalette();
            // Captured before Visible is set to true, so a palette that is already floating and
            // visible keeps its position instead of being re-centred.
            bool wasFloating = IsFloating && ps.Visible;
            ps.Visible = true;
            bool floating = LoadFloatingPreference();
            if (floating)
            {
                if (!wasFloating) Float(center: true);
            }
            else ps.Dock = DockSides.Right;
            control.SetFloatingState(floating);
        }

        public void Hide()
        {
            if (paletteSet != null) paletteSet.Visible = false;
        }
        public void FitToContentWidth()
        {
            // Nothing to size before the palette has been created.
            if (paletteSet == null) return;
            // Height never shrinks below 480. For example, a 300-high docked palette with a 900
            // preferred width becomes 900x480, or 924x480 when floating.
            int height = Math.Max(paletteSet.Size.Height, DefaultHeight);
            int width = control.GetPreferredTableWidth() + (IsFloating ? FloatingTitleBarWidth : 0);
            paletteSet.Size = new Size(width, height);
            control.RefreshTableLayout();
        }

        private PaletteSet EnsurePalette()
        {
            if (paletteSet == null)
            {
                // Docking is allowed only at the left and right edges; the minimum size stops the
                // table from collapsing.
                paletteSet = new PaletteSet("清单对单列表")
                {
                    Style = PaletteSetStyles.ShowPropertiesMenu |
                            PaletteSetStyles.ShowAutoHideButton |
                            PaletteSetStyles.ShowCloseButton,
                    MinimumSize = new Size(420, 240),
                    Size = new Size(820, DefaultHeight),
                    DockEnabled = DockSides.Right | DockSides.Left
                };
                // Runs once, so the single control instance stays inside the same palette for its
                // whole life.
                paletteSet.Add("清单", control);
            }

            return paletteSet;
        }

        public void SetRecords(IEnumerable<QdRecord> records)
        {
            control.SetRecords(records);
            // Resized after loading, because the preferred width depends on the new records.
            FitToContentWidth();
        }

        public void SetRecords(IEnumerable<QdRecord> records, QdTableSettings settings)
        {
            control.SetRecords(records, settings);
            FitToContentWidth();
        }
        public event EventHandler<QdRowEditRequest> RowEditRequested
        {
            add { control.RowEditRequested += value; }
            remove { control.RowEditRequested -= value; }
        }
        public event EventHandler<QdManualRowChangeRequest> ManualRowChangeRequested
        {
            add { control.ManualRowChangeRequested += value; }
            remove { control.ManualRowChangeRequested -= value; }
        }
        /// <summary>
        /// Stored on the control, not here; reading or assigning it goes straight through.
        /// </summary>
        public Func<bool> EditableReloadRequested { get { return control.EditableReloadRequested; } set { control.EditableReloadRequested = value; } }
        public void Notify(string message) { control.Notify(message); }
        public void ReloadRecords(IEnumerable<QdRecord> records, QdTableSettings settings)
        {
            control.ReloadRecords(records, settings);
            // Unlike SetRecords, this keeps the current palette size and only redoes the table
            // layout.
            control.RefreshTableLayout();
        }
        public void SetModelRecords(IEnumerable<QdRecord> records, string title = "")
        {
            control.SetModelRecords(records, title);
            FitToContentWidth();
        }
    }
}
