/*
 * Draws a round unit portrait: an optional background disc, an icon (a structure pog or a
 * placeholder) with an optional tint overlay, an optional tab with text, and a timer shown as an
 * animated sprite frame and/or a countdown number. One constructor takes raw texture names and
 * timer sprite data; the other takes StructureData with preset background and tab choices and
 * fixed offsets. Size follows the background, or the icon when there is none, with the tab
 * reshaping the height, and it is recalculated on every DoLayout. Drawing runs background, tab,
 * tab text, icon, tint and then timer, each faded by the draw opacity.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using ArmadaData;

namespace Armada
{
    public class CharacterIcon : AnimatedWidget
    {
		/// <summary>
		/// Set only when SetStructure receives data with showPog true. Other SetStructure calls
		/// leave the previous value in place.
		/// </summary>
		public ArmadaData.StructureData Structure;
        protected ArmadaData.DataTexture _background;
        protected ArmadaData.DataTexture _iconTex;
        protected ArmadaData.DataTexture _tintTex;
        protected ArmadaData.DataTexture _tabTex;
        private Armada.Graphics.AnimatedSprite _timerSprite;
        /// <summary>
        /// Added to the layout centre to place the timer anchor.
        /// </summary>
        private Point _timerOffset;
        /// <summary>
        /// Shifts the background, icon and timer. The background also adds it to its origin, so the
        /// disc's centre moves by offset × (1 − Scale): none at Scale 1, and 6 pixels down for Y 12
        /// at Scale 0.5.
        /// </summary>
        protected Vector2 _scaleOffset;
        protected Vector2 _tabOffset;
        /// <summary>
        /// When non-null, a numeric countdown is drawn; SetTimer only updates it if it already
        /// exists.
        /// </summary>
        public string _timerLabel;

        public float TimerScale = 1f;
        public float IconScale = 1f;
        public string TabText;
        public Color TabTextColor = GUIManager.MenuTextColor;
        public Color Color = Color.White;
        public Color TintColor = Color.Blue;
        public Color TimerColor = Color.White;
        /// <summary>
        /// Draws the icon in the callout colour and skips the tint overlay.
        /// </summary>
        public bool Blocked;
        public FontManager.GameFont TabFont = FontManager.GameFont.eNumberUnitCostFont_EnglishNumericalUseOnly;

        public enum CharacterIconBackground
        {
            Type1,
            Type2,
            Type3,
            None
        }

        public enum CharacterIconTab
        {
            NoTab,
            Tab1,
            Tab2,
            Tab3
        }

        /// <summary>
        /// Null texture names leave those layers undrawn. The scale offset defaults to zero and the
        /// tab offset to (0, 70). The label starts as "5" until SetTimer replaces it.
        /// </summary>
        public CharacterIcon(Screen screen, string backgroundTex, string tabTexture = null, ArmadaData.SpriteData spriteData = null, Point timerOffset = default, Vector2? scaleOffset = null, Vector2? tabOffset = null, bool displayNumber = false) : base(screen)
        {
            if(backgroundTex != null)
            {
                _background = new ArmadaData.DataTexture("atlas", "ui", backgroundTex);
            }
            if(tabTexture != null)
            {
                _tabTex = new ArmadaData.DataTexture("atlas", "ui", tabTexture);
            }
            _timerOffset = timerOffset;
            if (scaleOffset != null)
            {
                _scaleOffset = scaleOffset.Value;
            }
            if(spriteData != null)
            {
                _timerSprite = new Graphics.AnimatedSprite();
                _timerSprite.Init(spriteData, 0);
            }
            if (displayNumber)
            {
                _timerLabel = "5";
            }

            _tabOffset = tabOffset != null ? tabOffset.Value : new Vector2(0, 70);
            UpdateContentSize();
        }
        public CharacterIcon(Screen screen, ArmadaData.StructureData data, CharacterIconBackground bgdata, CharacterIconTab tabdata = CharacterIconTab.NoTab) : base(screen) 
		{
            // None, or any other value, leaves the icon without a background, so sizing falls back
            // to the icon texture.
            switch (bgdata)
            {
                case CharacterIconBackground.Type1: _background = new ArmadaData.DataTexture("atlas", "ui", "unitbar_circlebg");            
                    break;
                case CharacterIconBackground.Type2: _background = new ArmadaData.DataTexture("atlas", "ui", "unitbar_circlebg1");
                    break;
                case CharacterIconBackground.Type3: _background = new ArmadaData.DataTexture("atlas", "ui", "unitbar_circlebg2");
                    break;
                default: _background = null;
                    break;
            }

            switch (tabdata)
            {
                case CharacterIconTab.Tab1: _tabTex = new ArmadaData.DataTexture("atlas", "ui", "unitbar_circletab1");
                    break;
                case CharacterIconTab.Tab2: _tabTex = new ArmadaData.DataTexture("atlas", "ui", "unitbar_circletab2");
                    break;
                case CharacterIconTab.Tab3: _tabTex = new ArmadaData.DataTexture("atlas", "ui", "unitbar_circletab3");
                    break;
                default: _tabTex = null;
                    break;
            }

            
            _timerOffset = new Point(0, -4);
            _scaleOffset = new Vector2(0, 12);
            _tabOffset = new Vector2(0, 12);
			
            // Shows the structure's pog, or the question-mark pog when data is null.
            SetStructure(data, true, false);
            UpdateContentSize();
		}
        /// <summary>
        /// The background takes priority over the icon for sizing; with neither, the size is left
        /// unchanged. A tab replaces the height with (2 × tab height − tabOffset.Y / 2) × Scale,
        /// dropping the padding. For example, a tab 30 high with offset Y 12 gives 54 × Scale.
        /// </summary>
        protected internal override void UpdateContentSize()
        {
            if(_background == null && _iconTex != null)
            {
                ArmadaData.RectTexture iconTex = _iconTex.Get();
                ContentWidth = (int)(iconTex.SrcRect.Width * Scale) + Padding.Horizontal;
                ContentHeight = (int)(iconTex.SrcRect.Height * Scale) + Padding.Vertical;
            }
            else if (_background != null)
            {
                ArmadaData.RectTexture background = _background.Get();
                ContentWidth = (int)(background.SrcRect.Width * Scale) + Padding.Horizontal;
                ContentHeight = (int)(background.SrcRect.Height * Scale) + Padding.Vertical;
            }

            // This applies only when a background is also present; a tab without a background does
            // not affect size.
            if (_tabTex != null && _background != null)
            {
                ArmadaData.RectTexture onTopTab = _tabTex.Get();
                ContentHeight = (int)((onTopTab.SrcRect.Height - (_tabOffset.Y / 2) + onTopTab.SrcRect.Height) * Scale);

            }

        }

        /// <summary>
        /// Null data gives a blank or question-mark icon, and showPog false gives a checkmark;
        /// neither has a tint. The size is not recalculated here and is picked up at the next
        /// DoLayout.
        /// </summary>
        public void SetStructure(ArmadaData.StructureData structureData, bool showPog = true, bool useBlank = false)
        {
            if (structureData == null)
            {
                if (useBlank)
                {
                    _iconTex = new ArmadaData.DataTexture("atlas", "ui", "unit_blank");
                }
                else
                {
                    _iconTex = new ArmadaData.DataTexture("atlas", "ui", "pog_questionmark");
                }
                _tintTex = null;
            }
            else if (!showPog)
            {
                _iconTex = new ArmadaData.DataTexture("atlas", "ui", "pog_checkmark");
                _tintTex = null;
            }
            else
            {
				this.Structure = structureData;
                _iconTex = structureData.PogTexture;
                _tintTex = structureData.PogTint;
            }
        }
        public void SetIcon(ArmadaData.DataTexture icon)
        {
            _iconTex = icon;
        }
        public void SetBackgroundTexture(ArmadaData.DataTexture tex)
        {
            _background = tex;
            UpdateContentSize();
        }
        public override void DoLayout(Rectangle _rect)
        {
            base.DoLayout(_rect);
            // Size is recalculated after the base layout, so texture or scale changes show up on
            // the following pass.
            UpdateContentSize();
        }

        /// <summary>
        /// The sprite frame is t × 60, so t = 1.5 selects frame 90. The label is the ceiling of t:
        /// 2.3 gives "3". Returns true only when the label text changes, so going from 2.9 to 2.1
        /// returns false and going to 2.0 returns true. Without a label it always returns false.
        /// </summary>
        public bool SetTimer(float t)
        {
            if(_timerSprite != null)
            {
                _timerSprite.Frame = (int)(t * 60f);
            }
            if(_timerLabel != null)
            {
                string lastLabel = _timerLabel;
                _timerLabel = ((int)Math.Ceiling(t)).ToString();
                return lastLabel != _timerLabel;
            }
            return false;
        }

        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
            if(_timerSprite != null)
            {
                // Advances the timer sprite by the elapsed time converted to FInt.
                _timerSprite.Update((ArmadaData.FInt)_fElapsedTime);
            }
        }
        public override void Draw()
        {
            if (!Visible)
            {
                return;
            }
            var opacity = this.GetDrawOpacity();
            DrawBackground(opacity);
            DrawIcon(opacity);
            DrawTimer(opacity);
        }

        /// <summary>
        /// The tab graphic needs both a tab texture and non-null TabText, and is drawn unscaled.
        /// The tab text appears whenever it is non-empty, even with no tab texture. It is centred 5
        /// pixels below the centre plus the tab offset, and its alpha follows Color.A.
        /// </summary>
        protected virtual void DrawBackground(float opacity)
        {
            if (_background != null)
            {
                ArmadaData.RectTexture background = _background.Get();
                Screen.Game.Draw(background.Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y) + _scaleOffset, background.SrcRect, Color * opacity,
                    0f, new Vector2(background.SrcRect.Width, background.SrcRect.Height) / 2 + _scaleOffset, Scale, SpriteEffects.None, 0f);
            }

            if (_tabTex != null && TabText != null)
            {
                ArmadaData.RectTexture onTopTab = _tabTex.Get();
                Screen.Game.Draw(onTopTab.Texture, new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y) + _tabOffset, onTopTab.SrcRect, Color * opacity, 0f, 
                    new Vector2(onTopTab.SrcRect.Width, onTopTab.SrcRect.Height) / 2, 1, SpriteEffects.None, 0f);
            }
            if (!string.IsNullOrEmpty(TabText))
            {
                var settingTextsize = FontManager.GetFont(TabFont).MeasureString(TabText);
                Screen.Game.DrawString(FontManager.GetFont(TabFont), TabText, new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y + 5) + _tabOffset + (-1 * (settingTextsize / 2)), TabTextColor * (Color.A / 255f) * opacity);
            }
        }
        protected virtual void DrawIcon(float opacity)
        {
            
            if(_iconTex != null)
            {
				ArmadaData.RectTexture iconTex = _iconTex.Get();
                // Icon textures that resolve to nothing are skipped, and so is their tint.
                if (iconTex == null)
                {
                    return;
                }
                // The origin is the source size minus 52 on each axis, pushed down by
                // _scaleOffset.Y plus 0.5. The destination rect anchored 4 pixels above the centre
                // plus the scale offset is sized by both Scale and IconScale.
                Vector2 size = new Vector2(iconTex.SrcRect.Width - 52, iconTex.SrcRect.Height - 52);
                Vector2 anchor = new Vector2(LayoutRect.Center.X, LayoutRect.Center.Y - 4) + _scaleOffset;
                Vector2 center = new Vector2(size.X, size.Y + _scaleOffset.Y + 0.5f);
                Screen.Game.Draw(iconTex.Texture, new Rectangle((int)anchor.X, (int)anchor.Y, (int)(iconTex.SrcRect.Width * Scale * IconScale), (int)(iconTex.SrcRect.Height * Scale * IconScale)), iconTex.SrcRect, (Blocked ? GUIManager.CalloutTextColor : Color) * opacity,
                    0f, center, SpriteEffects.None, 0f);

                // The tint layer reuses the icon's anchor and origin, so both layers line up. Its
                // colour is TintColor faded by Color's alpha.
                if (_tintTex != null && !Blocked)
                {
                    iconTex = _tintTex.Get();
                    Screen.Game.Draw(iconTex.Texture, new Rectangle((int)anchor.X, (int)anchor.Y, (int)(iconTex.SrcRect.Width * Scale * IconScale), (int)(iconTex.SrcRect.Height * Scale * IconScale)), iconTex.SrcRect, TintColor * (Color.A / 255f) * opacity,
                        0f, center, SpriteEffects.None, 0f);
                }
            }
        }

        protected virtual void DrawTimer(float opacity)
        {
            // The sprite and the number share one anchor: the centre plus the timer offset plus
            // the scale offset.
            Vector2 anchor = new Vector2(LayoutRect.Center.X + _timerOffset.X, LayoutRect.Center.Y + _timerOffset.Y) + _scaleOffset;
            if(_timerSprite != null)
            {
                // The sprite's own pivot is shifted by the scale offset, and the sprite is scaled
                // by TimerScale × Scale. Its tint takes only Color's alpha, not the draw opacity.
                _timerSprite.DrawImmediate(new Point((int)anchor.X, (int)anchor.Y), TimerColor * (Color.A / 255f), Vector2.One * TimerScale * Scale, _timerSprite.SpriteData.Pivot.ToVector() + _scaleOffset);
            }
            if(_timerLabel != null)
            {
                SpriteFont font;
                // Below Scale 1 the smaller bold font is used for the number.
                if (Scale < 1f)
                {
                    font = FontManager.GetFont(FontManager.GameFont.SnowstormBold40);
                }
                else
                {
                    font = FontManager.GetFont(FontManager.GameFont.SnowstormBold50);
                }
				// The number is centred on the anchor, then nudged 1 pixel left and 6 pixels down.
				Screen.Game.DrawString(font, _timerLabel, anchor - (font.MeasureString(_timerLabel) / 2) + new Vector2(-1, 6), GUIManager.GameTextColor * opacity);
            }
        }
    }
}
