/*
 * Computes which tiles belong to one team, as a jagged [x][z] flag grid and a matching list of
 * points. UpdateTerritory gathers operational structures with a territory radius and clears the
 * grid. Unless the team has AllTerritory, each of this team's granters claims tiles in its radius
 * where this team alone is nearest among all covering granters. The renderer is marked dirty at
 * the end, except on the AllTerritory path, which returns first.
 */
using ArmadaData;
using System;
using System.Collections.Generic;
using Armada.Graphics;

namespace Armada
{
	public class Territory
	{
		private World _world;
		private int _team;

		private bool[][] _territory;
		private List<Point2> _territoryList = new List<Point2>();

		public Territory(World world, int team)
		{
			_world = world;
			_team = team;
			ArmadaData.Utils.CreateJaggedArray<bool>(ref _territory, _world.Dimensions.X, _world.Dimensions.Z, false);
		}

		public void ResetTerritory()
		{
			ArmadaData.Utils.JaggedLoop(_world.Dimensions.X, _world.Dimensions.Z, delegate(int i, int j)
			{
				_territory[i][j] = false;
			});
			_territoryList.Clear();
		}

		public bool IsInTerritory(Point2 buildPoint)
		{
			// Indexes [x][z]; the point must lie inside the world.
			return _territory[buildPoint.X][buildPoint.Z];
		}

		public void UpdateTerritory()
		{
			List<Structure> territoryGranters = new List<Structure>();
			foreach (Structure building in _world.EntityStructures)
			{
				if (building.GetData().TerritoryRadius > 0 && building.IsOperational())
				{
					territoryGranters.Add(building);
				}
			}

			ResetTerritory();

			if (_world.Teams[_team].AllTerritory)
			{
				for (int i = _world.PlayArea.X; i < _world.PlayArea.Right; i++)
				{
					// Right and Bottom lie one past the play area, so both bounds exclude them.
					for (int j = _world.PlayArea.Y; j < _world.PlayArea.Bottom; j++)
					{
						_territory[i][j] = true;
						_territoryList.Add(new Point2(i, j));
					}
				}
				return;
			}

			// Weighted mode compares distance divided by the granter's radius; otherwise it
			// compares plain squared distance. A tile 4 from a radius-8 granter (0.5) beats a tile
			// 3 from a radius-4 granter (0.75) when weighted, but loses unweighted (16 vs 9).
			bool weightedTerritory =
				DataSet.Active.BalanceData.CalculateWeightedTerritory;

			foreach (Structure building in territoryGranters)
			{
				if (building.TeamIndex != _team)
				{
					continue;
				}

				foreach (Point2 tile in building.Tiles)
				{
					ArmadaData.Utils.JaggedRadiusLoop(tile, building.GetData().TerritoryRadius, delegate(int i, int j)
					{
						var p = new Point2(i, j);
						// Tiles already claimed are skipped, so the full comparison runs at most
						// once per tile.
						if (_world.IsInWorld(i, j) && !_territory[i][j])
						{
							HashSet<int> teamRadii = new HashSet<int>();
							FInt minRadius = FIntConst.MaxValue;
							foreach (Structure inner in territoryGranters)
							{
								foreach (Point2 innerTile in inner.Tiles)
								{
									FInt dist = weightedTerritory
										? (innerTile - p).Length() / inner.GetData().TerritoryRadius
										: (innerTile - p).LengthSquared();
									// A strictly closer covering granter resets the set to its
									// team; in weighted mode, an exact tie adds the other team.
									// The tile is granted only when the set holds just this team,
									// so a tie between teams gives it to nobody.
									if (dist < minRadius && ArmadaData.Utils.IsWithinGridCircle(innerTile, p, inner.GetData().TerritoryRadius))
									{
										teamRadii.Clear();
										teamRadii.Add(inner.TeamIndex);
										minRadius = dist;
									}
									else if (weightedTerritory && dist == minRadius
									&& !teamRadii.Contains(inner.TeamIndex))
									{
										teamRadii.Add(inner.TeamIndex);
									}
								}
							}
							if (teamRadii.Count == 1 && teamRadii.Contains(building.TeamIndex))
							{
								_territory[p.X][p.Z] = true;
								_territoryList.Add(p);
							}
						}
					});
				}
			}

			if (_world != null && _world.Renderer != null)
			{
				_world.Renderer.SetTerritoryDirty();
			}
		}

		public bool[][] GetTerritory()
		{
			return _territory;
		}

		public List<Point2> GetTerritoryList()
		{
			return _territoryList;
		}
	}
}
