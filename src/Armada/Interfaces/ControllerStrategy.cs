/*
 * Turns one player's gamepad state into that player's faction's Input record for the frame.
 * CollectInputs first copies the selected structure index and the commander's draw position, and
 * these are filled in even when the session is not accepting input. It then returns early if input
 * is blocked. Otherwise it records the structure to sell, the left or right warp-home choice while
 * burrowing, thrust from CalculateDesiredThrust, and the button actions.
 */
using System;
using ArmadaData;
using NuclearWinter.Input;
using Microsoft.Xna.Framework;
using static ArmadaData.Bindings;

namespace Armada.Interfaces
{
    public class ControllerStrategy : InputStrategy
    {
        public ControllerStrategy(Session session, InputManager inputManager) : base(session, inputManager) {
            
        }

        public override void CollectInputs(int playerIndex, int gamepadIndex, ref Input inputThisFrame) {
            Faction fac = _session.World.Factions[playerIndex];

            Actor actor = fac.Commander;
            inputThisFrame.BuildStructure = fac.FactionInputController.GetSelectedStructureIndex();
            if (actor != null) {
                inputThisFrame.SetPosition(actor.DrawPosition, actor.World);
            }

            if (!_session.GetAcceptInput()) {
                return;
            }

            Buildable sellStructure = _session.World.Factions[playerIndex].Army.GetSellStructure();
            if (sellStructure != null) {
                inputThisFrame.SellEntity = sellStructure.EntityId;
            }

            if (actor != null && actor.IsPostureActive(PostureType.BURROW_HOME)) {
                if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.MoveLeft, gamepadIndex) ||
                    Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.MoveLeftAlt, gamepadIndex)) {
                    inputThisFrame.SetAction(Input.ActionType.eWarpHomeLeft);
                }
                if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.MoveRight, gamepadIndex) ||
                     Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.MoveRightAlt, gamepadIndex)) {
                    inputThisFrame.SetAction(Input.ActionType.eWarpHomeRight);
                }
            }

            Camera camera = fac.Camera;
            if (camera != null) {
                inputThisFrame.DesiredThrust = CalculateDesiredThrust(gamepadIndex, camera);
            }

            if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.BuildStructure, gamepadIndex)) {
                inputThisFrame.SetAction(Input.ActionType.eBuildStructure);
            }
            // The sell action needs both the button press and the world script allowing selling;
            // the sell target itself was already recorded above.
            if (Singleton<GameInputManager>.Use.WasActionJustPressed(GameActions.SellStructure, gamepadIndex) && _session.World.Script.SellingAllowed) {
                inputThisFrame.SetAction(Input.ActionType.eSellStructure);
            }
            // Warp home and the rally groups use IsActionPressed, so they are set on every frame
            // the button is held, unlike the just-pressed checks above.
            if (Singleton<GameInputManager>.Use.IsActionPressed(GameActions.WarpHome, gamepadIndex)) {
                inputThisFrame.SetAction(Input.ActionType.eWarpHome);
                // This runs after the thrust was computed, so when burrowing is allowed, holding
                // warp home replaces any stick thrust with a zero vector.
                if (_session.World.Script.BurrowingAllowed)
                    inputThisFrame.DesiredThrust = new ShortVector2();
            }
            if (Singleton<GameInputManager>.Use.IsActionPressed(GameActions.RallyGroup1, gamepadIndex)) {
                inputThisFrame.SetAction(Input.ActionType.eRallyGroup1);
            }
            if (Singleton<GameInputManager>.Use.IsActionPressed(GameActions.RallyGroup2, gamepadIndex)) {
                inputThisFrame.SetAction(Input.ActionType.eRallyGroup2);
            }
        }

        private ShortVector2 CalculateDesiredThrust(int gamepadIndex, Camera camera) {
            Vector2 stick = new Vector2();
            stick = _inputManager.GamePadStates[gamepadIndex].ThumbSticks.Left;
            stick.Y = -stick.Y;
            // Clamps the stick to unit length so a diagonal is no stronger than a straight push;
            // for example (1, 1) has squared length 2 and becomes about (0.707, 0.707).
            if (stick.LengthSquared() > 1f) {
                stick.Normalize();
            }
            // With Y flipped, pushing the stick up adds a positive camera.Forward term. The
            // vertical component is dropped below, so thrust stays on the X/Z plane, converted
            // through double to FInt.
            Vector3 direction = -camera.Forward * stick.Y - camera.Right * stick.X;
            return new ShortVector2(FPoint.Create((FInt) (double) direction.X, (FInt) 0, (FInt) (double) direction.Z));
        }
    }
}
