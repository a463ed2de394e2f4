/*
 * Declares an internal ordinal enum of eight members, First through Eighth, valued zero to seven.
 */
namespace AcadInterop;

internal enum Grade
{
    First,
    Second,
    Third,
    Fourth,
    Fifth,
    Sixth,
    Seventh,
    Eighth,
}
