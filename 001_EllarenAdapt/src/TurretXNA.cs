/*
 * Turret object of type 1 with 50 of 50 health, keeping a second texture for its base next to the
 * one passed to GameObjectXNA.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Ellaren.Adapt {
    public class TurretXNA : GameObjectXNA {

        public Texture2D baseTexture;

        public TurretXNA(long id, string name, Color col, Vector2 pos, Texture2D texture, Texture2D baseTexture, float rotation) :
            base(id, 1, name, col, pos, texture, rotation, 50, 50) {

            this.baseTexture = baseTexture;
        }
    }
}
