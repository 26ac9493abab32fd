/*
 * Entity data for a weapon, covering timing, range, targeting and visual settings, plus an
 * optional attached bullet. LoadContent loads that bullet under a derived name and fills in its
 * speed when the data leaves it unset. LoadPostContent then forwards to the bullet.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using ArmadaData;

namespace ArmadaData
{
    public class WeaponData : EntityData
    {
        //ATTACHABLE bullets (lightning, damage beams, spread)
        public BulletData Bullet;
        //Timing
        public FInt ActiveTime;
        public FInt CastTime;
        public FInt MovementCooldown = 0;
        public FInt CoolDown;
        public FInt CoolDownMax;
        public FInt CoolDownWarmUpTime;
        public FInt CooldownWarmDownTime;
        public FInt IdleTime;
        public FInt ReloadTime;
        //Shooting
        public int ClipSize = 1;

        public FInt SpreadRange; //how far bullets can deviate from aiming directly at the target
        //Other
        public bool UseDps = true;
        public bool RequiresUnstealth = true;
        public bool RequiresSiege;

        public bool RequiresReservation = true;
        public bool RequiresTarget;
        public bool MustLand;
        public bool MustUncloakWhileAttacking;
        public bool FreezeMovement = true;

        public FInt FiringMovementSpeed = -1;

        public FInt AttackRange = -1;
        public FInt FocusRange;
        public int AggroRange;
        public FInt BulletSpread;
        public bool AimAtTileCenter;
        public bool AimAtClosestTile;
        public bool AllowRetarget = true;
        public bool AimAtTarget = true;
        public bool DamageAllTargetsWithinRange;

        public bool CanAdjustSimulationSpeed = true;

        [XmlArrayItem("Target")]
        public DataList<TargetType> ValidTargets = new DataList<TargetType>();

        //Visual
        public bool HasAltFire;

        public DataReference<DecalData> TargetDecal;
        
        public bool DoNotAdjustReloadSpeed = false;
        
        public static WeaponData GetData(string dataName)
        {
            return DataSet.Active.GetData<WeaponData>(dataName);
        }

        /// <summary>
        /// Returns false for every weapon, replacing whatever the EntityData implementation
        /// returns.
        /// </summary>
        public override bool IsSimulatedObject()
        {
            return false;
        }

        /// <summary>
        /// Explicit numbers fix each member's value, so adding or reordering members does not
        /// change existing ones.
        /// </summary>
        public enum DamageType
        {
            BULLET		= 0,
            CRIT	    = 1,
            MELEE		= 2,
            EXPLOSION	= 3,
            GAS			= 4,
            FIRE		= 5,
            POISON		= 6,
            RICOCHET	= 7,
            HEAL		= 8,
            BARBEDWIRE	= 9,
            ENVIRONMENT	= 10,
            FREEZING    = 11,
            MEDIC   = 12,
        }

        /// <summary>
        /// Every member except None is a distinct power of two, starting at 2, so values can be
        /// combined with bitwise OR and tested with AND. NewStructure is 2048.
        /// </summary>
        public enum TargetType
        {
            None = 0,
            Structure = 1 << 1, // 2
            Actor = 1 << 2, // 4
            Commander = 1 << 3, // 8
            Cloaked = 1 << 4, // 16
            Flying = 1 << 5, // 32
            Ground = 1 << 6, // 64
            Garrisoned = 1 << 7, //128
            BarbedWire = 1 << 8, //256
            Burrowed = 1 << 9, // 512
            Buried = 1 << 10,  //1024
            NewStructure = 1 << 11
        }

        public override void LoadContent(ContentManager content, GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            if (Bullet != null)
            {
                // The bullet loads under the weapon's name plus a suffix; for example, a weapon
                // named rifle loads its bullet as rifle_bullet.
                Bullet.LoadContent(content, graphicsDevice, name + "_bullet", set);
                // Speed is derived only when it is unset (zero or less), Lifetime is nonzero and
                // Range is positive. For example, Range 10 with Lifetime 2 gives Speed 5.
                if (Bullet.Speed <= 0 && Bullet.Lifetime != 0 && Bullet.Range > 0)
                {
                    Bullet.Speed = Bullet.Range / Bullet.Lifetime;
                }
                else if (Bullet.Speed <= 0)
                {
                    // An unset Speed that cannot be derived is set to -1; a positive Speed set in
                    // data is kept.
                    Bullet.Speed = -1;
                }
            }
        }

        /// <summary>
        /// Forwards post-content loading to the bullet, if there is one, without calling the base
        /// method.
        /// </summary>
        public override void LoadPostContent(ContentManager content)
        {
            if (Bullet != null)
            {
                Bullet.LoadPostContent(content);
            }
        }
    }
}
