/*
 * The shop snapshot that the host builds for each client (ShopPlugin.StatusFor) and sends with
 * the status message; the client keeps the last one it received. Equals compares every field, so
 * an unchanged snapshot is not sent again. Its wire form is SendStatus / ReceiveStatus.
 */
using UnityEngine;

namespace ZabkowySklep
{
    internal struct ShopStatus
    {
        internal bool HasShop;
        internal Vector3 Position;
        internal bool Open;
        internal uint Visit;
        internal long Balance;
        internal int Target;
        internal ulong Basket;
        internal ulong Ordered;
        internal ulong Active;
        internal ProductId FirstActiveAbility, FirstOrderedAbility, FirstBasketAbility;
        internal byte FirstUsesLeft, SecondUsesLeft;
        internal double FirstReadyAt, SecondReadyAt;
        internal ProductId SoldOut;
        internal CrewGrades Glow;
        internal byte BinPending, BinOccupant;
        internal ulong BagOwners;
        internal ulong RoofScrap;
        internal int RoofScrapValue;
    }
}
