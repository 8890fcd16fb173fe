/*
 * Two enums are shared across the game: seven character stat kinds and six camera modes. They hold
 * no logic, and their values follow declaration order starting at zero.
 */
namespace HoldTheGate
{
    /// <summary>The character stats.</summary>
    public enum CharStat
    {
        Hp, Armor, Shield, Attack, SkillPower, SkillRadius, SkillCooldown
    }

    /// <summary>What the free camera does.</summary>
    public enum CamMode
    {
        Overview,        // fixed wide shot between the two gates
        Follow,          // glued behind the soldier (or monster) the player controls
        Orbit,           // LMB-drag orbits around a focus point
        Free,            // WASD flies, mouse looks
        CloseOlympus,    // over the left gate, aimed at the Olympus line
        CloseHades,      // over the right gate, aimed at the Hades line
    }
}
