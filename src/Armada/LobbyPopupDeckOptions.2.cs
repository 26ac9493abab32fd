/*
 * Lets one lobby player build a deck of structure cards, preview a hovered unit and then mark
 * themselves ready. Layout builds every child widget, and the deck display calls back into
 * StructureHovered and StructureSelected. Those callbacks edit _player.Deck locally and then push
 * it through _controller.RequestSetDeck. OnLobbyDataUpdate refreshes the labels, the ready hint
 * and the _text subtitle, which Draw renders every frame under the portrait. Pad and keyboard
 * input either closes the stats pane, confirms ready, or is forwarded to the deck display.
 */
using System;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;

using Armada.Graphics;
using Armada.Network;
using ArmadaData;

namespace Armada
{
	public class LobbyPopupDeckOptions : LobbyPopup
	{
		LobbyDeckDisplayWidget _deckDisplay;
		LobbyUnitPortraitWidget _unitPortrait;

		Image _readyIcon;
		Label _nameLabel;
		Label _unitTitleLabel;
		Label _unitTitleLabelShadow;
		UnitStatsWidget _moreInfo;

		/// <summary>
		/// Subtitle built by OnLobbyDataUpdate; Draw measures and draws whatever this holds on
		/// every frame.
		/// </summary>
		public string _text = string.Empty;

		ButtonHint _readyHint;
		/// <summary>
		/// Tracks which of the two swapping panes is wanted: true shows the stats pane and false
		/// shows the deck display.
		/// </summary>
		bool _moreInfoVisible = false;

		/// <summary>
		/// The stats pane rests 40 px above the deck display. UpdateContentSize and the slide
		/// animations in SetMoreInfoVisible both measure from these offsets.
		/// </summary>
		const int _moreInfoY = 420;
		const int _deckDisplayY = 460;

		public LobbyPopupDeckOptions (Screen screen, CustomLobbyModel model, CustomLobbyView view, CustomLobbyController controller) : base(screen, model, view, controller)
		{
			// Builds the children at once, so the widget fields are set before any input or lobby
			// update reaches them.
			Layout();			
		}

		public override void Layout ()
		{
			// Clears first, so a repeated Layout starts from an empty child list instead of
			// stacking duplicates.
			Clear();

			ArmadaImage bg = new ArmadaImage(Screen, "ui/menus/armyselection_portraitbg");
			bg.AnchoredRect = AnchoredRect.CreateTopCentered(0, bg.ContentWidth, bg.ContentHeight);
			AddChild(bg);

			_nameLabel = new Label(Screen, "");
			_nameLabel.Font = Screen.Style.Fonts[32];
			_nameLabel.Color = _nameLabel.BaseColor = GUIManager.MenuTextColor;
			_nameLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, -5, 0, 80);
			AddChild(_nameLabel);
            
            _unitPortrait = new LobbyUnitPortraitWidget(Screen);
            _unitPortrait.AnchoredRect = AnchoredRect.CreateTopAnchored(16, 72, 17, 330);
            AddChild(_unitPortrait);

			ArmadaImage unitPortraitCover = new ArmadaImage(Screen, "ui/menus/unitselectionnameblackout");
			unitPortraitCover.AnchoredRect = AnchoredRect.CreateTopAnchored(16, 72, 17, 330);
			AddChild(unitPortraitCover);

			_readyIcon = new ArmadaImage(Screen, "ui/menus/button_checkmark2");
			_readyIcon.AnchoredRect = AnchoredRect.CreateTopRightAnchored(-15, -15, _readyIcon.ContentWidth, _readyIcon.ContentHeight);
			AddChild(_readyIcon);
			_readyIcon.Visible = false;

			// The shadow rectangle starts at (2, 72) against the title's (0, 70), so the black
			// copy shows 2 px right of and below the coloured text.
			_unitTitleLabelShadow = new Label(Screen, "");
			_unitTitleLabelShadow.AnchoredRect = AnchoredRect.CreateTopAnchored(2, 72, 0, 30);
			_unitTitleLabelShadow.Font = Screen.Style.Fonts[30];
			_unitTitleLabelShadow.Color = _unitTitleLabelShadow.BaseColor = Color.Black;
			_unitTitleLabelShadow.Anchor = Anchor.Center;
			AddChild(_unitTitleLabelShadow);

