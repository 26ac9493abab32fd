/*
 * Tracks platform achievements through the Galaxy stats API, and each achievement is keyed by its
 * enum member's name. One instance is installed with Assign and reached through Use. Init
 * subscribes to active-user changes, so a signed-in user triggers a stats request.
 * IsAchievementUnlocked queries a single achievement, and AllHeroicsUnlocked checks the
 * twenty-four mission achievements. CompleteAchievement sets and stores one achievement, then
 * grants Platinum once the arena and campaign milestones are all unlocked.
 */
using System;
using System.Collections.ObjectModel;
using Galaxy.Api;

namespace Armada
{
  public class AchievementsManager
  {
    /// <summary>
    /// Member names are passed as strings to the stats API, so renaming a member changes which
    /// achievement it refers to. Count is 0x26, i.e. 38, one past the last real value.
    /// </summary>
    public enum AchievementType
    {
      Invalid = -1,
      Platinum = 0x0,
      ArenaCheckpoint1 = 0x1,
      ArenaCheckpoint2 = 0x2,
      ArenaCheckpoint3 = 0x3,
      ArenaCheckpoint4 = 0x4,
      ArenaCheckpoint5 = 0x5,
      ArenaCheckpoint6 = 0x6,
      ArenaCheckpoint7 = 0x7,
      ArenaWin100 = 0x8,
      Bellafide_Complete = 0x9,
      Hopper_Complete = 0xA,
      Quartermaster_Complete = 0xB,
      Archimedes_Complete = 0xC,
      Campaign_Complete = 0xD,
      Bellafide_m01 = 0xE,
      Bellafide_m02 = 0xF,
      Bellafide_m03 = 0x10,
      Bellafide_m04 = 0x11,
      Bellafide_m05 = 0x12,
      Bellafide_m06 = 0x13,
      Hopper_m01 = 0x14,
      Hopper_m02 = 0x15,
      Hopper_m03 = 0x16,
      Hopper_m04 = 0x17,
      Hopper_m05 = 0x18,
      Hopper_m06 = 0x19,
      Quartermaster_m01 = 0x1A,
      Quartermaster_m02 = 0x1B,
      Quartermaster_m03 = 0x1C,
      Quartermaster_m04 = 0x1D,
      Quartermaster_m05 = 0x1E,
      Quartermaster_m06 = 0x1F,
      Archimedes_m01 = 0x20,
      Archimedes_m02 = 0x21,
      Archimedes_m03 = 0x22,
      Archimedes_m04 = 0x23,
      Archimedes_m05 = 0x24,
      Archimedes_m06 = 0x25,
      Count = 0x26,
    }

    /// <summary>
    /// Holds the single instance; it stays null until Assign is called.
    /// </summary>
    protected static AchievementsManager _instance;

    /// <summary>
    /// Throws when an instance is already set, so this can succeed at most once.
    /// </summary>
    public static void Assign(AchievementsManager obj) 
    {
      if (_instance != null) 
      {
        throw new Exception("Tried to assign AchievementsManager when there already is one.");
      }
      _instance = obj;
    }

    /// <summary>
    /// Throws rather than returning null when Assign hasn't run yet.
    /// </summary>
    public static AchievementsManager Use 
    {
      get 
      {
        if (_instance == null) 
        {
          throw new Exception("Tried to access AchievementsManager when their isn't one.");
        }
        return _instance;
      }
    }

