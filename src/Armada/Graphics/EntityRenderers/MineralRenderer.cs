/*
 * Draws mineral entities and their decals for a team under fog of war. A live mineral appears once
 * its tiles are explored, and while a tile is visible it stores its billboard on the team's ghost
 * copy. When no footprint tile is visible, DrawGhost and DrawGhostDecal draw that remembered state
 * instead. Draw caches the pixel position in _drawPos, which DrawSprite uses. A mineral under a
 * live or remembered structure draws nothing here, and FarmRenderer reuses the decal and snapshot
 * paths but draws its own billboards.
 */
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ArmadaData;
using NuclearWinter.UI;

namespace Armada.Graphics.EntityRenderers
{
  public class MineralRenderer : EntityRenderer<Mineral>
  {
    /// <summary>
    /// Billboard last seen by the team, written onto the ghost renderer by the live one; null until
    /// the first such copy.
    /// </summary>
    internal AnimatedSprite LastSeenState;
    public MineralRenderer(DrawableEntity ent)
      : base(ent)
    {
    }

    public override void Update(FInt dt)
    {
      
    }    

    public override void DrawDecal(Team team)
    {
      if (!IsOnScreen) return;

      bool visible = false;
      bool explored = false;
      foreach (var p in Entity.GetData().Tiles)
      {
        if (this.Entity.World.GetVisible(team, this.Entity.GridPosition + p))
        {
          visible = true;
        }
        if(this.Entity.World.GetExplored(team, this.Entity.GridPosition + p))
        {
          explored = true;
        }
      }

      // Decals draw only when at least one footprint tile is visible and at least one is explored.
      if (!explored || !visible)
      {
        return;
      }

      foreach (var sprite in _entity.SpriteDecals)
      {
        // Draw order example: Y 1, frame height 64 and pivot Y 48 give 12 - 64 + 48 = -4.
        sprite.QueueSprite(EntitySpriteBatcher.SpriteType.Decal,
                           CameraTeam(team),
                           _entity.World.GetWorldPixelPosition(_entity.DrawPosition),
                           0f, //rot,
                           Color.White,
                           Color.White, //teamEffect,
                           Vector2.One,
                           sprite.SpriteData.DrawElevation,
                           (int)(2 * _entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + sprite.SpriteData.Pivot.ToVector().Y),//drawOrder,
                           0, //finalRotation                         
                           0,
                           true);
      }
    }
    
    public virtual void DrawGhostDecal(Team team)
    {
      if (!IsOnScreen) return;
      bool visible = false;
      foreach (var p in Entity.GetData().Tiles)
      {
        if (this.Entity.World.GetVisible(team, this.Entity.GridPosition + p))
        {
          visible = true;
        }        
      }

      bool explored = Entity.GetData().Tiles.Any(p => this.Entity.World.GetExplored(team, this.Entity.GridPosition + p));

      // The ghost decal stands in only while no tile of the footprint is visible and some tile has been explored.
      if (visible || !explored)
      {
        return;
      }

      foreach (var sprite in _entity.SpriteDecals)
      {
        sprite.QueueSprite(EntitySpriteBatcher.SpriteType.Decal,
                           CameraTeam(team),
                           _entity.World.GetWorldPixelPosition(_entity.DrawPosition),
                           0f, //rot,
                           Color.White,
                           Color.White, //teamEffect,
                           Vector2.One,
                           sprite.SpriteData.DrawElevation,
                           (int)(2 * _entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + sprite.SpriteData.Pivot.ToVector().Y),//drawOrder,
                           0, //finalRotation                         
                           0,
                           true);
      }
    }

    public override void Draw(Team team)
    {
      base.Draw(team);
      if (!IsOnScreen) return;
      _drawPos = _entity.World.GetWorldPixelPosition(_entity.DrawPosition);
      // Farms stop after caching _drawPos, because FarmRenderer draws its sub-tile grid itself.
      if (this is FarmRenderer)
      {
        return;
      }
      else
      {
        DrawMineral(team);
      }
    }
    
