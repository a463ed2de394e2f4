/*
 * Holds one internal string constant, Code, shared within this assembly.
 */
namespace Licensing
{
    internal static class Codes
    {
        [Bytes(1)]
        public const string Code = "001";
    }
}
