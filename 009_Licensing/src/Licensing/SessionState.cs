/*
 * A mutable holder for one saved session: user name, token, cached ticket text, two timestamps and
 * an authenticated flag, read and written by AuthSession and SessionFileStore. Strings start empty
 * and timestamps null, so a new instance has no token and no cached ticket.
 */
using System;

namespace Licensing
{
    public sealed class SessionState
    {
        private string userName = string.Empty;
        private string token = string.Empty;
        /// <summary>
        /// AuthSession stores the serialized license response here as its offline cache.
        /// </summary>
        private string machineId = string.Empty;
        /// <summary>
        /// AuthSession writes the token's issue time here, and EvaluateOffline uses it as the
        /// server reference time.
        /// </summary>
        private DateTimeOffset? expiresAt;
        private DateTimeOffset? checkedAt;
        private bool isAuthenticated;

        public string UserName
        {
            get { return this.userName; }
            set { this.userName = value; }
        }

        public string Token
        {
            get { return this.token; }
            set { this.token = value; }
        }

        public string MachineId
        {
            get { return this.machineId; }
            set { this.machineId = value; }
        }

        public DateTimeOffset? ExpiresAt
        {
            get { return this.expiresAt; }
            set { this.expiresAt = value; }
        }

        public DateTimeOffset? CheckedAt
        {
            get { return this.checkedAt; }
            set { this.checkedAt = value; }
        }

        /// <summary>
        /// Depends only on Token being non-empty; AuthSession checks this before every operation
        /// that needs a token.
        /// </summary>
        public bool HasToken
        {
            get { return this.Token.Length > 0; }
        }

        /// <summary>
        /// Signed in means holding a session token; a cleared session keeps the authenticated flag
        /// but is signed out.
        /// </summary>
        public bool IsSignedIn()
        {
            return this.HasToken;
        }

        /// <summary>
        /// Independent of the token. AuthSession sets it on sign-in and on legacy migration, and
        /// keeps it through ResetSession and ClearSession, so it tells MigrateLegacyCredentials
        /// whether to try.
        /// </summary>
        public bool IsAuthenticated
        {
            get { return this.isAuthenticated; }
            set { this.isAuthenticated = value; }
        }
    }
}
