/*
 * Turns ability messages from the network into local game state, and sends the local player's own
 * activation requests. Incoming player abilities go through ProcessAbility. It stamps the local
 * cooldown clocks, tracks who has heal or speed boost running, spawns turrets, moves teleported
 * objects and fills the shared bullet ring in Global. Boss abilities go through
 * ProcessBossAbility, which keeps BossAbilities matched by ID and prunes inactive entries after
 * every message. ActivateWeapon and ActivateSpecialAbility send requests only while their cooldown
 * is zero, and DrawCooldowns shows the special ability state from the same clock.
 */
using Library;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using MonoGame.Extended;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ellaren.Adapt {
    public class AbilityMgr {
        /// <summary>
        /// Pairs of object id and the ability running for that object; a pair is added when an on
        /// flag arrives and removed by the matching off flag.
        /// </summary>
        public List<(long, Ability)> ActiveAbilities = new List<(long, Ability)>();
        public List<IBossAbility> BossAbilities = new List<IBossAbility>();

        /// <summary>
        /// Set only from messages about the local player; while true, DrawCooldowns shows ACTIVE
        /// instead of the countdown.
        /// </summary>
        private bool specialAbilityActive;

        private IAbility _specialAbility;
        /// <summary>
        /// Built from Global.playerClass on first read and cached, so the class in effect at that
        /// first use stays for the life of this manager.
        /// </summary>
        private IAbility specialAbility {
            get {
                if (_specialAbility == null) {
                    _specialAbility = Funcs.ClassAbility(Global.playerClass);
                }

                return _specialAbility;
            }
        }

        private ShootAbility _shootAbility;
        /// <summary>
        /// Same lazy caching as specialAbility, but using the class weapon.
        /// </summary>
        private ShootAbility shootAbility {
            get {
                if (_shootAbility == null) {
                    _shootAbility = Funcs.ClassWeapon(Global.playerClass);
                }

                return _shootAbility;
            }
        }

        /// <summary>
        /// Seconds left before the special ability may be sent again: Cooldown minus the seconds
        /// since LastActivation, floored at zero. With a Cooldown of 5 and 2 seconds elapsed this
        /// yields 3; after 7 seconds it yields 0.
        /// </summary>
        private double abilityCooldown {
            get {
                double cd = specialAbility.Cooldown - (DateTime.Now - specialAbility.LastActivation).TotalSeconds;
                if (cd < 0) {
                    cd = 0;
                }

                return cd;
            }
        }

        private double shootCooldown {
            get {
                double cd = shootAbility.Cooldown - (DateTime.Now - shootAbility.LastActivation).TotalSeconds;
                if (cd < 0) {
                    cd = 0;
                }

                return cd;
            }
        }

        /// <summary>
        /// Reads the owner id and then the payload for the given ability, in the same order and
        /// count the sender wrote them; any mismatch shifts every later value read from the
        /// message.
        /// </summary>
        public void ProcessAbility(Ability ability, bool success, NetIncomingMessage inc) {
            if (!success) {
                // Can't do anything about this.
                return;
            }

            long id = inc.ReadInt64();

            // For the local player, cooldowns start when this message is processed, not when
            // ActivateWeapon or ActivateSpecialAbility sends its request.
            if (Global.player.id == id) { // This is for me
                if (ability == Ability.Shoot) {
                    shootAbility.LastActivation = DateTime.Now;
                } else {
                    specialAbility.LastActivation = DateTime.Now;
                }
            }

            // Process the ability!
            switch (ability) {
                case Ability.Heal:
                    // Heal carries one flag: true starts the effect and plays its sound, false
                    // removes the matching (id, Heal) pair.
                    bool healingActive = inc.ReadBoolean();
                    if (healingActive) {
                        ActiveAbilities.Add((id, ability));
                        Audio.Play(Audio.healing);
                    } else {
                        ActiveAbilities.Remove((id, ability));
                    }

                    if (Global.player.id == id) {
                        specialAbilityActive = healingActive;
                    }

                    break;

                case Ability.SpeedBoost:
                    bool speedBoostActive = inc.ReadBoolean();
                    if (speedBoostActive) {
                        ActiveAbilities.Add((id, ability));
                        Audio.Play(Audio.speedBoost);
                    } else {
                        ActiveAbilities.Remove((id, ability));
                    }

                    if (Global.player.id == id) {
                        specialAbilityActive = speedBoostActive;
                        if (speedBoostActive) {
                            // Doubles movement speed while active; 0.3 is the same value PlayerXNA
                            // sets in its constructor.
                            Global.player.speed = 0.6f;
                        } else {
                            Global.player.speed = 0.3f;
                        }
                    }
                    break;

                case Ability.ActivateTurret:
                    // The turret takes its name and color from its owner's object.
                    string name = Global.gameObjects[id].name;
                    Color color = Global.gameObjects[id].col;

                    float x = inc.ReadFloat();
                    float y = inc.ReadFloat();

                    // The turret is stored under the owner's negated id, so each player has at
                    // most one turret entry and repeats are ignored; an owner id of 42 gives the
                    // key -42.
                    if (!Global.gameObjects.ContainsKey(-id)) {
                        Global.gameObjects.Add(-id, new TurretXNA(-id, name + "'s turret", color, new Vector2(x, y), Textures.turret, Textures.turretBase, 0));
                        Audio.Play(Audio.turretDeployed);
                    }
                    break;

                case Ability.Teleport:
                    float oldx = inc.ReadFloat(), oldy = inc.ReadFloat();
                    float newx = inc.ReadFloat(), newy = inc.ReadFloat();

                    if (!Global.gameObjects.ContainsKey(id)) {
                        // We should never be here
                        break;
                    }

                    // The particle burst plays at the old position, then the object jumps to the
                    // new one.
                    Global.particleEngine.Trigger(ParticleId.Teleport, oldx, oldy, 0.5f);
                    Audio.Play(Audio.teleport);

                    GameObjectXNA go = Global.gameObjects[id];
                    go.pos.X = newx;
                    go.pos.Y = newy;

                    break;

                case Ability.Shoot:
                    int type = inc.ReadInt32();
                    int amount = inc.ReadInt32();

                    // The Crossbow (the sword's strike) sends a single position with a hit flag
                    // instead of a bullet list, and its amount field is read but not used.
                    if (type == (int) ShootAbility.WeaponType.Crossbow) {
                        x = inc.ReadFloat();
                        y = inc.ReadFloat();
                        float rotation = inc.ReadFloat();
                        bool hitPlayer = inc.ReadBoolean();

                        Global.particleEngine.Trigger(ParticleId.SwordAttack, x, y, 0.4f);
                        Audio.Play(Audio.swordAttack);

                        if (hitPlayer) {
                            Global.particleEngine.Trigger(ParticleId.BloodSplatterGreen, x, y);
                        }

                        break;
                    }

                    // One bullet plays the pistol sound; any other count plays the shotgun sound.
                    if (amount == 1) {
                        Audio.Play(Audio.pistol);
                    } else {
                        Audio.Play(Audio.shotgun);
                    }

                    // Each bullet takes the next slot of the shared Global.bullets ring and
                    // overwrites whatever was there; with 1000 slots, index 999 is used and then
                    // wraps to 0.
                    for (int i = 0; i < amount; i++) {
                        x = inc.ReadFloat();
                        y = inc.ReadFloat();
                        float rotation = inc.ReadFloat();

                        Bullet b = Global.bullets[Global.bulletIndex];
                        b.pos.X = x;
                        b.pos.Y = y;
                        b.rotation = rotation;
                        b.live = true;
                        b.bossOwner = false;
                        // Player bullets move at speed 1, three times the boss bullets' 1/3.
                        b.speed = 1f;

                        Global.bulletIndex++;
                        if (Global.bulletIndex >= Global.bullets.Length) {
                            Global.bulletIndex = 0;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Finds any existing boss ability with the given id and updates it, adds a new one, or
        /// flags it inactive. Every path ends with CleanupOldAbilities, which drops the inactive
        /// entries.
        /// </summary>
        public void ProcessBossAbility(BossAbility ability, int id, NetIncomingMessage inc) {
            switch (ability) {
                case BossAbility.FlameThrower:
                    float x = inc.ReadFloat();
                    float y = inc.ReadFloat();
                    var status = (FlamePatchAbility.Status) inc.ReadInt32();
                    var flamePatch = (FlamePatchAbility) BossAbilities.FirstOrDefault(x => x.ID == id);
                    if (flamePatch == null) {
                        flamePatch = new FlamePatchAbility(id, x, y, status);
                        BossAbilities.Add(flamePatch);
                    } else {
                        flamePatch.position.X = x;
                        flamePatch.position.Y = y;
                        flamePatch.status = status;
                    }

                    // An OFF status flags the patch inactive, so the cleanup at the end of this
                    // call removes it.
                    if (status == FlamePatchAbility.Status.OFF) {
                        flamePatch.IsActive = false;
                    }

                    break;

                case BossAbility.Invisibility:
                    bool invisible = inc.ReadBoolean();

                    var invisibility = (Invisibility) BossAbilities.FirstOrDefault(x => x.ID == id);
                    // A new entry is created only for a true flag; an existing entry is flagged
                    // inactive on any later message and then removed by the cleanup below.
                    if (invisibility == null) {
                        if (invisible) {
                            invisibility = new Invisibility(id);
                            BossAbilities.Add(invisibility);
                        }
                    } else {
                        invisibility.IsActive = false;
                    }

                    break;

                case BossAbility.Shield:
                    bool shield = inc.ReadBoolean();

                    var shieldAbility = (ShieldAbility) BossAbilities.FirstOrDefault(x => x.ID == id);
                    if (shieldAbility == null) {
                        if (shield) {
                            shieldAbility = new ShieldAbility(id);
                            BossAbilities.Add(shieldAbility);
                        }
                    } else {
                        shieldAbility.IsActive = false;
                    }
                    break;

                case BossAbility.Mark:
                    long playerId = inc.ReadInt64();

                    // A nonzero id sets the marked flag on that object if it is known; zero clears
                    // the flag on the first marked object found.
                    if (playerId != 0) {
                        // There is a new target
                        if (Global.gameObjects.ContainsKey(playerId)) {
                            GameObjectXNA obj = Global.gameObjects[playerId];
                            obj.marked = true;
                        }
                    } else {
                        // Remove all marks
                        GameObjectXNA old = Global.gameObjects.Values.FirstOrDefault(x => x.marked);
                        if (old != null) {
                            old.marked = false;
                        }
                    }

                    break;

                case BossAbility.RangedAttack:
                    int amount = inc.ReadInt32();

                    // Same ring-buffer slot reuse as player shots, but with bossOwner set and a
                    // third of the speed.
                    for (int i = 0; i < amount; i++) {
                        x = inc.ReadFloat();
                        y = inc.ReadFloat();
                        float rotation = inc.ReadFloat();

                        Bullet b = Global.bullets[Global.bulletIndex];
                        b.pos.X = x;
                        b.pos.Y = y;
                        b.rotation = rotation;
                        b.live = true;
                        b.bossOwner = true;
                        b.speed = 1f / 3f;

                        Global.bulletIndex++;
                        if (Global.bulletIndex >= Global.bullets.Length) {
                            Global.bulletIndex = 0;
                        }
                    }
                    break;
            }

            CleanupOldAbilities();
        }

        /// <summary>
        /// Removes every entry whose IsActive is false from the local list.
        /// </summary>
        private void CleanupOldAbilities() {
            // This works on client side, the server has it's own copy!
            BossAbilities.RemoveAll(x => x.IsActive == false);
        }

        /// <summary>
        /// Sends a shoot request with the player's current position and rotation. Nothing is sent
        /// while the cooldown has time left, and LastActivation changes only when ProcessAbility
        /// handles a Shoot message for this player.
        /// </summary>
        public void ActivateWeapon() {
            if (shootCooldown > 0) {
                // Not ready, we can't send this message
                return;
            }

            NetOutgoingMessage outmsg = Global.client.CreateMessage();
            outmsg.Write((int) PackType.ActivateAbility);
            outmsg.Write((int) Ability.Shoot);

            outmsg.Write(Global.player.pos.X);
            outmsg.Write(Global.player.pos.Y);

            outmsg.Write(Global.player.rotation);

            Global.client.SendMessage(outmsg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Writes the special ability id and its parameters: none for Heal and SpeedBoost, start
        /// and target for Teleport, and the cursor position for ActivateTurret. Any other ability
        /// throws before the message is sent.
        /// </summary>
        public void ActivateSpecialAbility(Vector2 playerPos, Vector2 mousePos) {
            if (abilityCooldown > 0) {
                // Not ready, we can't send this message
                return;
            }

            NetOutgoingMessage outmsg = Global.client.CreateMessage();
            outmsg.Write((int) PackType.ActivateAbility);
            outmsg.Write((int) specialAbility.Ability);

            switch (specialAbility.Ability) {
                default:
                    throw new NotImplementedException("Ability not implemented: " + specialAbility.Ability.ToString());

                case Ability.Heal:
                case Ability.SpeedBoost:
                    // No params to send here
                    break;

                case Ability.Teleport:
                    Vector2 target;
                    // Teleport range is capped at 500 units along the cursor direction. A player
                    // at (0, 0) aiming at (600, 800), 1000 away, gets the target (300, 400).
                    if (Math.Abs(Vector2.Distance(mousePos, playerPos)) <= 500f) {
                        target = mousePos;
                    } else {
                        var dir = (mousePos - playerPos).NormalizedCopy();
                        target = playerPos + dir * 500f;
                    }

                    outmsg.Write(playerPos.X);
                    outmsg.Write(playerPos.Y);
                    outmsg.Write(target.X);
                    outmsg.Write(target.Y);
                    break;

                case Ability.ActivateTurret:
                    outmsg.Write(mousePos.X);
                    outmsg.Write(mousePos.Y);
                    break;
            }

            Global.client.SendMessage(outmsg, NetDeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Draws a black box at the top left and, over it, either ACTIVE or the remaining cooldown,
        /// red while counting down and white once ready.
        /// </summary>
        public void DrawCooldowns(Microsoft.Xna.Framework.Graphics.SpriteBatch sb, GameTime gameTime) {
            sb.Draw(Textures.pixel, new Rectangle(10, 10, 150, 30), Color.Black);

            if (specialAbilityActive) {
                sb.DrawString(Global.font, specialAbility.Ability.ToString() + ": ACTIVE", new Vector2(20, 20), Color.Green);
            } else {
                // The seconds and the first decimal are cut, not rounded: 3.47 seconds shows as
                // 3.4.
                int seconds = (int) abilityCooldown;
                int tenths = (int) ((abilityCooldown * 10) % 10);

                sb.DrawString(Global.font, string.Format("{0} cooldown: {1}.{2}", specialAbility.Ability.ToString(), seconds, tenths), new Vector2(20, 20),
                    (abilityCooldown > 0) ? Color.Red : Color.White);
            }
        }
    }
}
