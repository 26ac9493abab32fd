/*
 * A selectable unit pog for the deck menu that tints and overlays itself by state and reports
 * hover, focus and activation through two callbacks. Draw picks the tint each frame from
 * Highlighted, then _inDeck, then DarkColor. DrawIcon puts the selection texture under the icon
 * and the lock texture over it. Mouse events pass the player in charge as the index, while focus
 * passes on the gamepad index it received, so both callbacks get a structure and a player index.
 */
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;

using NuclearWinter.UI;
using Armada.GUI;

namespace Armada
{
    public class DeckSelectionPog : CharacterIcon
    {
        public DataTexture _highlightTex;
        public DataTexture _lockTex;
        /// <summary>
        /// Fired from Activate with the pog's structure and a player index; OnActivateUp sends
        /// mouse clicks here using the player in charge.
        /// </summary>
        public Action<StructureData, int> EventUnitSelected;
        /// <summary>
        /// Fired on mouse enter and on focus, so mouse hover and gamepad focus are reported the
        /// same way.
        /// </summary>
        public Action<StructureData, int> EventMouseHoverOrClick;

        /// <summary>
        /// When true, DrawIcon draws the lock texture over the icon; input handling in this class
        /// does not check it.
        /// </summary>
        public Boolean Locked = false;

        private Boolean _inDeck = false;
        public Boolean Highlighted = false;

        /// <summary>
        /// Static default that each new pog copies into DarkColor, the tint used when the pog is
        /// neither highlighted nor in the deck.
        /// </summary>
        public static Color DefaultDarkColor = new Color(0.35f, 0.35f, 0.35f, 1.0f);
        public Color DarkColor = DefaultDarkColor;
        /// <summary>
        /// Pixels the highlight textures are raised above the rect center.
        /// </summary>
        public int HighlightOffset = 4;
        public Boolean ShouldPulse = true;

        public DeckSelectionPog(Screen screen, string backgroundTex) :
            base(screen, backgroundTex, null, null, Point.Zero, Vector2.Zero, Vector2.Zero, false)
        {
            _highlightTex = new DataTexture("ui/menus/editarmy_unitpogselection");
            _lockTex = new DataTexture("ui/menus/editarmy_unitlocked");
        }

        public void SetInDeck(Boolean inDeck)
        {
            _inDeck = inDeck;
        }

        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            // Makes the full layout rect the hit area, which HitTest checks before deferring to
            // the base.
            HitBox = LayoutRect;
        }

        protected internal override void OnMouseUp(Point _hitPoint, int _iButton)
        {
            // Only the primary button activates, and only if the release point still hits this
            // pog, so moving off before release cancels.
            if (_iButton != Screen.Game.InputMgr.PrimaryMouseButton)
                return;

            if (HitTest(_hitPoint) == this)
                OnActivateUp();
        }

        public override void OnMouseEnter(Point _hitPoint)
        {
            base.OnMouseEnter(_hitPoint);
            EventMouseHoverOrClick?.Invoke(Structure, (int)Screen.Game.PlayerInCharge.Value);
        }

        public override void OnMouseOut(Point _hitPoint)
        {
            base.OnMouseOut(_hitPoint);
            OnBlur((int)Screen.Game.PlayerInCharge.Value);
        }

        protected internal override void OnFocus(int gamepadIndex)
        {
            base.OnFocus(gamepadIndex);
            EventMouseHoverOrClick?.Invoke(Structure, gamepadIndex);
        }

        public void Activate(int gamepadIndex)
        {
            EventUnitSelected?.Invoke(Structure, gamepadIndex);
        }

        protected internal override void OnActivateUp()
        {
            base.OnActivateUp();
            Activate((int)Screen.Game.PlayerInCharge.Value);
        }

        public override Widget HitTest(Point _point)
        {
            if (!Visible)
                return null;

            if (HitBox.Contains(_point))
                return this;

            return base.HitTest(_point);
        }

        public override void Draw()
        {
            // Highlight wins over in-deck, and in-deck over the dark default. A highlighted pog
            // with ShouldPulse off keeps whatever Color the last branch taken gave it.
            if (Highlighted)
            {
                if (ShouldPulse)
                {
                    float pulse = GameUtils.RenderPulse(6.0f);
                    Color = Color.Lerp(GUIManager.GrayLabelColor, Color.White, pulse);
                }
            }
            else if (_inDeck)
            {
                Color = Color.White;
            }
            else
            {
                Color = DarkColor;
            }

            base.Draw();
        }

        protected override void DrawIcon(float opacity)
        {
            // Anchor point for both highlight layers: the rect center moved up by HighlightOffset,
            // plus the scale offset.
            Vector2 opos = new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y - HighlightOffset) + _scaleOffset;

            // Draw in-deck highlight.
            if (_inDeck)
            {
                // The origin is the texture center with Y reduced by 4, so the texture is drawn 4
                // source pixels, times Scale, lower than if centered on opos.
                Screen.Game.Draw(_highlightTex.Get().Texture, opos, null, Color.White * opacity, 0, new Vector2(_highlightTex.Get().SrcRect.Center.X, -4 + _highlightTex.Get().SrcRect.Center.Y), Scale, SpriteEffects.None, 0);
            }

            // Draw Hover highlight.
            if (Highlighted)
            {
                float pulse = GameUtils.RenderPulse(6.0f);
                // Hover glow alpha runs from 0.1 at pulse 0 to 0.35 at pulse 1, times opacity. It
                // is drawn after the in-deck layer, so both can stack.
                Screen.Game.Draw(_highlightTex.Get().Texture, opos, null, Color.White * (0.1f + 0.25f * pulse) * opacity, 0, new Vector2(_highlightTex.Get().SrcRect.Center.X, -4 + _highlightTex.Get().SrcRect.Center.Y), Scale, SpriteEffects.None, 0);
            }

            // Draw Icon.
            base.DrawIcon(opacity);

            // Draw lock overlay if locked.
            if (Locked)
            {
                DataTexture data = new DataTexture("ui/pogs/unit_blank");
                // Drawn after the icon so it sits on top; the origin at half the lock size centers
                // it one pixel above the rect center.
                Screen.Game.Draw(_lockTex.Get().Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y-1), null, Color.White * opacity, 0, new Vector2(_lockTex.Width, _lockTex.Height) / 2, Scale, SpriteEffects.None, 0);
            }
        }
    }
}
