/*
 * Declares LocString, a plain enum of named constants with no explicit values, attributes or
 * methods. Its members are grouped by name prefix: mouse and key names, menu, lobby and option
 * labels, mission, unit and faction entries, runs of numbered lines under the HHR_, HBF_, HQM_ and
 * HAM_ prefixes, and unprefixed, BF_, HR_, QM_ and AM_ response and VO blocks. Each member's
 * numeric value is its zero-based position in the whole list, so a member is defined by both its
 * name and its order. Many groups are declared side by side in a fixed pattern, so a value can be
 * reached by adding an offset to a group's first member.
 */
namespace ArmadaData
{
    #region LocString
    /// <summary>
    /// No base type is given, so the enum is backed by int and counts from 0; default(LocString)
    /// and any unassigned LocString field therefore hold MouseInput_LeftButton, not MissingString.
    /// There is no [Flags] attribute and the values are consecutive, so combining members with |
    /// yields some other member: MouseInput_MiddleButton (1) | MouseInput_RightButton (2) gives 3,
    /// which is MouseInput_XButton1. Casting an int outside the declared range compiles and runs
    /// without error, and Enum.IsDefined tells such a value apart from a real member.
    /// </summary>
    public enum LocString
    {
        /// <summary>
        /// These seven take values 0 through 6: LeftButton 0, MiddleButton 1, RightButton 2,
        /// XButton1 3, XButton2 4, ScrollDown 5, ScrollUp 6. Adding, removing or reordering
        /// anything here shifts every later member, so a LocString saved as a number before such a
        /// change reads back as a different member afterward. Adding members only after the last
        /// one keeps every existing value.
        /// </summary>
        MouseInput_LeftButton, MouseInput_MiddleButton, MouseInput_RightButton, MouseInput_XButton1, MouseInput_XButton2, MouseInput_ScrollDown, MouseInput_ScrollUp,
        /// <summary>
        /// Keys_None is 7, not 0, because the mouse members come first; comparing a LocString
        /// against zero to mean "no key" matches MouseInput_LeftButton instead. This line holds 13
        /// members, 7 through 19, and the next line continues with Keys_PageDown at 20.
        /// </summary>
        Keys_None, Keys_Back, Keys_Tab, Keys_Enter, Keys_Pause, Keys_CapsLock, Keys_Kana, Keys_Kanji, Keys_Escape, Keys_ImeConvert, Keys_ImeNoConvert, Keys_Space, Keys_PageUp,
        /// <summary>
        /// Keys_D0 ends this line at 34, and Keys_D1 through Keys_D9 follow directly as 35 through
        /// 43. Keys_D0 + n is therefore the member for digit n, for n from 0 to 9; for example
        /// Keys_D0 + 7 is 41, Keys_D7.
        /// </summary>
        Keys_PageDown, Keys_End, Keys_Home, Keys_Left, Keys_Up, Keys_Right, Keys_Down, Keys_Select, Keys_Print, Keys_Execute, Keys_PrintScreen, Keys_Insert, Keys_Delete, Keys_Help, Keys_D0,
        /// <summary>
        /// Keys_A through Keys_Z run without a gap across this line and the next, with Keys_A at 44
        /// and Keys_Z at 69, so Keys_A + (c - 'A') maps an uppercase letter c to its member: 'C'
        /// gives 44 + 2 = 46, Keys_C. A character outside A to Z gives no error; it lands on some
        /// other member, for example '[' gives 70, Keys_LeftWindows.
        /// </summary>
        Keys_D1, Keys_D2, Keys_D3, Keys_D4, Keys_D5, Keys_D6, Keys_D7, Keys_D8, Keys_D9, Keys_A, Keys_B, Keys_C, Keys_D, Keys_E, Keys_F, Keys_G, Keys_H, Keys_I, Keys_J, Keys_K, Keys_L,
        Keys_M, Keys_N, Keys_O, Keys_P, Keys_Q, Keys_R, Keys_S, Keys_T, Keys_U, Keys_V, Keys_W, Keys_X, Keys_Y, Keys_Z, Keys_LeftWindows, Keys_RightWindows, Keys_Apps, Keys_Sleep,
        /// <summary>
        /// Keys_NumPad0 through Keys_NumPad9 are contiguous, so Keys_NumPad0 + n gives keypad digit
        /// n. The operator keys Multiply, Add, Separator, Subtract, Decimal and Divide follow in
        /// that order and continue onto the next line.
        /// </summary>
        Keys_NumPad0, Keys_NumPad1, Keys_NumPad2, Keys_NumPad3, Keys_NumPad4, Keys_NumPad5, Keys_NumPad6, Keys_NumPad7, Keys_NumPad8, Keys_NumPad9, Keys_Multiply, Keys_Add, Keys_Separator,
        /// <summary>
        /// Keys_F1 through Keys_F24 are contiguous across this line and the next, so Keys_F1 + (n -
        /// 1) is function key n; F12 is Keys_F1 + 11. The run stops at F24, and n = 25 reaches
        /// Keys_NumLock rather than failing.
        /// </summary>
        Keys_Subtract, Keys_Decimal, Keys_Divide, Keys_F1, Keys_F2, Keys_F3, Keys_F4, Keys_F5, Keys_F6, Keys_F7, Keys_F8, Keys_F9, Keys_F10, Keys_F11, Keys_F12, Keys_F13, Keys_F14,
        /// <summary>
        /// Left and right modifier keys are separate members with their own values, in the order
        /// LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt. No member stands
        /// for Shift, Control or Alt without a side.
        /// </summary>
        Keys_F15, Keys_F16, Keys_F17, Keys_F18, Keys_F19, Keys_F20, Keys_F21, Keys_F22, Keys_F23, Keys_F24, Keys_NumLock, Keys_Scroll, Keys_LeftShift, Keys_RightShift, Keys_LeftControl,
        Keys_RightControl, Keys_LeftAlt, Keys_RightAlt, Keys_BrowserBack, Keys_BrowserForward, Keys_BrowserRefresh, Keys_BrowserStop, Keys_BrowserSearch, Keys_BrowserFavorites,
        Keys_BrowserHome, Keys_VolumeMute, Keys_VolumeDown, Keys_VolumeUp, Keys_MediaNextTrack, Keys_MediaPreviousTrack, Keys_MediaStop, Keys_MediaPlayPause, Keys_LaunchMail,
        /// <summary>
        /// ToString on any member returns its exact declared name, such as "Keys_OemSemicolon", and
        /// Enum.Parse or Enum.TryParse turns that text back into the member. Renaming a member
        /// changes the text every such call produces and makes the old text fail to parse, even
        /// though the member's numeric value stays the same.
        /// </summary>
        Keys_SelectMedia, Keys_LaunchApplication1, Keys_LaunchApplication2, Keys_OemSemicolon, Keys_OemPlus, Keys_OemComma, Keys_OemMinus, Keys_OemPeriod, Keys_OemQuestion, Keys_OemTilde,
        Keys_ChatPadGreen, Keys_ChatPadOrange, Keys_OemOpenBrackets, Keys_OemPipe, Keys_OemCloseBrackets, Keys_OemQuotes, Keys_Oem8, Keys_OemBackslash, Keys_ProcessKey, Keys_OemCopy,
        /// <summary>
        /// The ButtonHint_ShortName_ members start right after Keys_OemClear and cover only a few
        /// keys and mouse inputs. They do not follow the layout of the Keys_ block, so no fixed
        /// offset leads from a Keys_ member to its short-name member.
        /// </summary>
        Keys_OemAuto, Keys_OemEnlW, Keys_Attn, Keys_Crsel, Keys_Exsel, Keys_EraseEof, Keys_Play, Keys_Zoom, Keys_Pa1, Keys_OemClear, ButtonHint_ShortName_Escape, ButtonHint_ShortName_Control,
        ButtonHint_ShortName_LeftShift, ButtonHint_ShortName_RightShift, ButtonHint_ShortName_Alt, ButtonHint_ShortName_Mouse1, ButtonHint_ShortName_Mouse2, ButtonHint_ShortName_Scroll,
        /// <summary>
        /// MissingString is an ordinary member at its own position: nothing in the enum makes it a
        /// fallback, and default(LocString) is MouseInput_LeftButton. YES, NO, OKAY, CANCEL and
        /// CONTINUE are all uppercase, and Enum.TryParse matches case only when called without
        /// ignoreCase set to true, so "Yes" does not parse to YES by default.
        /// </summary>
        MissingString, YES, NO, OKAY, CANCEL, CONTINUE, MM_TitleScreenPressStart, MM_Back, MM_EditorNewWorld, MM_EditorLoadWorld, MM_DesyncOccurredMessage, MM_FindMatch_HeadingFindMatch,
        MM_FindMatch_Slots, MM_FindMatch_Progress, MM_FindMatch_Type, MM_FindMatch_LobbyOwner, MM_FindMatch_FiltersLabel, MM_FindMatch_NoneFoundMessage, MM_FindMatch_JoinHintTitle,
        MM_FindMatch_Spectate, MM_FindMatch_CreateMatch_Title, MM_FindMatch_CreateMatch, MM_FindMatch_ChangeFilters, MM_FindMatch_Refresh, MM_FindMatch_HeadingSearching,
        MM_FindMatch_CreateMatchPromptIfNoneFound, MM_FindMatch_CreatingMatchMsgEvent, MM_FindMatch_WarningBuildMismatch, MM_FindMatch_BuildMismatch, MM_SaveDataCorrupt,
        /// <summary>
        /// RegionType_Default is just another member; its name does not give it the value 0 or make
        /// it the enum's default. MM_Filters_Both is declared after the RegionType_ members, not
        /// beside the other MM_Filters_ members, so it falls outside the range
        /// MM_Filters_PlayAndSpectate to MM_Filters_SpectateOnly.
        /// </summary>
        MM_Filters_PlayAndSpectate, MM_Filters_PlayOnly, MM_Filters_SpectateOnly, RegionType_Far, RegionType_Near, RegionType_Worldwide, RegionType_Default, MM_Filters_Both,
        MM_LobbyListFilters_ShowOnlyFriends, MM_LobbyListFilters_PlayOrSpectate, MM_Region, MM_UnsupportedError, MM_JoiningMatch, MM_LogIntoGOGPrompt, MM_LogIntoSteamPrompt,
        /// <summary>
        /// Many MM_Button members are followed directly by a matching Subtitle member, but
        /// MM_ButtonExtrasAndOptions has none. The pairs therefore cannot be walked with a fixed
        /// stride of 2 from MM_ButtonStoryMode, because the stride breaks after
        /// MM_ButtonWarrensSubtitle.
        /// </summary>
        MM_MatchStats_MapSeed, MM_Options_HeadingOptions, MM_ButtonStoryMode, MM_ButtonStoryModeSubtitle, MM_ButtonCustom, MM_ButtonCustomSubtitle, MM_ButtonWarrens,
        MM_ButtonWarrensSubtitle, MM_ButtonExtrasAndOptions, MM_ButtonCommunity, MM_ButtonCommunitySubtitle, MM_ButtonCommunityOpenBrowserPrompt, MM_ButtonArena, MM_ButtonArenaSubtitle,
        MM_ButtonOnline, MM_ButtonOnlineSubtitle, MM_ButtonSkirmish, MM_ButtonSkirmishSubtitle, MM_ButtonCinematic, MM_ButtonNewGame_OverwriteSavePrompt, MM_ButtonDiscord, MM_ButtonTwitter,
        MM_ButtonForums, MM_ButtonFacebook, MM_ButtonNewGame, MM_ButtonSplitScreen, MM_ButtonReplays, MM_ButtonReplaysSubtitle, MM_ButtonOptions, MM_ButtonHelp, MM_ButtonEditor,
        /// <summary>
        /// MM_OptionsSelect_Graphics, Sound, Bindings and Other continue onto the next line as four
        /// contiguous members. MM_OptionsSelect_Graphics + i for i from 0 to 3 walks them in that
        /// order.
        /// </summary>
        MM_ButtonCredits, MM_Quit, MM_QuitConfirmationMessage, MM_Select, MM_OptionsRestartPrompt, MM_OptionsRestoreDefaultsHint, MM_OptionsSelect_Graphics, MM_OptionsSelect_Sound,
        MM_OptionsSelect_Bindings, MM_OptionsSelect_Other, MM_ReplaySelection_Title, MM_ReplaySelection_NoReplays, MM_ReplaySelection_Play, MM_ReplaySelection_RenameReplay,
        MM_ReplaySelection_DeleteReplay, MM_ReplaySelection_OldReplayWarning, MM_ReplaySelection_OverwriteReplayPrompt, MM_ReplaySelection_ReplayLoadError,
        MM_ReplaySelection_ReplaySaveError, MM_GraphicsOptions_Title, MM_GraphicsOptions_VSync, MM_GraphicsOptions_Resolution, MM_GraphicsOptions_Quality, MM_GraphicsOptions_DisplayMode,
        MM_Arena_Title, MM_Arena_NoLeaderboardEntries, MM_SoundOptions_Title, MM_SoundOptions_MusicVolume, MM_SoundOptions_EffectsVolume, MM_SoundOptions_VOVolume,
        MM_OtherOptions_ControllerRumble, MM_OtherOptions_ScreenShake, MM_OtherOptions_Blood, MM_OtherOptions_Controller1SharesKeyboard, MM_OtherOptions_EnableCheats,
        MM_OtherOptions_ConstantDesyncChecks, MM_OtherOptions_AutosaveReplays, MM_OtherOptions_HideUnitPortraits, MM_Bindings_PressAnyKey, MM_Bindings_KeyboardFmt, MM_Bindings_GamepadFmt,
        MM_Bindings_Title, MM_Bindings_MouseFmt, MM_Warrens_Title, MM_Editor_Title, POPUP_LetsGo, POPUP_EnemyDefeated, RP_SaveReplay, RP_QuitReplay, OB_ShowGraph, OB_ChangeCommander,
        OB_ToggleVisibility, OB_ChangeTimeScale, OB_StatsScreenClose, PM_ResumeGame, PM_Surrender, PM_Quit, PM_HeadingViewPlayers, PM_ViewPlayers, PM_ReturnToHub, GR_ChooseNameForReplay,
        GR_SaveReplayButtonHint, GR_InvalidReplayName, GR_BtnReturnToLobby, GR_BtnReturnToArena, GR_BtnShowGraph, GR_BtnChangeCommander, GR_BtnToggleVisibility, GR_BtnTimeScale,
        GR_BtnHideGraph, GR_BtnChangeGraph, GR_Draw, GR_PlayerLoses, GR_TeamLoses, GR_PlayerWins, GR_TeamWins, HUD_HPUp, HUD_BuildGristmill, HUD_BuildFarm, HUD_ProtectFarm,
        HUD_SellSomething, HUD_BurrowHome, HUD_KillTheEnemy, CL_BackOutOfDeckSelection, CL_CannotBackOutOfDeckSelectionMessage, CL_TeamsNotBalanced,
        CL_NoPlayerSlotsAvailableErrorMessage, CL_FillWithBotsErrorMessage, CL_SelectCommander, CL_HeadingSelectCommander, CL_HeadingRecruit, CL_HeadingMatchStarting,
        CL_HeadingPlayerOptions, CL_MatchOptions, CL_MapSeedTextBoxPrompt, CL_SelectMap, CL_CancelMatchStarting, CL_MoreInfo, CL_UseDefaultArmy, CL_UseRandomArmy, CL_PlayerOptions,
        CL_PlayerOptionsSwitchToPlayer, CL_PlayerOptionsSwitchToObserver, CL_PlayerOptionsInviteFriend, CL_PlayerOptionsAddBots, CL_PlayerOptionsRemoveBots, CL_HeadingMatchOptions,
        CL_PromptWantToLeave, CL_RemoveTrainingDummies, CL_ArenaOpponentTookTooLongToJoin, CL_ArenaOpponentTookTooLongToReadyUp, CL_ArenaLeaveLobbyLossWarning, CL_PromptConfirmSpectate,
        /// <summary>
        /// Most AMMC_Status_ members sit on this line and the next two, but
        /// AMMC_Status_Not_Searching and AMMC_Status_ConfirmingMatch are declared much later, among
        /// the AMMC_ error members. A range check from AMMC_Status_JoinedLobbyNPlayersFound to
        /// AMMC_Status_Canceled does not include those two.
        /// </summary>
        CL_MessageKicked, CL_MessageRoomDestroyed, CL_SplitScreenControllerPrompt, AMMC_Status_JoinedLobbyNPlayersFound, AMMC_Status_GameVersion, AMMC_Status_SearchingForOpponent,
        AMMC_Status_Searching, AMMC_Status_StartingGameLobby, AMMC_Status_JoiningGameLobby, AMMC_Status_PlayerJoined, AMMC_Status_SearchExpanding, AMMC_Status_PlayersMatched,
        AMMC_Status_WaitingOnLobbyOwner, AMMC_Status_Canceled, MP_ChoosingCommander, MP_ChoosingDecks, MP_Starting, MP_InProgress, ED_Quit, ED_SaveWorld, ED_RandomizeWorld,
        ED_ResumeEditing, ED_ResizeWorld, ED_ChooseWorldName, ED_DimensionsTooBig, TextEntry_Cancel, TextEntry_Confirm, SNI_MatchCreationFailure, SNI_MatchEntryFailure, SRGO_WatchReplay,
        SRGO_RewatchReplay, SRGO_LeaveLobby, Help_NewControls, HUD_MissionHint, HUD_MissionHintCaps, HUD_Objective, HUD_Heroic, HUD_Rules, LOAD_Loading, LOAD_Saving, LOAD_GeneratingWorld,
        HELP_RallyTitle, HELP_AttackMoveTitle, HELP_AttackMoveDescription, HELP_FocusTitle, HELP_FocusDescription, TeamConfig_FFA_4P, TeamConfig_FFA_3P, TeamConfig_FFA_2P,
        /// <summary>
        /// TeamConfig_NUM_TEAM_CONFIGURATIONS gets the next position in the whole enum like every
        /// other member, so its numeric value is not 6. The count of the six TeamConfig members
        /// before it is the difference TeamConfig_NUM_TEAM_CONFIGURATIONS - TeamConfig_FFA_4P,
        /// which is 6.
        /// </summary>
        TeamConfig_Team_2v2, TeamConfig_Team_2v1, TeamConfig_Team_3v1, TeamConfig_NUM_TEAM_CONFIGURATIONS, GameActions_SellStructure, GameActions_BuildStructure, GameActions_RallyGroup1,
        GameActions_RallyGroup2, GameActions_SelectStructureLeft, GameActions_SelectStructureRight, GameActions_SelectStructureLeftAlt, GameActions_SelectStructureRightAlt,
        /// <summary>
        /// The four GameActions_Move members come in Up, Down, Left, Right order, then the same
        /// four with an Alt suffix, so GameActions_MoveUp + 4 is GameActions_MoveUpAlt. The same +4
        /// links each direction to its Alt member.
        /// </summary>
        GameActions_Pause, GameActions_ShowHelp, GameActions_ShowMissionHint, GameActions_WarpHome, GameActions_MoreInfo, GameActions_MoveUp, GameActions_MoveDown, GameActions_MoveLeft,
        GameActions_MoveRight, GameActions_MoveUpAlt, GameActions_MoveDownAlt, GameActions_MoveLeftAlt, GameActions_MoveRightAlt, GameActions_ZoomIn, GameActions_ZoomOut,
        GameActions_ObserverSwitchFocus, GameActions_ObserverToggleFocusLock, GameActions_ObserverToggleVisibility, GameActions_ObserverToggleZoom, GameActions_ObserverIncrementInfoView,
        /// <summary>
        /// GameActions_SelectUnit1 through GameActions_SelectUnit9 are contiguous, and
        /// GameActions_SelectUnit0 comes after SelectUnit9, not before SelectUnit1.
        /// GameActions_SelectUnit1 + (n - 1) works for n from 1 to 9, while digit 0 is
        /// GameActions_SelectUnit1 + 9.
        /// </summary>
        GameActions_ReactionChatUp, GameActions_ReactionChatLeft, GameActions_ReactionChatDown, GameActions_ReactionChatRight, GameActions_SelectUnit1, GameActions_SelectUnit2,
        GameActions_SelectUnit3, GameActions_SelectUnit4, GameActions_SelectUnit5, GameActions_SelectUnit6, GameActions_SelectUnit7, GameActions_SelectUnit8, GameActions_SelectUnit9,
        /// <summary>
        /// WindowMode_, LobbyOwnerRole_, MatchAccessibility_ and PlayerLobbyState_ members use a
        /// Prefix_Member naming pattern. Text built by joining two parts, as in "WindowMode_" +
        /// "BORDERLESS", parses to a member only when it matches a declared name exactly, letter
        /// case included.
        /// </summary>
        GameActions_SelectUnit0, WindowMode_FULLSCREEN, WindowMode_BORDERLESS, WindowMode_WINDOWED, LobbyOwnerRole_Player, LobbyOwnerRole_Spectator, MatchAccessibility_Public,
        MatchAccessibility_Private, MatchAccessibility_FriendsOnly, PlayerLobbyState_Ready, PlayerLobbyState_NotReady, Leaderboard_Standings, Leaderboard_Weekly, Leaderboard_AllTime, LBFilter_Global,
        /// <summary>
        /// The six LobbyEnteredResponse_ members are contiguous from Success to ErrorCatchAll.
        /// LobbyEnteredResponse_Success is first in its group but is not 0, so a value of 0 is not
        /// a success response.
        /// </summary>
        LBFilter_Friends, LBFilter_Me, LobbyEnteredResponse_Success, LobbyEnteredResponse_LobbyDoesNotExist, LobbyEnteredResponse_LobbyFull, LobbyEnteredResponse_NotAllowed,
        LobbyEnteredResponse_Banned, LobbyEnteredResponse_ErrorCatchAll, State_EnterOnline, State_JoinLobby, State_Done, State_Error, MM_ButtonMultiplayer, MM_ButtonGameplayHelp, MM_ButtonUnranked,
        MM_ButtonOffline, MM_ButtonHowToPlay, MM_ButtonKeyboardControls, MM_ButtonGamepadControls, MM_ButtonUnitHelp, MM_ButtonControls, MM_ButtonCustomization, Loading, Saving,
        AMMC_Searching, AMMC_NoMatchesFound, AMMC_Error_YourOpponentLeft, AMMC_Status_Not_Searching, AMMC_Error_ServiceUnavailable, AMMC_Error_CreatingLobby, AMMC_Status_ConfirmingMatch,
        /// <summary>
        /// The eight Rank_ members run contiguously from Rank_Malcontent to Rank_FuryOfTheFeast, so
        /// Rank_Malcontent + k for k from 0 to 7 gives rank k. k = 8 reaches ArenaView_Play, not an
        /// error.
        /// </summary>
        Rank_Malcontent, Rank_Agitator, Rank_RabbleRouser, Rank_Militant, Rank_Firebrand, Rank_HeroOfTheHungry, Rank_TheGreatProvider, Rank_FuryOfTheFeast, ArenaView_Play,
        ArenaView_ChangeLeaderboard, ArenaView_FilterLeaderboard, ArenaView_NextPage, ArenaView_PreviousPage, POPUP_ReadyUp, LobbyView_AddLocalPlayer, LobbyView_ChangeMap, LobbyView_MatchType,
        LobbyView_PasswordNone, LobbyView_SetPassword, LobbyView_Password, LobbyView_PasswordInvalid, OB_Graphs, OB_Slower, OB_Faster, MM_MoreReplays, HUD_HeroicAnimatedText,
        /// <summary>
        /// ArenaHelp_First to Fourth, HTP_First to Fifth on the next lines, and Welcome_First to
        /// Third further down are each contiguous. ArenaHelp_First + i for i from 0 to 3 walks the
        /// first group. These names spell positions as words rather than numbers, so a loop over a
        /// group takes its bounds from the group's own first and last members.
        /// </summary>
        RESULTS_ServiceUnavailable, RP_LeaveLobbyWatchReplayPrompt, RP_LeaveLobbyMainMenuPrompt, ArenaHelp_First, ArenaHelp_Second, ArenaHelp_Third, ArenaHelp_Fourth, Bindings_Action,
        Bindings_Keyboard, Bindings_Gamepad, Bindings_Button, Bindings_Remove, Bindings_RestoreDefaultsPrompt, FindMatch_Refreshing, MM_HowToPlayTitle, HTP_First, HTP_Second, HTP_Third,
        HTP_Fourth, HTP_Fifth, LobbyListFilters_SearchOptions, LobbyView_EnterPassword, MM_VideoPlaybackError, MM_FetchingStats, MM_SearchingForMatches, MapSelection_ChangeSeed,
        MM_GraphicsOptions_VideoQuality, Social_ViewProfile, Social_ReportCheater, Social_ReportCheaterPrompt, RP_DeletePromptParam, Welcome_First, Welcome_Second, Welcome_Third,
        GameView_Crit, GameView_Recruit, GameView_Cancel, GameView_Sell, GameView_Queue, GameView_Claim, GameView_Build, MM_Skip, ArenaView_CurrentRank, GameView_Starving,
        RedPlug_Countdown, RedPlug_ConnectionLost, GameView_FarmQueued, GameView_Respawning, GameView_BuildAFarm, LobbyView_MapRandom, LobbyView_SpectatorsList, WorldSelection_Title,
        WorldSelection_OverwritePrompt, WorldSelection_InvalidName, CreateMatch_ChangeMapAndMode, Credits_ArtBy, Credits_And, Credits_AudioBy, Credits_WithMusicBy, Credits_Porting,
        /// <summary>
        /// Credits_Add1 to Credits_Add5 are contiguous, and so are the numbered Credits_ runs that
        /// follow, including Credits_InMemoriam1 to 4 and Credits_End1 to 3. Credits_Add1 + (n - 1)
        /// gives Credits_Addn for n from 1 to 5.
        /// </summary>
        Credits_Crossplay, Credits_Add1, Credits_Add2, Credits_Add3, Credits_Add4, Credits_Add5, Credits_Sony1, Credits_Sony2, Credits_Sony3, Credits_Sony4, Credits_Sony5, Credits_Sony6,
        Credits_Sony7, Credits_Mods, Credits_VoiceActors, Credits_Musicians, Credits_InMemoriam1, Credits_InMemoriam2, Credits_InMemoriam3, Credits_InMemoriam4, Credits_End1, Credits_End2,
        Credits_End3, ArenaView_LBPlace, ArenaView_LBRank, ArenaView_LBName, LobbyView_Team, LobbyView_AddBot, LobbyView_SelectCommander, LobbyView_SelectTeam, LobbyView_SelectDifficulty,
        Help_RallyArmy, Help_RallyGroup, Help_Move, Help_Sell, Help_Build, Help_Burrow, Help_SelectStructure, Help_Help, Help_Structure, Help_Select, Help_Home, LobbyView_Rabble,
        LobbyView_Militants, LobbyView_Heroes, LobbyView_Defense, Help_AttackDefenseRangeVision, OB_StarvationProgressParam, OB_SentToKitchens, MM_Next, MM_Previous, Help_Player,
        /// <summary>
        /// WorldGen_Random starts a run of place-named members ending at
        /// WorldGen_TheMonasticGardens. It is followed by WorldGen_Standard, Large and ExtraLarge,
        /// then WorldGen_None, Scarce and Plentiful. Each run is contiguous, so adding a zero-based
        /// index to a run's first member selects within it: WorldGen_Standard + 2 is
        /// WorldGen_ExtraLarge.
        /// </summary>
        MM_PatchNotes, WorldGen_Random, WorldGen_Vyeshal, WorldGen_BlackSledge, WorldGen_TheGut, WorldGen_OldMotherTownship, WorldGen_Snikaree, WorldGen_RagfallRoad, WorldGen_Scrapetown,
        WorldGen_NoeDistrict, WorldGen_HowlingVell, WorldGen_ColdMarkLows, WorldGen_Vacancee, WorldGen_TheMonasticGardens, WorldGen_Standard, WorldGen_Large, WorldGen_ExtraLarge, WorldGen_None,
        WorldGen_Scarce, WorldGen_Plentiful, MapSelection_GameType, MapSelection_Environment, MapSelection_Size, MapSelection_Gristmills, MapSelection_Campfires, Editor_Message,
        ServiceStatus_NoInternet, ServiceStatus_NoServiceConnection, ServiceStatus_InviteFailedError, MM_CustomizationTitle, GameView_Burrowing, GameView_PlayerIsSpectating,
        GameView_PlayerLeftLobby, CL_Map, CL_Mode, CL_LetsGo, CL_ReadyQ, CL_IndividualWordTeam, LobbyView_WaitingForPlayer, OB_StarvingNoParam, ServiceStatus_ActiveUserLogout, Help_UnitCost, Help_Supply,
        Help_UnitCostNoColon, Help_SupplyNoColon, GameView_ReplayMissionHint, GameView_WarpHint, GameView_Talk, GameView_Inspect, GameView_Move, GameView_RallyArmy, GameView_HoldToRetreat, GameView_HoldToFocus,
        GameView_BuildWarren, GameView_SelectParameterized, GameView_RallyParameterized, GameView_HoldToBurrow, GameView_BuildBulletHive, OB_StatChart_ArmyValue, OB_StatChart_Income, BotName_CPU, HUD_Food,
        /// <summary>
        /// GraphicsQualityTypes_LOW through ULTRA are contiguous and ordered, so comparison
        /// operators on the members follow declaration order: GraphicsQualityTypes_HIGH &gt;
        /// GraphicsQualityTypes_MEDIUM is true because HIGH is declared later. Their uppercase
        /// names match only uppercase text when parsed case-sensitively.
        /// </summary>
        HUD_Cost, HUD_Time, MM_OtherOptions_Subtitles, HUD_Emerge, HUD_Respawning, HUD_Selling, HUD_Queued, GraphicsQualityTypes_LOW, GraphicsQualityTypes_MEDIUM, GraphicsQualityTypes_HIGH, GraphicsQualityTypes_ULTRA,
        CinematicQualitySetting_HD, CinematicQualitySetting_Disabled, MM_SplashTitle, MM_Controls, MM_Region_NorthAmerica, MM_Region_Europe, MM_Region_SouthAmerica, MM_Region_Africa, MM_Region_Asia,
        MM_Region_Oceania, MM_RegionMessage, MM_ButtonStats, MM_ButtonLeaderboards, ArenaView_MatchNews, ArenaView_TotalWins, ArenaView_Unit, ArenaView_PickRate, ArenaView_WinRate, ArenaView_GlobalPickRate,
        /// <summary>
        /// Chinese_HealthWarning_1 through Chinese_HealthWarning_5 are contiguous, so
        /// Chinese_HealthWarning_1 + (n - 1) gives warning n for n from 1 to 5. n = 6 reaches
        /// MapType_EnterSeed.
        /// </summary>
        ArenaView_GlobalWinRate, Chinese_HealthWarning_1, Chinese_HealthWarning_2, Chinese_HealthWarning_3, Chinese_HealthWarning_4, Chinese_HealthWarning_5, MapType_EnterSeed, Allow_Workshop_Maps, Allowed,
        Not_Allowed, Army_Size, Standard_Map, Editor_Map, Workshop_Map, PublishToWorkshop, Workshop, Browse_Workshop, UpdatePublishedMap, Login_to_publish, Save_to_publish, Publishing, MapSelection_Generation, FlatOrRandom_Flat,
        FlatOrRandom_Random, MM_Test_Upload_Mods, CL_Mods, PM_Upload_Mod, PM_Update_Mod, PM_Mod_XML_Required, PM_No_Leaderboards, MM_Test_Local_Mods, MM_Publish_Mods, MM_Test_Mods_Warning, MM_Minimap_FogOfWar,
        /// <summary>
        /// RevealVisualizationSetting_OFF, SUBTLE and STRONG are contiguous in that order. OFF is
        /// first in its group but does not have the value 0.
        /// </summary>
        MM_GraphicsOptions_RevealVisualization, RevealVisualizationSetting_OFF, RevealVisualizationSetting_SUBTLE, RevealVisualizationSetting_STRONG,
        /// <summary>
        /// The COMMANDER_ members are ordered COMMONERS, CAPITALISTS, CLERGY, MILITARY, while the
        /// Faction_ pairs below are ordered Capitalists, Clergy, Commonfolk, Military. A position
        /// within one group therefore does not map to the same position in the other;
        /// COMMANDER_COMMONERS is first, but Faction_Commonfolk is the third pair.
        /// </summary>
        COMMANDER_COMMONERS, COMMANDER_CAPITALISTS, COMMANDER_CLERGY, COMMANDER_MILITARY,
        /// <summary>
        /// The four hub entries are Title and Description pairs, so Mission_BFHUB_Title + 2 is
        /// Mission_HRHUB_Title. Mission_AMHUB_Description is directly followed by
        /// Mission_BF01_Title.
        /// </summary>
        Mission_BFHUB_Title, Mission_BFHUB_Description, Mission_HRHUB_Title, Mission_HRHUB_Description, Mission_QMHUB_Title, Mission_QMHUB_Description, Mission_AMHUB_Title, Mission_AMHUB_Description,
        /// <summary>
        /// From Mission_BF01_Title on, every mission is a Title, Description, Hint triple, with
        /// BF01 to BF06, then HR, QM and AM in the same pattern, 24 missions in all.
        /// Mission_BF01_Title + 3k is the title of mission k: k = 6 gives Mission_HR01_Title, and k
        /// = 23 gives Mission_AM06_Title at offset 69.
        /// </summary>
        Mission_BF01_Title, Mission_BF01_Description, Mission_BF01_Hint, Mission_BF02_Title, Mission_BF02_Description, Mission_BF02_Hint, Mission_BF03_Title, Mission_BF03_Description, Mission_BF03_Hint,
        Mission_BF04_Title, Mission_BF04_Description, Mission_BF04_Hint, Mission_BF05_Title, Mission_BF05_Description, Mission_BF05_Hint, Mission_BF06_Title, Mission_BF06_Description, Mission_BF06_Hint,
        Mission_HR01_Title, Mission_HR01_Description, Mission_HR01_Hint, Mission_HR02_Title, Mission_HR02_Description, Mission_HR02_Hint, Mission_HR03_Title, Mission_HR03_Description, Mission_HR03_Hint,
        Mission_HR04_Title, Mission_HR04_Description, Mission_HR04_Hint, Mission_HR05_Title, Mission_HR05_Description, Mission_HR05_Hint, Mission_HR06_Title, Mission_HR06_Description, Mission_HR06_Hint,
        Mission_QM01_Title, Mission_QM01_Description, Mission_QM01_Hint, Mission_QM02_Title, Mission_QM02_Description, Mission_QM02_Hint, Mission_QM03_Title, Mission_QM03_Description, Mission_QM03_Hint,
        Mission_QM04_Title, Mission_QM04_Description, Mission_QM04_Hint, Mission_QM05_Title, Mission_QM05_Description, Mission_QM05_Hint, Mission_QM06_Title, Mission_QM06_Description, Mission_QM06_Hint,
        Mission_AM01_Title, Mission_AM01_Description, Mission_AM01_Hint, Mission_AM02_Title, Mission_AM02_Description, Mission_AM02_Hint, Mission_AM03_Title, Mission_AM03_Description, Mission_AM03_Hint,
        Mission_AM04_Title, Mission_AM04_Description, Mission_AM04_Hint, Mission_AM05_Title, Mission_AM05_Description, Mission_AM05_Hint, Mission_AM06_Title, Mission_AM06_Description, Mission_AM06_Hint,
        /// <summary>
        /// Units from Lizard to MachineGun each take four contiguous members, Name, LongName,
        /// Description and TraitList, 20 units in all. Unit_Lizard_Name + 4k is the name of unit k:
        /// k = 19 gives Unit_MachineGun_Name, and Unit_Lizard_Name + 80 is Unit_Sugar_Name.
        /// </summary>
        Unit_Lizard_Name, Unit_Lizard_LongName, Unit_Lizard_Description, Unit_Lizard_TraitList, Unit_Mole_Name, Unit_Mole_LongName, Unit_Mole_Description, Unit_Mole_TraitList, Unit_Pigeon_Name, Unit_Pigeon_LongName,
        Unit_Pigeon_Description, Unit_Pigeon_TraitList, Unit_Squirrel_Name, Unit_Squirrel_LongName, Unit_Squirrel_Description, Unit_Squirrel_TraitList, Unit_Toad_Name, Unit_Toad_LongName, Unit_Toad_Description,
        Unit_Toad_TraitList, Unit_Chameleon_Name, Unit_Chameleon_LongName, Unit_Chameleon_Description, Unit_Chameleon_TraitList, Unit_Falcon_Name, Unit_Falcon_LongName, Unit_Falcon_Description,
        Unit_Falcon_TraitList, Unit_Ferret_Name, Unit_Ferret_LongName, Unit_Ferret_Description, Unit_Ferret_TraitList, Unit_Skunk_Name, Unit_Skunk_LongName, Unit_Skunk_Description, Unit_Skunk_TraitList,
        Unit_Snake_Name, Unit_Snake_LongName, Unit_Snake_Description, Unit_Snake_TraitList, Unit_Badger_Name, Unit_Badger_LongName, Unit_Badger_Description, Unit_Badger_TraitList, Unit_Boar_Name,
        Unit_Boar_LongName, Unit_Boar_Description, Unit_Boar_TraitList, Unit_Fox_Name, Unit_Fox_LongName, Unit_Fox_Description, Unit_Fox_TraitList, Unit_Owl_Name, Unit_Owl_LongName, Unit_Owl_Description,
        Unit_Owl_TraitList, Unit_Wolf_Name, Unit_Wolf_LongName, Unit_Wolf_Description, Unit_Wolf_TraitList, Unit_Artillery_Name, Unit_Artillery_LongName, Unit_Artillery_Description, Unit_Artillery_TraitList,
        Unit_Balloon_Name, Unit_Balloon_LongName, Unit_Balloon_Description, Unit_Balloon_TraitList, Unit_BarbedWire_Name, Unit_BarbedWire_LongName, Unit_BarbedWire_Description, Unit_BarbedWire_TraitList,
        Unit_Landmine_Name, Unit_Landmine_LongName, Unit_Landmine_Description, Unit_Landmine_TraitList, Unit_MachineGun_Name, Unit_MachineGun_LongName, Unit_MachineGun_Description, Unit_MachineGun_TraitList,
        /// <summary>
        /// Unit_Sugar has only Name, LongName and Description, and Campfire, Farm and Gristmill
        /// have only a Name, so the stride of 4 ends at Unit_Sugar_Name. The six Personality_
        /// members run contiguously from Easy to Dummy.
        /// </summary>
        Unit_Sugar_Name, Unit_Sugar_LongName, Unit_Sugar_Description, Unit_Campfire_Name, Unit_Farm_Name, Unit_Gristmill_Name, Personality_Easy, Personality_Medium, Personality_Hard, Personality_Brutal,
        /// <summary>
        /// The Faction_ members are Name and Commander pairs, so Faction_Capitalists_Name + 2 is
        /// Faction_Clergy_Name. Faction_Military_Commander is followed directly by the TraitList_SP
        /// run.
        /// </summary>
        Personality_Ruthless, Personality_Dummy, Faction_Capitalists_Name, Faction_Capitalists_Commander, Faction_Clergy_Name, Faction_Clergy_Commander, Faction_Commonfolk_Name,
        /// <summary>
        /// The 20 TraitList_SP members list units in the same order as the four-member unit blocks,
        /// so unit k is Unit_Lizard_TraitList_SP + k here and Unit_Lizard_Name + 4k there. k = 19
        /// gives Unit_MachineGun_TraitList_SP.
        /// </summary>
        Faction_Commonfolk_Commander, Faction_Military_Name, Faction_Military_Commander, Unit_Lizard_TraitList_SP, Unit_Mole_TraitList_SP, Unit_Pigeon_TraitList_SP, Unit_Squirrel_TraitList_SP,
        Unit_Toad_TraitList_SP, Unit_Chameleon_TraitList_SP, Unit_Falcon_TraitList_SP, Unit_Ferret_TraitList_SP, Unit_Skunk_TraitList_SP, Unit_Snake_TraitList_SP, Unit_Badger_TraitList_SP,
        Unit_Boar_TraitList_SP, Unit_Fox_TraitList_SP, Unit_Owl_TraitList_SP, Unit_Wolf_TraitList_SP, Unit_Artillery_TraitList_SP, Unit_Balloon_TraitList_SP, Unit_BarbedWire_TraitList_SP,
        /// <summary>
        /// Each Flag_ character group has m01 to m06 followed by Complete, seven members in all, so
        /// Flag_Bellafide_m01 + 7 is Flag_Hopper_m01 and Flag_Bellafide_m01 + 6 is
        /// Flag_Bellafide_Complete. The stride holds across the four groups up to
        /// Flag_Archimedes_Complete; Flag_ArenaWin100, Flag_Platinum and Flag_HeroicsComplete
        /// follow outside it.
        /// </summary>
        Unit_Landmine_TraitList_SP, Unit_MachineGun_TraitList_SP, Flag_Bellafide_m01, Flag_Bellafide_m02, Flag_Bellafide_m03, Flag_Bellafide_m04, Flag_Bellafide_m05, Flag_Bellafide_m06,
        Flag_Bellafide_Complete, Flag_Hopper_m01, Flag_Hopper_m02, Flag_Hopper_m03, Flag_Hopper_m04, Flag_Hopper_m05, Flag_Hopper_m06, Flag_Hopper_Complete, Flag_Quartermaster_m01,
        Flag_Quartermaster_m02, Flag_Quartermaster_m03, Flag_Quartermaster_m04, Flag_Quartermaster_m05, Flag_Quartermaster_m06, Flag_Quartermaster_Complete, Flag_Archimedes_m01, Flag_Archimedes_m02,
        Flag_Archimedes_m03, Flag_Archimedes_m04, Flag_Archimedes_m05, Flag_Archimedes_m06, Flag_Archimedes_Complete, Flag_ArenaWin100, Flag_Platinum, Flag_HeroicsComplete,
        /// <summary>
        /// The Mission_Objective_ and Mission_Rule_ members here are interleaved without a fixed
        /// layout: some missions have a heroic variant and some do not, and shared entries such as
        /// Mission_Failed and Mission_Complete sit among them. No offset arithmetic applies across
        /// this stretch.
        /// </summary>
        Mission_Objective_Survive, Mission_Objective_LightCampfires, Mission_Rule_AM_m01, Mission_Objective_AM_m02, Mission_Objective_AM_m02_Heroic, Mission_Rule_WaterHeals, Mission_Rule_FoodOverXSpoils,
        Mission_Rule_AM_m02, Mission_AM_m02_Storm, Mission_AM_m03, Mission_AM_m03_heroic, Mission_Rule_FreezeOutsideTerritory, Mission_Rule_HeavyWind, Mission_Rule_WindChanges, Mission_Failed,
        Mission_Objective_AM_m04, Mission_Objective_AM_m04_heroic, Mission_Rule_MeatPickups, Mission_Objective_AM_m05, Mission_Objective_AM_m05_heroic, Mission_Rule_BuildAnywhere,
        Mission_Rule_AllUnitsSummoned, Mission_Objective_AM_m06, Mission_Objective_AM_m06_heroic, Mission_Objective_BF_m01, Mission_Objective_BF_m01_heroic, Mission_Objective_DestroyEnemyGristmills,
        Mission_Objective_BF_m02_heroic, Mission_Objective_BF_m03, Mission_Objective_BF_m03_heroic, Mission_Objective_BF_m04_heroic, Mission_Objective_BF_m06_heroic, Mission_Rule_VisibilityPoor,
        Mission_Objective_HR_m01, Mission_Objective_HR_m01_heroic, Mission_Complete, Mission_Objective_HR_m02, Mission_Objective_HR_m03, Mission_Rule_HotSand, Mission_Objective_HR_m04,
        Mission_Objective_HR_m04_heroic, Mission_Rule_CantCaptureGristmills, Mission_Objective_Heroic, Mission_Objective_HR_m05, Mission_Objective_HR_m05_heroic, Mission_Objective_HR_m06_heroic,
        Mission_Rule_FalconWaves, Mission_Rule_FalconsIncoming, Mission_Objective_QM_m02_heroic, Mission_Objective_QM_m03, Mission_Objective_QM_m03_heroic, Mission_Objective_QM_m04_heroic,
        /// <summary>
        /// Cinematic_01 through Cinematic_14 are contiguous across this line and the next, so
        /// Cinematic_01 + (n - 1) gives Cinematic n; Cinematic_01 + 13 is Cinematic_14.
        /// </summary>
        Mission_Objective_QM_m05_heroic, Mission_Objective_QM_m06, Mission_Objective_QM_m06_heroic, Mission_Objective_Kill, Cinematic_01, Cinematic_02, Cinematic_03, Cinematic_04,
        Cinematic_05, Cinematic_06, Cinematic_07, Cinematic_08, Cinematic_09, Cinematic_10, Cinematic_11, Cinematic_12, Cinematic_13, Cinematic_14, Mission_Objective_Progress,
        /// <summary>
        /// Unit_MachineGun_LongName_Plural and the four Unit_Outpost_ members sit here, after
        /// Mission_Objective_Progress, not inside the 20-unit block. Neither the stride of 4 from
        /// Unit_Lizard_Name nor the TraitList_SP run reaches them.
        /// </summary>
        Unit_MachineGun_LongName_Plural, Unit_Outpost_Name, Unit_Outpost_LongName, Unit_Outpost_Description, Unit_Outpost_TraitList,
        /// <summary>
        /// Members that share a stem and a numeric suffix, such as HHR_SlumsChamB_0 to
        /// HHR_SlumsChamB_6, are declared in suffix order with no gaps, so stem_0 + n is stem_n;
        /// HHR_SlumsChamB_0 + 3 is HHR_SlumsChamB_3. Going past the last suffix runs into the next
        /// stem: HHR_SlumsChamB_0 + 7 is HHR_SlumsLizardA_0. The upper bound therefore has to come
        /// from the stem's own last member.
        /// </summary>
        HHR_SlumsChamA_0,HHR_SlumsChamA_1,HHR_SlumsChamB_0,HHR_SlumsChamB_1,HHR_SlumsChamB_2,HHR_SlumsChamB_3,HHR_SlumsChamB_4,HHR_SlumsChamB_5,HHR_SlumsChamB_6,
        /// <summary>
        /// HHR_SlumsFoxB_0 through HHR_SlumsFoxB_8 continue onto the next line as one run of nine
        /// members, so HHR_SlumsFoxB_0 + 8 is HHR_SlumsFoxB_8.
        /// </summary>
        HHR_SlumsLizardA_0,HHR_SlumsMoleA_0,HHR_SlumsMoleA_1,HHR_SlumsMoleA_2,HHR_SlumsFerretA_0,HHR_SlumsFoxA_0,HHR_SlumsFoxB_0,HHR_SlumsFoxB_1,HHR_SlumsFoxB_2,HHR_SlumsFoxB_3,
        HHR_SlumsFoxB_4,HHR_SlumsFoxB_5,HHR_SlumsFoxB_6,HHR_SlumsFoxB_7,HHR_SlumsFoxB_8,HHR_SlumsLizardB_0,HHR_SlumsLizardB_1,HHR_SlumsLizardB_2,HHR_SlumsLizardB_3,HHR_SlumsChamC_0,
        HHR_SlumsChamC_1,HHR_SlumsChamC_2,HHR_SlumsChamC_3,HHR_SlumsChamC_4,HHR_SlumsChamC_5,HHR_SlumsSquirrelA_0,HHR_SlumsSquirrelA_1,HHR_SlumsSquirrelA_2,HHR_SlumsSquirrelA_3,
        HHR_SlumsSquirrelA_4,HHR_SlumsSquirrelA_5,HHR_SlumsBarricadeMarket_0,HHR_SlumsBarricadeCave_0,HHR_MarketBarricadeTrain_0,HHR_MarketSignA_0,HHR_MarketSignA_1,HHR_MarketSignA_2,
        HHR_MarketSignB_0,HHR_MarketSignB_1,HHR_MarketSignB_2,HHR_MarketBarberFerret_0,HHR_MarketBarberFerret_1,HHR_MarketBarrelMole_0,HHR_MarketBarrelMole_1,HHR_MarketBarrelMole_2,
        HHR_MarketBarrelMole_3,HHR_MarketBarrelMole_4,HHR_MarketBarrelMole_5,HHR_MarketClothFerret_0,HHR_MarketWeaponsFerret_0,HHR_MarketWeaponsFerret_1,HHR_MarketFruitSquirrelB_0,
        HHR_MarketFruitSquirrelB_1,HHR_MarketFruitSquirrelB_2,HHR_MarketFruitSquirrelB_3,HHR_MarketFruitSquirrelB_4,HHR_MarketFruitSquirrelB_5,HHR_MarketFruitSquirrelB_6,HHR_MarketFruitCham_0,
        HHR_MarketFruitCham_1,HHR_MarketFruitLizard_0,HHR_MarketFruitLizard_1,HHR_MarketFruitLizard_2,HHR_MarketFruitLizard_3,HHR_MarketFruitSquirrelA_0,HHR_MarketFruitSquirrelA_1,
        HHR_MarketFruitSquirrelA_2,HHR_MarketBoar_0,HHR_MarketBoar_1,HHR_MarketBoar_2,HHR_MarketBoar_3,HHR_MarketBoar_4,HHR_MarketBoar_5,HHR_MarketBoar_6,HHR_MarketBoar_7,
        HHR_MarketFerretEating_0,HHR_MarketFerretEating_1,HHR_MarketScrapFerret_0,HHR_MarketScrapFerret_1,HHR_MarketScrapFerret_2,HHR_MarketScrapFerret_3,HHR_MarketScrapMole_0,
        HHR_MarketScrapMole_1,HHR_MarketScrapMole_2,HHR_MarketScrapMole_3,HHR_MarketScrapMole_4,HHR_MarketScrapMole_5,HHR_MarketReligiousLizard_0,HHR_MarketReligiousLizard_1,
        HHR_MarketReligiousLizard_2,HHR_MarketSnake_0,HHR_MarketSnake_1,HHR_MarketSnake_2,HHR_MarketSnake_3,HHR_MarketSnake_4,HHR_MarketSnake_5,HHR_MarketGuardCham_0,HHR_MarketPaperScrap_0,
        HHR_MarketFoodSign_0,HHR_MarketLineFerret_0,HHR_MarketLineFerret_1,HHR_MarketLineLizard_0,HHR_MarketDrinkersSquirrel_0,HHR_MarketDrinkersSquirrel_1,HHR_MarketDrinkersSquirrel_2,
        HHR_MarketDrinkersSquirrel_3,HHR_MarketDrinkersSquirrel_4,HHR_MarketDrinkersSquirrel_5,HHR_MarketDrinkersSquirrel_6,HHR_MarketDrinkersSquirrel_7,HHR_MarketDrinkersSquirrel_8,
        HHR_MarketAmmoFerret_0,HHR_MarketAmmoFerret_1,HHR_MarketAmmoFerret_2,HHR_MarketAmmoFerret_3,HHR_TrainLizardA_0,HHR_TrainSquirrelA_0,HHR_TrainSquirrelA_1,HHR_TrainMouseA_0,HHR_TrainMouseA_1,
        HHR_TrainMouseA_2,HHR_TrainMouseA_3,HHR_TrainMouseB_0,HHR_TrainMouseB_1,HHR_TrainMouseB_2,HHR_TrainMouseB_3,HHR_TrainMouseB_4,HHR_TrainMouseB_5,HHR_TrainMouseB_6,HHR_TrainMouseB_7,
        HHR_TrainMouseB_8,HHR_TrainMouseB_9,HHR_TrainFerretA_0,HHR_TrainFerretA_1,HHR_TrainFerretA_2,HHR_TrainFerretA_3,HHR_TrainFerretA_4,HHR_TrainFerretA_5,HHR_TrainFerretA_6,HHR_TrainFerretA_7,
        HHR_TrainFerretA_8,HHR_TrainFerretA_9,HHR_TrainFerretA_10,HHR_TrainFerretA_11,HHR_TrainFerretA_12,HHR_TrainPigA_0,HHR_TrainPigA_1,HHR_TrainPigA_2,HHR_TrainPigA_3,HHR_TrainPigA_4,HHR_TrainPigA_5,
        HHR_TrainPigB_0,HHR_TrainPigB_1,HHR_TrainPigB_2,HHR_TrainPigB_3,HHR_TrainPigB_4,HHR_TrainPigB_5,HHR_TrainSkunkA_0,HHR_TrainSkunkA_1,HHR_TrainSkunkA_2,HHR_TrainFalconA_0,HHR_TrainFalconA_1,
        HHR_TrainFalconA_2,HHR_TrainFalconA_3,HHR_TrainFalconA_4,HHR_TrainFalconA_5,HHR_TrainChamA_0,HHR_TrainChamA_1,HHR_TrainChamB_0,HHR_TrainChamB_1,HHR_CaveOwl_0,HHR_CaveOwl_1,HHR_CaveOwl_2,
        /// <summary>
        /// HHR_CaveMouseA_0 through HHR_CaveMouseI_0 are nine separate stems with one member each,
        /// told apart by letter rather than by suffix number. HHR_CaveMouseA_0 + 1 is
        /// HHR_CaveMouseB_0, not a second CaveMouseA line.
        /// </summary>
        HHR_CaveOwl_3,HHR_CaveOwl_4,HHR_CaveOwl_5,HHR_CaveOwl_6,HHR_CaveOwl_7,HHR_CaveOwl_8,HHR_CaveOwl_9,HHR_CaveMouseA_0,HHR_CaveMouseB_0,HHR_CaveMouseC_0,HHR_CaveMouseD_0,HHR_CaveMouseE_0,HHR_CaveMouseF_0,
        /// <summary>
        /// The HBF_ members start right after HHR_CaveMouseI_0 with no gap, so HBF_ChildDesk_0 is
        /// HHR_CaveMouseI_0 + 1. The prefix groups sit end to end, and a member inserted into any
        /// of them renumbers every later group.
        /// </summary>
        HHR_CaveMouseG_0,HHR_CaveMouseH_0,HHR_CaveMouseI_0,HBF_ChildDesk_0,HBF_OfficeSquirrel_0,HBF_OfficeSquirrel_1,HBF_OfficeSquirrel_2,HBF_Trophy_0,HBF_Oath_0,HBF_BarBoarA_0,HBF_BarBoarB_0,
        HBF_BarBoarB_1,HBF_BarBoarB_2,HBF_BarBoarB_3,HBF_BarBoarB_4,HBF_BarBoarB_5,HBF_BarBoarB_6,HBF_BarBoarB_7,HBF_BarBoarB_8,HBF_BarMenu_0,HBF_BarChalkboardA_0,HBF_BarChalkboardA_1,HBF_OrnTap_0,
        HBF_OrnTap_1,HBF_BarMoleA_0,HBF_BarMoleA_1,HBF_BarMoleB_0,HBF_BarMoleB_1,HBF_BarMoleB_2,HBF_BarMoleB_3,HBF_BarMoleC_0,HBF_BarMoleC_1,HBF_BarSquirrelA_0,HBF_BarSquirrelA_1,
        HBF_BarSquirrelB_0,HBF_BarSquirrelB_1,HBF_BarSquirrelC_0,HBF_BarSquirrelC_1,HBF_BarSquirrelC_2,HBF_BarSquirrelC_3,HBF_BarSquirrelC_4,HBF_BarFerretA_0,HBF_BarFerretA_1,HBF_BarFerretA_2,
        HBF_BarFerretA_3,HBF_BarFerretA_4,HBF_BarFerretA_5,HBF_BarFerretA_6,HBF_BarFerretA_7,HBF_BarFerretB_0,HBF_BarFerretB_1,HBF_BarFerretB_2,HBF_BarFerretC_0,HBF_BarFerretC_1,HBF_BarFerretC_2,
        HBF_BarFerretC_3,HBF_BarFerretC_4,HBF_BarFerretC_5,HBF_BarFox_0,HBF_BarFox_1,HBF_BarFox_2,HBF_BarLizardA_0,HBF_BarLizardA_1,HBF_BarPhotoA_0,HBF_OfficePosterA_0,HBF_OfficePosterA_1,HBF_OfficePosterB_0,
        HBF_OfficePosterB_1,HBF_OfficePosterB_2,HBF_OfficePhotoB_0,HBF_BarSquirrelD_0,HBF_BarSquirrelD_1,HBF_BarSquirrelD_2,HBF_BarSquirrelD_3,HBF_BarSquirrelD_4,HBF_BarSquirrelD_5,HBF_BarSquirrelD_6,
        HBF_DoorDistillery_0,HBF_DistilleryWeaponsSign_0,HBF_DistilleryPuddle_0,HBF_DistillerySquirrelB_0,HBF_DistillerySquirrelB_1,HBF_DistillerySquirrelB_2,HBF_DistillerySquirrelB_3,HBF_DistillerySquirrelB_4,
        HBF_DistillerySquirrelC_0,HBF_DistillerySquirrelC_1,HBF_DistillerySquirrelD_0,HBF_DistillerySquirrelD_1,HBF_DistillerySquirrelD_2,HBF_DistillerySquirrelD_3,HBF_DistillerySquirrelD_4,HBF_DistillerySquirrelD_5,
        HBF_DistillerySquirrelD_6,HBF_DistillerySquirrelD_7,HBF_DistillerySquirrelE_0,HBF_DistillerySquirrelF_0,HBF_DistillerySquirrelF_1,HBF_DistillerySquirrelF_2,HBF_DistillerySquirrelF_3,HBF_DistillerySquirrelF_4,
        HBF_DistillerySquirrelG_0,HBF_DistillerySquirrelG_1,HBF_DistillerySquirrelG_2,HBF_DoorHall_0,HBF_BathroomSign_0,HBF_BathroomSign_1,HBF_BathroomPhoto_0,HBF_BathroomFerret_0,HBF_BathroomFerret_1,
        HBF_BathroomFerret_2,HBF_BathroomFerret_3,HBF_BathroomFerret_4,HBF_BathroomFerret_5,HBF_BathroomMole_0,HBF_BathroomMole_1,HBF_BathroomMole_2,HBF_BathroomMole_3,HBF_BathroomMole_4,HBF_DoorWeapons_0,
        HBF_WeaponsFerret_0,HBF_WeaponsFerret_1,HBF_WeaponsFerret_2,HBF_WeaponsFerret_3,HBF_WeaponsFerret_4,HBF_WeaponsFerret_5,HBF_WeaponsFerret_6,HBF_WeaponsFerret_7,HBF_WeaponsFerret_8,HBF_WeaponsMole_0,
        HBF_WeaponsMole_1,HBF_WeaponsMole_2,HBF_WeaponsSquirrel_0,HBF_WeaponsSquirrel_1,HBF_WeaponsSquirrel_2,HBF_WeaponsSquirrel_3,HBF_WeaponsCham_0,HBF_WeaponsCham_1,HBF_WeaponsCham_2,HBF_WeaponsCham_3,HBF_WeaponsCham_4,
        HBF_WeaponsCham_5,HBF_WeaponsCham_6,HBF_WeaponsCham_7,HBF_WeaponsCham_8,HBF_WeaponsCham_9,HBF_WeaponsCham_10,HBF_DoorPigPen_0,HBF_PigCheckers_0,HBF_PigFireplace_0,HBF_PigGate_0,HBF_PigA_0,HBF_PigA_1,
        /// <summary>
        /// HBF_PigC_0 through HBF_PigC_12 continue onto the next line as a run of thirteen members,
        /// the last HBF_ run. HQM_PrisonSquirrelA_0 comes directly after HBF_PigC_12.
        /// </summary>
        HBF_PigA_2,HBF_PigA_3,HBF_PigA_4,HBF_PigB_0,HBF_PigB_1,HBF_PigB_2,HBF_PigB_3,HBF_PigB_4,HBF_PigB_5,HBF_PigC_0,HBF_PigC_1,HBF_PigC_2,HBF_PigC_3,HBF_PigC_4,HBF_PigC_5,HBF_PigC_6,HBF_PigC_7,HBF_PigC_8,
        HBF_PigC_9,HBF_PigC_10,HBF_PigC_11,HBF_PigC_12,HQM_PrisonSquirrelA_0,HQM_PrisonSquirrelA_1,HQM_PrisonSquirrelA_2,HQM_PrisonSquirrelA_3,HQM_PrisonSquirrelA_4,HQM_PrisonSquirrelA_5,
        HQM_PrisonSquirrelA_6,HQM_PrisonSquirrelA_7,HQM_PrisonLizardA_0,HQM_PrisonLizardA_1,HQM_PrisonLizardA_2,HQM_PrisonLizardA_3,HQM_PrisonSnakeA_0,HQM_PrisonSnakeA_1,HQM_PrisonSnakeA_2,
        HQM_PrisonSnakeA_3,HQM_PrisonSnakeA_4,HQM_PrisonBoarA_0,HQM_PrisonBoarA_1,HQM_PrisonBoarA_2,HQM_PrisonBoarA_3,HQM_PrisonBoarA_4,HQM_PrisonBoarA_5,HQM_PrisonBoarA_6,HQM_PrisonBoarA_7,HQM_PrisonBoarA_8,
        HQM_PrisonChamA_0,HQM_PrisonChamA_1,HQM_PrisonPigA_0,HQM_PrisonPigA_1,HQM_PrisonPigA_2,HQM_PrisonPigA_3,HQM_PrisonPigA_4,HQM_PrisonPigA_5,HQM_PrisonBadgerA_0,HQM_PrisonBadgerA_1,HQM_PrisonBadgerA_2,
        /// <summary>
        /// HQM_PrisonBadgerA_0 through HQM_PrisonBadgerA_11 span this line and the previous one as
        /// twelve contiguous members, so HQM_PrisonBadgerA_0 + 11 is HQM_PrisonBadgerA_11.
        /// </summary>
        HQM_PrisonBadgerA_3,HQM_PrisonBadgerA_4,HQM_PrisonBadgerA_5,HQM_PrisonBadgerA_6,HQM_PrisonBadgerA_7,HQM_PrisonBadgerA_8,HQM_PrisonBadgerA_9,HQM_PrisonBadgerA_10,HQM_PrisonBadgerA_11,HQM_PrisonMoleA_0,
        HQM_PrisonMoleA_1,HQM_DoorBadger_0,HQM_DoorLab_0,HQM_DoorMeat_0,HQM_DoorHospital_0,HQM_DoorComm_0,HQM_DoorHangar_0,HQM_GuardSkunkA_0,HQM_GuardSkunkB_0,HQM_GuardSkunkC_0,HQM_GuardSkunkD_0,
        HQM_HangarWolfA_0,HQM_HangarWolfA_1,HQM_HangarWolfA_2,HQM_HangarWolfA_3,HQM_HangarWolfA_4,HQM_HangarWolfA_5,HQM_HangarWolfA_6,HQM_HangarWolfA_7,HQM_HangarWolfA_8,HQM_HangarWolfA_9,HQM_HangarWolfA_10,
        HQM_HangarFalconA_0,HQM_HangarFalconA_1,HQM_HangarFalconA_2,HQM_HangarFalconA_3,HQM_HangarFalconA_4,HQM_HangarFalconA_5,HQM_HangarPigeonA_0,HQM_HangarPigeonA_1,HQM_HangarPigeonA_2,HQM_HangarPigeonA_3,
        HQM_HangarPigeonA_4,HQM_HangarSquirrelA_0,HQM_HangarSquirrelA_1,HQM_HangarSquirrelA_2,HQM_HangarSquirrelA_3,HQM_HangarSquirrelB_0,HQM_HangarSquirrelB_1,HQM_HangarSquirrelB_2,HQM_HangarMoleA_0,
        HQM_PaintingA_0,HQM_HospitalFerretA_0,HQM_HospitalFerretA_1,HQM_HospitalFalconA_0,HQM_HospitalSquirrelA_0,HQM_HospitalSquirrelB_0,HQM_HospitalSquirrelC_0,HQM_HospitalBedA_0,HQM_HospitalBedA_1,
        HQM_HospitalLetterA_0,HQM_HospitalLetterA_1,HQM_HospitalLetterA_2,HQM_HospitalLetterA_3,HQM_HospitalLetterA_4,HQM_HospitalLetterA_5,HQM_HospitalBedB_0,HQM_HospitalBedB_1,HQM_HospitalBedB_2,
        /// <summary>
        /// HQM_HospitalDyingBedA_0 through HQM_HospitalDyingBedA_12 span this line and the next as
        /// thirteen contiguous members; HQM_HospitalBedC_0 follows the last one.
        /// </summary>
        HQM_HospitalBedB_3,HQM_HospitalBedB_4,HQM_HospitalBedB_5,HQM_HospitalDyingBedA_0,HQM_HospitalDyingBedA_1,HQM_HospitalDyingBedA_2,HQM_HospitalDyingBedA_3,HQM_HospitalDyingBedA_4,HQM_HospitalDyingBedA_5,
        HQM_HospitalDyingBedA_6,HQM_HospitalDyingBedA_7,HQM_HospitalDyingBedA_8,HQM_HospitalDyingBedA_9,HQM_HospitalDyingBedA_10,HQM_HospitalDyingBedA_11,HQM_HospitalDyingBedA_12,HQM_HospitalBedC_0,HQM_HospitalBedC_1,
        HQM_HospitalBedC_2,HQM_HospitalBedC_3,HQM_HospitalBedC_4,HQM_HospitalBedC_5,HQM_HospitalBedC_6,HQM_HospitalBedC_7,HQM_HospitalBedC_8,HQM_HospitalBedC_9,HQM_HidingSkunkA_0,HQM_HidingSkunkA_1,
        HQM_HidingSkunkA_2,HQM_HidingSkunkA_3,HQM_MeatLockerToadA_0,HQM_MeatLockerToadA_1,HQM_CommSquirrelA_0,HQM_CommSquirrelA_1,HQM_CommSquirrelA_2,HQM_CommSquirrelA_3,HQM_CommSquirrelB_0,HQM_CommSquirrelB_1,
        HQM_CommBoardA_0,HQM_CommBoardA_1,HQM_CommBoardA_2,HQM_CommBoardA_3,HQM_CommBoardA_4,HQM_CommBoardA_5,HQM_CommFalconA_0,HQM_CommFalconA_1,HQM_CommFerretA_0,HQM_CommFerretA_1,HQM_CommFerretA_2,
        HQM_CommFerretA_3,HQM_CommFerretB_0,HQM_CommFerretB_1,HQM_CommFerretB_2,HQM_CommFerretB_3,HQM_CommFerretB_4,HQM_CommFerretB_5,HQM_CommFerretB_6,HQM_LabMoleA_0,HQM_LabMoleA_1,HQM_LabMoleA_2,HQM_LabMoleA_3,
        HQM_LabMoleA_4,HQM_LabMoleB_0,HQM_LabMoleB_1,HQM_LabMoleB_2,HQM_LabMoleB_3,HQM_LabMoleC_0,HQM_LabMoleC_1,HQM_LabMoleC_2,HQM_LabMoleC_3,HQM_LabSkunkA_0,HQM_LabSkunkA_1,HQM_LabSkunkA_2,HQM_LabSkunkA_3,
        HQM_LabSkunkA_4,HQM_LabSkunkA_5,HQM_LabSkunkA_6,HQM_LabSkunkA_7,HQM_LabSkunkA_8,HQM_LabSkunkA_9,HQM_LabSkunkB_0,HQM_LabSkunkB_1,HQM_LabSkunkB_2,HQM_LabSkunkB_3,HQM_LabSkunkB_4,HQM_LabSkunkB_5,
        HQM_LabSkunkC_0,HQM_LabSkunkC_1,HQM_LabSkunkC_2,HQM_LabSkunkC_3,HQM_LabSkunkC_4,HQM_LabSkunkC_5,HQM_LabSkunkD_0,HQM_LabFalconA_0,HQM_LabFalconA_1,HQM_LabFalconA_2,HQM_LabSquirrelA_0,HQM_LabSquirrelA_1,HQM_LabSquirrelA_2,
        /// <summary>
        /// HAM_GardenStatueA_0 at the end of this line is the first HAM_ member and comes directly
        /// after HQM_LabSignA_0.
        /// </summary>
        HQM_LabSquirrelA_3,HQM_LabSquirrelA_4,HQM_LabFoxA_0,HQM_LabFoxA_1,HQM_LabFoxA_2,HQM_LabFoxA_3,HQM_LabFoxA_4,HQM_LabFoxA_5,HQM_LabFoxA_6,HQM_LabFoxA_7,HQM_LabFoxA_8,HQM_LabSignA_0,HAM_GardenStatueA_0,
        /// <summary>
        /// HAM_GardenLizard_A_0 and HAM_GardenLizard_A_1 have an underscore before the letter,
        /// unlike the neighboring stems. Text built as "HAM_GardenLizardA_" + n matches neither
        /// member, and Enum.TryParse returns false for it.
        /// </summary>
        HAM_GardenStatueB_0,HAM_GardenSquirrelA_0,HAM_GardenSquirrelA_1,HAM_GardenSquirrelA_2,HAM_GardenSquirrelA_3,HAM_GardenLizard_A_0,HAM_GardenLizard_A_1,HAM_GardenSkunkA_0,HAM_GardenSkunkA_1,
        HAM_GardenSkunkA_2,HAM_GardenSquirrelB_0,HAM_GardenSquirrelB_1,HAM_GardenSquirrelB_2,HAM_GardenFalconA_0,HAM_GardenSnakeA_0,HAM_GardenSnakeA_1,HAM_GardenSkunkB_0,HAM_GardenSkunkB_1,HAM_GardenSkunkB_2,
        HAM_GardenChamB_0,HAM_GardenChamB_1,HAM_GardenChamB_2,HAM_GardenFerretA_0,HAM_GardenFerretA_1,HAM_GardenFerretA_2,HAM_GardenFerretA_3,HAM_GardenMoleA_0,HAM_GardenMoleA_1,HAM_GardenMoleA_2,
        HAM_GardenChamA_0,HAM_GardenChamA_1,HAM_GardenSkunkC_0,HAM_GardenSkunkC_1,HAM_GardenToadA_0,HAM_GardenToadA_1,HAM_GardenToadA_2,HAM_GardenToadA_3,HAM_GardenToadA_4,HAM_GardenToadA_5,HAM_GardenToadA_6,
        HAM_GardenToadA_7,HAM_GardenToadA_8,HAM_GardenToadA_9,HAM_GardenToadA_10,HAM_LineBannerA_0,HAM_LineBannerB_0,HAM_LineFerretA_0,HAM_LineMoleA_0,HAM_LineLizardA_0,HAM_LineLizardA_1,
        HAM_LineLizardA_2,HAM_LineLizardA_3,HAM_LineLizardA_4,HAM_LineChamA_0,HAM_LineChamA_1,HAM_LinePigeonA_0,HAM_LinePigeonA_1,HAM_LinePigeonA_2,HAM_LinePigeonA_3,HAM_LineFalconA_0,HAM_LineLizardB_0,
        HAM_LineToadA_0,HAM_LinePriestA_0,HAM_LinePriestB_0,HAM_LinePriestC_0,HAM_LineSage_0,HAM_LineSage_1,HAM_LineSage_2,HAM_LineSage_3,HAM_LineSage_4,HAM_LineSage_5,HAM_LineSage_6,HAM_LineSage_7,HAM_LineSage_8,
        /// <summary>
        /// HAM_LineSage_0 through HAM_LineSage_18 span this line and the previous one as nineteen
        /// contiguous members, the longest run under HAM_ before HAM_KitchenBoarA_. HAM_LineSage_0
        /// + 18 is HAM_LineSage_18.
        /// </summary>
        HAM_LineSage_9,HAM_LineSage_10,HAM_LineSage_11,HAM_LineSage_12,HAM_LineSage_13,HAM_LineSage_14,HAM_LineSage_15,HAM_LineSage_16,HAM_LineSage_17,HAM_LineSage_18,HAM_FeastOwlA_0,HAM_FeastOwlA_1,
        HAM_FeastOwlA_2,HAM_FeastOwlA_3,HAM_FeastFoxA_0,HAM_FeastFoxA_1,HAM_FeastFoxA_2,HAM_FeastFoxA_3,HAM_FeastSnakeA_0,HAM_FeastSnakeA_1,HAM_FeastSnakeA_2,HAM_FeastSnakeA_3,HAM_FeastSnakeA_4,HAM_FeastSnakeA_5,
        HAM_FeastSnakeA_6,HAM_FeastSnakeA_7,HAM_FeastSnakeA_8,HAM_FeastSnakeA_9,HAM_FeastSnakeA_10,HAM_FeastSnakeA_11,HAM_FeastChamA_0,HAM_FeastChamA_1,HAM_FeastFerretA_0,HAM_FeastFerretA_1,
        HAM_FeastFerretA_2,HAM_FeastLizardA_0,HAM_FeastWolfA_0,HAM_FeastWolfA_1,HAM_FeastWolfA_2,HAM_FeastWolfA_3,HAM_FeastWolfA_4,HAM_BathroomMoleA_0,HAM_DeathPriestA_0,HAM_DeathChamA_0,HAM_DeathChamA_1,
        HAM_DeathChamA_2,HAM_DeathChamA_3,HAM_DeathChamA_4,HAM_DeathFerretA_0,HAM_DeathToadA_0,HAM_DeathToadA_1,HAM_DeathPriestB_0,HAM_DeathPriestB_1,HAM_DeathPriestB_2,HAM_DeathPriestB_3,HAM_DeathSnakeA_0,
        HAM_DeathSnakeA_1,HAM_DeathSnakeA_2,HAM_DeathBedA_0,HAM_DeathSquirrelA_0,HAM_DeathSquirrelA_1,HAM_DeathBadgerA_0,HAM_DeathBadgerA_1,HAM_DeathBadgerA_2,HAM_DeathBadgerA_3,HAM_DeathBadgerA_4,
        HAM_DeathBadgerA_5,HAM_DeathBadgerA_6,HAM_DeathBadgerA_7,HAM_DeathBadgerA_8,HAM_DeathBadgerA_9,HAM_DeathBadgerA_10,HAM_DeathBadgerA_11,HAM_DeathBadgerA_12,HAM_DeathBadgerA_13,HAM_KitchenFalconA_0,
        HAM_KitchenFalconA_1,HAM_KitchenFalconA_2,HAM_KitchenSkunkA_0,HAM_KitchenSkunkA_1,HAM_KitchenSkunkA_2,HAM_KitchenChamA_0,HAM_KitchenChamA_1,HAM_KitchenChamA_2,HAM_KitchenChamA_3,HAM_KitchenChamA_4,
        HAM_KitchenLizardA_0,HAM_KitchenBoarA_0,HAM_KitchenBoarA_1,HAM_KitchenBoarA_2,HAM_KitchenBoarA_3,HAM_KitchenBoarA_4,HAM_KitchenBoarA_5,HAM_KitchenBoarA_6,HAM_KitchenBoarA_7,HAM_KitchenBoarA_8,
        /// <summary>
        /// HAM_KitchenBoarA_0 through HAM_KitchenBoarA_16 span this line and the previous one as
        /// seventeen contiguous members, and HAM_PigA_0 follows the last one.
        /// </summary>
        HAM_KitchenBoarA_9,HAM_KitchenBoarA_10,HAM_KitchenBoarA_11,HAM_KitchenBoarA_12,HAM_KitchenBoarA_13,HAM_KitchenBoarA_14,HAM_KitchenBoarA_15,HAM_KitchenBoarA_16,HAM_PigA_0,HAM_PigA_1,HAM_PigA_2,
        HAM_PigB_0,HAM_PigB_1,HAM_PigB_2,HAM_PigB_3,HAM_PigB_4,HAM_PigB_5,HAM_PigB_6,HAM_PigB_7,HAM_PigB_8,HAM_PigB_9,HAM_PigB_10,HAM_PigC_0,HAM_PigC_1,HAM_PigC_2,HAM_PigC_3,HAM_PigC_4,HAM_PigC_5,HAM_PigC_6,
        HAM_PigC_7,HAM_PigC_8,HAM_PigC_9,HAM_PigC_10,HAM_PigC_11,HAM_PigC_12,HAM_PigC_13,HAM_PigC_14,HAM_PigC_15,HAM_DoorThroneRoom_0,HAM_DoorBath_0,HAM_DoorChambers_0,HAM_DoorKitchen_0,HAM_DoorBathroom_0,
        /// <summary>
        /// HAM_DoorHideout_0 is the last of the HHR_, HBF_, HQM_ and HAM_ groups;
        /// BurrowResponse_Blocked comes directly after it.
        /// </summary>
        HAM_DoorHideout_0,
        /// <summary>
        /// The unprefixed block from BurrowResponse_Blocked to VO_WeaponReady has its own layout.
        /// It ends with VO_WeaponReady, has no SpawnHub member and has none of the cross-prefixed
        /// variants such as BF_HR_VO_Greetings, so it does not line up member for member with the
        /// prefixed blocks that follow.
        /// </summary>
        BurrowResponse_Blocked, BuildResponse_Queue, BuildResponse_NeedFood, BuildResponse_Blocked, BuildResponse_Slope, BuildResponse_OutsideTerritory, BuildResponse_Barren, BuildResponse_HQIncomplete, BuildResponse_BuildQueueFull,
        BuildResponse_NotAllowed, VO_HoldFire, VO_FocusFire, VO_FireEvent, VO_AlertEvent, VO_Rally_NoUnitsToRally, VO_Rally_NoUnitsToRallyParameterized, VO_Tip_OneMinuteTillStarvation, VO_Tip_OneMinuteTillStarvation_Farm,
        VO_Tip_OneMinuteTillStarvation_Gristmill, VO_Tip_FarmExhausted_HaveExpansion, VO_Tip_FarmExhausted_NeedExpansion, VO_Tip_BuildFarms, VO_Tip_TooMuchFood, VO_Tip_ProductionBlocked,
        VO_Spawn_InitialSpawn, VO_Spawn_Respawn, VO_Spawn_Burrow, VO_ShouldExplore, VO_ShouldScout, VO_TauntEnemyCommanderDeath, VO_TauntEnemyHeroDeath, VO_Greetings, VO_EscapedStarvation, VO_BuildGristmill,
        VO_BuildGristmill1, VO_BuildGristmill2, VO_BuildGristmill3, VO_BuildGristmill4, VO_BuildGristmill5, VO_BuildFirstTier0, VO_BuildFirstTier1, VO_BuildFirstTier2, VO_BuildFirstTier3,
        VO_FriendlyGristmillDestroyed, VO_EnemyGristmillDestroyed, VO_IncompleteEnemyGristmillDestroyed, VO_FriendKnockedOut, VO_EnemyKnockedOut, VO_ImUnderAttackPig, VO_ImUnderAttackGristmill,
        VO_ImUnderAttackStructure, VO_ImUnderAttackActor, VO_FriendUnderAttackPig, VO_FriendUnderAttackGristmill, VO_FriendUnderAttackStructure, VO_FriendUnderAttackActor, VO_KilledEnemyPig, VO_Taunt,
        VO_FriendlyHeroDeath, VO_BattleWin, VO_BattleLoss, VO_FriendlyPigDeath, VO_Recruit, VO_CantAffordRecruit, VO_FoodSpoiling, VO_WeaponReady,
        /// <summary>
        /// The BF_ block lists BF_VO_SpawnHub before BF_VO_FoodSpoiling and then continues with its
        /// BF_VO_Mission members, while the HR_, QM_ and AM_ blocks list FoodSpoiling first and end
        /// at SpawnHub. BF_ therefore shares no stride with them; text built from a prefix and the
        /// rest of the name reaches the matching member, and an offset does not.
        /// </summary>
        BF_BurrowResponse_Blocked, BF_BuildResponse_Queue, BF_BuildResponse_NeedFood, BF_BuildResponse_Blocked, BF_BuildResponse_Slope, BF_BuildResponse_OutsideTerritory, BF_BuildResponse_Barren, BF_BuildResponse_HQIncomplete,
        BF_BuildResponse_BuildQueueFull, BF_BuildResponse_NotAllowed, BF_VO_HoldFire, BF_VO_FocusFire, BF_VO_FireEvent, BF_VO_AlertEvent, BF_VO_Rally_NoUnitsToRally, BF_VO_Rally_NoUnitsToRallyParameterized,
        BF_VO_Tip_OneMinuteTillStarvation, BF_VO_Tip_OneMinuteTillStarvation_Farm, BF_VO_Tip_OneMinuteTillStarvation_Gristmill, BF_VO_Tip_FarmExhausted_HaveExpansion, BF_VO_Tip_FarmExhausted_NeedExpansion,
        BF_VO_Tip_BuildFarms, BF_VO_Tip_TooMuchFood, BF_VO_Tip_ProductionBlocked, BF_VO_Spawn_InitialSpawn, BF_VO_Spawn_Respawn, BF_VO_Spawn_Burrow, BF_VO_ShouldExplore, BF_VO_ShouldScout,
        /// <summary>
        /// Each commander-death taunt, greeting and knock-out entry is followed by three
        /// cross-prefixed variants, in an order that differs by block: BF_ uses HR, AM, QM; HR_
        /// uses BF, AM, QM; QM_ uses HR, BF, AM; AM_ uses HR, BF, QM. The same offset in two blocks
        /// can reach variants with different second prefixes.
        /// </summary>
        BF_VO_TauntEnemyCommanderDeath, BF_HR_VO_TauntEnemyCommanderDeath, BF_AM_VO_TauntEnemyCommanderDeath, BF_QM_VO_TauntEnemyCommanderDeath, BF_VO_TauntEnemyHeroDeath, BF_VO_Greetings,
        BF_HR_VO_Greetings, BF_AM_VO_Greetings, BF_QM_VO_Greetings, BF_VO_EscapedStarvation, BF_VO_BuildGristmill, BF_VO_BuildGristmill1, BF_VO_BuildGristmill2, BF_VO_BuildGristmill3, BF_VO_BuildGristmill4,
        BF_VO_BuildGristmill5, BF_VO_BuildFirstTier0, BF_VO_BuildFirstTier1, BF_VO_BuildFirstTier2, BF_VO_BuildFirstTier3, BF_VO_FriendlyGristmillDestroyed, BF_VO_EnemyGristmillDestroyed,
        BF_VO_IncompleteEnemyGristmillDestroyed, BF_VO_FriendKnockedOut, BF_HR_VO_FriendKnockedOut, BF_AM_VO_FriendKnockedOut, BF_QM_VO_FriendKnockedOut, BF_VO_EnemyKnockedOut, BF_HR_VO_EnemyKnockedOut,
        BF_AM_VO_EnemyKnockedOut, BF_QM_VO_EnemyKnockedOut, BF_VO_ImUnderAttackPig, BF_VO_ImUnderAttackGristmill, BF_VO_ImUnderAttackStructure, BF_VO_ImUnderAttackActor, BF_VO_FriendUnderAttackPig,
        BF_VO_FriendUnderAttackGristmill, BF_VO_FriendUnderAttackStructure, BF_VO_FriendUnderAttackActor, BF_VO_KilledEnemyPig, BF_VO_Taunt, BF_VO_FriendlyHeroDeath, BF_VO_BattleWin, BF_VO_BattleLoss,
        BF_VO_FriendlyPigDeath, BF_VO_Recruit, BF_VO_CantAffordRecruit, BF_VO_SpawnHub, BF_VO_FoodSpoiling, BF_VO_Mission01_Spawn1, BF_VO_Mission01_Spawn2, BF_VO_Mission01_Spawn2_Cursor, BF_VO_Mission01_Spawn3,
        BF_VO_Mission01_DigWarrens, BF_VO_Mission01_FreightUnion, BF_VO_Mission01_AirUnits, BF_VO_Mission01_RetreatHere, BF_VO_Mission01_FocusFire, BF_VO_Mission01_FocusFire2, BF_VO_Mission01_HoldRallyHere,
        BF_VO_Mission01_BigGuns, BF_VO_Mission01_FinishThis, BF_VO_Mission01_FocusTarget, BF_VO_Mission01_Retreat, BF_VO_Mission01_AttackMove, BF_VO_Mission01_FireAtWill, BF_VO_Mission01_FoundMill,
        BF_VO_Mission01_FocusTooFar, BF_VO_Mission02_Spawn, BF_VO_Mission02_BuildSquirrels, BF_VO_Mission02_WaitForFood, BF_VO_Mission02_OnSquirrelWarrenBuild, BF_VO_Mission02_BuildFerrets,
        /// <summary>
        /// BF_VO_Mission03_RallyArmy and BF_VO_Mission03_Counters are declared among the Mission02
        /// members. The range from BF_VO_Mission02_Spawn to BF_VO_Mission02_Advance includes them,
        /// and the range starting at BF_VO_Mission03_Spawn does not.
        /// </summary>
        BF_VO_Mission02_BuildMoreWarrens, BF_VO_Mission02_ArmyArrived, BF_VO_Mission03_RallyArmy, BF_VO_Mission03_Counters, BF_VO_Mission02_ControllerHelp, BF_VO_Mission02_RallySquirrels,
        BF_VO_Mission02_RallyFerrets, BF_VO_Mission02_MaxArmy, BF_VO_Mission02_LostArmy, BF_VO_Mission02_Infantry, BF_VO_Mission02_Mortars, BF_VO_Mission02_Everyone, BF_VO_Mission02_Hold,
        BF_VO_Mission02_Attack, BF_VO_Mission02_Advance, BF_VO_Mission03_Spawn, BF_VO_Mission03_BuildDefense, BF_VO_Mission03_Burrow, BF_VO_Mission03_Both, BF_VO_Mission03_NoArmy,
        BF_VO_Mission03_MoreFarms, BF_VO_Mission04_Spawn, BF_VO_Mission04_FarmReminder, BF_VO_Mission04_Attack, BF_VO_Mission04_BuildWarrens, BF_VO_Mission05_Spawn, BF_VO_Mission05_SellTurret1,
        BF_VO_Mission05_SellTurret2, BF_VO_Mission05_MoreFarms, BF_VO_Mission05_Mole1, BF_VO_Mission05_Mole2, BF_VO_Mission06_Spawn, BF_VO_Mission06_RecruitHopper, BF_VO_Mission06_HopperGreet,
        /// <summary>
        /// The HR_, QM_ and AM_ blocks each hold 78 members with the same layout, so
        /// QM_BurrowResponse_Blocked is HR_BurrowResponse_Blocked + 78 and
        /// AM_BurrowResponse_Blocked is QM_BurrowResponse_Blocked + 78. An offset k from one
        /// block's start reaches the same kind of member in the other two; for example
        /// QM_VO_Greetings is HR_VO_Greetings + 78. The cross-prefixed variants are the exception,
        /// because their second prefixes differ.
        /// </summary>
        HR_BurrowResponse_Blocked, HR_BuildResponse_Queue, HR_BuildResponse_NeedFood, HR_BuildResponse_Blocked, HR_BuildResponse_Slope, HR_BuildResponse_OutsideTerritory, HR_BuildResponse_Barren,
        HR_BuildResponse_HQIncomplete, HR_BuildResponse_BuildQueueFull, HR_BuildResponse_NotAllowed, HR_VO_HoldFire, HR_VO_FocusFire, HR_VO_FireEvent, HR_VO_AlertEvent, HR_VO_Rally_NoUnitsToRally,
        HR_VO_Rally_NoUnitsToRallyParameterized, HR_VO_Tip_OneMinuteTillStarvation, HR_VO_Tip_OneMinuteTillStarvation_Farm, HR_VO_Tip_OneMinuteTillStarvation_Gristmill, HR_VO_Tip_FarmExhausted_HaveExpansion,
        HR_VO_Tip_FarmExhausted_NeedExpansion, HR_VO_Tip_BuildFarms, HR_VO_Tip_TooMuchFood, HR_VO_Tip_ProductionBlocked, HR_VO_Spawn_InitialSpawn, HR_VO_Spawn_Respawn, HR_VO_Spawn_Burrow, HR_VO_ShouldExplore,
        HR_VO_ShouldScout, HR_VO_TauntEnemyCommanderDeath, HR_BF_VO_TauntEnemyCommanderDeath, HR_AM_VO_TauntEnemyCommanderDeath, HR_QM_VO_TauntEnemyCommanderDeath, HR_VO_TauntEnemyHeroDeath, HR_VO_Greetings,
        HR_BF_VO_Greetings, HR_AM_VO_Greetings, HR_QM_VO_Greetings, HR_VO_EscapedStarvation, HR_VO_BuildGristmill, HR_VO_BuildGristmill1, HR_VO_BuildGristmill2, HR_VO_BuildGristmill3, HR_VO_BuildGristmill4,
        HR_VO_BuildGristmill5, HR_VO_BuildFirstTier0, HR_VO_BuildFirstTier1, HR_VO_BuildFirstTier2, HR_VO_BuildFirstTier3, HR_VO_FriendlyGristmillDestroyed, HR_VO_EnemyGristmillDestroyed,
        HR_VO_IncompleteEnemyGristmillDestroyed, HR_VO_FriendKnockedOut, HR_BF_VO_FriendKnockedOut, HR_AM_VO_FriendKnockedOut, HR_QM_VO_FriendKnockedOut, HR_VO_EnemyKnockedOut, HR_BF_VO_EnemyKnockedOut,
        HR_AM_VO_EnemyKnockedOut, HR_QM_VO_EnemyKnockedOut, HR_VO_ImUnderAttackPig, HR_VO_ImUnderAttackGristmill, HR_VO_ImUnderAttackStructure, HR_VO_ImUnderAttackActor, HR_VO_FriendUnderAttackPig,
        HR_VO_FriendUnderAttackGristmill, HR_VO_FriendUnderAttackStructure, HR_VO_FriendUnderAttackActor, HR_VO_KilledEnemyPig, HR_VO_Taunt, HR_VO_FriendlyHeroDeath, HR_VO_BattleWin, HR_VO_BattleLoss,
        /// <summary>
        /// QM_BurrowResponse_Blocked begins partway through this line, right after HR_VO_SpawnHub,
        /// at HR_BurrowResponse_Blocked + 78.
        /// </summary>
        HR_VO_FriendlyPigDeath, HR_VO_Recruit, HR_VO_CantAffordRecruit, HR_VO_FoodSpoiling, HR_VO_SpawnHub, QM_BurrowResponse_Blocked, QM_BuildResponse_Queue, QM_BuildResponse_NeedFood, QM_BuildResponse_Blocked,
        QM_BuildResponse_Slope, QM_BuildResponse_OutsideTerritory, QM_BuildResponse_Barren, QM_BuildResponse_HQIncomplete, QM_BuildResponse_BuildQueueFull, QM_BuildResponse_NotAllowed, QM_VO_HoldFire,
        QM_VO_FocusFire, QM_VO_FireEvent, QM_VO_AlertEvent, QM_VO_Rally_NoUnitsToRally, QM_VO_Rally_NoUnitsToRallyParameterized, QM_VO_Tip_OneMinuteTillStarvation, QM_VO_Tip_OneMinuteTillStarvation_Farm,
        QM_VO_Tip_OneMinuteTillStarvation_Gristmill, QM_VO_Tip_FarmExhausted_HaveExpansion, QM_VO_Tip_FarmExhausted_NeedExpansion, QM_VO_Tip_BuildFarms, QM_VO_Tip_TooMuchFood, QM_VO_Tip_ProductionBlocked,
        QM_VO_Spawn_InitialSpawn, QM_VO_Spawn_Respawn, QM_VO_Spawn_Burrow, QM_VO_ShouldExplore, QM_VO_ShouldScout, QM_VO_TauntEnemyCommanderDeath, QM_HR_VO_TauntEnemyCommanderDeath, QM_BF_VO_TauntEnemyCommanderDeath,
        QM_AM_VO_TauntEnemyCommanderDeath, QM_VO_TauntEnemyHeroDeath, QM_VO_Greetings, QM_HR_VO_Greetings, QM_BF_VO_Greetings, QM_AM_VO_Greetings, QM_VO_EscapedStarvation, QM_VO_BuildGristmill,
        QM_VO_BuildGristmill1, QM_VO_BuildGristmill2, QM_VO_BuildGristmill3, QM_VO_BuildGristmill4, QM_VO_BuildGristmill5, QM_VO_BuildFirstTier0, QM_VO_BuildFirstTier1, QM_VO_BuildFirstTier2, QM_VO_BuildFirstTier3,
        QM_VO_FriendlyGristmillDestroyed, QM_VO_EnemyGristmillDestroyed, QM_VO_IncompleteEnemyGristmillDestroyed, QM_VO_FriendKnockedOut, QM_HR_VO_FriendKnockedOut, QM_BF_VO_FriendKnockedOut,
        QM_AM_VO_FriendKnockedOut, QM_VO_EnemyKnockedOut, QM_HR_VO_EnemyKnockedOut, QM_BF_VO_EnemyKnockedOut, QM_AM_VO_EnemyKnockedOut, QM_VO_ImUnderAttackPig, QM_VO_ImUnderAttackGristmill,
        QM_VO_ImUnderAttackStructure, QM_VO_ImUnderAttackActor, QM_VO_FriendUnderAttackPig, QM_VO_FriendUnderAttackGristmill, QM_VO_FriendUnderAttackStructure, QM_VO_FriendUnderAttackActor, QM_VO_KilledEnemyPig,
        QM_VO_Taunt, QM_VO_FriendlyHeroDeath, QM_VO_BattleWin, QM_VO_BattleLoss, QM_VO_FriendlyPigDeath, QM_VO_Recruit, QM_VO_CantAffordRecruit, QM_VO_FoodSpoiling, QM_VO_SpawnHub,
        /// <summary>
        /// AM_BurrowResponse_Blocked is QM_BurrowResponse_Blocked + 78. The AM_ block runs to the
        /// end of the enum, so AM_VO_SpawnHub has the highest value, HR_BurrowResponse_Blocked +
        /// 233.
        /// </summary>
        AM_BurrowResponse_Blocked, AM_BuildResponse_Queue, AM_BuildResponse_NeedFood, AM_BuildResponse_Blocked, AM_BuildResponse_Slope, AM_BuildResponse_OutsideTerritory, AM_BuildResponse_Barren,
        AM_BuildResponse_HQIncomplete, AM_BuildResponse_BuildQueueFull, AM_BuildResponse_NotAllowed, AM_VO_HoldFire, AM_VO_FocusFire, AM_VO_FireEvent, AM_VO_AlertEvent, AM_VO_Rally_NoUnitsToRally,
        AM_VO_Rally_NoUnitsToRallyParameterized, AM_VO_Tip_OneMinuteTillStarvation, AM_VO_Tip_OneMinuteTillStarvation_Farm, AM_VO_Tip_OneMinuteTillStarvation_Gristmill, AM_VO_Tip_FarmExhausted_HaveExpansion,
        AM_VO_Tip_FarmExhausted_NeedExpansion, AM_VO_Tip_BuildFarms, AM_VO_Tip_TooMuchFood, AM_VO_Tip_ProductionBlocked, AM_VO_Spawn_InitialSpawn, AM_VO_Spawn_Respawn, AM_VO_Spawn_Burrow, AM_VO_ShouldExplore,
        AM_VO_ShouldScout, AM_VO_TauntEnemyCommanderDeath, AM_HR_VO_TauntEnemyCommanderDeath, AM_BF_VO_TauntEnemyCommanderDeath, AM_QM_VO_TauntEnemyCommanderDeath, AM_VO_TauntEnemyHeroDeath, AM_VO_Greetings,
        AM_HR_VO_Greetings, AM_BF_VO_Greetings, AM_QM_VO_Greetings, AM_VO_EscapedStarvation, AM_VO_BuildGristmill, AM_VO_BuildGristmill1, AM_VO_BuildGristmill2, AM_VO_BuildGristmill3, AM_VO_BuildGristmill4,
        AM_VO_BuildGristmill5, AM_VO_BuildFirstTier0, AM_VO_BuildFirstTier1, AM_VO_BuildFirstTier2, AM_VO_BuildFirstTier3, AM_VO_FriendlyGristmillDestroyed, AM_VO_EnemyGristmillDestroyed,
        AM_VO_IncompleteEnemyGristmillDestroyed, AM_VO_FriendKnockedOut, AM_HR_VO_FriendKnockedOut, AM_BF_VO_FriendKnockedOut, AM_QM_VO_FriendKnockedOut, AM_VO_EnemyKnockedOut, AM_HR_VO_EnemyKnockedOut,
        AM_BF_VO_EnemyKnockedOut, AM_QM_VO_EnemyKnockedOut, AM_VO_ImUnderAttackPig, AM_VO_ImUnderAttackGristmill, AM_VO_ImUnderAttackStructure, AM_VO_ImUnderAttackActor, AM_VO_FriendUnderAttackPig,
        AM_VO_FriendUnderAttackGristmill, AM_VO_FriendUnderAttackStructure, AM_VO_FriendUnderAttackActor, AM_VO_KilledEnemyPig, AM_VO_Taunt, AM_VO_FriendlyHeroDeath, AM_VO_BattleWin, AM_VO_BattleLoss,
        /// <summary>
        /// C# allows the comma after AM_VO_SpawnHub, and it has no effect. A member added after it
        /// takes AM_VO_SpawnHub + 1 and leaves every existing value unchanged. A member added
        /// anywhere earlier renumbers everything after it, and one added inside the HR_ or QM_
        /// block also breaks the 78-member spacing between those blocks.
        /// </summary>
        AM_VO_FriendlyPigDeath, AM_VO_Recruit, AM_VO_CantAffordRecruit, AM_VO_FoodSpoiling, AM_VO_SpawnHub,
    }
    #endregion
}
