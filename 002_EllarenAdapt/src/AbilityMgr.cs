/*
 * Handles a player's ability request on the server: it finds or creates that player's state object
 * for the ability, checks its cooldown, reads the ability's arguments from the incoming message,
 * updates shared game state and tells clients the result. Process is the entry point, and
 * Instantiate builds the state object the first time a player and ability pair is seen. State is
 * shared through the static abilityData dictionary and Program's static collections: connected
 * players, game objects, and the bullet array with its index. Each outgoing ability message starts
 * with the packet type and ability id, followed by a success flag.
 */
using Library;
using Lidgren.Network;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Threading.Tasks;
namespace Ellaren.Adapt
{
    public static class AbilityMgr
    {
        /// <summary>
        /// Keyed by player id and ability, so each player keeps a separate cooldown for each
        /// ability. Entries are added here but never removed.
        /// </summary>
        public static Dictionary<(long, Ability), IAbility> abilityData = new Dictionary<(long, Ability), IAbility>();

        public static void Process(long playerId, Ability ability, NetIncomingMessage msg)
        {
            // One timestamp is used for both the cooldown test and the new LastActivation, so the
            // two always agree.
            DateTime now = DateTime.Now;

            // On a pair's first use the state object is created here. The player id must exist in
            // Program.connectedPlayers, or the indexer throws, and Instantiate throws for
            // abilities it cannot build.
            if (!abilityData.ContainsKey((playerId, ability)))
            {
                abilityData[(playerId, ability)] = Instantiate(ability, Program.connectedPlayers[playerId]);
            }

            IAbility abilityObject = abilityData[(playerId, ability)];

            // The header is written before the switch, and every branch appends its own fields
            // after it.
            NetOutgoingMessage abilityMsg = Program.server.CreateMessage();
            abilityMsg.Write((int)PackType.Ability);
            abilityMsg.Write((int)ability);

            switch (ability)
            {
                case Ability.Blink:

                    // Worked example: with a Cooldown of 3 and a last use 2.5 seconds ago, 2.5 < 3
                    // rejects the request, while at exactly 3.0 seconds it is accepted.
                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        // The four floats must arrive in this order: start X, start Y, destination
                        // X, destination Y. They are relayed to clients exactly as received.
                        float oldX = msg.ReadFloat();
                        float oldY = msg.ReadFloat();
                        float newX = msg.ReadFloat();
                        float newY = msg.ReadFloat();

                        abilityMsg.Write(true);
                        abilityMsg.Write(playerId);
                        abilityMsg.Write(oldX);
                        abilityMsg.Write(oldY);
                        abilityMsg.Write(newX);
                        abilityMsg.Write(newY);
                        Program.server.SendToAll(abilityMsg, NetDeliveryMethod.ReliableOrdered);
                    }
                    else
                    {
                        abilityMsg.Write(false);
                        // A rejection is sent only to the player who asked, not to every client.
                        Program.server.SendMessage(abilityMsg, msg.SenderConnection, NetDeliveryMethod.ReliableOrdered);
                    }

                    break;

                case Ability.Turret:

                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        // The turret position is read from the message only after the cooldown
                        // check passes.
                        float x = msg.ReadFloat();
                        float y = msg.ReadFloat();
                        Player player = Program.connectedPlayers[playerId];

                        abilityMsg.Write(true);
                        abilityMsg.Write(playerId);
                        abilityMsg.Write(x);
                        abilityMsg.Write(y);
                        // The turret uses the negated player id as its game object key. It is
                        // added only if that key is free, so a later activation keeps the existing
                        // object but still broadcasts the new position.
                        if (!Program.gameObjects.ContainsKey(-playerId))
                        {
                            // The turret takes the player's name and colour.
                            Program.gameObjects.Add(-playerId, new GameObject(-playerId, 1, player.name + "'s turret", x, y, 0f, 48, 48, player.colR, player.colG, player.colB, 50, 50));
                        }
                        Program.server.SendToAll(abilityMsg, NetDeliveryMethod.ReliableOrdered);
                    }

