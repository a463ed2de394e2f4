/*
 * Lists grain directions: none, horizontal, vertical, and two diagonals.
 */
namespace TortaRia.StoneOutline
{
    public enum GrainKind
    {
        None,
        Horizontal,
        Vertical,
        LeftDiagonal,
        RightDiagonal
    }
}
