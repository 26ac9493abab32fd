/*
 * Shows one page of arena leaderboard entries in a list, with a header row, a title and a
 * no-entries label. Every paging, board or filter change goes through RequestLeaderboardScores,
 * which sets IsLoading and asks PlatformLeaderboard for a range of entries. The reply arrives
 * through the static DownloadScoresHandler event in OnScoresDownloaded, which clears IsLoading,
 * fills rows through Refresh and rewrites the title. While IsLoading is true every public change
 * request is ignored, so only one download is pending at a time. The all-time board is paged by
 * the server; the standings board is fetched whole and paged locally.
 */
using System.Collections.Generic;
using System;
using GuiPanel = Glide.Tweener<float>;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using ArmadaData;
using NuclearWinter.UI;
using ListViewStyle = NuclearWinter.UI.ListView.ListViewStyle;

using GalaxyCSharp;
using Armada.GUI.Widgets;

using Armada.Network;
using static Armada.Network.PlatformLeaderboard;


namespace Armada
{
	public class ArenaLeaderboardWidget : AnimatedGroup
	{
		public Leaderboard CurrentLeaderboard = Leaderboard.Standings;
		public LBFilter CurrentLBFilter = LBFilter.Global;
		/// <summary>
		/// Platform id of the board last requested; null when the platform has not provided that
		/// id, in which case no download is started.
		/// </summary>
		private LeaderboardId? _currentLeaderboard;

		ArmadaImage _background;
		ArmadaImage _overlay;
		ListView _scoresView;
		ImageLabel _leaderboardTitle;
		Label _noScoresLabel;

		/// <summary>
		/// Zero-based page index; LoadingTitleText resets it to 0 whenever the board or filter
		/// changes.
		/// </summary>
		private int _currentPage = 0;
		private const int ITEMS_PER_PAGE = 10;
		public const int MAX_ROWS = ITEMS_PER_PAGE;
		public bool IsLoading { get; private set; } = false;

		public ArenaLeaderboardWidget(Screen screen) : base(screen)
		{
			// Subscribed before the first request so the reply is not missed; the static event
			// holds a reference to this widget until OnDispose unsubscribes, so the owner must
			// call OnDispose.
			PlatformLeaderboard.DownloadScoresHandler += OnScoresDownloaded;

			CanFocus = false;
			Layout();
			RequestLeaderboardScores();
		}

		public void OnDispose()
		{
			PlatformLeaderboard.DownloadScoresHandler -= OnScoresDownloaded;
		}

		private void Layout()
		{
			_background = new ArmadaImage(Screen, "ui/menus/arena_playerlist");
			_background.AnchoredRect = AnchoredRect.CreateFixed(0, 100, _background.ContentWidth, _background.ContentHeight);

			_overlay = new ArmadaImage(Screen, "ui/menus/arena_playerlist_overlay");
			// The overlay takes the background's size so both images cover the same area.
			_overlay.AnchoredRect = AnchoredRect.CreateFixed(0, 100, _background.ContentWidth, _background.ContentHeight);

			// The background is added first and the overlay last, so the overlay draws above the
			// header, the rows and the label.
			AddChild(_background);

			_scoresView = new ListView(Screen);
            Color color = GUIManager.MenuTextColor;
			var leaderboardTitle = string.Empty;
			if (CurrentLeaderboard == Leaderboard.AllTime)
			{
				leaderboardTitle = Localization.Format(LocString.Leaderboard_AllTime, 6.ToString());
			}
			else if (CurrentLeaderboard == Leaderboard.Standings)
			{
				leaderboardTitle = Localization.Get(LocString.Leaderboard_Standings);
			}

			_leaderboardTitle = new ImageLabel(Screen, new DataTexture("ui/menus/button_woodbg1"), leaderboardTitle, GUIManager.GameTextColor, Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24], false);
			// The title box is sized to twice the width of the board name it was built with,
			// before LoadingTitleText swaps the text to the loading string.
			_leaderboardTitle.AnchoredRect = AnchoredRect.CreateTopCentered(35, _leaderboardTitle.ContentWidth * 2, _leaderboardTitle.ContentHeight);
			LoadingTitleText();
			AddChild(_leaderboardTitle);



