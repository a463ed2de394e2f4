/*
 * Lists three output choices: outline, rectangle, or both together.
 */
namespace TortaRia.StoneOutline
{
    public enum GarririaOutput
    {
        Outline,
        Rectangle,
        Both
    }
}
