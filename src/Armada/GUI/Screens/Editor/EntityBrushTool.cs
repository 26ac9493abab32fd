/*
 * Places and removes actors, structures, decor, minerals and tile effects of the data chosen in
 * the editor. Selecting the tool builds a ghost preview entity for actor, structure or decor data.
 * Update and OnMouseHover keep that preview under the cursor, snapped to tile centres when grid
 * snapping is on and raised by _height. The left button paints through OnPaint and any other
 * button erases the entity OnMouseHover last highlighted; both act on release, and during drags
 * only while snapping is on. Actor, structure and decor placements become editor actions, while
 * minerals and tile effects are created directly in the world.
 */
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using static Armada.GUI.Screens.Editor.EditorActions;
using Microsoft.Xna.Framework;

namespace Armada.GUI.Screens.Editor
{
	public class EntityBrushTool : EditorTool
	{
		public override bool UsesFactionIndex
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
			// Every existing ghost is disposed of before the new preview is built, so
			// GhostEntities holds at most the one preview added below; only actor, structure and
			// decor data get a new preview here.
			foreach (GameplayEntity entity in _world.GhostEntities)
			{
				entity.OnActualRemoval();
			}
			_world.GhostEntities.Clear();
			if (_data is ActorData)
			{
				_controller.PreviewEntity = new Actor();
				_controller.PreviewEntity.PlayerIndex = _factionIndex;
				(_controller.PreviewEntity as Actor).OnCreateGhost(_world, _data as EntityData, null);
				_controller.PreviewEntity.PostLoad();
			}
			else if (_data is StructureData)
			{
				_controller.PreviewEntity = new Structure();
				_controller.PreviewEntity.PlayerIndex = _factionIndex;
				(_controller.PreviewEntity as Structure).OnCreateGhost(_world, _data as EntityData, null);
				_controller.PreviewEntity.PostLoad();
			}
			else if (_data is DecorData)
			{
				_controller.PreviewEntity = new Decor();
				_controller.PreviewEntity.PlayerIndex = _factionIndex;
				(_controller.PreviewEntity as Decor).OnCreateGhost(_world, _data as EntityData, null);
				_controller.PreviewEntity.PostLoad();
			}

			if (_controller.PreviewEntity != null)
			{
				_controller.PreviewEntity.Start();
				_world.GhostEntities.Add(_controller.PreviewEntity);
			}
		}

		public override void OnToolDeselected()
		{
			if (this._controller.PreviewEntity != null)
			{
				// Removing the preview and clearing the reference stops Update and OnMouseHover
				// from moving it.
				this._controller.PreviewEntity.Remove();
				this._controller.PreviewEntity = null;
			}
		}

		public override void Update(FInt dt)
		{
			if (_controller.PreviewEntity != null)
			{
				FPoint ghostPos = _controller.MouseWorldPosition;
				if (_controller.SnapToGrid)
				{
					// Snapping truncates to the tile and adds one half; e.g. X 3.7 becomes 3.5,
					// the centre of tile 3.
					ghostPos.X = (int)ghostPos.X + FIntConst.OneHalf;
					ghostPos.Z = (int)ghostPos.Z + FIntConst.OneHalf;
				}
				_controller.PreviewEntity.WorldPosition = new FPoint(ghostPos.X, ghostPos.Y + _height, ghostPos.Z);
				// Angle 1 marks a mirrored placement and 0 the default one.
				_controller.PreviewEntity.Angle = _controller.Mirror ? 1 : 0;
			}
		}

		public override void OnMouseUp(FPoint worldPos, int button)
		{
			if (button == 0)
			{
				OnPaint(worldPos);
			}
			else
			{
				OnErase(worldPos);
			}
		}

		public override void OnMouseDrag(FPoint worldPos, int button)
		{
			// Without snapping, a drag would place an entity at every mouse move, so free
			// placement paints only on release.
			if (!_controller.SnapToGrid)
			{
				return;
			}
			if (button == 0)
			{
				OnPaint(worldPos);
			}
			else
			{
				OnErase(worldPos);
			}
		}

