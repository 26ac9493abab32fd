/*
 * Selects a rectangle of tiles by dragging, and supports copy, cut, paste and delete over that
 * rectangle. OnMouseDown records the start tile, OnMouseDrag rebuilds SelectedTiles and
 * SelectedDimension as the cursor moves, and OnMouseUp records the end tile. C and X fill a
 * SelectionData buffer with each tile's elevation, terrain and entities, keyed by offset from the
 * rectangle's top-left corner. V pastes the buffer with its top-left at the mouse tile, replacing
 * what is there. X only marks the copy as a cut; the originals are deleted when V is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using static Armada.GUI.Screens.Editor.EditorActions;
using Microsoft.Xna.Framework.Input;

namespace Armada.GUI.Screens.Editor
{
	public class MarqueeTool : EditorTool
	{
		/// <summary>
		/// Set by copying, and cleared by a new click or by deselecting the tool.
		/// </summary>
		public bool SelectionValid;

		/// <summary>
		/// Every tile of the current rectangle, rebuilt on each drag event.
		/// </summary>
		public List<Point2> SelectedTiles = new List<Point2>();

		/// <summary>
		/// Start tile minus the current drag tile; its absolute values plus one give the
		/// rectangle's width and height.
		/// </summary>
		public Point2 SelectedDimension;

		/// <summary>
		/// Copy buffer; it holds references to the copied entities, not copies of them.
		/// </summary>
		private SelectionData Selected;

		private Point2 _mouseDragStart;

		private Point2 _mouseDragEnd;

		/// <summary>
		/// Makes the next V delete the copied originals; it is reset after that paste, so a second
		/// V only pastes.
		/// </summary>
		private bool _wasCutAction;

		public override bool DrawTileHighlight
		{
			get
			{
				return true;
			}
		}

		public override bool CanDrag
		{
			get
			{
				return true;
			}
		}

		public override void OnToolSelected()
		{
			this.SelectedTiles.Clear();
		}

		public override void OnToolDeselected()
		{
			base.OnToolDeselected();
			this.SelectedTiles.Clear();
			this.SelectionValid = false;
		}

		public override void OnKeyPress(Keys key)
		{
			base.OnKeyPress(key);

			if (key == Keys.C)
			{
				_wasCutAction = false;
				this.HandleMarqueeCopy();
			}
			else if (key == Keys.X)
			{
				_wasCutAction = true;
				this.HandleMarqueeCopy();
			}
			else if (key == Keys.V && this.Selected.SelectedEntities != null)
			{
				this.HandleMarqueePaste(this._controller.MouseGridPosition, _wasCutAction);
				_wasCutAction = false;
			}

			// A selection of a single tile is not deleted by this key.
			if (key == Keys.Delete && SelectedTiles.Count > 1) // Delete entities within marquee selection
			{
				// Generate a list of entities to delete
				HashSet<GameplayEntity> entities_to_delete = new HashSet<GameplayEntity>();
				foreach (Point2 pos in SelectedTiles)
				{
					List<DrawableEntity> entities_in_this_tile = this._controller.Session.World.GetEntitiesAtGridPosition(pos);
					foreach (DrawableEntity entity in entities_in_this_tile)
					{
						// The HashSet lists an entity only once, even if several tiles report it.
						entities_to_delete.Add(entity as GameplayEntity);
					}
				}

				// Generate a list of editor actions to delete these entities
				List<EditorActions.Action> newActions = new List<EditorActions.Action>();
				foreach(GameplayEntity entity in entities_to_delete)
				{
					if (!(entity is Camera))
					{
						newActions.Add(new EditorActions.ActionDeleteEntity
						{
							Entity = entity
						});
					}
				}

				// Apply the actions
				this._controller.Actions.ApplyCommand(newActions);
			}
		}

		public override void OnMouseDown(FPoint worldPos, int button)
		{
			SelectedTiles.Clear();
			SelectedDimension = Point2.Zero;
			SelectionValid = false;

			// Only the left button starts a selection; other buttons just clear the current one.
			if (button == 0)
			{
				this._mouseDragStart = _controller.Session.World.GetGridPosition(worldPos);
			}
		}

		public override void OnMouseUp(FPoint worldPos, int button)
		{
			if (button == 0)
			{
				this._mouseDragEnd = _controller.Session.World.GetGridPosition(worldPos);
			}
		}

		public override void OnMouseDrag(FPoint worldPos, int button)
		{
			base.OnMouseDrag(worldPos, button);

			Point2 dragTo = _controller.Session.World.GetGridPosition(worldPos);
			// E.g. starting at (5,5) and dragging to (3,7) gives a dimension of (2,-2), so left is
			// 3, top is 5, and the block is 3 by 3, or 9 tiles.
			SelectedDimension = this._mouseDragStart - dragTo;

			int left = Math.Min(this._mouseDragStart.X, dragTo.X);
			int top = Math.Min(this._mouseDragStart.Z, dragTo.Z);

			int width = Math.Abs(SelectedDimension.X) + 1;
			int height = Math.Abs(SelectedDimension.Z) + 1;

			SelectedTiles.Clear();

			if (width > 0 && height > 0)
			{
				for (int x = left; x < left + width; x++)
				{
					for (int y = top; y < top + height; y++)
					{
						SelectedTiles.Add(new Point2(x, y));
					}
				}
			}
		}

		private void HandleMarqueeCopy()
		{
			this.Selected = new SelectionData();

			// The size comes from the last drag, while the corner is taken from the start and end
			// tiles recorded at mouse down and mouse up.
			int width = Math.Abs(SelectedDimension.X) + 1;
			int height = Math.Abs(SelectedDimension.Z) + 1;

			this.Selected.ElevationData = new int[width, height];
			this.Selected.TerrainData = new TerrainData[width, height];
			this.Selected.SelectedEntities = new Dictionary<Point2, List<EntityPasteInfo>>();

			this.SelectionValid = true;

			int left = Math.Min(this._mouseDragStart.X, this._mouseDragEnd.X);
			int top = Math.Min(this._mouseDragStart.Z, this._mouseDragEnd.Z);

			for (int x = left; x < left + width; x++)
			{
				for (int y = top; y < top + height; y++)
				{
					Point2 pos = new Point2(x, y);

					List<EntityPasteInfo> entities = new List<EntityPasteInfo>();
					// Only decor, structures, actors, minerals and tile effects are copied.
					List<GameplayEntity> allEntitiesInTile = this._controller.Session.World.GetUnspawnedGridEntity(pos)
																													 .Cast<object>()
																													 .Cast<GameplayEntity>()
																													 .Where(a => a is Decor || a is Structure || a is Actor || a is Mineral || a is TileEffect).ToList();

					foreach (GameplayEntity entity in allEntitiesInTile)
					{
						// TileOffset is the entity's position relative to the world position of
						// its own grid tile.
						EntityPasteInfo new_entity_info = new EntityPasteInfo { Entity = entity, TileOffset = entity.WorldPosition - this._controller.Session.World.GetWorldPosition(entity.GridPosition) };
						entities.Add(new_entity_info);
					}

					// Store copied data
					Point2 section_start = new Point2(x - left, y - top);
					// Keys are offsets from the top-left corner, the same offsets
					// HandleMarqueePaste looks up.
					this.Selected.SelectedEntities.Add(section_start, entities);

					this.Selected.ElevationData[section_start.X, section_start.Z] = this._controller.Session.World.GetElevation(pos);
					this.Selected.TerrainData[section_start.X, section_start.Z] = this._controller.Session.World.GetTerrainData(x, y);
				}
			}
		}

		private void HandleMarqueePaste(Point2 pastePos, bool wasCut)
		{
			int width = Math.Abs(this.SelectedDimension.X) + 1;
			int height = Math.Abs(this.SelectedDimension.Z) + 1;

			List<EditorActions.Action> paste_actions = new List<EditorActions.Action>();

			Dictionary<Point2, int> newElevations = new Dictionary<Point2, int>();
			HashSet<GameplayEntity> delete_info = new HashSet<GameplayEntity>();

			// Delete the target selection if this is part of a cut action
			if (wasCut)
			{
				// Each copied original is queued for deletion once, and delete_info lets the next
				// pass skip it.
				foreach (KeyValuePair<Point2, List<EntityPasteInfo>> section in Selected.SelectedEntities)
				{
					foreach (EntityPasteInfo info in section.Value)
					{
						if (!info.Entity.IsRemoving()) // Trying to delete an entity that is already awaiting deletion can result in a crash
						{
							delete_info.Add(info.Entity);
							paste_actions.Add(new ActionDeleteEntity(this._controller.Session, info.Entity));
						}
						
					}
				}
			}

			// Delete entities underneath paste area
			HashSet<GameplayEntity> entities_underneath_paste_area = new HashSet<GameplayEntity>();
			// The paste area starts at pastePos and has the size of the current SelectedDimension.
			for (int x = pastePos.X; x < pastePos.X + width; x++)
			{
				for (int y = pastePos.Z; y < pastePos.Z + height; y++)
				{
					if (this._world.IsInWorld(x, y))
					{
						List<DrawableEntity> entities = this._controller.Session.World.GetEntitiesAtGridPosition(new Point2(x, y));
						foreach (DrawableEntity entity in entities)
						{
							// Entities already queued by the cut are left out here so they are not
							// deleted twice.
							if (!delete_info.Contains(entity))
							{
								entities_underneath_paste_area.Add(entity as GameplayEntity);
							}
						}
					}
				}
			}
			foreach (GameplayEntity entity_to_remove in entities_underneath_paste_area)
			{
				if (!(entity_to_remove is Camera))
				{
					paste_actions.Add(
						new EditorActions.ActionDeleteEntity
						{
							Entity = entity_to_remove
						});
				}
			}

			// Apply pasted data
			for (int x = pastePos.X; x < pastePos.X + width; x++)
			{
				for (int y = pastePos.Z; y < pastePos.Z + height; y++)
				{
					Point2 pos = new Point2(x, y);
					Point2 relative_pos = new Point2(x - pastePos.X, y - pastePos.Z);

					// The buffer keeps the size it was copied at; if a later drag changed
					// SelectedDimension, tiles beyond the buffer are skipped, and a smaller size
					// pastes only part of it.
					if (Selected.ElevationData != null && Selected.TerrainData != null && 
						 Selected.ElevationData.GetLength(0) > relative_pos.X && 
						 Selected.ElevationData.GetLength(1) > relative_pos.Z)
					{	// If we actually have data stored for this section, paste it
						paste_actions.Add(
							new ActionSetElevation
							{
								Elevation = Selected.ElevationData[relative_pos.X, relative_pos.Z],
								Position = pos
							});

						paste_actions.Add(
							new ActionSetTerrain
							{
								Position = pos,
								Terrain = Selected.TerrainData[relative_pos.X, relative_pos.Z]
							});

						newElevations.Add(pos, Selected.ElevationData[relative_pos.X, relative_pos.Z]);
						foreach (EntityPasteInfo info in Selected.SelectedEntities[relative_pos])
						{
							// The entity keeps its Y and the fractional part of its X and Z within
							// the tile; e.g. an entity at X 12.25 pasted onto tile X 20 lands at X
							// 20.25.
							FPoint worldPos = new FPoint(pos.X + info.Entity.WorldPosition.X % 1, info.Entity.WorldPosition.Y, pos.Z + info.Entity.WorldPosition.Z % 1);

							paste_actions.AddRange(this._controller.PasteEntity(info, worldPos));
						}
					}
				}
			}

			// Deletions come before the terrain and entity actions in the list, and the entities
			// under the paste area were gathered before anything is applied, so pasted entities
			// are not removed.
			_controller.Actions.ApplyCommand(paste_actions);
		}
	}
}
