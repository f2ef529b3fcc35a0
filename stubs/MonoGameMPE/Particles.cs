// Stand-in for MonoGameMPE, the particle engine, which no registry here serves: own code, written
// from what the game calls. A trigger releases particles from an emitter's profile with values
// drawn from its release parameters; Update ages, moves and modifies them; the renderer draws
// each live particle, its Scale being its size in pixels.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using MonoGameMPE.Core.Modifiers;
using MonoGameMPE.Core.Profiles;

namespace MonoGameMPE.Core
{
    public struct Vector
    {
        public float X, Y;

        public Vector(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct Axis
    {
        public static readonly Axis Up = new Axis { direction = new Vector2(0, -1) };

        internal Vector2 direction;
    }

    /// <summary>
    /// A range of values; a single value is a range from it to itself.
    /// </summary>
    public struct RangeF
    {
        public float Min, Max;

        public RangeF(float min, float max)
        {
            Min = min;
            Max = max;
        }

        public static implicit operator RangeF(float value)
        {
            return new RangeF(value, value);
        }

        internal float Pick()
        {
            return MathHelper.Lerp(Min, Max, (float)Particle.random.NextDouble());
        }
    }

    /// <summary>
    /// Hue in degrees, saturation and lightness from 0 to 1.
    /// </summary>
    public struct Colour
    {
        public float H, S, L;

        public Colour(float h, float s, float l)
        {
            H = h;
            S = s;
            L = l;
        }

        internal Color ToColor()
        {
            float chroma = (1 - Math.Abs(2 * L - 1)) * S;
            float sector = (H / 60f % 6 + 6) % 6;
            float second = chroma * (1 - Math.Abs(sector % 2 - 1));
            float m = L - chroma / 2;
            Vector3 rgb;
            switch ((int)sector)
            {
                case 0: rgb = new Vector3(chroma, second, 0); break;
                case 1: rgb = new Vector3(second, chroma, 0); break;
                case 2: rgb = new Vector3(0, chroma, second); break;
                case 3: rgb = new Vector3(0, second, chroma); break;
                case 4: rgb = new Vector3(second, 0, chroma); break;
                default: rgb = new Vector3(chroma, 0, second); break;
            }
            return new Color(rgb + new Vector3(m));
        }
    }

    public struct ColourRange
    {
        public Colour Min, Max;

        public ColourRange(Colour min, Colour max)
        {
            Min = min;
            Max = max;
        }

        internal Color Pick()
        {
            return new Colour(new RangeF(Min.H, Max.H).Pick(), new RangeF(Min.S, Max.S).Pick(),
                new RangeF(Min.L, Max.L).Pick()).ToColor();
        }
    }

    /// <summary>
    /// Only Alpha is defined in this stub; the particle engine's BlendMode also has Add and
    /// Subtract.
    /// </summary>
    public enum BlendMode
    {
        Alpha
    }

    public class ReleaseParameters
    {
        public RangeF Speed;
        public int Quantity = 1;
        public RangeF Scale = 1f;
        public RangeF Rotation;
        public ColourRange Colour = new ColourRange(new Colour(0, 0, 1), new Colour(0, 0, 1));
        public RangeF Opacity = 1f;
    }

    public class Particle
    {
        internal static readonly Random random = new Random();

        public Vector2 Position, Velocity, Scale;
        public float Rotation, Opacity;
        public Color Colour;

        /// <summary>
        /// How far through its life the particle is, from 0 to 1.
        /// </summary>
        public float Age;
        internal float seconds;
    }

    public class Emitter
    {
        private readonly int capacity;
        private readonly TimeSpan lifespan;
        private readonly Profile profile;
        internal readonly List<Particle> particles = new List<Particle>();

        public Texture2D Texture;
        public BlendMode BlendMode;
        public ReleaseParameters Parameters = new ReleaseParameters();
        public IModifier[] Modifiers = new IModifier[0];

        public Emitter(int capacity, TimeSpan lifespan, Profile profile)
        {
            this.capacity = capacity;
            this.lifespan = lifespan;
            this.profile = profile;
        }

        internal void Trigger(Vector2 position)
        {
            for (int i = 0; i < Parameters.Quantity && particles.Count < capacity; i++)
            {
                profile.Next(out Vector2 offset, out Vector2 heading);
                float scale = Parameters.Scale.Pick();
                particles.Add(new Particle
                {
                    Position = position + offset,
                    Velocity = heading * Parameters.Speed.Pick(),
                    Scale = new Vector2(scale, scale),
                    Rotation = Parameters.Rotation.Pick(),
                    Colour = Parameters.Colour.Pick(),
                    Opacity = Parameters.Opacity.Pick()
                });
            }
        }

        internal void Update(float elapsedSeconds)
        {
            particles.RemoveAll(p => (p.seconds += elapsedSeconds) >= lifespan.TotalSeconds);
            foreach (Particle particle in particles)
            {
                particle.Age = (float)(particle.seconds / lifespan.TotalSeconds);
                foreach (IModifier modifier in Modifiers)
                {
                    modifier.Update(elapsedSeconds, particle);
                }
                particle.Position += particle.Velocity * elapsedSeconds;
            }
        }
    }

    public class ParticleEffect
    {
        public Emitter[] Emitters = new Emitter[0];

        public void Trigger(Vector position)
        {
            foreach (Emitter emitter in Emitters)
            {
                emitter.Trigger(new Vector2(position.X, position.Y));
            }
        }

        public void Update(float elapsedSeconds)
        {
            foreach (Emitter emitter in Emitters)
            {
                emitter.Update(elapsedSeconds);
            }
        }
    }

    /// <summary>
    /// Draws an effect in a batch of its own, so it is called outside any Begin and End.
    /// </summary>
    public class SpriteBatchRenderer
    {
        public void Draw(ParticleEffect effect, SpriteBatch spriteBatch)
        {
            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
            foreach (Emitter emitter in effect.Emitters)
            {
                Vector2 size = new Vector2(emitter.Texture.Width, emitter.Texture.Height);
                foreach (Particle particle in emitter.particles)
                {
                    spriteBatch.Draw(emitter.Texture, particle.Position, null, particle.Colour * particle.Opacity,
                        particle.Rotation, size / 2, particle.Scale / size, SpriteEffects.None, 0);
                }
            }
            spriteBatch.End();
        }
    }
}

namespace MonoGameMPE.Core.Profiles
{
    /// <summary>
    /// Where in relation to the trigger point a particle starts, and which way it heads.
    /// </summary>
    public class Profile
    {
        public enum CircleRadiation
        {
            None,
            In,
            Out
        }

