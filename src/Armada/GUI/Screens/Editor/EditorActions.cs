/*
 * Keeps the editor's undo and redo history as two stacks of action batches, all run against the
 * controller's session. A new command or batch is applied at once, pushed onto the undo stack, and
 * clears the redo stack. Undo reverses a batch's actions last to first and Redo reapplies them
 * first to last, moving the batch between the stacks. Most nested actions record the prior state
 * they need in Apply, so their Undo assumes Apply ran first. Only new commands call the
 * controller's OnAction; Undo and Redo do not.
 */
using ArmadaData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada.GUI.Screens.Editor
{
    public class EditorActions
    {
        /// <summary>
        /// Implementations record whatever prior state Undo needs while Apply runs, because the
        /// stacks hold only the action objects.
        /// </summary>
        public interface Action
        {
            void Apply(Session session);
            void Undo(Session session);
        }

        EditorController _controller;
        /// <summary>
        /// Each entry is one batch, undone or redone as a single step.
        /// </summary>
        Stack<IEnumerable<Action>> _undoStack;
        Stack<IEnumerable<Action>> _redoStack;

        public EditorActions(EditorController controller)
        {
            _controller = controller;
            _undoStack = new Stack<IEnumerable<Action>>();
            _redoStack = new Stack<IEnumerable<Action>>();
        }

        public void ApplyCommand( Action action )
        {
            action.Apply(_controller.Session);

            _undoStack.Push(new List<Action> { action });
            // A fresh edit makes the redone future stale, so redo history is dropped.
            _redoStack.Clear();
            _controller.OnAction();
        }

        public void ApplyCommand(IEnumerable<Action> commands)
        {
            // An empty batch is ignored rather than pushed, so every undo step has at least one
            // action.
            if (commands.Count() == 0)
                return;

            foreach (var c in commands)
                c.Apply(_controller.Session);

            _undoStack.Push(commands);
            _redoStack.Clear();
            _controller.OnAction();
        }

        public bool Undo( )
        {
            if( _undoStack.Count == 0 )
                return false;

            // The batch is materialized to a list so it can be walked backward; for actions A, B,
            // C the order is C, B, A, so later changes built on earlier ones are unwound first.
            // This list is what goes to the redo stack.
            var stack = _undoStack.Pop().ToList();

            for (int i = stack.Count - 1; i >= 0; i--)
                stack[i].Undo(_controller.Session);

            _redoStack.Push(stack);

            return true;
        }

        public bool Redo()
        {
            if (_redoStack.Count == 0)
                return false;

            var commands = _redoStack.Pop();

            // Reapplying in original order lets each action record its prior state again before
            // changing it.
            foreach (var c in commands)
                c.Apply(_controller.Session);

            _undoStack.Push(commands);

            return true;
        }

        public class ActionSetElevation : Action
        {
            public Point2 Position;
            public int Elevation;
            int _oldElevation;

            public void Apply( Session session )
            {
                if (!session.World.IsInWorld(Position))
                    return;

                // The elevation is read just before it is overwritten, so Undo restores the value
                // from this exact Apply.
                _oldElevation = session.World.GetElevation(Position);
                SetElevation(session, Position, Elevation);
            }

            public void Undo( Session session )
            {
                SetElevation(session, Position, _oldElevation);
            }

            void SetElevation( Session session, Point2 gridPos, int elevation )
            {
                session.World.SetElevation(gridPos.X, gridPos.Z, elevation);
            }
        }

        public class ActionSetTerrain : Action
        {
            public Point2 Position;
            public TerrainData Terrain;
            TerrainData _oldTerrain;

            public void Apply( Session session )
            {
                if (!session.World.IsInWorld(Position))
                    return;

                // As with elevation, the old terrain is captured at apply time for Undo.
                _oldTerrain = session.World.GetTerrainData(Position.X, Position.Z);
                session.World.SetTerrain(Position, Terrain);
            }

            public void Undo(Session session)
            {
                session.World.SetTerrain(Position, _oldTerrain);
            }
        }

        public class ActionMoveEntity : Action
        {
            public FPoint Position;
            public DrawableEntity Entity;
            /// <summary>
            /// Unlike the other actions, the undo position is supplied by whoever builds the action
            /// and is not read from the entity.
            /// </summary>
            public FPoint UndoPosition;

            public void Apply(Session session)
            {
                Entity.WorldPosition = Position;
            }

            public void Undo(Session session)
            {
                Entity.WorldPosition = UndoPosition;
            }
        }

        public class ActionPaintActor : Action
        {
            public ActorData Data;
            public int FactionIndex;
            public FPoint Position;
            public bool Flip;
            Actor _entity;

            public void Apply( Session session )
            {
                // The world-space position is converted to a grid cell only for the bounds check;
                // the actor is created at the unsnapped position.
                if (!session.World.IsInWorld(session.World.GetGridPosition(Position)))
                    return;

                var actor = new Actor();
                actor.OnCreate(session.World, Data, FactionIndex, Position, null);
                session.World.AddAndRemoveEntities();

                if (Flip)
                    actor.Angle = (FInt)1;

                _entity = actor;
            }

            public void Undo(Session session)
            {
                // _entity stays null when Apply returned early outside the world, so Undo then
                // does nothing.
                if (_entity != null)
                    _entity.Remove();
            }
        }

        public class ActionPaintStructure : Action
        {
            public StructureData Data;
            public int FactionIndex;
            public Point2 Position;
            public bool Flip;
            Entity _entity;

            public void Apply(Session session)
            {
                if (!session.World.IsInWorld(Position))
                    return;

                var structure = new Structure();
                structure.OnCreate(session.World, Data, FactionIndex, Position, true);
                session.World.AddAndRemoveEntities();

                if (Flip)
                    structure.Angle = (FInt)1;

                // A newly painted farmland starts on its first construction-stage animation.
                if (Data.GetName() == "farmland")
                    structure.PlayAnimation("constructionStage0");

                _entity = structure;
            }

            public void Undo(Session session)
            {
                if (_entity != null)
                    _entity.Remove();
            }
        }

        public class ActionPaintDecor : Action
        {
            public FPoint WorldPosition;
            public int FactionIndex;
            public DecorData Data;
            public bool Flip;
            Decor _entity;

            public void Apply(Session session)
            {
                // The world position is snapped to a grid cell for the bounds check and creation.
                var gridPos = new Point2(WorldPosition);

                if (!session.World.IsInWorld(gridPos))
                    return;

                var decor = new Decor();
                decor.OnCreate(session.World, Data, -1, gridPos);
                session.World.AddAndRemoveEntities();

                // Next(10) yields 0 to 9, giving scales from 1.0 down to 0.82; for example 5 gives
                // 1 - 0.5 × 0.2 = 0.9. The draw comes from the session's random generator.
                decor.Scale = FIntConst.OneF - (FInt.Create(session.Random.Next(10)) / 10) * FInt.Create(0.2f);

                if (Data.CanFlipHorizontal && Flip)
                    decor.Angle = (FInt)1;

                // Reset world position after the grid snap.
                decor.WorldPosition = WorldPosition;

                _entity = decor;
            }

            public void Undo(Session session)
            {
                if (_entity != null)
                    _entity.Remove();
            }
        }

        public class ActionDeleteEntity : Action
        {
            public GameplayEntity Entity;

            public ActionDeleteEntity() { }

            /// <summary>
            /// Only the entity is stored; the session argument is not kept.
            /// </summary>
            public ActionDeleteEntity(Session session, GameplayEntity entity)
            {
                Entity = entity;
            }

            public void Apply(Session session)
            {
                Entity.Remove();
            }

            public void Undo(Session session)
            {
                Entity.Restore();
                // Assigning the position to itself runs the WorldPosition setter again after
                // Restore.
                Entity.WorldPosition = Entity.WorldPosition;
            }
        }
    }
}
