/*
 * Decides whether an effect may start now: a start is admitted while fewer than MaxActive effects
 * run and fewer than MaxPerSecond began within the last second, or at tier AlwaysTier or above
 * regardless of both. A refused start adds its event count to Merged and to a pending total that
 * TakeMerged drains. Every admitted start, top-tier ones included, raises Active and enters the
 * window, and End must be called once per admitted start to free its slot.
 */
namespace BelreLio.Kit.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Admission control over one rule's animations. Pure, so the budget is tested, not guessed.
/// </summary>
public sealed class FxBudget
{
    public const int AlwaysTier = 5; // tier >= this: never dropped by the cap — the big moments
    readonly Func<double> _now;
    readonly Queue<double> _starts = new Queue<double>();
    int _pending;

    public FxBudget(int maxActive, int maxPerSecond, Func<double>? clock = null)
    {
        MaxActive = maxActive;
        MaxPerSecond = maxPerSecond;
        if (clock == null)
        {
            var sw = Stopwatch.StartNew();
            clock = () => sw.Elapsed.TotalSeconds;
        }
        _now = clock;
    }

    public int MaxActive { get; set; }
    public int MaxPerSecond { get; set; }
    public int Active { get; private set; }
    public int Merged { get; private set; }  // events coalesced away under load — a lifetime counter
    public int Started { get; private set; } // a lifetime counter, alongside Merged

    public bool TryStart(int tier) => TryStart(tier, 1);

    /// <summary><paramref name="count"/> is how many events this one start stands for (a merge).</summary>
    public bool TryStart(int tier, int count)
    {
        double now = _now();
        // This is a sliding one-second window: with MaxPerSecond 3 and starts at 0.2, 0.5 and 0.9
        // s, a call at 1.3 s drops the 0.2 entry and is admitted.
        while (_starts.Count > 0 && now - _starts.Peek() >= 1.0)
        {
            _starts.Dequeue();
        }

        bool open = tier >= AlwaysTier || (Active < MaxActive && _starts.Count < MaxPerSecond);
        if (!open)
        {
            int c = Math.Max(1, count);
            Merged += c;
            _pending += c;
            return false;
        }

        Active++;
        Started++;
        _starts.Enqueue(now);
        return true;
    }

    public void End()
    {
        if (Active > 0)
        {
            Active--;
        }
    }

    /// <summary>Events coalesced since the last call — so "+N more" counts them all, not starts.</summary>
    public int TakeMerged()
    {
        int m = _pending;
        _pending = 0;
        return m;
    }
}
