/*
 * Plays the end-of-match results sequence over a finished session and then hands control to the
 * next screen. The constructor reads the session's results and builds every widget hidden or
 * off-screen: faction-tinted feast layers, win and lose portraits, winner and heroic banners, and
 * an optional story-mode leaderboard. It also prepares the graph overlay and, for ranked games,
 * the arena overlay. Show only raises a flag, and the next Update calls StartScene once, which
 * chains tweens that slide the pieces in and out and then pause the session after a fixed wait.
 * Campaign missions then return to the hub, sometimes through the leaderboard, while other
 * missions fade in the feast scene and call OnComplete once to push the results overlay or handle
 * desync and service-unavailable outcomes.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NuclearWinter.UI;
using Armada.GUI;
using Armada.GUI.Widgets;
using Armada.SessionUtil;
using Armada.Network;
using ArmadaData;
using Glide;

namespace Armada
{
    /// <summary>
    /// Every widget of the sequence is a child of this popup and is created in the constructor, so
    /// StartScene relies on the Prep methods having already filled the portrait lists, feast layers
    /// and banners.
    /// </summary>
    public class ScreenResults : FullscreenPopup<ArmadaMenuManager>
    {

        /// <summary>
        /// Copied from SessionManager.WasRankedGame; it decides whether _arenaOverlay is built and
        /// which overlay OnComplete pushes.
        /// </summary>
        private readonly bool _isRanked;
        private readonly bool _isOnlineLobby;
        private readonly bool _cameFromReplayList;
        /// <summary>
        /// Set by Show and cleared by the first Update that sees it, so StartScene runs once per
        /// Show.
        /// </summary>
        private bool _shouldStartAnimation;

        private ScreenResultsGraphOverlay _graphOverlay;
        /// <summary>
        /// Built only when _isRanked is true, and OnComplete reads it only in that case.
        /// </summary>
        private ScreenArenaResultsOverlay _arenaOverlay;

        private readonly GameResult _result;
        private readonly SessionManager _sessionManager;
        /// <summary>
        /// Passed to the graph overlay; this class does not read it otherwise.
        /// </summary>
        private readonly EventHistory _history;

        /// <summary>
        /// Six full-screen layers drawn over the feast background. Each one is tinted with a
        /// faction through SetMaskAndHue in PrepFirepitScene, and their opacity copies _feast's
        /// opacity during the fade-in.
        /// </summary>
        AnimatedImageHueShift _feastWinner1, _feastWinner2, _feastWinner3, _feastLoser1, _feastLoser2, _feastLoser3;
        AnimatedImage _feast;
        /// <summary>
        /// Black full-screen quad sized and added in PrepFirepitScene; StartScene uses its Wait
        /// tween as the timer that ends the portrait phase.
        /// </summary>
        AnimatedImage _fadeToBlack;

        /// <summary>
        /// The winner group starts below the screen (top at Screen.Height + 300) and the heroic
        /// group above it (top at -300); StartScene moves them in and back out.
        /// </summary>
        private AnimatedGroup _winnerLabelGroup, _heroicLabelGroup;
        private ImageLabel _winnerName, _heroicLabel;

        /// <summary>
        /// Stays null unless every story-mode leaderboard condition in the constructor holds; the
        /// button hints that call into it are only created when it exists.
        /// </summary>
        private StoryModeLeaderboardWidget _leaderboard;

        /// <summary>
        /// _winPortraits and _losePortraits drive the slide-in tweens in StartScene. They stay
        /// empty for draw, desync and service-unavailable results because PrepScene skips
        /// PrepPortraits then.
        /// </summary>
        private List<AnimatedImage> _allPortraits;
        private List<AnimatedImage> _winPortraits, _losePortraits;


        /// <summary>
        /// Guard that makes FinishScene call OnComplete at most once.
        /// </summary>
        private bool _completeDone;
        /// <summary>
        /// Set in PrepScene before PrepFirepitScene runs, because PrepFirepitScene reads it to
        /// choose neutral hues.
        /// </summary>
        private bool _drawOrDesync;

        const float PORTRAIT_SCALE = 1f;

        /// <summary>
        /// Passed to SetOffset on each of the three loser feast layers.
        /// </summary>
        const int LOSER_FLAG_CROP_OFFSET_X = 563;
        const int LOSER_FLAG_CROP_OFFSET_Y = 648;

        /// <summary>
        /// X_REPOSITION_OFFSET is added to every portrait's x position, and LEFT_OFFSET to most of
        /// them; together they shift x by 248 + 96 = 344.
        /// </summary>
        const int X_REPOSITION_OFFSET = 248;
        const int Y_REPOSITION_OFFSET = 382;

        /// <summary>
        /// Base y for portrait rows. With VERTICAL_HALF the centre row is -1091 + 540 = -551, and
        /// adding or subtracting VERTICAL_EIGHTH gives rows at -632 and -470.
        /// </summary>
        const int PORTRAIT_Y_OFFSET = -1091;


        const int VERTICAL_HALF = 540;
        const int VERTICAL_QUARTER = 270;
        const int VERTICAL_EIGHTH = 81;

        const int HORIZONTAL_QUARTER = 480;
        const int HORIZONTAL_EIGHTH = 240;
        const int LEFT_OFFSET = 96;

        /// <summary>
        /// Times in seconds. Portraits start DELAY after StartScene (1.4 s later when heroic), take
        /// ENTER_TIME to arrive, hold for PORTRAIT_HOLD_TIME and leave over EXIT_TIME. Without
        /// heroic that is 1.25 + 0.4 + 3 + 0.3 = 4.95 s.
        /// </summary>
        const float DELAY = 1.25f;
        const float ENTER_TIME = 0.4f;
        const float EXIT_TIME = 0.3f;
        const float FEAST_FADE_IN_TIME = 0.5f;
        const float PORTRAIT_HOLD_TIME = 3f;
        const float HEROIC_HOLD_TIME = 0.5f;

        /// <summary>
        /// Resets the game time scale to 1, captures results, history and flags from the session
        /// manager, pauses the menu when it is a GUIObserver, then builds the scene and overlays.
        /// Nothing animates until Show and the following Update.
        /// </summary>
        public ScreenResults(ArmadaMenuManager menu, SessionManager sessionManager, bool isOnline, bool cameFromReplayList)
            : base(menu, PaneStyle.Normal)
        {
            Screen.Game.TimeScale = 1;
            _result = sessionManager.Session.Results;
            _sessionManager = sessionManager;
            _history = sessionManager.GetHistory();
            _isRanked = sessionManager.WasRankedGame;
            _isOnlineLobby = isOnline;
            _cameFromReplayList = cameFromReplayList;

            // The menu manager is not always a GUIObserver, so the cast is checked before pausing
            // it.
            GUIObserver guiObserver = menu as GUIObserver;
            if (guiObserver != null)
            {
                guiObserver.Paused = true;
            }

            _allPortraits = new List<AnimatedImage>();
            _winPortraits = new List<AnimatedImage>();
            _losePortraits = new List<AnimatedImage>();

            // Created before PrepScene because PrepFirepitScene sizes, colours and adds this quad,
            // and StartScene waits on it.
            _fadeToBlack = new AnimatedImage(Screen, new DataTexture("whitepixel"), 1f);
            _fadeToBlack.Visible = false;

            // Must run before the overlays are built and before Show, since StartScene animates
            // the widgets it creates.
            PrepScene();

            // Built here but pushed only in OnComplete, or handed to the arena overlay for ranked
            // games.
            _graphOverlay = new ScreenResultsGraphOverlay(Manager, _history, _isRanked, _isOnlineLobby, _result, _sessionManager, _cameFromReplayList);
            if (_isRanked)
            {
                // The ranked overlay receives the graph overlay, and OnComplete pushes only the
                // arena overlay in that case.
                _arenaOverlay = new ScreenArenaResultsOverlay(Manager, Singleton<LobbyManager>.Use.ArenaMatchmakingModel, _graphOverlay);
            }

            _graphOverlay.AnchoredRect = AnchoredRect.CreateFull();

            // The leaderboard appears only for a local win in a standard campaign mission without
            // cheats, on a platform with story-mode leaderboards, and only when the story
            // difficulty option is exactly 1f.
            if (PlatformManager.Use.SupportsStoryModeLeaderboards() &&
                _sessionManager.Session.Description.MissionType == SessionDescription.MissionTypes.CampaignMission &&
                _sessionManager.Session.IsStandard &&
                _result.GetLocalWinState() == GameResult.WinState.WIN &&
                !_sessionManager.Session.Rules.HasCheated &&
                (ArmadaData.OptionsData.Active.Other.StoryModeDifficulty == 1f))
            {
                // Subscribed only in this branch, so Dispose unsubscribes under the same
                // _leaderboard check.
                PlatformLeaderboard.UploadScoresHandler += OnUploadScores; // Requests a new scoreboard refresh
                _leaderboard = new StoryModeLeaderboardWidget(Screen, _sessionManager.Session.Description, true, _sessionManager.Session.Script.FinalTime, _sessionManager.Session.Script.FinalScore);
                // Placed with its top at -(ContentHeight) - 100, fully above the screen.
                // StartScene later animates it to the screen centre.
                _leaderboard.AnchoredRect = AnchoredRect.CreateTopCentered(-_leaderboard.ContentHeight - 100, _leaderboard.ContentWidth, _leaderboard.ContentHeight);
                AddChild(_leaderboard);
            }
        }

        /// <summary>
        /// After a successful score upload, asks the leaderboard widget to fetch its scores again;
        /// failed uploads and a missing widget are ignored.
        /// </summary>
        private void OnUploadScores(object sender, UploadScoresEvent args)
        {
            if (args.Success && _leaderboard != null)
            {
                _leaderboard.RequestLeaderboardScores();
            }
        }

        /// <summary>
        /// Disposes the leaderboard and graph overlay, and removes the upload handler only when the
        /// constructor added it (when _leaderboard is non-null).
        /// </summary>
        public override void Dispose()
        {
            _leaderboard?.Dispose();
            _graphOverlay.Dispose();
            if (_leaderboard != null)
            {
                PlatformLeaderboard.UploadScoresHandler -= OnUploadScores;
            }
        }

        /// <summary>
        /// Draw, desync and service-unavailable results get only the feast scene and text, with no
        /// portraits. Every other result also gets winner and loser portraits. _drawOrDesync must
        /// be set before PrepFirepitScene reads it.
        /// </summary>
        void PrepScene()
        {
            if (_result.GetLocalWinState() == GameResult.WinState.DRAW || _result.GetLocalWinState() == GameResult.WinState.DESYNC || _result.GetLocalWinState() == GameResult.WinState.SERVICE_UNAVAILABLE)
            {
                _drawOrDesync = true;
                PrepFirepitScene();
                PrepPrimaryText();
            }
            else
            {
                PrepFirepitScene();
                PrepPortraits();
                PrepPrimaryText();
            }
        }

        /// <summary>
        /// Creates portraits for the winners and losers from the results, then hides them all;
        /// StartScene makes each visible once its slide-in tween starts updating.
        /// </summary>
        void PrepPortraits()
        {
            List<int> winners = _result.GetWinners();
            List<int> losers = _result.GetLosers();


            // Only counts of one to three create portraits; any other count leaves that side
            // empty.
            PositionWinners(winners.Count, winners);
            PositionLosers(losers.Count, losers);

            foreach (AnimatedImage winPortrait in _winPortraits)
            {
                winPortrait.Visible = false;
            }
            foreach (AnimatedImage losePortrait in _losePortraits)
            {
                losePortrait.Visible = false;
            }
        }

        /// <summary>
        /// The index is a position in FactionResults, as returned by GetWinners and GetLosers.
        /// </summary>
        private Faction GetFactionFromResultsIndex(int index)
        {
            Faction faction = _result.FactionResults[index].Faction;

            return faction;
        }

        /// <summary>
        /// Returns 120 only when there are exactly two winners and two losers, and 0 otherwise. The
        /// two-portrait layouts subtract or add this value, or half of it, to tighten the 2v2
        /// placement.
        /// </summary>
        private int GetVariableHorizontalSpacing()
        {
            List<int> winners = _result.GetWinners();
            List<int> losers = _result.GetLosers();

            if (winners.Count == losers.Count && winners.Count == 2) // No matter how many teams are present, always test for 2v2 and tighten things up if it is.
            {
                return 120;
            }

            return 0; // No spacing adjustment for 3v3 or anything else at the moment.
        }

        /// <summary>
        /// Winner portraits use WinPortrait art, centred around x = 344 - width / 2. With one
        /// 400-pixel-wide portrait, x = -200 + 96 + 248 = 144 and y = -551.
        /// </summary>
        private void PositionWinners(int numWinners, List<int> winners)
        {
            if (numWinners == 1)
            {
                Faction faction = GetFactionFromResultsIndex(winners[0]);

                int centerY = PORTRAIT_Y_OFFSET + VERTICAL_HALF;

                AnimatedImage portrait = new AnimatedImage(Screen, faction.Data.WinPortrait, PORTRAIT_SCALE);
                portrait.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-(portrait.ContentWidth / 2) + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY, portrait.ContentWidth, portrait.ContentHeight);

                _allPortraits.Add(portrait);
                _winPortraits.Add(portrait);
                AddChild(portrait);
            }
            else if (numWinners == 2)
            {
                Faction faction1 = GetFactionFromResultsIndex(winners[0]);
                Faction faction2 = GetFactionFromResultsIndex(winners[1]);

                // Row y values are -632 and -470. portrait1 takes the lower row and portrait2 the
                // upper row.
                int centerY1 = PORTRAIT_Y_OFFSET + VERTICAL_HALF - VERTICAL_EIGHTH;
                int centerY2 = PORTRAIT_Y_OFFSET + VERTICAL_HALF + VERTICAL_EIGHTH;

                AnimatedImage portrait1 = new AnimatedImage(Screen, faction1.Data.WinPortrait, PORTRAIT_SCALE);
                AnimatedImage portrait2 = new AnimatedImage(Screen, faction2.Data.WinPortrait, PORTRAIT_SCALE);

                // With 400-pixel portraits in a 2v2 (spacing 120), x1 = -(200 + 240 + 60) + 344 =
                // -156 and x2 = -200 + 240 - 120 + 344 = 264. With spacing 0, x1 = -96 and x2 =
                // 384.
                portrait1.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-((portrait1.ContentWidth / 2) + HORIZONTAL_EIGHTH + GetVariableHorizontalSpacing() / 2) + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY2, portrait1.ContentWidth, portrait1.ContentHeight);
                portrait2.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-(portrait2.ContentWidth / 2) + HORIZONTAL_EIGHTH - GetVariableHorizontalSpacing() + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY1, portrait2.ContentWidth, portrait2.ContentHeight);

                _allPortraits.Add(portrait1);
                _allPortraits.Add(portrait2);

                _winPortraits.Add(portrait1);
                _winPortraits.Add(portrait2);

                // portrait2 is added before portrait1, so the lower-row portrait comes later in
                // the child list.
                AddChild(portrait2);
                AddChild(portrait1);
            }
            else if (numWinners == 3)
            {
                Faction faction1 = GetFactionFromResultsIndex(winners[0]);
                Faction faction2 = GetFactionFromResultsIndex(winners[1]);
                Faction faction3 = GetFactionFromResultsIndex(winners[2]);

                // Three rows at -632, -551 and -470. portrait1 takes the lowest row and portrait3
                // the highest.
                int centerY1 = PORTRAIT_Y_OFFSET + VERTICAL_HALF - VERTICAL_EIGHTH;
                int centerY2 = PORTRAIT_Y_OFFSET + VERTICAL_HALF;
                int centerY3 = PORTRAIT_Y_OFFSET + VERTICAL_HALF + VERTICAL_EIGHTH;

                AnimatedImage portrait1 = new AnimatedImage(Screen, faction1.Data.WinPortrait, PORTRAIT_SCALE);
                AnimatedImage portrait2 = new AnimatedImage(Screen, faction2.Data.WinPortrait, PORTRAIT_SCALE);
                AnimatedImage portrait3 = new AnimatedImage(Screen, faction3.Data.WinPortrait, PORTRAIT_SCALE);

                // For 400-pixel portraits the x positions are -96, 144 and 384. The three children
                // are added in reverse, from portrait3 to portrait1.
                portrait1.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-(portrait1.ContentWidth / 2) - HORIZONTAL_EIGHTH + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY3, portrait1.ContentWidth, portrait1.ContentHeight);
                portrait2.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-(portrait2.ContentWidth / 2) + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY2, portrait2.ContentWidth, portrait2.ContentHeight);
                portrait3.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(-(portrait3.ContentWidth / 2) + HORIZONTAL_EIGHTH + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY1, portrait3.ContentWidth, portrait3.ContentHeight);

                _allPortraits.Add(portrait1);
                _allPortraits.Add(portrait2);
                _allPortraits.Add(portrait3);

                _winPortraits.Add(portrait1);
                _winPortraits.Add(portrait2);
                _winPortraits.Add(portrait3);

                AddChild(portrait3);
                AddChild(portrait2);
                AddChild(portrait1);
            }
        }

        /// <summary>
        /// Loser portraits use LosePortrait art with Flip set and sit to the right of the winners.
        /// A single 400-pixel portrait lands at x = 200 + 344 = 544, y = -551.
        /// </summary>
        void PositionLosers(int numLosers, List<int> losers)
        {
            if (numLosers == 1)
            {
                Faction faction = GetFactionFromResultsIndex(losers[0]);

                int centerY = PORTRAIT_Y_OFFSET + VERTICAL_HALF;

                AnimatedImage portrait = new AnimatedImage(Screen, faction.Data.LosePortrait, PORTRAIT_SCALE);

                portrait.Flip = true;
                portrait.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((portrait.ContentWidth / 2) + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY, portrait.ContentWidth, portrait.ContentHeight);

                _allPortraits.Add(portrait);
                _losePortraits.Add(portrait);
                AddChild(portrait);
            }
            else if (numLosers == 2)
            {
                Faction faction1 = GetFactionFromResultsIndex(losers[0]);
                Faction faction2 = GetFactionFromResultsIndex(losers[1]);

                // The two-loser layout uses fixed rows rather than the PORTRAIT_Y_OFFSET sums used
                // by the other layouts.
                int centerY1 = -536;
                int centerY2 = -374;

                AnimatedImage portrait1 = new AnimatedImage(Screen, faction1.Data.LosePortrait, PORTRAIT_SCALE);
                AnimatedImage portrait2 = new AnimatedImage(Screen, faction2.Data.LosePortrait, PORTRAIT_SCALE);

                // For 400-pixel portraits in a 2v2, x1 = 200 - 240 + 248 + 120 + 96 = 424 and x2 =
                // 200 + 240 + 248 + 60 = 748. portrait2 gets no LEFT_OFFSET.
                portrait1.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((portrait1.ContentWidth / 2) - HORIZONTAL_EIGHTH + X_REPOSITION_OFFSET + GetVariableHorizontalSpacing() + LEFT_OFFSET, centerY1, portrait1.ContentWidth, portrait1.ContentHeight);
                portrait2.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((portrait2.ContentWidth / 2) + (HORIZONTAL_EIGHTH) + X_REPOSITION_OFFSET + GetVariableHorizontalSpacing() / 2, centerY2, portrait2.ContentWidth, portrait2.ContentHeight);

                portrait1.Flip = true;
                portrait2.Flip = true;

                _allPortraits.Add(portrait1);
                _allPortraits.Add(portrait2);

                _losePortraits.Add(portrait1);
                _losePortraits.Add(portrait2);

                AddChild(portrait1);
                AddChild(portrait2);
            }
            else if (numLosers == 3)
            {
                Faction faction1 = GetFactionFromResultsIndex(losers[0]);
                Faction faction2 = GetFactionFromResultsIndex(losers[1]);
                Faction faction3 = GetFactionFromResultsIndex(losers[2]);

                // Rows are -470, -632 and -551. portrait1 uses the upper row (centerY2), portrait2
                // the middle row and portrait3 the lower row.
                int centerY1 = PORTRAIT_Y_OFFSET + VERTICAL_HALF + VERTICAL_EIGHTH;
                int centerY2 = PORTRAIT_Y_OFFSET + VERTICAL_HALF - VERTICAL_EIGHTH;
                int centerY3 = PORTRAIT_Y_OFFSET + VERTICAL_HALF;

                AnimatedImage portrait1 = new AnimatedImage(Screen, faction1.Data.LosePortrait, PORTRAIT_SCALE);
                AnimatedImage portrait2 = new AnimatedImage(Screen, faction2.Data.LosePortrait, PORTRAIT_SCALE);
                AnimatedImage portrait3 = new AnimatedImage(Screen, faction3.Data.LosePortrait, PORTRAIT_SCALE);

                portrait1.Flip = true;
                portrait2.Flip = true;
                portrait3.Flip = true;

                // For 400-pixel portraits x is 200 - 240 + 344 = 304, 200 + 120 + 248 = 568 and
                // 200 + 480 + 248 = 928. Only portrait1 includes LEFT_OFFSET.
                portrait1.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((portrait1.ContentWidth / 2) - HORIZONTAL_EIGHTH + LEFT_OFFSET + X_REPOSITION_OFFSET, centerY2, portrait1.ContentWidth, portrait1.ContentHeight);
                portrait2.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((portrait2.ContentWidth / 2) + 120 + X_REPOSITION_OFFSET, centerY3, portrait2.ContentWidth, portrait2.ContentHeight);
                portrait3.AnchoredRect = AnchoredRect.CreateTopLeftAnchored((portrait3.ContentWidth / 2) + (HORIZONTAL_QUARTER) + X_REPOSITION_OFFSET, centerY1, portrait3.ContentWidth, portrait3.ContentHeight);

                _allPortraits.Add(portrait1);
                _allPortraits.Add(portrait2);
                _allPortraits.Add(portrait3);

                _losePortraits.Add(portrait1);
                _losePortraits.Add(portrait2);
                _losePortraits.Add(portrait3);

                AddChild(portrait1);
                AddChild(portrait2);
                AddChild(portrait3);
            }
        }

        /// <summary>
        /// Builds the feast background and six tinted layers, all full-screen, hidden and untinted
        /// until faction hues are applied from the winners and losers. It then sets up
        /// _fadeToBlack. This runs for every result type, so EnableFeast always has layers to show.
        /// </summary>
        void PrepFirepitScene()
        {
            _feastLoser1 = new AnimatedImageHueShift(Screen, new DataTexture("ui/portraits/matchover/feast_01_loser1"), 1f, false);
            _feastLoser2 = new AnimatedImageHueShift(Screen, new DataTexture("ui/portraits/matchover/feast_01_loser2"), 1f, false);
            _feastLoser3 = new AnimatedImageHueShift(Screen, new DataTexture("ui/portraits/matchover/feast_01_loser3"), 1f, false);
            _feastWinner1 = new AnimatedImageHueShift(Screen, new DataTexture("ui/portraits/matchover/feast_01_winner1"), 1f, false);
            _feastWinner2 = new AnimatedImageHueShift(Screen, new DataTexture("ui/portraits/matchover/feast_01_winner2"), 1f, false);
            _feastWinner3 = new AnimatedImageHueShift(Screen, new DataTexture("ui/portraits/matchover/feast_01_winner3"), 1f, false);

            _feast = new AnimatedImage(Screen, new DataTexture("ui/portraits/matchover/feast_01_bg"), 1f);
            _feast.AnchoredRect = AnchoredRect.CreateFixed(0, 0, Screen.Width, Screen.Height);

            // One full-screen rectangle is assigned to all six layers; each layer's texture, and
            // later its mask, picks which part of the scene it colours.
            _feastLoser1.AnchoredRect = _feastLoser2.AnchoredRect = _feastLoser3.AnchoredRect = _feastWinner1.AnchoredRect = _feastWinner2.AnchoredRect = _feastWinner3.AnchoredRect = AnchoredRect.CreateFixed(0, 0, Screen.Width, Screen.Height);
            _feastWinner2.Visible = _feastWinner3.Visible = _feastWinner1.Visible = _feastLoser1.Visible = _feastLoser2.Visible = _feastLoser3.Visible = _feast.Visible = false;
            // Only the background's opacity is zeroed here; the layers stay invisible until
            // EnableFeast sets their opacity to 0 and StartScene copies the background's opacity
            // onto them.
            _feast.Opacity = 0f;

            // Child order is background, loser layers 3 to 1, winner layers 1 to 3, and finally
            // _fadeToBlack, which PrepFirepitScene adds last.
            AddChild(_feast);

            AddChild(_feastLoser3);
            AddChild(_feastLoser2);
            AddChild(_feastLoser1);

            AddChild(_feastWinner1);
            AddChild(_feastWinner2);
            AddChild(_feastWinner3);

            List<int> winners = _result.GetWinners();
            List<int> losers = _result.GetLosers();

            // Each winner layer gets its mask and a faction hue. With one winner, all three layers
            // share that faction.
            switch (winners.Count())
            {
                case 0:
                    break;
                case 1:
                    Faction faction1 = GetFactionFromResultsIndex(winners.First());

                    _feastWinner1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction1"), faction1);
                    _feastWinner2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction2"), faction1);
                    _feastWinner3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction3"), faction1);

                    break;
                case 2:
                    Faction factionA = GetFactionFromResultsIndex(winners.ElementAt(0));
                    Faction factionB = GetFactionFromResultsIndex(winners.ElementAt(1));

                    _feastWinner1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction1"), factionA);
                    _feastWinner2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction2"), factionB);
                    // With two winners, the third layer reuses the first winner's faction.
                    _feastWinner3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction3"), factionA);

                    break;
                case 3:
                // Three or more winners use the first three; any extra winners get no layer.
                default:
                    Faction faction1w = GetFactionFromResultsIndex(winners.ElementAt(0));
                    Faction faction2w = GetFactionFromResultsIndex(winners.ElementAt(1));
                    Faction faction3w = GetFactionFromResultsIndex(winners.ElementAt(2));

                    _feastWinner1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction1"), faction1w);
                    _feastWinner2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction2"), faction2w);
                    _feastWinner3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction3"), faction3w);

                    break;
            }

            // Loser layers follow the same mapping as the winner layers: one faction fills all
            // three, two factions give 1, 2, 1, and more than three keep only the first three.
            switch (losers.Count())
            {
                case 0:
                    break;
                case 1:
                    Faction faction1 = GetFactionFromResultsIndex(losers.First());

                    _feastLoser1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction1"), faction1);
                    _feastLoser2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction2"), faction1);
                    _feastLoser3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction3"), faction1);

                    break;
                case 2:
                    Faction factionA = GetFactionFromResultsIndex(losers.ElementAt(0));
                    Faction factionB = GetFactionFromResultsIndex(losers.ElementAt(1));

                    _feastLoser1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction1"), factionA);
                    _feastLoser2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction2"), factionB);
                    _feastLoser3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction3"), factionA);

                    break;
                case 3:
                default:
                    Faction faction1l = GetFactionFromResultsIndex(losers.ElementAt(0));
                    Faction faction2l = GetFactionFromResultsIndex(losers.ElementAt(1));
                    Faction faction3l = GetFactionFromResultsIndex(losers.ElementAt(2));

                    _feastLoser1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction1"), faction1l);
                    _feastLoser2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction2"), faction2l);
                    _feastLoser3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction3"), faction3l);

                    break;
            }

            // Draws, desyncs, service-unavailable results and one-sided results replace any
            // faction tint with a 0f hue on every layer. This runs after the switches, so it
            // overrides them.
            if (_drawOrDesync || winners.Count == 0 || losers.Count == 0)
            {
                _feastWinner1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction1"), 0f);
                _feastWinner2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction2"), 0f);
                _feastWinner3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_winnerfaction3"), 0f);

                _feastLoser1.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction1"), 0f);
                _feastLoser2.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction2"), 0f);
                _feastLoser3.SetMaskAndHue(new DataTexture("ui/portraits/matchover/feast_01_loserfaction3"), 0f);
            }


            // Applied to the loser layers only, after the masks are set.
            _feastLoser1.SetOffset(LOSER_FLAG_CROP_OFFSET_X, LOSER_FLAG_CROP_OFFSET_Y);
            _feastLoser2.SetOffset(LOSER_FLAG_CROP_OFFSET_X, LOSER_FLAG_CROP_OFFSET_Y);
            _feastLoser3.SetOffset(LOSER_FLAG_CROP_OFFSET_X, LOSER_FLAG_CROP_OFFSET_Y);

            // Black, stretched to the full screen and transparent, so it takes part in the scene
            // only as a timer and draws nothing visible.
            _fadeToBlack.AnchoredRect = AnchoredRect.CreateFixed(0, 0, Screen.Width, Screen.Height);
            _fadeToBlack.Color = Color.Black;
            _fadeToBlack.Stretch = true;
            _fadeToBlack.Opacity = 0f;

            AddChild(_fadeToBlack);
        }

        /// <summary>
        /// Builds the winner banner text and the heroic banner. Their groups start off-screen, and
        /// StartScene animates them in.
        /// </summary>
        void PrepPrimaryText()
        {
            List<int> winners = _result.GetWinners();

            string dispString;
            // Only DRAW uses the draw string. Desync and service-unavailable results fall through
            // to the winner checks and end up with an empty string when there are no winners.
            if (_result.GetLocalWinState() == GameResult.WinState.DRAW)
            {
                dispString = Localization.Get(LocString.GR_Draw);
            }
            else if (winners.Count == 0)
            {
                dispString = "";
            }
            else
            {
                Faction faction = GetFactionFromResultsIndex(winners[0]);
                // A team message is shown only for several winners in a PVP mission. Team is
                // shown plus one, so team 0 reads as "1". Other mission types name the first
                // winner's faction.
                if (winners.Count > 1 && _sessionManager.Session.Description.MissionType == SessionDescription.MissionTypes.PVP)
                {
                    dispString = Localization.Format(LocString.GR_TeamWins, (faction.Team + 1).ToString());
                }
                else
                {
                    dispString = Localization.Format(LocString.GR_PlayerWins, faction.Data.DisplayName);
                }
            }

            _winnerLabelGroup = new AnimatedGroup(Screen);
            _winnerLabelGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, Screen.Height + 300, 0, 250);
            AddChild(_winnerLabelGroup);

            // The text passed here is set again by ChangeWinnerLabelText, which also sizes the
            // label to it.
            _winnerName = new ImageLabel(Screen, new DataTexture("ui/portraits/matchover/matchovertextbg"), dispString, new Color(226, 176, 79), Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold90], true);


            // Must run after _winnerName exists, because it writes that label's text and
            // rectangle.
            ChangeWinnerLabelText(dispString);


            _winnerLabelGroup.AddChild(_winnerName);



            _heroicLabelGroup = new AnimatedGroup(Screen);
            _heroicLabelGroup.AnchoredRect = AnchoredRect.CreateTopAnchored(0, -300, 0, 250);
            AddChild(_heroicLabelGroup);

            string heroicCredit = Localization.Get(ArmadaData.LocString.HUD_HeroicAnimatedText);
            _heroicLabel = new ImageLabel(Screen, new DataTexture("ui/portraits/matchover/matchovertextbg"), heroicCredit, new Color(226, 176, 79), Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold90], true);
            _heroicLabel.Text = heroicCredit;
            Vector2 size = _heroicLabel.Label.Font.MeasureString(heroicCredit);
            // Centred and sized to the measured text plus 100 pixels of width, the same rule
            // ChangeWinnerLabelText uses for the winner label.
            _heroicLabel.AnchoredRect = AnchoredRect.CreateCentered((int)size.X + 100, (int)size.Y);

            _heroicLabelGroup.AddChild(_heroicLabel);

            ArmadaImage objective = new ArmadaImage(Screen, new DataTexture("atlas", "ui", "objective_main"), false);
            // Places the objective icon just left of the centred heroic label. With a 1920 screen,
            // 500-pixel text and a 64-pixel icon, x = 960 - 300 - 50 - 32 = 578, y = 25.
            objective.AnchoredRect = AnchoredRect.CreateTopLeftAnchored(Screen.Width / 2 - ((int)size.X + 100) / 2 - 50 - objective.ContentWidth / 2, 25, objective.ContentWidth, objective.ContentHeight);
            _heroicLabelGroup.AddChild(objective);
        }

        /// <summary>
        /// Sets the winner label text and resizes it: a measured width of 600 gives a centred box
        /// 700 wide and as tall as the text.
        /// </summary>
        private void ChangeWinnerLabelText(string dispString)
        {
            _winnerName.Text = dispString;

            Vector2 size = _winnerName.Label.Font.MeasureString(dispString);
            _winnerName.AnchoredRect = AnchoredRect.CreateCentered((int)size.X + 100, (int)size.Y);
        }

        /// <summary>
        /// Starts every tween of the sequence in one call. When HeroicAchieved is true, the heroic
        /// banner plays first and the portraits and end timer are pushed back by about 1.4 s. After
        /// 4.15 s plus that delay, the session is paused and the ending branch runs.
        /// </summary>
        void StartScene()
        {
            float delay = 0f;

            if (_result.HeroicAchieved)
                delay += 1.4000001f;

            foreach (AnimatedImage losePortrait in _losePortraits)
            {
                // Losers slide in from the right edge (x = Screen.Width) with a bounce, starting
                // 1.25 s after StartScene or 2.65 s when heroic. Each one turns visible on the
                // tween's first update.
                losePortrait.AnimateFrom(Screen.Width, losePortrait.Y, ENTER_TIME, DELAY + delay).Ease(UIUtils.EaseBounce).OnUpdate((float progress) =>
                {
                    losePortrait.Visible = true;
                })
                    .OnComplete(() =>
                    {
                        // After PORTRAIT_HOLD_TIME the portrait goes back to the right edge over
                        // EXIT_TIME, then hides.
                        losePortrait.AnimateTo(Screen.Width, losePortrait.Y, EXIT_TIME, PORTRAIT_HOLD_TIME).Ease(Ease.ExpoOut).OnComplete(() =>
                        {
                            losePortrait.Visible = false;
                        });
                    });
                losePortrait.ForceLayout();
            }

            foreach (AnimatedImage winPortrait in _winPortraits)
            {
                // Winners mirror the losers, entering from just past the left edge (x =
                // -ContentWidth) and leaving the same way.
                winPortrait.AnimateFrom(-winPortrait.ContentWidth, winPortrait.Y, ENTER_TIME, DELAY + delay).Ease(UIUtils.EaseBounce).OnUpdate((float progress) =>
                {
                    winPortrait.Visible = true;
                }).OnComplete(() =>
                {
                    winPortrait.AnimateTo(-winPortrait.ContentWidth, winPortrait.Y, EXIT_TIME, PORTRAIT_HOLD_TIME).Ease(Ease.ExpoOut).OnComplete(() =>
                    {
                        winPortrait.Visible = false;
                    });
                });
                winPortrait.ForceLayout();
            }

            // End timer. Without heroic it fires 4.15 s after StartScene, and with heroic at about
            // 5.55 s. The session is paused first in every branch.
            _fadeToBlack.Wait(4.15f + delay).OnComplete(() =>
            {
                _sessionManager.Session.SetPaused(true);
                // Campaign missions end here through the hub, with or without the leaderboard, so
                // they never reach FinishScene or OnComplete.
                if (_sessionManager.Session.Description.MissionType == SessionDescription.MissionTypes.CampaignMission)
                {
                    if (_leaderboard != null)
                    {
                        // Bounces the leaderboard from above the screen to the screen centre, then
                        // adds its button hints.
                        _leaderboard.AnimateTo((Screen.Width - _leaderboard.ContentWidth) / 2, (Screen.Height - _leaderboard.ContentHeight) / 2, HEROIC_HOLD_TIME, 0f).Ease(UIUtils.EaseBounceBig);
                        ButtonHint continueButton = new ButtonHint(Screen, Buttons.A, Localization.Get(LocString.CONTINUE), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, (button, gamepad) =>
                        {
                            // Continue sends the leaderboard back above the screen over 0.25 s,
                            // starts the fade back to the hub and clears the hints.
                            _leaderboard.AnimateTo((Screen.Width - _leaderboard.ContentWidth) / 2, -_leaderboard.ContentHeight - 100, 0.25f, 0f).Ease(UIUtils.EaseInHard);

                            FadeAndReturnToHub();
                            _leaderboard.ResetButtonHints();
                        });
                        // Continue also responds to B and Escape.
                        continueButton.SetAltButton(Buttons.B);
                        continueButton.SetAltKey(Keys.Escape);
                        _leaderboard.AddButtonHint(continueButton);

                        ButtonHint leaderboardDifficultyFilter = new ButtonHint(Screen, Buttons.Back, Localization.Get(ArmadaData.LocString.ArenaView_FilterLeaderboard), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.Minor, OnLeaderboardFilterHint);
                        leaderboardDifficultyFilter.SetAltKey(Keys.W);
                        _leaderboard.AddButtonHint(leaderboardDifficultyFilter);
                        _leaderboard.AddButtonHint(new ButtonHint(Screen, Buttons.LeftShoulder, Localization.Get(ArmadaData.LocString.ArenaView_PreviousPage), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollLeft, OnLeaderboardPageDown));
                        _leaderboard.AddButtonHint(new ButtonHint(Screen, Buttons.RightShoulder, Localization.Get(ArmadaData.LocString.ArenaView_NextPage), GUIManager.ButtonHintTextColor, AudioManager.ButtonStyle.ScrollRight, OnLeaderboardPageUp));
                    }
                    else
                    {
                        // Campaign without a leaderboard goes straight to the hub fade.
                        FadeAndReturnToHub();
                    }
                }
                else
                {
                    (Manager as GUIGame)?.ShowFade(1f);

                    // EnableFeast makes every layer visible at zero opacity, so the fade below
                    // starts from transparent.
                    EnableFeast();
                    _feastLoser1.Opacity = _feastLoser2.Opacity = _feastLoser3.Opacity = _feastWinner1.Opacity = _feastWinner2.Opacity = _feastWinner3.Opacity = _feast.Opacity = 0f;

                    // Only the background is tweened. Each update copies its opacity to the six
                    // layers, and the completion copies it once more before FinishScene moves on
                    // to OnComplete.
                    _feast.FadeIn(FEAST_FADE_IN_TIME).OnUpdate((float progress) =>
                    {
                        _feastLoser1.Opacity = _feastLoser2.Opacity = _feastLoser3.Opacity = _feastWinner1.Opacity = _feastWinner2.Opacity = _feastWinner3.Opacity = _feast.Opacity;
                    }).OnComplete(() =>
                    {
                        _feastLoser1.Opacity = _feastLoser2.Opacity = _feastLoser3.Opacity = _feastWinner1.Opacity = _feastWinner2.Opacity = _feastWinner3.Opacity = _feast.Opacity;
                        FinishScene();
                    });
                }
            });

            if (_result.HeroicAchieved)
            {
                // The heroic banner fades and bounces toward Screen.Height / 2 - 125, holds
                // HEROIC_HOLD_TIME, then drops below the screen and suppresses rumble.
                _heroicLabelGroup.FadeAndAnimateTo(1f, _heroicLabelGroup.X, Screen.Height / 2 - 125, DEFAULT_TITLE_FADE_DURATION, ENTER_TIME).Ease(UIUtils.EaseBounce).OnComplete(() =>
                {
                    _heroicLabelGroup.AnimateTo(_heroicLabelGroup.X, Screen.Height + 200, EXIT_TIME, HEROIC_HOLD_TIME)
                        .Ease(Ease.CubeIn)
                        .OnComplete(() =>
                        {
                            _sessionManager.SuppressRumble = true;
                        });
                    // When heroic, the winner banner waits HEROIC_HOLD_TIME after the heroic
                    // banner arrives; otherwise it starts right away.
                    _winnerLabelGroup.Wait(HEROIC_HOLD_TIME).OnComplete(() =>
                    {
                        AnimateWinnerLabelGroup();
                    });
                });
            }
            else
            {
                AnimateWinnerLabelGroup();
            }
        }

        /// <summary>
        /// Returns to the hub through the GUIGame when the manager is one; otherwise it switches
        /// the game state straight to the shell.
        /// </summary>
        private void FadeAndReturnToHub()
        {
            // Add a short delay so players can see what happened before the screen fades out.
            (Manager as GUIGame)?.ShowFade(1f);
            // _feast's Wait tween serves only as a 1.3 s timer here.
            _feast.Wait(1.3f).OnComplete(() =>
            {
                GUIGame guiGame = Manager as GUIGame;
                if (guiGame != null)
                {
                    guiGame.ReturnToHub();
                }
                else
                {
                    Manager.GameManager.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
                }
            });
        }

        /// <summary>
        /// Raises the winner banner to Screen.Height - 250 after 1.45 s, holds PORTRAIT_HOLD_TIME,
        /// sends it back to Screen.Height + 300, then hides the label and suppresses rumble.
        /// </summary>
        private void AnimateWinnerLabelGroup()
        {
            _winnerLabelGroup.AnimateTo(_winnerLabelGroup.X, Screen.Height - 250, ENTER_TIME, 1.45f).Ease(UIUtils.EaseBounce).OnComplete(() => { }).OnComplete(() =>
            {
                _winnerLabelGroup.AnimateTo(_winnerLabelGroup.X, Screen.Height + 300, EXIT_TIME, PORTRAIT_HOLD_TIME).OnComplete(() =>
                {
                    _winnerName.Visible = false;
                    _sessionManager.SuppressRumble = true;
                });
            });
        }

        /// <summary>
        /// Shows the background and all six layers at zero opacity; StartScene's fade then raises
        /// them together.
        /// </summary>
        void EnableFeast()
        {
            _feast.Visible = true;
            _feastLoser1.Visible = _feastLoser2.Visible = _feastLoser3.Visible = _feastWinner1.Visible = _feastWinner2.Visible = _feastWinner3.Visible = true;
            _feast.Opacity = _feastLoser1.Opacity = _feastLoser2.Opacity = _feastLoser3.Opacity = _feastWinner1.Opacity = _feastWinner2.Opacity = _feastWinner3.Opacity = 0f;
        }

        /// <summary>
        /// Lets OnComplete run at most once, even if the feast fade completes more than once.
        /// </summary>
        void FinishScene()
        {
            if (!_completeDone)
            {
                _completeDone = true;
                OnComplete();
            }
        }

        /// <summary>
        /// StartScene is started from the first Update after Show rather than from Show itself.
        /// </summary>
        public override void Update(float _fElapsedTime)
        {
            base.Update(_fElapsedTime);

            if (_shouldStartAnimation)
            {
                // The flag is cleared before StartScene so the sequence is not started again on
                // later frames.
                _shouldStartAnimation = !_shouldStartAnimation;
                StartScene();
            }
        }

        /// <summary>
        /// Only raises the flag; the animation starts on the next Update.
        /// </summary>
        public override Tween Show()
        {
            _shouldStartAnimation = true;
            return base.Show();
        }

        public override Tween Hide()
        {
            return base.Hide();
        }

        /// <summary>
        /// Handles the end of a non-campaign match. A desync goes to the shell with the desync
        /// message. Any other result plays post-match music, stops the session if there is one, and
        /// pushes the arena overlay (ranked) or the graph overlay.
        /// </summary>
        private void OnComplete()
        {
            if (_result.GetLocalWinState() == GameResult.WinState.DESYNC)
            {
                Manager.GameManager.StateShell.TransitionToDesyncMessage();
                // Returns right after the state switch, so the desync branch plays no music and
                // pushes no overlay.
                Screen.Game.GameStateMgr.SwitchState(Manager.GameManager.StateShell);
            }
            else
            {
                Singleton<MusicManager>.Use.PlayScore(MusicManager.ScoreEvents.PostMatch);
                if (_sessionManager != null && _sessionManager.Session != null)
                {
                    // Checks for a null manager and session, because the session may already be
                    // gone when this runs.
                    _sessionManager.Session.Stop();
                }
                if(_isRanked)
                {
                    Manager.Push(_arenaOverlay);
                }
                else
                {
                    Manager.Push(_graphOverlay);
                }

                // A service-unavailable result sets the shell to return to the main menu and
                // pushes an error message after the overlay, so the message sits on top of it.
                if (_result.GetLocalWinState() == GameResult.WinState.SERVICE_UNAVAILABLE)
                {
                    Manager.GameManager.StateShell.ReturnTo(ScreenMainMenu.Menu.Main);

                    ScreenMessage<ArmadaMenuManager> serviceUnavailableMessageScreen = new ScreenMessage<ArmadaMenuManager>(Manager,
                        Localization.Get(ArmadaData.LocString.RESULTS_ServiceUnavailable), PaneStyle.Error, () => { });
                    Manager.Push(serviceUnavailableMessageScreen);
                }
            }
        }

        /// <summary>
        /// These three handlers are registered only when _leaderboard exists; they switch its
        /// filter and move between its pages.
        /// </summary>
        private void OnLeaderboardFilterHint(Button btn, int gp)
        {
            _leaderboard.ChangeLeaderboardFilter();
        }

        private void OnLeaderboardPageUp(Button btn, int gp)
        {
            _leaderboard.NextPage();
        }

        private void OnLeaderboardPageDown(Button btn, int gp)
        {
            _leaderboard.PreviousPage();
        }
    }
}
