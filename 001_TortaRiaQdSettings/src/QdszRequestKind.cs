/*
 * Enumerates the request kinds, each pinned to an explicit integer from 0 to 8.
 */
namespace TortaRia.QdSettings
{
    public enum QdszRequestKind
    {
        Select = 0,
        FilterSelect = 1,
        Refilter = 2,
        Refresh = 3,
        PickValue = 4,
        PickReference = 5,
        Apply = 6,
        OutputStats = 7,
        Reset = 8,
    }
}
