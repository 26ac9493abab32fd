/*
 * Holds per-session rule flags and debug toggles, and carries out cheat commands against the
 * session's world. PostLoad must run first, because AllowCheats, SwitchPlayerFaction, Cheat and
 * every cheat helper read the session it stores. Cheat is the single public entry for cheats: it
 * refuses when the world is missing, marks HasCheated, posts the cheat's name as an info message,
 * then dispatches to a private helper. Those helpers edit factions, structures, visibility, scene
 * timing or script objectives. The invulnerability and motion-prediction flags are only toggled
 * here.
 */
using System.Linq;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    public class GameRules
    {
        /// <summary>
        /// Null until PostLoad sets it, and every method that reaches the world dereferences it.
        /// </summary>
        Session _session;

        /// <summary>
        /// The XmlIgnore members are runtime-only and are left out when the rules are serialized.
        /// HasCheated has no such attribute, so it is the one public field here that gets saved.
        /// </summary>
        [XmlIgnore]
        public bool AllowPause = false;
        [XmlIgnore]
        public bool AllUnitsInvulnerable = false;
        [XmlIgnore]
        public bool AllCommandersInvulerable = false;
        [XmlIgnore]
        public bool HideHud = false;
        [XmlIgnore]
        public bool ShowAITools = false;
        [XmlIgnore]
        public Usage CurrentSessionUsage;
        [XmlIgnore]
        public bool ShowTriggerNames = false;
        [XmlIgnore]
        public bool ShowEntityHeights = true;   //just a default value.
        [XmlIgnore]
        public bool PredictMotion = true;
        /// <summary>
        /// Set by Cheat before any cheat runs, including cheats that only flip a flag, and never
        /// cleared in this class.
        /// </summary>
        public bool HasCheated;

        public enum Usage : int
        {
            Game,
            Replay,
            Editor,
            Menu,
        }

        public enum CheatType : int
        {
            GrantFood,
            CompleteConstruction,
            GrantHealthToCommanders,
            RemoveFood,
            RevealMap,
            AllUnitsInvulnerable,
            AllCommandersInvulerable,
            ToggleSlomo,
            ToggleWeather,
            Starve,
            StopStarvation,
            PredictMotion,
            ForceDesync,
            Win,
            Lose,
        }

        public GameRules()
        {
        }

        /// <summary>
        /// Records how the session is being used and keeps the session for later calls, so it must
        /// come before any method that reads the world.
        /// </summary>
        public void PostLoad(Session session, Usage usage)
        {
            CurrentSessionUsage = usage;
            _session = session;
        }

        public void Start(bool allowPause)
        {
            AllowPause = allowPause;
        }

        /// <summary>
        /// All three conditions must hold: pausing is allowed for this session, cheats are enabled
        /// in the active options, and no results are set on the session yet.
        /// </summary>
        public bool AllowCheats()
        {
            return AllowPause && OptionsData.Active.Other.EnableCheats && _session.Results == null;
        }

        public void ToggleHud()
        {
            HideHud = !HideHud;
        }

        public void ToggleAITools()
        {
            ShowAITools = !ShowAITools;
        }

        /// <summary>
        /// Moves local control from oldPlayer to newPlayer. The factions swap PlayerControlled, the
        /// players swap IsBot, and the two identities are exchanged on both the players and their
        /// factions, so each faction's identity keeps matching its player's.
        /// </summary>
        public void SwitchPlayerFaction(Player oldPlayer, Player newPlayer)
        {
            // Does nothing when newPlayer is null or the same player, or when either faction lacks
            // a commander; the camera step below needs the new commander.
            if (newPlayer == null || newPlayer == oldPlayer
             || oldPlayer.GetFaction(_session).Commander == null
             || newPlayer.GetFaction(_session).Commander == null)
            {
                return;
            }

            int oldPadIndex = oldPlayer.GetGamepadIndex();
            int newPadIndex = newPlayer.GetGamepadIndex();

            oldPlayer.GetFaction(_session).PlayerControlled = false;
            newPlayer.GetFaction(_session).PlayerControlled = true;

            oldPlayer.IsBot = true;
            newPlayer.IsBot = false;
            //switch identities for now
            var id = oldPlayer.Identity;
            // The old identity is held in id because oldPlayer.Identity is overwritten before
            // newPlayer receives it.
            oldPlayer.Identity = newPlayer.Identity;
            oldPlayer.GetFaction(_session).Identity = newPlayer.Identity;
            newPlayer.Identity = id;
            newPlayer.GetFaction(_session).Identity = id;

            newPlayer.GetFaction(_session).Camera.SetBehaviorFollow(newPlayer.GetFaction(_session).Commander);

            // Listeners receive newPlayer as the event argument.
            _session.World.Events.SwitchPlayerFaction.FireEvent(this, newPlayer);
        }

        public void Cheat(CheatType ct)
        {
            // With no world, no cheat runs, no message is posted and HasCheated stays as it was.
            if (_session.World == null)
            {
                return;
            }

            HasCheated = true;
            // The message text is the enum member's name, e.g. "GrantFood".
            _session.World.Events.MessageEvents.FireEvent(this, new WorldEvents.EventArgsMessage
            {
                Text = ct.ToString(),
                MessageType = WorldEvents.WorldMessageType.Info
            });

            switch (ct)
            {
                case CheatType.GrantFood:
                    CheatGrantFood();
                    break;
                case CheatType.CompleteConstruction:
                    CheatCompleteConstruction();
                    break;
                case CheatType.GrantHealthToCommanders:
                    CheatGrantHealthToCommanders();
                    break;
                case CheatType.RemoveFood:
                    CheatRemoveFood();
                    break;
                case CheatType.RevealMap:
                    CheatRevealMap();
                    break;
                case CheatType.AllUnitsInvulnerable:
                    CheatAllUnitsInvulnerable();
                    break;
                case CheatType.AllCommandersInvulerable:
                    CheatAllCommandersInvulnerable();
                    break;
                case CheatType.ToggleSlomo:
                    CheatToggleSlomo();
                    break;
                case CheatType.ToggleWeather:
                    CheatToggleWeather();
                    break;
                case CheatType.Starve:
                    CheatStarve();
                    break;
                case CheatType.StopStarvation:
                    CheatStopStarvation();
                    break;
                case CheatType.PredictMotion:
                    CheatPredictMotion();
                    break;
                case CheatType.ForceDesync:
                    CheatForceDesync();
                    break;
                case CheatType.Win:
                    Win();
                    break;
                case CheatType.Lose:
                    Lose();
                    break;
                // Values not listed still set HasCheated and still post their name, but change
                // nothing else.
                default:
                    break;
            }
        }

        #region Cheats

        private void CheatGrantFood()
        {
            foreach (var f in _session.World.Factions.Values)
            {
                // Adds 5000 food to every faction in the world, including factions that no player
                // controls.
                f.Food += 5000;
            }
        }

        private void CheatCompleteConstruction()
        {
            foreach (var s in _session.World.EntityStructures)
            {
                // Unfinished structures are forced to full health and to their full build time.
                // They then receive OnBuildNearlyComplete before OnFinishedBuild, in that order.
                if (!s.BuildComplete)
                {
                    s.Health = s.GetMaxHealth();

                    s.BuildProgress = s.GetData().BuildTime;

                    s.ExecuteEvent(EventType.OnBuildNearlyComplete);
                    s.OnFinishedBuild();
                }
                else
                {
                    // Finished structures with a production behavior get their production progress
                    // set to the structure's build time. This happens only while fewer than
                    // MaxSpawnedAtOnce of its units exist.
                    var bd = s.GetData().GetBehavior<BehaviorDataProduction>();
                    if (bd != null)
                    {
                        if (s.GetBehavior<Behaviors.Production>().Produced.Count < bd.MaxSpawnedAtOnce)
                        {
                            (s.Behaviors.Find(a => a.Data == bd) as Behaviors.Production).ProductionProgress
                                = s.GetData().BuildTime; //complete new production if can spawn more
                        }
                    }
                }

                // This clearing sits inside the structure loop, so it runs once per structure and
                // does not run at all when the world has no structures.
                foreach (var p in PlayerGroup.Active.Players)
                {
                    if (!p.IsObserver(_session)) //check for valid faction before removing queue
                    {
                        _session.World.Factions[p.ArmyIndex].Army.BuildQueue.Clear();
                    }
                }
            }
        }

        private void CheatGrantHealthToCommanders()
        {
            foreach (var f in _session.World.Factions.Values)
            {
                if (f.Commander != null)
                {
                    // Sets max health to 100 even if it was higher before, then heals the
                    // commander to that value.
                    f.Commander.MaxHealth = 100;
                    f.Commander.Health = f.Commander.MaxHealth;
                }
            }
        }

        private void CheatRemoveFood()
        {
            foreach (var f in _session.World.Factions.Values)
            {
                f.Food = 0;
            }
        }

        private void CheatStarve()
        {
            // Only farms and campfires, matched by their data entries, are affected. The mineral
            // at each one's grid position is emptied, and positions with no mineral are skipped.
            var foodStructs = _session.World.EntityStructures.Where(s => s.GetData() == DataSet.Active.FarmData || s.GetData() == DataSet.Active.CampfireData);
            foreach (var structure in foodStructs)
            {
                var m = _session.World.GetMineral(structure.GridPosition);
                if (m != null)
                {
                    m.Minerals = 0;
                }
            }
        }

        private void CheatStopStarvation()
        {
            // Flips StarvationEnabled, so a second use restores the previous setting.
            _session.World.Script.StarvationEnabled = !_session.World.Script.StarvationEnabled;
        }

        private void CheatPredictMotion()
        {
            // After flipping the flag, posts its new value as a second message following the cheat
            // name, e.g. "False".
            PredictMotion = !PredictMotion;

            _session.World.Events.MessageEvents.FireEvent(this, new WorldEvents.EventArgsMessage
            {
                Text = PredictMotion.ToString(),
                MessageType = WorldEvents.WorldMessageType.Info
            });
        }

        private void CheatRevealMap()
        {
            // Every cell of every team's grid goes through SetVisible and then SetNotVisible,
            // which leaves it not currently visible. The exploration event fires once, with null
            // args, after all teams are done.
            foreach (var t in _session.World.Teams.Values)
            {
                for (int i = 0; i < _session.World.Dimensions.X; ++i)
                {
                    for (int k = 0; k < _session.World.Dimensions.Z; ++k)
                    {
                        Point2 p = new Point2(i, k);
                        t.Visibility.SetVisible(p);
                        t.Visibility.SetNotVisible(p);
                    }
                }
            }

            _session.World.Events.ExplorationEvents.FireEvent(this, null);
        }

        private void CheatAllUnitsInvulnerable()
        {
            AllUnitsInvulnerable = !AllUnitsInvulnerable;
        }

        private void CheatAllCommandersInvulnerable()
        {
            AllCommandersInvulerable = !AllCommandersInvulerable;
        }

        private void CheatForceDesync()
        {
            // Sets the scene's time scale to 0.1.
            _session.World.Scene.TimeScale = .1f;
        }

        private void Win()
        {
            // Marks each primary objective Completed; Lose does the same with Failed, and the
            // script handles the outcome.
            foreach (var o in _session.World.Script.ObjectivesPrimary)
            {
                _session.World.Script.CompleteObjective(o.Id, Script.ObjectiveState.Completed);
            }
        }

        private void Lose()
        {
            foreach (var o in _session.World.Script.ObjectivesPrimary)
            {
                _session.World.Script.CompleteObjective(o.Id, Script.ObjectiveState.Failed);
            }
        }

        private void CheatToggleSlomo()
        {
            // Tests the current frame time. Any nonstandard frame time, whatever caused it, resets
            // the scale to one; otherwise the slomo speed is applied.
            if (_session.World.Scene.FrameTime != SceneManager.StandardFrameTime)
            {
                _session.World.Scene.TimeScale = FIntConst.OneF;
            }
            else
            {
                _session.World.Scene.TimeScale = SceneManager.SlomoSpeed;
            }
        }

        private void CheatToggleWeather()
        {
            _session.World.ToggleWeather();
        }
        
        #endregion
             
    }
}
