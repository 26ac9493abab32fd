/*
 * Tracks fog of war for one team in two flat arrays indexed x + z * width: a per-tile sighting
 * counter and an explored flag. SetVisible and SetNotVisible increment and decrement the counter,
 * so a tile stays visible while any source sees it. Each sighting can create ghosts for newly seen
 * structures and minerals. The first sighting of a tile also raises scouting events and marks the
 * surrounding 3x3 tiles explored.
 */
using Armada.Graphics;
using ArmadaData;
using System.Collections.Generic;

namespace Armada
{
	public class TeamVisibility
	{
		#region Enums
		public enum VisBits
		{
			NOT_VISIBLE,
			VISIBLE,
			STEALTH_VISIBLE,
		}
		#endregion

		#region Member Variables
		private bool[] _explored;
		/// <summary>
		/// Number of current sighters per tile; any value above zero means visible.
		/// </summary>
		private int[] _visible;
		private Team _team;

		private Point2 _dimensions;
		#endregion

		#region Functions
		public TeamVisibility(Team a)
		{
			_team = a;
			_explored = new bool[_team.World.Dimensions.X * _team.World.Dimensions.Z];
			_visible = new int[_team.World.Dimensions.X * _team.World.Dimensions.Z];
			_dimensions = a.World.Dimensions;
		}

		public void SetNotVisible(Point2 p)
		{
			int index = p.X + (p.Z * _dimensions.X);
			// There is no floor at zero, so calls must stay balanced with SetVisible.
			_visible[index]--;
		}

		public void SetVisible(Point2 p)
		{
			int index = p.X + (p.Z * _dimensions.X);
			_visible[index]++;

			Structure structure = _team.World.GetStructure(p);
			if (structure != null && structure.TeamIndex >= 0 &&
				!_team.GhostStructures.ContainsKey(structure.EntityId) && structure.IsVisible(_team, true) &&
				structure.ShouldCreateGhost(_team.TeamIndex))
			{
				_team.CreateGhostStructure(structure);
				if (structure.Team != _team)
				{
					_team.World.Events.EnemyStructureDiscovered.FireEvent(this,
						new WorldEvents.EventArgsEnemyScouted() { Scouted = structure, ByTeam = _team });
				}
			}

			Mineral mineral = _team.World.GetMineral(p);
			if (mineral != null && !_team.GhostStructures.ContainsKey(mineral.EntityId) && mineral.IsVisible(_team, true) &&
				mineral.ShouldCreateGhost(_team.TeamIndex))
			{
				_team.CreateGhostMineral(mineral);
				if (_team.World.IsTeamLocal(_team.TeamIndex))
				{
					_team.World.Events.WindmillDiscovered.FireEvent(this, mineral);
				}
			}

			// Ghost creation above runs on every increment; the events and exploration below run
			// only when the count has just reached 1.
			if (_visible[index] > 1)
			{
				return;
			}

			if (structure != null && structure.Team != _team)
			{
				_team.World.Events.EnemyUnitScouted.FireEvent(this,
					new WorldEvents.EventArgsEnemyScouted() { Scouted = structure, ByTeam = _team });
			}

			List<Actor> actors = _team.World.GetActors(p);

			foreach (Actor actor in actors)
			{
				if (actor.Team != _team)
				{
					_team.World.Events.EnemyUnitScouted.FireEvent(this,
						new WorldEvents.EventArgsEnemyScouted() { Scouted = actor, ByTeam = _team });
				}
			}

			// Marks the tile and its eight in-world neighbours, firing one exploration event per
			// newly explored tile; a first sighting at a map corner checks 4 tiles.
			for (int i = p.X - 1; i <= p.X + 1; ++i)
			{
				for (int j = p.Z - 1; j <= p.Z + 1; ++j)
				{
					if (_team.World.IsInWorld(i, j))
					{
						int tileIndex = i + (j * _dimensions.X);
						if (!_explored[tileIndex])
						{
							_explored[tileIndex] = true;
							_team.World.Events.ExplorationEvents.FireEvent(this, null);
						}
					}
				}
			}
		}

		/// <summary>
		/// Sets the flag without firing an exploration event.
		/// </summary>
		public void SetExplored(int i, int j)
		{
			_explored[i + (j * _dimensions.X)] = true;
		}

		public bool GetVisible(int x, int z)
		{
			return _visible[x + (z * _dimensions.X)] > 0;
		}

		public bool GetVisible(Point2 p)
		{
			return _visible[p.X + p.Z * _dimensions.X] > 0;
		}

		public bool GetExplored(Point2 p)
		{
			return _explored[p.X + p.Z * _dimensions.X];
		}

		public bool GetExplored(int x, int z)
		{
			return _explored[x + z * _dimensions.X];
		}

		public bool GetExplored(int index)
		{
			return _explored[index];
		}
		#endregion

		private Point2 _commanderVisibilityViewport = new Point2(GraphicsManager.Resolution.X,
										 GraphicsManager.Resolution.Z);
	}
}
