/*
 * Builds one player's per-frame Input from keyboard, mouse and gamepad bindings through
 * GameInputManager. CollectInputs records the commander's position and selected structure for
 * every faction that has a commander. Only while the session accepts input does it add warp,
 * rally, build, sell and movement actions. CalculateDesiredThrust turns held direction keys into a
 * thrust rotated by the camera's yaw.
 */
using NuclearWinter.Input;
using System;
using ArmadaData;
using static ArmadaData.Bindings;
using Armada.Interfaces;
using Microsoft.Xna.Framework;

namespace Armada {
  public class KeyboardStrategy : InputStrategy {
    public KeyboardStrategy(Session session, InputManager inputManager) : base(session, inputManager) {
    }

    public override void CollectInputs(int playerIndex, int gamepadIndex, ref Input inputThisFrame) {
      var faction = _session.World.Factions[playerIndex];
      var commander = faction.Commander;

      // A faction without a commander contributes nothing this frame.
      if (commander == null) {
        return;
      }
      
      // Set before the accept-input check, so position and build selection are reported even while
      // input is blocked.
      inputThisFrame.SetPosition(commander.DrawPosition, commander.World);
      inputThisFrame.BuildStructure = faction.FactionInputController.GetSelectedStructureIndex();

      if (!_session.GetAcceptInput()) {
        return;
      }

      // While burrowed at home, a fresh left or right press becomes a warp to the neighbouring
      // home. These checks use gamepadIndex, unlike the rest, which use the keyboard owner's
      // index.
      if (commander != null && commander.IsPostureActive(PostureType.BURROW_HOME)) {
        if (GameInputManager.Use.WasActionJustPressed(GameActions.MoveLeft, gamepadIndex) || GameInputManager.Use.WasActionJustPressed(GameActions.MoveLeftAlt, gamepadIndex)) {
          inputThisFrame.SetAction(Input.ActionType.eWarpHomeLeft, true);
        }

        if (GameInputManager.Use.WasActionJustPressed(GameActions.MoveRight, gamepadIndex) || GameInputManager.Use.WasActionJustPressed(GameActions.MoveRightAlt, gamepadIndex)) {
          inputThisFrame.SetAction(Input.ActionType.eWarpHomeRight, true);
        }
      }

      if (GameInputManager.Use.IsActionPressed(GameActions.RallyGroup2, GameInputManager.Use.KeyboardPlayerIndex)) {
        inputThisFrame.SetAction(Input.ActionType.eRallyGroup2, true);
      }
      if (GameInputManager.Use.IsActionPressed(GameActions.RallyGroup1, GameInputManager.Use.KeyboardPlayerIndex)) {
        inputThisFrame.SetAction(Input.ActionType.eRallyGroup1, true);
      }



      // SellEntity is left untouched when there is nothing to sell.
      Buildable sellStructure = _session.World.Factions[playerIndex].Army.GetSellStructure();
      if (sellStructure != null) {
        inputThisFrame.SellEntity = sellStructure.EntityId;
      }

      var camera = faction.Camera;
      if (camera != null) {
        inputThisFrame.DesiredThrust = CalculateDesiredThrust(commander, camera);
      }


      if (GameInputManager.Use.WasActionJustPressed(GameActions.BuildStructure, GameInputManager.Use.KeyboardPlayerIndex)) {
        inputThisFrame.SetAction(Input.ActionType.eBuildStructure, true);
      }
      if (GameInputManager.Use.WasActionJustPressed(GameActions.SellStructure, GameInputManager.Use.KeyboardPlayerIndex) && _session.World.Script.SellingAllowed) {
        inputThisFrame.SetAction(Input.ActionType.eSellStructure, true);
      }

      // Checked as held, not edge-triggered. When burrowing is allowed this zeroes the thrust
      // computed above, so it has to stay after the thrust assignment.
      if (GameInputManager.Use.IsActionPressed(GameActions.WarpHome, GameInputManager.Use.KeyboardPlayerIndex)) {
        inputThisFrame.SetAction(Input.ActionType.eWarpHome, true);
        if (_session.World.Script.BurrowingAllowed)
        { 
          inputThisFrame.DesiredThrust = default(ShortVector2);
        }
      }
    }

    private ShortVector2 CalculateDesiredThrust(Actor commander, Camera camera) {
      var newMoveGoal = Vector2.Zero;

      // Later checks override earlier ones: holding Up and Down gives Y = 1, and holding Left and
      // Right gives X = 1.
      if (GameInputManager.Use.IsActionPressed(GameActions.MoveUp, GameInputManager.Use.KeyboardPlayerIndex) || GameInputManager.Use.IsActionPressed(GameActions.MoveUpAlt, GameInputManager.Use.KeyboardPlayerIndex)) {
        newMoveGoal.Y = -1;
      }
      if (GameInputManager.Use.IsActionPressed(GameActions.MoveDown, GameInputManager.Use.KeyboardPlayerIndex) || GameInputManager.Use.IsActionPressed(GameActions.MoveDownAlt, GameInputManager.Use.KeyboardPlayerIndex)) {
        newMoveGoal.Y = 1;
      }

      if (GameInputManager.Use.IsActionPressed(GameActions.MoveLeft, GameInputManager.Use.KeyboardPlayerIndex) || GameInputManager.Use.IsActionPressed(GameActions.MoveLeftAlt, GameInputManager.Use.KeyboardPlayerIndex)) {
        newMoveGoal.X = -1;
      }
      if (GameInputManager.Use.IsActionPressed(GameActions.MoveRight, GameInputManager.Use.KeyboardPlayerIndex) || GameInputManager.Use.IsActionPressed(GameActions.MoveRightAlt, GameInputManager.Use.KeyboardPlayerIndex)) {
        newMoveGoal.X = 1;
      }

      // A diagonal has length squared 2 and is scaled to about 0.707 per axis, so it moves no
      // faster than a straight input.
      if (newMoveGoal.LengthSquared() > 1f) {
        newMoveGoal.Normalize();
      }

      // Yaw is in degrees and is converted to radians. With yaw 0 and only Up held, newMoveGoal is
      // (0, -1), so the goal becomes (-1, 0, 0).
      var angle = Math.PI * (float)camera.GetData().Yaw / 180f;
      var newGoal = new Vector3((float)(Math.Cos(angle) * (newMoveGoal.Y + newMoveGoal.X)), 0, (float)(Math.Sin(angle) * (newMoveGoal.Y - newMoveGoal.X)));
      
      // The goal is converted to fixed point with Y forced to 0 before it is packed into a
      // ShortVector2.
      return new ShortVector2(FPoint.Create((FInt)(double)newGoal.X, (FInt)0, (FInt)(double)newGoal.Z));
    }
  }
}
