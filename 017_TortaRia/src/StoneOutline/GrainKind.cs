/*
 * The grain directions a label can show; None marks an undecided result.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace TortaRia.StoneOutline
{
    public enum GrainKind { None, Horizontal, Vertical, LeftDiagonal, RightDiagonal }
}
