/*
 * Runs a short slow-motion camera focus when certain structures are destroyed. PostLoad must
 * supply the world before Start or Update runs. Start subscribes OnDeath to unit deaths. OnDeath
 * saves each faction camera's behaviour, eases it onto the dead structure, starts a 0.5 timer and
 * slows time. Update counts the timer down, eases cameras back once it crosses EaseTime, and at
 * zero restores the saved behaviours and normal speed. While no focus is running, Update instead
 * sets each faction camera's zoom from the state of the unit it is following.
 */
using System.Linq;
using System.Xml.Serialization;

using ArmadaData;

namespace Armada
{
    public class SceneManager
    {
        public static FInt StandardFrameTime = FInt.Create(0.033333333);
        public static FInt SlomoSpeed = (FInt)0.2f;
        /// <summary>
        /// Evaluates to 0.5 * 0.2 = 0.1, the length of the ease back at the end of a focus.
        /// </summary>
        private static FInt EaseTime = (FInt)0.5 * SlomoSpeed;
        
        FInt _timeScale;
        public FInt TimeScale
        {
            get
            {
                return _timeScale;
            }
            set
            {
                _timeScale = value;
                // FrameTime follows every change of scale, e.g. SlomoSpeed 0.2 gives 0.0333 * 0.2
                // ≈ 0.0067.
                FrameTime = StandardFrameTime * value;
            }
        }
        [XmlIgnore]
        public FInt FrameTime
        {
            get;
            private set;
        }

        private World _world = null;
        /// <summary>
        /// A value above zero means a death focus is running; Update counts it down by dt.
        /// </summary>
        private FInt _cameraFocusTimer;
        
        private class CameraBehavior
        {
            public Camera.CameraBehavior Behavior;
            public DrawableEntity Target;
        }

        /// <summary>
        /// Filled by StoreCameraBehavior during OnDeath and emptied when the timer reaches zero.
        /// </summary>
        private ArmadaData.SerializableDictionary<Camera, CameraBehavior> PreviousCameraBehaviors = new ArmadaData.SerializableDictionary<Camera, CameraBehavior>();

        public SceneManager()
        {
            TimeScale = ArmadaData.FIntConst.OneF;
        }

        public void PostLoad(World world)
        {
            _world = world;
        }

        public void Start()
        {
            // Removing the handler before adding it keeps repeated Start calls from registering
            // OnDeath twice.
            _world.Events.UnitDeath.StopListening(OnDeath);
            _world.Events.UnitDeath.Listen(OnDeath);
        }

        public void Update(FInt dt)
        {
            if (_cameraFocusTimer > 0)
            {
                FInt temp = _cameraFocusTimer;
                _cameraFocusTimer -= dt;
                // Comparing the value before and after the decrement detects the frame the timer
                // crosses 0.1, so the exit cue and the ease back fire once; e.g. 0.12 minus 0.033
                // gives 0.087.
                if (temp > EaseTime && _cameraFocusTimer <= EaseTime)
                {
                    Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/map_cameraslowmo_exit");
                    foreach (Camera camera in _world.Cameras)
                    {
                        CameraBehavior prevBehav;
                        if(PreviousCameraBehaviors.TryGetValue(camera, out prevBehav))
                        {
                            // Eases back to the saved target at the standard zoom over the last
                            // 0.1 of the timer.
                            camera.SetBehaviorEase(prevBehav.Target, camera.StandardZoom, EaseTime, true);
                        }                        
                    }
                }
                else if (_cameraFocusTimer <= 0)
                {
                    foreach (var pair in PreviousCameraBehaviors)
                    {
                        ResetCameraBehavior(pair.Key);
                    }
                    PreviousCameraBehaviors.Clear();
                    
                    TimeScale = ArmadaData.FIntConst.OneF;
                    // Returning here skips the zoom adjustment on the frame the focus ends.
                    return;
                }
            }
            else if (_world != null)
            {
                foreach (Camera camera in _world.Factions.Values.Select(f => f.Camera).Where(c => c != null))
                {
                    var commander = camera.GetCurTarget() as Actor;
                    // Zoom is 2 only when the camera follows a commander in the BURROW_HOME
                    // posture; every other camera goes back to its standard zoom.
                    if (commander != null && commander.GetData().IsCommander && commander.IsPostureActive(PostureType.BURROW_HOME))
                    {
                        camera.SetZoom((FInt)2);
                    }
                    else
                    {
                        camera.SetZoom(camera.StandardZoom);
                    }
                }
            }
        }

        public void OnDeath(object sender, Buildable e)
        {
            var structure = e as Structure;
            if (structure != null)
            {
                // Triggers for the gristmill, or for a refinery whose faction has exactly one
                // spawn point, and only once the structure had finished building.
                if (structure.GetData() == ArmadaData.DataSet.Active.GristmillData ||
                    (structure.Faction.SpawnPoints.Count == 1 && structure.GetData().Refinery))
                {
                    if ((e as Structure).BuildComplete)
                    {
                        foreach (var pair in _world.Factions)
                        {
                            if (pair.Value.Camera != null)
                            {
                                StoreCameraBehavior(pair.Value.Camera);
                                // Zooms one step closer than standard while easing onto the
                                // destroyed structure.
                                pair.Value.Camera.SetBehaviorEase(e, pair.Value.Camera.StandardZoom - 1, EaseTime, true);
                            }
                        }

                        // Another qualifying death during a focus restarts the timer at 0.5.
                        // StoreCameraBehavior keeps the first saved entry, so the state from
                        // before the first focus is the one restored.
                        _cameraFocusTimer = (FInt)0.5;
                        TimeScale = SlomoSpeed;
                        Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/map_cameraslowmo_enter");
                    }
                }
            }
        }

        private void StoreCameraBehavior(Camera camera)
        {
            if (!PreviousCameraBehaviors.ContainsKey(camera))
            {
                PreviousCameraBehaviors[camera] = new CameraBehavior()
                {
                    Behavior = camera.GetCurBehavior(),
                    Target = camera.GetCurTarget(),
                };
            }
        }

        private void ResetCameraBehavior(Camera camera)
        {
            CameraBehavior prevBehav;
            if (PreviousCameraBehaviors.TryGetValue(camera, out prevBehav))
            {
                // Only Follow and Scroll are restored; a camera saved in any other behaviour keeps
                // whatever Update last gave it.
                switch (prevBehav.Behavior)
                {
                    case Camera.CameraBehavior.Follow:
                        camera.SetBehaviorFollow(prevBehav.Target);
                        break;
                    case Camera.CameraBehavior.Scroll:
                        camera.SetBehaviorScroll();
                        break;
                }
            }
        }
    }
}
