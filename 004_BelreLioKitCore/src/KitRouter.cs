/*
 * Turns one live event into the kit's reactions. Route records the viewer, lets chat join a team
 * or vote, and collects action hits from the config or a local diamond tier. It credits gifts to
 * the viewer and the leaderboard, then raises Joined, Entrance, Gift, each Hit and Free, in that
 * order. The registry, team book, board and tier table are shared objects the router only calls
 * into. NewRound and NewMatch reset the board, and NewMatch also resets teams and the entrance
 * set.
 */
using System.Collections.Generic;
using System.Linq;

namespace BelreLio.Kit.Core
{
    /// <summary>
    /// Kit-core fan-out: one event → the kit's reactions. Chatters may join a team or
    /// vote; gifts hit tiers, count on the viewer and score on the leaderboard.
    /// Game rules stay out.
    /// </summary>
    public sealed class KitRouter
    {
        public ViewerRegistry Viewers { get; }
        public TeamBook Teams { get; }
        public Leaderboard Board { get; }
        public TierTable Tiers { get; }

        /// <summary>The config used for matching; the caller keeps it fresh.</summary>
        public GameConfig Config { get; set; }

        /// <summary>Optional chat poll; it is offered every chat comment.</summary>
        public ChatVote Vote { get; set; }

        public KitRouter(ViewerRegistry viewers, TeamBook teams, Leaderboard board, TierTable tiers)
        {
            Viewers = viewers;
            Teams = teams;
            Board = board;
            Tiers = tiers ?? TierTable.Default;
        }

        /// <summary>Fired per action hit of an event.</summary>
        public event System.Action<ActionHit, Viewer> Hit;

        /// <summary>Fired for every non-gift event after its Hits.</summary>
        public event System.Action<LiveEvent, Viewer> Free;

        /// <summary>Fires when a viewer without a team gets one.</summary>
        public event System.Action<Viewer, int> Joined;

        /// <summary>Fires for every gift event, before its Hits.</summary>
        public event System.Action<LiveEvent, Viewer> Gift;

        /// <summary>Whether gifts add their diamonds to the leaderboard.</summary>
        public bool ScoreGifts { get; set; } = true;

        /// <summary>True: gifts are matched against the config, and the local tier hit is skipped when the config
        /// already ships gift rows. False: gifts get no config hits, only the local tier hit.</summary>
        public bool UseServerGiftRows { get; set; } = true;

        /// <summary>Gifters already announced through Entrance this match.</summary>
        readonly HashSet<string> _entered = new HashSet<string>();

        /// <summary>Routes one event to the kit's reactions.</summary>
        public void Route(LiveEvent e)
        {
            if (e == null) return;
            Viewer v = Viewers.Touch(e);
            // The team is read before any joining, so Joined fires only for a change from 0 to a
            // team during this event.
            int prior = v.Team;

            if (e.Type == LiveEventType.Chat)
            {
                Teams.TryJoinByComment(v, e.Comment);
                Vote?.Offer(v, e.Comment);
            }

            bool isGift = e.Type == LiveEventType.Gift;
            // With UseServerGiftRows false, gifts start with no hits. Every other event is matched
            // against Config.
            List<ActionHit> hits = isGift && !UseServerGiftRows ? new List<ActionHit>() : ActionMatcher.Match(Config, e);

            if (isGift)
            {
                // The local tier hit is added unless server rows are in use and the config has a
                // row whose trigger is empty or "gift". E.g. with only chat rows in the config, a
                // gift that maps to tier 3 adds a hit named "tier3" carrying its diamonds; tier 0
                // adds nothing.
                if (!(UseServerGiftRows && Config?.Events != null && Config.Events.Any(r => string.IsNullOrEmpty(r.Trigger) || r.Trigger == "gift")))
                {
                    int tier = Tiers.TierOf(e.TotalDiamonds);
                    if (tier > 0) hits.Add(new ActionHit("tier" + tier, 1, e.TotalDiamonds, e));
                }
                // The viewer's gift count and diamonds grow whether or not ScoreGifts is on.
                v.Gifts++;
                v.Diamonds += e.TotalDiamonds;
                if (ScoreGifts) Board.Add(v, e.TotalDiamonds);
            }

            // One entrance per gifter per match, and only for the person the running
            // score has just made the strongest.
            bool firstEntry = e.Type == LiveEventType.Gift
                && Board.Leader(BoardScope.Match) == v && _entered.Add(v.UserId);

            // Other event types always get a team here. This runs before the Joined check, so an
            // assigned team is announced too.
            if (e.Type != LiveEventType.Chat || hits.Count > 0) Teams.Ensure(v);  // a chat that triggers nothing does not pick a team

            if (prior == 0 && v.Team != 0) Joined?.Invoke(v, v.Team);

            // firstEntry is computed after Board.Add, so the leader check counts this gift.
            // _entered.Add runs only when the viewer leads, so a gifter who is not leading yet can
            // still enter later.
            if (firstEntry) Entrance?.Invoke(v);

            if (e.Type == LiveEventType.Gift) Gift?.Invoke(e, v);

            foreach (ActionHit h in hits) Hit?.Invoke(h, v);
            // Free fires for every non-gift event, even one that produced hits.
            if (e.Type != LiveEventType.Gift) Free?.Invoke(e, v);
        }

        /// <summary>A gift made the viewer the match leader for the first time this match: <c>(v)</c>.</summary>
        public event System.Action<Viewer> Entrance;

        /// <summary>Applies a profile update to the viewer registry.</summary>
        public void ApplyProfile(ProfileUpdate p) => Viewers.ApplyProfile(p);

        /// <summary>Ends the round on the board.</summary>
        public void NewRound() => Board.EndRound();

        public void NewMatch()
        {
            // Clearing the entrance set lets each gifter enter once more in the new match.
            // NewRound leaves it alone.
            Teams.ResetMatch(); Board.EndMatch(); _entered.Clear();
        }
    }
}
