/*
 * Shared helpers for the game layer: time-based seeds and frame timing, a countdown timer,
 * fixed-point geometry tests, byte and string hashing, colour and C-string helpers, a table
 * linking entity classes to data types and directories, deck building, and min/max search over
 * lists. Most members are static and independent. The Timer needs Init and then Reset before
 * Update counts anything down. Deck creation takes the NetRandom it draws from as a parameter,
 * while RandomVizOnly is a separate shared static instance; RenderPulse reads the wall clock
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Text;
using System.Reflection;
using System.Xml.Serialization;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using ArmadaData;
using ArmadaData.Entities;
using Armada.Network;

namespace Armada
{
    public class GameUtils
    {
        /// <summary>
        /// Shared static generator, separate from the NetRandom instances that CreateRandomDeck and
        /// SelectRandomAndRemove receive from their callers.
        /// </summary>
        public static NetRandom RandomVizOnly = new NetRandom();

        /// <summary>
        /// V must be IComparable because FindBest ranks the extracted values with CompareTo.
        /// </summary>
        public delegate V GetValue<T, V>(T o) where V : IComparable;

        #region Random

        public static string NextRandomSeed()
        {
            // Casting the long tick count to int keeps only its low 32 bits in an unchecked
            // context, so the seed can be negative and changes on every call.
            return ((int)DateTime.Now.Ticks).ToString();
        }

        public static int NextRandomSeedInt()
        {
            return (int)DateTime.Now.Ticks;
        }
        #endregion

        #region Time

        public static float GetElapsedTimeInSeconds(GameTime gameTime)
        {
            // Converts ticks to seconds; a 60 Hz frame of 166667 ticks gives 166667 / 10000000 ≈
            // 0.0167.
            return (float)gameTime.ElapsedGameTime.Ticks / (float)TimeSpan.TicksPerSecond;
        }

        /// <summary>
        /// Quick class for timing actions
        /// </summary>
        public class Timer
        {
            /// <summary>
            /// Remaining time, counted down toward zero; unlike TotalTime and OnComplete it is not
            /// marked XmlIgnore, so it is the only one of the three that survives XML
            /// serialization.
            /// </summary>
            public FInt Time;
            [XmlIgnore]
            public FInt TotalTime;

            [XmlIgnore]
            public Action OnComplete;

            /// <summary>
            /// Fraction of the time still remaining, not the fraction elapsed: TotalTime 4 and Time
            /// 1 give 0.25, falling to 0 at completion. A zero TotalTime returns 0 so the division
            /// never runs.
            /// </summary>
            public FInt Progress
            {
                get
                {
                    if (TotalTime == 0) return 0;
                    return Time / TotalTime;
                }
            }

            public bool IsComplete
            {
                get
                {
                    return Time <= 0;
                }
            }

            /// <summary>
            /// Only stores the duration and callback; Time is left unchanged, so Reset must follow
            /// before Update does anything.
            /// </summary>
            public void Init(FInt t, Action onComplete)
            {
                TotalTime = t;
                OnComplete = onComplete;
            }

            public void Reset()
            {
                Time = TotalTime;
            }

            /// <summary>
            /// Does nothing while Time is already zero or below. OnComplete fires once, on the
            /// update that crosses zero, after Time is clamped to exactly 0, so overshoot is
            /// dropped and Reset is needed to run again.
            /// </summary>
            public void Update(FInt dt)
            {
                if (Time > 0)
                {
                    Time -= dt;
                    if (Time <= 0)
                    {
                        Time = 0;
                        if (OnComplete != null)
                        {
                            OnComplete();
                        }
                    }
                }
            }
        }
        #endregion

        #region Math

        public static bool IsWithinGridCircle(GameplayEntity center, GameplayEntity other, int radius)
        {
            // Each entity's tile closest to the other is used, so large entities are measured
            // between their nearest edges rather than their centres.
            return ArmadaData.Utils.IsWithinGridCircle(center.GetClosestTile(other), other.GetClosestTile(center), radius);
        }

        public static bool IsWithinGridCircle(Point2 center, GameplayEntity other, int radius)
        {
            return ArmadaData.Utils.IsWithinGridCircle(center, other.GetClosestTile(center), radius);
        }

        /// <summary>
        /// Folds each byte in with xor then multiply, then runs a shift-add/xor mixing pass to
        /// spread the bits. The long accumulator wraps at 64 bits in an unchecked context, and only
        /// the low 32 bits are returned.
        /// </summary>
        public static int ComputeHash(byte[] data)
        {
            const int p = 16777619;
            long hash = 2166136261;

            for (int i = 0; i < data.Length; ++i)
            {
                hash = (hash ^ data[i]) * p;
            }

            hash += hash << 13;
            hash ^= hash >> 7;
            hash += hash << 3;
            hash ^= hash >> 17;
            hash += hash << 5;

            return (int)hash;
        }

        public static int ComputeHash(string data)
        {
            // UTF-8 bytes are hashed, so equal strings always give equal hashes.
            byte[] arr = Encoding.UTF8.GetBytes(data);
            return ComputeHash(arr);
        }

        /// <summary>
        /// Returns true if the circle overlaps with the rectangle.
        /// 
        /// From http://stackoverflow.com/questions/401847/circle-rectangle-collision-detection-intersection
        /// </summary>
        /// <param name="circlePos"></param>
        /// <param name="radius"></param>
        /// <param name="rect"></param>
        /// <returns></returns>
        public static bool Intersects(FPoint circlePos, FInt radius, Rectangle rect)
        {
            // Works in the first quadrant: taking absolute offsets from the rectangle centre folds
            // every case onto one corner.
            FPoint circleDistance = new FPoint();
            circleDistance.X = FInt.Abs(circlePos.X - rect.Center.X);
            circleDistance.Y = FInt.Abs(circlePos.Y - rect.Center.Y);

            // Centre farther than half-width plus radius on either axis cannot touch the
            // rectangle.
            if (circleDistance.X > (rect.Width / 2 + radius))
            {
                return false;
            }

            if (circleDistance.Y > (rect.Height / 2 + radius))
            {
                return false;
            }

            // Centre within the half-width (or half-height) while inside the expanded band means
            // the circle overlaps a side face.
            if (circleDistance.X <= (rect.Width / 2))
            {
                return true;
            }

            if (circleDistance.Y <= (rect.Height / 2))
            {
                return true;
            }

            // Only the corner case remains: compare the squared distance to the corner with radius
            // squared. Width 10, height 4, radius 2 and offset (6, 3) give 1² + 1² = 2 ≤ 4, so the
            // shapes intersect.
            FInt cornerDistance_sq = FInt.Pow(circleDistance.X - rect.Width / 2, 2) + FInt.Pow(circleDistance.Y - rect.Height / 2, 2);

            return (cornerDistance_sq <= (radius * radius));
        }

        /// <summary>
        /// Compute the dot product AB . BC
        /// 
        /// From http://stackoverflow.com/questions/849211/shortest-distance-between-a-point-and-a-line-segment
        /// </summary>
        public static FInt DotProduct(FPoint pointA, FPoint pointB, FPoint pointC)
        {
            FPoint AB = new FPoint();
            AB.X = pointB.X - pointA.X;
            AB.Y = pointB.Y - pointA.Y;
            FPoint BC = new FPoint();
            BC.X = pointC.X - pointB.X;
            BC.Y = pointC.Y - pointB.Y;
            // Positive when AB and BC point the same way, meaning C lies beyond B along the line
            // from A.
            FInt dot = AB.X * BC.X + AB.Y * BC.Y;

            return dot;
        }

        /// <summary>
        /// Compute the cross product AB x AC
        /// 
        /// From http://stackoverflow.com/questions/849211/shortest-distance-between-a-point-and-a-line-segment
        /// </summary>
        public static FInt CrossProduct(FPoint pointA, FPoint pointB, FPoint pointC)
        {
            FPoint AB = new FPoint();
            AB.X = pointB.X - pointA.X;
            AB.Y = pointB.Y - pointA.Y;
            FPoint AC = new FPoint();
            AC.X = pointC.X - pointA.X;
            AC.Y = pointC.Y - pointA.Y;
            // Signed area of the parallelogram on AB and AC; its sign tells which side of AB point
            // C lies on.
            FInt cross = AB.X * AC.Y - AB.Y * AC.X;

            return cross;
        }

        /// <summary>
        /// Compute the distance from AB to C.
        /// If isSegment is true, AB is a segment, not a line.
        /// 
        /// From http://stackoverflow.com/questions/849211/shortest-distance-between-a-point-and-a-line-segment
        /// </summary>  
        public static FInt DistanceToLine(FPoint pointA, FPoint pointB, FPoint pointC, bool isSegment)
        {
            // Cross product divided by the length of AB gives the signed perpendicular distance to
            // the infinite line, so A and B must differ.
            FInt dist = CrossProduct(pointA, pointB, pointC) / (pointA - pointB).LengthXZ();

            if (isSegment)
            {
                // For a segment, C lying past B (positive dot) makes B the closest point, so the
                // distance to B is returned instead.
                FInt dot1 = DotProduct(pointA, pointB, pointC);
                if (dot1 > 0)
                {
                    return (pointB - pointC).LengthXZ();
                }

                // Same test from the other end: C lying before A makes A the closest point.
                FInt dot2 = DotProduct(pointB, pointA, pointC);
                if (dot2 > 0)
                {
                    return (pointA - pointC).LengthXZ();
                }
            }

            return FInt.Abs(dist);
        }

        /// <summary>
        /// Return the distance from C to segment AB on the XZ plane (treat all Y = 0).
        /// Takes the squared length of the segment as a parameter to save recomputing it.
        ///  
        /// From http://stackoverflow.com/questions/849211/shortest-distance-between-a-point-and-a-line-segment
        /// </summary>  
        public static FInt DistanceToSegmentXZSq(FPoint pointA, FPoint pointB, FPoint pointC, FInt segmentLengthSq)
        {
            // A zero-length segment is a single point, so the distance to A is used and the
            // division below is skipped.
            if (segmentLengthSq == 0)
            {
                return (pointA - pointC).LengthSquaredXZ();
            }

            // t is the projection of C onto AB as a fraction of the segment: 0 at A, 1 at B, 0.5
            // at the midpoint.
            FInt t = FPoint.Dot(pointC - pointA, pointB - pointA) / segmentLengthSq;
            // Projections outside 0..1 are clamped to the nearer endpoint.
            if (t < FIntConst.Zero)
            {
                return (pointC - pointA).LengthSquaredXZ();
            }
            else if (t > FIntConst.OneF)
            {
                return (pointC - pointB).LengthSquaredXZ();
            }

            // Closest point on the segment, interpolated from A by t; the squared distance to it
            // is returned, so callers compare against squared ranges.
            FPoint added = pointA + t * (pointB - pointA);
            return (pointC - added).LengthSquaredXZ();
        }

        #endregion

        #region Color

        /// <summary>
        /// Helper to multiply the given colour's alpha by the given amount, and return the new colour
        /// </summary>
        public static Color MultiplyAlpha(Color c, float a)
        {
            // Scales only alpha, truncating toward zero: A 200 with a 0.5 gives 100. RGB are left
            // as they are.
            c.A = (byte)((float)c.A * a);
            return c;
        }
        #endregion

        #region Strings
        public static string cstr_to_string(char[] data)
        {
            // Text ends at the first null character; if there is none, the whole array is used.
            // {'h','i','\0','x'} becomes "hi".
            int end = Array.FindIndex(data, 0, c => c == '\0');

            if (end >= 0)
            {
                return new string(data, 0, end);
            }
            else
            {
                return new string(data);
            }
        }
        #endregion

        #region DataType reflection magic

        /// <summary>
        /// One row of the table below, pairing a runtime entity class with its data class and the
        /// name of its data directory.
        /// </summary>
        public class EntityDataType
        {
            public string DataDir;
            public Type EntityType;
            public Type DataType;

            public EntityDataType(Type entity, Type data, string dataDir)
            {
                EntityType = entity;
                DataType = data;
                DataDir = dataDir;
            }
        }

        /// <summary>
        /// Entries with a null EntityType are data-only types with no runtime entity class. A data
        /// type can appear more than once: MineralData serves two entity classes with separate
        /// directories, and two particle data types share one directory name.
        /// </summary>
        public static List<EntityDataType> EntityTypes = new List<EntityDataType>()
        {
            new EntityDataType(typeof(Actor), typeof(ActorData), "actors"),
            new EntityDataType(typeof(Bullet), typeof(BulletData), "bullets"),
            new EntityDataType(typeof(Camera), typeof(CameraData), "cameras"),
            new EntityDataType(null, typeof(DecalData), "decals"),
            new EntityDataType(typeof(Decor), typeof(DecorData), "decor"),
            new EntityDataType(typeof(Mineral), typeof(MineralData), "minerals"),
            new EntityDataType(typeof(PhysicsMineral), typeof(MineralData), "physicsminerals"),
            new EntityDataType(typeof(TileEffect), typeof(TileEffectData), "tileeffects"),
            new EntityDataType(typeof(Structure), typeof(StructureData), "structures"),
            new EntityDataType(typeof(Weapon), typeof(WeaponData), "weapons"),
            new EntityDataType(typeof(Weather), typeof(WeatherData), "weather"),

            new EntityDataType(null, typeof(FactionData), "factions"),
            new EntityDataType(null, typeof(ParticleData), "particles_unused"),
            new EntityDataType(null, typeof(ParticleEmitterData), "particles_unused"),
            new EntityDataType(null, typeof(ParticleSystemData), "particles"),
            new EntityDataType(null, typeof(SpriteData), "sprites"),
            new EntityDataType(null, typeof(TerrainData), "terrain"),
            new EntityDataType(null, typeof(TraitData), "traits"),
            new EntityDataType(null, typeof(SlopeData), "slopes"),
            new EntityDataType(null, typeof(TerrainLayerData), "terrainlayers"),
            new EntityDataType(null, typeof(WorldGenData), "worldgen"),
            new EntityDataType(null, typeof(DeckData), "decks"),
            new EntityDataType(null, typeof(PersonalityData), "personalities"),
            new EntityDataType(null, typeof(StatusEffectData), "statuseffects"),
            new EntityDataType(null, typeof(FlagData), "flags"),
        };
        #endregion

        #region Decks
        /// <summary>
        /// Picks deck candidates in priority order: the bot override list when the player is a bot
        /// and the list is non-empty, then, if the session allows custom decks, the cards of the
        /// first described player with the same faction and a non-empty deck, and otherwise every
        /// structure allowed in decks.
        /// </summary>
        public static IEnumerable<string> DeterminePlayerDeckOptions(SessionDescription worldDescription, Network.PlayerInfo playerInfo)
        {
            // Use a bot-specific deck if the player is a bot and the setting to use a bot-specific deck is on.
            if (playerInfo.NetworkType == Network.NetworkTypes.Bot && OptionsData.Active.Debugging.BotDeckOverride != null
                && OptionsData.Active.Debugging.BotDeckOverride.Count > 0)
            {
                return OptionsData.Active.Debugging.BotDeckOverride;
            }

            // Check if we have that faction in the world description. If so, and that player has a deck and that's it, use that.
            DeckData playerDeck = new DeckData();

            if (worldDescription.Players != null)
            {
                foreach (SessionDescription.PlayerDescription player in worldDescription.Players)
                {
                    // A matching faction with an empty deck is skipped, so a later player of that
                    // faction can still supply the deck.
                    if ((int)player.Faction.Data.Faction == playerInfo.Faction && (player.Deck.Cards.Count > 0))
                    {
                        playerDeck = player.Deck;
                        break;
                    }
                }
            }

            if (worldDescription.CustomDeckOptions)
            {
                // If no player matched, playerDeck is still the new empty DeckData, giving no
                // options.
                return playerDeck.Cards.Where(s => s.Data.CanBeInDeck).Select(s => s.Data.GetName());
            }
            else
            {
                return DataSet.Active.GetAllData<StructureData>().Where(s => s.CanBeInDeck).Select(s => s.GetName());
            }
        }

        /// <summary>
        /// Builds the deck from choices without repeats: first up to one card from the tier 1,
        /// non-spell group, then the rest drawn uniformly from whatever choices remain. Each drawn
        /// card is removed from choiceData so it cannot be drawn again.
        /// </summary>
        public static DeckData CreateRandomDeck(NetRandom random, IEnumerable<string> choices, int totalChoices, int numDefense, int deckSize)
        {
            DeckData deck = new DeckData();

            List<StructureData> choiceData = choices.Select(s => StructureData.GetData(s)).ToList();
            List<StructureData>[] cards = new List<StructureData>[] { choiceData.Where(s => s.CanBeInDeck && s.Tier == 1 && !s.IsSpell).ToList(), choiceData.Where(s => s.CanBeInDeck && s.Tier == 2 && !s.IsSpell).ToList(), choiceData.Where(s => s.CanBeInDeck && s.Tier == 3 && !s.IsSpell).ToList(), choiceData.Where(s => s.CanBeInDeck && s.Tier == 0 && !s.IsSpell).ToList() };

            // Math.Min(1, count) gives 1 when any tier 1 card exists and 0 otherwise, so the loop
            // runs at most once.
            int minDefenses = Math.Min(1, cards[0].Count());
            for (int i = 0; i < minDefenses; i++)
            {
                StructureData card = cards[0].ElementAt(random.Next(cards[0].Count()));
                deck.AddCard(card);
                cards[i].Remove(card);
                choiceData.Remove(card);
            }

            // Fills the remaining slots so the total draws equal deckSize; a tier 1 pick already
            // made counts as one of them.
            for (int i = 0; i < deckSize - minDefenses; i++)
            {
                StructureData card = choiceData.ElementAt(random.Next(choiceData.Count()));
                deck.AddCard(card);
                choiceData.Remove(card);
            }

            return deck;
        }
        #endregion

        #region Algorithms (I always forget these)
        /// <summary>
        /// Returns false with default outputs when the list is empty; otherwise the item with the
        /// highest value.
        /// </summary>
        public static bool GetMax<T, V>(out T bestObj, out V bestVal, List<T> list, GetValue<T, V> getValueFunc) where V : IComparable
        {
            return FindBest<T, V>(out bestObj, out bestVal, list, true, getValueFunc);
        }

        public static bool GetMin<T, V>(out T bestObj, out V bestVal, List<T> list, GetValue<T, V> getValueFunc) where V : IComparable
        {
            return FindBest<T, V>(out bestObj, out bestVal, list, false, getValueFunc);
        }

        /// <summary>
        /// The forms without a bool return default(T) for an empty list, which the caller cannot
        /// tell from a real result.
        /// </summary>
        public static T GetMax<T, V>(List<T> list, GetValue<T, V> getValueFunc) where V : IComparable
        {
            T bestObj;
            V bestVal;
            FindBest<T, V>(out bestObj, out bestVal, list, true, getValueFunc);
            return bestObj;
        }

        public static T GetMin<T, V>(List<T> list, GetValue<T, V> getValueFunc) where V : IComparable
        {
            T bestObj;
            V bestVal;
            FindBest<T, V>(out bestObj, out bestVal, list, false, getValueFunc);
            return bestObj;
        }

        /// <summary>
        /// Walks the list once, calling getValueFunc once per item. Only strictly better values
        /// replace the current best, so ties keep the earliest item: values [3, 7, 7] searched for
        /// the highest return the item at index 1.
        /// </summary>
        public static bool FindBest<T, V>(out T bestObj, out V bestVal, List<T> list, bool findHighest, GetValue<T, V> getValueFunc) where V : IComparable
        {
            var enumerator = list.GetEnumerator();
            if (!enumerator.MoveNext())
            {
                bestObj = default(T);
                bestVal = default(V);
                return false;
            }

            bestObj = enumerator.Current;
            bestVal = getValueFunc(bestObj);

            if (enumerator.MoveNext())
            {
                do
                {
                    V val = getValueFunc(enumerator.Current);
                    int compareTo = val.CompareTo(bestVal);

                    if ((findHighest && compareTo > 0) || (!findHighest && compareTo < 0))
                    {
                        bestObj = enumerator.Current;
                        bestVal = val;
                    }

                } while (enumerator.MoveNext());
            }

            return true;
        }

        /// <summary>
        /// Constant-time removal that does not keep order: the last item fills the gap. Removing
        /// index 1 from [a, b, c, d] leaves [a, d, c] and returns b. Removing the last index still
        /// works because it is overwritten with itself before removal.
        /// </summary>
        public static T FastListRemove<T>(List<T> list, int removeAt)
        {
            T temp = list[removeAt];
            list[removeAt] = list[list.Count - 1];
            list.RemoveAt(list.Count - 1);
            return temp;
        }
        #endregion

        public static float RenderPulse(float speed)
        {
            // Absolute sine of wall-clock seconds times speed, so it stays in 0..1 and repeats
            // every π / speed seconds, whatever the game time.
            return (float)Math.Abs(Math.Sin((double)DateTime.Now.Ticks / (double)TimeSpan.TicksPerSecond * speed));
        }

        #region Random Selection
        public static T SelectRandomAndRemove<T>(NetRandom random, List<T> list)
        {
            // Uniform pick; the list must be non-empty, and removal shifts the later items down.
            int index = random.Next(list.Count);
            T result = list[index];
            list.RemoveAt(index);
            return result;
        }
        #endregion
    }

    #region Reflection
    /// <summary>
    /// DeclaredOnly leaves out inherited members, while the other flags include public, non-public,
    /// instance and static members of the type itself.
    /// </summary>
    public static class TypeExtensions
    {
        public static PropertyInfo[] GetAllProperties(this Type type)
        {
            var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return type.GetProperties(flags);
        }

        public static FieldInfo[] GetAllFields(this Type type)
        {
            var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return type.GetFields(flags);
        }
    }
    #endregion

    public static class ArmadaMathHelper
    {
        /// <summary>
        /// The max check runs first and the min check second, so if min exceeds max the result is
        /// min: Clamp(5, 10, 3) becomes 3 and then 10.
        /// </summary>
        public static int Clamp(int value, int min, int max)
        {
            value = (value > max ? max : value);
            value = (value < min ? min : value);
            return value;
        }
    }
}
