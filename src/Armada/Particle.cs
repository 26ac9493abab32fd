/*
 * Holds the state of one pooled particle. Init copies its ParticleData and randomizes scale,
 * mirroring, gravity, wind and lifetime, and clears the drawing cache so it is rebuilt. When the
 * data names a sprite, Init also takes an animated sprite from the world's sprite pool and
 * stretches its frame time so the first animation lasts the particle's whole lifetime. Remove
 * hands that sprite back by flagging it.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;
using Armada.Graphics;


namespace Armada
{
	public class Particle : PooledResourceItem
	{
		#region Variables

		private static NetRandom _random = new NetRandom();

		// Data
		public ParticleData Data;			// data

		public Vector3 Position;
		public Vector3 Velocity;

		public AnimatedSprite Sprite;
		public World _world;

		#endregion
		#region Private Variables

		// dynamic values, initialized from data but modified during the particle effect
		public float _lifeTimeTotal;
		public float _lifeTimer;
		public float _gravity;
		public float _windFriction;
		public float _scale;
		public Color? _tintMultiply;
		public SpriteEffects _effect;
		public bool _onGround;

		public bool[] _culled = new bool[5] { false, false, false, false, false };

		public bool _cacheDataInitialized;
		public Rectangle _cacheDestRect;        // cached destination rectangle for drawing
		public Rectangle _cacheReflectionRect;
		public Vector3 _cacheScreenRect;
		public Color _cacheColor;
		public float _cacheScale;
		public float _cacheAngle;
		public Point _cacheSize;
		public float _cacheDepth;

		#endregion


		#region Private Methods

		// Init values from particle data
		public void Init(World world, ParticleData d, Vector3 pos, Vector3 vel, Color? tintMultiply)
		{	
			Data = d;

			// Position/Velocity
			Position = pos;
			Velocity = vel;			
			_world = world;

			// LifeTime
			_lifeTimer = 0;
			_lifeTimeTotal = d.Lifetime;

			_tintMultiply = tintMultiply;
			_onGround = false;
			_cacheDataInitialized = false;

			_cacheAngle = 0.0f;
			_scale = 1.0f;

			// Scale varies only when ScaleVariation exceeds 1, giving a value in [1,
			// ScaleVariation); for example 1.5 yields 1.0 to 1.5.
			if (d.ScaleVariation > 1.0f)
			{
				// Set particle scale
				_scale = (float)_random.NextDouble() * (d.ScaleVariation - 1.0f) + 1.0f;
			}

			// Random mirror texture
			_effect = SpriteEffects.None;
			if (Data.RandomMirror)
			{
				if (_random.NextBool())
					_effect |= SpriteEffects.FlipHorizontally;
				if (_random.NextBool())
					_effect |= SpriteEffects.FlipVertically;
			}
				
			// Optionally vary gravity
			_gravity = Data.Gravity;
			// NextDouble is in [0, 1), so this adds a random fraction of the variation to the base
			// value; the same holds for wind and lifetime below.
			if (d.GravityVariation != 0.0f)
				_gravity += (float)_random.NextDouble() * d.GravityVariation;

			// Optional change wind factor
			_windFriction = Data.Wind;
			if (d.WindVariation != 0.0f)
				_windFriction += (float)_random.NextDouble() * d.WindVariation;

			// Optionally change lifetime			
			if (d.LifetimeVariation != 0.0f)
				_lifeTimeTotal += (float)_random.NextDouble() * d.LifetimeVariation;			

			// Pooled items are reused, so the flag must be cleared or a recycled particle would be
			// discarded at once.
			RemoveFlag = false;

			// Spawn Sprite
			if (Data.Sprite != null)
			{
				Sprite = _world.Sprites.Create();
				Sprite.Init(Data.Sprite, 0);				
				// The frame span is EndFrame minus StartFrame, and zero is raised to 1 so the
				// division below never divides by zero.
				var numFrames = Sprite.SpriteData.Animations.First().EndFrame - Sprite.SpriteData.Animations.First().StartFrame;
				if (numFrames == 0)
					numFrames = 1;
				// This uses the already varied lifetime. For example, a lifetime of 2.0 over 4
				// frames gives 0.5 per frame, so the animation ends with the particle.
				var overrideFrameTime = (FInt)(_lifeTimeTotal / numFrames);
				Sprite.OverrideFrameTime = true;
				Sprite.CustomFrameTime = overrideFrameTime;
				Sprite.PlayAnimation(Sprite.SpriteData.Animations.First().Name);

			}
			else
				Sprite = null;
		}

		/// <summary>
		/// The sprite belongs to the world's sprite pool, so it is only flagged here and not freed
		/// directly.
		/// </summary>
		public override void Remove()
		{
			if (Sprite != null)
				Sprite.RemoveFlag = true;
		}

		#endregion

	}

}
