/*
 * Runs the game loop. The constructor creates the graphics manager, random source and particle
 * engine. Initialize sets the window, the UI asset path, a random player identity and both scenes,
 * and LoadContent fills the static Textures, Audio and font fields. Each Update either advances
 * the active scene or acts on its StatusCode by exiting or switching scenes, then handles the F2
 * and F3 sound toggles. Draw only forwards to the active scene, and OnExiting disconnects the
 * shared client before the process ends.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using Myra;
using System.IO;
using System.Threading;
using Myra.Utility;

namespace Ellaren.Adapt {
    public class MainGame : Game {
        public MainGame() {
            Global.graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";
            IsMouseVisible = true;

            Global.rng = new System.Random();
            Global.particleEngine = new ParticleEngine();
        }

        protected override void Initialize() {
            // In MonoGame, base.Initialize runs LoadContent, so textures, sounds and fonts exist
            // before the scenes are built below.
            base.Initialize();
            Global.SetupScreen();
            Window.Title = "Adapt";

            MyraEnvironment.Game = this;
            MyraEnvironment.DefaultAssetManager.AssetResolver = new Myra.Assets.FileAssetResolver(Path.Combine(PathUtils.ExecutingAssemblyDirectory, "Content"));

            // Appends a number from 1000 to 9999, for example Player4821.
            Global.playerName += Global.rng.Next(1000, 10000);
            // Each channel is an independent random byte from 0 to 255, since Next excludes its
            // upper bound.
            Global.playerColor = new Color(
                (byte) Global.rng.Next(0, 256),
                (byte) Global.rng.Next(0, 256),
                (byte) Global.rng.Next(0, 256)
            );

            sceneGameplay = new Gameplay();
            sceneMenu = new MainMenu();

            // The menu starts active and is initialized here; the gameplay scene is only
            // initialized once a scene reports NEW_GAME.
            activeScene = sceneMenu;
            sceneMenu.Init();

            Global.particleEngine.ParticleInit();
        }

        protected override void LoadContent() {
            Global.sb = new SpriteBatch(GraphicsDevice);
            Textures.unit = Content.Load<Texture2D>("img/unit2");
            Textures.boss = Content.Load<Texture2D>("img/boss");
            Textures.p_ring = Content.Load<Texture2D>("img/P_Ring");
            Textures.p_cloud = Content.Load<Texture2D>("img/P_Cloud");
            Textures.p_circle = Content.Load<Texture2D>("img/P_Circle");
            Textures.p_star = Content.Load<Texture2D>("img/P_Star");
            Textures.p_beam = Content.Load<Texture2D>("img/P_Beam");
            Textures.p_boom = Content.Load<Texture2D>("img/P_Boom");
            Textures.p_heal = Content.Load<Texture2D>("img/P_Heal");
            Textures.p_skull = Content.Load<Texture2D>("img/P_Skull");
            Textures.rocks = Content.Load<Texture2D>("img/rocks");
            Textures.pbar = Content.Load<Texture2D>("img/pbar");
            Textures.turretBase = Content.Load<Texture2D>("img/turret_base");
            Textures.turret = Content.Load<Texture2D>("img/turret");
            Textures.sound = Content.Load<Texture2D>("img/sound");
            Textures.music = Content.Load<Texture2D>("img/music");

            Audio.click = Content.Load<SoundEffect>("sound/click");
            Audio.pistol = Content.Load<SoundEffect>("sound/gunshot");
            Audio.shotgun = Content.Load<SoundEffect>("sound/shotgun");
            Audio.bulletHit = Content.Load<SoundEffect>("sound/bullet_hit");
            Audio.healing = Content.Load<SoundEffect>("sound/healing");
            Audio.pain = Content.Load<SoundEffect>("sound/pain");
            Audio.speedBoost = Content.Load<SoundEffect>("sound/speed_boost");
            Audio.teleport = Content.Load<SoundEffect>("sound/teleport");
            Audio.turretDeployed = Content.Load<SoundEffect>("sound/turret_deployed");
            Audio.swordAttack = Content.Load<SoundEffect>("sound/sword");
            Audio.backgroundMusic = Content.Load<Song>("sound/background_music");

            Global.font = Content.Load<SpriteFont>("font/default");
            Global.fontTitle = Content.Load<SpriteFont>("font/title");

            // A 1 by 1 white texture, which callers such as DrawCooldowns stretch and tint to draw
            // filled rectangles.
            Textures.pixel = new Texture2D(GraphicsDevice, 1, 1);
            Textures.pixel.SetData<Color>(new Color[] { Color.White });

            Audio.PlayMusic();
        }

        IScene sceneGameplay;
        IScene sceneMenu;

        IScene activeScene;

        protected override void Update(GameTime gameTime) {
            // MAIN_MENU and NEW_GAME re-initialize the target scene and swap to it; the new scene
            // is updated from the next frame on.
            switch (activeScene.StatusCode) {
                case StatusCode.CLOSED:
                    Exit();
                    break;

                case StatusCode.RUNNING:
                    activeScene.Update(gameTime);
                    break;

                case StatusCode.MAIN_MENU:
                    sceneMenu.Init();
                    activeScene = sceneMenu;
                    break;

                case StatusCode.NEW_GAME:
                    sceneGameplay.Init();
                    activeScene = sceneGameplay;
                    break;
            }

            var kb = Keyboard.GetState();

            // Fires on release, when the key is up now and was down last frame, so holding it
            // toggles only once.
            if (kb.IsKeyUp(Keys.F2) && prevKbState.IsKeyDown(Keys.F2)) {
                // Toggle sound
                Audio.soundOn = !Audio.soundOn;
            }

            // Going through the musicOn property also starts or stops playback at once.
            if (kb.IsKeyUp(Keys.F3) && prevKbState.IsKeyDown(Keys.F3)) {
                // Toggle music
                Audio.musicOn = !Audio.musicOn;
            }

            prevKbState = kb;

            base.Update(gameTime);
        }

        protected override void Draw(GameTime gameTime) {
            activeScene.Draw(gameTime);

            base.Draw(gameTime);
        }

        /// <summary>
        /// Sends a disconnect, then waits in 10 ms steps until the client's ServerConnection
        /// becomes null, so shutdown blocks until the connection has closed. With no client, the
        /// loop is skipped.
        /// </summary>
        protected override void OnExiting(object sender, System.EventArgs args) {
            base.OnExiting(sender, args);

            // Disconnect client
            Global.client?.Disconnect("Exiting");
            Global.connected = false;

            while (Global.client?.ServerConnection != null) {
                Thread.Sleep(10);
            }
        }

        private KeyboardState prevKbState;

    }
}