			_unitTitleLabel = new Label(Screen, "");
			_unitTitleLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 70, 0, 30);
			_unitTitleLabel.Font = Screen.Style.Fonts[30];
			_unitTitleLabel.Color = _unitTitleLabel.BaseColor = GUIManager.MenuTextColor;
			_unitTitleLabel.Anchor = Anchor.Center;
			AddChild(_unitTitleLabel);

			_moreInfo = new UnitStatsWidget(Screen);
			_moreInfo.AnchoredRect = AnchoredRect.CreateTopCentered(_moreInfoY, 461, 380);
			AddChild(_moreInfo);
			// Both panes start fully transparent; SetMoreInfoVisible fades in whichever one should
			// show.
			_moreInfo.Opacity = 0;

			// Hovering and selecting a card in this widget call StructureHovered and
			// StructureSelected below.
			_deckDisplay = new LobbyDeckDisplayWidget(Screen, _model, false, 0.5f, StructureHovered, StructureSelected, _model.LobbyInfo.WorldDescription.DeckSize);
			_deckDisplay.AnchoredRect = AnchoredRect.CreateTopCentered(_deckDisplayY, 461, 380);
			AddChild(_deckDisplay);
			_deckDisplay.Opacity = 0;

			_readyHint = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.CL_LetsGo), GUIManager.MenuTextColor, AudioManager.ButtonStyle.Normal, OnReadyClicked);
			// Sits 40 px above the bottom of the background art. It stays hidden until
			// OnLobbyDataUpdate decides the player can ready up, and that method also sets the
			// ListenIndex this flag depends on.
			_readyHint.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(20, bg.ContentHeight - 40, _readyHint.ContentWidth, _readyHint.ContentHeight);
			AddChild(_readyHint);
			_readyHint.RespectListenIndex = true;
			_readyHint.Visible = false;
		}

		protected internal override void UpdateContentSize()
		{
			// Width is fixed. Height only follows the deck display once it exists: with a 300 px
			// display it is 460 + 300 = 760.
			ContentWidth = 436;
			if (_deckDisplay != null)
			{
				ContentHeight = _deckDisplayY + _deckDisplay.ContentHeight;
			}
		}

		private void OnReadyClicked(Button b, int gamepadIndex)
		{
			// Ready is only reachable from ChoosingDeck with a full deck. The local state flips at
			// once and the change is also requested through the controller.
			if (_player.State == PlayerLobbyState.ChoosingDeck && IsDeckFull())
			{
				_player.State = PlayerLobbyState.Ready;
				_controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.Ready);
				Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_lobby_ready");
			}
		}

		public override void OnBackPressed(int gamepadIndex)
		{
            // The portrait reset and the highlight clear run before any early return, so they
            // happen on every back press.
            _unitPortrait.ShowCommander(true);
			_deckDisplay.Highlight(null, false);
			User user = PlatformManager.Use.GetLocalUser((PlayerIndex)gamepadIndex);
			if (user == null)
			{
				return;
			}

			Armada.Network.PlayerInfo playerInfo = _model.GetLocalPlayerAtGamepad(gamepadIndex);
			if (playerInfo == null)
            {
                return;
            }

            // Once an enabled timer has run out, back leaves the lobby and skips every other case.
            if (_model.IsTimerEnabled() && _controller.GetLocalTimer() <= 0)
			{
                _view.AttemptLeaveLobby(_player);
                return;
            }

			if (_player.State == PlayerLobbyState.Ready)
			{
                // Unreadying sends bots back to commander choice and humans back to deck choice.
                if (_player.NetworkType == Armada.Network.NetworkTypes.Bot)
                {
                    _controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingCommander);
                }
                else
                {
				    _controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingDeck);
                }
				Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_lobby_unready");
				return;
			}

			if(_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
				return;
			}
			else if(_player.Deck != null && _player.Deck.Count > 0)
			{
				// Back on a non-empty deck only highlights the last card. Removing it takes a
				// further select, which StructureSelected handles as a toggle.
				var last = _player.Deck.Cards.LastOrDefault();
				if(last != null)
				{
					_deckDisplay.Highlight(last.Data, false);
					_deckDisplay.Activate();
				}
				return;
			}
			else if(_model.IsRankedLobby())
			{
				_view.DisplayLeaveLobbyConfirmation(() => {
					_controller.LeaveLobby(new Armada.Network.EventArgsNetwork());
				});
				return;
			}
			else if(_model.LobbyInfo.Players.Any(p => p.NetworkType == Armada.Network.NetworkTypes.Remote && p.PlayerType == PlayerType.Player))
			{
				_view.DisplayLobbyMessage(Localization.Get(LocString.CL_BackOutOfDeckSelection), () => {
					_controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingCommander);
				}, () => {}, false);
				return;
			}

            // Reached only when none of the cases above returned.
            _controller.RequestSetPlayerState(_player.Id, PlayerLobbyState.ChoosingCommander);
		}

		public void StructureHovered(StructureData data, bool playAudio)
		{
			if(data == null)
				return;

			bool locked = OptionsData.Active.IsUnitLocked(data);

			// The portrait, both title labels and the stats pane all show the hovered unit.
			_unitPortrait.SetUnit(data);
			_unitTitleLabel.Text = data.LongName;
			_unitTitleLabelShadow.Text = data.LongName;

			int dmg, hp;
			var b = data.GetBehavior<BehaviorDataProduction>();
			BuildableData target = data;
			if(b != null)
			{
				target = b.GetProductionData() as BuildableData;
			}
			dmg = (int)target.Damage;
			hp = (int)target.Health;

			_moreInfo.SetUnit(data);

			if(playAudio) Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_roll_mouse");
		}

		/// <summary>
		/// Selecting toggles a card. An owned card is removed only before the countdown starts, and
		/// a new card is added only if the deck has room and the card name is absent from
		/// CardsLocked. Every other case plays the invalid cue.
		/// </summary>
		public void StructureSelected(StructureData data)
		{
			if(_player == null)
        		return;

			if(_player.State == PlayerLobbyState.Ready)
			{
				Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_invalid");
				return;
			}

			if(_player.Deck.ContainsCard(data))
			{
				if(_model.LobbyInfo.MatchProgress < MatchProgress.MP_Countdown)
				{
					_player.Deck.RemoveCard(data);
					Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_unit_deselect");
				}
				else
				{
					Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_invalid");
				}
			}
			else if(!IsDeckFull())
			{
				if(OptionsData.Active.Player.CardsLocked.ContainsKey(data.GetName()))
				{
					Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_invalid");
				}
				else
				{
                    // The cue is chosen after the add. With a limit of 5 and 4 cards held, this
                    // add makes 5, so the final-select cue plays.
                    _player.Deck.Cards.Add(new DeckData.Card(data));

					if(IsDeckFull())
					{
                    	Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_unit_select_final");
                    }
                    else
                    {
                    	Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_unit_select");
                    }

					if(data.EntitySoundPrefix != null)
					{
						Singleton<AudioManager>.Use.PlayCue(data.EntitySoundPrefix + "select");
					}
				}
			}	
			else
			{
				Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_invalid");
			}

			// This runs after every branch past the Ready check, so the controller and the display
			// are resent the deck even when it did not change.
			_controller.RequestSetDeck(_player.Id, _player.Deck);
			_deckDisplay.UpdateDeck(_player.Deck);
			_moreInfo.SetUnit(data);
		}

		/// <summary>
		/// Replaces the whole deck object, then pushes it and redraws, as StructureSelected does
		/// after an edit.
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

		private void SetMoreInfoVisible(bool v)
		{
			// When ShouldShowDeck is false, both panes are hidden and _moreInfoVisible keeps its
			// old value.
			bool showDeck = ShouldShowDeck();
			_deckDisplay.Visible = showDeck;
			_moreInfo.Visible = showDeck;
			if (!showDeck)
			{
				return;
			}

			// A full deck always forces the deck display back into view.
			if (IsDeckFull())
			{
				v = false;
			}

			// True when the requested state differs from the current one; the in and out cues play
			// only then, and only during MP_ChoosingDecks.
			bool wasVisible = _moreInfoVisible != v;
			_moreInfoVisible = v;
			// Cancels running animations first, so a new fade does not compete with an unfinished
			// one on the same widget.
			_moreInfo.Cancel();
			_deckDisplay.Cancel();
			if(v)
			{
				if(wasVisible && _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
				{
					Singleton<AudioManager>.Use.PlayCue("event:/ui/pane_moreinfo_in");
				}
				_moreInfo.Visible = true;
				_moreInfo.FadeAndAnimateTo(1, _moreInfo.AnchoredRect.Width, _moreInfoY, 0.25f).Ease(UIUtils.EaseBounce);
				// The deck display sinks to 460 + 200 = 660 px while fading out, and is hidden
				// only once the fade completes.
				_deckDisplay.FadeAndAnimateTo(0, _deckDisplay.AnchoredRect.Width, _deckDisplayY + 200, 0.25f).Ease(UIUtils.EaseOutHard).OnComplete(() => {
					_deckDisplay.Visible = false;
				});
			}
			else
			{
				if(wasVisible && _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingDecks)
				{
					Singleton<AudioManager>.Use.PlayCue("event:/ui/pane_moreinfo_out");
				}
				_deckDisplay.Visible = true;
				// The stats pane sinks to 460 + 160 = 620 px while fading out, while the deck
				// display bounces back up to 460.
				_moreInfo.FadeAndAnimateTo(0, _moreInfo.AnchoredRect.Width, _deckDisplayY + 160, 0.25f).Ease(UIUtils.EaseOutHard).OnComplete(() => {
					_moreInfo.Visible = false;
				});
				_deckDisplay.FadeAndAnimateTo(1, _deckDisplay.AnchoredRect.Width, _deckDisplayY, 0.25f).Ease(UIUtils.EaseBounce);
			}
		}

		private bool ShouldShowDeck()
		{
			if (_player == null)
			{
				return false;
			}
			// Matches any local player who is a spectator or shares _player's team; a local
			// _player matches itself.
			bool hasLocalEnemyPlayer = _model.LobbyInfo.Players.Any((Armada.Network.PlayerInfo p) => p.NetworkType == Armada.Network.NetworkTypes.Local && (p.PlayerType == PlayerType.Spectator || _model.GetTeam(p) == _model.GetTeam(_player)));
			return hasLocalEnemyPlayer;
		}

		public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
		{	
			// Returning null keeps focus navigation out of the children; the input overrides below
			// drive the deck display directly.
			return null;
		}

		public override void OnPadAPress(int gamepadIndex)
		{
			// While the ready hint is showing, A confirms ready instead of activating a card.
			if(_readyHint.Visible)
			{
				OnReadyClicked(null, gamepadIndex);
				return;
			}

			OnActivateDownInternal();
		}

		public override void OnPadMoveInternal(Direction _direction)
		{
			// The first move only closes the stats pane. Later moves go to the deck display with
			// index 0.
			if(_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
				return;
			}

			_deckDisplay.OnPadMoveInternal(_direction, 0);
		}

        public override bool OnActivateDownInternal()
        {
			if(_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
				return true;
			}

            // Forwards only while the card count is below the world DeckSize itself, not the
            // smaller limit IsDeckFull uses. The input counts as handled either way.
            if (_player != null && _player.Deck.Cards.Count < _model.LobbyInfo.WorldDescription.DeckSize)
            {
                _deckDisplay.OnActivateDownInternal();
            }

            return true;
        }

        public override bool OnKeyPressInternal(Keys _key)
		{
			if(_key == Keys.Space)
			{
				if(IsDeckFull())
				{
					SetMoreInfoVisible(false);
					// A null keyboard player index becomes 0 through GetValueOrDefault.
					OnReadyClicked(null, (int)Screen.Game.InputMgr.KeyboardPlayerIndex.GetValueOrDefault());
					return true;
				}
			}

			// With the stats pane open, any key just closes it and is consumed.
			if(_moreInfoVisible)
			{
				SetMoreInfoVisible(false);
				return true;
			}

			SetMoreInfoVisible(false);
			return _deckDisplay.OnKeyPressInternal(_key);
		}

		public override void OnLobbyDataUpdate (Armada.Network.PlayerInfo info)
		{
			// The base update runs only when something differs: a null argument or _player, a
			// remote sender, or a changed type, state, faction, id or name. Otherwise this popup
			// refreshes its own widgets.
			bool forceRefresh = _player == null || info == null || info.NetworkType == Armada.Network.NetworkTypes.Remote || info.PlayerType != _player.PlayerType || info.State != _player.State || info.Faction != _player.Faction
				|| info.Id != _player.Id || !info.Id.Name.Equals(_player.Id.Name);

			if(forceRefresh)
			{
				base.OnLobbyDataUpdate(info);
			}

			UpdateContentSize();

			var localPlayer = _model.GetFirstLocalPlayer();
			if (_player == null || localPlayer == null)
			{
				Visible = false;
				return;
			}

            // A secondary local player's hint listens on that player's slot; other players' hints
            // listen on the player in charge.
            if (_player.NetworkType == Armada.Network.NetworkTypes.Local && _player.IsSecondary)
			{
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
			// The count's denominator: a DeckSize of 8 with 6 pogs on the display gives 6, shown
			// as "3/6" after three picks.
			int expectedPogs = Math.Min(_model.LobbyInfo.WorldDescription.DeckSize, _deckDisplay.CountPogs());
			_deckDisplay.UpdateDeck(_player.Deck);
			_deckDisplay.SetPlayer(info);

			// A full or non-editable deck hides the unit title and builds a team and ready prompt.
			// The team number is shown 1-based.
			if(IsDeckFull() || !_model.CanEditDeck(_player))
			{
				_unitTitleLabel.Visible = false;
				_unitTitleLabelShadow.Visible = false;
				StringBuilder sb = new StringBuilder();
				if(_model.GetTeamSelectionRequired())
				{
					sb.AppendFormat(Localization.Get(LocString.LobbyView_Team), _player.Team + 1);
				}

				if (_player.State != PlayerLobbyState.Ready)
                {
					// The hint appears only for a player who is not yet Ready and may still edit
					// the deck.
					_readyHint.Visible = _model.CanEditDeck(_player);
					sb.Append(" ");
					sb.Append(Localization.Get(LocString.CL_ReadyQ));
                }
                else
                {
					sb.Append(" ");
					sb.Append(Localization.Get(LocString.CL_LetsGo));
                }
				_text = sb.ToString();
			}
			else
			{
				StringBuilder sb = new StringBuilder();
				if(_model.GetTeamSelectionRequired())
				{
					sb.AppendFormat("{0} {1}  {2}/{3}", Localization.Get(LocString.CL_IndividualWordTeam), _player.Team + 1, _player.Deck.Cards.Count, expectedPogs);
				}
				else
				{
					sb.AppendFormat("{0}  {1}/{2}", Localization.Get(LocString.MP_ChoosingDecks), _player.Deck.Cards.Count, expectedPogs);
				}
				_text = sb.ToString();
				_unitTitleLabel.Visible = true;
				_unitTitleLabelShadow.Visible = true;
			}
            // Reapplies the current pane state, so pane visibility follows the latest
            // ShouldShowDeck and deck fullness.
            SetMoreInfoVisible(_moreInfoVisible);
		}

		public override void Draw()
		{
			base.Draw();
			if (_player == null)
			{
				return;
			}

            // Chosen again every frame; OnBackPressed's earlier ShowCommander(true) lasts only
            // until the next draw.
            bool showCommander = IsDeckFull() || !_model.CanEditDeck(_player);
            _unitPortrait.ShowCommander(showCommander);

			SpriteFont overFont = FontManager.GetFont(FontManager.GameFont.SnowstormBold38);
			Color subtitle = GUIManager.GrayLabelColor;
			// While a full deck waits for ready, the subtitle pulses between gray and white on a
			// 3f pulse.
			float t = GameUtils.RenderPulse(3f);
			bool normalBlink = IsDeckFull() && _player.State == PlayerLobbyState.ChoosingDeck;
			if (normalBlink)
			{
				subtitle = Color.Lerp(GUIManager.GrayLabelColor, Color.White, t);
			}
            Vector2 size = overFont.MeasureString(_text);
			// Centred horizontally on the popup, with the text's bottom on the portrait's bottom
			// edge; the black copy drawn 2 px down-right acts as a shadow.
			Vector2 iconPos = new Vector2(LayoutRect.X + LayoutRect.Width / 2 - size.X / 2, _unitPortrait.LayoutRect.Bottom - size.Y);
			GraphicsManager.DrawString(SpriteLayer.Overlays, overFont, _text, iconPos + new Vector2(2, 2), Color.Black);
			GraphicsManager.DrawString(SpriteLayer.Overlays, overFont, _text, iconPos, subtitle);
		}

		private bool IsDeckFull()
		{
			// The limit is the smaller of the world deck size and the display's pog count:
			// DeckSize 10 with 7 pogs makes the deck full at 7 cards.
			return _player.Deck.Cards.Count >= Math.Min(_model.LobbyInfo.WorldDescription.DeckSize, _deckDisplay.CountPogs());
		}

	}
}
