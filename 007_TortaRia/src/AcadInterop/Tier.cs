/*
 * Declares an internal ordinal enum of three members, valued zero through two.
 */
namespace AcadInterop;

internal enum Tier
{
    First,
    Second,
    Third,
}
