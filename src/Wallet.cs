/*
 * Holds serializable sale and per-player wallet records. A wallet prefers its pending selection
 * over the active one and reports orders only for the cycle in which they were placed.
 */
using BepInEx;
using UnityEngine;
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;
using HarmonyLib;
using System;
using System.IO.Compression;
using Object = UnityEngine.Object;

namespace ZabkowySklep
{
    [Serializable]
    internal sealed class ProductSale { public ProductId Item; public long Count; }

    // Per-player store record: balance, ordered items, and the pending and active selections.
    [Serializable]
    internal sealed class Wallet
    {
        public string Player;
        public long Balance;
        public ulong Ordered;
        public ulong Pending;
        public ulong Active;
        public ProductId FirstPendingAbility, FirstActiveAbility;
        /// <summary>
        /// Both start at -1, so OrdersFor returns 0 for every non-negative cycle until an order
        /// cycle is stored.
        /// </summary>
        public int LastParticipation = -1;
        public int OrderCycle = -1;
        internal ulong Available => Pending == 0 ? Active : Pending;
        internal ProductId FirstAvailableAbility => Pending == 0 ? FirstActiveAbility : FirstPendingAbility;
        internal ulong OrdersFor(int cycle) => OrderCycle == cycle ? Ordered : 0;
    }
}
