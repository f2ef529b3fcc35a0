/*
 * Names twelve particle effect kinds, covering trails, blood splatters, attack effects and marked
 * circles.
 */
namespace Ellaren.Adapt
{
    public enum ParticleId
    {
        /// <summary>
        /// Values count up from zero in order, so reordering changes them.
        /// </summary>
        BossTrail,
        BloodSplatter,
        BloodSplatterGreen,
        Teleport,
        SwordAttack,
        Sprint,
        Heal,
        HealingCircle,
        WarningCircle,
        BurningCircle,
        SkullMark,
        BulletTrail
    }
}