        private delegate void Release(out Vector2 offset, out Vector2 heading);

        private readonly Release release;

        private Profile(Release release)
        {
            this.release = release;
        }

        internal void Next(out Vector2 offset, out Vector2 heading)
        {
            release(out offset, out heading);
        }

        private static Vector2 RandomHeading()
        {
            double angle = Particle.random.NextDouble() * MathHelper.TwoPi;
            return new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle));
        }

        private static float RandomBetween(float min, float max)
        {
            return new RangeF(min, max).Pick();
        }

        public static Profile Point()
        {
            return new Profile((out Vector2 offset, out Vector2 heading) =>
            {
                offset = Vector2.Zero;
                heading = RandomHeading();
            });
        }

        /// <summary>
        /// Anywhere inside the circle; Out heads away from its centre, In towards it, None anywhere.
        /// </summary>
        public static Profile Circle(float radius, CircleRadiation radiate)
        {
            return new Profile((out Vector2 offset, out Vector2 heading) =>
            {
                Vector2 direction = RandomHeading();
                offset = direction * radius * (float)Math.Sqrt(Particle.random.NextDouble());
                heading = radiate == CircleRadiation.Out ? direction
                    : radiate == CircleRadiation.In ? -direction : RandomHeading();
            });
        }

        public static Profile BoxFill(float width, float height)
        {
            return new Profile((out Vector2 offset, out Vector2 heading) =>
            {
                offset = new Vector2(RandomBetween(-width / 2, width / 2), RandomBetween(-height / 2, height / 2));
                heading = RandomHeading();
            });
        }
    }
}

namespace MonoGameMPE.Core.Modifiers
{
    public interface IModifier
    {
        void Update(float elapsedSeconds, Particle particle);
    }

    public class ScaleInterpolator2 : IModifier
    {
        public Vector InitialScale, FinalScale;

        public void Update(float elapsedSeconds, Particle particle)
        {
            particle.Scale = Vector2.Lerp(new Vector2(InitialScale.X, InitialScale.Y),
                new Vector2(FinalScale.X, FinalScale.Y), particle.Age);
        }
    }

    public class OpacityInterpolator2 : IModifier
    {
        public float InitialOpacity, FinalOpacity;

        public void Update(float elapsedSeconds, Particle particle)
        {
            particle.Opacity = MathHelper.Lerp(InitialOpacity, FinalOpacity, particle.Age);
        }
    }

    public class DragModifier : IModifier
    {
        public float Density, DragCoefficient;

        public void Update(float elapsedSeconds, Particle particle)
        {
            particle.Velocity -= particle.Velocity * Density * DragCoefficient * elapsedSeconds;
        }
    }

    public class RotationModifier : IModifier
    {
        public float RotationRate;

        public void Update(float elapsedSeconds, Particle particle)
        {
            particle.Rotation += RotationRate * elapsedSeconds;
        }
    }

    public class LinearGravityModifier : IModifier
    {
        public Axis Direction;
        public float Strength;

        public void Update(float elapsedSeconds, Particle particle)
        {
            particle.Velocity += Direction.direction * Strength * elapsedSeconds;
        }
    }
}
