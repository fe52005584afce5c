// Stand-in for the crew wallet mod (Saltanis.Economy): per-player balances in the mod's own
// money, keyed by player. A purchase debits only when the balance covers it and keeps the save
// data that comes with it; a payout credits a player and raises Paid.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Saltanis.Economy
{
    public static class CrewWallet
    {
        private static readonly Dictionary<string, long> balances = new Dictionary<string, long>();
        private static readonly Dictionary<string, string> saved = new Dictionary<string, string>();
        private static GameObject host;

        // Raised with the player's key and the amount paid in.
        public static event Action<string, long> Paid;
        // Extra sale value that another plug-in adds when scrap is sold at the desk.
        public static Func<DepositItemsDesk, int> SupplementalSaleValue { get; set; }

        public static void Attach(GameObject owner) => host = owner;

        // A player's key: the Steam id, or the name where there is none (LAN).
        public static string Key(PlayerControllerB player) =>
            !player ? null : player.playerSteamId != 0 ? player.playerSteamId.ToString() : player.playerUsername;

        public static long Balance(PlayerControllerB player)
        {
            string key = Key(player);
            return key != null && balances.TryGetValue(key, out long balance) ? balance : 0L;
        }

        public static bool TryPurchase(PlayerControllerB player, long amount, string saveKey, string saveData)
        {
            string key = Key(player);
            if (key == null || amount < 0 || Balance(player) < amount) return false;
            balances[key] = Balance(player) - amount;
            saved[saveKey] = saveData;
            return true;
        }

        public static void Payout(string key, long amount)
        {
            if (key == null || amount <= 0) return;
            balances[key] = (balances.TryGetValue(key, out long balance) ? balance : 0L) + amount;
            Paid?.Invoke(key, amount);
        }

    }

    // The mod's balance line on the HUD: the text it would show.
    public sealed class WalletHud
    {
        private readonly Func<long, string> format;
        private readonly Func<string> payoutFormat;
        private long balance;
        private string payout;

        public WalletHud(Func<long, string> format, Func<string> payoutFormat) { this.format = format; this.payoutFormat = payoutFormat; }
        public string Text => payout == null ? format(balance) : format(balance) + "  " + payout;
        public void Update(PlayerControllerB player, long current) { if (player) balance = current; }
        public void RecordPayout(long amount) => payout = string.Format(payoutFormat(), format(amount));
        public void Clear() { balance = 0; payout = null; }
        public void Dispose() => Clear();
    }
}
