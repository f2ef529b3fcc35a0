/*
 * Builds a fixed set of particle effects, one per ParticleId, and lets the game fire, advance and
 * draw them. ParticleInit must run first, because it creates the renderer and fills the effect
 * dictionary. It also reads the Textures fields at that moment, so they must already hold their
 * textures. Trigger either fires an effect once at a point or queues a timed trigger. Update
 * advances every effect by the elapsed seconds, then fires each queued trigger again on every
 * frame until its time runs out. Draw renders one effect through the shared Global.sb sprite
 * batch.
 */
using Microsoft.Xna.Framework;
using MonoGameMPE.Core;
using MonoGameMPE.Core.Modifiers;
using MonoGameMPE.Core.Profiles;
using System;
using System.Collections.Generic;

namespace Ellaren.Adapt
{
    public class ParticleEngine
    {
        /// <summary>
        /// Stays null until ParticleInit runs, so calling Draw earlier throws a
        /// NullReferenceException.
        /// </summary>
        private SpriteBatchRenderer particleRenderer;

        /// <summary>
        /// Holds one effect per id. Looking up an id that ParticleInit did not add throws a
        /// KeyNotFoundException. Calling ParticleInit twice throws an ArgumentException on the
        /// first duplicate Add.
        /// </summary>
        private Dictionary<ParticleId, ParticleEffect> particleEffects = new Dictionary<ParticleId, ParticleEffect>();
		/// <summary>
		/// Timed triggers that are waiting, read and pruned by Update.
		/// </summary>
		private List<DurationTrigger> triggerList = new List<DurationTrigger>();

		/// <summary>
		/// This must stay a class. Update changes timeLeft through the local copy it takes from the
		/// list, and as a struct only that copy would change, so the entry would never expire.
		/// </summary>
		private class DurationTrigger
		{
			public ParticleId id;
			public Vector2 pos;
			/// <summary>
			/// Seconds left, lowered by the frame's elapsed seconds on each Update.
			/// </summary>
			public float timeLeft;

			public DurationTrigger(ParticleId id, Vector2 pos, float timeLeft)
			{
				this.id = id;
				this.pos = pos;
				this.timeLeft = timeLeft;
			}
		}

