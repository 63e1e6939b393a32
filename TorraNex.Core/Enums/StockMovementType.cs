/*
 * Names the two movement kinds and fixes their values at 0 and 1.
 */
namespace TorraNex.Core.Enums;

public enum StockMovementType
{
    Transfer = 0,

    Discard = 1,
}
