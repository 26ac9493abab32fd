/*
 * Fills one frame's Input for a faction's commander from keyboard and mouse bindings queried
 * through GameInputManager. Position and selected structure are always copied. The remaining
 * fields are set only while the session accepts input: warp-home left/right, rally groups, sell
 * target, camera-relative thrust, build, sell and warp home. Most queries use the keyboard player
 * index rather than the gamepadIndex argument; only the warp-home left/right checks use
 * gamepadIndex.
 */
using System;
using ArmadaData;
using ArmadaData.Bindings;
using Armada.Interfaces;
using NuclearWinter.Input;
using Microsoft.Xna.Framework;

namespace Armada
{

    /// <summary>
    /// Collects input from a keyboard
    /// </summary>
    public class KeyboardStrategy : InputStrategy
    {
        /// <summary>
        /// Keyboard strategy constructor initializes the default input maps for each type of input
        /// </summary>
        public KeyboardStrategy(Session session, InputManager inputManager) : base(session, inputManager)
        {
        }

        /// <summary>
        /// Collects input from all player inputs
        /// </summary>
        /// <param name="playerIndex">The index of the player to get input for</param>
        /// <param name="gamepadIndex">The index of the gamepad intended to retrieve input from. Can be overriden from within strategy.</param>
        /// <param name="inputThisFrame">The player input for this frame</param>
        /// <returns>An updated inputThisFrame for the specified player</returns>
        public override void CollectInputs(int playerIndex, int gamepadIndex, ref Input inputThisFrame)
        {
            // With no commander the method returns before touching inputThisFrame.
            Faction faction = _session.World.Factions[playerIndex];
            Actor commander = faction.Commander;
            if (commander == null)
            {
                return;
            }

            // Both fields are set even on frames when the session rejects input.
            inputThisFrame.SetPosition(commander.DrawPosition, commander.World);
            inputThisFrame.BuildStructure = faction.FactionInputController.GetSelectedStructureIndex();

            //if the commander has posture portal close then warping is allowed
            if (_session.GetAcceptInput())
            {
                if (commander != null && commander.IsPostureActive(PostureType.BURROW_HOME))
                {
                    // The same move bindings also feed thrust through CalculateDesiredThrust, so
                    // one frame can carry both a warp-home direction and thrust. Because
                    // gamepadIndex is used here, a connected gamepad that is not the keyboard
                    // player's sees only its own button.
                    if (GameInputManager.Use.WasActionJustPressed(GameActions.MoveLeft, gamepadIndex) ||
                        GameInputManager.Use.WasActionJustPressed(GameActions.MoveLeftAlt, gamepadIndex))
                    {
                        inputThisFrame.SetAction(Input.ActionType.eWarpHomeLeft, true);
                    }
                    if (GameInputManager.Use.WasActionJustPressed(GameActions.MoveRight, gamepadIndex) ||
                        GameInputManager.Use.WasActionJustPressed(GameActions.MoveRightAlt, gamepadIndex))
                    {
                        inputThisFrame.SetAction(Input.ActionType.eWarpHomeRight, true);
                    }
                }
                // IsActionPressed reports a held binding, so the rally action repeats on every
                // frame the binding stays down.
                if (GameInputManager.Use.IsActionPressed(GameActions.RallyGroup2, GameInputManager.Use.KeyboardPlayerIndex))
                {
                    inputThisFrame.SetAction(Input.ActionType.eRallyGroup2, true);
                }
                if (GameInputManager.Use.IsActionPressed(GameActions.RallyGroup1, GameInputManager.Use.KeyboardPlayerIndex))
                {
                    inputThisFrame.SetAction(Input.ActionType.eRallyGroup1, true);
                }

                // The sell target is copied whether or not the sell action is pressed. With no
                // sell structure, SellEntity keeps its earlier value.
                Buildable sellStructure = _session.World.Factions[playerIndex].Army.GetSellStructure();
                if(sellStructure != null){
                    inputThisFrame.SellEntity = sellStructure.EntityId;
                }

                //Camera control of commander controls.
                Camera camera = faction.Camera;
                if (camera != null)
                {
                    // Without a camera, DesiredThrust is left as it was.
                    inputThisFrame.DesiredThrust = CalculateDesiredThrust(commander, camera);
                }

                //Building/Selling
                if (GameInputManager.Use.WasActionJustPressed(GameActions.BuildStructure, GameInputManager.Use.KeyboardPlayerIndex))
                {
                    inputThisFrame.SetAction(Input.ActionType.eBuildStructure, true);
                }
                // The sell action also needs the script to allow selling. Build has no such gate
                // here.
                if (GameInputManager.Use.WasActionJustPressed(GameActions.SellStructure, GameInputManager.Use.KeyboardPlayerIndex) && _session.World.Script.SellingAllowed)
                {
                    inputThisFrame.SetAction(Input.ActionType.eSellStructure, true);
                }

                //Jumping!
                if (GameInputManager.Use.IsActionPressed(GameActions.WarpHome, GameInputManager.Use.KeyboardPlayerIndex))
                {
                    inputThisFrame.SetAction(Input.ActionType.eWarpHome, true);
                    if (_session.World.Script.BurrowingAllowed)
                    {
                        // This runs after the thrust step, so holding warp home zeroes movement
                        // when burrowing is allowed.
                        inputThisFrame.DesiredThrust = default(ShortVector2);
                    }
                }
            }
        }

