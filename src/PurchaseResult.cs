/*
 * The host's answer to one basket order; it crosses the network as a byte.
 */
namespace ZabkowySklep
{
    internal enum PurchaseResult : byte
    {
        Unavailable,
        Bought,
        Added,
        LevelChanged,
        Removed,
        AlreadyInBasket,
        EmptyBasket,
        Closed,
        TooFar,
        AlreadyBought,
        Limit,
        InsufficientFunds,
        SoldOut
    }
}
