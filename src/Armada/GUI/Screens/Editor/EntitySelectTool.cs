/*
 * Picks, moves and adjusts single entities in the editor. GetSelection finds the actor, decor,
 * structure or mineral whose on-screen position is nearest the mouse; it is used both to highlight
 * on hover and to select on mouse down. Dragging moves the selected entity live while keeping its
 * height above the terrain, and releasing records one move action from the position saved at mouse
 * down. Key presses delete or flip the entity, set its height above the ground with the digit
 * keys, or shift sprite pivots with the arrow keys and save them.
 */
using System;
using ArmadaData;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Armada.GUI.Screens.Editor
{
	public class EntitySelectTool : EditorTool
	{
		/// <summary>
		/// World position of the mouse at mouse down; drag offsets are measured from here.
		/// </summary>
		private FPoint dragOrigin;
		/// <summary>
		/// Entity position at mouse down; it is the starting point of drag moves and the
		/// UndoPosition of move actions.
		/// </summary>
		private FPoint entityOrigin;
		/// <summary>
		/// True between mouse down and mouse up; decides whether the digit keys move the entity
		/// directly or through an action.
		/// </summary>
		private bool _isDragging;

		public override bool CanDrag
		{
			get
			{
				return true;
			}
		}

		public override void OnToolSelected()
		{
		}

		public override void OnToolDeselected()
		{
			_controller.SelectedEntity = null;
		}

		public override void OnMouseHover(FPoint worldPos)
		{
			base.OnMouseHover(worldPos);
			_controller.HighlightedEntity = GetSelection(worldPos);
		}

		public override void OnMouseDown(FPoint worldPos, int button)
		{
			base.OnMouseDown(worldPos, button);
			// Clicking where no entity is near selects null, which clears the selection.
			_controller.SelectedEntity = GetSelection(worldPos);
			_controller.HighlightedEntity = _controller.SelectedEntity;
			dragOrigin = worldPos;
			_isDragging = true;
			if (_controller.SelectedEntity != null)
			{
				entityOrigin = _controller.SelectedEntity.WorldPosition;
			}
		}

		public override void OnMouseUp(FPoint worldPos, int button)
		{
			_isDragging = false;
			if (_controller.SelectedEntity != null)
			{
				FPoint diff = worldPos - dragOrigin;
				worldPos = entityOrigin + diff;
				// Height above the ground is taken from the entity's current, dragged position, so
				// it is kept when moving onto a tile with another elevation; e.g. Y 4.5 over
				// elevation 4 lands at 6.5 on elevation 6.
				FInt entityHeightOffset = _controller.SelectedEntity.WorldPosition.Y - _world.GetElevation(new Point2(_controller.SelectedEntity.WorldPosition));
				if (_controller.SnapToGrid)
				{
					worldPos.X = (int)worldPos.X + FIntConst.OneHalf;
					worldPos.Z = (int)worldPos.Z + FIntConst.OneHalf;
				}
				worldPos = new FPoint(worldPos.X, _world.GetElevation(new Point2(worldPos)) + entityHeightOffset, worldPos.Z);

				// A click without movement records no action.
				if (entityOrigin != worldPos)
				{
					this._controller.Actions.ApplyCommand(
						new EditorActions.ActionMoveEntity
						{
							Entity = this._controller.SelectedEntity,
							Position = worldPos,
							UndoPosition = this.entityOrigin
						});
				}

				if (this._controller.SelectedEntity.Renderer != null)
				{
					// Restores the yellow highlight that OnMouseDrag cleared.
					this._controller.SelectedEntity.HighlightColor = Color.Yellow;
				}
			}
		}

		public override void OnMouseDrag(FPoint worldPos, int button)
		{
			base.OnMouseDrag(worldPos, button);
			_controller.HighlightedEntity = null;
			if (_controller.SelectedEntity != null)
			{
				FPoint diff = worldPos - dragOrigin;
				worldPos = entityOrigin + diff;
				FInt entityHeightOffset = _controller.SelectedEntity.WorldPosition.Y - _world.GetElevation(new Point2(_controller.SelectedEntity.WorldPosition));
				if (_controller.SnapToGrid)
				{
					worldPos.X = (int)worldPos.X + FIntConst.OneHalf;
					worldPos.Z = (int)worldPos.Z + FIntConst.OneHalf;
				}
				// The entity is moved directly here with no action; only OnMouseUp records the
				// move.
				_controller.SelectedEntity.WorldPosition = new FPoint(worldPos.X, _world.GetElevation(new Point2(worldPos)) + entityHeightOffset, worldPos.Z);
				if (_controller.SelectedEntity.Renderer != null)
				{
					_controller.SelectedEntity.HighlightColor = null;
				}
			}
		}

		private GameplayEntity GetSelection(FPoint worldPos)
		{
			GameplayEntity closestEntity = null;
			// Only entities within 20 screen units of the mouse qualify, compared as a squared
			// distance of 400.
			float bestDist = 20f * 20f;
			foreach (Entity entity in _world.Entities)
			{
				GameplayEntity simpleEntity = entity as GameplayEntity;
				if (simpleEntity is Actor ||
					 simpleEntity is Decor ||
					 simpleEntity is Structure ||
					 simpleEntity is Mineral)
				{
					Vector3 screenPos = _controller.WorldCamera.GetScreenPosition(simpleEntity.DrawPosition);

					// X and Z of the projected vector serve as the two screen axes; e.g. offsets
					// of 12 and 9 give 225, which is inside the limit.
					float dist = (float)(Math.Pow(screenPos.X - _controller.MouseScreenPosition.X, 2) + Math.Pow(screenPos.Z - _controller.MouseScreenPosition.Z, 2));

					if (dist < bestDist)
					{
						bestDist = dist;
						closestEntity = simpleEntity;
					}
				}
			}
			return closestEntity;
		}

		public override void OnKeyPress(Keys key)
		{
			GameplayEntity selected_entity = _controller.SelectedEntity;

			if (key == Keys.Delete && selected_entity != null)
			{
				this._controller.Actions.ApplyCommand(
					new EditorActions.ActionDeleteEntity
					{
						Entity = this._controller.SelectedEntity
					});
			}

			if (selected_entity != null)
			{
				if (key == Keys.F)
				{
					// F toggles between angle 0 and the mirrored angle 1.
					selected_entity.Angle = selected_entity.Angle == 0 ? 1 : 0;
				}
				for (int ay = 0; ay < 10; ay++)
				{
					// Values 48 to 57 are the Keys values of D0 to D9.
					if ((int)key == 48 + ay)
					{
						// Keys 1 to 9 give heights 0 to 8 above the terrain, and key 0 gives 9.
						int delta = ay - 1;
						if (ay == 0) delta = 9;

						FPoint worldPos = _controller.SelectedEntity.WorldPosition;
						worldPos = new FPoint(worldPos.X, _world.GetElevation(new Point2(worldPos)) + delta, worldPos.Z);

						// While dragging, the height change becomes part of the pending drag;
						// otherwise it is recorded at once, with the mouse-down position as its
						// undo.
						if (_isDragging)
						{
							_controller.SelectedEntity.WorldPosition = worldPos;
						}
						else
						{
							this._controller.Actions.ApplyCommand(
								new EditorActions.ActionMoveEntity
								{
									Entity = this._controller.SelectedEntity,
									Position = worldPos,
									UndoPosition = this.entityOrigin
								});
						}
					}
				}
				Point2 arrow_direction = new Point2();
				if (key == Keys.Left)
				{
					// Left adds 1 to X and Right subtracts 1; Up adds 1 to Z and Down subtracts 1.
					arrow_direction += new Point2(1, 0);
				}
				if (key == Keys.Right)
				{
					arrow_direction += new Point2(-1, 0);
				}
				if (key == Keys.Up)
				{
					arrow_direction += new Point2(0, 1);
				}
				if (key == Keys.Down)
				{
					arrow_direction += new Point2(0, -1);
				}
				if (arrow_direction != Point2.Zero)
				{
					// This edits the sprites of the entity's data object rather than the entity,
					// and copies the result into PivotOverride.
					foreach (SpriteData sprite in selected_entity.GetData().Sprites)
					{
						sprite.Pivot += arrow_direction;
						sprite.PivotOverride = sprite.Pivot;
					}
				}
				// Pivots are saved on every key press while an entity is selected, not only after
				// arrow keys.
				Singleton<PivotManager>.Use.SavePivots();
			}
		}
	}
}
