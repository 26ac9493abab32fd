/*
 * Draws the in-game view and its HUD overlays: floating damage numbers, short HUD text pops,
 * contextual button hints, a fullscreen damage vignette and a black fade. World event handlers
 * fill the damage and HUD text collections, and Update ages their timers, removes expired entries
 * and eases the vignette alpha. PrepDraw begins the HUD sprite batch and queues every HUD draw
 * through DrawHUD. Draw then renders the world, ends the HUD batch under a scissor rectangle, and
 * adds the vignette and fade on top. The HUD batch is only ended in Draw after PrepDraw has set
 * the prepared flag, so PrepDraw must run first in a frame for the HUD to appear.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Armada.Core;
using Armada.Graphics;
using Armada.Graphics.EntityRenderers;
using Armada.Utils;
using ArmadaData;
using static ArmadaData.Bindings;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using static NuclearWinter.Resolution;
using NuclearWinter.UI;
using FPoint = ArmadaData.FPoint;
using SpriteEffects = Microsoft.Xna.Framework.Graphics.SpriteEffects;

namespace Armada.GUI.Core
{
	public class GameViewGame : GameView
	{
		private DataTexture _fullScreenDamage;
		/// <summary>
		/// Strength of the fullscreen damage mask: raised by damage to the followed actor and eased
		/// by Update toward one minus the actor's health fraction. It is squared when drawn.
		/// </summary>
		private float _damageAlpha;
		private List<HUDText> _hudText = new List<HUDText>();
		/// <summary>
		/// One accumulating damage readout per damaged entity, shared by the damage handler, Update
		/// and DrawDamageHUD, each of which locks it.
		/// </summary>
		private Dictionary<GameplayEntity, DamageText> _damageText = new Dictionary<GameplayEntity, DamageText>();
		private List<ButtonHint> _buttonHints = new List<ButtonHint>();
        /// <summary>
        /// Reused buffer of keys to remove once the dictionary has been enumerated, because entries
        /// cannot be removed during the foreach.
        /// </summary>
        private List<GameplayEntity> _damageTextToRemove = new List<GameplayEntity>();
		/// <summary>
		/// Set by PrepDraw; Draw only ends the HUD batch once it is true.
		/// </summary>
		private bool _prepped;
		/// <summary>
		/// Font for the keyboard key labels drawn over button hint textures.
		/// </summary>
		private SpriteFont _kbmModeFont
		{
			get
			{
				return FontManager.GetFont(FontManager.GameFont.SnowstormRegular22);
			}
		}

		/// <summary>
		/// Subscribes to the world's HUD text and damage events; their handlers feed the
		/// collections drawn each frame.
		/// </summary>
		public GameViewGame(Screen screen, Session session) : base(screen, session)
		{
			_session.World.Events.HUDTextEvents.Listen(OnHUDTextEvent);
			_session.World.Events.DamageEvents.Listen(OnDamageEvent);
			_fullScreenDamage = new DataTexture("ui/fullscreen/fullscreendamage");
		}

		/// <summary>
		/// Adds or refreshes a floating HUD text. It is dropped when the HUD is hidden, when actor
		/// health display is off, or when the camera follows a team and the event is for another
		/// player.
		/// </summary>
		private void OnHUDTextEvent(object sender, WorldEvents.EventArgsHUDText args)
		{
			if (_session.Rules.HideHud) return;

			if (ActiveCamera.TeamIndex >= 0 && ActiveCamera.PlayerIndex != args.PlayerIndex) return;

			if (!_session.World.Script.ShowActorHealth) return;

			lock (_hudText)
			{
				// Existing entries with identical text decide whether this event refreshes them,
				// is ignored or adds a duplicate.
				var toRefresh = _hudText.FindAll(t => t.text == args.Text);

				if (toRefresh.Count > 0)
				{
					// A refresh restarts the timer and moves every matching entry to the new
					// entity instead of stacking another copy.
					if (args.UponRedundantRefreshTimer)
					{
						foreach (var hudText in toRefresh)
						{
							hudText.timer = args.Time;
							hudText.entity = args.Entity;
							hudText.followEntity = args.FollowEntity;
							hudText.pos = args.Entity.DrawPosition;
							// Buildables are lifted by a sixth of their health bar offset, the
							// same lift used for new entries and in Update.
							if (hudText.entity is Buildable)
								hudText.pos.Y += (hudText.entity as Buildable).GetData().HealthBarYOffset/6;
						}

						return;
					}

					// Duplicate text is only added when the event allows redundancy.
					if (!args.AllowRedundant)
						return;
				}

				// is this a new health bar?
				var newHudText = new HUDText { followEntity = args.FollowEntity, entity = args.Entity, pos = args.Entity.DrawPosition};
                if (newHudText.entity is Buildable) newHudText.pos.Y += (newHudText.entity as Buildable).GetData().HealthBarYOffset / 6;
                newHudText.text = args.Text;
				newHudText.timer = newHudText.totalTime = args.Time;
				newHudText.playerIndex = args.PlayerIndex;
				newHudText.color = args.Color;
				// Size 0 selects the regular 24 font; any other size selects the bold 50 font.
				switch (args.Size)
				{
					case 0:
						newHudText.Font = FontManager.GameFont.SnowstormRegular24;
						break;
					default:
						newHudText.Font = FontManager.GameFont.SnowstormBold50;
						break;
				}

				_hudText.Add(newHudText);
				return;
			}
		}

		/// <summary>
		/// Accumulates damage into the target's readout, but only for targets visible to the active
		/// camera.
		/// </summary>
		private void OnDamageEvent(object sender, WorldEvents.EventArgsDamage args)
		{
			if (!_session.World.GetVisible(ActiveCamera, args.DamageTo.GridPosition)) return;

			var cur = ActiveCamera.GetCurTarget() as Actor;
			// Damage to the actor the team camera follows feeds the vignette, clamped to 0..1. For
			// example 0.6 damage adds 0.3.
			if (ActiveCamera.TeamIndex >= 0 && cur == args.DamageTo)
				_damageAlpha = MathHelper.Clamp(_damageAlpha + (float) args.Damage/2, 0, 1);

			DamageText dText;
			lock (_damageText)
			{
				// An entry is created for every damage type. Entries that stay at timer 0, such as
				// those for poison, environment or freezing damage, are removed in the next
				// Update.
				if (!_damageText.TryGetValue(args.DamageTo, out dText))
				{
					dText = new DamageText();
					_damageText.Add(args.DamageTo, dText);
				}
			}
			if (args.DamageType == WeaponData.DamageType.CRIT)
			{
				// add to existing pog.
				if (dText.timer <= 0)
					dText.number = 0;

				// With a fade time of 0.4, an expired timer restarts at 0.4. A timer in its second
				// half, e.g. 0.1, is mirrored to 0.3. Since sin(pi*t/0.4) equals
				// sin(pi*(0.4-t)/0.4), the rise offset stays where it was while the readout lives
				// longer.
				if (dText.timer <= 0)
					dText.timer = DamageText.DAMAGE_FADE_TIME;
				else if (dText.timer < DamageText.DAMAGE_FADE_TIME/2f)
					dText.timer = DamageText.DAMAGE_FADE_TIME - dText.timer;

				// Critical hits show the localized crit label in the callout color rather than a
				// number, and keep any earlier vertical offset.
				dText.color = GUIManager.CalloutTextColor;
				dText.number += args.Damage;
				dText.text = Localization.Get(ArmadaData.LocString.GameView_Crit);
				dText.pos = args.DamageTo.WorldPosition;
			}
			else if (args.DamageType != WeaponData.DamageType.POISON && args.DamageType != WeaponData.DamageType.ENVIRONMENT && args.DamageType != WeaponData.DamageType.FREEZING)
			{
				// add to existing pog.
				if (dText.timer <= 0)
					dText.number = 0;

				if (dText.timer <= 0)
					dText.timer = DamageText.DAMAGE_FADE_TIME;
				else if (dText.timer < DamageText.DAMAGE_FADE_TIME / 2f)
					dText.timer = DamageText.DAMAGE_FADE_TIME - dText.timer;

				dText.color = GUIManager.MenuTextColor;
				dText.number += args.Damage;
				// Totals below one half show empty text. Update also does not count the timer down
				// until the total reaches one half.
				if (dText.number >= FIntConst.OneHalf)
					dText.text = FInt.Round(dText.number).ToString();
				else
					dText.text = ""; // small amount of damage, don't bother with number.

				dText.pos = args.DamageTo.WorldPosition;
				// Lifts the number above the target's health bar; DrawDamageHUD scales this by
				// camera zoom.
				dText.yOffset = args.DamageTo.GetData().HealthBarYOffset;
			}
		}

        /// <summary>
        /// Draws each live damage readout centered at its target's screen position, and drops
        /// entries that have expired or have no text.
        /// </summary>
        protected void DrawDamageHUD(Camera camera)
        {
            if (!Visible) return;

        	lock (_damageText)
        	{
        		_damageTextToRemove.Clear();

                foreach (var item in _damageText)
                {
                    var dmgText = item.Value;

                    if (dmgText.timer <= 0 || dmgText.text == null)
                    {
                        _damageTextToRemove.Add(item.Key);
                        continue;
                    }

                    SpriteFont font;
                    // Font grows with the accumulated total: up to 5 uses size 26, up to 20 uses
                    // size 34, anything larger uses size 40.
                    if (dmgText.number <= 5)
                        font = FontManager.GetFont(FontManager.GameFont.SnowstormBold26);
                    else if (dmgText.number <= 20)
                        font = FontManager.GetFont(FontManager.GameFont.SnowstormBold34);
                    else
                        font = FontManager.GetFont(FontManager.GameFont.SnowstormBold40);
                    var text = dmgText.text;
                    var dims = font.MeasureString(text);

                    var posV = camera.GetScreenPosition(dmgText.pos);
                    // damageFade is 0 at the start and end of the timer and 1 at its midpoint, so
                    // the text rises up to 48 pixels and settles back.
                    posV.Z -= 48*dmgText.damageFade;
                    posV.Z -= (int)(dmgText.yOffset*camera.Zoom);

                    _hudBatch.DrawString(font, text, new Vector2(posV.X, posV.Z) - new Vector2(dims.X, dims.Y)/2f, dmgText.color * camera.GetPogFadeAlpha());
                }

                foreach (var entity in _damageTextToRemove)
                    _damageText.Remove(entity);
        	}
        }

        /// <summary>
        /// Queues all HUD drawing into the begun HUD batch. It is skipped when the HUD is hidden,
        /// results are showing or the view is invisible. Deferred sorting means later calls draw on
        /// top: entity HUDs, then button hints, dialogs, damage numbers and HUD text.
        /// </summary>
        public void DrawHUD(GuardedSpriteBatch spriteBatch, float elapsedTime)
		{
			if (_session.Rules.HideHud) return;
			if (_session.Results != null) return;
			if (!Visible) return;

			_session.World.Renderer.DrawHud(ActiveCamera, ObserverMode, elapsedTime);

			var controlMode = Screen.CurrentControlMode;
			var p = PlayerGroup.Active.FindByArmy(ActiveCamera.PlayerIndex);
			// If the camera's player uses a gamepad index different from the keyboard player's
			// index (taken as 0 when unset), hints are drawn for gamepad even when the screen is
			// in another mode.
			if (p != null && p.GetGamepadIndex() != (int)Screen.Game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault())
				controlMode = UIControlMode.Gamepad;

			// draw minerals
			foreach (var m in _session.World.EntityMinerals)
			{
				if (!m.Spawned) continue;
				m.Renderer.DrawHUD(spriteBatch, ActiveCamera, ObserverMode, controlMode);
			}

			// draw structures
			foreach (var s in _session.World.EntityStructures)
			{
				if (!s.Spawned) continue;
				s.Renderer.DrawHUD(spriteBatch, ActiveCamera, ObserverMode, controlMode);
			}

			// draw all actors
			foreach (var a in _session.World.EntityActors)
			{
				if (!a.Spawned) continue;
				if (a.Renderer == null) continue;
				a.Renderer.DrawHUD(spriteBatch, ActiveCamera, ObserverMode, controlMode);
			}

			Faction activeFaction = ActiveCamera.Faction;
			if (!ObserverMode && activeFaction != null)
			{
				// Draw the button hints
				Player player = PlayerGroup.Active.Players.Find((Player a) => a.ArmyIndex == ActiveCamera.PlayerIndex);
				if (player != null && !player.IsBot && player.Local)
					DrawContextualButtonHints(ActiveCamera.PlayerIndex, ActiveCamera, controlMode);
			}

			// draw dialogs
			foreach (var d in _session.World.EntityDialog)
			{
				// Dialog renderers are advanced here by a fixed 0.1 each HUD draw, not by the
				// elapsed time.
				d.Renderer.Update((FInt)0.1f);
				d.Renderer.DrawHUD(spriteBatch, ActiveCamera, ObserverMode, controlMode);
			}
			
			DrawDamageHUD(ActiveCamera);

			lock (_hudText)
			{
				foreach (var ht in _hudText)
				{
					var pos =  ActiveCamera.GetScreenPosition(ht.pos);
					// HUD text rises quadratically with elapsed fraction, reaching 64 pixels at
					// expiry. For example, halfway gives 64*0.25 = 16.
					pos.Z -= 64 * (float)Math.Pow((ht.totalTime - ht.timer)/ht.totalTime, 2);
					var font = FontManager.GetFont(ht.Font);
					var dims = font.MeasureString(ht.text);
					// Color is scaled by the remaining seconds, so the text fades out over its
					// last second.
					_hudBatch.DrawString(font, ht.text, new Vector2(pos.X, pos.Z) - dims/2f, ht.color*ht.timer * ActiveCamera.GetPogFadeAlpha());
				}
			}
		}
		
		/// <summary>
		/// Each frame, picks at most one contextual action for the commander and refreshes or
		/// creates its hint. Every existing hint is first flagged for removal, and DrawButtonHint
		/// clears the flag on the one still wanted. Hints left flagged play an exit tween and are
		/// dropped once it finishes.
		/// </summary>
		private void DrawContextualButtonHints(int playerIndex, Camera camera, UIControlMode controlMode)
		{
			if (_session.Rules.HideHud) return;

			Faction faction = _session.World.Factions[playerIndex];
			foreach (var h in _buttonHints)
				h.RemoveFlag = true;

			GameplayEntity ent = null;
			GameplayEntity posEnt = null;
			GameActions? action = null;
			string actionText = "";
			FInt? cost = null;
			float damage = 1.0f;
			ArmadaData.Point2 pos = ArmadaData.Point2.Zero;
			EntityData structureDataToBuild = null;
			// commander hints.
			if (faction != null && faction.Commander != null && faction.Commander.CanIssueOrders())
			{
				pos = new ArmadaData.Point2((int)faction.Commander.WorldPosition.X, (int)faction.Commander.WorldPosition.Z);
				posEnt = faction.Commander;

				// selling
				Army army = _session.World.Factions[playerIndex].Army;
				Color teamColor = GUIManager.GameTextColor;
				Buildable bToSell = army.GetSellStructure();

				// head over to dude to closest person in need of help.
				if (faction.ClosestInteractive != null && faction.ClosestInteractive.CanDisplayDialog)
				{
					ent = posEnt = faction.ClosestInteractive;
					var s = faction.ClosestInteractive as Buildable;
					if (s != null && s.CanRecruit)
					{
						actionText = Localization.Get(ArmadaData.LocString.GameView_Recruit);
						if (!faction.InfiniteFood)
							cost = s.GetSellCost();

						action = GameActions.BuildStructure;

					    structureDataToBuild = faction.ClosestInteractive.GetData();
					}
				}
				else if (bToSell != null)
				{
					if (_session.World.Script.SellingAllowed && _session.World.Script.ShowSellHints && bToSell.CanSell() && !bToSell.IsSelling())
					{
						posEnt = ent = bToSell;
						pos = bToSell.GridPosition;
						// A negative cost marks a refund; the drawing overload shows its absolute
						// value in the sell color.
						cost = -bToSell.GetSellCost();
						action = GameActions.SellStructure;
						structureDataToBuild = bToSell.GetData();

						// replace the hint if we're hovering over a structure that is queued for construction
						if (bToSell is Structure && army.BuildQueue.Contains(bToSell as Structure))
						{
							actionText = Localization.Format(ArmadaData.LocString.GameView_Cancel, new string[] { structureDataToBuild.DisplayName });
							action = GameActions.SellStructure;
						}
						else
						{
							actionText = Localization.Format(ArmadaData.LocString.GameView_Sell, new string[] {structureDataToBuild.DisplayName});
							action = GameActions.SellStructure;
						}
					}
				}
				// show the building you can build
				else if (_session.World.Script.BuildingAllowed)
				{
					// The deck card comes from the current frame's input, and GetBuildStructure
					// may replace both position and structure by reference.
					StructureData sdToBuild = faction.Deck.GetCard((int)faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().BuildStructure);
					StructureData sd = sdToBuild;
					pos = faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY().GetBuildPosition(faction);
					army.GetBuildStructure(ref pos, ref sdToBuild);
					// no currently playable structures can be built more than once at any one position, so CanBuild failing should just entail checking if it's the same structure
					int ceb = army.CanBuild(sdToBuild, pos);
					// if this is a new structure and we can build it
					if (sd != sdToBuild && sdToBuild != null && ceb.HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.NeedFood | Army.BuildResponse.Queue))
					{
						// A queued build names the farm, a gristmill is claimed, and anything else
						// uses the generic build text.
						if ((ceb & (int)Army.BuildResponse.Queue) != 0)
							actionText = Localization.Format(ArmadaData.LocString.GameView_Queue, DataSet.Active.FarmData.DisplayName);
						else if (sdToBuild == DataSet.Active.GristmillData)
							actionText = Localization.Format(ArmadaData.LocString.GameView_Claim, DataSet.Active.GristmillData.DisplayName);
						else
						    actionText = Localization.Format(ArmadaData.LocString.GameView_Build, sdToBuild.DisplayName);

                        action = GameActions.BuildStructure;
						cost = faction.GetBuildCost(sdToBuild, pos);
					    structureDataToBuild = sdToBuild;
						
						// Marks the hint with half alpha when the build cost exceeds current food.
						if (cost > faction.Food)
							damage = 0.5f;
					}
				}
			}

			// A scripted hint anchored on the commander is shown unless the contextual action is
			// the same action.
			if (_session.Script.ButtonHintText != null)
			{
				if (!action.HasValue || action.Value != _session.Script.ButtonHintAction)
					DrawButtonHint(null, faction.Commander, Point2.Zero, _session.Script.ButtonHintText, null, _session.Script.ButtonHintAction, 1, null, controlMode);
			}

			if (action.HasValue)
				DrawButtonHint(ent, posEnt, pos, actionText, structureDataToBuild as BuildableData, action.Value, damage, cost.HasValue ? (int?)(int)cost.Value : null, controlMode);

			foreach (var buttonHint in _buttonHints)
			{
				if (buttonHint.RemoveFlag)
				{
					// Starts the exit tween once per hint: it slides right 50 units while fading
					// out over 0.2 seconds, then clears IsAnimating so the hint can be removed.
					if (!buttonHint.IsRemoving)
					{
						Singleton<AudioManager>.Use.PlayCue("event:/ui/game_tooltip_out");

						buttonHint.IsAnimating = true;
						buttonHint.IsRemoving = true;
						buttonHint.Tween.Tween(buttonHint, new { X = 50f, Opacity = 0f }, 0.2f, 0.0f).Ease(UIUtils.EaseOutHard).OnComplete(() =>
						{
							buttonHint.IsAnimating = false;
						});
					}
				}

				// Tweens advance by the global frame time, independent of this method's callers.
				buttonHint.Tween.Update(GameWrapper.FrameTime);
				DrawButtonHint(buttonHint, camera);
			}
			_buttonHints.RemoveAll(a => a.RemoveFlag && !a.IsAnimating);
		}

		/// <summary>
		/// Refreshes the live hint with the same text and entity, or creates one. Does nothing when
		/// no button textures exist for the action and control mode.
		/// </summary>
		private void DrawButtonHint(GameplayEntity ent, GameplayEntity positionEntity, Point2 gridPos, string action, BuildableData structureDataToBuild, GameActions gameAction, float buttonAlpha, int? cost, UIControlMode controlMode)
		{
			List<Tuple<DataTexture, DataTexture, string>> buttons;
			if (!TextureManager.GetButtonHintTextures(gameAction, controlMode, out buttons)) return;

			// The anchor is the grid position at terrain elevation, lifted by a sixth of the
			// health bar offset or, failing that, of the first sprite's pivot height.
			FPoint position = new FPoint(gridPos.X, 0, gridPos.Z);
			position.Y = (FInt)_session.World.GetElevation(gridPos.X, gridPos.Z);
			if (structureDataToBuild != null)
			{
				// should we be using the same thing as the health bars so we're sure to be within their buffer
				if (structureDataToBuild.HealthBarYOffset != 0)
					position.Y += structureDataToBuild.HealthBarYOffset / 6;
				else if (structureDataToBuild.Sprites.Count > 0)
					position.Y += structureDataToBuild.Sprites[0].Pivot.Z / 6;
			}
			// Look for existing button hint
			foreach (var h in _buttonHints)
			{
				// Matching ignores hints that are already removing, so a returning action gets a
				// fresh hint instead of reviving one that is fading out.
				if (h.Hint == action && !h.IsRemoving && h.Entity == ent)
				{
					h.RemoveFlag = false;
					h.Hint = action;
					h.Cost = cost;
					h.Position = position;
					return;
				}
			}


			// Doesn't exist: we need a new one
			var buttonHint = new ButtonHint
			{
				Buttons = buttons,
				Cost = cost,
				Hint = action,
				PositionEntity = positionEntity,
				Entity = ent,
				Position = position,
				IsAnimating = true,
				X = -75,
				Background = new DataTexture("atlas", "ui", "blackbg_keymessage")
			};
			// New hints start 75 units left of their position and at the default opacity of zero,
			// then bounce in to full opacity over 0.2 seconds.
			buttonHint.Tween.Tween(buttonHint, new { X = buttonHint.X + 75, Opacity = 1f }, 0.2f).Ease(UIUtils.EaseBounce);
			_buttonHints.Add(buttonHint);

			Singleton<AudioManager>.Use.PlayCue("event:/ui/game_tooltip_in");
		}

		/// <summary>
		/// Lays out one hint: a background strip holding the hint text and optional cost, with
		/// button images stacked leftward from the text start.
		/// </summary>
		private void DrawButtonHint(ButtonHint buttonHint, Camera camera)
		{
			// handle color correctly (in case value is negative, convert it to positive!)
			if (buttonHint.Buttons.Count == 0) return;

			// The first unpressed button texture sets the horizontal centering and the actor HUD
			// offset.
			var buttonTexture = buttonHint.Buttons[0].Item2.Get().Texture;

			var calloutColor = GUIManager.CalloutTextColor;
			int? cost = buttonHint.Cost;
			// this isn't "really" needed, since if the cost is 0, the color will never be chosen if we're just going negative when cost < 0,
			// but it seems too confusing if you just look at the rest of the code an see "color = normal, cost = -buttonHint.Cost"
			if (buttonHint.Cost < 0)
			{
				calloutColor = GUIManager.StructureSellColor;
				cost = -buttonHint.Cost;
			}
			string stringCost = "";
			if (cost != null)
				stringCost = "(" + cost + ")";

			Vector3 pos;
			var hintString = buttonHint.Hint;
			// An entity anchor follows the entity's HUD position; otherwise the stored world
			// position is projected.
			if (buttonHint.PositionEntity != null)
			{
				pos = buttonHint.PositionEntity.GetHudPosition(camera);
				// While the hint is shown, the anchored actor's HUD offset grows by half the
				// button height, divided by zoom to convert from screen pixels.
				if (!buttonHint.IsRemoving)
				{
					var actor = buttonHint.PositionEntity as Actor;
					if (actor != null && actor.Renderer as ActorRenderer != null)
						(actor.Renderer as ActorRenderer).IncrementHudYOffset((int)(buttonTexture.Height/2/camera.Zoom));
				}
			}
			else
			{
				pos = camera.GetScreenPosition(buttonHint.Position);
			}
			var hintStringSize = FontManager.GetFont(FontManager.GameFont.SnowstormRegular24).MeasureString(hintString);
			var costStringSize = FontManager.GetFont(FontManager.GameFont.SnowstormRegular24).MeasureString(stringCost);
			// After this, the width covers the hint text, a 10 pixel gap and the cost text, and it
			// is used to center the strip and size the background.
			costStringSize.X += 10f + hintStringSize.X;
			var hintPos = new Point2((int)pos.X, (int)pos.Z);
			// Hints for an entity whose dialog is active shift 80 right and 20 down.
			if (buttonHint.Entity != null && buttonHint.Entity.DialogComponent != null && buttonHint.Entity.DialogComponent.IsDialogActive)
			{
				hintPos.X += 80;
				hintPos.Z += 20;
			}
			var rotate = 0f;
			// Centers the combined text on the anchor, with the tweened X offset and half a button
			// width added.
			hintPos.X += (int)(buttonHint.X - costStringSize.X / 2) + buttonTexture.Width / 2;
			hintPos.Z += (int)buttonHint.Y;
			_hudBatch.Draw(buttonHint.Background.Get().Texture, new Rectangle(hintPos.X - 25, hintPos.Z - 20, (int)(costStringSize.X + 32), 40), buttonHint.Background.Get().SrcRect, Color.White * buttonHint.Opacity, 0, Vector2.Zero, SpriteEffects.None, rotate);
			_hudBatch.DrawString(FontManager.GetFont(FontManager.GameFont.SnowstormRegular24), hintString, new Vector2(hintPos.X, hintPos.Z - hintStringSize.Y / 2 + 3), GUIManager.GameTextColor  * buttonHint.Opacity, 0, Vector2.Zero, Vector2.One, SpriteEffects.None, rotate);
			_hudBatch.DrawString(FontManager.GetFont(FontManager.GameFont.SnowstormRegular24), stringCost, new Vector2(hintPos.X + (int)hintStringSize.X, hintPos.Z - hintStringSize.Y / 2 + 3), calloutColor * buttonHint.Opacity);

			// Buttons are drawn from last to first, each placed left of the previous one.
			for (int i = buttonHint.Buttons.Count - 1; i >= 0; i--)
			{
				// if the key isn't null it means to draw both the texture combo and the key letter
				var unpressedButton = buttonHint.Buttons[i].Item2;
				var pressedButton = buttonHint.Buttons[i].Item1;
				var keyboardText = buttonHint.Buttons[i].Item3;

				// Handles showing the keyboard binding
				var uw = unpressedButton.Width;
				var keySize = Vector2.Zero;
				if (keyboardText != null)
				{
					keySize = _kbmModeFont.MeasureString(keyboardText);
					// A button is widened to fit its key label plus 32 pixels. For example, a 48
					// pixel texture with a 30 pixel label becomes 62 wide.
					uw = (int)Math.Max(uw, keySize.X + 32);
				}

				// Draw the pressed button, if applicable
				if (pressedButton != null)
					_hudBatch.Draw(pressedButton.Get().Texture, new Rectangle(hintPos.X - uw, hintPos.Z - unpressedButton.Height / 2, uw, unpressedButton.Height), null,
						Color.White * buttonHint.Opacity, rotate, Vector2.Zero, SpriteEffects.None, 0);

				// Unpressed Button
				_hudBatch.Draw(unpressedButton.Get().Texture, new Rectangle(hintPos.X - uw, hintPos.Z - unpressedButton.Height / 2, uw, unpressedButton.Height), null,
					Color.White * buttonHint.Opacity, rotate, Vector2.Zero, SpriteEffects.None, 0);

				if (keyboardText != null)
					_hudBatch.DrawString(_kbmModeFont, keyboardText, new Vector2(hintPos.X - uw / 2 - keySize.X / 2, hintPos.Z - keySize.Y / 2), GUIManager.ButtonHintKeyboardLabelColor * buttonHint.Opacity, rotate, Vector2.Zero, Vector2.One, SpriteEffects.None, 0);

				// Each next button overlaps the previous one by 10 pixels.
				hintPos.X -= uw - 10;
			}
		}

		/// <summary>
		/// Advances the view each frame: eases the vignette, counts down readout and HUD text
		/// timers and removes expired entries. Nothing runs, including the base update, until a
		/// camera exists.
		/// </summary>
		public override void Update(float elapsedTime)
		{
			if (ActiveCamera == null) return;

			base.Update(elapsedTime);

			var cur = ActiveCamera.GetCurTarget() as Actor;
			if (ActiveCamera.TeamIndex >= 0 && cur != null)
			{
				// targetAlpha is the gap to one minus the health fraction, closed at rate 2 per
				// second. At half health with alpha 0 and elapsed 0.016, alpha gains 0.5*0.032 =
				// 0.016.
				float targetAlpha = 1 - (float)(cur.Health / (FInt)(float)cur.GetMaxHealth()) - _damageAlpha;
				float alphaSpeed = 2 * elapsedTime;
				_damageAlpha += targetAlpha*alphaSpeed;
			} else {
				_damageAlpha = 0.0f;
			}

			lock (_damageText)
			{
				foreach (var dText in _damageText.Values)
				{
					if (dText.number >= FIntConst.OneHalf)
						dText.timer -= elapsedTime;
				}

				var toRemove = _damageText.Where(d => d.Value.timer <= 0).ToList();
				foreach (var kvp in toRemove)
					_damageText.Remove(kvp.Key);
			}

			lock (_hudText)
			{
				foreach (var ht in _hudText)
				{
					ht.timer -= elapsedTime;
					// Following entries track the entity's draw position each frame, lifted the
					// same way as when they were added.
					if (ht.entity != null && ht.followEntity)
					{
						ht.pos = ht.entity.DrawPosition;
						if (ht.entity is Buildable)
							ht.pos.Y += (ht.entity as Buildable).GetData().HealthBarYOffset/6;
					}
				}
				_hudText.RemoveAll(t => t.timer <= 0);
			}
		}

		/// <summary>
		/// Begins the HUD batch and queues the HUD through DrawHUD; the batch is flushed later in
		/// Draw.
		/// </summary>
		public override void PrepDraw(float elapsedTime)
		{
			base.PrepDraw(elapsedTime);
			_prepped = true;

			// [NUCLEARWINTER] Draw HUD info
			var matrix = Screen.Game.GameMatrix;
			var safeArea = Screen.Game.TitleSafeArea;
			// HUD coordinates are offset by the layout origin, scaled from internal width to the
			// safe area width. For example, a 1920 safe width over a 1280 internal width gives
			// 1.5, so a layout X of 100 becomes 150.
			var scale = (float)safeArea.Width/(float)InternalMode.Width;
			matrix *= Matrix.CreateTranslation(LayoutRect.X * scale, LayoutRect.Y * scale, 0);
			_hudBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, DepthStencilState.None, Screen.Game.ScissorRasterizerState, null, matrix);

			DrawHUD(_hudBatch, elapsedTime);
		}

		public override void Draw()
		{
			if (ActiveCamera == null) return;

			// The screen's batch is suspended so the world, the HUD and the overlays use their own
			// batches in order.
			Screen.SuspendBatch();

			// Draw the game
			GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, null, null, Screen.Game.ScissorRasterizerState, null, Screen.Game.GameMatrix);
			base.Draw();
			GraphicsManager.End(0);

			if (_prepped)
			{
				// The deferred HUD batch is flushed under a scissor matching the scaled layout
				// rectangle, and the previous scissor is restored afterwards.
				var scissor = Screen.Game.GraphicsDevice.ScissorRectangle;
				var scale = (float) Screen.Game.TitleSafeArea.Width/(float) InternalMode.Width;
				Screen.Game.GraphicsDevice.ScissorRectangle = new Rectangle(Screen.Game.TitleSafeArea.X + (int) (LayoutRect.X*scale), Screen.Game.TitleSafeArea.Y + (int) (LayoutRect.Y*scale), (int) (LayoutRect.Width*scale),
					(int) (LayoutRect.Height*scale));
				_hudBatch.End();
				Screen.Game.GraphicsDevice.ScissorRectangle = scissor;
			}

			// Draw the damage indicator fullscreen mask thingy
			if (_session.Rules.CurrentSessionUsage == GameRules.Usage.Game || _session.Rules.CurrentSessionUsage == GameRules.Usage.Replay)
			{
				GraphicsManager.Begin(0, SpriteSortMode.Deferred, BlendState.NonPremultiplied, null, null, Screen.Game.ScissorRasterizerState, null, Screen.Game.GameMatrix);
				if (!_session.Rules.HideHud && _damageAlpha > 0)
					GraphicsManager.Draw(0, _fullScreenDamage.Get().Texture, LayoutRect, null, Color.White * _damageAlpha * _damageAlpha);
				GraphicsManager.End(0);
			}

			// Draw the fade
			if (_fadeAlpha < 1)
			{
				GraphicsManager.Begin(0, SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, Screen.Game.ScissorRasterizerState, null, Screen.Game.GameMatrix);
				GraphicsManager.Draw(0, TextureManager.SimpleTexture, LayoutRect, Color.Black * (1 - _fadeAlpha));
				GraphicsManager.End(0);
			}

			// Graphics layer 0 is left begun with the game matrix when this method returns.
			GraphicsManager.Begin(0, SpriteSortMode.Deferred, null, null, null, Screen.Game.ScissorRasterizerState, null, Screen.Game.GameMatrix);
		}

		/// <summary>
		/// Per-entity damage readout: accumulated total, display text, and a timer that drives both
		/// expiry and the rise offset.
		/// </summary>
		private class DamageText
		{
			public const float DAMAGE_FADE_TIME = 0.4f;
			public FInt yOffset;
			public FPoint pos;
			public FInt number;
			public string text;
			public Color color;
			public float timer;

			public float damageFade
			{
				// Sine of the timer's fraction of the fade time: 0 at both ends, 1 when the timer
				// is 0.2.
				get { return (float)Math.Sin(Math.PI * timer / DAMAGE_FADE_TIME); }
			}
		}

		private class HUDText
		{
			public int playerIndex;
			public FPoint pos;
			public DrawableEntity entity;
			public bool followEntity;
			public float timer;
			/// <summary>
			/// Full lifetime, used to compute the rise fraction in DrawHUD.
			/// </summary>
			public float totalTime;
			public string text;
			public DataTexture texture;
			public FontManager.GameFont Font;
			public Color color;
		}

		/// <summary>
		/// Animated hint state: X and Opacity are driven by the tweener, RemoveFlag marks it
		/// unwanted this frame, and IsRemoving and IsAnimating track the exit tween.
		/// </summary>
		private class ButtonHint
		{
			public Tweener Tween;
			public GameplayEntity Entity;
			public GameplayEntity PositionEntity;
			public FPoint Position;
			public float X;
			public float Y;
			public float Opacity;
			public string Hint;
			public int? Cost;
			public DataTexture Background;
			/// <summary>
			/// Each tuple holds a pressed texture that may be null, an unpressed texture, and an
			/// optional keyboard label.
			/// </summary>
			public List<Tuple<DataTexture, DataTexture, string>> Buttons;
			public bool IsAnimating;
			public bool IsRemoving;
			public bool RemoveFlag;
			public bool showButtonBackground;

			public ButtonHint()
			{
				Tween = new Tweener();
			}
		}
	}
}
