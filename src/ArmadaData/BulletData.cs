using System;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;

namespace ArmadaData
{
	/// <summary>
	/// Projectile definition. Lifetime and Range are derived from each other through Speed.
	/// </summary>
	public class BulletData : EntityData
	{
		// the amount of time the bullet should exist before being killed by the system.
        public FInt Lifetime = 0;

		// lifetime is calculated using this.
        public FInt Speed = -1;

		// same as Speed, but in the Y-axis.
        //  set to 0 for standard lofting trajectory.
        public FInt VerticalFireSpeed = 0;

		// this and Speed make up the formula for calculating the lifetime -- Range / Speed
        public FInt Range = 0;

        /// <summary>
        /// prevents self damage, allows intersections with enemy structures and reduces amount of piercing
        /// </summary>
		public bool AllowFriendlyFire;

		// the bullet follows the targetted entity.
        public bool Homing;

		// the bullet's damage decreases over the course of its life.
        public bool AttenuateLifetime;

        // The bullet is removed if the units parent unit is removed (like a death).
        public bool RemoveOnParentDeath;

        public static BulletData GetData(string dataName)
        {
            return DataSet.Active.GetData<BulletData>(dataName);
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // With no lifetime, it becomes Range / Speed: range 10 at speed 5 gives 2. Otherwise a
            // missing range becomes Speed * Lifetime. With the default Speed of -1 and positive
            // Range, the lifetime comes out negative.
            if (Lifetime <= 0 && Speed != 0.0f)
            {
                Lifetime = Range / Speed;
            }
            else if (Range <= 0)
            {
                Range = Speed * Lifetime;
            }
        }

        public override void LoadPostContent(ContentManager content)
        {
            base.LoadPostContent(content);
        }
    }
}
