/*
 * Tracks game achievements through Steamworks' SteamUserStats, using each AchievementType member's
 * name as the Steam achievement name. One shared instance is registered with Assign and reached
 * through Use. Init subscribes to platform active-user changes, and a change that carries a user
 * triggers a stats request. CompleteAchievement sets and stores one achievement, then awards
 * Platinum by calling itself once the last arena checkpoint, ArenaWin100 and Campaign_Complete all
 * read as unlocked. AllHeroicsUnlocked requires every one of the 24 per-mission entries.
 */
using System;
using Armada.Network;
using ArmadaData;
using ArmadaData.Bindings;
using ArmadaData.Data;
using ArmadaDebug;
using NuclearWinter.Input;
using Steamworks;

using System.Collections.ObjectModel;

namespace Armada
{
	/// <summary>
	/// Simple code for interacting with steam's achievements
	/// </summary>
	public class AchievementsManager
	{
		///Achievement types - and their associated "API name" on Steam
		public enum AchievementType
		{
			/// <summary>
			/// Invalid = -1 makes Platinum 0, so the real members run 0 to 37 and Count comes out
			/// as 38, the number of achievements. The member names are sent to Steam through
			/// ToString(), so renaming one changes the achievement it targets.
			/// </summary>
			Invalid = -1,
			Platinum,

			ArenaCheckpoint1,
			ArenaCheckpoint2,
			ArenaCheckpoint3,
			ArenaCheckpoint4,
			ArenaCheckpoint5,
			ArenaCheckpoint6,
			ArenaCheckpoint7,

			ArenaWin100,

			Bellafide_Complete,
			Hopper_Complete,
			Quartermaster_Complete,
			Archimedes_Complete,

			Campaign_Complete,

			Bellafide_m01,
			Bellafide_m02,
			Bellafide_m03,
			Bellafide_m04,
			Bellafide_m05,
			Bellafide_m06,

			Hopper_m01,
			Hopper_m02,
			Hopper_m03,
			Hopper_m04,
			Hopper_m05,
			Hopper_m06,

			Quartermaster_m01,
			Quartermaster_m02,
			Quartermaster_m03,
			Quartermaster_m04,
			Quartermaster_m05,
			Quartermaster_m06,

			Archimedes_m01,
			Archimedes_m02,
			Archimedes_m03,
			Archimedes_m04,
			Archimedes_m05,
			Archimedes_m06,

            Count

		}

		/// <summary>
		/// Holds exactly the 24 mission members, _m01 to _m06 for each of the four names.
		/// AllHeroicsUnlocked checks them in this order and stops at the first locked one.
		/// </summary>
		private readonly ReadOnlyCollection<AchievementType> _heroicObjectives = new ReadOnlyCollection<AchievementType>(new[]
		                                                                              	{
		                                                                              		AchievementType.Bellafide_m01,
		                                                                              		AchievementType.Bellafide_m02,
		                                                                              		AchievementType.Bellafide_m03,
		                                                                              		AchievementType.Bellafide_m04,
		                                                                              		AchievementType.Bellafide_m05,
		                                                                              		AchievementType.Bellafide_m06,
		                                                                              		AchievementType.Hopper_m01,
		                                                                              		AchievementType.Hopper_m02,
		                                                                              		AchievementType.Hopper_m03,
		                                                                              		AchievementType.Hopper_m04,
		                                                                              		AchievementType.Hopper_m05,
		                                                                              		AchievementType.Hopper_m06,
		                                                                              		AchievementType.Quartermaster_m01,
		                                                                              		AchievementType.Quartermaster_m02,
		                                                                              		AchievementType.Quartermaster_m03,
		                                                                              		AchievementType.Quartermaster_m04,
		                                                                              		AchievementType.Quartermaster_m05,
		                                                                              		AchievementType.Quartermaster_m06,
		                                                                              		AchievementType.Archimedes_m01,
		                                                                              		AchievementType.Archimedes_m02,
		                                                                              		AchievementType.Archimedes_m03,
		                                                                              		AchievementType.Archimedes_m04,
		                                                                              		AchievementType.Archimedes_m05,
		                                                                              		AchievementType.Archimedes_m06
		                                                                              	}
			);

		/// <summary>
		/// Set once by Assign and read by Use. The shown code never clears it.
		/// </summary>
		protected static AchievementsManager _instance;

