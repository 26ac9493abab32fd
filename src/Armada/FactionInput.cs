/*
 * Collects one player's keyboard/mouse and gamepad input each frame and later applies an agreed
 * Input to that player's faction. CollectInputs runs both device strategies, merges them and
 * writes the action flags and the position, build, sell and thrust fields into the shared
 * ComplexInput. It also keeps display-only copies of this frame and the previous one, which drive
 * the commander's animation, voice-over and camera. ApplyInput stores the Input that Update then
 * acts on: surrender, selling, building, thrust, and burrowing home or warping between HQs. Once
 * the session has Results, both paths clear their inputs and return.
 */
using Armada.Graphics;
using ArmadaData;
using NuclearWinter.Input;
using System;
using Armada.Utils;
using Armada.Interfaces;
using System.Xml.Serialization;

namespace Armada
{
	public class FactionInput
	{
		#region Members

		private Session _session;
		private int _playerIndex;
		private bool _surrendered;
		/// <summary>
		/// Card index set by SelectCard and returned by GetSelectedStructureIndex; Update builds
		/// from the applied input's BuildStructure instead, so this value only affects display.
		/// </summary>
		private byte _selectedCard_VIZ_ONLY;

		/// <summary>
		/// Input last handed to ApplyInput; Update acts on it, and replaces it with an empty Input
		/// once the session has results.
		/// </summary>
		private Input _gameInput;

		private InputManager _inputManager;
		private ControllerStrategy _controllerStrategy;
		private KeyboardStrategy _keyboardStrategy;
		/// <summary>
		/// Display history: CollectInputs moves the current copy into the last one before writing
		/// the current one, so the pair is always one frame apart.
		/// </summary>
		private Input _lastFrameInput_VIZ_ONLY;
		private Input _currentFrameInput_VIZ_ONLY;

		[XmlIgnore]
		public FInt StandardInputTime = FInt.Create(1d);

		/// <summary>
		/// Looked up by player index on every access, so it follows the world's current faction
		/// list.
		/// </summary>
		private Faction _faction
		{
			get
			{
				return _session.World.Factions[_playerIndex];
			}
		}
		#endregion

		//-------------------------------------------------------------------------
		#region Input Getting
		// Returns the card that is currently selected in the input display view.
		// Selecting a card does not actually build that card, so this is only
		// useful for the purposes related to rendering the UI
		public StructureData GetSelectedStructure_VIZ_ONLY()
		{
			// Uses the build index from the latest collected frame, not _selectedCard_VIZ_ONLY.
			return _faction.Deck.GetCard(_currentFrameInput_VIZ_ONLY.BuildStructure);
		}

		public Input GetCurrentFrameInput_VIZ_ONLY() { return _currentFrameInput_VIZ_ONLY; }
		public Input GetLastFrameInput_VIZ_ONLY() { return _lastFrameInput_VIZ_ONLY; }
		#endregion

		//-------------------------------------------------------------------------
		#region PlayerSetters / Constructor
		public FactionInput(InputManager input, Session session, int playerIndex)
		{
			_inputManager = input;
			_session = session;
			_playerIndex = playerIndex;

			// Both strategies share the session and input manager; CollectInputs decides each
			// frame which of them runs.
			_controllerStrategy = new ControllerStrategy(_session, _inputManager);
			_keyboardStrategy = new KeyboardStrategy(_session, _inputManager);
		}

		public void SelectCard(byte cardIndex)
		{
			_selectedCard_VIZ_ONLY = cardIndex;
		}

		public byte GetSelectedStructureIndex()
		{
			return _selectedCard_VIZ_ONLY;
		}
		#endregion

		//-------------------------------------------------------------------------
		#region Functions
		public void Surrender()
		{
			_surrendered = true;
		}

		public bool IsSurrendering()
		{
			return _surrendered;
		}

		public Input GetInput()
		{
			return _gameInput;
		}

		/// <summary>
		/// The text key named after the enum type and member, e.g. BuildResponse_NeedFood; null
		/// when no such key exists.
		/// </summary>
		private static LocString? GetEnum<T>(T value) where T : struct, Enum
		{
			// A failed parse returns null, which callers replace with LocString.MissingString.
			LocString text;
			return Enum.TryParse(typeof(T).Name + "_" + value, out text) ? text : (LocString?)null;
		}

