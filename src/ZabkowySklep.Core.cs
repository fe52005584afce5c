/*
 * Holds the saved shop campaign: per-player wallets, per-product sale tallies, the quota cycle and
 * the work-day counter. A purchase is stored as a pending order for the next cycle. AdvanceTo or
 * StartWork turns pending orders into active perks, EndWorkDay clears active perks on the third
 * completed day, and OnDeath wipes one player's perks. RecordPurchases feeds Sales, RefreshStock
 * turns Sales into the sold-out set, and BuyBasket refuses products in that set. UpgradeCatalog
 * must run on loaded data before the rest, because selections stored under version 0 are rewritten
 * only there.
 */
using HarmonyLib;
using BepInEx;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Unity.Netcode;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using TMPro;
using Saltanis.Economy;
using PluginInfo = ZabkowySklep.Info;

namespace ZabkowySklep {
[Serializable]
internal sealed class Campaign
{
    public int Cycle;
    public int CatalogVersion;
    /// <summary>
    /// Finished work days in the current cycle; EndWorkDay caps it at WorkDays and AdvanceTo resets
    /// it.
    /// </summary>
    public int CompletedDays;
    public bool StartedWork;
    public bool RoofScrapIssued;
    /// <summary>
    /// Flag set of products that BuyBasket refuses; only RefreshStock rebuilds it.
    /// </summary>
    public ProductId SoldOut;
    public List<Wallet> Wallets = new List<Wallet>();
    public List<ProductSale> Sales = new List<ProductSale>();
    internal const int CurrentCatalogVersion = 1;
    internal const int WorkDays = 3;
    internal const int Limit = 2;

    internal bool UpgradeCatalog()
    {
        // Version 0 marks selections in the older format; after one upgrade this returns false and
        // leaves the data alone.
        if (CatalogVersion != 0) return false;
        foreach (var wallet in Wallets)
        {
            wallet.Ordered = Product.UpgradeLegacySelection(wallet.Ordered);
            wallet.Pending = Product.UpgradeLegacySelection(wallet.Pending);
            wallet.Active = Product.UpgradeLegacySelection(wallet.Active);
        }
        CatalogVersion = CurrentCatalogVersion;
        return true;
    }
    /// <summary>
    /// With pending orders the left side is 0, so any positive strength gives true; otherwise, for
    /// a strength of 2, it is true on days 0 and 1 and false from day 2.
    /// </summary>
    internal bool HasBag(Wallet wallet) => (wallet.Pending == 0 ? CompletedDays : 0) < Product.Find(ProductId.Bag).StrengthIn(wallet.Available, false);
    internal Wallet Find(string player) => Wallets.Find(wallet => wallet.Player == player);

    internal PurchaseResult BuyBasket(string player, ulong basket, ProductId firstBasketAbility = ProductId.None)
    {
        // A basket with no bit inside the presence mask is rejected, and the same mask limits the
        // duplicate check below.
        if ((basket & Product.PresenceMask) == 0) return PurchaseResult.EmptyBasket;
        foreach (var item in Product.Catalog)
            if (IsSoldOut(item.Id) && item.LevelIn(basket) != 0) return PurchaseResult.SoldOut;
        var wallet = Find(player);
        if (wallet == null) return PurchaseResult.InsufficientFunds;
        // Orders always target the next cycle, so they take effect only after AdvanceTo reaches
        // it.
        int cycle = Cycle + 1;
        ulong orders = wallet.OrdersFor(cycle);
        if ((orders & basket & Product.PresenceMask) != 0) return PurchaseResult.AlreadyBought;
        // Old and new orders count together: with one product already ordered, a two-product
        // basket gives 3 > Limit and is refused.
        if (Product.Count(orders | basket) > Limit) return PurchaseResult.Limit;
        int price = Product.Total(basket);
        if (wallet.Balance < price) return PurchaseResult.InsufficientFunds;

        // All checks come before any state change, so a refused basket costs nothing.
        wallet.Balance -= price;
        if (wallet.OrderCycle != cycle) { wallet.Pending = 0; wallet.FirstPendingAbility = ProductId.None; }
        var firstAbility = new AbilitySlots(wallet.Pending, wallet.FirstPendingAbility).First;
        // An ability already pending keeps the first slot; the basket's ability fills it only when
        // it is empty.
        wallet.FirstPendingAbility = firstAbility != ProductId.None ? firstAbility : new AbilitySlots(basket, firstBasketAbility).First;
        wallet.OrderCycle = cycle;
        wallet.Ordered = orders | basket;
        wallet.Pending |= basket;
        RecordPurchases(basket);
        return PurchaseResult.Bought;
    }

