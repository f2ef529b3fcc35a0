/*
 * Runs the in-game scene of a networked client. Init resets shared state, builds the rock border
 * and the bullet pool, replaces any earlier NetClient, sends a login hail and blocks up to ten
 * seconds for the reply. Each frame, Update sends the local position, moves bullets, drains server
 * messages, reads mouse and keyboard, and triggers ability particles. Draw renders the arena while
 * connected, or else a loss, win or plain red screen. State is shared through Global (client,
 * connected flag, player, gameObjects by id), and the boss is treated as the object with id -1
 * throughout.
 */
using Library;
using System;
using System.Collections.Generic;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using MonoGame.Extended;
using System.Linq;
using System.Net;
using System.Threading;

namespace Ellaren.Adapt
{
    /// <summary>
    /// Both Update and Draw branch on Global.connected, which is set true only by an approved
    /// LoginResponse and set false by logout, death, boss death or a denied login.
    /// </summary>
    public class Gameplay : IScene
    {
        /// <summary>
        /// Set to RUNNING by Init and to MAIN_MENU when Escape is released while connected, or held
        /// while disconnected.
        /// </summary>
        public StatusCode StatusCode { get; private set; }

        /// <summary>
        /// Maps object type to sprite: 1 turret, 2 unit, 3 boss. Keys are long, so the int passed
        /// by TextureFromType is widened for lookup.
        /// </summary>
        private Dictionary<long, Texture2D> textureMap;
        /// <summary>
        /// Rocks along the arena edges. They exist only on this client and are never sent or
        /// hit-tested.
        /// </summary>
        private List<GameObjectXNA> borderObjects;
        /// <summary>
        /// Game time of the last position send, used to throttle UpdatePosition.
        /// </summary>
        private TimeSpan lastUpdate = TimeSpan.Zero;
        /// <summary>
        /// Previous frame's keyboard, so actions fire on key release (up now, down before) rather
        /// than every frame the key is held.
        /// </summary>
        private KeyboardState prevKbState;

        /// <summary>
        /// Counts Update calls in the current second; fpsCounterLast keeps the previous second's
        /// total for display.
        /// </summary>
        private int fpsCounter;
        private int fpsCounterLast;
        private int lastSecond;

        /// <summary>
        /// Holds the player's active abilities, boss abilities and cooldowns; it is fed by Ability
        /// and BossAbility packets.
        /// </summary>
        private AbilityMgr abilityMgr;

        /// <summary>
        /// Set only when a BossDied packet arrives; Draw then shows the win screen once
        /// disconnected.
        /// </summary>
        private bool victoryScreenVisible;

