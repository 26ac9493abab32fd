/*
 * Abstract base for per-entity renderers: it keeps the entity being drawn, declares the update,
 * draw, decal, ghost, HUD and remove passes that subclasses implement, and maps a team to its
 * camera index. Dispose drops all BoundsChanged subscribers.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using Armada;
using ArmadaData;
using NuclearWinter.UI;

using Microsoft.Xna.Framework.Audio;

namespace Armada.Graphics.EntityRenderers
{
  public abstract class Renderer
  {
    public event EventHandler BoundsChanged;

    protected DrawableEntity _entity;
    protected float _drawElevation;
    
    public Renderer(DrawableEntity entity)
    {
      _entity = entity;
    }

    public abstract void Update(FInt dt);
    public abstract void Remove();
    public abstract void Draw(Team team);
    public abstract void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode);
    public virtual void Dispose()
    {
      BoundsChanged = null;
    }
    public abstract void DrawDecal(Team team);
    public abstract void DrawGhost(Team team);
    public abstract Rectangle Bounds { get; }

    protected int CameraTeam(Team team)
    {
      // A null team maps to camera index 0.
      return team != null ? team.CameraIndex : 0;      
    }
  }
}
