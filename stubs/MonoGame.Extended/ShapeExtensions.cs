// Stand-in for MonoGame.Extended, which no registry here serves: own code, written from what the
// game calls. The shapes are drawn with a 1x1 white texture inside the caller's Begin and End.
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace MonoGame.Extended
{
    public static class ShapeExtensions
    {
        private static Texture2D pixel;

        private static Texture2D Pixel(SpriteBatch spriteBatch)
        {
            if (pixel == null || pixel.GraphicsDevice != spriteBatch.GraphicsDevice)
            {
                pixel = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
                pixel.SetData(new[] { Color.White });
            }

            return pixel;
        }

        public static void FillRectangle(this SpriteBatch spriteBatch, float x, float y, float width, float height, Color color)
        {
            spriteBatch.Draw(Pixel(spriteBatch), new Vector2(x, y), null, color, 0, Vector2.Zero,
                new Vector2(width, height), SpriteEffects.None, 0);
        }

        /// <summary>
        /// The outline lies inside the rectangle.
        /// </summary>
        public static void DrawRectangle(this SpriteBatch spriteBatch, float x, float y, float width, float height, Color color, float thickness)
        {
            spriteBatch.FillRectangle(x, y, width, thickness, color);
            spriteBatch.FillRectangle(x, y + height - thickness, width, thickness, color);
            spriteBatch.FillRectangle(x, y, thickness, height, color);
            spriteBatch.FillRectangle(x + width - thickness, y, thickness, height, color);
        }

        /// <summary>
        /// A line from the point, the angle in radians from the x axis.
        /// </summary>
        public static void DrawLine(this SpriteBatch spriteBatch, Vector2 point, float length, float angle, Color color, float thickness)
        {
            spriteBatch.Draw(Pixel(spriteBatch), point, null, color, angle, new Vector2(0, 0.5f),
                new Vector2(length, thickness), SpriteEffects.None, 0);
        }

        /// <summary>
        /// The circle as a polygon of the given number of sides.
        /// </summary>
        public static void DrawCircle(this SpriteBatch spriteBatch, float x, float y, float radius, int sides, Color color, float thickness)
        {
            Vector2 centre = new Vector2(x, y);
            float step = MathHelper.TwoPi / sides;
            for (int i = 0; i < sides; i++)
            {
                Vector2 from = centre + radius * new Vector2((float)Math.Cos(i * step), (float)Math.Sin(i * step));
                Vector2 to = centre + radius * new Vector2((float)Math.Cos((i + 1) * step), (float)Math.Sin((i + 1) * step));
                spriteBatch.DrawLine(from, Vector2.Distance(from, to), (float)Math.Atan2(to.Y - from.Y, to.X - from.X), color, thickness);
            }
        }
    }

    public static class Vector2Extensions
    {
        public static Vector2 NormalizedCopy(this Vector2 vector)
        {
            return Vector2.Normalize(vector);
        }
    }
}
