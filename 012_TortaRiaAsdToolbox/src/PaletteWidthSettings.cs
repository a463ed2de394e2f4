using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Autodesk.AutoCAD.Windows;
using Microsoft.Win32;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// The palette's width and placement, kept per user under the toolbox's registry key. Widths
    /// are clamped to 50-1200 and heights to at least 180, the palette's minimum size. The dock is
    /// "Floating" for an undocked palette, otherwise the name of a dock side ("Left").
    /// </summary>
    public static class PaletteWidthSettings
    {
        private const string RegistryPath = @"Software\TortaRia\AsdToolbox";
        private const string WidthValueName = "PaletteWidthV1";
        private const string HeightValueName = "PaletteHeightV1";
        private const string XValueName = "PaletteXV1";
        private const string YValueName = "PaletteYV1";
        private const string DockValueName = "PaletteDockV1";
        private const int MinimumWidth = 50;
        private const int MaximumWidth = 1200;
        private const int MinimumHeight = 180;

        public static PalettePlacement DefaultPlacement { get; } = new PalettePlacement(130, 600, 0, 0, "Left");

        public static DockSides EnabledDockSides => DockSides.Left | DockSides.Right;

        public static int NormalizeWidth(int width) => Compatibility.Clamp(width, MinimumWidth, MaximumWidth);

        public static PalettePlacement NormalizePlacement(PalettePlacement placement)
        {
            var dock = string.IsNullOrWhiteSpace(placement.Dock) ? DefaultPlacement.Dock : placement.Dock.Trim();
            return new PalettePlacement(
                NormalizeWidth(placement.Width),
                Math.Max(MinimumHeight, placement.Height),
                placement.X,
                placement.Y,
                dock);
        }

        /// <summary>
        /// The saved width; on the first run the default is saved and returned. A registry failure
        /// gives the default.
        /// </summary>
        public static int LoadOrInitializeWidth()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key?.GetValue(WidthValueName) is int width) return NormalizeWidth(width);
                    key?.SetValue(WidthValueName, DefaultPlacement.Width, RegistryValueKind.DWord);
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return DefaultPlacement.Width;
        }

        /// <summary>
        /// The width the palette opens with: the saved width within the allowed range.
        /// </summary>
        public static int ResolveStartupWidth(IReadOnlyList<ToolboxMenuNode> nodes, int savedWidth) => NormalizeWidth(savedWidth);

        public static void SaveWidth(int width)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue(WidthValueName, NormalizeWidth(width), RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Height, position and dock as saved; missing values take the default placement's, and a
        /// registry failure gives the default placement. The width is read by LoadOrInitializeWidth.
        /// </summary>
        public static PalettePlacement LoadPlacement()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    return NormalizePlacement(new PalettePlacement(
                        DefaultPlacement.Width,
                        key?.GetValue(HeightValueName) is int height ? height : DefaultPlacement.Height,
                        key?.GetValue(XValueName) is int x ? x : DefaultPlacement.X,
                        key?.GetValue(YValueName) is int y ? y : DefaultPlacement.Y,
                        key?.GetValue(DockValueName) as string ?? DefaultPlacement.Dock));
                }
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            return DefaultPlacement;
        }

        /// <summary>
        /// Saves height, position and dock. Registry failures are thrown to the caller.
        /// </summary>
        public static void SavePlacement(PalettePlacement placement)
        {
            var normalized = NormalizePlacement(placement);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                key.SetValue(HeightValueName, normalized.Height, RegistryValueKind.DWord);
                key.SetValue(XValueName, normalized.X, RegistryValueKind.DWord);
                key.SetValue(YValueName, normalized.Y, RegistryValueKind.DWord);
                key.SetValue(DockValueName, normalized.Dock, RegistryValueKind.String);
            }
        }

        /// <summary>
        /// The dock side named by the placement; a name that is no single enabled side docks left.
        /// </summary>
        public static DockSides ToDockSide(PalettePlacement placement)
        {
            return Enum.TryParse(placement.Dock, true, out DockSides side) && side != DockSides.None && (EnabledDockSides & side) == side
                ? side
                : DockSides.Left;
        }

        /// <summary>
        /// Keeps a saved floating position on the screen it was on. A position on no current
        /// screen moves to the first working area; either way the window is moved inside that
        /// area as far as its size allows.
        /// </summary>
        public static Point ResolveFloatingLocation(Point location, Size size, Rectangle[] workingAreas)
        {
            if (workingAreas == null || workingAreas.Length == 0) return location;
            var area = Array.Find(workingAreas, candidate => candidate.Contains(location));
            if (area.IsEmpty) area = workingAreas[0];
            var x = Math.Max(area.Left, Math.Min(location.X, area.Right - size.Width));
            var y = Math.Max(area.Top, Math.Min(location.Y, area.Bottom - size.Height));
            return new Point(x, y);
        }
    }
}
