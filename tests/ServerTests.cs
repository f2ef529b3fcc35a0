/*
 * Drives a running game server through real network clients, covering the wire protocol and the
 * game rules it enforces. Each test opens TestClient connections on the ServerFixture shared by
 * the "server" collection and sends packets. It then waits for matching replies through Expect,
 * whose predicates read the payload in wire order. Some tests also read or change server state
 * directly through the fixture, such as the boss, the game objects, the bullets and fields read or
 * set by name. Because that state is shared, tests that change the boss or start abilities undo
 * those changes afterwards.
 */
extern alias server;
using System;
using System.Linq;
using System.Threading;
using Library;
using Lidgren.Network;
using Xunit;

namespace Ellaren.Adapt.Tests
{
    [Collection("server")]
    public class ServerTests
    {
        private readonly ServerFixture server;

        /// <summary>
        /// xUnit passes in the collection's shared fixture, so every test in this class talks to
        /// the same server process and sees state left by earlier tests.
        /// </summary>
        public ServerTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Direct handle on the server's boss object; assignments to it change the live game, which
        /// is why several tests restore it in finally blocks.
        /// </summary>
        private static Boss Boss => ServerFixture.Boss;

        /// <summary>
        /// Reads the common ability header in wire order: kind, success flag, then the owner id
        /// only on success. A refusal yields id 0, so ExpectAbility(..., false, 0) matches refused
        /// requests. Reading advances the message, so callers continue with the ability-specific
        /// payload.
        /// </summary>
        private static (Ability ability, bool success, long id) ReadAbility(NetIncomingMessage msg)
        {
            Ability ability = (Ability)msg.ReadInt32();
            bool success = msg.ReadBoolean();
            return (ability, success, success ? msg.ReadInt64() : 0);
        }

        /// <summary>
        /// Returns the matched message already positioned past the header, so tests read the
        /// remaining fields directly. The default wait is 5 seconds.
        /// </summary>
        private static NetIncomingMessage ExpectAbility(TestClient client, Ability ability, bool success, long id, double seconds = 5)
        {
            return client.Expect(PackType.Ability, m => ReadAbility(m) == (ability, success, id), seconds);
        }

        private static void Shoot(TestClient client, float x, float y, float direction)
        {
            // Shoot takes an aim point and a direction in radians; melee classes also send this
            // request, as the sword test shows.
            client.Send(PackType.ActivateAbility, Ability.Shoot, x, y, direction);
        }

        /// <summary>
        /// Reads the ID of a boss ability message of the given kind, leaving the rest unread.
        /// </summary>
        private static Func<NetIncomingMessage, bool> IsBossAbility(BossAbility ability, Action<NetIncomingMessage> rest)
        {
            // Messages of another boss ability are rejected after reading only the kind. On a
            // match, the second int is read and discarded, and rest reads the ability's own fields
            // before the message is accepted.
            return m =>
            {
                if ((BossAbility)m.ReadInt32() != ability) return false;
                m.ReadInt32();
                rest(m);
                return true;
            };
        }

