/*
 * Assembles the toolbox's menu tree, command descriptions, search index and palette title into one
 * ToolboxData, and caches the last result in a static field under a lock. Before loading, Load
 * builds a signature from the full root path, a snapshot of each source file's size and write
 * time, and the login state. If that signature equals the cached one, the cached data is returned
 * without reparsing anything. Menu nodes come from the CSV menu when it exists, otherwise from the
 * XML menu with stored styles applied, and ToolboxFixedMenu prepends its login entry. Invalidate
 * clears the cache so the next call reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TortaRia.AsdToolbox
{
    public sealed class ToolboxData
    {
        public ToolboxData(IReadOnlyList<ToolboxMenuNode> nodes, CommandDescriptionStore descriptions, CommandSearchIndex searchIndex, string paletteTitle)
        {
            Nodes = nodes;
            Descriptions = descriptions;
            SearchIndex = searchIndex;
            PaletteTitle = paletteTitle;
        }

        public IReadOnlyList<ToolboxMenuNode> Nodes { get; }
        public CommandDescriptionStore Descriptions { get; }
        public CommandSearchIndex SearchIndex { get; }
        public string PaletteTitle { get; }
    }

    public static class ToolboxDataLoader
    {
        /// <summary>
        /// Guards reads and writes of cached. Loading itself runs outside the lock, so two callers
        /// that both miss may both load, and whichever stores last is kept.
        /// </summary>
        private static readonly object CacheLock = new object();
        private static CacheEntry cached;

        public static ToolboxData Load()
        {
            // Locates the root first, then reads the login state from the registry in the next
            // overload.
            return Load(ToolboxPaths.FindRepoRoot());
        }

        public static ToolboxData Load(string root)
        {
            return Load(root, ToolboxLoginState.Read());
        }

        public static ToolboxData Load(string root, ToolboxLoginState loginState)
        {
            var menuPath = ToolboxPaths.MenuXmlPath(root);
            var catalogPath = ToolboxPaths.CommandCatalogCsvPath(root);
            var menuCsvPath = ToolboxPaths.MenuCsvPath(root);
            var commandSearchPath = ToolboxPaths.CommandSearchCsvPath(root);
            var versionPath = ToolboxPaths.ToolboxVersionPath(root);
            // The signature is taken before loading. If a file changes while loading runs, the
            // stored signature no longer matches it, and the next call reloads.
            var signature = CreateSignature(root, menuPath, menuCsvPath, catalogPath, commandSearchPath, versionPath, loginState);
            lock (CacheLock)
            {
                // A change in any file's existence, size or write time, or in the login flag or
                // label, misses the cache.
                if (cached != null && cached.Signature.Equals(signature)) return cached.Data;
            }

            var styleStore = ToolboxMenuStyleStore.Load(menuCsvPath);
            // The CSV menu takes precedence. The XML menu is used only when no CSV exists, with
            // styles from styleStore laid over it. With neither file, the application menu is
            // empty.
            var applicationNodes = File.Exists(menuCsvPath)
                ? ToolboxCsvMenuParser.Load(menuCsvPath)
                : File.Exists(menuPath)
                    ? styleStore.ApplyTo(ToolboxMenuParser.Load(menuPath))
                    : Array.Empty<ToolboxMenuNode>();
            var nodes = ToolboxFixedMenu.Create(applicationNodes, loginState, ToolboxVersion.ReadDisplayVersion(root));
            var descriptions = CommandDescriptionStore.FromCatalog(CommandCatalog.Load(catalogPath));
            var searchIndex = CommandSearchIndex.LoadMenuCsv(commandSearchPath, styleStore);
            var paletteTitle = ToolboxCsvMenuMetadata.LoadPaletteTitle(menuCsvPath, "HS工具箱");
            var data = new ToolboxData(nodes, descriptions, searchIndex, paletteTitle);
            // Overwrites any entry, including one stored meanwhile by another caller.
            lock (CacheLock)
            {
                cached = new CacheEntry(signature, data);
            }
            return data;
        }

        public static void Invalidate()
        {
            lock (CacheLock)
            {
                cached = null;
            }
        }

        /// <summary>
        /// Paths are made absolute, so the same file reached through different relative paths gives
        /// equal snapshots.
        /// </summary>
        private static CacheSignature CreateSignature(
            string root,
            string menuPath,
            string menuCsvPath,
            string commandCatalogPath,
            string commandSearchPath,
            string versionPath,
            ToolboxLoginState loginState)
        {
            return new CacheSignature(
                Path.GetFullPath(root),
                FileSnapshot.Create(menuCsvPath),
                FileSnapshot.Create(menuPath),
                FileSnapshot.Create(commandCatalogPath),
                FileSnapshot.Create(commandSearchPath),
                FileSnapshot.Create(versionPath),
                loginState.IsLoggedIn,
                loginState.Label);
        }

        private sealed class CacheEntry
        {
            public CacheEntry(CacheSignature signature, ToolboxData data)
            {
                Signature = signature;
                Data = data;
            }

            public CacheSignature Signature { get; }
            public ToolboxData Data { get; }
        }

        private sealed class CacheSignature
        {
            public CacheSignature(string root, FileSnapshot menuCsv, FileSnapshot menuXml, FileSnapshot commandCatalog, FileSnapshot commandSearch, FileSnapshot version, bool isLoggedIn, string label)
            {
                Root = root;
                MenuCsv = menuCsv;
                MenuXml = menuXml;
                CommandCatalog = commandCatalog;
                CommandSearch = commandSearch;
                Version = version;
                IsLoggedIn = isLoggedIn;
                Label = label;
            }

            public string Root { get; }
            public FileSnapshot MenuCsv { get; }
            public FileSnapshot MenuXml { get; }
            public FileSnapshot CommandCatalog { get; }
            public FileSnapshot CommandSearch { get; }
            public FileSnapshot Version { get; }
            public bool IsLoggedIn { get; }
            public string Label { get; }

            /// <summary>
            /// Root paths compare ignoring case, but the label compares ordinally, so a label that
            /// changes only in case still forces a reload.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as CacheSignature;
                return other != null
                    && string.Equals(Root, other.Root, StringComparison.OrdinalIgnoreCase)
                    && MenuCsv.Equals(other.MenuCsv)
                    && MenuXml.Equals(other.MenuXml)
                    && CommandCatalog.Equals(other.CommandCatalog)
                    && CommandSearch.Equals(other.CommandSearch)
                    && Version.Equals(other.Version)
                    && IsLoggedIn == other.IsLoggedIn
                    && string.Equals(Label, other.Label, StringComparison.Ordinal);
            }

            /// <summary>
            /// Combines fields with the multiplier 397 in unchecked arithmetic so overflow wraps.
            /// It uses the same case rules as Equals, so equal signatures get equal hashes.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(Root);
                    hash = (hash * 397) ^ MenuCsv.GetHashCode();
                    hash = (hash * 397) ^ MenuXml.GetHashCode();
                    hash = (hash * 397) ^ CommandCatalog.GetHashCode();
                    hash = (hash * 397) ^ CommandSearch.GetHashCode();
                    hash = (hash * 397) ^ Version.GetHashCode();
                    hash = (hash * 397) ^ IsLoggedIn.GetHashCode();
                    hash = (hash * 397) ^ StringComparer.Ordinal.GetHashCode(Label);
                    return hash;
                }
            }
        }

        /// <summary>
        /// A missing file records zero length and zero ticks. Two snapshots of a missing path
        /// therefore compare equal, and a file appearing or disappearing flips Exists.
        /// </summary>
        private sealed class FileSnapshot
        {
            private FileSnapshot(string path, bool exists, long length, long lastWriteTicks)
            {
                Path = path;
                Exists = exists;
                Length = length;
                LastWriteTicks = lastWriteTicks;
            }

            public string Path { get; }
            public bool Exists { get; }
            public long Length { get; }
            public long LastWriteTicks { get; }

            public static FileSnapshot Create(string path)
            {
                var fullPath = System.IO.Path.GetFullPath(path);
                var info = new FileInfo(fullPath);
                return info.Exists
                    ? new FileSnapshot(fullPath, true, info.Length, info.LastWriteTimeUtc.Ticks)
                    : new FileSnapshot(fullPath, false, 0L, 0L);
            }

            public override bool Equals(object obj)
            {
                var other = obj as FileSnapshot;
                return other != null
                    && string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase)
                    && Exists == other.Exists
                    && Length == other.Length
                    && LastWriteTicks == other.LastWriteTicks;
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    var hash = StringComparer.OrdinalIgnoreCase.GetHashCode(Path);
                    hash = (hash * 397) ^ Exists.GetHashCode();
                    hash = (hash * 397) ^ Length.GetHashCode();
                    hash = (hash * 397) ^ LastWriteTicks.GetHashCode();
                    return hash;
                }
            }
        }
    }
}
