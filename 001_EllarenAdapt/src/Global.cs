/*
 * Shared static state read and written across the game: network client, local player, fonts,
 * object table, player identity and the bullet ring.
 */
using Library;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Ellaren.Adapt {

    public static class Global {
        public static ParticleEngine particleEngine;
        public static Dictionary<long, GameObjectXNA> gameObjects;

        public static NetClient client;
        public static SpriteFont font;
        public static SpriteFont fontTitle;
        public static PlayerXNA player;
        public static System.Random rng;

        /// <summary>
        /// Fixed pool of 1000 bullet slots reused as a ring; bulletIndex is the next slot to
        /// overwrite and wraps to 0 after the last.
        /// </summary>
        public static Bullet[] bullets = new Bullet[1000];
        public static int bulletIndex = 0;

        public static Color playerColor;
        public static PlayerClass playerClass;
        public static bool connected = false;
        public static string connectIP;

        public static string playerName = "Player";

        public static GraphicsDeviceManager graphics;
        public static SpriteBatch sb;
        /// <summary>
        /// Needs graphics to be set first, which MainGame's constructor does; applies a 1000 by 800
        /// window.
        /// </summary>
        public static void SetupScreen() {
            graphics.IsFullScreen = false;
            graphics.PreferredBackBufferWidth = 1000;
            graphics.PreferredBackBufferHeight = 800;
            graphics.ApplyChanges();
        }
    }

}
