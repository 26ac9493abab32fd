/*
 * Shows one mission's leaderboard as pages of ten rows (rank, time, food and name), with a filter
 * that cycles through the leaderboard scopes. Loading runs in two asynchronous steps. Refresh
 * looks the leaderboard up by the mission's save key, and OnFindLeaderboard stores the id and
 * calls RequestLeaderboardScores, which starts a download. OnScoresDownloaded fills the list when
 * the download ends. IsLoading blocks overlapping downloads, and the _refresh flag lets a mission
 * change made during a download restart the lookup once that download has finished. The download
 * handler is registered in the constructor and removed in Dispose.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NuclearWinter.UI;
using NuclearWinter;
using ArmadaData;
using ArmadaDebug;
using Armada.Graphics;
using Armada.Network;
//alias
#endregion

namespace Armada
{
	public class StoryModeLeaderboardWidget : AnimatedGroup
	{
		public SessionDescription _sessionDescription;

		/// <summary>
		/// Starts as Global and is advanced by ChangeLeaderboardFilter.
		/// </summary>
		public PlatformLeaderboard.LBFilter CurrentLBFilter;

		/// <summary>
		/// Stays null until OnFindLeaderboard succeeds, and RequestLeaderboardScores does nothing
		/// while it is null.
		/// </summary>
		private LeaderboardId? _currentLeaderboard = null;

		public const int MAX_ROWS = 10;

		private ArmadaImage _background;
		private ArmadaImage _overlay;

		private ListView _scoresView;
		private Armada.GUI.Widgets.ImageLabel _leaderboardTitle;
		private Armada.GUI.Widgets.ImageLabel _lastScore;
		private Label _noScoresLabel;

		private int _currentPage;

		public bool IsLoading { get; private set; }

		/// <summary>
		/// Set by SetMission and consumed by Refresh, so a mission change made while a download is
		/// pending is applied after OnScoresDownloaded runs.
		/// </summary>
		private bool _refresh;

		/// <summary>
		/// Time values are in hundredths of a second, as shown by the tick conversion in Layout and
		/// Refresh.
		/// </summary>
		private int _time;
		private int _score;
		private bool _showLastScore;

		const int ITEMS_PER_PAGE = 10;

		public StoryModeLeaderboardWidget(Screen screen, SessionDescription mission, bool showLastScore, int time = 0, int score = 0)
			: base(screen)
		{
			_sessionDescription = mission;
			CurrentLBFilter = PlatformLeaderboard.LBFilter.Global;

			// This subscription stays in place until Dispose is called.
			PlatformLeaderboard.DownloadScoresHandler += OnScoresDownloaded;

			_time = time;
			_score = score;
			_showLastScore = showLastScore;

			CanFocus = false;

			// Layout must run before Refresh, because the download callbacks write to the list
			// view and the title that Layout creates.
			Layout();

			Refresh();
		}

		public void Dispose()
		{
			PlatformLeaderboard.DownloadScoresHandler -= OnScoresDownloaded;
		}

		public void SetMission(SessionDescription mission)
		{
			_sessionDescription = mission;
			_refresh = true;
			// The title is updated at once to show the new mission name and the current filter.
			this._leaderboardTitle.Text =
				string.Format("{0} - {1}",
					 Localization.Get(_sessionDescription.Name, ""),
					 Localization.Get<PlatformLeaderboard.LBFilter>(CurrentLBFilter, ""));

			// While a download is running, the new mission is picked up through _refresh in
			// OnScoresDownloaded.
			if (!IsLoading)
			{
				Refresh();
			}
		}

		/// <summary>
		/// Resets to the first page and clears the pending flag before the lookup, so the lookup it
		/// starts is the one that satisfies the flag.
		/// </summary>
		private void Refresh()
		{
			_currentPage = 0;
			_refresh = false;
			// if found, will call OnFindLeaderboard
			PlatformLeaderboard
				.FindLeaderboard(_sessionDescription.SaveKey.ToString(), OnFindLeaderboard);
		}


		private void Layout()
		{
			_background = new ArmadaImage(this.Screen, "ui/menus/arena_playerlist", false);
			_background.AnchoredRect = AnchoredRect.CreateFixed(0, 100, _background.ContentWidth, _background.ContentHeight);


			_overlay = new ArmadaImage(this.Screen, "ui/menus/arena_playerlist_overlay", false);
			_overlay.AnchoredRect = AnchoredRect.CreateFixed(0, 100, _background.ContentWidth, _background.ContentHeight);			

			AddChild(_background);
			_scoresView = new ListView(this.Screen);


			Color color = GUIManager.MenuTextColor;

			string missionName = "";

			// The title is first sized from the mission name, at twice its measured width, and the
			// text is then replaced by the loading text.
			missionName = Localization.Get(_sessionDescription.Name, "");
			// title
			_leaderboardTitle = new Armada.GUI.Widgets.ImageLabel(this.Screen, new DataTexture("ui/menus/button_woodbg1"),
													missionName, GUIManager.GameTextColor, this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28]);
			_leaderboardTitle.Label.UseEllipsis = false;

			_leaderboardTitle.AnchoredRect = AnchoredRect.CreateTopCentered(35, _leaderboardTitle.ContentWidth * 2, _leaderboardTitle.ContentHeight);

			LoadingTitleText();
			AddChild(_leaderboardTitle);
			

			var columnHeader = new ListView(this.Screen);
			// The header ListView carries only the column captions, while _scoresView has empty
			// captions and matching widths below it.
			columnHeader.AnchoredRect = AnchoredRect.CreateFull(35, 115, 35, 40);
			columnHeader.AddColumn(Localization.Get(ArmadaData.LocString.ArenaView_LBPlace, ""), color, 100, Anchor.Center);
			columnHeader.AddColumn(Localization.Get(ArmadaData.LocString.HUD_Time, ""), color, 100, Anchor.Center);
			columnHeader.AddColumn(Localization.Get(ArmadaData.LocString.HUD_Food, ""), color, 100, Anchor.Center);
			columnHeader.AddColumn(Localization.Get(ArmadaData.LocString.ArenaView_LBName, ""), color, 542, Anchor.Center);
			AddChild(columnHeader);


			_scoresView.AddColumn(string.Empty, color, 100, Anchor.Center);
			_scoresView.AddColumn(string.Empty, color, 100, Anchor.Center);
			_scoresView.AddColumn(string.Empty, color, 100, Anchor.Center);
			// The 575 width differs from the header's 542 because this column uses Anchor.Fill.
			_scoresView.AddColumn(string.Empty, color, 575, Anchor.Fill);
			_scoresView.AnchoredRect = AnchoredRect.CreateFixed(35, 175, 875, 424);
			_scoresView.Style = this.Screen.Style.ListViewStyle;
			_scoresView.TextColor = GUIManager.MenuTextColor;
			_scoresView.MergeColumns = false;
			_scoresView.DisplayColumnHeaders = false;
			_scoresView.ShowFocusedHighlight = false;
			_scoresView.CanFocus = false;
			_scoresView.CanHover = false;
			_scoresView.Scrollbar.Visible = false;
			

			_noScoresLabel = new Label(this.Screen, Localization.Get(LocString.MM_Arena_NoLeaderboardEntries, ""), Anchor.Center);
			_noScoresLabel.AnchoredRect = AnchoredRect.CreateCentered(550, 80);
			_noScoresLabel.Font = this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold33];
			_noScoresLabel.BaseColor = _noScoresLabel.Color = GUIManager.MenuTextColor;
			// The label starts visible and is hidden only once a download returns rows.
			_noScoresLabel.Visible = true;

			if(_showLastScore)
			{
				// Converts hundredths of a second to ticks (×10 ms × 10000 ticks per ms). For
				// example, 6543 becomes 65430 ms, shown as 1:05.43.
				string time = new TimeSpan(_time * 10L * 10000L).ToString(@"m\:ss\.ff", System.Globalization.CultureInfo.InvariantCulture);
				string score = _score.ToString();
				_lastScore = new Armada.GUI.Widgets.ImageLabel(this.Screen, new DataTexture("ui/menus/button_woodbg1"),
														Localization.Get(ArmadaData.LocString.HUD_Time, "") + ": " + time + " " + Localization.Get(ArmadaData.LocString.HUD_Food, "") + ": " + score, 
														GUIManager.GameTextColor, this.Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormBold28]);
				_lastScore.Label.UseEllipsis = false;
				_lastScore.AnchoredRect = AnchoredRect.CreateTopCentered(-25, _lastScore.ContentWidth * 2, _lastScore.ContentHeight);
				AddChild(_lastScore);
			}

			// The background is added first and the overlay last, with the list and the no-scores
			// label in between.
			AddChild(_scoresView);
			
			AddChild(_noScoresLabel);
			AddChild(_overlay);
		}
		protected internal override void UpdateContentSize()
		{
			ContentWidth = 930;
			ContentHeight = 700;
		}
		private void LoadingTitleText()
		{
			_leaderboardTitle.Text = Localization.Get(LocString.LOAD_Loading, "");
			_currentPage = 0;
		}

		public void ChangeLeaderboardFilter()
		{
			if (IsLoading)
				return;

			// Steps to the next enum value and wraps back to Global on reaching the NUM_LB_SCOPES
			// count.
			CurrentLBFilter = (PlatformLeaderboard.LBFilter)(((int)CurrentLBFilter + 1));
			if (CurrentLBFilter == PlatformLeaderboard.LBFilter.NUM_LB_SCOPES)
				CurrentLBFilter = PlatformLeaderboard.LBFilter.Global;

			LoadingTitleText();
			RequestLeaderboardScores();
		}

		public void NextPage()
		{
			if (IsLoading)
				return;

			// A page with fewer than MAX_ROWS rows is treated as the last one, so paging stops
			// there.
			if (_scoresView.Rows.Count < MAX_ROWS)
				return;

			_currentPage++;
			RequestLeaderboardScores();
		}

		public void PreviousPage()
		{
			if (IsLoading)
				return;

			int prevPage = _currentPage;
			// The page is clamped at 0, and a request is made only if the page actually went down.
			_currentPage = Math.Max(0, _currentPage - 1);
			if (prevPage > _currentPage)
				RequestLeaderboardScores();
		}

		public void RequestLeaderboardScores()
		{
		
			if (!_currentLeaderboard.HasValue)
			{
				return;
			}

			// A mission change that is still pending restarts the leaderboard lookup instead of
			// downloading scores for the old leaderboard.
			if (_refresh)
            {
				Refresh();
				return;
            }

			if (!IsLoading)
			{
				// Set before the request and cleared only in OnScoresDownloaded.
				IsLoading = true;
				if(_currentLeaderboard.HasValue)
				{
					// Ranks are 1-based, so page 0 gives 1 and 11 and page 1 gives 11 and 21.
					int pageStart = _currentPage * ITEMS_PER_PAGE + 1;
					int pageEnd = (_currentPage + 1) * ITEMS_PER_PAGE + 1;

					if (CurrentLBFilter == PlatformLeaderboard.LBFilter.Me)
					{
						// For the Me filter the range is moved five places earlier, so page 0
						// becomes -4 to 6.
						pageStart -= 5;
						pageEnd -= 5;
					}
					PlatformLeaderboard.DownloadScores(_currentLeaderboard.Value, CurrentLBFilter, pageStart, pageEnd);
				}
			}
		}
		/// <summary>
		/// Details[0] is the time in hundredths of a second and Details[1] fills the food column. A
		/// null array leaves the list empty and shows the no-scores label.
		/// </summary>
		void Refresh(PlayerStats[] scores)
        {
			_scoresView.Rows.Clear();

			if (scores != null)
			{
				foreach (var entry in scores)
				{
					_scoresView.AddRow(new List<string>()
					{
						entry.Rank.ToString(),
						new TimeSpan(entry.Details[0] * 10L * 10000L).ToString(@"m\:ss\.ff", System.Globalization.CultureInfo.InvariantCulture),
						entry.Details[1].ToString(),
						entry.Name
					});
				}
			}

			_noScoresLabel.Visible = _scoresView.Rows.Count <= 0;
		}

		public void RefreshWithFakeData()
		{
			_scoresView.Rows.Clear();
			_leaderboardTitle.Text = "Fake Global LB";
			string[] names = { "WWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWW", "[PC] AmazinglyCreativeName1", "RandomPSNUser", "TotallyCoolPlayerOnPSN", "[PC] IWishIHadThisGameOnPS4", "[PC] wwwwwww_WWWWW", "NoRepro", "WontFix", "NeedsReview", "IAmAnotherPSNPlayer" };
			// Adds ten rows from generated numbers. For i = 1 this gives 10^0 = 1 and |~1 << 9| =
			// |-2 × 512| = 1024.
			for (int i = 1; i < 11; i++)
			{
				_scoresView.AddRow(new List<string>()
				{
					Math.Pow(10,(i-1)).ToString(),
                    Math.Abs(~i << (10 - i)).ToString(),
                    names[i-1]
                });
			}
		}

		/// <summary>
		/// On success it stores the id and starts the first score download. On failure it only
		/// logs, so the list stays as it was.
		/// </summary>
		private void OnFindLeaderboard(LeaderboardId result, bool failure)
		{
			if (!failure)
			{
				DebugTools.Write("Found AllTime leaderboards.", DebugTools.Categories.None, DebugTools.Importance.INFO);
				_currentLeaderboard = result;
				RequestLeaderboardScores();
			}
			else
			{
				DebugTools.Warn("SteamLeaderboard.OnFindLeaderboard failed with some IO error.", DebugTools.Categories.None);
			}
		}
		void OnScoresDownloaded(object sender, DownloadScoresEvent scores)
		{
			IsLoading = false;

			// With no entries the rows are cleared and the no-scores label is shown.
			if (scores.EntryCount > 0)
			{
				Refresh(scores.Entries);
			}
			else
			{
				// No entries came back: show the "no entries" message
				_scoresView.Rows.Clear();
				_noScoresLabel.Visible = true;
			}

			this._leaderboardTitle.Text =
			string.Format("{0} - {1}",
					 Localization.Get(_sessionDescription.Name, ""),
					 Localization.Get<PlatformLeaderboard.LBFilter>(CurrentLBFilter, ""));

			// Applies a SetMission call that arrived during this download.
			if (_refresh)
				Refresh();
		}
	}
}
