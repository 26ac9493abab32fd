/*
 * Holds the rule flags, objectives and triggers that drive one match or mission, and serves as the
 * XML-serializable base class for the script types listed in its XmlInclude attributes. PostLoad
 * binds a Session and World; Start runs StartOnce when Started is false, subscribes to world and
 * script events and rebuilds display titles. Each Update evaluates every objective's Trigger by
 * shared integer id, then group triggers, then score, and finally checks whether all living
 * factions share a team. Objectives and their Trigger delegates are paired through the Triggers
 * dictionary, so ids must stay unique across every list.
 */
using ArmadaData;
using static ArmadaData.Bindings;
using Armada.Scripts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Armada
{
    // Having all the Xmlincludes for scripts to be serialized in summary makes me sad :(
    [XmlInclude(typeof(MenuBackground))]
    [XmlInclude(typeof(Deathmatch))]
    [XmlInclude(typeof(CustomMatch))]
    [XmlInclude(typeof(CampaignWarpZone))]
    [XmlInclude(typeof(CampaignCapitalists))]
    [XmlInclude(typeof(CampaignClergy))]
    [XmlInclude(typeof(CampaignMilitary))]
    [XmlInclude(typeof(CampaignCommoners))]
    [XmlInclude(typeof(Armada.Scripts.Archimedes_m01))]
    [XmlInclude(typeof(Armada.Scripts.Archimedes_m02))]
    [XmlInclude(typeof(Armada.Scripts.Archimedes_m03))]
    [XmlInclude(typeof(Armada.Scripts.Archimedes_m04))]
    [XmlInclude(typeof(Armada.Scripts.Archimedes_m05))]
    [XmlInclude(typeof(Armada.Scripts.Archimedes_m06))]
    [XmlInclude(typeof(Armada.Scripts.Bellafide_m01))]
    [XmlInclude(typeof(Armada.Scripts.Bellafide_m02))]
    [XmlInclude(typeof(Armada.Scripts.Bellafide_m03))]
    [XmlInclude(typeof(Armada.Scripts.Bellafide_m04))]
    [XmlInclude(typeof(Armada.Scripts.Bellafide_m05))]
    [XmlInclude(typeof(Armada.Scripts.Bellafide_m06))]
    [XmlInclude(typeof(Armada.Scripts.Hopper_m01))]
    [XmlInclude(typeof(Armada.Scripts.Hopper_m02))]
    [XmlInclude(typeof(Armada.Scripts.Hopper_m03))]
    [XmlInclude(typeof(Armada.Scripts.Hopper_m04))]
    [XmlInclude(typeof(Armada.Scripts.Hopper_m05))]
    [XmlInclude(typeof(Armada.Scripts.Hopper_m06))]
    [XmlInclude(typeof(Armada.Scripts.Quartermaster_m01))]
    [XmlInclude(typeof(Armada.Scripts.Quartermaster_m02))]
    [XmlInclude(typeof(Armada.Scripts.Quartermaster_m03))]
    [XmlInclude(typeof(Armada.Scripts.Quartermaster_m04))]
    [XmlInclude(typeof(Armada.Scripts.Quartermaster_m05))]
    [XmlInclude(typeof(Armada.Scripts.Quartermaster_m06))]
    public class Script
    {
        // Set by StartOnce and written out with the script, so a script loaded with this true
        // skips StartOnce when Start runs again.
        public bool Started;

        public bool ObjectivesBounce = false;

        public bool ShowRallyHelp;
        public bool ShowGroupHelp;

        public int VisibilityModifier = 0;
        public bool ShowObjectives = true;
        public bool BurrowingAllowed = true;
        public bool BuildingAllowed = true;
        public bool BuildFarmsAllowed = true;
        public bool SellingAllowed = true;
        public bool RallyingAllowed = true;
        public bool LevelUpAllowed = true;
        public bool AutoHealAllowed = true;
        public bool ExplorationDisabled;
        public FInt RespawnTime = 6;
        public bool WaterHeals = false;
        public bool OutsideTerritoryGroundDamage = false;
        public FInt OutsideTerritoryDamageRate = 1;
        public bool HeavyWind = false;
        public FInt HeavyWindMin = (FInt).6f;
        public FInt HeavyWindRange = (FInt).5;
        public bool Cold = false;
        public FInt ColdKillTime = 6;
        public FInt ColdSlowdownMax = (FInt).8f;
        // The division happens in float first, giving about 0.0267, and only then is converted to
        // FInt.
        public FInt ColdSlowdown = (FInt)(1.0f / 37.5f);

        public bool EndGameWhenPlayerDies = true;
        public bool PlayMusicOnStart = true;

        public string ButtonHintText;
        public GameActions ButtonHintAction;

        public string ObjectiveHUDText;
        public FInt ObjectiveHUDTimer;

        // Do not serialize:
        [XmlIgnore]
        public World World;

        // InProgress is the first member, so a newly created Objective starts InProgress without
        // being assigned.
        public enum ObjectiveState
        {
            InProgress,
            Completed,
            Failed
        }

        // Death is both the default argument of AddGroupTrigger and the fallback case in
        // UpdateGroupTriggers.
        public enum StateTriggerType
        {
            Proximity,
            Damage,
            Death
        }

        // HandleWorldTriggerEvent treats every type as met through its default branch, so the type
        // does not change behaviour here.
        public enum WorldTriggerType
        {
            Any
        }

        // Only Title is serialized; ProgressTitle and GetProgress are XmlIgnore, so ProgressTitle
        // is empty until UpdateTitle runs, which Start does for every rule.
        public class Rule
        {
            public string Title;
            [XmlIgnore]
            public string ProgressTitle;
            [XmlIgnore]
            public Func<string> GetProgress;

            /// <summary>
            /// XmlSerializer needs a public parameterless constructor to recreate rules on load.
            /// </summary>
            public Rule()
            {
            }

            public Rule(string title, Func<string> getProgress = null)
            {
                Title = title;
                GetProgress = getProgress;
            }

            /// <summary>
            /// With a progress delegate the title becomes the localized progress format filled with
            /// the delegate's text and the plain Title; without one it is just Title.
            /// </summary>
            public void UpdateTitle()
            {
                if (GetProgress != null)
                {
                    ProgressTitle = Localization.Format(ArmadaData.LocString.Mission_Objective_Progress, GetProgress(), Title);
                }
                else
                {
                    ProgressTitle = Title;
                }
            }
        }

        // Id links the objective to its entry in Triggers; Title and State are serialized while
        // the progress delegate is not.
        public class Objective
        {
            public int Id;

            public string Title;

            public ObjectiveState State;

            public bool RemoveOnComplete;

            [XmlIgnore]
            public string ProgressTitle;
            [XmlIgnore]
            public Func<ObjectiveState, string> GetProgress;

            /// <summary>
            /// The delegate is given the current State; when it returns text it is invoked again to
            /// build the formatted title, and when it returns null the plain Title is used.
            /// </summary>
            public void UpdateTitle()
            {
                if (GetProgress != null)
                {
                    string result = GetProgress(State);
                    if (result != null)
                    {
                        ProgressTitle = Localization.Format(ArmadaData.LocString.Mission_Objective_Progress, GetProgress(State), Title);
                        return;
                    }
                }
                
                ProgressTitle = Title;
            }
        }

        // Evaluate is polled each update with the frame time; Execute is called by
        // CompleteObjective with the state that ended the objective.
        public class Trigger
        {
            public delegate ObjectiveState EvaluationFunction(FInt dt);

            public delegate void ExecutionFunction(ObjectiveState finalState);

            public EvaluationFunction Evaluate;

            public ExecutionFunction Execute;
        }

        // One entry per player index in Starvation, read by IsStarving.
        public class StarvationProgress
        {
            public bool IsStarving;
            public FInt Progress;
        }

        // Keyed by the same id as Objective.Id. The field is not public, so XmlSerializer does not
        // write it.
        protected Dictionary<int, Trigger> Triggers = new Dictionary<int, Trigger>();

        public List<Rule> Rules = new List<Rule>();

        // Update evaluates the hidden list first, then this one, then the secondary list.
        public List<Objective> ObjectivesPrimary = new List<Objective>();

        public List<Objective> ObjectivesSecondary = new List<Objective>();

        public List<Objective> ObjectivesHidden = new List<Objective>();

        public bool StarvationEnabled = true;

        // IsStarving indexes this directly by player index, so a player needs an entry before it
        // is asked.
        public SerializableDictionary<int, StarvationProgress> Starvation { get; set; }

        [XmlIgnore]
        public bool ShowSellHints = true;

        [XmlIgnore]
        public bool ShowActorHealth = true;

        [XmlIgnore]
        public bool ShouldDrawShadows = true;

        [XmlIgnore]
        public bool ShouldDrawReflections = true;

        [XmlIgnore]
        public int MusicIntensityOverride = -1;

        public bool ObjectiveHUDOverrideStarving = true;

        public bool HighlightFarms = false;

        public bool HighlightBuildableTerritory = false;

        // Starts at 1 and is only ever raised by GetSkirmishMusicTier.
        int _skirmishTier = 1;

        // Sized by the TransitionCount enum member so each SkirmishMusicTransition value indexes
        // one slot; the values are filled by StartOnce.
        public readonly float[] SkirmishMusicTransitions = new float[(int)MusicManager.SkirmishMusicTransition.TransitionCount];

        // Set by PostLoad; Update and EndSession dereference it, so PostLoad must run before
        // either.
        Session _session;

        public virtual bool UseCommanderVO => true;
        
        public virtual bool ShowHud => true;

        public virtual bool ShowReturnToWarrens => true;

        public virtual int FinalScore => 0;

        public virtual int FinalTime => 0;

        public virtual bool HasNeutralFaction => false;

        // All three must hold: the script-wide switch, the faction's own switch and the stored
        // per-player flag; the checks stop at the first false one.
        public virtual bool IsStarving(int playerIndex)
        {
            return StarvationEnabled && World.Factions[playerIndex].StarvationEnabled && Starvation[playerIndex].IsStarving;
        }

        public virtual void UpdateScore(FInt dt)
        {
        }

        // Primary and secondary objectives default to staying in Triggers after completion, unlike
        // hidden ones.
        protected Objective AddPrimaryObjective(string title, Func<ObjectiveState, string> getProgress, Trigger.EvaluationFunction eval, Trigger.ExecutionFunction exec, bool removeOnComplete = false)
        {
            var objective = CreateObjective(title, getProgress, eval, exec, removeOnComplete);

            ObjectivesPrimary.Add(objective);
            return objective;
        }

        protected Objective AddSecondaryObjective(string title, Func<ObjectiveState, string> getProgress, Trigger.EvaluationFunction eval, Trigger.ExecutionFunction exec, bool removeOnComplete = false)
        {
            var objective = CreateObjective(title, getProgress, eval, exec, removeOnComplete);

            ObjectivesSecondary.Add(objective);
            return objective;
        }

        // Hidden objectives get an empty title and a progress delegate returning an empty string,
        // and by default drop their trigger once completed.
        public Script.Objective AddHiddenObjective(Trigger.EvaluationFunction eval, Trigger.ExecutionFunction exec, bool removeOnComplete = true)
        {
            var objective = CreateObjective(string.Empty, (s) => { return string.Empty; }, eval, exec, removeOnComplete);

            ObjectivesHidden.Add(objective);
            return objective;
        }

        // Triggers.Add would throw on an existing key, which the max-plus-one id avoids.
        private Objective CreateObjective(string title, Func<ObjectiveState, string> getProgress, Trigger.EvaluationFunction eval, Trigger.ExecutionFunction exec, bool removeOnComplete = true)
        {
            // Ids come from the highest id in use by any trigger or objective plus one; with none
            // in use the first id is 1.
            int id = NextObjectiveId();

            var objective = new Objective
            {
                Id = id,
                Title = title,
                RemoveOnComplete = removeOnComplete,
                GetProgress = getProgress
            };

            Triggers.Add(id, new Trigger
            {
                Evaluate = eval,
                Execute = exec,
            });

            return objective;
        }

        // Objective ids are included even after their trigger is removed, so ids are never reused.
        // Example: trigger keys {2}, primary ids {1,2,3} gives max 3 and next id 4.
        private int NextObjectiveId()
        {
            return Triggers.Keys
                .Concat(ObjectivesPrimary.Select(o => o.Id))
                .Concat(ObjectivesSecondary.Select(o => o.Id))
                .Concat(ObjectivesHidden.Select(o => o.Id))
                .DefaultIfEmpty(0).Max() + 1;
        }

        // Records the objective in the primary list with no progress delegate, so its title is
        // objectiveText as given, which may be null.
        protected Objective AddTrigger(Trigger.EvaluationFunction eval, Trigger.ExecutionFunction exec, string objectiveText = null)
        {
            // Takes the next id the same way as CreateObjective.
            int id = NextObjectiveId();

            var objective = new Objective
            {
                Id = id,
                Title = objectiveText,
                RemoveOnComplete = false
            };

            ObjectivesPrimary.Add(objective);
            Triggers.Add(id, new Trigger
            {
                Evaluate = eval,
                Execute = exec,
            });

            return objective;
        }

        // Must run before Start, since Start and Update read World and the session.
        public virtual void PostLoad(Session session, World world)
        {
            _session = session;

            World = world;
        }

        // Runs only when Started is false, so state loaded with Started already true skips it on
        // Start. The eight transition values are indexed by SkirmishMusicTransition.
        public virtual void StartOnce(SessionDescription description)
        {
            Started = true;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T0to1] = 0;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to0] = 0;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T1to2] = 0.17f;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to1] = 0.085f;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T2to3] = 0.34f;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T3to4] = 0.17f;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to3] = 0.34f;

            SkirmishMusicTransitions[(int)MusicManager.SkirmishMusicTransition.T4to0] = 0;
        }

        // The event subscriptions are made on every call, not only the first. Shadows and
        // reflections are both on only when the graphics quality value for the local player count
        // is at least 2.
        public virtual void Start(SessionDescription description)
        {
            if (!Started)
            {
                StartOnce(description);
            }

            World.Events.WorldTriggerEvent.Listen(HandleWorldTriggerEvent);
            World.Events.ScriptEvents.Listen(HandleScriptEvent);

            ShouldDrawReflections = ShouldDrawShadows = ((int)OptionsData.Active.GetGFXQuality(World.LocalPlayerCount) >= 2);

            // Hidden objectives are not refreshed here; their titles are empty anyway.
            foreach (Objective objective in ObjectivesPrimary)
            {
                objective.UpdateTitle();
            }

            foreach (Objective objective in ObjectivesSecondary)
            {
                objective.UpdateTitle();
            }

            foreach(var rule in Rules)
            {
                rule.UpdateTitle();
            }
        }

        public virtual void Stop()
        {
        }

        // Does nothing unless a trigger exists for the id. Execute runs before State is set, and
        // the objective is looked up in primary, then secondary, then hidden order. The trigger is
        // removed only when the objective is found and RemoveOnComplete is true; otherwise it
        // stays and keeps being evaluated, but UpdateObjectives no longer completes it because
        // State is no longer InProgress.
        public void CompleteObjective(int index, ObjectiveState state)
        {
            if (Triggers.TryGetValue(index, out var trigger))
            {
                trigger.Execute?.Invoke(state);

                var objective = ObjectivesPrimary.FirstOrDefault(o => o.Id == index);

                if (objective == null)
                {
                    objective = ObjectivesSecondary.FirstOrDefault(o => o.Id == index);
                }
                if (objective == null)
                {
                    objective = ObjectivesHidden.FirstOrDefault(o => o.Id == index);
                }

                if (objective != null)
                {
                    objective.State = state;
                    if (objective.RemoveOnComplete)
                    {
                        Triggers.Remove(index);
                    }
                }
            }
        }

        // Objectives are checked before group triggers and score, so callbacks from objectives can
        // add group triggers that are evaluated in the same update.
        public virtual void Update(FInt dt)
        {
            UpdateObjectives(dt, ObjectivesHidden);
            UpdateObjectives(dt, ObjectivesPrimary);
            UpdateObjectives(dt, ObjectivesSecondary);

            UpdateGroupTriggers(dt);

            UpdateScore(dt);

            // Check if all remaining players are on the same team, and if so, end the game
            if (_session.Results != null)
            {
                // Every living faction is compared with the first one's team. Example: teams 2, 2,
                // 3 clear the flag at the third faction; with no living factions the loop never
                // runs and the flag stays true.
                bool sameTeam = true;
                var livingFactions = World.Factions.Values.Where(a => a.Alive).ToList();
                for (int i = 0; i < livingFactions.Count(); i++)
                {
                    var other = livingFactions.ElementAt(i);
                    if (other.Team != livingFactions.First().Team)
                    {
                        sameTeam = false;
                        break;
                    }
                }

                if (sameTeam)
                {
                    // There are either 1 or 0 living factions, just treat it as though the player that died wins
                    GameResult gameResult;
                    // When nobody is alive the result gets team -1 and no faction table.
                    if (livingFactions.Count() > 0)
                    {
                        gameResult = new GameResult(livingFactions.First().Team, _session.World.Factions);
                    }
                    else
                    {
                        gameResult = new GameResult(-1, null);
                    }

                    EndSession(gameResult);
                }
            }
        }

        // Count is read on each pass, so objectives appended to the same list by callbacks are
        // evaluated in this pass too. Objectives whose trigger was removed are skipped.
        void UpdateObjectives(FInt dt, List<Objective> objectives)
        {
            for (int i = 0; i < objectives.Count; ++i)
            {
                var objective = objectives[i];

                if (Triggers.TryGetValue(objective.Id, out Trigger trig))
                {
                    // A missing evaluator counts as InProgress, so such an objective only ends
                    // through a direct CompleteObjective call.
                    ObjectiveState result = trig?.Evaluate != null ? trig.Evaluate(dt) : ObjectiveState.InProgress;

                    if (objective.State == ObjectiveState.InProgress && result != ObjectiveState.InProgress)
                    {
                        CompleteObjective(objective.Id, result);
                    }
                }
            }
        }

        // Polled every update by UpdateGroupTriggers and dropped from the list once Complete is
        // set.
        private class GroupStateTrigger
        {
            public string GroupName;
            public Action Callback;
            public StateTriggerType TriggerType;

            public bool Complete;
        }

        // Matched by GroupName against the trigger name carried by a world trigger event.
        private class WorldTrigger
        {
            public string GroupName;
            public Action<GameplayEntity> Callback;
            public WorldTriggerType Type;
            public bool RemoveOnComplete;

            public bool Complete;
        }

        List<GroupStateTrigger> GroupTriggers = new List<GroupStateTrigger>();

        List<WorldTrigger> WorldTriggers = new List<WorldTrigger>();

        // Only the first result reaches the session; once the session holds results, further calls
        // return early.
        public virtual void EndSession(GameResult result)
        {
            if (_session.Results != null)
            {
                return;
            }

            _session.EndSession(result);
        }

        // The tier only climbs. Example: stored 1, faction HighestTier 3 gives 3; a later faction
        // at 2 still gets 3.
        public virtual int GetSkirmishMusicTier(Faction audioSourceFaction)
        {
            _skirmishTier = Math.Max(_skirmishTier, audioSourceFaction.HighestTier);
            return _skirmishTier;
        }

        // The group name is resolved on each update, not now, so the squad may be created after
        // registration.
        protected void AddGroupTrigger(string groupName, Action triggerAction, StateTriggerType type = StateTriggerType.Death)
        {
            var newTrigger = new GroupStateTrigger();

            newTrigger.GroupName = groupName;
            newTrigger.TriggerType = type;
            newTrigger.Callback = triggerAction;
            newTrigger.Complete = false;

            GroupTriggers.Add(newTrigger);
        }

        // Triggers are searched with List.Find, so when two share a group name only the
        // earlier-added one responds to events.
        protected void AddWorldTrigger(string groupName, bool removeOnComplete, Action<GameplayEntity> triggerAction, WorldTriggerType type = WorldTriggerType.Any)
        {
            var entities = GetGroup(groupName);

            var newTrigger = new WorldTrigger();

            newTrigger.GroupName = groupName;
            newTrigger.Callback = triggerAction;
            newTrigger.RemoveOnComplete = removeOnComplete;
            newTrigger.Type = type;

            WorldTriggers.Add(newTrigger);
        }

        // Built structures and actors count as damaged when health is below maximum; structures
        // still under construction are ignored. The callback fires once and the trigger is then
        // dropped.
        private void HandleDamageTrigger(GroupStateTrigger triggerInfo)
        {
            var group = GetGroup(triggerInfo.GroupName);

            if (group.Any(x => x is Structure && (x as Structure).BuildComplete == true && (x as Structure).Health < (x as Structure).GetMaxHealth()) ||
                group.Any(x => x is Actor && (x as Actor).Health < (x as Actor).GetMaxHealth())
            )
            {
                if (triggerInfo.Callback != null)
                {
                    triggerInfo.Callback();
                }

                triggerInfo.Complete = true;
            }
        }

        // An empty or unknown group counts as dead, so a name with no squad fires on the first
        // update after registration.
        private void HandleDeathUpdateTrigger(GroupStateTrigger triggerInfo)
        {
            var group = GetGroup(triggerInfo.GroupName);

            if (group.Count() == 0 || group.All(x => !x.Alive))
            {
                if (triggerInfo.Callback != null)
                {
                    triggerInfo.Callback();
                }

                triggerInfo.Complete = true;
            }
        }

        private void HandleProximityTrigger(GroupStateTrigger triggerInfo)
        {
            var group = GetGroup(triggerInfo.GroupName);
        }

        // Override point for named script events; the base class ignores them.
        protected virtual void HandleScriptEvent(object sender, string eventName)
        {
        }

        private void HandleWorldTriggerEvent(object sender, WorldEvents.EventArgsWorldTrigger args)
        {
            var trigger = WorldTriggers.Find(x => x.GroupName == args.TriggerName);
            if (trigger == null)
            {
                return;
            }

            bool triggerMet = false;
            switch (trigger.Type)
            {
                default:
                    triggerMet = true;
                    break;
            }

            if (triggerMet)
            {
                // The callback receives the event's source entity.
                trigger.Callback(args.Source);
                if (trigger.RemoveOnComplete)
                {
                    // This removes the group's entities, not the WorldTrigger entry, so later
                    // events with the same name still reach the callback.
                    RemoveGroup(args.TriggerName);
                }
            }
        }

        // After RemoveAt the index is stepped back so the element that moved into slot i is not
        // skipped. Example: completing index 1 of three moves the old index 2 to 1, which is
        // checked next.
        private void UpdateGroupTriggers(FInt dt)
        {
            for (int i = 0; i < GroupTriggers.Count; ++i)
            {
                var trigger = GroupTriggers[i];

                switch (trigger.TriggerType)
                {
                    case StateTriggerType.Proximity:
                        HandleProximityTrigger(trigger);
                        break;
                    case StateTriggerType.Damage:
                        HandleDamageTrigger(trigger);
                        break;
                    case StateTriggerType.Death:
                    default:
                        HandleDeathUpdateTrigger(trigger);
                        break;
                }

                if (trigger.Complete)
                {
                    GroupTriggers.RemoveAt(i);
                    --i;
                }
            }
        }

        protected IEnumerable<Entity> SpawnGroup(string groupName)
        {
            // The group is copied to a list before spawning, so changes to the squad during Spawn
            // do not disturb the loop; null entries are kept in the returned list but not spawned.
            var spawned = GetGroup(groupName).ToList();
            foreach (var entity in spawned)
            {
                if (entity != null)
                {
                    entity.Spawn();
                }
            }
            return spawned;
        }

        // An unknown squad name yields a fresh empty list rather than null, so callers can
        // enumerate without checks.
        public IEnumerable<GameplayEntity> GetGroup(string groupname)
        {
            if (World.Squads.Get(groupname) == null)
            {
                return new List<GameplayEntity>();
            }

            return World.Squads.Get(groupname).Units;
        }

        // The first unit of the squad, or null when the squad is unknown or has no units.
        public GameplayEntity GetGroupLeader(string groupname)
        {
           if (World.Squads.Get(groupname) == null)
            {
                return null;
            }

            return World.Squads.Get(groupname).Units.FirstOrDefault();
        }

        protected void SetGroupPlayerIndex(string groupname, int playerIndex)
        {
            var group = GetGroup(groupname);

            foreach (var unit in group)
            {
                unit.PlayerIndex = playerIndex;
            }
        }

        // Buildables are killed with environment damage, so they go through Die; every other
        // entity is removed directly.
        protected void RemoveGroup(string name)
        {
            var group = GetGroup(name);

            foreach (var entity in group)
            {
                if (entity is Buildable)
                {
                    (entity as Buildable).Die(null, WeaponData.DamageType.ENVIRONMENT);
                }
                else
                {
                    entity.Remove();
                }
            }
        }

        // Each unit overwrites the result, so this returns the last unit's GridPosition, or
        // Point2.Zero for an empty or unknown group. Example: units at (1,1) then (4,2) give
        // (4,2).
        protected Point2 GetGroupPosition(string groupName)
        {
            Point2 position = Point2.Zero;
            var group = GetGroup(groupName);
            foreach (var unit in group)
            {
                position = unit.GridPosition;
            }

            return position;
        }
    }
}
