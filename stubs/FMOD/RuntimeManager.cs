// Stand-in for the game's FMODUnity layer over FMOD Studio (see Studio.cs): it loads banks from
// the bank path, makes event instances and emitters, and plays nothing.
using System.IO;
using FMOD.Studio;
using Microsoft.Xna.Framework;

namespace FMODUnity
{
    public static class RuntimeManager
    {
        private static readonly FMOD.Studio.System _studioSystem = new FMOD.Studio.System();
        private static string _bankPath = "";

        public static FMOD.Studio.System StudioSystem { get { return _studioSystem; } }

        public static void SetBankPath(string path)
        {
            _bankPath = path;
        }

        /// <summary>
        /// Throws FileNotFoundException when the bank file is absent from the bank path.
        /// </summary>
        public static void LoadBank(string name)
        {
            string file = Path.Combine(_bankPath, name);
            if (!File.Exists(file))
                throw new FileNotFoundException("FMOD bank not found: " + file, file);

            _studioSystem.AddBank(name);
        }

        public static void SetNumListeners(int count)
        {
        }

        public static void SetListenerLocation(int listener, Vector3 position)
        {
        }

        /// <summary>
        /// Nothing is mixed, so an update has nothing to advance.
        /// </summary>
        public static void Update()
        {
        }

        /// <summary>
        /// A one-shot is fire and forget: with nothing to hear, nothing is kept.
        /// </summary>
        public static void PlayOneShot(string eventPath, Vector3 position, float volume, float pitch)
        {
        }

        internal static EventInstance CreateInstance(string eventPath)
        {
            return new EventInstance(!string.IsNullOrEmpty(eventPath) && _studioSystem.HasBanks);
        }
    }

    /// <summary>
    /// Plays one event. It reports playing from StartPreparedEvent until Stop or Destroy.
    /// </summary>
    public class StudioEventEmitter
    {
        private EventInstance _instance = new EventInstance(false);

        public string Event { get; set; }

        public EventInstance EventInstance { get { return _instance; } }

        public void PrepareEvent()
        {
            _instance = RuntimeManager.CreateInstance(Event);
        }

        public void StartPreparedEvent(Vector3 position)
        {
            if (_instance.isValid())
                _instance.Playing = true;
        }

        public void SetParameter(string name, float value)
        {
        }

        public void SetPaused(bool paused)
        {
        }

        public void Stop()
        {
            _instance.Playing = false;
        }

        public bool HasFinished()
        {
            return !_instance.Playing;
        }

        /// <summary>
        /// Stops and releases the instance, which is then no longer valid.
        /// </summary>
        public void Destroy()
        {
            _instance.Playing = false;
            _instance.Released = true;
        }
    }
}
