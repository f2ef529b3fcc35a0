/*
 * Holds the numbers that both ends of the game share: message types, player and boss ability
 * kinds, player classes and movement directions. Aliases give one value several names, so those
 * names are interchangeable in code and on the wire.
 */
using System;

namespace Library
{
    /// <summary>
    /// The first Int32 of every data message. The client and the server name the same message
    /// differently, so each later name is set equal to the first.
    /// </summary>
    public enum PackType
    {
        LoginStatus = 0,
        LoginResponse = LoginStatus,
        PosChResponse = 1,
        Turret = PosChResponse,
        Сoordinates = 2,
        ChangePos = Сoordinates,
        PosCh = Сoordinates,
        PlayerDataRequest = 3,
        Info = PlayerDataRequest,
        HpChange = 4,
        HpUpdate = HpChange,
        PlayerDisconnected = 5,
        RemoveObject = PlayerDisconnected,
        Death = 6,
        /// <summary>
        /// EndGame, BossDied and AliveCheck are all 7, so the number alone cannot tell them apart.
        /// </summary>
        EndGame = 7,
        BossDied = EndGame,
        AliveCheck = EndGame,
        ActivateAbility = 8,
        Ability = 9,
        BossAbility = 10
    }

    public enum Ability
    {
        Blink = 0,
        Teleport = Blink,
        Shoot = 1,
        Turret = 2,
        ActivateTurret = Turret,
        Aura = 3,
        Heal = 4,
        HealPack = Heal,
        Sprint = 5,
        SpeedBoost = Sprint,
        Watergun = 6
    }

    public enum BossAbility
    {
        FlamePatch = 0,
        FlameThrower = FlamePatch,
        Invisibility = 1,
        UntargetableCast = Invisibility,
        Shield = 2,
        GhostingAttack = Shield,
        Charge = 3,
        Mark = Charge,
        Rage = 4,
        RangedAttack = Rage
    }

    public enum PlayerClass
    {
        /// <summary>
        /// These values are unnumbered, so GUNNER is 0 and FARMER is 5. LoginPack sends the class
        /// as this int, so reordering the names changes what a sent number means.
        /// </summary>
        GUNNER, SHOTGUNNER, MEDIC, BRUISER, BERSERKER, FARMER
    }

    public enum AbilityAction
    {
        Fire
    }

    /// <summary>
    /// Flags: values combine, e.g. Up | Right is 9.
    /// </summary>
    [Flags]
    public enum Direction
    {
        Up = 1,
        Down = 2,
        Left = 4,
        Right = 8
    }
}