        public void Init()
        {
            StatusCode = StatusCode.RUNNING;
            victoryScreenVisible = false;

            textureMap = new Dictionary<long, Texture2D>();
            textureMap.Add(3L, Textures.boss);
            textureMap.Add(1L, Textures.turret);
            textureMap.Add(2L, Textures.unit);

            borderObjects = new List<GameObjectXNA>();
            // A fresh object map drops everything from a previous session; the local player stays
            // null until an approved LoginResponse adds it.
            Global.gameObjects = new Dictionary<long, GameObjectXNA>();
            Global.player = null;

            // Built from the menu selections and sent below as the connect hail, so the server
            // sees it with the connection request itself.
            LoginPack loginPack = new LoginPack(Global.playerName, Global.playerColor.R, Global.playerColor.G,
                                                Global.playerColor.B, Global.playerClass);

            abilityMgr = new AbilityMgr();

            // Every pool slot gets a new Bullet, so the per-frame loops in UpdateBullets and Draw,
            // which read all slots, find no null.
            for (int i = 0; i < Global.bullets.Length; i++)
            {
                Global.bullets[i] = new Bullet(0, 0, 0, false);
            }

            // Next(0, 629) gives 0–628, and the integer division by 100 turns that into a whole
            // number 0–6; for example, 457 / 100 gives 4.
            int rAmount = 629;

            // Top and bottom edges: 100 rocks 10 px apart from x = 0 to 990, at y = 0 and y = 800.
            for (int i = 0; i < 100; i++)
            {
                borderObjects.Add(new GameObjectXNA(0, 0, "", Color.White, new Vector2(i * 10, 0), Textures.rocks,
                    Global.rng.Next(0, rAmount) / 100, 0, 0));
                borderObjects.Add(new GameObjectXNA(0, 0, "", Color.White, new Vector2(i * 10, 800), Textures.rocks,
                    Global.rng.Next(0, rAmount) / 100, 0, 0));
            }
            // Left and right edges: 80 rocks from y = 0 to 790, at x = 0 and x = 1000.
            for (int i = 0; i < 80; i++)
            {
                borderObjects.Add(new GameObjectXNA(0, 0, "", Color.White, new Vector2(0, i * 10), Textures.rocks,
                    Global.rng.Next(0, rAmount) / 100, 0, 0));
                borderObjects.Add(new GameObjectXNA(0, 0, "", Color.White, new Vector2(1000, i * 10), Textures.rocks,
                    Global.rng.Next(0, rAmount) / 100, 0, 0));
            }

            // Any client from a previous session is shut down before it is replaced; the
            // null-conditional covers the first game.
            Global.client?.Shutdown("New game");
            // Lidgren accepts a connection only when both peers use the same application
            // identifier string.
            Global.client = new NetClient(new NetPeerConfiguration("vampGame"));
            Global.client.Start();

            NetOutgoingMessage outMsg = Global.client.CreateMessage();
            outMsg.WriteAllProperties(loginPack);

            // IPParser receives the typed address and 1337; the resulting endpoint gets the
            // connect along with the login message.
            IPEndPoint ip = IPParser.Parse(Global.connectIP, 1337);
            Global.client.Connect(ip, outMsg);

            // Returning does not mean logged in. After a timeout or a denial, connected stays
            // false, so Update only watches Escape and Draw shows the red screen.
            WaitConnect();
        }

        public void Update(GameTime gameTime)
        {
            if (Global.connected)
            {
                // Sends only once more than 20 ms have passed since the last send. At 60 fps (16.7
                // ms frames), sends happen at 33.3 ms and 66.7 ms, so every second frame.
                if ((gameTime.TotalGameTime - lastUpdate).TotalMilliseconds > 20)
                {
                    lastUpdate = gameTime.TotalGameTime;
                    // Runs before this frame's keyboard input, so the sent position is the one
                    // reached in the previous frame.
                    UpdatePosition(Global.player);
                }

                UpdateBullets(gameTime);
                // May set connected to false mid-frame (death or boss death). The rest of this
                // block still runs once with the existing player object.
                ProcessIncomingMessages();
                ProcessMouse(gameTime);
                ProcessKeyboard(gameTime);

                Global.particleEngine.Update(gameTime);
                // The trail is re-triggered every frame at the boss position, so it follows the
                // boss for as long as id -1 exists.
                if (Global.gameObjects.ContainsKey(-1))
                {
                    Global.particleEngine.Trigger(ParticleId.BossTrail, Global.gameObjects[-1].pos.X, Global.gameObjects[-1].pos.Y);
                }

                // Each entry pairs an object id with an ability. The particle is emitted at that
                // object's current position every frame, and ids no longer in the map are skipped.
                foreach (var ab in abilityMgr.ActiveAbilities)
                {
                    switch (ab.Item2)
                    {
                        case Ability.Heal:
                            if (Global.gameObjects.ContainsKey(ab.Item1))
                            {
                                var p = Global.gameObjects[ab.Item1];
                                Global.particleEngine.Trigger(ParticleId.HealingCircle, p.pos.X, p.pos.Y);
                            }
                            break;
                        case Ability.Sprint:
                            if (Global.gameObjects.ContainsKey(ab.Item1))
                            {
                                var p = Global.gameObjects[ab.Item1];
                                Global.particleEngine.Trigger(ParticleId.Sprint, p.pos.X, p.pos.Y);
                            }
                            break;
                    }
                }

                // FlamePatch shows a warning circle during PreCast and a burning circle while
                // Active; other statuses and other boss abilities emit nothing here.
                foreach (var ab in abilityMgr.BossAbilities)
                {
                    switch (ab.Ability)
                    {
                        case BossAbility.FlamePatch:
                            var abi = (FlamePatchAbility)ab;
                            if (abi.status == FlamePatchAbility.Status.PreCast)
                            {
                                Global.particleEngine.Trigger(ParticleId.WarningCircle, abi.position.X, abi.position.Y);
                            }
                            else if (abi.status == FlamePatchAbility.Status.Active)
                            {
                                Global.particleEngine.Trigger(ParticleId.BurningCircle, abi.position.X, abi.position.Y);
                            }
                            break;
                    }
                }

                // Only the first marked object found gets the skull; if several are marked, the
                // rest show none.
                var marked = Global.gameObjects.Values.FirstOrDefault(x => x.marked);
                if (marked != null)
                {
                    Global.particleEngine.Trigger(ParticleId.SkullMark, marked.pos.X, marked.pos.Y);
                }
            }
            else
            {
                // Held Escape, rather than a release, returns to the menu from the loss, win or
                // failed-login screens.
                var kbState = Keyboard.GetState();
                if (kbState.IsKeyDown(Keys.Escape))
                {
                    StatusCode = StatusCode.MAIN_MENU;
                }
            }

            fpsCounter++;
            // Seconds is the 0–59 component, so it still changes across a minute boundary (59 to
            // 0) and the count is published once per second.
            if(gameTime.TotalGameTime.Seconds != lastSecond)
            {
                lastSecond = gameTime.TotalGameTime.Seconds;
                fpsCounterLast = fpsCounter;
                fpsCounter = 0;
            }
        }

