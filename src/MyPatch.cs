/*
 * Shop logic for a BepInEx plugin with Harmony patches. Every product packs into one ulong
 * selection, where each product owns presence bits and up to two level bits, and Product,
 * ShopBasket, AbilitySlots and Campaign all read and write that packed form. Campaign keeps
 * serializable per-player wallets and sales counts. Orders bought during one cycle wait in Pending
 * until AdvanceTo reaches that cycle and StartWork moves them to Active; EndWorkDay or a death
 * clears them. Sales counts feed RefreshStock, whose sold-out set BuyBasket rejects. The frost
 * types swap enemy materials and test an oriented box, and the patches hand chalk and dumpster
 * input to ShopPlugin.Instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using LethalCompanyInputUtils.Api;
using Unity.Netcode;
using TMPro;
using GameNetcodeStuff;
using UnityEngine.InputSystem.UI;
using Cryptography = System.Security.Cryptography;
using Random = System.Random;

namespace ZabkowySklep
{
    /// <summary>
    /// Stores a grade from 1 to 4 for each player across three bitmasks, using the bit that
    /// BagInventory.Bit returns for that player. A player whose bit is clear in Present has grade
    /// 0.
    /// </summary>
    internal struct CrewGrades
    {
        /// <summary>
        /// Present marks a player as graded. Low and High hold bit 0 and bit 1 of grade minus one.
        /// </summary>
        internal ulong Present;
        internal ulong Low;
        internal ulong High;

        /// <summary>
        /// Bits are only ever ORed in, never cleared. Adding a second grade for the same player
        /// therefore merges with the first: grade 2 followed by grade 3 reads back as 4. Grade 0 is
        /// ignored. Only grades 1 to 4 round-trip; grade 5 gives grade minus one of 4, sets neither
        /// bit, and reads back as 1.
        /// </summary>
        internal void Add(PlayerControllerB player, byte grade)
        {
            if (grade == 0) return;
            ulong bit = BagInventory.Bit(player);
            Present |= bit;
            // Subtraction binds tighter than &, so this tests (grade - 1) & 1. Example: grade 3
            // gives 2, so only High is set.
            if ((grade - 1 & 1) != 0)
                Low |= bit;
            if ((grade - 1 & 2) != 0)
                High |= bit;
        }

        /// <summary>
        /// Rebuilds the grade as 1 + Low + 2 * High. For grade 3 that is 1 + 0 + 2 = 3.
        /// </summary>
        internal byte GradeFor(PlayerControllerB player)
        {
            ulong bit = BagInventory.Bit(player);
            return (Present & bit) == 0
                ? (byte)0
                : (byte)(1
                    + ((Low & bit) == 0 ? 0 : 1)
                    + ((High & bit) == 0 ? 0 : 2));
        }
    }

    /// <summary>
    /// One shop item with up to LevelCount levels. Prices and strengths are indexed by level minus
    /// one. Each product owns its own bits in a shared ulong selection, so many products and their
    /// levels fit in one value.
    /// </summary>
    internal sealed class Product
    {
        internal readonly ProductId Id;
        internal string Name => ShopLanguage.T(name);
        private readonly string name;
        private readonly string[] effects;
        internal const byte LevelCount = 4;
        private readonly int[] prices;
        private readonly int[] strengths;
        private readonly int[] extraStrengths;
        /// <summary>
        /// First bit of this product's level field inside a selection.
        /// </summary>
        private readonly int shift;
        internal const ulong BagPresence = 1UL << 27;
        private const ulong WaterPresence = 1UL << 28;
        private const ulong SparklingPresence = 1UL << 29;
        private const ulong ChipsPresence = 1UL << 32;
        private const ulong CandyPresence = 1UL << 33;
        private const ulong ChalkPresence = 1UL << 34;
        /// <summary>
        /// Union of every presence bit. The low nine bits cover the products that take their
        /// presence straight from their id in the constructor's default case.
        /// </summary>
        internal const ulong PresenceMask = BagPresence | WaterPresence
            | SparklingPresence | ChipsPresence | CandyPresence | ChalkPresence
            | 0x1FFUL;
        /// <summary>
        /// Presence bits mark the product as chosen; levelBits is the mask of its level field
        /// (level minus one). Both are set once in the constructor.
        /// </summary>
        private readonly ulong presence;
        private readonly ulong levelBits;
        internal bool HasLevels => prices.Length > 1;
        internal bool HasAbility =>
            Id != ProductId.Water && Id != ProductId.Candy && Id != ProductId.Bag;
        /// <summary>
        /// Only products passing this test can be picked by Campaign.RefreshStock.
        /// </summary>
        internal bool CanSellOut => Id != ProductId.Water && Id != ProductId.Sparkling;

        internal bool ValidLevel(byte level) => level >= 1 && level <= prices.Length;
        internal static string LevelLabel(byte level) => Levels[level - 1];
        /// <summary>
        /// Table prices are stored in hundreds. Batteries at level 2 cost 32 * 100 = 3200.
        /// </summary>
        internal int Price(byte level) => prices[level - 1] * 100;
        /// <summary>
        /// Chalk templates take the key as {0} and the strength as {1}. All others take strength
        /// {0}, extra strength {1} (0 when no such table exists) and key {2}. A single template
        /// serves every level; otherwise each level has its own.
        /// </summary>
        internal string Description(byte level, string key) =>
            Id == ProductId.Chalk
                ? string.Format(ShopLanguage.Culture, ShopLanguage.T(effects[0]),
                    key, strengths[level - 1])
                : string.Format(ShopLanguage.Culture,
                    ShopLanguage.T(effects.Length == 1 ? effects[0] : effects[level - 1]),
                    strengths[level - 1], extraStrengths?[level - 1] ?? 0, key);

        internal string Title(byte level) => HasLevels ? Name + " " + LevelLabel(level) : Name;
        internal string ModelName(byte level) =>
            HasLevels ? Id.ToString() + " " + LevelLabel(level) : Id.ToString();

        /// <summary>
        /// Returns 0 when the product is absent, otherwise the stored level field plus one.
        /// Example: with shift 13 and level field 2, the result is level 3.
        /// </summary>
        internal byte LevelIn(ulong selection)
        {
            return (selection & presence) == 0
                ? (byte)0
                : (byte)(((selection & levelBits) >> shift) + 1);
        }

        internal int StrengthIn(ulong selection, bool secondary = false) =>
            Strength(LevelIn(selection), secondary);

        internal int Strength(byte level, bool secondary = false)
        {
            int[] table = secondary ? extraStrengths : strengths;
            // A missing table gives 0: Chalk, Bag and Water have no extra strengths.
            return level == 0 || table == null ? 0 : table[level - 1];
        }

        /// <summary>
        /// Chalk counts its daily uses from the primary table. Every other ability product uses the
        /// secondary table, so Hopscotch at level 4 has 2 uses.
        /// </summary>
        internal int DailyUses(byte level) =>
            HasAbility ? Strength(level, Id != ProductId.Chalk) : 0;

        /// <summary>
        /// Clears the product's old bits, then sets presence and the level field. A level of 0
        /// wraps to all ones and, after the mask, stores the top level, so callers check with
        /// ValidLevel first.
        /// </summary>
        internal ulong WithLevel(ulong selection, byte level) =>
            Without(selection) | presence | ((level - 1UL) << shift & levelBits);
        internal ulong Without(ulong selection)
        {
            return selection & ~(presence | levelBits);
        }

        private Product(ProductId id, string name, string effect,
            int[] prices, int[] strengths, int[] extraStrengths = null)
            : this(id, name, new[] { effect }, prices, strengths, extraStrengths)
        {
        }

        private Product(ProductId id, string name, string[] effects,
            int[] prices, int[] strengths, int[] extraStrengths)
        {
            Id = id;
            this.name = name;
            this.effects = effects;
            this.prices = prices;
            this.strengths = strengths;
            this.extraStrengths = extraStrengths;
            shift = 9;
            // Adds two bits per halving of the id. An id of 1 keeps shift 9, 2 gives 11, and 4
            // gives 13, so power-of-two ids get adjacent two-bit fields starting at bit 9. The
            // cases below override shift for the products whose presence bits sit above that
            // range.
            for (uint rest = (uint)id >> 1; rest != 0; rest >>= 1) shift += 2;
            switch (id)
            {
                case ProductId.Bag:
                    presence = BagPresence;
                    break;
                case ProductId.Water:
                    presence = WaterPresence;
                    shift = 30;
                    break;
                case ProductId.Sparkling:
                    presence = SparklingPresence;
                    shift = 31;
                    break;
                case ProductId.Chips:
                    presence = ChipsPresence;
                    shift = 35;
                    break;
                case ProductId.Candy:
                    presence = CandyPresence;
                    shift = 37;
                    break;
                case ProductId.Chalk:
                    presence = ChalkPresence;
                    shift = 39;
                    break;
                default:
                    // Products without their own case use their id value as the presence bits.
                    presence = (ushort)id;
                    break;
            }
            // Four prices give a two-bit field (3), two prices a one-bit field (1), and one price
            // no field at all, as with Bag.
            levelBits = (ulong)(prices.Length - 1) << shift;
        }

        private static readonly string[] Levels = { "I", "II", "III", "IV" };

        /// <summary>
        /// Catalog order sets the order AbilitySlots picks abilities in, and the order of every
        /// scan that walks all products.
        /// </summary>
        internal static readonly Product[] Catalog =
        {
            new Product(ProductId.BatteryPack, "Dimacell Batteries",
                "Hold a battery-powered item and press {2} to restore {0}% of a full charge. "
                    + "Daily uses: {1}.",
                new[] { 14, 32, 65, 125 }, new[] { 25, 45, 65, 100 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.Bubster, "Bubster Energy",
                "Press {2} to immediately refill {0}% of your stamina bar. Daily uses: {1}.",
                new[] { 17, 42, 85, 150 }, new[] { 30, 45, 65, 90 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.HotDog, "Hot Dog",
                new[]
                {
                    "Press {2} to immediately recover up to {0} HP. Daily uses: {1}.",
                    "Press {2} to immediately recover up to {0} HP. Daily uses: {1}.",
                    "Press {2} to immediately recover up to {0} HP. Daily uses: {1}.",
                    "Press {2} to recover {0} HP and temporarily reach up to 150 HP for "
                        + "60 s. Daily uses: {1}.",
                },
                new[] { 21, 49, 95, 150 }, new[] { 25, 50, 80, 150 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.SlopCola, "Slop-Cola",
                "Press {2} to throw a hissing can. The noise carries {0} m. Daily uses: {1}.",
                new[] { 14, 34, 70, 130 }, new[] { 9, 13, 17, 22 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.FrostBites, "FrostBites Ice Cream",
                "Press {2} to breathe ice. Targets in a 5 m by 3 m area ahead freeze and "
                    + "become invulnerable for {0} s. Daily uses: {1}.",
                new[] { 15, 39, 80, 145 }, new[] { 10, 13, 16, 20 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.Scanadol, "Scanadol Tablets",
                "Press {2} to see in the dark and through smoke for {0} s. Daily uses: {1}.",
                new[] { 8, 24, 52, 110 }, new[] { 8, 15, 45, 120 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.Liftagra, "Liftagra",
                "Press {2} to pull the nearest loose scrap within {0} m to your feet, "
                    + "even through walls. Daily uses: {1}.",
                new[] { 12, 30, 65, 125 }, new[] { 4, 7, 12, 30 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.Skedaddles, "Skedaddles",
                "Press {2} to dodge up to {0} m. Hold left or right to dodge sideways, or "
                    + "dodge back. Daily uses: {1}.",
                new[] { 13, 33, 70, 135 }, new[] { 2, 3, 4, 5 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.Hopscotch, "Hopscotch Cookies",
                "Press {2} to make your next jump {0}x as high. The jump protects against "
                    + "impact and fall damage. Daily uses: {1}.",
                new[] { 15, 38, 78, 140 }, new[] { 2, 3, 4, 10 }, new[] { 1, 1, 2, 2 }),
            new Product(ProductId.Bag, "Bagzilla Tote",
                "Adds one inventory slot.",
                new[] { 42 }, new[] { 1 }),
            new Product(ProductId.Water, "Barely Water",
                "Regain {0} HP every 15 s on work moons.",
                new[] { 8, 11 }, new[] { 2, 4 }),
            new Product(ProductId.Sparkling, "Violent Fizz",
                new[]
                {
                    "Aim at a creature within 10 m and press {2} to mark it for {0} s. "
                        + "Only you see the mark, even through walls. Daily uses: {1}.",
                    "Aim at a creature within 10 m and press {2} to mark it for {0} s. "
                        + "The whole crew sees the mark, even through walls. Daily uses: {1}.",
                },
                new[] { 12, 15 }, new[] { 8, 15 }, new[] { 1, 1 }),
            new Product(ProductId.Chips, "Gravi-Chips",
                "Press {2} and run onto walls or ceilings for {0} s. Jump to let go. "
                    + "Daily uses: {1}.",
                new[] { 13, 32, 69, 125 }, new[] { 6, 12, 24, 60 }, new[] { 1, 2, 3, 4 }),
            new Product(ProductId.Candy, "Glow Drops",
                "Light up your surroundings for the whole crew. Light radius: {0} m.",
                new[] { 14, 33, 70, 130 }, new[] { 3, 5, 8, 20 }, new[] { 320, 550, 880, 1300 }),
            new Product(ProductId.Chalk, "Trail Mix Crayons",
                "Aim at a surface and press {0}. Draw up to {1} arrows per day. The crew can "
                    + "see them until takeoff.",
                new[] { 10, 28, 58, 105 }, new[] { 6, 9, 12, 15 }),
        };

        /// <summary>
        /// Returns null for any id not in the catalog, such as None or a combination of flags.
        /// </summary>
        internal static Product Find(ProductId id)
        {
            foreach (Product product in Catalog)
                if (product.Id == id) return product;
            return null;
        }

        /// <summary>
        /// Counts distinct products present in the selection, whatever their levels.
        /// </summary>
        internal static int Count(ulong items)
        {
            int count = 0;
            foreach (Product product in Catalog) if (product.LevelIn(items) != 0) count++;
            return count;
        }

        /// <summary>
        /// Sums the full price of each present product at its stored level.
        /// </summary>
        internal static int Total(ulong items)
        {
            int total = 0;
            foreach (Product product in Catalog)
            {
                byte level = product.LevelIn(items);
                if (level != 0) total += product.Price(level);
            }
            return total;
        }
    }

    /// <summary>
    /// Picks up to two ability products present in a selection.
    /// </summary>
    internal readonly struct AbilitySlots
    {
        internal readonly ProductId First;
        internal readonly ProductId Second;

        /// <summary>
        /// The preferred product is kept only if it has an ability and is present. Otherwise the
        /// first ability product in catalog order takes its place. Second is the next catalog entry
        /// with an ability that differs from First. Water, Candy and Bag are never chosen.
        /// </summary>
        internal AbilitySlots(ulong items, ProductId first)
        {
            Product firstProduct = Product.Find(first);
            First = firstProduct != null && firstProduct.HasAbility
                && firstProduct.LevelIn(items) != 0 ? first : ProductId.None;
            Second = ProductId.None;
            foreach (Product product in Product.Catalog)
            {
                if (!product.HasAbility || product.Id == First
                    || product.LevelIn(items) == 0) continue;
                if (First == ProductId.None) First = product.Id;
                else
                {
                    Second = product.Id;
                    return;
                }
            }
        }
    }
    /// <summary>
    /// Basket being built before purchase. FirstAbility remembers which ability product was added
    /// first.
    /// </summary>
    internal struct ShopBasket
    {
        internal ulong Items;
        internal ProductId FirstAbility;

        internal void Put(Product product, byte level)
        {
            if (FirstAbility == ProductId.None && product.HasAbility) FirstAbility = product.Id;
            Items = product.WithLevel(Items, level);
        }

        /// <summary>
        /// When the remembered first ability is removed, the new one falls back to catalog order,
        /// not to the order items were added.
        /// </summary>
        internal void Remove(Product product)
        {
            Items = product.Without(Items);
            if (FirstAbility == product.Id)
                FirstAbility = new AbilitySlots(Items, ProductId.None).First;
        }
    }

    /// <summary>
    /// Per-player shop state, serialized with public fields. Ordered covers everything bought for
    /// OrderCycle, Pending holds goods waiting for that cycle to start, and Active holds goods in
    /// use in the current cycle.
    /// </summary>
    [Serializable]
    internal sealed class Wallet
    {
        public string Player;
        public long Balance;
        public ulong Ordered;
        public ulong Pending;
        public ulong Active;
        public ProductId FirstPendingAbility;
        public ProductId FirstActiveAbility;
        /// <summary>
        /// -1 means the player never worked and never ordered, so neither field can match a real
        /// cycle.
        /// </summary>
        public int LastParticipation = -1;
        public int OrderCycle = -1;

        /// <summary>
        /// Orders placed for another cycle count as none, so leftovers from an older order cycle
        /// never block a new purchase.
        /// </summary>
        internal ulong OrdersFor(int cycle)
        {
            return OrderCycle == cycle ? Ordered : 0;
        }
    }

    [Serializable]
    internal sealed class ProductSale
    {
        public ProductId Item;
        public long Count;
    }

    /// <summary>
    /// Campaign state for one cycle of WorkDays work days, with a purchase limit of Limit distinct
    /// products per order cycle.
    /// </summary>
    [Serializable]
    internal sealed class Campaign
    {
        internal const int WorkDays = 3;
        internal const int Limit = 2;
        public int Cycle;
        public int CompletedDays;
        public bool StartedWork;
        public bool RoofScrapIssued;
        public ProductId SoldOut;
        public List<Wallet> Wallets = new List<Wallet>();
        public List<ProductSale> Sales = new List<ProductSale>();

        internal Wallet Find(string player) => Wallets.Find(wallet => wallet.Player == player);

        internal void RegisterWorker(string player)
        {
            GetOrCreate(player).LastParticipation = Cycle;
        }

        /// <summary>
        /// Credits five times the paid amount to every wallet that worked this cycle and returns
        /// that per-wallet amount. Example: 20 credits pays 100 to each worker. Zero or negative
        /// amounts pay nothing.
        /// </summary>
        internal long RecordSale(int paidCredits)
        {
            if (paidCredits <= 0) return 0;
            long payout = 5L * paidCredits;
            foreach (Wallet wallet in Wallets)
                if (wallet.LastParticipation == Cycle) wallet.Balance += payout;
            return payout;
        }

        /// <summary>
        /// A player who worked this cycle gets normalPayout back with no balance change. Anyone
        /// else gets crewSupplement credited, creating a wallet if needed, and that amount is
        /// returned.
        /// </summary>
        internal long PayConnectedPlayerForSale(string player,
            long normalPayout, long crewSupplement)
        {
            Wallet wallet = Find(player);
            if (wallet?.LastParticipation == Cycle) return normalPayout;
            if (crewSupplement > 0) GetOrCreate(player).Balance += crewSupplement;
            return crewSupplement;
        }

        /// <summary>
        /// Checks run in this order: empty basket, sold out, missing wallet, already ordered,
        /// limit, funds. Only after every check passes is the balance charged. Purchases always
        /// count toward the next cycle.
        /// </summary>
        internal PurchaseResult BuyBasket(string player, ulong basket,
            ProductId firstBasketAbility = ProductId.None)
        {
            if ((basket & Product.PresenceMask) == 0) return PurchaseResult.EmptyBasket;
            foreach (Product product in Product.Catalog)
                if (IsSoldOut(product.Id) && product.LevelIn(basket) != 0)
                    return PurchaseResult.SoldOut;
            Wallet wallet = Find(player);
            // A player with no wallet is reported as lacking funds.
            if (wallet == null) return PurchaseResult.InsufficientFunds;
            int orderCycle = Cycle + 1;
            ulong priorOrders = wallet.OrdersFor(orderCycle);
            // Only presence bits are compared, so the same product at another level also counts as
            // already bought.
            if ((priorOrders & basket & Product.PresenceMask) != 0)
                return PurchaseResult.AlreadyBought;
            // Example: a prior order of Water plus a basket of Chips and Candy counts 3 products,
            // which exceeds Limit.
            if (Product.Count(priorOrders | basket) > Limit) return PurchaseResult.Limit;
            int price = Product.Total(basket);
            if (wallet.Balance < price) return PurchaseResult.InsufficientFunds;
            wallet.Balance -= price;
            // Pending left over from an older order cycle is dropped before the new goods are
            // added.
            if (wallet.OrderCycle != orderCycle)
            {
                wallet.Pending = 0;
                wallet.FirstPendingAbility = ProductId.None;
            }
            // An earlier first ability that is still pending keeps its place. Otherwise the
            // basket's own first ability is used.
            ProductId abilityOrder = new AbilitySlots(wallet.Pending,
                wallet.FirstPendingAbility).First;
            wallet.FirstPendingAbility = abilityOrder != ProductId.None
                ? abilityOrder : new AbilitySlots(basket, firstBasketAbility).First;
            wallet.OrderCycle = orderCycle;
            wallet.Ordered = priorOrders | basket;
            wallet.Pending |= basket;
            RecordPurchases(basket);
            return PurchaseResult.Bought;
        }

        /// <summary>
        /// SoldOut is treated as a combination of ProductId flags.
        /// </summary>
        internal bool IsSoldOut(ProductId item) => (SoldOut & item) != ProductId.None;

        /// <summary>
        /// Marks the best sellers as sold out and returns whether the set changed. A null or empty
        /// sales list returns false and leaves SoldOut as it is.
        /// </summary>
        internal bool RefreshStock()
        {
            if (Sales == null || Sales.Count == 0) return false;
            long sold = Sales.Sum(sale => sale.Count);
            // 6 or fewer total sales allows 1 sold-out product, 7 to 12 allows 2, and more allows
            // 3. Sales of Water and Sparkling count toward this total even though they can never
            // sell out.
            int capacity = sold <= 6 ? 1 : sold <= 12 ? 2 : 3;
            ProductId stock = ProductId.None;
            // Ties on count go first to products already sold out, then to the lower id. Example:
            // Chips 5, Candy 4 and Water 2 give 11 sold and capacity 2, so Chips and Candy sell
            // out.
            foreach (ProductSale sale in Sales
                .Where(sale => sale.Count > 0
                    && (Product.Find(sale.Item)?.CanSellOut ?? false))
                .OrderByDescending(sale => sale.Count)
                .ThenByDescending(sale => IsSoldOut(sale.Item))
                .ThenBy(sale => sale.Item)
                .Take(capacity))
                stock |= sale.Item;
            if (stock == SoldOut) return false;
            SoldOut = stock;
            return true;
        }

        /// <summary>
        /// Adds one sale per product in the basket, whatever its level.
        /// </summary>
        private void RecordPurchases(ulong basket)
        {
            if (Sales == null) Sales = new List<ProductSale>();
            foreach (Product product in Product.Catalog)
            {
                if (product.LevelIn(basket) == 0) continue;
                ProductSale sale = Sales.Find(entry => entry.Item == product.Id);
                if (sale == null)
                {
                    sale = new ProductSale { Item = product.Id };
                    Sales.Add(sale);
                }
                sale.Count++;
            }
        }

        /// <summary>
        /// Moves only forward. Orders placed during the previous cycle target the new one and stay
        /// pending; any other pending goods are dropped. Example: an order made at cycle 4 targets
        /// 5, so AdvanceTo(5) keeps it but AdvanceTo(6) clears it.
        /// </summary>
        internal void AdvanceTo(int cycle)
        {
            if (cycle <= Cycle) return;
            Cycle = cycle;
            CompletedDays = 0;
            StartedWork = false;
            foreach (Wallet wallet in Wallets)
            {
                wallet.Active = 0;
                wallet.FirstActiveAbility = ProductId.None;
                if (wallet.OrderCycle != cycle)
                {
                    wallet.Pending = 0;
                    wallet.FirstPendingAbility = ProductId.None;
                }
            }
        }

        /// <summary>
        /// Runs once per cycle, since AdvanceTo resets the flag. It moves pending goods to active
        /// only for wallets whose order targets the current cycle.
        /// </summary>
        internal void StartWork()
        {
            if (StartedWork) return;
            StartedWork = true;
            foreach (Wallet wallet in Wallets)
            {
                if (wallet.OrderCycle != Cycle) continue;
                wallet.Active = wallet.Pending;
                wallet.FirstActiveAbility = new AbilitySlots(
                    wallet.Pending, wallet.FirstPendingAbility).First;
                wallet.Pending = 0;
                wallet.FirstPendingAbility = ProductId.None;
            }
        }

        /// <summary>
        /// After the third day it clamps the counter and clears everyone's active goods; any
        /// further call clears them again.
        /// </summary>
        internal void EndWorkDay()
        {
            if (++CompletedDays < WorkDays) return;
            CompletedDays = WorkDays;
            foreach (Wallet wallet in Wallets)
            {
                wallet.Active = 0;
                wallet.FirstActiveAbility = ProductId.None;
            }
        }

        /// <summary>
        /// Ordered is kept, so the lost products still count toward AlreadyBought and Limit for
        /// that order cycle.
        /// </summary>
        internal void OnDeath(string player)
        {
            Wallet wallet = Find(player);
            if (wallet == null) return;
            wallet.Active = 0;
            wallet.Pending = 0;
            wallet.FirstActiveAbility = ProductId.None;
            wallet.FirstPendingAbility = ProductId.None;
        }

        internal Wallet GetOrCreate(string player)
        {
            Wallet wallet = Find(player);
            if (wallet != null) return wallet;
            wallet = new Wallet { Player = player };
            Wallets.Add(wallet);
            return wallet;
        }
    }

    /// <summary>
    /// Temporarily swaps an enemy's mesh materials for an ice material and remembers the originals
    /// so they can be restored.
    /// </summary>
    internal sealed class FrostCoating
    {
        private readonly Material ice;
        private readonly List<(Renderer renderer, Material[] materials)> coated =
            new List<(Renderer renderer, Material[] materials)>();

        internal FrostCoating(EnemyAI enemy, Material ice)
        {
            this.ice = ice;
            foreach (Renderer renderer in enemy.GetComponentsInChildren<Renderer>(true))
            {
                if (!IsModelRenderer(renderer)) continue;
                // Skips renderers that belong to a nested enemy rather than this one.
                if (renderer.GetComponentInParent<EnemyAI>(true) != enemy) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials.Length == 0) continue;
                var replacement = new Material[materials.Length];
                // Empty slots stay empty, so only real materials turn to ice.
                for (int slot = 0; slot < materials.Length; slot++)
                    if (materials[slot]) replacement[slot] = ice;
                coated.Add((renderer, materials));
                renderer.sharedMaterials = replacement;
            }
        }

        /// <summary>
        /// Accepts only renderers with an actual mesh: skinned meshes, or mesh renderers whose
        /// filter has a mesh.
        /// </summary>
        internal static bool IsModelRenderer(Renderer renderer)
        {
            return renderer is SkinnedMeshRenderer skinned && skinned.sharedMesh
                || renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter)
                && filter.sharedMesh;
        }

        /// <summary>
        /// Restores only slots that still hold the ice material, so materials changed by other code
        /// in the meantime are kept. Destroyed renderers are skipped, and clearing the list makes a
        /// second call do nothing.
        /// </summary>
        internal void Release()
        {
            foreach ((Renderer renderer, Material[] materials) in coated)
            {
                if (!renderer) continue;
                Material[] current = renderer.sharedMaterials;
                bool changed = false;
                int count = Mathf.Min(current.Length, materials.Length);
                for (int slot = 0; slot < count; slot++)
                {
                    if (current[slot] != ice) continue;
                    current[slot] = materials[slot];
                    changed = true;
                }
                if (changed) renderer.sharedMaterials = current;
            }
            coated.Clear();
        }
    }

    /// <summary>
    /// Oriented box in front of a body, used as a hit area.
    /// </summary>
    internal readonly struct FrostArea
    {
        internal readonly Vector3 Center;
        internal readonly Vector3 HalfSize;
        internal readonly Quaternion Rotation;
        private readonly Quaternion inverse;

        internal FrostArea(Transform body, float range, float halfWidth)
            : this(body.position, body.rotation, range, halfWidth)
        {
        }

        internal FrostArea(Vector3 position, Quaternion rotation, float range, float halfWidth)
        {
            Rotation = rotation;
            inverse = Quaternion.Inverse(Rotation);
            const float floorY = 0.25f;
            const float height = 2f;
            float depth = range * 0.5f;
            // The box starts at the body and extends range forward. Vertically its center is 1.25
            // up and its half height is 2, so it spans from 0.75 below to 3.25 above the position.
            // Example: range 5 and halfWidth 1.5 give a box 5 deep and 3 wide.
            Center = position + rotation * new Vector3(0f, floorY + height * 0.5f, depth);
            HalfSize = new Vector3(halfWidth, height, depth);
        }

        /// <summary>
        /// Works in the box's local frame, where the test reduces to three per-axis comparisons.
        /// </summary>
        internal bool Contains(Vector3 point)
        {
            Vector3 local = inverse * (point - Center);
            return Mathf.Abs(local.x) <= HalfSize.x
                && Mathf.Abs(local.y) <= HalfSize.y
                && Mathf.Abs(local.z) <= HalfSize.z;
        }

        /// <summary>
        /// Clamps the point in local space, then maps it back to world space.
        /// </summary>
        internal Vector3 ClosestPoint(Vector3 point)
        {
            Vector3 local = inverse * (point - Center);
            local.x = Mathf.Clamp(local.x, -HalfSize.x, HalfSize.x);
            local.y = Mathf.Clamp(local.y, -HalfSize.y, HalfSize.y);
            local.z = Mathf.Clamp(local.z, -HalfSize.z, HalfSize.z);
            return Center + Rotation * local;
        }

        /// <summary>
        /// Coarse pre-test against the sphere that encloses the box. It can accept bounds that miss
        /// the box, but never rejects bounds that touch it.
        /// </summary>
        internal bool MayOverlap(Bounds bounds) =>
            bounds.SqrDistance(Center) <= HalfSize.sqrMagnitude;
    }

    /// <summary>
    /// Harmony prefixes: returning false skips the game's handler. A missing plugin instance makes
    /// each comparison true, so the game's handler runs.
    /// </summary>
    [HarmonyPatch]
    internal static class ChalkInputPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "ScrollMouse_performed")]
        [HarmonyPrefix]
        private static bool Scroll(PlayerControllerB __instance, InputAction.CallbackContext __0)
        {
            // Only mouse-wheel input can be taken over; scrolling from other devices always
            // reaches the game.
            return !(__0.control?.device is Mouse)
                || ShopPlugin.Instance?.ChalkConsumesScroll(__instance) != true;
        }

        /// <summary>
        /// Very high priority places this prefix ahead of lower-priority prefixes on the same
        /// method, so a click taken by chalk is stopped early.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_performed")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Click(PlayerControllerB __instance,
            InputAction.CallbackContext __0)
        {
            return ShopPlugin.Instance?.ConsumeChalkClick(__instance, __0) != true;
        }

        /// <summary>
        /// Button release goes through the same check as the press.
        /// </summary>
        [HarmonyPatch(typeof(PlayerControllerB), "ActivateItem_canceled")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.VeryHigh)]
        private static bool Release(PlayerControllerB __instance,
            InputAction.CallbackContext __0) => Click(__instance, __0);
    }

    /// <summary>
    /// Keeps a local player who is inside a dumpster from leaving it through normal input.
    /// </summary>
    [HarmonyPatch]
    internal static class DumpsterPatches
    {
        [HarmonyPatch(typeof(PlayerControllerB), "Interact_performed")]
        [HarmonyPrefix]
        private static bool HandleExit(PlayerControllerB __instance)
        {
            return ShopPlugin.Instance?.HandleDumpsterInteract(__instance) != true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Crouch")]
        [HarmonyPrefix]
        private static bool StayCrouched(PlayerControllerB __instance, bool __0)
        {
            // A crouch request with true always passes; standing up is blocked while the player
            // occupies a dumpster.
            return __0 || ShopPlugin.Instance?.IsLocalDumpsterOccupant(__instance) != true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
        [HarmonyPrefix]
        private static bool StayInBin(PlayerControllerB __instance)
        {
            // Jumping is blocked for an occupant.
            return ShopPlugin.Instance?.IsLocalDumpsterOccupant(__instance) != true;
        }
    }
}
