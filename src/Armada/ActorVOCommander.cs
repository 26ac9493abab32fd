/*
 * Turns game events and player input into a commander's spoken barks, dialog bubbles and interface
 * sounds. PostLoad binds the instance to its actor and subscribes to world events, and Dispose
 * removes the same handlers. The event handlers mostly set or extend countdown fields and call
 * Speak. Update and UpdateCommanderTimers run those countdowns every frame and fire reminders for
 * production, food, exploration, battles, taunts and starvation. UpdateAudioFromVizInputs records
 * which rally groups are held, and UpdateCommanderTimers reads that state for its hold-fire and
 * fire-at-will feedback. OnCommanderDialogEvent applies flood prevention, builds a bubble through
 * SetCommanderDialog and plays the matching audio event.
 */
using Armada.Utils;
using ArmadaData;
using ArmadaData.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

namespace Armada
{
    /// <summary>
    /// Per-commander voice-over state. Almost every field is a countdown that Update or
    /// UpdateCommanderTimers lowers by dt and that an event handler raises again. The rest are
    /// flags and counts that gate repeated lines.
    /// </summary>
    public class ActorVOCommander : ActorVO
    {
        /// <summary>
        /// Starting value of both _enemyBaseDiscoveredTimer and _enemyUnitScouted, in the same time
        /// units as the dt passed to Update.
        /// </summary>
        private const float EXPLORE_REMINDER_TIME = 45f;

        /// <summary>
        /// Floor that OnEnemyUnitScouted applies to _enemyUnitScouted when an enemy structure is
        /// scouted.
        /// </summary>
        private const float SCOUT_STRUCTURE_REMINDER_TIME = 45f;

        /// <summary>
        /// Floor that OnEnemyUnitScouted applies to _enemyUnitScouted when a non-commander enemy
        /// actor is scouted. It is shorter because that enemy is in view at that moment.
        /// </summary>
        private const float SCOUT_UNIT_REMINDER_TIME = 10f;

        private const float GREETINGS_DIST = 6f;

        /// <summary>
        /// The range is squared so the greeting check can compare against LengthSquared without a
        /// square root: 6 becomes 36.
        /// </summary>
        private const float GREETINGS_DIST_SQ = GREETINGS_DIST * GREETINGS_DIST;

        /// <summary>
        /// The last input whose action set differed from the one before. UpdateAudioFromVizInputs
        /// returns early when the actions match, so its rally, build and sell handling runs only on
        /// frames where the input changes.
        /// </summary>
        private Input _lastInput;

        private FInt _soundOffTimer = -1;

        /// <summary>
        /// Greeting and taunt state per faction, filled in PostLoad for every faction in the world,
        /// including this commander's own faction and its allies. UpdateCommanderTimers and
        /// OnDamage index it directly, so a faction without an entry would throw
        /// KeyNotFoundException.
        /// </summary>
        private Dictionary<Faction, Taunt> _taunts = new Dictionary<Faction, Taunt>();

        /// <summary>
        /// Production and build cost of this team's units that died on screen, summed by
        /// OnUnitDeath and judged against _valueKilled when _damageTimer runs out.
        /// </summary>
        private float _valueLost;

        /// <summary>
        /// Cost of enemy units that died on screen, the counterpart of _valueLost in the battle win
        /// or loss check.
        /// </summary>
        private float _valueKilled;

        /// <summary>
        /// Group number passed to the last OnRally call that got through; -1 stands for rally group
        /// 2.
        /// </summary>
        private int _lastRallyOrder;

        /// <summary>
        /// While positive, OnRally ignores a repeat of the same group number.
        /// </summary>
        private float _rallySameTimer;

        /// <summary>
        /// While positive, OnRally ignores every rally, whichever group it names.
        /// </summary>
        private float _rallyDifferentTimer;

        private const float RallySameTimeout = 2f;

        private const float RallyDifferentTimeout = 1f;

        /// <summary>
        /// Alert cooldown. OnAlertEvent restarts it on every qualifying hit, including the hits it
        /// stays silent for.
        /// </summary>
        private float _alertTimer;

        private const float AlertTimeout = 3f;

        /// <summary>
        /// Restarted by OnDamage on each relevant hit. The battle verdict is only reached once it
        /// counts down through zero, meaning after a lull in combat.
        /// </summary>
        private float _damageTimer;

        private const float DamageTimeout = 3f;

        /// <summary>
        /// After a win or loss line this blocks another verdict for BattleResponseTimeout.
        /// </summary>
        private float _battleResponseTimer;

        /// <summary>
        /// Set while the rally group 1 action is held, from UpdateAudioFromVizInputs; GetFireType
        /// reads it.
        /// </summary>
        private bool _rallyActive1;

        /// <summary>
        /// Set while the rally group 2 action is held; GetFireType reads it.
        /// </summary>
        private bool _rallyActive2;

        /// <summary>
        /// Number of hold-fire lines counted during the current group 1 hold. It is reset when the
        /// key is released or when fire-at-will is reached.
        /// </summary>
        private int _rally1HoldDialogCount;

        private int _rally2HoldDialogCount;

        /// <summary>
        /// True once the production-blocked tip has been spoken. After that, clearing the blockage
        /// resets the countdown to the longer reminder time instead of the first-warning time.
        /// </summary>
        private bool _seenProductionBlockedMessage;

        /// <summary>
        /// Counts down only while some deck card is blocked. When it reaches zero the tip is
        /// spoken.
        /// </summary>
        private float _productionBlockedTimer = ProductionBlockedTime;

        /// <summary>
        /// Accumulates dt while a rally key is held (fire type Move or Attack). The hold-fire,
        /// focus-fire and fire-at-will feedback waits until it passes HoldYourFireTime.
        /// </summary>
        private float _holdYourFireTimer;

        private const float HoldYourFireTime = 0.5f;

        /// <summary>
        /// XmlIgnore keeps this flag out of serialized state. When set, it disables the
        /// too-much-food check in UpdateCommanderTimers.
        /// </summary>
        [XmlIgnore]
        public bool SuppressTooMuchFood;

        /// <summary>
        /// XmlIgnore keeps this flag out of serialized state. When set, it disables the
        /// production-blocked tip.
        /// </summary>
        [XmlIgnore]
        public bool SuppressProductionBlocked;

        /// <summary>
        /// Food amount seen on the previous frame, so the too-much-food tip fires only when food
        /// crosses upward past 500.
        /// </summary>
        private FInt _lastFood;

        private FInt _fidgetTimer = -1;

        private FInt _saluteTimer = -1;

        /// <summary>
        /// Flood-prevention countdowns keyed by line, created fresh in PostLoad. Update lowers each
        /// entry until it first drops below zero, and OnCommanderDialogEvent treats any value at or
        /// below zero as expired.
        /// </summary>
        private Dictionary<LocString, float> _commanderDialogMessageTimers;

        private const float FidgetCooldownVariancePerUnit = 10f;

        private FInt _actorKillTimer;

        /// <summary>
        /// Scout reminder countdown. It only runs once _enemyBaseDiscoveredTimer is no longer
        /// positive, and OnEnemyUnitScouted can raise it while it is still above zero.
        /// </summary>
        private float _enemyUnitScouted = EXPLORE_REMINDER_TIME; //After exploring base

        /// <summary>
        /// PostLoad also sets this to -1 when no enemy faction owns a gristmill at load time.
        /// </summary>
        private float _enemyBaseDiscoveredTimer = EXPLORE_REMINDER_TIME; //When the enemy structure is discovered. -1 means has been met or we are the first to meet.

        private const float SplitScreenAlertAllCommandersTimeout = 5f;

        private const float ProductionBlockedTime = 10f;

        private const float ProductionBlockedReminderTime = 30f;

        /// <summary>
        /// Starvation state on the previous check. UpdateStarvationWarning uses it to detect the
        /// frame on which starvation ends.
        /// </summary>
        private bool _wasStarving = false;

        private const float TauntTimeout = 180f;

        private const float TauntBattleTimeout = 5f;

        private const float TooMuchFoodTimeout = 15f;

        /// <summary>
        /// Cooldown after the too-much-food tip. While it is positive, another upward crossing of
        /// 500 food stays silent.
        /// </summary>
        private FInt _tooMuchFoodTimer;

        /// <summary>
        /// One flag per structure tier 0 to 3, so the first structure built in each tier is
        /// announced once per instance. A Tier outside 0 to 3 would throw IndexOutOfRangeException.
        /// </summary>
        private bool[] _tierBuilt = new bool[4];

