using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TortaRia.Update;
using Xunit;

namespace TortaRia.Tests
{
    public class UpdateLibraryTests
    {
        private static Manifest Sample(string path) => new Manifest
        {
            channel = "001",
            version = "1.2.3",
            files =
            {
                new ManifestFile { path = "hs_lib/TortaRia.dll", size = 10, mtime = "" },
                new ManifestFile { path = path, size = 20 },
            },
        };

        private static (int code, string output) RunExample(Manifest manifest, Func<byte[], byte[]> change)
        {
            var (d, key) = UpdateSigning.Generate();
            byte[] bytes = manifest.ToBytes();
            var signature = new ManifestSignature { keyId = "k1", signature = Convert.ToBase64String(UpdateSigning.Sign(d, key, bytes)) };
            string dir = Path.Combine(Path.GetTempPath(), "tortaria-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The signature always covers the unchanged bytes and only the file written to disk
            // goes through the change, so any altered content must fail verification.
            File.WriteAllBytes(Path.Combine(dir, "manifest.json"), change(bytes));
            File.WriteAllBytes(Path.Combine(dir, "manifest.sig"), signature.ToBytes());
            // The folder name of the plugin directory picks the example built in the same
            // configuration.
            string configuration = new DirectoryInfo(Host.PluginDirectory).Name;
            string example = Path.Combine(Host.RepositoryRoot, "004_TortaRiaUpdate", "example", "bin", configuration, "TortaRiaUpdateExample.exe");
            // The public key goes on the command line, and the manifest and signature are found
            // relative to the working directory.
            var start = new ProcessStartInfo("mono", "\"" + example + "\" manifest.json manifest.sig " + key)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void ExampleListsASignedManifestAndRefusesAChangedOne()
        {
            var good = RunExample(Sample("hs_用户自定义命令/a.csv"), b => b);
            Assert.Equal(0, good.code);
            // The first line holds channel, version and key ID. Each file then gets one line of
            // path, size and mode, separated by tabs, in manifest order.
            Assert.Equal("channel 001, version 1.2.3, key k1\nhs_lib/TortaRia.dll\t10\tnormal\nhs_用户自定义命令/a.csv\t20\tmerge\n", good.output);

            // Only the version is edited and the path stays legal, so the signature check is the
            // only thing that can fail.
            var changed = RunExample(Sample("a.dll"), b => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(b).Replace("1.2.3", "1.2.4")));
            Assert.Equal((1, "更新清单签名校验失败。\n"), changed);

            // This manifest is correctly signed, so the refusal here comes from the path check
            // alone.
            var climbing = RunExample(Sample("hs_lib/../../evil.dll"), b => b);
            Assert.Equal((1, "更新清单包含非法路径：hs_lib/../../evil.dll\n"), climbing);
        }

        [Fact]
        public void ManifestRoundTripsWithoutTheComputedTime()
        {
            string json = Encoding.UTF8.GetString(Sample("a.dll").ToBytes());
            Manifest back = Manifest.Parse(Encoding.UTF8.GetBytes(json));

            // MtimeUtc is computed and must not be serialized, even though the mtime field is.
            Assert.DoesNotContain("MtimeUtc", json);
            Assert.Equal(new[] { "hs_lib/TortaRia.dll", "a.dll" }, back.files.Select(f => f.path));
            // Any format number other than 1 is rejected on parsing.
            Assert.Throws<InvalidDataException>(() => Manifest.Parse(Encoding.UTF8.GetBytes(json.Replace("\"format\":1", "\"format\":2"))));
        }

        [Fact]
        public void SignatureVerifiesOnlyForItsDataAndKey()
        {
            var (d, key) = UpdateSigning.Generate();
            var (_, other) = UpdateSigning.Generate();
            byte[] data = Encoding.UTF8.GetBytes("manifest");
            byte[] signature = UpdateSigning.Sign(d, key, data);

            Assert.Equal(64, signature.Length);
            Assert.True(UpdateSigning.Verify(key, data, signature));
            Assert.False(UpdateSigning.Verify(key, Encoding.UTF8.GetBytes("manifesT"), signature));
            Assert.False(UpdateSigning.Verify(other, data, signature));
            // A truncated signature gives false rather than an exception, and so does a malformed
            // key. Signing with a key that does not match d throws.
            Assert.False(UpdateSigning.Verify(key, data, signature.Take(63).ToArray()));
            Assert.False(UpdateSigning.Verify("no.key", data, signature));
            Assert.ThrowsAny<Exception>(() => UpdateSigning.Sign(d, other, data));
        }

        [Theory]
        [InlineData("a/../b")]
        [InlineData("C:/x.dll")]
        [InlineData("a//b")]
        [InlineData("./a")]
        [InlineData("")]
        public void RelativePathsThatLeaveTheFolderAreRefused(string path)
        {
            Assert.Throws<InvalidDataException>(() => UpdateRules.CheckRelativePath(path));
        }

        [Theory]
        [InlineData("load_tortaria.lsp", true)]
        [InlineData("x/load_tortaria.lsp", false)]
        [InlineData("unins000.exe", true)]
        [InlineData("hs_lib\\hslayout13\\a.dat", true)]
        [InlineData("hs_lib/hs_channel.txt", true)]
        [InlineData("hs_lib/hs_version.txt", false)]
        public void ExcludedPaths(string path, bool excluded)
        {
            // The top-level file counts only at the root, while backslashes separate folders the
            // same way slashes do.
            Assert.Equal(excluded, UpdateRules.IsExcluded(path));
        }

        [Theory]
        [InlineData("hs_lib/OpenCvSharpExtern.dll", "optional")]
        [InlineData("hs_用户自定义命令/定义.csv", "merge")]
        [InlineData("hs_用户自定义命令/sub/定义.csv", "keep")]
        [InlineData("hs_石材加工边/a.dwg", "keep")]
        [InlineData("hs_lib/data/a.json", "keep")]
        [InlineData("hs_lib/data/sub/a.json", "normal")]
        [InlineData("hs_lib/TortaRia.dll", "normal")]
        public void FileModes(string path, string mode)
        {
            // Depth matters: a CSV directly under the user-command folder is merged and a deeper
            // one is kept. Under hs_lib/data, only direct children are kept.
            Assert.Equal(mode, UpdateRules.ModeFor(path));
        }

        [Fact]
        public void VersionsCompareByNumberAndTimesFormatInUtc()
        {
            // Components compare as numbers, a missing component counts as zero, and a non-numeric
            // version sorts lowest.
            Assert.True(UpdateRules.CompareVersions("1.10", "1.9") > 0);
            Assert.Equal(0, UpdateRules.CompareVersions("3", "3.0"));
            Assert.True(UpdateRules.CompareVersions("abc", "0.1") < 0);
            Assert.Equal("2024-01-02T03:04:05Z", UpdateRules.FormatTime(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
        }
    }
}
