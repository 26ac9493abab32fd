/*
 * Holds the user's settings as groups of public fields: graphics, sound, other, network, player
 * and debugging. XmlSerializer can read and write these fields, and Player and VideoPath are
 * excluded from it. The constructor builds every group with defaults. Init overwrites some values
 * for a fresh setup: the resolution is taken from the desktop display mode, the file version is
 * stamped and a starter set of log categories is chosen. PostLoad fills lists and Bindings that
 * are still null, derives VideoPath, clears card locks and pushes the logging settings into
 * DebugTools. Run PostLoad before relying on any of those values.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Input;
using System.Linq;
using Steamworks;
using ArmadaDebug;


namespace ArmadaData
{
    public class OptionsData
    {
        #region Enums
        public enum GraphicsQualityTypes
        {
            LOW,
            MEDIUM,
            HIGH,
            ULTRA,
            /// <summary>
            /// Counts the real levels (4) and is not a level itself.
            /// </summary>
            NUM_GRAPHICS_QUALITY_TYPES
        }

        public enum Difficulty
        {
            Standard,
            Random,
            Seed
        }
        #endregion
        #region Data Classes
        public class GraphicsOptions
        {
            #region Data
            public enum WindowMode
            {
                FULLSCREEN,
                BORDERLESS,
                WINDOWED
            }

            /// <summary>
            /// VideoPath is not serialized. PostLoad rebuilds it from CinematicQuality each time.
            /// </summary>
            [XmlIgnore]
            public string VideoPath;
            public WindowMode Display;
            public GraphicsQualityTypes GraphicsQuality;
            /// <summary>
            /// HD is 0, so a CinematicQuality that was never assigned reads as HD. NUM_SETTINGS (2)
            /// only counts the real values.
            /// </summary>
            public enum CinematicQualitySetting
            {
                HD = 0,
                Disabled,

                NUM_SETTINGS
            }
            public CinematicQualitySetting CinematicQuality;
            public bool Vsync;
            public int ResolutionWidth;
            public int ResolutionHeight;
            public float MapFogOfWarTransparency;
            public bool MapFogOfWarActive;
            #endregion


            /// <summary>
            /// Only FULLSCREEN counts, so BORDERLESS and WINDOWED both return false.
            /// </summary>
            public bool IsFullscreen()
            {
                return Display == WindowMode.FULLSCREEN;
            }
            /// <summary>
            /// XmlSerializer calls this constructor first and then overwrites only the elements
            /// present in the file, so any missing setting keeps the value set here.
            /// </summary>
            public GraphicsOptions()
            {
                Display = WindowMode.FULLSCREEN;
                GraphicsQuality = GraphicsQualityTypes.HIGH;
                CinematicQuality = CinematicQualitySetting.HD;
                Vsync = true;
                // These resolution defaults stand only until Init replaces them with the current
                // desktop display mode.
                ResolutionWidth = 1920;
                ResolutionHeight = 1080;
                MapFogOfWarTransparency = 0.15f;
                MapFogOfWarActive = false;
            }

        }
        public class SoundOptions
        {
            public float VolumeMusic;
            public float VolumeSound;
            public bool MuteLobbyAmbientSounds;
            

            public SoundOptions()
            {
                VolumeMusic = 1f;
                VolumeSound = 1f;
                MuteLobbyAmbientSounds = false;
            }
        }

        public class OtherOptions
        {
            //These are relative to the game executable folder
            public List<string> ModDirectories;
            public int DesyncCheckInterval;
            public bool ControllerRumble;
            public bool ScreenShake;
            public bool Blood;
            public bool AutosaveReplays;
            public bool Controller1SharesKeyboard;
            public bool EnableCheats;
            public bool FirstTimeSeeingArena;
            public bool UsePS4Buttons;
            public bool HideUnitPortraits;
            public string LanguageOverride;
            public bool Subtitles;
            public bool StreamerMode;
            public Difficulty StoryModeMapType;
            public DataReference<FlagData> ActiveFlag = new DataReference<FlagData>();
            public string StoryModeSeed = "";
            public float StoryModeDifficulty = 1;
            public bool LockModUpload;
            public bool RichReplayData = true;
            public bool UseMods;
            public bool RevealVisualization;

            public OtherOptions()
            {
                DesyncCheckInterval = 400;
                ControllerRumble = true;
                ScreenShake = true;
                Blood = true;
                RevealVisualization = false;
                AutosaveReplays = false;
                Controller1SharesKeyboard = true;
                EnableCheats = false;
                FirstTimeSeeingArena = true;
                HideUnitPortraits = false;
                LanguageOverride = string.Empty;
                StoryModeDifficulty = 1;
                LockModUpload = false;
                UseMods = true;
                RichReplayData = true;
            }
        }

        /// <summary>
        /// Only the shown initializers give these fields values. The others keep their language
        /// defaults, such as Region being Default.
        /// </summary>
        public class NetworkOptions
        {
            const uint DEFAULT_INPUT_DELAY = 6;
            private uint _inputDelay = DEFAULT_INPUT_DELAY;
            public uint InputDelay { 
                get { return DEFAULT_INPUT_DELAY; }
                set { _inputDelay = value; } 
            }
            public int InputSendFrequency = 1;
            public uint OfflineInputDelay;
            public bool SendUnreliableNoDelay;
            public int MaxInputsToSendPerPlayer = 20;
            public int PreviousHoursShownOnLB = 1;

            
            public enum Regions
            {
                Default,
                NorthAmerica,
                Europe,
                SouthAmerica,
                Africa,
                Asia,
                Oceania
            }
            /// <summary>
            /// Default is the first member, so an unset Region reads as Default.
            /// </summary>
            public Regions Region;

            //Ignore build number check, so people with incompatible
            //gamestate hashes can still connect to lobby for
            //testing/debugging purposes.
            private bool _ignoreBuildNumber;
            public bool IgnoreBuildNumber
            {
                get { return false; }
                set { _ignoreBuildNumber = value; }
            }

            /// <summary>
            /// Null after construction. Init and PostLoad each create an empty list if it is still
            /// null.
            /// </summary>
            public List<ulong> SilentPlayerIDs;
        }

        /// <summary>
        /// Lives under the Player field, which is XmlIgnore, so none of this group is written to
        /// the options file.
        /// </summary>
        public class PlayerOptions
        {
            public int ActiveFaction;
            public int Difficulty = 2;
            public SerializableDictionarySimple<string, bool, StringConverter, SimpleDictionaryConverter<bool>> CardsLocked = new SerializableDictionarySimple<string, bool, StringConverter, SimpleDictionaryConverter<bool>>();
        }

        public class DebuggingOptions
        {
            /// <summary>
            /// Takes effect only when PostLoad passes it to DebugTools.SetLoggingLevel.
            /// </summary>
            public ArmadaDebug.DebugTools.Importance LoggingLevel = DebugTools.Importance.INFO;
            public List <DebugTools.Categories> LogCategories;
            public bool ShowDeveloperText;
            public bool FakeRedPlugs;
            public bool UseWarpZone;
            public bool GetAssetHash;
            /// <summary>
            /// Null means no key is assigned.
            /// </summary>
            public Keys? SaveMinimapKey;
            public List<string> BotDeckOverride;
        }
        #endregion

        public const int CURRENT_FILE_VERSION = 8;
        /// <summary>
        /// Stays at -1 until Init stamps CURRENT_FILE_VERSION or a loaded file supplies its own
        /// number.
        /// </summary>
        public int OptionsFileVersion = -1;
        public static OptionsData Active;

        public string ContentRoot = "content";

        /// <summary>
        /// Built once with pure constructor defaults, without Init or PostLoad, and is independent
        /// of Active.
        /// </summary>
        public static OptionsData Default = new OptionsData();

        /// <summary>
        /// Null after construction. PostLoad creates a fresh Bindings if none was loaded.
        /// </summary>
        public Bindings Bindings;
        #region Init
        /// <summary>
        /// Every group exists after construction, but lists inside the groups, such as
        /// ModDirectories, SilentPlayerIDs and LogCategories, may still be null.
        /// </summary>
        public OptionsData()
        {
            Graphics = new GraphicsOptions();
            Sound = new SoundOptions();
            Other = new OtherOptions();
            Network = new NetworkOptions();
            Player = new PlayerOptions();
            Debugging = new DebuggingOptions();
        }

        public void PostLoad()
        {
            // A null or empty list becomes a single entry, Filesystem.CONTENT_ROOT, so code
            // reading the mod directories always sees at least one.
            if (Other.ModDirectories == null || Other.ModDirectories.Count == 0)
            {
                Other.ModDirectories = new List<string>() {Filesystem.CONTENT_ROOT};
            }

            // Any value other than Disabled picks the intro video path, including an out-of-range
            // value such as NUM_SETTINGS.
            if (Graphics.CinematicQuality != GraphicsOptions.CinematicQualitySetting.Disabled)
            {
                Graphics.VideoPath = "video/tnt_intro_master_720p";
            }
            else
            {
                Graphics.VideoPath = "video/disabled";
            }

            // Lock state does not survive PostLoad. IsUnitLocked returns false for every card
            // until entries are added again.
            Player.CardsLocked.Clear();

            if (Network.SilentPlayerIDs == null)
            {
                Network.SilentPlayerIDs = new List<ulong>();
            }

            
            if (Debugging.LogCategories == null)
            {
                Debugging.LogCategories = new List<DebugTools.Categories>();
            }
            DebugTools.SetLoggingLevel(Debugging.LoggingLevel);
            // Only turns listed categories on. Categories already active in DebugTools are not
            // switched off here.
            foreach(DebugTools.Categories c in Debugging.LogCategories)
            {
                DebugTools.SetCategoryActive(c, true);
            }

            if(Bindings == null)
            {
                Bindings = new Bindings();
            }
        }
        /// <summary>
        /// Sets up a first-time instance. The log categories chosen here reach DebugTools only when
        /// PostLoad runs afterwards, because only PostLoad applies them.
        /// </summary>
        public void Init()
        {
            Graphics.ResolutionHeight = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Height;
            Graphics.ResolutionWidth = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Width;
            OptionsFileVersion = CURRENT_FILE_VERSION;

            // Replaces any existing list rather than appending to it.
            Debugging.LogCategories = new List<DebugTools.Categories>()
            {
                DebugTools.Categories.ArenaEvents,  
                DebugTools.Categories.SteamAPI, 
                DebugTools.Categories.NetworkInterfaceLayer,
                DebugTools.Categories.CustomLobbyEvents,
                DebugTools.Categories.FMOD,
            };
            
            
            // Uses the same null guard as PostLoad, so either path leaves a usable list.
            if (Network.SilentPlayerIDs == null)
            {
                Network.SilentPlayerIDs = new List<ulong>();
            }
        }

        /// <summary>
        /// Each call builds a new deck from six cards looked up by name through
        /// StructureData.GetData.
        /// </summary>
        public DeckData GetDefaultDeck()
        {
            var deck = new DeckData();
            deck.AddCard(StructureData.GetData("warren_squirrel"));
            deck.AddCard(StructureData.GetData("warren_lizard"));
            deck.AddCard(StructureData.GetData("warren_falcon"));
            deck.AddCard(StructureData.GetData("warren_ferret"));
            deck.AddCard(StructureData.GetData("warren_boar"));
            deck.AddCard(StructureData.GetData("structure_machinegun"));

            return deck;
        }
        #endregion
        #region Functions
        public bool IsUnitLocked(StructureData data)
        {
            // Only the presence of the card's name as a key matters; the stored bool value is
            // never read.
            return (from x in Player.CardsLocked select x.Key).Contains(data.GetName());
        }


        #region Accessors
        public GraphicsQualityTypes GetGFXQuality(int splitscreenPlayers)
        {
            return Graphics.GraphicsQuality;
        }
        #endregion

        #endregion

        #region Options Data
        public GraphicsOptions Graphics;
        public SoundOptions Sound;
        public OtherOptions Other;
        public NetworkOptions Network;
        /// <summary>
        /// Because this field is excluded from XML, a deserialized instance keeps the empty
        /// PlayerOptions that the constructor created.
        /// </summary>
        [XmlIgnore]
        public PlayerOptions Player;
        public DebuggingOptions Debugging;
        #endregion
    }
}
