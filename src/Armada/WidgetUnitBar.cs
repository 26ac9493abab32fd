/*
 * Shows one icon per card in a faction's deck. The highlighted card is enlarged and marked by
 * arrows, and a gamepad button image appears under any card bound to a selection slot. SetFaction
 * attaches a session and player, subscribes to production and session-end events, and builds the
 * icons; Start then sizes and places them. Each Update rebuilds the bar if the icon count no
 * longer matches the deck, refreshes cooldown timers and unit counts, and ages the production
 * notices that Draw floats upward. HandleInput moves the highlight and edits slot bindings until
 * the session ends.
 */
using System;
using ArmadaData;
using Glide;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.Collections.Generic;
using Armada.Graphics;
using Microsoft.Xna.Framework.Audio;
using NuclearWinter;
using NuclearWinter.UI;
using System.Linq;
using System.Text;
using System.Net.Http;
using GalaxyCSharp;
using Armada.GUI;
using static ArmadaData.Bindings;
using Armada.Utils;

namespace Armada
{
	public class WidgetUnitBar : AnimatedGroup
	{
		private Session _session;

		// The player this UI is attached to
		private int _playerIndex;
		/// <summary>
		/// Looked up on every access. It is null while there is no session, or when the session has
		/// no faction for this player index.
		/// </summary>
		private Faction _faction
		{
			get
			{
				Faction faction = null;
				if (_session != null)
				{
					_session.World.Factions.TryGetValue(_playerIndex, out faction);
				}
				return faction;
			}
		}

		// Visuals
		private Group _iconGroup;
		private List<CharacterIcon> _icons;
		private List<AnimatedImage> _bindings;
		private AnimatedImage _arrows;

		private bool _sessionEnded;

		private const int ICON_POSITION_Y = 30;
		private const int ICON_MARGIN_WIDTH = 30;
		public const int BAR_HEIGHT = ICON_POSITION_Y + 130;
		private int _size;
		private bool _left;
		private CharacterIcon _selectedIcon;
		private int _highlightIndex;
		private int _lastHighlightIndex;
		private bool _started;

		private Vector2 ProductionMove = new Vector2(0, -100);
		/// <summary>
		/// Notices are keyed by deck card index, and each has its own countdown, so several can
		/// overlap on one card.
		/// </summary>
		private Dictionary<int, List<ProductionNotification>> ProductionStartedNotifications = new Dictionary<int, List<ProductionNotification>>();
		private const float ProductionNotificationTime = 2f;
		private StringBuilder _stringBuilder = new StringBuilder(10);

		public WidgetUnitBar(Screen screen, int size, bool left) : base(screen)
		{
			_size = size;
			_left = left;

			// One timer per selection slot. -1 means no hold is in progress; a value from 0 counts
			// the seconds a controller button has been held.
			_rebindTimer = new float[10];
			for (int i = 0; i < 10; ++i)
			{
				_rebindTimer[i] = -1f;
			}

			_iconGroup = new Group(Screen);
			_iconGroup.AnchoredRect = AnchoredRect.CreateFull(ICON_POSITION_Y, 0, ICON_MARGIN_WIDTH, 0);
			AddChild(_iconGroup);

			Layout(true);
		}

		public void SetFaction(Session session, int playerIndex, bool start)
		{
			_session = session;
			_playerIndex = playerIndex;

			_session.World.Events.ProductionEvents.Listen(OnHUDProductionEvent);
			_session.SessionEndedEvent.Listen(OnSessionEndedEvent);

			Layout(true);
			
			if (start)
			{
				Start(0f);
			}
		}

