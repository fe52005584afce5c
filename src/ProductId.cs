/*
 * The shop catalogue's products. Each value is the product's id bit in Product.Catalog; None (0)
 * marks an empty ability slot. A ProductId crosses the network as a ushort.
 */
namespace ZabkowySklep
{
    internal enum ProductId : ushort
    {
        None = 0,
        Batteries = 1 << 0,
        Energy = 1 << 1,
        HotDog = 1 << 2,
        Soda = 1 << 3,
        IceCream = 1 << 4,
        Gum = 1 << 5,
        Bandages = 1 << 6,
        Gloves = 1 << 7,
        Insoles = 1 << 8,
        Bag = 1 << 9,
        Water = 1 << 10,
        Sparkling = 1 << 11,
        Chips = 1 << 12,
        Candy = 1 << 13,
        Chalk = 1 << 14
    }
}
