/*
 * Protects byte payloads with Windows DPAPI for the current user, converts strings to ANSI bytes,
 * sets placeholder text on text boxes, and reads and checks signed license tokens. `Dpapi` calls
 * crypt32, kernel32 and user32 directly on Win32NT and falls back to the managed `ProtectedData`
 * class elsewhere. A `LicenseToken` is built from a parsed JSON root by `LicenseToken.Parse` and
 * exposes its claims as typed properties. `LicenseVerifier` is built from a PEM public key and
 * checks that the token's signature matches a fresh serialization of those claims. The only
 * long-lived state is the verifier's RSA key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Localization;

namespace Licensing
{
    internal static class Dpapi
    {
        /// <summary>
        /// Passed as dwFlags so DPAPI never shows a prompt; when a prompt would be needed, the call
        /// fails and the code below throws.
        /// </summary>
        private const uint CryptProtectUIForbidden = 1u;
        /// <summary>
        /// Code page 0 selects the system's active ANSI code page.
        /// </summary>
        private const uint CpAcp = 0u;
        /// <summary>
        /// Edit-control message that sets the grey placeholder text shown while the box is empty.
        /// </summary>
        private const int EmSetCueBanner = 5377;

        /// <summary>
        /// The output can only be unprotected by the same user with the same entropy bytes.
        /// </summary>
        public static byte[] Protect(byte[] payload, byte[] entropy)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return ProtectedData.Protect(payload, entropy, DataProtectionScope.CurrentUser);
            return CryptProtect(payload, entropy, false);
        }

        /// <summary>
        /// The entropy must be byte-for-byte the array used when protecting, or decryption fails
        /// with a CryptographicException.
        /// </summary>
        public static byte[] Unprotect(byte[] protectedPayload, byte[] entropy)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return ProtectedData.Unprotect(protectedPayload, entropy, DataProtectionScope.CurrentUser);
            return CryptProtect(protectedPayload, entropy, true);
        }

        public static byte[] ToAnsiBytes(string value)
        {
            // An empty string would make WideCharToMultiByte return 0, which the check below
            // treats as an error, so it is answered here first.
            if (value.Length == 0)
            {
                return Array.Empty<byte>();
            }
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return Encoding.Default.GetBytes(value);

            // With a null buffer and size 0, this first call only reports how many bytes the
            // conversion needs.
            int byteCount = WideCharToMultiByte(
                CpAcp,
                0,
                value,
                value.Length,
                null,
                0,
                IntPtr.Zero,
                IntPtr.Zero);

            if (byteCount <= 0)
            {
                // SetLastError = true on the import is what makes GetLastWin32Error meaningful
                // here.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }

            byte[] bytes = new byte[byteCount];
            // Second call fills a buffer sized exactly by the first call.
            WideCharToMultiByte(
                CpAcp,
                0,
                value,
                value.Length,
                bytes,
                byteCount,
                IntPtr.Zero,
                IntPtr.Zero);

            return bytes;
        }

        /// <summary>
        /// Shared by Protect and Unprotect: it copies input and entropy into unmanaged blobs, calls
        /// the DPAPI function, then copies the result back into a managed array.
        /// </summary>
        private static byte[] CryptProtect(byte[] payload, byte[] entropy, bool unprotect)
        {
            DataBlob inputBlob = DataBlob.FromBytes(payload);
            DataBlob entropyBlob = DataBlob.FromBytes(entropy);
            // Starts with a zero Data pointer so the finally block only frees output that DPAPI
            // actually allocated.
            DataBlob outputBlob = default;

            try
            {
                bool succeeded = unprotect
                    ? CryptUnprotectData(
                        ref inputBlob,
                        IntPtr.Zero,
                        ref entropyBlob,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        CryptProtectUIForbidden,
                        ref outputBlob)
                    : CryptProtectData(
                        ref inputBlob,
                        null,
                        ref entropyBlob,
                        IntPtr.Zero,
                        IntPtr.Zero,
                        CryptProtectUIForbidden,
                        ref outputBlob);

                if (!succeeded)
                {
                    throw new System.Security.Cryptography.CryptographicException(Marshal.GetLastWin32Error());
                }

                // The copy is taken before the finally block releases the native output buffer.
                var result = new byte[outputBlob.Size];
                Marshal.Copy(outputBlob.Data, result, 0, outputBlob.Size);
                return result;
            }
            finally
            {
                // Runs on success and on throw; the input blobs came from AllocHGlobal and are
                // freed with FreeHGlobal, while the output is released with LocalFree.
                inputBlob.Free();
                entropyBlob.Free();

                if (outputBlob.Data != IntPtr.Zero)
                {
                    LocalFree(outputBlob.Data);
                }
            }
        }

        /// <summary>
        /// Reading textBox.Handle creates the window, so the cue is sent at once only when a handle
        /// already exists; otherwise it waits for HandleCreated.
        /// </summary>
        public static void BindCueBanner(TextBox textBox, string text)
        {
            void ApplyCue()
            {
                // wParam 1 keeps the cue visible while the box has focus; a missing user32 DLL or
                // entry point is ignored, leaving the box without cue text.
                try { SendMessage(textBox.Handle, EmSetCueBanner, (IntPtr)1, text); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
            }

            if (textBox.IsHandleCreated)
            {
                ApplyCue();
            }
            else
            {
                // The handler stays subscribed, so the cue is sent again each time the handle is
                // recreated.
                textBox.HandleCreated += (_, _) => ApplyCue();
            }
        }

        [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptProtectData(
            ref DataBlob pDataIn,
            string? szDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            uint dwFlags,
            ref DataBlob pDataOut);

        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptUnprotectData(
            ref DataBlob pDataIn,
            IntPtr szDataDescr,
            ref DataBlob pOptionalEntropy,
            IntPtr pvReserved,
            IntPtr pPromptStruct,
            uint dwFlags,
            ref DataBlob pDataOut);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LocalFree(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int WideCharToMultiByte(
            uint codePage,
            uint flags,
            [MarshalAs(UnmanagedType.LPWStr)] string value,
            int valueLength,
            [Out] byte[]? buffer,
            int bufferLength,
            IntPtr defaultChar,
            IntPtr usedDefaultChar);

        [DllImport("user32.dll", EntryPoint = "SendMessageW", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr windowHandle, int message, IntPtr wParam, string lParam);

        /// <summary>
        /// Sequential layout matches the native DATA_BLOB: a 32-bit size followed by a data
        /// pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DataBlob
        {
            public int Size;
            public IntPtr Data;

            public static DataBlob FromBytes(byte[] data)
            {
                // Allocates at least one byte, so an empty array still gets a non-null pointer
                // while Size stays 0.
                var blob = new DataBlob
                {
                    Size = data.Length,
                    Data = Marshal.AllocHGlobal(Math.Max(1, data.Length))
                };

                Marshal.Copy(data, 0, blob.Data, data.Length);
                return blob;
            }

            public void Free()
            {
                if (Data != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(Data);
                    // Clearing the pointer makes a second Free on the same variable a no-op.
                    Data = IntPtr.Zero;
                }
            }
        }
    }

    /// <summary>
    /// Each property reads its claim from the JSON object on every access, keyed by a StringTable
    /// entry; missing string claims fall back to StringTable.CachedString71().
    /// </summary>
    public sealed class LicenseToken
    {
        public LicenseToken(JsonObject claims, string signature)
        {
            Claims = claims;
            Signature = signature;
        }

        public JsonObject Claims { get; }

        public string Signature { get; }

        public string Name => Claims.GetString(StringTable.CachedString99(), StringTable.CachedString71());

        public string Company => Claims.GetString(StringTable.CachedString103(), StringTable.CachedString71());

        public string GivenName => Claims.GetString(StringTable.CachedString104(), StringTable.CachedString71());

        public string FamilyName => Claims.GetString(StringTable.CachedString102(), StringTable.CachedString71());

        /// <summary>
        /// Joins the trimmed given name and company with the StringTable.CachedString144()
        /// separator. The given name is dropped if it equals StringTable.CachedString143(), and the
        /// company is dropped if it matches Name ignoring case. With given name "Ann", company
        /// "Acme" and a different Name, the result is "Ann", the separator, then "Acme"; with
        /// neither part present it is empty.
        /// </summary>
        public string FullName
        {
            get
            {
                string givenName = GivenName.Trim();
                string company = Company.Trim();
                var lines = new List<string>();

                if (givenName.Length > 0 && givenName != StringTable.CachedString143())
                {
                    lines.Add(givenName);
                }

                if (company.Length > 0 && !string.Equals(company, Name, StringComparison.OrdinalIgnoreCase))
                {
                    lines.Add(company);
                }

                return string.Join(StringTable.CachedString144(), lines);
            }
        }

        public string Plan => Claims.GetString(StringTable.CachedString145(), StringTable.CachedString71());

        /// <summary>
        /// A missing seat count reads as 0.
        /// </summary>
        public int Seats => Claims.GetInt(StringTable.CachedString146(), 0);

        public IReadOnlyList<string> Features => Claims.GetStringList(StringTable.CachedString147());

        public string Tier => Claims.GetString(StringTable.CachedString94(), StringTable.CachedString71());

        /// <summary>
        /// True only on an exact ordinal match with StringTable.CachedString149().
        /// </summary>
        public bool IsActive => Claims.GetString(StringTable.CachedString148(), StringTable.CachedString71()) == StringTable.CachedString149();

        /// <summary>
        /// Null when the claim is missing or does not parse as a date.
        /// </summary>
        public DateTimeOffset? IssuedAt => ParseUtc(Claims.GetString(StringTable.CachedString150(), StringTable.CachedString71()));

        public DateTimeOffset? ExpiresAt => ParseUtc(Claims.GetString(StringTable.CachedString151(), StringTable.CachedString71()));

        public DateTimeOffset? MaintenanceUntil => ParseUtc(Claims.GetString(StringTable.CachedString152(), StringTable.CachedString71()));

        /// <summary>
        /// Returns null unless the claims object has at least one key and the signature is
        /// non-empty; it does not check the signature.
        /// </summary>
        public static LicenseToken? Parse(JsonObject root)
        {
            JsonObject claims = root.GetObject(StringTable.CachedString153());
            string signature = root.GetString(StringTable.CachedString154(), StringTable.CachedString71());

            return claims.Keys.Any() && signature.Length > 0
                ? new LicenseToken(claims, signature)
                : null;
        }

        private static DateTimeOffset? ParseUtc(string value)
        {
            // AssumeUniversal treats timestamps without an offset as UTC, while an explicit offset
            // in the text is kept.
            return DateTimeOffset.TryParse(
                value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal,
                out DateTimeOffset parsed)
                ? parsed
                : null;
        }
    }

    public sealed class LicenseVerifier
    {
        /// <summary>
        /// Holds only modulus and exponent, parsed once in the constructor.
        /// </summary>
        private readonly RSAParameters publicKey;

        public LicenseVerifier(string publicKeyPem)
        {
            // A malformed key throws here, either FormatException from base64 or
            // CryptographicException from DerReader.
            publicKey = ParsePublicKey(publicKeyPem);
        }

        public static LicenseVerifier FromEmbeddedKey()
        {
            return new LicenseVerifier(StringTable.CachedString155());
        }

        /// <summary>
        /// Returns false for a non-base64 signature or for claims JsonWriter cannot serialize.
        /// Otherwise it checks an RSA PKCS#1 v1.5 SHA-256 signature over the UTF-8 bytes of
        /// JsonWriter's output. The signature therefore has to cover exactly that serialization, so
        /// any change in key order or formatting makes verification fail.
        /// </summary>
        public bool Verify(LicenseToken token)
        {
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(token.Signature);
            }
            catch (FormatException)
            {
                return false;
            }

            string canonical;
            try
            {
                canonical = JsonWriter.Serialize(token.Claims.ToDictionary());
            }
            catch (NotSupportedException)
            {
                return false;
            }

            using RSA rsa = RSA.Create();
            rsa.ImportParameters(publicKey);
            return rsa.VerifyData(
                Encoding.UTF8.GetBytes(canonical),
                signature,
                HashAlgorithmName.SHA256,
                RSASignaturePadding.Pkcs1);
        }

        /// <summary>
        /// Concatenates the non-blank lines that do not start with StringTable.CachedString244()
        /// into one base64 block. It then walks a SubjectPublicKeyInfo: outer SEQUENCE, algorithm
        /// SEQUENCE, BIT STRING, and inside it a SEQUENCE holding the modulus INTEGER then the
        /// exponent INTEGER.
        /// </summary>
        internal static RSAParameters ParsePublicKey(string pem)
        {
            string base64Block = string.Concat(
                pem.Split('\n')
                    .Select(static line => line.Trim())
                    .Where(line => line.Length > 0 && !line.StartsWith(StringTable.CachedString244(), StringComparison.Ordinal)));

            byte[] spki = Convert.FromBase64String(base64Block);
            DerReader outer = new DerReader(spki).EnterSequence();
            // The returned reader is discarded; the call only moves outer past the algorithm
            // identifier, which is not checked.
            outer.EnterSequence();
            // The first BIT STRING byte counts unused bits and is dropped before the key sequence
            // is read.
            DerReader keyBits = new DerReader(outer.ReadValue(0x03).Skip(1).ToArray()).EnterSequence();

            return new RSAParameters
            {
                Modulus = Unpadded(keyBits.ReadValue(0x02)),
                Exponent = Unpadded(keyBits.ReadValue(0x02))
            };
        }

        /// <summary>
        /// DER adds a leading zero to an INTEGER whose top bit is set, but RSAParameters wants
        /// unsigned bytes: 00 C3 ... becomes C3 ..., while a lone 00 is kept.
        /// </summary>
        private static byte[] Unpadded(byte[] bytes)
        {
            return bytes.Length > 1 && bytes[0] == 0
                ? bytes.Skip(1).ToArray()
                : bytes;
        }

        /// <summary>
        /// Forward-only reader; each ReadValue consumes one tag-length-value item from the current
        /// offset.
        /// </summary>
        private sealed class DerReader
        {
            private readonly byte[] bytes;
            private int offset;

            public DerReader(byte[] bytes)
            {
                this.bytes = bytes;
            }

            /// <summary>
            /// Returns a fresh reader over the sequence contents, while this reader's offset moves
            /// past the whole sequence.
            /// </summary>
            public DerReader EnterSequence()
            {
                return new DerReader(ReadValue(0x30));
            }

            public byte[] ReadValue(byte expectedTag)
            {
                if (offset >= bytes.Length || bytes[offset] != expectedTag)
                {
                    throw new CryptographicException(StringTable.CachedString243());
                }

                offset++;
                // A first length byte below 0x80 is the length itself; otherwise its low seven
                // bits count the big-endian length bytes that follow, so 82 01 0A gives 0x010A =
                // 266.
                int length = bytes[offset++];
                if ((length & 0x80) != 0)
                {
                    int lengthByteCount = length & 0x7f;
                    length = 0;
                    for (int index = 0; index < lengthByteCount; index++)
                    {
                        length = (length << 8) | bytes[offset++];
                    }
                }

                byte[] value = new byte[length];
                Array.Copy(bytes, offset, value, 0, length);
                offset += length;
                return value;
            }
        }
    }
}
