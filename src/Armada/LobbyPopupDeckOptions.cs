/*
 * Runs a lobby popup in which one player (_player) picks unit cards for a deck and then marks
 * themselves ready. Layout builds the child widgets, and the deck display widget calls back into
 * StructureHovered and StructureSelected; these update the portrait, the stats panel and the deck,
 * then send the deck to the controller. OnLobbyDataUpdate refreshes the labels, the ready hint and
 * the status line in _text, which Draw paints under the portrait every frame. Back, pad and
 * keyboard input first close the stats panel if it is open, and otherwise pass on to the deck
 * display. IsDeckFull is the shared test that decides readiness, which sound plays and which
 * widgets are shown.
 */
using Armada.Graphics;
using ArmadaData;
using Armada.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Armada
{
	public class LobbyPopupDeckOptions : LobbyPopup 
	{
		LobbyDeckDisplayWidget _deckDisplay = null;
		LobbyUnitPortraitWidget _unitPortrait = null;
		Image _readyIcon = null;
		Label _nameLabel = null;
		Label _unitTitleLabel = null;
		Label _unitTitleLabelShadow = null;
		UnitStatsWidget _moreInfo = null;
		ButtonHint _readyHint = null;
		/// <summary>
		/// True while the stats panel is the pane shown instead of the deck display; only
		/// SetMoreInfoVisible changes it.
		/// </summary>
		bool _moreInfoVisible = false;

		/// <summary>
		/// Resting Y positions of the two panes. When hidden, the stats panel slides down to 620
		/// and the deck display slides down to 660.
		/// </summary>
		const int _moreInfoY = 420;
		const int _deckDisplayY = 460;

		/// <summary>
		/// Status line built in OnLobbyDataUpdate and drawn by Draw, centred above the portrait's
		/// bottom edge.
		/// </summary>
		public string _text = string.Empty;

		public LobbyPopupDeckOptions(Screen screen, CustomLobbyModel model, CustomLobbyView view, CustomLobbyController controller) : base(screen, model, view, controller) 
		{
			// Builds the widgets here so they exist before any callback or lobby update reaches
			// the popup.
			Layout();
		}

		public override void Layout()
		{
			// Removes the previous children so calling Layout again does not stack a second set of
			// widgets.
			Clear();

			ArmadaImage backImage = new ArmadaImage(Screen, "ui/menus/armyselection_portraitbg");
			backImage.AnchoredRect = AnchoredRect.CreateTopCentered(0, backImage.ContentWidth, backImage.ContentHeight);
			AddChild(backImage);

			_nameLabel = new Label(Screen, "", Anchor.Center);
			_nameLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular30];
			_nameLabel.Color = _nameLabel.BaseColor = GUIManager.MenuTextColor;
			_nameLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, -5, 0, 80);
			AddChild(_nameLabel);

			_unitPortrait = new LobbyUnitPortraitWidget(Screen);
			_unitPortrait.AnchoredRect = AnchoredRect.CreateTopAnchored(16, 72, 17, 330);
			AddChild(_unitPortrait);

			ArmadaImage nameBlackOut = new ArmadaImage(Screen, "ui/menus/unitselectionnameblackout");
			nameBlackOut.AnchoredRect = AnchoredRect.CreateTopAnchored(16, 72, 17, 330);
			AddChild(nameBlackOut);

			_readyIcon = new ArmadaImage(Screen, "ui/menus/button_checkmark2");
			_readyIcon.AnchoredRect = AnchoredRect.CreateTopRightAnchored(-15, -15, _readyIcon.ContentWidth, _readyIcon.ContentHeight);
			AddChild(_readyIcon);
			_readyIcon.Visible = false;

			// The shadow is placed 2 pixels right of and below the main title label (left 2 vs 0,
			// top 72 vs 70), giving the title a drop shadow.
			_unitTitleLabelShadow = new Label(Screen, "", Anchor.Center);
			_unitTitleLabelShadow.AnchoredRect = AnchoredRect.CreateTopAnchored(2, 72, 0, 30);
			_unitTitleLabelShadow.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular26];
			_unitTitleLabelShadow.Color = _unitTitleLabelShadow.BaseColor = Color.Black;
			_unitTitleLabelShadow.Anchor = Anchor.Center;
			AddChild(_unitTitleLabelShadow);

			_unitTitleLabel = new Label(Screen, "", Anchor.Center);
			_unitTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 70, 0, 30);
			_unitTitleLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular26];
			_unitTitleLabel.Color = _unitTitleLabel.BaseColor = GUIManager.MenuTextColor;
			_unitTitleLabel.Anchor = Anchor.Center;
			AddChild(_unitTitleLabel);

			_moreInfo = new UnitStatsWidget(Screen);
			_moreInfo.AnchoredRect = AnchoredRect.CreateTopCentered(_moreInfoY, 461, 380);
			AddChild(_moreInfo);
			// Both panes start fully transparent, and the first SetMoreInfoVisible call fades the
			// chosen one in.
			_moreInfo.Opacity = 0f;

			// Passes the hover and select callbacks together with the world's deck size, so the
			// display's clicks come back through StructureHovered and StructureSelected.
			_deckDisplay = new LobbyDeckDisplayWidget(Screen, _model, false, 0.5f, StructureHovered, StructureSelected, _model.LobbyInfo.WorldDescription.DeckSize);
			_deckDisplay.AnchoredRect = AnchoredRect.CreateTopCentered(_deckDisplayY, 461, 380);
			AddChild(_deckDisplay);
			_deckDisplay.Opacity = 0f;

			_readyHint = new ButtonHint(
				Screen,
				Buttons.A, 
				Localization.Get(ArmadaData.LocString.CL_LetsGo),
				GUIManager.MenuTextColor,
				AudioManager.ButtonStyle.Normal,
				OnReadyClicked);

			_readyHint.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(20, backImage.ContentHeight - 40, _readyHint.ContentWidth, _readyHint.ContentHeight);
			AddChild(_readyHint);
			// The pad that triggers the hint comes from ListenIndex, which OnLobbyDataUpdate
			// assigns.
			_readyHint.RespectListenIndex = true;
			_readyHint.Visible = false;
		}

		/// <summary>
		/// The width is fixed. The height is the deck display's Y plus its height; for example, a
		/// 300-pixel-high display gives 760. The height is left unchanged until the deck display
		/// exists.
		/// </summary>
		protected internal override void UpdateContentSize()
		{
			ContentWidth = 436;

			if (_deckDisplay != null)
			{
				ContentHeight = _deckDisplayY + _deckDisplay.ContentHeight;
			}
		}

		/// <summary>
		/// Can be reached with a null button from the pad or keyboard paths. It only moves from
		/// ChoosingDeck to Ready when the deck is full, and it sets the local state before the
		/// request so the popup reflects the change at once.
		/// </summary>
		void OnReadyClicked(Button b, int gamepadIndex)
		{
			if (_player.State == PlayerLobbyState.ChoosingDeck && IsDeckFull())
			{
				_player.State = PlayerLobbyState.Ready;
				_controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.Ready);
				AudioManager.Use.PlayCue("event:/ui/menu_lobby_ready");
			}
		}

		/// <summary>
		/// Handles back in priority order: stop if there is no platform user or no local player at
		/// this pad; leave the lobby if the timer has run out; un-ready a ready player (bots go
		/// back to choosing a commander); close the stats panel; focus the last card of a non-empty
		/// deck; otherwise back out of deck selection.
		/// </summary>
		public override void OnBackPressed(int gamepadIndex)
		{
			_unitPortrait.ShowCommander(true);
			_deckDisplay.Highlight(null, false);
			var user = PlatformManager.Use.GetLocalUser((PlayerIndex)gamepadIndex);

			if (user == null)
			{
				return;
			}

			if (_model.GetLocalPlayerAtGamepad(gamepadIndex) == null)
			{
				return;
			}

			if (_model.IsTimerEnabled() && _controller.GetLocalTimer() <= 0)
			{
				_view.AttemptLeaveLobby(_player);
				return;
			}

			if (_player.State == PlayerLobbyState.Ready)
			{
				if (_player.NetworkType == NetworkTypes.Bot)
				{
					_controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingCommander);
				}
				else
				{
					_controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingDeck);
				}

				AudioManager.Use.PlayCue("event:/ui/menu_lobby_unready");
			}
			else if (_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
			}
			else if (_player.Deck != null && _player.Deck.Count > 0)
			{
                // Rather than removing a card, this highlights the most recently added one and
                // activates the deck display on it.
                DeckData.Card lastCard = _player.Deck.Cards.LastOrDefault();

                if (lastCard != null)
				{
					_deckDisplay.Highlight(lastCard.Data, false);
					_deckDisplay.Activate();
				}
			}
			else
			{
				if (_model.IsRankedLobby())
				{
					// In a ranked lobby, backing out of an empty deck means leaving the whole
					// lobby, so it asks for confirmation first.
					_view.DisplayLeaveLobbyConfirmation(() => _controller.LeaveLobby(new Armada.Network.EventArgsNetwork()));
				}
				else if (_model.LobbyInfo.Players.Any(p => p.NetworkType == NetworkTypes.Remote && p.PlayerType == PlayerType.Player))
				{
                    // If a remote human is in the lobby, going back to commander selection needs
                    // confirmation; the cancel action does nothing.
                    _view.DisplayLobbyMessage(
						Localization.Get(LocString.CL_BackOutOfDeckSelection),
						() => _controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingCommander),
						() => { } 
					);
				}
				else
				{
					_controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingCommander);
				}
			}
		}

		/// <summary>
		/// A null unit is ignored. Otherwise the portrait, both title labels and the stats panel
		/// all switch to the hovered unit.
		/// </summary>
		public void StructureHovered(StructureData data, bool playAudio)
		{
			if (data == null)
			{
				return;
			}

			bool locked = OptionsData.Active.IsUnitLocked(data);

			_unitPortrait.SetUnit(data);
			_unitTitleLabel.Text = data.LongName;
			_unitTitleLabelShadow.Text = data.LongName;

			BehaviorDataProduction production = data.GetBehavior<BehaviorDataProduction>();
			BuildableData buildable = (production != null) ? production.GetProductionData() as BuildableData : data;

			_moreInfo.SetUnit(data);

			if (playAudio)
			{
				AudioManager.Use.PlayCue("event:/ui/menu_army_roll_mouse");
			}
		}

		/// <summary>
		/// Rejects every change once the player is ready. A card already in the deck is removed
		/// only before MP_Starting. A new card is added when there is room and the card is not
		/// locked in the options. Every other case plays the invalid sound.
		/// </summary>
		public void StructureSelected(StructureData data)
		{
			if (_player == null)
			{
				return;
			}

			if (_player.State == PlayerLobbyState.Ready)
			{
				AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
			}
			else if(_player.Deck.ContainsCard(data))
			{
				if (_model.LobbyInfo.MatchProgress < MatchProgress.MP_Starting)
				{
					_player.Deck.RemoveCard(data);
					AudioManager.Use.PlayCue("event:/ui/menu_army_unit_deselect");
				}
				else
				{
					AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
				}
			}
			else if (!IsDeckFull())
			{
				if (OptionsData.Active.Player.CardsLocked.ContainsKey(data.GetName()))
				{
					AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
				}
				else
				{
					_player.Deck.Cards.Add(new DeckData.Card(data));

					// Checks again after adding to pick the sound: with a limit of 6 and 5 cards,
					// adding the sixth plays select_final.
					if (IsDeckFull())
					{
						AudioManager.Use.PlayCue("event:/ui/menu_army_unit_select_final");
					}
					else
					{
						AudioManager.Use.PlayCue("event:/ui/menu_army_unit_select");
					}

					if (data.EntitySoundPrefix != null)
					{
						// Also plays the unit's own select sound, built by appending "select" to
						// its prefix.
						AudioManager.Use.PlayCue(data.EntitySoundPrefix + "select");
					}
				}
			}
			else
			{
				AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
			}

			// Runs after every branch, including rejected ones, so the controller and the display
			// always get the current deck.
			_controller.RequestSetDeck(_player.Id, _player.Deck);
			_deckDisplay.UpdateDeck(_player.Deck);
			_moreInfo.SetUnit(data);
		}

		/// <summary>
		/// Replaces the whole deck, then sends it and redraws it the same way StructureSelected
		/// does.
		/// </summary>
		public void SetDeck(DeckData data)
		{
			_player.Deck = data;
			_controller.RequestSetDeck(_player.Id, _player.Deck);
			_deckDisplay.UpdateDeck(_player.Deck);
		}

		public void ToggleMoreInfo()
		{
			SetMoreInfoVisible(!_moreInfoVisible);
		}

		void SetMoreInfoVisible(bool v)
		{
			// Both panes are hidden when no local player is on the player's team or spectating,
			// and the requested state is not recorded in that case.
			bool showDeck = ShouldShowDeck();
			_deckDisplay.Visible = showDeck;
			_moreInfo.Visible = showDeck;
			
			if (!showDeck)
			{
				return;
			}

			// A full deck always forces the deck display back in place of the stats panel.
			if (IsDeckFull())
			{
				v = false;
			}

			bool changed = _moreInfoVisible != v;
			_moreInfoVisible = v;

			// Stops any animation still running on both panes before starting the new pair.
			_moreInfo.Cancel();
			_deckDisplay.Cancel();

			if (v)
			{
				// The slide sound plays only on a real change and only while decks are being
				// chosen.
				if (changed && _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
				{
					AudioManager.Use.PlayCue("event:/ui/pane_moreinfo_in");
				}

				// Made visible before fading in; the pane fading out is hidden only in its
				// OnComplete handler.
				_moreInfo.Visible = true;
				_moreInfo.FadeAndAnimateTo(1f, _moreInfo.AnchoredRect.Width, _moreInfoY, 0.25f, 0f).Ease(UIUtils.EaseBounce);
				_deckDisplay.FadeAndAnimateTo(0f, _deckDisplay.AnchoredRect.Width, 660, 0.25f, 0f).Ease(UIUtils.EaseOutHard).OnComplete(() => _deckDisplay.Visible = false);
			}
			else 
			{
				if (changed && _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
				{
					AudioManager.Use.PlayCue("event:/ui/pane_moreinfo_out");
				}

				_deckDisplay.Visible = true;
				_moreInfo.FadeAndAnimateTo(0f, _moreInfo.AnchoredRect.Width, 620, 0.25f, 0f).Ease(UIUtils.EaseOutHard).OnComplete(() => _moreInfo.Visible = false);
				_deckDisplay.FadeAndAnimateTo(1f, _deckDisplay.AnchoredRect.Width, _deckDisplayY, 0.25f, 0f).Ease(UIUtils.EaseBounce);
			}
		}

		/// <summary>
		/// Returns true when any local player is a spectator or shares a team with _player; returns
		/// false when there is no player.
		/// </summary>
		bool ShouldShowDeck()
		{
			if (_player == null)
			{
				return false;
			}

			return _model.LobbyInfo.Players.Any(p => p.NetworkType == NetworkTypes.Local && (p.PlayerType == PlayerType.Spectator || _model.GetTeam(p) == _model.GetTeam(_player)));
		}

		public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
		{
			// Returns no focus target, so pad input goes through the overrides below instead of
			// child focus.
			return null;
		}

		public override void OnPadAPress(int gamepadIndex)
		{
			// A while the ready hint is showing readies the player; otherwise it acts as activate.
			if (_readyHint.Visible)
			{
				OnReadyClicked(null, gamepadIndex);
			}
			else
			{
				OnActivateDownInternal();
			}
		}

		public override void OnPadMoveInternal(Direction _direction)
		{
			// While the stats panel is open, a move only closes it and is not passed on.
			if (_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
				return;
			}

			_deckDisplay.OnPadMoveInternal(_direction, 0);
		}

		public override bool OnActivateDownInternal()
		{
			if (_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
				return true;
			}
			else if (_player != null && _player.Deck.Cards.Count < _model.LobbyInfo.WorldDescription.DeckSize)
			{
				_deckDisplay.OnActivateDownInternal();
			}

			return true;
		}

		public override bool OnKeyPressInternal(Keys _key)
		{
			// With a full deck, Space readies using the keyboard's player index; a missing index
			// falls back to the enum default (0).
			if (_key == Keys.Space && IsDeckFull())
			{
				SetMoreInfoVisible(false);
				OnReadyClicked(null, (int)Screen.Game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
				return true;
			}
			else if (_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
				return true;
			}
			else
			{
				// Any other key closes the stats panel (which has no effect if it is already
				// closed) and goes to the deck display.
				SetMoreInfoVisible(false);
				return _deckDisplay.OnKeyPressInternal(_key);
			}
		}

		public override void OnLobbyDataUpdate(PlayerInfo info)
		{
			// Passes the update to the base class when there is no player, no info, a remote
			// update, or info that differs from _player in type, state, faction, id or name.
			if (_player == null || info == null || info.NetworkType == NetworkTypes.Remote || info.PlayerType != _player.PlayerType || info.State != _player.State || info.Faction != _player.Faction || info.Id != _player.Id || !info.Id.Name.Equals(_player.Id.Name))
			{
				base.OnLobbyDataUpdate(info);
			}

			UpdateContentSize();

			PlayerInfo otherPlayer = _model.GetFirstLocalPlayer();

			// The popup hides itself when it has no player or the lobby has no local player.
			if (_player == null || otherPlayer == null)
			{
				Visible = false;
				return;
			}

			if (_player.NetworkType == NetworkTypes.Local && _player.IsSecondary)
			{
				// A secondary local player listens on the pad matching their slot; otherwise the
				// player in charge does.
				_readyHint.ListenIndex = (PlayerIndex)_player.Id.Slot;
			}
			else
			{
				_readyHint.ListenIndex = Screen.Game.PlayerInCharge.GetValueOrDefault();
			}

			_nameLabel.Text = _player.Id.Name;

			_readyIcon.Visible = _player.State == PlayerLobbyState.Ready;
			_readyHint.Visible = false;

			_unitPortrait.SetFaction(_player.Faction);

			// The deck limit shown is the smaller of the world deck size and the display's pog
			// count: with a deck size of 8 and 6 pogs, the limit is 6.
			int fieldDeckSize = Math.Min(_model.LobbyInfo.WorldDescription.DeckSize, _deckDisplay.CountPogs());
			_deckDisplay.UpdateDeck(_player.Deck);
			_deckDisplay.SetPlayer(info);

			// With a full deck or no right to edit, the title is hidden and the line shows the
			// team (Team 0 shows as 1) and a ready prompt. The hint appears only for an editable
			// player who is not yet ready.
			if (IsDeckFull() || !_model.CanEditDeck(_player))
			{
				_unitTitleLabel.Visible = false;
				_unitTitleLabelShadow.Visible = false;

				StringBuilder sb = new StringBuilder();
				if (_model.GetTeamSelectionRequired())
				{
					sb.AppendFormat(Localization.Get(ArmadaData.LocString.LobbyView_Team), _player.Team + 1);
				}
				if (_player.State != PlayerLobbyState.Ready)
				{
					_readyHint.Visible = _model.CanEditDeck(_player);
					
					sb.Append(" ");
					sb.Append(Localization.Get(ArmadaData.LocString.CL_ReadyQ));
				}
				else
				{
					sb.Append(" ");
					sb.Append(Localization.Get(ArmadaData.LocString.CL_LetsGo));
				}

				_text = sb.ToString();
			}
			else
			{
				StringBuilder sb = new StringBuilder();
				if (_model.GetTeamSelectionRequired())
				{
					// Produces, for example, the localized team word followed by "2  3/6" for team
					// 1 with 3 of 6 cards.
					sb.AppendFormat("{0} {1}  {2}/{3}", Localization.Get(ArmadaData.LocString.CL_IndividualWordTeam), _player.Team + 1, _player.Deck.Cards.Count, fieldDeckSize);
				}
				else
				{
					sb.AppendFormat("{0}  {1}/{2}", Localization.Get(LocString.MP_ChoosingDecks), _player.Deck.Cards.Count, fieldDeckSize);
				}
				_text = sb.ToString();


				_unitTitleLabel.Visible = true;
				_unitTitleLabelShadow.Visible = true;
			}

			// Re-applies the current pane state so visibility follows the refreshed team, deck and
			// player.
			SetMoreInfoVisible(_moreInfoVisible);
		}

		public override void Draw()
		{
			base.Draw();

			if (_player == null)
			{
				return;
			}

			// The portrait switches to the commander once the deck is full or can no longer be
			// edited.
			_unitPortrait.ShowCommander(IsDeckFull() || !_model.CanEditDeck(_player));

			SpriteFont font = FontManager.GetFont(FontManager.GameFont.SnowstormBold38);
			Color textColor = GUIManager.GrayLabelColor;
			float pulse = GameUtils.RenderPulse(3f);

			// While a full deck is still not readied, the text pulses from gray toward white to
			// prompt the player.
			if (IsDeckFull() && _player.State == PlayerLobbyState.ChoosingDeck) 
			{
				textColor = Color.Lerp(GUIManager.GrayLabelColor, Color.White, pulse);
			}

			Vector2 textSize = font.MeasureString(_text);
			// Centres the text across the popup, with its baseline on the portrait's bottom edge;
			// the black copy is drawn 2 pixels right of and below it as a shadow.
			Vector2 textPos = new Vector2(LayoutRect.X + LayoutRect.Width / 2 - textSize.X / 2, _unitPortrait.LayoutRect.Bottom - textSize.Y);

			GraphicsManager.DrawString(0, font, _text, textPos + new Vector2(2, 2), Color.Black);
			GraphicsManager.DrawString(0, font, _text, textPos, textColor);
		}

		/// <summary>
		/// Full means at least min(world deck size, pog count) cards. _player and its deck must be
		/// non-null; Draw and ShouldShowDeck check _player first.
		/// </summary>
		bool IsDeckFull()
		{
			return (_player.Deck.Cards.Count >= Math.Min(_model.LobbyInfo.WorldDescription.DeckSize, _deckDisplay.CountPogs()));
		}
	}
}
