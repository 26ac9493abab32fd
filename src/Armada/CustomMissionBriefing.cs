/*
 * Builds and runs a full-screen briefing popup for a custom or campaign mission. It shows a panel
 * with the mission name and description, an objectives panel, and a rail of selectable pogs for
 * one player's faction and deck. The constructor places most widgets off-screen or fully
 * transparent. Show slides them in and Hide slides them out, and each returns the briefing panel's
 * tween. Arrow keys, bound move keys, pad moves and pog clicks all go through SelectPog and
 * SelectFaction. These swap the briefing panel (pog 0) for a unit stats panel (pogs 1 and up) and
 * rebuild the rail through UpdateFactionSelection when the player changes. Campaign missions add a
 * leaderboard when the platform API is usable, plus a map-type menu whose choice the OK button
 * writes back to the story-mode options.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NuclearWinter.UI;
using ArmadaData;
using ArmadaData.Entities;
using static ArmadaData.Bindings;

namespace Armada
{
	public class CustomMissionBriefing : FullscreenPopup<ArmadaMenuManager>
	{
		/// <summary>
		/// Lobby view that owns this popup; the OK action clears its BriefingShowing flag and asks
		/// it to refresh.
		/// </summary>
		private CustomLobbyView _view;
		
		/// <summary>
		/// Full-screen black at 45% opacity that dims whatever is behind the popup; it starts at
		/// opacity 0 and is faded by Show and Hide.
		/// </summary>
		private Armada.GUI.AnimatedImage _background;
		
		/// <summary>
		/// Created only when the leaderboard is not shown, together with _portrait, so both are
		/// null or both are set; ShowBriefing and HideBriefing swap one for the other.
		/// </summary>
		private Armada.GUI.AnimatedImage _characterPortrait;
		
		private FactionData _faction;
		
		private AnimatedGroup _briefingGroup;
	
		private UnitStatsWidget _unitStatsWidget;
		
		private WidgetObjective _objectives;
		
		private NuclearWinter.UI.Label _unitStatsTitle;
		
		private SessionDescription _missionDescription;

		private UnitPortraitWidget _portrait;
	
		/// <summary>
		/// Rail order: index 0 is the faction pog, then one pog per deck card, then an optional
		/// hidden-units pog at the end.
		/// </summary>
		private List<DeckSelectionPog> _pogs = new List<DeckSelectionPog>();
		
		/// <summary>
		/// Index into the session's Players list whose deck fills the rail; the input handlers
		/// clamp it to 0..Players.Count-1.
		/// </summary>
		private int _factionSelected;
		
		/// <summary>
		/// 0 means the faction pog and briefing text; n from 1 to Cards.Count means deck card n-1.
		/// </summary>
		private int _pogSelected;
		
		/// <summary>
		/// Holds the map-type choice Standard, Random or Seed, restored from and written back to
		/// the story-mode options.
		/// </summary>
		private OptionsData.Difficulty _difficulty;

		/// <summary>
		/// Seed text typed by the player or restored from options; null until one exists.
		/// </summary>
		private string _seed;
		
		private ButtonHint _okHint;
		
        private ButtonHint _randomHint;
		
        private AnimatedGroup _availableUnitsBar;
	
		/// <summary>
		/// Panel width, height and left edge in pixels, shared by the briefing panel, the stats
		/// panel and the pog rail, so changing them moves all three together.
		/// </summary>
		private const int WIDTH = 500;
		
		private const int HEIGHT = 450;
		
		private const int LEFT = 400;
		
		private const int TEXT_AREA_MARGIN = 35;

		private StoryModeLeaderboardWidget _leaderboard;

        /// <summary>
        /// True only for campaign missions when the platform API reports it is usable; it decides
        /// between the leaderboard and the two portraits.
        /// </summary>
        bool showLeaderboard;
		
		public CustomMissionBriefing(ArmadaMenuManager hud, SessionDescription session, CustomLobbyView view)
			: base(hud, PaneStyle.Lobby)
		{
            _missionDescription = session;
			_view = view;
			_factionSelected = 0;
			// Falls back to the first faction in the active data set when the session has no
			// players or player 0 has no faction. This faction drives the greeting voice, the
			// character portrait and the hue of unit portraits.
			_faction = (_missionDescription.Players.Count > _factionSelected && _missionDescription.Players[_factionSelected].Faction != null) ? _missionDescription.Players[_factionSelected].Faction.Data : DataSet.Active.Factions[0];
			_background = new Armada.GUI.AnimatedImage(Screen, Microsoft.Xna.Framework.Color.Black * 0.45f, AnchoredRect.CreateFixed(0, 0, Screen.Width, Screen.Height));
			_background.Opacity = 0f;
			AddChild(_background);
			AnchoredRect = AnchoredRect.CreateFull();

			if(session.MissionType == SessionDescription.MissionTypes.CampaignMission)
            {
                showLeaderboard = PlatformManager.Use.APIOkay;
            }

            if(showLeaderboard == false)
			{
				_characterPortrait = new Armada.GUI.AnimatedImage(Screen, _faction.MenuPortrait);
				// Anchored one portrait width away from its resting spot; ShowBriefing animates it
				// to offset 0, and the hide paths send it back.
				_characterPortrait.AnchoredRect = AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
				AddChild(_characterPortrait);
			
				_portrait = new UnitPortraitWidget(Screen, null, 1);
				// With WIDTH 500 and HEIGHT 450 on a 1080-pixel screen, the top is 540 - 450 = 90.
				_portrait.AnchoredRect = AnchoredRect.CreateTopRightAnchored(-WIDTH, Screen.Height / 2 - HEIGHT, 600, 800);
				AddChild(_portrait);
			}
			else
            {
				_leaderboard = new StoryModeLeaderboardWidget(Screen, _missionDescription, false);
				// Starts just above the screen top; Show moves it to vertical centre and Hide
				// moves it back up.
				_leaderboard.AnchoredRect = AnchoredRect.CreateTopRightAnchored(50, -_leaderboard.ContentHeight,_leaderboard.ContentWidth,_leaderboard.ContentHeight);
				AddChild(_leaderboard);

                // Filter hint is reachable from the gamepad Back button and from the W key.
                var filterBtn = new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.Back, Localization.Get(ArmadaData.LocString.ArenaView_FilterLeaderboard), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, OnLeaderboardFilterHint);
                filterBtn.SetAltKey(Microsoft.Xna.Framework.Input.Keys.W);
                _leaderboard.AddButtonHint(filterBtn, Anchor.Start);
                _leaderboard.AddButtonHint(new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.LeftShoulder, Localization.Get(ArmadaData.LocString.ArenaView_PreviousPage), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollLeft, OnLeaderboardPageDown), Anchor.Start);
                _leaderboard.AddButtonHint(new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.RightShoulder, Localization.Get(ArmadaData.LocString.ArenaView_NextPage), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollRight, OnLeaderboardPageUp), Anchor.Start);
			}
            
            
			// Restores the last map-type choice from the story-mode options. Any value other than
			// Random or Seed is treated as Standard, and only Seed brings back the stored seed.
			if (OptionsData.Active.Other.StoryModeMapType == OptionsData.Difficulty.Random)
            {
                _difficulty = OptionsData.Difficulty.Random;
            }
			else if (OptionsData.Active.Other.StoryModeMapType == OptionsData.Difficulty.Seed)
            {
                _difficulty = OptionsData.Difficulty.Seed;
				_seed = OptionsData.Active.Other.StoryModeSeed;
            }
			else
            {
                _difficulty = OptionsData.Difficulty.Standard;
            }

			
			// The two flags come from whether the mission's save and heroic keys are unlocked; a
			// null key is looked up as its type's default value.
			_objectives = new WidgetObjective(Screen, session, false, SaveData.IsUnlocked(session.SaveKey.GetValueOrDefault()), SaveData.IsUnlocked(session.HeroicKey.GetValueOrDefault()));
			
			// Greeting voice for the faction picked above; a faction outside these four plays
			// nothing.
			switch(_faction.Faction)
			{
				case FactionData.FactionType.Commoners:
					Singleton<AudioManager>.Use.PlayCue("event:/vo/commoners/feedback/greet_npc");
				break;
				case FactionData.FactionType.Capitalists:
					Singleton<AudioManager>.Use.PlayCue("event:/vo/capitalists/feedback/greet_npc");
				break;
				case FactionData.FactionType.Military:
					Singleton<AudioManager>.Use.PlayCue("event:/vo/military/feedback/greet_npc");
				break;
				case FactionData.FactionType.Clergy:
					Singleton<AudioManager>.Use.PlayCue("event:/vo/clergy/feedback/greet_npc");
				break;
			}
			
			// Vertical centre for a panel of HEIGHT; on a 1080-pixel screen, (1080 - 450) / 2 =
			// 315.
			int hudY = (Screen.Height - HEIGHT) / 2;
			
			ArmadaImage background = new ArmadaImage(Screen, "ui/menus/custommatch_woodbg_med", true);
			background.AnchoredRect = AnchoredRect.CreateTopAnchored(LEFT, 0, WIDTH, HEIGHT);
			
			_briefingGroup = new AnimatedGroup(Screen);
			// The group starts 450 pixels above the top and stays hidden until ShowBriefing drops
			// it to vertical centre. Its children are positioned relative to it, so the wood
			// background sits at LEFT inside it.
			_briefingGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, -450, WIDTH, HEIGHT);
			
			TextArea tArea = new TextArea(Screen);
			tArea.SetText(Localization.Get(_missionDescription.Description));
			
			tArea.IsReadOnly = true;
			tArea.CanFocus = false;
			tArea.CanHover = false;
			// Read-only, unfocusable and unhoverable but scrollable, so long descriptions scroll
			// without taking input focus.
			tArea.EnableScrolling = true;
			
			tArea.PanelTex = null;
			tArea.Style = Singleton<GUIManager>.Use.TextBlockStyle;
			
			tArea.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(435, TEXT_AREA_MARGIN, 430, 380);
			
			NuclearWinter.UI.Label title = new NuclearWinter.UI.Label(Screen, "");
			title.WrapText = true;
			
			title.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold50];
			title.BaseColor = title.Color = GUIManager.ButtonHoverColor;
			
			title.UseEllipsis = false;
			
			// Places the mission name 35 pixels above the group's top edge, over the wood panel,
			// at the width of the group.
			title.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(410, -35, _briefingGroup.ContentWidth, 50);
			title.Text = Localization.Get(_missionDescription.Name);
			
			_briefingGroup.AddChild(background);
			_briefingGroup.AddChild(tArea);
			
			_briefingGroup.AddChild(title);
			
			AddChild(_briefingGroup);
			
			_unitStatsWidget = new UnitStatsWidget(Screen);
			// Stats panel starts above the screen at LEFT; ShowUnitInfo drops it into the same
			// spot the briefing panel uses.
			_unitStatsWidget.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(LEFT, -450, WIDTH, HEIGHT);
			
			_unitStatsTitle = new NuclearWinter.UI.Label(Screen, "");
			_unitStatsTitle.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold50];
			
			_unitStatsTitle.BaseColor = _unitStatsTitle.Color = GUIManager.ButtonHoverColor;
			
			_unitStatsTitle.UseEllipsis = false;
			
			_unitStatsTitle.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, -35, WIDTH, 50);
			
			AddChild(_unitStatsWidget);
			
			_unitStatsWidget.AddChild(_unitStatsTitle);

			// Objectives start 300 pixels left of the screen, 20 pixels above the briefing's top
			// line; Show slides them to x 100 and Hide slides them back.
			_objectives.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-300, hudY - 20, 300, 300);
			
			AddChild(_objectives);
			
			// Builds the pog rail for player 0 and adds it now, so that Show can animate it in.
			UpdateFactionSelection(0);

            AddButtonHint(_okHint = new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.A, Localization.Get(LocString.OKAY), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Start, (btn, gp) =>
            {
                string worldSeed;
                int sessionSeed;

                if (_difficulty == OptionsData.Difficulty.Standard)
                {
                    worldSeed = _missionDescription.Seed.ToString();
                    sessionSeed = 0;
                }
                else if (_difficulty == OptionsData.Difficulty.Seed && _seed != null)
                {
                    worldSeed = _seed;
                    sessionSeed = 0;
                }
                else
                {
                    worldSeed = GameUtils.NextRandomSeed().ToString();
                    sessionSeed = 0;
                }

                // Writes the choice back so the next briefing's constructor restores it. The lobby
                // view is then told the briefing is gone and refreshed before this popup closes.
                OptionsData.Active.Other.StoryModeMapType = _difficulty;
                OptionsData.Active.Other.StoryModeSeed = _seed;
                _view.BriefingShowing = false;
                _view.OnModelChanged(null, null);
                Close();

            }));

			// Only campaign missions get the map-type menu; its hint text starts from the restored
			// choice.
			if (_missionDescription.MissionType == SessionDescription.MissionTypes.CampaignMission)
			{
                AddButtonHint(_randomHint = new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.X, GetMapTypeText(_difficulty, _seed), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Start, (btn, gp) =>
                {
                    // Option list that opens above the screen and is centred on screen before it
                    // is pushed.
                    var missionOptions = new ScreenButtonList<ArmadaMenuManager>(Manager, PaneStyle.Fast, new Point2(300, -Screen.Height), new Point2(810, LEFT), true, Localization.Get(ArmadaData.LocString.LobbyView_ChangeMap));

                    missionOptions.AddButton(GetMapTypeText(OptionsData.Difficulty.Standard, _seed), AudioManager.ButtonStyle.Normal, (b) =>
                    {
                        _difficulty = OptionsData.Difficulty.Standard;
                        _randomHint.SetHint(GetMapTypeButtonHint());
                        missionOptions.Close();
                    });
                    missionOptions.AddButton(GetMapTypeText(OptionsData.Difficulty.Random, _seed), AudioManager.ButtonStyle.Normal, (b) =>
                    {
                        _difficulty = OptionsData.Difficulty.Random;
                        _randomHint.SetHint(GetMapTypeButtonHint());
                        missionOptions.Close();
                    });
                    missionOptions.AddButton(GetMapTypeText(OptionsData.Difficulty.Seed, _seed), AudioManager.ButtonStyle.Normal, (b) =>
                    {
                        // Entry box is 411 by 684 pixels and horizontally centred; it starts above
                        // the screen and moves to vertical centre.
                        var sizeX = 411;
                        var sizeY = 684;
                        var editBox = new ScreenTextEntry(Manager, Localization.Get(LocString.CL_MapSeedTextBoxPrompt),
                        new Microsoft.Xna.Framework.Rectangle(Screen.Width / 2 - sizeX / 2, -sizeY, sizeX, sizeY), new Point2(Screen.Width / 2 - sizeX / 2, Screen.Height / 2 - sizeY / 2),
                        new Action<string>((string val) =>
                        {
                            // On confirm, the typed value becomes the seed, the option list closes
                            // and the hint is rebuilt to show the seed.
                            _difficulty = OptionsData.Difficulty.Seed;
                            _seed = val;
                            missionOptions.Close();
                            _randomHint.SetHint(GetMapTypeButtonHint());
                        }), null, PaneStyle.Small, "",
                        delegate ()
                        {
                        }
                        );

                        // Mode switches to Seed as soon as the box opens; _seed keeps its earlier
                        // value, possibly null, until a value is confirmed.
                        _difficulty = OptionsData.Difficulty.Seed;
                        Manager.Push(editBox);
                    });
                    // Opens the difficulty screen; the percentage in the hint is rebuilt only on
                    // the next Show or the next map-type pick.
                    missionOptions.AddButton(Localization.Get(ArmadaData.LocString.LobbyView_SelectDifficulty), AudioManager.ButtonStyle.Normal, (b) =>
                    {
                        var diffSelect = new ScreenOptionsDifficulty(Manager);
                        Manager.Push(diffSelect);
                    });

                    missionOptions.CenterContentsOnScreen();
                    Manager.Push(missionOptions);
                }));
			}
		}

        /// <summary>
        /// Combines the localized map label, the current map-type text and the story-mode
        /// difficulty as a percentage. For example, a difficulty of 1.25 in Random mode appends "
        /// (125%)" after the random text.
        /// </summary>
        private string GetMapTypeButtonHint()
        {
            var diffValue = " (" + OptionsData.Active.Other.StoryModeDifficulty * 100f + "%)";
            return string.Format("{0} {1}", Localization.Get(ArmadaData.LocString.CL_Map), GetMapTypeText(_difficulty, _seed) + diffValue);
        }

        /// <summary>
        /// Any value other than Standard or Random is shown as the seed text itself, or as the
        /// enter-seed prompt when no seed exists yet.
        /// </summary>
        private string GetMapTypeText(OptionsData.Difficulty d, string seed)
        {
            if (d == OptionsData.Difficulty.Standard)
            {
                return Localization.Get(ArmadaData.LocString.WorldGen_Standard);
            }
            if (d == OptionsData.Difficulty.Random)
            {
                return Localization.Get(ArmadaData.LocString.WorldGen_Random);
            }
            if (seed == null)
            {
                return Localization.Get(ArmadaData.LocString.MapType_EnterSeed);
            }

            return seed;
        }

		/// <summary>
		/// Plays the faction's briefing voice, then hands the session and both seeds to the game.
		/// The manager must be a GUIGame; otherwise an ArgumentNullException is thrown after the
		/// voice cue has already started.
		/// </summary>
		private void StartMission(string worldSeed, int sessionSeed)
		{
			// Play VO
			switch (_faction.Faction)
			{
			case FactionData.FactionType.Commoners:
				Singleton<AudioManager>.Use.PlayCue("event:/vo/commoners/feedback/mission_briefing");
				break;
			case FactionData.FactionType.Capitalists:
				Singleton<AudioManager>.Use.PlayCue("event:/vo/capitalists/feedback/mission_briefing");
				break;
			case FactionData.FactionType.Military:
				Singleton<AudioManager>.Use.PlayCue("event:/vo/military/feedback/mission_briefing");
				break;
			case FactionData.FactionType.Clergy:
				Singleton<AudioManager>.Use.PlayCue("event:/vo/clergy/feedback/mission_briefing");
				break;
			}

			GUIGame guiGame = Manager as GUIGame;
			
			if(guiGame == null)
            {
                throw new ArgumentNullException("guiGame");
            }
            
			guiGame.StartMission(_missionDescription, worldSeed, sessionSeed);
		}
		
		private void Throw()
		{
		}

		/// <summary>
		/// Brings the briefing panel in. In portrait mode it also slides the unit portrait off to x
		/// -600 while fading it, and fades and slides the character portrait to 0. It returns only
		/// the panel's tween.
		/// </summary>
		private Glide.Tween ShowBriefing()
        {
			if (_portrait != null)
			{
				_portrait.AnimateTo(-600, _portrait.AnchoredRect.Top.Value, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);

				//hide
				_portrait.FadeOut(DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.CubeOut);

                _characterPortrait.FadeIn(0.5f).Ease(Glide.Ease.CubeOut);
                _characterPortrait.AnimateTo(0, 0, 0.45f).Ease(Glide.Ease.CubeOut);
			}

			// Centres vertically using the group's own height; with a 1080-pixel screen and a
			// height of 450, the target y is 315.
			int hudY = (Screen.Height - _briefingGroup.AnchoredRect.Height) / 2;
			
			return _briefingGroup.FadeAndAnimateTo(1f, _briefingGroup.X, hudY, 0.5f).Ease(UIUtils.EaseBounce);
		}

        /// <summary>
        /// Reverses ShowBriefing. The character portrait leaves, the unit portrait fades in and
        /// bounces to x WIDTH - 120 = 380, and the briefing group returns above the screen at
        /// opacity 0.
        /// </summary>
        private Glide.Tween HideBriefing()
        {
			if (_portrait != null)
			{
				//move offscreen
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);

				//hide
                _characterPortrait.FadeOut(DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.CubeOut);

				_portrait.FadeIn(0.5f).Ease(Glide.Ease.CubeOut);
				_portrait.AnimateTo(WIDTH - 120, _portrait.AnchoredRect.Top.Value, 0.45f).Ease(UIUtils.EaseBounce);
			}
			
			return _briefingGroup.FadeAndAnimateTo(0f, _briefingGroup.X, -_briefingGroup.AnchoredRect.Height, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);
		}
		
        /// <summary>
        /// Fills the stats panel with the unit's long name and stats, then drops it to the same
        /// centred spot the briefing panel uses.
        /// </summary>
        private Glide.Tween ShowUnitInfo(StructureData unit)
        {
			int hudY = (Screen.Height - _briefingGroup.AnchoredRect.Height) / 2;
			
			_unitStatsTitle.Text = unit.LongName;
			
			_unitStatsWidget.SetUnit(unit);
            
            return _unitStatsWidget.FadeAndAnimateTo(1f, LEFT, hudY, 0.5f).Ease(UIUtils.EaseBounce);
        }
		
        /// <summary>
        /// Sends the stats panel back above the screen, HEIGHT pixels up, while fading it out.
        /// </summary>
        private Glide.Tween HideUnitInfo()
        {
            return _unitStatsWidget.FadeAndAnimateTo(0f, LEFT, -HEIGHT, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);
        }
		
        /// <summary>
        /// Lets the owner tell whether this popup already shows a given session, using
        /// SessionDescription's own Equals.
        /// </summary>
        public bool CompareSession(SessionDescription session)
        {
            return _missionDescription.Equals(session);
        }

        /// <summary>
        /// Starts every slide-in together: background fade, pog rail, objectives, leaderboard and
        /// briefing panel. It also hides the manager's HUD quickly.
        /// </summary>
        public override Glide.Tween Show()
        {
            _background.FadeIn(0.4f).Ease(Glide.Ease.QuadOut);

			int hudY = (Screen.Height - _briefingGroup.AnchoredRect.Height) / 2;

			//show
			if(_availableUnitsBar != null)
			{
				// Rail lands 60 pixels under the briefing panel; with hudY 315 and HEIGHT 450 that
				// is y 825.
				_availableUnitsBar.AnimateTo(_availableUnitsBar.X, hudY + HEIGHT + 60, 0.5f).Ease(UIUtils.EaseBounce);
			}

			//show objectives
			_objectives.AnimateTo(100, _objectives.AnchoredRect.Top.Value, 0.5f).Ease(UIUtils.EaseBounce);

			if(_leaderboard != null)
			{
				_leaderboard.AnimateTo(50, (Screen.Height - _leaderboard.ContentHeight) / 2, 0.5f).Ease(UIUtils.EaseBounce);
			}
			
			// Rebuilds the hint from the current map type and the stored difficulty percentage,
			// which the difficulty screen may have changed.
			if(_randomHint != null)
			{
				_randomHint.SetHint(GetMapTypeButtonHint());
			}

			//hide the HUD
			Manager.HideFast();
			ShowBriefing();

            return base.Show();
        }
		
		/// <summary>
		/// Calls base.Hide first, then starts every slide-out in parallel; only the briefing
		/// panel's tween is returned.
		/// </summary>
		public override Glide.Tween Hide()
		{
			base.Hide();
		   
			HideTitle(DEFAULT_TITLE_FADE_DURATION);

			_background.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0f, () =>
            {
                _background.Opacity = 0f;
            }).Ease(Glide.Ease.CubeOut);

			// Both portraits are created together, so checking one covers the other.
			if(_characterPortrait != null)
			{
				//move offscreen
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);

				//hide
                _characterPortrait.FadeOut(DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.CubeOut);
				
				//move offscreen
				_portrait.AnimateTo(-600, _portrait.AnchoredRect.Top.Value, 0.45f).Ease(Glide.Ease.QuadIn);
			}

			if (_leaderboard != null)
			{
                _leaderboard.AnimateTo(50, -_leaderboard.ContentHeight, 0.25f).Ease(Glide.Ease.QuadIn);
			}

            //move off screen
			_objectives.AnimateTo(-300, _objectives.AnchoredRect.Top.Value, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);
			
			//hide
			if(_availableUnitsBar != null)
			{
				// Sends the rail below the screen bottom by its own content height.
				_availableUnitsBar.AnimateTo(_availableUnitsBar.X, Screen.Height + _availableUnitsBar.ContentHeight, DEFAULT_TITLE_FADE_DURATION).Ease(Glide.Ease.QuadIn);
			}
			
			HideUnitInfo();

			return HideBriefing();
		}
		
		/// <summary>
		/// Returning itself keeps pad focus on the popup, so direction input reaches OnPadMove here
		/// rather than a child widget.
		/// </summary>
		public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
		{
			return this;
		}

		/// <summary>
		/// Left and right step through pogs, clamped to 0..Cards.Count of the selected player's
		/// deck. Up and down step through players, clamped to 0..Players.Count-1.
		/// </summary>
		protected override internal void OnPadMove(Direction _direction, int gamepadIndex)
		{
			if (_direction == Direction.Left)
			{
                SelectPog(Math.Max(0, _pogSelected - 1));
			}
			else if (_direction == Direction.Right)
			{
                // Upper bound Cards.Count is the last card's pog; the hidden-units pog after it is
                // not reached from here.
                SelectPog(Math.Min(_missionDescription.Players[_factionSelected].Deck.Cards.Count, _pogSelected + 1));
			}
			else if (_direction == Direction.Up)
			{
                SelectFaction(Math.Max(0, _factionSelected - 1));
			}
			else if (_direction == Direction.Down)
			{
                SelectFaction(Math.Min(_missionDescription.Players.Count - 1, _factionSelected + 1));
			}
		}

		/// <summary>
		/// Handles the same four moves as OnPadMove for the arrow keys and returns true so the key
		/// is consumed.
		/// </summary>
		protected override internal bool OnKeyPress(Microsoft.Xna.Framework.Input.Keys _key)
		{
			switch (_key)
			{
			case Microsoft.Xna.Framework.Input.Keys.Left:
                SelectPog(Math.Max(0, _pogSelected - 1));
				return true;
			case Microsoft.Xna.Framework.Input.Keys.Right:
                SelectPog(Math.Min(_missionDescription.Players[_factionSelected].Deck.Cards.Count, _pogSelected + 1));
				return true;
			case Microsoft.Xna.Framework.Input.Keys.Up:
                SelectFaction(Math.Max(0, _factionSelected - 1));
				return true;
			case Microsoft.Xna.Framework.Input.Keys.Down:
                SelectFaction(Math.Min(_missionDescription.Players.Count - 1, _factionSelected + 1));
				return true;
			// Keyboard keys bound to the four move actions act like the arrows; unbound actions
			// are skipped, and any other key goes to the base handler.
			default:
				{
                    Microsoft.Xna.Framework.Input.Keys left;
                    if (OptionsData.Active.Bindings.Keyboard.TryGetValue(GameActions.MoveLeft, out left))
                    {
                        if (_key == left)
                        {
                            SelectPog(Math.Max(0, _pogSelected - 1));
                            return true;
                        }
                    }

                    Microsoft.Xna.Framework.Input.Keys right;
                    if (OptionsData.Active.Bindings.Keyboard.TryGetValue(GameActions.MoveRight, out right))
                    {
                        if (_key == right)
                        {
                            SelectPog(Math.Min(_missionDescription.Players[_factionSelected].Deck.Cards.Count, _pogSelected + 1));
                            return true;
                        }
                    }

                    Microsoft.Xna.Framework.Input.Keys up;
                    if (OptionsData.Active.Bindings.Keyboard.TryGetValue(GameActions.MoveUp, out up))
                    {
                        if (_key == up)
                        {
                            SelectFaction(Math.Max(0, _factionSelected - 1));
                            return true;
                        }
                    }

                    Microsoft.Xna.Framework.Input.Keys down;
                    if (OptionsData.Active.Bindings.Keyboard.TryGetValue(GameActions.MoveDown, out down))
                    {
                        if (_key == down)
                        {
                            SelectFaction(Math.Min(_missionDescription.Players.Count - 1, _factionSelected + 1));
                            return true;
                        }
                    }

					return base.OnKeyPress(_key);
				}
			}
		}
		
		public override void Dispose()
		{
			base.Dispose();
		}
		
		/// <summary>
		/// Ignored while inputs are cancelled or before the rail has any pogs.
		/// </summary>
		private void SelectPog(int index)
		{
			if (CancelInputs)
			{
				return;
			}
			
			if (_pogs.Count == 0)
			{
				return;
			}
		
			// The index is stored before the card lookup, so it changes even when the lookup below
			// returns null.
			_pogSelected = index;
			
			// Pog 0 restores the briefing text and lights only the faction pog.
			if (index == 0)
			{
                HideUnitInfo();
				ShowBriefing();
				
				foreach (DeckSelectionPog p in _pogs)
				{
					p.Highlighted = false;
				}
				
				_pogs.First().Highlighted = true;

				Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_roll_mouse");
				
				return;
			}
			
			// Pog n shows deck card n-1, because pog 0 is the faction pog.
			StructureData data = _missionDescription.Players[_factionSelected].Deck.GetCard(index - 1);
			
			if (data == null)
            {
                return;
            }
				
            // When stats are already up, a new card retargets the stats panel to the same spot and
            // swaps in the new unit.
            HideBriefing();
            ShowUnitInfo(data);


			_unitStatsTitle.Text = data.LongName;
				
			_unitStatsWidget.SetUnit(data);
			
			// Only in portrait mode; the hue shift comes from the faction picked in the
			// constructor.
			if (_portrait != null)
			{
				_portrait.SetUnit(data);
				_portrait.SetMaskAndHue(data.PortraitHueMask, _faction.HueShift);
			}
			
			foreach (DeckSelectionPog p in _pogs)
			{
				p.Highlighted = false;
			}
			
			// Lights the first pog whose structure matches, so a deck listing the same unit twice
			// highlights its first copy.
			DeckSelectionPog highlight = _pogs.Find(p => p.Structure == data);
			
			if (highlight != null)
			{
				highlight.Highlighted = true;
			}
			
			Singleton<AudioManager>.Use.PlayCue("event:/ui/menu_army_roll_mouse");
		}
		
		/// <summary>
		/// Ignores repeats of the current index and cancelled input.
		/// </summary>
		private void SelectFaction(int index)
		{
			if (_factionSelected == index || CancelInputs)
			{
				return;
			}
		
			_factionSelected = index;

			// The first SelectPog(0) resets to the briefing using the old rail's pogs. The second
			// one, after the rail is rebuilt, highlights the new faction pog.
			SelectPog(0);
			
			UpdateFactionSelection(index);
	
			SelectPog(0);
	
		}
		
		private void UpdateFactionSelection(int index)
		{
			// Nothing changes when the index is out of range, or when the player has no cards and
			// the mission has no hidden units; the previous rail and _pogs stay in place.
			if (_missionDescription.Players.Count > index)
			{
				if (_missionDescription.Players[index].Deck.Cards.Count > 0 || _missionDescription.HasHiddenUnits)
				{
					// An existing rail is hidden, emptied and detached before a new group replaces
					// it.
					if (_availableUnitsBar == null)
					{
						_availableUnitsBar = new AnimatedGroup(Screen);
					}
					else
					{
						_availableUnitsBar.Visible = false;
						_availableUnitsBar.Clear();
						
						RemoveChild(_availableUnitsBar);
						_availableUnitsBar = new AnimatedGroup(Screen);
					}
					
					// Starts HEIGHT pixels below the screen bottom; it slides up under the
					// briefing panel further down.
					_availableUnitsBar.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, Screen.Height + HEIGHT, Screen.Width, 200);
					
					ArmadaImage barTop = new ArmadaImage(Screen, new DataTexture("ui/menus/armyselection_pograil"), true);
					ArmadaImage barTopOverlay = new ArmadaImage(Screen, new DataTexture("ui/menus/armyselection_pograil_overlay"), true);
					
					barTop.AnchoredRect = AnchoredRect.CreateFixed(LEFT, 0, WIDTH, barTop.ContentHeight);
					barTopOverlay.AnchoredRect = AnchoredRect.CreateFixed(LEFT, 0, WIDTH, barTopOverlay.ContentHeight);
					
					_availableUnitsBar.AddChild(barTop);
					_availableUnitsBar.AddChild(barTopOverlay);
					
					SessionDescription.PlayerDescription player = _missionDescription.Players[index];
					FactionData playerFaction = player.Faction != null ? player.Faction.Data : DataSet.Active.Factions[0];
					
					// First add in the faction pog. Use this player's faction.
					DeckSelectionPog pogBg = new DeckSelectionPog(Screen, null);
					
					// _pogs is replaced, not cleared, so index 0 of the new list is this player's
					// faction pog.
					_pogs = new List<DeckSelectionPog>();
					_pogs.Add(pogBg);
					
					pogBg.SetBackgroundTexture(playerFaction.Pog);
					pogBg.HighlightOffset = 1;
					pogBg.ShouldPulse = false;
					pogBg.Scale = 0.75f;
					pogBg.EventMouseHoverOrClick = (sd, gp) => SelectPog(0);
					pogBg.CanFocus = false;
					
					// Scaled size of the faction pog, trimmed 10 pixels narrower so it fits the
					// first slot.
					int w = (int)(pogBg.ContentWidth * pogBg.Scale) - 10;
					int h = (int)(pogBg.ContentHeight * pogBg.Scale);
					// Vertical centre of the rail art; pogs and arrows are centred on it.
					int offsetY = barTop.ContentHeight / 2;
					
					ArmadaImage arrowLeft = new ArmadaImage(Screen, "ui/menus/whitearrowleft");
					arrowLeft.BaseColor = arrowLeft.Color = GUIManager.GameTextColor * 0.75f;
					// Left arrow ends exactly at LEFT and the right arrow below starts at LEFT +
					// WIDTH, flanking the rail.
					arrowLeft.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(LEFT - arrowLeft.ContentWidth, offsetY - arrowLeft.ContentHeight / 2 - 0, arrowLeft.ContentWidth, arrowLeft.ContentHeight - 0);
					_availableUnitsBar.AddChild(arrowLeft);
					
					ArmadaImage arrowRight = new ArmadaImage(Screen, "ui/menus/whitearrowright");
					arrowRight.BaseColor = arrowRight.Color = GUIManager.GameTextColor * 0.75f;
					arrowRight.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(WIDTH + LEFT, offsetY - arrowRight.ContentHeight / 2 - 0, arrowRight.ContentWidth, arrowRight.ContentHeight - 0);
					_availableUnitsBar.AddChild(arrowRight);
					
					pogBg.AnchoredRect = AnchoredRect.CreateFixed(LEFT + 10, offsetY - h / 2, w, h);
					
					pogBg.Highlighted = true;
					pogBg.DarkColor = Microsoft.Xna.Framework.Color.White;
					
					_availableUnitsBar.AddChild(pogBg);
					
					DeckData deck = player.Deck;
					
					for (int i = 0; i < deck.Cards.Count; i++)
					{
						StructureData data = deck.Cards[i].Data;
						
						DeckSelectionPog pog = new DeckSelectionPog(Screen, "unitbar_circlebg");
						
						pog.Scale = 0.55f;
						w = (int)(pog.ContentWidth * pog.Scale) - 5;
						h = (int)(pog.ContentHeight * pog.Scale);
						
						// Slots are w apart, offset by one slot for the faction pog. With w of 50,
						// card 0 sits at 400 + 25 + 50 = 475 and card 1 at 525.
						pog.AnchoredRect = AnchoredRect.CreateFixed(LEFT + w / 2 + ((i + 1) * w), offsetY - h / 2, w, h);
						pog.Visible = true;
						
						pog.SetStructure(data, true);
						
						// Tints with the colour of the entry in the active faction list at this
						// faction's index.
						pog.TintColor = DataSet.Active.Factions[(int)playerFaction.Faction].Color.Get();
						pog.DarkColor = Microsoft.Xna.Framework.Color.White;
					
						// Copies i into a per-iteration local. A lambda that captured the shared
						// for-loop variable would see its final value, so every pog would select
						// past the last card.
						int pogIndex = i + 1;
						pog.EventMouseHoverOrClick = (sd, gp) => SelectPog(pogIndex);
						pog.CanFocus = false;
                        
						_availableUnitsBar.AddChild(pog);
						_pogs.Add(pog);
					}

					// Hidden-units pog takes the slot after the last card; it has no structure and
					// no click handler.
					if (_missionDescription.HasHiddenUnits)
					{
						DeckSelectionPog pog = new DeckSelectionPog(Screen, "unitbar_circlebg");
						
						pog.Scale = 0.55f;
						w = (int)(pog.ContentWidth * pog.Scale) - 5;
						h = (int)(pog.ContentHeight * pog.Scale);
						
						pog.AnchoredRect = AnchoredRect.CreateFixed(LEFT + w / 2 + ((deck.Cards.Count + 1) * w), offsetY - h / 2, w, h);
						pog.Visible = true;
						
						pog.SetStructure(null, true);
						
						pog.TintColor = DataSet.Active.Factions[(int)playerFaction.Faction].Color.Get();
						pog.DarkColor = Microsoft.Xna.Framework.Color.White;
						
						_availableUnitsBar.AddChild(pog);
						_pogs.Add(pog);
					}
					
					// Same centring as ShowBriefing; the rail then moves to 60 pixels below the
					// panel, e.g. 315 + 450 + 60 = 825.
					int hudY = (Screen.Height - _briefingGroup.AnchoredRect.Height) / 2;
					
					//show
					if(_availableUnitsBar != null)
					{
						_availableUnitsBar.AnimateTo(_availableUnitsBar.X, hudY + HEIGHT + 60, 0.5f).Ease(UIUtils.EaseBounce);
					}
				
					AddChild(_availableUnitsBar);
					
				}
			}
		}

        /// <summary>
        /// These three handlers forward the leaderboard button hints to the widget's filter and
        /// paging calls.
        /// </summary>
        private void OnLeaderboardFilterHint(NuclearWinter.UI.Button btn, int gp)
        {
            _leaderboard.ChangeLeaderboardFilter();
        }
        private void OnLeaderboardPageUp(NuclearWinter.UI.Button btn, int gp)
        {
            _leaderboard.NextPage();
        }
        private void OnLeaderboardPageDown(NuclearWinter.UI.Button btn, int gp)
        {
            _leaderboard.PreviousPage();
        }
	}
}
