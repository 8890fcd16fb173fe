/*
 * Game-mode contract that MatchSimulator drives: Reset once, OnHit and OnFree per event, Step each
 * tick until it returns false, then Summary.
 */
using System.Collections.Generic;

namespace BelreLio.Kit.Core
{
    public interface IMatchRules
    {
        void Reset(Rng rng, IReadOnlyDictionary<string, object> settings);
        void OnHit(ActionHit h, Viewer v);
        void OnFree(LiveEvent e, Viewer v);
        bool Step(double dt);
        MatchSummary Summary();
    }
}
