/*
 * Hosts an AutoCAD extension that toggles a toolbox palette through the HS and HSREFRESH commands,
 * together with the search, CSV parsing, DPI, width and visibility rules that palette relies on.
 * Commands wires AutoCAD's idle and quit events to one shared static palette, so that startup
 * restore waits for an active document and quit handling stops further visibility changes.
 * CommandSearchIndex turns a catalog or a menu CSV into keyword-searchable menu nodes.
 * PalettePresentationPolicy, DockedPaletteWidthGuard and PaletteVisibilitySession decide when a
 * configured width is enforced or a manual drag is kept, and whether the palette opens or stays
 * hidden. Settings are read from and written to HKCU as DWORD values, and a read that fails falls
 * back to a default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Microsoft.Win32;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace TortaRia.AsdToolbox
{
    /// <summary>
    /// AutoCAD calls Initialize when the assembly loads and Terminate when it unloads; all state is
    /// static, so every instance shares the one palette and the one list of subscriptions.
    /// </summary>
    public sealed class Commands : IExtensionApplication
    {
        /// <summary>
        /// The single palette instance that every command, idle handler and quit handler acts on.
        /// </summary>
        private static readonly AsdToolboxPalette Palette = new AsdToolboxPalette();
        private static bool initialized;
        /// <summary>
        /// Keeps each event and delegate pair added through reflection so the identical delegate
        /// can be removed again later; a freshly created delegate would not match the stored one.
        /// </summary>
        private static readonly List<Tuple<EventInfo, Delegate>> QuitSubscriptions = new List<Tuple<EventInfo, Delegate>>();

        public void Initialize()
        {
            // Repeated Initialize calls leave the existing subscriptions in place instead of
            // adding duplicates.
            if (initialized)
            {
                return;
            }

            try
            {
                // Quit events are bound by name through reflection, so a missing event throws
                // rather than failing to compile; BeginQuit and QuitWillStart both go to the same
                // handler.
                SubscribeQuitEvent("BeginQuit", "OnBeginQuit");
                SubscribeQuitEvent("QuitWillStart", "OnBeginQuit");
                SubscribeQuitEvent("QuitAborted", "OnQuitAborted");
                Application.Idle += RestoreOnIdle;
                initialized = true;
            }
            catch
            {
                // Rolls back the quit events already added before the failure, so a retried
                // Initialize starts from an empty list.
                UnsubscribeQuitEvents();
                throw;
            }
        }

        public void Terminate()
        {
            // Clears the flag first so a later Initialize subscribes again, then detaches the
            // handlers before shutting the palette down.
            initialized = false;
            Application.Idle -= RestoreOnIdle;
            UnsubscribeQuitEvents();
            Palette.Shutdown();
        }

        [CommandMethod("HS")]
        public void ShowAsdToolbox()
        {
            Palette.Toggle();
        }

        [CommandMethod("HSREFRESH")]
        public void RefreshAsdToolbox()
        {
            Palette.Refresh();
        }

        /// <summary>
        /// Runs on every idle tick until the palette no longer reports a pending startup; it then
        /// removes itself, so once restore is done the cost is one check.
        /// </summary>
        private static void RestoreOnIdle(object sender, EventArgs args)
        {
            if (!Palette.StartupPending)
            {
                Application.Idle -= RestoreOnIdle;
                return;
            }

            var document = Application.DocumentManager.MdiActiveDocument;
            // With no active document there is no editor to report to yet, so the handler stays
            // attached and tries again on a later idle tick.
            if (document == null)
            {
                return;
            }

            try
            {
                Palette.RestoreStartup();
            }
            catch (System.Exception ex)
            {
                // A failed restore is reported in the command line instead of being thrown out of
                // the idle event; if startup is still pending the handler stays attached and
                // retries.
                document.Editor.WriteMessage("\nHS 侧边栏恢复失败，可执行 HS 重试：" + ex.Message);
            }

            // Checked again after the attempt because a successful restore clears the pending
            // gate.
            if (!Palette.StartupPending)
            {
                Application.Idle -= RestoreOnIdle;
            }
        }

        private static void OnBeginQuit(object sender, EventArgs args)
        {
            Palette.BeginQuit();
        }

        private static void OnQuitAborted(object sender, EventArgs args)
        {
            Palette.CancelQuit();
        }

        private static void SubscribeQuitEvent(string eventName, string handlerName)
        {
            EventInfo eventInfo = typeof(Application).GetEvent(eventName)
                ?? throw new InvalidOperationException("Missing AutoCAD event: " + eventName);
            // The handler must be a private static method of Commands with a signature that fits
            // the event's delegate type, or CreateDelegate throws.
            MethodInfo method = typeof(Commands).GetMethod(handlerName, BindingFlags.Static | BindingFlags.NonPublic);
            Delegate handler = Delegate.CreateDelegate(eventInfo.EventHandlerType, method);
            eventInfo.AddEventHandler(null, handler);
            QuitSubscriptions.Add(Tuple.Create(eventInfo, handler));
        }

        private static void UnsubscribeQuitEvents()
        {
            foreach (Tuple<EventInfo, Delegate> subscription in QuitSubscriptions)
            {
                subscription.Item1.RemoveEventHandler(null, subscription.Item2);
            }
            QuitSubscriptions.Clear();
        }
    }

    /// <summary>
    /// Keyword search over an immutable list of commands; every result is a leaf menu node whose
    /// style comes from the style store.
    /// </summary>
    public sealed class CommandSearchIndex
    {
        private const int DefaultLimit = 30;
        /// <summary>
        /// A one-character query matches many entries, so its results are capped at 12 even when
        /// the caller passes a larger limit.
        /// </summary>
        private const int SingleCharacterLimit = 12;
        private readonly IReadOnlyList<SearchCommand> commands;
        private readonly ToolboxMenuStyleStore styleStore;

        private CommandSearchIndex(IReadOnlyList<SearchCommand> commands, ToolboxMenuStyleStore styleStore)
        {
            this.commands = commands;
            this.styleStore = styleStore;
        }

        public static CommandSearchIndex Load(string path)
        {
            return Load(path, ToolboxMenuStyleStore.Empty);
        }

        public static CommandSearchIndex Load(string path, ToolboxMenuStyleStore styleStore)
        {
            return FromCatalog(CommandCatalog.Load(path), styleStore);
        }

        public static CommandSearchIndex LoadMenuCsv(string path)
        {
            return LoadMenuCsv(path, ToolboxMenuStyleStore.Empty);
        }

        /// <summary>
        /// A missing file or a file with only blank lines yields an empty index rather than an
        /// error.
        /// </summary>
        public static CommandSearchIndex LoadMenuCsv(string path, ToolboxMenuStyleStore styleStore)
        {
            if (!File.Exists(path))
            {
                return new CommandSearchIndex(Array.Empty<SearchCommand>(), styleStore);
            }
            // Blank lines are dropped before the header is read, so the first non-blank line is
            // always taken as the header row.
            List<string> lines = WindowsTextDecoder.ReadAllLines(path).Where(line => !string.IsNullOrWhiteSpace(line)).ToList();
            if (lines.Count == 0) return new CommandSearchIndex(Array.Empty<SearchCommand>(), styleStore);
            IReadOnlyDictionary<string, int> headers = ToolboxCsvMenuMetadata.CreateHeaderMap(lines[0]);
            var result = new List<SearchCommand>();
            foreach (string line in lines.Skip(1))
            {
                IReadOnlyList<string> fields = CsvLineParser.Split(line);
                string fullPath = ToolboxCsvMenuMetadata.FirstValue(headers, fields, "完整路径", "FullPath", "Path");
                string command = ToolboxCsvMenuMetadata.FirstValue(headers, fields, "命令", "Command", "Cmd");
                // Rows without both a path and a command are skipped; each kept row uses its full
                // path as both title and search path.
                if (!string.IsNullOrWhiteSpace(fullPath) && !string.IsNullOrWhiteSpace(command))
                {
                    // Marked path-only, so a CSV entry is matched against its full path alone and
                    // not against its command text.
                    result.Add(new SearchCommand(fullPath, command, string.Empty, fullPath, true));
                }
            }
            return new CommandSearchIndex(result, styleStore);
        }

        public static CommandSearchIndex FromCatalog(CommandCatalog catalog)
        {
            return FromCatalog(catalog, ToolboxMenuStyleStore.Empty);
        }

        public static CommandSearchIndex FromCatalog(CommandCatalog catalog, ToolboxMenuStyleStore styleStore)
        {
            // Maps catalog fields as description to title, alias to short command, command to full
            // command and category to path; these entries are searched across all four fields.
            return new CommandSearchIndex(catalog.Entries.Select(entry => new SearchCommand(entry.Description, entry.Alias, entry.Command, entry.Category, false)).ToList(), styleStore);
        }

        public IReadOnlyList<ToolboxMenuNode> Search(string query, int limit = DefaultLimit)
        {
            string trimmed = query.Trim();
            if (trimmed.Length == 0)
            {
                return Array.Empty<ToolboxMenuNode>();
            }

            // Example: query "a" with the default limit 30 gives 12 results at most, while "ab"
            // gives up to 30.
            int maxResults = trimmed.Length == 1 ? Math.Min(limit, SingleCharacterLimit) : limit;
            string[] keywords = Compatibility.SplitKeywords(trimmed);
            if (keywords.Length == 0)
            {
                return Array.Empty<ToolboxMenuNode>();
            }

            // Every keyword has to match somewhere in the entry (AND), e.g. "line dim" keeps only
            // entries containing both; order follows the source list and Take stops at the cap.
            return commands.Where(command => keywords.All(keyword => command.Contains(keyword))).Take(maxResults).Select(command => new ToolboxMenuNode(command.DisplayTitle, command.Command, Array.Empty<ToolboxMenuNode>(), styleStore.Find(command.Title, command.Command, command.Path), "")).ToList();
        }

        public int Count { get { return commands.Count; } }

        private sealed class SearchCommand
        {
            public SearchCommand(string title, string command, string fullCommand, string path, bool searchPathOnly)
            {
                Title = title;
                Command = command;
                FullCommand = fullCommand;
                Path = path;
                SearchPathOnly = searchPathOnly;
            }

            public string Title { get; }

            public string Command { get; }

            public string FullCommand { get; }

            public string Path { get; }

            public bool SearchPathOnly { get; }

            /// <summary>
            /// Menu text shows the title followed by the command, for example "Title -- CMD".
            /// </summary>
            public string DisplayTitle { get { return Title + " -- " + Command; } }

            public bool Contains(string keyword)
            {
                // Ordinal, case-insensitive substring test; a path-only entry skips its title and
                // command fields.
                if (SearchPathOnly) return ContainsIgnoreCase(Path, keyword);
                return ContainsIgnoreCase(Title, keyword) || ContainsIgnoreCase(Command, keyword) || ContainsIgnoreCase(FullCommand, keyword) || ContainsIgnoreCase(Path, keyword);
            }

            private static bool ContainsIgnoreCase(string value, string keyword)
            {
                return value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }
    }

    internal static class Compatibility
    {
        private const int EmSetCueBanner = 5377;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        public static float Clamp(float value, float min, float max) => Math.Min(Math.Max(value, min), max);
        public static int Ceiling(float value) => (int)Math.Ceiling(value);
        /// <summary>
        /// Splits on spaces only, so a tab inside the query stays part of one keyword; repeated
        /// spaces produce no empty keywords.
        /// </summary>
        public static string[] SplitKeywords(string query) => query.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(keyword => keyword.Trim()).Where(keyword => keyword.Length > 0).ToArray();
        // EM_SETCUEBANNER places the cue text inside the existing search box without adding a second control.
        public static void SetPlaceholder(TextBox textBox, string text) { try { SendMessage(textBox.Handle, EmSetCueBanner, IntPtr.Zero, text); } catch (TypeLoadException) { } }
    }

    /// <summary>
    /// Splits a single CSV line on commas outside double quotes; a doubled quote inside quotes
    /// becomes one literal quote, and quote characters are never copied into the field.
    /// </summary>
    internal static class CsvLineParser
    {
        public static IReadOnlyList<string> Split(string line)
        {
            var fields = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            for (int index = 0; index < line.Length; index++)
            {
                char character = line[index];
                if (character == '"')
                {
                    // Example: the line a,"b,""c""" yields two fields, a and b,"c"; the doubled
                    // quotes are each collapsed and the comma inside the quotes is kept.
                    if (quoted && index + 1 < line.Length && line[index + 1] == '"') { current.Append('"'); index++; }
                    else quoted = !quoted;
                }
                else if (character == ',' && !quoted) { fields.Add(current.ToString()); current.Clear(); }
                else current.Append(character);
            }
            // The last field is always added, so an empty line yields one empty field and a
            // trailing comma yields an empty final field.
            fields.Add(current.ToString());
            return fields;
        }
    }

    public static class DescriptionPopupPolicy
    {
        public static bool ShouldClosePopupsBeforeDescription(ToolboxMenuNode node)
        {
            // Loads runtime settings on every call; callers that already hold settings can use the
            // second overload to skip the reload.
            return ShouldClosePopupsBeforeDescription(node, ToolboxRuntimeSettings.Load());
        }

        public static bool ShouldClosePopupsBeforeDescription(ToolboxMenuNode node, ToolboxRuntimeSettings settings)
        {
            // Open popups close before a description is shown only for leaf nodes, and only when
            // child menus are not set to stay open.
            return !settings.KeepChildMenusOpen && !node.IsGroup;
        }

        public static bool ShouldClosePopupsForOutsideClick(ToolboxRuntimeSettings settings)
        {
            return !settings.KeepChildMenusOpen;
        }

        public static bool ShouldCloseDescriptionForOutsideClick(ToolboxRuntimeSettings settings)
        {
            return !settings.KeepDescriptionOpen;
        }
    }

    /// <summary>
    /// Subclasses a palette host window and keeps its width at whatever the callback returns; a
    /// null from the callback turns enforcement off.
    /// </summary>
    internal sealed class DockedPaletteWidthGuard : NativeWindow, IDisposable
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowBounds { public int Left; public int Top; public int Right; public int Bottom; }
        [StructLayout(LayoutKind.Sequential)]
        private struct WindowPosition { public IntPtr Window; public IntPtr InsertAfter; public int X; public int Y; public int Width; public int Height; public uint Flags; }
        private readonly Func<int?> requestedWidth;
        private bool correcting;
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out WindowBounds bounds);
        [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int width, int height, uint flags);
        public DockedPaletteWidthGuard(Func<int?> requestedWidth) { this.requestedWidth = requestedWidth; }
        /// <summary>
        /// Re-attaching the same handle does nothing; switching releases the old window first, and
        /// a zero handle just detaches.
        /// </summary>
        public void Attach(IntPtr handle) { if (Handle == handle) return; if (Handle != IntPtr.Zero) ReleaseHandle(); if (handle != IntPtr.Zero) AssignHandle(handle); }
        protected override void WndProc(ref Message message)
        {
            // The host recalculates the palette width before repainting, so the request
            // must be applied while the pending geometry is still mutable.
            if (message.Msg == 0x0046 && message.LParam != IntPtr.Zero)
            {
                var position = (WindowPosition)Marshal.PtrToStructure(message.LParam, typeof(WindowPosition));
                const uint NoSize = 0x0001;
                // Only size-bearing changes of at least 50 pixels wide are rewritten; moves
                // without a size and collapsed states pass through unchanged.
                if ((position.Flags & NoSize) == 0 && position.Width >= 50 && position.Height > 0)
                {
                    int? expected = requestedWidth();
                    if (expected.HasValue && position.Width != expected.Value)
                    {
                        position.Width = expected.Value;
                        // Writing the edited structure back into LParam lets the host apply the
                        // requested width instead of its own.
                        Marshal.StructureToPtr(position, message.LParam, false);
                    }
                }
            }
            base.WndProc(ref message);
            const uint WindowPosChanged = 0x0047;
            // Applies the width after the fact when the host changed it anyway; the correcting
            // flag stops the SetWindowPos call below from re-entering this correction through its
            // own change message.
            if (message.Msg == WindowPosChanged && !correcting)
            {
                int? expected = requestedWidth();
                WindowBounds bounds;
                if (expected.HasValue && GetWindowRect(Handle, out bounds) && bounds.Right - bounds.Left >= 50 && bounds.Right - bounds.Left != expected.Value)
                {
                    correcting = true;
                    try
                    {
                        // The named resize-only flag set is meant to alter width alone, keeping
                        // the current position and height.
                        const uint resizeOnlyFlags = 0x0002 | 0x0004 | 0x0010 | 0x0020 | 0x0400;
                        SetWindowPos(Handle, IntPtr.Zero, 0, 0, expected.Value, bounds.Bottom - bounds.Top, resizeOnlyFlags);
                    }
                    finally { correcting = false; }
                }
            }
        }
        public void Dispose() { if (Handle != IntPtr.Zero) ReleaseHandle(); }
    }

    /// <summary>
    /// Maps a base point size and a DPI scale to a font size; the scale is clamped to 1..3 and the
    /// size is divided by it, never dropping below the minimum.
    /// </summary>
    public static class DpiFontScaler
    {
        public const float DefaultMinFontSize = 6.0f;
        public static float ScaleFontSize(float baseSize, float dpiScale, float minSize = DefaultMinFontSize)
        {
            // Example: 12pt at scale 1.5 gives 8pt; 8pt at scale 2 gives 4pt, raised to the 6pt
            // minimum; a zero or negative base returns the minimum.
            if (baseSize <= 0f) return minSize;
            float dpiScaleClamped = Compatibility.Clamp(dpiScale, 1f, 3.0f);
            float scaled = baseSize / dpiScaleClamped;
            return Math.Max(minSize, scaled);
        }
        public static float GetDpiScale(Control control)
        {
            if (control == null) return 1f;
            // 96 DPI counts as scale 1, so 144 DPI gives 1.5; results are clamped to 1..3.
            using (Graphics graphics = control.CreateGraphics()) return Compatibility.Clamp(graphics.DpiX / 96f, 1f, 3.0f);
        }
        public static float GetScreenDpiScale(Control control)
        {
            // AutoCAD's palette host still starts at the primary monitor before CurrentDpi can be trusted.
            if (control == null) return 1f;
            try { using (Graphics graphics = control.CreateGraphics()) return Compatibility.Clamp(graphics.DpiX / 96f, 1f, 3.0f); }
            catch { return GetDpiScale(control); }
        }
        public static float GetPrimaryScreenDpiScale()
        {
            // Measures DPI through a temporary form; any failure falls back to scale 1.
            try { using (var form = new Form()) using (Graphics graphics = form.CreateGraphics()) return Compatibility.Clamp(graphics.DpiX / 96f, 1f, 3.0f); }
            catch { return 1f; }
        }
        public static Font CreateFont(string family, float baseSize, FontStyle style, float dpiScale) { return new Font(family, ScaleFontSize(baseSize, dpiScale), style, GraphicsUnit.Point); }
        public static void ApplyTo(Control root, float dpiScale)
        {
            if (root == null) return;
            ApplyFont(root, dpiScale);
            // Walks the whole control tree depth-first, parent before children.
            foreach (Control child in root.Controls) ApplyTo(child, dpiScale);
        }
        private static void ApplyFont(Control control, float dpiScale)
        {
            Font font = control.Font;
            // A control inheriting its parent's font already shows the scaled font.
            if (font == null || control.Parent != null && ReferenceEquals(font, control.Parent.Font)) return;
            control.Font = new Font(font.FontFamily, ScaleFontSize(font.SizeInPoints, dpiScale), font.Style, GraphicsUnit.Point);
        }
    }

    public static class PaletteChromeSettings
    {
        public static bool ShowAutoCadTitleChrome { get { return true; } }
        public static string AutoCadChromeTitle { get { return "HS"; } }
    }

    public static class PalettePresentationPolicy
    {
        /// <summary>
        /// Once the middle button is released, timer-driven width actions wait for this many
        /// milliseconds.
        /// </summary>
        public const int MiddleButtonReleaseGuardDurationMs = 750;
        private const string RegistryPath = @"Software\TortaRia\AsdToolbox";
        private const string AutoHideValueName = "PaletteAutoHideV1";
        /// <summary>
        /// Only a stored integer 1 means enabled; a missing value or any other type reads as
        /// disabled.
        /// </summary>
        public static bool ReadAutoHide(object value) { return value is int && (int)value == 1; }
        // The toolbox runs inside the AutoCAD process. Only its own foreground
        // process may report mouse state; other desktop applications stay out of scope.
        public static bool ShouldObserveMouseInput(uint currentProcess, uint foregroundProcess) { return foregroundProcess != 0 && foregroundProcess == currentProcess; }
        public static MouseButtons CombineMouseButtons(MouseButtons observed, bool physicalLeftDown, bool physicalMiddleDown, bool physicalRightDown)
        {
            if (physicalLeftDown) observed |= MouseButtons.Left;
            if (physicalMiddleDown) observed |= MouseButtons.Middle;
            if (physicalRightDown) observed |= MouseButtons.Right;
            return observed;
        }
        /// <summary>
        /// Aligns only while no mouse button is down and the content width is already within one
        /// pixel of the configured width.
        /// </summary>
        public static bool ShouldAlignDockedWidthOnTimer(MouseButtons mouseButtons, double contentWidth, int configuredWidth) { return mouseButtons == MouseButtons.None && Math.Abs(contentWidth - configuredWidth) < 1.0; }
        public static bool ShouldRestoreConfiguredWidthOnTimer(MouseButtons mouseButtons, bool manualWidthChange, bool restoreWindowActive, bool visible, bool rolledUp, double contentWidth, int configuredWidth) { return mouseButtons == MouseButtons.None && !manualWidthChange && restoreWindowActive && ShouldRestoreWidth(visible, rolledUp, contentWidth, configuredWidth); }
        /// <summary>
        /// Example: 0 to 749 ms after release defers; 750 or a negative elapsed time does not.
        /// </summary>
        public static bool ShouldDeferAfterMiddleButtonRelease(int elapsedMilliseconds) { return elapsedMilliseconds >= 0 && elapsedMilliseconds < MiddleButtonReleaseGuardDurationMs; }
        // A detached but anchored palette keeps the docked mode.
        public static string GetDockMode(bool docked, bool anchored) { return docked || anchored ? "Left" : "Floating"; }
        /// <summary>
        /// Only a left button with no other button held counts as a manual width drag.
        /// </summary>
        public static bool IsManualWidthButtonDown(MouseButtons mouseButtons) { return mouseButtons == MouseButtons.Left; }
        public static bool IsWidthDrag(bool leftButtonDown, bool visible, bool rolledUp, bool floating, Point cursor, Rectangle bounds)
        {
            const int width_drag_edge_tolerance = 10;
            const int width_drag_vertical_inset = 8;
            const int minimum_drag_width = 50;
            if (!leftButtonDown || !visible || rolledUp || bounds.Width < minimum_drag_width ||
                cursor.Y < bounds.Top + width_drag_vertical_inset || cursor.Y > bounds.Bottom - width_drag_vertical_inset) return false;
            // Example: bounds from X 0 to 300 and cursor X 305 is within 10 pixels of the right
            // edge and counts; the left edge counts only when floating, and the top and bottom 8
            // pixels never count.
            return Math.Abs(cursor.X - bounds.Right) <= width_drag_edge_tolerance ||
                (floating && Math.Abs(cursor.X - bounds.Left) <= width_drag_edge_tolerance);
        }
        /// <summary>
        /// Reads as left button down and either near the edge, or the width changed together with a
        /// size change or a host moving under the cursor.
        /// </summary>
        public static bool ShouldCaptureManualWidth(bool leftButtonDown, bool sizeChanged, bool nearEdge, bool hostMovedUnderCursor, bool widthChanged) { return leftButtonDown && (nearEdge || widthChanged && (sizeChanged || hostMovedUnderCursor)); }
        public static bool IsDockedHostDragged(Rectangle bounds, int previousWidth, Point cursor)
        {
            if (previousWidth <= 0 || bounds.Width == previousWidth || cursor.Y < bounds.Top + 8 || cursor.Y > bounds.Bottom - 8) return false;
            // Example: Left 0, width 320, previous width 300 gives edges 300 and 320, so a cursor
            // X from 280 to 330 counts as dragging the docked host.
            int previousRight = bounds.Left + Math.Min(bounds.Width, previousWidth);
            int currentRight = bounds.Left + Math.Max(bounds.Width, previousWidth);
            return cursor.X >= previousRight - 20 && cursor.X <= currentRight + 10;
        }
        public static int ResolveManualWidth(int configuredWidth, int contentWidth, int hostWidth, int borderWidth)
        {
            // Example: host 310 with border 4 measures 306; with configured and content width both
            // 300 it returns 306, otherwise the content width is kept.
            int measuredWidth = hostWidth - borderWidth;
            return measuredWidth >= 50 && measuredWidth != configuredWidth && contentWidth == configuredWidth
                ? measuredWidth : contentWidth;
        }
        // On release, use the physical edge under the cursor so small drags keep their final width.
        public static int ResolveReleasedDockWidth(Rectangle bounds, Point cursor, int currentWidth, int configuredWidth, bool recentResize)
        {
            // Without a recent resize, or with the cursor outside the rows or more than max(12,
            // half the width) from the right edge, the current width stays.
            if (!recentResize || cursor.Y < bounds.Top + 8 || cursor.Y > bounds.Bottom - 8 || Math.Abs(cursor.X - bounds.Right) > Math.Max(12, bounds.Width / 2)) return currentWidth;
            // Example: Left 0 and a release at X 282 gives 280, which is normalized unless it is
            // below 50 or equals the configured width.
            int releasedWidth = cursor.X - bounds.Left - 2;
            return releasedWidth >= 50 && releasedWidth != configuredWidth ? PaletteWidthSettings.NormalizeWidth(releasedWidth) : currentWidth;
        }
        /// <summary>
        /// Widths under 50 are treated as collapsed and are never restored; a difference under one
        /// pixel counts as equal.
        /// </summary>
        public static bool ShouldRestoreWidth(bool visible, bool rolledUp, double currentWidth, int configuredWidth) { return visible && !rolledUp && currentWidth >= 50 && Math.Abs(currentWidth - configuredWidth) >= 1.0; }
        /// <summary>
        /// A missing key reads as null and so as disabled; security, access and IO errors also
        /// return false.
        /// </summary>
        public static bool LoadAutoHide() { try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) return ReadAutoHide(key?.GetValue(AutoHideValueName)); } catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { } catch (IOException) { } return false; }
        /// <summary>
        /// Stored as DWORD 1 or 0; returns false when the key cannot be created or written.
        /// </summary>
        public static bool SaveAutoHide(bool enabled) { try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) { if (key == null) return false; key.SetValue(AutoHideValueName, enabled ? 1 : 0, RegistryValueKind.DWord); return true; } } catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { } catch (IOException) { } return false; }
    }

    /// <summary>
    /// Tracks whether the palette should be open and persists each change through the callback; a
    /// startup gate, a reentrancy flag and the quit state decide which requests are ignored.
    /// </summary>
    public sealed class PaletteVisibilitySession
    {
        private readonly bool startupOpen;
        private readonly Action<bool> persist;
        private bool changing;
        private bool stopped;
        // Keep this gate until ApplicationIdle has acquired the document editor.
        public bool StartupPending { get; private set; } = true;
        public PaletteVisibilitySession(bool startupOpen, Action<bool> persist) { this.startupOpen = startupOpen; this.persist = persist; }
        public bool IsOpen { get; private set; }
        public bool IsQuitting { get; private set; }
        public void Restore(Action show)
        {
            // Runs once at most: it clears the pending gate even when the saved startup state
            // keeps the palette closed.
            if (!StartupPending || IsQuitting || stopped) return;
            StartupPending = false;
            if (startupOpen) Show(show);
        }
        public void Show(Action show) { Apply(true, show); }
        public void Close(Action hide) { Apply(false, hide); }
        /// <summary>
        /// Chooses the action from the current state, so hide runs when open and show runs when
        /// closed.
        /// </summary>
        public void Toggle(Action show, Action hide) { Apply(!IsOpen, IsOpen ? hide : show); }
        public void ObservePresentation(bool visible, bool anchored)
        {
            bool presented = visible || anchored;
            // Adopts visibility changes made outside this class, such as the host closing the
            // palette; it ignores them during its own transitions and writes only when the state
            // actually differs.
            if (StartupPending || changing || IsQuitting || stopped || presented == IsOpen) return;
            IsOpen = presented;
            persist(presented);
        }
        public void BeginQuit() { IsQuitting = true; }
        /// <summary>
        /// Stop is final: once stopped, a cancelled quit still leaves the session blocked.
        /// </summary>
        public void CancelQuit() { if (!stopped) IsQuitting = false; }
        public void Stop()
        {
            stopped = true;
            IsQuitting = true;
            StartupPending = false;
        }
        private void Apply(bool open, Action updateWindow)
        {
            // An explicit show or close also ends the startup gate, so a later Restore no longer
            // changes the window.
            if (changing || IsQuitting || stopped) return;
            StartupPending = false;
            changing = true;
            // IsOpen and the saved value change only after the window update returns; if it
            // throws, both keep their previous values.
            try { updateWindow(); IsOpen = open; persist(open); }
            // Preserve the last saved explicit state if AutoCAD rejects the transition.
            finally { changing = false; }
        }
    }

    public static class PaletteVisibilitySettings
    {
        private const string RegistryPath = @"Software\TortaRia\AsdToolbox";
        private const string ValueName = "PaletteVisibleV1";
        private const string StartupAutoHideValueName = "StartupAutoHideV1";
        /// <summary>
        /// Anything except a stored integer 0, including a missing value, reads as visible.
        /// </summary>
        public static bool Read(object value) { return !(value is int) || (int)value != 0; }
        public static bool ReadStartupAutoHide(object value) { return value is int && (int)value == 1; }
        public static bool ResolveStartupOpen(bool startupAutoHide) { return !startupAutoHide; }
        /// <summary>
        /// Registry errors yield true, so the palette defaults to visible.
        /// </summary>
        public static bool Load() { try { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath)) return Read(key?.GetValue(ValueName)); } catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { } catch (IOException) { } return true; }
        // The startup state follows only the startup auto-hide setting, while the
        // saved visibility remains the manual preference.
        public static bool LoadStartupOpen() { return ResolveStartupOpen(LoadStartupAutoHide()); }
        public static bool LoadStartupAutoHide()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                    return ReadStartupAutoHide(key?.GetValue(StartupAutoHideValueName));
            }
            catch (System.Security.SecurityException) { }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
            // Errors and missing values mean no startup auto-hide, which makes the palette open at
            // startup.
            return false;
        }
        public static bool Save(bool visible) { return SaveValue(ValueName, visible); }
        public static bool SaveStartupAutoHide(bool enabled) { return SaveValue(StartupAutoHideValueName, enabled); }
        private static bool SaveValue(string name, bool enabled)
        {
            // Writes a DWORD 1 or 0 under the toolbox key; returns false if the key cannot be
            // created or the write fails.
            try { using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath)) { if (key == null) return false; key.SetValue(name, enabled ? 1 : 0, RegistryValueKind.DWord); return true; } }
            catch (System.Security.SecurityException) { } catch (UnauthorizedAccessException) { } catch (IOException) { } return false;
        }
    }

    public sealed class PalettePlacement
    {
        public PalettePlacement(int width, int height, int x, int y, string dock)
        {
            Width = width;
            Height = height;
            X = x;
            Y = y;
            // A null dock mode is stored as an empty string, so readers never see null.
            Dock = dock ?? string.Empty;
        }
        public int Width { get; }
        public int Height { get; }
        public int X { get; }
        public int Y { get; }
        public string Dock { get; }
    }
}
