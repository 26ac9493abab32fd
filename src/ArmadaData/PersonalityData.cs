/*
 * Holds one AI personality loaded from XML data: tuning numbers for goal selection, uncertainty
 * and cooldowns, a list of unit preferences, and a set of weighted strategies. XmlArrayItem
 * attributes let the Strategies list hold different StrategyData subclasses, each chosen by its
 * element name. LoadContent must run before TryGetPreference, because it copies Preferences into a
 * name-keyed dictionary that starts empty. Static helpers fetch personalities from the active
 * DataSet and order six fixed ones by Difficulty for index-based selection.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using ArmadaData;

namespace ArmadaData
{
    public class PersonalityData : BaseData
    {
        //Overall
        public int Difficulty;
        public bool TargetPlayer;

        //Goal Selection
        public FInt Inertia;
        public FInt BattleMultiplierMax;
        public FInt BattleMultiplierMin;
        public FInt BattleMultiplierDefenseBonus;
        public FInt BattleMultiplierPigBonus;
        public FInt DesiredSupportShare;
        public FInt SupportBonus;

        //Uncertainty
        public FInt DiversityWeight;
        public FInt MaxDiversityDeviation;
        public FInt UncertaintyMultiplier;
        public FInt MinUncertaintyTime;
        public int MinUncertaintyFarms;
        public int WarrenClusterRange;
        public int AttackRangeProtectionExtension;
        public int MaxElevationDifferentialRange;
        public int WarrenElevationDifferentialRange;
        public int StandardThreatRange;

        //Goal cooldowns
        public FInt CooldownReevaluate;
        public FInt CooldownScout;
        public FInt CooldownDamage;
        public FInt CooldownCommanderDamage;
        public FInt CooldownAttack;
        public FInt CooldownAttackClick;
        public FInt CooldownIntercept;
        public FInt CooldownGather;
        public FInt CooldownDefend;
        public FInt CooldownGoalWarren;
        public FInt StartMatchUncertaintyTime;

        public DataList<UnitPreference> Preferences;

        /// <summary>
        /// Lookup built from Preferences by LoadContent. It is empty until then, so
        /// TryGetPreference returns false for every name before loading.
        /// </summary>
        private Dictionary<string, UnitPreference> UnitPreferences = new Dictionary<string, UnitPreference>();

        /// <summary>
        /// Read from its own element rather than from Strategies, since StrategyChooseWarren is not
        /// among the XmlArrayItem types listed below.
        /// </summary>
        public StrategyChooseWarren WarrenChoice;
        /// <summary>
        /// Each child element name picks the concrete type to create; for example, an Attack
        /// element becomes a StrategyAttack. All entries end up in one list typed as the abstract
        /// base.
        /// </summary>
        [XmlArrayItem(typeof(StrategyIdle), ElementName = "Idle")]
        [XmlArrayItem(typeof(StrategyRandomGuard), ElementName = "RandomGuard")]
        [XmlArrayItem(typeof(StrategyBuildFarm), ElementName = "BuildFarm")]
        [XmlArrayItem(typeof(StrategyBuildGristmill), ElementName = "BuildGristmill")]
        [XmlArrayItem(typeof(StrategyBuildCampfire), ElementName = "BuildCampfire")]
        [XmlArrayItem(typeof(StrategyBuildWarren), ElementName = "BuildWarren")]
        [XmlArrayItem(typeof(StrategyBuildDefense), ElementName = "BuildDefense")]
        [XmlArrayItem(typeof(StrategySell), ElementName = "Sell")]
        [XmlArrayItem(typeof(StrategyExplore), ElementName = "Explore")]
        [XmlArrayItem(typeof(StrategyGather), ElementName = "Gather")]
        [XmlArrayItem(typeof(StrategyProtect), ElementName = "Protect")]
        [XmlArrayItem(typeof(StrategyFollow), ElementName = "Follow")]
        [XmlArrayItem(typeof(StrategyScout), ElementName = "Scout")]
        [XmlArrayItem(typeof(StrategyAttack), ElementName = "Attack")]
        [XmlArrayItem(typeof(StrategyAssassinate), ElementName = "Assassinate")]
        [XmlArrayItem(typeof(StrategyRandomRally), ElementName = "RandomRally")]
        [XmlArrayItem(typeof(StrategyIntercept), ElementName = "Intercept")]
        [XmlArrayItem(typeof(StrategyDefend), ElementName = "Defend")]
        public DataList<StrategyData> Strategies;

        public static PersonalityData GetData(string dataName)
        {
            return DataSet.Active.GetData<PersonalityData>(dataName);
        }

        /// <summary>
        /// Builds a fresh list of the six named personalities on every call and sorts it by
        /// Difficulty, ascending. The comparer returns a.Difficulty - b.Difficulty, so for
        /// difficulties 3 and 1 it returns 2 and the first is placed after the second. List.Sort is
        /// not stable, so personalities sharing a Difficulty can come out in either order.
        /// </summary>
        public static List<PersonalityData> GetSortedPersonalities()
        {
            List<PersonalityData> personalities = new List<PersonalityData>
            {
                GetData("dummy"),
                GetData("easy"),
                GetData("medium"),
                GetData("hard"),
                GetData("brutal"),
                GetData("ruthless")
            };
            personalities.Sort(delegate(PersonalityData a, PersonalityData b) { return a.Difficulty - b.Difficulty; });
            return personalities;
        }

        /// <summary>
        /// Rebuilds and re-sorts the list on each call; index 0 is the lowest Difficulty. An index
        /// of six or more returns null, while a negative index passes the check and makes the list
        /// indexer throw ArgumentOutOfRangeException.
        /// </summary>
        public static PersonalityData GetPersonalityByIndex(int index)
        {
            List<PersonalityData> p = GetSortedPersonalities();

            PersonalityData data = null;
            if (index < p.Count)
                data = p[index];

            return data;
        }

        /// <summary>
        /// Finds only names added by LoadContent; when it returns false, p is left null.
        /// </summary>
        public bool TryGetPreference(string name, out UnitPreference p)
        {
            return UnitPreferences.TryGetValue(name, out p);
        }
        /// <summary>
        /// Empty body, so calling it has no effect.
        /// </summary>
        public void Init()
        {
        }
        
        public override void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content, Microsoft.Xna.Framework.Graphics.GraphicsDevice graphicsDevice, string name, DataSet set)
        {
            base.LoadContent(content, graphicsDevice, name, set);

            // Dictionary.Add throws on a repeated key. Two preferences with the same Name
            // therefore stop loading, and running LoadContent twice on one instance throws for the
            // same reason.
            foreach (UnitPreference p in Preferences)
            {
                UnitPreferences.Add(p.Name, p);
            }

            // After base loading, DisplayName is replaced by the result of Localization.Get on its
            // current value.
            DisplayName = Localization.Get(DisplayName);
        }

        /// <summary>
        /// Base for every strategy entry. Weight and MinWeight come from data, and WeightedValues
        /// starts as an empty list rather than null. Evaluator is abstract, so each concrete
        /// subclass must supply a fixed name string.
        /// </summary>
        public abstract class StrategyData
        {
            public FInt Weight;
            public FInt MinWeight;
            public string Name;
            public abstract string Evaluator { get; }

            public DataList<WeightedValue> WeightedValues = new DataList<WeightedValue>();

            /// <summary>
            /// One term read entirely from XML attributes, with Value picking which quantity it
            /// refers to. Attributes left out keep their defaults: Min 0, Max 1, Weight 1, Power 1,
            /// Normalized true, and Inverse and Sqrt false.
            /// </summary>
            public class WeightedValue
            {
                [XmlAttribute]
                public float Min;
                [XmlAttribute]
                public float Max = 1;
                [XmlAttribute]
                public float Weight = 1;
                [XmlAttribute]
                public bool Normalized = true;
                [XmlAttribute]
                public bool Inverse;
                [XmlAttribute]
                public int Power = 1;
                [XmlAttribute]
                public bool Sqrt;
                [XmlAttribute]
                public ValueType Value;

                public enum ValueType
                {
                    Bank, CanAfford, Wait, ReadySafety, Distance, PositionalScore,
                    Attack, Intercept, Defend, Skirmish, UnplowedFood, RemainingFood,
                    AvailableFarms, ArmyChangeBuild, ArmyChangeSell, MarginalIncome, TimerScout,
                    TimerAttack, TimerIntercept, TimerDefend, TimerGather, TimerDamage,
                    Danger, UnexploredMills, UnexploredEnemyMills, ProductionComplete
                }
            }
        }

        public class StrategyIdle : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalIdle"; }
            }
        }

        public class StrategyChooseWarren : StrategyData
        {
            public override string Evaluator
            {
                get { return "ChooseWarren"; }
            }
        }

        public class StrategyBuildFarm : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalBuildFarm"; }
            }
        }

        /// <summary>
        /// Holds placement settings shared by its two subclasses, gristmill and campfire. Both
        /// inherit all eight fields and only replace the Evaluator name. This type itself is not
        /// among the Strategies element names.
        /// </summary>
        public class StrategyBuildMineral : StrategyData
        {
            public int MaxElevation;
            public FInt ElevationWeight;
            public FInt MinPathDistance;
            public FInt MaxPathDistance;
            public FInt ClosestEnemyWeight;
            public FInt ClosestFriendlyWeight;
            public FInt CentralityWeight;
            public FInt BattleMultiplierWeight;

            public override string Evaluator
            {
                get { return "StrategyBuildMineral"; }
            }
        }

        public class StrategyBuildGristmill : StrategyBuildMineral
        {
            public override string Evaluator
            {
                get { return "EvalBuildGristmill"; }
            }
        }

        public class StrategyBuildCampfire : StrategyBuildMineral
        {
            public override string Evaluator
            {
                get { return "EvalBuildCampfire"; }
            }
        }

        public class StrategyBuildWarren : StrategyData
        {
            //Where do we want to build warrens?
            public PositionalWeights PositionalWeights;

            public override string Evaluator
            {
                get { return "EvalBuildWarren"; }
            }
        }

        public class StrategyBuildDefense : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalBuildDefense"; }
            }

            public PositionalWeights PositionalWeights;
        }

        public class StrategySell : StrategyData
        {
            /// <summary>
            /// The only setting the sell strategy adds beyond the base fields.
            /// </summary>
            public FInt MaxArmyChange;
            public override string Evaluator
            {
                get { return "EvalSellStructure"; }
            }
        }

        public class StrategyExplore : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalExplore"; }
            }
        }

        public class StrategyFollow : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalFollow"; }
            }
        }

        public class StrategyGather : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalGather"; }
            }

            public PositionalWeights PositionalWeights;
        }
        public class StrategyRandomGuard : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalRandomGuard"; }
            }

            public PositionalWeights PositionalWeights;
        }

        public class StrategyProtect : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalProtect"; }
            }

            public PositionalWeights PositionalWeights;
            public FInt FriendlyWeight;
        }

        public class StrategyScout : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalScout"; }
            }
        }
        public class StrategyAttack : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalAttack"; }
            }
        }

        public class StrategyRandomRally : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalRandomRally"; }
            }
        }

        public class StrategyAssassinate : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalAssassinate"; }
            }
        }
        public class StrategyIntercept : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalIntercept"; }
            }
        }
        public class StrategyDefend : StrategyData
        {
            public override string Evaluator
            {
                get { return "EvalDefend"; }
            }
        }

        /// <summary>
        /// A value type, so fields holding it are never null and are copied on assignment. When the
        /// data omits it, every member is zero.
        /// </summary>
        public struct PositionalWeights
        {
            public int TestPositions;
            public FInt ProtectionWeight, ClusterWeight, ValueWeight, OverlappingProtectionWeight;
            public FInt ElevationWeight, TrafficWeight, DistanceWeight;

            //Some max values we track to normalize some of our values
            public FInt MaxStructureValue, MaxProtection, MaxCluster, MaxOverlappingProtection;
            public int MaxTraffic, MaxElevationDifferential;
            public FInt MaxDistance;
        }
    }
}
