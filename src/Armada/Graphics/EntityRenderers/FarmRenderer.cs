/*
 * Draws a farm tile as a 3x3 grid of crop sprites that vanish one by one as the tile's minerals
 * are harvested and grow taller as the farm structure's build progress rises. The constructor
 * derives a fixed per-tile layout from a generator seeded by grid position. Update reads the
 * structure on the neighboring HQ tile and the farm structure on this tile, advances build
 * progress and picks the decal animation. Draw copies that state into the team's ghost
 * FarmRenderer while the tile is visible, and DrawGhost and DrawGhostDecal replay the copy while
 * it is not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ArmadaData;
using NuclearWinter.UI;

namespace Armada.Graphics.EntityRenderers
{
  public sealed class FarmRenderer : MineralRenderer
  {
    /// <summary>
    /// Only read here: it drives the pulsing marker in DrawHUD and is copied onto the ghost
    /// renderer.
    /// </summary>
    public bool LocalFarmDestroyed;
    /// <summary>
    /// Starts at -1 and only changes when Update sees an HQ structure with a non-negative team
    /// index, so it keeps the last such index after that structure is gone.
    /// </summary>
    public int LocalFarmLastTeamIndex { get; private set; }
    
    private Structure _farm;
    private Structure _currentGristmill;
    /// <summary>
    /// Stays 0 until the farm structure is built, then rises by dt each Update, clamped at 1; Draw
    /// skips the crops while it is 0.
    /// </summary>
    private FInt _maxBuildProgress;
    /// <summary>
    /// Snapshot fields that the live renderer fills on the matching ghost, so the ghost keeps
    /// drawing what the team last saw.
    /// </summary>
    internal FInt LastSeenBuildProgress;
    internal FInt LastSeenFarmProgress;
    internal string LastSeenAnimationState;
    
    /// <summary>
    /// Index 0..2 into FarmAnims that picks this tile's idle and unclaimed variant.
    /// </summary>
    private int _farmType;
    private const int SubTileCountX = 3;
    private const int SubTileCountZ = 3;
    private bool _builtWindmill;
    private bool _triggeredParticles;
    /// <summary>
    /// Frame index per sub-tile, chosen once so each tile shows a fixed mix of crop frames.
    /// </summary>
    private int[,] SubTileFrames = new int[SubTileCountX, SubTileCountZ];
    /// <summary>
    /// Holds a permutation of 0..8; a sub-tile is drawn only while its number is below
    /// GetFarmProgress, so sub-tiles vanish in this shuffled order.
    /// </summary>
    private int[,] SubTileDestructionOrder = new int[SubTileCountX, SubTileCountZ];
        
    private enum FarmAnimation
    {
      idle,
      unclaimed,
      barren,
      deadpig,
      built,
      construction
    }

    /// <summary>
    /// Three variant tables indexed by _farmType; they differ only in the idle and unclaimed names.
    /// </summary>
    private static List<Dictionary<FarmAnimation, string>> FarmAnims = new List<Dictionary<FarmAnimation, string>>
    {
      new Dictionary<FarmAnimation, string>{
        {FarmAnimation.idle, "idle1" },
        {FarmAnimation.unclaimed, "unclaimed1"},  
        {FarmAnimation.barren, "barren"},
        {FarmAnimation.deadpig, "deadpig" },
        {FarmAnimation.built, "built" },
        {FarmAnimation.construction, "construction"}},
        new Dictionary<FarmAnimation, string>{
        {FarmAnimation.idle, "idle2" },
        {FarmAnimation.unclaimed, "unclaimed2"},  
        {FarmAnimation.barren, "barren"},
        {FarmAnimation.deadpig, "deadpig" },
        {FarmAnimation.built, "built" },
        {FarmAnimation.construction, "construction"}},
        new Dictionary<FarmAnimation, string>{
        {FarmAnimation.idle, "idle3" },
        {FarmAnimation.unclaimed, "unclaimed3"},  
        {FarmAnimation.barren, "barren"},
        {FarmAnimation.deadpig, "deadpig" },
        {FarmAnimation.built, "built" },
        {FarmAnimation.construction, "construction"}}};

    public FarmRenderer(DrawableEntity ent)
      : base(ent)
    {
      // All later draws come from this one generator in a fixed order, so reordering the calls
      // below reshuffles every tile's layout.
      Random rand = new Random(_entity.GridPosition.X + _entity.GridPosition.Z * 1000); //deterministic random for each tile
      _farmType = rand.Next(3);          
      var seqnce = from number in Enumerable.Range(0, SubTileCountX * SubTileCountZ)
                    select number;  
      // Ordering by random keys yields a shuffle of 0..8.
      List<int> ordering = seqnce.OrderBy(x => rand.Next()).ToList();
      LocalFarmLastTeamIndex = -1;

      for (int x = 0; x < SubTileCountX; x++)
        for (int z = 0; z < SubTileCountZ; z++)
        {
          // Frames come from the first billboard's animation count, so the entity needs at least
          // one billboard here.
          SubTileFrames[x, z] = rand.Next(0, ent.SpriteBillboards.First().SpriteData.Animations.Count);
          // Sub-tile (x, z) takes slot 3x+z; for example (2,1) reads ordering[7].
          SubTileDestructionOrder[x, z] = ordering[SubTileCountX * x + z];
        }
    }

    public override void Update(FInt dt)
    {
      base.Update(dt);
      // Reset every update so that a removed HQ or gristmill clears the windmill and ownership
      // state.
      _currentGristmill = null;
      Mineral hq = Entity.GetNeighboringHQ();
      _builtWindmill = false;
      bool hqInBuild = false;

      if (hq != null)
      {
        _currentGristmill = this.Entity.World.GetStructure(hq.GridPosition);
        if (_currentGristmill != null && _currentGristmill.BuildComplete)
        {
          _builtWindmill = true;
        }
        else if (_currentGristmill != null)
        {
          hqInBuild = true;
        }
      }

      // Must follow the gristmill lookup above, because IsLocallyOwned reads _currentGristmill.
      bool ownedFarm = IsLocallyOwned(); 
      _farm = _entity.World.GetStructure(this.Entity.GridPosition);

      if (_farm != null && _farm.BuildComplete)
      {
        // For example, with dt 0.25 the crops reach full height four updates after the farm
        // completes.
        _maxBuildProgress = FInt.Min(1, _maxBuildProgress+dt);
      }

      if (_currentGristmill != null && _currentGristmill.TeamIndex >= 0)
      {
        LocalFarmLastTeamIndex = _currentGristmill.TeamIndex; 
      }

      // Checked in priority order: no minerals gives barren; an untouched tile beside the local
      // player's finished HQ is idle; no HQ structure, or an untouched tile of another player, is
      // unclaimed; a finished farm is built; an HQ still building shows unclaimed; an unfinished
      // farm shows construction; anything else falls back to idle.
      foreach (var decal in _entity.SpriteDecals)
      {
        if (Entity.Minerals == 0)
        {
          SetAnimationState(FarmAnims[_farmType][FarmAnimation.barren]);
        }
        else if (_farm == null && Entity.Minerals == Entity.GetData().StartingMinerals && ownedFarm)
          SetAnimationState(FarmAnims[_farmType][FarmAnimation.idle]);
        else if (_farm == null && (_currentGristmill == null || ((!ownedFarm && Entity.Minerals == Entity.GetData().StartingMinerals))))
          SetAnimationState(FarmAnims[_farmType][FarmAnimation.unclaimed]);        
        else if (_farm != null && _farm.BuildComplete)
          SetAnimationState(FarmAnims[_farmType][FarmAnimation.built]);
        else if (hqInBuild)
          SetAnimationState(FarmAnims[_farmType][FarmAnimation.unclaimed]);
        else if (_farm != null && !_farm.BuildComplete)
          SetAnimationState(FarmAnims[_farmType][FarmAnimation.construction]);
        else        
          SetAnimationState(FarmAnims[_farmType][FarmAnimation.idle]);              
      }
    }

    /// <summary>
    /// True only when the neighboring HQ structure is finished and belongs to the local human
    /// player; it relies on _currentGristmill from the latest Update.
    /// </summary>
    private bool IsLocallyOwned()
    {
      return (_currentGristmill != null && 
              (_currentGristmill.Faction.IsLocal && 
              _currentGristmill.Faction.PlayerControlled && 
              _currentGristmill.BuildComplete));
    }

    private void SetAnimationState(string state)
    {
      var anim = _entity.Sprites[0];
      // Returning while the state already plays limits the particle logic below to state changes.
      if (anim.IsAnimationPlaying(state)) return;
      // An untouched tile claimed by the local player gets four sparkle emitters, one per quadrant
      // at ±0.5 from the draw position; any other case removes emitters parented to this entity.
      if (_farm == null && Entity.Minerals > 0 && IsLocallyOwned())
      {
        // Ghost entities never spawn sparkles, and since nothing resets _triggeredParticles, each
        // renderer emits at most one burst.
        if (!_entity.IsGhost && !_triggeredParticles)
        {
          this.Entity.World.Particles.CreateSystem("farmSparkleEmitter", _entity.DrawPosition.ToVector3() + new Vector3(-0.5f, 0, -0.5f), 0, 0, null, Vector3.Zero, _entity, false);
          this.Entity.World.Particles.CreateSystem("farmSparkleEmitter", _entity.DrawPosition.ToVector3() + new Vector3(-0.5f, 0, 0.5f), 0, 0, null, Vector3.Zero, _entity, false);
          this.Entity.World.Particles.CreateSystem("farmSparkleEmitter", _entity.DrawPosition.ToVector3() + new Vector3(0.5f, 0, -0.5f), 0, 0, null, Vector3.Zero, _entity, false);
          this.Entity.World.Particles.CreateSystem("farmSparkleEmitter", _entity.DrawPosition.ToVector3() + new Vector3(0.5f, 0, 0.5f), 0, 0, null, Vector3.Zero, _entity, false);
          _triggeredParticles = true;
        }        
      }
      else
      {
        this.Entity.World.Particles.RemoveEmitters(a => a.Parent == this.Entity);
      }
      anim.PlayAnimation(state);
    }

    public override void Draw(Team team)
    {
      // The base call caches _drawPos and returns early for farms, so the crop grid is drawn only
      // here.
      base.Draw(team);
      
      bool explored = false;
      bool visible = false;
      // A visible footprint tile also counts as explored and ends the scan.
      foreach (var p in Entity.GetData().Tiles)
      {
        if (this.Entity.World.GetVisible(team, this.Entity.GridPosition + p))
        {
          visible = true;
          explored = true;
          break;
        }
        else if(!explored && this.Entity.World.GetExplored(team, this.Entity.GridPosition + p))
        {
          explored = true;
        }
      }

      // Don't proceed if we are nonvisible.
      if ((!explored || !visible)) 
      {
        return;
      }


      // While the team sees the tile, the ghost stored under this entity id receives the current
      // growth, billboard, crop count, decal animation and destroyed marker.
      if (visible && team != null)
      {
        var ghost = team.GhostStructures.GetValueOrDefault(_entity.EntityId);
        if (ghost?.Renderer is FarmRenderer ghostFarm)
        {
          ghostFarm.LastSeenBuildProgress = _maxBuildProgress; 
          ghostFarm.LastSeenState = _entity.SpriteBillboards.First();
          ghostFarm.LastSeenFarmProgress = GetFarmProgress();
          ghostFarm.LastSeenAnimationState = _entity.SpriteDecals.First().Animation;
          ghostFarm.LocalFarmDestroyed = LocalFarmDestroyed;
          ghostFarm.LocalFarmLastTeamIndex = LocalFarmLastTeamIndex;
        }
      }

      // Nothing is drawn before growth starts or after the tile is harvested out.
      if(_maxBuildProgress == 0 || Entity.Minerals == 0)
      {
        return;
      }

      foreach (var sprite in _entity.SpriteBillboards)
      {
        DrawSprite(CameraTeam(team), sprite, _maxBuildProgress, GetFarmProgress());
      }
    }

    public override void DrawGhost(Team team)
    {
      // The base Draw only caches _drawPos here, skipping this class's visibility and ghost-copy
      // logic.
      base.Draw(team);
      bool visible = false;
      foreach (var p in Entity.GetData().Tiles)
      {
        if (this.Entity.World.GetVisible(team, this.Entity.GridPosition + p))
        {
          visible = true;
        }
      }

      // While any footprint tile is visible, the live renderer draws instead.
      if(visible)
      {
        {
          return;
        }
      }

      if(LastSeenState == null)
      {
        return;
      }

      // Mirrors the live check: a snapshot with no growth or no crops left draws nothing.
      if (LastSeenBuildProgress == 0 || LastSeenFarmProgress == 0)
      {
        return;
      }

      DrawSprite(CameraTeam(team), LastSeenState, LastSeenBuildProgress, LastSeenFarmProgress);
    }

    public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode)
    {
      base.DrawHUD(spriteBatch, camera,observerMode, controlMode);

      // Shown only outside observer mode and only to a camera that can view the team last recorded
      // as the HQ owner.
      if (LocalFarmDestroyed && !observerMode && camera.CanViewTeam(LocalFarmLastTeamIndex))
      {
        Vector3 center = camera.GetScreenPosition(_entity.GetCenterMass());
        Texture2D texture = TextureManager.GetTexture("ui/world/exclamation", true);
        float pulse = GameUtils.RenderPulse(4.0f);

        float depth = camera.GetScreenDepth(center.Y);

        // The screen position's X and Z serve as the 2D point and its Y gives the depth; the pulse
        // blends the tint from faded white to red and scales the icon up from 0.8 around its
        // center.
        spriteBatch.Draw(texture, new Vector2(center.X, center.Z), null,
          Color.Lerp(Color.White * 0.7f, Color.Red * 0.95f, pulse),
          0, new Vector2(texture.Width, texture.Height) / 2, 0.8f + pulse * 0.4f, SpriteEffects.None, depth);
      }
    }

    private void DrawSprite(int cameraTeam, AnimatedSprite sprite, FInt buildProgress, FInt mineProgress)
    {
      if (sprite.SpriteData.IsDecal) return; //farms will not draw shadows

      int offset = 10;
      Vector3 destPos;
      for (int x = 0; x < SubTileCountX; x++)
        for (int z = 0; z < SubTileCountZ; z++)
        {
          // For example, mineProgress 5 keeps the sub-tiles numbered 0..4 and skips 5..8.
          if (SubTileDestructionOrder[x,z] >= mineProgress) continue;

          Rectangle frameRect = sprite.SpriteData.GetFrameRect(SubTileFrames[x, z]);

          // For indices 0, 1 and 2 the offsets on each axis are -5/6, -1/6 and 1/2 of a tile from
          // the draw position.
          FPoint pos = this.Entity.DrawPosition - new FPoint(1, 0, 1) +
                               new FPoint(0.16666667f + (x * 0.6666667f),
                                          0,
                                          0.16666667f + (z * 0.6666667f));
          destPos = this.Entity.World.GetWorldPixelPosition(pos);

          // Height grows from 10 px with build progress: a 40 px frame at progress 0.5 is 10 + 30
          // * 0.5 = 25 px tall.
          Rectangle destRect = new Rectangle((int)destPos.X,
                                     (int)destPos.Z,
                                     frameRect.Width,
                                     (int)(offset + (frameRect.Height - offset) * buildProgress));

          Rectangle tempRect = destRect;
          // The on-screen test uses a copy shifted by the pivot, while the unshifted rectangle is
          // queued.
          tempRect.Offset(-sprite.SpriteData.Pivot.X, -sprite.SpriteData.Pivot.Z);

          if (this.Entity.World.IsOnScreen(tempRect))
          {
            sprite.QueueSprite(EntitySpriteBatcher.SpriteType.Simple,
                              cameraTeam,
                              destRect,
                              frameRect,
                              0f,//rot,
                              Color.White,
                              Color.White, //teamEffect,
                              Vector2.One,
                              this.Entity.World.GetWorldDepth(pos),
                              (int)(2 * _entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + sprite.SpriteData.Pivot.ToVector().Y),//drawOrder,
                              0, //finalRotation
                              0,
                              true);
          }
        }
    }

    private FInt GetFarmProgress()
    {
      // The remaining share of starting minerals is scaled to nine sub-tiles and rounded up, so
      // any leftover keeps at least one: 7 of 20 gives ceil(3.15) = 4.
      return FInt.Ceiling((Entity.Minerals / (float)Entity.GetData().StartingMinerals) * 9);
    }

    public override void DrawGhostDecal(Team team)
    {
      //set the right decal state
      if (LastSeenAnimationState == null)
      {
        return;
      }
      // Restores the last-seen animation so the ghost decal shows what the team saw, not the live
      // state.
      SetAnimationState(LastSeenAnimationState);
      base.DrawGhostDecal(team);
    }
  }
}
