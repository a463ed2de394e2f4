/*
 * Small helpers that clamp an int into a range and split a string into trimmed, non-empty parts.
 */
using System;
using System.Linq;

namespace TortaRia.QdBrowser
{
    internal static class Compatibility
    {
        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        public static string[] SplitParts(string value, char separator)
        {
            // Parts that are only whitespace vanish after trimming, so "a, ,b" split on ',' gives
            // "a" and "b".
            return value
                .Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0)
                .ToArray();
        }
    }
}
