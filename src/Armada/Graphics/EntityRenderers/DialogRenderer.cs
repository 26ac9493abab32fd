/*
 * Draws the HUD overlays above a gameplay entity. DrawHUD takes at most one of three paths each
 * frame: stacked speech bubbles for the dialog lines to draw, a single pulsing or fading status
 * icon when the entity can offer dialog, or an animated voice bubble for an actor whose voice-over
 * is playing. DrawDialog measures, wraps and types out each line up to the dialog pointer. It
 * frames the line with DrawStretchedChatBubble and returns the offset at which the next bubble
 * stacks. The nested VoiceBubble grows and shrinks through a Glide tweener; that tweener is
 * started from Show and Update and advanced from DrawHUD.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter;
using NuclearWinter.UI;

namespace Armada.Graphics.EntityRenderers
{
	public class DialogRenderer : Renderer
	{
		/// <summary>
		/// Holds the on-screen size and opacity of the actor's voice-over bubble; its tweener
		/// animates Width, Height and Opacity toward the values in _tweenValues.
		/// </summary>
		private class VoiceBubble
		{
			public Tweener Tween;
			public int X;
			public int Y;
			public int Width;
			public int Height;
			public float Opacity;
			public DataTexture Texture;
			
			public bool IsAnimating;
			/// <summary>
			/// Starts true, so Show is ignored until Update has run one shrink tween; the two flags
			/// then decide which of Show and Update may start the next tween.
			/// </summary>
			public bool ReadyForReset = true;
			
			class TweenValues
			{
				public float Width { get; set; }
				public float Height { get; set; }
				public float Opacity { get; set; }
			}
			
			/// <summary>
			/// Static, so every bubble shares this one set of tween targets; each Show, Update or
			/// HideImmediate call overwrites it.
			/// </summary>
			static TweenValues _tweenValues = new TweenValues();
			
			public VoiceBubble(DataTexture tex)
			{
				Texture = tex;
				Tween = new Tweener();
			}
			
			/// <summary>
			/// Starts the grow tween only when no tween is running and no reset is pending. The
			/// target size is the texture size scaled by camera zoom divided by 4, clamped to 0..1;
			/// at zoom 2 a bubble grows to half the texture's width and height.
			/// </summary>
			public void Show(Camera camera)
			{
				if (IsAnimating || ReadyForReset)
					return;
				
				var fadeInTime = 4f;
				var zoomOpacity = MathHelper.Clamp((float)camera.Zoom / fadeInTime, 0f, 1f);
				
				ReadyForReset = false;
				IsAnimating = true;
				
				_tweenValues.Width = Texture.Get(true).Texture.Width * zoomOpacity;
				_tweenValues.Height = Texture.Get(true).Texture.Height * zoomOpacity;
				_tweenValues.Opacity = 1.0f;
					
				Tween.Tween(this, _tweenValues, 0.2f).Ease(UIUtils.EaseBounceBig).OnComplete(() => {
					IsAnimating = false;
				});
			}
			
			/// <summary>
			/// Runs the shrink-to-zero tween once a reset has been requested (DrawHUD sets
			/// ReadyForReset when the voice stops) and no tween is running; it then clears the
			/// request so Show can grow the bubble again.
			/// </summary>
			public void Update(FInt dt)
			{
				if (IsAnimating || !ReadyForReset)
					return;
				
				ReadyForReset = false;
				IsAnimating = true;
				_tweenValues.Width = _tweenValues.Height = _tweenValues.Opacity = 0f;
				
				Tween.Tween(this, _tweenValues, 0.2f).Ease(UIUtils.EaseOutHard).OnComplete(() => {
					IsAnimating = false;
				});
			}
			
			public void HideImmediate()
			{
				_tweenValues.Width = _tweenValues.Height = _tweenValues.Opacity = 0f;
			}
		}
		
		private GameplayEntity _gameEnt;
		private Rectangle _destRect;
		private VoiceBubble _voiceBubble;
		
		private DataTexture _elipsesTex;
		private DataTexture _questTex;
		private DataTexture _recruitTex;
		private DataTexture _talkTex;
		private DataTexture _warpTex;
		private DataTexture _retryTex;
		private DataTexture _lockTex;
		
		private DataTexture _blankTex;
		private DataTexture _slicedChatTex;

		/// <summary>
		/// Source rectangles for a nine-slice frame: a 3x3 grid of 20-pixel tiles in the sliced
		/// bubble texture, plus a 20x36 caret below the grid.
		/// </summary>
		private readonly Rectangle _tL = new Rectangle(0, 0, 20, 20);
		private readonly Rectangle _tC = new Rectangle(20, 0, 20, 20);
		private readonly Rectangle _tR = new Rectangle(40, 0, 20, 20);
		private readonly Rectangle _mL = new Rectangle(0, 20, 20, 20);
		private readonly Rectangle _mC = new Rectangle(20, 20, 20, 20);
		private readonly Rectangle _mR = new Rectangle(40, 20, 20, 20);
		private readonly Rectangle _bL = new Rectangle(0, 40, 20, 20);
		private readonly Rectangle _bC = new Rectangle(20, 40, 20, 20);
		private readonly Rectangle _bR = new Rectangle(40, 40, 20, 20);
		private readonly Rectangle _caret = new Rectangle(20, 64, 20, 36);
		
		private FontManager.GameFont _font;
		
		/// <summary>
		/// Looked up on every access rather than cached.
		/// </summary>
		SpriteFont _kbmModeFont { get { return FontManager.GetFont(FontManager.GameFont.SnowstormRegular22); } }
		
		public DialogRenderer(DrawableEntity entity) : base(entity)
		{
			_gameEnt = entity as GameplayEntity;
			_font = FontManager.GameFont.SnowstormRegular24;
			
			_elipsesTex = new DataTexture("ui/world/speech_chat");
			_questTex = new DataTexture("ui/world/speech_mission");
			_talkTex =  new DataTexture("ui/world/speech_talk");
			_lockTex =  new DataTexture("ui/world/speech_lock");
			_recruitTex = new DataTexture("ui/world/speech_recruit");
			_warpTex = new DataTexture("ui/world/speech_warp");
			_retryTex = new DataTexture("ui/world/speech_retry");
			
			_blankTex = new DataTexture("ui/world/speech_bubble");
			_slicedChatTex = new DataTexture("ui/world/speech_bubble_sliced");
			
			_voiceBubble = new VoiceBubble(_elipsesTex);
		}
		
		public override void Remove() 
		{ 
			Dispose(); 
		}
		
		/// <summary>
		/// Called per game tick; it only gives the voice bubble a chance to start its shrink tween,
		/// while the tween itself advances in DrawHUD.
		/// </summary>
		public override void Update(FInt dt)
		{	
			if (_voiceBubble != null)
			{
				_voiceBubble.Update(dt);
			}
		}
		
		public override void DrawGhost(Team team)
		{
			
		}
		
		public override void Draw(Team team) 
		{
			
		}

		public override Rectangle Bounds
		{
			get { return _destRect; }
		}
		
		public override void DrawDecal(Team team) 
		{ 

		}

		public override void DrawHUD(GuardedSpriteBatch spriteBatch, Camera camera, bool observerMode, UIControlMode controlMode)
		{
			// Skips drawing when the grid cell is hidden from this camera, or when the bubble is
			// fully transparent and the entity is off screen; a bubble that is still fading keeps
			// drawing off screen.
			if ((_voiceBubble.Opacity == 0 && !_gameEnt.World.IsOnScreen(_gameEnt)) || !_gameEnt.World.GetVisible(camera, _entity.GridPosition))
				return;
						
			var depth = 0.5f;
			
			var faction = _entity.World.GetFaction(camera.PlayerIndex);
			var isClosest = false;
			var anyActiveTargets = false;
			if (faction != null && faction.Commander != null)
			{
				isClosest = faction.ClosestInteractive == _gameEnt;
				// && binds before ||, so this is true when the closest interactive's dialog is
				// active or when the commander's own dialog is active.
				anyActiveTargets = faction.ClosestInteractive != null && faction.ClosestInteractive.DialogComponent.IsDialogActive || faction.Commander.DialogComponent.IsDialogActive;
			}
			
			if (_gameEnt.DialogComponent != null && _gameEnt.DialogComponent.DialogsToDraw.Any())
			{
				var currentOffset = 0;
				var actor = _gameEnt as Actor;
				if (actor != null)
				{
					// Starts the stack above the actor's HUD offset, converted by the camera zoom.
					currentOffset += (int)((actor.Renderer as ActorRenderer).GetHudYOffset() / camera.Zoom);
				}
					
				// Each call returns the offset for the next bubble; a skipped dialog returns 0, so
				// the bubbles after it start again from the bottom.
				foreach (var dialog in _gameEnt.DialogComponent.DialogsToDraw)
				{
					currentOffset = DrawDialog(spriteBatch, camera, dialog, currentOffset, controlMode);
				}
			}
			else if (_gameEnt.DialogComponent != null && _gameEnt.CanDisplayDialog)
			{
				DataTexture dt  = null;
				var opacity = 1.0f;
				var zoom = 0.9f;
				var drawEnt = _gameEnt;
				
				if (_gameEnt is Buildable && (_gameEnt as Buildable).CanRecruit)
				{
					dt = _recruitTex;
					var pulse = GameUtils.RenderPulse(4f);
					// In this path zoom ends up as the color alpha and opacity as the draw scale.
					// With pulse p, recruit icons scale 0.85+0.15p and fade 0.9+0.1p.
					opacity = 0.85f + 0.15f * pulse;
					zoom = 0.9f + 0.1f * pulse;
				}
				else
				{
					var dialog = _gameEnt.DialogComponent.GetCurrentDialog();
					if (dialog != null && !dialog.IsDialogActive)
					{
						// When an interaction entity resolves, the icon is drawn over it instead
						// of over this entity.
						var target = _gameEnt.DialogComponent.InteractionEntity.Get(_gameEnt.World);
						if (target != null)
						{
							drawEnt = target;
						}
						
						if (dialog.DialogType == DialogType.PersistentQuest)
						{
							dt = _questTex;
							var pulse = GameUtils.RenderPulse(4f);
							opacity = 0.85f + 0.15f * pulse;
							zoom = 0.9f + 0.1f * pulse;
						}
						
						if (dialog.DialogType == DialogType.PersistentRetry)
						{
							dt = _retryTex;
							if (!isClosest)
							{
								var dist = (float)_gameEnt.WorldDistanceTo(camera);
								var max = 8f;
								// Fades the icon with camera distance when it is not the closest:
								// dist 0 gives 0.75, dist 2 gives 0.25+0.5*0.75=0.625, and dist 8
								// or more gives 0.25.
								zoom = 0.25f + 0.5f * MathHelper.Clamp((max - dist) / max, 0f, 1f);
							}
						}
						else if (dialog.DialogType == DialogType.PersistentWarp)
						{
							dt = _warpTex;
							if (!isClosest)
							{
								var dist = (float)_gameEnt.WorldDistanceTo(camera);
								var max = 8f;
								zoom = 0.25f + 0.5f * MathHelper.Clamp((max - dist) / max, 0f, 1f);
							}
						}
					}

					// Being the closest interactive overrides the per-type values with a stronger
					// pulse.
					if (isClosest)
					{
						var pulse = GameUtils.RenderPulse(4f);
						opacity = 0.85f + 0.2f * pulse;
						zoom = 0.85f + 0.15f * pulse;
					}
				
					if (camera.Zoom < 3)
					{
						// Below zoom 3 the icon fades linearly: zoom 2.5 halves it, and zoom 2 or
						// less hides it.
						zoom = MathHelper.Clamp(zoom * ((float)camera.Zoom - 2) / 1, 0f, 1f);
					}
				
					// While some dialog is active, icons other than the closest are capped at 0.1
					// alpha.
					if (anyActiveTargets && !isClosest)
					{
						zoom = System.Math.Min(0.1f, zoom);
					}
				}
				
				if (dt != null)
				{
					var pos = drawEnt.GetHudPosition(camera);	
						
					// The origin puts the icon's bottom edge on the HUD point, with that point 15
					// pixels left of the texture's horizontal centre.
					spriteBatch.Draw(dt.Get(true).Texture, new Vector2(pos.X, pos.Z), dt.Get(true).SrcRect, Color.White * zoom, 0, new Vector2(dt.Width / 2 - 15, dt.Height), opacity, SpriteEffects.None, depth);
				}
			}
			else if (_gameEnt is Actor)
			{
				var actor = _gameEnt as Actor;
				if (actor.VoiceOver.IsVoiceActive())
				{
					_voiceBubble.Show(camera);
				}
				else
				{
					// Asks Update to run the shrink tween on its next tick.
					_voiceBubble.ReadyForReset = true;
				}
				
				
				if (_voiceBubble.Tween != null)
				{
					// The tween advances by frame time here, so the bubble animates only while
					// DrawHUD is being called.
					_voiceBubble.Tween.Update(GameWrapper.FrameTime);
				}

				if (_voiceBubble.Opacity > 0 && _gameEnt.IsVisible(camera.Team, true))
				{
					var tTexture = _voiceBubble.Texture.Get(true).Texture;
					var targetPos = _gameEnt.GetHudPosition(camera);	
					
					_voiceBubble.X = (int)targetPos.X;
					_voiceBubble.Y = (int)targetPos.Z;
					
					// Anchors the bubble's bottom-left corner at the entity's HUD point, so it
					// grows upward and to the right.
					spriteBatch.Draw(tTexture, new Rectangle(_voiceBubble.X, _voiceBubble.Y - _voiceBubble.Height, _voiceBubble.Width, _voiceBubble.Height), null, Color.White * _voiceBubble.Opacity, 0, Vector2.Zero, SpriteEffects.None, depth);
				}
			}
		}
		
		/// <summary>
		/// Returns the Y offset for the next stacked bubble, or 0 when the dialog is skipped: empty
		/// text, not visible to the camera, or a speaker that cannot be resolved.
		/// </summary>
		int DrawDialog(GuardedSpriteBatch spriteBatch, Camera camera, Dialog dialog, int currentOffset, UIControlMode controlMode)
		{
			if (String.IsNullOrEmpty(dialog.DialogString))
				return 0;
			
			if (!camera.IsDialogVisible(_gameEnt, dialog))
				return 0;
			
			DrawableEntity centerEnt = _entity;

			// Speaker -2 centres the bubble on the activator and a non-negative value looks up
			// that entity id; any other value keeps this entity.
			if (dialog.Speaker == -2)
			{
				centerEnt = dialog.Activator;
			}
			else if (dialog.Speaker >= 0)
			{
				Entity speakerEnt;
				_entity.World.EntitiesById.TryGetValue(dialog.Speaker, out speakerEnt);
				centerEnt = speakerEnt as DrawableEntity;
			}
			
			if (centerEnt == null)
				return 0;
			
			var centerPos = centerEnt.GetHudPosition(camera);
			
			if (String.IsNullOrEmpty(dialog.DialogString))
				return 0;
						
			// Jumps up at once when pushed higher but slides down 3 pixels per call, so a bubble
			// at 60 with nothing below it eases 57, 54, and so on.
			if (currentOffset > dialog.YOffset)
			{
				dialog.YOffset = currentOffset;
			}
			else if (currentOffset < dialog.YOffset)
			{
				dialog.YOffset -= 3;
			}
			
			var font = FontManager.GetFont(_font);
			
			var minPadding = _bL.Width + _bR.Width + _caret.Width;
			var maxWidth = (int)font.MeasureString(dialog.DialogString).X;
			// Equals min(maxWidth, 500): lines wrap at 500 pixels, and shorter text keeps its
			// natural width.
			var wholenessWidth = Math.Min(maxWidth, Math.Min(500, maxWidth));
			
			float cachedMaxWidth;
			var wrappedText = NuclearGame.WrapText(font, dialog.DialogString, wholenessWidth, out cachedMaxWidth);
			// Keeps the box at least as wide as the two bottom corners plus the caret (60 pixels).
			cachedMaxWidth = Math.Max((int)cachedMaxWidth, minPadding);

			int lineIndex = 0;
			int totalLines = wrappedText.Count;
			int fontHeight = font.LineSpacing * totalLines;
			
			float opacity = 1.0f;
			// The display timer drives a fade-out during its last unit; a timer of 0.4 gives
			// opacity 0.4.
			if (dialog.UseDisplayTimer)
			{
				opacity = Math.Min(1f, (float)dialog.DialogDisplayTimer);
			}

			// Centred horizontally on the speaker, with the text's bottom edge YOffset pixels
			// above the HUD point.
			Rectangle tRect = new Rectangle((int)centerPos.X - (int)(cachedMaxWidth / 2f), (int)centerPos.Z - dialog.YOffset - fontHeight, (int)cachedMaxWidth, font.LineSpacing * totalLines);
			int tCenter = tRect.X + (int)(cachedMaxWidth / 2f);
			
			// Only the bubble resting at offset 0, the one nearest the speaker, gets the caret.
			DrawStretchedChatBubble(spriteBatch, tRect, lineIndex, tCenter, opacity, 
				dialog.YOffset == 0, 
				dialog.DialogType == DialogType.CommanderBarkAlert ? Color.DarkRed : Color.White);
			
			var pointer = dialog.DialogPointer;
			// Typewriter reveal: each line shows up to pointer+1 characters, and the pointer is
			// then reduced by the line length. For pointer 12 and lines of 10 and 8 characters,
			// the first line is drawn whole, the second shows 3, and the loop stops. lineIndex
			// counts pixels, not lines.
			foreach (var wrap in wrappedText)
			{
					var str = wrap.Item1.Substring(0, Math.Min(pointer + 1, wrap.Item1.Length));
					pointer -= wrap.Item1.Length;
					spriteBatch.DrawString(font, str, new Vector2(tRect.X, tRect.Y + lineIndex), (dialog.DialogType == DialogType.CommanderBarkAlert ? GUIManager.MenuTextColor : GUIManager.DialogTextColor) * opacity);

				lineIndex += font.LineSpacing;

				if (pointer <= 0)
				{
					break;
				}
			}
			
			// The continue hint appears only once the whole text is revealed and another line
			// follows.
			if (dialog.HasNext && dialog.DialogPointer >= dialog.DialogString.Length - 1)
			{
				List<Tuple<DataTexture, DataTexture, string>> hintTextures;
				var inputType = controlMode;
				
				if (TextureManager.GetButtonHintTextures(Bindings.GameActions.BuildStructure, inputType, out hintTextures))
				{
					opacity = 1.0f;
					var layerDepth = 0f;

					var keyBackground = hintTextures[0];
					var iconTex = keyBackground.Item2;
					// The first hint tuple supplies the background, the icon and an optional key
					// label; a label widens the key to the label width plus 32.
					var width = iconTex.Width;

					var strSize = Vector2.Zero;
					if (keyBackground.Item3 != null)
					{
						strSize = _kbmModeFont.MeasureString(keyBackground.Item3);
						width = Math.Max(width, (int)strSize.X + 32);
					}

					// Right-aligns the key 17 pixels past the bubble's right edge, centred
					// vertically 17 pixels below its bottom.
					var pos = new Point2(tRect.Right + 17 - width, tRect.Bottom + 17);
				
					if (keyBackground.Item1 != null)
					{
						spriteBatch.Draw(keyBackground.Item1.Get(true).Texture,
							new Rectangle(pos.X, pos.Z - iconTex.Height / 2, width, iconTex.Height),
							null, Color.White * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);
					}
				
					spriteBatch.Draw(iconTex.Get(true).Texture, 
						new Rectangle(pos.X, pos.Z - iconTex.Height / 2, width, iconTex.Height), 
						null, Color.White * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);
					
					if (keyBackground.Item3 != null)
					{
						spriteBatch.DrawString(_kbmModeFont, keyBackground.Item3, new Vector2(pos.X + width / 2 - strSize.X / 2, pos.Z - strSize.Y / 2), GUIManager.ButtonHintKeyboardLabelColor * opacity, 0, Vector2.Zero, Vector2.One, SpriteEffects.None, layerDepth);
					}
				}
			}
			
			// Leaves a 35-pixel gap above this bubble for the next one in the stack.
			return dialog.YOffset + tRect.Height + 35;
		}

		/// <summary>
		/// Nine-slice frame: the corners keep their 20-pixel size and sit outside drawArea, and the
		/// edges stretch. The frame reaches from 10 pixels above drawArea to 10 below it, since the
		/// middle rows are Height-20 tall.
		/// </summary>
		void DrawStretchedChatBubble(GuardedSpriteBatch spriteBatch, Rectangle drawArea, int lineHeightOffset, int spriteCenter, float opacity, bool drawCaret, Color color)
		{
			int verticalOffset = 10;
			float layerDepth = 0.1f;

			Rectangle TL = new Rectangle(drawArea.Left - _tL.Width, drawArea.Top - verticalOffset, _tL.Width, _tL.Height);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, TL, _tL, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			Rectangle TC = new Rectangle(TL.Right, TL.Top, drawArea.Width, _tC.Height);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, TC, _tC, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			Rectangle TR = new Rectangle(TC.Right, TC.Top, _tR.Width, _tR.Height);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, TR, _tR, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			// For drawArea height 48, the top row spans -10..10, the middle rows 10..38 and the
			// bottom row 38..58, relative to drawArea.Top.
			Rectangle ML = new Rectangle(TL.Left, TL.Bottom, _mL.Width, drawArea.Height - verticalOffset * 2);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, ML, _mL, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			Rectangle MR = new Rectangle(TR.Left, TR.Bottom, TR.Width, ML.Height);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, MR, _mR, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			Rectangle BL = new Rectangle(ML.Left, ML.Bottom, _bL.Width, _bL.Height);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, BL, _bL, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			Rectangle BR = new Rectangle(MR.Left, MR.Bottom, _bR.Width, _bR.Height);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, BR, _bR, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			Rectangle MC = new Rectangle(ML.Right, TC.Bottom, MR.Left - ML.Right, MR.Bottom - TC.Bottom);
			spriteBatch.Draw(_slicedChatTex.Get(true).Texture, MC, _mC, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

			// With a caret, the bottom edge is split into two stretched pieces that end at the
			// caret's sides, and the caret is centred on spriteCenter.
			if (drawCaret)
			{
				Rectangle caret = new Rectangle(spriteCenter - _caret.Width / 2, MR.Bottom, _caret.Width, _caret.Height);
				spriteBatch.Draw(_slicedChatTex.Get(true).Texture, caret, _caret, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

				Rectangle BC_L = new Rectangle(ML.Right, MR.Bottom, caret.Left - ML.Right, _bC.Height);
				spriteBatch.Draw(_slicedChatTex.Get(true).Texture, BC_L, _bC, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);

				Rectangle BC_R = new Rectangle(caret.Right, MR.Bottom, BR.Left - caret.Right, _bC.Height);
				spriteBatch.Draw(_slicedChatTex.Get(true).Texture, BC_R, _bC, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);
			}
			else
			{
				Rectangle BC = new Rectangle(ML.Right, MR.Bottom, TC.Width, _bC.Height);
				spriteBatch.Draw(_slicedChatTex.Get(true).Texture, BC, _bC, color * opacity, 0, Vector2.Zero, SpriteEffects.None, layerDepth);
			}
		}
	}
}
