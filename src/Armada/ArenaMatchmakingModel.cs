/*
 * Tracks one player's arena matchmaking state and holds the rules around it. Rank is split into
 * tiers 100 points wide, with five 20-point stars per tier. The search band is widened on a
 * timetable driven by MatchmakingTime, and separate checks decide when a search restarts or
 * expires. Callers move the search through MatchmakingState with SetState and reset it with Reset.
 * The three EventListener fields are how errors, status text and data changes reach listeners such
 * as the arena view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Armada.Network;
using Armada.Utils;
using ArmadaData;
using ArmadaDebug;

namespace Armada
{
	public class ArenaMatchmakingModel
	{
		public const float LOBBY_SEARCH_INTERVAL = 3.0f; // seconds
		public const float AWAIT_MATCH_CONFIRM_TIME = 10.0f; // seconds authority has to start a match
		private const float WAIT_TIMEOUT = 3600.0f; // 1 hour
		/// <summary>
		/// Seconds of MatchmakingTime before ShouldRestartSearch fires, before a per-client offset
		/// of up to 50 is subtracted.
		/// </summary>
		private const float AUTO_RESTART_TIME = 128.0f;


		public struct TierDescription
		{
			public string Name;
			public int Ordinal;
			public int RequiredRank;
			public AchievementsManager.AchievementType Achievement;

			public TierDescription( string name, int tierOrdinal, int requiredRank, AchievementsManager.AchievementType achievement )
			{
				Name = name;
				Ordinal = tierOrdinal;
				RequiredRank = requiredRank;
				Achievement = achievement;
			}
		}

		/// <summary>
		/// Eight tiers with ordinals 0 to 7 and required ranks in steps of 100, matching
		/// GetTierQualified's rank / 100. The names are looked up once, when the type is
		/// initialized.
		/// </summary>
		private static readonly ReadOnlyCollection<TierDescription> TIER_DESCRIPTIONS = new List<TierDescription>
		{
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_Malcontent ), 0, 0,   AchievementsManager.AchievementType.Invalid ),
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_Agitator ), 1, 100, AchievementsManager.AchievementType.ArenaCheckpoint1 ),
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_RabbleRouser ), 2, 200, AchievementsManager.AchievementType.ArenaCheckpoint2 ),
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_Militant ), 3, 300, AchievementsManager.AchievementType.ArenaCheckpoint3 ),
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_Firebrand ), 4, 400, AchievementsManager.AchievementType.ArenaCheckpoint4 ),
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_HeroOfTheHungry ), 5, 500, AchievementsManager.AchievementType.ArenaCheckpoint5 ),
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_TheGreatProvider ), 6, 600, AchievementsManager.AchievementType.ArenaCheckpoint6 ),
			new TierDescription( Localization.Get( ArmadaData.LocString.Rank_FuryOfTheFeast ), 7, 700, AchievementsManager.AchievementType.ArenaCheckpoint7 )
		}.AsReadOnly();

		/// <summary>
		/// Static initializers run in textual order, so TIER_MAX (7) must follow TIER_DESCRIPTIONS
		/// and precede RANK_MAX, which comes to 700 + 5 = 705.
		/// </summary>
		public static int TIER_MAX = TIER_DESCRIPTIONS.Count - 1;
		public static int RANK_MAX = TIER_DESCRIPTIONS[TIER_MAX].RequiredRank + ArenaMatchmakingModel.GetNumStarsForTier( TIER_MAX );

		public static int RANGE_MAX = 1;
		/// <summary>
		/// Seconds of matchmaking after which the band widens once more. ShouldExpandSearch indexes
		/// these by Tolerance + SearchRange * TIER_MAX and clamps to the last entry, 160.
		/// </summary>
		private static readonly ReadOnlyCollection<int> TOLERANCE_EXPAND_TIMES = new List<int>
		{
			5, 11, 17, 22, 26, 29, 32, 40, 46, 52, 58, 62, 65, 68, 128, 140, 150, 160
		}.AsReadOnly();

		/// <summary>
		/// Tiers either side of CurrentTier that the search accepts. At TIER_MAX or above, the
		/// bounds open to 0 through 1000.
		/// </summary>
		public int Tolerance;
		public int SearchRange;

		public PlayerId Me;
		public float MatchmakingTime; // Total time spent matching
		public int SearchesAtThisTolerance; // Total times search with this tier band [without error]

		public LobbyId HomeLobby;
		public LobbyId CurrentLobby;

		public EventListener<string> OnMatchmakingError = new EventListener<string>();
		public EventListener<string> OnMatchmakingMessage = new EventListener<string>();
		public EventListener<ArenaMatchmakingModel> OnModelChanged = new EventListener<ArenaMatchmakingModel>();

		MatchmakingState _state;

		/// <summary>
		/// Every tier has five stars, whatever tier is passed.
		/// </summary>
		static public int GetNumStarsForTier( int tier )
		{
			return 5;
		}

		/// <summary>
		/// Only currentRank affects the result. For example, 265 is 65 points into its tier, and 65
		/// / 20 gives 3 stars.
		/// </summary>
		static public int GetNumStarsFilled( int currentRank, int currentTier )
		{
			return currentRank % 100 / 20;
		}

		/// <summary>
		/// Clamps only from above, so tier 9 returns tier 7's entry.
		/// </summary>
		static public TierDescription GetTierDesc( int tier )
		{
			return TIER_DESCRIPTIONS[Math.Min( TIER_DESCRIPTIONS.Count - 1, tier )];
		}

		/// <summary>
		/// Integer division with no cap: 265 gives tier 2, and 850 gives tier 8, which GetTierDesc
		/// clamps.
		/// </summary>
		static public int GetTierQualified( int rank )
		{
			return rank / 100;
		}

		public int CurrentRank
		{
			get;
			set;
		}

		public int CurrentTier { get { return GetTierQualified( CurrentRank ); } }

		public int PreviousRank
		{
			get;
			internal set;
		}

		public int PreviousTier { get { return GetTierQualified( PreviousRank ); } }

		/// <summary>
		/// Example: tier 2 with Tolerance 3 gives Max(-1, 0) = 0.
		/// </summary>
		public int LowEndInclusive
		{
			get
			{
				if( Tolerance >= TIER_MAX )
					return 0;

				int retVal = Math.Max( CurrentTier - Tolerance, 0 );
				return retVal;
			}
		}

		/// <summary>
		/// Example: tier 2 with Tolerance 3 gives 5, with no cap at TIER_MAX. Once Tolerance
		/// reaches TIER_MAX, 1000 covers every tier.
		/// </summary>
		public int HighEndInclusive
		{
			get
			{
				if( Tolerance >= TIER_MAX )
					return 1000;

				int retVal = CurrentTier + Tolerance;
				return retVal;
			}
		}

		public bool IsNotSearching { get { return _state == MatchmakingState.NotSearching; } }
		public bool IsSearching { get { return _state == MatchmakingState.Searching; } }
		public bool IsAwaitingMatchConfirmation { get { return _state == MatchmakingState.AwaitingMatchConfirmation; } }
		public bool IsMatched { get { return _state == MatchmakingState.Matched; } }

		public int ArenaLobbyAge { get; private set; }
		public MatchmakingState State { get { return _state; } }

		/// <summary>
		/// Rank starts from the stored streak. PreviousRank is set equal to it, so the view's Show
		/// animates the poster only after CurrentRank changes.
		/// </summary>
		public ArenaMatchmakingModel()
		{
			CurrentRank = Singleton<MatchmakingStats>.Use.CurrentStreak;
			PreviousRank = CurrentRank;

			UpdateArenaLobbyAge();

			CurrentLobby = LobbyId.Nil;
		}

		/// <summary>
		/// Sets the field directly rather than through SetState, so nothing is logged and no event
		/// fires.
		/// </summary>
		public void Reset()
		{
			_state = MatchmakingState.NotSearching;
			CurrentLobby = LobbyId.Nil;
		}

		/// <summary>
		/// Repeating the current state returns early and leaves no log entry.
		/// </summary>
		public void SetState( MatchmakingState state )
		{
			if( _state == state )
				return;

			DebugTools.Write( "MatchmakingState transitioning to '{0}' (from '{1}').", state.ToString().ToUpper(), _state.ToString().ToUpper(), DebugTools.Categories.ArenaEvents, DebugTools.Importance.VERBOSE );
			_state = state;
		}

		public void UpdateArenaLobbyAge()
		{
			// The platform time, truncated to int, is shifted into the upper 16 bits. The low 16
			// bits of the NetId handle are OR'd into the lower half.
			ArenaLobbyAge = unchecked( ( int )Math.Abs( ( long )( ( int )PlatformManager.Use.GetPlatformTime() << 16 ) ) ) | ( 0xFFFF & ( int )Me.NetId.Handle );
		}

		/// <summary>
		/// Example: Tolerance 2 and SearchRange 0 give index 2, so 17 s. SearchRange 1 and
		/// Tolerance 3 give index 10, so 58 s. Once both Tolerance and SearchRange are at their
		/// maximums, this returns false.
		/// </summary>
		public bool ShouldExpandSearch()
		{
			float debugMultiplier = 1.0f;

			if( Tolerance < TIER_MAX || SearchRange < RANGE_MAX )
			{
				int expandIndex = Math.Min( Tolerance + ( SearchRange * TIER_MAX ), TOLERANCE_EXPAND_TIMES.Count - 1 );
				float expandTime = TOLERANCE_EXPAND_TIMES[expandIndex] * debugMultiplier;
				return MatchmakingTime >= expandTime;
			}

			return false;
		}

		public bool ShouldRestartSearch()
		{
			// Have a weird offset, so that all the clients drop off at their own time.
			return MatchmakingTime >= AUTO_RESTART_TIME - ( 50 & ( int )Me.NetId.Handle );
		}

		public bool ShouldExpireSearch()
		{
			// Strictly greater than, so exactly 3600 s does not expire yet.
			if( MatchmakingTime > WAIT_TIMEOUT )
				return true;

			return false;
		}

		/// <summary>
		/// Logs the text, then raises OnMatchmakingError. The arena view answers by pushing an
		/// error popup.
		/// </summary>
		public void Error( string p )
		{
			DebugTools.Write( "ArenaModelError: {0}", p, DebugTools.Categories.ArenaEvents );
			OnMatchmakingError.FireEvent( this, p );
		}

		public void StatusMessage( string p )
		{
			OnMatchmakingMessage.FireEvent( this, p );
		}

		/// <summary>
		/// Sends the model itself as the payload.
		/// </summary>
		public void DataChanged()
		{
			OnModelChanged.FireEvent( this, this );
		}
		
		/// <summary>
		/// The delta is myTier - opponentTier. For example, tier 4 against tier 2 gives 2, which
		/// returns 30. Deltas of 6 or more return 9, and -6 or lower fall to 1.
		/// </summary>
		public int GetStarsToLose( int myTier, int opponentTier )
		{
			int tierDelta = myTier - opponentTier;
			switch(tierDelta)
			{
				default:
				if( tierDelta >= 6 )
					return 9;
				else
					return 1;
				case 5:
					return 12;
				case 4:
					return 17;
				case 3:
					return 24;
				case 2:
					return 30;
				case 1:
					return 24;
				case 0:
					return 20;
				case -1:
					return 18;
				case -2:
					return 15;
				case -3:
					return 8;
				case -4:
					return 4;
				case -5:
					return 2;
			}
		}
		#region NestedTypes

		public enum MatchmakingState
		{
			NotSearching,
			Searching,
			AwaitingMatchConfirmation,
			Matched
		}

		#endregion NestedTypes
	}
}
