/*
 * Gives a texture's center in pixels using integer halves, so a 33 by 17 texture yields (16, 8).
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Ellaren.Adapt {
    public static class Extensions {
        public static Vector2 MidPoint(this Texture2D texture) {
            return new Vector2(texture.Width / 2, texture.Height / 2);
        }
    }
}
