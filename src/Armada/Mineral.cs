/*
 * A grid-placed resource entity that covers several tiles listed in its data and registers itself
 * on each of them in the world's per-cell entity map, as well as in the world's mineral list.
 * Setting GridPosition moves every tile registration, while ghosts never touch the grid map.
 * PostLoad picks a renderer and, for non-windmill minerals, searches the surrounding cells for a
 * windmill that GetNeighboringHQ later returns. Removal undoes the grid registrations and removes
 * the entry from the mineral list.
 */
using Microsoft.Xna.Framework;
using ArmadaData;
using System.Collections.Generic;
using Armada.Graphics.EntityRenderers;
using Armada.Graphics;

namespace Armada
{
	public class Mineral : GameplayEntity
	{
		public FInt Minerals;
		private Mineral _partnerMineral;

		public MineralData GetData()
		{
			return _data as MineralData;
		}

		public override EntityReference<GameplayEntity> GhostParent { get; set; }

		public override Point2 GridPosition
		{
			set
			{
				// Old cells are cleared while base.GridPosition still holds the previous position;
				// clearing after the assignment would leave stale entries behind.
				if ( !IsGhost && _world != null )
				{
					foreach ( var tile in GetData().Tiles )
					{
						_world.RemoveEntityAtGridPosition(GridPosition + tile, this);
					}
				}

				base.GridPosition = value;

				if ( !IsGhost && _world != null )
				{
					foreach ( var tile in GetData().Tiles )
					{
						_world.SetEntityGridPosition(GridPosition + tile, this);
					}
				}
			}
			get
			{
				return base.GridPosition;
			}
		}

		private static ActionRouter _actions = new ActionRouter();
		public override ActionRouter Actions { get { return _actions; } }
		public static void InitClass()
		{
			GameplayEntity.InitClass(_actions);
		}

		public Mineral()
		{
			_positionComponent = new GridBody(this);
			PlayerIndex = -1;
		}

		public override Entity Clone( World newWorld )
		{
			Mineral clone = new Mineral();
			clone.OnCreate( newWorld, GetData(), GridPosition );
			return clone;
		}

		public override void PostLoad()
		{
			base.PostLoad();

			if ( !IsGhost )
			{
				World.EntityMinerals.Add( this );
			}

			_positionComponent.SetTiles( GetData().Tiles );

			if ( !IsGhost )
			{
				foreach (var tile in GetData().Tiles)
				{
					_world.SetEntityGridPosition(GridPosition + tile, this);
				}
			}

			// The renderer is chosen by reference equality between this mineral's data and the
			// farmland and campsite entries of the active data set.
			if ( GetData() == DataSet.Active.FarmlandData )
			{
				Renderer = new FarmRenderer( this );
			}
			else if ( GetData() == DataSet.Active.CampsiteData )
			{
				Renderer = new CampsiteRenderer( this );
			}
			else
			{
				Renderer = new MineralRenderer( this );
			}

			_partnerMineral = null;
			// Windmills never look for a partner, and every other mineral stops at the first
			// windmill it finds.
			if ( GetData() != DataSet.Active.WindmillData )
			{
				//These two nested loops get the neighbor mineral! Only know of HQ being a neighbor.
				for ( int tileX = GetData().Bounds.X - 1; tileX <= GetData().Bounds.Right + 1 && _partnerMineral == null; ++tileX )
				{
					// Offsets run from one before to one after each edge of Bounds, relative to
					// GridPosition; for Bounds.X 0 and Bounds.Right 2 this checks tileX -1 through
					// 3, column by column.
					for ( int tileZ = GetData().Bounds.Y - 1; tileZ <= GetData().Bounds.Bottom + 1 && _partnerMineral == null; ++tileZ )
					{
						Point2 gridPos = new Point2( GridPosition.X + tileX, GridPosition.Z + tileZ );
						if ( _world.IsInWorld( gridPos ) )
						{
							Mineral mineral = _world.GetMineral( gridPos );
							if ( mineral != null && mineral.GetData() == DataSet.Active.WindmillData )
							{
								_partnerMineral = mineral;
							}
						}
					}
				}
			}
		}

		public void OnCreate( World world, MineralData d, Point2 gridPoint )
		{
			base.OnCreate( world, d );
			GridPosition = gridPoint;
			Minerals = GetData().StartingMinerals;
		}

		public override void OnCreateGhost( World world, EntityData data, DrawableEntity parent )
		{
			base.OnCreateGhost( world, data, parent );
			// A ghost copies the mineral count and cell from a Mineral parent and otherwise keeps
			// the starting amount; as a ghost it is never entered in the grid map.
			Mineral mineralParent = parent as Mineral;
			Minerals = GetData().StartingMinerals;
			if ( mineralParent != null )
			{
				Minerals = mineralParent.Minerals;
				GridPosition = mineralParent.GridPosition;
			}
			PlayAnimation("idle");
		}

		public override void Start()
		{
			base.Start();
		}

		public override void Spawn()
		{
			base.Spawn();
			// Collision is refreshed for each occupied tile and for the origin cell as well.
			foreach ( var tile in GetData().Tiles )
			{
				World.UpdateCollision( GridPosition + tile );
			}
			World.UpdateCollision( GridPosition );
		}

		public override bool BlockMovement()
		{
			return !IsRemoving() && Spawned && GetData().BlockMovement;
		}

		public override void OnActualRemoval()
		{
			base.OnActualRemoval();
			// Ghosts are never added to the mineral list, so this Remove only takes effect for
			// non-ghosts.
			World.EntityMinerals.Remove( this );
			if ( !IsGhost )
			{
				foreach ( var tile in GetData().Tiles )
				{
					_world.RemoveEntityAtGridPosition(GridPosition + tile, this);
				}
			}
		}

		// Can be null in some cases (farmlands)
		public Mineral GetNeighboringHQ()
		{
			return _partnerMineral;
		}
	}
}
