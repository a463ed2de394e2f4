using System;
using System.IO;

namespace TortaRia.Update.Example
{
    /// <summary>
    /// What an updater does with the library before it downloads anything: it checks the manifest
    /// against its signature and lists what the manifest holds.
    /// Usage: TortaRiaUpdateExample manifest.json manifest.sig publicKey
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: TortaRiaUpdateExample manifest.json manifest.sig base64(X).base64(Y)");
                return 2;
            }
            try
            {
                // The signature covers the manifest bytes exactly as they were read, so nothing of the
                // manifest is parsed before the check.
                byte[] manifestBytes = File.ReadAllBytes(args[0]);
                ManifestSignature signature = ManifestSignature.Parse(File.ReadAllBytes(args[1]));
                if (!UpdateSigning.Verify(args[2], manifestBytes, Convert.FromBase64String(signature.signature)))
                {
                    Console.Error.WriteLine("更新清单签名校验失败。");
                    return 1;
                }
                Manifest manifest = Manifest.Parse(manifestBytes);
                Console.WriteLine("channel " + manifest.channel + ", version " + manifest.version + ", key " + signature.keyId);
                foreach (ManifestFile file in manifest.files)
                {
                    Console.WriteLine(file.path + "\t" + file.size + "\t" + UpdateRules.ModeFor(file.path));
                }
                return 0;
            }
            catch (Exception ex) when (ex is InvalidDataException || ex is FormatException)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