        [Fact]
        public void WireGroupsShareOneValueAndEachSwitchCaseIsDistinct()
        {
            // Pairs of enum names must share one value, so either name can be used on the wire.
            Assert.Equal(PackType.LoginStatus, PackType.LoginResponse);
            Assert.Equal(1, (int)PackType.PosChResponse);
            Assert.Equal(1, (int)PackType.Turret);
            Assert.Equal(PackType.Сoordinates, PackType.ChangePos);
            Assert.Equal(PackType.Сoordinates, PackType.PosCh);
            Assert.Equal(PackType.PlayerDataRequest, PackType.Info);
            Assert.Equal(PackType.HpChange, PackType.HpUpdate);
            Assert.Equal(PackType.PlayerDisconnected, PackType.RemoveObject);
            Assert.Equal(PackType.EndGame, PackType.BossDied);
            Assert.Equal(PackType.EndGame, PackType.AliveCheck);
            Assert.Equal(8, (int)PackType.ActivateAbility);
            PackType[] clientCases =
            {
                PackType.LoginResponse, PackType.PosCh, PackType.PosChResponse, PackType.Info, PackType.HpUpdate,
                PackType.RemoveObject, PackType.Ability, PackType.BossAbility, PackType.Death, PackType.BossDied,
                PackType.ActivateAbility
            };
            // Lists the packet types used as separate cases on the client; duplicate case labels
            // would not compile, so all of them must hold different values.
            Assert.Equal(clientCases.Length, clientCases.Distinct().Count());

            Assert.Equal(Ability.Blink, Ability.Teleport);
            Assert.Equal(Ability.Turret, Ability.ActivateTurret);
            Assert.Equal(Ability.Heal, Ability.HealPack);
            Assert.Equal(Ability.Sprint, Ability.SpeedBoost);
            // Four of the ability names are aliases, yet seven distinct values must remain.
            Assert.Equal(7, Enum.GetValues<Ability>().Distinct().Count());

            // The numeric order of these boss abilities and flame patch states is checked against
            // fixed integers, so reordering the enums fails here.
            Assert.Equal(new[] { 0, 1, 2, 3, 4 }, new[]
            {
                BossAbility.FlameThrower, BossAbility.UntargetableCast, BossAbility.GhostingAttack, BossAbility.Mark,
                BossAbility.RangedAttack
            }.Select(x => (int)x));
            Assert.Equal(new[] { 0, 1, 2 }, new[]
            {
                FlamePatchAbility.Status.OFF, FlamePatchAbility.Status.PreCast, FlamePatchAbility.Status.Active
            }.Select(x => (int)x));
            Assert.Equal(4, (int)ShootAbility.WeaponType.Crossbow);
        }

        [Fact]
        public void StartPrintsServerStartedAndLogsThePlayersEveryTenSeconds()
        {
            Assert.Contains("Server started", server.Output);
            using TestClient client = new TestClient(server, "Logged");

            // The 12-second wait covers one full 10-second logging cycle plus slack; the line must
            // show the player's name and its spawn position.
            ServerFixture.WaitFor(() => server.Output.Contains("    Logged: 100 100"), "the player log", 12);
        }

        [Fact]
        public void LoginMakesAPlayerAt100And100AndStrengthensTheBossForEveryone()
        {
            using TestClient watcher = new TestClient(server, "Watcher");
            // Boss health is captured before the second login so the +1000 increase from that
            // login can be checked exactly.
            int hp = Boss.hitPoints, max = Boss.maxHitPoints;

            using TestClient newcomer = new TestClient(server, "Newcomer", PlayerClass.SHOTGUNNER);

            Assert.True(newcomer.Login.approved);
            Assert.Equal((100f, 100f), (newcomer.Login.X, newcomer.Login.Y));
            Player player = newcomer.Player;
            Assert.Equal(("Newcomer", PlayerClass.SHOTGUNNER, 100f, 100f), (player.name, player.playerClass, player.x, player.y));
            Assert.Equal(new byte[] { 10, 20, 30 }, new[] { player.colR, player.colG, player.colB });
            // Id -1 addresses the boss. The watcher, not the newcomer, must receive the update,
            // which shows the boost is broadcast.
            watcher.ExpectHp(-1, x => x == hp + 1000);
            Assert.Equal(max + 1000, Boss.maxHitPoints);
        }

        [Fact]
        public void PositionsGoToEveryone()
        {
            using TestClient mover = new TestClient(server, "Mover");
            using TestClient seer = new TestClient(server, "Seer");

            // The matcher below compares id first, then the three floats in the order sent here.
            mover.Send(PackType.ChangePos, mover.Id, 1.5f, 30f, 40f);

            seer.Expect(PackType.PosChResponse, m =>
            {
                // A PosChResponse holds a count followed by id and three floats per entry. All
                // entries are scanned because other players' positions share the batch. A batch
                // without the mover is rejected.
                int count = m.ReadInt32();
                for (int i = 0; i < count; i++)
                {
                    if ((m.ReadInt64(), m.ReadFloat(), m.ReadFloat(), m.ReadFloat()) == (mover.Id, 1.5f, 30f, 40f))
                    {
                        return true;
                    }
                }
                return false;
            });
        }