		public void ClearCurrentInputs()
		{
			// Only the current display frame is emptied; the last-frame copy keeps its value.
			_currentFrameInput_VIZ_ONLY = new Input();
		}

		/// <summary>
		/// Action flags from the devices are only ever set to true here, never cleared, so flags
		/// already present in inputThisFrame survive. Position, build, sell and thrust are
		/// overwritten outright.
		/// </summary>
		public void CollectInputs(int playerIndex, int gamepadIndex, ref ComplexInput inputThisFrame, bool firstTime)
		{
			// After the match has results, no input is gathered and the display frame is emptied.
			if (_session.Results != null)
			{
				ClearCurrentInputs();
				return;
			}

			// The history shifts before the surrender early return, so the last frame stays one
			// step behind on that path as well.
			_lastFrameInput_VIZ_ONLY = _currentFrameInput_VIZ_ONLY;

			// Surrender override
			if (_surrendered)
			{
				// A surrendering faction adds only the surrender flag to what inputThisFrame
				// already holds; no device is read.
				inputThisFrame.Input.SetAction(Input.ActionType.eSurrender, true);
				_currentFrameInput_VIZ_ONLY = inputThisFrame.Input;
				return;
			}

			Input controllerInput = new Input();
			Input kbmInput = new Input();

			// The keyboard is read only for the gamepad slot that GameInputManager assigns to the
			// keyboard player.
			if (Singleton<GameInputManager>.Use.KeyboardPlayerIndex == gamepadIndex)
			{
				_keyboardStrategy.CollectInputs(playerIndex, gamepadIndex, ref kbmInput);
			}

			// A disconnected pad leaves controllerInput as a fresh empty Input.
			if (_inputManager.GamePadStates[gamepadIndex].IsConnected)
			{
				_controllerStrategy.CollectInputs(playerIndex, gamepadIndex, ref controllerInput);
			}

			// In every other slot, controllerInput stays exactly as the pad produced it.
			if (Singleton<GameInputManager>.Use.KeyboardPlayerIndex == gamepadIndex)
			{
				if (_inputManager.GamePadStates[gamepadIndex].IsConnected)
				{
					// If the controller is connected, combine both inputs.
					// This makes it so the player can have both keyboard and
					// controller connected for different actions.
					controllerInput = CombineInputs(controllerInput, kbmInput);
				}
				else
				{
					// Otherwise use whatever input we got from the keyboard
					controllerInput = kbmInput;
				}
			}

			// Read inputs from combined user-specified inputs
			foreach (Input.ActionType action in Enum.GetValues(typeof(Input.ActionType)))
			{
				bool actionSet = controllerInput.GetAction(action);
				if (actionSet)
				{
					inputThisFrame.Input.SetAction(action, actionSet);
				}
			}

			// Non-action inputs (special cases)
			inputThisFrame.Input.PositionX = controllerInput.PositionX;
			inputThisFrame.Input.PositionZ = controllerInput.PositionZ;
			inputThisFrame.Input.BuildStructure = controllerInput.BuildStructure;
			inputThisFrame.Input.SellEntity = controllerInput.SellEntity;
			inputThisFrame.Input.DesiredThrust = controllerInput.DesiredThrust;

			// Taken after every field is written, so the visuals match what is sent this frame.
			_currentFrameInput_VIZ_ONLY = inputThisFrame.Input;

			// Animation, voice-over and camera all follow the display input, but only while the
			// faction has a commander.
			if (_faction.Commander != null)
			{
				_faction.Commander.UpdateAnimationsFromVizInputs(_currentFrameInput_VIZ_ONLY);

				if ((_faction.Commander.VoiceOver as ActorVOCommander) != null)
				{
					(_faction.Commander.VoiceOver as ActorVOCommander).UpdateAudioFromVizInputs(_currentFrameInput_VIZ_ONLY);
				}

				_faction.Camera.UpdateFromVizInputs(_currentFrameInput_VIZ_ONLY);
			}
		}

