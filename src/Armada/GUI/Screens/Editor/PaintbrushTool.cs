/*
 * Paints the selected terrain over a square brush of tiles on mouse release, and again on every
 * drag event. It keeps the parity rule also used for elevation: terrain with a cliff or ramp goes
 * only on odd elevations and plain terrain only on even ones. Terrain locked to a 2x2 grid is
 * painted as a whole block, and a locked block that is painted over is overwritten in full. Each
 * tile's changes are applied as a separate action list.
 */
using System;
using System.Collections.Generic;
using ArmadaData;
using static Armada.GUI.Screens.Editor.EditorActions;

namespace Armada.GUI.Screens.Editor
{
	public class PaintbrushTool : EditorTool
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

		public override void OnToolSelected()
		{
		}

		/// <summary>
		/// Sizes 0 to 9 are accepted; size n paints a (2n+1) by (2n+1) square.
		/// </summary>
		public override void SetSize(int newSize)
		{
			if (newSize >= 0 && newSize < 10)
			{
				Size = newSize;
			}
		}

		public override void OnMouseUp(FPoint worldPos, int button)
		{
			Point2 center_tile = new Point2(worldPos);

			for (int x = -Size; x <= Size; x++)
			{
				for (int z = -Size; z <= Size; z++)
				{
					Point2 tile = new Point2(center_tile.X + x, center_tile.Z + z);

					if (_world.IsInWorld(tile))
					{
						int elevation = this._world.GetElevation(tile.X, tile.Z);
						TerrainData old_terrain_data = _world.GetTerrainData(tile.X, tile.Z);
						TerrainData selected =
							_data as TerrainData;

						if (selected == null)
						{
							// Returns from the whole stroke when the chosen data is not terrain.
							return;
						}

						if (selected != old_terrain_data)
						{
							if (selected.LockTo2x2Grid)
							{
								// Locked terrain is placed at the 2x2 origin of its block rather
								// than at the tile under the brush.
								tile = _world.Get2x2GridPosition(tile);
							}

							if (elevation % 2 == 0)
							{
								if ((selected.Cliff != null) ||
									 (selected.Ramp != null))
								{
									// A parity mismatch returns from the whole method, so the
									// remaining tiles of the square are not painted either.
									return;
								}
							}
							else
							{
								if ((selected.Cliff == null) &&
									 (selected.Ramp == null))
								{
									return;
								}
							}

							List<EditorActions.Action> new_actions = new List<EditorActions.Action>();

							if ((old_terrain_data != null) && (old_terrain_data.LockTo2x2Grid))
							{
								// Every subtile of the old locked block is overwritten, so no part
								// of that block remains.
								Point2 pos = _world.Get2x2GridPosition(tile);

								foreach (Point2 subtile in old_terrain_data.Tiles)
								{
									Point2 gridSpacePosition = pos + subtile;

									if (_world.IsInWorld(gridSpacePosition))
									{
										new_actions.Add(new ActionSetTerrain { Position = gridSpacePosition, Terrain = selected });
									}
								}
							}

							new_actions.Add(new ActionSetTerrain { Position = tile, Terrain = selected });

							if (selected.LockTo2x2Grid)
							{
								foreach (Point2 subtile in selected.Tiles)
								{
									Point2 gridSpacePosition = tile + subtile;

									if (_world.IsInWorld(gridSpacePosition))
									{
										new_actions.Add(new ActionSetTerrain { Position = gridSpacePosition, Terrain = selected });
									}
								}
							}

							_controller.Actions.ApplyCommand(new_actions);
						}
					}
				}
			}
		}

		public override void OnMouseDrag(FPoint worldPos, int button)
		{
			// Dragging paints as if the left button were released at each position.
			OnMouseUp(worldPos, 0);
		}
	}
}