		public override void OnMouseHover(FPoint worldPos)
		{
			base.OnMouseHover(worldPos);

			// Hover takes the first candidate in the tile under the cursor, leaving out the
			// preview itself; OnErase deletes whatever this leaves in HighlightedEntity.
			Point2 pos = new Point2((int)worldPos.X, (int)worldPos.Z);
			if (_data is ActorData)
			{
				// With actor data only actors are highlighted, while structure data accepts any
				// unspawned grid entity in the tile.
				Entity hovered = this._world.GetUnspawnedGridEntity(pos).Where(x => x is Actor && x != this._controller.PreviewEntity).FirstOrDefault();
				this._controller.HighlightedEntity = hovered as GameplayEntity;
			}
			else if (_data is StructureData)
			{
				Entity hovered = this._world.GetUnspawnedGridEntity(pos).Where(x => x != this._controller.PreviewEntity).FirstOrDefault();
				this._controller.HighlightedEntity = hovered as GameplayEntity;
			}
			else if (_data is DecorData)
			{
				Entity hovered = this._world.GetDecor(pos).Where(x => x != this._controller.PreviewEntity).FirstOrDefault();
				this._controller.HighlightedEntity = hovered as GameplayEntity;
			}

			if (_controller.PreviewEntity != null)
			{
				if (_controller.SnapToGrid)
				{
					worldPos.X = (int)worldPos.X + FIntConst.OneHalf;
					worldPos.Z = (int)worldPos.Z + FIntConst.OneHalf;
				}
				_controller.PreviewEntity.WorldPosition = new FPoint(worldPos.X, worldPos.Y + _height, worldPos.Z);
				_controller.PreviewEntity.Angle = _controller.Mirror ? 1 : 0;
			}
		}

		private void OnPaint(FPoint worldPos)
		{
			List<Action> newActions = new List<Action>();
			Point2 grid_position = new Point2(worldPos);
			if (_controller.SnapToGrid)
			{
				worldPos.X = (int)worldPos.X + FIntConst.OneHalf;
				worldPos.Z = (int)worldPos.Z + FIntConst.OneHalf;
			}

			// Painting is skipped when the same data already sits at exactly this position, which
			// stops repeated drag events from stacking copies on one snapped spot.
			if (this._world.GetUnspawnedGridEntity(grid_position).Select(x => x as GameplayEntity).Any(x => (x.GetData() == _data && x != _controller.PreviewEntity && x.WorldPosition == worldPos)))
			{
				return;
			}
			// Decor is compared at its final height, terrain elevation plus _height, because that
			// is where ActionPaintDecor places it.
			if (_data is DecorData && this._world.GetDecor(grid_position).Select(x => x as GameplayEntity).Any(x => (x.GetData() == _data && x != _controller.PreviewEntity && x.WorldPosition == new FPoint(worldPos.X, this._world.GetElevation(new Point2(worldPos)) + _height, worldPos.Z))))
			{
				return;
			}

			if (_data is ActorData)
			{
				// Actors keep the Y of the mouse position, structures are placed by grid tile, and
				// decor takes its Y from the terrain.
				newActions.Add(
					new ActionPaintActor
					{
						Position = worldPos,
						FactionIndex = _factionIndex,
						Flip = _controller.Mirror,
						Data = _data as ActorData
					});
			}
			else if (_data is StructureData)
			{
				newActions.Add(
					new ActionPaintStructure
					{
						Position = grid_position,
						FactionIndex = _factionIndex,
						Flip = _controller.Mirror,
						Data = _data as StructureData
					});
			}
			else if (_data is DecorData)
			{
				newActions.Add(
					new ActionPaintDecor
					{
						WorldPosition =
							new FPoint(
							worldPos.X,
							this._world.GetElevation(new Point2(worldPos)) + _height,
							worldPos.Z),
						FactionIndex = _factionIndex,
						Data = _data as DecorData,
						Flip = _controller.Mirror
					});
			}
			else if (_data is MineralData)
			{
				if (!(_data as MineralData).IsPhysicsMineral) // If not physics mineral, spawn a regular mineral
				{
					Mineral newMineral = new Mineral();
					newMineral.OnCreate(this._world, _data as MineralData, grid_position);
					newMineral.Minerals = (_data as MineralData).StartingMinerals;
				}
				else
				{
					PhysicsMineral newMineral = new PhysicsMineral();
					// Physics minerals use the controller's raw mouse world position, not the
					// snapped worldPos.
					newMineral.OnCreate(this._world, _data as MineralData, this._controller.MouseWorldPosition);
				}
			}
			else if (_data is TileEffectData)
			{
				TileEffect newTileEffect = new TileEffect();
				newTileEffect.OnCreate(this._world, _data as TileEffectData, null, _factionIndex, grid_position, 0);
			}
			// For minerals and tile effects the list is empty at this point, since they were
			// created directly above.
			_controller.Actions.ApplyCommand(newActions);
		}

		private void OnErase(FPoint worldPos)
		{
			// Erasing does nothing unless hovering found an entity to highlight.
			if (_controller.HighlightedEntity != null)
			{
				List<Action> newActions = new List<Action>();

				newActions.Add(
					new ActionDeleteEntity
					{
						Entity = _controller.HighlightedEntity
					});

				_controller.Actions.ApplyCommand(newActions);
			}
		}
	}
}
