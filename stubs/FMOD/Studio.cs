// Stand-in for the FMOD Studio audio library (namespaces FMOD and FMOD.Studio), which no package
// registry serves. It is silent: it plays nothing and reads no bank contents. It keeps the state
// the game reads back: which banks are loaded, the volume set on a VCA, and whether an event
// instance is valid and playing. Only the members the game calls are here.
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_INVALID_HANDLE,
        ERR_EVENT_NOTFOUND,
    }

    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }
}

namespace FMOD.Studio
{
    public enum EVENT_PROPERTY
    {
        SCHEDULE_LOOKAHEAD,
    }

    public struct CPU_USAGE
    {
        public float dspusage;
        public float streamusage;
        public float geometryusage;
        public float updateusage;
        public float studiousage;
    }

    public struct BUFFER_INFO
    {
        public int currentusage;
        public int peakusage;
        public int stallcount;
    }

    public struct BUFFER_USAGE
    {
        public BUFFER_INFO studiocommandqueue;
    }

    /// <summary>
    /// The studio system: it knows which banks are loaded.
    /// </summary>
    public class System
    {
        private readonly HashSet<string> _banks = new HashSet<string>();

        internal bool HasBanks { get { return _banks.Count > 0; } }

        internal void AddBank(string path)
        {
            _banks.Add(path);
        }

        /// <summary>
        /// Gives a valid bank only for a path that was loaded.
        /// </summary>
        public RESULT getBank(string path, out Bank bank)
        {
            bank = _banks.Contains(path) ? new Bank(path) : default(Bank);
            return bank.isValid() ? RESULT.OK : RESULT.ERR_EVENT_NOTFOUND;
        }

        /// <summary>
        /// No mixer runs, so all usage reads as zero.
        /// </summary>
        public RESULT getCPUUsage(out CPU_USAGE usage)
        {
            usage = default(CPU_USAGE);
            return RESULT.OK;
        }

        public RESULT getBufferUsage(out BUFFER_USAGE usage)
        {
            usage = default(BUFFER_USAGE);
            return RESULT.OK;
        }

        /// <summary>
        /// Unloads every bank.
        /// </summary>
        public RESULT release()
        {
            _banks.Clear();
            return RESULT.OK;
        }
    }

    public struct Bank
    {
        /// <summary>
        /// The stand-in reads no bank file, so a loaded bank offers the three VCAs the game's
        /// master bank holds (music, sfx, vo).
        /// </summary>
        private const int VCA_COUNT = 3;

        private readonly string _path;

        internal Bank(string path)
        {
            _path = path;
        }

        public bool isValid()
        {
            return _path != null;
        }

        public RESULT getVCAList(out VCA[] array)
        {
            if (!isValid())
            {
                array = null;
                return RESULT.ERR_INVALID_HANDLE;
            }

            array = new VCA[VCA_COUNT];
            for (int i = 0; i < array.Length; i++)
                array[i] = new VCA();
            return RESULT.OK;
        }
    }

    public class VCA
    {
        private float _volume = 1f;

        public RESULT setVolume(float volume)
        {
            _volume = volume;
            return RESULT.OK;
        }

        public RESULT getVolume(out float volume)
        {
            volume = _volume;
            return RESULT.OK;
        }
    }

    /// <summary>
    /// One instance of an event. It is valid once made while a bank is loaded, and plays from its
    /// start until stopped, since a silent stand-in knows no event's length. Volume, pitch and
    /// properties change nothing that can be heard.
    /// </summary>
    public class EventInstance
    {
        private readonly bool _valid;

        internal EventInstance(bool valid)
        {
            _valid = valid;
        }

        internal bool Playing { get; set; }
        internal bool Released { get; set; }

        public bool isValid()
        {
            return _valid && !Released;
        }

        public RESULT setVolume(float volume)
        {
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setPitch(float pitch)
        {
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setProperty(EVENT_PROPERTY index, float value)
        {
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }
}
