/*
 * Shared enums for phases, events, modes, skill shapes, gift outcomes and sides; Side.None is the
 * default and stands for a draw or for no side.
 */
namespace HoldTheGate
{
    public enum MatchPhase { Waiting, Countdown, Playing, Intermission, Over }
    public enum ArenaEventType { Spawned, Attack, Hit, Died, Skill, CitadelHit, CitadelDown, Strike, Healed, RoundStarted, RoundEnded, MatchEnded, WrathStarted, Replaced, Empowered, SkillWindup, SkillCancelled }
    public enum MatchMode { Siege, Troy }
    public enum SkillShape { Single, Circle, Line, Cone, HalfField, Global }
    public enum GiftOutcome { None, Summoned, Replaced, Empowered, Blessed }
}