    private void DrawMineral(Team team)
    {
      if (!IsOnScreen) return;
      bool visible = false;
      bool explored = false;

      // A structure on the tile, live or remembered by the team, hides the mineral.
      Structure structure = _entity.World.GetStructure(_entity.GridPosition);
      if(structure != null)
      {
        return;
      }

      if(team != null)
      {
        var ghostStructure = team.GhostStructures.Values.FirstOrDefault(x => x is Structure && x.GridPosition == this.Entity.GridPosition);
        if(ghostStructure != null)
        {
          return;
        }
      }

      foreach (var p in Entity.GetData().Tiles)
      {
        if (this.Entity.World.GetVisible(team, this.Entity.GridPosition + p))
        {
          visible = true;
        }
        if (this.Entity.World.GetExplored(team, this.Entity.GridPosition + p))
        {
          explored = true;
        }
      }

      // Unexplored tiles show nothing; explored tiles that are not visible still draw the live
      // billboards.
      if(!explored)
      {
        return;
      }

      if (visible && team != null)
      {
        // The snapshot goes to the team's ghost mineral on this tile so DrawGhost can show it
        // later.
        var ghost = team.GhostStructures.Values.FirstOrDefault(x => x is Mineral && x.GridPosition == this.Entity.GridPosition);
        if (ghost?.Renderer is MineralRenderer ghostMineral)
        {
          ghostMineral.LastSeenState = _entity.SpriteBillboards.FirstOrDefault();
        }
      }

      foreach (var sprite in _entity.SpriteBillboards)
      {
        DrawSprite(CameraTeam(team), sprite, Color.White);        
      }
    }

    public override void DrawGhost(Team team)
    {
      base.Draw(team);

      if (!IsOnScreen) return;

      // Only the origin tile's explored state is checked here, unlike the footprint scans
      // elsewhere.
      if(!this.Entity.World.GetExplored(team, this.Entity.GridPosition))
      {
        return;
      }

      _drawPos = _entity.World.GetWorldPixelPosition(_entity.DrawPosition);
      bool onscreen = false;
      // The ghost is culled unless at least one billboard rectangle at the cached position is on
      // screen.
      foreach (AnimatedSprite sprite in _entity.SpriteBillboards)
      {
        _destRect = sprite.GetDestinationRectangle(_drawPos, GetScale(), sprite.SpriteData.Pivot);
        if (this.Entity.World.IsOnScreen(_destRect))
        {
          onscreen = true;
          break;
        }
      }
      if (!onscreen) return;

      bool visible = false;
      foreach (var p in Entity.GetData().Tiles)
      {
        if (this.Entity.World.GetVisible(team, this.Entity.GridPosition + p))
        {
          visible = true;
        }
      }

      if(visible)
      {
        return;
      }

      var farm = team.GhostStructures.Values.FirstOrDefault(x => x is Structure && x.GridPosition == this.Entity.GridPosition);
      if(farm != null)
      {
        return;
      }

      if (LastSeenState == null)
      {
        return;
      }

      Color color = Color.White;

      // A ghost whose parent no longer resolves is drawn at a quarter of its color.
      if (this._entity.GhostParent.Get(_entity.World) == null)
      {
        color *= 0.25f;
      }

      DrawSprite(CameraTeam(team), LastSeenState, color);      
    }

    protected virtual void DrawSprite(int cameraTeam,
                                      AnimatedSprite sprite, 
                                      Color color)
    {
      float scale = 1f;
      sprite.GetDestinationRectangle(_drawPos, scale, sprite.SpriteData.Pivot).Offset(sprite.SpriteData.Pivot.X, sprite.SpriteData.Pivot.Z);
      
        // Entities that obscure others draw plain; the rest are outlined if they can be stenciled
        // and shadowed otherwise.
        EntitySpriteBatcher.SpriteType type = this.Entity.GetData().ObscuresOtherEntities ? EntitySpriteBatcher.SpriteType.Simple : this.Entity.GetData().CanBeStenciled ? EntitySpriteBatcher.SpriteType.Outlined : EntitySpriteBatcher.SpriteType.Shadowed;
        sprite.QueueSprite(type,
                          cameraTeam,
                          _drawPos,
                          0f, //rot,
                          color,
                          Color.White, //teamEffect,
                          Vector2.One,
                          this.Entity.World.GetWorldDepth(_entity.DrawPosition),
                          (int)(2 * this.Entity.DrawPosition.Y * 6 - sprite.SpriteData.FrameHeight + sprite.SpriteData.Pivot.ToVector().Y),//drawOrder,
                          0, //finalRotation
                          0,
                          true);

        // A shadow is queued for each sprite only when the world script enables shadows, using the
        // weather's time of day and sun position.
        if(this.Entity.World.Script.ShouldDrawShadows)
          sprite.QueueVertexBuffer(cameraTeam, _drawPos, Vector2.One, 0, 0, this.Entity.World.Weather.Data.TimeOfDay, this.Entity.World.Weather.Data.SunPosition);
    }
  }
}
