/*
 * Shows arena statistics in two lists: a one-row summary of the player's total wins and, for each
 * valid deck unit, the player's pick and win rates beside global rates over the last
 * statHistoryDays days. The constructor registers a one-time listener for the global stats refresh
 * and then requests it, so Layout builds both lists only after that event. UpdateLobbyList then
 * fills them from PlatformStats through the two GetStat overloads, one reading stats by type and
 * one looking a unit's stat up by name.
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

using Armada.Network;

namespace Armada
{
	public class ArenaStatsWidget : AnimatedGroup
	{
		ListView _statList;
		ListView _unitList;
		/// <summary>
		/// Days of global history both requested and read back for the global columns.
		/// </summary>
		const int statHistoryDays = 14;

		public ArenaStatsWidget(Screen screen) : base(screen)
		{
			ContentWidth = 1050;
			ContentHeight = 800;

			// The listener is attached before the request so the refresh is not missed; until it
			// fires the widget has no lists.
			PlatformStats.Use.GlobalStatsRefreshed.ListenOnce(OnStatsRefreshed);
			PlatformStats.Use.RequestGlobalStats(statHistoryDays);
		}

		private void OnStatsRefreshed(object sender, EventArgs e)
		{
			Layout();
		}

		protected void Layout()
		{
			// One style instance is shared by both lists.
			var style = new ListViewStyle
			{
				RowHeight = 30,
				RowSpacing = 0,
				CellHorizontalPadding = 10,
				IndicatorHorizontalSpacing = 10,
				IndicatorVerticalPadding = 10,
				ListViewFrameCornerSize = 10,
				CellCornerSize = 10,
				NewRowFrameCornerSize = 10,
				RowFont = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular24]
			};

			_statList = new ListView(Screen);
			
			_unitList = new ListView(Screen);

            Color color = GUIManager.MenuTextColor;
            _statList.AddColumn(
				"Stat",
                color,
				250,
				NuclearWinter.UI.Anchor.Start
			);
            _statList.AddColumn(
				"Score",
                color,
				200,
				NuclearWinter.UI.Anchor.Start
			);
			_statList.AnchoredRect = AnchoredRect.CreateFull(
				0,
				0,
				0,
				0
			);
			_statList.Style = style;
			_statList.TextColor = GUIManager.MenuTextColor;
			_statList.MergeColumns = false;
			_statList.ShowFocusedHighlight = false;
			_statList.CanHover = false;
			_statList.CanFocus = false;
			// No headers: the single row carries its own caption.
			_statList.DisplayColumnHeaders = false;
			AddChild(_statList);


			// Unit Rows
			_unitList.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_Unit),
                color,
				250,
				NuclearWinter.UI.Anchor.Start
			);
			_unitList.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_PickRate),
                color,
				200,
				NuclearWinter.UI.Anchor.Start
			);
			_unitList.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_WinRate),
                color,
				200,
				NuclearWinter.UI.Anchor.Start
			);
			_unitList.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_GlobalPickRate),
                color,
				200,
				NuclearWinter.UI.Anchor.Start
			);
			_unitList.AddColumn(
				Localization.Get(ArmadaData.LocString.ArenaView_GlobalWinRate),
                color,
				200,
				NuclearWinter.UI.Anchor.Start
			);
			// The header labels of all five columns get the same start alignment, smaller font and
			// callout color.
			_unitList.Columns[0].Label.Anchor = NuclearWinter.UI.Anchor.Start;
			_unitList.Columns[0].Label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            _unitList.Columns[0].Label.BaseColor = _unitList.Columns[0].Label.Color = GUIManager.CalloutTextColor;
			_unitList.Columns[0].Label.UseEllipsis = false;
			_unitList.Columns[0].Label.Text = _unitList.Columns[0].Label.Text;

            _unitList.Columns[1].Label.Anchor = NuclearWinter.UI.Anchor.Start;
			_unitList.Columns[1].Label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            _unitList.Columns[1].Label.BaseColor = _unitList.Columns[1].Label.Color = GUIManager.CalloutTextColor;
			_unitList.Columns[1].Label.UseEllipsis = false;
			_unitList.Columns[1].Label.Text = _unitList.Columns[1].Label.Text;

            _unitList.Columns[2].Label.Anchor = NuclearWinter.UI.Anchor.Start;
			_unitList.Columns[2].Label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            _unitList.Columns[2].Label.BaseColor = _unitList.Columns[2].Label.Color = GUIManager.CalloutTextColor;
			_unitList.Columns[2].Label.UseEllipsis = false;
			_unitList.Columns[2].Label.Text = _unitList.Columns[2].Label.Text;

            _unitList.Columns[3].Label.Anchor = NuclearWinter.UI.Anchor.Start;
			_unitList.Columns[3].Label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            _unitList.Columns[3].Label.BaseColor = _unitList.Columns[3].Label.Color = GUIManager.CalloutTextColor;
			_unitList.Columns[3].Label.UseEllipsis = false;
			_unitList.Columns[3].Label.Text = _unitList.Columns[3].Label.Text;

            _unitList.Columns[4].Label.Anchor = NuclearWinter.UI.Anchor.Start;
			_unitList.Columns[4].Label.Font = Screen.Style.Fonts[(int)FontManager.GameFont.SnowstormRegular20];
            _unitList.Columns[4].Label.BaseColor = _unitList.Columns[4].Label.Color = GUIManager.CalloutTextColor;
			_unitList.Columns[4].Label.UseEllipsis = false;
			_unitList.Columns[4].Label.Text = _unitList.Columns[4].Label.Text;

			// The stat list fills the widget and the unit list starts 50 below its top, so the
			// total-wins row sits above the unit table.
			_unitList.AnchoredRect = AnchoredRect.CreateFull(
				0,
				50,
				0,
				0
			);
			_unitList.Style = style;
			_unitList.TextColor = GUIManager.MenuTextColor;
			_unitList.MergeColumns = false;
			_unitList.ShowFocusedHighlight = false;
			_unitList.CanHover = false;
			_unitList.CanFocus = false;
			AddChild(_unitList);

			UpdateLobbyList();
		}

		float GetStat(PlatformStats.StatType stat, int historyDays = -1)
		{
			long r;
			// A non-negative historyDays reads the global stat over that many days as a long; the
			// default -1 reads the player's own stat as an int. Both are returned as float so
			// callers can divide.
			if(historyDays >= 0)
			{
				PlatformStats.Use.GetGlobalStat(stat, out r, historyDays);
				return r;
			}
			int usrStat;
			PlatformStats.Use.GetStat(stat, out usrStat);
			return usrStat;
		}

		float GetStat(string prefix, StructureData s, int historyDays = -1)
		{
			PlatformStats.StatType stat;
			// The stat is found by enum member name, the prefix followed by the unit's name; a
			// unit with no such member counts as 0.
			if(Enum.TryParse<PlatformStats.StatType>(prefix + s.GetName(), out stat))
			{
				return GetStat(stat, historyDays);
			}
			return 0;
			
		}

		public void UpdateLobbyList()
		{
			// Overall Stats
			_statList.Rows.Clear();
			_statList.Visible = true;
			{
				List<string> row = new List<string>();
				row.Add(Localization.Get(ArmadaData.LocString.ArenaView_TotalWins));
				row.Add(GetStat(PlatformStats.StatType.arena_wins).ToString());
				_statList.AddRow(row);
			}

			// Unit Rows
			_unitList.Rows.Clear();
			_unitList.Visible = true;
			{
				List<string> row = new List<string>();
				// Clamped to at least 1, so with no ranked games the rates come out as 0 instead
				// of a division by zero.
				float gamesPlayed = Math.Max(1.0f, GetStat(PlatformStats.StatType.ranked_games_played));
				float globalPlays = Math.Max(1.0f, GetStat(PlatformStats.StatType.ranked_games_played, statHistoryDays));
				foreach(StructureData item in StructureData.GetValidDeckItems())
				{
					row.Add(item.DisplayName);
					// Pick rate: 3 selections in 12 ranked games gives 0.25, which "P0" shows as
					// 25 percent with no decimals, in the current culture's format.
					row.Add((GetStat("selected_", item) / gamesPlayed).ToString("P0"));
					// Win rate is wins over the times the unit was picked, with picks floored at
					// 1.
					row.Add((GetStat("wins_", item) / Math.Max(1.0f, GetStat("selected_", item))).ToString("P0"));
					// The global columns repeat both rates over statHistoryDays of global data.
					row.Add((GetStat("selected_", item, statHistoryDays)/ globalPlays).ToString("P0"));
					row.Add((GetStat("wins_", item, statHistoryDays) / Math.Max(1.0f, GetStat("selected_", item, statHistoryDays))).ToString("P0"));
					_unitList.AddRow(row);
					row.Clear();
				}
			}
		}

	}
}
