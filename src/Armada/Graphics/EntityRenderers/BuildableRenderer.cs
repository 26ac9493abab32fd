/*
 * Base renderer for buildable entities that adds HUD pieces on top of the entity renderer: a
 * rounded health number, a health-plate size, a row of status-effect icons and a button-timer
 * prompt with an optional radial progress sprite. Update counts down the renderer's damage timer
 * and the entity's shared HUDTimer each tick, and _damageFade turns the damage timer into a pulse.
 * The HUD draw helpers work in screen space from the camera; DrawStatusEffects advances a
 * caller-owned yOffset so later HUD rows can stack above it. DrawButtonTimer needs
 * _refundTimerSprite to be set beforehand; Remove flags that sprite for removal if one exists.
 */
using System;
using System.Collections.Generic;

using ArmadaData;
using static ArmadaData.Bindings;
using NuclearWinter.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Armada.Graphics.EntityRenderers
{
    public abstract class BuildableRenderer<T> : EntityRenderer<T> where T : Buildable
    {
        /// <summary>
        /// Seconds left in the damage pulse; only counted down here.
        /// </summary>
        private float _damageTimer;
        private const float DAMAGE_FADE_TIME = 0.4f;

        protected Color? _tintOverride;

        protected DataTexture _buttonTimerBG;
        protected DataTexture _arrowLeft;
        protected DataTexture _arrowRight;
        protected string _buttonTimerText;
        protected float _buttonTimerAlpha;
        protected float _buttonTimerTime;
        protected GameActions? _buttonTimerAction;
        protected AnimatedSprite _refundTimerSprite;

        /// <summary>
        /// Half a sine over DAMAGE_FADE_TIME: as _damageTimer runs from 0.4 to 0 this goes 0 up to
        /// 1 (at 0.2) and back to 0.
        /// </summary>
        protected float _damageFade
        {
            get { return (float)Math.Sin(Math.PI * _damageTimer / DAMAGE_FADE_TIME); }
        }

        public BuildableRenderer(DrawableEntity ent) : base(ent)
        {
            _buttonTimerBG = new DataTexture("atlas", "ui", "blackbg_keymessage");
            _arrowLeft = new DataTexture("atlas", "ui", "arrow_left");
            _arrowRight = new DataTexture("atlas", "ui", "arrow_right");
        }

        public override void Remove()
        {
            base.Remove();

            if (_refundTimerSprite != null)
                _refundTimerSprite.RemoveFlag = true;
        }

        /// <summary>
        /// Both timers only drop while positive, so each can end a little below zero after the last
        /// tick.
        /// </summary>
        public override void Update(FInt dt)
        {
            if (_damageTimer > 0f)
                _damageTimer -= (float)dt;

            if (Entity.HUDTimer > 0f)
                Entity.HUDTimer -= (float)dt;
        }

        /// <summary>
        /// Rounds health for display without showing a misleading value at either end. With max 100
        /// and health 99.6, plain rounding would read 100, so 99 is returned. With health 0.3,
        /// rounding would read 0 for a still-damaged entity, so 1 is returned. Otherwise, for
        /// example 42.5 or 0, the value is simply rounded.
        /// </summary>
        protected int GetHealthText()
        {
            float health = (float)Entity.Health;
            float maxHealth = (float)Entity.GetMaxHealth();

            if (health < maxHealth && health > maxHealth - 1f)
                return (int)(maxHealth - 1f);

            if (health > 0f && health < 1f)
                return 1;

            return FInt.Round((FInt)health);
        }

        /// <summary>
        /// Uses 3 unless the entity data gives a PlateSize; -1 in the data means no override.
        /// </summary>
        protected virtual int GetHealthBarSize(Camera camera)
        {
            int size = 3;

            if (Entity.GetData().PlateSize != -1)
                size = Entity.GetData().PlateSize;

            return size;
        }

        /// <summary>
        /// yOffset is in and out: it lifts the icon row above the health bar and, when any effect
        /// exists, grows by 15 divided by zoom (truncated) so the next HUD row sits higher.
        /// </summary>
        protected void DrawStatusEffects(GuardedSpriteBatch spriteBatch, Camera camera, ref int yOffset)
        {
            int iconIndex = 0;

            if (!Entity.IsVisible(camera.Team, true))
                return;

            if (!Entity.Alive)
                return;

            // distinctEffects sets the centering of the row: icon i is offset (i - (n - 1) / 2) *
            // 35 px from the entity's screen X, so with 3 effects the offsets are -35, 0 and +35.
            int distinctEffects = Entity.Effects.DistinctEffects();

            if (distinctEffects > 0)
            {
                foreach (KeyValuePair<StatusEffectData, List<StatusEffect>> effect in Entity.Effects.Effects)
                {
                    RectTexture icon = effect.Key.Icon.Get(true);

                    if (icon == null || icon.Texture == null)
                        continue;

                    int count = Entity.Effects.GetEffectCount(effect.Key);

                    if (count == 0)
                        continue;

                    // The fade-in value drives both size and transparency: a larger value draws a
                    // bigger, fainter icon.
                    float fadeIn = Entity.Effects.GetVizFadeInTime(effect.Key);

                    // Floors the value at 0.001 before it feeds the opacity and scale formulas
                    // below.
                    if (fadeIn <= 0f)
                        fadeIn = 0.001f;

                    float zoom = (float)camera.Zoom;
                    // Example: with fadeIn at half of IconFadeInTime opacity is 0.75; near zero it
                    // reaches 1.25. Scale at zoom 1 with fadeIn 0.1 is 1.8.
                    float opacity = 1.25f - fadeIn / effect.Key.IconFadeInTime;

                    Vector3 screenPos = camera.GetScreenPosition(Entity.DrawPosition);
                    float scale = 1f + fadeIn * zoom * 8f;

                    Vector2 position = new Vector2(screenPos.X + (iconIndex - (distinctEffects - 1) / 2f) * 35f,
                        (float)((FInt)screenPos.Z - (Entity.GetData().HealthBarYOffset + yOffset) * camera.Zoom));

                    spriteBatch.Draw(icon.Texture, position, null, Entity.GetColor() * opacity, 0f,
                        new Vector2(icon.Texture.Width, icon.Texture.Height) / 2f, Vector2.One * scale, SpriteEffects.None, 0f);

                    // A stack count is only shown for two or more instances, drawn 5 px right of
                    // the icon centre and vertically centred on it.
                    if (count > 1)
                    {
                        SpriteFont font = FontManager.GetFont(FontManager.GameFont.eTinyFont);
                        string label = "x" + count;
                        Vector2 labelSize = font.MeasureString(label);

                        spriteBatch.DrawString(font, label, position + new Vector2(5f, -labelSize.Y / 2f), GUIManager.GameTextColor);
                    }

                    iconIndex++;
                }

                yOffset += (int)(15 / camera.Zoom);
            }
        }

        protected override float GetScale()
        {
            return 1f;
        }

        public void SetTintOverride(Color? color)
        {
            _tintOverride = color;
        }

        /// <summary>
        /// Draws a dark pill centred horizontally on worldPos, y pixels above it, with a button
        /// glyph at its left edge and the text to its right. Input hints are looked up only when an
        /// action is given and the mode is gamepad or timerProgress is negative; otherwise an empty
        /// timer pog is used. timerProgress in (0,1) draws the radial timer both under and over the
        /// button. _refundTimerSprite must be non-null.
        /// </summary>
        protected void DrawButtonTimer(UIControlMode controlMode, GuardedSpriteBatch spriteBatch, Camera camera, FPoint worldPos, float y, float timerProgress, float alpha, string text, GameActions? gameAction, bool includeArrows, float scaleArrows)
        {
            SpriteFont font = FontManager.GetFont(FontManager.GameFont.SnowstormRegular22);
            Vector2 textSize = font.MeasureString(text);
            Vector3 screenPos = camera.GetScreenPosition(worldPos);
            float depth = camera.GetScreenDepth(screenPos.Y);

            DataTexture buttonTexture;
            DataTexture buttonIcon = null;
            List<Tuple<DataTexture, DataTexture, string>> hintTextures = null;
            string hintLabel = null;
            Vector2? hintLabelSize = null;

            if (gameAction.HasValue && (controlMode == UIControlMode.Gamepad || timerProgress < 0f))
                TextureManager.GetButtonHintTextures(gameAction.Value, controlMode, out hintTextures);

            if (hintTextures == null)
            {
                buttonTexture = new DataTexture("atlas", "ui", "empty_timer_pog");
            }
            else
            {
                // Only the first hint tuple is used: icon, button background, keyboard label.
                buttonIcon = hintTextures[0].Item1;
                buttonTexture = hintTextures[0].Item2;
                hintLabel = hintTextures[0].Item3;
            }

            int buttonWidth = buttonTexture.Width;

            if (hintLabel != null)
            {
                hintLabelSize = font.MeasureString(hintLabel);
                // A keyboard label widens the button to the label width plus 32 px, never
                // narrowing it.
                buttonWidth = Math.Max(buttonWidth, (int)hintLabelSize.Value.X + 32);
            }

            // The button is centred on the pill's left edge, so only half its width adds to the
            // pill.
            Point bgSize = new Point((int)(textSize.X + 30f + buttonWidth / 2), 40);

            if (includeArrows)
                bgSize.X += _arrowRight.Width;

            // anchor is the pill's left edge and vertical middle, since the background's origin is
            // its source-rect centre Y.
            Point anchor = new Point((int)screenPos.X - bgSize.X / 2, (int)screenPos.Z - (int)y);

            RectTexture background = _buttonTimerBG.Get(true);
            spriteBatch.Draw(background.Texture, new Rectangle(anchor.X, anchor.Y, bgSize.X, bgSize.Y), background.SrcRect,
                Color.White * alpha, 0f, new Vector2(0f, background.SrcRect.Center.Y), SpriteEffects.None, depth);

            float textX = anchor.X + buttonWidth / 2 + 5;

            if (buttonIcon != null)
            {
                RectTexture icon = buttonIcon.Get(true);
                spriteBatch.Draw(icon.Texture, new Vector2(anchor.X, anchor.Y), icon.SrcRect, Color.White * alpha, 0f,
                    new Vector2(buttonIcon.Width / 2, buttonIcon.Height / 2), 1f, SpriteEffects.None, 0f);
            }

            if (includeArrows)
            {
                RectTexture arrowLeft = _arrowLeft.Get(true);
                // The left arrow's origin is its right edge and the right arrow's is its left
                // edge, so they sit outside the button on each side.
                spriteBatch.Draw(arrowLeft.Texture, new Vector2(anchor.X - buttonWidth / 2 + 5, anchor.Y), arrowLeft.SrcRect, Color.White * alpha, 0f,
                    new Vector2(_arrowLeft.Width, _arrowLeft.Height / 2), scaleArrows, SpriteEffects.None, 0f);

                RectTexture arrowRight = _arrowRight.Get(true);
                spriteBatch.Draw(arrowRight.Texture, new Vector2(anchor.X + buttonWidth / 2 - 5, anchor.Y), arrowRight.SrcRect, Color.White * alpha, 0f,
                    new Vector2(0f, _arrowLeft.Height / 2), scaleArrows, SpriteEffects.None, 0f);

                textX += _arrowRight.Width;
            }

            Vector2 timerOrigin = new Vector2(_refundTimerSprite.SpriteData.FrameWidth, _refundTimerSprite.SpriteData.FrameHeight) / 2f;

            if (timerProgress >= 0f && timerProgress < 1f)
            {
                // Frame is progress times the frame count, for example 0.5 with EndFrame 19 gives
                // frame 10.
                _refundTimerSprite.Frame = (int)(timerProgress * (_refundTimerSprite.SpriteData.Animations[0].EndFrame + 1));
                _refundTimerSprite.DrawImmediate(spriteBatch, new Point(anchor.X, anchor.Y), Color.White * alpha, Vector2.One, timerOrigin);
            }

            RectTexture button = buttonTexture.Get(true);
            spriteBatch.Draw(button.Texture, new Rectangle(anchor.X, anchor.Y, buttonWidth, buttonTexture.Height), button.SrcRect, Color.White * alpha, 0f,
                new Vector2(buttonTexture.Width, buttonTexture.Height) / 2f, SpriteEffects.None, 0f);

            if (hintLabel != null)
            {
                spriteBatch.DrawString(font, hintLabel, new Vector2(anchor.X - hintLabelSize.Value.X / 2f, anchor.Y - hintLabelSize.Value.Y / 2f),
                    GUIManager.ButtonHintKeyboardLabelColor * alpha);
            }

            // Drawn again after the button so the timer also shows on top of it whenever progress
            // is positive.
            if (timerProgress > 0f)
            {
                _refundTimerSprite.Frame = (int)(timerProgress * (_refundTimerSprite.SpriteData.Animations[0].EndFrame + 1));
                _refundTimerSprite.DrawImmediate(spriteBatch, new Point(anchor.X, anchor.Y), Color.White * alpha, Vector2.One, timerOrigin);
            }

            spriteBatch.DrawString(font, text, new Vector2(textX, anchor.Y - 13), GUIManager.MenuTextColor * alpha);
        }
    }
}