        /// <summary>
        /// A qualifying unit must be worth at least 10% of the destroyed player's net worth to count as valuable to destroy. This prevents nonsensical responses like when a player kills one new unit.
        /// </summary>
        private const float MinNetWorthValueKilledForResponse = .1f;

        /// <summary>
        /// A qualifying battle must be at least a 40% win or 40% loss to produce a line.
        /// </summary>
        private const float ValueDiffForResponse = .6f;

        /// <summary>
        /// Cooldown after a battle win or loss line.
        /// </summary>
        private const float BattleResponseTimeout = 15f;

        /// <summary>
        /// Cooldown after an actor-death line. While it runs, OnUnitDeath skips actor deaths
        /// entirely, including the value bookkeeping.
        /// </summary>
        private const float ActorKillTimeout = 15f;

        /// <summary>
        /// Binds this voice-over to its actor, creates per-load state and subscribes to world
        /// events. Update and Dispose both rely on _entity, which is set here.
        /// </summary>
        public override void PostLoad(Actor actor)
        {
            base.PostLoad(actor);

            // If the instance is already bound, its existing subscriptions are removed first.
            // Dispose reads _entity, so this has to run before _entity is replaced.
            if (_entity != null)
            {
                Dispose();
            }

            _entity = actor;

            _holdYourFireTimer = 0;
            // Flood-prevention timers are not carried across loads; every line starts unthrottled.
            _commanderDialogMessageTimers = new Dictionary<LocString, float>();

            // Only adds missing factions. Entries already present keep their greeting flag and
            // taunt timer.
            foreach (Faction faction in actor.World.Factions.Values)
            {
                if (!_taunts.ContainsKey(faction))
                {
                    _taunts.Add(faction, new Taunt());
                }
            }

            //possibly skip the reminder if it's 
            if (!_entity.World.Factions.Values.Any(f => f.Team != _entity.TeamIndex && f.Gristmills.Count > 0))
            {
                // With no enemy gristmill on the map there is no base to find, so the explore
                // reminder is disabled and the scout reminder counts down directly.
                _enemyBaseDiscoveredTimer = -1;
            }

            // This list must match the one in Dispose. A handler added here but not removed there
            // would keep firing after a rebind, and PostLoad would subscribe it again.
            _entity.World.Events.AlertEvent.Listen(OnAlertEvent);
            _entity.World.Events.CommanderDialogEvent.Listen(OnCommanderDialogEvent);
            _entity.World.Events.FarmExhaustedEvent.Listen(OnFarmExhausted);
            _entity.World.Events.EnemyStructureDiscovered.Listen(OnEnemyStructureDiscovered);
            _entity.World.Events.EnemyUnitScouted.Listen(OnEnemyUnitScouted);
            _entity.World.Events.UnitDeath.Listen(OnUnitDeath);
            _entity.World.Events.DamageEvents.Listen(OnDamage);
            _entity.World.Events.Respawn.Listen(OnSpawn);
            _entity.World.Events.BuildStructureEvents.Listen(OnBuildStructure);
            _entity.World.Events.FactionLostEvent.Listen(OnFactionLost);
            _entity.World.Events.WeaponReadyEvent.Listen(OnWeaponReady);
        }

        /// <summary>
        /// Unsubscribes the same eleven handlers that PostLoad subscribes, on the world of the
        /// current _entity.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            _entity.World.Events.AlertEvent.StopListening(OnAlertEvent);
            _entity.World.Events.CommanderDialogEvent.StopListening(OnCommanderDialogEvent);
            _entity.World.Events.FarmExhaustedEvent.StopListening(OnFarmExhausted);
            _entity.World.Events.EnemyStructureDiscovered.StopListening(OnEnemyStructureDiscovered);
            _entity.World.Events.EnemyUnitScouted.StopListening(OnEnemyUnitScouted);
            _entity.World.Events.UnitDeath.StopListening(OnUnitDeath);
            _entity.World.Events.DamageEvents.StopListening(OnDamage);
            _entity.World.Events.Respawn.StopListening(OnSpawn);
            _entity.World.Events.BuildStructureEvents.StopListening(OnBuildStructure);
            _entity.World.Events.FactionLostEvent.StopListening(OnFactionLost);
            _entity.World.Events.WeaponReadyEvent.StopListening(OnWeaponReady);
        }

        /// <summary>
        /// Does nothing beyond the base update when the script turns commander voice-over off. All
        /// countdowns then stay frozen.
        /// </summary>
        public override void Update(FInt dt)
        {
            base.Update(dt);

            if (!_entity.World.Script.UseCommanderVO)
            {
                return;
            }

            // Only commanders with a player index run the gameplay reminders. The alert and flood
            // countdowns below tick for every instance.
            if (_entity.PlayerIndex >= 0)
            {
                UpdateCommanderTimers(dt);
            }

            if (_alertTimer > 0f)
            {
                _alertTimer -= dt;
            }

            if (_commanderDialogMessageTimers != null)
            {
                // The keys are copied because assigning through the indexer while enumerating the
                // dictionary itself can invalidate the enumerator.
                List<LocString> dialogKeys = new List<LocString>(_commanderDialogMessageTimers.Keys);
                foreach (LocString key in dialogKeys)
                {
                    // A countdown stops at its first negative value, so finished entries stay
                    // slightly below zero instead of drifting further.
                    if (_commanderDialogMessageTimers[key] >= 0f)
                    {
                        _commanderDialogMessageTimers[key] -= dt;
                    }
                }
            }
        }

