/*
 * Models a boss ability in progress as an id, a BossAbility kind, a countdown in seconds and an
 * active flag. Each subclass fixes its kind and starting countdown in the base call. FlamePatch
 * adds a position and a phase, and Charge adds the id of a player.
 */
using System.Numerics;

namespace Library
{
    /// <summary>
    /// A boss ability in progress; each starts active, and the server ends it when TimeRemaining
    /// (seconds) runs out.
    /// </summary>
    public interface IBossAbility
    {
        int ID { get; }
        BossAbility Ability { get; }
        double TimeRemaining { get; set; }
        bool IsActive { get; set; }
    }

    public abstract class BossAbilityBase : IBossAbility
    {
        public int ID { get; }
        public BossAbility Ability { get; }
        public double TimeRemaining { get; set; }
        /// <summary>
        /// The initializer runs before the constructor body, so every ability starts active
        /// whatever the subclass passes.
        /// </summary>
        public bool IsActive { get; set; } = true;

        protected BossAbilityBase(int id, BossAbility ability, double timeRemaining)
        {
            ID = id;
            Ability = ability;
            TimeRemaining = timeRemaining;
        }
    }

    /// <summary>
    /// A warning of 3 s, then (set by the server) 10 s of burning.
    /// </summary>
    public class FlamePatchAbility : BossAbilityBase
    {
        /// <summary>
        /// PreCast and WarningBegin share 1, and Active and BurningBegin share 2, so they compare
        /// equal and a switch may use only one name of each pair as a case label.
        /// </summary>
        public enum Status
        {
            OFF = 0,
            WarningBegin = 1,
            PreCast = WarningBegin,
            BurningBegin = 2,
            Active = BurningBegin
        }

        public Vector2 position;
        public Status status;

        /// <summary>
        /// The countdown starts at 3 whatever status is passed, so a patch created as BurningBegin
        /// still has 3 s remaining.
        /// </summary>
        public FlamePatchAbility(int id, float x, float y, Status status) : base(id, BossAbility.FlamePatch, 3)
        {
            position = new Vector2(x, y);
            this.status = status;
        }
    }

    public class Invisibility : BossAbilityBase
    {
        public Invisibility(int id) : base(id, BossAbility.Invisibility, 5) { }
    }

    public class ShieldAbility : BossAbilityBase
    {
        public ShieldAbility(int id) : base(id, BossAbility.Shield, 5) { }
    }

    public class ChargeAbility : BossAbilityBase
    {
        public long playerId;

        public ChargeAbility(int id, long playerId) : base(id, BossAbility.Charge, 5)
        {
            this.playerId = playerId;
        }
    }
}