        public void Draw(GameTime gameTime)
        {
            if (Global.connected)
            {
                // Light gray is the arena floor colour. The connected block below draws over it.
                Global.graphics.GraphicsDevice.Clear(Color.LightGray);
            }
            else
            {
                // Checked before the win screen, so a dead player sees the loss screen even if a
                // BossDied packet arrived afterwards. A null player counts as not dead.
                if (Global.player?.isDead ?? false)
                {
                    Global.graphics.GraphicsDevice.Clear(Color.Black);
                    Global.sb.Begin();
                    Global.sb.DrawString(Global.fontTitle, "YOU LOST :(\r\n(Hit Escape to go back to main menu)", new Vector2(50, 50), Color.Red);
                    Global.sb.End();
                    return;
                }

                if (victoryScreenVisible)
                {
                    Global.graphics.GraphicsDevice.Clear(Color.Black);
                    Global.sb.Begin();
                    Global.sb.DrawString(Global.fontTitle, "YOU WON!\r\n(Hit Escape to go back to main menu)", new Vector2(50, 50), Color.Green);
                    Global.sb.End();
                    return;
                }
                else
                {
                    // Neither end screen applies here (for example, a denied or timed-out login),
                    // and the connected block below is skipped, so only red is shown.
                    Global.graphics.GraphicsDevice.Clear(Color.Red);
                }
            }

            if (Global.connected)
            {
                // Evaluated once per frame. Ghosting hides the boss trail and green splatter and
                // tints the boss black; UntargetableCast skips drawing the boss entirely.
                var bossGhosting = abilityMgr.BossAbilities.Any(x => x.Ability == BossAbility.GhostingAttack);
                var bossInvis = abilityMgr.BossAbilities.Any(x => x.Ability == BossAbility.UntargetableCast);

                if (!bossGhosting)
                {
                    // Drawn before the sprite batch opens, so the trail sits beneath all objects.
                    Global.particleEngine.Draw(ParticleId.BossTrail, gameTime);
                }
                Global.sb.Begin();

                // Rocks come first in the batch, so every game object draws over them.
                foreach (var borderObject in borderObjects)
                {
                    Global.sb.Draw(borderObject.texture, borderObject.pos, null,
                        borderObject.col, borderObject.rotation, Extensions.MidPoint(borderObject.texture), 1f,
                        SpriteEffects.None, 0);
                }

                // draw boss on top, hacky
                foreach (var gameObject in Global.gameObjects.Values.OrderBy(x => x.type))
                {
                    // Skipping here also hides the boss's name and health bar while it is
                    // untargetable.
                    if (gameObject.id == -1 && bossInvis)
                    {
                        continue;
                    }

                    // Turrets are drawn in three layers: a 48×48 square in the object's colour
                    // centred on it, the fixed base, then the rotated turret sprite. The base uses
                    // the turret texture's midpoint as its origin.
                    if (gameObject.texture == Textures.turret)
                    {
                        Global.sb.FillRectangle(gameObject.pos.X - 24, gameObject.pos.Y - 24, 48, 48,
                            gameObject.col);
                        Global.sb.Draw(Textures.turretBase, gameObject.pos, null,
                            Color.White, 0, Extensions.MidPoint(gameObject.texture), 1f,
                            SpriteEffects.None, 0);
                        Global.sb.Draw(gameObject.texture, gameObject.pos, null,
                            gameObject.col, gameObject.rotation, Extensions.MidPoint(gameObject.texture), 1f,
                            SpriteEffects.None, 0);
                    } 
                    else if (bossGhosting && gameObject.id == -1) // note: assumes boss id is -1
                    {
                        // A ghosting boss keeps its rotation but ignores its own colour.
                        Global.sb.Draw(gameObject.texture, gameObject.pos, null,
                            Color.Black, gameObject.rotation, Extensions.MidPoint(gameObject.texture), 1f,
                            SpriteEffects.None, 0);
                    }
                    else
                        Global.sb.Draw(gameObject.texture, gameObject.pos, null,
                            gameObject.col, gameObject.rotation, Extensions.MidPoint(gameObject.texture), 1f,
                            SpriteEffects.None, 0);

                    // The offset subtracts half the width and adds half the height, placing the
                    // name at the sprite's lower-left. A 64×64 sprite at (500, 400) gets its name
                    // at (468, 432).
                    Global.sb.DrawString(Global.font, gameObject.name,
                        gameObject.pos - new Vector2(gameObject.texture.Width / 2, -gameObject.texture.Height / 2),
                        gameObject.col);

                    // Objects with no known maximum, such as placeholders before Info arrives, get
                    // no bar.
                    if (gameObject.maxHitPoints > 0)
                    {
                        // Float division keeps fractions; 30 of 120 hp gives 0.25, so the red fill
                        // is a quarter of pbar's width. The bar sits 8 px above the sprite, with
                        // the red fill drawn first and the pbar frame on top.
                        float quotient = (float)gameObject.hitPoints / gameObject.maxHitPoints;
                        Global.sb.Draw(Textures.pixel,
                            new Rectangle((int)(gameObject.pos.X - Textures.pbar.Width / 2),
                                          (int)(gameObject.pos.Y - gameObject.texture.Height / 2 - 8),
                                          (int)(Textures.pbar.Width * quotient), 8),
                            Color.Red);
                        Global.sb.Draw(Textures.pbar,
                            new Vector2(gameObject.pos.X - Textures.pbar.Width / 2,
                                        gameObject.pos.Y - gameObject.texture.Height / 2 - 8),
                            Color.White);
                    }
                }

                // Boss bullets are red circles of radius 4; other bullets are 20 px black lines.
                // Slots that are not live are not drawn.
                foreach (var bullet in Global.bullets)
                {
                    if (bullet.live && bullet.bossOwner)
                    {
                        Global.sb.DrawCircle(bullet.pos.X, bullet.pos.Y, 4, 10, Color.Red, 2);
                    }
                    else if (bullet.live)
                    {
                        // Rotation 0 points up, while the line angle starts from +x; subtracting
                        // π/2 turns a rotation of 0 into -π/2, which points up on screen.
                        Global.sb.DrawLine(new Vector2(bullet.pos.X, bullet.pos.Y), 20, bullet.rotation - (float)(Math.PI / 2), Color.Black, 2);
                    }
                }

                Global.sb.End();

                // The particle layers are drawn outside the sprite batch and in this order, so
                // later effects appear above earlier ones and above the objects.
                if (!bossGhosting)
                {
                    Global.particleEngine.Draw(ParticleId.BloodSplatterGreen, gameTime);
                }
                Global.particleEngine.Draw(ParticleId.BloodSplatter, gameTime);
                Global.particleEngine.Draw(ParticleId.Teleport, gameTime);
                Global.particleEngine.Draw(ParticleId.SwordAttack, gameTime);
                Global.particleEngine.Draw(ParticleId.Sprint, gameTime);
                Global.particleEngine.Draw(ParticleId.Heal, gameTime);
                Global.particleEngine.Draw(ParticleId.HealingCircle, gameTime);
                Global.particleEngine.Draw(ParticleId.WarningCircle, gameTime);
                Global.particleEngine.Draw(ParticleId.BurningCircle, gameTime);
                Global.particleEngine.Draw(ParticleId.SkullMark, gameTime);
                Global.particleEngine.Draw(ParticleId.BulletTrail, gameTime);

                // A separate batch after the particles keeps cooldowns and the FPS readout (at
                // 950, 770) on top of everything.
                Global.sb.Begin();

                abilityMgr.DrawCooldowns(Global.sb, gameTime);

                Global.sb.DrawString(Global.font, $"FPS: {this.fpsCounterLast}", new Vector2(950, 770), Color.Green);

                Global.sb.End();
            }
        }

