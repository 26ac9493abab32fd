/*
 * Controls the simulation's time scale and a brief slow-motion camera focus. Start subscribes
 * OnDeath to unit deaths, so PostLoad must supply the world first. When a completed gristmill
 * structure dies, or a refinery of a faction with a single spawn point, each faction camera's
 * behavior is saved and eased toward the wreck, and time drops to SlomoSpeed. Update counts the
 * focus timer down: crossing EaseTime eases cameras back, and reaching zero restores the saved
 * behaviors and normal speed. When no focus is running, Update adjusts zoom for cameras that
 * follow a burrowed commander.
 */
using System.Linq;
using System.Xml.Serialization;

using ArmadaData;

namespace Armada
{
	public class SceneManager
	{
		/// <summary>
		/// One frame at 30 per second in fixed point. FrameTime is this value times TimeScale.
		/// </summary>
		public static FInt StandardFrameTime = FInt.Create(0.033333333);

		public static FInt SlomoSpeed = (FInt)0.2f;

		/// <summary>
		/// Evaluates to 0.5 × 0.2 = 0.1, which is both the exit threshold of the focus timer and
		/// the duration of the camera eases.
		/// </summary>
		private static FInt EaseTime = (FInt)0.5 * SlomoSpeed;

		private FInt _timeScale;
		public FInt TimeScale
		{
			get { return _timeScale; }
			set
			{
				_timeScale = value;
				// Setting the scale also recomputes the frame step. At SlomoSpeed, FrameTime is
				// about 0.0333 × 0.2 ≈ 0.0067.
				FrameTime = StandardFrameTime * value;
			}
		}

		[XmlIgnore]
		public FInt FrameTime { get; private set; }

		private World _world;

		private FInt _cameraFocusTimer;

		private class CameraBehavior
		{
			public Camera.CameraBehavior Behavior;
			public DrawableEntity Target;
		}
		private SerializableDictionary<Camera, CameraBehavior> PreviousCameraBehaviors = new SerializableDictionary<Camera, CameraBehavior>();

		public SceneManager()
		{
			TimeScale = FIntConst.OneF;
		}

		public void PostLoad(World world)
		{
			_world = world;
		}

		public void Start()
		{
			// Unsubscribing first means repeated Start calls leave a single OnDeath subscription.
			_world.Events.UnitDeath.StopListening(OnDeath);
			_world.Events.UnitDeath.Listen(OnDeath);
		}

		public void Update(FInt dt)
		{
			if (_cameraFocusTimer > 0)
			{
				FInt preTimer = _cameraFocusTimer;
				_cameraFocusTimer -= dt;

				// The timer begins at 0.5. The exit cue and ease-back happen once, on the Update
				// where it first drops to or below 0.1; a later Update that takes it to zero or
				// below does the restore.
				if(preTimer > EaseTime && _cameraFocusTimer <= EaseTime)
				{
					Singleton<AudioManager>.Use.PlayCue("event:/sfx/general/map_cameraslowmo_exit");

					foreach(Camera camera in _world.Cameras)
					{
						CameraBehavior cameraBehavior;
						if(PreviousCameraBehaviors.TryGetValue(camera, out cameraBehavior))
						{
							// Only cameras with a saved behavior are eased back to their saved
							// target, at standard zoom.
							camera.SetBehaviorEase(cameraBehavior.Target, camera.StandardZoom, EaseTime, true);
						}						
					}
				}
				else if (_cameraFocusTimer <= 0)
				{
					foreach(var kvp in PreviousCameraBehaviors)
					{
						ResetCameraBehavior(kvp.Key);
					}
					PreviousCameraBehaviors.Clear();
					TimeScale = FIntConst.OneF;
				}
			}
			else
			{
				//Check for burrowed HMCs
				if (_world != null)
				{
					// Applied on every Update with no focus running: zoom 2 when the camera's
					// target is a commander actor in burrow posture, otherwise standard zoom.
					var cameras = _world.Factions.Values.Select(f => f.Camera).Where(c => c != null);
					foreach (var camera in cameras)
					{
						if (camera.GetCurTarget() is Actor
							&& (camera.GetCurTarget() as Actor).GetData().IsCommander
							&& (camera.GetCurTarget() as Actor).IsPostureActive(PostureType.BURROW_HOME))
						{
							camera.SetZoom(2);
						}
						else
						{
							camera.SetZoom(camera.StandardZoom);
						}
					}
				}
			}
		}

		public void OnDeath(object sender, Buildable e)
		{
			var structure = e as Structure;
			if (structure != null)
			{
				// The trigger is the gristmill data, matched by reference, or any refinery of a
				// faction left with exactly one spawn point; the structure must also have finished
				// building.
				if (ReferenceEquals(structure.GetData(), DataSet.Active.GristmillData) || (structure.Faction.SpawnPoints.Count == 1 && structure.GetData().Refinery))
				{
					if ((e as Structure).BuildComplete)
					{
						foreach (var pair in _world.Factions)
						{
							if (pair.Value.Camera != null)
							{
								// StoreCameraBehavior keeps an existing entry, so a second
								// qualifying death during the effect does not overwrite the
								// pre-effect behavior.
								StoreCameraBehavior(pair.Value.Camera);
								pair.Value.Camera.SetBehaviorEase(e, pair.Value.Camera.StandardZoom - 1, EaseTime, true);
							}
						}

						_cameraFocusTimer = 0.5;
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
				PreviousCameraBehaviors[camera] = new CameraBehavior() { Behavior = camera.GetCurBehavior(), Target = camera.GetCurTarget() };
			}
		}

		private void ResetCameraBehavior(Camera camera)
		{
			CameraBehavior cameraBehavior;
			if (PreviousCameraBehaviors.TryGetValue(camera, out cameraBehavior))
			{
				// Only Follow and Scroll are restored. A camera saved in any other behavior keeps
				// the one it has.
				switch (cameraBehavior.Behavior)
				{
					case Camera.CameraBehavior.Follow:
						camera.SetBehaviorFollow(cameraBehavior.Target);
						break;
					case Camera.CameraBehavior.Scroll:
						camera.SetBehaviorScroll();
						break;
				}
			}
		}
	}
}
