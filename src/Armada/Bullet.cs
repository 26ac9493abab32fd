/*
 * Bullets move each tick under their own velocity, gain gravity unless homing, clamp to the
 * visible terrain and bounce off it, and count down a lifetime before dying. Their effects run as
 * events through a router shared by the class, which InitClass fills with the spawn-unit and
 * attenuated-impulse handlers, so InitClass must run before those actions are dispatched. Contact
 * hits reach a bullet through Collide. A homing bullet with a live target skips contact collision
 * and strikes that target when its lifetime runs out. Die fires the OnDeath event before removing
 * the bullet.
 */
using System;
using System.Linq;
using ArmadaData;
using Armada.Graphics.EntityRenderers;

namespace Armada
{
	/// <summary>
	/// Incorporeal projectiles of varying speed and acceleration - rockets, cannons, waves, and so on.
	/// </summary>
	public class Bullet : GameplayEntity
	{
		/// <summary>
		/// One router shared by every bullet; InitClass adds its handlers, so they belong to the
		/// class, not to each instance.
		/// </summary>
		private static Entity.ActionRouter _actions = new Entity.ActionRouter();

		public FInt LifeRemaining;
		public EntityReference<Entity> Target;
		public FInt DamageOnCollision;

		/// <summary>
		/// Share of downward speed kept, reversed, when a bullet hits the ground: a fall at -4
		/// rebounds at 2.
		/// </summary>
		private static FInt _bulletBounce = FInt.Create(0.5f);

		public EntityReference<GameplayEntity> Origin;

		public BulletData GetData()
		{
			return _data as BulletData;
		}

		[System.Xml.Serialization.XmlAttribute]
		public override int PlayerIndex { get; set; }

		public override Entity.ActionRouter Actions
		{
			get { return _actions; }
		}

		public static void InitClass()
		{
			InitClass( _actions );

			_actions.ActionHandlers.Add( ActionType.SpawnUnit, EventSpawnUnit );
			_actions.ActionHandlers.Add( ActionType.ImpulseAttenuated, EventImpulseAttenuated );
		}

		public virtual ActionFunction GetActionHandler( ActionType a )
		{
			return Actions.ActionHandlers[a];
		}

		public void OnCreate( World world, BulletData data, GameplayEntity origin, int faction, FPoint worldPos, FPoint velocity, GameplayEntity target, FInt lifetime, FInt damage )
		{
			OnCreate( world, data, faction );

			Angle = FInt.Atan2( velocity.Z, velocity.X );
			Velocity = velocity;
			Origin.Set(origin);
			// A nonzero vertical fire speed replaces the launch velocity's Y. With
			// AttenuateLifetime it is scaled by the given lifetime over the data lifetime, so
			// speed 10 with lifetime 1 against a data lifetime of 2 gives 5, keeping shortened
			// shots lower.
			if( GetData().VerticalFireSpeed != 0 )
			{
				if( GetData().AttenuateLifetime )
				{
					Velocity = new FPoint( Velocity.X, GetData().VerticalFireSpeed * lifetime / GetData().Lifetime, Velocity.Z );
				}
				else
				{
					Velocity = new FPoint( Velocity.X, GetData().VerticalFireSpeed, Velocity.Z );
				}
			}
			Target.Set( target );

			WorldPosition = worldPos;
			DamageOnCollision = damage;
			LifeRemaining = lifetime;
		}

		public override void Start()
		{
			base.Start();
            Renderer = new BasicRenderer(this);
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);

			// A bullet tied to its origin is removed at once, without the death event, when the
			// origin is gone, dead or being removed.
			if( GetData().RemoveOnParentDeath )
			{
				GameplayEntity orig = Origin.Get( World );
				if( orig == null || !orig.Alive || orig.IsRemoving() )
				{
					Remove();
					return;
				}
			}

			// Homing bullets get no gravity; their Y velocity is left as it was set.
			if( !GetData().Homing )
			{
			    Velocity = new FPoint( Velocity.X, Velocity.Y + GetData().Gravity * dt, Velocity.Z );
			}

			FPoint newPos = WorldPosition + Velocity * dt;

