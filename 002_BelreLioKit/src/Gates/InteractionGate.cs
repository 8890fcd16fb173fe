/*
 * A Probe holds what was seen after one event was emitted, and Judge turns each probe into one
 * GateResult entry. A probe passes when at least one reaction was seen and, if the viewer's name
 * was required, it was shown. Window appears only in the failure text.
 */
using System.Collections.Generic;
using BelreLio.Kit.Core;

namespace BelreLio.Kit.Gates
{
    // Interaction acceptance judge. A probe fires ONE wire event at a live runtime and observes
    // the bridge's own visible-reaction signal.
    public static class InteractionGate
    {
        public const float Window = 2f; // seconds from emit to first reaction

        // One probe: a single Wire.Event at a belrelio runtime.
        public sealed class Probe
        {
            public string Event = "";
            // Observed reaction count and kinds, plus whether the viewer's name was shown.
            public int Reactions;
            public List<string> Kinds = new();
            public bool NameRequired;
            public bool NameShown;
            public string ViewerName = "";
            /// <summary>
            /// The value stays −1 when no reaction was observed.
            /// </summary>
            public float FirstAfter = -1f; // first reaction observation, seconds after emit
        }

        // Pure judge: one verdict per probe.
        public static GateResult Judge(IEnumerable<Probe> probes, string part = "play mode")
        {
            var gr = new GateResult { Gate = "interaction", Part = part };
            foreach (var p in probes)
            {
                var ok = p.Reactions > 0;
                var nameOk = !p.NameRequired || p.NameShown;
                // Reactions 3, kinds pop, pop, shake, and FirstAfter 0.4 give "3 reaction(s) (pop,
                // shake) after 0.40s". A missing required name appends "NAME NOT SHOWN" to that
                // text.
                var why = ok ? $"{p.Reactions} reaction(s) ({string.Join(", ", System.Linq.Enumerable.Distinct(p.Kinds))}) after {p.FirstAfter:0.00}s"
                           + (p.NameRequired ? (p.NameShown ? ", name shown" : ", NAME NOT SHOWN") : "")
                           : $"no visible reaction within {Window:0}s";
                gr.Add(p.Event + " → reaction", ok && nameOk, why, true);
            }
            return gr;
        }
    }
}