        private Texture2D TextureFromType(int type)
        {
            // Unknown types, including type 0 used for fresh placeholders, fall back to the pixel
            // texture until an Info packet supplies the real type.
            if (textureMap.ContainsKey(type))
            {
                return textureMap[type];
            }
            return Textures.pixel;
        }

        private void WaitConnect()
        {
            var timeWaited = DateTime.Now;
            // Polls messages in a tight loop against wall-clock time, blocking Init for up to 10
            // seconds. It stops early only when an approved login sets connected; a denial leaves
            // the loop spinning until the timeout.
            while (!Global.connected && (DateTime.Now - timeWaited).TotalSeconds <= 10)
            {
                ProcessIncomingMessages();
            }   
        }

        private void UpdateBullets(GameTime gameTime)
        {
            // Speed is per millisecond, and rotation 0 moves up (+sin for x, -cos for y). At
            // rotation π/2, speed 0.5 and a 16 ms frame, x grows by 8 and y is unchanged.
            foreach (var bullet in Global.bullets)
            {
                if (bullet.live)
                {
                    bullet.pos.X += (float)(Math.Sin(bullet.rotation) * bullet.speed * gameTime.ElapsedGameTime.TotalMilliseconds);
                    bullet.pos.Y += (float)(-Math.Cos(bullet.rotation) * bullet.speed * gameTime.ElapsedGameTime.TotalMilliseconds);
                    // The bounds match the 1000×800 arena edged by the rocks; a bullet on or past
                    // an edge is retired.
                    if (bullet.pos.X <= 0 || bullet.pos.Y <= 0 || bullet.pos.X >= 1000 || bullet.pos.Y >= 800)
                    {
                        bullet.live = false;
                    }

                    // Hit checks here only end bullets and play effects locally; nothing is sent
                    // to the server from this method.
                    if (bullet.bossOwner)
                    {
                        // fire trail particle
                        Global.particleEngine.Trigger(ParticleId.BulletTrail, bullet.pos.X, bullet.pos.Y);

                        // see if a player gets hit
                        foreach (var obj in Global.gameObjects.Values)
                        {
                            // Boss bullets test every other object, and any one within 22 px ends
                            // the bullet.
                            if (obj.id == -1) continue; // exclude boss

                            // Several objects inside the radius each trigger a splatter in the
                            // same frame, because the loop does not stop after the first hit.
                            if (Vector2.Distance(obj.pos, new Vector2(bullet.pos.X, bullet.pos.Y)) < 22)
                            {
                                bullet.live = false;
                                Global.particleEngine.Trigger(ParticleId.BloodSplatter, bullet.pos.X, bullet.pos.Y);
                            }
                        }
                    }
                    else
                    {
                        // see if boss gets hit
                        if (Global.gameObjects.ContainsKey(-1) && Vector2.Distance(Global.gameObjects[-1].pos, new Vector2(bullet.pos.X, bullet.pos.Y)) < 130)
                        {
                            bullet.live = false;
                            Global.particleEngine.Trigger(ParticleId.BloodSplatterGreen, bullet.pos.X, bullet.pos.Y);
                            Audio.Play(Audio.bulletHit);
                        }
                    }
                }
            }
        }

