/*
 * Player object of type 2 with 100 of 100 health, a movement speed starting at 0.3 and a dead
 * flag.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Ellaren.Adapt {
    public class PlayerXNA : GameObjectXNA {

        public float speed;
        public bool isDead;

        public PlayerXNA(long id, string name, Color col, Vector2 pos, Texture2D texture, float rotation) : 
            base(id, 2, name, col, pos, texture, rotation, 100, 100) {

            speed = 0.3f;
            isDead = false;
        }
    }
}