        private ShortVector2 CalculateDesiredThrust(Actor commander, Camera camera)
        {
            Vector2 directionalVector = Vector2.Zero;

            // Later checks override earlier ones: holding up and down gives Y = 1, and holding
            // left and right gives X = 1.
            if (GameInputManager.Use.IsActionPressed(GameActions.MoveUp, GameInputManager.Use.KeyboardPlayerIndex) ||
                GameInputManager.Use.IsActionPressed(GameActions.MoveUpAlt, GameInputManager.Use.KeyboardPlayerIndex))
                directionalVector.Y = -1;
            if (GameInputManager.Use.IsActionPressed(GameActions.MoveDown, GameInputManager.Use.KeyboardPlayerIndex) ||
                GameInputManager.Use.IsActionPressed(GameActions.MoveDownAlt, GameInputManager.Use.KeyboardPlayerIndex))
                directionalVector.Y = 1;
            if (GameInputManager.Use.IsActionPressed(GameActions.MoveLeft, GameInputManager.Use.KeyboardPlayerIndex) ||
                GameInputManager.Use.IsActionPressed(GameActions.MoveLeftAlt, GameInputManager.Use.KeyboardPlayerIndex))
                directionalVector.X = -1;
            if (GameInputManager.Use.IsActionPressed(GameActions.MoveRight, GameInputManager.Use.KeyboardPlayerIndex) ||
                GameInputManager.Use.IsActionPressed(GameActions.MoveRightAlt, GameInputManager.Use.KeyboardPlayerIndex))
                directionalVector.X = 1;

            // Only diagonals exceed length 1. For example, (1, -1) has squared length 2 and
            // becomes about (0.707, -0.707).
            if (directionalVector.LengthSquared() > 1.0f)
            {
                directionalVector.Normalize();
            }

            //calculate the vector as it relates to the camera angle.
            double camAngle = (Math.PI * ((float)camera.GetData().Yaw) / 180.0);
            // With yaw 0 and only right held (X=1, Y=0), this gives (1, 0, 0); with up held
            // (Y=-1), it gives (0, 0, -1).
            var input3d = new Vector3(
                (float)(Math.Cos(camAngle) * directionalVector.X + Math.Sin(camAngle) * directionalVector.Y), 
                0.0f, 
                (float)(Math.Cos(camAngle) * directionalVector.Y - Math.Sin(camAngle) * directionalVector.X));

            // The Y of input3d is dropped and X and Z are passed on. With yaw 90 and only right
            // held, camAngle is π/2, which gives X = 0 and Z = -1.
            return new ShortVector2(FPoint.Create((double)input3d.X, 0, (double)input3d.Z));
        }
    }
}
