/*
 * Opens a folder in Windows Explorer with chosen files highlighted, using shell32 item ID lists.
 * Paths are first filtered by ShellFolderSelection.Prepare. The folder and each remaining file are
 * then parsed into item ID lists and passed to SHOpenFolderAndSelectItems. Each list is freed in
 * the finally block whether or not the call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CaldaTor;

public static class WindowsShellFolderSelector
{
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHParseDisplayName(
        string name,
        IntPtr bindingContext,
        out IntPtr itemIdList,
        uint attributesIn,
        out uint attributesOut);

    [DllImport("shell32.dll")]
    private static extern int SHOpenFolderAndSelectItems(
        IntPtr folderItemIdList,
        uint itemCount,
        [MarshalAs(UnmanagedType.LPArray)] IntPtr[] itemIdLists,
        uint flags);

    [DllImport("shell32.dll")]
    private static extern void ILFree(IntPtr itemIdList);

    public static bool OpenAndSelect(string folderPath, IEnumerable<string> files)
    {
        var selected = ShellFolderSelection.Prepare(folderPath, files);
        if (selected.Length == 0)
            return false;

        var folderItem = IntPtr.Zero;
        var itemIds = new List<IntPtr>();
        try
        {
            uint ignored;
            // A nonzero HRESULT or a null pointer means the folder could not be resolved, so
            // nothing is opened.
            if (SHParseDisplayName(folderPath, IntPtr.Zero, out folderItem, 0, out ignored) != 0
                || folderItem == IntPtr.Zero)
            {
                return false;
            }

            foreach (var path in selected)
            {
                IntPtr itemId;
                // Files that fail to parse are left out instead of aborting the whole selection.
                if (SHParseDisplayName(path, IntPtr.Zero, out itemId, 0, out ignored) == 0
                    && itemId != IntPtr.Zero)
                    itemIds.Add(itemId);
            }

            // If no file could be parsed, nothing is opened; the finally block still frees the
            // folder's ID list.
            if (itemIds.Count == 0)
                return false;

            // Returns true only when the shell call reports success with a zero HRESULT.
            return SHOpenFolderAndSelectItems(folderItem, (uint)itemIds.Count, itemIds.ToArray(), 0) == 0;
        }
        finally
        {
            // Each parsed ID list is owned here and released with ILFree, including after the
            // early returns above.
            foreach (var itemId in itemIds)
                if (itemId != IntPtr.Zero)
                    ILFree(itemId);
            if (folderItem != IntPtr.Zero)
                ILFree(folderItem);
        }
    }
}