        [Fact]
        public void PlayerDataRequestIsAnsweredForKnownIdsOnly()
        {
            using TestClient asker = new TestClient(server, "Asker");

            // The unknown id is sent first. The matcher accepts the first reply of this type, so a
            // reply for 12345 that arrived before the real one would fail the asserts below.
            asker.Send(PackType.PlayerDataRequest, 12345L);
            asker.Send(PackType.PlayerDataRequest, asker.Id);

            PlayerData data = new PlayerData();
            asker.Expect(PackType.PlayerDataRequest, m => { m.ReadAllProperties(data); return true; });
            // A client created without a class reports type 2 and 100 of 100 HP.
            Assert.Equal((asker.Id, 2, "Asker", 100, 100), (data.id, data.type, data.name, data.hp, data.hpMax));
            Assert.Equal(new byte[] { 10, 20, 30 }, new[] { data.colR, data.colG, data.colB });
        }

        [Fact]
        public void ShootFiresOneBulletAndIsRefusedWhileOnCooldown()
        {
            using TestClient medic = new TestClient(server, "Medic");

            // Both shots are sent back to back: the first must succeed and the second must be
            // refused while the cooldown runs.
            Shoot(medic, 500f, 700f, 3.1f);
            Shoot(medic, 500f, 700f, 3.1f);

            NetIncomingMessage shot = ExpectAbility(medic, Ability.Shoot, true, medic.Id);
            // The default class fires a handgun with a single bullet, and the aim values come back
            // unchanged.
            Assert.Equal((ShootAbility.WeaponType.Handgun, 1), ((ShootAbility.WeaponType)shot.ReadInt32(), shot.ReadInt32()));
            Assert.Equal((500f, 700f, 3.1f), (shot.ReadFloat(), shot.ReadFloat(), shot.ReadFloat()));
            ExpectAbility(medic, Ability.Shoot, false, 0);
        }

        [Fact]
        public void ShotgunFiresSevenBullets()
        {
            using TestClient shotgunner = new TestClient(server, "Shotgunner", PlayerClass.SHOTGUNNER);

            Shoot(shotgunner, 990f, 760f, -1.57f);

            NetIncomingMessage shot = ExpectAbility(shotgunner, Ability.Shoot, true, shotgunner.Id);
            Assert.Equal((ShootAbility.WeaponType.Shotgun, 7), ((ShootAbility.WeaponType)shot.ReadInt32(), shot.ReadInt32()));
            // The server's bullet array is read by field name. Bullets within 0.35 rad of -1.57
            // count as part of this spread; for example, -1.57 + 1.57 = 0 passes.
            Bullet[] bullets = (Bullet[])ServerFixture.Get("bullets");
            Assert.Equal(7, bullets.Count(b => b.live && Math.Abs(b.rotation + 1.57f) < 0.35f));
        }

        [Fact]
        public void SwordStrikeWithinReachHitsTheBossFor50()
        {
            using TestClient bruiser = new TestClient(server, "Bruiser", PlayerClass.BRUISER);
            int hp = Boss.hitPoints;

            Shoot(bruiser, Boss.x, Boss.y, 0f);

            NetIncomingMessage strike = ExpectAbility(bruiser, Ability.Shoot, true, bruiser.Id);
            // A sword strike is reported as weapon type Crossbow with zero bullets. Three floats
            // follow, then a hit flag.
            Assert.Equal((ShootAbility.WeaponType.Crossbow, 0), ((ShootAbility.WeaponType)strike.ReadInt32(), strike.ReadInt32()));
            strike.ReadFloat();
            strike.ReadFloat();
            strike.ReadFloat();
            Assert.True(strike.ReadBoolean());
            // Aiming at the boss's own position puts it within reach, so its health must drop by
            // exactly 50.
            bruiser.ExpectHp(-1, x => x == hp - 50);
        }

        [Fact]
        public void PlayerBulletsHurtTheBossAndHealItWhileShielded()
        {
            using TestClient medic = new TestClient(server, "Shooter");
            using TestClient second = new TestClient(server, "ShieldShooter");
            int hp = Boss.hitPoints;

            Shoot(medic, Boss.x, Boss.y, 0f);
            // One handgun bullet removes 5 HP.
            medic.ExpectHp(-1, x => x == hp - 5);

            ServerFixture.Cast(BossAbility.Shield);
            second.Expect(PackType.BossAbility, IsBossAbility(BossAbility.Shield, m => { }));
            Shoot(second, Boss.x, Boss.y, 0f);
            // While the shield is up, a hit heals 5 instead: hp - 5 + 5 returns the boss to the
            // captured value.
            second.ExpectHp(-1, x => x == hp);
            // The shield is ended so later tests can damage the boss again.
            ServerFixture.End(BossAbility.Shield);
        }

