/*
 * Drives one player slot's card in the custom lobby: it shows the occupant's commander portrait
 * and caption, and moves that player through the lobby steps. Input from the pad, the keyboard or
 * a click on the portrait is routed to ChangeLeft, ChangeRight, ConfirmClicked or OnBackPressed.
 * Those methods update the shared _player object and send requests through _controller.
 * OnLobbyDataUpdate takes incoming lobby data, plays join, leave and ready cues, then calls
 * UpdatePortrait. UpdatePortrait recomputes the portrait, the caption in _text, the confirm hint
 * and the pulse flag, all of which Draw then renders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NuclearWinter.UI;
using ArmadaData;
using ArmadaData.Entities;
using Microsoft.Xna.Framework.Input;
using Network = Armada.Network;
using Armada.Graphics;
using Steamworks;
using NuclearWinter;

namespace Armada
{
	public class LobbyPopupPlayerInfo : LobbyPopup
	{
		/// <summary>
		/// Slot index this popup represents. It is compared with the model's next available slot to
		/// decide bot adding and hint placement.
		/// </summary>
		private Network.LobbyPlayerSlot _slot;

		// Widgets
		private AnimatedButton _portraitBgButton;
		private ArmadaImage _readyIcon;
		private ArmadaImage _portrait;
		private ArmadaImage _shadow;
		private Label _playerNameLabel;

		private DataTexture _arrowRight;
		private DataTexture _arrowLeft;

		private ButtonHint _readyHint;

		private List<PersonalityData> _personalities;

		/// <summary>
		/// Caption drawn under the portrait, with lines separated by '\n'. Draw splits it and
		/// centres each line on its own.
		/// </summary>
		public string _text;

		/// <summary>
		/// Mirrors the confirm hint's visibility. Draw uses it to pulse the caption colour and show
		/// the side arrows.
		/// </summary>
		private Boolean _shouldPulse;


		public LobbyPopupPlayerInfo(Screen screen, CustomLobbyModel model, CustomLobbyView view, CustomLobbyController controller, Int32 slot) : base (screen, model, view, controller)
		{
			// Layout must run before UpdateContentSize, which reads _portraitBgButton.
			// _personalities must be loaded before UpdatePortrait, which indexes into it.
			_slot = (Network.LobbyPlayerSlot)slot;

			Layout();
			UpdateContentSize();

			_arrowRight = new ArmadaData.DataTexture("ui/menus/lobby_arrow_right");
			_arrowLeft = new ArmadaData.DataTexture("ui/menus/lobby_arrow_left");
			_personalities = PersonalityData.GetSortedPersonalities();
			_text = String.Empty;

			UpdatePortrait();
		}


		public override void Dispose()
		{
		}


		public void Layout()
		{
			// Portrait background
			_portraitBgButton = new AnimatedButton(this.Screen, new DataTexture("ui/menus/commanderselectionbg_remote"), new Action<Button>(ChangeRightClicked));
			// The whole background is a button, so clicking the portrait acts like pressing right.
			_portraitBgButton.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, _portraitBgButton.ContentHeight);
			this.AddChild(_portraitBgButton);

			// Portrait
			_portrait = new ArmadaImage(this.Screen, "ui/menus/commanderselectionquestionmark");
			_portrait.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(29, 71, 404, 548);
			this.AddChild(_portrait);

			// Drop shadow
			_shadow = new ArmadaImage(this.Screen, "ui/menus/commanderselectionnameblackout");
			// Pins the name blackout to the bottom of the background with a 29-pixel inset on the
			// sides and bottom.
			_shadow.AnchoredRect = AnchoredRect.CreateTopAnchored(29, _portraitBgButton.ContentHeight - _shadow.ContentHeight - 29, 29, _shadow.ContentHeight);
			this.AddChild(_shadow);

			// Player Name/Commander Text
			_playerNameLabel = new Label(this.Screen, Localization.Get(ArmadaData.LocString.LobbyView_WaitingForPlayer));
			_playerNameLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular32];
			_playerNameLabel.Color = _playerNameLabel.BaseColor = GUIManager.MenuTextColor;
			_playerNameLabel.AnchoredRect = AnchoredRect.CreateTopAnchored(0, 0, 0, 80);
			this.AddChild(_playerNameLabel);

			// Ready icon
			_readyIcon = new ArmadaImage(this.Screen, "ui/menus/button_checkmark2", false);
			_readyIcon.AnchoredRect = AnchoredRect.CreateTopRightAnchored(-15, -15, _readyIcon.ContentWidth, _readyIcon.ContentHeight);
			this.AddChild(_readyIcon);
			_readyIcon.Visible = false;

			// Confirm pad hint
			_readyHint = new ButtonHint(Screen, Buttons.A, Localization.Get(ArmadaData.LocString.LobbyView_SelectCommander), GUIManager.MenuTextColor, AudioManager.ButtonStyle.None, new Action<Button, int>(ConfirmClicked));
			// UpdateReadyHintAnchoredRect reads _portraitBgButton and _readyHint, so it can only
			// run after both exist.
			_readyHint.AnchoredRect = this.UpdateReadyHintAnchoredRect();
			this.AddChild(_readyHint);
			_readyHint.RespectListenIndex = true;
			_readyHint.Visible = false;
		}


		/// <summary>
		/// Steps the player back one lobby stage, skipping the same stages that ConfirmClicked
		/// skips going forward, or leaves the lobby from the first stage.
		/// </summary>
		public override void OnBackPressed(Int32 gamepadIndex)
		{
			if (_player == null)
			{
				return;
			}

			// Once an enabled lobby timer has run out, back always means leaving, whatever stage
			// the player is in.
			if (_model.IsTimerEnabled() && _controller.GetLocalTimer() <= 0)
			{
				_view.AttemptLeaveLobby(_player);
				return;
			}

			if (_player.State == PlayerLobbyState.ChoosingCommander)
			{
				_view.AttemptLeaveLobby(_player);
			}
			else
			{
				// Moves one value down the enum, then drops further past stages this player never
				// visits. For example, a human at Ready lands on ChoosingDeck, which is skipped.
				// If that lands on ChoosingPersonality it is skipped too, and ChoosingTeam is
				// skipped when teams are off.
				PlayerLobbyState state = (PlayerLobbyState)((Byte)_player.State - 1);

				if (state == PlayerLobbyState.ChoosingDeck)
				{
					state -= 1;
				}

				if (_player.NetworkType != Network.NetworkTypes.Bot && state == PlayerLobbyState.ChoosingPersonality)
				{
					state -= 1;
				}

				if (_model.GetTeamSelectionRequired() == false && state == PlayerLobbyState.ChoosingTeam)
				{
					state -= 1;
				}

				_controller.RequestSetPlayerState(_player.Id, state);
			}
		}
		
		public override void OnPadAPress(Int32 gamepadIndex)
		{
			this.ConfirmClicked(null, gamepadIndex);
		}

		public override void OnPadMoveInternal(Direction _direction)
		{
			switch (_direction)
			{ 
				case Direction.Right:
					ChangeRight();
					return;

				case Direction.Left:
					ChangeLeft();
					return;
			}
		}

		public override bool OnKeyPressInternal(Keys _key)
		{
			switch (_key)
			{
				case Keys.Left:
					ChangeLeft();
					return true;

				case Keys.Right:
					ChangeRight();
					return true;
			}

			// Hot keys
			Keys key;
			// After the fixed arrow keys, the user's MoveLeft and MoveRight bindings are also
			// accepted. Returning true marks the key as handled.
			if (OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.MoveLeft, out key) && _key == key)
			{
				ChangeLeft();
				return true;
			}
			else if (OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.MoveRight, out key) && _key == key)
			{
				ChangeRight();
				return true;
			}

			return false;
		}

		private AnchoredRect UpdateReadyHintAnchoredRect()
		{
			// Places the hint 20 pixels in from the left and 40 pixels above the background's
			// bottom edge, sized to the hint's current text.
			return AnchoredRect.CreateTopLeftAnchored(20, _portraitBgButton.ContentHeight - 40, _readyHint.ContentWidth, _readyHint.ContentHeight);
		}

		protected internal override void UpdateContentSize()
		{
			base.UpdateContentSize();

			// The popup takes exactly the background texture's size.
			this.ContentWidth = _portraitBgButton.ContentWidth;
			this.ContentHeight = _portraitBgButton.ContentHeight;
		}

		public override void OnLobbyDataUpdate(Network.PlayerInfo info)
		{
			// Determine if there is a difference between the current player and the new one
			Boolean foundDifference = (_player == null || info == null || info.NetworkType == Network.NetworkTypes.Remote ||
				info.PlayerType != _player.PlayerType ||
				info.State != _player.State ||
				info.Id != _player.Id ||
				!info.Id.Name.Equals(_player.Id.Name));

			// Play a sound effect if a new player just joined
			if (_player == null && info != null)
			{
				AudioManager.Use.PlayCue("event:/ui/menu_lobby_player_enter", 1, 0, 1);
			}
			// Or someone just left
			else if (_player != null && info == null)
			{
				AudioManager.Use.PlayCue("event:/ui/menu_lobby_player_exit", 1, 0, 1);
			}

			// Now, only call the base method if something changed
			if (foundDifference)
			{
				base.OnLobbyDataUpdate(info);
			}

			if (_player != null)
			{
				_playerNameLabel.Text = _player.Id.Name;

				// Determine if we should play the unready sound
				if (_model.GameInProgress == false)
				{
					if (_readyIcon.Visible == true && _player.State == PlayerLobbyState.ChoosingCommander && _model.LobbyInfo.MatchProgress == MatchProgress.MP_ChoosingCommander)
					{
						AudioManager.Use.PlayCue("event:/ui/menu_lobby_unready");
					}
					else if (_readyIcon.Visible == false && _player.State == PlayerLobbyState.ChoosingDeck)
					{
						AudioManager.Use.PlayCue("event:/ui/menu_lobby_ready");
					}
				}

				// The tick shows once the state's numeric value is 3 or more.
				_readyIcon.Visible = (Byte)_player.State >= 3;
			}
			else
			{
				_playerNameLabel.Text = Localization.Get(ArmadaData.LocString.LobbyView_WaitingForPlayer);
				_readyIcon.Visible = false;
			}

			this.UpdatePortrait();
		}


		/// <summary>
		/// An empty slot counts as local only for the lobby owner, and only on the next slot to be
		/// filled. Local players are always local, and bots are local to the lobby owner.
		/// </summary>
		private Boolean IsLocallyControlled()
		{
			if (_player == null)
			{
				return _model.IsLobbyOwnerLocal() && (_slot == _model.GetNextAvailablePlayerSlot());
			}
			else if (_player.NetworkType == Network.NetworkTypes.Local)
			{
				return true;
			}
			else if (_player.NetworkType == Network.NetworkTypes.Bot && _model.IsLobbyOwnerLocal())
			{
				return true;
			}

			return false;
		}


		/// <summary>
		/// Decides which single popup shows the confirm prompt, so one input is not offered on
		/// several cards at once.
		/// </summary>
		private Boolean IsReadyHintVisible()
		{
			if (_player == null)
			{
				List<Network.PlayerInfo> playersControlled = _model.GetPlayersControlled((Int32)this.Screen.Game.PlayerInCharge.Value);
			
				// For an empty slot, the prompt can appear once the last not-yet-Ready player this
				// user controls has reached ChoosingDeck, so the next step is adding a bot.
				if (IsLocallyControlled() && playersControlled.Count > 0)
				{
					Network.PlayerInfo playerInfoCurrent = playersControlled.LastOrDefault<Network.PlayerInfo>(x => x.State < PlayerLobbyState.Ready);

					if (IsLocallyControlled() && playerInfoCurrent != null && playerInfoCurrent.State >= PlayerLobbyState.ChoosingDeck)
					{
						return _slot == _model.GetNextAvailablePlayerSlot();
					}
				}
			}
			else
			{
				if (!IsLocallyControlled())
				{
					return false;
				}

				if (_player.NetworkType == Network.NetworkTypes.Bot)
				{
					List<Network.PlayerInfo> playersControlled = _model.GetPlayersControlled((Int32)this.Screen.Game.PlayerInCharge.Value);

					if (playersControlled != null)
					{
						// If this is a bot and there's another local player in the lobby who isn't ready yet, then this hint shouldn't show.
						// Only let other local players ready for bots
						if (playersControlled.Any<Network.PlayerInfo>(x => x.NetworkType == Network.NetworkTypes.Local && x.State < PlayerLobbyState.ChoosingDeck && x.PlayerType == PlayerType.Player))
						{
							return false;
						}

						foreach (Network.PlayerInfo other in playersControlled)
						{
							if (other.PlayerType == PlayerType.Player && other.State < PlayerLobbyState.ChoosingDeck)
							{
								// This is my input
								return _slot == other.PlayerSlot;
							}
						}
					}
				}

				if (_player.NetworkType == Network.NetworkTypes.Local)
				{
					return _player.State < PlayerLobbyState.ChoosingDeck;
				}
			}

			// Fallback: the prompt belongs to the first non-spectator who is not remote, not a
			// local secondary and not yet at ChoosingDeck. If nobody qualifies, it goes to the
			// next free slot when that slot is locally controlled.
			Network.PlayerInfo hintAppliesTo = _model.GetNonSpectators().FirstOrDefault<Network.PlayerInfo>(p => p.NetworkType != Network.NetworkTypes.Remote && !_model.IsLocalSecondary(p) && p.State < PlayerLobbyState.ChoosingDeck);

			if (hintAppliesTo == null)
			{
				return IsLocallyControlled() && _model.GetNextAvailablePlayerSlot() == _slot;
			}
			else
			{
				if (_player == null)
				{
					return false;
				}
				else
				{
					return hintAppliesTo.Id == _player.Id;
				}
			}
		}


		private Boolean CommanderCanBeChanged()
		{
			return IsLocallyControlled() && _player?.State == PlayerLobbyState.ChoosingCommander;
		}


		private Boolean TeamCanBeChanged()
		{
			return IsLocallyControlled() && _player?.State == PlayerLobbyState.ChoosingTeam;
		}


		private Boolean PersonalityCanBeChanged()
		{
			return IsLocallyControlled() && _player?.State == PlayerLobbyState.ChoosingPersonality;
		}


		/// <summary>
		/// Left input changes whichever value the current stage edits: team, then commander, then
		/// personality, each gated on local control and state. A failed team or commander change
		/// plays the invalid cue.
		/// </summary>
		private void ChangeLeft()
		{
			if (this.TeamCanBeChanged())
			{
				if (this.ChangeTeamLeft())
				{
					AudioManager.Use.PlayCue("event:/ui/menu_nav_scroll_left");
				}
				else
				{
					AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
				}
			}
			else if (this.CommanderCanBeChanged())
			{
				if (this.CommanderChangeLeft())
				{
					AudioManager.Use.PlayCue("event:/ui/menu_nav_scroll_left");
				}
				else
				{
					AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
				}
			}
			else if (this.PersonalityCanBeChanged())
			{
				_player.Personality--;
				// Wraps below zero to the last entry; for example, with 4 personalities, 0 becomes
				// 3.
				if (_player.Personality < 0)
				{
					_player.Personality = _personalities.Count - 1;
				}

				_controller.RequestSetPersonality(_player.Id, _player.Personality);
				// Also stores the choice as the default difficulty, which ConfirmClicked uses for
				// the next bot it adds.
				OptionsData.Active.Player.Difficulty = _player.Personality;
				AudioManager.Use.PlayCue("event:/ui/menu_nav_scroll_left");
			}
			UpdatePortrait();
		}

		private void ChangeRight()
		{
			if (this.TeamCanBeChanged())
			{
				if (this.ChangeTeamRight())
				{
					AudioManager.Use.PlayCue("event:/ui/menu_nav_scroll_right");
				}
				else
				{
					AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
				}
			}
			else if (this.CommanderCanBeChanged())
			{
				if (this.CommanderChangeRight())
				{
					AudioManager.Use.PlayCue("event:/ui/menu_nav_scroll_right");
				}
				else
				{
					AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
				}
			}
			else if (this.PersonalityCanBeChanged())
			{
				// Wraps forward with modulo; for example, with 4 personalities, 3 becomes 0. The
				// team and commander branches refresh the portrait inside their own helpers.
				_player.Personality = (_player.Personality + 1) % (_personalities.Count);
				_controller.RequestSetPersonality(_player.Id, _player.Personality);
				OptionsData.Active.Player.Difficulty = _player.Personality;
				AudioManager.Use.PlayCue("event:/ui/menu_nav_scroll_right");

				UpdatePortrait();
			}
		}

		private void ChangeRightClicked(Button source)
		{
			this.ChangeRight();
		}


		private Boolean ChangeTeamLeft()
		{
			Int32 oldTeam = _player.Team;

			// ChangeTeam returns the resulting team. If it returns the same team, nothing moved
			// and the caller plays the invalid cue.
			_player.Team = _model.ChangeTeam(_player, _player.Team, false);
			_controller.RequestSetTeam(_player.Id, _player.Team);
			UpdatePortrait();

			return oldTeam != _player.Team;
		}

		private Boolean ChangeTeamRight()
		{
			Int32 oldTeam = _player.Team;

			_player.Team = _model.ChangeTeam(_player, _player.Team, true);
			_controller.RequestSetTeam(_player.Id, _player.Team);
			UpdatePortrait();

			return oldTeam != _player.Team;
		}


		// Simplifies changing commanders w/ AI in steam lobby
		private Boolean CommanderChangeLeft()
		{
			// A faction of -1 (none chosen) is treated as 0. The method returns true only if
			// SetFaction actually changed the faction.
			Int32 oldFaction = Math.Max(_player.Faction, 0);
			this.SetFaction(_model.GetPreviousAvailableFaction(oldFaction, false));

			return oldFaction != _player.Faction;
		}

		// Simplifies changing commanders w/ AI in steam lobby
		private Boolean CommanderChangeRight()
		{
			Int32 oldFaction = Math.Max(_player.Faction, 0);
			this.SetFaction(_model.GetNextAvailableFaction(oldFaction));

			return oldFaction != _player.Faction;
		}


		/// <summary>
		/// Writes the faction to three places: the matching party member, if any, the local _player
		/// copy, and a controller request. It then refreshes the portrait.
		/// </summary>
		private void SetFaction(Int32 faction)
		{
			// HACK: Update the party member info
			List<Party.Member> members = Party.Active.Members;
			Party.Member updateMember = members.Find(m => m.Id == _player.Id);

			if (updateMember != null)
			{
				updateMember.Faction = DataSet.Active.Factions[faction];
			}

			_player.Faction = faction;
			_controller.RequestSetFaction(_player.Id, _player.Faction);
			UpdatePortrait();
		}


		/// <summary>
		/// On an empty slot this adds a bot with a random available faction, the stored default
		/// difficulty and this slot. Otherwise it advances the player one stage, validating the
		/// change first.
		/// </summary>
		private void ConfirmClicked(Button b, Int32 gamepadIndex)
		{
			if (_player == null)
			{
				_controller.AddBot(_model.GetRandomAvailableFaction(null), 1, OptionsData.Active.Player.Difficulty, _slot);
			}
			else if (_player.State < PlayerLobbyState.Ready)
			{
				PlayerLobbyState newState = (PlayerLobbyState)((Byte)_player.State + 1);

				// Forward skips mirror OnBackPressed: team is skipped when not required,
				// personality is skipped for non-bots, and bots jump from deck straight to Ready.
				if (newState == PlayerLobbyState.ChoosingTeam && _model.GetTeamSelectionRequired() == false)
				{
					newState += 1;
				}

				if (newState == PlayerLobbyState.ChoosingPersonality && _player.NetworkType != Network.NetworkTypes.Bot)
				{
					newState += 1;
				}

				if (newState == PlayerLobbyState.ChoosingDeck && _player.NetworkType == Network.NetworkTypes.Bot)
				{
					newState = PlayerLobbyState.Ready;
				}

				// Constantly validate the change
				if (!this._model.IsValidStateChange(_player, newState))
				{
					//Final sanity check - if we got here and it's "None" state then it's time to choose a different faction.
					if (_player.State == PlayerLobbyState.ChoosingCommander)
					{
						this.CommanderChangeRight();
					}
					else if (_player.State == PlayerLobbyState.ChoosingTeam)
					{
						this._view.DisplayLobbyMessage(Localization.Get(LocString.CL_TeamsNotBalanced));
						this.ChangeTeamRight();
					}
					else
					{
						AudioManager.Use.PlayCue("event:/ui/menu_army_invalid");
					}

					return;
				}

				_controller.RequestSetPlayerState(_player.Id, newState);

				// Checked against _player.State as read here, after the request was sent, so the
				// faction voice line plays when confirming from commander choice.
				if (_player.State == PlayerLobbyState.ChoosingCommander)
				{
					switch ((FactionData.FactionType)_player.Faction)
					{
						case FactionData.FactionType.Commoners:
							AudioManager.Use.PlayCue("event:/vo/commoners/feedback/menu_select");
							break;
						case FactionData.FactionType.Capitalists:
							AudioManager.Use.PlayCue("event:/vo/capitalists/feedback/menu_select");
							break;
						case FactionData.FactionType.Military:
							AudioManager.Use.PlayCue("event:/vo/military/feedback/menu_select");
							break;
						case FactionData.FactionType.Clergy:
							AudioManager.Use.PlayCue("event:/vo/clergy/feedback/menu_select");
							break;
						default:
							//DO NOTHING
							break;
					}
				}

				if (newState == PlayerLobbyState.Ready)
				{
					AudioManager.Use.PlayCue("event:/ui/menu_lobby_ready");
				}
				else if (newState > _player.State)
				{
					AudioManager.Use.PlayCue("event:/ui/menu_nav_click_forward");
				}

				// On first entry into team choice, ChangeTeam starts from -1 to pick an initial
				// team.
				if (newState == PlayerLobbyState.ChoosingTeam && _player.State < PlayerLobbyState.ChoosingTeam)
				{
					_player.Team = _model.ChangeTeam(_player, -1, true);
					_controller.RequestSetTeam(_player.Id, _player.Team);
				}

				// Bots get a random deck built from the options available in this world
				if (newState == PlayerLobbyState.Ready && _player.NetworkType == Network.NetworkTypes.Bot)
				{
					IEnumerable<String> deckOptions = GameUtils.DeterminePlayerDeckOptions(_model.LobbyInfo.WorldDescription, _player);
					// Caps the deck at the available options. For example, 6 options in a world
					// with deck size 10 gives 6 cards, while 12 options gives 10.
					Int32 deckSize = Math.Min(deckOptions.Count(), _model.LobbyInfo.WorldDescription.DeckSize);
					DeckData deck = GameUtils.CreateRandomDeck(new NetRandom(GameUtils.NextRandomSeedInt()), deckOptions, deckSize, 1, deckSize);
					_controller.RequestSetDeck(_player.Id, deck);
				}
			}
		}


		private Boolean CanAddBot()
		{
			if (_controller.SupportsBots && _model.IsLobbyOwnerLocal() && _slot == _model.GetNextAvailablePlayerSlot() && !_model.IsRankedLobby())
			{
				return true;
			}
			else
			{
				return false;
			}
		}


		private void UpdatePortrait()
		{
			if (_player != null)
			{
				// A faction of -1 falls back to index 0 so the portrait and name lookups stay in
				// range.
				Int32 faction = _player.Faction;

				// This occurs if there is no faction selected
				if (faction == -1)
				{
					faction = 0;
				}

				// The dim portrait is shown while the commander is still being chosen, and the
				// full portrait afterwards.
				if (_player.State > PlayerLobbyState.ChoosingCommander)
				{
					_portrait.TextureFile = DataSet.Active.Factions[faction].LobbyPortrait.FilePath;
				}
				else
				{
					_portrait.TextureFile = DataSet.Active.Factions[faction].LobbyPortraitDim.FilePath;
				}

				_shadow.Visible = true;

				if (_player.State >= PlayerLobbyState.ChoosingDeck)
				{
					// From ChoosingDeck on, the caption stacks the commander name, the personality
					// for bots and the team when teams are used. For example, a bot on team index
					// 1 gets a third line formatted with "2".
					_text = DataSet.Active.Factions[faction].CommanderName;

					if (_player.NetworkType == Network.NetworkTypes.Bot)
					{
						_text += "\n" + _personalities.ElementAtOrDefault(_player.Personality).DisplayName;
					}

					if (_model.GetTeamSelectionRequired())
					{
						_text += "\n" + Localization.Format(ArmadaData.LocString.LobbyView_Team, (_player.Team + 1).ToString());
					}
				}
				else if (_player.State == PlayerLobbyState.ChoosingPersonality)
				{
					_text = _personalities.ElementAtOrDefault(_player.Personality).DisplayName;
				}
				else if (_model.GetTeamSelectionRequired() && _player.State >= PlayerLobbyState.ChoosingTeam)
				{
					_text = Localization.Format(ArmadaData.LocString.LobbyView_Team, (_player.Team + 1).ToString());
				}
				else
				{
					_text = DataSet.Active.Factions[faction].CommanderName;
				}
			}
			else
			{
				_shadow.Visible = false;
				_portrait.TextureFile = "ui/menus/commanderselectionquestionmark";
			}

			//Highlight if this is the next player up
			_readyHint.Visible = this.IsReadyHintVisible();
			_readyHint.ForceControllerMode(false);

			if (_readyHint.Visible)
			{
				// A local player's prompt listens only to that player's gamepad. Anyone else's
				// listens to the player in charge.
				if (_player != null && _player.NetworkType == Network.NetworkTypes.Local)
				{
					_readyHint.ListenIndex = (PlayerIndex)Party.Active.GetGamepadIndex(_player.Id);
				}
				else
				{
					_readyHint.ListenIndex = this.Screen.Game.PlayerInCharge.GetValueOrDefault();
				}

				if (this.CanAddBot())
				{
					_readyHint.SetHint(Localization.Get(ArmadaData.LocString.LobbyView_AddBot));
				}
				else if (_player != null)
				{
					if (_player.State == PlayerLobbyState.ChoosingCommander)
					{
						_readyHint.SetHint(Localization.Get(ArmadaData.LocString.LobbyView_SelectCommander));
					}
					else if (_player.State == PlayerLobbyState.ChoosingTeam)
					{
						_readyHint.SetHint(Localization.Get(ArmadaData.LocString.LobbyView_SelectTeam));
					}
					else if (_player.State == PlayerLobbyState.ChoosingPersonality)
					{
						_readyHint.SetHint(Localization.Get(ArmadaData.LocString.LobbyView_SelectDifficulty));
					}

					_readyHint.AnchoredRect = this.UpdateReadyHintAnchoredRect();
				}
			}

			_shouldPulse = _readyHint.Visible;
		}

		/// <summary>
		/// Draws the caption and, while the prompt is active, pulsing arrows on either side.
		/// Nothing extra is drawn for an empty slot.
		/// </summary>
		public override void Draw()
		{
			base.Draw();

			if (_player == null || !this.Visible)
			{
				return;
			}

			var smallFont = FontManager.GetFont(FontManager.GameFont.SnowstormBold38);
			Color textColor = GUIManager.GrayLabelColor;
			var pulse = GameUtils.RenderPulse(3);
			if (_shouldPulse)
			{
				textColor = Color.Lerp(GUIManager.GrayLabelColor, Color.White, pulse);
			}
			Vector2 size = smallFont.MeasureString(_text);
			// Centres the whole text block horizontally and places its bottom 29 pixels above the
			// background's bottom edge.
			Vector2 drawPos = new Vector2(LayoutRect.X + LayoutRect.Width / 2 - size.X / 2, LayoutRect.Top + _portraitBgButton.ContentHeight - size.Y - 29);

			String[] lines = _text.Split('\n');

			for (Int32 i = 0; i < lines.Count(); ++i)
			{
				DrawMultiLineText(lines[i], i, drawPos, smallFont, textColor);
			}

			if (_shouldPulse)
			{
				var leftTex = _arrowLeft.Get(true).Texture;
				var leftCenter = _arrowLeft.Get(true).SrcRect.Center;
				// Scale shrinks as pulse grows; for example, pulse 0.5 gives 0.95.
				var scale = 0.9f + (1f - pulse) * 0.1f;
				// Both arrows use the left arrow's centre for their offset and origin, so they sit
				// symmetrically 10 pixels outside the text block.
				GraphicsManager.Draw(0, _arrowLeft.Get(true).Texture, drawPos + new Vector2(-leftCenter.X - 10, size.Y / 2 - 3), _arrowLeft.Get(true).SrcRect, textColor, 0, new Vector2(leftCenter.X, leftCenter.Y), scale);

				GraphicsManager.Draw(0, _arrowRight.Get(true).Texture, drawPos + new Vector2(size.X + leftCenter.X + 10, size.Y / 2 - 3), _arrowRight.Get(true).SrcRect, textColor, 0, new Vector2(leftCenter.X, leftCenter.Y), scale);
			}
		}

		private void DrawMultiLineText(String line, Int32 lineNum, Vector2 drawPos, SpriteFont font, Color color)
		{
			var stringSize = font.MeasureString(line);
			// Each line is re-centred by its own width and stacked by its own height times its
			// index. The first draw adds a black copy offset by 2 pixels.
			var stringPos = new Vector2(LayoutRect.X + LayoutRect.Width / 2 - stringSize.X / 2, drawPos.Y + stringSize.Y * lineNum);
			GraphicsManager.DrawString(0, font, line, stringPos + new Vector2(2, 2), Color.Black);
			GraphicsManager.DrawString(0, font, line, stringPos, color);
		}
	}
}
