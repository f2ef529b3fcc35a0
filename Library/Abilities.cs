/*
 * Describes player abilities as small objects that pair an Ability value with a cooldown in
 * seconds. Each concrete class passes a fixed kind and cooldown to AbilityBase, so Ability and
 * Cooldown cannot change after construction. LastActivation and IsActive have setters and start at
 * DateTime.MinValue and false. ShootAbility alone varies its cooldown, choosing it from its weapon
 * type while the base constructor runs.
 */
using System;

namespace Library
{
    /// <summary>
    /// A player's ability; Cooldown is in seconds from LastActivation.
    /// </summary>
    public interface IAbility
    {
        Ability Ability { get; }
        double Cooldown { get; }
        DateTime LastActivation { get; set; }
        bool IsActive { get; set; }
    }

    public abstract class AbilityBase : IAbility
    {
        public Ability Ability { get; }
        public double Cooldown { get; }
        public DateTime LastActivation { get; set; }
        public bool IsActive { get; set; }

        protected AbilityBase(Ability ability, double cooldown)
        {
            Ability = ability;
            Cooldown = cooldown;
        }
    }

    public class ShootAbility : AbilityBase
    {
        /// <summary>
        /// Crossbow (4) is the sword's strike: the client draws its hit instead of a bullet.
        /// </summary>
        public enum WeaponType
        {
            Handgun = 0,
            Shotgun = 1,
            SubmachineGun = 2,
            /// <summary>
            /// The value 3 has no name; a WeaponType cast from 3 still gets the default cooldown of
            /// 0.4 s.
            /// </summary>
            Crossbow = 4
        }

        public WeaponType weaponType;

        /// <summary>
        /// The base constructor needs the cooldown before this body runs, so it comes from the
        /// static FireCooldown rather than from the field, which is set only afterwards.
        /// </summary>
        public ShootAbility(WeaponType weaponType) : base(Ability.Shoot, FireCooldown(weaponType))
        {
            this.weaponType = weaponType;
        }

        /// <summary>
        /// Seconds between shots: SubmachineGun's 0.1 allows about ten shots a second, Shotgun's
        /// 1.0 allows one. Handgun has no case and, like any unlisted value, takes 0.4.
        /// </summary>
        private static double FireCooldown(WeaponType weaponType)
        {
            switch (weaponType)
            {
                case WeaponType.Shotgun: return 1.0;
                case WeaponType.SubmachineGun: return 0.1;
                case WeaponType.Crossbow: return 0.5;
                default: return 0.4;
            }
        }
    }

    // Each cooldown outlasts what the ability starts: Sprint runs 5 s, Heal 10 s, a turret 30 s.

    public class BlinkAbility : AbilityBase
    {
        public BlinkAbility() : base(Ability.Blink, 5) { }
    }

    public class TurretAbility : AbilityBase
    {
        public TurretAbility() : base(Ability.Turret, 40) { }
    }

    public class AuraAbility : AbilityBase
    {
        public AuraAbility() : base(Ability.Aura, 15) { }
    }

    public class HealAbility : AbilityBase
    {
        public HealAbility() : base(Ability.Heal, 20) { }
    }

    public class SprintAbility : AbilityBase
    {
        public SprintAbility() : base(Ability.Sprint, 10) { }
    }

    public class WatergunAbility : AbilityBase
    {
        public WatergunAbility() : base(Ability.Watergun, 1) { }
    }
}
