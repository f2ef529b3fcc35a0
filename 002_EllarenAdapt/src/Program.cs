/*
 * Runs a single-process game server on Lidgren networking, with one boss kept under key -1 in
 * gameObjects and each connected player keyed by the remote unique identifier of its connection.
 * Main spins a loop that, on every pass, advances the simulation through Update, rebroadcasts all
 * positions at most once every 20 ms, logs the state every 10 s, and handles at most one incoming
 * network message. Update runs the boss, turret and heal-pack logic in that order, then moves
 * pooled bullets and applies contact and bullet damage. All state lives in static fields shared by
 * these methods, and every broadcast is built by hand as an Int32 PackType header followed by a
 * fixed field order that clients must read in the same order.
 */
using Library;
using Lidgren.Network;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Ellaren.Adapt
{
    class Program
    {
        public static NetServer server;
        public static Dictionary<long, GameObject> gameObjects = new Dictionary<long, GameObject>();
        public static Dictionary<long, Player> connectedPlayers = new Dictionary<long, Player>();
        /// <summary>
        /// Fixed pool of bullets that the boss and the turrets both draw from. Slots are reused in
        /// ring order, so when more than 1000 bullets are live, the oldest slot is overwritten.
        /// </summary>
        public static Bullet[] bullets = new Bullet[1000];
        /// <summary>
        /// Next pool slot to hand out; it wraps to 0 when it reaches bullets.Length.
        /// </summary>
        public static int bulletIndex = 0;
        private static Int32 fpsCounter = 0;
        private static int lastSecond = 0;
        /// <summary>
        /// Seconds between heal-pack ticks in UpdateAbilityAI. The counter below only advances
        /// while some player ability is active.
        /// </summary>
        private static double abilityTriggerRate = 1.0;
        private static double abilityTriggerCounter = 0.0;
        /// <summary>
        /// Boss abilities currently running; each is ticked and removed by ProcessAbilities once
        /// IsActive turns false.
        /// </summary>
        private static List<IBossAbility> bossAbilities = new List<IBossAbility>();
        /// <summary>
        /// Running ID stamped on each boss ability message so clients can match the later "off"
        /// message to the one that started it.
        /// </summary>
        private static int abilityIndex = 0;
        /// <summary>
        /// Seconds between normal boss abilities; ProcessAbilities overwrites it every frame from
        /// the player count, so this initial value is only the default.
        /// </summary>
        private static double bossAbilityRate = 30.0;
        /// <summary>
        /// Seconds the boss must spend at or below 25% health before a forced Rage fires.
        /// </summary>
        private static double bossCriticalRate = 5.0;
        private static double bossAbilityCounter = 0.0;
        private static double criticalCounter = 0.0;
        /// <summary>
        /// Turret firing period, taken from the handgun cooldown and compared against seconds in
        /// UpdateTurretAI.
        /// </summary>
        private static double fireRate = new ShootAbility(ShootAbility.WeaponType.Handgun).Cooldown;
        private static double fireCounter = 0.0;
        /// <summary>
        /// Starts at -1 so the first LogInfo call always prints the player count, even when it is
        /// zero.
        /// </summary>
        private static int lastPlayerCount = -1;

        public static Random rng;
        /// <summary>
        /// Broadcasts every player and game object as one unreliable sequenced packet. The packet
        /// holds the PosChResponse header and the total entity count, then for each entity its id,
        /// rotation, x and y. Players come first, then game objects. Nothing is sent while no
        /// player is connected.
        /// </summary>
        private static void UpdatePositions()
        {
            if (connectedPlayers.Count > 0)
            {
                NetOutgoingMessage tempMsg = server.CreateMessage();
                tempMsg.Write((Int32)PackType.PosChResponse);
                // The count covers both dictionaries, so clients know how many id/rotation/x/y
                // groups to read from the packet.
                tempMsg.Write(connectedPlayers.Count + gameObjects.Count);
                foreach (KeyValuePair<long, Player> node in connectedPlayers)
                {
                    tempMsg.Write(node.Key);
                    tempMsg.Write(node.Value.rotation);
                    tempMsg.Write(node.Value.x);
                    tempMsg.Write(node.Value.y);
                }
                foreach (KeyValuePair<long, GameObject> node in gameObjects)
                {
                    tempMsg.Write(node.Key);
                    tempMsg.Write(node.Value.rotation);
                    tempMsg.Write(node.Value.x);
                    tempMsg.Write(node.Value.y);
                }

                // With unreliable sequenced delivery, a late packet is dropped rather than applied
                // over a newer one. This suits state that is resent about every 20 ms.
                server.SendToAll(tempMsg, NetDeliveryMethod.UnreliableSequenced);
            }
        }

        /// <summary>
        /// Starts the server and never returns from its loop unless an exception escapes the
        /// per-message handler, for example a bad port argument or a failure in Update. In that
        /// case the error is printed and the process waits for Enter before exiting.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                Int32 port = 1337;

                if (args.Length > 0)
                {
                    // Int32.Parse throws on a non-numeric argument. The outer catch then reports
                    // it and the server never starts.
                    port = Int32.Parse(args[0]);
                }

                Console.WriteLine($"Starting server on port {port}...");
                rng = new Random();

                // Fills the pool up front so UpdateTurretAI and the Rage ability can always take
                // bullets[bulletIndex] without a null check.
                for (int i = 0; i < bullets.Length; i++)
                {
                    bullets[i] = new Bullet(0, 0, 0, false);
                }

                // The application identifier must match the one the client uses, or Lidgren
                // rejects the connection.
                NetPeerConfiguration Config = new NetPeerConfiguration("vampGame") { Port = port };
                // Without enabling ConnectionApproval, the case below would never receive login
                // data. Each connection is approved there only after its LoginPack has been read.
                Config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);

                server = new NetServer(Config);
                server.Start();
                // MinValue makes both interval checks true on the first pass, so positions and the
                // log go out immediately.
                DateTime lastFrameTime = DateTime.MinValue;
                DateTime lastLogTime = DateTime.MinValue;

                // The boss must exist under key -1 before the loop starts. Update, UpdateBossAI
                // and ProcessAbilities all index gameObjects[-1] every frame and would throw
                // without it.
                gameObjects.Add(-1L, new Boss(500, 400, Library.Direction.Right | Library.Direction.Down));

                Console.WriteLine("Server started");
                DateTime prevTime = DateTime.Now;

                while (true)
                {
                    // Elapsed time is measured between loop passes rather than at a fixed tick, so
                    // all movement and cooldowns scale with the real time between iterations.
                    DateTime oldFrameTime = prevTime;
                    prevTime = DateTime.Now;
                    Update(prevTime - oldFrameTime);

                    if ((prevTime - lastFrameTime).TotalMilliseconds > 20)
                    {
                        lastFrameTime = prevTime;
                        UpdatePositions();
                    }

                    if ((prevTime - lastLogTime).TotalMilliseconds > 10000)
                    {
                        lastLogTime = prevTime;
                        LogInfo();
                    }


                    // Only one message is read per pass, so a burst of messages is spread over
                    // several simulation steps.
                    NetIncomingMessage incMsg = server.ReadMessage();
                    if (incMsg != null)
                    {
                        // A failure while handling a single message is logged and skipped, so one
                        // malformed packet does not stop the loop.
                        try
                        {
                            switch (incMsg.MessageType)
                            {
                                case NetIncomingMessageType.ConnectionApproval:
                                {
                                    // ReadAllProperties fills the LoginPack from the approval
                                    // message; its fields must match what the client wrote.
                                    LoginPack client = new LoginPack();
                                    incMsg.ReadAllProperties(client);
                                    incMsg.SenderConnection.Approve();
                                    // Add throws if the identifier is already present. The inner
                                    // catch would log that, but the connection has already been
                                    // approved at that point.
                                    connectedPlayers.Add(incMsg.SenderConnection.RemoteUniqueIdentifier,
                                        new Player(incMsg.SenderConnection.RemoteUniqueIdentifier,
                                            client.name, 100, 100, 0, client.colR, client.colG, client.colB,
                                            (PlayerClass)client.playerClass));

                                    Console.WriteLine($"Player connected [{client.name}, {(PlayerClass)client.playerClass}]");

                                    // Each join adds 1000 to both the boss's current and maximum
                                    // health and revives it. For example, with three joins the
                                    // boss has at least 3000 more maximum health than at start.
                                    // The new value is then announced under id -1.
                                    var boss = gameObjects[-1L];
                                    boss.maxHitPoints += 1000;
                                    boss.hitPoints += 1000;
                                    boss.isAlive = true;
                                    NetSender.Send<HpChange>(server, PackType.HpChange, new HpChange(-1, boss.hitPoints),
                                        null);
                                }
                                    break;

                                case NetIncomingMessageType.StatusChanged:
                                {
                                    // Lidgren status messages carry the new status as a byte
                                    // followed by a reason string, which is read only in the
                                    // Disconnected branch.
                                    NetConnectionStatus state = (NetConnectionStatus) incMsg.ReadByte();
                                    if (state == NetConnectionStatus.Connected)
                                    {
                                        // Login confirmation is sent only once the connection is
                                        // fully established, with the sender's own connection as
                                        // recipient.
                                        NetSender.Send<LoginPackResponse>(server, PackType.LoginStatus,
                                            new LoginPackResponse(incMsg.SenderConnection.RemoteUniqueIdentifier,true,100,100),
                                            incMsg.SenderConnection);
                                    
                                    } 
                                    if (state == NetConnectionStatus.Disconnected)
                                    {
                                        string reason = incMsg.ReadString();

                                        // The player is removed and the departure announced only
                                        // if the player is still listed. A connection that never
                                        // completed approval produces no message.
                                        if (connectedPlayers.TryGetValue(incMsg.SenderConnection.RemoteUniqueIdentifier,
                                            out Player leaving))
                                        {
                                            Console.WriteLine(
                                                $"Player disconnected [{leaving.name}][{reason}]");

                                            connectedPlayers.Remove(incMsg.SenderConnection.RemoteUniqueIdentifier);
                                            NetSender.Send(server, PackType.PlayerDisconnected,
                                                incMsg.SenderConnection.RemoteUniqueIdentifier,
                                                null);
                                        }
                                    }
                                }
                                    break;

                                case NetIncomingMessageType.Data:
                                {
                                    PackType packType = (PackType) incMsg.ReadInt32();

                                    switch (packType)
                                    {
                                 
                                        case PackType.Сoordinates:
                                            // The id in the payload must be read to advance past
                                            // it. The new position is still applied to the
                                            // sender's own entry, so a client can only move
                                            // itself.
                                            long id = incMsg.ReadInt64();
                                            float rotation = incMsg.ReadFloat();
                                            float x = incMsg.ReadFloat();
                                            float y = incMsg.ReadFloat();
                                            if (connectedPlayers.TryGetValue(incMsg.SenderConnection.RemoteUniqueIdentifier,
                                                out Player sender))
                                            {
                                                sender.rotation = rotation;
                                                sender.x = x;
                                                sender.y = y;
                                            }
                                            break;
                                        case PackType.PlayerDataRequest:
                                            // The requested id is looked up among players first
                                            // and then among game objects. The boss answers to -1
                                            // and turrets to their own keys.
                                            var reqId = incMsg.ReadInt64();
                                            GameObject obj = null;
                                            if (connectedPlayers.ContainsKey(reqId))
                                            {
                                                obj = connectedPlayers[reqId];
                                            }
                                            else if (gameObjects.ContainsKey(reqId))
                                            {
                                                obj = gameObjects[reqId];
                                            }
                 
                                            if (obj == null)
                                            {
                                                // An unknown id gets no reply; continue resumes the
                                                // outer while loop, skipping nothing but the reply.
                                                continue;
                                            }
                   
                                            NetSender.Send<PlayerData>(server,PackType.PlayerDataRequest,new PlayerData(reqId,obj.type,obj.name,obj.colR,obj.colG,obj.colB,obj.hitPoints,obj.maxHitPoints),incMsg.SenderConnection);
                                            break;
                                        case PackType.ActivateAbility:
                                            Ability ability = (Ability) incMsg.ReadInt32();
                                            // The rest of the message is left for
                                            // AbilityMgr.Process to read, and which fields it
                                            // reads depends on the ability.
                                            AbilityMgr.Process(incMsg.SenderConnection.RemoteUniqueIdentifier, ability, incMsg);
                                            break;
                                    }
                                }
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("ERR: " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("ERR: " + e.Message);
                Console.WriteLine(e.ToString());
            }
            Console.ReadLine();
        }

        /// <summary>
        /// Advances one simulation step. Boss and turrets move first, then heal packs tick, and
        /// only then are the boss's contact damage and all bullets resolved against the new
        /// positions.
        /// </summary>
        private static void Update(TimeSpan elapsedTime)
        {
            UpdateBossAI(elapsedTime);
            UpdateTurretAI(elapsedTime);
            UpdateAbilityAI(elapsedTime);

            // Read once per step, so bullets that hit the boss later in this step are tested
            // against its position after UpdateBossAI moved it.
            var bossPos = new Vector2(gameObjects[-1].x, gameObjects[-1].y);

            DateTime now = DateTime.Now;
            foreach (KeyValuePair<long, Player> node in connectedPlayers)
            {
                // Contact damage lands at most once per second per player, tracked by the
                // invulnerability timestamp that the flame patch also uses. Players already at 0
                // health are skipped.
                if (((now - node.Value.invulnerability).TotalSeconds >= 1.0f) && (node.Value.hitPoints > 0))
                {
                    Vector2 playerPos = new Vector2(node.Value.x, node.Value.y);

                    var dist = Vector2.Distance(bossPos, playerPos);

                    // Touching the boss (center distance under 152) costs 10 plus 2 per connected
                    // player. For example, with 3 players each hit removes 16 points, clamped at
                    // 0.
                    if (Math.Abs(dist) < 152)
                    {
                        node.Value.hitPoints -= (10 + (connectedPlayers.Count * 2));
                        if (node.Value.hitPoints < 0)
                        {
                            node.Value.hitPoints = 0;
                        }
                        node.Value.invulnerability = DateTime.Now;
                        NetSender.Send<HpChange>(server, PackType.HpChange,
                            new HpChange(node.Key, node.Value.hitPoints), null);
                    }
                }

                // This check runs for every player, not only those hit this step, so deaths caused
                // by bullets or flame earlier are announced here exactly once, guarded by isAlive.
                if ((node.Value.hitPoints <= 0)&&(node.Value.isAlive))
                {
                    NetSender.Send(server, PackType.Death, node.Key, null);
                    node.Value.isAlive = false;
                }
            }

            // While a Shield ability is running, player bullets heal the boss by 5 instead of
            // damaging it.
            bool damageAsHealth = bossAbilities.Any(x => x.Ability == BossAbility.Shield);
            foreach (var bullet in bullets)
            {
                if (bullet.live)
                {
                    // Rotation 0 points toward negative y, matching the angles the turrets and
                    // Rage produce. Speed is in units per millisecond, so a turret bullet at speed
                    // 1.0 crosses the 1000-wide arena in about a second.
                    bullet.pos.X += (float) (Math.Sin(bullet.rotation) * bullet.speed * elapsedTime.TotalMilliseconds);
                    bullet.pos.Y += (float) (-Math.Cos(bullet.rotation) * bullet.speed * elapsedTime.TotalMilliseconds);
                    // A bullet leaving the 1000 by 800 area is freed. It is still tested for a hit
                    // in this step at its new position.
                    if ((bullet.pos.X <= 0) || (bullet.pos.Y <= 0) || (bullet.pos.X >= 1000.0f) ||
                        (bullet.pos.Y >= 800.0f))
                    {
                        bullet.live = false;
                    }

                    // Boss bullets only test players (radius 22) and turret bullets only test the
                    // boss (radius 130), so neither side can hit its own.
                    if (bullet.bossOwner)
                    {
                        foreach (var node in connectedPlayers.Values)
                        {
                            var dist = Vector2.Distance(new Vector2(node.x, node.y), bullet.pos);
                            if (Math.Abs(dist) < 22)
                            {
                                bullet.live = false;
                                // Bullet damage is 5 plus 2 per player; with 4 players that is 13.
                                // It ignores the one-second invulnerability, and the loop stops
                                // after the first player hit so one bullet hits one player.
                                node.hitPoints -= (5 + (connectedPlayers.Count * 2));
                                if (node.hitPoints < 0)
                                {
                                    node.hitPoints = 0;
                                }

                                NetSender.Send<HpChange>(server, PackType.HpChange,
                                    new HpChange(node.id, node.hitPoints), null);
                                break;
                            }
                        }
                    }
                    else
                    {
                        var dist = Vector2.Distance(bossPos, bullet.pos);
                        if (Math.Abs(dist) < 130)
                        {
                            bullet.live = false;
                            if (damageAsHealth)
                            {
                                gameObjects[-1].hitPoints += 5;
                            }
                            else
                            {
                                gameObjects[-1].hitPoints -= 5;
                            }
                            NetSender.Send<HpChange>(server, PackType.HpChange,
                                new HpChange(-1, gameObjects[-1].hitPoints), null);
                            // isAlive keeps EndGame from being sent again while bullets keep
                            // hitting a boss already at or below 0.
                            if ((gameObjects[-1].hitPoints <= 0)&&(gameObjects[-1].isAlive))
                            {
                                NetSender.Send(server, PackType.EndGame, -1L, null);
                                gameObjects[-1].isAlive = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Heals around every player with an active HealPack, once per abilityTriggerRate seconds
        /// of time during which some ability is active. Each pack adds 5 health, capped at the
        /// maximum, to every player within 200 units of its owner, the owner included. It also
        /// heals the boss by 5 when the boss is within that range.
        /// </summary>
        private static void UpdateAbilityAI(TimeSpan elapsedTime)
        {
            // The counter only runs while at least one ability is active, so the first heal comes
            // a full second after an ability turns on rather than at once.
            if (AbilityMgr.abilityData.Any(x => x.Value.IsActive))
            {
                abilityTriggerCounter += elapsedTime.TotalSeconds;
            }

            if (abilityTriggerCounter >= abilityTriggerRate)
            {
                foreach (var ability in AbilityMgr.abilityData)
                {
                    // The key pairs a player id with an ability. The owner must still be
                    // connected, or the pack is skipped.
                    if ((ability.Value.IsActive) && (ability.Key.Item2 == Ability.HealPack) &&
                        (connectedPlayers.ContainsKey(ability.Key.Item1)))
                    {
                        var source = connectedPlayers[ability.Key.Item1];
                        var sourcePos = new Vector2(source.x, source.y);
                        foreach (var target in connectedPlayers.Values)
                        {
                            var targetPos = new Vector2(target.x, target.y);
                            var dist = Vector2.Distance(sourcePos, targetPos);

                            if (Math.Abs(dist) <= 200)
                            {
                                // A player already at full health gets no HpChange message, which
                                // avoids sending an unchanged value.
                                if (target.hitPoints < target.maxHitPoints)
                                {
                                    target.hitPoints += 5;
                                    if (target.hitPoints > target.maxHitPoints)
                                    {
                                        target.hitPoints = target.maxHitPoints;
                                    }
                                    NetSender.Send<HpChange>(server, PackType.HpChange,
                                        new HpChange(target.id, target.hitPoints), null);
                                }
                            }
                        }
                        var bossSource = gameObjects[-1];
                        var pos = new Vector2(bossSource.x, bossSource.y);
                        var bossDist = Vector2.Distance(sourcePos, pos);

                        if (Math.Abs(bossDist) <= 200)
                        {
                            if (bossSource.hitPoints < bossSource.maxHitPoints)
                            {
                                bossSource.hitPoints += 5;
                                if (bossSource.hitPoints > bossSource.maxHitPoints)
                                {
                                    bossSource.hitPoints = bossSource.maxHitPoints;
                                }
                                NetSender.Send<HpChange>(server, PackType.HpChange,
                                    new HpChange(-1, bossSource.hitPoints), null);
                            }
                        }
                    }
                }
                // Reset to 0 after each tick instead of having the rate subtracted, so time beyond
                // one second is discarded.
                abilityTriggerCounter = 0;
            }
        }

        /// <summary>
        /// Moves the boss one step, then runs its ability timers. Normal movement is 0.2 units per
        /// ms (200 per second), and a running Charge moves it 1.5 times faster.
        /// </summary>
        private static void UpdateBossAI(TimeSpan elapsedTime)
        {
            Boss boss = (Boss) gameObjects[-1L];
            var offset = (float) elapsedTime.TotalMilliseconds * 0.2f;

            // FirstOrDefault returns null when no Charge is running, and the cast accepts null. If
            // the charged player has left, the boss falls back to normal movement.
            ChargeAbility charge = (ChargeAbility) bossAbilities.FirstOrDefault(x => x.Ability == BossAbility.Charge);
            if ((charge != null) && connectedPlayers.ContainsKey(charge.playerId))
            {
                var target = connectedPlayers[charge.playerId];
                // The pi/2 shift turns atan2 of boss minus target into the same sin / -cos
                // convention bullets use. The step works out to the unit vector from boss to
                // target, so the boss heads straight at the player.
                var angle = (float) Math.Atan2(boss.y - target.y, boss.x - target.x) - (float) (Math.PI / 2);
                boss.x += (float) (Math.Sin(angle) * offset * 1.5);
                boss.y += (float) (-Math.Cos(angle) * offset * 1.5);
                // While charging, the center is clamped to 150..850 by 150..650, a fixed 150
                // margin rather than the boss's width and height.
                if (boss.x - 150 < 0)
                {
                    boss.x = 150;
                }

                if (boss.y - 150 < 0)
                {
                    boss.y = 150;
                }

                if (boss.x + 150 > 1000)
                {
                    boss.x = 850;
                }

                if (boss.y + 150 > 800)
                {
                    boss.y = 650;
                }
            }
            else
            {
                // Direction is a flag set, so the boss moves diagonally when both a horizontal and
                // a vertical flag are set, as at start with Right | Down.
                if (boss.direction.HasFlag(Direction.Right))
                {
                    boss.x += offset;
                }

                if (boss.direction.HasFlag(Direction.Up))
                {
                    boss.y -= offset;
                }

                if (boss.direction.HasFlag(Direction.Left))
                {
                    boss.x -= offset;
                }

                if (boss.direction.HasFlag(Direction.Down))
                {
                    boss.y += offset;
                }

                // Each axis is handled on its own. Touching a side wall flips only the horizontal
                // flag and touching the top or bottom flips only the vertical one, so the boss
                // bounces off the edges.
                var horizontal = boss.direction & (Direction.Right | Direction.Left);
                var vertical = boss.direction & (Direction.Up | Direction.Down);

                if (boss.x - boss.width / 2 <= 0)
                {
                    horizontal = Direction.Right;
                }

                if (boss.x + boss.width / 2 >= 1000)
                {
                    horizontal = Direction.Left;
                }

                if (boss.y - boss.height / 2 <= 0)
                {
                    vertical = Direction.Down;
                }

                if (boss.y + boss.height / 2 >= 800)
                {
                    vertical = Direction.Up;
                }

                boss.direction = horizontal | vertical;
            }
            
            ProcessAbilities(elapsedTime);

        }

      

        /// <summary>
        /// Decides when the boss casts a new ability, broadcasts it and tracks it, then ticks every
        /// running ability and ends the expired ones. More players shorten the interval between
        /// casts. Separately, a boss at or below 25% health fires a Rage every 5 seconds it stays
        /// there.
        /// </summary>
        private static void ProcessAbilities(TimeSpan elapsedTime)
        {
            if (connectedPlayers.Count >= 8)
            {
                bossAbilityRate = 10.0;
            }
            else if (connectedPlayers.Count >= 5)
            {
                bossAbilityRate = 20.0;
            }
            else if (connectedPlayers.Count >= 3)
            {
                bossAbilityRate = 25.0;
            }
            else
            {
                bossAbilityRate = 30.0;
            }

            Boss boss = (Boss) gameObjects[-1L];
            // Integer percent, rounded down: 2500 of 10000 gives 25 and counts as critical, and
            // 2599 gives 25 as well.
            int currentHitPercent = boss.hitPoints * 100 / boss.maxHitPoints;
            if (currentHitPercent <= 25)
            {
                criticalCounter += elapsedTime.TotalSeconds;
            }

            bossAbilityCounter += elapsedTime.TotalSeconds;

            if ((bossAbilityCounter >= bossAbilityRate) || (criticalCounter >= bossCriticalRate))
            {
                NetOutgoingMessage abilityMsg = server.CreateMessage();

                // Next(0, 5) yields 0 to 4 cast to BossAbility. When only the critical counter
                // fired, Rage is forced instead.
                var ability = (BossAbility)rng.Next(0, 5);
                if (bossAbilityCounter < bossAbilityRate)
                {
                    ability = BossAbility.Rage;
                }

                switch (ability)
                {
                    case BossAbility.FlamePatch:
                    {
                        // Flame patches may land anywhere inside the 1000 by 800 arena, edges
                        // included. They start in the warning state, and damage begins only after
                        // the first timer runs out.
                        float x = rng.Next(0, 1000 + 1);
                        float y = rng.Next(0, 800 + 1);
                        Console.WriteLine($"Activating ability: {ability.ToString()} at [{x};{y}]");

                        abilityMsg.Write((Int32)PackType.BossAbility);
                        abilityMsg.Write((Int32) ability);
                        abilityMsg.Write(abilityIndex);
                        abilityMsg.Write(x);
                        abilityMsg.Write(y);
                        abilityMsg.Write((Int32)FlamePatchAbility.Status.WarningBegin);
                        server.SendToAll(abilityMsg, NetDeliveryMethod.UnreliableSequenced);
                        bossAbilities.Add(new FlamePatchAbility(abilityIndex++,x,y,FlamePatchAbility.Status.WarningBegin));
                        break;
                    }
                    case BossAbility.Invisibility:
                        Console.WriteLine("Activating ability: " + ability.ToString());
                        abilityMsg.Write((Int32)PackType.BossAbility);
                        abilityMsg.Write((Int32) ability);
                        abilityMsg.Write(abilityIndex);
                        abilityMsg.Write(true);
                        server.SendToAll(abilityMsg, NetDeliveryMethod.UnreliableSequenced);
                        bossAbilities.Add(new Invisibility(abilityIndex++));
                        break;
                    case BossAbility.Shield:
                        Console.WriteLine("Activating ability: " + ability.ToString());
                        abilityMsg.Write((Int32)PackType.BossAbility);
                        abilityMsg.Write((Int32) ability);
                        abilityMsg.Write(abilityIndex);
                        abilityMsg.Write(true);
                        server.SendToAll(abilityMsg, NetDeliveryMethod.UnreliableSequenced);
                        bossAbilities.Add(new ShieldAbility(abilityIndex++));
                        break;
                    case BossAbility.Charge:
                    {
                        // With no players, Charge does nothing. The counters below are still
                        // reset, so that cast is lost.
                        if (connectedPlayers.Count > 0)
                        {
                            var index = rng.Next(0, connectedPlayers.Count);
                            var player = connectedPlayers.ElementAt(index).Value;
                            Console.WriteLine("Activating ability: " + ability.ToString() + $" [{player.name}]");
                            abilityMsg.Write((Int32)PackType.BossAbility);
                            abilityMsg.Write((Int32) ability);
                            abilityMsg.Write(abilityIndex);
                            abilityMsg.Write(player.id);
                            server.SendToAll(abilityMsg, NetDeliveryMethod.UnreliableSequenced);
                            bossAbilities.Add(new ChargeAbility(abilityIndex++, player.id)); 
                        }
                        break;
                    }
                    case BossAbility.Rage:
                    {
                        Console.WriteLine("Activating ability: " + ability.ToString());
                        
                        abilityMsg.Write((Int32)PackType.BossAbility);
                        abilityMsg.Write((Int32)BossAbility.Rage);
                        // The Rage message is BossAbility, Rage, ID, 36, then one x, y, rotation
                        // triple per bullet. Rage uses an ID but adds nothing to bossAbilities,
                        // since its bullets are ordinary pool entries.
                        abilityMsg.Write(abilityIndex++);
                        abilityMsg.Write(36);
                        for (int i = 0; i < 36; i++)
                        {
                            // Steps of 10 degrees in radians, so i from 0 to 35 covers a full
                            // circle of bullets starting at the boss center.
                            var rotation = (float) ((10f / 180) * Math.PI * i);
                            abilityMsg.Write(boss.x);
                            abilityMsg.Write(boss.y);
                            abilityMsg.Write(rotation);
                            var bullet = bullets[bulletIndex];
                            bullet.pos.X = boss.x;
                            bullet.pos.Y = boss.y;
                            bullet.rotation = rotation;
                            bullet.live = true;
                            bullet.bossOwner = true;
                            // Boss bullets move at a third of turret speed, about 333 units per
                            // second.
                            bullet.speed = 1.0f / 3.0f;
                            bulletIndex++;
                            if (bulletIndex >= bullets.Length)
                            {
                                bulletIndex = 0;
                            }
                        }
                        server.SendToAll(abilityMsg, NetDeliveryMethod.UnreliableSequenced);
                        break;
                    }
                }

                // The regular counter is reset only when it caused the cast, so a critical Rage
                // does not delay the next regular ability. The critical counter is always reset.
                if (bossAbilityCounter >= bossAbilityRate)
                {
                    bossAbilityCounter = 0.0;
                }
                criticalCounter = 0;
            }

            foreach (var ability in bossAbilities)
            {
                // Each subclass sets its own starting TimeRemaining, which is not visible here. It
                // counts down in seconds.
                ability.TimeRemaining -= elapsedTime.TotalSeconds;
                switch (ability.Ability)
                {
                    case BossAbility.FlamePatch:
                    {
                        var flamePatch = (FlamePatchAbility) ability;
                        if (ability.TimeRemaining <= 0)
                        {
                            NetOutgoingMessage tmpMsg = server.CreateMessage();
                            tmpMsg.Write((Int32) PackType.BossAbility);
                            tmpMsg.Write((Int32) BossAbility.FlamePatch);
                            tmpMsg.Write(flamePatch.ID);
                            tmpMsg.Write(flamePatch.position.X);
                            tmpMsg.Write(flamePatch.position.Y);
                            // A flame patch has two timed phases. When the warning ends it
                            // switches to burning with a fresh 10 seconds. When burning ends it
                            // sends OFF and deactivates, and each change is broadcast with the
                            // patch position.
                            if (flamePatch.status == FlamePatchAbility.Status.WarningBegin)
                            {
                                flamePatch.status = FlamePatchAbility.Status.BurningBegin;
                                flamePatch.TimeRemaining = 10;
                                tmpMsg.Write((Int32)FlamePatchAbility.Status.BurningBegin);
                                server.SendToAll(tmpMsg, NetDeliveryMethod.UnreliableSequenced);
                            }
                            else
                            {
                                tmpMsg.Write((Int32)FlamePatchAbility.Status.OFF);
                                server.SendToAll(tmpMsg, NetDeliveryMethod.UnreliableSequenced);
                                flamePatch.IsActive = false;
                            }
                        }
                        else if (flamePatch.status == FlamePatchAbility.Status.BurningBegin)
                        {
                            DateTime now = DateTime.Now;
                            foreach (Player node in connectedPlayers.Values)
                            {
                                var dist = Vector2.Distance(new Vector2(node.x, node.y), flamePatch.position);
                                // Burning damage is 10 per second to players within 282 of the
                                // patch center. It shares the invulnerability timestamp with boss
                                // contact, so a player takes at most one of these hits per second.
                                if (Math.Abs(dist) < 282)
                                {
                                    if ((now - node.invulnerability).TotalSeconds >= 1.0f)
                                    {
                                        if (node.hitPoints > 0)
                                        {
                                            node.hitPoints -= 10;
                                            NetSender.Send<HpChange>(server, PackType.HpChange,
                                                new HpChange(node.id, node.hitPoints), null);
                                            node.invulnerability = now;
                                        }
                                    }
                                }
                            }
                        }
                        break;
                    }
                    case BossAbility.Invisibility:
                    {
                        var invis = (Invisibility) ability;
                        if (ability.TimeRemaining <= 0)
                        {
                            NetOutgoingMessage tmpMsg = server.CreateMessage();
                            tmpMsg.Write((Int32) PackType.BossAbility);
                            tmpMsg.Write((Int32) BossAbility.Invisibility);
                            tmpMsg.Write(invis.ID);
                            tmpMsg.Write(false);
                            server.SendToAll(tmpMsg, NetDeliveryMethod.UnreliableSequenced);
                            invis.IsActive = false;
                        }

                        break;
                    }
                    case BossAbility.Shield:
                    {
                        var shield = (ShieldAbility) ability;
                        if (ability.TimeRemaining <= 0)
                        {
                            NetOutgoingMessage tmpMsg = server.CreateMessage();
                            tmpMsg.Write((Int32) PackType.BossAbility);
                            tmpMsg.Write((Int32) BossAbility.Shield);
                            tmpMsg.Write(shield.ID);
                            tmpMsg.Write(false);
                            server.SendToAll(tmpMsg, NetDeliveryMethod.UnreliableSequenced);
                            shield.IsActive = false;
                        }

                        break;
                    }
                    case BossAbility.Charge:
                    {
                        var charge = (ChargeAbility) ability;
                        if (ability.TimeRemaining <= 0)
                        {
                            NetOutgoingMessage tmpMsg = server.CreateMessage();
                            tmpMsg.Write((Int32) PackType.BossAbility);
                            tmpMsg.Write((Int32) BossAbility.Charge);
                            tmpMsg.Write(charge.ID);
                            // A target id of 0 tells clients the charge has ended, in the same
                            // field that carried the player id at start.
                            tmpMsg.Write(0L);
                            server.SendToAll(tmpMsg, NetDeliveryMethod.UnreliableSequenced);
                            charge.IsActive = false;
                        }

                        break;
                    }
                }
            }

            // Expired abilities are removed after the loop because removing from a List during
            // foreach throws.
            bossAbilities.RemoveAll(x => !x.IsActive);
        }

        /// <summary>
        /// Aims every turret at the boss and, on each fireRate tick, fires one bullet from each
        /// turret. On that tick, a turret within 164 of the boss loses 10 health. A turret is
        /// removed when its health reaches 0 or 30 seconds after it spawned. A single packet
        /// listing all bullets fired is broadcast on each firing tick.
        /// </summary>
        private static void UpdateTurretAI(TimeSpan elapsedTime)
        {
            // Turrets are the game objects whose type equals the Turret pack code. When there are
            // none, the fire counter does not advance.
            var turretCount = gameObjects.Values.Count(x => x.type == (Int32)PackType.Turret);
            if (turretCount > 0)
            {
                Boss boss = (Boss) gameObjects[-1L];
                var bossPos = new Vector2(boss.x, boss.y);

                fireCounter += elapsedTime.TotalSeconds;

                // The packet is built every frame but only sent when the fire tick is reached. Its
                // body holds the header fields and the turret count, then one x, y, rotation
                // triple per firing turret.
                NetOutgoingMessage bulletsMsg = server.CreateMessage();
                bulletsMsg.Write((Int32)PackType.ActivateAbility);
                bulletsMsg.Write((Int32)Ability.Turret);
                bulletsMsg.Write(true);
                bulletsMsg.Write(0L);
                bulletsMsg.Write((Int32)AbilityAction.Fire);
                bulletsMsg.Write(turretCount);

                foreach (var node in gameObjects.Values)
                {
                    if (node.type == (Int32)PackType.Turret)
                    {
                        // The +pi/2 shift makes sin/-cos of the rotation point from the turret
                        // toward the boss, so bullets fired now head at the boss's current
                        // position.
                        node.rotation = (float) Math.Atan2(boss.y - node.y, boss.x - node.x) + (float) (Math.PI / 2);

                        if (fireCounter >= fireRate)
                        {
                            var bullet = bullets[bulletIndex];
                            bullet.pos.X = node.x;
                            bullet.pos.Y = node.y;
                            bullet.rotation = node.rotation;
                            bullet.live = true;
                            bullet.bossOwner = false;
                            bullet.speed = 1.0f;
                            bulletIndex++;
                            if (bulletIndex >= bullets.Length)
                            {
                                bulletIndex = 0;
                            }

                            bulletsMsg.Write(node.x);
                            bulletsMsg.Write(node.y);
                            bulletsMsg.Write(node.rotation);
                            turretCount++;

                            var turretPos = new Vector2(node.x, node.y);
                            var dist = Vector2.Distance(bossPos, turretPos);
                            if (Math.Abs(dist) < 164)
                            {
                                node.hitPoints -= 10;
                                NetSender.Send<HpChange>(server, PackType.HpChange,
                                    new HpChange(node.id, node.hitPoints), null);
                            }

                            if (node.hitPoints <= 0)
                            {
                                Kill(node);
                            }
                        }

                        if ((DateTime.Now - node.spawnTime).TotalSeconds >= 30.0)
                        {
                            Kill(node);
                        }
                    }
                }

                if (fireCounter >= fireRate)
                {
                    fireCounter = 0.0;
                    server.SendToAll(bulletsMsg, NetDeliveryMethod.UnreliableSequenced);
                }
            }
        }


        /// <summary>
        /// Removes a game object and announces it with the same PlayerDisconnected packet used for
        /// leaving players, so clients drop turrets the same way.
        /// </summary>
        private static void Kill(GameObject obj)
        {
            gameObjects.Remove(obj.id);
            NetSender.Send(server, PackType.PlayerDisconnected, obj.id, null);
        }

        /// <summary>
        /// Prints the player count whenever it changed or any player is online. While players are
        /// connected, it also prints each player's name, position and health and each game object's
        /// name, position and key.
        /// </summary>
        private static void LogInfo()
        {
            if ((lastPlayerCount != connectedPlayers.Count) || (connectedPlayers.Count > 0))
            {
                lastPlayerCount = connectedPlayers.Count;
                Console.WriteLine($"Player count: {connectedPlayers.Count};");
            }

            if (connectedPlayers.Count > 0)
            {
                Console.WriteLine("Players:");
                foreach (var node in connectedPlayers)
                {
                    Console.WriteLine($"    {node.Value.name}: {node.Value.x} {node.Value.y} {node.Value.hitPoints}");
                }
                Console.WriteLine("Game objects:");
                foreach (var node in gameObjects)
                {
                    Console.WriteLine($"    {node.Value.name}: {node.Value.x} {node.Value.y} {node.Key}");
                }
            }
        }
    }
}
