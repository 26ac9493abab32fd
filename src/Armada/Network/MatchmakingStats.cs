using System;
using ArmadaData;
using ArmadaDebug;

namespace Armada.Network
{
	/// <summary>
	/// Holds the player's ranked arena state: the star count ("streak"), the value to restore on a
	/// draw, and the chain that uploads scores to the hourly and all-time leaderboards.
	/// </summary>
	public class MatchmakingStats : Singleton<MatchmakingStats>
	{
		/// The bits of every encoded score devoted to encoding the streak.
		/// An encoded score is broken up like this (from most to least significant):
		///     - upper bits: time since epoch (hours or seconds, depending on the leaderboard)
		///     - [SCORE_ENCODING_BITS] bits: current streak (capped at a max value)
		///
		/// This value is not arbitrary. A Galaxy spec defines that usable scoring domain of the
		/// service is limited to that of a signed 32-bit integer. While this limit can be raised, it is not recommended.
		private const int SCORE_ENCODING_BITS = 11;
		/// <summary>
		/// With 11 bits this is 2047, which is both the streak mask and the largest streak a score
		/// can carry.
		/// </summary>
		private const int SCORE_DECODING_MASK = (1 << SCORE_ENCODING_BITS) - 1;
		/// <summary>
		/// Streaks are capped here so the mask in EncodeScore never cuts off high bits of a real
		/// streak.
		/// </summary>
		private const int ARBITRARY_MAX_SCORE = (1 << SCORE_ENCODING_BITS) - 1;

		public const int CurrentSeason = 6;

		public int CurrentStreak { get; private set; }
		public int LastStreak { get; private set; }

		/// Minimum number of seconds between sending last score update & updating leaderboard
		public const float RATE_LIMIT_TIME = 30.0f;
		private float _rateLimitTimer;

		private int _arenaWins;
		private int _starsOnWin;
		/// <summary>
		/// NUM_TIME_SCALES means no upload chain is in progress; UploadLeaderboardEntries sets
		/// Standings, and OnUploadScores moves it along.
		/// </summary>
		private PlatformLeaderboard.Leaderboard _chaining = PlatformLeaderboard.Leaderboard.NUM_TIME_SCALES;

		public void Init()
		{
			PlatformStats.Use.StatsRefreshed.Listen(OnStatsRefreshed);

			PlatformLeaderboard.UploadScoresHandler += OnUploadScores;
		}

		public void Start()
		{
			LastStreak = 0;
			_arenaWins = 0;
			CurrentStreak = 0;
			// The next stats refresh counts as the first one again, so LastStreak and _arenaWins
			// are reloaded from the platform.
			_firstStatRefresh = true;

			PlatformStats.Use.RequestStats();
		}

		private bool _firstStatRefresh = true;
		/// <summary>
		/// Every refresh updates CurrentStreak, but LastStreak and _arenaWins are seeded only on
		/// the first refresh after Start, so later refreshes don't overwrite wins recorded locally.
		/// </summary>
		private void OnStatsRefreshed(object sender, EventArgs e)
		{
			int currentStreak;
			int season = 0;
			PlatformStats.Use.GetStat(PlatformStats.StatType.CurrentStreak, out currentStreak);
			PlatformStats.Use.GetStat(PlatformStats.StatType.CurrentSeason, out season);
			int arenaWins = 0;
			PlatformStats.Use.GetStat(PlatformStats.StatType.arena_wins, out arenaWins);

			// Make sure we're playing the most up to date season.
			if (season < CurrentSeason)
			{
				// A stat saved in an older season resets the streak to zero and bumps the stored
				// season, so old stars don't carry over.
				currentStreak = 0;
				PlatformStats.Use.SetStat(PlatformStats.StatType.CurrentStreak, currentStreak);
				PlatformStats.Use.SetStat(PlatformStats.StatType.CurrentSeason, CurrentSeason);

				ArmadaData.OptionsData.Active.Other.FirstTimeSeeingArena = true;
			}

			CurrentStreak = currentStreak;

			if (_firstStatRefresh)
			{
				_firstStatRefresh = false;

				_arenaWins = arenaWins;
				LastStreak = CurrentStreak;
			}
		}
		public void RecordMatchStart(ArmadaData.DeckData deck)
		{
			int totalMatches;
			PlatformStats.Use.GetStat(PlatformStats.StatType.ranked_games_played, out totalMatches);
			PlatformStats.Use.SetStat(PlatformStats.StatType.ranked_games_played, totalMatches + 1);

			foreach (var card in deck.Cards)
			{
				int selectedCount;
				PlatformStats.StatType stat;
				// Only cards that have a matching "selected_<name>" stat are counted; other cards
				// are skipped quietly.
				if (Enum.TryParse("selected_" + card.Data.GetName(), out stat))
				{
					PlatformStats.Use.GetStat(stat, out selectedCount);
					PlatformStats.Use.SetStat(stat, selectedCount + 1);
				}
			}

			PlatformStats.Use.CommitChanges();
		}

