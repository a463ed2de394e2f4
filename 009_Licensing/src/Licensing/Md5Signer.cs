using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// Signs the status list that hs-lic-check hands to LISP, so the caller can tell a reply to its
    /// own nonce. The product code marked beside the public key is the shared part that the nonce
    /// and the list's fields are hashed with.
    /// </summary>
    internal static class Md5Signer
    {
        /// <summary>
        /// MD5 over the UTF-8 text of the product code, the nonce and the fields in list order,
        /// joined by "|", with active as 1 or 0; 32 lower-case hex digits.
        /// </summary>
        public static string ComputeSignature(string nonce, string status, string plan, int seats, string features, string expiry, bool active)
        {
            string source = string.Join("|", Codes.Code, nonce, status, plan, seats.ToString(CultureInfo.InvariantCulture), features, expiry, active ? "1" : "0");
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(source)).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
            }
        }
    }
}
