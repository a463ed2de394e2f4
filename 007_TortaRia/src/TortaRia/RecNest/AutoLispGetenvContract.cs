/*
 * Returns a two-entry argument signature with both entries set to the given text type code.
 */
namespace TortaRia.RecNest
{
    public static class AutoLispGetenvContract
    {
        public static int[] ArgumentTypeCodes(int textTypeCode)
        {
            return new int[] { textTypeCode, textTypeCode };
        }
    }
}