		private void Layout(bool doTweenIn)
		{
			_iconGroup.Clear();

			_arrows = new AnimatedImage(Screen, new DataTexture("atlas", "ui", "pogarrows"), 1.0f);

			_icons = new List<CharacterIcon>();
			_bindings = new List<AnimatedImage>();

			int i = 0;
			// Icon backgrounds cycle through three textures by card position, so the fourth card
			// reuses the first.
			List<string> iconTextures = new List<string>() { "unitbar_circlebg", "unitbar_circlebg1", "unitbar_circlebg2" };

			if (_faction != null)
			{
				int numCards = _faction.Deck != null ? _faction.Deck.Cards.Count : 0;

				for (int k = 0; k < numCards; ++k)
				{
					var card = _faction.Deck.Cards[k];

					// Icons
					CharacterIcon icon = new CharacterIcon(Screen, iconTextures[i%3], null,
						ArmadaData.SpriteData.GetData("timer_circle"), new Point(0, -2), new Vector2(0, 55));
					icon.TimerColor = GUIManager.MenuTextColor;
					icon.TimerScale = 1.085f;

					// Cache portrait & make sure scaling icons still fit
					card.Data.CachePortraits();
					if (_size < 2)
					{
						icon.Scale = 0.8f;
					}

					// Animation setup
					int position = GetIconPosition(i);
					// When tweening in, icons are placed at height -120 instead of their resting
					// height of 30.
					if (doTweenIn)
					{
						icon.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(position, -120, 130, 130);
					}
					else
					{
						icon.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(position, ICON_POSITION_Y, 130, 130);
					}

					// Bindings
					AnimatedImage binding = new AnimatedImage(Screen, null, 1f);
					binding.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(position + 60, ICON_POSITION_Y + 10, 30, 30);
					_bindings.Add(binding);

					i += 1;

					icon.SetStructure(card.Data, true, false);
					icon.TintColor = _faction.GetColor();
					icon.Padding = new Box(3, 3, 3, 3);
					_icons.Add(icon);
					_iconGroup.AddChild(icon);
					_iconGroup.AddChild(binding);
				}
			}

			_iconGroup.AddChild(_arrows);
		}

		public void Start(float delay)
		{
			_started = true;

			// Animate all icons and bindings
			for (int i = 0; i < _icons.Count; ++i)
			{
				UpdateBinding(i);

				// Stagger example: card 3 with no extra delay starts at 0.25 + 3 * 0.05 = 0.4 s.
				float tweenDelay = 0.25f + i * 0.05f + delay;

				// Icons
				int position = GetIconPosition(i);
				if (!_started)
				{
					_icons[i].AnimateTo(position, ICON_POSITION_Y, 0.5f, tweenDelay).Ease(UIUtils.EaseBounce);
				}
				// The highlighted card is drawn at 1.0 and the others at 0.75; with _size below 2
				// these become 0.8 and 0.6.
				float scale = i == _highlightIndex ? 1.00f : 0.75f;
				if (_size < 2)
				{
					scale *= 0.8f;
				}
				_icons[i].Scale = scale;

				// Bindings
				_bindings[i].AnimateTo(position, ICON_POSITION_Y + (int)(60 * scale), tweenDelay).Ease(UIUtils.EaseBounce);

				// Arrows
				if (i == _highlightIndex && !_started)
				{
					_arrows.SetScale(scale);
					_arrows.Opacity = 0f;
					_arrows.FadeIn(0.5f, tweenDelay);
				}
			}

			if (_icons.Count > 0)
			{
				// Re-selecting the current highlight applies positions and scales through the same
				// tweens that player input uses.
				SelectIcon(_highlightIndex);
				UpdateArrowPosition();
			}
		}

		private void UpdateBinding(int i)
		{
			Player player = PlayerGroup.Active.FindByArmy(_playerIndex);
			if (player == null)
				return;

			// Since we may have just rebuilt the deck, we might potentially have more unit bar icons than bindings
			if (i >= _bindings.Count)
				return;

			// Scans the ten selection slots for the first one that has a gamepad button and points
			// at card i, and shows that button's image.
			for (int j = 0; j < 10; ++j)
			{
				Buttons b;
				if (OptionsData.Active.Bindings.Gamepad.TryGetValue(GameActions.SelectUnit1 + j, out b))
				{
					if (player.UnitBindings[j] == i)
					{
						_bindings[i].DataTex = TextureManager.GetGamepadButtonImage(b);
						return;
					}
				}
			}

			// If we don't have a binding...
			_bindings[i].TextureFile = null;
		}

		private int GetIconPosition(int index)
		{
			Vector2 center = new Vector2(_iconGroup.LayoutRect.Width / 2, 0);
			// With no cards it returns 0 before the per-card margin is computed, so there is no
			// division by zero.
			if (_faction.Deck.Cards.Count == 0)
			{
				return 0;
			}
			// Spacing is the group width over the card count, capped at 110. Cards left of the
			// highlight shift 15 further left and cards right of it 15 further right. Subtracting
			// 65, half the 130-pixel icon, turns a centre into a left edge. With width 600 and
			// five cards, highlighted card 2 gets 235, card 0 gets 0, and card 4 gets 470.
			int iconMargin = Math.Min(110, _iconGroup.LayoutRect.Width / _faction.Deck.Cards.Count);
			if (index < _highlightIndex)
			{
				// 15px for extra margin
				return (int)(center.X + (index - _faction.Deck.Cards.Count / 2f + 0.5f) * iconMargin - 15f) - (130) / 2;
			}
			else if (index == _highlightIndex)
			{
				return (int)(center.X + (index - _faction.Deck.Cards.Count / 2f + 0.5f) * iconMargin) - (130) / 2;
			}
			else
			{
				// 15px for extra margin
				return (int)(center.X + (index - _faction.Deck.Cards.Count / 2f + 0.5f) * iconMargin + 15f) - (130) / 2;
			}
		}

