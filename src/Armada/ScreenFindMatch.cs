/*
 * Shows a full-screen list of custom multiplayer lobbies, fetched through a LobbyInterface. From
 * it the player can page through results, change filters, join or spectate a lobby, or start
 * creating a new match. Show starts a Refresh, which listens once for EventLobbyListUpdated and
 * then requests lobbies with the current filters. OnLobbyList hands the result to UpdateLobbyList,
 * which fills one page of rows and tags each row with its LobbyDescription. Row selection drives
 * the button hints. Hide stops listening, cancels any search and, unless a join or create flow is
 * under way, puts the Discord presence back into the menus state.
 */
using NuclearWinter.UI;
using System;
using System.Linq;
using System.Collections.Generic;

using Armada.Graphics;
using Armada.Network;
using Armada.Utils;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Armada.GameStates;

using ArmadaData;
using static ArmadaData.Entities.WorldGenData;
using Armada;


namespace Armada
{
    /// <summary>
    /// Full-screen popup whose content group slides in from above the screen on Show and back out
    /// on Hide.
    /// </summary>
    public class ScreenFindMatch : FullscreenPopup<GUIShell>
    {
        /// <summary>
        /// When set, the next Show skips its automatic Refresh. Show clears the flag again every
        /// time it runs.
        /// </summary>
        public bool     SuppressNextRefreshOnShown;
        public Action<LobbyDescription, bool> EventJoinLobbyPressed;

        /// <summary>
        /// Reads the LobbyDescription stored in the selected row's Tag by UpdateLobbyList. With no
        /// selected row or no Tag, it returns a freshly constructed description, and
        /// OnJoinOrSpectatePressed acts on that only if its WorldDescription is non-null.
        /// </summary>
        Armada.Network.LobbyDescription GetCurrentlySelectedLobby()
        {
            if (_lobbyList.SelectedRow != null && _lobbyList.SelectedRow.Tag != null)
                return (LobbyDescription)_lobbyList.SelectedRow.Tag;
            return new LobbyDescription();
        }

        AnimatedGroup _contents;

        ArmadaData.DataTexture      _backgroundTex;
        ArmadaImage                 _overlay;

        ListView                    _lobbyList;
        Label                       _noMatchesLabel;
        /// <summary>
        /// Page size used by both UpdateLobbyList and UpdateButtonHints to slice _allLobbies.
        /// </summary>
        public const int LOBBIES_PER_PAGE = 14;
        /// <summary>
        /// Zero-based page into _allLobbies. Refresh resets it to 0, and the shoulder-button
        /// handlers move it.
        /// </summary>
        int                         _pageIndex = 0;

        ButtonHint                  _joinOrSpectateButton;
        ButtonHint                  _createMatchButton;
        ButtonHint                  _backHint;
        ButtonHint                  _refreshHint;
        ButtonHint                  _filtersButton;
        ButtonHint _nextPage;
        ButtonHint _prevPage;


        /// <summary>
        /// Initial filters: custom lobbies, both playing and spectating, worldwide, not
        /// friends-only. OnChangeFiltersPressed replaces this whole object.
        /// </summary>
        FilterMatchOptions _currentFilterOptions = new FilterMatchOptions()
        {
            LobbyType = LobbyType.Custom,
            PlayOrSpectate = FilterMatchOptions.PlayOrSpectateType.Both,
            Region = FilterMatchOptions.RegionType.Worldwide,
            FriendsOnly = FilterMatchOptions.FriendsOnlyType.No
        };

        Label _filters;

        /// <summary>
        /// True between Refresh and either OnLobbyList or CancelRefresh. While set, the Back hint
        /// cancels the search instead of dismissing the screen.
        /// </summary>
        bool _refreshing;

        /// <summary>
        /// Full result of the last lobby query. The page buttons re-page this list without asking
        /// the network again.
        /// </summary>
        List<LobbyDescription> _allLobbies = new List<LobbyDescription>();

        LobbyInterface      _netInterface;


        public ScreenFindMatch(GUIShell menu, LobbyInterface netInterface)
            : base(menu, PaneStyle.Large)
        {
            _netInterface = netInterface;
            Layout();
        }

        /// <summary>
        /// When true, Hide leaves the Discord presence alone. Join and create paths set it just
        /// before calling Hide, and Show clears it.
        /// </summary>
        bool _discordDontResetMenus = false;