        [Fact]
        public void BossAtZeroHpEndsTheGameForEveryone()
        {
            using TestClient shooter = new TestClient(server, "Winner");
            using TestClient other = new TestClient(server, "Other");
            try
            {
                // A boss at 5 HP is killed by one 5-damage bullet, and EndGame with id -1 must
                // reach a client other than the shooter.
                Boss.hitPoints = 5;
                Shoot(shooter, Boss.x, Boss.y, 0f);

                other.Expect(PackType.EndGame, m => m.ReadInt64() == -1);
            }
            finally
            {
                // Waiting for the server to mark the boss dead before resetting keeps the reset
                // from being overwritten; the boss is then revived for the remaining tests.
                ServerFixture.WaitFor(() => !Boss.isAlive, "the boss's death");
                Boss.hitPoints = Boss.maxHitPoints;
                Boss.isAlive = true;
            }
        }

        [Fact]
        public void BlinkIsSentToEveryoneAndRefusedWhileOnCooldown()
        {
            using TestClient bruiser = new TestClient(server, "Blinker", PlayerClass.BRUISER);
            using TestClient seer = new TestClient(server, "BlinkSeer");

            // Teleport is an alias of Blink; its payload is the start point followed by the target
            // point.
            bruiser.Send(PackType.ActivateAbility, Ability.Teleport, 100f, 100f, 300f, 400f);
            bruiser.Send(PackType.ActivateAbility, Ability.Teleport, 300f, 400f, 500f, 500f);

            // The blink broadcast is checked on another client, while the refusal goes back only
            // to the sender.
            NetIncomingMessage blink = ExpectAbility(seer, Ability.Blink, true, bruiser.Id);
            Assert.Equal((100f, 100f, 300f, 400f), (blink.ReadFloat(), blink.ReadFloat(), blink.ReadFloat(), blink.ReadFloat()));
            ExpectAbility(bruiser, Ability.Blink, false, 0);
        }

        [Fact]
        public void SprintGoesOnAndOffAgainAfterFiveSeconds()
        {
            using TestClient gunner = new TestClient(server, "Gunner", PlayerClass.GUNNER);

            gunner.Send(PackType.ActivateAbility, Ability.SpeedBoost);

            // The trailing boolean is the sprint state: true when it starts and false when it
            // stops. The 7-second timeout must exceed the 5-second duration.
            Assert.True(ExpectAbility(gunner, Ability.Sprint, true, gunner.Id).ReadBoolean());
            DateTime on = DateTime.Now;
            Assert.False(ExpectAbility(gunner, Ability.Sprint, true, gunner.Id, 7).ReadBoolean());
            Assert.InRange((DateTime.Now - on).TotalSeconds, 4.5, 6);
        }

        [Fact]
        public void HealGivesFiveHpEverySecondToPlayersWithin200()
        {
            using TestClient medic = new TestClient(server, "Healer");
            using TestClient far = new TestClient(server, "Far");
            // The far player sits about 1281 units away (the square root of 1000² + 800²), well
            // outside the 200-unit heal radius.
            medic.MoveTo(0, 0);
            far.MoveTo(1000, 800);
            medic.Player.hitPoints = 50;
            far.Player.hitPoints = 50;

            medic.Send(PackType.ActivateAbility, Ability.HealPack);

            Assert.True(ExpectAbility(medic, Ability.Heal, true, medic.Id).ReadBoolean());
            // Starting from 50 HP, each one-second tick adds 5, giving 55 and then 60, each within
            // 2 seconds.
            medic.ExpectHp(medic.Id, x => x == 55, 2);
            medic.ExpectHp(medic.Id, x => x == 60, 2);
            Assert.Equal(50, far.Player.hitPoints);
        }