		public override void Update(float elapsedTime)
		{
			base.Update(elapsedTime);

			// An empty bar, or a deck whose size changed, triggers a full rebuild without the
			// tween-in offset, followed by an immediate Start.
			if (_icons.Count == 0 || _icons.Count != _faction.Deck.Cards.Count)
			{
				Layout(false);
				Start(0f);
			}

			Player player = PlayerGroup.Active.FindByArmy(_playerIndex);
			if (player == null || _session.World == null)
			{
				return;
			}

			_arrows.Visible = _icons.Count > 0;
			_lastHighlightIndex = _highlightIndex;

			for (int i = 0; i < _icons.Count; i++)
			{
				_icons[i].Blocked = false;

				var deckCard = _faction.Deck.Cards[i];
				if (deckCard != null && _faction.DeckStats.ContainsKey(deckCard.Data))
				{
					Faction.DeckStat deckStat = _faction.DeckStats[deckCard.Data];

					Faction.DeckItem deckItem;
					bool tracked = _faction.DeckItems.TryGetValue(deckCard.Data.GetName(), out deckItem);
					// While a tracked card is on cooldown, the timer shows the remaining fraction:
					// 3 left of a 10 cooldown gives 0.3. Otherwise it shows the card's
					// MaxProgress.
					if (tracked && deckItem.Cooldown > 0)
					{
						_icons[i].SetTimer((float)deckItem.Cooldown / (float)deckCard.Data.Cooldown);
					}
					else
					{
						_icons[i].SetTimer((float)deckStat.MaxProgress);
					}

					_stringBuilder.Clear();

					_icons[i].Blocked = deckStat.Blocked;

					BehaviorDataProduction production = deckCard.Data.GetBehavior<BehaviorDataProduction>();
					// Non-summon production cards with a supply cap show count over cap, such as
					// 2/5. Other cards show the count alone when it is non-zero, and an empty tab
					// when it is zero.
					if (production != null && !production.Summon && deckStat.MaxSupply > 0)
					{
						_stringBuilder.AppendFormat("{0}/{1}", deckStat.UnitCount, deckStat.MaxSupply);
					}
					else if (deckStat.UnitCount != 0)
					{
						_stringBuilder.AppendFormat("{0}", deckStat.UnitCount);
					}

					_icons[i].TabText = _stringBuilder.ToString();
				}
			}

			UpdateHighlightedIcon();

			foreach (KeyValuePair<int, List<ProductionNotification>> cardNotification in ProductionStartedNotifications)
			{
				foreach (var notification in cardNotification.Value)
				{
					// Each notice loses the frame's elapsed time and is dropped once at or below
					// zero, so it lives 2 seconds.
					notification.Timer -= elapsedTime;
				}
				cardNotification.Value.RemoveAll(a => a.Timer <= 0f);
			}

			if (_selectedIcon != null)
			{
				UpdateArrowPosition();
			}
		}

		private void UpdateArrowPosition()
		{
			// Arrows are offset (-18, -20) from the highlighted icon at full scale, or (12, 0) at
			// 0.8 scale when _size is below 2. Their rect is the arrow image's content size times
			// that scale.
			Point ArrowOffset = new Point(-18, -20);
			float scale = 1f;
			if (_size < 2)
			{
				ArrowOffset = new Point(12, 0);
				scale *= 0.8f;
			}
			int position = GetIconPosition(_highlightIndex);
			_arrows.Visible = true;
			_arrows.SetScale(scale);
			_arrows.AnchoredRect = AnchoredRect.CreateBottomLeftAnchored(position + ArrowOffset.X,
				ICON_POSITION_Y + ArrowOffset.Y,
				(int)(_arrows.ContentWidth * scale), (int)(_arrows.ContentHeight * scale));
		}