		/// <summary>
		/// Each action flag is the OR of both devices. Position, build and sell come only from
		/// keyboard/mouse. Thrust comes from the controller unless its thrust is zero; for example,
		/// a zero controller thrust with a nonzero key thrust gives the key thrust.
		/// </summary>
		private Input CombineInputs(Input controller, Input kbm)
		{
			Input combined = new Input();

			// Combine the inputs from the controller and Keyboard/Mouse, in case the player wants to use both.
			foreach (Input.ActionType action in Enum.GetValues(typeof(Input.ActionType)))
			{
				bool combinedInput = false;
				combinedInput = controller.GetAction(action);

				combinedInput |= kbm.GetAction(action);

				combined.SetAction(action, combinedInput);
			}

			// Non-action inputs (special cases)
			combined.PositionX = kbm.PositionX;
			combined.PositionZ = kbm.PositionZ;
			combined.BuildStructure = kbm.BuildStructure;
			combined.SellEntity = kbm.SellEntity;

			if(!controller.DesiredThrust.Equals(ShortVector2.Zero))
				combined.DesiredThrust = controller.DesiredThrust;
			else
				combined.DesiredThrust = kbm.DesiredThrust;


			return combined;
		}

		public void ApplyInput(Input gameInput)
		{
			_gameInput = gameInput;
		}

