/*
 * Describes an update manifest: a list of files with size, UTC mtime, lowercase SHA-256 hex and a
 * mode, read and written as JSON through JavaScriptSerializer. Manifest.Parse rejects any format
 * other than 1 and validates every path, so later code only sees relative, slash-separated paths
 * without dot segments. ManifestSignature carries a key id and signature text in its own JSON.
 * UpdateRules maps an install-relative path to excluded or to a mode after normalizing slashes,
 * and adds helpers for times, hashing, hex and version ordering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TortaRia.Update
{
    public sealed class ManifestFile
    {
        /// <summary>
        /// The lowercase property names are used as the JSON keys exactly as written.
        /// </summary>
        public string path { get; set; } = "";
        public long size { get; set; }
        public string mtime { get; set; } = "";
        public string sha256 { get; set; } = "";
        public string mode { get; set; } = "normal";
        /// <summary>
        /// ScriptIgnore keeps this derived value out of the JSON. ParseExact throws FormatException
        /// unless mtime has FormatTime's exact shape, and that includes the empty default.
        /// </summary>
        [ScriptIgnore]
        public DateTime MtimeUtc => DateTime.ParseExact(mtime, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
    }

    public sealed class Manifest
    {
        public int format { get; set; } = 1;
        public string channel { get; set; } = "";
        public string version { get; set; } = "";
        public string created { get; set; } = "";
        public List<ManifestFile> files { get; set; } = new List<ManifestFile>();

        public static Manifest Parse(byte[] json)
        {
            var m = Json().Deserialize<Manifest>(Encoding.UTF8.GetString(json));
            // A JSON body without a files array leaves files null, and the whole manifest is
            // rejected.
            if (m == null || m.format != 1 || m.files == null)
                throw new InvalidDataException("更新清单格式不正确。");
            // A single bad path rejects the entire manifest rather than skipping that entry.
            foreach (var f in m.files)
                UpdateRules.CheckRelativePath(f.path);
            return m;
        }

        /// <summary>
        /// UTF8Encoding(false) writes no byte-order mark, so the bytes start directly with the
        /// JSON.
        /// </summary>
        public byte[] ToBytes() => new UTF8Encoding(false).GetBytes(Json().Serialize(this));

        /// <summary>
        /// 67108864 is 64 MiB, which raises the serializer's default length limit for large file
        /// lists. ManifestSignature uses the default limit.
        /// </summary>
        private static JavaScriptSerializer Json() => new JavaScriptSerializer { MaxJsonLength = 67108864 };
    }

    public sealed class ManifestSignature
    {
        public string keyId { get; set; } = "";
        public string signature { get; set; } = "";

        public static ManifestSignature Parse(byte[] json) =>
            new JavaScriptSerializer().Deserialize<ManifestSignature>(Encoding.UTF8.GetString(json))
            ?? throw new InvalidDataException("签名文件格式不正确。");

        public byte[] ToBytes() => new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(this));
    }

    public static class UpdateRules
    {
        public const string CustomCommandDir = "hs_用户自定义命令";
        public const string ChannelFile = "hs_lib/hs_channel.txt";
        public const string VersionFile = "hs_lib/hs_version.txt";
        public const string StateFile = "hs_lib/hs_update_state.json";

        private static readonly string[] KeepDirs =
        {
            "hs_石材加工边/",
            "hs_石材加工图块/",
            "hs_石材相关图块/",
            "hs_用户自定义图块/"
        };

        private static readonly string[] ExcludedDirs =
        {
            "hs_lib/hslayout13/",
            "hs_lib/hscad-nestplus/"
        };

        /// <summary>
        /// Case is kept. Every comparison below uses OrdinalIgnoreCase. Example: "\hs_lib\a.dll"
        /// becomes "hs_lib/a.dll".
        /// </summary>
        public static string Normalize(string relative) => relative.Replace('\\', '/').TrimStart('/');

        public static bool IsExcluded(string relative)
        {
            var p = Normalize(relative);
            var t = p.Contains("/") ? p.Substring(p.LastIndexOf('/') + 1) : p;
            if (ExcludedDirs.Any(dir => p.StartsWith(dir, StringComparison.OrdinalIgnoreCase))) return true;
            // This file name is excluded at any depth.
            if (t.Equals("hslayout13.zip", StringComparison.OrdinalIgnoreCase)) return true;
            // These name checks apply only at the root: "uninst.exe" is excluded,
            // "hs_lib/unins000.dat" is not.
            if (!p.Contains("/"))
            {
                if (t.Equals("load_tortaria.lsp", StringComparison.OrdinalIgnoreCase)
                    || t.StartsWith("unins", StringComparison.OrdinalIgnoreCase)
                    || t.EndsWith(".old", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            // The channel and state files are excluded, but VersionFile is not, so it can appear
            // in a manifest.
            return p.Equals(ChannelFile, StringComparison.OrdinalIgnoreCase)
                || p.Equals(StateFile, StringComparison.OrdinalIgnoreCase);
        }

        public static string ModeFor(string relative)
        {
            var p = Normalize(relative);
            // This is checked first, so this one DLL is Optional even though it sits under hs_lib.
            if (p.Equals("hs_lib/OpenCvSharpExtern.dll", StringComparison.OrdinalIgnoreCase)) return FileMode.Optional;
            if (p.StartsWith(CustomCommandDir + "/", StringComparison.OrdinalIgnoreCase))
            {
                // Only a .csv file directly in the custom command folder merges.
                // "hs_用户自定义命令/a.csv" gives merge, while "hs_用户自定义命令/x/a.csv" or a .txt file gives
                // keep.
                var tail = p.Substring(CustomCommandDir.Length + 1);
                return !tail.Contains("/") && tail.EndsWith(".csv", StringComparison.OrdinalIgnoreCase)
                    ? FileMode.Merge : FileMode.Keep;
            }
            if (KeepDirs.Any(dir => p.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                || p.Equals("HS工具箱自动画图格式.xlsx", StringComparison.OrdinalIgnoreCase)
                || IsUserSettings(p)) return FileMode.Keep;
            return FileMode.Normal;
        }

        private static bool IsUserSettings(string p)
        {
            if (p.Equals("hs_lib/HsSettings.json", StringComparison.OrdinalIgnoreCase)
                || p.Equals("hs_lib/HSconfig.json", StringComparison.OrdinalIgnoreCase)) return true;
            // Only .json files directly inside hs_lib/data/ count. A file in any subfolder falls
            // through to Normal.
            return p.StartsWith("hs_lib/data/", StringComparison.OrdinalIgnoreCase)
                && !p.Substring("hs_lib/data/".Length).Contains("/")
                && p.EndsWith(".json", StringComparison.OrdinalIgnoreCase);
        }

        public static void CheckRelativePath(string relative)
        {
            var p = Normalize(relative ?? "");
            // Leading slashes are already stripped, so "/a/b" passes as "a/b". "a//b", "a/" and
            // "c:x" fail on an empty segment or a colon.
            if (p.Length == 0 || p.Contains(":") || p.Split('/').Any(part => part == ".." || part == "." || part.Length == 0))
                throw new InvalidDataException("更新清单包含非法路径：" + relative);
        }

        public static string FormatTime(DateTime utc) =>
            utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

        public static string Sha256File(string path)
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(path);
            return Hex(sha.ComputeHash(fs));
        }

        public static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        public static byte[] FromHex(string hex)
        {
            // Characters that are not hex digits are dropped before pairing, so "ab:cd" and "AB
            // CD" both give {0xab, 0xcd}.
            hex = new string(hex.Where(Uri.IsHexDigit).ToArray());
            if (hex.Length % 2 != 0) throw new FormatException("十六进制长度不正确。");
            var buf = new byte[hex.Length / 2];
            for (int i = 0; i < buf.Length; i++) buf[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return buf;
        }

        public static int CompareVersions(string a, string b)
        {
            Version? va, vb;
            // A string that does not parse counts as 0.0. Version treats a missing component as
            // lower than 0, so "2" (padded to 2.0) orders before "2.0.0".
            Version.TryParse(Pad(a), out va);
            Version.TryParse(Pad(b), out vb);
            return (va ?? new Version(0, 0)).CompareTo(vb ?? new Version(0, 0));
        }

        private static string Pad(string v)
        {
            var parts = (v ?? "").Trim().Split('.').Where(p => p.Length > 0).ToList();
            while (parts.Count < 2) parts.Add("0");
            return string.Join(".", parts.Take(4));
        }
    }
}
