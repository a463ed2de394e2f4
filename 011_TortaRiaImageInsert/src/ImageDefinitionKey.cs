/*
 * Builds a dictionary key for an image definition from the file name plus a short hash of the
 * upper-cased full path. Same-named files in different folders get different keys, while case
 * variants of one path share a key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TortaRia.ImageInsert
{
    public static class ImageDefinitionKey
    {
        public static string FromPath(string path)
        {
            // Invalid file-name characters become '_', and a blank name falls back to a fixed
            // prefix.
            string safeName = Path.GetFileNameWithoutExtension(path);
            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                safeName = safeName.Replace(invalid, '_');
            }
            if (string.IsNullOrWhiteSpace(safeName))
            {
                safeName = "IITP_IMAGE";
            }

            string normalized = NormalizePath(path);
            using SHA1 sha1 = SHA1.Create();
            byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(normalized));
            // The suffix is the first 6 SHA-1 bytes as 12 lowercase hex digits, so a.png yields
            // "a_" followed by 12 hex characters.
            return safeName + "_" + ToHex(hash, 6);
        }

        private static string NormalizePath(string path)
        {
            try
            {
                return Path.GetFullPath(path).ToUpperInvariant();
            }
            catch
            {
                return path.ToUpperInvariant();
            }
        }

        private static string ToHex(byte[] bytes, int count)
        {
            var builder = new StringBuilder(count * 2);
            for (int i = 0; i < count && i < bytes.Length; i++)
            {
                builder.Append(bytes[i].ToString("x2"));
            }

            return builder.ToString();
        }
    }
}
