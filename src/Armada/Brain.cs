/*
 * Drives a computer-controlled faction. When there is no current tactic, or the Reevaluate timer
 * is complete, it refreshes the shared Blackboard, scores every strategy in its personality data
 * and draws the next Tactic from the scored candidates. That tactic's CollectInputs then supplies
 * the faction's input on each call. Each strategy is scored by a private Eval method, found by
 * name through reflection, which proposes a concrete tactic and multiplies together weighted
 * factors taken from GetValue. Build and rally proposals share search helpers that sample map
 * points, score them from Blackboard map layers and keep the first drawn point the commander can
 * reach. Setup must run OnCreate, then PostLoad, then Start before Update or CollectInputs,
 * because each step fills state the next one reads, and world damage and death events feed back
 * into the timers and the defend target.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Xna.Framework;
using ArmadaData;
using Armada.Utils;

namespace Armada
{
   /// <summary>
   /// Per-player AI state. XmlSerializer skips the XmlIgnore fields, and PostLoad and Start rebuild
   /// them. The public fields without that attribute, such as Timers, MyPersonality and CurTactic,
   /// are left to the serializer.
   /// </summary>
   public class Brain
   {
      /// <summary>
      /// Pairs a bound Eval delegate with the weight from its strategy entry. PostLoad fills
      /// Strategies with these.
      /// </summary>
      private class WeightedStrategy
      {
         public FInt Weight;
         public EvalStrategy Eval;
      }

      /// <summary>
      /// Result of one Eval method: the proposed tactic and its score. ChooseStrategy then scales
      /// the score by the strategy weight and the MinWeight floor before entering it in the draw.
      /// </summary>
      private class StrategyEvaluation
      {
         public StrategyEvaluation(FInt score, Tactic s)
         {
            Score = score;
            Tactic = s;
         }
         public Tactic Tactic;
         public FInt Score;
      }

      /// <summary>
      /// Attack or intercept candidate, stored with its path distance. Both are computed once per
      /// ChooseStrategy, so EvalAttack and EvalIntercept reuse the same target and distance.
      /// </summary>
      private class AttackTarget
      {
         public GameplayEntity Target;
         public int Dist;
      }

      /// <summary>
      /// Signature every Eval method must match, both for CreateDelegate in PostLoad and for the
      /// reflective Invoke in ChooseStrategy, which passes the strategy entry as the only argument.
      /// </summary>
      private delegate StrategyEvaluation EvalStrategy(PersonalityData.StrategyData info);

      /// <summary>
      /// Keys of the Timers dictionary. OnCreate adds one timer for every member, and
      /// SetPersonality, GetValue and OnDamage index them directly.
      /// </summary>
      public enum Timer
      {
         Scout,
         Damage,
         CommanderDamage,
         Attack,
         Intercept,
         Gather,
         Defend,
         GoalWarren,
         Reevaluate,
         AttackClick,
         Uncertainty
      }

      [XmlIgnore]
      public int PlayerIndex;
      [XmlIgnore]
      public PathManager PathFinder;
      [XmlIgnore]
      public Actor Commander;
      [XmlIgnore]
      public World World;
      [XmlIgnore]
      public Faction Faction;
      public PersonalityData MyPersonality;
      [XmlIgnore]
      public Dictionary<int, Faction> Factions;
      [XmlIgnore]
      public Dictionary<int, Team> Teams;
      /// <summary>
      /// One timer per Timer key, created in OnCreate with durations from the personality. Update
      /// advances all of them by dt while the faction is AI-controlled, alive and active.
      /// </summary>
      public SerializableDictionary<Timer, GameUtils.Timer> Timers = new SerializableDictionary<Timer, GameUtils.Timer>();
      /// <summary>
      /// The single generator behind every random draw the brain makes, from targets and tactics to
      /// sampled build and rally points.
      /// </summary>
      public NetRandom Random = new NetRandom(0);
      [XmlIgnore]
      public Blackboard Blackboard;

      private List<WeightedStrategy> Strategies;
      /// <summary>
      /// Tactic that currently supplies input. Its Score field carries its inertia-adjusted score
      /// into the next ChooseStrategy, where it competes again with the fresh evaluations.
      /// </summary>
      public Tactic CurTactic;
      /// <summary>
      /// Candidate list from the last ChooseStrategy. UpdateDevConsole prints the current tactic
      /// header only once this has been set.
      /// </summary>
      private ShareList<Tactic> _debugOutputStrategies;
      /// <summary>
      /// Debug text. _warrenOutput comes from ChooseWarren, _strategyOutput holds the factor
      /// breakdown of the strategy being evaluated, and _combinedStrategyOutput collects every
      /// scored strategy. ChooseStrategy replaces the last two on each pass.
      /// </summary>
      private StringBuilder _warrenOutput = new StringBuilder();
      private StringBuilder _strategyOutput = new StringBuilder();
      private StringBuilder _combinedStrategyOutput = new StringBuilder();

      /// <summary>
      /// Set at the start of ChooseStrategy and read by EvalIntercept and EvalAttack. Either may be
      /// null when no candidate exists.
      /// </summary>
      private AttackTarget _interceptTarget;
      private AttackTarget _attackTarget;
      /// <summary>
      /// Structure picked by the last EvalSellStructure call. It is reset to null at the start of
      /// each call, so a failed pick leaves nothing stale.
      /// </summary>
      private Structure _sellTarget;

      private const float BuildPositionUpdateFrequency = 0.25f;
      /// <summary>
      /// Ticked by Update. Its completion callback is attached in Start, because it needs the
      /// Blackboard created there; the callback resets the timer and runs
      /// Blackboard.UpdateIncremental.
      /// </summary>
      public GameUtils.Timer BuildPositionUpdateTimer;
      
      /// <summary>
      /// OnDamage sets DefendTarget to the unit that hit our team. It is cleared when the Defend
      /// timer completes and at the end of every ChooseStrategy. FollowTarget is pointed at an
      /// allied commander on each ChooseStrategy.
      /// </summary>
      public EntityReference<GameplayEntity> DefendTarget;
      public EntityReference<GameplayEntity> FollowTarget;
      /// <summary>
      /// Warren type the AI is working towards. EvalBuildWarren keeps reusing it until the
      /// GoalWarren timer completes and sets it back to null.
      /// </summary>
      public DataReference<StructureData> GoalWarren;
      /// <summary>
      /// Deck known for each faction index. Start gives same-team factions their real deck and
      /// every other faction an empty DeckData.
      /// </summary>
      public SerializableDictionary<int, DeckData> KnownDeck;

      /// <summary>
      /// First setup step. It needs only the player index and the personality, so it builds the
      /// timers but leaves World, Faction and Blackboard untouched, since they are not set yet.
      /// </summary>
      public void OnCreate(int playerId, PersonalityData data)
      {
         PlayerIndex = playerId;

         MyPersonality = data;
         
         BuildPositionUpdateTimer = new GameUtils.Timer { TotalTime = BuildPositionUpdateFrequency, Time = 0.01f };

         // Only the Defend and GoalWarren timers change state when they complete. The others are
         // read through IsComplete and Progress, so their callbacks are empty.
         Timers.Add(Brain.Timer.Reevaluate, CreateTimer(MyPersonality.CooldownReevaluate, () => { }));
         Timers.Add(Brain.Timer.Scout, CreateTimer(MyPersonality.CooldownScout, () => {  }));
         Timers.Add(Brain.Timer.CommanderDamage, CreateTimer(MyPersonality.CooldownCommanderDamage, () => { }));
         Timers.Add(Brain.Timer.Damage, CreateTimer(MyPersonality.CooldownDamage, () => { }));
         Timers.Add(Brain.Timer.Attack, CreateTimer(MyPersonality.CooldownAttack, () => {  }));
         Timers.Add(Brain.Timer.AttackClick, CreateTimer(MyPersonality.CooldownAttackClick, () => {  }));
         Timers.Add(Brain.Timer.Intercept, CreateTimer(MyPersonality.CooldownIntercept, () => {    }));
         Timers.Add(Brain.Timer.Gather, CreateTimer(MyPersonality.CooldownGather, () => { }));
         Timers.Add(Brain.Timer.Defend, CreateTimer(MyPersonality.CooldownDefend, () => { DefendTarget.Clear(); }));
         Timers.Add(Brain.Timer.GoalWarren, CreateTimer(MyPersonality.CooldownGoalWarren, () => { GoalWarren = null; }));
         Timers.Add(Brain.Timer.Uncertainty, CreateTimer(MyPersonality.StartMatchUncertaintyTime, () => { }));
         // Reset is called on the Uncertainty timer only. It starts from its reset state, while
         // the other timers keep the state Init gave them.
         Timers[Brain.Timer.Uncertainty].Reset();

         // Caches the private instance methods of the runtime type. ChooseStrategy matches
         // Evaluator names against them exactly. The IgnoreCase flag changes nothing, because
         // GetMethods is given no name to compare.
         _methods = GetType().GetMethods(BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic);
      }

      /// <summary>
      /// Swaps the personality at runtime. Only the timers' TotalTime is rewritten, so elapsed time
      /// and callbacks remain. Blackboard must already exist, which means Start has run.
      /// </summary>
      public void SetPersonality(PersonalityData p)
      {
         MyPersonality = p;

         Timers[Brain.Timer.Reevaluate].TotalTime = MyPersonality.CooldownReevaluate;
         Timers[Brain.Timer.Scout].TotalTime = MyPersonality.CooldownScout;
         Timers[Brain.Timer.CommanderDamage].TotalTime = MyPersonality.CooldownCommanderDamage;
         Timers[Brain.Timer.Damage].TotalTime = MyPersonality.CooldownDamage;
         Timers[Brain.Timer.Attack].TotalTime = MyPersonality.CooldownAttack;
         Timers[Brain.Timer.AttackClick].TotalTime = MyPersonality.CooldownAttackClick;
         Timers[Brain.Timer.Intercept].TotalTime = MyPersonality.CooldownIntercept;
         Timers[Brain.Timer.Gather].TotalTime = MyPersonality.CooldownGather;
         Timers[Brain.Timer.Defend].TotalTime = MyPersonality.CooldownDefend;
         Timers[Brain.Timer.GoalWarren].TotalTime = MyPersonality.CooldownGoalWarren;
         Timers[Brain.Timer.Uncertainty].TotalTime = MyPersonality.StartMatchUncertaintyTime;

         Blackboard.Start();
      }

      /// <summary>
      /// Rebuilds the XmlIgnore fields from the world. PlayerIndex and MyPersonality must already
      /// be set, because the faction lookup and the strategy list depend on them.
      /// </summary>
      public void PostLoad(World world)
      {
         World = world;

         World.Events.DamageEvents.Listen(OnDamage);
         World.Events.UnitDeath.Listen(OnDeath);

         PathFinder = new PathManager(World);

         Armada.Blackboard.InitClass();

         Faction = World.GetFaction(PlayerIndex);

         // Later loops over Factions and Teams see only non-neutral factions and teams keyed 0 or
         // above.
         Factions = World.Factions.Where(f => !f.Value.IsNeutral).ToDictionary(i => i.Key, i => i.Value);
         Teams = World.Teams.Where(t => t.Key >= 0).ToDictionary(i => i.Key, i => i.Value);

         Strategies = new List<WeightedStrategy>();
         foreach (PersonalityData.StrategyData s in MyPersonality.Strategies)
         {
            // Binds each Evaluator name to the method of that name on this instance. Entries whose
            // delegate comes back null are left out of Strategies.
            EvalStrategy eval = Delegate.CreateDelegate(typeof(EvalStrategy), this, s.Evaluator) as EvalStrategy;
            if (eval != null)
            {
               WeightedStrategy strat = new WeightedStrategy { Eval = eval, Weight = s.Weight };
               Strategies.Add(strat);
            }
         }

         // An existing CurTactic, for example one restored with the brain, is handed this brain
         // through its own PostLoad.
         if (CurTactic != null)
         {
            CurTactic.PostLoad(this);
         }
      }
      /// <summary>
      /// Needs Faction and Factions from PostLoad. It creates the Blackboard, which CollectInputs,
      /// the build-position callback and every Eval method read.
      /// </summary>
      public void Start()
      {
         Commander = Faction.Commander;

         KnownDeck = new SerializableDictionary<int, DeckData>();
         foreach (KeyValuePair<int, Faction> f in Factions)
         {
            // Factions on our team, including this one, share their actual deck. Others start with
            // an empty deck.
            if (f.Value.Team == Faction.Team)
            {
               KnownDeck.Add(f.Key, f.Value.Deck);
            }
            else
            {
               KnownDeck.Add(f.Key, new DeckData());
            }
         }

         Blackboard = new Blackboard(this);
         Blackboard.Start();

         BuildPositionUpdateTimer.OnComplete = () =>
         {
            BuildPositionUpdateTimer.Reset();
            Blackboard.UpdateIncremental();
         };
      }

      private GameUtils.Timer CreateTimer(FInt time, Action onComplete)
      {
         GameUtils.Timer t = new GameUtils.Timer();
         t.Init(time, onComplete);
         return t;
      }

      /// <summary>
      /// Advances every timer by dt. Player-controlled, dead or inactive factions return early, so
      /// their timers stand still.
      /// </summary>
      public void Update(FInt dt)
      {
         if (Faction.PlayerControlled || !Faction.Alive || !Faction.Active)
         {
            return;
         }

         foreach (KeyValuePair<Timer, GameUtils.Timer> kv in Timers)
         {
            kv.Value.Update(dt);
         }

         BuildPositionUpdateTimer.Update(dt);
      }

      /// <summary>
      /// Produces this frame's input. It picks a tactic when there is none or the Reevaluate timer
      /// is complete. It returns an empty Input while the commander is dead, when no tactic was
      /// chosen, or when the current tactic has just turned invalid.
      /// </summary>
      public Input CollectInputs()
      {
         if (!Commander.Alive)
         {
            return new Input();
         }

         if (CurTactic == null || Timers[Timer.Reevaluate].IsComplete)
         {    
            // Find a new strategy
            Tactic choice = ChooseStrategy();
            SetCurrentStrategy(choice);
         }

         if (CurTactic != null)
         {
            // An invalid tactic is stopped and cleared, and this call returns an empty Input. The
            // next call finds CurTactic null and chooses again.
            if (!CurTactic.IsValid())
            {
               SetCurrentStrategy(null);
            }
            else
            {
               return CurTactic.CollectInputs();
            }
         }

         return new Input();
      }

      /// <summary>
      /// Every switch, including one to null, restarts the Reevaluate timer before stopping the old
      /// tactic and starting the new one. The dev console is refreshed only for a real choice.
      /// </summary>
      public void SetCurrentStrategy(Tactic choice)
      {
         Timers[Timer.Reevaluate].Reset();

         if (CurTactic != null)
         {
            CurTactic.Stop();
         }

         CurTactic = choice;
         if (CurTactic != null)
         {
            CurTactic.Start();           
         }

         if (choice != null)
         {
            UpdateDevConsole();            
         }
      }

      /// <summary>
      /// Posts the latest debug text as an AI message event, and only while the dev console is
      /// visible. The text is the current tactic, then every scored strategy, then the warren
      /// scores.
      /// </summary>
      private void UpdateDevConsole()
      {
         if (!DevConsole.Visible)
         {
            return;
         }

         StringBuilder output = new StringBuilder();

         if (_debugOutputStrategies != null && CurTactic != null)
         {
            output.AppendFormat("{0}{1}{2}", CurTactic.ToString(), Environment.NewLine, Environment.NewLine);
         }

         output.Append(_combinedStrategyOutput);
         output.Append(_warrenOutput);

         World.Events.MessageEvents.FireEvent(this, new WorldEvents.EventArgsMessage
         {
            PlayerIndex = PlayerIndex,
            MessageType = WorldEvents.WorldMessageType.AI,
            Text = output.ToString()
         });
      }

      /// <summary>
      /// Scores each Blackboard target by the square of its value divided by one plus its
      /// protection plus the local threat. Value 4 with protection 1 and threat 1 gives (4/3)² ≈
      /// 1.78. Map arrays are indexed relative to the play area's corner, so grid positions are
      /// shifted by PlayArea.X and PlayArea.Y.
      /// </summary>
      private AttackTarget GetAttackTarget()
      {
         if (Blackboard.Targets.Count > 0)
         {
            ShareList<GameplayEntity> targets = new ShareList<GameplayEntity>();
            foreach (GameplayEntity e in Blackboard.Targets)
            {
               Blackboard.ArmyMapValues value = Blackboard.MapValues[e.TeamIndex][e.GridPosition.X - World.PlayArea.X, e.GridPosition.Z - World.PlayArea.Y];
               FInt v = FInt.Pow(value.Value / (FIntConst.OneF + value.Protection + Blackboard.Threat[e.GridPosition.X - World.PlayArea.X, e.GridPosition.Z - World.PlayArea.Y]), 2);
               targets.Add(v, e);
            }
            GameplayEntity pick = targets.Choose(Random);
            if (pick != null)
            {
               AttackTarget target = new AttackTarget { Target = pick };
               target.Dist = Blackboard.GetPathDistance(target.Target.GridPosition, 3, 60);
               return target;
            }
         }

         return null;
      }

      /// <summary>
      /// Scores visible enemy commanders. A commander inside our territory gets 1, one outside its
      /// own territory gets 0.1, and one inside its own territory but not ours gets 0 and is left
      /// out.
      /// </summary>
      private AttackTarget GetInterceptTarget()
      {
         ShareList<GameplayEntity> targets = new ShareList<GameplayEntity>();
         foreach (Faction f in Factions.Values)
         {
            Actor c = f.Commander;
            if (c != null && f.Team != Commander.TeamIndex && World.GetVisible(Commander.Team, c.GridPosition))
            {
               FInt v = 0;
               if (Commander.Team.Territory.IsInTerritory(c.GridPosition))
               {
                  v = FIntConst.OneF;
               }
               else if (!c.Team.Territory.IsInTerritory(c.GridPosition))
               {
                  v = FInt.Create(0.1);
               }
               if (v > 0)
               {
                  targets.Add(v, c);
               }
            }
         }

         GameplayEntity pick = targets.Choose(Random);
         if (pick != null)
         {
            AttackTarget target = new AttackTarget { Target = pick };
            target.Dist = Blackboard.GetPathDistance(target.Target.GridPosition, 3, 60);
            return target;
         }

         return null;
      }

      /// <summary>
      /// Scores each deck warren with the WarrenChoice factors and draws among those with positive
      /// desire. EvalBuildWarren treats a null result as no goal.
      /// </summary>
      private StructureData ChooseWarren()
      {
         _warrenOutput.Clear();

         ShareList<StructureData> choices = new ShareList<StructureData>();
         foreach (StructureData w in Blackboard.DeckWarrens)
         {
            StringBuilder debugInfo = new StringBuilder();
            
            FInt desire;
            GetWeightedScore(out desire, MyPersonality.WarrenChoice, w, 0, null, Point2.Zero, 0, debugInfo);

            if (desire > 0)
            {
               choices.Add(desire, w);
            }

            // Prefixes the factor breakdown with the desire as a percentage, so a desire of 0.4231
            // shows as (42.31).
            debugInfo.Insert(0, "(" + (desire * 100).ToDouble().ToString("0.##") + ") " + w.ToString() + ": ");
            _warrenOutput.AppendFormat("{0}{1}", debugInfo, Environment.NewLine);
         }
         _warrenOutput.AppendFormat("{0}", Environment.NewLine);

         UpdateDevConsole();
         return choices.Choose(Random);
      }

      /// <summary>
      /// Scores every candidate mineral as a product of factors, then draws one. A factor whose
      /// weight is 0 comes out as 1 through WeightedValue. The out score is the score Choose
      /// reports for the drawn candidate.
      /// </summary>
      private Mineral ChooseMineral(PersonalityData.StrategyBuildMineral evalInfo, List<Mineral> minerals, out FInt score)
      {
         ShareList<Mineral> choices = new ShareList<Mineral>();

         // Deferred LINQ query, so it is evaluated again every time the centrality step enumerates
         // or counts it.
         IEnumerable<Mineral> exploredMills = minerals.Where(s => World.GetExplored(Teams[Faction.Team].TeamIndex, s.GridPosition));

         foreach (Mineral m in minerals)
         {
            FInt candidateScore = FIntConst.OneF;

            // Find the closest enemy and ally gristmills or campfires
            if (evalInfo.ClosestFriendlyWeight > 0 || evalInfo.ClosestEnemyWeight > 0)
            {
               // A side with no known mill keeps 100000, which normalizes to 1 whenever
               // MaxPathDistance is below it. With no friendly mill the friendly factor is (1 −
               // 1)² = 0, and with weight 0.5 WeightedValue turns that into 0.5.
               FInt closestEnemyGrist = 100000;
               FInt closestFriendlyGrist = 100000;

               foreach (Structure s in Blackboard.KnownGristmillsAndCampfires)
               {
                  Mineral sm = World.GetMineral(s.GridPosition);
                  if (m != sm)
                  {
                     int dist = Blackboard.DistanceBetweenMills[m][sm];
                     if (s.TeamIndex != Faction.Team)
                     {
                        if (dist < closestEnemyGrist)
                        {
                           closestEnemyGrist = dist;
                        }
                     }
                     else
                     {
                        if (dist < closestFriendlyGrist)
                        {
                           closestFriendlyGrist = dist;
                        }
                     }
                  }
               }

               // Closer to the closest enemy gristmill, the LOWER the score  (note: anti-linear relationship)
               candidateScore *= WeightedValue(FInt.Pow(FIntConst.OneF - NormalizedValue(closestFriendlyGrist, evalInfo.MinPathDistance, evalInfo.MaxPathDistance), 2), evalInfo.ClosestFriendlyWeight);
               // Being farther from the nearest enemy mill scores higher. The normalized distance
               // is squared, then weighted by ClosestEnemyWeight.
               candidateScore *= WeightedValue(FInt.Pow(NormalizedValue(closestEnemyGrist, evalInfo.MinPathDistance, evalInfo.MaxPathDistance), 2), evalInfo.ClosestEnemyWeight);
            }

            if (evalInfo.CentralityWeight > 0)
            {
               // Sum up the distance of each gristmill from all *other* gristmills.
               FInt sum = 0;
               // Sums the distances to the other explored mills. The divisor below also counts the
               // candidate if it is explored, so distances 20 and 40 among three explored mills
               // average 60 / 3 = 20.
               foreach (Mineral k in exploredMills)
               {
                  if (m != k)
                  {
                     sum += Blackboard.DistanceBetweenMills[m][k];
                  }
               }

               if (sum > 0)
               {
                  // Make the score higher as the average distance decreases.
                  FInt z = FInt.Pow(FIntConst.OneF - NormalizedValue(sum / exploredMills.Count(), 0, evalInfo.MaxPathDistance), 2);
                  // z is already a squared term and is squared again, so centrality enters as a
                  // fourth power. An average of 20 with MaxPathDistance 80 normalizes to 0.25,
                  // giving z = 0.5625 and z² ≈ 0.316 before weighting.
                  candidateScore *= WeightedValue(FInt.Pow(z, 2), evalInfo.CentralityWeight);
               }
            }

            FInt myFarmTotal = 0;
            FInt myFarmMaxTotal = 0;

            // Totals remaining and starting minerals over neighbouring farm tiles that hold a
            // mineral. A mill whose farms are half used keeps (0.5)² = 0.25 of its score; with no
            // such tiles this factor is skipped.
            foreach (Point2 point in World.GetNeighboringFarms(m))
            {
               Mineral sm = World.GetMineral(point);
               if (sm != null)
               {
                  myFarmTotal += sm.Minerals;
                  myFarmMaxTotal += sm.GetData().StartingMinerals;
               }
            }

            // The fewer minerals left on our neighboring farms, the lower the candidateScore
            if (myFarmMaxTotal > 0)
            {
               candidateScore *= FInt.Pow((myFarmTotal / myFarmMaxTotal), 2);
            }

            // Elevation is divided by MaxElevation and clamped to 0..1. A MaxElevation of 0 or
            // less skips this factor.
            if (evalInfo.MaxElevation > 0)
            {
               // Higher elevation -> higher score
               candidateScore *= WeightedValue(FInt.Clamp((FInt)World.GetElevation(m.GridPosition) / evalInfo.MaxElevation, 0, 1), evalInfo.ElevationWeight);
            }

            choices.Add(candidateScore, m);
         }

         Mineral ret = choices.Choose(Random, out score);
         return ret;
      }

      /// <summary>
      /// Picks among this player's sellable structures with BuildProgress above 1, excluding farms
      /// and gristmills. Each is scored by how removing one of its type would change army defense.
      /// sellDesire stays 0 when nothing is picked.
      /// </summary>
      private Structure SelectStructureToSell(PersonalityData.StrategySell data, out FInt sellDesire)
      {
         sellDesire = 0;

         IEnumerable<Structure> mySellableStructures = World.EntityStructures.Where(s => s.PlayerIndex == PlayerIndex && s.CanSell() && s.BuildProgress > 1 && s.GetData() != DataSet.Active.FarmData && s.GetData() != DataSet.Active.GristmillData);

         if (mySellableStructures.Count() == 0)
         {
            return null;
         }
         ShareList<Structure> candidates = new ShareList<Structure>();
         Dictionary<StructureData, FInt> armyChanges = new Dictionary<StructureData, FInt>();

         // Scores each deck card with a nonzero potential deck value by the defense change from
         // one fewer unit, mapped from −MaxArmyChange..MaxArmyChange onto 0..1, so a change of 0
         // gives 0.5. Two cards sharing the same Data would make Dictionary.Add throw.
         foreach (DeckData.Card c in Faction.Deck.Cards)
         {
            FInt value;
            if (Blackboard.MyPotentialArmyStats.DeckValue.TryGetValue(c.Data, out value))
            {
               if (value != 0)
               {
                  FInt baseScore = FIntConst.OneF;

                  // How will this change our army score, overall?
                  FInt armyChange = GetArmyChange(c.Data, -1);
                  baseScore *= NormalizedValue(armyChange, -data.MaxArmyChange, data.MaxArmyChange);

                  armyChanges.Add(c.Data, baseScore);
               }
            }
         }

         // Only structures whose type has a score enter the draw. The drawn structure's desire is
         // read back from the same dictionary.
         foreach (Structure s in mySellableStructures)
         {
            FInt val;
            if (armyChanges.TryGetValue(s.GetData(), out val))
            {
               candidates.Add(val, s);
            }
         }

         Structure choice = candidates.Choose(Random);
         if (choice != null)
         {
            sellDesire = armyChanges[choice.GetData()];
         }
         return choice;
      }

      /// <summary>
      /// Shared tail of most Eval methods. It returns null when GetWeightedScore rejects the
      /// strategy, otherwise the factor product times weight. The weight is 1 for most callers, the
      /// mineral score for gristmills and campfires, and the strategy weight for idle.
      /// </summary>
      private StrategyEvaluation EvalAndReturn(FInt weight, PersonalityData.StrategyData strategy, StructureData toBuild, int distance, GameplayEntity target, Point2 pos, FInt positionalScore, Tactic tactic)
      {
         FInt score;
         if (!GetWeightedScore(out score, strategy, toBuild, distance, target, pos, positionalScore, _strategyOutput))
         {
            return null;
         }
         return new StrategyEvaluation(score * weight, tactic);
      }

      /// <summary>
      /// Blends a factor towards 1 by its weight: weight 0 always gives 1, weight 1 gives the value
      /// itself, and value 0.5 with weight 0.4 gives 0.2 + 0.6 = 0.8. A zero-weight term therefore
      /// drops out of a product.
      /// </summary>
      public static FInt WeightedValue(FInt value, FInt weight)
      {
         return value * weight + FIntConst.OneF - weight;
      }

      /// <summary>
      /// Maps value onto 0..1 between min and max, clamping outside that range. Value 30 with min
      /// 10 and max 60 gives 20/50 = 0.4; below min gives 0 and above max gives 1.
      /// </summary>
      public static FInt NormalizedValue(FInt value, FInt min, FInt max)
      {
         return FInt.Clamp((value - min) / (max - min), 0, FIntConst.OneF);
      }

      private MethodInfo[] _methods;
      /// <summary>
      /// Runs once per reevaluation. It refreshes the Blackboard and the shared targets, asks every
      /// personality strategy for a proposal, and draws the next tactic from those proposals
      /// together with the current tactic.
      /// </summary>
      private Tactic ChooseStrategy()
      {
         if (!Commander.Alive)
         {
            return null;
         }

         Blackboard.Update();

         _attackTarget = GetAttackTarget();
         _interceptTarget = GetInterceptTarget();

         // Follows the first other faction on our team that Factions yields, or nobody when there
         // is no ally.
         FollowTarget.Clear();

         foreach (Faction f in Factions.Values)
         {
            if (f != Faction && f.Team == Faction.Team)
            {
               FollowTarget.Set(f.Commander);
               break;
            }
         }

         ShareList<Tactic> ev = new ShareList<Tactic>();
         
         _combinedStrategyOutput = new StringBuilder();

         // The current tactic competes using its stored Score, which was set as a share of the
         // total when it was chosen.
         if (CurTactic != null)
         {
            ev.Add(CurTactic.Score, CurTactic);
            _combinedStrategyOutput.AppendFormat("({0}) {1}{2}", CurTactic.Score.ToDouble().ToString("0.##"), CurTactic, Environment.NewLine);
         }
         
         foreach (PersonalityData.StrategyData s in MyPersonality.Strategies)
         {
            _strategyOutput = new StringBuilder();
            // Names are matched exactly, so every Evaluator entry must name one of the private
            // Eval methods. Otherwise method is null and the Invoke call throws.
            MethodInfo method = _methods.FirstOrDefault(a => a.Name == s.Evaluator);
            StrategyEvaluation result = method.Invoke(this, new [] { s }) as StrategyEvaluation;
            if (result != null)
            {
               // A score below MinWeight is raised to it: raw 0.6 times weight 0.5 is 0.3, and
               // MinWeight 0.4 lifts it to 0.4. A positive MinWeight therefore keeps any returned
               // proposal in the draw, while zero scores are left out.
               result.Score *= s.Weight;
               if (result.Score < s.MinWeight)
               {
                  result.Score = s.MinWeight;
               }
               if (result.Score != 0)
               {
                  _strategyOutput.Insert(0, "(" + result.Score.ToDouble().ToString("0.##") + ") " + result.Tactic.ToString() + ": ");
                  _combinedStrategyOutput.AppendFormat("{0}{1}", _strategyOutput, Environment.NewLine);
                  
                  ev.Add(result.Score, result.Tactic);
               }
            }
         }
         _combinedStrategyOutput.Append(Environment.NewLine);

         _debugOutputStrategies = ev;

         FInt totalScore = ev.TotalScore;

         // A newly chosen tactic gets Score = total × Inertia, so with a total of 2.0 and Inertia
         // 0.5 it enters the next draw at 1.0. Re-choosing the current tactic keeps its old score.
         Tactic choice = ev.Choose(Random);
         if (choice != null && choice != CurTactic)
         {
            // Since it's not the current strategy, bump it up a bit to prevent flip-flopping back and forth, and before our strategy has had a chance to really do anything.
             choice.Score = totalScore * MyPersonality.Inertia;
         }

         // The defend target recorded by OnDamage lasts for one evaluation pass only.
         DefendTarget.Clear();

         UpdateDevConsole();

         return choice;
      }

      /// <summary>
      /// Proposes defending against the last attacker recorded by OnDamage. Without one, Defend is
      /// not a candidate.
      /// </summary>
      private StrategyEvaluation EvalDefend(PersonalityData.StrategyData data)
      {
         if (DefendTarget.Get(World) == null)
         {
            return null;
         }

         int dist = Blackboard.GetPathDistance(DefendTarget.Get(World).GridPosition, 3, 60);
         return EvalAndReturn(FIntConst.OneF, data, null, dist, null, Point2.Zero, 0, new TacticDefend(this, "Defend", DefendTarget.Get(World)));
      }

      /// <summary>
      /// Picks one scout target at random. It proposes scouting that target only if our team cannot
      /// already see its position.
      /// </summary>
      private StrategyEvaluation EvalScout(PersonalityData.StrategyData d)
      {
         GameplayEntity target = Blackboard.ScoutTargets.ElementAtOrDefault(Random.Next(Blackboard.ScoutTargets.Count));
         if (target == null)
         {
            return null;
         }
         else if (World.GetVisible(Commander.Team, target.GridPosition) == true)
         {
            return null;
         }
         else
         {
            int dist = Blackboard.GetPathDistance(target.GridPosition, 3, 60);
            return EvalAndReturn(FIntConst.OneF, d, null, dist, null, Point2.Zero, 0, new TacticScout(this, d.Name, target.GridPosition));
         }
      }

      /// <summary>
      /// Rallies the army at a scored point inside our territory and requires positive current
      /// offense. The radius gives a disc roughly the army's size: 13 units give √(13/π) ≈ 2.03, so
      /// radius 2, with a floor of 1.
      /// </summary>
      private StrategyEvaluation EvalGather(PersonalityData.StrategyData d)
      {
         if (Blackboard.ArmyCurrent[Faction.Team].Offense <= 0)
         {
            return null;
         }

         PersonalityData.StrategyGather s = d as PersonalityData.StrategyGather;

         Point2 pos;
         FInt desire;

         int radius = (int)FInt.Max(1, FInt.Sqrt((FInt)Blackboard.MyArmy.Count / FIntConst.PI));

         if (!FindRallyLocation(out pos, out desire, radius, s.PositionalWeights, GetRallyLocations(true, s.PositionalWeights)))
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(pos, 3, 60);

         return EvalAndReturn(FIntConst.OneF, d, null, distance, null, Point2.Zero, desire, new TacticRally(this, d.Name, pos, 4));
      }

      /// <summary>
      /// Like EvalGather, but rally points are sampled anywhere in the buildable area.
      /// TacticRallyGroup is given one random deck card's StructureData. An empty deck returns
      /// null, but only after the location search has run.
      /// </summary>
      private StrategyEvaluation EvalRandomGuard(PersonalityData.StrategyData d)
      {
         if (Blackboard.ArmyCurrent[Faction.Team].Offense <= 0)
         {
            return null;
         }

         PersonalityData.StrategyRandomGuard s = d as PersonalityData.StrategyRandomGuard;

         Point2 pos;
         FInt desire;

         int radius = (int)FInt.Max(1, FInt.Sqrt((FInt)Blackboard.MyArmy.Count / FIntConst.PI));

         if (!FindRallyLocation(out pos, out desire, radius, s.PositionalWeights, GetRallyLocations(false, s.PositionalWeights)))
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(pos, 3, 60);
         
         if (Faction.Deck.Cards.Count == 0)
         {
            return null;
         }

         StructureData template = Faction.Deck.Cards[Random.Next(Faction.Deck.Cards.Count)].Data;

         return EvalAndReturn(FIntConst.OneF, d, null, distance, null, Point2.Zero, desire, new TacticRallyGroup(this, d.Name, template, pos, 4));
      }
 
      /// <summary>
      /// Proposes retreating to one of this faction's own structures, sampled by
      /// GetProtectLocations with protectFriendly false and scored like a rally point.
      /// </summary>
      private StrategyEvaluation EvalProtect(PersonalityData.StrategyData d)
      {
         if (Blackboard.ArmyCurrent[Faction.Team].Offense <= 0)
         {
            return null;
         }

         PersonalityData.StrategyProtect s = d as PersonalityData.StrategyProtect;

         Point2 pos;
         FInt desire;
         
         int radius = (int)FInt.Max(1, FInt.Sqrt((FInt)Blackboard.MyArmy.Count / FIntConst.PI));

         if (!FindRallyLocation(out pos, out desire, radius, s.PositionalWeights, GetProtectLocations(false, s.PositionalWeights.TestPositions)))
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(pos, 3, 60);

         return EvalAndReturn(FIntConst.OneF, d, null, distance, null, Point2.Zero, desire, new TacticRetreat(this, d.Name, pos, 4));
      }

      /// <summary>
      /// Targets the faction at Blackboard.StrongestEnemyOffense. With 3 rallyable units, Next(4)
      /// gives 0–2 for a unit and 3 for its commander, so the commander is exactly as likely as any
      /// single unit.
      /// </summary>
      private StrategyEvaluation EvalAssassinate(PersonalityData.StrategyData d)
      {
         if (Blackboard.ArmyCurrent[Faction.Team].Offense == 0)
         {
            return null;
         }
         
         int choice = Random.Next(Factions[Blackboard.StrongestEnemyOffense].RallyableUnits.Count+1);

         Buildable target;

         if (choice == Factions[Blackboard.StrongestEnemyOffense].RallyableUnits.Count)
         {
            target = Factions[Blackboard.StrongestEnemyOffense].Commander;
         }
         else
         {
            target = Factions[Blackboard.StrongestEnemyOffense].RallyableUnits[choice];
         }

         int distance = Blackboard.GetPathDistance(target.GridPosition, 3, 60);

         return EvalAndReturn(FIntConst.OneF, d, null, distance, target, Point2.Zero, 0, new TacticAssassinate(this, d.Name, target));
      }

      /// <summary>
      /// Proposes moving to a uniformly random buildable point, so only the strategy's own factors
      /// decide its worth.
      /// </summary>
      private StrategyEvaluation EvalRandomRally(PersonalityData.StrategyData d)
      {
         if (World.BuildableAreaList.Count == 0)
         {
            return null;
         }

         Point2 randDest = World.BuildableAreaList[Random.Next(World.BuildableAreaList.Count)];

         int distance = Blackboard.GetPathDistance(randDest, 3, 60);
         return EvalAndReturn(FIntConst.OneF, d, null, distance, null, Point2.Zero, 0, new TacticRandomRally(this, d.Name, randDest));
      }

      /// <summary>
      /// Uses the target GetAttackTarget set at the start of this ChooseStrategy. No target, or
      /// zero offense, leaves attack out.
      /// </summary>
      private StrategyEvaluation EvalAttack(PersonalityData.StrategyData d)
      {
         if (_attackTarget == null || Blackboard.ArmyCurrent[Faction.Team].Offense == 0)
         {
            return null;
         }

         return EvalAndReturn(FIntConst.OneF, d, null, _attackTarget.Dist, _attackTarget.Target, Point2.Zero, 0, new TacticAttack(this, d.Name, _attackTarget.Target));
      }

      /// <summary>
      /// Same as EvalAttack, but aimed at the intercepted enemy commander; both produce a
      /// TacticAttack.
      /// </summary>
      private StrategyEvaluation EvalIntercept(PersonalityData.StrategyData d)
      {
         if (_interceptTarget == null || Blackboard.ArmyCurrent[Faction.Team].Offense == 0)
         {
            return null;
         }

         return EvalAndReturn(FIntConst.OneF, d, null, _interceptTarget.Dist, _interceptTarget.Target, Point2.Zero, 0, new TacticAttack(this, d.Name, _interceptTarget.Target));
      }

      /// <summary>
      /// Scouts the explore target nearest by path distance and passes that distance on as the
      /// Distance value.
      /// </summary>
      private StrategyEvaluation EvalExplore(PersonalityData.StrategyData d)
      {
         PersonalityData.StrategyExplore s = d as PersonalityData.StrategyExplore;
         FInt score;
         Mineral pick;
         if (!GameUtils.GetMin(out pick, out score, Blackboard.ExploreTargets, m => (FInt)Blackboard.GetPathDistance(m.GridPosition, 3, 60)))
         {
            return null;
         }

         return EvalAndReturn(FIntConst.OneF, d, null, (int)score, null, Point2.Zero, 0, new TacticScout(this, s.Name, pick.GridPosition));
      }

      private StrategyEvaluation EvalFollow(PersonalityData.StrategyData d)
      {
         if (FollowTarget.Get(World) == null)
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(FollowTarget.Get(World).GridPosition, 3, 60);
         return EvalAndReturn(FIntConst.OneF, d, null, distance, null, Point2.Zero, 0, new TacticFollow(this, "Follow", FollowTarget.Get(World)));
      }

      /// <summary>
      /// Tries one random open farm tile. Unlike the warren, gristmill and campfire checks, it
      /// accepts the OutsideTerritory flag alongside Valid and Queue.
      /// </summary>
      private StrategyEvaluation EvalBuildFarm(PersonalityData.StrategyData d)
      {
         PersonalityData.StrategyBuildFarm s = d as PersonalityData.StrategyBuildFarm;

         if (Blackboard.OpenFarms.Count == 0)
         {
            return null;
         }

         Point2 pos = Blackboard.OpenFarms[Random.Next(Blackboard.OpenFarms.Count)];
         int response = Factions[PlayerIndex].Army.CanBuild(DataSet.Active.FarmData, pos);
         if (!response.HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.Queue | Army.BuildResponse.OutsideTerritory))
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(pos, 3, 60);
         return EvalAndReturn(FIntConst.OneF, d, DataSet.Active.FarmData, distance, null, pos, 0, new TacticBuild(this, s.Name, DataSet.Active.FarmData, pos));
      }

      /// <summary>
      /// The sell desire from SelectStructureToSell is passed as the positional score, so a
      /// PositionalScore factor reads it.
      /// </summary>
      private StrategyEvaluation EvalSellStructure(PersonalityData.StrategyData d)
      {
         _sellTarget = null;

         PersonalityData.StrategySell s = d as PersonalityData.StrategySell;

         FInt desire;
         _sellTarget = SelectStructureToSell(s, out desire);

         if (_sellTarget == null)
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(_sellTarget.GridPosition, 3, 60);
         return EvalAndReturn(FIntConst.OneF, d, null, distance, _sellTarget, Point2.Zero, desire, new TacticSell(this, s.Name, _sellTarget));
      }

      /// <summary>
      /// Tries each defense card in the deck at its own best build spot and keeps the highest
      /// positive factor product. The returned score carries no weight yet; ChooseStrategy applies
      /// it.
      /// </summary>
      private StrategyEvaluation EvalBuildDefense(PersonalityData.StrategyData d)
      {
         PersonalityData.StrategyBuildDefense s = d as PersonalityData.StrategyBuildDefense;

         TacticBuild result = null;
         FInt maxScore = 0;
         foreach (StructureData data in Blackboard.DeckDefense)
         {
            Point2 pos;
            FInt spawnScore;
            if (FindAcceptableBuildLocation(out pos, out spawnScore, data, s.PositionalWeights))
            {
               FInt buildScore;
               int distance = Blackboard.GetPathDistance(pos, 3, 60);
               if (!GetWeightedScore(out buildScore, d, data, distance, null, pos, spawnScore, _strategyOutput))
               {
                  continue;
               }
               else if (buildScore > maxScore)
               {
                  maxScore = buildScore;
                  result = new TacticBuild(this, s.Name, data, pos);
               }
            }
         }

         if (result != null)
         {
            return new StrategyEvaluation(maxScore, result);
         }
         return null;
      }

      /// <summary>
      /// Keeps GoalWarren while it is set and chooses a new one only when it is null. A fresh
      /// choice restarts the GoalWarren timer, whose completion clears the goal again.
      /// </summary>
      private StrategyEvaluation EvalBuildWarren(PersonalityData.StrategyData d)
      {
         PersonalityData.StrategyBuildWarren s = d as PersonalityData.StrategyBuildWarren;

         Point2 pos;
         FInt desire;
         if (GoalWarren == null)
         {
            StructureData goal = ChooseWarren();
            if (goal != null)
            {
               GoalWarren = new DataReference<StructureData>(goal);
               Timers[Timer.GoalWarren].Reset();
            }
            else
            {
               return null;
            }
         }
         if (!FindAcceptableBuildLocation(out pos, out desire, GoalWarren.Data, s.PositionalWeights))
         {
            return null;
         }

         int response = Factions[PlayerIndex].Army.CanBuild(GoalWarren.Data, pos);
         if (!response.HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.Queue))
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(pos, 3, 60);
         return EvalAndReturn(FIntConst.OneF, d, GoalWarren.Data, distance, null, pos, desire, new TacticBuild(this, s.Name, GoalWarren.Data, pos));
      }

      private StrategyEvaluation EvalBuildGristmill(PersonalityData.StrategyData d)
      {
         PersonalityData.StrategyBuildGristmill s = d as PersonalityData.StrategyBuildGristmill;

         if (Blackboard.UnclaimedMills.Count == 0)
         {
            return null;
         }

         FInt millScore;
         Mineral m = ChooseMineral(s, Blackboard.UnclaimedMills, out millScore);
         if (m == null)
         {
            return null;
         }

         int response = Factions[PlayerIndex].Army.CanBuild(DataSet.Active.GristmillData, m.GridPosition);
         if (!response.HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.Queue))
         {
            return null;
         }

         // Divides the mineral score by the square of owned farmland plus 1. Two owned farmland
         // entries divide it by 5, and three by 10.
         millScore /= (FInt)Math.Pow(Blackboard.OwnedFarmland.Count, 2) + 1;

         int distance = Blackboard.GetPathDistance(m.GridPosition, 3, 60);
         return EvalAndReturn(millScore, d, DataSet.Active.GristmillData, distance, null, m.GridPosition, 0, new TacticBuild(this, s.Name, DataSet.Active.GristmillData, m.GridPosition));
      }

      private StrategyEvaluation EvalBuildCampfire(PersonalityData.StrategyData d)
      {
         PersonalityData.StrategyBuildCampfire s = d as PersonalityData.StrategyBuildCampfire;

         if (Blackboard.UnclaimedCampfires.Count == 0)
         {
            return null;
         }

         FInt campfireScore;
         Mineral m = ChooseMineral(s, Blackboard.UnclaimedCampfires, out campfireScore);
         if (m == null)
         {
            return null;
         }

         int response = Factions[PlayerIndex].Army.CanBuild(DataSet.Active.CampfireData, m.GridPosition);
         if (!response.HasOnly(Army.BuildResponse.Valid | Army.BuildResponse.Queue))
         {
            return null;
         }

         int distance = Blackboard.GetPathDistance(m.GridPosition, 3, 60);
         return EvalAndReturn(campfireScore, d, DataSet.Active.CampfireData, distance, null, m.GridPosition, 0, new TacticBuild(this, s.Name, DataSet.Active.CampfireData, m.GridPosition));
      }

      /// <summary>
      /// Passes d.Weight as the extra weight, and ChooseStrategy multiplies by s.Weight again, so a
      /// factor product of 1 with weight 0.5 ends at 0.25.
      /// </summary>
      private StrategyEvaluation EvalIdle(PersonalityData.StrategyData d)
      {
         PersonalityData.StrategyIdle s = d as PersonalityData.StrategyIdle;
         return EvalAndReturn(d.Weight, d, null, 0, null, Commander.GridPosition, 0, new TacticIdle(this, s.Name, null, Commander.GridPosition));
      }

      /// <summary>
      /// Multiplies the strategy's factors into score. Each factor comes from GetValue and may then
      /// be normalized to Min..Max, inverted, raised to Power (which takes precedence over Sqrt)
      /// and weighted. Distance 30 over 0..60 gives 0.5; inverted it stays 0.5, Power 2 gives 0.25,
      /// and Weight 0.5 gives 0.625. The method returns false as soon as the product reaches 0
      /// while MinWeight is 0.
      /// </summary>
      private bool GetWeightedScore(out FInt score, PersonalityData.StrategyData s, StructureData toBuild, int distance, GameplayEntity target, Point2 pos, FInt positionalScore, StringBuilder debugOutput)
      {
         score = FIntConst.OneF;

         foreach (PersonalityData.StrategyData.WeightedValue u in s.WeightedValues)
         {
            FInt v = GetValue(u.Value, toBuild, distance, target, pos, positionalScore);

            if (u.Normalized)
            {
               v = FInt.Clamp((v - u.Min) / (u.Max - u.Min), 0, 1);
            }

            if (u.Inverse)
            {
               v = FIntConst.OneF - v;
            }

            if (u.Power > 1)
            {
               v = FInt.Pow(v, u.Power);
            }
            else if (u.Sqrt)
            {
               v = FInt.Sqrt(v);
            }

            if (u.Weight != 1)
            {
               v = WeightedValue(v, u.Weight);
            }

            score *= v;

            if (debugOutput != null)
            {
               debugOutput.AppendFormat(" {0} {1}", GetValueDebugName(u.Value), v.ToDouble().ToString("0.##"));
            }

            if (score == 0 && s.MinWeight == 0)
            {
               return false;
            }
         }

         return true;
      }

      /// <summary>
      /// Estimates how the defense score would change with one more (+1) or one fewer (−1)
      /// structure of this type. It edits a clone of MyPotentialArmyStats and scores the clone
      /// against the strongest enemy's potential army.
      /// </summary>
      private FInt GetArmyChange(StructureData s, int valueChange)
      {
         if (s == null)
         {
            return 0;
         }
         Blackboard.ArmyStats v = Blackboard.MyPotentialArmyStats.Clone() as Blackboard.ArmyStats;

         FInt val;
         // A type absent from the deck is added at 0; val already holds 0 then, because
         // TryGetValue sets it to the default.
         if (!v.DeckValue.TryGetValue(s, out val))
         {
            v.DeckValue.Add(s, 0);
         }

         // Changes scale by the maximum production cost. Removing a type with cost 50 and deck
         // value 30 gives max(0, 30 − 50) = 0.
         int c = s.GetMaxProductionCost();

         // Do not let the deck value go negative.
         v.DeckValue[s] = FInt.Max(0, val + valueChange * c);

         // Update offensive stats
         v.Offense = FInt.Max(0, v.Offense + valueChange * c);

         UnitPreference d;
         if (MyPersonality.TryGetPreference(s.GetName(), out d))
         {
            // Counter values shift by the cost times each counter preference, with no lower bound,
            // unlike deck value and offense.
            foreach (KeyValuePair<UnitPreference.CounterClass, FInt> k in d.Counters)
            {
               v.CounterValuesOffense[(int)k.Key] += (valueChange * (c * k.Value));
            }
         }

         FInt x = Blackboard.CalculateDefenseScore(v, Blackboard.ArmyPotential[Blackboard.StrongestEnemyOffense]);
         return x - Blackboard.MyPotentialArmyStats.ArmyScoreDefense;
      }

      /// <summary>
      /// Supplies one raw factor for GetWeightedScore. CanAfford, Wait, ReadySafety and Danger read
      /// toBuild; MarginalIncome needs toBuild or a structure target; Attack and ArmyChangeSell
      /// read target. Unlisted types give 1, which leaves the product unchanged.
      /// </summary>
      public FInt GetValue(PersonalityData.StrategyData.WeightedValue.ValueType value, StructureData toBuild, FInt distance, GameplayEntity target, Point2 pos, FInt positionalScore)
      {
         switch (value)
         {
            case PersonalityData.StrategyData.WeightedValue.ValueType.UnexploredMills:
               // Share of campfires and windmills still to explore; 3 of 12 gives 0.25.
               return (FInt)Blackboard.ExploreTargets.Count / Blackboard.CampfiresAndWindmills.Count;
            case PersonalityData.StrategyData.WeightedValue.ValueType.UnexploredEnemyMills:
               // Share of known enemy mills and campfires our team has not explored, or 0 when
               // none are known.
               return Blackboard.EnemyGristmillsAndCampfires.Count == 0 ? 0 : (FInt)Blackboard.EnemyGristmillsAndCampfires.Count(w => !World.GetExplored(Faction.Team, w.GridPosition)) / Blackboard.EnemyGristmillsAndCampfires.Count();
            case PersonalityData.StrategyData.WeightedValue.ValueType.Bank:
               return Blackboard.Bank;
            case PersonalityData.StrategyData.WeightedValue.ValueType.CanAfford:
               return FInt.Max(0, Blackboard.Bank / toBuild.BuildCost);
            case PersonalityData.StrategyData.WeightedValue.ValueType.Wait:
               return GetWaitTime(toBuild);
            case PersonalityData.StrategyData.WeightedValue.ValueType.ReadySafety:
               return GetReadySafety(toBuild);
            case PersonalityData.StrategyData.WeightedValue.ValueType.Distance:
               return distance;
            case PersonalityData.StrategyData.WeightedValue.ValueType.PositionalScore:
               return positionalScore;
            case PersonalityData.StrategyData.WeightedValue.ValueType.Attack:
               return FIntConst.OneF - Blackboard.GetBattleMultiplier(target.TeamIndex, Faction.Team, true, true, false, Blackboard.ArmyCurrent[target.TeamIndex].Uncertainty, 0);
            case PersonalityData.StrategyData.WeightedValue.ValueType.Defend:
               return Blackboard.GetBattleMultiplier(Faction.Team, Blackboard.StrongestEnemyOffense, true, true, true, 0, Blackboard.ArmyCurrent[Blackboard.StrongestEnemyOffense].Uncertainty);
            case PersonalityData.StrategyData.WeightedValue.ValueType.Skirmish:
               return Blackboard.GetBattleMultiplier(Faction.Team, Blackboard.StrongestEnemyOffense, false, false, false, 0, Blackboard.ArmyCurrent[Blackboard.StrongestEnemyOffense].Uncertainty);
            case PersonalityData.StrategyData.WeightedValue.ValueType.UnplowedFood:
               return Blackboard.UnplowedFood;
            case PersonalityData.StrategyData.WeightedValue.ValueType.RemainingFood:
               return Blackboard.RemainingFood;
            case PersonalityData.StrategyData.WeightedValue.ValueType.ArmyChangeBuild:
               return GetArmyChange(toBuild, +1);
            case PersonalityData.StrategyData.WeightedValue.ValueType.ArmyChangeSell:
               return GetArmyChange(target.GetData() as StructureData, -1);
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerScout:
               return Timers[Timer.Scout].Progress;
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerIntercept:
               return Timers[Timer.Intercept].Progress;
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerAttack:
               return Timers[Timer.Attack].Progress;
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerDefend:
               return Timers[Timer.Defend].Progress;
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerGather:
               return Timers[Timer.Gather].Progress;
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerDamage:
               return Timers[Timer.Damage].Progress;
            case PersonalityData.StrategyData.WeightedValue.ValueType.Danger:
               FInt cluster, protection, danger;
               GetMapValues(toBuild, pos, Blackboard.MapValues[Faction.Team], Factions, out cluster, out protection, out danger);
               return danger;
            case PersonalityData.StrategyData.WeightedValue.ValueType.ProductionComplete:
               // Current offense as a share of the larger of potential and current offense, so 30
               // against 40 gives 0.75. It is 0 when both are 0.
               FInt max = FInt.Max(Blackboard.MyPotentialArmyStats.Offense, Blackboard.ArmyCurrent[Faction.Team].Offense);
               if (max == 0)
               {
                  return 0;
               }
               return FInt.Clamp(Blackboard.ArmyCurrent[Faction.Team].Offense / max, 0, 1);
            case PersonalityData.StrategyData.WeightedValue.ValueType.MarginalIncome:
               // Farms count +1, while other producers subtract cost per production time, so cost
               // 20 over time 10 gives −2 when building. With no toBuild the structure is being
               // sold and the sign flips to +2. The Blackboard's future marginal income is then
               // added.
               StructureData str = toBuild ?? target.GetData() as StructureData;
               FInt marginalIncome = 0;
               if (str == DataSet.Active.FarmData)
               {
                  marginalIncome = 1;
               }
               else if (str.ProductionTime > 0 && str.ProductionCost > 0)
               {
                  marginalIncome = -(FInt)str.ProductionCost / str.ProductionTime;
               }

               if (toBuild == null)
               {
                  marginalIncome = -marginalIncome;
               }

               return Blackboard.FutureMarginalIncome + marginalIncome;
            default:
               return FIntConst.OneF;
         }
      }

      /// <summary>
      /// Short labels for the dev console factor breakdown. Types without a label print their enum
      /// name.
      /// </summary>
      public string GetValueDebugName(PersonalityData.StrategyData.WeightedValue.ValueType value)
      {
         switch (value)
         {
            case PersonalityData.StrategyData.WeightedValue.ValueType.UnexploredMills:
               return "UM";
            case PersonalityData.StrategyData.WeightedValue.ValueType.UnexploredEnemyMills:
               return "UEM";
            case PersonalityData.StrategyData.WeightedValue.ValueType.Bank:
               return "B";
            case PersonalityData.StrategyData.WeightedValue.ValueType.CanAfford:
               return "CA";
            case PersonalityData.StrategyData.WeightedValue.ValueType.Wait:
               return "W";
            case PersonalityData.StrategyData.WeightedValue.ValueType.ReadySafety:
               return "RS";
            case PersonalityData.StrategyData.WeightedValue.ValueType.Distance:
               return "D";
            case PersonalityData.StrategyData.WeightedValue.ValueType.PositionalScore:
               return "PS";
            case PersonalityData.StrategyData.WeightedValue.ValueType.Attack:
               return "A";
            case PersonalityData.StrategyData.WeightedValue.ValueType.Defend:
               return "DF";
            case PersonalityData.StrategyData.WeightedValue.ValueType.Skirmish:
               return "S";
            case PersonalityData.StrategyData.WeightedValue.ValueType.UnplowedFood:
               return "UPF";
            case PersonalityData.StrategyData.WeightedValue.ValueType.RemainingFood:
               return "RF";
            case PersonalityData.StrategyData.WeightedValue.ValueType.ArmyChangeBuild:
               return "ACB";
            case PersonalityData.StrategyData.WeightedValue.ValueType.ArmyChangeSell:
               return "ACS";
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerScout:
               return "TS";
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerIntercept:
               return "TI";
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerAttack:
               return "TP";
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerDefend:
               return "TDF";
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerGather:
               return "TG";
            case PersonalityData.StrategyData.WeightedValue.ValueType.TimerDamage:
               return "TDM";
            case PersonalityData.StrategyData.WeightedValue.ValueType.Danger:
               return "DG";
            case PersonalityData.StrategyData.WeightedValue.ValueType.ProductionComplete:
               return "PC";
            case PersonalityData.StrategyData.WeightedValue.ValueType.MarginalIncome:
               return "MI";
            default:
               return value.ToString();
         }
      }

      /// <summary>
      /// True only when the commander can issue orders and is in place. For farms, gristmills and
      /// campfires the army may adjust the point and type, so the position counts only if the
      /// adjusted point equals buildPos and the type is unchanged.
      /// </summary>
      public bool IsInBuildPosition(Point2 curPos, Point2 buildPos, StructureData structure)
      {
         if (!Commander.CanIssueOrders())
         {
            return false;
         }
         // If we're trying to make a structure the SOONER buildings may insert itself.
         // Ignore collision in this case.
         if (structure == DataSet.Active.FarmData ||
             structure == DataSet.Active.GristmillData ||
             structure == DataSet.Active.CampfireData)
         {
            StructureData existing = structure;
            Point2 pt = curPos;
            Factions[PlayerIndex].Army.GetBuildStructure(ref pt, ref existing);
            return buildPos == pt && structure == existing;
         }
         else
         {
            return curPos == buildPos;
         }
      }

      /// <summary>
      /// Food still needed before building. For a structure that cannot queue this is its cost
      /// minus current food, which may be negative, plus the value already in the build queue. Cost
      /// 100, food 60 and queue 30 give 70, and infinite food always gives 0.
      /// </summary>
      private FInt GetFoodRequired(StructureData structure)
      {
         if (Faction.InfiniteFood)
         {
            return 0;
         }
         FInt foodNeeded = 0;
         if (!structure.CanQueue)
         {
            // If something is cheaper than our current stockpule, we can skip right past it in the build queue.
            foodNeeded = structure.BuildCost - Faction.Food;
         }
         foodNeeded += Blackboard.BuildQueueValue;

         return foodNeeded;
      }

      /// <summary>
      /// Turns the needed food into time at current marginal income: 70 needed at 3.5 income gives
      /// 20. Nothing needed gives 0, and no income gives 100000.
      /// </summary>
      private FInt GetWaitTime(StructureData structureToBuild)
      {
         FInt foodNeeded = GetFoodRequired(structureToBuild);
         if (foodNeeded <= 0)
         {
            return 0;
         }

         // We're not making any income at all.
         if (Blackboard.CurrentMarginalIncome <= 0)
         {
            return 100000;
         }
         // Wait time
         return foodNeeded / Blackboard.CurrentMarginalIncome;
      }

      /// <summary>
      /// Squares one minus the time to have the structure ready times the shortfall of our battle
      /// multiplier against the strongest enemy. That time is build time, plus production time for
      /// producing structures, divided by framesPerSecond. A time of 2 with a multiplier of 0.75
      /// gives (1 − 2 × 0.25)² = 0.25.
      /// </summary>
      private FInt GetReadySafety(StructureData structureToBuild)
      {
         FInt framesPerSecond = FInt.CreateWithMultiple(80);
         // attack / defense multipler if we built the given structureToBuild right now
         FInt touringFramesPerSecond = (structureToBuild.BuildTime + (structureToBuild.GetBehavior<BehaviorDataProduction>() != null ? structureToBuild.ProductionTime : 0)) / framesPerSecond;
         FInt u = Blackboard.ArmyPotential[Blackboard.StrongestEnemyOffense].Uncertainty;
         FInt me = Blackboard.GetBattleMultiplier(Faction.Team, Blackboard.StrongestEnemyOffense, true, true, false, 0, u);
         return FInt.Pow(FIntConst.OneF - touringFramesPerSecond * (FIntConst.OneF - me), 2);
      }

      /// <summary>
      /// Over the structure's footprint at pos, sums cluster and protection from the given map,
      /// plus danger as enemy protection plus threat. Tiles outside the play area are skipped.
      /// Danger is added once per enemy faction, so a tile's threat counts once for each.
      /// </summary>
      private void GetMapValues(StructureData data, Point2 pos, Blackboard.ArmyMapValues[,] mapValues, Dictionary<int, Faction> factions, out FInt cluster, out FInt protection, out FInt danger)
      {
         cluster = 0;
         protection = 0;
         danger = 0;

         foreach (Point2 p in data.Tiles)
         {
            Point2 pt = pos + p;
            pt.X -= World.PlayArea.X;
            pt.Z -= World.PlayArea.Y;
            if (pt.X >= 0 && pt.Z >= 0 && pt.X < World.PlayArea.Width && pt.Z < World.PlayArea.Height)
            {
               Blackboard.ArmyMapValues vals = mapValues[pt.X, pt.Z];
               cluster += vals.Cluster;
               protection += vals.Protection;
               foreach (Faction f in factions.Values)
               {
                  if (f.Team != Faction.Team)
                  {
                     danger += Blackboard.MapValues[f.Team][pt.X, pt.Z].Protection + Blackboard.Threat[pt.X, pt.Z];
                  }
               }
            }
         }
      }

      /// <summary>
      /// Samples candidate build points and scores each one with no danger from the map layers. It
      /// keeps the first of up to three drawn points the commander can path to, and returns false
      /// when none is reachable.
      /// </summary>
      private bool FindAcceptableBuildLocation(out Point2 spawnPoint, out FInt desire, StructureData data, PersonalityData.PositionalWeights positionalWeights)
      {
         spawnPoint = Point2.Zero;
         desire = 0;

         Point2 destPos = new Point2();
         List<Point2> points;

         int elevationDiffRange;
         int pa = 0;
         int pr2 = 0;
         FInt totalCost = 0;

         Rectangle r = data.GetBounds();

         // Armed structures get a protection radius of weapon range plus the personality's
         // extension, and only they get the proximity scoring below; pa 5 gives pr2 25. Unarmed
         // structures use the warren elevation range instead.
         if (data.Weapons.Count > 0)
         {
            totalCost = data.BuildCost;
            pa = (int)data.Weapons[0].AttackRange + MyPersonality.AttackRangeProtectionExtension;
            pr2 = pa * pa;
   
            elevationDiffRange = Math.Min((int)(data.Weapons[0].AttackRange), MyPersonality.MaxElevationDifferentialRange);
         }
         else
         {
            elevationDiffRange = MyPersonality.WarrenElevationDifferentialRange;
         }
         Faction f = Factions[PlayerIndex];

         // Proxy-capable structures draw TestPositions points from the whole buildable area, and
         // points may repeat. Other structures draw distinct points from our territory until
         // TestPositions pass or the territory runs out.
         List<Point2> testPoints = new List<Point2>();
         // Pick locations to build the structure
         if (data.CanProxy)
         {
            // Proxies can test outside of our territory.
            for (int i = 0; i < positionalWeights.TestPositions; i++)
            {
               destPos = World.BuildableAreaList[Random.Next(World.BuildableAreaList.Count)];
               StructureData d = data;
               Factions[PlayerIndex].Army.GetBuildStructure(ref destPos, ref d);
               // The army may move the point or switch the structure. The point is kept only if
               // the type stayed the same and HasOnly accepts CanBuild's response for Queue and
               // Valid.
               if (d == data)
               {
                  int r2 = Factions[PlayerIndex].Army.CanBuild(data, destPos);
                  if (r2.HasOnly(Army.BuildResponse.Queue | Army.BuildResponse.Valid))
                  {
                     testPoints.Add(destPos);
                  }
               }
            }
         }
         // Pick locations we can build in our territory
         else
         {
            List<Point2> attempts = Blackboard.BuildableTerritory.ToList();

            while (testPoints.Count < positionalWeights.TestPositions && attempts.Count > 0)
            {
               int ii = Random.Next(attempts.Count);
               destPos = GameUtils.FastListRemove(attempts, ii);
               StructureData d = data;
               Factions[PlayerIndex].Army.GetBuildStructure(ref destPos, ref d);
               if (d == data)
               {
                  int r2 = Factions[PlayerIndex].Army.CanBuild(data, destPos);
                  if (r2.HasOnly(Army.BuildResponse.Queue | Army.BuildResponse.Valid))
                  {
                     testPoints.Add(destPos);
                  }
               }
            }
         }

         Blackboard.ArmyMapValues[,] teamMapValues = Blackboard.MapValues[Faction.Team];

         ShareList<Point2> choices = new ShareList<Point2>();
         foreach (Point2 pos in testPoints)
         {
            FInt candidateScore = FIntConst.OneF;

            FInt cluster;
            FInt protection;
            FInt danger;
            GetMapValues(data, pos, teamMapValues, Factions, out cluster, out protection, out danger);
            // Any enemy protection or threat under the footprint disqualifies the point.
            if (danger > 0)
            {
               continue;
            }

            candidateScore *= WeightedValue(NormalizedValue(cluster, 0, positionalWeights.MaxCluster), positionalWeights.ClusterWeight);
            candidateScore *= WeightedValue(NormalizedValue(protection, 0, positionalWeights.MaxProtection), positionalWeights.ProtectionWeight);

            FInt diff = Blackboard.ElevationDifferential[elevationDiffRange][pos.X - World.PlayArea.X, pos.Z - World.PlayArea.Y];
            candidateScore *= WeightedValue(NormalizedValue(diff, -positionalWeights.MaxElevationDifferential, positionalWeights.MaxElevationDifferential), positionalWeights.ElevationWeight);

            if (positionalWeights.DistanceWeight > 0)
            {
               FInt dt = (Commander.GridPosition - pos).Length();
               // Points nearer the commander score higher, by the squared complement of the
               // normalized straight-line distance.
               candidateScore *= WeightedValue(FInt.Pow(FIntConst.OneF - NormalizedValue(dt, 0, positionalWeights.MaxDistance), 2), positionalWeights.DistanceWeight);
            }

            // Every tile within pa of the footprint centre adds traffic and structure value scaled
            // by inv = 1 − d2/pr2, so with pr2 25 a tile at d2 9 counts 0.64. Overlapping
            // protection is summed unscaled.
            if (totalCost > 0)
            {
               FInt trafficTotal = 0;
               FInt valTotal = 0;
               FInt overlappingProtection = 0;
               // Structure Proximity
               for (int dx = r.X - pa; dx <= r.Right + pa; dx++)
               {
                  for (int dz = r.Y - pa; dz <= r.Bottom + pa; dz++)
                  {
                     FInt d2 = FInt.Pow((FInt)dx - (FInt)r.Width / 2, 2) + FInt.Pow((FInt)dz - (FInt)r.Height / 2, 2);
                     if (d2 < pr2)
                     {
                        Point2 p = new Point2(pos.X + dx - World.PlayArea.X, pos.Z + dz - World.PlayArea.Y);
                        if (p.X >= 0 && p.Z >= 0 && p.X < World.PlayArea.Width && p.Z < World.PlayArea.Height)
                        {
                           FInt inv = FIntConst.OneF - d2 / pr2;
                           trafficTotal += inv * Blackboard.Traffic[p.X, p.Z];
                           Blackboard.ArmyMapValues vs = teamMapValues[p.X, p.Z];
                           valTotal += vs.Value * inv;
                           overlappingProtection += vs.Protection;
                        }
                     }
                  }
               }

               candidateScore *= WeightedValue(NormalizedValue(valTotal, 0, positionalWeights.MaxStructureValue), positionalWeights.ValueWeight);
               candidateScore *= WeightedValue(FIntConst.OneF - NormalizedValue(overlappingProtection, 0, positionalWeights.MaxOverlappingProtection), positionalWeights.OverlappingProtectionWeight);

               // A negative TrafficWeight favours quiet spots by scoring the complement with the
               // weight's magnitude; a positive weight favours busy spots.
               if (positionalWeights.TrafficWeight < 0)
               {
                  candidateScore *= WeightedValue(FIntConst.OneF - NormalizedValue(trafficTotal, 0, positionalWeights.MaxTraffic), -positionalWeights.TrafficWeight);
               }
               else
               {
                  candidateScore *= WeightedValue(NormalizedValue(trafficTotal, 0, positionalWeights.MaxTraffic), positionalWeights.TrafficWeight);
               }
            }

            if (candidateScore > 0)
            {
               choices.Add(candidateScore, pos);
            }
         }

         // Tries up to three drawn candidates, removing each one so it cannot be drawn twice, and
         // returns the first the commander can reach.
         int attempt = 0;
         do 
         {
            attempt++;
            destPos = choices.Choose(Random, out desire);
            choices.Remove(destPos);
            if (PathFinder.CreatePath(out points, Commander.CanTravel, Commander, Commander.GridPosition, destPos, 60, false, true, false, dest => dest == destPos))
            {
               spawnPoint = destPos;
               return true;
            }
         } while (attempt < 3 && choices.Count > 0);

         return false;
      }

      /// <summary>
      /// Returns up to testPositions distinct structure positions in random order. These are this
      /// faction's structures, or, when protectFriendly is set, every structure on our team.
      /// </summary>
      private List<Point2> GetProtectLocations(bool protectFriendly, int testPositions)
      {
         List<Point2> friendlies = new List<Point2>();
         List<Point2> ret = new List<Point2>();
         foreach (Structure s in World.EntityStructures)
         {
            if (protectFriendly && s.TeamIndex == Faction.Team)
            {
               friendlies.Add(s.GridPosition);
            }
            else if (s.Faction == Faction)
            {
               friendlies.Add(s.GridPosition);
            }
         }

         while (ret.Count < testPositions && friendlies.Count > 0)
         {
            int i = Random.Next(friendlies.Count);
            ret.Add(GameUtils.FastListRemove(friendlies, i));
         }
         return ret;
      }

      /// <summary>
      /// Rally candidates come from anywhere in the buildable area with repeats allowed, or, when
      /// inTerritory is set, as distinct points from our territory.
      /// </summary>
      private List<Point2> GetRallyLocations(bool inTerritory, PersonalityData.PositionalWeights positionalWeights)
      {
         List<Point2> ret = new List<Point2>();
         if (!inTerritory)
         {
            for (int i = 0; i < positionalWeights.TestPositions; i++)
            {
               ret.Add(World.BuildableAreaList[Random.Next(World.BuildableAreaList.Count)]);
            }
         }
         else
         {       
            List<Point2> attempts = Blackboard.BuildableTerritory.ToList();

            while (ret.Count < positionalWeights.TestPositions && attempts.Count > 0)
            {
               int i = Random.Next(attempts.Count);
               ret.Add(GameUtils.FastListRemove(attempts, i));
            }
         }
         return ret;
      }

      /// <summary>
      /// Sums map layers over a disc of armyRadius around each candidate and discards any point
      /// where an enemy has protection or threat inside the disc. Returns the first of up to three
      /// drawn points the commander can reach, or false when none is reachable.
      /// </summary>
      private bool FindRallyLocation(out Point2 rallyPoint, out FInt desire, int armyRadius, PersonalityData.PositionalWeights positionalWeights, List<Point2> pointsToTest)
      {
         rallyPoint = Point2.Zero;
         desire = 0;

         if (pointsToTest.Count == 0)
         {
            return false;
         }
         Point2 destPos = new Point2();
         List<Point2> points;

         // The smaller the radius, the smaller the positional weight bonuses.
         int maxProtection = armyRadius * armyRadius;

         Army a = Factions[PlayerIndex].Army;

         Blackboard.ArmyMapValues[,] teamMapValues = Blackboard.MapValues[Faction.Team];

         ShareList<Point2> choices = new ShareList<Point2>();
         foreach (Point2 pos in pointsToTest)
         {
            FInt candidateScore = FIntConst.OneF;

            FInt cluster = 0;
            FInt protection = 0;
            FInt elevation = 0;
            FInt value = 0;
            FInt traffic = 0;

            int pointsTested = 0;

            bool danger = false;
            // How much strategic value is here?
            for (int dx = -armyRadius; dx <= armyRadius && !danger; dx++)
            {
               for (int dz = -armyRadius; dz <= armyRadius && !danger; dz++)
               {
                  // The disc keeps offsets with dx² + dz² below radius², so radius 2 covers 9
                  // tiles: the centre, 4 at distance 1 and 4 diagonals. Offsets off the map still
                  // count in pointsTested.
                  FInt d2 = FInt.Pow(dx, 2) + FInt.Pow(dz, 2);
                  if (d2 < maxProtection)
                  {
                     pointsTested++;
                     Point2 p = new Point2(pos.X + dx - World.PlayArea.X, pos.Z + dz - World.PlayArea.Y);
                     if (p.X >= 0 && p.Z >= 0 && p.X < World.PlayArea.Width && p.Z < World.PlayArea.Height)
                     {
                        foreach (Faction f in Factions.Values)
                        {
                           if (f.Team != Faction.Team)
                           {
                              FInt enemyValue = Blackboard.MapValues[f.Team][p.X, p.Z].Protection + Blackboard.Threat[p.X, p.Z];
                              if (enemyValue > 0)
                              {
                                 danger = true;
                                 break;
                              }
                           }
                        }
                        Blackboard.ArmyMapValues vs = teamMapValues[p.X, p.Z];
                        cluster += vs.Cluster;
                        protection += vs.Protection;
                        // Traffic is read at the candidate's own tile rather than summed over the
                        // disc.
                        traffic = Blackboard.Traffic[pos.X - World.PlayArea.X, pos.Z - World.PlayArea.Y];
                        value += vs.Value;
                     }
                  }
               }         
            }

            if (danger)
            {
               continue;
            }

            // Each maximum is multiplied by pointsTested, since the layers are summed over the
            // disc. Factors with zero weight are skipped rather than multiplied in.
            if (positionalWeights.ClusterWeight > 0)
            {
               candidateScore *= WeightedValue(NormalizedValue(cluster, 0, positionalWeights.MaxCluster * pointsTested), positionalWeights.ClusterWeight);
            }
            if (positionalWeights.ProtectionWeight > 0)
            {
               candidateScore *= WeightedValue(NormalizedValue(protection, 0, positionalWeights.MaxProtection * pointsTested), positionalWeights.ProtectionWeight);
            }
            if (positionalWeights.ElevationWeight > 0)
            {
               FInt diff = Blackboard.ElevationDifferential[Math.Min(MyPersonality.MaxElevationDifferentialRange, armyRadius)][pos.X - World.PlayArea.X, pos.Z - World.PlayArea.Y];
               candidateScore *= WeightedValue(NormalizedValue(diff, -positionalWeights.MaxElevationDifferential, positionalWeights.MaxElevationDifferential), positionalWeights.ElevationWeight);
            }
            if (positionalWeights.ValueWeight > 0)
            {
               candidateScore *= WeightedValue(NormalizedValue(value, 0, positionalWeights.MaxStructureValue * pointsTested), positionalWeights.ValueWeight);
            }

            if (positionalWeights.TrafficWeight < 0)
            {
               candidateScore *= WeightedValue(FIntConst.OneF - NormalizedValue(traffic, 0, positionalWeights.MaxTraffic * pointsTested), -positionalWeights.TrafficWeight);
            }
            else if (positionalWeights.TrafficWeight > 0)
            {
               candidateScore *= WeightedValue(NormalizedValue(traffic, 0, positionalWeights.MaxTraffic * pointsTested), positionalWeights.TrafficWeight);
            }

            if (candidateScore > 0)
            {
               choices.Add(candidateScore, pos);
            }
         }


         int attempt = 0;
         do
         {
            attempt++;
            destPos = choices.Choose(Random, out desire);
            choices.Remove(destPos);
            if (PathFinder.CreatePath(out points, Commander.CanTravel, Commander, Commander.GridPosition, destPos, 20, true, true, false, dest => dest == destPos))
            {
               rallyPoint = destPos;
               return true;
            }
         }
         while (attempt < 3 && choices.Count > 0);

         return false;
      }

      /// <summary>
      /// Losing the commander drops the current tactic. CollectInputs then returns an empty Input
      /// while the commander is dead.
      /// </summary>
      private void OnDeath(object sender, Buildable e)
      {
         if (e == Commander)
         {
            SetCurrentStrategy(null);
         }
      }

      /// <summary>
      /// Reacts to damage on our team. It resolves the attacking Buildable from a unit, a weapon's
      /// parent or a bullet's origin. A hit on the commander restarts the CommanderDamage timer,
      /// and a hit on another unit may record a defend target.
      /// </summary>
      private void OnDamage(object sender, WorldEvents.EventArgsDamage args)
      {
         if (Commander == null)
         {
            return;
         }
         if (args.DamageTo.Team == Commander.Team)
         {
            Buildable attacker = null;
            if (args.DamageFrom is Buildable)
            {
               attacker = args.DamageFrom as Buildable;
            }
            else if (args.DamageFrom is Weapon)
            {
               attacker = (args.DamageFrom as Weapon).Parent.Get(World) as Buildable;
            }
            else if (args.DamageFrom is Bullet)
            {
               attacker = (args.DamageFrom as Bullet).Origin.Get(World) as Buildable;
            }
            if (attacker != null)
            {
               if (args.DamageTo != Commander)
               {                                 
                  // Acts only when the Damage timer is complete, and only for hits on structures
                  // or from a source standing outside the attacker's own territory. It records the
                  // attacker for EvalDefend, zeroes the Reevaluate timer's Time and restarts the
                  // Damage timer.
                  if (Timers[Timer.Damage].IsComplete && (args.DamageTo is Structure || !attacker.Team.Territory.IsInTerritory(args.DamageFrom.GridPosition)))
                  {
                     DefendTarget = new EntityReference<GameplayEntity>(attacker);

                     Timers[Timer.Reevaluate].Time = 0;
                     Timers[Timer.Damage].Reset();
                  }
               }
               else
               {
                  Timers[Timer.CommanderDamage].Reset();
               }
            }
         }
      }
   }
}
