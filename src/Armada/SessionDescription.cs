/*
 * Describes a match setup that can be XML-serialised, copied and compared, and expands a packed
 * numeric code into world generation settings. The code keeps the team configuration in its low 3
 * bits, followed by environment, size, windmill and campfire fields. WorldGenDescription decodes
 * this layout and GetCode rebuilds it. The code-and-seed constructor decodes the code and picks
 * the environment, drawing it from a hash of the seed when it is random. It then clones that
 * environment's generation data and tunes base and campsite counts, the sector grid and map
 * dimensions and feature counts. Equality and hashing look only at Id, Source, TeamConfig and
 * DeckSize. Clone copies the fields but rebuilds WorldGenInfo from its code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using ArmadaData;
using ArmadaData.Entities;
using static ArmadaData.SaveData;

namespace Armada
{
    public class SessionDescription : IEquatable<SessionDescription>, ICloneable
    {
        /// <summary>
        /// Null until InitDefault runs; DefaultRandom returns whatever is stored here.
        /// </summary>
        private static SessionDescription _defaultRandom;
        public string Filename = "";
        public string Name = "";
        public string Description = "";
        public string MissionHint;
        public ModInfo Mod;
        public ulong MapId;
        public int DeckSize = Session.DEFAULT_DECK_SIZE;
        public MissionTypes MissionType;
        public ulong Id;
        public int Seed;
        public SessionSource Source;
        [XmlArrayItem("Player")]
        public List<PlayerDescription> Players;
        public WorldGenDescription WorldGenInfo;
        public WorldGenData.TeamConfig TeamConfig;
        public WorldGenData WorldGen;
        public bool CustomDeckOptions;
        public string Script;
        public SaveDataKey? SaveKey;
        public SaveDataKey? HeroicKey;
        public bool HasHiddenUnits;

        /// <summary>
        /// Code 0 decodes to the first value of every field, so the environment is Random and is
        /// drawn from the hash of the current tick count. The default description therefore differs
        /// from run to run.
        /// </summary>
        public static void InitDefault()
        {
            _defaultRandom = new SessionDescription(
                0,
                DateTime.Now.Ticks.ToString(),
                Session.DEFAULT_DECK_SIZE
             );
        }

        public static SessionDescription DefaultRandom
        {
            get
            {
                return _defaultRandom;
            }
        }

        public SessionDescription()
        {
            if (Players != null && Players.Count == 0) Players = null;
        }

        /// <summary>
        /// The code fills in generation choices and the team configuration; the seed string matters
        /// only when the environment is Random.
        /// </summary>
        public SessionDescription(ulong code, string seed, int deckSize)
        {
            Id = code;
            // this to make sure we're dealing with a clean generation settings config
            WorldGenInfo = new WorldGenDescription(code);
            TeamConfig = WorldGenInfo.MissionType;

            DeckSize = deckSize;

            //
            // inflate our generation settings based on what was chosen
            //

            // environment
            WorldGenDescription.Environments env = WorldGenInfo.Environment;
            if (env == WorldGenDescription.Environments.WorldGen_Random)
            {
                NetRandom rand = new NetRandom(GameUtils.ComputeHash(seed));
                // Draws one of the twelve named environments after WorldGen_Random, and the same
                // seed string always gives the same one.
                env = (WorldGenDescription.Environments)rand.Next(12) + 1;
            }

            // Looks up data by the enum name and clones it, so the tuning below does not change
            // the shared data.
            WorldGen = WorldGenData.GetData(env.ToString()).Clone() as WorldGenData;

            WorldGen.TeamConfiguration = TeamConfig;

            // scripting is always throwdown for now
            Script = "Deathmatch";
            // windmills and campfire options come after the environment since they need to bump up the base counts
            // windmills
            var numMapSlots = NumMapSlots();
            // Two bases per map slot. For 2 slots: Standard gives min 6 and max 9, Scarce gives 4
            // and 4, Plentiful gives 9 and 10.
            var baseCountMin = numMapSlots * 2;
            var baseCountMax = baseCountMin;
            int campsiteCountMin = 0;
            int campsiteCountMax = 0;
            switch (WorldGenInfo.Windmill)
            {
                case WorldGenDescription.Windmills.WorldGen_Standard:
                    baseCountMin += 2;
                    baseCountMax = baseCountMin + 3;
                    break;
                case WorldGenDescription.Windmills.WorldGen_Scarce:
                    // use normal numbers                    
                    baseCountMin = baseCountMin;
                    baseCountMax = baseCountMin;
                    break;
                case WorldGenDescription.Windmills.WorldGen_Plentiful:
                    baseCountMin += 5;
                    baseCountMax = baseCountMin + 1;
                    break;
            }

            // campfires
            switch (WorldGenInfo.Campfire)
            {
                case WorldGenDescription.Campfires.WorldGen_Standard:
                    campsiteCountMin = 0;
                    campsiteCountMax = 3;
                    break;
                case WorldGenDescription.Campfires.WorldGen_Plentiful:
                    campsiteCountMin = 4;
                    campsiteCountMax = 6;
                    break;
            }

            WorldGen.BaseCountMin = baseCountMin;
            WorldGen.BaseCountMax = baseCountMax;
            WorldGen.CampsiteCountMin = campsiteCountMin;
            WorldGen.CampsiteCountMax = campsiteCountMax;

            // force a 4x4 sectors if total spawns reaches 10 to prevent issues with many 2x2s
            var numSpawns = baseCountMax + campsiteCountMax;
            if (numSpawns > 9)
            {
                WorldGen.SectorsMin = new Point2(4, 4);
                WorldGen.SectorsMax = new Point2(4, 4);
            }

            // size
            switch (WorldGenInfo.Size)
            {
                // Dimensions become 60 to 70, and feature counts scale by about 1.87 and then
                // truncate, e.g. RampsMax 5 becomes 9.
                case WorldGenDescription.Sizes.WorldGen_ExtraLarge:
                    {
                        WorldGen.DimensionsMin = new Point2(60, 60);
                        WorldGen.DimensionsMax = new Point2(70, 70);

                        FInt sizeHack = FInt.Create(1.87f);

                        WorldGen.GeologyIterations = (int)(WorldGen.GeologyIterations * sizeHack);

                        WorldGen.RampsMin = (int)(WorldGen.RampsMin * sizeHack);
                        WorldGen.RampsMax = (int)(WorldGen.RampsMax * sizeHack);

                        WorldGen.LakesMax = (int)(WorldGen.LakesMax * sizeHack);
                        WorldGen.LakesMin = (int)(WorldGen.LakesMin * sizeHack);
                        WorldGen.RiversMax = (int)(WorldGen.RiversMax * sizeHack);
                        WorldGen.RiversMin = (int)(WorldGen.RiversMin * sizeHack);

                        foreach (var forestData in WorldGen.Forests)
                        {
                            forestData.MaxForests = (int)(forestData.MaxForests * sizeHack);
                            forestData.MinForests = (int)(forestData.MinForests * sizeHack);
                        }

                    }
                    break;
                // Dimensions become 50 to 60, and counts scale by about 1.34, e.g. RampsMax 5
                // becomes 6.
                case WorldGenDescription.Sizes.WorldGen_Large:
                    {
                        WorldGen.DimensionsMin = new Point2(50, 50);
                        WorldGen.DimensionsMax = new Point2(60, 60);

                        FInt sizeHack = FInt.Create(1.34f);

                        WorldGen.GeologyIterations = (int)(WorldGen.GeologyIterations * sizeHack);

                        WorldGen.RampsMin = (int)(WorldGen.RampsMin * sizeHack);
                        WorldGen.RampsMax = (int)(WorldGen.RampsMax * sizeHack);

                        WorldGen.LakesMax = (int)(WorldGen.LakesMax * sizeHack);
                        WorldGen.LakesMin = (int)(WorldGen.LakesMin * sizeHack);
                        WorldGen.RiversMax = (int)(WorldGen.RiversMax * sizeHack);
                        WorldGen.RiversMin = (int)(WorldGen.RiversMin * sizeHack);

                        foreach(var forestData in WorldGen.Forests)
                        {
                            forestData.MaxForests = (int)(forestData.MaxForests * sizeHack);
                            forestData.MinForests = (int)(forestData.MinForests * sizeHack);
                        }
                    }
                    break;
                // Standard size and any unlisted value change only the dimensions and keep the
                // data's feature counts.
                case WorldGenDescription.Sizes.WorldGen_Standard:
                default:
                    WorldGen.DimensionsMin = new Point2(45, 45);
                    WorldGen.DimensionsMax = new Point2(50, 50);
                    break;
            }
        }

        /// <summary>
        /// Looks up the slot count for TeamConfig, so TeamConfig must hold a value that the table
        /// contains.
        /// </summary>
        public int NumMapSlots()
        {
            return WorldGenData.TeamConfigNumSlots[TeamConfig];
        }

        public class WorldGenDescription
        {
            /// <summary>
            /// Field widths of the packed code; 6 environment bits leave room for up to 64 values.
            /// </summary>
            public const int NumBitsEnvironments = 6;
            public const int NumBitsSizes = 2;
            public const int NumBitsWindmills = 2;
            public const int NumBitsCampfires = 2;

            public WorldGenData.TeamConfig MissionType;

            public enum Environments
            {
                WorldGen_Random,
                WorldGen_Vyeshal,
                WorldGen_BlackSledge,
                WorldGen_TheGut,
                WorldGen_OldMotherTownship,
                WorldGen_Snikaree,
                WorldGen_RagfallRoad,
                WorldGen_Scrapetown,
                WorldGen_NoeDistrict,
                WorldGen_HowlingVell,
                WorldGen_ColdMarkLows,
                WorldGen_Vacancee,
                WorldGen_TheMonasticGardens,
                NumEnvironments,
            };
            public enum Sizes { WorldGen_Standard, WorldGen_Large, WorldGen_ExtraLarge, NumSizes };
            public enum Windmills { WorldGen_Standard, WorldGen_Scarce, WorldGen_Plentiful, NumWindmills };
            public enum Campfires { WorldGen_Standard, WorldGen_None, WorldGen_Plentiful, NumCampfires };

            public Campfires Campfire;
            public Windmills Windmill;
            public Sizes Size;
            public Environments Environment;

            public WorldGenDescription()
            {

            }

            /// <summary>
            /// Reads each field from the low bits and then shifts it off. Example: 16913 gives team
            /// config 1, environment 2, size 1, windmill 0, campfire 2.
            /// </summary>
            public WorldGenDescription(ulong code)
            {
                ulong mask = 0; // extract the team count

                for (int i = 0; i < 3; i++)
                    mask = (mask << 1) | 0x01;
                MissionType = (WorldGenData.TeamConfig)(byte)(code & mask);

                // shift it off
                code >>= 3;
                mask = 0;
                for (int i = 0; i < NumBitsEnvironments; i++)
                    mask = (mask << 1) | 0x01;
                Environment = (Environments)(code & mask);

                code >>= NumBitsEnvironments;
                mask = 0;
                for (int i = 0; i < NumBitsSizes; i++)
                    mask = (mask << 1) | 0x01;
                Size = (Sizes)(code & mask);

                code >>= NumBitsSizes;
                mask = 0;
                for (int i = 0; i < NumBitsWindmills; i++)
                    mask = (mask << 1) | 0x01;
                Windmill = (Windmills)(code & mask);

                code >>= NumBitsWindmills;
                mask = 0;
                for (int i = 0; i < NumBitsCampfires; i++)
                    mask = (mask << 1) | 0x01;
                Campfire = (Campfires)(code & mask);
            }

            /// <summary>
            /// Packs the fields in reverse order so the team config ends in the lowest 3 bits.
            /// Example: campfire 2, windmill 0, size 1, environment 2, team config 1 give 16913,
            /// and the code constructor decodes that back.
            /// </summary>
            public ulong GetCode()
            {
                ulong value = 0;
                value = (value << NumBitsCampfires) | (ulong)Campfire;
                value = (value << NumBitsWindmills) | (ulong)Windmill;
                value = (value << NumBitsSizes) | (ulong)Size;
                value = (value << NumBitsEnvironments) | (ulong)Environment;
                value = (value << 3) | (byte)MissionType;
                return value;
            }
        }

        public class SpawnDescription
        {
            public int Farms;
        }

        public enum MissionTypes
        {
            PVP,
            CampaignHub,
            CampaignMission
        }

        public enum SessionSource
        {
            Random,
            Editor,
            Worskhop,
        }

        /// <summary>
        /// Deck and Spawns start as empty objects, so a new player entry never has them null.
        /// </summary>
        public class PlayerDescription
        {
            public DataReference<FactionData> Faction;
            public bool Bot;
            public int Team;
            public DeckData Deck = new DeckData();
            [XmlArrayItem("Spawn")]
            public List<SpawnDescription> Spawns = new List<SpawnDescription>();
            public DataReference<PersonalityData> Personality;
            public bool InfiniteFood;
            public int StartingFood;
        }

        /// <summary>
        /// Returns the display name; an empty Name gives an empty string.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        public override bool Equals(object obj)
        {
            var description = obj as SessionDescription;
            if (description == null)
                return false;
            return description == this;
        }

        /// <summary>
        /// Description equality has to be anderstood before being used/modified in any way!
        /// These object manipulations range from online matchmaking, to starting challenge matches, to being saved as a record
        /// on the challenges leaderboard, to being saved as a value inside a save game object for a player profile
        /// </summary>
        public bool Equals(SessionDescription other)
        {
            if (other == null)
            {
                return false;
            }

            // NOTE: this is no longer a object reference comparison
            //       it now am attribute value comparison
            //
            // Unfrotunately, this means it is not as safe to modify any of the attribute
            // values used in the attribute comparison.
            //
            // If modification is required, you will in turn need to study all use of this method
            // or use a different comparison function.
            return
                this.Id == other.Id &&
                this.Source == other.Source&&
                // NOTE: do not compare down to Seed, due to online matchmaking.
                // Keeping this time gated ensures the dame checks on online versus the timestamp of leaderboard submit

                // NOTE: do not compare down to WorldGen, due to Environment enum possibly being randomized.
                this.TeamConfig == other.TeamConfig &&
                this.DeckSize == other.DeckSize;

        }

        public override int GetHashCode()
        {
            // Built from the same values the typed Equals compares, so equal-by-value
            // descriptions hash alike in hashed collections.
            unchecked
            {
                int hash = Id.GetHashCode();
                hash = hash * 31 + Source.GetHashCode();
                hash = hash * 31 + TeamConfig.GetHashCode();
                return hash * 31 + DeckSize;
            }
        }

        /// <summary>
        /// MemberwiseClone shares Players, WorldGen, Mod and the other reference fields with the
        /// original. Only WorldGenInfo is rebuilt from its packed code, so editing the clone's
        /// generation choices leaves the original unchanged.
        /// </summary>
        public object Clone()
        {
            SessionDescription clone = (this.MemberwiseClone() as SessionDescription);
            if (WorldGenInfo != null)
            {
                clone.WorldGenInfo = new WorldGenDescription(WorldGenInfo.GetCode());
            }
            return clone;
        }
    }
}