        [Fact]
        public void TurretIsDeployedLosesHpNearTheBossAndGoesAtZeroHp()
        {
            using TestClient shotgunner = new TestClient(server, "Builder", PlayerClass.SHOTGUNNER);
            float x = Boss.x, y = Boss.y;

            shotgunner.Send(PackType.ActivateAbility, Ability.ActivateTurret, x, y);

            NetIncomingMessage deployed = ExpectAbility(shotgunner, Ability.Turret, true, shotgunner.Id);
            Assert.Equal((x, y), (deployed.ReadFloat(), deployed.ReadFloat()));
            // A turret is stored under the negated owner id and has type 1; HP updates and removal
            // use that same negative id.
            Assert.Equal(1, ServerFixture.GameObjects[-shotgunner.Id].type);
            shotgunner.ExpectHp(-shotgunner.Id, hp => hp == 40);
            // Forcing the turret to 0 HP must remove it for its owner.
            ServerFixture.GameObjects[-shotgunner.Id].hitPoints = 0;
            shotgunner.Expect(PackType.RemoveObject, m => m.ReadInt64() == -shotgunner.Id);
        }

        [Fact]
        public void TurretIsRemovedAfterThirtySeconds()
        {
            using TestClient shotgunner = new TestClient(server, "OldBuilder", PlayerClass.SHOTGUNNER);
            shotgunner.Send(PackType.ActivateAbility, Ability.Turret, 0f, 0f);
            ExpectAbility(shotgunner, Ability.Turret, true, shotgunner.Id);
            GameObject turret = ServerFixture.GameObjects[-shotgunner.Id];

            // Setting spawnTime 29 seconds in the past leaves about one second of lifetime, so
            // removal must come within 3 seconds at 30 to 32 seconds of age.
            turret.spawnTime = DateTime.Now.AddSeconds(-29);
            shotgunner.Expect(PackType.RemoveObject, m => m.ReadInt64() == -shotgunner.Id, 3);
            Assert.InRange((DateTime.Now - turret.spawnTime).TotalSeconds, 30, 32);
        }

        [Fact]
        public void BossBouncesOffTheWalls()
        {
            // The boss is placed near the right wall heading right and down; the Left flag must
            // appear within 2 seconds.
            Boss.direction = Direction.Right | Direction.Down;
            Boss.x = 900;

            ServerFixture.WaitFor(() => Boss.direction.HasFlag(Direction.Left), "the bounce", 2);
        }

        [Fact]
        public void BossTouchHurtsThenGivesOneSecondOfGraceAndZeroHpIsDeath()
        {
            using TestClient player = new TestClient(server, "Touched");
            bool done = false;
            // The boss keeps moving, so this thread re-pins the player onto it every 5 ms until
            // done is set.
            Thread follow = new Thread(() =>
            {
                while (!done)
                {
                    player.Player.x = Boss.x;
                    player.Player.y = Boss.y;
                    Thread.Sleep(5);
                }
            });
            follow.Start();

            int hp = player.ExpectHp(player.Id, x => x < 100).hp;
            DateTime first = DateTime.Now;
            player.ExpectHp(player.Id, x => x < hp);
            // The second hit may come no sooner than 0.9 seconds after the first, which checks the
            // one-second grace period with a small tolerance.
            Assert.True((DateTime.Now - first).TotalSeconds >= 0.9);
            done = true;
            follow.Join();

            // The player is moved away from the boss before HP is set to 0, so a Death message for
            // its id must follow.
            player.MoveTo(0, 0);
            player.Player.hitPoints = 0;
            player.Expect(PackType.Death, m => m.ReadInt64() == player.Id);
        }

        [Fact]
        public void FlamePatchWarnsThenBurnsPlayersInsideThenEnds()
        {
            using TestClient player = new TestClient(server, "Burnt");
            player.MoveTo(0, 0);
            FlamePatchAbility.Status status = FlamePatchAbility.Status.OFF;
            // Each flame patch message must sit at the player's position (0, 0); its status is
            // stored for the asserts that follow.
            Action<NetIncomingMessage> readStatus = m =>
            {
                Assert.Equal((0f, 0f), (m.ReadFloat(), m.ReadFloat()));
                status = (FlamePatchAbility.Status)m.ReadInt32();
            };

            ServerFixture.Cast(BossAbility.FlamePatch);

            player.Expect(PackType.BossAbility, IsBossAbility(BossAbility.FlamePatch, readStatus));
            Assert.Equal(FlamePatchAbility.Status.WarningBegin, status);
            // During the warning nothing burns, so health stays at 100.
            Assert.Equal(100, player.Player.hitPoints);
            ServerFixture.End(BossAbility.FlamePatch);
            player.Expect(PackType.BossAbility, IsBossAbility(BossAbility.FlamePatch, readStatus));
            Assert.Equal(FlamePatchAbility.Status.BurningBegin, status);
            // Once burning, a player inside loses 10 HP, going from 100 to 90.
            player.ExpectHp(player.Id, x => x == 90);
            ServerFixture.End(BossAbility.FlamePatch);
            player.Expect(PackType.BossAbility, IsBossAbility(BossAbility.FlamePatch, readStatus));
            Assert.Equal(FlamePatchAbility.Status.OFF, status);
        }

