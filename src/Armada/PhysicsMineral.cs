/*
 * A free-moving mineral driven by a PhysicsBody: each update adds gravity to its vertical velocity
 * while it is falling, moves by velocity times dt, and raises OnCollision for each Buildable in
 * its current grid cell. Start gives it a BasicRenderer.
 */
using Microsoft.Xna.Framework;
using ArmadaData;
using Armada.Graphics.EntityRenderers;
using Armada.Graphics;

namespace Armada
{
	public class PhysicsMineral : GameplayEntity
	{
		private static ActionRouter _actions = new ActionRouter();
		public override ActionRouter Actions { get { return _actions; } }
		public static void InitClass()
		{
			GameplayEntity.InitClass(_actions);
		}

		public PhysicsMineral()
		{
			_positionComponent = new PhysicsBody( this );
		}

		public override Entity Clone( World newWorld )
		{
			PhysicsMineral clone = new PhysicsMineral();
			clone.OnCreate( newWorld, GetData() );
			return clone;
		}

		public override void PostLoad()
		{
			base.PostLoad();
		}

		public void OnCreate( World world, MineralData d, FPoint spawnPos )
		{
			base.OnCreate( world, d );
			WorldPosition = spawnPos;
		}

		public void OnCreateGhost( World world, MineralData d, FPoint spawnPos )
		{
			base.OnCreateGhost( world, d, null );
			WorldPosition = spawnPos;
		}

		public override void Start()
		{
			base.Start();
			Renderer = new BasicRenderer( this );
		}

		public override void Spawn()
		{
			base.Spawn();
		}

		public override void Update( FInt dt )
		{
			base.Update(dt);

			var vel = Velocity;

			if ( IsFalling() )
			{
				// Velocity changes before the move, so with dt 0.5 and Gravity 4 the Y velocity
				// grows by 2 and this frame's step uses the new value.
				vel.Y += dt * GetData().Gravity;
			}

			Velocity = vel;
			MoveTo(WorldPosition + Velocity * dt);

			// Detect overlaps with buildables
			var entities = _world.GetEntitiesAtGridPosition( GridPosition );
			// The event fires on every update for as long as the overlap lasts, once for each
			// overlapping Buildable.
			foreach (var e in entities)
			{
				if ( e != this && e is Buildable )
				{
					ExecuteEvent( EventType.OnCollision, e );
				}
			}
		}
	}
}
