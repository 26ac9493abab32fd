/*
 * Gives Light entities a renderer whose update, draw, decal and HUD passes draw nothing; Draw only
 * checks whether the entity is being removed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using ArmadaData;
using NuclearWinter.UI;

namespace Armada.Graphics.EntityRenderers
{
  public class LightRenderer : EntityRenderer<Light>
  {
    public LightRenderer(DrawableEntity ent)
      : base(ent)
    {
    }

    public override void Update(FInt dt)
    {
    }

    public override void Draw(Team team)
    {
      if (_entity.IsRemoving()) return;
    }

    public override void DrawDecal(Team team)
    {
    }

    public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode)
    {
    }
  }
}
