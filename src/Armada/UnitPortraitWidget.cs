/*
 * Draws a unit's portrait anchored at the bottom centre of its rectangle, using the unit's
 * portrait offset and its portrait scale multiplied by the widget scale. SetUnit must be called
 * first: it swaps the texture and caches whether the unit is locked. A locked unit is drawn as a
 * black silhouette; otherwise the portrait is drawn only when a mask texture exists, through the
 * hue-shift shader.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using ArmadaData;
using Armada.Graphics;
using Armada.GUI;

namespace Armada
{
  public class UnitPortraitWidget : AnimatedImageHueShift {
    ArmadaData.StructureData _data;
    bool _drawBlack;

    public UnitPortraitWidget(Screen screen, ArmadaData.DataTexture texFile, float scale) : base(screen, texFile, scale, true) { }
    public void SetUnit(ArmadaData.StructureData u) {
      _data = u;
      DataTex = _data.Portrait;
      // Lock state is read only here, so it is not refreshed until SetUnit is called again.
      _drawBlack = OptionsData.Active.IsUnitLocked(u);
    }
    public override void Draw() {
      if (!Visible)
        return;
      if (_data == null)
        return;

      if (_drawBlack) {
        Color drawColor = Color.Black * Opacity;
        GraphicsManager.Draw(0, Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Bottom), null, drawColor, 0.0f, _data.ADPortraitOffset.ToVector(), _data.ADPortraitScale * Scale, SpriteEffects.None, 0.0f);
      } else if (_maskTexture != null) {
				// The current batch is ended and restarted with the hue-shift shader. The hue
				// shift travels in the red channel and opacity in the alpha channel of the draw
				// colour. Afterwards a batch without the shader is begun again so later drawing is
				// unaffected.
				GraphicsManager.End(0);
				// We don't know whether our _texture is multiplied with _maskTexture,
				// so we have to set it here to be sure
				GraphicsManager.HueShiftShader.SetParameter("MaskTexture", _maskTexture.Get().Texture);
				GraphicsManager.Begin(0, SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, Screen.Game.ScissorRasterizerState, GraphicsManager.HueShiftShader, Screen.Game.SpriteMatrix);
				Color drawColor = new Color(HueShift, 0.0f, 0.0f, Opacity);
				GraphicsManager.Draw(0, Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Bottom), null, drawColor, 0.0f, _data.ADPortraitOffset.ToVector(), _data.ADPortraitScale * Scale, SpriteEffects.None, 0.0f);
				GraphicsManager.End(0);
				GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, null, null, Screen.Game.ScissorRasterizerState, null, Screen.Game.SpriteMatrix);
      }
    }
  }
}
