/*
 * Holds one team's state: territory and ghost territory, fog-of-war visibility, visible-target
 * lists per class, and ghost copies of structures and minerals showing what the team last saw.
 * Init sets the index and calls PostLoad, which rebuilds every non-serialized member from the
 * world. Only Init creates the ghost dictionary; a loaded team gets it from serialization. Update
 * refreshes the ghosts each step.
 */
using ArmadaData;
using System.Collections.Generic;
using Armada.Utils;
using System.Xml.Serialization;

namespace Armada
{
	public class Team
	{
		#region Enums
		public enum TargetClass
		{
			NonCommanders = 0,
			Commander,
			Enemy,
			Friendly,
			Cloaked,

			/// <summary>
			/// Count sentinel that sizes VisibleTargets; it must stay the last member.
			/// </summary>
			NumTargetClasses
		}
		#endregion

		#region Member Variables
		[XmlIgnore]
		public World World;
		[XmlIgnore]
		public TeamVisibility Visibility;
		/// <summary>
		/// Keyed by EntityId as set on the ghost by OnCreateGhost; serialized, unlike the
		/// world-derived members.
		/// </summary>
		public SerializableDictionary<int, GameplayEntity> GhostStructures;

		private int _teamIndex;
		private int _cameraIndex;

		[XmlIgnore]
		public Territory Territory;
		[XmlIgnore]
		public Territory GhostTerritory;

		[XmlIgnore]
		public List<Structure> SpawnPoints = new List<Structure>();

		[XmlIgnore]
		public List<GameplayEntity>[] VisibleTargets;
		[XmlIgnore]
		public bool AllTerritory;
		#endregion

		#region Properties

		public int TeamIndex
		{
			get { return _teamIndex; }
			// The camera index is always the team index plus one; for example, team 0 uses camera
			// 1.
			set { _teamIndex = value; _cameraIndex = value + 1; }
		}

		public int CameraIndex
		{
			get { return _cameraIndex; }
		}
		#endregion

		#region Functions

		public void PostLoad(World world)
		{
			World = world;
			Territory = new Territory(World, TeamIndex);
			GhostTerritory = new Territory(World, TeamIndex);
			Visibility = new TeamVisibility(this);

			VisibleTargets = new List<GameplayEntity>[(int)TargetClass.NumTargetClasses];
			for (int i = 0; i < (int)TargetClass.NumTargetClasses; i++)
			{
				VisibleTargets[i] = new List<GameplayEntity>();
			}
		}

		public void Init(World world, int team)
		{
			TeamIndex = team;
			PostLoad(world);

			GhostStructures = new SerializableDictionary<int, GameplayEntity>();
		}

		public void Update(FInt dt)
		{
			UpdateGhostStructures();
		}

		public bool IsVisible(Buildable enemy)
		{
			return (enemy.Spawned && enemy.Alive && enemy.TargetingAllowed() && enemy.IsVisible(this, true));
		}

		private void UpdateGhostStructures()
		{
			List<int> deleteList = new List<int>();
			foreach (KeyValuePair<int, GameplayEntity> kv in GhostStructures)
			{
				GameplayEntity structure = kv.Value;

				GameplayEntity origStructure = structure.GhostParent.Get(World);

				// A ghost whose owning faction is dead is dropped even while out of sight.
				if (structure.Faction != null && !structure.Faction.Alive)
				{
					deleteList.Add(kv.Key);
					continue;
				}

				// Ghosts are refreshed or dropped only when their tile is visible or the team owns
				// them; out of sight they keep the last state that was seen.
				if (Visibility.GetVisible(structure.GridPosition) || structure.Team == this)
				{
					// Dropped when the original is gone, has moved, or no longer wants a ghost for
					// this team.
					if (origStructure == null || origStructure.GridPosition != structure.GridPosition || !origStructure.ShouldCreateGhost(TeamIndex))
					{
						deleteList.Add(kv.Key);
						continue;
					}

					if (structure is Structure)
					{
						(structure as Structure).Health = (origStructure as Structure).Health;
						(structure as Structure).BuildProgress = (origStructure as Structure).BuildProgress;
					}
					else if (structure is Mineral)
					{
						(structure as Mineral).Minerals = (origStructure as Mineral).Minerals;
					}
					structure.WorldPosition = origStructure.WorldPosition;
				}
			}

			// Removal is deferred until after the loop, because the dictionary cannot change while
			// it is being enumerated.
			foreach (int i in deleteList)
			{
				GhostStructures.Remove(i);
			}
		}

		public void CreateGhostStructure(Structure structure)
		{
			Structure ghostStructure = new Structure();
			ghostStructure.OnCreateGhost(World, structure.GetData(), structure);
			// The ghost is set up from the original's data and post-loaded before it is stored
			// under its EntityId.
			ghostStructure.PostLoad();

			GhostStructures.Add(ghostStructure.EntityId, ghostStructure);
		}

		public void CreateGhostMineral(Mineral mineral)
		{
			Mineral ghostMineral = new Mineral();
			ghostMineral.OnCreateGhost(World, mineral.GetData(), mineral);
			ghostMineral.PostLoad();

			GhostStructures.Add(ghostMineral.EntityId, ghostMineral);
		}
		#endregion
	}
}
