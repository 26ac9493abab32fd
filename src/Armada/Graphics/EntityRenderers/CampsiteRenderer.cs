/*
 * Animates and draws a campsite mineral entity based on the structure standing on its grid cell.
 * Each Update looks up that structure and latches whether a cabin or some other structure has ever
 * stood there. From those flags and the remaining minerals it picks animations for the main sprite
 * and the spit sprite. Draw shows billboards only while a covered tile is visible to the team, and
 * it mirrors the live animations onto the team's ghost copy. DrawGhost and DrawGhostDecal draw
 * only while no covered tile is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;

namespace Armada.Graphics.EntityRenderers
{
	public sealed class CampsiteRenderer : MineralRenderer
	{
        /// <summary>
        /// Both flags only ever become true, so later frames still know a cabin or other structure
        /// once stood here after it is gone; a non-cabin structure takes precedence over a cabin.
        /// </summary>
        private bool _hasBeenBuilt, _hasHadCabin;
		private Structure _campsite;
		internal string LastSeenSpitAnim, LastSeenBaseAnim;

        private List<EntitySpriteBatcher.DrawSprite>[] _cachedSpriteList;

		public CampsiteRenderer(DrawableEntity ent)
			: base(ent)
		{
		}

		public override void Update(FInt dt)
		{
			base.Update(dt);
            _campsite = _entity.World.GetStructure(Entity.GridPosition);
			if (_campsite != null)
			{
				if (_campsite.GetData() == DataSet.Active.CabinData)
				{
					_hasHadCabin = true;
				}
				else
				{
					_hasBeenBuilt = true;
				}
			}

            bool canTryFarm = false;
            string anim = "";
            string spitAnim = "";

			// No structure ever gives claimed/claimed, and a standing cabin gives idle/idle. A
			// vanished cabin shows claimed, and a built structure shows active, or dead once it is
			// gone; these last cases let the spit show mineral progress.
			if (!_hasBeenBuilt)
			{
				if (_hasHadCabin)
				{
					if (_campsite != null)
					{
						anim = spitAnim = "idle";
					}
					else
					{
                        canTryFarm = true;
						anim = "claimed";
					}
				}
				else
				{
					anim = spitAnim = "claimed";
				}
			}
			else
			{
                canTryFarm = true;
				if (_campsite == null)
				{
					anim = "dead";

				}
					else
				{
					anim = "active";
				}
			}
                
            if (canTryFarm)
            {
                // Zero minerals overrides the progress animation.
                if (Entity.Minerals == 0)
                {
                    spitAnim  = "dead";
                }
                else
                {
                    spitAnim = "active" + GetFarmProgress();
                }
            }

            SetAnimation(anim, spitAnim);
		}

       
       
		/// <summary>
		/// Sprites[0] is the main sprite and Sprites[1] the spit, so the entity needs at least two
		/// sprites; both are re-played from 0 on every Update.
		/// </summary>
		private void SetAnimation(string anim, string spitAnim)
		{
			AnimatedSprite mainAnim = Entity.Sprites[0];
			AnimatedSprite spitAnimSprite = Entity.Sprites[1];

			mainAnim.PlayAnimation(anim, 0);
            spitAnimSprite.PlayAnimation(spitAnim, 0);
		}

		public override void Draw(Team team)
		{
			base.Draw(team);

			bool hasBeenSeen = false;
			bool isVisible = false;

            // Stops at the first visible tile; an explored tile alone sets hasBeenSeen, but
            // drawing still needs a visible tile.
            foreach (Point2 t in Entity.GetData().Tiles)
            {
                if (Entity.World.GetVisible(team, Entity.GridPosition + t))
                {
                    isVisible = true;
                    hasBeenSeen = true;
                    break;
                }

                if (!hasBeenSeen && Entity.World.GetExplored(team, Entity.GridPosition + t))
                {
                    hasBeenSeen = true;
                }
            }

			if (!hasBeenSeen || !isVisible)
			{
				return;
			}

			if (isVisible && team != null)
			{
				// Keeps the team's ghost copy playing the live decal and billboard animations,
				// which requires a first decal and billboard on both entities.
				GameplayEntity ghostStructure = team.GhostStructures.GetValueOrDefault(Entity.EntityId);
				if (ghostStructure != null)
				{
					ghostStructure.SpriteDecals.First().PlayAnimation(Entity.SpriteDecals.First().Animation, 0);
					ghostStructure.SpriteBillboards.First().PlayAnimation(Entity.SpriteBillboards.First().Animation, 0);
				}
			}

            foreach (AnimatedSprite sprite in Entity.SpriteBillboards)
            {
                DrawSprite (CameraTeam(team), sprite, Color.White);
            }
		}

		public override void DrawGhostDecal(Team team)
		{
			if (!IsOnScreen)
			{
				return;
			}

            // The ghost decal is drawn only when every tile is fogged and some tile has been
            // explored; any visible tile means the live sprite is drawn instead.
            foreach (Point2 t in Entity.GetData().Tiles)
            {
                if (Entity.World.GetVisible(team, Entity.GridPosition + t))
                {
                    return;
                }
            }
            if (!Entity.GetData().Tiles.Any(t => Entity.World.GetExplored(team, Entity.GridPosition + t)))
            {
                return;
            }
               

            foreach (AnimatedSprite sprite in Entity.SpriteDecals)
            {
                // The final sort value is 12 times the draw height, minus the frame height, plus
                // the pivot's Y.
                sprite.QueueSprite(EntitySpriteBatcher.SpriteType.Decal, CameraTeam(team), Entity.World.GetWorldPixelPosition(_entity.DrawPosition), 0, Color.White, Color.White, Vector2.One, sprite.SpriteData.DrawElevation, (int)(2 * Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + sprite.SpriteData.Pivot.ToVector().Y));
            }
		}

		public override void DrawGhost(Team team)
		{
			// Runs the base Draw rather than DrawGhost, then draws billboards when no covered tile
			// is visible; unlike DrawGhostDecal, it does not check that a tile was explored.
			base.Draw(team);

            foreach (Point2 t in Entity.GetData().Tiles)
            {
                if (Entity.World.GetVisible(team, Entity.GridPosition + t))
                {
                    return;
                }
            }

            foreach (AnimatedSprite sprite in Entity.SpriteBillboards)
            {
                DrawSprite (CameraTeam(team), sprite, Color.White);
            }
		}

        /// <summary>
        /// Scales remaining minerals into sixths of the starting amount: 50 of 100 gives 6*50/100 =
        /// 3, and a full stock gives 6, which is clamped to 5.
        /// </summary>
        private FInt GetFarmProgress()
        {
            return ((FInt)Math.Min(5, (int)(6 * Entity.Minerals / Entity.GetData().StartingMinerals)));
        }
	}
}