			// Column captions live in a separate list because the scores list hides its own
			// headers.
			var header = new ListView(Screen);
			header.AnchoredRect = AnchoredRect.CreateFull(35, 115, 35, 40);

			header.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_LBPlace),
				color,
				100,
				NuclearWinter.UI.Anchor.Center
			);
			header.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_LBRank),
				color,
				100,
				NuclearWinter.UI.Anchor.Center
			);
			header.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_LBName),
				color,
				642,
				NuclearWinter.UI.Anchor.Center
			);
			AddChild(header);



			// Cols
			_scoresView.AddColumn(
				String.Empty,
                color,
				100,
				NuclearWinter.UI.Anchor.Center
			);
			_scoresView.AddColumn(
				String.Empty,
                color,
				100,
				NuclearWinter.UI.Anchor.Center
			);
			_scoresView.AddColumn(
				String.Empty,
                color,
				675,
				NuclearWinter.UI.Anchor.Fill
			);
			_scoresView.AnchoredRect = AnchoredRect.CreateFixed(35, 175, 875, 424);
			_scoresView.Style = Screen.Style.ListViewStyle;
			_scoresView.TextColor = GUIManager.MenuTextColor;
			_scoresView.MergeColumns = false;
			_scoresView.DisplayColumnHeaders = false;
			_scoresView.ShowFocusedHighlight = false;
			_scoresView.CanFocus = false;
			_scoresView.CanHover = false;
			_scoresView.Scrollbar.Visible = false;

			_noScoresLabel = new Label(
				Screen,
				Localization.Get(LocString.MM_Arena_NoLeaderboardEntries),
				NuclearWinter.UI.Anchor.Center
			);
			_noScoresLabel.AnchoredRect = AnchoredRect.CreateCentered(550, 80);
			_noScoresLabel.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular22];
            _noScoresLabel.BaseColor = _noScoresLabel.Color = GUIManager.MenuTextColor;
			// Starts visible so the empty list shows this message until a reply with rows arrives.
			_noScoresLabel.Visible = true;

			AddChild(_scoresView);
			AddChild(_noScoresLabel);

			AddChild(_overlay);
		}

		protected internal override void UpdateContentSize()
		{
			// Fixed size rather than measured from the children.
			ContentWidth = 930;
            ContentHeight = 700;
		}

		public void NextPage()
		{
			if (IsLoading)
				return;

			// A page with fewer than MAX_ROWS rows is taken as the last one, so paging forward
			// stops there.
			if(_scoresView.Rows.Count < MAX_ROWS)
			{
				// Can't go to the next page.
				return;
			}

			_currentPage++;
			RequestLeaderboardScores();
		}

		public void ChangeLeaderboard()
		{
			if (IsLoading)
				return;

			// Steps through the board enum and wraps to Standings on reaching the NUM_TIME_SCALES
			// sentinel.
			CurrentLeaderboard++;
			if (CurrentLeaderboard == Leaderboard.NUM_TIME_SCALES)
				CurrentLeaderboard = Leaderboard.Standings;

			LoadingTitleText();
			RequestLeaderboardScores();
		}

		private void LoadingTitleText()
		{
			// Because the page is reset here, switching board or filter starts again at the first
			// page; the title keeps the loading text until OnScoresDownloaded replaces it.
			_leaderboardTitle.Text = Localization.Get(LocString.LOAD_Loading);
			_currentPage = 0;
		}

		public void ChangeLeaderboardFilter()
		{
			if (IsLoading)
				return;

			// Same wrap as ChangeLeaderboard, with NUM_LB_SCOPES bringing the filter back to
			// Global.
			CurrentLBFilter++;
			if (CurrentLBFilter == LBFilter.NUM_LB_SCOPES)
				CurrentLBFilter = LBFilter.Global;

			LoadingTitleText();
			RequestLeaderboardScores();
		}

		public void PreviousPage()
		{
			if (IsLoading)
				return;

			var prevPage = _currentPage;
			// Clamped at 0, so on the first page nothing changes and no request is sent.
			_currentPage = Math.Max(0, _currentPage - 1);
			if(prevPage > _currentPage)
			{
				RequestLeaderboardScores();
			}
		}

		/// <summary>
		/// AllTime pages are fetched from the server, for example page 2 asks for 21 to 31.
		/// Standings always fetches entries 1 to 1000 and is paged locally in Refresh. IsLoading is
		/// cleared again when the id is not resolved yet, so a later request can retry.
		/// </summary>
		public void RequestLeaderboardScores()
		{
			if (IsLoading)
				return;

			// A local copy, so the standings case can send Global while CurrentLBFilter, which
			// Refresh still reads, stays Me.
			var filter = CurrentLBFilter;
			IsLoading = true;
			var start = _currentPage * ITEMS_PER_PAGE + 1;
			var end = (_currentPage + 1) * ITEMS_PER_PAGE + 1;
			if(CurrentLeaderboard == Leaderboard.AllTime)
			{
				_currentLeaderboard = AllTimeLBId;
			}
			else
			{
				_currentLeaderboard = HourlyStandingsLBId;
				start = 1;
				end = 1000;
			}

			if (_currentLeaderboard == null)
			{
				IsLoading = false;
				return;
			}

			// With the Me filter the all-time window moves both bounds down by five; the standings
			// board is requested with the Global filter and Refresh finds the player in the full
			// list instead.
			if (CurrentLBFilter == LBFilter.Me)
			{
				if (CurrentLeaderboard == Leaderboard.AllTime)
				{
					// We want 5 on either side.
					start -= 5;
					end -= 5;
				}
				else
				{
					filter = LBFilter.Global;
				}
			}

			// The cast unwraps the id, which the check above has shown is not null.
			PlatformLeaderboard.DownloadScores((LeaderboardId)_currentLeaderboard, filter, start, end);
		}

		private void Refresh(PlayerStats[] scores)
		{
			// Rows are cleared first, so the early return below leaves the list empty.
			_scoresView.Rows.Clear();
			if (scores != null)
			{
				var validScores = new List<PlayerStats>();
				foreach(var score in scores)
				{
					// Entries that do not count for the current day on this board are dropped
					// before sorting.
					if (MatchmakingStats.IsScoreForToday(score.Score, CurrentLeaderboard))
					{
						validScores.Add(score);
					}
				}
                // Sorted with the highest decoded score first, so on standings a list index is the
                // place minus one.
                validScores.Sort(CompareScoresRegardlessOfDate);

				int userStandingIndex = 5; //Default to somewhere super high up rank wise.
				if(CurrentLBFilter == LBFilter.Me)
				{
					// On the all-time board the player counts as found even when the name is
					// absent; on standings a missing player leaves the list empty and shows the
					// no-entries label.
					bool foundUser = CurrentLeaderboard == Leaderboard.AllTime;
					if(CurrentLeaderboard != Leaderboard.AllTime)
					{
						userStandingIndex = 1000; //Default to somewhere super low down rank wise.
					}
					for (int i = 0, cnt = validScores.Count; i < cnt; i++)
					{
						var s = validScores[i];
						// Matched by exact name against the active platform user; the first match
						// wins.
						if(s.Name.Equals(PlatformManager.Use.GetActiveUser().Name))
						{
							userStandingIndex = i;
							foundUser = true;
							break;
						}
					}
					if(!foundUser)
					{
						_noScoresLabel.Visible = _scoresView.Rows.Count > 0 ? false : true;
						return;
					}
				}

				if (CurrentLeaderboard == Leaderboard.AllTime)
				{
					// All-time rows show the server's rank rather than a position in the sorted
					// list.
					validScores.ForEach(s => {
						_scoresView.AddRow(
							new List<string>(3)
							{
								s.Rank.ToString(),
								MatchmakingStats.DecodeScore(s.Score, CurrentLeaderboard).ToString(),
								s.Name
							}
						);
					});
				}
				else
				{
					// Local paging of the standings list: page 1 shows indices 10 to 19, cut short
					// at the end of the list.
					var initial = _currentPage * ITEMS_PER_PAGE;
					var end = (_currentPage + 1) * ITEMS_PER_PAGE;
					var endBound = Math.Min(end, validScores.Count);
					for (int i = initial; i < endBound; i++)
					{
						var s = validScores[i];
						// Under the Me filter the first column is the distance to the player: with
						// the player at index 3, index 1 shows "+2", index 3 shows "0" and index 5
						// shows "-2"; otherwise it is the one-based position i+1.
						_scoresView.AddRow(
							new List<string>(3)
							{
							// Yeah, I know it'd be reverse rank, but gotta show cyrborgs all the same rank.
							CurrentLBFilter == LBFilter.Me && userStandingIndex - i > 0 ? ("+" + (userStandingIndex - i).ToString()) : ( CurrentLBFilter == LBFilter.Me ? (userStandingIndex - i).ToString() : (i+1).ToString()), 
							MatchmakingStats.DecodeScore(s.Score, CurrentLeaderboard).ToString(),
							s.Name
							}
						);
					};
				}
			}
			_noScoresLabel.Visible = _scoresView.Rows.Count > 0 ? false : true;
		}

		private static int CompareScoresRegardlessOfDate(PlayerStats s1, PlayerStats s2)
		{
			// Subtracting s1 from s2 puts higher scores first; both are decoded as standings
			// scores whatever board is shown.
			return MatchmakingStats.DecodeScore(s2.Score, Leaderboard.Standings) - MatchmakingStats.DecodeScore(s1.Score, Leaderboard.Standings);
		}

		//For testing.
		#pragma warning disable
		public void RefreshWithFakeData()
		{
			_scoresView.Rows.Clear();
			_leaderboardTitle.Text = "Fake Global LB";
			var names = new string[] {
				"WWWWWWWWWWWWWWWWWWWWWWWWWWWWWWWW",
				"[PC] AmazinglyCreativeName1",
				"RandomPSNUser",
				"TotallyCoolPlayerOnPSN",
				"[PC] IWishIHadThisGameOnPS4",
				"[PC] wwwwwww_WWWWW",
				"NoRepro",
				"WontFix",
				"NeedsReview",
				"IAmAnotherPSNPlayer",
			};

			// Row i gets 10^(i-1) as place and a shifted value as score, for example i = 1 gives 1
			// and Math.Abs(-2 << 9) = 1024.
			for (var i = 1; i < 11; i++)
			{
				_scoresView.AddRow(
					 new List<string>(3)
					   {
					   Math.Pow(10, i-1).ToString(),
					   Math.Abs((~i) << (10-i)).ToString(),
					   names[i-1]
					   }
				);
			}
		}

		private void OnScoresDownloaded(object sender, DownloadScoresEvent scores)
		{
			// Cleared first so the next request is accepted even when this reply is empty.
			IsLoading = false;
			// An empty reply clears the list directly instead of passing through Refresh.
			if (scores.EntryCount > 0)
			{
				Refresh(scores.Entries);
			}
			else
			{
				_scoresView.Rows.Clear();
				_noScoresLabel.Visible = true;
			}

			var title = String.Empty;
			if(CurrentLeaderboard == Leaderboard.AllTime)
			{
				title = Localization.Format(LocString.Leaderboard_AllTime, 6.ToString());
			}
			else if (CurrentLeaderboard == Leaderboard.Standings)
			{
				title = Localization.Get(LocString.Leaderboard_Standings);
			}

			// The title joins the board name and the filter's localized name with " - ".
			_leaderboardTitle.Text = String.Format("{0} - {1}", title, Localization.Get(CurrentLBFilter));
		}
	}
}
