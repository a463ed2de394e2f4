/*
 * Grants access only when a text value equals a fixed table string, whether read through a getter
 * or passed with a type code.
 */
using App.Strings;
using System;

namespace TortaRia.RecNest
{
    public static class AuthorizationGate
    {
        public static bool IsAllowed(Func<string> getter)
        {
            if (getter == null) return false;
            // A null getter and any exception it throws both count as denial.
            try { return getter() == StringTable.GetString10(); }
            catch { return false; }
        }

        public static bool IsAllowed(int actualTypeCode, object value, int textTypeCode)
        {
            return ParseText(actualTypeCode, value, textTypeCode) == StringTable.GetString10();
        }

        public static string ParseText(int actualTypeCode, object value, int textTypeCode)
        {
            // A type-code mismatch, or a value that is not a string, yields null instead of text.
            if (actualTypeCode != textTypeCode) return null;
            return value as string;
        }
    }
}