        private void ProcessMouse(GameTime gameTime)
        {
            var mouseState = Mouse.GetState();

            // Adding π/2 makes 0 point up. For example, a mouse straight to the right gives 0 + π/2,
            // and sin(π/2) = 1 moves bullets +x.
            var dY = mouseState.Y - Global.player.pos.Y;
            var dX = mouseState.X - Global.player.pos.X;
            // Atan2 of the mouse offset from the player gives the screen angle. The player's
            // rotation is re-derived from it every frame and reaches the server through
            // UpdatePosition.
            Global.player.rotation =
                (float)Math.Atan2(dY, dX) + (float)(Math.PI / 2);

            // Called on every frame the button is held, not only on the press; any rate limit
            // belongs to AbilityMgr.
            if (mouseState.LeftButton == ButtonState.Pressed)
            {
                abilityMgr.ActivateWeapon();
            }
        }

        private void ProcessKeyboard(GameTime gameTime)
        {
            var kbState = Keyboard.GetState();
            var mState = Mouse.GetState();

            // Each axis moves speed × elapsed milliseconds. Opposite keys cancel, and keys on both
            // axes move diagonally.
            if (kbState.IsKeyDown(Keys.Left) || kbState.IsKeyDown(Keys.A))
            {
                Global.player.pos.X -= Global.player.speed * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            }
            if (kbState.IsKeyDown(Keys.Right) || kbState.IsKeyDown(Keys.D))
            {
                Global.player.pos.X += Global.player.speed * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            }
            if (kbState.IsKeyDown(Keys.Up) || kbState.IsKeyDown(Keys.W))
            {
                Global.player.pos.Y -= Global.player.speed * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            }
            if (kbState.IsKeyDown(Keys.Down) || kbState.IsKeyDown(Keys.S))
            {
                Global.player.pos.Y += Global.player.speed * (float)gameTime.ElapsedGameTime.TotalMilliseconds;
            }

            // Keeps the player's 32 px half-size inside a 30 px margin, so positions are clamped
            // to 62–938 on x and 62–738 on y. At x = 50, 50 − 32 = 18 is under 30, so x snaps to
            // 62.
            if (Global.player.pos.X - 32 < 30)
            {
                Global.player.pos.X = 62;
            }
            if (Global.player.pos.Y - 32 < 30)
            {
                Global.player.pos.Y = 62;
            }
            if (Global.player.pos.X + 32 > 970)
            {
                Global.player.pos.X = 938;
            }
            if (Global.player.pos.Y + 32 > 770)
            {
                Global.player.pos.Y = 738;
            }

            // Fires once per release of E or Space, with the player position as origin and the
            // cursor as target.
            if ((kbState.IsKeyUp(Keys.E) && prevKbState.IsKeyDown(Keys.E))
             || (kbState.IsKeyUp(Keys.Space) && prevKbState.IsKeyDown(Keys.Space)))
            {
                // activate ability
                Vector2 mousePos = new Vector2(mState.X, mState.Y);
                abilityMgr.ActivateSpecialAbility(Global.player.pos, mousePos);
            }

            // StatusCode is set before disconnecting. The loop below then sleeps in 10 ms steps
            // until Lidgren drops the server connection, holding up the game loop meanwhile.
            if (kbState.IsKeyUp(Keys.Escape) && prevKbState.IsKeyDown(Keys.Escape))
            {
                // logout!
                StatusCode = StatusCode.MAIN_MENU;
                Global.client.Disconnect("Logging out");
                Global.connected = false;

                while (Global.client?.ServerConnection != null)
                {
                    // busy loop
                    Thread.Sleep(10);
                }
            }

            // Saved only on connected frames, since this method runs only then.
            prevKbState = kbState;
        }