		public void RecordWin(ArmadaData.DeckData deck, bool upload = true)
		{
			DebugTools.Write("GA_Log: MatchmakingStats.RecordWin(deck = {0}) called.", deck, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			DebugTools.Write("Recording a WIN and uploading leaderboard and streak data.", DebugTools.Categories.ArenaEvents, DebugTools.Importance.VERBOSE);

			// A win adds the stars promised in RecordPreLoss to the streak saved before the
			// pre-loss deduction, so RecordPreLoss must run before the match for _starsOnWin to be
			// right.
			LastStreak = Math.Min(ARBITRARY_MAX_SCORE, LastStreak + _starsOnWin);
			CurrentStreak = LastStreak;
			_arenaWins++;

			// Listeners are told about the new rank even when upload is false.
			Singleton<LobbyManager>.Use.ArenaMatchmakingController.OnRankUpdate(this, CurrentStreak);

			if (upload)
			{
				if (deck != null)
				{
					int totalWins;
					PlatformStats.Use.GetStat(PlatformStats.StatType.ranked_games_won, out totalWins);
					PlatformStats.Use.SetStat(PlatformStats.StatType.ranked_games_won, totalWins + 1);

					foreach (var card in deck.Cards)
					{
						int winCount;
						PlatformStats.StatType stat;
						if (Enum.TryParse("wins_" + card.Data.GetName(), out stat))
						{
							PlatformStats.Use.GetStat(stat, out winCount);
							PlatformStats.Use.SetStat(stat, winCount + 1);
						}
					}
				}

				// The streak must be set before CommitChanges so that both go to the platform in
				// one commit.
				UploadStreak();
				PlatformStats.Use.CommitChanges();

				UploadLeaderboardEntries();
			}
		}

		public void RecordDraw(bool upload = true)
		{
			DebugTools.Write("GA_Log: MatchmakingStats.RecordDraw() called.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			DebugTools.Write("Recording a DRAW and uploading leaderboard and streak data.", DebugTools.Categories.ArenaEvents, DebugTools.Importance.VERBOSE);

			// Calling this before RecordLoss will revert you back to your previous stars.
			CurrentStreak = LastStreak;

			Singleton<LobbyManager>.Use.ArenaMatchmakingController.OnRankUpdate(this, CurrentStreak);

			if (upload)
			{
				UploadStreak();
				PlatformStats.Use.CommitChanges();
				UploadLeaderboardEntries();
			}
		}

		/// <summary>
		/// The streak was already lowered in RecordPreLoss, so a loss only refreshes the
		/// leaderboards.
		/// </summary>
		public void RecordLoss(bool upload = true)
		{
			DebugTools.Write("Recording a LOSS and uploading leaderboard.", DebugTools.Categories.ArenaEvents, DebugTools.Importance.INFO);

			if (upload)
			{
				UploadLeaderboardEntries();
			}
		}

		/// <summary>
		/// Stars are taken away before the match starts, so a player who quits still loses them. A
		/// win or draw later brings back LastStreak.
		/// </summary>
		public void RecordPreLoss(int starsToLose, int starsOnWin, bool upload = true)
		{
			DebugTools.Write("GA_Log: MatchmakingStats.RecordPreLoss(starsToLose = {0}, starsOnWin = {1}) called.", starsToLose, starsOnWin, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			DebugTools.Write("Recording a LOSS and uploading streak data (leaderboard will be updated after the match).", DebugTools.Categories.ArenaEvents, DebugTools.Importance.VERBOSE);

			Singleton<LobbyManager>.Use.ArenaMatchmakingController.OnPreLoss(this, CurrentStreak);

			var oldTier = ArenaMatchmakingModel.GetTierQualified(CurrentStreak);

			// Record the current stars for future use
			LastStreak = CurrentStreak;
			_starsOnWin = starsOnWin;

			// Subtract the stars from current stars and upload the new streak
			CurrentStreak = Math.Max(
				Math.Min(ArenaMatchmakingModel.GetTierDesc(1).RequiredRank, CurrentStreak),
				CurrentStreak - starsToLose);

			if (upload)
			{
				UploadStreak();
				PlatformStats.Use.CommitChanges();
			}
			Singleton<LobbyManager>.Use.ArenaMatchmakingController.OnRankUpdate(this, CurrentStreak);

		}

		private void UploadStreak()
		{
			int season = 0;
			PlatformStats.Use.GetStat(PlatformStats.StatType.CurrentSeason, out season);
			// A stored season newer than this build means a newer client has written stats, so
			// this build doesn't overwrite them.
			if (season > CurrentSeason)
			{
				DebugTools.Write("GA_Log: MatchmakingStats.UploadStreak() aborted: playing on an old season's patch.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);
				return;
			}

			DebugTools.Write("GA_Log: MatchmakingStats.UploadStreak() called.", DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			int oldWins;
			PlatformStats.Use.GetStat(PlatformStats.StatType.arena_wins, out oldWins);
			int oldStreak;
			PlatformStats.Use.GetStat(PlatformStats.StatType.CurrentStreak, out oldStreak);

			DebugTools.Warn(ArmadaDebug.DebugTools.Categories.ArenaEvents)?.Emit("Uploading...\nstreak: {0} -> {1}\nwins:   {2} -> {3}\n",
				oldStreak, CurrentStreak, oldWins, _arenaWins);

			PlatformStats.Use.SetStat(PlatformStats.StatType.CurrentStreak, CurrentStreak);

			// The win count is only written when it grows, so a stale local count never lowers the
			// stored value.
			if (_arenaWins > oldWins)
			{
				PlatformStats.Use.SetStat(PlatformStats.StatType.arena_wins, _arenaWins);
				// Award achievement for WINNING_100
				if (_arenaWins >= 100)
				{
					AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaWin100);
				}
			}

			if (CurrentStreak > oldStreak)
			{
				int newTier = ArenaMatchmakingModel.GetTierQualified(CurrentStreak);

				// if the player jump multiple ranks/tiers up at once, make sure they get all the achievements
				for (int i = 0; i <= newTier; ++i)
				{
					var tier = ArenaMatchmakingModel.GetTierDesc(i);

					if (tier.Achievement != AchievementsManager.AchievementType.Invalid)
					{
						AchievementsManager.Use.CompleteAchievement(tier.Achievement);
					}
				}
			}
		}

		/// <summary>
		/// Starts a two-step upload: hourly first, then all-time from the callback. With no
		/// leaderboard ids yet, it asks to find them and uploads nothing this time.
		/// </summary>
		private void UploadLeaderboardEntries()
		{
			// ActiveScore has the latest score, so switch rank calculation to query playerId
			// first adjust all time score and then use it as upload value for call back
			if (PlatformLeaderboard.AllTimeLBId != null)
			{
				_chaining = PlatformLeaderboard.Leaderboard.Standings;

				PlatformLeaderboard.UploadScore(
					PlatformLeaderboard.HourlyStandingsLBId.Value,
					EncodeScore(PlatformLeaderboard.Leaderboard.Standings),
					new int[0],
					PlatformLeaderboard.UploadMethod.AlwaysReplace);
			}
			else
			{
				PlatformLeaderboard.FindLeaderboards();
			}
		}
		/// <summary>
		/// Called after each upload, success or not. After the hourly upload it chains the all-time
		/// one; after the all-time one it leaves _chaining at the value after Standings.
		/// </summary>
		private void OnUploadScores(object sender, UploadScoresEvent args)
		{
			DebugTools.Write("GA_Log: MatchmakingStats.OnUploadScores(sender = {0}, args.Success = {1}) called.", sender, args.Success, DebugTools.Categories.CustomLobbyEvents, DebugTools.Importance.VERBOSE);

			bool uploadSucceeded = args.Success;

			// Proceed to uploading all time score
			if (_chaining == PlatformLeaderboard.Leaderboard.Standings)
			{
				DebugTools.Write("Uploaded new score to HOURLY.", DebugTools.Categories.None, DebugTools.Importance.VERBOSE);

				PlatformLeaderboard.UploadScore(
					PlatformLeaderboard.AllTimeLBId.Value,
					EncodeScore(PlatformLeaderboard.Leaderboard.AllTime),
					new int[0],
					PlatformLeaderboard.UploadMethod.AlwaysReplace);
			}
			else
			{
				DebugTools.Write("Uploaded new score to ALL TIME.", DebugTools.Categories.None, DebugTools.Importance.INFO);
				_chaining = PlatformLeaderboard.Leaderboard.Standings;
			}

			// start timer after last upload finishes
			_chaining++;
			_rateLimitTimer = RATE_LIMIT_TIME;
		}

		private int EncodeScore(PlatformLeaderboard.Leaderboard scale)
		{
			int encodedScore;

			if (scale == PlatformLeaderboard.Leaderboard.AllTime)
			{
				// Encoded score for all-time is just the streak count with no day-since-played penalty
				// 0x3000 carries the 6 in the otherwise blank part of the number.
				encodedScore = 0x3000;
				encodedScore |= (CurrentStreak & SCORE_DECODING_MASK);
				return encodedScore;
			}
			else
			{
				int daysSince = GetDatePortionOfEncodedScore(scale);

				// Encoded score is shifted [SCORE_ENCODING_BITS] bits and the streak count is slotted in with OR
				encodedScore = daysSince;
				// Example: hour 400000 with streak 25 gives (400000 << 11) | 25. The hours value
				// must stay under 2^20 to fit in a positive int.
				encodedScore <<= SCORE_ENCODING_BITS;
				encodedScore |= (CurrentStreak & SCORE_DECODING_MASK);
				return encodedScore;
			}
		}
		private static int GetDatePortionOfEncodedScore(PlatformLeaderboard.Leaderboard scale)
		{
			// platform time in seconds
			uint epochSec = PlatformManager.Use.GetPlatformTime();

			// allow for score scaling modifications here (like minutes or hours)
			if (scale == PlatformLeaderboard.Leaderboard.Standings)
			{
				// Hourly standings store hours, so IsScoreForToday must use the same unit when it
				// compares.
				epochSec = epochSec / 60 / 60; // hours since epoch
				// if you change this scale, you also have to change the IsScoreForToday code
			}

			// Cast to an int explicitly - it's what we want
			return (int)epochSec;
		}
		/// <summary>
		/// An all-time score counts only when its upper part is 6. A timed score counts when its
		/// time is no older than PreviousHoursShownOnLB units before now.
		/// </summary>
		public static bool IsScoreForToday(int encodedScore, PlatformLeaderboard.Leaderboard scale)
		{
			if (scale == PlatformLeaderboard.Leaderboard.AllTime)
			{
				// all time has a set value;
				return (encodedScore >> SCORE_ENCODING_BITS) == 6;
			}

			int epochFromScore = encodedScore >> SCORE_ENCODING_BITS;

			// human (wall clock) time of now
			int epochNow = GetDatePortionOfEncodedScore(scale);

			// is score from same day (same value most of the time?)
			return (epochFromScore >= epochNow - OptionsData.Active.Network.PreviousHoursShownOnLB);
		}

		/// <summary>
		/// The scale is ignored; the streak is always the low 11 bits.
		/// </summary>
		public static int DecodeScore(int score, PlatformLeaderboard.Leaderboard scale)
		{
			return score & SCORE_DECODING_MASK;
		}
	}
}