        /// <summary>
        /// Runs every frame for player commanders and drives the reminders, the rally feedback, the
        /// battle verdicts, the taunts and the starvation check. It returns at once while non-quest
        /// speech is suppressed, which freezes all of those countdowns.
        /// </summary>
        private void UpdateCommanderTimers(FInt dt)
        {
            if (_suppressNonQuestSpeech)
            {
                return;
            }

            if (_rallyDifferentTimer > 0f)
            {
                _rallyDifferentTimer -= dt;
            }

            if (_rallySameTimer > 0f)
            {
                _rallySameTimer -= dt;
            }

            if (_actorKillTimer > 0)
            {
                _actorKillTimer -= dt;
            }

            // Blocked production is only reported when the script allows selling. A card counts as
            // blocked when it has a DeckStats entry marked Blocked.
            if (_entity.World.Script.SellingAllowed && !SuppressProductionBlocked)
            {
                bool productionStopped = false;

                foreach (DeckData.Card card in _entity.Faction.Deck.Cards)
                {
                    Faction.DeckStat deckStat;
                    if (_entity.Faction.DeckStats.TryGetValue(card.Data, out deckStat) && deckStat.Blocked)
                    {
                        productionStopped = true;
                        break;
                    }
                }

                if (productionStopped)
                {
                    // Example: when a card first becomes blocked the timer is at 10. It reaches
                    // zero after 10 units, the tip plays and the timer is reset to 30, so the tip
                    // repeats every 30 units until the blockage clears.
                    if (_productionBlockedTimer > 0)
                    {
                        _productionBlockedTimer -= dt;
                        if (_productionBlockedTimer <= 0)
                        {
                            _seenProductionBlockedMessage = true; //Doesn't matter how it goes off, it will re-speak until they resolve it.
                            _productionBlockedTimer = ProductionBlockedReminderTime;
                            Speak(LocString.VO_Tip_ProductionBlocked, DialogType.CommanderBarkFlavor);
                        }
                    }
                }
                else
                {
                    // Once the blockage clears, the timer is reset to a full value for the next
                    // blockage: 30 if the tip has ever played, otherwise 10.
                    if (_seenProductionBlockedMessage)
                    {
                        _productionBlockedTimer = ProductionBlockedReminderTime;
                    }
                    else
                    {
                        _productionBlockedTimer = ProductionBlockedTime;
                    }
                }
            }

            // Edge check against 500 food. Going from 480 to 510 speaks if the cooldown has
            // expired, and 510 to 520 does not. Dropping to 490 and rising to 505 within 15 units
            // of the last tip also stays silent.
            if (!_entity.Faction.InfiniteFood && !SuppressTooMuchFood)
            {
                FInt food = _entity.Faction.Food;
                if (_lastFood < 500)
                {
                    if (food >= 500 && _tooMuchFoodTimer <= 0)
                    {
                        Speak(LocString.VO_Tip_TooMuchFood, DialogType.CommanderBarkFlavor);
                        _tooMuchFoodTimer = TooMuchFoodTimeout;
                    }
                }
                _lastFood = food;
                if (_tooMuchFoodTimer > 0)
                {
                    _tooMuchFoodTimer -= dt;
                }
            }

            List<Buildable> rallyableUnits = _entity.Faction.RallyableUnits;
            List<Buildable> matchingRallyableUnits = new List<Buildable>();
            // A selected production structure is replaced by the data it produces, so it can be
            // compared with the data of rallyable units. Any other selection is compared as it
            // stands.
            BuildableData selectedStructure = _entity.Faction.FactionInputController.GetSelectedStructure_VIZ_ONLY();
            if (selectedStructure is StructureData)
            {
                BehaviorDataProduction pbd = selectedStructure.GetBehavior<BehaviorDataProduction>();
                if (pbd != null)
                {
                    selectedStructure = pbd.GetProductionData() as BuildableData;
                }
            }

            // While group 1 is held, the candidate list is narrowed to units of the selected
            // structure's product. Otherwise the full list is kept, but the matching units are
            // still collected for the release check below.
            if (_rallyActive1)
            {
                rallyableUnits = new List<Buildable>();
                foreach (Buildable buildable in _entity.Faction.RallyableUnits)
                {
                    if (buildable.GetData() == selectedStructure && selectedStructure != null)
                    {
                        rallyableUnits.Add(buildable);
                        matchingRallyableUnits.Add(buildable);
                    }
                }
            }
            else
            {
                foreach (Buildable buildable in _entity.Faction.RallyableUnits)
                {
                    if (buildable.GetData() == selectedStructure && selectedStructure != null)
                    {
                        matchingRallyableUnits.Add(buildable);
                    }
                }
            }

            // Move or Attack means a rally key is held. _holdYourFireTimer counts only in that
            // state, so a tap shorter than HoldYourFireTime produces none of the lines in this
            // branch.
            FireType fireType = GetFireType();
            if (fireType != FireType.AttackMove)
            {
                _holdYourFireTimer += dt;
                if (_holdYourFireTimer > HoldYourFireTime)
                {
                    // Past the threshold, Speak is called on each such frame: the hold-fire line
                    // when no focus target exists, otherwise the focus-fire line. The extra 1.5 is
                    // passed through to Speak.
                    if (rallyableUnits.Count > 0)
                    {
                        //Feedback to player that focus fire or "Hold Fire" was pressed, but only once they've let go.
                        if (fireType == FireType.Move)
                        {
                            Speak(LocString.VO_HoldFire, DialogType.CommanderBarkRally, 1.5f);

                            // Each hold-fire call adds to the count of every rally group held at
                            // that moment.
                            if (fireType == FireType.Move)
                            {
                                if (_rallyActive1)
                                {
                                    _rally1HoldDialogCount++;
                                }

                                if (_rallyActive2)
                                {
                                    _rally2HoldDialogCount++;
                                }
                            }
                        }
                        else
                        {
                            Speak(LocString.VO_FocusFire, DialogType.CommanderBarkRally, 1.5f);
                        }
                    }
                    else if (selectedStructure != null)
                    {
                        Speak(LocString.VO_Rally_NoUnitsToRallyParameterized, DialogType.CommanderBarkRally, 3f);
                    }
                }
            }
            else
            {
                // AttackMove means no rally key is held. If the previous hold lasted longer than
                // HoldYourFireTime, the fire-at-will line plays here, and the resets below keep it
                // to one frame per hold.
                if (rallyableUnits.Count > 0)
                {
                    Input lastFrameInput = _entity.Faction.FactionInputController.GetLastFrameInput_VIZ_ONLY();
                    Input currentFrameInput = _entity.Faction.FactionInputController.GetCurrentFrameInput_VIZ_ONLY();

                    // True on the frame group 1 was held last frame and group 2 is not held now.
                    // In that case fire-at-will is only confirmed when units of the selected
                    // structure's product exist.
                    bool usingCtrl = lastFrameInput.GetAction(Input.ActionType.eRallyGroup1)
                                     && !currentFrameInput.GetAction(Input.ActionType.eRallyGroup2);


                    //Feedback to player that "Fire At Will" was pressed, but only once they've let go.
                    if (_holdYourFireTimer > HoldYourFireTime)
                    {
                        if (usingCtrl && matchingRallyableUnits.Count > 0)
                        {
                            Speak(LocString.VO_FireEvent, DialogType.CommanderBarkRally, 1.5f);
                        }
                        else if (!usingCtrl)
                        {
                            Speak(LocString.VO_FireEvent, DialogType.CommanderBarkRally, 1.5f);
                        }
                    }
                }
                else if (selectedStructure != null)
                {
                    Speak(LocString.VO_Rally_NoUnitsToRallyParameterized, DialogType.CommanderBarkRally, 3f);
                }

                // Resetting here makes the next rally hold start its threshold and hold-fire
                // counts from zero.
                _holdYourFireTimer = 0;
                _rally1HoldDialogCount = 0;
                _rally2HoldDialogCount = 0;
            }

            //If we are zoomed out, first report that there is an enemy base, then don't keep reporting that we should explore.
            //Otherwise explore has the same problem of going off if you once saw it but are out of LOS
            if (_enemyBaseDiscoveredTimer > 0f)
            {
                _enemyBaseDiscoveredTimer -= dt;
                if (_enemyBaseDiscoveredTimer <= 0f)
                {
                    Speak(LocString.VO_ShouldExplore, DialogType.CommanderBarkFlavor);
                }
            }
            else if (_enemyUnitScouted > 0)
            {
                _enemyUnitScouted -= dt;
                if (_enemyUnitScouted <= 0f)
                {
                    Speak(LocString.VO_ShouldScout, DialogType.CommanderBarkFlavor);
                }
            }

            if (_battleResponseTimer > 0f)
            {
                _battleResponseTimer -= dt;
            }

            // The verdict runs when the damage lull ends and no battle-line cooldown is active. If
            // the cooldown is still running, the tallies are not cleared and carry into the next
            // fight.
            if (_damageTimer > 0f)
            {
                _damageTimer -= dt;
                if (_damageTimer <= 0f && _battleResponseTimer <= 0)
                {
                    // Example with NetWorth 1000, where each side needs more than 100. Killed 300
                    // and lost 150 gives 300 × 0.6 = 180, which is more than 150, so it is a win.
                    // Killed 300 and lost 200 gives 180, not more than 200; the loss test gives
                    // 200 × 0.6 = 120, not more than 300, so no line plays.
                    bool killedEnoughValueToRespond = _valueKilled > _entity.Faction.NetWorth * MinNetWorthValueKilledForResponse;
                    bool lostEnoughValueToRespond = _valueLost > _entity.Faction.NetWorth * MinNetWorthValueKilledForResponse;

                    if (killedEnoughValueToRespond && _valueKilled * ValueDiffForResponse > _valueLost)
                    {
                        Speak(LocString.VO_BattleWin, DialogType.CommanderBarkFlavor);
                        _battleResponseTimer = BattleResponseTimeout;
                    }
                    else if(lostEnoughValueToRespond && _valueLost * ValueDiffForResponse > _valueKilled)
                    {
                        Speak(LocString.VO_BattleLoss, DialogType.CommanderBarkFlavor);
                        _battleResponseTimer = BattleResponseTimeout;
                    }
                    // Both tallies are cleared after every verdict, whether or not a line played.
                    _valueLost = 0;
                    _valueKilled = 0;
                }
            }

            // Greets, and later taunts, each enemy commander that comes into view within
            // GREETINGS_DIST. The taunt timer only counts down after the greeting has happened.
            foreach (Faction faction in _entity.World.Factions.Values)
            {
                if (faction.Team != _entity.TeamIndex)
                {
                    //Don't reset the timer unless there was a recent bout of combat.
                    if (_taunts[faction].Greetings && _taunts[faction].TauntTimer > 0)
                    {
                        _taunts[faction].TauntTimer -= dt;
                    }

                    // The enemy commander must be alive, unable to be recruited, on a team and
                    // visible to this team before distance is checked.
                    if (faction.Commander != null && faction.Commander.Alive && !faction.Commander.CanRecruit 
                        && faction.Commander.TeamIndex != -1
                        && faction.Commander.IsVisible(_entity.Team, true))
                    {
                        // Grid offset (3,4) gives 25, which is within 36 and in range; (5,4) gives
                        // 41, which is out of range.
                        if ((faction.Commander.GridPosition - _entity.GridPosition).LengthSquared() <= GREETINGS_DIST_SQ)
                        {
                            // The first meeting always greets and starts a TauntTimeout countdown.
                            // After that a taunt plays whenever the commander is in range and the
                            // countdown has reached zero, and then the countdown restarts.
                            if (!_taunts[faction].Greetings)
                            {
                                _taunts[faction].TauntTimer = TauntTimeout;
                                _taunts[faction].Greetings = true;
                                Speak(GetLocEnum(LocString.VO_Greetings, faction.Commander), DialogType.CommanderBarkFlavor);
                            }
                            else if (_taunts[faction].TauntTimer <= 0)
                            {
                                _taunts[faction].TauntTimer = TauntTimeout;
                                Speak(GetLocEnum(LocString.VO_Taunt, faction.Commander), DialogType.CommanderBarkFlavor);
                            }
                        }
                    }
                }
            }
            if (_entity.World.Script.StarvationEnabled)
            {
                UpdateStarvationWarning();
            }

        }

