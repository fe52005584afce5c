/*
 * What a client asks of its basket at the register; it crosses the network as a byte.
 */
namespace ZabkowySklep
{
    internal enum BasketAction : byte
    {
        Add,
        Remove,
        Checkout
    }
}
