/*
 * Holds a fixed number of charges, with spent uses in a list ordered by end time; spending and
 * resolving first free every use whose recharge has passed.
 */
using System;
using System.Collections.Generic;

namespace ZabkowySklep;

internal sealed class AbilityCharges
{
    private readonly int capacity;
    private readonly double recharge;
    private readonly List<(double id, double ends)> spent = new List<(double, double)>(2);
    private double lastRestored;
    internal AbilityCharges(int capacity, double recharge) { this.capacity = capacity; this.recharge = recharge; }
    /// <summary>
    /// Recharges run one after another: with recharge 10 and uses ending at 5 and 8, the first
    /// frees at 15, the second at max(15, 8) + 10 = 25.
    /// </summary>
    internal double NextReady { get { return spent.Count == 0 ? 0.0 : Math.Max(lastRestored, spent[0].ends) + recharge; } }
    internal byte Available(double now)
    {
        while (spent.Count != 0 && NextReady <= now) { lastRestored = NextReady; spent.RemoveAt(0); }
        return (byte)(capacity - spent.Count);
    }
    internal bool TrySpend(double id, double ends, double now)
    {
        if (Available(now) == 0) return false;
        Insert(id, ends);
        return true;
    }
    internal void Resolve(double id, double now, bool refund)
    {
        Available(now); int i = spent.FindIndex(entry => entry.id == id); if (i < 0) return;
        spent.RemoveAt(i); if (!refund) Insert(id, now);
    }
    /// <summary>
    /// Strict comparison puts a use after others with equal end time.
    /// </summary>
    private void Insert(double id, double ends) { int i = spent.FindIndex(entry => entry.ends > ends); if (i < 0) spent.Add((id, ends)); else spent.Insert(i, (id, ends)); }
}