    internal bool IsSoldOut(ProductId item) => (SoldOut & item) != 0;

    internal bool RefreshStock()
    {
        if (Sales == null || Sales.Count == 0) return false;
        long sold = Sales.Sum(sale => sale.Count);
        // With 8 total sales, two products sell out. Ties go first to products already sold out,
        // then to the lower id.
        int count = sold <= 6 ? 1 : sold <= 12 ? 2 : 3;
        ProductId result = ProductId.None;
        foreach (var sale in Sales.Where(sale => sale.Count > 0 && Product.Find(sale.Item)?.CanSellOut == true)
            .OrderByDescending(sale => sale.Count).ThenByDescending(sale => IsSoldOut(sale.Item)).ThenBy(sale => sale.Item).Take(count))
            result |= sale.Item;
        // Returns true only when the sold-out set actually changed.
        if (result == SoldOut) return false;
        SoldOut = result;
        return true;
    }

    private void RecordPurchases(ulong basket)
    {
        if (Sales == null) Sales = new List<ProductSale>();
        foreach (var product in Product.Catalog)
        {
            if (product.LevelIn(basket) == 0) continue;
            var entry = Sales.Find(sale => sale.Item == product.Id);
            if (entry == null)
            {
                entry = new ProductSale { Item = product.Id };
                Sales.Add(entry);
            }
            entry.Count++;
        }
    }

    internal void AdvanceTo(int cycle)
    {
        // A cycle that is the same as or earlier than the current one is ignored.
        if (cycle <= Cycle) return;
        Cycle = cycle;
        CompletedDays = 0;
        StartedWork = false;
        foreach (var wallet in Wallets)
        {
            // Only orders placed for this cycle become active. The first active ability is read
            // before the pending slot is cleared.
            wallet.Active = wallet.OrderCycle == cycle ? wallet.Pending : 0;
            wallet.FirstActiveAbility = new AbilitySlots(wallet.Active, wallet.FirstPendingAbility).First;
            wallet.Pending = 0;
            wallet.FirstPendingAbility = ProductId.None;
        }
    }

    internal void StartWork()
    {
        // Runs once per cycle, because AdvanceTo resets the flag.
        if (StartedWork) return;
        StartedWork = true;
        foreach (var wallet in Wallets)
            if (wallet.OrderCycle == Cycle && wallet.Pending != 0)
            {
                // Replaces the active set rather than merging with it.
                wallet.Active = wallet.Pending;
                wallet.FirstActiveAbility = new AbilitySlots(wallet.Pending, wallet.FirstPendingAbility).First;
                wallet.Pending = 0;
                wallet.FirstPendingAbility = ProductId.None;
            }
    }

    internal void EndWorkDay()
    {
        // The third call reaches 3, clamps there and clears every active perk; later calls clear
        // again without passing 3.
        if (++CompletedDays < WorkDays) return;
        CompletedDays = WorkDays;
        foreach (var wallet in Wallets) { wallet.Active = 0; wallet.FirstActiveAbility = ProductId.None; }
    }

    internal void OnDeath(string player)
    {
        var wallet = Find(player);
        // Unknown players are ignored. The balance and the Ordered history stay untouched.
        if (wallet == null) return;
        wallet.Active = 0;
        wallet.Pending = 0;
        wallet.FirstActiveAbility = ProductId.None;
        wallet.FirstPendingAbility = ProductId.None;
    }

    internal Wallet GetOrCreate(string player)
    {
        var wallet = Find(player);
        if (wallet != null) return wallet;
        wallet = new Wallet { Player = player };
        Wallets.Add(wallet);
        return wallet;
    }
}
}