		public override void HandleInput(float dt)
		{
			Player player = PlayerGroup.Active.FindByArmy(_playerIndex);

			if (player == null)
				return;

			int pi = player.GetGamepadIndex();

			// Input is ignored when the player has gamepad index -1, when the screen is inactive,
			// or after the session has ended.
			if (pi == -1)
				return;

			if (!Screen.IsActive)
				return;

			if (_sessionEnded)
				return;

			if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.SelectStructureLeft, pi) || Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.SelectStructureLeftAlt, pi))
			{
				if (_faction.Deck.Cards.Count > 0)
				{
					Singleton<AudioManager>.Use.PlayCue("event:/ui/game_cardleft");
					
					// Left and right wrap: left from card 0 goes to the last card, and right from
					// the last card goes to card 0.
					int cardIndex = _highlightIndex - 1;
					if (cardIndex < 0)
					{
						cardIndex = _faction.Deck.Cards.Count - 1;
					}
					SelectIcon(cardIndex);
				}
			}

			if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.SelectStructureRight, pi) || Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.SelectStructureRightAlt, pi))
			{
				if (_faction.Deck.Cards.Count > 0)
				{
					Singleton<AudioManager>.Use.PlayCue("event:/ui/game_cardright");
					int cardIndex = _highlightIndex + 1;
					if (cardIndex >= _faction.Deck.Cards.Count)
					{
						cardIndex = 0;
					}
					SelectIcon(cardIndex);
				}
			}

			if (isKeyboard())
			{
				// This path checks only the first nine selection actions, and it picks a card only
				// if one exists at that index.
				for (int i = 0; i < 9; ++i)
				{
					if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.SelectUnit1 + i, player.GetGamepadIndex()) && player.GetFaction(_session).Deck.GetCard(i) != null)
					{
						SelectIcon(i);
					}
				}
			}
			else
			{
				for (int i = 0; i < 10; ++i)
				{
					if (Singleton<GameInputManager>.Use.WasKeyboardButtonJustPressed(GameActions.SelectUnit1 + i, player.GetGamepadIndex()) && player.GetFaction(_session).Deck.GetCard(i) != null)
					{
						if (i < _highlightIndex)
						{
							Singleton<AudioManager>.Use.PlayCue("event:/ui/game_cardleft");
						}
						else if (i > _highlightIndex)
						{
							Singleton<AudioManager>.Use.PlayCue("event:/ui/game_cardright");
						}

						SelectIcon(i);
					}

					if (Singleton<GameInputManager>.Use.WasControllerButtonJustPressed(GameActions.SelectUnit1 + i, player.GetGamepadIndex()))
					{
						_rebindTimer[i] = 0f;
					}

					if (Singleton<GameInputManager>.Use.IsControllerButtonPressed(GameActions.SelectUnit1 + i, player.GetGamepadIndex()))
					{
						// Holding for 0.5 s toggles slot i's binding to the highlighted card. If
						// the slot already holds that card it is cleared to -1. Otherwise the slot
						// takes the card and any other slot holding it is cleared, so a card has
						// at most one slot. The timer then stays at or above 0.5, so one hold
						// toggles only once.
						if (_rebindTimer[i] >= 0f && _rebindTimer[i] < 0.5f)
						{
							_rebindTimer[i] += dt;
							if (_rebindTimer[i] >= 0.5f)
							{
								for (int j = 0; j < 10; ++j)
								{
									if (j == i)
									{
										if (player.UnitBindings[i] == _highlightIndex)
										{
											player.UnitBindings[i] = -1;
										}
										else
										{
											player.UnitBindings[i] = _highlightIndex;
										}
									}
									else if (player.UnitBindings[j] == _highlightIndex)
									{
										player.UnitBindings[j] = -1;
									}
								}
								for (int j = 0; j < 10; ++j)
								{
									UpdateBinding(j);
								}

								Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_unit_select");
							}
						}
					}
					else if (Singleton<GameInputManager>.Use.WasControllerButtonJustReleased(GameActions.SelectUnit1 + i, player.GetGamepadIndex()))
					{
						// Releasing the slot's button jumps to the card bound to it. The left or
						// right cue is chosen by which side of the highlight that card lies on,
						// and an unbound slot does nothing.
						int sI = player.UnitBindings[i];
						if (sI != -1 && player.GetFaction(_session).Deck.GetCard(sI) != null)
						{
							if (sI < _highlightIndex)
							{
								Singleton<AudioManager>.Use.PlayCue("event:/ui/game_cardleft");
							}
							else if (sI > _highlightIndex)
							{
								Singleton<AudioManager>.Use.PlayCue("event:/ui/game_cardright");
							}

							SelectIcon(sI);
						}
					}
				}
			}
		}

		private bool isKeyboard()
		{
			Player player = PlayerGroup.Active.FindByArmy(_playerIndex);
			if (player == null)
				return false;

			// Counts as keyboard only when the player's gamepad slot is disconnected and equals
			// the keyboard player index; a missing index is read as 0.
			return !Screen.Game.InputMgr.GamePadStates[player.GetGamepadIndex()].IsConnected &&
				player.GetGamepadIndex() == (int)Screen.Game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault();
		}

		private void UpdateHighlightedIcon()
		{
			int index = _highlightIndex;
			int lastIndex = _lastHighlightIndex;
		}

		private void SelectIcon(int index, bool move = true)
		{
			_highlightIndex = index;
			_rebindTimer[index] = -1;

			// An index outside the icons leaves no selected icon, which stops Update from
			// repositioning the arrows.
			if (index >= 0 && index < _icons.Count)
			{
				_selectedIcon = _icons[index];
			}
			else
			{
				_selectedIcon = null;
			}

			for (int i = 0; i < _icons.Count; i++)
			{
				if (move)
				{
					int position = GetIconPosition(i);
					// Move tweens take 0.1 s with no delay. Each binding goes to position + 50 and
					// height 30 + 120 * scale: 150 under the highlighted card and 120 under the
					// rest, at full size.
					var tween = _icons[i].AnimateTo(position, ICON_POSITION_Y, 0.1f, 0);
					tween.Ease(UIUtils.EaseOutHard);
					float scale = i == index ? 1.00f : 0.75f;
					if (_size < 2)
					{
						scale *= 0.8f;
					}

					tween = _icons[i].ScaleTo(scale, 0.1f, 0);
					tween.Ease(UIUtils.EaseOutHard);

					tween = _bindings[i].AnimateTo(position + 50, ICON_POSITION_Y + (int)(120 * scale), 0.1f, 0);
					tween.Ease(UIUtils.EaseOutHard);
				}
			}
		}

		public int GetIndex()
		{
			return _highlightIndex;
		}

		private class ProductionNotification
		{
			public string ProductionNotificationText;
			public float Timer = ProductionNotificationTime;
		}

		private void OnHUDProductionEvent(object sender, WorldEvents.EventArgsProduction args)
		{
			// Only production by this bar's faction, for a card still in the deck, adds a notice.
			if (args.Faction != _faction)
			{
				return;
			}

			var spawnedStructureCard = _faction.Deck.GetCard(args.CardIndex);
			if (spawnedStructureCard == null)
			{
				return;
			}

			// Add a notification (this is because we want the icons to be able to animate out and get GC'd separately from the session)
			if (!ProductionStartedNotifications.ContainsKey(args.CardIndex))
			{
				ProductionStartedNotifications.Add(args.CardIndex, new List<ProductionNotification>());
			}
			ProductionNotification notification = new ProductionNotification();
			// The notice reads a minus sign followed by the card's production cost, so a cost of
			// 40 shows -40.
			notification.ProductionNotificationText = "-" + spawnedStructureCard.ProductionCost;
			ProductionStartedNotifications[args.CardIndex].Add(notification);
		}

		private float[] _rebindTimer;

		private void OnSessionEndedEvent(object sender, GameResult result)
		{
			// Stops further HandleInput; Update and Draw keep running.
			_sessionEnded = true;
		}

		public override void Draw()
		{
			base.Draw();

			// Draw the production notifications
			var font = FontManager.GetFont(FontManager.GameFont.SnowstormRegular32);
			for (int i = 0; i < _icons.Count; ++i)
			{
				if (ProductionStartedNotifications.ContainsKey(i))
				{
					foreach (ProductionNotification notification in ProductionStartedNotifications[i])
					{
						Vector2 textDim = font.MeasureString(notification.ProductionNotificationText);
						// elapsed runs from 0 to 1 over the 2-second life. With 1.5 s left it is
						// 0.25, so the text sits 25 pixels up from the icon's top, centred on it,
						// at 0.75 of the text colour.
						float elapsed = 1.0f - (notification.Timer / ProductionNotificationTime);
						Screen.Game.DrawString(font, notification.ProductionNotificationText, new Vector2(_icons[i].LayoutRect.Center.X - textDim.X / 2.0f, _icons[i].LayoutRect.Top) + this.ProductionMove * elapsed, GUIManager.GameTextColor * (1.0f - elapsed));
					}
				}
			}
		}
	}
}
