/*
 * Draws an animated GUI image whose colours can be hue-shifted through a mask texture and a
 * shader. Once a mask is set, Draw closes the current sprite batch, opens one that uses the
 * hue-shift shader, and draws the frame. It then reopens a plain batch so later GUI drawing is
 * unaffected. The hue travels to the shader in the red channel of the tint colour, and the opacity
 * travels in its alpha. Without a mask, the frame is drawn as a plain tinted sprite stretched over
 * the padded layout area.
 */
using Microsoft.Xna.Framework;
using ArmadaData;
using NuclearWinter.UI;

namespace Armada.GUI
{
    public class AnimatedImageHueShift : AnimatedImage
    {
        /// <summary>
        /// Passed to the shader as the red channel of the tint. The float Color constructor packs
        /// each channel into a byte, so only 0..1 is carried, in 256 steps.
        /// </summary>
        public float HueShift;
        protected ArmadaData.DataTexture _maskTexture;
        protected Vector2 _offset;
        protected bool _hasOffset;
        /// <summary>
        /// Chooses between the game's world matrix and its screen sprite matrix, both for the
        /// shader batch and for the batch reopened after it.
        /// </summary>
        protected bool _gameMatrix;

        public AnimatedImageHueShift(Screen screen, ArmadaData.DataTexture textureFile, float scale, bool useGameMatrix)
            : base(screen, textureFile, scale)
        {
            _gameMatrix = useGameMatrix;
        }

        public void SetMaskAndHue(ArmadaData.DataTexture mask, Faction faction)
        {
            _maskTexture = mask;
            // A null faction still sets the mask but leaves the previous HueShift in place.
            if (faction != null)
                HueShift = faction.GetHueShift();
        }

        public void SetMaskAndHue(ArmadaData.DataTexture mask, float hue)
        {
            _maskTexture = mask;
            HueShift = hue;
        }

        /// <summary>
        /// Takes effect only while a mask is set, and it takes precedence over both centred and
        /// stretched drawing.
        /// </summary>
        public void SetOffset(int x, int y)
        {
            _offset = new Vector2(x, y);
            _hasOffset = true;
        }
        public override void Draw()
        {
            if (Texture == null)
                return;

            if (!Visible)
                return;

            // Only the masked path uses the offset, the centring and the scale; the unmasked path
            // always stretches.
            if (_maskTexture != null)
            {
                // The shader and its mask parameter are fixed when a batch begins, so the open
                // batch must end first.
                Graphics.GraphicsManager.End();
                Graphics.GraphicsManager.HueShiftShader.SetParameter("MaskTexture", _maskTexture.Get().Texture);
                Graphics.GraphicsManager.Begin(0, Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, Microsoft.Xna.Framework.Graphics.BlendState.AlphaBlend, Microsoft.Xna.Framework.Graphics.SamplerState.LinearClamp, null, Screen.Game.ScissorRasterizerState, Graphics.GraphicsManager.HueShiftShader, _gameMatrix ? Screen.Game.GameMatrix : Screen.Game.SpriteMatrix);
                var color = new Color(HueShift, 0, 0, Opacity);
                // The frame is drawn around its centre. With an offset of (10,5), a 64x32 texture
                // and the layout at (100,200), the position is (142,221) and the origin is
                // (32,16), so the unscaled top-left lands at (110,205).
                if (_hasOffset)
                    Graphics.GraphicsManager.Draw(0, Texture, new Vector2(LayoutRect.X + _offset.X + Texture.Width / 2, LayoutRect.Y + _offset.Y + Texture.Height / 2), null, color, 0, new Vector2(Texture.Width, Texture.Height) / 2, Scale);
                else if (!mbStretch)
                    Graphics.GraphicsManager.Draw(0, Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y), null, color, 0, new Vector2(Texture.Width, Texture.Height) / 2, Scale);
                else
                    Graphics.GraphicsManager.Draw(0, Texture, new Rectangle(LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top, LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical), color);
                Graphics.GraphicsManager.End();
                // Restores a batch with no shader and default states so that the widgets drawn
                // afterwards are not hue-shifted.
                Graphics.GraphicsManager.Begin(0, Microsoft.Xna.Framework.Graphics.SpriteSortMode.Deferred, null, null, null, Screen.Game.ScissorRasterizerState, null, _gameMatrix ? Screen.Game.GameMatrix : Screen.Game.SpriteMatrix);
            }
            else
                Graphics.GraphicsManager.Draw(0, Texture, new Rectangle(LayoutRect.X + Padding.Left, LayoutRect.Y + Padding.Top, LayoutRect.Width - Padding.Horizontal, LayoutRect.Height - Padding.Vertical), Color * Opacity);
        }
    }
}
