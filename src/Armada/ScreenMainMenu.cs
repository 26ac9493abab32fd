/*
 * Runs the full-screen main menu: a column of main buttons plus five submenus (single player,
 * multiplayer, workshop, help, extras/options), all built once by LayoutMenu in the constructor.
 * Hovering or focusing a main button previews its submenu, and pressing it commits that submenu
 * through ShowStack. ShowStack records _currentStack and _currentButton and switches between the
 * back hint and the return-to-splash hint. Show and Hide slide and fade the stacks. Story-mode
 * starts load sessions on worker tasks and hand the results back through QueueActionToMainThread.
 * A new campaign then waits for the intro video and a one-second timer that Update counts down.
 * The online entries sign in through TryEnterOnline, with CancelInputs set until its callback
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
	/// <summary>
	/// Popup owned by a GUIShell. Update, NavigateTo, Show, Hide and the handlers all read the
	/// widget fields that LayoutMenu assigns in the constructor.
	/// </summary>
	public class ScreenMainMenu : FullscreenPopup<GUIShell>
	{

		/// <summary>
		/// The stacks, hints, region/version label and the optional video widget are all created
		/// here, before the popup is first shown.
		/// </summary>
		public ScreenMainMenu(GUIShell menu) : base(menu, PaneStyle.None)
		{
			LayoutMenu(false);
		}
        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);
			// The region setting is polled every frame and compared with the cached _region, so
			// the label is rebuilt only on the frame a change is first seen, not on every frame.
			if( _region !=  ArmadaData.OptionsData.Active.Network.Region )
			{
				_region = ArmadaData.OptionsData.Active.Network.Region;
				_versionLabel.Text = GetRegionString();
				// The text is measured again because the region name changes its width. The rect
				// is anchored 20 px from the right and 30 px from the bottom, 40 px wider than the
				// text and exactly as tall; a 300 px wide string gives a 340 px box.
				Microsoft.Xna.Framework.Vector2 textSize = _versionLabel.Font.MeasureString( _versionLabel.Text );
				_versionLabel.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateBottomRightAnchored( 20, 30, (int)(textSize.X) + 40, (int)(textSize.Y) ); 
			}
            // Only OnIntroVideoFinished arms the timer, at 1.0. It counts down by frame time. The
            // inner branch runs on the one frame the value reaches zero or below, because later
            // frames fail this outer test. At 60 frames per second that is about 60 frames after
            // arming.
            if (_startMissionTimer > 0)
            {
                _startMissionTimer -= (ArmadaData.FInt)_fElapsedTime;

                if (_startMissionTimer <= 0)
                {
					int worldSeed;
					string sessionSeed;
					// Only the int output is used here, and GetFirstMissionSeed sets it to 0 in
					// every branch, so the game state below receives 0. The world in _firstMission
					// was already generated from the string seed in LoadFirstMission.
					GetFirstMissionSeed(_firstMission.Description, out sessionSeed, out worldSeed);

                    // Switches to the game with the session that StartNewCampaign built, populated
                    // with players and post-loaded.
                    Manager.GameManager.GameStateMgr.SwitchState(new Armada.GameStates.GameStateGame(Manager.GameManager, null, _firstMission, PlayerGroup.Active, worldSeed, 0, false, GameRules.Usage.Game, true));

                    // Advances the stinger that OnIntroVideoFinished started one second earlier.
                    Singleton<MusicManager>.Use.AdvanceMission1Stinger();
                }
            }
        }
		/// <summary>
		/// Lets other code jump straight to a submenu. These cases call ShowStack without a pressed
		/// button, so the main column keeps _currentButton, which is the last button pressed or
		/// null if none was pressed yet. Arena and CustomLobbyList run their buttons' handlers with
		/// a null button, which those handlers do not read.
		/// </summary>
		public void NavigateTo( Menu menu )
		{
			switch( menu )
			{
				case Menu.Story:
					ShowStack( _singlePlayerStack );
					break;
				case Menu.Arena:
					OnArenaPressed( null );
					break;
				case Menu.CustomLobbyList:
					OnCustomPressed( null );
					break;
				case Menu.Skirmish:
					ShowStack( _multiPlayerStack );
					break;
				case Menu.Workshop:
					ShowStack( _workshopStack );
					break;
				case Menu.ExtrasAndOptions:
					ShowStack( _optionsStack );
					break;
				case Menu.Replays:
					// The extras stack becomes _currentStack and is shown before the replay
					// selection screen is pushed over it.
					NavigateTo( Menu.ExtrasAndOptions );
					OnReplaysPressed( null );
					break;
				case Menu.Discord:
					break;
				case Menu.Main:
					ShowStack( _mainStack );
					break;
			}
		}

        /// <summary>
        /// Builds every widget in one pass, and the order matters. The buttons must exist before
        /// the hover handlers below capture them, and ForceLayout must run before the submenu rects
        /// are derived from the buttons' LayoutRect. The local need* flags and demoMode are all
        /// false here; they are passed as the third AddButton argument, which other buttons compute
        /// from save or option data.
        /// </summary>
        private void LayoutMenu(bool unlockOverride)
        {
            // Used both as the logo's top offset and, plus 20, as the lowest allowed top for the
            // main column in gameSubmenuY.
            const int VERTICAL_TITLE_MARGIN = 50;

			bool demoMode = false;
			bool needsLeaderboard = false;
			bool needsReplays = false;
			bool needsCredits = false;
			bool needsMulti = false;
			bool needsArena = false;


                // Title
                _logo = new Armada.GUI.AnimatedImage(Screen, ArmadaData.TextureManager.GetLocalizedLogo(), 0.475f);
                // Tilt in radians, about -5.4 degrees.
                _logo.Rotation = -0.09424778f;
                // The logo rect scales with the popup size. At 1920x1080 it sits 76 px from the
                // left and 50 px from the top, and is 556 px wide and 349 px tall.
                _logo.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateTopLeftAnchored((int)(Width * 0.04f), VERTICAL_TITLE_MARGIN, (int)(Width * 0.29), (int)(Height * 0.324));
                // The logo starts transparent; Show fades it in over 0.4 s unless the first
                // mission is loading.
                _logo.Opacity = 0;
                AddChild(_logo);

                // Main Menu
                _mainStack = new MainMenuButtonStack(Screen);
				AddChild( _mainStack );

				// This is only assigned when unset. On the constructor's call it is null, so the
				// main column starts as the current stack.
				if( _currentStack == null )
				{
					_currentStack = _mainStack;
				}

                // Story and Multiplayer are the two large buttons. Pressing either opens a submenu
                // through ShowStack, and the hover handlers further down preview the same
                // submenus.
                _storyButton = _mainStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonStoryMode),
                    "",
                    demoMode,
                    MainMenuButtonStack.ButtonSize.Large,
                    0,
                    AudioManager.ButtonStyle.Normal,
                    OnCampaignPressed);

                _skirmishButton = _mainStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonMultiplayer),
                    "", false, MainMenuButtonStack.ButtonSize.Large, 0, AudioManager.ButtonStyle.Normal, OnSkirmishPressed);

				_extrasButton = _mainStack.AddButton(ArmadaData.Localization.Get( ArmadaData.LocString.MM_ButtonExtrasAndOptions ), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Normal, OnExtrasPressed);
                _helpButton = _mainStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonGameplayHelp),
                    "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Normal, OnHelpStackPressed);
                _workshopButton = _mainStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.Workshop),
                    "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Normal, OnWorkshopPressed);
				_communityButton = _mainStack.AddButton( ArmadaData.Localization.Get( ArmadaData.LocString.MM_ButtonDiscord ), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Normal, OnCommunityPressed);
				_exitButton = _mainStack.AddButton( ArmadaData.Localization.Get( ArmadaData.LocString.MM_Quit ), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Normal, OnQuitPressed );
                
				//Singleplayer Menu
                _singlePlayerStack = new MainMenuButtonStack(Screen);
                AddChild(_singlePlayerStack);

                // Continue gets a true flag when no existing save file was loaded or when the save
                // key BF_m01_Complete is not unlocked. A missing save therefore always yields
                // true, whatever the key says.
                _singlePlayerStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.CONTINUE), "", !ArmadaData.SaveData.SuccessfullyLoadedExistingSaveFile || !ArmadaData.SaveData.IsUnlocked(ArmadaData.SaveData.SaveDataKey.BF_m01_Complete), MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnContinuePressed);
                _singlePlayerStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonNewGame), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnNewGamePressed);
				// The leaderboard entry exists only on platforms that report story-mode
				// leaderboard support; the returned button is not kept in a field.
				if( PlatformManager.Use.SupportsStoryModeLeaderboards() )
				{
                    var leaderboardButton = _singlePlayerStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonLeaderboards), "", needsLeaderboard, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnLeaderboardsPressed);
				}

				// Skirmish (Multiplayer Menu)
                _multiPlayerStack = new MainMenuButtonStack(Screen);
                AddChild(_multiPlayerStack);

                // Arena and Unranked both lead to the online sign-in flow in OnArenaPressed and
                // OnCustomPressed. Offline goes through OnSplitScreenPressed with a local lobby
                // interface.
                _multiPlayerStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonArena), "", needsArena, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnArenaPressed);
				_multiPlayerStack.AddButton(ArmadaData.Localization.Get( ArmadaData.LocString.MM_ButtonUnranked), "", needsMulti, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnCustomPressed);
				_multiPlayerStack.AddButton( ArmadaData.Localization.Get( ArmadaData.LocString.MM_ButtonOffline), "", needsMulti, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnSplitScreenPressed);

				// Workshop
                _workshopStack = new MainMenuButtonStack(Screen);
                AddChild(_workshopStack);
				// The editor switches the active data set to Multiplayer before pushing its
				// screen, so the editor runs on that data set rather than whichever was active.
				_workshopStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonEditor), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, ( NuclearWinter.UI.Button x ) => {
					Manager.GameManager.SetActiveDataSet( GameWrapper.DataSets.Multiplayer );
					Manager.Push( new ScreenEditorMainMenu( Manager ));
				});
				// The upload entry's flag is true when mod upload is locked in the options or mods
				// are turned off.
				_workshopStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_Test_Upload_Mods),  "", ArmadaData.OptionsData.Active.Other.LockModUpload || !ArmadaData.OptionsData.Active.Other.UseMods, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnModGamePressed);

				// Help
				_helpStack = new MainMenuButtonStack( Screen );
				AddChild( _helpStack );
				// Each help entry pushes its screen first and then switches the background scene
				// to HomeNoJerome.
				_helpStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonHowToPlay), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, (NuclearWinter.UI.Button btn) =>
				{                    
					Manager.Push(new ScreenHowToPlay( Manager, true ));
					Manager.SetScene( Armada.Scripts.MenuBackground.Scene.HomeNoJerome );
				});
				_helpStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonKeyboardControls), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, ( NuclearWinter.UI.Button x ) => {
					// Both control-help entries pass an empty completion action; they differ only
					// in the UIControlMode handed to ScreenHelp.
					Manager.Push( new ScreenHelp( Manager, true, (()=>{}), NuclearWinter.UI.UIControlMode.KeyboardMouse) );
					Manager.SetScene( Armada.Scripts.MenuBackground.Scene.HomeNoJerome );
				});
				_helpStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonGamepadControls), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, ( NuclearWinter.UI.Button x ) => {
					Manager.Push( new ScreenHelp( Manager, true, ()=>{}, NuclearWinter.UI.UIControlMode.Gamepad ) );
					Manager.SetScene( Armada.Scripts.MenuBackground.Scene.HomeNoJerome );
				});
                _helpStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonUnitHelp), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnEncyclopediaPressed);
                // Options
                _optionsStack = new MainMenuButtonStack(Screen);
                AddChild(_optionsStack);
                
                _optionsStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonOptions), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnOptionsPressed);
                _optionsStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonCustomization), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnCustomizationPressed);
                _replaysButton = _optionsStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonReplays), "", needsReplays, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnReplaysPressed);
                _optionsStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonCinematic), "", false, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, OnCinematicPressed);
                // Credits is pushed on top without hiding this menu, unlike Options.
                _optionsStack.AddButton(ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonCredits), "", needsCredits, MainMenuButtonStack.ButtonSize.Small, 2, AudioManager.ButtonStyle.Main, (NuclearWinter.UI.Button x) =>
                {
					Manager.Push( new ScreenCredits( Manager, false ));
                });

			// Each submenu's buttons start fully transparent and the stack starts hidden. After
			// construction only the main column is shown, and it is still off-screen at x -500
			// until Show moves it. A submenu appears only through ShowStack or a hover Preview.
			foreach( NuclearWinter.UI.Widget widget in _optionsStack.mlChildren )
			{ (widget as MainMenuButton).Opacity = 0; }
			_optionsStack.Hide();

			foreach( NuclearWinter.UI.Widget widget in _singlePlayerStack.mlChildren )
			{ (widget as MainMenuButton).Opacity = 0; }
			_singlePlayerStack.Hide();

			foreach( NuclearWinter.UI.Widget widget in _multiPlayerStack.mlChildren )
			{ (widget as MainMenuButton).Opacity = 0; }
			_multiPlayerStack.Hide();
			foreach( NuclearWinter.UI.Widget widget in _workshopStack.mlChildren )
			{ (widget as MainMenuButton).Opacity = 0; }
			_workshopStack.Hide();
			foreach( NuclearWinter.UI.Widget widget in _helpStack.mlChildren )
			{ (widget as MainMenuButton).Opacity = 0; }
			_helpStack.Hide();



			// Start Button Hints
			_returnToSplashHint = new ButtonHint( Screen, Microsoft.Xna.Framework.Input.Buttons.B, ArmadaData.Localization.Get( ArmadaData.LocString.MM_Back ), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, OnReturnToSplashPressed);
            AddButtonHint(_returnToSplashHint, NuclearWinter.UI.Anchor.Start);

            _backHint = new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.B, ArmadaData.Localization.Get(ArmadaData.LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, OnBackPressed);
            // Back starts hidden because the screen opens on the main column.
            _backHint.Visible = false;
            AddButtonHint(_backHint, NuclearWinter.UI.Anchor.Start);
            // The X hint opens the patch-notes page with the system's default handler.
            // UseShellExecute must be true for a URL to open this way on .NET Core and later.
            _patchNotesHint = new ButtonHint(Screen, Microsoft.Xna.Framework.Input.Buttons.X, ArmadaData.Localization.Get(ArmadaData.LocString.MM_PatchNotes), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, (NuclearWinter.UI.Button btn, int gp) =>
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://blog.examplestudio.example/tagged/patch-notes") { UseShellExecute = true });
            });
            _patchNotesHint.Visible = true;
            AddButtonHint(_patchNotesHint, NuclearWinter.UI.Anchor.Start);
			// Cached so that Update can tell when the region option changes afterwards.
			_region =    ArmadaData.OptionsData.Active.Network.Region ;
			string text = GetRegionString();
            // The label shows the region name followed by the assembly version (see
            // GetRegionString).
            _versionLabel = new NuclearWinter.UI.Label(Screen, text, NuclearWinter.UI.Anchor.Center);
            _versionLabel.Color = Microsoft.Xna.Framework.Color.White;
            _versionLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24];
			Microsoft.Xna.Framework.Vector2 textSize = _versionLabel.Font.MeasureString( text );
            // Sized by the same rule that Update applies when the region changes.
            _versionLabel.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateBottomRightAnchored( 20, 30, (int)(textSize.X) + 40, (int)(textSize.Y) ); 
			AddChild( _versionLabel );



            // Each of the five main buttons with a submenu follows the same pattern: focus or
            // mouse-enter previews its submenu, and blur or mouse-out hides it. Both run only
            // while _mainStack can take focus.
            _storyButton.SetBlurOrMouseOutHandler(() =>
            {

				// only if the mouse has left the button stack rather than the sub-element
				if( _mainStack.CanFocus )
				{ _singlePlayerStack.HideAll(); }
            });
            _storyButton.SetFocusOrMouseEnterHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _singlePlayerStack.Preview();}
			});

            _skirmishButton.SetBlurOrMouseOutHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _multiPlayerStack.HideAll(); }
            });
            _skirmishButton.SetFocusOrMouseEnterHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _multiPlayerStack.Preview();}
			});

            _workshopButton.SetBlurOrMouseOutHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _workshopStack.HideAll(); }
            });
            _workshopButton.SetFocusOrMouseEnterHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _workshopStack.Preview();}
			});

            _helpButton?.SetBlurOrMouseOutHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _helpStack.HideAll(); }
            });
            _helpButton?.SetFocusOrMouseEnterHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _helpStack.Preview();}
			});

            _extrasButton.SetBlurOrMouseOutHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _optionsStack.HideAll(); }
            });
            _extrasButton.SetFocusOrMouseEnterHandler(() =>
            {
				if( _mainStack.CanFocus )
				{ _optionsStack.Preview();}
			});


			// Centres the main column vertically, but never above the logo plus 70 px and never
			// within 50 px of the bottom. With a 1080 px screen, a 400 px column and a 350 px
			// logo: max(420, 340) = 420, then min(630, 420) = 420.
			int gameSubmenuY = System.Math.Min( Screen.Height - (_mainStack.ContentHeight + 50),
				System.Math.Max( _logo.ContentHeight + VERTICAL_TITLE_MARGIN + 20,
					(Screen.Height - _mainStack.ContentHeight) / 2
				)
			);

            // x -500 keeps the column off-screen until Show slides it to x 200. Its height is the
            // content height, matching the clamp above.
            _mainStack.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(-500, gameSubmenuY, 400, _mainStack.ContentHeight);

            ForceLayout();

			// Once the pane is laid out we know its height so we can place the submenus with good overlap
			// on the main menu buttons
			_singlePlayerStack.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(620, _storyButton.LayoutRect.Y, 400, 800);

			// align top of submenu with the button below
			_multiPlayerStack.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(620, System.Math.Min( Screen.Height - (_multiPlayerStack.ContentHeight + 50), _skirmishButton.LayoutRect.Y - 30), 400, 800);
			// As with the multiplayer stack above, the submenu top sits 30 px above its main
			// button, but is pulled up so its bottom stays 50 px clear of the screen bottom. For a
			// 1080 px screen, a 300 px stack and a button at y 900: min(730, 870) = 730.
			_workshopStack.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(620, System.Math.Min( Screen.Height - (_workshopStack.ContentHeight + 50), _workshopButton.LayoutRect.Y - 30), 400, 800);
			_helpStack.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(620, System.Math.Min( Screen.Height - (_helpStack.ContentHeight + 50), _helpButton.LayoutRect.Y - 30), 400, 800);
			_optionsStack.AnchoredRect = NuclearWinter.UI.AnchoredRect.CreateFixed(620, System.Math.Min( Screen.Height - (_optionsStack.ContentHeight + 50), _extrasButton.LayoutRect.Y - 30 ), 400, 800);

			// floodfill layout all these fixed anchors
			_workshopStack.DoLayout(LayoutRect);
			_singlePlayerStack.DoLayout(LayoutRect);
            _multiPlayerStack.DoLayout(LayoutRect);
            _helpStack.DoLayout(LayoutRect);
            _optionsStack.DoLayout(LayoutRect);

			#region Video
			// The player is created once and kept in GameWrapper.VideoPlayer, so a later
			// construction of this screen reuses it. None is created while cinematics are set to
			// Disabled.
			if( null == GameWrapper.VideoPlayer && ArmadaData.OptionsData.Active.Graphics.CinematicQuality != ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting.Disabled)
			{
                try {
				    // A missing native media library throws DllNotFoundException, and a platform
				    // without video playback NotImplementedException. The menu then continues
				    // without a video player, and _videoPlayer stays null.
				    GameWrapper.VideoPlayer = new Microsoft.Xna.Framework.Media.VideoPlayer();
                } catch (System.DllNotFoundException) { } catch (System.NotImplementedException) { }
			}
			// The full-screen video widget is only added when a player exists.
			if( null != GameWrapper.VideoPlayer )
			{
				_videoPlayer = new WidgetFullScreenVideoPlayer( Screen, GameWrapper.VideoPlayer );
				AddChild( _videoPlayer );
			}
			#endregion Video
        }

		/// <summary>
		/// Asks for confirmation before leaving the game. Only the Yes action starts the browser on
		/// the given URL; No is an empty action.
		/// </summary>
		void GotoWebsite( string url )
		{
			ScreenMessage<ArmadaMenuManager> msg = new ScreenMessage<ArmadaMenuManager>( Manager,
				ArmadaData.Localization.Get( ArmadaData.LocString.MM_ButtonCommunityOpenBrowserPrompt),
				PaneStyle.Confirm,
				() => {
					System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( url ) { UseShellExecute = true } );
				},
				() => {},
				ArmadaData.Localization.Get( ArmadaData.LocString.YES ),
				ArmadaData.Localization.Get( ArmadaData.LocString.NO )
			);
			Manager.Push( msg );
		}
        /// <summary>
        /// Returns subtitles in start-time order, or null when the subtitle option is off and the
        /// reported language equals "english". With subtitles off and any other language string,
        /// subtitles are still returned. StartTime is in seconds: the third line starts at 9.5, and
        /// the empty entry at 48.5 blanks the last line.
        /// </summary>
        System.Collections.Generic.Queue<WidgetFullScreenVideoPlayer.Subtitle> GetCinematicSubtitles()
        {
            if (ArmadaData.OptionsData.Active.Other.Subtitles || PlatformManager.Use.GetLanguage() != "english")
            {
                var subtitles = new System.Collections.Generic.List<WidgetFullScreenVideoPlayer.Subtitle>()
                {
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_01), StartTime = 3.5f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_02), StartTime = 6.5f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_03), StartTime = 9.5f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_04), StartTime = 12f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_05), StartTime = 16f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_06), StartTime = 19.25f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_07), StartTime = 23f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_08), StartTime = 27.25f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_09), StartTime = 30f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_10), StartTime = 32f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_11), StartTime = 34f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_12), StartTime = 36f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_13), StartTime = 38f },
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = ArmadaData.Localization.Get( ArmadaData.LocString.Cinematic_14), StartTime = 42.5f },
                    // End of Video
                    new WidgetFullScreenVideoPlayer.Subtitle() { Text = "", StartTime = 48.5f }
                };

                // The queue keeps the list order, so its front is the 3.5 s line.
                return new System.Collections.Generic.Queue<WidgetFullScreenVideoPlayer.Subtitle>(subtitles);
            }
            else
            {
                return null;
            }
        }

		/// <summary>
		/// The menu is hidden first in every case; the else branch shows it again at once.
		/// IntroVideoPlaying keeps this from starting a second playback over one already running.
		/// </summary>
		void OnCinematicPressed( NuclearWinter.UI.Button b )
		{
			Hide();
            if (GameWrapper.IntroVideo != null && !GameWrapper.IntroVideoPlaying && ArmadaData.OptionsData.Active.Graphics.CinematicQuality != ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting.Disabled)
            {
                // Menu music stops during the video. The one-shot listener restarts it and shows
                // the menu when playback finishes.
                Singleton<MusicManager>.Use.Stop(true);
                _videoPlayer.OnVideoPlaybackFinished.ListenOnce((sender, args) =>
                {
                    Singleton<MusicManager>.Use.PlayMainMenu();
					Show();
				});

                // Play can throw InvalidOperationException; an error message is then pushed over
                // the menu.
                try
                {
                    _videoPlayer.Play(GameWrapper.IntroVideo, GetCinematicSubtitles());
                    Screen.Focus(_videoPlayer);
                }
                catch (System.InvalidOperationException)
                {
                    Manager.Push(new ScreenMessage<ArmadaMenuManager>(Manager,
                        ArmadaData.Localization.Get(ArmadaData.LocString.MM_VideoPlaybackError), PaneStyle.Error));
                }
            }
            else
            {
				Show();
            }
		}

		/// <summary>
		/// Gamepad focus enters through whichever stack ShowStack last made current, not always the
		/// main column.
		/// </summary>
		public override NuclearWinter.UI.Widget GetFirstFocusableDescendant( NuclearWinter.UI.Direction _direction, int gamepadIndex )
		{
			return _currentStack.GetFirstFocusableDescendant( _direction, gamepadIndex );
		}

		/// <summary>
		/// Slides the stacks in and, unless the first mission is loading, restores the current
		/// stack, the logo and the Home scene.
		/// </summary>
		public override Glide.Tween Show()
		{
ArmadaDebug.DebugTools.Info( ArmadaDebug.DebugTools.Categories.None )?.Emit( "ScreenMainMenu.Show called.");

			// Reset the services here so that if we were on a recent match screen we don't puke up results
			GameWrapper globalContext = Screen.Game as GameWrapper;
			// Cleanup runs only when the platform's service state is something other than Using
			// and the state shell has started.
			if( ServiceState.Using != PlatformManager.Use.ServiceState && globalContext.StateShell.Started )
			{
				globalContext.StateShell.CleanupNotOnline();
			}

			// The submenus line up just right of the story button. A 380 px wide story button puts
			// them at x 590.
			int submenuXLocation = (200 + _storyButton.ContentWidth + 10);

			// Every stack slides over 0.5 s with bounce easing and keeps its Y. Hidden submenus
			// move too, so a later Preview shows them in place.
			_mainStack.AnimateTo( 200, _mainStack.Y, 0.5f ,0 ).Ease((Func<float,float>)UIUtils.EaseBounce);
			_optionsStack.AnimateTo( submenuXLocation, _optionsStack.Y, 0.5f ,0 ).Ease((Func<float,float>)UIUtils.EaseBounce);
			_singlePlayerStack.AnimateTo( submenuXLocation, _singlePlayerStack.Y, 0.5f , 0 ).Ease((Func<float,float>)UIUtils.EaseBounce);
			_multiPlayerStack.AnimateTo( submenuXLocation, _multiPlayerStack.Y, 0.5f , 0 ).Ease((Func<float,float>)UIUtils.EaseBounce);
			_workshopStack.AnimateTo( submenuXLocation, _workshopStack.Y, 0.5f , 0 ).Ease((Func<float,float>)UIUtils.EaseBounce);
			_helpStack.AnimateTo( submenuXLocation, _helpStack.Y, 0.5f , 0 ).Ease((Func<float,float>)UIUtils.EaseBounce);
            // While the first mission loads, the stacks still slide and the label shows, but the
            // current stack, logo and Home scene are left alone because the loading flow has set
            // its own scene.
            if (!_isLoadingFirstMission)
            {                
                _patchNotesHint.Visible = true;

				ShowStack( _currentStack );

                _logo.FadeIn(0.4f, 0).Ease((Func<float, float>)Glide.Ease.QuadOut);
                Manager.SetScene(Armada.Scripts.MenuBackground.Scene.Home);
            }
            _versionLabel.Visible = true;

			// The popup tween lasts 0.5 s, and AllowInput is called only when it completes.
			return _popupTweener.Tween<ScreenMainMenu>( this, null, 0.5f, 0f )
				.OnComplete( AllowInput );
		}
		/// <summary>
		/// Hides the logo, all stacks and the hints. The stacks slide off to x -500 only when the
		/// base popup's _dismissed is set; otherwise they stay at their x.
		/// </summary>
		public override Glide.Tween Hide()
		{
			// The logo fades out over DEFAULT_TITLE_FADE_DURATION with cubic easing; the stack
			// slide below uses the same duration.
			_logo.FadeOut( DEFAULT_TITLE_FADE_DURATION, 0 ).Ease((Func<float, float>)Glide.Ease.CubeOut);

			_mainStack.HideAll();
			_optionsStack.HideAll();
			_singlePlayerStack.HideAll();
			_multiPlayerStack.HideAll();
			_workshopStack.HideAll();
			_helpStack.HideAll();

			if( _dismissed )
			{
				_mainStack.AnimateTo( -500, _mainStack.Y, DEFAULT_TITLE_FADE_DURATION, 0).Ease((Func<float,float>)Glide.Ease.CubeIn);
				_optionsStack.AnimateTo( -500, _optionsStack.Y, DEFAULT_TITLE_FADE_DURATION, 0).Ease((Func<float,float>)Glide.Ease.CubeIn);
				_singlePlayerStack.AnimateTo( -500, _singlePlayerStack.Y, DEFAULT_TITLE_FADE_DURATION, 0).Ease((Func<float,float>)Glide.Ease.CubeIn);
				_multiPlayerStack.AnimateTo( -500, _multiPlayerStack.Y, DEFAULT_TITLE_FADE_DURATION, 0).Ease((Func<float,float>)Glide.Ease.CubeIn);
				_workshopStack.AnimateTo( -500, _workshopStack.Y, DEFAULT_TITLE_FADE_DURATION, 0).Ease((Func<float,float>)Glide.Ease.CubeIn);
				_helpStack.AnimateTo( -500, _helpStack.Y, DEFAULT_TITLE_FADE_DURATION, 0).Ease((Func<float,float>)Glide.Ease.CubeIn);
			}

			_backHint.Visible = false;
			_returnToSplashHint.Visible = false;
			_patchNotesHint.Visible = false;
			_versionLabel.Visible = false;
			// The popup tween here lasts 0.25 s, half the length of Show's, and has no completion
			// action.
			return _popupTweener.Tween<ScreenMainMenu>( this, null, 0.25f, 0f );
		}

		/// <summary>
		/// For the Default region the first part is empty, so the text begins with a space before
		/// the version. Otherwise the string key is offset from MM_Region_NorthAmerica: a Region
		/// whose int value is 1 maps to MM_Region_NorthAmerica, and value 3 to the key two entries
		/// after it.
		/// </summary>
		string GetRegionString()
		{
			// Region, Version #
			return string.Format( "{0} {1}",
				 ArmadaData.OptionsData.Active.Network.Region == ArmadaData.OptionsData.NetworkOptions.Regions.Default ? "" : ArmadaData.Localization.Get( ArmadaData.LocString.MM_Region_NorthAmerica - 1 + ((int) ArmadaData.OptionsData.Active.Network.Region) ),
				 System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);
		}


        #region Main Stack

        /// <summary>
        /// Sets the UnitSelection scene before pushing the unit screen with -1 as its argument.
        /// </summary>
        void OnEncyclopediaPressed( NuclearWinter.UI.Button button )
		{
			Manager.SetScene( Armada.Scripts.MenuBackground.Scene.UnitSelection );
			Manager.Push(new ScreenWarrens(Manager, -1));
		}

        /// <summary>
        /// Commits the single-player submenu and records the story button as _currentButton, the
        /// one button left showing in the main column.
        /// </summary>
        void OnCampaignPressed(NuclearWinter.UI.Button b)
        {
            ShowStack(_singlePlayerStack, _storyButton);
        }

        void OnSkirmishPressed(NuclearWinter.UI.Button b)
        {
            ShowStack(_multiPlayerStack, _skirmishButton);
        }
        
        /// <summary>
        /// Opens a fixed community link through the confirmation prompt in GotoWebsite.
        /// </summary>
        void OnCommunityPressed(NuclearWinter.UI.Button b)
        {
			GotoWebsite( "https://discord.gg/examplestudio" );
        }
        void OnWorkshopPressed(NuclearWinter.UI.Button b)
        {
            ShowStack(_workshopStack, _workshopButton);
        }
        void OnHelpStackPressed(NuclearWinter.UI.Button b)
        {
            ShowStack(_helpStack, _helpButton);
        }
        /// <summary>
        /// Returns to the main column, which hides every submenu and brings back the
        /// return-to-splash hint.
        /// </summary>
        void OnBackPressed(NuclearWinter.UI.Button b, int index)
        {
            ShowStack(_mainStack);
        }

		/// <summary>
		/// The menu is hidden before the options screen is pushed.
		/// </summary>
		void OnOptionsPressed(NuclearWinter.UI.Button obj)
		{
            Hide();
			Manager.Push(new ScreenOptionsSelect(Manager));
        }

        void OnCustomizationPressed(NuclearWinter.UI.Button obj)
        {
            Manager.SetScene(Armada.Scripts.MenuBackground.Scene.Commanders);
            Manager.Push(new ScreenCustomization(Manager, Manager.GetWorld()));
        }

		/// <summary>
		/// Loads the active campaign hub and starts it. The session loads on a worker task after a
		/// 0.5 s fade, and the players are set up and the state switched on the main thread.
		/// </summary>
		void OnContinuePressed(NuclearWinter.UI.Button obj)
		{

			// The locals are captured on the main thread, so the continuation uses these same
			// objects even if the active party or group changes while loading.
			GUIShell manager = Manager;
			GameWrapper game = manager.GameManager;
			Party party = Party.Active;
			PlayerGroup players = PlayerGroup.Active;
			int randomSeed = GameUtils.NextRandomSeedInt();

			// Set the scene as soon as they click it, so the background animates.
			Manager.SetScene( Armada.Scripts.MenuBackground.Scene.UnitSelection );

			// Setting _isLoadingFirstMission makes any Show call during loading skip restoring the
			// menu.
			Hide();
			_isLoadingFirstMission = true;
			// The loading event is fired with false here; the failure path fires it again with
			// true.
			GameWrapper.FireLoadingEvent( this, ArmadaData.Localization.Get( ArmadaData.LocString.LOAD_Loading ), false );
			Manager.FadeOut(0.5f, ()=> {
				
				Session session = null;

				// Load the in-progress story mode campaign from the active campaign. If we're in warp zone (cheat), load a fresh version of that data file instead.
				manager.GameManager.SetActiveDataSet( GameWrapper.DataSets.SinglePlayer );
				// The session is assigned only inside this task and read only in the continuation,
				// which runs after the task has completed.
				System.Threading.Tasks.Task.Factory.StartNew( () => {
					ArmadaData.SaveData.Hub activeHub = ArmadaData.SaveData.GetActiveHub();
					if (ArmadaData.OptionsData.Active.Debugging.UseWarpZone)
					{
						activeHub = ArmadaData.SaveData.Hub.WARP_ZONE;
					}

					session = SessionIO.Load(ArmadaData.SaveData.GetHubFile(activeHub), GameRules.Usage.Game);
				} ).ContinueWith((task) => {
                    // On failure the error is logged, and the main thread clears the loading flag,
                    // fires the loading event with true, undoes the fade and shows the menu again.
                    if (null != task.Exception)
                    {
                        ArmadaDebug.DebugTools.Error(ArmadaDebug.DebugTools.Categories.None)?.Emit("GameStateGame worker thread crashed while trying to transition to a new GameStateGame.");
                        // The loading state and indicator are cleared and the menu restored on
                        // the main thread.
                        game.GameStateMgr.QueueActionToMainThread( (()=> {
                            _isLoadingFirstMission = false;
                            GameWrapper.FireLoadingEvent( this, ArmadaData.Localization.Get( ArmadaData.LocString.LOAD_Loading ), true );
                            Manager.ResetFade();
                            Show();
                        }));
                        return;
                    }

                   

					// Resetting players, post-loading the session and switching state are queued
					// to the main thread instead of running in the continuation's thread.
					game.GameStateMgr.QueueActionToMainThread( (()=> {
						players.Reset(); // Clear out any previously setup players
										 // settings for human player
						Player human = Player.Create(party.Members[0].Id, true, Player.GetPlatform(), (int)session.World.Factions[0].Data.Faction, ArmadaData.FlagData.GetIndex(ArmadaData.OptionsData.Active.Other.ActiveFlag.Data), new ArmadaData.DeckData(), team: 0, observer: false);
						players.Add(human);

						// PostLoad runs after the player is added to the active group.
						session.PostLoad( game, GameRules.Usage.Game );

                        // Both seeds passed here are 0; the loaded session supplies the world.
                        var g = new Armada.GameStates.GameStateGame(game, null, session, PlayerGroup.Active, 0, 0, false, GameRules.Usage.Game, true);
						game.GameStateMgr.SwitchState(g);
					}));
				});
			});
		}

		/// <summary>
		/// With an existing save, a confirmation prompt is pushed and StartNewCampaign runs only on
		/// confirm. Without one, the menu hides and the campaign starts at once.
		/// </summary>
		void OnNewGamePressed(NuclearWinter.UI.Button obj)
		{
            if (ArmadaData.SaveData.SuccessfullyLoadedExistingSaveFile)
            {

                var msg = new ScreenMessage<GUIShell>
                (
                    Manager,
                    ArmadaData.Localization.Get(ArmadaData.LocString.MM_ButtonNewGame_OverwriteSavePrompt),
                    PaneStyle.Confirm,
                    () =>
                    {
                        StartNewCampaign();
                    },
                    () => { },
                    "",
                    ""
                );

                Manager.Push(msg);
            }
            else
            {
                Hide();
                StartNewCampaign();
            }
        }
        /// <summary>
        /// Resets the campaign, generates the first mission world on a worker task, builds its
        /// players on the main thread, then plays the intro video if allowed. Every path ends in
        /// OnIntroVideoFinished, whose timer Update waits on before switching state.
        /// </summary>
        void StartNewCampaign()
        {
			// Set first so that a Show during loading leaves the stacks and logo down; the failure
			// path clears it before calling Show.
			_isLoadingFirstMission = true;

			// Set the scene as soon as they click it, so the background animates.
			Manager.SetScene( Armada.Scripts.MenuBackground.Scene.UnitSelection );



			// The saved campaign is reset before loading starts, so the reset stands even if
			// generation later fails.
			ArmadaData.SaveData.StartNewCampaign();
            GameWrapper.FireLoadingEvent(this, ArmadaData.Localization.Get(ArmadaData.LocString.LOAD_Loading), false);
            Manager.GameManager.SetActiveDataSet(GameWrapper.DataSets.SinglePlayer);
            // Work starts only after a 0.5 s fade.
            Manager.FadeOut(0.5f, () =>
            {
				// we will have shut off the "Fading" with loss of focus
                GameWrapper.FireLoadingEvent(this, ArmadaData.Localization.Get(ArmadaData.LocString.LOAD_Loading), true);
                // World generation in LoadFirstMission runs off the main thread; its result goes
                // into _firstMission, which the queued main-thread action reads.
                System.Threading.Tasks.Task.Factory.StartNew(() =>
                {
                    _firstMission = LoadFirstMission();
                }).ContinueWith((result) => {
                    // On failure the fade is undone and the menu re-shown on the main thread, with
                    // _isLoadingFirstMission cleared so Show() restores the stacks.
                    if (null != result.Exception )
                    {
                        Manager.GameManager.GameStateMgr.QueueActionToMainThread((() => {
                            _isLoadingFirstMission = false;
                            Manager.ResetFade();
                            Show();
                        }));
                        ArmadaDebug.DebugTools.Error( "OnNewGamePressed, worldgen or session load failed with: ", result.Exception, ArmadaDebug.DebugTools.Categories.None);
                        return;
                    }
                    // Success path: the group is rebuilt from the mission description's players on
                    // the main thread.
                    Manager.GameManager.GameStateMgr.QueueActionToMainThread((() => {
                        PlayerGroup.Active.Reset(); // Clear out any previously setup players
                                                    // Players
                        foreach (var pd in _firstMission.Description.Players)
                        {
                            Player player = new Player();
                            if (!player.IsBot)
                            {
                                player.Identity = Party.Active.Members[0].Id;
                            }
                            player.Identity.Name = ""; // Publically romove player names
                            player.Local = true;
                            player.Team = pd.Team;
                            player.FactionId = (int)pd.Faction.Data.Faction;
                            // ArmyIndex is the group count before Add, so the players get 0, 1, 2
                            // in description order. The loop below uses this index into
                            // World.Factions.
                            player.ArmyIndex = PlayerGroup.Active.Players.Count;
                            if (null != pd.Personality)
                            {
                                player.Personality = pd.Personality;
                            }
                            // Each player gets a clone of the description's deck instead of
                            // sharing that object.
                            player.Deck = pd.Deck.Clone();
                            player.IsBot = pd.Bot;
                            PlayerGroup.Active.Add(player);
                        }

                        // Copies each player's team onto the world faction at its army index; with
                        // three players this sets Factions[0], [1] and [2].
                        foreach (var player in PlayerGroup.Active.Players)
                        {
                            _firstMission.World.Factions[player.ArmyIndex].Team = player.Team;
                        }

                        // PostLoad runs after the teams are copied. Start-of-mission music is
                        // turned off, and OnIntroVideoFinished plays the mission-one stinger.
                        _firstMission.PostLoad( Screen.Game as GameWrapper, GameRules.Usage.Game );
                        _firstMission.World.Script.PlayMusicOnStart = false;
                        if (GameWrapper.IntroVideo != null && ArmadaData.OptionsData.Active.Graphics.CinematicQuality != ArmadaData.OptionsData.GraphicsOptions.CinematicQualitySetting.Disabled)
                        {
                            Singleton<MusicManager>.Use.Stop( true );

                            _videoPlayer.OnVideoPlaybackFinished.ListenOnce(OnIntroVideoFinished);

                            try
                            {
                                _videoPlayer.Play(GameWrapper.IntroVideo, GetCinematicSubtitles());
                                Screen.Focus( _videoPlayer );
                            }
                            catch( System.InvalidOperationException )
                            {
                                // If playback throws, the error message's confirm action still
                                // calls OnIntroVideoFinished, so the mission starts without the
                                // video.
                                Manager.Push( new ScreenMessage<ArmadaMenuManager>( Manager,
                                    ArmadaData.Localization.Get( ArmadaData.LocString.MM_VideoPlaybackError),
                                    PaneStyle.Error,
                                    ()=>{ OnIntroVideoFinished( null, null ); },
                                    null,
                                    ArmadaData.Localization.Get( ArmadaData.LocString.CONTINUE )
                                ));
                            }
                        }
                        else
                        {
                            // With no intro video or cinematics disabled, the flow moves straight
                            // to the one-second wait.
                            OnIntroVideoFinished(null, null);
                        }
                    }));
                });
            });
        }

        /// <summary>
        /// Shared end of the new-campaign flow, reached after the video, after a playback error or
        /// with no video at all. Setting the timer to 1.0 lets Update switch to _firstMission about
        /// one second later.
        /// </summary>
        private void OnIntroVideoFinished(object sender, System.EventArgs args)
        {
            Singleton<MusicManager>.Use.PlayMission1Stinger();

            // Wait a second....
            _startMissionTimer = (ArmadaData.FInt)1.0;
            _patchNotesHint.Visible = false;
        }

        /// <summary>
        /// Runs on the worker task. The fixed first-mission file is loaded only for its
        /// SessionDescription. The returned session is a new world that WorldGenOrganic builds from
        /// the string seed and that description.
        /// </summary>
        private Session LoadFirstMission()
        {
            int worldSeed;
            string sessionSeed;

            Session firstMissionSession = SessionIO.Load( ArmadaData.Filesystem.GetModFile( "worlds/missions/bellafide_m01.xml" ), GameRules.Usage.Game, false );

			// The string output lands in sessionSeed and drives the generation below; the int
			// output is not used in this method.
			GetFirstMissionSeed(firstMissionSession.Description, out sessionSeed, out worldSeed );

            // Generate the overworld
            Session world = WorldGenOrganic.GenerateRandomWorld( sessionSeed , firstMissionSession.Description);

            return world;
        }


		/// <summary>
		/// Picks the string seed from the story-mode map option. Seed with a stored seed uses that
		/// string, Random draws a new one, and anything else uses the description's own Seed. Seed
		/// with a null stored seed falls through to the description's seed, because the Random test
		/// fails for that option. The int output is 0 in every branch.
		/// </summary>
		void GetFirstMissionSeed( SessionDescription desc, out string worldSeed, out int sessionSeed )
		{
			if( ArmadaData.OptionsData.Active.Other.StoryModeMapType == ArmadaData.OptionsData.Difficulty.Seed && null != ArmadaData.OptionsData.Active.Other.StoryModeSeed )
			{
				worldSeed		= ArmadaData.OptionsData.Active.Other.StoryModeSeed;
				sessionSeed	= 0;
			}
			else if( ArmadaData.OptionsData.Active.Other.StoryModeMapType == ArmadaData.OptionsData.Difficulty.Random )
			{ 
				worldSeed = GameUtils.NextRandomSeed();
				sessionSeed = 0;
			}
			else
			{ 
				// Default, aka Fixed
				worldSeed = desc.Seed.ToString();
				sessionSeed = 0;
			}
		}



        /// <summary>
        /// Makes the given stack current and brings the hints and the main column into line with
        /// it. A stack that matches no branch still becomes _currentStack and sets the Home scene,
        /// but changes nothing else.
        /// </summary>
        void ShowStack(MainMenuButtonStack stack, MainMenuButton buttonPressed = null)
		{
			Manager.SetScene( Armada.Scripts.MenuBackground.Scene.Home );
            _currentStack = stack;
            // Main column: all submenus are hidden, return-to-splash is shown and back is hidden.
            if (stack == _mainStack)
            {
                _mainStack.Show();
                _optionsStack.HideAll();
                _singlePlayerStack.HideAll();
                _multiPlayerStack.HideAll();
                _helpStack.HideAll();
                _workshopStack.HideAll();
                if (_returnToSplashHint != null)
                {
                    _returnToSplashHint.Visible = true;
                }
                _backHint.Visible = false;
            }
            else if (stack == _optionsStack)
            {
                // Each submenu branch shows its own stack and hides the other four. It then
                // reduces the main column to the pressed button, or to _currentButton when called
                // without one, and swaps the return-to-splash hint for back.
                _optionsStack.Show();
                _singlePlayerStack.HideAll();
                _multiPlayerStack.HideAll();
                _helpStack.HideAll();
                _workshopStack.HideAll();
                if (buttonPressed != null)
                    _mainStack.HideAllBut(buttonPressed);
                else
                    _mainStack.HideAllBut(_currentButton);
                if (_returnToSplashHint != null)
                {
                    _returnToSplashHint.Visible = false;
                }
                _backHint.Visible = true;

            }
            else if (stack == _singlePlayerStack)
            {
                _optionsStack.HideAll();
                _singlePlayerStack.Show();
                _multiPlayerStack.HideAll();
                _helpStack.HideAll();
                _workshopStack.HideAll();
                if (buttonPressed != null)
                    _mainStack.HideAllBut(buttonPressed);
                else
                    _mainStack.HideAllBut(_currentButton);
                if (_returnToSplashHint != null)
                {
                    _returnToSplashHint.Visible = false;
                }
                _backHint.Visible = true;
            }
            else if (stack == _multiPlayerStack)
            {
                _optionsStack.HideAll();
                _singlePlayerStack.HideAll();
                _helpStack.HideAll();
                _multiPlayerStack.Show();
                _workshopStack.HideAll();
                if (buttonPressed != null)
                    _mainStack.HideAllBut(buttonPressed);
                else
                    _mainStack.HideAllBut(_currentButton);
                if (_returnToSplashHint != null)
                {
                    _returnToSplashHint.Visible = false;
                }
                _backHint.Visible = true;
            }
            else if (stack == _workshopStack)
            {
                _optionsStack.HideAll();
                _singlePlayerStack.HideAll();
                _helpStack.HideAll();
                _multiPlayerStack.HideAll();
                _workshopStack.Show();
                if (buttonPressed != null)
                    _mainStack.HideAllBut(buttonPressed);
                else
                    _mainStack.HideAllBut(_currentButton);
                if (_returnToSplashHint != null)
                {
                    _returnToSplashHint.Visible = false;
                }
                _backHint.Visible = true;
            }
            else if (stack == _helpStack)
            {
                _optionsStack.HideAll();
                _singlePlayerStack.HideAll();
                _helpStack.Show();
                _multiPlayerStack.HideAll();
                _workshopStack.HideAll();
                if (buttonPressed != null)
                    _mainStack.HideAllBut(buttonPressed);
                else
                    _mainStack.HideAllBut(_currentButton);
                if (_returnToSplashHint != null)
                {
                    _returnToSplashHint.Visible = false;
                }
                _backHint.Visible = true;
            }
            // Focus moves into the stack only in gamepad mode; with mouse or keyboard, focus is
            // left where it is.
            if (Manager.CurrentControlMode == NuclearWinter.UI.UIControlMode.Gamepad)
                stack.Focus();
            // _currentButton changes only when a button is given, so NavigateTo calls keep the
            // previous one.
            if (buttonPressed != null)
                _currentButton = buttonPressed;
		}

		/// <summary>
		/// Signs the local user into the online service, then fetches matchmaking stats before
		/// opening the arena matchmaking view. A failed sign-in shows a login prompt.
		/// </summary>
		void OnArenaPressed( NuclearWinter.UI.Button b )
		{
			 ArmadaDebug.DebugTools.Write( "GA_Log: ScreenMainMenu.OnArenaPressed() called.", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
		    Hide();
            // SingleOrDefault throws InvalidOperationException if more than one member is local,
            // and returns null if none is, which the next check turns into an exception.
            Party.Member member = Party.Active.Members.SingleOrDefault(m => m.Local);
            ArmadaDebug.DebugTools.Write("GA_Log:      (member == null) {0}", (member == null) , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            if (member == null)
                throw new System.Exception("Party.Active.Members.Find((m) => m.Local) returned null");

			ArmadaDebug.DebugTools.Write("GA_Log: member info +++++++++++++++++++++++++++++++++++++++++++++++++++++", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
			ArmadaDebug.DebugTools.Write("GA_Log: member.Faction={0}", member.Faction , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            ArmadaDebug.DebugTools.Write("GA_Log: member.GamepadIndex={0}", member.GamepadIndex , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            ArmadaDebug.DebugTools.Write("GA_Log: member.Id={0}", member.Id , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            ArmadaDebug.DebugTools.Write("GA_Log: member.Id.Name={0}", member.Id.Name , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            ArmadaDebug.DebugTools.Write("GA_Log: member.Id.NetId={0}", member.Id.NetId , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            ArmadaDebug.DebugTools.Write("GA_Log: member.Id.Slot={0}", member.Id.Slot , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            ArmadaDebug.DebugTools.Write("GA_Log: member.Local={0}", member.Local , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
			ArmadaDebug.DebugTools.Write("GA_Log: member info -----------------------------------------------------", ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );

            // The local platform user is looked up from the member's network id; a null result
            // throws below.
            User user = PlatformManager.Use.GetLocalUser(member.Id.NetId);
            ArmadaDebug.DebugTools.Write("GA_Log:      (user == null) {0}", (user == null) , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
            if (user == null)
                throw new System.Exception("PlatformManager.Use.GetLocalUser returned null");

            // Callback Function that will be invoked after PlatformManager has connected okay
            System.Action< PlatformManager.TryEnterOnlineResult > callback =
                ( PlatformManager.TryEnterOnlineResult res ) => 
            {
	            ArmadaDebug.DebugTools.Write( "GA_Log: Action<PlatformManager.TryEnterOnlineResult> callback = (PlatformManager.TryEnterOnlineResult res) => {0}",  res , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
				// Clears the CancelInputs that was set just before TryEnterOnline, whatever the
				// result.
				CancelInputs = false;
				ArmadaDebug.DebugTools.Write( "GA_Log: res.Success = {0}",  res.Success , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
                if (res.Success)
                {
                    // On success the service usage begins and the member's id is replaced by an
                    // online id built from the user's handle and name, so later lobby code sees
                    // the online identity.
                    PlatformManager.Use.BeginServiceUsage();
                    Armada.Network.NetPlayerId nid = Armada.Network.NetPlayerId.Online(user.OnlineHandle);
                    PlayerId pid = PlayerId.Player(nid, user.Name);
                    ArmadaDebug.DebugTools.Write("GA_Log:      nid={0}", nid , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
                    ArmadaDebug.DebugTools.Write("GA_Log:      pid={0}", pid , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
					ArmadaDebug.DebugTools.Info( ArmadaDebug.DebugTools.Categories.None )?.Emit( "Member.Id was {0} changed to {1}", member.Id.ToDebugString(), pid.ToDebugString());
					member.Id = pid;

                    // Declared null first so the refresh handler can refer to msg; it is assigned
                    // before stats are requested, so it is set whenever the handler can fire.
                    ScreenMessageEvent<GUIShell, Armada.Network.PlatformStats.RefreshedArgs> msg = null;

                    // OnStatsRefresh
                    ScreenMessageEvent<GUIShell, Armada.Network.PlatformStats.RefreshedArgs>.EventFunc OnStatsRefreshed =
                    ( object sender, Armada.Network.PlatformStats.RefreshedArgs args ) => 
                    {
		                // A failed stats refresh just closes the fetching message and stays on the
		                // current screen.
		                if( !args.Success ) { msg.Close(); return; }

						// Switches the state shell to the online lobby interface, passing true
						// here and false in OnCustomPressed.
						Armada.Network.LobbyInterface netInterface = Manager.GameManager.StateShell.SetNetInterface( Armada.Network.LobbyInterfaceTypes.Online, true );
						ArmadaDebug.DebugTools.Write( "GA_Log: netInterface = {0}", netInterface , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
						ArenaMatchmakingView view = new ArenaMatchmakingView( Manager, Singleton<Armada.Network.LobbyManager>.Use.ArenaMatchmakingModel, netInterface);
						ArmadaDebug.DebugTools.Write( "GA_Log: view = {0}", view , ArmadaDebug.DebugTools.Categories.CustomLobbyEvents );
						Manager.Push( view );
						// The arena help screen is pushed after the view, so it appears on top of
						// it the first time.
						if( ArmadaData.OptionsData.Active.Other.FirstTimeSeeingArena )
						{
							Manager.Push( new ScreenArenaHelp(Manager) );
						}
						Manager.SetScene( Armada.Scripts.MenuBackground.Scene.HomeNoJerome );
                    };

                    // Open a message SCreen to let the player know we're fetching server stats
                    msg = new ScreenMessageEvent<GUIShell, Armada.Network.PlatformStats.RefreshedArgs>
						(
							Manager, ArmadaData.Localization.Get( ArmadaData.LocString.MM_FetchingStats), true,
							Armada.Network.PlatformStats.Use.StatsRefreshed, OnStatsRefreshed, ()=>{ }
						);

					// This will call the OnStatsRefresh call back when it finishes
                    Singleton< Armada.Network.MatchmakingStats >.Use.Start();
                }
                else
                {
                    // Failed sign-in: a confirm message with the login prompt is pushed.
                    string message = string.Empty;
                    message = ArmadaData.Localization.Get(ArmadaData.LocString.MM_LogIntoSteamPrompt);

                    var msg = new ScreenMessage<GUIShell>(Manager, message, PaneStyle.Confirm);
                    Manager.Push(msg);
                }
            };
            
            // Set before the sign-in request starts; the callback sets it back to false.
            CancelInputs = true;

            PlatformManager.Use.TryEnterOnline( user, callback );
        }


		/// <summary>
		/// Same sign-in flow as OnArenaPressed, but on success it requests custom lobbies and opens
		/// the match finder with the result.
		/// </summary>
		void OnCustomPressed( NuclearWinter.UI.Button b )
		{
			Hide();
			Party.Member member = Party.Active.Members.SingleOrDefault(m => m.Local);
			if (member == null)
				throw new System.Exception("Party.Active.Members.Find((m) => m.Local) returned null");

			User user = PlatformManager.Use.GetLocalUser(member.Id.NetId);
			if (user == null)
				throw new System.Exception("PlatformManager.Use.GetLocalUser returned null");

			// Callback Function that will be invoked after PlatformManager has connected okay
			bool canceled = false;
			System.Action< PlatformManager.TryEnterOnlineResult > callback =
				( PlatformManager.TryEnterOnlineResult res ) => 
			{
				CancelInputs = false;
				// canceled is a local captured by the callback; the online branch needs it false
				// as well as a successful sign-in.
				if (res.Success && !canceled)
				{
					PlatformManager.Use.BeginServiceUsage();
					Armada.Network.NetPlayerId nid = Armada.Network.NetPlayerId.Online(user.OnlineHandle);
					PlayerId pid = PlayerId.Player(nid, user.Name);
					ArmadaDebug.DebugTools.Info( ArmadaDebug.DebugTools.Categories.None )?.Emit( "Member.Id was {0} changed to {1}", member.Id.ToDebugString(), pid.ToDebugString());
					member.Id = pid;
					// After switching to the online interface, custom lobbies are requested
					// worldwide, both play and spectate, with no friends filter. The result
					// arrives on EventLobbyListUpdated, which msg listens to.
					Armada.Network.LobbyInterface netInterface = Manager.GameManager.StateShell.SetNetInterface( Armada.Network.LobbyInterfaceTypes.Online, false );

					ScreenMessageEvent<GUIShell, Armada.Network.LobbyListArgs> msg = null;

					// OnStatsRefresh
					ScreenMessageEvent<GUIShell, Armada.Network.LobbyListArgs>.EventFunc OnStatsRefreshed =
						( object sender, Armada.Network.LobbyListArgs args ) => 
					{
						// Any non-zero error code closes the searching message without opening the
						// finder.
						if( 0 != args.Error ) { msg.Close(); return; }

						ScreenFindMatch findMatch = new ScreenFindMatch( Manager, netInterface );
						// The finder is told to skip its next refresh when shown and is given the
						// list already fetched, so it does not request again as soon as it
						// appears.
						findMatch.SuppressNextRefreshOnShown = true;
						Manager.Push( findMatch );
						Manager.SetScene( Armada.Scripts.MenuBackground.Scene.HomeNoJerome );
						findMatch.OnLobbyList( this, args );

						// If the scream manager requested a game and got zero back, let's suggest making one
						if( ( 0 == args.Lobbies.Count )  )
						{
							// An empty lobby list leads to a prompt offering to create a match,
							// which calls the finder's create handler on Yes. It passes
							// PlayerInCharge as the owning player index.
							ScreenMessage<GUIShell> sugggestMatch = new ScreenMessage<GUIShell>
							(
								Manager,
								ArmadaData.Localization.Get(ArmadaData.LocString.MM_FindMatch_CreateMatchPromptIfNoneFound ),
								PaneStyle.Confirm,
								()=>{ findMatch.OnCreateMatchPressed(); },
								() => { },
								ArmadaData.Localization.Get(ArmadaData.LocString.YES ),
								ArmadaData.Localization.Get(ArmadaData.LocString.NO ),
								(int)PlayerInCharge,
								ArmadaData.Localization.Get(ArmadaData.LocString.MM_FindMatch_HeadingSearching )
							);
							Manager.Push( sugggestMatch );
						}
					};

					// Open a message SCreen to let the player know we're fetching server stats
					msg = new ScreenMessageEvent<GUIShell, Armada.Network.LobbyListArgs>
					(
						Manager, ArmadaData.Localization.Get( ArmadaData.LocString.MM_SearchingForMatches), true,
						netInterface.EventLobbyListUpdated, OnStatsRefreshed, ()=>{ }
					);

					// Trigger it
					netInterface.RequestGameLobbies
					( 
						new Armada.Network.FilterMatchOptions()
						{ 
							LobbyType = Armada.Network.LobbyType.Custom,
							PlayOrSpectate = Armada.Network.FilterMatchOptions.PlayOrSpectateType.Both,
							Region = Armada.Network.FilterMatchOptions.RegionType.Worldwide,
							FriendsOnly = Armada.Network.FilterMatchOptions.FriendsOnlyType.No
						}
					);
				}
				else
				{
					string message = string.Empty;
					message = ArmadaData.Localization.Get(ArmadaData.LocString.MM_LogIntoSteamPrompt);

					var msg = new ScreenMessage<GUIShell>(Manager, message, PaneStyle.Confirm);
					Manager.Push(msg);
				}
			};
            
			// Inputs stay cancelled until the callback runs.
			CancelInputs = true;
			
			PlatformManager.Use.TryEnterOnline( user, callback );
		}
		#endregion Main Stack

        /// <summary>
        /// Starts an offline custom match on the local lobby interface. A world-setup screen
        /// collects the world, seed and map visibility, then onCreateMatch creates the lobby.
        /// </summary>
        void OnSplitScreenPressed(NuclearWinter.UI.Button b)
        {
            System.Console.Write("GA_Log: ScreenMainMenu.OnSplitScreenPressed() called");
            Hide();
            Armada.Network.LobbyInterface netInterface = Manager.GameManager.StateShell.SetNetInterface(Armada.Network.LobbyInterfaceTypes.Local, false);

            // Builds custom-lobby options with the local player as owner from the values the world
            // screen hands back.
            System.Action<SessionDescription, string, bool> onCreateMatch = (SessionDescription wd, string seed, bool showMapInUi) =>
            {
                MatchOptions matchOpts = new MatchOptions();
                matchOpts.ShowWorldInUi = showMapInUi;
                matchOpts.OwnerRole = LobbyOwnerRole.Player;
                matchOpts.World = wd;
                matchOpts.WorldSeed = seed;
                matchOpts.LobbyType = Armada.Network.LobbyType.Custom;

				// If it's a custom mod...
                if (wd.Mod != null)
                {
                    SessionIO.LoadMod( wd.Mod.PublishedId.ToString(), null );
                }

                // When the chosen world comes from a mod, that mod was loaded above by its
                // published id before the lobby is created.
                netInterface.CreateCustomLobby(Party.PrimaryLocalPlayer, matchOpts);
            };

            // Platforms with editor support get the world type screen; the others get world
            // generation directly. Both start from a description seeded with the current tick
            // count as a string and a new random seed.
            if (PlatformManager.Use.SupportsEditor())
            {
                var worldType = new ScreenWorldType(Manager, new SessionDescription(0, System.DateTime.Now.Ticks.ToString(), 6), GameUtils.NextRandomSeed(), false, true, onCreateMatch);
                Manager.Push(worldType);
            }
            else
            {
                var worldType = new ScreenWorldGen( Manager, new SessionDescription(0, System.DateTime.Now.Ticks.ToString(), 6), GameUtils.NextRandomSeed(), false, onCreateMatch );
                Manager.Push( worldType );
            }
        }

        /// <summary>
        /// Like OnSplitScreenPressed, but it always uses the world generation screen, marks the
        /// match as a mod test and does not load a mod.
        /// </summary>
        void OnModGamePressed(NuclearWinter.UI.Button b)
        {
            System.Console.Write("GA_Log: ScreenMainMenu.OnModGamePressed() called");
            Hide();
            Armada.Network.LobbyInterface netInterface = Manager.GameManager.StateShell.SetNetInterface(Armada.Network.LobbyInterfaceTypes.Local, false);

            System.Action<SessionDescription, string, bool> onCreateMatch = (SessionDescription wd, string seed, bool showMapInUi) =>
            {
                MatchOptions matchOpts = new MatchOptions();
                matchOpts.ShowWorldInUi = showMapInUi;
                matchOpts.OwnerRole = LobbyOwnerRole.Player;
                matchOpts.World = wd;
                matchOpts.WorldSeed = seed;
                matchOpts.LobbyType = Armada.Network.LobbyType.Custom;
                matchOpts.IsModTest = true;
                netInterface.CreateCustomLobby(Party.PrimaryLocalPlayer, matchOpts);
            };

            var worldType = new ScreenWorldGen(Manager, new SessionDescription(0, System.DateTime.Now.Ticks.ToString(), 6), GameUtils.NextRandomSeed(), false, onCreateMatch );
            Manager.Push( worldType );
        }

		/// <summary>
		/// Asks before quitting. Yes quits through GUIManager. No pops the message and restores the
		/// main column and return hint.
		/// </summary>
		void OnQuitPressed(NuclearWinter.UI.Button origin)
		{
			// Declared null first so the No action can pop this same message.
			ScreenMessage<GUIShell> message = null;
			message = new ScreenMessage<GUIShell>(Manager, ArmadaData.Localization.Get(ArmadaData.LocString.MM_QuitConfirmationMessage ), PaneStyle.Confirm,
				() => 
				{ 
					Singleton<GUIManager>.Use.Quit(); 
				},
				() =>
				{
					Manager.Pop(message);
					_mainStack.Show();
                    if (_returnToSplashHint != null)
                    {
                        _returnToSplashHint.Visible = true;
                    }
                }, ArmadaData.Localization.Get(ArmadaData.LocString.YES ), ArmadaData.Localization.Get(ArmadaData.LocString.NO ));
			// The menu background stays visible behind the prompt.
			message.HideBackground = false;
			Manager.Push(message);
			// While the prompt is up the main, options and single-player stacks and the return
			// hint are hidden; the No action shows only the main column again.
			_mainStack.HideAll();
			_optionsStack.HideAll();
			_singlePlayerStack.HideAll();
			_returnToSplashHint.Visible = false;
		}

		private void OnExtrasPressed(NuclearWinter.UI.Button origin)
        {
			ShowStack(_optionsStack, _extrasButton);            
        }
        /// <summary>
        /// Pushed over the menu without hiding it; NavigateTo(Menu.Replays) shows the extras stack
        /// first.
        /// </summary>
        private void OnReplaysPressed(NuclearWinter.UI.Button b)
        {
            Manager.Push(new ScreenReplaySelection(Manager));
        }

				void OnLeaderboardsPressed( NuclearWinter.UI.Button b )
		{
			Manager.Push( new ScreenLeaderboards( Manager ) );
		}

		/// <summary>
		/// Drops the lobby interface and the player in charge, then closes this popup and hides
		/// both B hints.
		/// </summary>
		void OnReturnToSplashPressed( NuclearWinter.UI.Button origin, int gamepadIndex )
		{
			Singleton<Armada.Network.LobbyManager>.Use.ClearLobbyInterface();
			(Screen.Game as GameWrapper).ClearPlayerInCharge();
			Close();
			_backHint.Visible = false;
			_returnToSplashHint.Visible = false;
		}

		/// <summary>
		/// Opens a fixed social page with the system's default handler.
		/// </summary>
		void OnTwitterPressed( NuclearWinter.UI.Button origin)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.twitter.com/ExampleStudio") { UseShellExecute = true });
		}

		void OnTwitchPressed( NuclearWinter.UI.Button origin)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("http://www.twitter.com/ExampleStudio") { UseShellExecute = true });
		}
		
		/// <summary>
		/// Targets for NavigateTo, starting at Main = 0.
		/// </summary>
		public enum Menu
		{
			Main = 0,
			Story,
			Arena,
			CustomLobbyList,
			Skirmish,
			ExtrasAndOptions,
			Discord,
			Workshop,
			Replays
		};
		

        /// <summary>
        /// The main column and the five submenus. _currentStack points at one of these.
        /// </summary>
        MainMenuButtonStack _mainStack, _optionsStack, _singlePlayerStack, _multiPlayerStack, _workshopStack, _helpStack;
        /// <summary>
        /// _currentButton is the main button ShowStack last kept visible. It starts null until a
        /// submenu is opened by a press.
        /// </summary>
        MainMenuButton _extrasButton, _currentButton, _storyButton, _helpButton, _skirmishButton, _communityButton, _exitButton, _workshopButton;
		MainMenuButton _replaysButton;
        ButtonHint _backHint;
		ButtonHint _returnToSplashHint;
        ButtonHint _patchNotesHint;

        private Armada.GUI.AnimatedImage _logo;
		MainMenuButtonStack _currentStack;
        /// <summary>
        /// Null when no video player could be created in LayoutMenu.
        /// </summary>
        WidgetFullScreenVideoPlayer _videoPlayer;
        /// <summary>
        /// Written by the worker task in StartNewCampaign and read on the main thread by its queued
        /// action and by Update.
        /// </summary>
        Session _firstMission;
        /// <summary>
        /// Positive only during the one-second wait armed by OnIntroVideoFinished.
        /// </summary>
        ArmadaData.FInt _startMissionTimer;
        /// <summary>
        /// True from the start of a story load until it fails; Show reads it to skip restoring the
        /// menu.
        /// </summary>
        bool _isLoadingFirstMission;
		NuclearWinter.UI.Label _versionLabel;
		Queue<Microsoft.Xna.Framework.Input.Keys> _buttonCodeKeys = new Queue<Microsoft.Xna.Framework.Input.Keys>();
		/// <summary>
		/// The last region Update saw, used to rebuild the label only when the option changes.
		/// </summary>
		ArmadaData.OptionsData.NetworkOptions.Regions _region;
	}

}
