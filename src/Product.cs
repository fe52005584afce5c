/*
 * Defines the shop catalogue and packs a set of purchases into one ulong selection. Each product
 * has a presence bit and a two-bit field that holds its level minus one. LevelIn, WithLevel and
 * Without read and write that field, and Count and Total scan the catalogue over a selection.
 * ShopBasket builds up a selection and remembers the first ability product put in. AbilitySlots
 * picks up to two owned ability products, preferring a given one.
 */
using BepInEx;
using UnityEngine;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;
using HarmonyLib;
using System;
using System.Linq;
using System.IO.Compression;
using Object = UnityEngine.Object;

namespace ZabkowySklep
{
    /// <summary>
    /// First is the requested product if it has an ability and a level in the selection. Otherwise
    /// First is the first such product in catalogue order, and Second is the next one after it.
    /// </summary>
    internal readonly struct AbilitySlots
    {
        internal readonly ProductId First, Second;

        internal AbilitySlots(ulong items, ProductId first)
        {
            var selected = Product.Find(first);
            First = selected != null && selected.HasAbility && selected.LevelIn(items) != 0 ? first : ProductId.None;
            Second = ProductId.None;
            foreach (var product in Product.Catalog)
            {
                if (!product.HasAbility || product.Id == First || product.LevelIn(items) == 0) continue;
                if (First == ProductId.None) First = product.Id;
                else { Second = product.Id; return; }
            }
        }
    }

    internal struct ShopBasket
    {
        internal ulong Items;
        internal ProductId FirstAbility;

        /// <summary>
        /// Remembers the first ability product put in and replaces any earlier level of the same
        /// product; the level must be 1 to 3.
        /// </summary>
        internal void Put(Product product, byte level)
        {
            if (FirstAbility == ProductId.None && product.HasAbility) FirstAbility = product.Id;
            Items = product.WithLevel(Items, level);
        }

        internal void Remove(Product product)
        {
            Items = product.Without(Items);
            // Removing the first ability product moves the slot to the first remaining ability
            // product in catalogue order, or empties it when none is left.
            if (FirstAbility == product.Id) FirstAbility = new AbilitySlots(Items, ProductId.None).First;
        }
    }

    // Shop catalogue. Each product is sold in three levels, stored as a presence bit plus two level bits.
    internal sealed class Product
    {
        internal const byte LevelCount = 3;
        private static readonly string[] Levels = new[] { "I", "II", "III" };
        private const ulong BagPresence = 1UL << 27;
        private const ulong WaterPresence = 1UL << 28;
        private const ulong SparklingPresence = 1UL << 29;
        private const ulong ChipsPresence = 1UL << 32;
        private const ulong CandyPresence = 1UL << 33;
        private const ulong ChalkPresence = 1UL << 34;
        /// <summary>
        /// Covers presence bits only: the nine low id bits plus the fixed presence bits, without
        /// the level fields.
        /// </summary>
        internal const ulong PresenceMask = 0x1FFUL | BagPresence | WaterPresence | SparklingPresence | ChipsPresence | CandyPresence | ChalkPresence;
        /// <summary>
        /// Each entry gives an id bit, a name, either one effect text or one per level, per-level
        /// prices in hundreds, and one or two strength tables. In the texts {0} is the strength,
        /// {1} the secondary strength, {2} the key and {3} the foam radius; Chalk is formatted
        /// separately.
        /// </summary>
        internal static readonly Product[] Catalog =
        {
            new(ProductId.Batteries, "Dimacell Batteries", "Hold a battery-powered item and press {2} to restore {0}% of a full charge.", new[] { 7, 25, 70 }, new[] { 15, 55, 100 }),
            new(ProductId.Energy, "Bubster Energy", "Press {2} to immediately refill {0}% of your stamina bar.", new[] { 8, 27, 80 }, new[] { 20, 55, 100 }),
            new(ProductId.HotDog, "Hot Dog", new[] { "Press {2} to recover up to {0} HP, or aim at a crewmate within 2.5 m to feed them.", "Press {2} to recover up to {0} HP, or aim at a crewmate within 2.5 m to feed them.", "Press {2} to eat or feed a crewmate within 2.5 m. Restores up to {0} HP and allows 150 HP for 60 s." }, new[] { 10, 34, 98 }, new[] { 15, 65, 150 }),
            new(ProductId.Soda, "Slop-Cola", "Press {2} to throw a can that can be heard up to {0} m away. Foam blocks sight within {3} m for {1} s.", new[] { 7, 25, 73 }, new[] { 7, 15, 24 }, new[] { 3, 8, 16 }),
            new(ProductId.IceCream, "FrostBites Ice Cream", "Press {2} to breathe ice. Targets in a 5 m by 3 m area ahead freeze and become invulnerable for {0} s.", new[] { 9, 32, 95 }, new[] { 5, 13, 22 }),
            new(ProductId.Gum, "Scanadol Tablets", "Press {2} to see in the dark and through smoke for {0} s.", new[] { 5, 22, 65 }, new[] { 10, 45, 120 }),
            new(ProductId.Bandages, "Liftagra", "Press {2} to pull the nearest loose scrap within {0} m to your feet, even through walls.", new[] { 6, 25, 90 }, new[] { 3, 9, 30 }),
            new(ProductId.Gloves, "Skedaddles", "Press {2} to dodge up to {0} m. Hold left or right to dodge sideways, or dodge back.", new[] { 8, 25, 74 }, new[] { 1, 3, 5 }),
            new(ProductId.Insoles, "Hopscotch Cookies", "Ordinary jumps gain {1}% height. Press {2} to jump {0}x as high and gain protection against impact and fall damage until landing. The strongest jump bonus applies.", new[] { 8, 28, 82 }, new[] { 150, 260, 400 }, new[] { 5, 15, 30 }),
            new(ProductId.Bag, "Bagzilla Tote", new[] { "Adds one inventory slot from checkout through the first workday.", "Adds one inventory slot from checkout through the first two workdays.", "Adds one inventory slot from checkout through all three workdays." }, new[] { 12, 23, 48 }, new[] { 1, 2, 3 }),
            new(ProductId.Water, "Barely Water", "Regain {0} HP every 15 s.", new[] { 5, 18, 60 }, new[] { 1, 3, 8 }),
            new(ProductId.Sparkling, "Violent Fizz", "Aim at a creature within {1} m and press {2} to mark it for {0} s. The whole crew sees the mark, even through walls.", new[] { 6, 21, 63 }, new[] { 6, 18, 45 }, new[] { 7, 10, 16 }),
            new(ProductId.Chips, "Gravi-Chips", "Press {2} and run onto walls or ceilings for {0} s. Jump to let go.", new[] { 7, 29, 88 }, new[] { 4, 18, 60 }),
            new(ProductId.Candy, "Glow Drops", "Light up your surroundings for the whole crew. Light radius: {0} m.", new[] { 7, 23, 74 }, new[] { 2, 6, 20 }, new[] { 220, 660, 1300 }),
            new(ProductId.Chalk, "Trail Mix Crayons", "Aim at a surface and press {0}. Draw up to {1} arrows per day. The crew can see them until takeoff.", new[] { 5, 18, 55 }, new[] { 3, 9, 20 })
        };

