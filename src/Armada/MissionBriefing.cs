/*
 * Shows a full-screen briefing popup for one scenario. The constructor lays out a dimmed
 * background and then either a faction portrait with a unit portrait or, when the platform API is
 * available for a campaign mission, a leaderboard. It also builds a briefing text panel, a unit
 * stats panel, an objectives panel and a rail of selectable pogs. Show and Hide slide these panels
 * in and out with tweens. SelectPog switches between the briefing (pog 0) and one deck card's
 * stats. The start hint turns the chosen map type into a world seed, saves the choice to options
 * and starts the game through the manager, while the back hint dismisses and resumes the hub
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Glide;
using ArmadaData;
using ArmadaData.Entities;
using Armada.GUI;

namespace Armada
{   
    /// <summary>
    /// Popup showing a mission's briefing, objectives and available units before the mission is started.
    /// </summary>
    public class MissionBriefing : FullscreenPopup<ArmadaMenuManager>
    {
        /// <summary>
        /// Size in pixels of both the briefing box and the unit stats widget. HEIGHT is also used
        /// as the off-screen offset these panels start from and return to.
        /// </summary>
        const int WIDTH = 500;
        const int HEIGHT = 450;
        /// <summary>
        /// Horizontal offset shared by the briefing box, the stats widget and the pog rail, so that
        /// they line up in one column. It is also reused to size and place the map-options list.
        /// </summary>
        const int LEFT = 400;
        /// <summary>
        /// Inset of the description text on every side of the box. With the constants above, the
        /// text area is 500-70 by 450-70, which is 430 by 380.
        /// </summary>
        const int TEXT_AREA_MARGIN = 35;
        private AnimatedImage _background;
        private AnimatedImage _characterPortrait;
        /// <summary>
        /// Set only for campaign missions when the platform API reports okay. It picks between the
        /// leaderboard and the two portraits, and the widgets of the branch not taken stay null.
        /// </summary>
        private bool showLeaderboard;
        private FactionData _faction;
        private Session _hubSession;
        private AnimatedGroup _briefingGroup;
        private UnitStatsWidget _unitStatsWidget;
        private WidgetObjective _objectives;
        private Label _unitStatsTitle;
        /// <summary>
        /// List position matches the index that SelectPog receives: 0 is the captain, 1..n are the
        /// deck cards in order, and a hidden-unit pog, if any, comes last.
        /// </summary>
        private List<DeckSelectionPog> _pogs = new List<DeckSelectionPog>();
        private SessionDescription _missionDescription;
        private UnitPortraitWidget _portrait;
        /// <summary>
        /// Currently selected pog; 0 means the briefing text is showing.
        /// </summary>
        private int _pogSelected;
        private StoryModeLeaderboardWidget _leaderboard;
        /// <summary>
        /// Map type in effect. It is read from options in the constructor, changed from the
        /// map-options list, and written back to options on start.
        /// </summary>
        private OptionsData.Difficulty _difficulty;
        /// <summary>
        /// Seed text entered by the player. It is loaded from options only when the saved map type
        /// is Seed and stays null otherwise until the player submits one.
        /// </summary>
        private string _seed;

        private ButtonHint _backHint;
        private ButtonHint _startHint;
        private ButtonHint _randomHint;

        private AnimatedGroup _availableUnitsBar;

        /// <summary>
        /// Builds every widget in its starting, mostly off-screen position; nothing moves until
        /// Show runs.
        /// </summary>
        public MissionBriefing(ArmadaMenuManager hud, SessionDescription session, Session hub) : base(hud, PaneStyle.Lobby)
        {
            _missionDescription = session;
            _hubSession = hub;

            // Player 0's faction drives the portrait, pog textures, tint, hue shift and voice cues
            // throughout.
            _faction =  _missionDescription.Players[0].Faction.Data;

            // Black at 45% alpha over the whole screen. It starts transparent so that Show can
            // fade it in and Hide can fade it back out.
            _background = new AnimatedImage(Screen, Color.Black * 0.45f, 
                                            AnchoredRect.CreateFixed(0, 0, Screen.Width, Screen.Height), 1);
            _background.Opacity = 0;
            this.AddChild(_background);
              
            this.AnchoredRect = AnchoredRect.CreateFull();
                                             
            // For any other mission type showLeaderboard keeps its default of false, so the
            // portrait branch runs.
            if(session.MissionType == SessionDescription.MissionTypes.CampaignMission)
                showLeaderboard = PlatformManager.Use.APIOkay;

            if(!showLeaderboard)
            {
                _characterPortrait  = new AnimatedImage(Screen, _faction.MenuPortrait, 1);
                // Placed offset by its own width. That is the same position HideBriefing and Hide
                // animate it back to, while ShowBriefing moves it to 0,0.
                _characterPortrait.AnchoredRect = 
                    AnchoredRect.CreateBottomRightAnchored(-_characterPortrait.ContentWidth, 0, 
                                                        _characterPortrait.ContentWidth, _characterPortrait.Texture.Height);
                this.AddChild(_characterPortrait);

                // Created with no unit; SelectPog assigns one when a deck card is chosen.
                _portrait = new UnitPortraitWidget(Screen, null, 1);

                // UNIT PORTRAIT
                _portrait.AnchoredRect = AnchoredRect.CreateTopRightAnchored(-WIDTH, Screen.Height / 2 - HEIGHT, 600, 800);
                this.AddChild(_portrait);
            }

            // LEADERBOARD
            else
            {
                // Starts above the screen at minus its own height. Show drops it to the vertical
                // centre at x 50, and Hide lifts it back.
                _leaderboard = new StoryModeLeaderboardWidget(Screen, _missionDescription, false);
                _leaderboard.AnchoredRect = AnchoredRect.CreateTopRightAnchored(50, -_leaderboard.ContentHeight,
                                                                                         _leaderboard.ContentWidth, _leaderboard.ContentHeight);
                this.AddChild(_leaderboard);

                // Filter leaerboard.
                ButtonHint filter = new ButtonHint(Screen, Buttons.Back, 
                                      Localization.Get(ArmadaData.LocString.ArenaView_FilterLeaderboard), GUIManager.ButtonHintTextColor, 
                                      AudioManager.ButtonStyle.Minor, OnLeaderboardFilterHint);
                // W is the keyboard alternative to the Back pad button for changing the filter.
                filter.SetAltKey(Keys.W);
                _leaderboard.AddButtonHint(filter, Anchor.Start, orientation: Orientation.Horizontal);

                // Page up
                _leaderboard.AddButtonHint(
                    new ButtonHint(Screen, Buttons.LeftShoulder, 
                                      Localization.Get(ArmadaData.LocString.ArenaView_PreviousPage), GUIManager.ButtonHintTextColor, 
                                      AudioManager.ButtonStyle.ScrollLeft, OnLeaderboardPageDown), 
                                          Anchor.Start, orientation: Orientation.Horizontal);
                    
                // Page down
                _leaderboard.AddButtonHint(
                    new ButtonHint(Screen, Buttons.RightShoulder, 
                                      Localization.Get(ArmadaData.LocString.ArenaView_NextPage), GUIManager.ButtonHintTextColor, 
                                      AudioManager.ButtonStyle.ScrollRight, OnLeaderboardPageUp), 
                                          Anchor.Start, orientation: Orientation.Horizontal);
            }
            
            // Any saved map type other than Random or Seed is treated as Standard. Only the Seed
            // case copies the saved seed text.
            if(OptionsData.Active.Other.StoryModeMapType == OptionsData.Difficulty.Random)
                _difficulty = OptionsData.Difficulty.Random;
            else if(OptionsData.Active.Other.StoryModeMapType == OptionsData.Difficulty.Seed)
            {
                _difficulty = OptionsData.Difficulty.Seed;
                _seed       = OptionsData.Active.Other.StoryModeSeed;
            }
            else 
                _difficulty = OptionsData.Difficulty.Standard;
           

            // The objectives widget receives whether the mission's save key and heroic key are
            // unlocked. A null key is passed as its type's default value.
            _objectives = new WidgetObjective(Screen, session, false,
                                              SaveData.IsUnlocked(session.SaveKey.GetValueOrDefault()), SaveData.IsUnlocked(session.HeroicKey.GetValueOrDefault()));

            // Greeting voice line for the four listed factions; any other faction plays nothing.
            switch(_faction.Faction)
            {
                case FactionData.FactionType.Commoners:     
                    AudioManager.Use.PlayCue("event:/vo/commoners/feedback/greet_npc");     
                    break;
                case FactionData.FactionType.Capitalists:   
                    AudioManager.Use.PlayCue("event:/vo/capitalists/feedback/greet_npc");   
                    break;
                case FactionData.FactionType.Military:      
                    AudioManager.Use.PlayCue("event:/vo/military/feedback/greet_npc");      
                    break;
                case FactionData.FactionType.Clergy:        
                    AudioManager.Use.PlayCue("event:/vo/clergy/feedback/greet_npc");        
                    break;
                default:
                    break;      
            }

            // Vertical start that centres a HEIGHT-tall panel. For example, a 1080-high screen
            // gives (1080-450)/2 = 315, and objectives then sit at 295.
            int top = (Screen.Height - HEIGHT) / 2;

            // Mission briefing
            ArmadaImage briefingBox = new ArmadaImage(Screen, "ui/menus/custommatch_woodbg_med", true);
            // The wood box sits at x LEFT inside the group, while the group itself is anchored at
            // x 0.
            briefingBox.AnchoredRect = AnchoredRect.CreateTopAnchored(LEFT, 0, WIDTH, HEIGHT);
            _briefingGroup = new AnimatedGroup(Screen);
            // The group starts one full HEIGHT above the top edge, and ShowBriefing brings it down
            // to the centred top.
            _briefingGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, -HEIGHT, WIDTH, HEIGHT);
            
            // The text area is read-only, cannot be focused, hovered or scrolled, and has no panel
            // texture, so it draws as plain text over the wood box.
            var missionDescTextArea = new TextArea(Screen, "");
            missionDescTextArea.SetText(Localization.Get(_missionDescription.Description));
            missionDescTextArea.IsReadOnly = true;
            missionDescTextArea.CanFocus = false;
            missionDescTextArea.CanHover = false;
            missionDescTextArea.EnableScrolling = false;
            missionDescTextArea.PanelTex = null;
            missionDescTextArea.Style = Singleton<GUIManager>.Use.TextBlockStyle;
            // With the constants, the text starts at x 435, y 35 inside the group and is 430 by
            // 380 in size.
            missionDescTextArea.AnchoredRect = 
                AnchoredRect.CreateTopLeftAnchored(LEFT + TEXT_AREA_MARGIN, TEXT_AREA_MARGIN, WIDTH - 2*TEXT_AREA_MARGIN, HEIGHT - 2*TEXT_AREA_MARGIN);

            var missionNameLbl = new Label(Screen, "", Anchor.Start);
            missionNameLbl.WrapText = true;
            missionNameLbl.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold40];
            missionNameLbl.BaseColor = missionNameLbl.Color = GUIManager.ButtonHoverColor;
            missionNameLbl.UseEllipsis = false;
            // Placed 35 px above the group's top so the title sits over the box's upper edge, at x
            // LEFT+10.
            missionNameLbl.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(LEFT + 10, -TEXT_AREA_MARGIN, _briefingGroup.ContentWidth, 50);
            missionNameLbl.Text = Localization.Get(_missionDescription.Name);

            _briefingGroup.AddChild(briefingBox);
            _briefingGroup.AddChild(missionDescTextArea);
            _briefingGroup.AddChild(missionNameLbl);
            this.AddChild(_briefingGroup);

            // Unit stats
            _unitStatsWidget = new UnitStatsWidget(Screen);
            // Starts off-screen at -HEIGHT. ShowUnitInfo brings it to LEFT at the centred top, and
            // HideUnitInfo sends it back.
            _unitStatsWidget.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(LEFT, -HEIGHT, WIDTH, HEIGHT);
            
            _unitStatsTitle = new Label(Screen, "", Anchor.Start);
            _unitStatsTitle.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold40];
            _unitStatsTitle.BaseColor = _unitStatsTitle.Color = GUIManager.ButtonHoverColor;
            _unitStatsTitle.UseEllipsis = false;
            // The title is a child of the stats widget, so it moves and fades with the widget, 35
            // px above it.
            _unitStatsTitle.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, -TEXT_AREA_MARGIN, WIDTH, 50);
            
            this.AddChild(_unitStatsWidget);
            _unitStatsWidget.AddChild(_unitStatsTitle);

            // Starts 300 px off the left edge. Show slides it to x 100, and Hide returns it to
            // -300 at the same height.
            _objectives.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-300, top - 20, 300, 300);
            this.AddChild(_objectives);
    
            // The rail is built only if player 0 has cards or the mission has hidden units.
            // Otherwise _availableUnitsBar stays null, which Show and Hide check, and _pogs stays
            // empty, so SelectPog does nothing.
            if(_missionDescription.Players[0].Deck.Cards.Count > 0 || _missionDescription.HasHiddenUnits)
            {
                _availableUnitsBar = new AnimatedGroup(Screen);
                // Starts below the screen. Show moves it to top + HEIGHT + 60, just under the
                // briefing box; with a 1080 screen that is 315+450+60 = 825.
                _availableUnitsBar.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(0, Screen.Height + HEIGHT, Screen.Width, 200);

                // Available units content
                var availableUnits = new ArmadaImage(Screen, new DataTexture("ui/menus/armyselection_pograil"), true);
                var availableUnitsOver = new ArmadaImage(Screen, new DataTexture("ui/menus/armyselection_pograil_overlay"), true);

                availableUnits.AnchoredRect = AnchoredRect.CreateFixed(LEFT, 0, WIDTH, availableUnits.ContentHeight);
                availableUnitsOver.AnchoredRect = AnchoredRect.CreateFixed(LEFT, 0, WIDTH, availableUnitsOver.ContentHeight);
                _availableUnitsBar.AddChild(availableUnits);
                _availableUnitsBar.AddChild(availableUnitsOver);

                // Captain
                var captain = new DeckSelectionPog(Screen, null);
                _pogs.Add(captain);
                captain.SetBackgroundTexture(_missionDescription.Players[0].Faction.Data.Pog);
                captain.HighlightOffset = 1;
                captain.ShouldPulse = false;
                captain.Scale = 0.75f;
                
                // Hovering or clicking the captain selects index 0, which shows the briefing text.
                captain.EventMouseHoverOrClick += 
                                    (StructureData sd, int gp) => { SelectPog(0); };
                captain.CanFocus = false;
                // Pog width is the scaled width minus 10 px, and mid is the rail's vertical
                // centre, used to centre the arrows and every pog.
                int pogWidth = (int)(captain.ContentWidth * captain.Scale) - 10;
                int pogHeight = (int)(captain.ContentHeight * captain.Scale);
                int mid = availableUnits.ContentHeight / 2;
                
                // The two arrows are plain images placed just outside the rail's left and right
                // edges and vertically centred on mid.
                ArmadaImage leftArrow = new ArmadaImage(Screen, "ui/menus/whitearrowleft", false);
                leftArrow.BaseColor = leftArrow.Color = GUIManager.GameTextColor * 0.75f;
                leftArrow.AnchoredRect = 
                    AnchoredRect.CreateTopLeftAnchored(LEFT - leftArrow.ContentWidth, mid - leftArrow.ContentHeight / 2, 
                                                    leftArrow.ContentWidth, leftArrow.ContentHeight);
                _availableUnitsBar.AddChild(leftArrow);
                ArmadaImage rightArrow = new ArmadaImage(Screen, "ui/menus/whitearrowright", false);
                rightArrow.BaseColor = rightArrow.Color = GUIManager.GameTextColor * 0.75f;
                rightArrow.AnchoredRect = 
                    AnchoredRect.CreateTopLeftAnchored(LEFT + WIDTH, mid - rightArrow.ContentHeight / 2, 
                                                    rightArrow.ContentWidth, rightArrow.ContentHeight);
                _availableUnitsBar.AddChild(rightArrow);

                captain.AnchoredRect = 
                    AnchoredRect.CreateFixed(LEFT + 10, mid - pogHeight / 2, pogWidth, pogHeight); 
                // The captain starts highlighted, matching the initial _pogSelected of 0.
                captain.Highlighted = true;
                captain.DarkColor = Color.White;
                _availableUnitsBar.AddChild(captain);

                // Units
                var deck = _missionDescription.Players[0].Deck;
                

                // Card pogs are placed at LEFT + pogWidth/2 + (i+1)*pogWidth. With a pogWidth of
                // 50, card 0 lands at LEFT+75 and card 1 at LEFT+125, leaving the first slot to
                // the captain at LEFT+10.
                for(int i = 0; i < deck.Cards.Count; i++)
                {
                    var card = deck.Cards[i].Data;
                    var u = new DeckSelectionPog(Screen, "unitbar_circlebg");
                    u.Scale = 0.55f;
                    pogWidth = (int)(u.ContentWidth * u.Scale) - 5;
                    pogHeight = (int)(u.ContentHeight * u.Scale);
                    u.AnchoredRect = 
                        AnchoredRect.CreateFixed(LEFT + pogWidth / 2 + (i + 1) * pogWidth, mid - pogHeight / 2, pogWidth, pogHeight);
                    u.Visible = true;
                    u.SetStructure(card, true, false);
                    // Tint comes from the data set's faction table, indexed by the faction enum's
                    // integer value.
                    u.TintColor = 
                        DataSet.Active.Factions[(int)_missionDescription.Players[0].Faction.Data.Faction].Color.Get();
                    u.DarkColor = Color.White;
                    // A per-iteration copy is needed because a C# for-loop variable is shared by
                    // all closures. Capturing i directly would make every pog select
                    // Cards.Count+1.
                    int index = i + 1;
                    u.EventMouseHoverOrClick += 
                                    (StructureData sd, int gp) => { SelectPog(index); };
                    u.CanFocus = false;
                    _availableUnitsBar.AddChild(u);
                    _pogs.Add(u);
                }

                // Hidden unit
                if(_missionDescription.HasHiddenUnits)
                {
                    var u = new DeckSelectionPog(Screen, "unitbar_circlebg");
                    u.Scale = 0.55f;
                    pogWidth = (int)(u.ContentWidth * u.Scale) - 5;
                    pogHeight = (int)(u.ContentHeight * u.Scale);
                    u.AnchoredRect = 
                        AnchoredRect.CreateFixed(LEFT + pogWidth / 2 + (deck.Cards.Count + 1) * pogWidth, mid - pogHeight / 2, pogWidth, pogHeight);
                    u.Visible = true;
                    u.SetStructure(null, true, false);
                    u.TintColor = 
                        DataSet.Active.Factions[(int)_missionDescription.Players[0].Faction.Data.Faction].Color.Get();
                    u.DarkColor = Color.White;
                    _availableUnitsBar.AddChild(u);
                    _pogs.Add(u);
                }

                this.AddChild(_availableUnitsBar);
            }

          // Make the choice UI!
            AddButtonHint(_backHint = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back),
                                                    GUIManager.ButtonHintTextColor,
                                                    AudioManager.ButtonStyle.Back, delegate(Button btn, int gp) { Dismiss(); _hubSession.SetPaused(false); _hubSession.SetAcceptInput(true); }));
            AddButtonHint(_startHint = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.POPUP_LetsGo),
                                                        GUIManager.ButtonHintTextColor,
                                                        AudioManager.ButtonStyle.Start, delegate(Button btn, int gp) {  
                                                                                                // Seed choice: Standard uses the mission's own seed,
                                                                                                // and Seed uses the entered text when there is any.
                                                                                                // Random, or Seed with nothing entered, draws a
                                                                                                // fresh random seed. The session seed is 0 in every
                                                                                                // branch.
                                                                                                string worldSeed; int sessionSeed;
                                                                                                if(_difficulty == OptionsData.Difficulty.Standard)
                                                                                                {
                                                                                                    worldSeed = _missionDescription.Seed.ToString();
                                                                                                    sessionSeed = 0;
                                                                                                }
                                                                                                else if(_difficulty == OptionsData.Difficulty.Seed && _seed != null)
                                                                                                {
                                                                                                    worldSeed = _seed;
                                                                                                    sessionSeed = 0;
                                                                                                }
                                                                                                else
                                                                                                {
                                                                                                    worldSeed = GameUtils.NextRandomSeed().ToString();
                                                                                                    sessionSeed = 0;
                                                                                                }

                                                                                                // Saving the map type and seed means the next
                                                                                                // briefing's constructor starts with the same
                                                                                                // choice.
                                                                                                OptionsData.Active.Other.StoryModeMapType = _difficulty;
                                                                                                OptionsData.Active.Other.StoryModeSeed = _seed;
                                                                                                
                                                                                                // The mission is started before Dismiss runs, so
                                                                                                // StartMission still sees this popup's Manager and
                                                                                                // description.
                                                                                                StartMission(worldSeed, sessionSeed); 
                                                                                                Dismiss(); 
                                                                                            }));

            // The map-type hint exists only for campaign missions; for any other type _randomHint
            // stays null, and Show skips refreshing it.
            if(_missionDescription.MissionType == SessionDescription.MissionTypes.CampaignMission)
            {
                AddButtonHint(
                        _randomHint = new ButtonHint(Screen, Buttons.X, GetMapTypeText(_difficulty, _seed), GUIManager.ButtonHintTextColor,
                                                        AudioManager.ButtonStyle.Start, delegate(Button btn, int gp) {
                                                            // Opens a button list offering Standard, Random,
                                                            // Seed and a difficulty screen. Each choice's label
                                                            // is built from the current _seed.
                                                            var missionOptions = new ScreenButtonList<ArmadaMenuManager>(this.Manager, PaneStyle.Fast, 
                                                                                                        new Point2(300, -Screen.Height), new Point2(LEFT * 2 + 10, LEFT), true, 
                                                                                                        Localization.Get(ArmadaData.LocString.LobbyView_ChangeMap));
                                                            missionOptions.AddButton(GetMapTypeText(OptionsData.Difficulty.Standard, _seed), 
                                                                                        AudioManager.ButtonStyle.Normal, (b) => {
                                                                                            // Each map-type button sets _difficulty, rebuilds
                                                                                            // the hint label so it shows the new choice, and
                                                                                            // closes the list.
                                                                                            _difficulty = OptionsData.Difficulty.Standard;
                                                                                            _randomHint.SetHint(GetMapTypeButtonHint());
                                                                                            missionOptions.Close();
                                                                                        });
                                                            missionOptions.AddButton(GetMapTypeText(OptionsData.Difficulty.Random, _seed), 
                                                                                        AudioManager.ButtonStyle.Normal, (b) => {
                                                                                            _difficulty = OptionsData.Difficulty.Random;
                                                                                            _randomHint.SetHint(GetMapTypeButtonHint());
                                                                                            missionOptions.Close();
                                                                                        });

                                                            missionOptions.AddButton(GetMapTypeText(OptionsData.Difficulty.Seed, _seed), 
                                                                                        AudioManager.ButtonStyle.Normal, (b) => {
                                                                                            // The entry box starts above the screen at -height
                                                                                            // and is targeted at the screen centre.
                                                                                            int width = 411;
                                                                                            int height = 684;
                                                                                            var seedTextEntry = 
                                                                                                new ScreenTextEntry(this.Manager, Localization.Get(LocString.CL_MapSeedTextBoxPrompt),
                                                                                                    new Rectangle(Screen.Width / 2 - width / 2, -height, 411, 684),
                                                                                                    new Point2(Screen.Width / 2 - width / 2, Screen.Height / 2 - height / 2), 
                                                                                                new Action<string>((string val) => { _difficulty = OptionsData.Difficulty.Seed; 
                                                                                                                                     _seed = val; missionOptions.Close(); 
                                                                                                                                     _randomHint.SetHint(GetMapTypeButtonHint()); }), 
                                                                                                                                     null, PaneStyle.Small, "", () => {});
                                                                                            // The mode becomes Seed as soon as the entry opens.
                                                                                            // If _seed is still null when start is pressed, the
                                                                                            // start handler falls through to a random seed.
                                                                                            _difficulty = OptionsData.Difficulty.Seed;
                                                                                            this.Manager.Push(seedTextEntry);
                                                                                        });  
                                                                         
                                                            missionOptions.AddButton(Localization.Get(ArmadaData.LocString.LobbyView_SelectDifficulty), 
                                                                                        AudioManager.ButtonStyle.Normal, (b) => {
                                                                                            // Pushes the difficulty options screen on top. The
                                                                                            // hint's percentage re-reads the stored difficulty
                                                                                            // whenever GetMapTypeButtonHint runs.
                                                                                            var optDiff = new ScreenOptionsDifficulty(Manager);
                                                                                            Manager.Push(optDiff);
                                                                                        });

                                                            // The list is centred before it is pushed, so it
                                                            // opens on screen rather than at the positions given
                                                            // when it was constructed.
                                                            missionOptions.CenterContentsOnScreen();
                                                            this.Manager.Push(missionOptions);                                                                       
                                                    }));
            }
        }

        /// <summary>
        /// Builds the map hint text as the localised map word, then the current map-type text, then
        /// the stored story difficulty times 100 in brackets. For example, a stored 1 gives "
        /// (100%)".
        /// </summary>
        private string GetMapTypeButtonHint()
        {
            string diff = " (" + OptionsData.Active.Other.StoryModeDifficulty * 100 + "%)";
            return string.Format("{0} {1}", Localization.Get(ArmadaData.LocString.CL_Map), GetMapTypeText(_difficulty, _seed) + diff);
        }

        /// <summary>
        /// Standard and Random map to localised names. Seed, and any other value, shows the seed
        /// itself, or an enter-seed prompt when no seed is set.
        /// </summary>
        private string GetMapTypeText(OptionsData.Difficulty d, string seed)
        {
            if(d == OptionsData.Difficulty.Standard)
                return Localization.Get(ArmadaData.LocString.WorldGen_Standard);
            else if(d == OptionsData.Difficulty.Random)
                return Localization.Get(ArmadaData.LocString.WorldGen_Random);
            else if(seed == null)
                    return Localization.Get(ArmadaData.LocString.MapType_EnterSeed);
            else
                return seed;
        }

        /// <summary>
        /// Plays the faction's briefing voice cue and hands the description and seeds to the
        /// manager. The manager must be a GUIGame; otherwise this throws before anything starts.
        /// </summary>
        private void StartMission(string worldSeed, int sessionSeed)
        {   
                                
            switch(_faction.Faction)
            {
                case FactionData.FactionType.Commoners:     AudioManager.Use.PlayCue("event:/vo/commoners/feedback/mission_briefing");      break;
                case FactionData.FactionType.Capitalists:   AudioManager.Use.PlayCue("event:/vo/capitalists/feedback/mission_briefing");    break;
                case FactionData.FactionType.Military:      AudioManager.Use.PlayCue("event:/vo/military/feedback/mission_briefing");       break;
                case FactionData.FactionType.Clergy:        AudioManager.Use.PlayCue("event:/vo/clergy/feedback/mission_briefing");         break;
                default:                                                                                                                            break;      
            }

            GUIGame guiGame = Manager as GUIGame;

            if(guiGame == null)
                throw new ArgumentNullException("guiGame");

            guiGame.StartMission(_missionDescription, worldSeed, sessionSeed);
        }

        private void Throw()
        {

        }

        /// <summary>
        /// In portrait mode this slides the unit portrait out to -600 while fading it and brings
        /// the character portrait to 0,0. It then drops the briefing group to the centred top. Only
        /// the group's tween is returned.
        /// </summary>
        private Tween ShowBriefing()
        {
            if(_portrait != null)
            {
                // UNIT PORTRAIT 
                _portrait.AnimateTo(-600, _portrait.AnchoredRect.Top.Value, 
                                        DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
                    _portrait.FadeOut(DEFAULT_TITLE_FADE_DURATION).Ease(Ease.CubeOut);

                // CHARACTER PORTRAIT
                _characterPortrait.FadeIn(0.5f).Ease(Ease.CubeOut);
                _characterPortrait.AnimateTo(0, 0, 0.45f).Ease(Ease.CubeOut);
            }

            // Uses the group's own height, so for a 450 group this gives the same top as the
            // constructor's calculation.
            int top = (Screen.Height - _briefingGroup.AnchoredRect.Height) / 2;
            return _briefingGroup.FadeAndAnimateTo(1, _briefingGroup.X, top, 0.5f).Ease(UIUtils.EaseBounce);
        }

        /// <summary>
        /// The reverse of ShowBriefing: the character portrait slides out, and the unit portrait
        /// fades in and moves to WIDTH-120, which is x 380. The group rises to minus its height
        /// while fading to 0.
        /// </summary>
        private Tween HideBriefing()
        {
            if(_portrait != null)
            {
                // CHARACTER PORTRAIT
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, 
                                        DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
                _characterPortrait.FadeOut(DEFAULT_TITLE_FADE_DURATION).Ease(Ease.CubeOut);

                // UNIT PORTRAIT 
                _portrait.FadeIn(0.5f).Ease(Ease.CubeOut);
                _portrait.AnimateTo(WIDTH - 120, _portrait.AnchoredRect.Top.Value, 0.45f).Ease(UIUtils.EaseBounce);
            }
            return _briefingGroup.FadeAndAnimateTo(0, _briefingGroup.X, -_briefingGroup.AnchoredRect.Height, DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
        }

        /// <summary>
        /// Fills the stats widget and its title with the unit, then slides it in at x LEFT,
        /// vertically centred like the briefing group.
        /// </summary>
        private Tween ShowUnitInfo(StructureData unit)
        {
            int top = (Screen.Height - _briefingGroup.AnchoredRect.Height) / 2;

            _unitStatsTitle.Text = unit.LongName;
            _unitStatsWidget.SetUnit(unit);

            return _unitStatsWidget.FadeAndAnimateTo(1f, LEFT, top, 0.5f).Ease(UIUtils.EaseBounce);
        }

        /// <summary>
        /// Fades the stats widget out while lifting it back to -HEIGHT, its starting position.
        /// </summary>
        private Tween HideUnitInfo()
        {
            return _unitStatsWidget.FadeAndAnimateTo(0f, LEFT, -HEIGHT, DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
        }

        #region Popup Overrides

        /// <summary>
        /// Fades in the background and slides in the rail, objectives and leaderboard that exist.
        /// It also refreshes the map hint, hides the menu underneath and shows the briefing, then
        /// returns the base popup's tween.
        /// </summary>
        public override Tween Show()
        {
            _background.FadeIn(0.4f).Ease(Ease.QuadOut);

            int top = (Screen.Height - _briefingGroup.AnchoredRect.Height) / 2; 
            // The rail target is top + HEIGHT + 60, which sits just below the briefing box.
            if(_availableUnitsBar != null)
                _availableUnitsBar.AnimateTo(_availableUnitsBar.X, top + HEIGHT + 60, 
                                             0.5f).Ease(UIUtils.EaseBounce);
            
            _objectives.AnimateTo(100, _objectives.AnchoredRect.Top.Value, 0.5f).Ease(UIUtils.EaseBounce);

            if(_leaderboard != null)
                _leaderboard.AnimateTo(50, (Screen.Height -  _leaderboard.ContentHeight) / 2, 0.5f).Ease(UIUtils.EaseBounce);

            // The hint is rebuilt here so the percentage reflects any difficulty change made on
            // another screen.
            if(_randomHint != null)
                _randomHint.SetHint(GetMapTypeButtonHint());

            // The menu behind is hidden here and restored by ShowFast in Dismiss.
            Manager.HideFast();

            ShowBriefing();

            return base.Show();
        }

        /// <summary>
        /// Reverses Show: everything slides back to its off-screen starting place. The returned
        /// tween is the briefing group's exit.
        /// </summary>
        public override Tween Hide()
        {
            base.Hide();
            HideTitle(DEFAULT_TITLE_FADE_DURATION);

            // Opacity is forced to 0 when the fade ends, so a later Show starts again from fully
            // transparent.
            _background.FadeOut(DEFAULT_TITLE_FADE_DURATION, 0, () => {_background.Opacity = 0;}).Ease(Ease.CubeOut);

            // A non-null character portrait means portrait mode, where _portrait also exists.
            if(_characterPortrait != null)
            {
                _characterPortrait.AnimateTo(-_characterPortrait.ContentWidth, 0, 
                                            DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
                _characterPortrait.FadeOut(DEFAULT_TITLE_FADE_DURATION).Ease(Ease.CubeOut);

                _portrait.AnimateTo(-600, _portrait.AnchoredRect.Top.Value, 0.45f).Ease(Ease.QuadIn);
            }

            if(_leaderboard != null)
                _leaderboard.AnimateTo(50, -_leaderboard.ContentHeight, 0.25f).Ease(Ease.QuadIn);

            _objectives.AnimateTo(-300, _objectives.AnchoredRect.Top.Value, DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);
            
            if(_availableUnitsBar != null)
                _availableUnitsBar.AnimateTo(_availableUnitsBar.X, Screen.Height + _availableUnitsBar.ContentHeight, 
                                            DEFAULT_TITLE_FADE_DURATION).Ease(Ease.QuadIn);

            // The stats widget is hidden too, in case a deck card was selected when the popup
            // closed.
            HideUnitInfo();

            return HideBriefing();
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Returning the popup itself keeps focus on it, so pad moves and key presses reach the
        /// handlers below rather than a child widget.
        /// </summary>
        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return this;
        }

        protected override internal void OnPadMove(Direction _direction, int gamepadIndex)
        {
            // Only Left and Right are also forwarded to the base handler.
            if(_direction == Direction.Left || _direction == Direction.Right)
                base.OnPadMove(_direction, gamepadIndex);

            // Left stops at the captain (0). Right stops at Cards.Count, the last deck-card pog,
            // so the hidden-unit pog is never reached.
            if(_direction == Direction.Left)
                SelectPog(Math.Max(0, _pogSelected - 1));
                    
            if(_direction == Direction.Right)
                SelectPog(Math.Min(_missionDescription.Players[0].Deck.Cards.Count, _pogSelected + 1));
                    
        }

        /// <summary>
        /// Arrow keys and the keys bound to MoveLeft and MoveRight step the selection with the same
        /// clamping as the pad. These return true; every other key goes to the base handler.
        /// </summary>
        protected override internal bool OnKeyPress(Keys _key)
        {
            switch(_key)
            {
                case Keys.Left:
                    SelectPog(Math.Max(0, _pogSelected - 1));
                    return true;
                case Keys.Right:
                    SelectPog(Math.Min(_missionDescription.Players[0].Deck.Cards.Count, _pogSelected + 1));
                    return true;
                default:
                {
                    // If there is no binding for the action, TryGetValue fails and the key is not
                    // treated as a move.
                    Keys leftKey;
                    if(OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.MoveLeft, out leftKey) && _key == leftKey)
                    {
                        SelectPog(Math.Max(0, _pogSelected - 1));
                        return true;
                    }
                    Keys rightKey;
                    if(OptionsData.Active.Bindings.Keyboard.TryGetValue(Bindings.GameActions.MoveRight, out rightKey) && _key == rightKey)
                    {
                        SelectPog(Math.Min(_missionDescription.Players[0].Deck.Cards.Count, _pogSelected + 1));
                        return true;
                    }
                } break;
            }
            return base.OnKeyPress(_key);
        }
        #endregion

        protected override void Dismiss()
        {
            // Only dismiss when we are the top-most popup
            if(Manager.TopMostPopup != this)
                return;
            // After closing, this plays the unpause cue, restores the menu hidden in Show, and
            // disposes the leaderboard when there is one.
            base.Dismiss();
            AudioManager.Use.PlayCue("event:/ui/game_unpause");
            Manager.ShowFast();
            _leaderboard?.Dispose();
        }

        /// <summary>
        /// Switches the visible panel for a pog index. Nothing happens while inputs are cancelled
        /// or when no rail was built.
        /// </summary>
        private void SelectPog(int index)
        {
            if(CancelInputs)
                return;
            if(_pogs.Count == 0)
                return;
            // Stored before the card lookup; the pad and key handlers step from this value.
            _pogSelected = index;
            // Index 0 returns to the briefing text and highlights only the captain.
            if(index == 0)
            {
                HideUnitInfo();
                ShowBriefing();
                foreach(var p in _pogs)
                    p.Highlighted = false;
                _pogs.First().Highlighted = true;  
            }
            else 
            {
                // The captain occupies pog 0, so pog index n maps to card n-1; for example, pog 3
                // reads GetCard(2).
                StructureData unit = _missionDescription.Players[0].Deck.GetCard(index - 1);
                if(unit == null)
                    return;
                HideBriefing();
                ShowUnitInfo(unit);
                _unitStatsTitle.Text = unit.LongName;
                _unitStatsWidget.SetUnit(unit);
                // The unit portrait exists only in portrait mode. Its hue uses the unit's mask
                // with the faction's shift.
                if(_portrait != null)
                {
                    _portrait.SetUnit(unit);
                    _portrait.SetMaskAndHue(unit.PortraitHueMask, _faction.HueShift);        
                }
                foreach(var p in _pogs)
                    p.Highlighted = false;
                // The pog to highlight is found by matching its structure to the card. If the same
                // structure appears twice, List.Find picks the first.
                DeckSelectionPog FindPog = _pogs.Find(p => p.Structure == unit);
                if(FindPog != null)
                    FindPog.Highlighted = true;  
            }

            // The cue plays on every selection that gets past the early returns, including picking
            // the pog already selected.
            AudioManager.Use.PlayCue("event:/ui/menu_army_roll_mouse");
        }

        /// <summary>
        /// Back pad button, or W, toggles the leaderboard filter.
        /// </summary>
        private void OnLeaderboardFilterHint(Button btn, int gp)
        {
            _leaderboard.ChangeLeaderboardFilter();
        }

        /// <summary>
        /// Bound to the right shoulder button, labelled next page.
        /// </summary>
        private void OnLeaderboardPageUp(Button btn, int gp)
        {
            _leaderboard.NextPage();
        }

        /// <summary>
        /// Bound to the left shoulder button, labelled previous page.
        /// </summary>
        private void OnLeaderboardPageDown(Button btn, int gp)
        {
            _leaderboard.PreviousPage();
        }
    }
}