        [Fact]
        public void InvisibilityShieldAndChargeStartAndEnd()
        {
            using TestClient player = new TestClient(server, "Marked");
            foreach (BossAbility ability in new[] { BossAbility.Invisibility, BossAbility.Shield, BossAbility.Charge })
            {
                object state = null;
                // Charge carries a long (the player's id at start, 0 at end); the other abilities
                // carry a boolean that is true at start and false at end.
                Action<NetIncomingMessage> read = m => state = ability == BossAbility.Charge ? m.ReadInt64() : m.ReadBoolean();

                ServerFixture.Cast(ability);
                player.Expect(PackType.BossAbility, IsBossAbility(ability, read));
                Assert.Equal(ability == BossAbility.Charge ? (object)player.Id : true, state);
                ServerFixture.End(ability);
                player.Expect(PackType.BossAbility, IsBossAbility(ability, read));
                // Both sides are boxed objects compared with Equals, so the expected zero must be
                // a long; an int 0 would not equal the boxed long.
                Assert.Equal(ability == BossAbility.Charge ? (object)0L : false, state);
            }
        }

        [Fact]
        public void RageComesAtQuarterHpWithBulletsThatHurtPlayers()
        {
            using TestClient player = new TestClient(server, "Raged");
            try
            {
                // Invulnerability is moved an hour ahead, yet the rage bullet below is still
                // expected to take the player from 100 to 93.
                player.Player.invulnerability = DateTime.Now.AddHours(1);
                // This sets health just above a quarter of the maximum; for a maximum of 10000
                // that gives 2601, above the 2500 mark, so rage must not start.
                Boss.hitPoints = Boss.maxHitPoints * 26 / 100 + 1;
                ServerFixture.Set("criticalCounter", 0.0);
                // The round trip makes the check below run only after the server has answered a
                // request made after the change.
                player.Send(PackType.PlayerDataRequest, player.Id);
                player.Expect(PackType.PlayerDataRequest, m => true);
                Assert.Equal(0.0, ServerFixture.Get("criticalCounter"));

                Boss.hitPoints = Boss.maxHitPoints / 4;
                ServerFixture.Set("criticalCounter", 4.9);
                int count = 0;
                player.Expect(PackType.BossAbility, IsBossAbility(BossAbility.Rage, m => count = m.ReadInt32()));
                // Rage reports 36 bullets. The one fired at rotation 0 is picked, and the player
                // is placed 30 units lower on y so that bullet hits it.
                Assert.Equal(36, count);
                Bullet up = ((Bullet[])ServerFixture.Get("bullets")).First(b => b.live && b.bossOwner && b.rotation == 0);
                player.Player.x = up.pos.X;
                player.Player.y = up.pos.Y - 30;
                player.ExpectHp(player.Id, x => x == 93);
            }
            finally
            {
                // Rage is ended and the boss healed so later tests start from a normal boss.
                ServerFixture.EndRage();
                Boss.hitPoints = Boss.maxHitPoints;
            }
        }

        [Fact]
        public void LeavingPlayerIsRemovedForEveryone()
        {
            using TestClient stayer = new TestClient(server, "Stayer");
            // This client is created without using because it is disposed explicitly, and its Id
            // is still read afterwards.
            TestClient leaver = new TestClient(server, "Leaver");

            leaver.Dispose();

            // PlayerDisconnected shares its value with RemoveObject; the remaining client must
            // receive the leaver's id.
            stayer.Expect(PackType.PlayerDisconnected, m => m.ReadInt64() == leaver.Id);
        }
    }
}
