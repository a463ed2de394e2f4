using System;
using System.Security.Cryptography;

namespace TortaRia.Update
{
    /// <summary>
    /// Keys are NIST P-256 with SHA-256; the public key is text "base64(X).base64(Y)".
    /// </summary>
    public static class UpdateSigning
    {
        /// <summary>
        /// Q is supplied with D so the public key string is checked to belong to the private scalar
        /// when the key is imported.
        /// </summary>
        public static byte[] Sign(byte[] privateD, string publicKey, byte[] data)
        {
            var (x, y) = SplitPublic(publicKey);
            using var ecdsa = ECDsa.Create(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                D = privateD,
                Q = new ECPoint { X = x, Y = y }
            });
            return ecdsa.SignData(data, HashAlgorithmName.SHA256);
        }

        public static bool Verify(string publicKey, byte[] data, byte[] signature)
        {
            // Malformed keys or signatures report false instead of throwing, so a caller sees one
            // failure path.
            try
            {
                var (x, y) = SplitPublic(publicKey);
                using var ecdsa = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = x, Y = y }
                });
                return ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }

        public static (byte[] privateD, string publicKey) Generate()
        {
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var p = ecdsa.ExportParameters(true);
            // Export with private parameters so D is present; the public half uses the same
            // dot-separated form SplitPublic reads.
            return (p.D!, Convert.ToBase64String(p.Q.X!) + "." + Convert.ToBase64String(p.Q.Y!));
        }

        private static (byte[] x, byte[] y) SplitPublic(string publicKey)
        {
            var parts = publicKey.Trim().Split('.');
            if (parts.Length != 2) throw new FormatException("公钥格式不正确。");
            return (Convert.FromBase64String(parts[0]), Convert.FromBase64String(parts[1]));
        }
    }

    /// <summary>
    /// Mode strings stored in ManifestFile.mode; the values are what appear in the JSON.
    /// </summary>
    public static class FileMode
    {
        public const string Normal = "normal";
        public const string Optional = "optional";
        public const string Keep = "keep";
        public const string Merge = "merge";
    }
}
