/*
 * Sets a square of tiles to the tool's target elevation when clicked, and again each time a drag
 * reaches a new tile. For each tile it changes, it also lifts or lowers decor so the decor keeps
 * its height above the ground. It also swaps terrain to follow the parity rule: odd elevations
 * hold cliff or ramp terrain and even elevations hold plain floor. All changes from one click are
 * passed to the controller as a single action list.
 */
using System.Collections.Generic;
using ArmadaData;
using static Armada.GUI.Screens.Editor.EditorActions;

namespace Armada.GUI.Screens.Editor
{
	public class ElevationTool : EditorTool
	{
		public override bool CanDrag
		{
			get
			{
				return true;
			}
		}

		public override bool DrawTileHighlight
		{
			get
			{
				return true;
			}
		}

		public override bool UsesElevation
		{
			get
			{
				return true;
			}
		}

		public override void OnToolSelected()
		{
		}

		/// <summary>
		/// Sizes outside 0 to 9 are ignored and the previous size stays; size n covers a (2n+1) by
		/// (2n+1) square, so size 2 edits 25 tiles.
		/// </summary>
		public override void SetSize(int newSize)
		{
			if (newSize >= 0 && newSize < 10)
			{
				Size = newSize;
			}
		}

		/// <summary>
		/// The clicked tile is kept in _gridPos, which OnMouseDrag compares against so the same
		/// tile is not reapplied on every mouse move.
		/// </summary>
		public override void OnMouseDown(FPoint worldPos, int button)
		{
			this._gridPos = new Point2(worldPos);

			if (!this._world.IsInWorld(this._gridPos))
			{
				return;
			}

			List<Action> actions = new List<Action>();
			for (int x = -Size; x <= Size; x++)
			{
				for (int z = -Size; z <= Size; z++)
				{
					Point2 position = new Point2(x, z) + this._gridPos;

					// Tiles already at the target elevation are skipped entirely, so their decor
					// and terrain are not touched either.
					if (this._world.IsInWorld(position) && this._controller.Session.World.GetElevation(position) != this._elevation)
					{
						actions.Add(new ActionSetElevation { Position = position, Elevation = _elevation });
						List<DrawableEntity> entities_in_tile = _controller.Session.World.GetEntitiesAtGridPosition(position);
						int current_height = _controller.Session.World.GetElevation(position);

						foreach (DrawableEntity entity in entities_in_tile)
						{
							if (entity is Decor)
							{
								// The offset is measured against the elevation before this change,
								// because the actions are only applied at the end; e.g. decor at Y
								// 3 on elevation 2, moved to elevation 5, ends at Y 6.
								FInt y_offset = entity.WorldPosition.Y - current_height;

								actions.Add(
									new EditorActions.ActionMoveEntity
									{
										Entity = entity,
										Position =
											new FPoint(
											entity.WorldPosition.X,
											this._elevation + y_offset,
											entity.WorldPosition.Z),
										UndoPosition = entity.WorldPosition
									});
							}
						}

						TerrainData old_terrain_data = this._world.GetTerrainData(position.X, position.Z);

						// Even targets drop cliff or ramp terrain back to floor; odd targets get
						// cliff terrain unless the tile already has a cliff or ramp.
						if (this._elevation % 2 == 0)
						{
							if (old_terrain_data.Cliff != null || old_terrain_data.Ramp != null)
							{
								actions.Add(new ActionSetTerrain { Position = position, Terrain = this._world.TerraformFloor.Data });
							}
						}
						else
						{
							if (old_terrain_data.Cliff == null && old_terrain_data.Ramp == null)
							{
								actions.Add(new ActionSetTerrain { Position = position, Terrain = this._world.TerraformCliff.Data });
							}
						}
					}
				}
			}

			this._controller.Actions.ApplyCommand(actions);
		}

		public override void OnMouseDrag(FPoint worldPos, int button)
		{
			Point2 new_point = new Point2(worldPos);

			if (new_point != _gridPos)
			{
				OnMouseDown(worldPos, 0);
			}
		}

		private Point2 _gridPos = new Point2(-1, -1);
	}
}
