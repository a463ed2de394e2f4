/*
 * Signs and verifies byte data with ECDSA over P-256 and SHA-256 through BouncyCastle, with keys
 * passed as text. Generate produces a 32-byte private scalar and a public key string. Sign parses
 * that string and only signs with a private scalar that matches it. Verify parses the same string
 * form, and a malformed key or base64 makes it return false instead of throwing. FileMode holds
 * the mode strings that manifest entries carry.
 */
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace TortaRia.Update
{
    /// <summary>
    /// Keys are NIST P-256 with SHA-256; the public key is text "base64(X).base64(Y)" and a
    /// signature is r||s, 32 bytes each. The curve work is BouncyCastle's, as Mono has no ECDsa.
    /// </summary>
    public static class UpdateSigning
    {
        /// <summary>
        /// The PLAIN variant reads and writes the raw r||s form, not a DER structure, so a
        /// signature is just the two fixed-length halves.
        /// </summary>
        private const string Algorithm = "SHA-256withPLAIN-ECDSA";
        private static readonly ECDomainParameters P256 = ECDomainParameters.LookupName("P-256");

        public static byte[] Sign(byte[] privateD, string publicKey, byte[] data)
        {
            var q = PublicKey(publicKey).Q;
            var key = new ECPrivateKeyParameters(new BigInteger(1, privateD), P256);
            // Multiplying the generator by D gives the public point for this private key, so a
            // private key paired with the wrong public string throws here before anything is
            // signed.
            if (!P256.G.Multiply(key.D).Equals(q)) throw new CryptographicException("公钥与私钥不匹配。");
            var signer = SignerUtilities.GetSigner(Algorithm);
            signer.Init(true, key);
            signer.BlockUpdate(data, 0, data.Length);
            return signer.GenerateSignature();
        }

        public static bool Verify(string publicKey, byte[] data, byte[] signature)
        {
            // Only ArgumentException (a point off the curve) and FormatException (not exactly two
            // parts, or bad base64) are turned into false; any other exception passes to the
            // caller.
            try
            {
                var signer = SignerUtilities.GetSigner(Algorithm);
                signer.Init(false, PublicKey(publicKey));
                signer.BlockUpdate(data, 0, data.Length);
                return signer.VerifySignature(signature);
            }
            catch (ArgumentException) { return false; }
            catch (FormatException) { return false; }
        }

        public static (byte[] privateD, string publicKey) Generate()
        {
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(P256, new SecureRandom()));
            var pair = generator.GenerateKeyPair();
            var q = ((ECPublicKeyParameters)pair.Public).Q;
            // D and both coordinates are 32 bytes; the public half uses the same dot-separated form
            // SplitPublic reads.
            return (BigIntegers.AsUnsignedByteArray(32, ((ECPrivateKeyParameters)pair.Private).D),
                Convert.ToBase64String(q.AffineXCoord.GetEncoded()) + "." + Convert.ToBase64String(q.AffineYCoord.GetEncoded()));
        }

        /// <summary>
        /// A point that is not on the curve throws ArgumentException.
        /// </summary>
        private static ECPublicKeyParameters PublicKey(string publicKey)
        {
            var (x, y) = SplitPublic(publicKey);
            // BigInteger(1, bytes) reads the bytes as unsigned big-endian, so a coordinate whose
            // first byte has its high bit set is not taken as negative.
            return new ECPublicKeyParameters(P256.Curve.CreatePoint(new BigInteger(1, x), new BigInteger(1, y)), P256);
        }

        private static (byte[] x, byte[] y) SplitPublic(string publicKey)
        {
            // Trim lets a key read from a text file with a trailing newline still split into
            // exactly two parts.
            var parts = publicKey.Trim().Split('.');
            if (parts.Length != 2) throw new FormatException("公钥格式不正确。");
            return (Convert.FromBase64String(parts[0]), Convert.FromBase64String(parts[1]));
        }
    }

    /// <summary>
    /// These values match ManifestFile.mode and are what UpdateRules.ModeFor returns for a path.
    /// </summary>
    public static class FileMode
    {
        public const string Normal = "normal";
        public const string Optional = "optional";
        public const string Keep = "keep";
        public const string Merge = "merge";
    }
}