		/// <summary>
		/// Each region builds an effect with one emitter. The emitter's arguments are the particle
		/// capacity, the particle lifetime and the spawn profile.
		/// </summary>
		public void ParticleInit()
		{
			particleRenderer = new SpriteBatchRenderer();

			#region Boss Trail
			// Releases one particle per trigger at speed 0, so it stays where it was fired. Over
			// 0.3 s it grows from 300 to 350 while its opacity fades from 0.5 to 0, leaving a
			// fading copy behind.
			var bt = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(100, TimeSpan.FromSeconds(0.3), Profile.Point())
					{
						Texture = Textures.boss,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(0, 0),

							// Start quantity, tot.
							Quantity = 1,

							// Start scale, %.
							Scale = new RangeF(300.0f, 300.0f),

							// Start rotation, rad.
							Rotation = new RangeF(0, 0),

							// Start colour.
							Colour = new ColourRange(new Colour(0, 1.0f, 0.2f), new Colour(0, 1.0f, 0.2f))
						},
						Modifiers = new IModifier[]
						{
							new ScaleInterpolator2 { InitialScale = new Vector(300.0f, 300.0f), FinalScale = new Vector(350.0f, 350.0f) },
							new OpacityInterpolator2 { InitialOpacity = 0.5f, FinalOpacity = 0 },
						}
					}
				}
			};
			particleEffects.Add(ParticleId.BossTrail, bt);
			#endregion

			#region Blood Splatter
			// Releases 30 particles per trigger outward from a circle of radius 32, and drag slows
			// them down. With a capacity of 5000 and a 1 s lifetime, about 166 triggers (5000 /
			// 30) can be alive at once.
			var bs = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(5000, TimeSpan.FromSeconds(1), Profile.Circle(32, Profile.CircleRadiation.Out))
					{
						Texture = Textures.p_circle,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
                            // Start speed, tot/s.
                            Speed = new RangeF(40.0f, 50.0f),

							// Start quantity, tot.
							Quantity = 30,

							// Start scale, %.
							Scale = new RangeF(25.0f, 30.0f),

							// Start rotation, rad.
							Rotation = new RangeF(0, 0),

							// Start colour.
							Colour = new ColourRange(new Colour(0, 1.0f, 0.3f), new Colour(0, 1.0f, 0.4f))
						},
						Modifiers = new IModifier[]
						{
							new OpacityInterpolator2 { InitialOpacity = 1.0f, FinalOpacity = 0.5f },
							new DragModifier { Density = 0.1f, DragCoefficient = 2.0f },
						}
					}
				}
			};
			particleEffects.Add(ParticleId.BloodSplatter, bs);
			#endregion

			#region Blood Splatter Green
			// Same shape as the splatter above, but with more, smaller and slower particles. At 80
			// per trigger, only about 62 triggers (5000 / 80) fit inside the 1 s lifetime.
			var bsG = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(5000, TimeSpan.FromSeconds(1), Profile.Circle(32, Profile.CircleRadiation.Out))
					{
						Texture = Textures.p_circle,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(30.0f, 40.0f),

							// Start quantity, tot.
							Quantity = 80,

							// Start scale, %.
							Scale = new RangeF(10.0f, 20.0f),

							// Start rotation, rad.
							Rotation = new RangeF(0, 0),

							// Start colour.
							Colour = new ColourRange(new Colour(120, 1.0f, 0.25f), new Colour(120, 1.0f, 0.3f))
						},
						Modifiers = new IModifier[]
						{
							new OpacityInterpolator2 { InitialOpacity = 1.0f, FinalOpacity = 0.5f },
							new DragModifier { Density = 0.1f, DragCoefficient = 2.0f },
						}
					}
				}
			};
			particleEffects.Add(ParticleId.BloodSplatterGreen, bsG);
			#endregion

			#region Teleport
			// Releases 3 particles per trigger spread across a 64 by 64 box. They fade from 0.75
			// to 0 within 0.2 s.
			var te = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(5000, TimeSpan.FromSeconds(0.2), Profile.BoxFill(64.0f, 64.0f))
					{
						Texture = Textures.p_beam,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(1.0f, 5.0f),

							// Start quantity, tot.
							Quantity = 3,

							// Start scale, %.
							Scale = new RangeF(50, 100.0f),

							// Start rotation, rad.
							Rotation = new RangeF(0, 0),

							// Start colour.
							Colour = new ColourRange(new Colour(180, 0.5f, 0.5f), new Colour(180, 1.0f, 0.5f))
						},
						Modifiers = new IModifier[]
						{
							new OpacityInterpolator2 { InitialOpacity = 0.75f, FinalOpacity = 0.0f },
						}
					}
				}
			};
			particleEffects.Add(ParticleId.Teleport, te);
			#endregion

			#region Sword Attack
			// Releases one particle with a random starting angle in the range 0 to 2π, spinning at
			// RotationRate 2. It has no opacity modifier, so it stays at full opacity until its
			// 0.1 s lifetime ends.
			var ht = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(1000, TimeSpan.FromSeconds(0.1), Profile.BoxFill(64, 64))
					{
						Texture = Textures.p_beam,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(10f, 100),

							// Start quantity, tot.
							Quantity = 1,

							// Start scale, %.
							Scale = new RangeF(75f, 75f),

							// Start rotation, rad.
							Rotation = new RangeF(0, MathHelper.TwoPi),

							// Start colour.
							Colour = new ColourRange(new Colour(240, 0.5f, 0.3f), new Colour(240, 1f, 0.5f))
						},
						Modifiers = new IModifier[]
						{
							new RotationModifier { RotationRate = 2f }
						}
					}
				}
			};
			particleEffects.Add(ParticleId.SwordAttack, ht);
			#endregion

			#region Sprint
			// The release parameters set no scale. The ScaleInterpolator2 sets it, shrinking the
			// still ring from 64 to 32 over 0.3 s at opacity 0.1.
			var sp = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(5000, TimeSpan.FromSeconds(0.3), Profile.Point())
					{
						Texture = Textures.p_ring,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters()
						{
							Speed = 0f,
							Quantity = 1,
							Rotation = 0,
							Colour = new ColourRange(new Colour(240, 1.0f, 0.5f), new Colour(240, 1.0f, 0.5f)),
							Opacity = 0.1f
						},
						Modifiers = new IModifier[]
						{
							new ScaleInterpolator2 { InitialScale = new Vector(64f, 64f), FinalScale = new Vector(32f, 32f) }
						}
					}
				}
			};
			particleEffects.Add(ParticleId.Sprint, sp);
			#endregion

			#region Heal
			// Releases 20 slow particles across a 64 by 64 box, and LinearGravityModifier pulls
			// them along Axis.Up with strength 50.
			var he = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(5000, TimeSpan.FromSeconds(1), Profile.BoxFill(64, 64))
					{
						Texture = Textures.p_heal,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(0.0f, 10.0f),

							// Start quantity, tot.
							Quantity = 20,

							// Start scale, %.
							Scale = new RangeF(10.0f, 20.0f),

							// Start rotation, rad.
							Rotation = 0,

							// Start colour.
							Colour = new ColourRange(new Colour(120, 1.0f, 0.24f), new Colour(120, 1.0f, 0.5f))
						},
						Modifiers = new IModifier[]
						{
							new LinearGravityModifier { Direction = Axis.Up, Strength = 50 },
						}
					}
				}
			};
			particleEffects.Add(ParticleId.Heal, he);
			#endregion

			#region Healing Circle
			// A single large, faint particle with no modifiers and a 0.1 s lifetime. It stays on
			// screen only if it is triggered again, for example by the timed Trigger overload.
			var hr = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(1000, TimeSpan.FromSeconds(0.10f), Profile.Point())
					{
						Texture = Textures.p_circle,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = 0f,

							// Start quantity, tot.
							Quantity = 1,

							// Start scale, %.
							Scale = 400f,

							// Start rotation, rad.
							Rotation = 0,

							// Start colour.
							Colour = new ColourRange(new Colour(120, 1f, 0.24f), new Colour(120, 1f, 0.5f)),
							Opacity = 0.1f
						}
					}
				}
			};
			particleEffects.Add(ParticleId.HealingCircle, hr);
			#endregion

			#region Warning Circle
			// Same pattern as the healing circle, but with saturation 0 and opacity 0.2.
			var wr = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(1000, TimeSpan.FromSeconds(0.10f), Profile.Point())
					{
						Texture = Textures.p_circle,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = 0f,

							// Start quantity, tot.
							Quantity = 1,

							// Start scale, %.
							Scale = 500f,

							// Start rotation, rad.
							Rotation = 0,

							// Start colour.
							Colour = new ColourRange(new Colour(0, 0f, 0.50f), new Colour(0, 0f, 0.50f)),
							Opacity = 0.2f
						}
					}
				}
			};
			particleEffects.Add(ParticleId.WarningCircle, wr);
			#endregion

			#region Burning Circle
			// Releases 50 particles per trigger inside a circle of radius 250 with
			// CircleRadiation.None. Each has a random angle and a colour drawn from the hue range.
			var br = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(5000, TimeSpan.FromSeconds(0.3f), Profile.Circle(250f, Profile.CircleRadiation.None))
					{
						Texture = Textures.p_boom,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(10f, 50f),

							// Start quantity, tot.
							Quantity = 50,

							// Start scale, %.
							Scale = new RangeF(5f, 25f),

							// Start rotation, rad.
							Rotation = new RangeF(0, MathHelper.TwoPi),

							// Start colour.
							Colour = new ColourRange(new Colour(28, 1f, 0.5f), new Colour(60, 1f, 0.5f)),
							Opacity = 0.5f
						}
					}
				}
			};
			particleEffects.Add(ParticleId.BurningCircle, br);
			#endregion

			#region Skull Mark
			// Releases one skull per trigger outward from a circle of radius 32, with a random
			// angle in the range 0 to 2π.
			var sm = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(1000, TimeSpan.FromSeconds(0.3f), Profile.Circle(32f, Profile.CircleRadiation.Out))
					{
						Texture = Textures.p_skull,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(10f, 50f),

							// Start quantity, tot.
							Quantity = 1,

							// Start scale, %.
							Scale = new RangeF(24f, 32f),

							// Start rotation, rad.
							Rotation = new RangeF(0, MathHelper.TwoPi),

							// Start colour.
							Colour = new ColourRange(new Colour(0, 1f, 0.35f), new Colour(0, 1f, 0.5f)),
							Opacity = 1.0f
						}
					}
				}
			};
			particleEffects.Add(ParticleId.SkullMark, sm);
			#endregion

			#region Bullet Trail
			// Has the largest capacity, 20000. At 10 particles per trigger and a 0.5 s lifetime,
			// up to 2000 triggers can be alive at once.
			var bu = new ParticleEffect()
			{
				Emitters = new[]
				{
					new Emitter(20000, TimeSpan.FromSeconds(0.5), Profile.Circle(4.0f, Profile.CircleRadiation.Out))
					{
						Texture = Textures.pixel,
						BlendMode = BlendMode.Alpha,
						Parameters = new ReleaseParameters
						{
							// Start speed, tot/s.
							Speed = new RangeF(3f, 20f),

							// Start quantity, tot.
							Quantity = 10,

							// Start scale, %.
							Scale = 1.0f,

							// Start rotation, rad.
							Rotation = 0f,

							// Start colour.
							Colour = new ColourRange(new Colour(240, 1.0f, 0.5f), new Colour(0, 1.0f, 0.5f)),
							Opacity = 1.0f
						}
					}
				}
			};
			particleEffects.Add(ParticleId.BulletTrail, bu);
			#endregion
		}

		/// <summary>
		/// Fires the effect once at (x, y) straight away.
		/// </summary>
		public void Trigger(ParticleId particle, float x, float y)
        {
			particleEffects[particle].Trigger(new Vector(x, y));
        }

		/// <summary>
		/// Nothing fires here. The next Update fires the effect, and it keeps firing once per
		/// Update until the duration is used up. For example, 0.5 s with 0.25 s frames fires twice.
		/// A duration of zero or less fires exactly once.
		/// </summary>
		public void Trigger(ParticleId particle, float x, float y, float triggerDuration)
		{
			triggerList.Add(new DurationTrigger(particle, new Vector2(x, y), triggerDuration));
		}

		/// <summary>
		/// Effects advance before the queued triggers fire, so particles released in this call are
		/// first moved on the next Update.
		/// </summary>
		public void Update(GameTime gameTime)
        {
            foreach (var p in particleEffects.Values)
            {
                p.Update((float) gameTime.ElapsedGameTime.TotalSeconds);
			}

			// Uses an index loop because a foreach would throw when the list changes. After
			// Remove, i-- steps back so the next entry, which has moved into slot i, is not
			// skipped.
			for (int i = 0; i < triggerList.Count; i++)
			{
				var t = triggerList[i];
				// Calls the three-argument overload, which fires at once instead of queuing again.
				Trigger(t.id, t.pos.X, t.pos.Y);
				// Subtracts only after firing, so every entry fires at least once.
				t.timeLeft -= (float)gameTime.ElapsedGameTime.TotalSeconds;
				if (t.timeLeft <= 0f)
				{
					// DurationTrigger does not override Equals, so Remove matches by reference and
					// takes out exactly this entry.
					triggerList.Remove(t);
					i--;
				}
			}
        }

        /// <summary>
        /// Draws one effect. A caller wanting every effect must call this once for each id.
        /// </summary>
        public void Draw(ParticleId particle, GameTime gameTime)
        {
            particleRenderer.Draw(particleEffects[particle], Global.sb);
        }
    }
}