        /// <summary>
        /// Group 1 or 2 held with no faction focus target gives Move, held with a focus target
        /// gives Attack, and no rally key held gives AttackMove.
        /// </summary>
        private FireType GetFireType()
        {
            if (_rallyActive1 || _rallyActive2)
            {
                if (_entity.Faction.FocusTarget == null)
                {
                    return FireType.Move;
                }

                return FireType.Attack;
            }

            return FireType.AttackMove;
        }

        /// <summary>
        /// Lines are spoken through the faction commander's VoiceOver rather than this instance.
        /// Leaving starvation triggers the escaped line. While the faction is not starving, the
        /// one-minute warning plays on each check where the highest integer mineral value among the
        /// faction's farm tiles is exactly 60.
        /// </summary>
        private void UpdateStarvationWarning()
        {
            bool starving = _entity.World.Script.Starvation[_entity.PlayerIndex].IsStarving;
            if (starving == false)
            {
                if (_wasStarving == true)
                {
                    _entity.Faction.Commander.VoiceOver.Speak(LocString.VO_EscapedStarvation, DialogType.CommanderBarkFlavor);
                }
                else
                {
                    int maxMineralValue = 0;
                    foreach (Structure farm in _entity.Faction.Farms)
                    {
                        if (_entity.World.GetMineral(farm.GridPosition) != null)
                        {
                            maxMineralValue = Math.Max(maxMineralValue, (int)_entity.World.GetMineral(farm.GridPosition).Minerals);
                        }
                    }
                    if (maxMineralValue == 60)
                    {
                        LocString? placementHint = null;
                        int availableFarms = 0;
                        foreach (Structure gristmill in _entity.Faction.Gristmills)
                        {
                            // Counts the empty neighbouring farm tiles with minerals left around
                            // every gristmill. Any such tile selects the build-farms hint, and
                            // none selects the build-gristmill hint.
                            availableFarms += _entity.World.GetNeighboringFarms(_entity.World.GetMineral(gristmill.GridPosition))
                                .Count(f => _entity.World.GetStructure(f) == null && _entity.World.GetMineral(f).Minerals > 0);
                        }

                        if (availableFarms > 0)
                        {
                            placementHint = LocString.VO_Tip_OneMinuteTillStarvation_Farm; //Build Farms.
                        }
                        else
                        {
                            placementHint = LocString.VO_Tip_OneMinuteTillStarvation_Gristmill; //Build Gristmills
                        }
                        _entity.Faction.Commander.VoiceOver.Speak(LocString.VO_Tip_OneMinuteTillStarvation, DialogType.CommanderBarkAlert);
                    }
                }
            }
            // Stored after the checks so the next call can see the transition out of starvation.
            _wasStarving = starving;
        }

        /// <summary>
        /// Called with the visual-side input. Rally state changes only on frames whose action set
        /// differs from _lastInput, so holding a key without other changes keeps the flags as they
        /// are.
        /// </summary>
        public void UpdateAudioFromVizInputs(Input input)
        {
            if (input.Actions == _lastInput.Actions)
            {
                return;
            }

            _lastInput = input;

            if (input.GetAction(Input.ActionType.eWarpHome))
            {
                _entity.CanIssueOrders();
            }

            // Build feedback is skipped when an interactive object is closest. Army may adjust
            // both the position and the structure by ref before CanBuild produces the response
            // that OnBuild turns into a sound.
            if (input.GetAction(Input.ActionType.eBuildStructure) && _entity.CanIssueOrders())
            {
                Point2 buildPosition = input.GetBuildPosition(_entity.Faction);

                if (_entity.World.Factions[_entity.PlayerIndex].ClosestInteractive == null)
                {
                    StructureData structure = _entity.Faction.Deck.GetCard(input.BuildStructure);
                    if (structure != null)
                    {
                        _entity.World.Factions[_entity.PlayerIndex].Army.GetBuildStructure(ref buildPosition, ref structure);

                        int buildResponse = _entity.World.Factions[_entity.PlayerIndex].Army.CanBuild(structure, buildPosition);

                        OnBuild(structure, buildResponse);
                    }
                }
            }

            if (input.GetAction(Input.ActionType.eSellStructure) && _entity.CanIssueOrders())
            {
                Buildable selectedStructure = _entity.World.Factions[_entity.PlayerIndex].Army.GetSellStructure();
                if (selectedStructure != null)
                {
                    selectedStructure.ExecuteEvent(EventType.OnSellButtonPressed);
                }
            }

            // OnRally runs only on the press edge, and releasing the key clears the hold-fire
            // count. Group 1 passes the selected card index, and group 2 passes -1, which OnRally
            // treats as every rallyable actor.
            if (input.GetAction(Input.ActionType.eRallyGroup1) && _entity.CanIssueOrders())
            {
                if (!_rallyActive1)
                {
                    _rallyActive1 = true;

                    OnRally(input.BuildStructure);
                }
            }
            else
            {
                _rallyActive1 = false;
                _rally1HoldDialogCount = 0;
            }

            if (input.GetAction(Input.ActionType.eRallyGroup2) && _entity.CanIssueOrders())
            {
                if (!_rallyActive2)
                {
                    _rallyActive2 = true;

                    OnRally(-1);
                }
            }
            else
            {
                _rallyActive2 = false;
                _rally2HoldDialogCount = 0;
            }
        }