        protected override void Layout()
        {
            SetTitle(Localization.Get(ArmadaData.LocString.MM_FindMatch_HeadingFindMatch));

            _backgroundTex = new DataTexture("ui/menus/custommatch_lobbylistbg");

            _overlay = new ArmadaImage(Screen, "ui/menus/custommatch_lobbylistbg_overlay");

            _contents = new AnimatedGroup(Screen);
            // Starts the content group off-screen above the top edge, at the same position Hide
            // animates back to. Show later tweens it to the centre.
            _contents.AnchoredRect = AnchoredRect.CreateFixed(
                new Rectangle((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height - 100, _backgroundTex.Width, _backgroundTex.Height + 70));
            AddChild(_contents);

            _contents.AddChild(new ArmadaImage(Screen, _backgroundTex.FilePath));

            _lobbyList = new ListView(Screen);
            Color c = GUIManager.MenuTextColor;

            //column headings
            ListView colHeadings = new ListView(Screen);
            // Headings live in a separate ListView because _lobbyList hides its own headers. The
            // four column widths here must match the ones given to _lobbyList so headings line up
            // with row cells.
            colHeadings.AnchoredRect = AnchoredRect.CreateFull(50, 90, 40, 40);
            colHeadings.AddColumn(Localization.Get(LocString.MM_FindMatch_Slots), c, 110, Anchor.Center);
            colHeadings.AddColumn(Localization.Get(LocString.MM_FindMatch_Progress), c, 147, Anchor.Center);
            colHeadings.AddColumn(Localization.Get(LocString.MM_FindMatch_Type), c, 170, Anchor.Center);
            colHeadings.AddColumn(Localization.Get(LocString.MM_FindMatch_LobbyOwner), c, 530, Anchor.Center);
            _contents.AddChild(colHeadings);

            //set up lobby list
            _lobbyList.AddColumn(Localization.Get(LocString.MM_FindMatch_Slots), c, 110, Anchor.Center);
            _lobbyList.AddColumn(Localization.Get(LocString.MM_FindMatch_Progress), c, 147, Anchor.Center);
            _lobbyList.AddColumn(Localization.Get(LocString.MM_FindMatch_Type), c, 170, Anchor.Center);
            _lobbyList.AddColumn(Localization.Get(LocString.MM_FindMatch_LobbyOwner), c, 530, Anchor.Center);

            _lobbyList.AnchoredRect = AnchoredRect.CreateFixed(50, 135, 953, 588);
            _lobbyList.Style = Screen.Style.ListViewStyle;
            _lobbyList.TextColor = GUIManager.MenuTextColor;

            _lobbyList.MergeColumns = false;
            _lobbyList.DisplayColumnHeaders = false;
            // The list's own focus highlight is off; Draw paints the selected row's highlight
            // itself so it can be layered under the overlay.
            _lobbyList.ShowFocusedHighlight = false;

            _lobbyList.SelectHandler = (view) => OnLobbySelected(view);
            // Confirming a row acts like pressing the Join hint; OnJoinOrSpectatePressed does not
            // use its button or gamepad arguments.
            _lobbyList.ValidateHandler = delegate(ListView listView)
            {
                OnJoinOrSpectatePressed(null, -1);
            };
            

            BoxGroup filters = new BoxGroup(Screen, Orientation.Horizontal, -5, Anchor.Center);
            filters.AnchoredRect = AnchoredRect.CreateTopAnchored(200, 70, 200, 30);
            _contents.AddChild(filters);

            Label filtersLabel = new Label(Screen, Localization.Get(LocString.MM_FindMatch_FiltersLabel), Anchor.End);
            filtersLabel.Color = filtersLabel.BaseColor = c;
            filters.AddChild(filtersLabel);

            _filters = new Label(Screen, GetFilterString(_currentFilterOptions), Anchor.Center);
            _filters.Color = _filters.BaseColor = GUIManager.MenuTextColor;
            filters.AddChild(_filters);

            BoxGroup note = new BoxGroup(Screen, Orientation.Horizontal, -5, Anchor.End);
            note.AnchoredRect = AnchoredRect.CreateBottomAnchored(200, 75, 45, 30);
            _contents.AddChild(note);

            // Footnote label prefixed with "*) ".
            Label noteWorkshop = new Label(Screen, "*) " + Localization.Get(ArmadaData.LocString.Allow_Workshop_Maps), Anchor.End);
            noteWorkshop.Color = noteWorkshop.BaseColor = c;
            note.AddChild(noteWorkshop);

            _noMatchesLabel = new Label(Screen, Localization.Get(LocString.MM_FindMatch_NoneFoundMessage), Anchor.Center);
            _noMatchesLabel.AnchoredRect = AnchoredRect.CreateCentered(550, 80);
            _noMatchesLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold38];
            _noMatchesLabel.BaseColor = _noMatchesLabel.Color = GUIManager.MenuTextColor;

            _contents.AddChild(_noMatchesLabel);
            // This label doubles as the "refreshing" message during Refresh and stays hidden until
            // a refresh or an empty page shows it.
            _noMatchesLabel.Visible = false;

            // The overlay is added before the list, and Draw relies on that order to paint the row
            // highlight just before the overlay.
            _contents.AddChild(_overlay);
            _contents.AddChild(_lobbyList);

            _contents.AddButtonHint(_backHint = new ButtonHint(Screen, Buttons.B, Localization.Get(LocString.MM_Back), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Back, (x, gp) =>
            {
                if (_refreshing)
                {
                    CancelRefresh();
                }
                else
                {
                    Dismiss();
                }
            }));

            _contents.AddButtonHint(_joinOrSpectateButton = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.MM_FindMatch_JoinHintTitle), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Main, OnJoinOrSpectatePressed));
            _contents.AddButtonHint(_createMatchButton = new ButtonHint(Screen, Buttons.X, Localization.Get(LocString.MM_FindMatch_CreateMatch), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, (x, gp) => { OnCreateMatchPressed(); }));
            _contents.AddButtonHint(_refreshHint = new ButtonHint(Screen, Buttons.Y, Localization.Get(LocString.MM_FindMatch_Refresh), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, (x, gp) => { Refresh(); }));
            _contents.AddButtonHint(_filtersButton = new ButtonHint(Screen, Buttons.Start, Localization.Get(LocString.MM_FindMatch_ChangeFilters), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Normal, (x, gp) => { OnChangeFiltersPressed(); }));
            // Previous page is clamped at 0, so extra presses on the first page just redraw it.
            _contents.AddButtonHint(_prevPage = new ButtonHint(Screen, Buttons.LeftShoulder, "Previous", GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor,
                (btn, gp) =>
                {
                    _pageIndex = Math.Max(0, _pageIndex - 1);
                    UpdateLobbyList(_allLobbies);
                }));