        internal readonly ProductId Id;
        private readonly string name;
        private readonly string[] effects;
        private readonly int[] prices;
        private readonly int[] strengths;
        private readonly int[] extraStrengths;
        private readonly int shift;
        private readonly ulong presence;
        private readonly ulong levelBits;

        private Product(ProductId id, string name, string effect, int[] prices, int[] strengths, int[] extraStrengths = null)
            : this(id, name, new[] { effect }, prices, strengths, extraStrengths) { }
        private Product(ProductId id, string name, string[] effects, int[] prices, int[] strengths, int[] extraStrengths = null)
        {
            Id = id; this.name = name; this.effects = effects; this.prices = prices; this.strengths = strengths; this.extraStrengths = extraStrengths;
            // Outside the switch, the shift is 9 plus two per bit position of the id, and the
            // presence bit is the id itself. Example: id 1 << 3 loops three times, so the shift is
            // 15 and the level sits in bits 15 and 16. Products in the switch get fixed presence
            // bits and shifts instead.
            shift = 9;
            for (uint bit = (uint)id >> 1; bit != 0; bit >>= 1) shift += 2;
            switch (id)
            {
                case ProductId.Bag: presence = BagPresence; shift = 41; break;
                case ProductId.Water: presence = WaterPresence; shift = 43; break;
                case ProductId.Sparkling: presence = SparklingPresence; shift = 45; break;
                case ProductId.Chips: presence = ChipsPresence; shift = 35; break;
                case ProductId.Candy: presence = CandyPresence; shift = 37; break;
                case ProductId.Chalk: presence = ChalkPresence; shift = 39; break;
                default: presence = (ushort)id; break;
            }
            levelBits = 3UL << shift;
        }
        internal string Name => ShopLanguage.T(name);
        internal bool HasAbility => Id != ProductId.Water && Id != ProductId.Candy && Id != ProductId.Bag;
        internal bool CanSellOut => Id != ProductId.Water && Id != ProductId.Sparkling;
        /// <summary>
        /// LevelLabel and Price index their arrays with level - 1, so they need a level in this
        /// range.
        /// </summary>
        internal bool ValidLevel(byte level) => level >= 1 && level <= LevelCount;
        internal static string LevelLabel(byte level) => Levels[level - 1];
        /// <summary>
        /// A price table entry of 25 becomes 2500.
        /// </summary>
        internal int Price(byte level) => prices[level - 1] * 100;
        internal string Description(byte level, string key)
        {
            // For Chalk, {0} is the key and {1} is the strength.
            if (Id == ProductId.Chalk)
                return string.Format(ShopLanguage.Culture, ShopLanguage.T(effects[0]), key, Strength(level));
            // Insoles show the strength divided by 100, so 150 appears as 1.5; every other product
            // shows the integer.
            decimal effect = Id == ProductId.Insoles ? Strength(level) / 100m : Strength(level);
            string text = string.Format(ShopLanguage.Culture, ShopLanguage.T(effects.Length == 1 ? effects[0] : effects[level - 1]), effect, Strength(level, true), key, Id == ProductId.Soda ? FoamRadius(level) : 0f);
            return HasAbility ? text + " " + string.Format(ShopLanguage.Culture, ShopLanguage.T("Charges: {0}. Recharge after the effect: {1} s per charge."), ChargeCapacity(level), RechargeSeconds(level)) : text;
        }
        internal string Title(byte level) => Name + " " + LevelLabel(level);
        internal string ModelName(byte level) => Id + " " + LevelLabel(level);
        /// <summary>
        /// Returns 0 when the presence bit is absent or the field holds 3, which would read as
        /// level 4. Example: a field value of 1 gives level 2.
        /// </summary>
        internal byte LevelIn(ulong selection)
        {
            if ((selection & presence) == 0) return 0;
            byte level = (byte)(((selection & levelBits) >> shift) + 1);
            return ValidLevel(level) ? level : (byte)0;
        }
        /// <summary>
        /// Bag always becomes level 3, and Water and Sparkling become 2 or 3 depending on bits 30
        /// and 31. Any other product becomes level 2 when its old field is 0 or 1, and level 3
        /// otherwise.
        /// </summary>
        internal static ulong UpgradeLegacySelection(ulong old)
        {
            ulong selection = 0;
            foreach (var product in Catalog)
            {
                if ((old & product.presence) == 0) continue;
                byte level = product.Id == ProductId.Bag ? (byte)3 : product.Id == ProductId.Water ? (byte)(2 + (int)((old >> 30) & 1)) : product.Id == ProductId.Sparkling ? (byte)(2 + (int)((old >> 31) & 1)) : (((old & product.levelBits) >> product.shift) < 2 ? (byte)2 : (byte)3);
                selection = product.WithLevel(selection, level);
            }
            return selection;
        }
        internal int StrengthIn(ulong selection, bool secondary = false) => Strength(LevelIn(selection), secondary);
        /// <summary>
        /// Returns 0 for level 0 or when the product has no table of that kind.
        /// </summary>
        internal int Strength(byte level, bool secondary = false)
        {
            int[] values = secondary ? extraStrengths : strengths;
            return level == 0 || values == null ? 0 : values[level - 1];
        }
        internal int DailyUses(byte level) => Id == ProductId.Chalk ? Strength(level) : 0;
        /// <summary>
        /// Level 1 gives 1.5 m, level 2 gives 2.75 m and level 3 gives 4 m.
        /// </summary>
        internal static float FoamRadius(byte level) => 0.25f + 1.25f * level;
        /// <summary>
        /// Gives one charge, plus a second one at level 3 for every product except Gum, Chips,
        /// Bandages and Sparkling.
        /// </summary>
        internal int ChargeCapacity(byte level) => level == 0 ? 0 : 1 + (Id != ProductId.Gum && Id != ProductId.Chips && Id != ProductId.Bandages && Id != ProductId.Sparkling && level == LevelCount ? 1 : 0);
        /// <summary>
        /// Products without a fixed time recharge in 70, 65 or 60 s at levels 1, 2 and 3.
        /// </summary>
        internal int RechargeSeconds(byte level) => Id switch { ProductId.HotDog or ProductId.IceCream => 80, ProductId.Bandages => 85, ProductId.Gum => 65, ProductId.Chips => 70, _ => level == LevelCount ? 60 : (level == 1 ? 70 : 65) };
        /// <summary>
        /// Clears the product's bits first, so a product never holds two levels; level 2 stores 1
        /// &lt;&lt; shift.
        /// </summary>
        internal ulong WithLevel(ulong selection, byte level) => Without(selection) | presence | ((level - 1UL) << shift & levelBits);
        internal ulong Without(ulong selection) => selection & ~(presence | levelBits);
        /// <summary>
        /// Returns null for an id that is not in the catalogue.
        /// </summary>
        internal static Product Find(ProductId id)
        {
            foreach (var product in Catalog) if (product.Id == id) return product;
            return null;
        }
        internal static int Count(ulong items)
        {
            int total = 0;
            foreach (var product in Catalog) if (product.LevelIn(items) != 0) total++;
            return total;
        }
        internal static int Total(ulong items)
        {
            int total = 0;
            foreach (var product in Catalog) { byte level = product.LevelIn(items); if (level != 0) total += product.Price(level); }
            return total;
        }
    }

}
