/*
 * Maps each player class to a new weapon and a new class ability, and moves a point along a
 * heading. Each call builds fresh ability objects, so separate calls share no LastActivation or
 * IsActive state.
 */
using System;
using System.Numerics;

namespace Library
{
    public static class Funcs
    {
        /// <summary>
        /// The weapon each class fires, as the menu's class descriptions name it.
        /// </summary>
        public static ShootAbility ClassWeapon(PlayerClass playerClass)
        {
            switch (playerClass)
            {
                case PlayerClass.BRUISER: return new ShootAbility(ShootAbility.WeaponType.Crossbow);
                case PlayerClass.GUNNER: return new ShootAbility(ShootAbility.WeaponType.SubmachineGun);
                case PlayerClass.MEDIC: return new ShootAbility(ShootAbility.WeaponType.Handgun);
                case PlayerClass.SHOTGUNNER: return new ShootAbility(ShootAbility.WeaponType.Shotgun);
            }

            // BERSERKER and FARMER, and any value outside the enum, reach here and throw;
            // ClassAbility below does the same.
            throw new NotImplementedException("Class weapon not implemented (" + playerClass.ToString() + ")");
        }

        public static IAbility ClassAbility(PlayerClass playerClass)
        {
            switch (playerClass)
            {
                case PlayerClass.BRUISER: return new BlinkAbility();
                case PlayerClass.GUNNER: return new SprintAbility();
                case PlayerClass.MEDIC: return new HealAbility();
                case PlayerClass.SHOTGUNNER: return new TurretAbility();
            }

            throw new NotImplementedException("Class ability not implemented (" + playerClass.ToString() + ")");
        }

        /// <summary>
        /// The point that far along the direction; 0 is up, as the bullets move.
        /// </summary>
        public static Vector2 CalculateDistance(Vector2 from, float direction, float distance)
        {
            // The direction is in radians. From (0, 0) with distance 10, direction 0 gives (0,
            // -10), since y falls, and direction π/2 gives about (10, 0).
            return new Vector2(from.X + (float)Math.Sin(direction) * distance,
                from.Y - (float)Math.Cos(direction) * distance);
        }
    }
}