            // Next page is not bounded here; UpdateButtonHints shows this hint only while
            // _pageIndex is below the last page index.
            _contents.AddButtonHint(_nextPage = new ButtonHint(Screen, Buttons.RightShoulder, "Next", GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, (btn, gp) =>
            {
                _pageIndex++;
                UpdateLobbyList(_allLobbies);
            }));

            // Keyboard alternatives for the Refresh and Filters hints.
            _refreshHint.SetAltKey(Keys.R);
            _filtersButton.SetAltKey(Keys.Tab);
            
        }

        /// <summary>
        /// Recomputes which hints are visible and what they say from _refreshing, the selection and
        /// the paging state. UpdateLobbyList, selection changes, Refresh, CancelRefresh and
        /// OnLobbyList all call it.
        /// </summary>
        void UpdateButtonHints()
        {
            // During a refresh only the Back hint stays, relabelled Cancel, and the method returns
            // before any selection or paging logic runs.
            if (_refreshing)
            {
                _backHint.SetHint(Localization.Get(LocString.CANCEL));
                _joinOrSpectateButton.Visible = false;
                _createMatchButton.Visible = false;
                _filtersButton.Visible = false;
                _refreshHint.Visible = false;
                _prevPage.Visible = false;
                _nextPage.Visible = false;
                return;
            }
            else
            {
                _backHint.SetHint(Localization.Get(LocString.MM_Back));
                _createMatchButton.Visible = true;
                _filtersButton.Visible = true;
                _refreshHint.Visible = true;
            }

            if (_lobbyList.SelectedRow == null)
            {
                _joinOrSpectateButton.Visible = false;
            }
            else
            {
                LobbyDescription currentLobby = GetCurrentlySelectedLobby();
                _joinOrSpectateButton.Visible = true;
                // The hint reads Spectate only when exactly zero player slots are free. The actual
                // join-or-spectate choice is made separately in OnJoinOrSpectatePressed.
                if (currentLobby.PlayerSlotsAvailable == 0)
                {
                    _joinOrSpectateButton.SetHint(Localization.Get(LocString.MM_FindMatch_Spectate));
                }
                else
                {
                    _joinOrSpectateButton.SetHint(Localization.Get(LocString.MM_FindMatch_JoinHintTitle));
                }
            }

            // Index of the last non-empty page. For example, 30 lobbies gives (30-1)/14 = 2, and
            // 28 lobbies gives 27/14 = 1. An empty list gives -1/14 = 0 in integer division.
            int lastPageIndex = (_allLobbies.Count - 1) / LOBBIES_PER_PAGE;

            // With 30 lobbies, Next shows on pages 0 and 1 but not on page 2. With 14 or fewer
            // lobbies, neither page hint ever shows.
            _nextPage.Visible = _allLobbies.Count > LOBBIES_PER_PAGE && _pageIndex < lastPageIndex;

            _prevPage.Visible = _allLobbies.Count > LOBBIES_PER_PAGE && _pageIndex > 0;
        }

        /// <summary>
        /// Restarts at page 0, clears the visible rows and shows the refreshing text in the
        /// no-matches label. The one-shot listener is registered before the request, so a reply
        /// raised during RequestGameLobbies is still received.
        /// </summary>
        public void Refresh()
        {
            _pageIndex = 0;
            _refreshing = true;

            _lobbyList.Rows.Clear();
            _noMatchesLabel.Text = Localization.Get(ArmadaData.LocString.FindMatch_Refreshing);
            _noMatchesLabel.Visible = true;

            UpdateButtonHints();

            _netInterface.EventLobbyListUpdated.ListenOnce(OnLobbyList);
            _netInterface.RequestGameLobbies(_currentFilterOptions);
        }

        /// <summary>
        /// Removes the pending listener so a late reply cannot repopulate the list, then restores
        /// the empty "none found" state.
        /// </summary>
        void CancelRefresh()
        {
            _netInterface.EventLobbyListUpdated.StopListening(OnLobbyList);
            _lobbyList.Rows.Clear();
            _noMatchesLabel.Text = Localization.Get(LocString.MM_FindMatch_NoneFoundMessage);
            _noMatchesLabel.Visible = true;
            _refreshing = false;
            UpdateButtonHints();
        }

        /// <summary>
        /// Handles one lobby-list reply. Error pops an error pane only when ErrorString is
        /// non-null. The label text goes back from the refreshing message only when Error is zero,
        /// and args.Lobbies is passed to UpdateLobbyList in both cases.
        /// </summary>
        public void OnLobbyList(object sender, LobbyListArgs args)
        {
            if (args.Error != 0)
            {
                // If there's an error message, display it.
                if (args.ErrorString != null)
                {
                    ScreenMessage<GUIShell> error = new ScreenMessage<GUIShell>(Manager, args.ErrorString, PaneStyle.Error);
                    Manager.Push(error);
                }
            }
            else
            {
                _noMatchesLabel.Text = Localization.Get(LocString.MM_FindMatch_NoneFoundMessage);
            }

            _refreshing = false;

            // Show the lobby list.
            UpdateLobbyList(args.Lobbies);

            UpdateButtonHints();
        }

        void OnJoinOrSpectatePressed(Button b, int gamepad)
        {
            // The custom lobby controller is subscribed to this interface's events before any join
            // attempt starts.
            Singleton<LobbyManager>.Use.CustomLobbyController.SubscribeToNetworkEvents(_netInterface);
            LobbyDescription currentLobby = GetCurrentlySelectedLobby();
            if (currentLobby.WorldDescription != null)
            {
                // Spectate when there are no free slots or the fight has already begun. Joining as
                // a player is only attempted before MP_InProgress.
                bool spectate = currentLobby.PlayerSlotsAvailable <= 0 || currentLobby.MatchProgress >= MatchProgress.MP_InProgress;
                OnJoinLobbyPressed(currentLobby, spectate);
            }
        }

        /// <summary>
        /// Hides this screen and opens ScreenCreateMatch with public custom-lobby defaults, a
        /// default random world and a new seed. It offers only the workshop-maps and password
        /// options, and CreateMatch is the callback for the chosen options.
        /// </summary>
        public void OnCreateMatchPressed()
        {
            // Set before Hide so the Discord presence is not reset to the menus state while the
            // player moves on to creating a match.
            _discordDontResetMenus = true;
            Hide();
            MatchOptions options = new MatchOptions()
            {
                Accessibility = MatchAccessibility.Public,
                LobbyType = LobbyType.Custom,
                LobbyPassword = string.Empty,
                OwnerRole = LobbyOwnerRole.Player,
                World = SessionDescription.DefaultRandom,
                WorldSeed = GameUtils.NextRandomSeed()
            };

            ScreenCreateMatch screen = new ScreenCreateMatch(Manager, Localization.Get(LocString.CONTINUE), options, new List<ScreenCreateMatch.LobbyOptionTypes>()
            {
                ScreenCreateMatch.LobbyOptionTypes.AllowWorkshopMaps,
                ScreenCreateMatch.LobbyOptionTypes.Password
            }, CreateMatch);
            Manager.Push(screen);
        }

        /// <summary>
        /// Subscribes the lobby controller, builds a non-cancelable message tied to
        /// EventLobbyCreated that routes the event to OnLobbyCreated, and then asks the interface
        /// to create the lobby for the primary local player.
        /// </summary>
        void CreateMatch(MatchOptions options)
        {
            Console.Write("GA_Log: ScreenFindMatch.CreateMatch() called");
            Singleton<LobbyManager>.Use.CustomLobbyController.SubscribeToNetworkEvents(_netInterface);

            bool cancelable = false;

            // The last delegate leaves all lobbies through the LobbyManager singleton.
            var creatingLobbyDel = new ScreenMessageEvent<GUIShell, EventArgsLobbyCreated>(Manager,
                Localization.Get(LocString.MM_FindMatch_CreatingMatchMsgEvent), cancelable, _netInterface.EventLobbyCreated,
                new ScreenMessageEvent<GUIShell, EventArgsLobbyCreated>.EventFunc((sender, args) => OnLobbyCreated(args)),
                () => Singleton<LobbyManager>.Use.LeaveAllLobbies());

            _netInterface.CreateCustomLobby(Party.PrimaryLocalPlayer, options);
        }

        /// <summary>
        /// Only the failure case is handled here: a non-zero Error pushes an error pane with the
        /// reply's ErrorString.
        /// </summary>
        void OnLobbyCreated(EventArgsLobbyCreated args)
        {
            if (args.Error != 0)
            {
                ScreenMessage<GUIShell> error = new ScreenMessage<GUIShell>(Manager, args.ErrorString, PaneStyle.Error);
                Manager.Push(error);
            }
        }

        /// <summary>
        /// First version check, against the VersionHash carried in the list entry. A mismatch
        /// blocks the join with an error pane unless IgnoreBuildNumber is enabled; in that case
        /// JoinLobby runs and checks again.
        /// </summary>
        void OnJoinLobbyPressed(LobbyDescription lobby, bool spectator)
        {
            string localVersion = GameWrapper.VersionHash;
            if (localVersion != lobby.VersionHash && !OptionsData.Active.Network.IgnoreBuildNumber)
            {
                Manager.Push(new ScreenMessage<GUIShell>(
                    Manager,
                    Localization.Format(LocString.MM_FindMatch_BuildMismatch, localVersion, lobby.VersionHash),
                    PaneStyle.Error,
                    () => { },
                    null,
                    "", "", -1, ""));
            }
            else
            {
                JoinLobby(lobby, spectator);
            }
        }

        /// <summary>
        /// Second version check, against a description fetched again by lobby Id from the
        /// interface. A mismatch with IgnoreBuildNumber on shows a warning whose confirm action
        /// hides and joins. A mismatch with it off only shows an error. Matching hashes join at
        /// once.
        /// </summary>
        void JoinLobby(LobbyDescription lobby, bool spectator)
        {
            LobbyDescription remoteLobby = _netInterface.GetLobbyDescription(lobby.Id);
            if (GameWrapper.VersionHash != remoteLobby.VersionHash)
            {
                if (OptionsData.Active.Network.IgnoreBuildNumber)
                {
                    Manager.Push(new ScreenMessage<GUIShell>(
                        Manager,
                        Localization.Format(LocString.MM_FindMatch_WarningBuildMismatch, GameWrapper.VersionHash, remoteLobby.VersionHash),
                        PaneStyle.Error,
                        () => { _discordDontResetMenus = true; Hide(); Manager.JoinCustomLobby(lobby.Id, _netInterface, spectator); },
                        null,
                        "", "", -1, ""));
                }
                else
                {
                    Manager.Push(new ScreenMessage<GUIShell>(
                    Manager,
                    Localization.Format(LocString.MM_FindMatch_BuildMismatch, GameWrapper.VersionHash, remoteLobby.VersionHash),
                    PaneStyle.Error));
                }
            }
            else
            {
                _discordDontResetMenus = true;
                Hide();
                Manager.JoinCustomLobby(lobby.Id, _netInterface, spectator);
            }
        }

        /// <summary>
        /// Opens the filter screen on the current options. Its callback stores the new options,
        /// updates the filter label and starts a fresh Refresh, which also resets to page 0.
        /// </summary>
        void OnChangeFiltersPressed()
        {
            ScreenLobbyListFilters screen = new ScreenLobbyListFilters(Manager, _currentFilterOptions, (x) =>
            {
                _currentFilterOptions = x;
                SetFilters(_currentFilterOptions);
                Refresh();

            });

            Manager.Push(screen);
        }

        /// <summary>
        /// Focus always starts on the lobby list, whatever direction or gamepad is asked for.
        /// </summary>
        public override Widget GetFirstFocusableDescendant(Direction _direction, int gamepadIndex)
        {
            return _lobbyList;
        }

        void SetFilters(FilterMatchOptions filters)
        {
            _filters.Text = GetFilterString(filters);
        }

        /// <summary>
        /// Builds the one-line filter summary. Friends-only replaces everything else. Otherwise the
        /// text is the play/spectate choice followed by the region; the defaults give "&lt;play and
        /// spectate text&gt;, &lt;worldwide text&gt;".
        /// </summary>
        string GetFilterString(FilterMatchOptions filters)
        {
            string filterString = "";

            if (filters.FriendsOnly == FilterMatchOptions.FriendsOnlyType.Yes)
            {
                AddFilterString(ref filterString, Localization.Get(LocString.MM_LobbyListFilters_ShowOnlyFriends));
            }
            else
            {
                if (filters.PlayOrSpectate == FilterMatchOptions.PlayOrSpectateType.Both)
                {
                    AddFilterString(ref filterString, Localization.Get(LocString.MM_Filters_PlayAndSpectate));
                }
                else if (filters.PlayOrSpectate == FilterMatchOptions.PlayOrSpectateType.PlayOnly)
                {
                    AddFilterString(ref filterString, Localization.Get(LocString.MM_Filters_PlayOnly));
                }
                else if (filters.PlayOrSpectate == FilterMatchOptions.PlayOrSpectateType.SpectateOnly)
                {
                    AddFilterString(ref filterString, Localization.Get(LocString.MM_Filters_SpectateOnly));
                }

                AddFilterString(ref filterString, Localization.Get(filters.Region));
            }

            return filterString;
        }

        /// <summary>
        /// Joins entries with ", " and adds no separator before the first entry, so an empty string
        /// just receives newFilter.
        /// </summary>
        void AddFilterString(ref string s, string newFilter)
        {
            if (s.Length > 0)
                s += ", ";
            s += newFilter;
        }

        /// <summary>
        /// Stores the list and fills _lobbyList with the slice for _pageIndex. pageCount is
        /// Count/14, and only when _pageIndex equals it is the slice shortened to Count%14. For
        /// example, 30 lobbies on page 2 gives GetRange(28, 2). For 28 lobbies or an empty list,
        /// that page slice has zero items, which shows the no-matches label.
        /// </summary>
        public void UpdateLobbyList(List<LobbyDescription> lobbies)
        {
            _lobbyList.Rows.Clear();
            _allLobbies = lobbies;
            int pageCount = lobbies.Count / LOBBIES_PER_PAGE;

            int count = LOBBIES_PER_PAGE;

            if (_pageIndex == pageCount)
            {
                count = lobbies.Count % LOBBIES_PER_PAGE;
            }


            List<LobbyDescription> lobbiesForPage = lobbies.GetRange(_pageIndex * LOBBIES_PER_PAGE, count);


            // An empty page hides the list and the Join hint and returns without calling
            // UpdateButtonHints.
            if (lobbiesForPage.Count == 0)
            {
                _noMatchesLabel.Visible = true;
                _lobbyList.Visible = false;
                _joinOrSpectateButton.Visible = false;
                return;
            }

            _noMatchesLabel.Visible = false;
            _lobbyList.Visible = true;
            _joinOrSpectateButton.Visible = true;

            List<String> items = new List<string>();
            foreach (LobbyDescription lobby in lobbiesForPage)
            {
                // The slots column shows taken/total. For example, 8 map slots with 3 available
                // gives "5/8".
                int playerCount = lobby.WorldDescription.NumMapSlots() - lobby.PlayerSlotsAvailable;

                items.Add(playerCount + "/" + lobby.WorldDescription.NumMapSlots());
                items.Add(Localization.Get(lobby.MatchProgress));
                string s = Localization.Get(lobby.WorldDescription.TeamConfig);
                // The type column gets a trailing "*" when crossplay is disabled for that lobby.
                s += lobby.CrossplayDisabled ? "*" : "";

                items.Add(s);
                items.Add(lobby.Name);
                _lobbyList.AddRow(items);
                // The row just added is the last one. Its Tag links it back to its
                // LobbyDescription for GetCurrentlySelectedLobby.
                _lobbyList.Rows[_lobbyList.Rows.Count - 1].Tag = lobby;
                items.Clear();
            }

            // Select a default.
            _lobbyList.SelectedRow = _lobbyList.Rows.First();
            _lobbyList.Focus(-1);

            UpdateButtonHints();
        }

        void OnLobbySelected(ListView view)
        {
            UpdateButtonHints();
        }

        /// <summary>
        /// Gives focus back to the list when a popup pushed over this screen, such as an error or
        /// the filter screen, goes away.
        /// </summary>
        public override void OnReveal()
        {
            _lobbyList.Focus(-1);
        }

        /// <summary>
        /// Refreshes only when the current game state is a started GameStateShell and no
        /// suppression was requested. It then slides the contents to the screen centre plus 20
        /// pixels and sets Discord to searching.
        /// </summary>
        public override Glide.Tween Show()
        {
            GameStateShell gss = Screen.Game.GameStateMgr.CurrentState as GameStateShell;

            if (gss != null && gss.Started && !SuppressNextRefreshOnShown)
            {
                Refresh();
            }
            SuppressNextRefreshOnShown = false;

            Visible = true;
            ShowTitle(DEFAULT_TITLE_FADE_DURATION);
            _contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, (Screen.Height - _backgroundTex.Height) / 2 + 20, DEFAULT_TITLE_FADE_DURATION, 0).Ease(UIUtils.EaseBounce);

            _discordDontResetMenus = false;
            Singleton<DiscordGameBridge>.Use.SetStateSearching();

            return base.Show();
        }

        /// <summary>
        /// Detaching the listener and cancelling the search first stops a pending reply from
        /// updating the list after the screen has gone. The contents slide back to their off-screen
        /// start position.
        /// </summary>
        public override Glide.Tween Hide()
        {
            _netInterface.EventLobbyListUpdated.StopListening(OnLobbyList);
            _netInterface.CancelLobbySearch();

            _contents.AnimateTo((Screen.Width - _backgroundTex.Width) / 2, -_backgroundTex.Height - 100, DEFAULT_TITLE_FADE_DURATION, 0).Ease(UIUtils.EaseInHard);
            HideTitle(DEFAULT_TITLE_FADE_DURATION);

            if (!_discordDontResetMenus)
            {
                Singleton<DiscordGameBridge>.Use.SetStateMenus();
            }

            return _popupTweener.Tween(this, null, 0.25f, 0);
        }

        /// <summary>
        /// Draws only the title and the content children, not the base popup. It walks the children
        /// in insertion order and paints the selected row's highlight just before the overlay, so
        /// the highlight sits under the overlay and the list rows.
        /// </summary>
        public override void Draw()
        {
            if (!Visible)
                return;

            _titleShadow.Draw();
            _title.Draw();

            foreach (Widget child in _contents.mlChildren)
            {
                if (child == _overlay)
                    _lobbyList.DrawRowHighlight(_lobbyList.SelectedRow);

                child.Draw();
            }
        }
    }
}