			// The ground test uses the terrain height at the current position, not at newPos.
			FInt elevation = _world.GetVisibleElevation(WorldPosition);
		    if (newPos.Y < elevation)
		    {
		        newPos.Y = elevation;
                ExecuteEvent(EventType.OnLand);

		        // Only a falling bullet bounces; the clamp to the surface happens either way.
		        if (Velocity.Y < 0)
		        {
		            Velocity = new FPoint(Velocity.X, -Velocity.Y * _bulletBounce, Velocity.Z);
		        }
		    }
		    
			WorldPosition = newPos;

			LifeRemaining -= dt;
			// The Alive check keeps an already-dead bullet from dying again as its life keeps
			// dropping.
			if( Alive && LifeRemaining <= 0 )
			{
				// A homing bullet hits its target on expiry instead of on contact, unless the
				// target is an Actor that is not vulnerable; it then dies either way.
				if( GetData().Homing )
				{
					bool explode = true;
					GameplayEntity target = Target.Get<GameplayEntity>( _world );
					if( target is Actor && !(target as Actor).IsVulnerable() )
					{
						explode = false;
					}
					if( explode )
					{
						ExecuteEvent( EventType.OnCollision, DamageOnCollision, target );
					}
				}
				Die( null, ArmadaData.WeaponData.DamageType.ENVIRONMENT );
			}
		}

		public override void Die(GameplayEntity from, WeaponData.DamageType damageType)
		{
			// The target may resolve to null; OnDeath still fires with it.
			Entity target = Target.Get( _world );
			ExecuteEvent( EventType.OnDeath, DamageOnCollision, target );

			Remove();
			Alive = false;
		}

		public bool Collide( GameplayEntity other )
		{
			// Same-faction entities are skipped unless friendly fire is allowed, and an
			// invulnerable Actor is never hit. The return value tells the caller whether the
			// collision event fired.
			if( GetData().AllowFriendlyFire || other.Faction != Faction )
			{
				if( other is Actor && !(other as Actor).IsVulnerable() )
				{
					return false;
				}
				if( other.IsColliding( this ) )
				{
				    ExecuteEvent(EventType.OnCollision, DamageOnCollision, other);
					return true;
				}
			}
			return false;
		}

		public bool CanCollide()
		{
			// Homing bullets with a resolvable target are left out of contact collision because
			// Update delivers their hit on expiry.
			if( GetData().Homing && Target.Get( _world ) != null )
			{
				return false;
			}
			return GetData().Collide;
		}

		/// <summary>
		/// Pushes the target horizontally along the bullet's XZ heading, scaled by the action value
		/// and by how far the target lies from the bullet's origin. With Range 4 and a distance of
		/// 3 the factor is 1 - 3/4 = 0.25, and at or beyond Range it is 0. If the origin no longer
		/// resolves, the factor stays 0 and the push is zero.
		/// </summary>
		private static void EventImpulseAttenuated( Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, Entity target )
		{
		    var bullet = e as Bullet;
			if( !( target is DrawableEntity ) )
			{
				return;
			}

			FPoint dir = bullet.Velocity;
			dir.NormalizeXZ();
			dir.Y = 0;

			FInt attenuation = 0;
			var attacker = bullet.Origin.Get<GameplayEntity>(e.World);
			if ( attacker != null )
			{
				attenuation = FInt.Max(FIntConst.Zero, FIntConst.OneF - ((target as GameplayEntity).WorldPosition - attacker.WorldPosition).LengthXZ() / bullet.GetData().Range);
			}

			(target as DrawableEntity).ApplyImpulse( dir * ( f.Value ) * attenuation );
		}

		private void EventImpulse( ArmadaData.ActionData f, ArmadaData.FInt value, Entity target )
		{
			if( !( target is DrawableEntity ) )
			{
				return;
			}

			FPoint dir = Velocity;
			dir.NormalizeXZ();
			dir.Y = 0;

			(target as DrawableEntity).ApplyImpulse( dir * ( f.Value ) );
		}

		/// <summary>
		/// Spawns an Actor from the action's data at the bullet's position plus the action offset.
		/// It is owned by the bullet's player and gets the bullet as its last creation argument.
		/// </summary>
		protected static void EventSpawnUnit( Entity e, ArmadaData.ActionData f, ArmadaData.FInt value, GameplayEntity target )
		{
			Actor unit = new Actor();
			unit.OnCreate( e.World, ActorData.GetData( f.Data ), ( e as Bullet ).PlayerIndex, ( e as Bullet ).WorldPosition + f.Offset, e );
			unit.Spawn();
		}
	}
}
