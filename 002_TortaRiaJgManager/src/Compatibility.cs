/*
 * Clamps an integer into the inclusive range min to max; if min exceeds max, max is returned.
 */
using System;
using System.Windows.Forms;

namespace TortaRia.JgManager
{
    internal static class Compatibility
    {
        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }
    }
}