		/// <summary>
		/// Acts on the stored input once per step. The surrender flag kills the faction. While the
		/// commander can take orders, selling or building is handled and the input goes to the
		/// army. Burrow-home handling runs afterwards whether or not orders are possible.
		/// </summary>
		public void Update()
		{
			// Once results exist, the stored input is reset and nothing is applied.
			if (_session.Results != null)
			{
				_gameInput = new Input();
				ClearCurrentInputs();
				return;
			}
			

			// Die is called on every Update whose applied input carries the surrender flag.
			if (_gameInput.GetAction(Input.ActionType.eSurrender))
			{
				_faction.Die();
			}

			// For non-local factions, the card selection is copied from the applied input's build
			// index.
			if (!_faction.IsLocal)
			{
				_faction.FactionInputController.SelectCard(_gameInput.BuildStructure);
			}

			StructureData structureToBuild = null;
			// Cleared every step, and set again below only while the commander is pushing a
			// structure.
			_faction.StructureToBeSold = null;
			FPoint position = _gameInput.GetPosition(_session.World);
			Point2 point = new Point2(position);
			Actor actor = _faction.Commander;

			Army army = _session.World.Factions[_playerIndex].Army;

			if (actor != null)
			{
				if (_faction.Commander.CanIssueOrders())
				{
					if (Point2.TileDistance(point, _faction.Commander.GridPosition) > 3)
					{
						point = _faction.Commander.GridPosition;
					}

					if (_faction.Commander.CurrentlyPushedStructure != null)
					{
						_faction.StructureToBeSold = _faction.Commander.CurrentlyPushedStructure;
					}

					// When both flags are set, selling takes priority over building. Selling needs
					// an entity that exists, belongs to this faction and passes CanSell; an
					// unknown id leaves entity null, so nothing is sold.
					if (_gameInput.GetAction(Input.ActionType.eSellStructure))
					{
						Entity entity;

						_session.World.EntitiesById.TryGetValue(_gameInput.SellEntity, out entity);

						Buildable buildable = entity as Buildable;

						if (buildable != null && buildable.Faction == _faction && buildable.CanSell())
						{
							army.Sell(buildable);
						}
					}
					// Handle this player's input
					else if (_gameInput.GetAction(Input.ActionType.eBuildStructure))
					{
						// The build action uses the nearest interactive object if there is one, so
						// nothing is built that step.
						if (_faction.ClosestInteractive != null)
						{
							_faction.ClosestInteractive.Interact(_faction.Commander);
						}
						else if (!_session.World.Script.BuildingAllowed)
						{
							// When the world script forbids building, the commander barks the
							// NotAllowed response.
							_faction.Commander.VoiceOver.Speak(
								GetEnum<Army.BuildResponse>(Army.BuildResponse.NotAllowed) ?? LocString.MissingString,
								DialogType.CommanderBarkError);
						}
						else
						{
							// The card is picked by the input's build index. GetBuildPosition and
							// GetBuildStructure may change both the point and the structure; a
							// null structure skips the build.
							structureToBuild = _faction.Deck.GetCard(_gameInput.BuildStructure);
							Point2 buildPoint = _faction.Army.GetBuildPosition(position, structureToBuild);
							army.GetBuildStructure(ref buildPoint, ref structureToBuild);

							if (structureToBuild != null)
							{
								int response = army.CanBuild(structureToBuild, buildPoint, true);
								// If HasOnly accepts the response against Valid|Queue, a response
								// exactly equal to Queue builds in queued mode and enqueues the
								// structure. Any other accepted response builds at once.
								if (response.HasOnly((Army.BuildResponse.Valid | Army.BuildResponse.Queue)))
								{
									if (response == (int)Army.BuildResponse.Queue)
									{
										Structure structure = army.Build(structureToBuild, buildPoint, true);
										_session.World.Factions[_playerIndex].Army.BuildQueue.Enqueue(structure);
									}
									else
									{
										Structure structure = army.Build(structureToBuild, buildPoint, false);
									}
								}
								else
								{
									structureToBuild = null;
									if (_faction.IsLocal)
									{
										// response & -response keeps only the lowest set bit, so
										// exactly one reason is spoken; for example, response 12
										// (bits 4 and 8) gives 4. The reason is spoken only to a
										// local faction.
										LocString responseString =
											GetEnum<Army.BuildResponse>((Army.BuildResponse)(response & -response)) ?? LocString.MissingString;
										_faction.Commander.VoiceOver.Speak(responseString, DialogType.CommanderBarkError);
									}
								}
							}
						}
					}

					FPoint thrustTarget = _faction.Commander.Thrust;
					thrustTarget.NormalizeXZ();
					thrustTarget += _faction.Commander.WorldPosition;

					// The army gets the full input only while the commander can take orders;
					// otherwise it gets UpdateInactive.
					_session.World.Factions[_playerIndex].Army.ApplyInput(_gameInput);
				}
				else
				{
					_session.World.Factions[_playerIndex].Army.UpdateInactive();
				}

				// Once the burrow timer has run out, the build action leaves the burrow, but only
				// if RemoveTimer is also done. The warp actions jump to the previous or next HQ,
				// searched from the actor's tile with its coordinates truncated.
				if (actor.IsPostureActive(PostureType.BURROW_HOME))
				{
					if (actor.BurrowHomeTimer <= 0)
					{
						if (actor.RemoveTimer <= 0 && _gameInput.GetAction(Input.ActionType.eBuildStructure))
						{
							actor.TransitionPosture(PostureType.BURROW_HOME, false);
						}

						FPoint sourcePosition = actor.WorldPosition;
						Point2 sourcePoint = new Point2((int)(sourcePosition.X), (int)(sourcePosition.Z));

						if (_gameInput.GetAction(Input.ActionType.eWarpHomeLeft))
						{
							Structure previousHQ = army.GetNextHQ(sourcePoint, false);
							if (previousHQ != null)
							{
								// Places the actor at the HQ tile's centre (half a tile in) plus
								// the HQ's spawn offset, at the ground elevation of that tile.
								actor.WorldPosition = new FPoint(previousHQ.GridPosition.X + FIntConst.OneHalf + previousHQ.SpawnOffset.X,
									_session.World.GetElevation(previousHQ.GridPosition),
									previousHQ.GridPosition.Z + FIntConst.OneHalf + previousHQ.SpawnOffset.Z);
								return;
							}
						}
						else if (_gameInput.GetAction(Input.ActionType.eWarpHomeRight))
						{
							Structure nextHQ = army.GetNextHQ(sourcePoint, true);
							if (nextHQ != null)
							{
								actor.WorldPosition = new FPoint(nextHQ.GridPosition.X + FIntConst.OneHalf + nextHQ.SpawnOffset.X,
									_session.World.GetElevation(nextHQ.GridPosition),
									nextHQ.GridPosition.Z + FIntConst.OneHalf + nextHQ.SpawnOffset.Z);
							}
						}
					}
				}
				else if (_gameInput.GetAction(Input.ActionType.eWarpHome))
				{
					// A blocked burrow is announced only to the local player; otherwise the burrow
					// posture starts with cause BURROW.
					if (!_faction.Commander.CanBurrowHome())
					{
						if (_faction.IsLocal)
						{
							_faction.Commander.VoiceOver.Speak(LocString.BurrowResponse_Blocked, DialogType.CommanderBarkError);
						}
					}
					else
					{
						_faction.Commander.TransitionPosture(PostureType.BURROW_HOME, true);
						_faction.Commander.BurrowCause = BurrowType.BURROW;
					}
				}
				else if (!_faction.Commander.IsPostureInactive(PostureType.BURROW_HOME))
				{
					// Without the warp action, any burrow posture that is not inactive is turned
					// off.
					_faction.Commander.TransitionPosture(PostureType.BURROW_HOME, false);
				}

			}

		}
		#endregion
	}
}
