using Library;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Ellaren.Adapt {
    /// <summary>
    /// Client-side object that adds drawing data; the new pos hides the base position, so the two
    /// can differ once updated.
    /// </summary>
    public class GameObjectXNA : GameObject {

        /// <summary>
        /// The color of this object.
        /// </summary>
        public Color col;

        /// <summary>
        /// The position of this game object, hides the base field.
        /// </summary>
        public new Vector2 pos;

        /// <summary>
        /// The texture or model for this object. Used to draw the object.
        /// </summary>
        public Texture2D texture;

        /// <summary>
        /// Is this object marked by the boss?
        /// </summary>
        public bool marked;

        /// <summary>
        /// Width and height come from the texture, so the texture must not be null; the base also
        /// gets the color as separate R, G, B parts.
        /// </summary>
        public GameObjectXNA(long id, int type, string name, Color col, Vector2 pos, Texture2D texture, float rotation, int hp, int hpMax) :
            base(id, type, name, pos.X, pos.Y, rotation, texture.Width, texture.Height, col.R, col.G, col.B, hp, hpMax) {

            this.col = col;
            this.pos = pos;
            this.texture = texture;
        }
    }
}