                    break;

                case Ability.Sprint:
                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        abilityMsg.Write(true);
                        abilityMsg.Write(playerId);
                        // For Sprint, the trailing true marks the start. The delayed message below
                        // sends false to mark the end.
                        abilityMsg.Write(true);
                        Program.server.SendToAll(abilityMsg, NetDeliveryMethod.ReliableOrdered);

                        // The continuation runs on a thread-pool thread about 5000 ms later and
                        // builds its own message, because abilityMsg has already been sent.
                        Task.Delay(5000).ContinueWith(x =>
                        {
                            NetOutgoingMessage endMsg = Program.server.CreateMessage();
                            endMsg.Write((int)PackType.Ability);
                            endMsg.Write((int)ability);
                            endMsg.Write(true);
                            endMsg.Write(playerId);
                            endMsg.Write(false);
                            Program.server.SendToAll(endMsg, NetDeliveryMethod.ReliableOrdered);
                        });
                    }
                    break;

                case Ability.Heal:

                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        abilityMsg.Write(true);
                        abilityMsg.Write(playerId);
                        abilityMsg.Write(true);
                        Program.server.SendToAll(abilityMsg, NetDeliveryMethod.ReliableOrdered);
                        // IsActive stays true for the 10000 ms until the continuation clears it
                        // and broadcasts the end message.
                        abilityObject.IsActive = true;
                        Task.Delay(10000).ContinueWith(x =>
                        {
                            abilityObject.IsActive = false;
                            NetOutgoingMessage endMsg = Program.server.CreateMessage();
                            endMsg.Write((int)PackType.Ability);
                            endMsg.Write((int)ability);
                            endMsg.Write(true);
                            endMsg.Write(playerId);
                            endMsg.Write(false);
                            Program.server.SendToAll(endMsg, NetDeliveryMethod.ReliableOrdered);
                        });
                    }

                    break;

                case Ability.Shoot:

                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        // This cast needs the Shoot state object to be a ShootAbility. Any other
                        // type throws InvalidCastException.
                        ShootAbility.WeaponType type = ((ShootAbility)abilityObject).weaponType;

                        abilityObject.LastActivation = now;

                        float x = msg.ReadFloat();
                        float y = msg.ReadFloat();
                        float dir = msg.ReadFloat();
                        bool hit = false;

                        abilityMsg.Write(true);
                        abilityMsg.Write(playerId);
                        abilityMsg.Write((int)type);

                        if (type == ShootAbility.WeaponType.Shotgun)
                        {
                            // The shotgun fires 7 pellets with offsets i × 0.1 for i from -3 to 3.
                            // For example, dir 1.0 gives rotations 0.7, 0.8, up to 1.3.
                            abilityMsg.Write(7);

                            for (int i = -3; i <= 3; i++)
                            {
                                // Bullets come from a fixed array used as a ring. The slot at
                                // bulletIndex is reused and the index moves forward, wrapping to 0
                                // at the end, so the oldest slot is overwritten next.
                                Bullet bullet = Program.bullets[Program.bulletIndex];
                                bullet.pos.X = x;
                                bullet.pos.Y = y;
                                bullet.rotation = dir + i * 0.1f;
                                bullet.live = true;
                                bullet.bossOwner = false;
                                bullet.speed = 1f;
                                Program.bulletIndex++;
                                if (Program.bulletIndex >= Program.bullets.Length)
                                {
                                    Program.bulletIndex = 0;
                                }

                                abilityMsg.Write(x);
                                abilityMsg.Write(y);
                                abilityMsg.Write(bullet.rotation);
                            }
                        }
                        else if (type == ShootAbility.WeaponType.Crossbow)
                        {
                            // The crossbow spawns no bullet. It checks at once whether the point
                            // 75 units along dir from (x, y) lies within 180 units of the object
                            // stored under key -1.
                            Vector2 bossPos = new Vector2(Program.gameObjects[-1].x, Program.gameObjects[-1].y);
                            Vector2 endPos = Funcs.CalculateDistance(new Vector2(x, y), dir, 75f);

                            if (Math.Abs(Vector2.Distance(bossPos, endPos)) < 180)
                            {
                                hit = true;
                            }

                            // A bullet count of 0 is followed by the end point, the direction and
                            // the hit flag, instead of per-bullet data.
                            abilityMsg.Write(0); // How many bullets?
                            abilityMsg.Write(endPos.X);
                            abilityMsg.Write(endPos.Y);
                            abilityMsg.Write(dir);
                            abilityMsg.Write(hit);
                        }
                        else
                        {
                            // Any other weapon type fires one bullet straight along dir, using the
                            // same ring-buffer slot logic as the shotgun.
                            abilityMsg.Write(1); // How many bullets?
                            Bullet bullet = Program.bullets[Program.bulletIndex];
                            bullet.pos.X = x;
                            bullet.pos.Y = y;
                            bullet.rotation = dir;
                            bullet.live = true;
                            bullet.bossOwner = false;
                            bullet.speed = 1f;
                            Program.bulletIndex++;
                            if (Program.bulletIndex >= Program.bullets.Length)
                            {
                                Program.bulletIndex = 0;
                            }

                            abilityMsg.Write(x);
                            abilityMsg.Write(y);
                            abilityMsg.Write(dir);
                        }
                        // The shot is broadcast before damage is applied, so the hit point and
                        // alive messages below are sent after it.
                        Program.server.SendToAll(abilityMsg, NetDeliveryMethod.ReliableOrdered);

                        if (hit)
                        {
                            // A hit removes 50 hit points, and the value is clamped at 0. For
                            // example, 30 drops to -20 and is then set to 0.
                            Program.gameObjects[-1].hitPoints -= 50;
                            if (Program.gameObjects[-1].hitPoints < 0)
                            {
                                Program.gameObjects[-1].hitPoints = 0;
                            }

                            NetSender.Send(Program.server, PackType.HpChange, new HpChange(-1L, Program.gameObjects[-1].hitPoints));
                            // The isAlive check makes the death notice go out only once, even if
                            // more hits land at 0 hit points.
                            if (Program.gameObjects[-1].hitPoints <= 0 && Program.gameObjects[-1].isAlive)
                            {
                                NetSender.Send(Program.server, PackType.AliveCheck, -1L);
                                Program.gameObjects[-1].isAlive = false;
                            }
                        }
                    }
                    else
                    {
                        abilityMsg.Write(false);
                        Program.server.SendMessage(abilityMsg, msg.SenderConnection, NetDeliveryMethod.ReliableOrdered);
                    }

                    break;

                default:
                    abilityMsg.Write(false);
                    break;
            }
        }

        /// <summary>
        /// Creates a new state object for an ability. For Shoot, the object depends on the player's
        /// class through Funcs.ClassWeapon. Aura and Watergun can be created here, but Process has
        /// no case for them. Any other value falls through and throws NotImplementedException
        /// naming the ability.
        /// </summary>
        public static IAbility Instantiate(Ability ability, Player player)
        {
            switch (ability)
            {
                case Ability.Blink: return new BlinkAbility();
                case Ability.Shoot: return Funcs.ClassWeapon(player.playerClass);
                case Ability.Turret: return new TurretAbility();
                case Ability.Aura: return new AuraAbility();
                case Ability.Heal: return new HealAbility();
                case Ability.Sprint: return new SprintAbility();
                case Ability.Watergun: return new WatergunAbility();
            }

            throw new NotImplementedException("Ability type not implemented (" + ability.ToString() + ")");
        }
    }
}
