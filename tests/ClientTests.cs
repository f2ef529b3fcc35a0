/*
 * Drives the client game from xUnit tests. GameHost keeps one MainGame, built on a background
 * thread that drains a blocking queue. On posts each test's steps to that thread, waits for them
 * and rethrows any failure on the test's thread. Before the steps, Reset puts the menu back as the
 * active scene and clears its choices; after them, Leave disconnects and waits until the fixture's
 * server drops the player. Private scene fields, handlers and MonoGame's key list are reached by
 * reflection through Field, Call and Key. Every ClientTests test shares the "server" collection's
 * ServerFixture, so games started here connect to that one in-process server.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using Library;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Myra.Graphics2D.Brushes;
using Myra.Graphics2D.UI;
using Xunit;

namespace Ellaren.Adapt.Tests
{
    /// <summary>
    /// The client's MainGame in a real window, made once, as Program.Main makes it: MonoGame's
    /// sound and Myra's render states serve one game a process. Its window and graphics belong to
    /// the thread that made them, so every test's steps run there.
    /// </summary>
    public sealed class GameHost
    {
        /// <summary>
        /// Public and non-public instance members, so Field, Call and Reset can reach private scene
        /// fields and handlers by name. A name that does not match makes GetField or GetMethod
        /// return null, and the call on it then throws NullReferenceException.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// One frame for Update and Draw: 10 s total and 16 ms elapsed. Tests that need another
        /// elapsed time, such as the 100 ms move, build their own GameTime.
        /// </summary>
        public static readonly GameTime Frame = new GameTime(TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(16));
        /// <summary>
        /// Each item is one test's steps. The single consumer thread started in the static
        /// constructor runs them one at a time in the order added, so the game is touched from that
        /// thread only.
        /// </summary>
        private static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();
        /// <summary>
        /// Made lazily by the first On call, on the game thread, and reused by every later test.
        /// </summary>
        private static GameHost instance;

        public readonly MainGame Game = new MainGame();

        static GameHost()
        {
            // A background thread, so its endless consuming loop does not keep the test process
            // alive once the tests end.
            new Thread(() =>
            {
                foreach (Action action in work.GetConsumingEnumerable()) action();
            }) { IsBackground = true }.Start();
        }

        private GameHost()
        {
            // MonoGame's RunOneFrame runs the game's start-up, Initialize and LoadContent, before
            // the first update and draw. The content and menu checks in the first test rely on
            // this.
            Game.RunOneFrame();
        }

        /// <summary>
        /// Runs a test's steps on the game's thread, from the menu as the game starts it.
        /// </summary>
        public static void On(Action<GameHost> steps)
        {
            // Written on the game thread and read only after done is set, so the Wait below orders
            // the write before the read.
            ExceptionDispatchInfo failure = null;
            using ManualResetEventSlim done = new ManualResetEventSlim();
            work.Add(() =>
            {
                try
                {
                    // Reset runs before the steps of every test, including the first, so each test
                    // starts at the menu whichever scene the previous test left.
                    instance ??= new GameHost();
                    instance.Reset();
                    steps(instance);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                finally
                {
                    // In finally, so a test whose steps throw still disconnects its player and
                    // still releases the waiting test thread.
                    Leave();
                    done.Set();
                }
            });
            // Blocks the test thread, with no timeout of its own; the steps' waits come from
            // WaitFor's ten-second limits.
            done.Wait();
            // Throw keeps the original stack trace, so xUnit reports the failing assertion from
            // inside the steps.
            failure?.Throw();
        }

        /// <summary>
        /// Makes the menu the active scene and re-inits it. It hides every panel, unpresses every
        /// class button and revalidates GO, so GO matches the now empty class choice. Sound is then
        /// set on, and music is set on only when it is off.
        /// </summary>
        private void Reset()
        {
            MainMenu menu = Menu;
            Game.GetType().GetField("activeScene", Members).SetValue(Game, menu);
            menu.Init();
            Call(menu, "HideAll");
            Field<List<TextButton>>(menu, "classBtns").ForEach(b => b.IsPressed = false);
            Call(menu, "ValidateStartGame");
            Audio.soundOn = true;
            if (!Audio.musicOn) Audio.musicOn = true;
        }

        /// <summary>
        /// Static, and run after every test. If a game connected, it disconnects and waits until
        /// the server's connectedPlayers no longer holds the player's id, so the next test starts
        /// without that player. connected is cleared either way.
        /// </summary>
        private static void Leave()
        {
            if (Global.connected)
            {
                Global.client.Disconnect("Test over");
                ServerFixture.WaitFor(() => !ServerFixture.Players.ContainsKey(Global.player.id), "the player to leave");
            }
            Global.connected = false;
        }

        /// <summary>
        /// Each accessor reads the private field on every call, so it gives the current object
        /// rather than one captured earlier.
        /// </summary>
        public MainMenu Menu => (MainMenu)Field(Game, "sceneMenu");
        public Gameplay Gameplay => (Gameplay)Field(Game, "sceneGameplay");
        public IScene Active => (IScene)Field(Game, "activeScene");
        public AbilityMgr Abilities => (AbilityMgr)Field(Gameplay, "abilityMgr");

        public static object Field(object target, string name) => target.GetType().GetField(name, Members).GetValue(target);

        public static T Field<T>(object target, string name) => (T)Field(target, name);

        public static void Call(object target, string name, params object[] args)
        {
            target.GetType().GetMethod(name, Members).Invoke(target, args);
        }

        /// <summary>
        /// Holds the key down, as SDL reports it to MonoGame's keyboard state, or lets it go.
        /// </summary>
        public static void Key(Keys key, bool down)
        {
            // Edits the static _keys list that Keyboard keeps. Pressing adds the key, twice if it
            // is pressed twice. Releasing removes every copy, so one release undoes any number of
            // presses.
            List<Keys> keys = (List<Keys>)typeof(Keyboard).GetField("_keys", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            if (down) keys.Add(key); else keys.RemoveAll(k => k == key);
        }

        public Color Pixel(float x, float y)
        {
            // Reads one pixel of the back buffer at the truncated coordinates; for example,
            // Pixel(499.7f, 400.2f) reads (499, 400). Tests call it after Gameplay.Draw, so it
            // sees that draw.
            Color[] pixel = new Color[1];
            Game.GraphicsDevice.GetBackBufferData(new Rectangle((int)x, (int)y, 1, 1), pixel, 0, 1);
            return pixel[0];
        }

        /// <summary>
        /// Leaves the menu through GO with the given class, for the fixture's server.
        /// </summary>
        public void StartGame(ServerFixture server, PlayerClass playerClass)
        {
            MainMenu menu = Menu;
            // The button is pressed before its click handler runs, as a click in the UI leaves it.
            // The name is left as the menu has it. The address points at the fixture's loopback
            // port. The frame after GO is what the callers rely on to find gameplay active and
            // connected.
            TextButton classButton = Field<List<TextButton>>(menu, "classBtns").First(b => (PlayerClass)b.Tag == playerClass);
            classButton.IsPressed = true;
            Call(menu, "Btn_Click", classButton, EventArgs.Empty);
            Field<TextBox>(menu, "txtIPAddr").Text = "127.0.0.1:" + server.Port;
            Call(menu, "btnStartGame_Click", null, EventArgs.Empty);
            Game.RunOneFrame();
        }

        public void UpdateUntil(Func<bool> condition, string what)
        {
            // Each poll first updates gameplay with Frame, then checks the condition. Polls repeat
            // every 10 ms, and the wait fails after ten seconds.
            ServerFixture.WaitFor(() =>
            {
                Gameplay.Update(Frame);
                return condition();
            }, what);
        }

    }

    [Collection("server")]
    public class ClientTests
    {
        private readonly ServerFixture server;

        public ClientTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void StartOpensTheAdaptWindowLoadsTheContentAndShowsTheMenuWithItsTitleFadingIn()
        {
            GameHost.On(host =>
            {
                // Checks the 1000 by 800 back buffer, every static field of Textures and Audio,
                // both fonts, playing music and the menu as the active scene.
                Assert.Equal("Adapt", host.Game.Window.Title);
                PresentationParameters screen = host.Game.GraphicsDevice.PresentationParameters;
                Assert.Equal((1000, 800), (screen.BackBufferWidth, screen.BackBufferHeight));
                Assert.All(typeof(Textures).GetFields().Concat(typeof(Audio).GetFields()), f => Assert.NotNull(f.GetValue(null)));
                Assert.NotNull(Global.font);
                Assert.NotNull(Global.fontTitle);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                Assert.Same(host.Menu, host.Active);

                // Menu updates at 4 s total time leave rgb as it was, and updates at 6 s add one.
                // So from a grey g, rgb is still g at 4 s and is g + 1 at 6 s.
                float grey = GameHost.Field<float>(host.Menu, "rgb");
                host.Menu.Update(new GameTime(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(1)));
                Assert.Equal(grey, GameHost.Field(host.Menu, "rgb"));
                host.Menu.Update(new GameTime(TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(1)));
                Assert.Equal(grey + 1, GameHost.Field(host.Menu, "rgb"));
            });
        }

        [Fact]
        public void MenuItemsOpenOnePanelAtATimeCloseOnASecondChoiceAndQuitCloses()
        {
            GameHost.On(host =>
            {
                MainMenu menu = host.Menu;
                Widget[] panels = { GameHost.Field<Widget>(menu, "pnlNewGame"), GameHost.Field<Widget>(menu, "lblInstructions"), GameHost.Field<Widget>(menu, "lblCredits") };
                string[] items = { "MnuItemStartNewGame_Selected", "MnuItemHowToPlay_Selected", "MnuItemCredits_Selected" };

                // Choosing item i shows panel i only: i = 1 expects visibility false, true, false.
                for (int i = 0; i < items.Length; i++)
                {
                    GameHost.Call(menu, items[i], null, EventArgs.Empty);
                    Assert.Equal(panels.Select((_, j) => j == i), panels.Select(p => p.Visible));
                }
                // Credits is already open, so choosing it a second time hides every panel.
                GameHost.Call(menu, items[2], null, EventArgs.Empty);
                Assert.All(panels, p => Assert.False(p.Visible));

                GameHost.Call(menu, "MnuItemQuit_Selected", null, EventArgs.Empty);
                Assert.Equal(StatusCode.CLOSED, menu.StatusCode);
            });
        }

        [Fact]
        public void SoundAndMusicSwitchByButtonsAndKeysAndTheButtonsFollow()
        {
            GameHost.On(host =>
            {
                ImageButton sound = GameHost.Field<ImageButton>(host.Menu, "btnSound");
                ImageButton music = GameHost.Field<ImageButton>(host.Menu, "btnMusic");

                // Each handler switches its setting off from the on state that Reset left.
                GameHost.Call(host.Menu, "BtnSound_Click", sound, EventArgs.Empty);
                GameHost.Call(host.Menu, "BtnMusic_Click", music, EventArgs.Empty);
                Assert.False(Audio.soundOn);
                Assert.Equal(MediaState.Stopped, MediaPlayer.State);

                // Each key is down for one frame and up for the next, so each shows as pressed in
                // one frame and released in the following one.
                foreach (Keys key in new[] { Keys.F2, Keys.F3 })
                {
                    GameHost.Key(key, true);
                    host.Game.RunOneFrame();
                    GameHost.Key(key, false);
                    host.Game.RunOneFrame();
                }
                host.Game.RunOneFrame();

                Assert.True(Audio.soundOn && Audio.musicOn);
                Assert.Equal(MediaState.Playing, MediaPlayer.State);
                Assert.True(sound.IsPressed && music.IsPressed);
            });
        }

        [Fact]
        public void GoStaysDisabledUntilNameAddressAndClassAreGivenThenKeepsTheChoices()
        {
            GameHost.On(host =>
            {
                MainMenu menu = host.Menu;
                TextButton go = GameHost.Field<TextButton>(menu, "btnStartGame");
                TextBox name = GameHost.Field<TextBox>(menu, "txtPlayerName");
                TextBox address = GameHost.Field<TextBox>(menu, "txtIPAddr");
                TextButton bruiser = GameHost.Field<List<TextButton>>(menu, "classBtns").First(b => (PlayerClass)b.Tag == PlayerClass.BRUISER);
                // GO is off with no class chosen. It turns on once the class alone is given, so
                // the menu starts with a name and an address already filled in.
                Assert.False(go.Enabled);

                bruiser.IsPressed = true;
                GameHost.Call(menu, "Btn_Click", bruiser, EventArgs.Empty);
                // The class description uses a \r\n line break between weapon and ability.
                Assert.Equal("Weapon: SWORD\r\nSpecial ability: Blink", GameHost.Field<Label>(menu, "lblDescription").Text);
                Assert.True(go.Enabled);
                name.Text = "";
                Assert.False(go.Enabled);
                name.Text = "Hero";
                address.Text = "";
                Assert.False(go.Enabled);
                address.Text = "10.1.2.3";
                Assert.True(go.Enabled);
                GameHost.Field<Slider>(menu, "sliderR").Value = 200;
                // The red slider feeds the colour preview's background, and on GO the colour is
                // stored in Global.playerColor.
                Assert.Equal(200, ((SolidBrush)GameHost.Field<Label>(menu, "lblColor").Background).Color.R);

                GameHost.Call(menu, "btnStartGame_Click", null, EventArgs.Empty);

                Assert.Equal(StatusCode.NEW_GAME, menu.StatusCode);
                Assert.Equal(("Hero", "10.1.2.3", PlayerClass.BRUISER), (Global.playerName, Global.connectIP, Global.playerClass));
                Assert.Equal(200, Global.playerColor.R);
            });
        }

        [Fact]
        public void GameConnectsAndEscapeLogsOutToTheMenu()
        {
            GameHost.On(host =>
            {
                host.StartGame(server, PlayerClass.MEDIC);

                Assert.Same(host.Gameplay, host.Active);
                Assert.True(Global.connected);
                // A new player starts at (100, 100), and the server lists the player under the
                // name the menu held.
                Assert.Equal(new Vector2(100, 100), Global.player.pos);
                Assert.Equal(Global.playerName, ServerFixture.Players[Global.player.id].name);
                long id = Global.player.id;

                // Escape is down for one update and up for the next. The logout is checked on the
                // server first, and one game frame then brings the menu back.
                GameHost.Key(Keys.Escape, true);
                host.Gameplay.Update(GameHost.Frame);
                GameHost.Key(Keys.Escape, false);
                host.Gameplay.Update(GameHost.Frame);

                ServerFixture.WaitFor(() => !ServerFixture.Players.ContainsKey(id), "the logout");
                host.Game.RunOneFrame();
                Assert.Same(host.Menu, host.Active);
            });
        }

        [Fact]
        public void NoAnswerShowsTheRedScreenAndEscapeGoesBack()
        {
            GameHost.On(host =>
            {
                // A loopback address on port 1, where the fixture's server does not listen, so
                // Init's connection fails and Draw shows the red screen at the centre of the 1000
                // by 800 window.
                Global.connectIP = "127.0.0.1:1";

                host.Gameplay.Init();
                host.Gameplay.Draw(GameHost.Frame);

                Assert.False(Global.connected);
                Assert.Equal(Color.Red, host.Pixel(500, 400));
                GameHost.Key(Keys.Escape, true);
                host.Gameplay.Update(GameHost.Frame);
                GameHost.Key(Keys.Escape, false);
                Assert.Equal(StatusCode.MAIN_MENU, host.Gameplay.StatusCode);
            });
        }

        [Fact]
        public void PlayMovesInsideTheArenaShootsCastsAndDrawsObjectsWithHpBars()
        {
            GameHost.On(host =>
            {
                host.StartGame(server, PlayerClass.MEDIC);
                PlayerXNA player = Global.player;
                player.pos = new Vector2(500, 500);

                GameHost.Key(Keys.D, true);
                // One 100 ms update with D held moves x from 500 to 530, within one decimal place,
                // which is 300 pixels a second.
                host.Gameplay.Update(new GameTime(TimeSpan.FromSeconds(10), TimeSpan.FromMilliseconds(100)));
                GameHost.Key(Keys.D, false);
                Assert.Equal(530, player.pos.X, 1);
                // A position far outside is pulled back into the arena: (0, 2000) becomes (62,
                // 738) after one update.
                player.pos = new Vector2(0, 2000);
                host.Gameplay.Update(GameHost.Frame);
                Assert.Equal(new Vector2(62, 738), player.pos);

                // The boss is the object with id -1. The wait ends once the client has it with its
                // name.
                host.UpdateUntil(() => Global.gameObjects.TryGetValue(-1, out GameObjectXNA boss) && boss.name == "Boss", "the boss's data");
                GameObjectXNA shown = Global.gameObjects[-1];
                Assert.Same(Textures.boss, shown.texture);
                Assert.True(shown.maxHitPoints > 0);
                // The player goes to the corner farthest from the boss, so the boss does not cover
                // the pixels checked. The centre shows the player's colour and (-30, -36) from it
                // shows the red HP bar.
                player.pos = new[] { new Vector2(100, 100), new Vector2(900, 100), new Vector2(100, 700), new Vector2(900, 700) }
                    .OrderBy(corner => Vector2.Distance(corner, shown.pos)).Last();
                host.Gameplay.Draw(GameHost.Frame);
                Assert.Equal(Global.playerColor, host.Pixel(player.pos.X, player.pos.Y));
                Assert.Equal(Color.Red, host.Pixel(player.pos.X - 30, player.pos.Y - 36));

                host.Abilities.ActivateWeapon();
                // The player's own bullet is a live one without bossOwner.
                host.UpdateUntil(() => Global.bullets.Any(b => b.live && !b.bossOwner), "the bullet");
                Global.gameObjects.Remove(-1);
                host.Gameplay.Update(GameHost.Frame);
                host.Abilities.ActivateSpecialAbility(player.pos, Vector2.Zero);
                // For a MEDIC the special ability shows as Heal in ActiveAbilities under the
                // player's id.
                host.UpdateUntil(() => host.Abilities.ActiveAbilities.Contains((player.id, Ability.Heal)), "the heal");

                // The live triggerList. The ten-second update lets earlier triggers run out, so
                // the single entry counted after 0.1 s is the Teleport trigger.
                IList queued = GameHost.Field<IList>(Global.particleEngine, "triggerList");
                Global.particleEngine.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(10)));
                Global.particleEngine.Trigger(ParticleId.Teleport, 500, 500, 0.5f);
                Global.particleEngine.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(0.1)));
                Assert.Single(queued);
            });
        }

        [Fact]
        public void BossIsDrawnBlackWhileShieldedMarksItsChargeTargetAndRages()
        {
            GameHost.On(host =>
            {
                host.StartGame(server, PlayerClass.GUNNER);
                host.UpdateUntil(() => Global.gameObjects.TryGetValue(-1, out GameObjectXNA boss) && boss.name == "Boss", "the boss's data");

                ServerFixture.Cast(BossAbility.Shield);
                // On the client a Shield cast shows as a GhostingAttack entry, and while it lasts
                // the boss's centre pixel draws black.
                host.UpdateUntil(() => host.Abilities.BossAbilities.Any(a => a.Ability == BossAbility.GhostingAttack), "the shield");
                Vector2 at = Global.gameObjects[-1].pos;
                host.Gameplay.Draw(GameHost.Frame);
                Assert.Equal(Color.Black, host.Pixel(at.X, at.Y));
                // Each cast is ended before the next, so the following wait sees only the newly
                // cast ability.
                ServerFixture.End(BossAbility.Shield);

                ServerFixture.Cast(BossAbility.Charge);
                host.UpdateUntil(() => Global.player.marked, "the mark");
                ServerFixture.End(BossAbility.Charge);

                ServerFixture.Cast(BossAbility.Rage);
                // Rage gives exactly 36 live boss bullets, and EndRage waits for them to leave.
                host.UpdateUntil(() => Global.bullets.Count(b => b.live && b.bossOwner) == 36, "the boss's bullets");
                ServerFixture.EndRage();
            });
        }

        [Fact]
        public void OwnDeathShowsTheLossAndTheBossDeathTheWin()
        {
            GameHost.On(host =>
            {
                host.StartGame(server, PlayerClass.SHOTGUNNER);
                // Zero hit points set on the server side; the client learns of the death through
                // its updates.
                ServerFixture.Players[Global.player.id].hitPoints = 0;

                host.UpdateUntil(() => Global.player.isDead, "the death");

                Assert.False(Global.connected);
                Assert.Null(Global.client.ServerConnection);
                host.Gameplay.Draw(GameHost.Frame);
                // After the death the client is disconnected, and the loss screen draws black at
                // (900, 700).
                Assert.Equal(Color.Black, host.Pixel(900, 700));

                // Gameplay is inited again after the loss. The shooter, a second client, then
                // finishes the boss.
                host.Gameplay.Init();
                using TestClient shooter = new TestClient(server, "Finisher");
                try
                {
                    ServerFixture.Boss.hitPoints = 5;
                    // Send writes the Ability as an Int32 and the boss's x, y and 0f as floats.
                    // With the boss at 5 hit points, that shot is enough to kill it.
                    shooter.Send(PackType.ActivateAbility, Ability.Shoot, ServerFixture.Boss.x, ServerFixture.Boss.y, 0f);
                    host.UpdateUntil(() => (bool)GameHost.Field(host.Gameplay, "victoryScreenVisible"), "the win");
                }
                finally
                {
                    // In finally, so the boss's health and life are restored even when the win
                    // never shows. Later tests then find a living boss. The shooter is disposed
                    // only when the steps end, after the final draw.
                    ServerFixture.WaitFor(() => !ServerFixture.Boss.isAlive, "the boss's death");
                    ServerFixture.Boss.hitPoints = ServerFixture.Boss.maxHitPoints;
                    ServerFixture.Boss.isAlive = true;
                }
                host.Gameplay.Draw(GameHost.Frame);
                Assert.Equal(Color.Black, host.Pixel(900, 700));
            });
        }
    }
}
