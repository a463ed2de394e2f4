/*
 * Saves a SessionState as a JSON document, protected through Dpapi with fixed entropy bytes, in
 * one file; Load reverses the process. Load turns a missing file, an unparseable document, or
 * cryptographic, IO or access errors into an empty SessionState, so callers start without a
 * session instead of failing. Save writes to a temporary file beside the target first and then
 * swaps it into place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Localization;

namespace Licensing
{
    public sealed class SessionFileStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect, so saving and loading use the same entropy.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(StringTable.CachedString133());
        private readonly string filePath;

        public SessionFileStore(string filePath)
        {
            this.filePath = filePath;
        }

        public string FilePath
        {
            get { return this.filePath; }
        }

        /// <summary>
        /// The per-user application data folder followed by three fixed path segments.
        /// </summary>
        public static string DefaultFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    StringTable.CachedString125(), StringTable.CachedString126(), StringTable.CachedString127());
            }
        }

        public SessionState Load()
        {
            try
            {
                if (!File.Exists(this.FilePath))
                {
                    return new SessionState();
                }
                byte[] plain = Dpapi.Unprotect(File.ReadAllBytes(this.FilePath), Entropy);
                JsonObject document = JsonCodec.Parse(Encoding.UTF8.GetString(plain));
                if (document == null)
                {
                    return new SessionState();
                }
                SessionState session = new SessionState();
                session.UserName = document.GetString(StringTable.CachedString99(), StringTable.CachedString71());
                session.Token = document.GetString(StringTable.CachedString101(), StringTable.CachedString71());
                session.MachineId = document.GetString(StringTable.CachedString95(), StringTable.CachedString71());
                // Timestamps are stored as text; ParseTimestamp returns null for any value it
                // cannot parse.
                session.ExpiresAt = ParseTimestamp(document.GetString(StringTable.CachedString128(), StringTable.CachedString71()));
                session.CheckedAt = ParseTimestamp(document.GetString(StringTable.CachedString129(), StringTable.CachedString71()));
                session.IsAuthenticated = document.GetBool(StringTable.CachedString130(), false);
                return session;
            }
            catch (Exception e) when (e is CryptographicException || e is IOException ||
                                      e is UnauthorizedAccessException)
            {
                return new SessionState();
            }
        }

        public void Save(SessionState session)
        {
            // A null timestamp is written as a null value, not left out. Other timestamps use a
            // fixed format string and are read back by ParseTimestamp.
            Dictionary<string, object> fields = new Dictionary<string, object>
            {
                [StringTable.CachedString99()] = session.UserName, [StringTable.CachedString101()] = session.Token, [StringTable.CachedString95()] = session.MachineId,
                [StringTable.CachedString128()] = session.ExpiresAt?.ToString(StringTable.CachedString131()),
                [StringTable.CachedString129()] = session.CheckedAt?.ToString(StringTable.CachedString131()),
                [StringTable.CachedString130()] = session.IsAuthenticated
            };
            string json = JsonCodec.Serialize(fields);
            byte[] protectedBytes = Dpapi.Protect(Encoding.UTF8.GetBytes(json), Entropy);
            // Creates the parent folder if it is missing; this does nothing when the folder
            // already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(this.FilePath));
            string tempPath = this.FilePath + StringTable.CachedString132();
            File.WriteAllBytes(tempPath, protectedBytes);
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(this.FilePath))
            {
                File.Replace(tempPath, this.FilePath, null);
            }
            else
            {
                File.Move(tempPath, this.FilePath);
            }
        }

        /// <summary>
        /// Parses with the invariant culture and RoundtripKind; any failure gives null rather than
        /// an exception.
        /// </summary>
        private static DateTimeOffset? ParseTimestamp(string text)
        {
            if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out DateTimeOffset value))
            {
                return default(DateTimeOffset?);
            }

            return value;
        }
    }
}
