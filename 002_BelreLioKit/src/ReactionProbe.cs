/*
 * Keeps a rolling in-memory list of the latest reported reactions, each stamped with unscaled time
 * and frame number, and notifies listeners as each one arrives. Count keeps rising past the list's
 * limit, so Since can map an earlier Count onto the entries still held.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BelreLio.Kit
{
    /// <summary>
    /// An *internal* trace of reactions that were shown, for verification and
    /// diagnostics. It keeps the last <see cref="Keep"/> entries in memory and
    /// raises <see cref="Reacted"/> for each new one.
    /// </summary>
    public static class ReactionProbe
    {
        public readonly struct Reaction
        {
            public readonly string Kind; // ReactionMap kind, e.g. LaughLocal
            public readonly string Text; // rendering-side name (ui.rm.reaction.*)
            public readonly float Time;
            public readonly int Frame;
            public Reaction(string kind, string text)
            {
                // Null text is stored as empty.
                Kind = kind; Text = text ?? "";
                Time = UnityEngine.Time.unscaledTime; Frame = UnityEngine.Time.frameCount;
            }
        }

        public const int Keep = 512;
        static readonly List<Reaction> _log = new List<Reaction>();

        /// <summary>Total reactions since the last Clear, so pollers can wait for "new" ones.</summary>
        public static int Count { get; private set; }

        public static event Action<Reaction> Reacted;

        public static void Report(string kind, string text = null)
        {
            var r = new Reaction(kind, text);
            _log.Add(r);
            // Drops the oldest entries so that at most Keep remain; since entries are added one at
            // a time, this removes one entry.
            if (_log.Count > Keep) _log.RemoveRange(0, _log.Count - Keep);
            // Count is not capped, so it exceeds _log.Count once trimming starts.
            Count++;
            // A throwing listener is logged rather than propagated to the reporter.
            try { Reacted?.Invoke(r); } catch (Exception e) { Debug.LogException(e); }
        }

        /// Reactions reported after the given Count, oldest first.
        public static List<Reaction> Since(int since)
        {
            // Count - since is how many entries are new. For example, Count 600, since 590 and
            // _log.Count 512 give from 502 and the last ten entries. If more were reported than
            // are kept, or the marker is above Count (taken before a Clear), from is 0.
            var from = since > Count ? 0 : Math.Max(0, _log.Count - (Count - since));
            return _log.GetRange(from, _log.Count - from);
        }

        /// <summary>
        /// Resets Count as well, so a marker taken before Clear no longer lines up; one above Count
        /// gets every entry held.
        /// </summary>
        public static void Clear() { _log.Clear(); Count = 0; }
    }
}
