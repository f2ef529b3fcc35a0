/*
 * Keeps shared Texture2D references in static fields; each stays null until assigned, so assign
 * them before any drawing uses them.
 */
using Microsoft.Xna.Framework.Graphics;

namespace Ellaren.Adapt
{
    public static class Textures
    {
        public static Texture2D unit, boss, rocks, pbar, pixel, turretBase, turret;
        public static Texture2D p_ring, p_cloud, p_circle, p_star, p_beam, p_boom, p_heal, p_skull;
        public static Texture2D sound, music;
    }
}
