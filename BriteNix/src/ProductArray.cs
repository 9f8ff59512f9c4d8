/*
 * Product codes matched against the unit's reported type to choose a display name.
 */
namespace BriteNix
{
    public enum ProductArray
    {
        Flip_Flat = 99,
        Flat_Man = 19,
        Flat_Man_XL = 10,
        Flat_Man_XL2 = 20,
        Flat_Man_L = 15,
        Flip_Mask = 98,
        Unknown = 0
    }
}