    /// <summary>
    /// The six mission achievements of each of the four campaigns, 24 in all, read by
    /// AllHeroicsUnlocked.
    /// </summary>
    private ReadOnlyCollection<AchievementType> _heroicObjectives = new ReadOnlyCollection<AchievementType>(new[] 
    {
      AchievementType.Bellafide_m01, AchievementType.Bellafide_m02, AchievementType.Bellafide_m03, AchievementType.Bellafide_m04, AchievementType.Bellafide_m05, AchievementType.Bellafide_m06,
      AchievementType.Hopper_m01, AchievementType.Hopper_m02, AchievementType.Hopper_m03, AchievementType.Hopper_m04, AchievementType.Hopper_m05, AchievementType.Hopper_m06,
      AchievementType.Quartermaster_m01, AchievementType.Quartermaster_m02, AchievementType.Quartermaster_m03, AchievementType.Quartermaster_m04, AchievementType.Quartermaster_m05, AchievementType.Quartermaster_m06,
      AchievementType.Archimedes_m01, AchievementType.Archimedes_m02, AchievementType.Archimedes_m03, AchievementType.Archimedes_m04, AchievementType.Archimedes_m05, AchievementType.Archimedes_m06
    });

    /// <summary>
    /// The game argument isn't stored or used.
    /// </summary>
    public AchievementsManager(GameWrapper game) 
    {
    }

    /// <summary>
    /// Requires PlatformManager.Use to be available; until this runs, user changes don't lead to
    /// stats requests.
    /// </summary>
    public void Init()
    {
      PlatformManager.Use.ActiveUserChange.Listen(OnActiveUserChange);
    }
    
    private void OnActiveUserChange(object sender, ActiveUserChangedEventArgs args)
    {
      ArmadaDebug.DebugTools.Write("GA_Log: AchievementsManager.OnActiveUserChange(sender={0},args={1}) called", sender, args, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      User user = args.User;
      ArmadaDebug.DebugTools.Write("GA_Log: user={0}", user, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      ArmadaDebug.DebugTools.Write("GA_Log: (user == null) {0}", (user == null), ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      // A change to no user requests nothing.
      if (user == null)
      {
        return;
      }

      Armada.Network.PlatformStats.Use.RequestStats();
    }

    /// <summary>
    /// Returns the unlocked flag filled in through the ref argument; the unlock time is read and
    /// discarded. Any exception, from the query or from GetError, yields false, so a failure can't
    /// be told apart from a locked achievement.
    /// </summary>
    public bool IsAchievementUnlocked(AchievementType type) 
    {
      try 
      {
        var unlocked = false;
        uint achievementUnlockTime = 0;
        GalaxyInstance.Stats().GetAchievement(type.ToString(), ref unlocked, ref achievementUnlockTime);
        GalaxyInstance.GetError();
        return unlocked;
      }
      catch 
      {
        return false;
      }
    }

    /// <summary>
    /// Stops at the first locked objective, so this makes at most 24 queries, and fewer when an
    /// early one is locked.
    /// </summary>
    public bool AllHeroicsUnlocked()
    {
      foreach (var objective in _heroicObjectives)
      {
        if (!IsAchievementUnlocked(objective))
        {
          return false;
        }
      }

      return true;
    }

    public void CompleteAchievement(AchievementType type) 
    {
      ArmadaDebug.DebugTools.Write("GA_Log: AchievementsManager.CompleteAchievement(type={0}) called.", type, ArmadaDebug.DebugTools.Categories.CustomLobbyEvents, ArmadaDebug.DebugTools.Importance.VERBOSE);
      // Only GalaxyInstance.Error is swallowed; other exceptions propagate to the caller.
      try 
      {
        GalaxyInstance.Stats().SetAchievement(type.ToString());
        GalaxyInstance.GetError();
        GalaxyInstance.Stats().StoreStatsAndAchievements();
      } 
      catch (GalaxyInstance.Error) 
      {
      }
      // Runs even when setting failed above. Excluding Platinum itself stops the recursion after
      // one level: completing ArenaWin100 while ArenaCheckpoint7 and Campaign_Complete are
      // unlocked calls back once with Platinum, and that call skips this check.
      if (type != AchievementType.Platinum && IsAchievementUnlocked(AchievementType.ArenaCheckpoint7) && IsAchievementUnlocked(AchievementType.ArenaWin100) && IsAchievementUnlocked(AchievementType.Campaign_Complete))
      {
        CompleteAchievement(AchievementType.Platinum);
      }
    }
  }
}