		///<summary>
		/// Static reference to the instance of this class.
		///</summary>
		public static void Assign(AchievementsManager obj)
		{
			// A second Assign throws rather than replacing the registered instance.
			if (_instance != null)
			{
				throw new Exception("Tried to assign AchievementsManager when there already is one.");
			}
			_instance = obj;
		}

		///<summary>
		/// Static reference to the instance of this class.
		///</summary>
		public static AchievementsManager Use
		{
			get
			{
				// Reading Use before Assign throws, so Assign must run before any other code
				// reaches the manager.
				if (_instance == null)
				{
					throw new Exception("Tried to access AchievementsManager when their isn't one.");
				}
				return _instance;
			}
		}

        /// <summary>
        /// The constructor does not register itself. A caller must pass the new object to Assign,
        /// and the game argument is not kept.
        /// </summary>
        public AchievementsManager( GameWrapper game )
        {}

		/// Any intilization code for the Achievements Manager
		public void Init()
		{
			// Until Init runs, user changes do not trigger a stats request.
			PlatformManager.Use.ActiveUserChange.Listen(OnActiveUserChange);
		}

		private void OnActiveUserChange(object sender, ActiveUserChangedEventArgs args)
		{
			ArmadaDebug.DebugTools.Write<object, ActiveUserChangedEventArgs>("GA_Log: AchievementsManager.OnActiveUserChange(sender={0},args={1}) called",
			                                                                 sender,
			                                                                 args,
			                                                                 ArmadaDebug.DebugTools.Categories.
			                                                                 	CustomLobbyEvents,
			                                                                 ArmadaDebug.DebugTools.Importance.VERBOSE);

			User user = args.User;

			ArmadaDebug.DebugTools.Write<User>("GA_Log: user={0}",
			                                    user,
			                                    ArmadaDebug.DebugTools.Categories.CustomLobbyEvents,
			                                    ArmadaDebug.DebugTools.Importance.VERBOSE);
			ArmadaDebug.DebugTools.Write<bool>("GA_Log: (user == null) {0}",
			                                    user == null,
			                                    ArmadaDebug.DebugTools.Categories.CustomLobbyEvents,
			                                    ArmadaDebug.DebugTools.Importance.VERBOSE);
			// An event without a user ends here after logging, and no stats are requested.
			if (user == null)
			{
				return;
			}
			PlatformStats.Use.RequestStats();
		}

		public bool IsAchievementUnlocked(AchievementType type)
		{
			try
			{
				bool unlocked = false;
				// The bool returned by GetAchievement is discarded, so only the out value decides
				// the result. For example, Hopper_m03 is queried as "Hopper_m03".
				SteamUserStats.GetAchievement(type.ToString(), out unlocked);
				return unlocked;
			}
			catch
			{
				// Any exception while querying Steam is reported as locked rather than propagated.
				return false;
			}
		}

		public bool AllHeroicsUnlocked()
		{
			foreach (AchievementType type in _heroicObjectives)
			{
				if (!IsAchievementUnlocked(type))
				{
					return false;
				}
			}
			return true;
		}

		public void CompleteAchievement(AchievementType type)
		{
            ArmadaDebug.DebugTools.Write<AchievementType>("GA_Log: AchievementsManager.CompleteAchievement(type={0}) called.",
			                                               type,
			                                               ArmadaDebug.DebugTools.Categories.CustomLobbyEvents,
			                                               ArmadaDebug.DebugTools.Importance.VERBOSE);
			bool isComplete = false;
			try
			{
				// StoreStats follows SetAchievement so the change is pushed to Steam. Only
				// InvalidOperationException is swallowed, and other exceptions propagate to the
				// caller.
				isComplete = SteamUserStats.SetAchievement(type.ToString());
				SteamUserStats.StoreStats();
			}
			catch (System.InvalidOperationException)
			{}
			
            // The Platinum exclusion ends the recursion: the nested call with Platinum fails this
            // test, so the depth is at most one. Once all three requirements read as unlocked,
            // each later non-Platinum completion sets Platinum again.
            if (type != AchievementType.Platinum && //not platinum
                IsAchievementUnlocked(AchievementType.ArenaCheckpoint7) && //last arena checkpoint
                IsAchievementUnlocked(AchievementType.ArenaWin100) && //fully complete arena
                IsAchievementUnlocked(AchievementType.Campaign_Complete) //fully complete campaign
                )
			{
				CompleteAchievement(AchievementType.Platinum);
			}
		}
	}

}
