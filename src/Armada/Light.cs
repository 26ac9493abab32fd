/*
 * A drawable light that sits at a fixed sprite elevation, may get a random horizontal flip and,
 * when its lifetime is positive, removes itself once that time has passed. Start attaches a
 * LightRenderer, and Spawn derives the grid cell from the world position.
 */
using ArmadaData;
using Armada.Graphics.EntityRenderers;
using Microsoft.Xna.Framework;

namespace Armada
{
	public class Light : DrawableEntity
	{
		public FInt Scale = 1;
		public FInt Rotation = 0; 
		public int Layer;
		public FInt Lifetime;
		public bool Flip;

		public LightData GetData()
		{
			return _data as LightData;
		}

		public static Light Create( LightData data, World world )
		{
			Light ret = new Light();
			ret.OnCreate(world, data);
			return ret;
		}

		public Light() {}

		public override Entity Clone( World newWorld )
		{
			Light clone = new Light();
			clone.OnCreate( newWorld, GetData(), WorldPosition );
			return clone;
		}

		public void OnCreate( World world, LightData data, FPoint worldPos )
		{
			base.OnCreate( world, data );

			Timer = 0;
			Lifetime = GetData().Lifetime;
			if ( World.Random != null )
			{
				World.Random.Next( GetData().LifetimeVariance );
				// Next(0, 2) returns 0 or 1, so about half the lights are flipped; with no random
				// source Flip keeps its current value.
				Flip = World.Random.Next(0, 2) == 0;
			}
			WorldPosition = worldPos;
		}

		public override void PostLoad()
		{
			base.PostLoad();
			foreach ( var s in Sprites )
			{
				s.SpriteData.DrawElevation = 0.002f;
			}
		}

		public override void Start()
		{
			base.Start();
			
			Renderer = new LightRenderer(this);
		}

		public override void Spawn()
		{
			base.Spawn();

			GridPosition = _world.GetGridPosition(WorldPosition);
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);
			// A Lifetime of zero or less never expires; with Lifetime 3 and dt 1 the light is
			// removed on its third update.
			if ( Lifetime > 0 )
			{
				Timer += dt;
				if ( Timer >= Lifetime )
					Remove();
			}
		}
	}
}