        /// <summary>
        /// Throttled rally response. Example: rallying group 3 at t=0 blocks every rally until t=1.
        /// At t=1.5 group 3 is still blocked by the 2-unit same-group timer, while group 5 goes
        /// through and restarts both timers.
        /// </summary>
        public void OnRally(int groupNumber)
        {
            if (_rallyDifferentTimer > 0f)
            {
                return;
            }

            if (groupNumber != _lastRallyOrder || _rallySameTimer <= 0f)
            {
                _rallySameTimer = RallySameTimeout;
                _rallyDifferentTimer = RallyDifferentTimeout;
                _lastRallyOrder = groupNumber;

                // Candidates are rallyable actors with a production facility: all of them for -1,
                // otherwise only those whose data is the actor type produced by the given card's
                // structure.
                List<Actor> actors = new List<Actor>();
                if (groupNumber == -1)
                {
                    foreach (Buildable buildable in _entity.Faction.RallyableUnits)
                    {
                        Actor actor = buildable as Actor;
                        if (actor != null && actor.GetData().ProductionFacility != null)
                        {
                            actors.Add(actor);
                        }
                    }
                }
                else
                {
                    StructureData structureData = _entity.Faction.Deck.GetCard(groupNumber);
                    if (structureData != null)
                    {
                        BehaviorDataProduction pbd = structureData.GetBehavior<BehaviorDataProduction>();
                        if (pbd != null)
                        {
                            ActorData actorData = pbd.GetProductionData() as ActorData;
                            if (actorData != null)
                            {
                                foreach (Buildable buildable in _entity.Faction.RallyableUnits)
                                {
                                    // The cast to object makes this a reference comparison with
                                    // actorData.
                                    if ((object)buildable.GetData() == actorData)
                                    {
                                        Actor actor = buildable as Actor;
                                        if (actor != null && actor.GetData().ProductionFacility != null)
                                        {
                                            actors.Add(actor);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (actors.Any())
                {
                    // Only actors whose data has formation behavior are candidates. Each is added
                    // with its production cost, and Choose, using the visual-only random source,
                    // picks the one that runs its OnOrder event.
                    ShareList<Actor> rallyCandidates = new ShareList<Actor>();

                    foreach (Actor actor in actors)
                    {
                        if (actor.GetData().GetBehavior<BehaviorDataFormation>() != null)
                        {
                            rallyCandidates.Add(actor.GetData().GetProductionCost(), actor);
                        }
                    }

                    if (rallyCandidates.Count > 0)
                    {
                        Actor chosen = rallyCandidates.Choose(_randomVizOnly);
                        chosen.ExecuteEvent(EventType.OnOrder);
                    }
                }
            }
        }

        /// <summary>
        /// Plays a build sound. When Bitwise.HasOnly accepts the response against Valid or Queue,
        /// farms, structures covering several tiles and single-tile structures each get their own
        /// cue. Any other response plays the invalid cue.
        /// </summary>
        void OnBuild(StructureData structure, int buildResponse)
        {
            if (structure != null)
            {
                if (Bitwise.HasOnly(buildResponse, Army.BuildResponse.Valid | Army.BuildResponse.Queue))
                {
                    if (structure == DataSet.Active.FarmData)
                    {
                        Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/build_pre_farm");
                    }
                    else if (structure.Tiles.Count > 1)
                    {
                        Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/build_pre_main");
                    }
                    else
                    {
                        Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/build_pre_small");
                    }
                }
                else
                {
                    Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/build_invalid");
                }
            }
        }

        /// <summary>
        /// Handles alerts about damage on this team. Hits on a faction's own commander,
        /// environmental, freezing, poison and barbed-wire damage, factionless targets, and armies
        /// with no local human player are ignored.
        /// </summary>
        private void OnAlertEvent(object sender, WorldEvents.EventArgsDamage entity)
        {
            if (entity.DamageTo.Faction != null && entity.DamageTo == entity.DamageTo.Faction.Commander)
            {
                return;
            }

            if (_suppressNonQuestSpeech)
            {
                return;
            }
            //If its not on a team we're on, or... well we should just be on a commander VO
            if ((entity.DamageType == WeaponData.DamageType.ENVIRONMENT || entity.DamageType == WeaponData.DamageType.FREEZING
                || entity.DamageType == WeaponData.DamageType.POISON || entity.DamageType == WeaponData.DamageType.BARBEDWIRE)
                || entity.DamageTo.Team != _entity.Team || entity.DamageTo.Faction == null 
                || !PlayerGroup.Active.Players.Any(p => p.Local && !p.IsBot && p.ArmyIndex == _entity.PlayerIndex))
            {
                return;
            }

            // The cooldown is restarted before it is checked, so continuous hits keep extending
            // it. Example: hits at t=0, 2 and 4 speak only at t=0, and the next line needs 3 units
            // without a qualifying hit.
            float timer = _alertTimer;
            _alertTimer = AlertTimeout;

            if (timer > 0f)
            {
                return;
            }

            Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/under_attack");

            // Own losses and allied losses use separate line sets. The checks for pig and
            // gristmill come before the general structure and actor checks, and an allied
            // commander actor only gets the cue.
            if (entity.DamageTo.Faction == _entity.Faction)
            {
                if (entity.DamageTo.GetData() == DataSet.Active.PigData)
                {
                    Speak(LocString.VO_ImUnderAttackPig, DialogType.CommanderBarkAlert);
                    return;
                }
                else if (entity.DamageTo.GetData() == DataSet.Active.GristmillData)
                {
                    Speak(LocString.VO_ImUnderAttackGristmill, DialogType.CommanderBarkAlert);
                    return;
                }
                else if (entity.DamageTo is Structure)
                {
                    Speak(LocString.VO_ImUnderAttackStructure, DialogType.CommanderBarkAlert);
                    return;
                }
                else if (entity.DamageTo is Actor)
                {
                    Speak(LocString.VO_ImUnderAttackActor, DialogType.CommanderBarkAlert);
                    return;
                }
            }
            else
            {
                if (entity.DamageTo.GetData() == DataSet.Active.PigData)
                {
                    Speak(LocString.VO_FriendUnderAttackPig, DialogType.CommanderBarkAlert);
                    return;
                }
                else if (entity.DamageTo.GetData() == DataSet.Active.GristmillData)
                {
                    Speak(LocString.VO_FriendUnderAttackGristmill, DialogType.CommanderBarkAlert);
                    return;
                }
                else if (entity.DamageTo is Structure)
                {
                    Speak(LocString.VO_FriendUnderAttackStructure, DialogType.CommanderBarkAlert);
                    return;
                }
                else if (entity.DamageTo is Actor)
                {
                    if (!((Actor)entity.DamageTo).GetData().IsCommander)
                    {
                        Speak(LocString.VO_FriendUnderAttackActor, DialogType.CommanderBarkAlert);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Shows and voices this faction's commander dialog. Flavor lines always qualify, and other
        /// types need some player whose army index matches the sender's. Nothing is said once the
        /// faction is dead.
        /// </summary>
        private void OnCommanderDialogEvent(object sender, WorldEvents.EventArgsCommanderDialog args)
        {
            if (args.Faction == _entity.Faction)
            {
                if (args.Type == DialogType.CommanderBarkFlavor || PlayerGroup.Active.Players.Any(p => p.ArmyIndex == (sender as Buildable).PlayerIndex))
                {
                    if (!_entity.Faction.Alive)
                    {
                        //Don't say anything if our faction is dead.
                        return;
                    }

                    // Example with a 1.5 timeout: requests at t=0, 1 and 2 play at 0, are dropped
                    // at 1 and play at 2, since by then the countdown has reached zero or below.
                    if (args.FloodPreventionTimeout.HasValue)
                    {
                        if (!_commanderDialogMessageTimers.ContainsKey(args.Text))
                        {
                            _commanderDialogMessageTimers.Add(args.Text, args.FloodPreventionTimeout.Value);
                        }
                        else
                        {
                            if (_commanderDialogMessageTimers[args.Text] <= 0f)
                            {
                                _commanderDialogMessageTimers[args.Text] = args.FloodPreventionTimeout.Value;
                            }
                            else
                            {
                                return;
                            }
                        }
                    }

                    string text;
                    if (args.FormatStrings != null)
                    {
                        text = GetLocString(args.Text, args.FormatStrings.ToArray()); //Maybe its no longer formatted.
                    }
                    else
                    {
                        text = GetLocString(args.Text);
                    }

                    // A non-positive time is derived from text length, with a floor of 3. At 0.05
                    // per character, 40 characters gives 2, raised to 3, and 100 characters gives
                    // 5.
                    float time = args.Time;
                    if (args.Time <= 0f)
                    {
                        const float minDisplayTime = 3f;

                        time = Math.Max(minDisplayTime, args.TimePerCharacter * text.Length);
                    }

                    // Flags by type: rally, error and persistent types refresh an identical
                    // bubble, flavor never stacks with another flavor bubble, rally shows only
                    // when no bubble is up, identical text is always skipped, and every type
                    // except flavor and error appears at full length at once.
                    Dialog dialog = SetCommanderDialog(text,
                                                       args.Type,
                                                       time,
                                                       args.Type == DialogType.CommanderBarkRally ||
                                                       args.Type == DialogType.CommanderBarkError ||
                                                       args.Type == DialogType.PersistentTalk ||
                                                       args.Type == DialogType.PersistentLock ||
                                                       args.Type == DialogType.PersistentWarp ||
                                                       args.Type == DialogType.PersistentQuest, //replacesIdenticalTextType
                        args.Type == DialogType.CommanderBarkFlavor,
                        args.Type == DialogType.CommanderBarkRally,
                        true,
                        args.Type != DialogType.CommanderBarkFlavor && args.Type != DialogType.CommanderBarkError //Display First Character Immediately
                        );

                    // Audio plays only when the bubble was created and is visible. If the line has
                    // no audio event of its own, a faction-prefixed variant is parsed from the
                    // enum, and a warning is logged when that variant does not exist.
                    if (dialog != null && _entity.DialogComponent != null && _entity.DialogComponent.IsVisible(dialog))
                    {
                        string audioEvent = Localization.Get(args.Text, "fmod");
                        if (string.IsNullOrEmpty(audioEvent) || audioEvent.Equals(Localization.MISSING_STRING))
                        {
                            string localString = args.Text.ToString();

                            if (args.Faction.Data.Faction == FactionData.FactionType.Capitalists)
                            {
                                localString = "BF_" + localString;
                            }
                            else if (args.Faction.Data.Faction == FactionData.FactionType.Clergy)
                            {
                                localString = "AM_" + localString;
                            }
                            else if (args.Faction.Data.Faction == FactionData.FactionType.Commoners)
                            {
                                localString = "HR_" + localString;
                            }
                            else if (args.Faction.Data.Faction == FactionData.FactionType.Military)
                            {
                                localString = "QM_" + localString;
                            }

                            LocString tryConvertedLocstring;
                            if (!Enum.TryParse(localString, out tryConvertedLocstring))
                            {
                                ArmadaDebug.DebugTools.Warn()?.Emit("Missing VO audio event for locstring: {0}", localString);
                            }
                            else
                            {
                                audioEvent = Localization.Get(tryConvertedLocstring, "fmod");
                            }
                        }

                        // With two active cameras only alert lines are voiced, and with three or
                        // more none are. The bubble is shown in every case.
                        int currentPlayerCameras = 0;
                        foreach (Camera cam in _entity.World.Cameras)
                        {
                            if (cam.Active)
                                currentPlayerCameras++;
                        }
                        if (currentPlayerCameras > 1 && args.Type != DialogType.CommanderBarkAlert)
                            return;

                        if (currentPlayerCameras > 2)
                            return;

                        if (!string.IsNullOrEmpty(audioEvent))
                        {
                            PlayVocalAudioWithBubble(audioEvent, (int)args.Type, AudioManager.VisibilityAdjustment.Mute, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a bark bubble unless a gate rejects it, returning null when squelched. The gates
        /// run in this order: same-type replacement, then no same type, no other bubbles and no
        /// same text.
        /// </summary>
        public Dialog SetCommanderDialog(string text, DialogType type, float displayTime, bool replaceSameType, bool noSameType, bool noOtherTypes, bool noSameText, bool displayAtOnce)
        {
            if (replaceSameType)
            {
                //Clear out other bubbles of the same time, but not the same text.
                _entity.DialogComponent.ActiveBarks.RemoveAll(x => x.DialogType == type && text != x.DialogString);

                // An identical bubble already showing gets its timer refreshed, and no duplicate
                // is added.
                foreach (Dialog existingDialog in _entity.DialogComponent.ActiveBarks)
                    if (existingDialog.DialogType == type && text == existingDialog.DialogString)
                    {
                        //Squelch if the identical bubble is already showing.
                        existingDialog.DialogDisplayTimer = displayTime;
                        return null;
                    }
            }

            if (noSameType && _entity.DialogComponent.ActiveBarks.Any(x => x.DialogType == type))
            {
                return null;
            }

            if (noOtherTypes && _entity.DialogComponent.ActiveBarks.Count > 0)
            {
                return null;
            }

            if (noSameText && _entity.DialogComponent.ActiveBarks.Any(t => t.DialogString == text))
            {
                return null;
            }

            // With displayAtOnce the pointer starts at the last character, so the full text shows
            // at once. A display time of zero or less turns the display timer off.
            Dialog dialog = new Dialog
            {
                IsDialogActive = true,
                CanSkip = false,
                DialogString = text,
                DoAdvance = true,
                DialogType = type,
                DialogDisplayTimer = displayTime,
                DialogPointer = displayAtOnce ? text.Length - 1 : 0,
                UseDisplayTimer = displayTime > 0f,
                Faction = _entity.PlayerIndex
            };

            _entity.DialogComponent.ActiveBarks.Add(dialog);

            return dialog;
        }

        /// <summary>
        /// Speaks a spawn line only for this commander's own actor. Burrow types other than initial
        /// spawn and death use the burrow line.
        /// </summary>
        private void OnSpawn(object sender, BurrowType burrow)
        {
            if (_suppressNonQuestSpeech)
            {
                return;
            }
            if (sender != _entity)
            {
                return;
            }

            LocString locString;
            switch (burrow)
            {
                case BurrowType.INITIAL_SPAWN:
                    locString = LocString.VO_Spawn_InitialSpawn; break;
                case BurrowType.DEATH:
                    locString = LocString.VO_Spawn_Respawn; break;
                case BurrowType.BURROW:
                default:
                    locString = LocString.VO_Spawn_Burrow; break;
            }

            Speak(locString, DialogType.CommanderBarkFlavor);
        }

        /// <summary>
        /// Reacts to this player's new structures. Gristmills are always announced, and the first
        /// structure of each tier is announced unless speech is suppressed. Farms and campfires are
        /// excluded.
        /// </summary>
        private void OnBuildStructure(object sender, Structure structure)
        {
            if (structure.PlayerIndex != _entity.PlayerIndex)
            {
                return;
            }

            StructureData structureData = structure.GetData();

            if (structureData == DataSet.Active.GristmillData)
            {
                // Counts this player's other gristmills whose neighbouring farm tiles are all free
                // of structures and still hold their starting minerals. A gristmill with no
                // neighbouring farm tiles also counts.
                int networkedGristCount = 0;
                foreach (Structure otherStructure in _entity.World.EntityStructures)
                {
                    if (otherStructure.GetData() == DataSet.Active.GristmillData)
                    {
                        if (otherStructure.PlayerIndex == _entity.PlayerIndex && otherStructure != structure)
                        {
                            SortedSet<Point2> neighboringFarms = otherStructure.World.GetNeighboringFarms(otherStructure.World.GetMineral(otherStructure.GridPosition));
                            bool isFullyMined = true;
                            foreach (Point2 farm in neighboringFarms)
                            {
                                Mineral mineral = otherStructure.World.GetMineral(farm);
                                if (otherStructure.World.GetStructure(farm) != null || mineral.Minerals < mineral.GetData().StartingMinerals)
                                {
                                    isFullyMined = false;
                                    break;
                                }
                            }
                            if (isFullyMined)
                            {
                                networkedGristCount++;
                            }
                        }
                    }
                }
                // Relies on the gristmill lines being consecutive enum values. Two qualifying
                // gristmills select VO_BuildGristmill + 2, and anything above 5 is capped at + 5.
                Speak(LocString.VO_BuildGristmill + Math.Min(networkedGristCount, 5), DialogType.CommanderBarkFlavor);
            }
            else if (structureData != DataSet.Active.FarmData && structureData != DataSet.Active.CampfireData)
            {
                if (!_suppressNonQuestSpeech)
                {
                    int tier = structureData.Tier;
                    if (!_tierBuilt[tier])
                    {
                        _tierBuilt[tier] = true;
                        // Also relies on consecutive enum values: tier 2 selects
                        // VO_BuildFirstTier0 + 2.
                        Speak(LocString.VO_BuildFirstTier0 + (tier), DialogType.CommanderBarkFlavor);
                    }
                }
            }
        }

        /// <summary>
        /// An enemy faction's loss plays a knocked-out taunt and an ally's loss plays a friend line
        /// and a cue. The loss of this commander's own faction plays nothing here.
        /// </summary>
        void OnFactionLost(object sender, WorldEvents.EventArgsFactionLost e)
        {
            if (e.Faction.Team != _entity.TeamIndex)
            {
                Speak(GetLocEnum(LocString.VO_EnemyKnockedOut, e.Faction.Commander), DialogType.CommanderBarkFlavor);
            }
            else if (e.Faction != _entity.Faction)
            {
                Speak(GetLocEnum(LocString.VO_FriendKnockedOut, e.Faction.Commander), DialogType.CommanderBarkFlavor);
                Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/ally_fallen");
            }
        }

        /// <summary>
        /// Only this player's farms count. Exactly one gristmill selects the need-expansion tip,
        /// and any other count, zero included, selects the have-expansion tip.
        /// </summary>
        private void OnFarmExhausted(object sender, EventArgs e)
        {
            Structure structure = sender as Structure;

            if (structure != null && structure.PlayerIndex == _entity.PlayerIndex)
            {
                LocString locString;

                if (structure.Faction.Gristmills.Count == 1)
                {
                    locString = LocString.VO_Tip_FarmExhausted_NeedExpansion;
                }
                else
                {
                    locString = LocString.VO_Tip_FarmExhausted_HaveExpansion;
                }

                Speak(locString, DialogType.CommanderBarkAlert);
            }
        }

        private void OnEnemyStructureDiscovered(object sender, WorldEvents.EventArgsEnemyScouted scoutInfo)
        {
            if (scoutInfo.ByTeam == _entity.Team && scoutInfo.Scouted.GetData() == DataSet.Active.GristmillData)
            {
                _enemyBaseDiscoveredTimer = -1f; //Don't remind them to scout anymore.
            }
        }

        /// <summary>
        /// Only works while the scout countdown is still positive. Math.Max only raises it, so
        /// scouting a structure sets at least 45 and a non-commander actor at least 10.
        /// </summary>
        private void OnEnemyUnitScouted(object sender, WorldEvents.EventArgsEnemyScouted scoutInfo)
        {
            if (scoutInfo.ByTeam == _entity.Team && _enemyUnitScouted > 0)
            {
                if (scoutInfo.Scouted is Structure)
                {
                    //When we scout something, start the timer running if its lower than the explor one.
                    _enemyUnitScouted = Math.Max(_enemyUnitScouted, SCOUT_STRUCTURE_REMINDER_TIME);
                }
                else
                {
                    ActorData data = scoutInfo.Scouted.GetData() as ActorData;
                    if (data != null && !data.IsCommander)
                    {
                        _enemyUnitScouted = Math.Max(_enemyUnitScouted, SCOUT_UNIT_REMINDER_TIME); //Time is reset because the enemy is actually visible rigt now. Just note it and reset to near-zero. Timer stops otherwise.
                    }
                }
            }
        }

        /// <summary>
        /// Tallies battle value and speaks death reactions. Actor deaths are skipped entirely
        /// during the kill cooldown, and structures are always processed.
        /// </summary>
        private void OnUnitDeath(object sender, Buildable e)
        {
            if (_suppressNonQuestSpeech)
            {
                return;
            }
            bool onScreen = _entity.World.IsOnScreen(e, _entity.TeamIndex);
            Actor actor = e as Actor;
            if (actor != null)
            {
                if (_actorKillTimer <= 0)
                {
                    // Only on-screen deaths of actors that are not life-linked and whose health
                    // reached zero add to the tallies: this team's losses to _valueLost and anyone
                    // else's to _valueKilled.
                    if (onScreen && !actor.GetData().LifeLinked && actor.Health <= 0)
                    {
                        if (e.Team == _entity.Team)
                        {
                            _valueLost += actor.GetData().GetProductionCost();
                        }
                        else
                        {
                            _valueKilled += actor.GetData().GetProductionCost();
                        }
                    }

                    LocString? locString = null;

                    // For enemy deaths, a commander takes priority, then a pig with no health
                    // left, then a unit from a tier-3 facility. A spoken line starts the kill
                    // cooldown.
                    if (e.Team != _entity.Team)
                    {
                        if (actor.GetData().IsCommander)
                        {
                            locString = GetLocEnum(LocString.VO_TauntEnemyCommanderDeath, actor);
                        }
                        else if (actor.GetData() == DataSet.Active.PigData && actor.Health <= 0)
                        {
                            locString = LocString.VO_KilledEnemyPig;
                        }
                        else if (actor.GetData().ProductionFacility != null && actor.GetData().ProductionFacility.Tier == 3)
                        {
                            //Shouldn't be special cases... But it is.
                            locString = LocString.VO_TauntEnemyHeroDeath;
                        }

                        if (locString.HasValue && _entity.World.IsOnScreen(e, _entity.TeamIndex))
                        {
                            Speak(locString.Value, DialogType.CommanderBarkFlavor);
                            _actorKillTimer = ActorKillTimeout;
                        }
                    }
                    else
                    {
                        // For friendly deaths, a tier-3 unit comes first. A pig is only mourned
                        // when it dies on a mineral tile that still has minerals.
                        if (actor.GetData().ProductionFacility != null && actor.GetData().ProductionFacility.Tier == 3)
                        {
                            //Shouldn't be special cases... But it is.
                            locString = LocString.VO_FriendlyHeroDeath;
                        }
                        else if (actor.GetData() == DataSet.Active.PigData)
                        {
                            Mineral mineral = _entity.World.GetMineral(actor.GridPosition);
                            if (mineral != null && mineral.Minerals > 0)
                            {
                                locString = LocString.VO_FriendlyPigDeath;
                            }
                        }

                        if (locString.HasValue && onScreen)
                        {
                            Speak(locString.Value, DialogType.CommanderBarkFlavor);
                            _actorKillTimer = ActorKillTimeout;
                        }
                    }
                }
            }
            else
            {
                Structure structure = e as Structure;
                if (structure != null)
                {
                    // Structures count their build cost, and only when they die on screen with no
                    // health left.
                    if (onScreen && structure.Health <= 0)
                    {
                        if (e.Team == _entity.Team)
                        {
                            _valueLost += structure.GetData().BuildCost;
                        }
                        else
                        {
                            _valueKilled += structure.GetData().BuildCost;
                        }
                    }

                    // Gristmill lines ignore the screen check and the kill cooldown. An enemy
                    // gristmill that was still under construction gets its own line.
                    if (structure.GetData() == DataSet.Active.GristmillData)
                    {
                        if (structure.Team == _entity.Team)
                        {
                            Speak(LocString.VO_FriendlyGristmillDestroyed, DialogType.CommanderBarkFlavor);
                        }
                        else
                        {
                            if (structure.BuildComplete)
                            {
                                Speak(LocString.VO_EnemyGristmillDestroyed, DialogType.CommanderBarkFlavor);
                            }
                            else
                            {
                                Speak(LocString.VO_IncompleteEnemyGristmillDestroyed, DialogType.CommanderBarkFlavor);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Tracks combat for taunts and battle verdicts. Damage to this faction delays every
        /// faction's taunt by at least 5. Damage to another faction counts only when the attacker
        /// is this faction or has no faction.
        /// </summary>
        void OnDamage(object sender, WorldEvents.EventArgsDamage e)
        {
            if (e.DamageTo.Faction == null)
            {
                return;
            }

            if (e.DamageTo.Faction == _entity.Faction)
            {
                foreach (KeyValuePair<Faction, Taunt> kvp in _taunts)
                {
                    kvp.Value.TauntTimer = Math.Max(kvp.Value.TauntTimer, TauntBattleTimeout);
                }
            }
            else
            {
                if (e.DamageFrom != null && e.DamageFrom.Faction != null && e.DamageFrom.Faction != _entity.Faction)
                {
                    return;
                }
                // Math.Max only lengthens the timer, so an ongoing fight never shortens a taunt
                // cooldown that is already longer.
                _taunts[e.DamageTo.Faction].TauntTimer = Math.Max(_taunts[e.DamageTo.Faction].TauntTimer, TauntBattleTimeout);
            }

            // Each relevant hit restarts the lull timer that the battle verdict waits on.
            _damageTimer = DamageTimeout;
        }

        /// <summary>
        /// Announces a ready weapon and passes its display name as the format token.
        /// </summary>
        private void OnWeaponReady(object sender, WorldEvents.EventArgsWeaponReady e)
        {
            Speak(LocString.VO_WeaponReady, DialogType.CommanderBarkAlert, 3f, new string[] { e.Weapon.DisplayName });
        }

        /// <summary>
        /// Looks up this commander's prefixed variant of the line, falling back to the plain line
        /// when the enum has no such member.
        /// </summary>
        private string GetLocString(LocString baseString)
        {
            string factionString = _entity.GetData().EntityStringPrefix + baseString.ToString();
            LocString output;
            if (!Enum.TryParse(factionString, out output))
            {
                output = baseString;
            }
            return Localization.Get(output);
        }

        /// <summary>
        /// Maps a line to an audio event path. The explicit cases cover the cross-faction
        /// commander-death taunts, and every other line is stripped of leading prefixes and mapped
        /// to a subfolder and cue under this commander's sound prefix.
        /// </summary>
        [Obsolete]
        private string GetAudioEventFromLocString(LocString baseString)
        {
            ActorData commanderdata = _entity.GetData();

            string eventFolderPrefix = commanderdata.EntitySoundPrefix;//eventStringPrefix
            string factionString = baseString.ToString();

            switch (baseString)
            {
                case LocString.HR_BF_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/commoners/react/taunt_bellafide";
                case LocString.HR_QM_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/commoners/react/taunt_quartermaster";
                case LocString.HR_AM_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/commoners/react/taunt_archimedes";
                case LocString.BF_HR_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/capitalists/react/taunt_hopper";
                case LocString.BF_QM_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/capitalists/react/taunt_quartermaster";
                case LocString.BF_AM_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/capitalists/react/taunt_archimedes";
                case LocString.QM_BF_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/military/react/taunt_bellafide";
                case LocString.QM_HR_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/military/react/taunt_hopper";
                case LocString.QM_AM_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/military/react/taunt_archimedes";
                case LocString.AM_BF_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/clergy/react/taunt_bellafide";
                case LocString.AM_QM_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/clergy/react/taunt_quartermaster";
                case LocString.AM_HR_VO_TauntEnemyCommanderDeath:
                    return "event:/vo/clergy/react/taunt_hopper";
                default:
                    System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("^(BF_|HR_|QM_|AM_)");
                    // Removes as many characters as this commander's own prefix has, repeating
                    // while one of the four listed prefixes still leads the name.
                    while (regex.IsMatch(factionString))
                    {
                        factionString = factionString.Substring(_entity.GetData().EntityStringPrefix.Length); //Remove the prefix.
                    }
                    LocString tryConvertedLocstring;
                    if (!Enum.TryParse(factionString, out tryConvertedLocstring))
                    {
                        tryConvertedLocstring = baseString;
                    }
                    string useEventSubFolder = "";
                    string useCueName = "";
                    switch (tryConvertedLocstring)
                    {
                        case LocString.VO_FocusFire: useEventSubFolder = "feedback"; useCueName = "attack_this"; break;
                        case LocString.VO_BuildFirstTier0:
                        case LocString.VO_BuildFirstTier1:
                        case LocString.VO_BuildFirstTier3:
                        case LocString.VO_WeaponReady: useEventSubFolder = "feedback"; useCueName = "build_first"; break;
                        case LocString.VO_FireEvent: useEventSubFolder = "feedback"; useCueName = "fire_at_will"; break;
                        case LocString.VO_Greetings: 
                        case LocString.VO_Recruit:
                        case LocString.BF_VO_Mission06_RecruitHopper:
                            useEventSubFolder = "feedback"; useCueName = "greet_npc"; break;
                        // A hold-fire line already counted for a held group returns an empty
                        // event, so repeats during the same hold are silent.
                        case LocString.VO_HoldFire:
                            useEventSubFolder = "feedback";
                            useCueName = "hold_fire";
                            //Don't spam this when rallying different groups.
                            if (_rallyActive1)
                            {
                                if (_rally1HoldDialogCount > 0)
                                {
                                    return ""; //Group 1.
                                }
                            }
                            if (_rallyActive2)
                            {
                                if (_rally2HoldDialogCount > 0)
                                {
                                    return ""; //Group 2.
                                }
                            }
                            break;
                        case LocString.BurrowResponse_Blocked:
                        case LocString.BuildResponse_Blocked:
                        case LocString.BuildResponse_Slope:
                        case LocString.BuildResponse_OutsideTerritory:
                        case LocString.BuildResponse_Barren:
                        case LocString.BuildResponse_HQIncomplete:
                        case LocString.BuildResponse_BuildQueueFull:
                        case LocString.BuildResponse_NotAllowed:
                        case LocString.VO_Rally_NoUnitsToRally:
                        case LocString.VO_Rally_NoUnitsToRallyParameterized:
                            useEventSubFolder = "feedback"; useCueName = "invalid"; break;
                        case LocString.BuildResponse_NeedFood:
                        case LocString.VO_CantAffordRecruit: useEventSubFolder = "feedback"; useCueName = "need_food"; break;
                        case LocString.VO_Tip_ProductionBlocked:
                            useEventSubFolder = "feedback";
                            useCueName = "sell";
                            break;
                        case LocString.VO_FriendKnockedOut: useEventSubFolder = "react"; useCueName = "ally_dead"; break;
                        case LocString.VO_TauntEnemyCommanderDeath:
                        case LocString.VO_EnemyKnockedOut: useEventSubFolder = "react"; useCueName = "commander_kill"; break;
                        case LocString.VO_Spawn_Burrow: useEventSubFolder = "react"; useCueName = "emerge_from_burrowing"; break;
                        case LocString.VO_EscapedStarvation: useEventSubFolder = "react"; useCueName = "escape_starvation"; break;
                        case LocString.VO_BuildGristmill:
                        case LocString.VO_BuildGristmill1:
                        case LocString.VO_BuildGristmill3:
                        case LocString.VO_BuildGristmill4:
                        case LocString.VO_BuildGristmill5:
                            useEventSubFolder = "react"; useCueName = "gristmill_claim"; break;
                        case LocString.VO_EnemyGristmillDestroyed:
                        case LocString.VO_IncompleteEnemyGristmillDestroyed: useEventSubFolder = "react"; useCueName = "gristmill_kill"; break;
                        case LocString.VO_FriendlyGristmillDestroyed: useEventSubFolder = "react"; useCueName = "gristmill_lose"; break;
                        case LocString.VO_TauntEnemyHeroDeath: useEventSubFolder = "react"; useCueName = "hero_kill"; break;
                        case LocString.VO_FriendlyHeroDeath: useEventSubFolder = "react"; useCueName = "hero_lose"; break;
                        case LocString.VO_KilledEnemyPig: useEventSubFolder = "react"; useCueName = "pig_kill"; break;
                        case LocString.VO_FriendlyPigDeath: useEventSubFolder = "react"; useCueName = "pig_lose"; break;
                        case LocString.VO_Spawn_Respawn: useEventSubFolder = "react"; useCueName = "respawn"; break;
                        case LocString.VO_BattleLoss: useEventSubFolder = "react"; useCueName = "skirmish_lose"; break;
                        case LocString.VO_BattleWin: useEventSubFolder = "react"; useCueName = "skirmish_win"; break;
                        case LocString.VO_Spawn_InitialSpawn: useEventSubFolder = "react"; useCueName = "spawn"; break;
                        case LocString.VO_Tip_FarmExhausted_HaveExpansion:
                        case LocString.VO_Tip_FarmExhausted_NeedExpansion:
                        case LocString.VO_Tip_BuildFarms:
                            useEventSubFolder = "alert";
                            useCueName = "farms_fallow";
                            break;
                        case LocString.VO_ShouldExplore:
                        case LocString.VO_ShouldScout:
                            useEventSubFolder = "alert";
                            useCueName = "should_scout";
                            break;
                        case LocString.VO_Tip_OneMinuteTillStarvation:
                        case LocString.VO_Tip_OneMinuteTillStarvation_Farm:
                        case LocString.VO_Tip_OneMinuteTillStarvation_Gristmill:
                            useEventSubFolder = "alert";
                            useCueName = "starving";
                            break;
                        case LocString.VO_ImUnderAttackPig:
                        case LocString.VO_ImUnderAttackGristmill:
                        case LocString.VO_ImUnderAttackStructure:
                        case LocString.VO_ImUnderAttackActor:
                        case LocString.VO_FriendUnderAttackPig:
                        case LocString.VO_FriendUnderAttackGristmill:
                        case LocString.VO_FriendUnderAttackStructure:
                        case LocString.VO_FriendUnderAttackActor:
                            useEventSubFolder = "alert";
                            useCueName = "under_attack_off_screen";
                            break;
                        // Lines with no mapping trigger an assert and return an empty string.
                        default:
                            ArmadaDebug.DebugTools.Assert(false, $"VO LocString: {baseString} is missing an audio event in GetAudioEventFromLocString().");
                            return string.Empty;
                    }
                    return $"{commanderdata.EntitySoundPrefix}{useEventSubFolder}/{useCueName}";
            }
        }

        /// <summary>
        /// Builds a faction-specific line name. If the prefixes were HR_ and BF_,
        /// VO_TauntEnemyCommanderDeath would become HR_BF_VO_TauntEnemyCommanderDeath. When the
        /// name is not an enum member the unprefixed line is returned, without trying the own
        /// prefix alone.
        /// </summary>
        private LocString GetLocEnum(LocString baseString, Entity other)
        {
            string factionString;
            if (other == null)
            {
                factionString = _entity.GetData().EntityStringPrefix + baseString;
            }
            else
            {
                factionString = _entity.GetData().EntityStringPrefix + other.GetData().EntityStringPrefix + baseString;
            }
            LocString output;
            if (Enum.TryParse(factionString, out output))
            {
                return output;
            }
            return baseString;
        }

        /// <summary>
        /// Same prefix lookup as the single-argument overload, but the tokens are formatted into
        /// the localized text.
        /// </summary>
        private string GetLocString(LocString baseString, params string[] tokens)
        {
            string factionString = _entity.GetData().EntityStringPrefix + baseString.ToString();
            LocString output;
            if (!Enum.TryParse(factionString, out output))
            {
                output = baseString;
            }
            return Localization.Format(output, tokens);
        }

        /// <summary>
        /// Per-faction greeting flag and taunt countdown used by UpdateCommanderTimers and
        /// OnDamage.
        /// </summary>
        private class Taunt
        {
            public bool Greetings;

            public float TauntTimer;
        }

        /// <summary>
        /// Fire mode derived by GetFireType from the rally keys and the focus target.
        /// </summary>
        public enum FireType
        {
            Move,
            AttackMove,
            Attack
        }
    }
}
