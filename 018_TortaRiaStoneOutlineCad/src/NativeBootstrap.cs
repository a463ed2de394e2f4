/*
 * Makes sure the OpenCvSharpExtern native module is loaded at most once before image code runs.
 * NativeBootstrap supplies Windows steps as delegates: find an already loaded module by name, find
 * the packaged copy in one of three folders beside the assembly, read a loaded module's path, and
 * load a file. NativeBootstrapSession runs them under a lock. A module already in the process is
 * adopted only when its file is byte-identical to the packaged one; otherwise the packaged copy is
 * loaded. Success caches the handle, while a failure caches nothing, so the next call tries again.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace TortaRia.StoneOutline.Cad {
/// <summary>Sole owner of native-image dependency compatibility.</summary>
public static class NativeBootstrap {
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr reserved, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string moduleName);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetModuleFileName(IntPtr module, StringBuilder filename, int size);

    private static readonly NativeBootstrapSession Session = new NativeBootstrapSession(
        () => GetModuleHandle("OpenCvSharpExtern.dll"),
        FindPackaged,
        LoadedPath,
        LoadPackaged);

    /// <summary>
    /// On other platforms the check is skipped entirely.
    /// </summary>
    public static void Ensure() { if (Environment.OSVersion.Platform == PlatformID.Win32NT) Session.Ensure(); }
    private static string FindPackaged() {
        string root = Path.GetDirectoryName(typeof(NativeBootstrap).Assembly.Location);
        var candidates = new[] {
            Path.Combine(root, "OpenCvSharpExtern.dll"),
            Path.Combine(root, "dll", "x64", "OpenCvSharpExtern.dll"),
            Path.Combine(root, "runtimes", "win-x64", "native", "OpenCvSharpExtern.dll")
        };
        // Candidates are tried in order and the first existing file wins.
        var path = candidates.FirstOrDefault(File.Exists);
        if (path == null) throw new FileNotFoundException("缺少 OpenCvSharpExtern.dll，请保留整个插件文件夹后再 NETLOAD。");
        return path;
    }
    private static string LoadedPath(IntPtr module) {
        var value = new StringBuilder(32768);
        uint length = GetModuleFileName(module, value, value.Capacity);
        // A result of 0 is a failure, and a result equal to the buffer size means the path was cut
        // off; both throw rather than compare against the wrong file.
        if (length == 0 || length >= value.Capacity)
            throw new InvalidOperationException("读取已加载 OpenCV 的路径失败；本次未加载其他版本，请重启 CAD 后重试。");
        return value.ToString();
    }
    private static IntPtr LoadPackaged(string path) {
        // Search only the DLL's own directory and the default system directories so that the
        // exact packaged companion DLLs cannot be replaced by a PATH entry.
        var library = LoadLibraryEx(
            path, IntPtr.Zero, 0x00001000 | 0x00000100);
        if (library == IntPtr.Zero) throw new Win32Exception(
            Marshal.GetLastWin32Error(), "加载图像原生依赖失败，请检查完整插件文件夹和 Visual C++ 2015–2022 x64 运行库。");
        return library;
    }
}
/// <summary>Loads the packaged native module once, or verifies an already loaded one.</summary>
internal sealed class NativeBootstrapSession {
    private readonly Func<IntPtr> findExisting;
    private readonly Func<string> findPackaged;
    private readonly Func<IntPtr, string> modulePath;
    private readonly Func<string, IntPtr> load;
    private IntPtr library;
    private readonly object gate = new object();

    internal NativeBootstrapSession(Func<IntPtr> findExisting, Func<string> findPackaged,
        Func<IntPtr, string> modulePath, Func<string, IntPtr> load) {
        this.findExisting = findExisting; this.findPackaged = findPackaged;
        this.modulePath = modulePath; this.load = load;
    }

    internal void Ensure() {
        lock (gate) {
            // Once a handle is stored, later calls return without touching the file system.
            if (library != IntPtr.Zero) return;
            var existing = findExisting();
            string packaged = findPackaged();
            // The packaged file must exist even when a module is already loaded, because it is the
            // reference for the comparison.
            if (!File.Exists(packaged)) throw new FileNotFoundException("缺少本插件的 OpenCV 依赖文件。", packaged);
            if (existing != IntPtr.Zero) {
                // An already loaded module is never reloaded; accept it only when its
                // content is identical to this plugin's DLL.
                string actual = modulePath(existing);
                if (!File.Exists(actual)) throw new FileNotFoundException("已加载 OpenCV 的文件路径不可读取。", actual);
                using (var expectedStream = File.OpenRead(packaged))
                using (var actualStream = File.OpenRead(actual))
                using (var hash = SHA256.Create()) {
                    // Lengths are compared first, so files of different size skip hashing; files
                    // of equal size must also have matching SHA-256 digests.
                    if (expectedStream.Length != actualStream.Length ||
                        !hash.ComputeHash(expectedStream).SequenceEqual(hash.ComputeHash(actualStream)))
                        throw new InvalidOperationException(
                            "当前 CAD 已加载不同版本的 OpenCV。" + Environment.NewLine + "已加载：" + actual +
                            Environment.NewLine + "本插件依赖：" + packaged +
                            Environment.NewLine + "请统一依赖版本后重新启动 CAD；本次未替换已加载模块。");
                }
                library = existing;
            } else {
                var loaded = load(packaged);
                // A zero handle from the loader delegate counts as failure and leaves library
                // unset, so a later call retries.
                if (loaded == IntPtr.Zero) throw new InvalidOperationException("图像原生依赖加载未返回有效句柄。");
                library = loaded;
            }
        }
    }
}
}
