/*
 * Declares an internal ordinal enum of four members, valued zero through three.
 */
namespace AcadInterop;

internal enum Stage
{
    First,
    Second,
    Third,
    Fourth,
}
