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
        public static Dictionary<(long, Ability), IAbility> abilityData = new Dictionary<(long, Ability), IAbility>();

        public static void Process(long playerId, Ability ability, NetIncomingMessage msg)
        {
            DateTime now = DateTime.Now;

            if (!abilityData.ContainsKey((playerId, ability)))
            {
                abilityData[(playerId, ability)] = Instantiate(ability, Program.connectedPlayers[playerId]);
            }

            IAbility abilityObject = abilityData[(playerId, ability)];

            NetOutgoingMessage ability0 = Program.server.CreateMessage();
            ability0.Write((int)PackType.Ability);
            ability0.Write((int)ability);

            switch (ability)
            {
                case Ability.Blink:

                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        float x24 = msg.ReadFloat();
                        float y24 = msg.ReadFloat();
                        float dir24 = msg.ReadFloat();
                        float dis24 = msg.ReadFloat();

                        ability0.Write((bool)true);
                        ability0.Write(playerId);
                        ability0.Write(x24);
                        ability0.Write(y24);
                        ability0.Write(dir24);
                        ability0.Write(dis24);
                        Program.server.SendToAll(ability0, NetDeliveryMethod.ReliableOrdered);
                    }
                    else
                    {
                        ability0.Write((bool)false);
                        Program.server.SendMessage(ability0, msg.SenderConnection, NetDeliveryMethod.ReliableOrdered);
                    }

                    break;

                case Ability.Turret:

                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        float x3 = msg.ReadFloat();
                        float y3 = msg.ReadFloat();
                        Player player3 = Program.connectedPlayers[playerId];

                        ability0.Write((bool)true);
                        ability0.Write(playerId);
                        ability0.Write(x3);
                        ability0.Write(y3);
                        if (!Program.gameObjects.ContainsKey(-playerId))
                        {
                            Program.gameObjects.Add(-playerId, new GameObject(-playerId, 1, player3.name + "'s turret", x3, y3, 0f, 48, 48, player3.colR, player3.colG, player3.colB, 50, 50));
                        }
                        Program.server.SendToAll(ability0, NetDeliveryMethod.ReliableOrdered);
                    }

                    break;

                case Ability.Sprint:
                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        ability0.Write((bool)true);
                        ability0.Write(playerId);
                        ability0.Write((bool)true);
                        Program.server.SendToAll(ability0, NetDeliveryMethod.ReliableOrdered);

                        Task.Delay(5000).ContinueWith(x =>
                        {
                            NetOutgoingMessage ability4 = Program.server.CreateMessage();
                            ability4.Write((int)PackType.Ability);
                            ability4.Write((int)ability);
                            ability4.Write((bool)true);
                            ability4.Write(playerId);
                            ability4.Write((bool)false);
                            Program.server.SendToAll(ability4, NetDeliveryMethod.ReliableOrdered);
                        });
                    }
                    break;

                case Ability.Heal:

                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        abilityObject.LastActivation = now;

                        ability0.Write((bool)true);
                        ability0.Write(playerId);
                        ability0.Write((bool)true);
                        Program.server.SendToAll(ability0, NetDeliveryMethod.ReliableOrdered);
                        abilityObject.IsActive = true;
                        Task.Delay(10000).ContinueWith(x =>
                        {
                            abilityObject.IsActive = false;
                            NetOutgoingMessage ability4 = Program.server.CreateMessage();
                            ability4.Write((int)PackType.Ability);
                            ability4.Write((int)ability);
                            ability4.Write((bool)true);
                            ability4.Write(playerId);
                            ability4.Write((bool)false);
                            Program.server.SendToAll(ability4, NetDeliveryMethod.ReliableOrdered);
                        });
                    }

                    break;

                case Ability.Shoot:

                    if ((now - abilityObject.LastActivation).TotalSeconds >= abilityObject.Cooldown)
                    {
                        ShootAbility.WeaponType type = ((ShootAbility)abilityObject).weaponType;

                        abilityObject.LastActivation = now;

                        float x2 = msg.ReadFloat();
                        float y2 = msg.ReadFloat();
                        float dir2 = msg.ReadFloat();
                        bool hit = false;

                        ability0.Write((bool)true);
                        ability0.Write(playerId);
                        ability0.Write((int)type);

                        if (type == ShootAbility.WeaponType.Shotgun)
                        {
                            ability0.Write(7);

                            for (int i = -3; i <= 3; i++)
                            {
                                Bullet bullet5 = Program.bullets[Program.bulletIndex];
                                bullet5.pos.X = x2;
                                bullet5.pos.Y = y2;
                                bullet5.rotation = dir2 + i * 0.1f;
                                bullet5.live = true;
                                bullet5.bossOwner = false;
                                bullet5.speed = 1f;
                                Program.bulletIndex++;
                                if (Program.bulletIndex >= 1000)
                                {
                                    Program.bulletIndex = 0;
                                }

                                ability0.Write(x2);
                                ability0.Write(y2);
                                ability0.Write(bullet5.rotation);
                            }
                        }
                        else if (type == ShootAbility.WeaponType.Crossbow)
                        {
                            Vector2 posB = new Vector2(Program.gameObjects[-1].x, Program.gameObjects[-1].y);           // Boss pos
                            Vector2 posA = Funcs.CalculateDistance(new Vector2(x2, y2), dir2, 75f);     //  Bullet end pos

                            if (Math.Abs(System.Numerics.Vector2.Distance(posB, posA)) < 180)
                            {
                                hit = true;
                            }

                            ability0.Write(0); // How many bullets?
                            ability0.Write(posA.X);
                            ability0.Write(posA.Y);
                            ability0.Write(dir2);
                            ability0.Write(hit);
                        }
                        else
                        {
                            ability0.Write(1); // How many bullets?
                            Bullet bullet6 = Program.bullets[Program.bulletIndex];
                            bullet6.pos.X = x2;
                            bullet6.pos.Y = y2;
                            bullet6.rotation = dir2;
                            bullet6.live = true;
                            bullet6.bossOwner = false;
                            bullet6.speed = 1f;
                            Program.bulletIndex++;
                            if (Program.bulletIndex >= 1000)
                            {
                                Program.bulletIndex = 0;
                            }

                            ability0.Write(x2);
                            ability0.Write(y2);
                            ability0.Write(dir2);
                        }
                        Program.server.SendToAll(ability0, NetDeliveryMethod.ReliableOrdered);

                        if (hit == true)
                        {
                            Program.gameObjects[-1].hitPoints -= 50;
                            if (Program.gameObjects[-1].hitPoints < 0)
                            {
                                Program.gameObjects[-1].hitPoints = 0;
                            }

                            NetSender.Send(Program.server, PackType.HpChange, new HpChange(-1L, Program.gameObjects[-1].hitPoints));
                            if (Program.gameObjects[-1].hitPoints <= 0 && Program.gameObjects[-1].isAlive)
                            {
                                NetSender.Send(Program.server, PackType.AliveCheck, -1L);
                                Program.gameObjects[-1].isAlive = false;
                            }
                        }
                    }
                    else
                    {
                        ability0.Write((bool)false);
                        Program.server.SendMessage(ability0, msg.SenderConnection, NetDeliveryMethod.ReliableOrdered);
                    }

                    break;

                default:
                    ability0.Write((bool)false);
                    break;
            }
        }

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