        private void UpdatePosition(PlayerXNA player)
        {
            // Layout: pack type as int, player id, rotation, X, Y. ReliableOrdered keeps the
            // updates in send order.
            var outMsg = Global.client.CreateMessage();
            outMsg.Write((int)PackType.ChangePos);
            outMsg.Write(player.id);
            outMsg.Write(player.rotation);
            outMsg.Write(player.pos.X);
            outMsg.Write(player.pos.Y);
            Global.client.SendMessage(outMsg, NetDeliveryMethod.ReliableOrdered);
        }

        private void ProcessIncomingMessages()
        {
            NetIncomingMessage incMsg;
            // Drains every queued message. Only Data messages are handled, and each begins with an
            // Int32 pack type; other message types are read and dropped.
            while ((incMsg = Global.client.ReadMessage()) != null)
            {
                switch (incMsg.MessageType)
                {
                    case NetIncomingMessageType.Data:
                        PackType packType = (PackType)incMsg.ReadInt32();
                        switch (packType)
                        {
                            case PackType.LoginResponse:
                            {
                                var loginResponse = new LoginPackResponse();
                                incMsg.ReadAllProperties(loginResponse);

                                // On approval, the local player is created at the server-given id
                                // and spawn point and added to the shared map before connected
                                // becomes true, so Update never runs with a null player.
                                if (loginResponse?.approved ?? false)
                                {
                                    Global.player = new PlayerXNA(loginResponse.id, Global.playerName, Global.playerColor, new Vector2(loginResponse.X, loginResponse.Y),
                                        Textures.unit, 0);
                                    Global.gameObjects.Add(Global.player.id, Global.player);
                                    Global.connected = true;
                                }
                                else
                                {
                                    Global.player = null;
                                    Global.connected = false;
                                }
                            }
                            break;
                            case PackType.PosCh:
                            case PackType.PosChResponse:
                            {
                                // Position batches that arrive before login are ignored; this
                                // break leaves the inner switch.
                                if (Global.player == null) break;
                                // The batch is a count followed by that many (Int64 id, rotation,
                                // x, y) entries. One response object is reused for every entry.
                                var posChSize = incMsg.ReadInt32();
                                var posChResponse = new PosChPackResponse();

                                for (var i = 0; i < posChSize; i++)
                                {
                                    posChResponse.id = incMsg.ReadInt64();
                                    posChResponse.rotation = incMsg.ReadFloat();
                                    posChResponse.x = incMsg.ReadFloat();
                                    posChResponse.y = incMsg.ReadFloat();

                                    // An unknown id gets a white type-0 placeholder at once, plus
                                    // an Info request whose reply later fills in its name, type,
                                    // texture, colour and hit points.
                                    if (!Global.gameObjects.ContainsKey(posChResponse.id))
                                    {
                                        NetSender.Send(Global.client, PackType.Info, posChResponse.id);
                                        Global.gameObjects.Add(posChResponse.id,
                                            new GameObjectXNA(posChResponse.id, 0, "", Color.White, new Vector2(posChResponse.x, posChResponse.y),
                                                TextureFromType(0), posChResponse.rotation, 1, 1));
                                    }

                                    // Entries for the local player are skipped so server echoes
                                    // never pull back local movement or aim.
                                    if (posChResponse.id != Global.player.id)
                                    {
                                        Global.gameObjects[posChResponse.id].pos.X = posChResponse.x;
                                        Global.gameObjects[posChResponse.id].pos.Y = posChResponse.y;
                                        Global.gameObjects[posChResponse.id].rotation = posChResponse.rotation;
                                    }
                                }
                            }
                            break;
                            case PackType.Info:
                            {
                                var playerInfo = new PlayerData();
                                incMsg.ReadAllProperties(playerInfo);

                                // Looks the id up directly, so this relies on the object having
                                // been added, normally as a placeholder from a position batch.
                                var obj = Global.gameObjects[playerInfo.id];
                                obj.name = playerInfo.name;
                                obj.type = playerInfo.type;
                                obj.texture = TextureFromType(playerInfo.type);
                                obj.col.R = playerInfo.colR;
                                obj.col.G = playerInfo.colG;
                                obj.col.B = playerInfo.colB;
                                obj.hitPoints = playerInfo.hp;
                                obj.maxHitPoints = playerInfo.hpMax;
                            }
                            break;
                            case PackType.HpUpdate:
                            {
                                var hpUpdate = new HpChange();
                                incMsg.ReadAllProperties(hpUpdate);

                                if (!Global.gameObjects.ContainsKey(hpUpdate.id))
                                    break;

                                var obj = Global.gameObjects[hpUpdate.id];

                                // see update diff for trigger hp change particle
                                if (obj.hitPoints > hpUpdate.hp)
                                {
                                    if (hpUpdate.id != -1)
                                    {
                                        Global.particleEngine.Trigger(ParticleId.BloodSplatter, obj.pos.X, obj.pos.Y);
                                        if (obj.id == Global.player.id)
                                        {
                                            Audio.Play(Audio.pain);
                                        }
                                    }
                                }
                                else
                                {
                                    Global.particleEngine.Trigger(ParticleId.Heal, obj.pos.X, obj.pos.Y); 
                                }

                                obj.hitPoints = hpUpdate.hp;

                                // Raising the maximum keeps the health-bar quotient in Draw at 1
                                // or below.
                                if (obj.hitPoints > obj.maxHitPoints)
                                {
                                    obj.maxHitPoints = obj.hitPoints;
                                }
                            }
                            break;
                            case PackType.RemoveObject:
                            {
                                // An id that is not present is simply not removed.
                                Global.gameObjects.Remove(incMsg.ReadInt64());
                            }
                            break;
                            case PackType.Ability:
                            {
                                // Only the ability and success flag are read here; AbilityMgr
                                // reads the rest of the message itself.
                                var ability = (Ability)incMsg.ReadInt32();
                                var success = incMsg.ReadBoolean();

                                abilityMgr.ProcessAbility(ability, success, incMsg);
                            }
                            break;
                            case PackType.BossAbility:
                            {
                                var ability = (BossAbility)incMsg.ReadInt32();
                                // The boss ability carries an Int32 id, unlike the Int64 object
                                // ids elsewhere, before its remaining payload.
                                var id = incMsg.ReadInt32();

                                abilityMgr.ProcessBossAbility(ability, id, incMsg);
                            }
                            break;
                            case PackType.Death:
                            {
                                var id = incMsg.ReadInt64();
                                // The local player's death marks it dead for the loss screen,
                                // disconnects, and waits for the connection to drop.
                                if (Global.player.id == id)
                                {
                                    Global.player.isDead = true;

                                    Global.client.Disconnect("Died");
                                    Global.connected = false;

                                    while (Global.client?.ServerConnection != null)
                                    {
                                        // busy loop
                                        Thread.Sleep(10);
                                    }

                                    // Leaves the switch, so the local player's own death gets no
                                    // splatter.
                                    break;
                                }

                                if (!Global.gameObjects.ContainsKey(id))
                                    break;

                                var go = Global.gameObjects[id];
                                // Other deaths only add a splatter; removal of the object comes
                                // through RemoveObject.
                                Global.particleEngine.Trigger(ParticleId.BloodSplatter, go.pos.X, go.pos.Y, 1.0f);
                            }
                            break;
                            case PackType.BossDied:
                            {
                                // Disconnects and waits before setting the flag, so the win screen
                                // appears only once Draw sees connected as false.
                                Global.client.Disconnect("Boss died");
                                Global.connected = false;

                                while (Global.client?.ServerConnection != null)
                                {
                                    // busy loop
                                    Thread.Sleep(10);
                                }

                                victoryScreenVisible = true;
                            }
                            break;
                        }

                        // Ends the Data case; all other message types fall through the switch
                        // unhandled.
                        break;
                }
            }
        }
    }
}
