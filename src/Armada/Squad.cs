/*
 * Groups gameplay entities into named squads, keyed by lower-case group name. PostLoad must run
 * first: it stores the world that new squads receive and fills squads from each entity's Group.
 */
using ArmadaData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Armada
{
	public class SquadList
	{
		SerializableDictionary<string, Squad> Squads = new SerializableDictionary<string, Squad>();

		public SquadList() {}

		public void PostLoad(World w)
		{
			_world = w;
			foreach(Entity ent in w.Entities)
			{
				if(ent.Group != null && ent is GameplayEntity)
				{
					Add(ent as GameplayEntity, ent.Group.ToLowerInvariant());
				}
			}
		}
		
		public Squad Get(string name)
		{
			Squad ret;
			if(Squads.TryGetValue(name.ToLowerInvariant(), out ret))
			{
				return ret;
			}
			return null;
		}

		World _world;

		/// <summary>
		/// Unlike Get, this does not lower-case the group, so callers must pass lower-case names to
		/// match. Adding the same entity twice is ignored.
		/// </summary>
		public void Add(GameplayEntity entity, string group)
		{
			if(!Squads.ContainsKey(group))
			{
				Squads.Add(group, new Squad(_world, group));
			}
			if(!Squads[group].Units.Contains(entity))
			{
				Squads[group].Units.Add(entity);
			}
		}

		/// <summary>
		/// An unknown group is ignored.
		/// </summary>
		public void Remove(GameplayEntity entity, string group)
		{
			if(Squads.ContainsKey(group))
			{
				Squads[group].Units.Remove(entity);
			}
		}
	}

	public class Squad
	{
		public string Name;
		public List<GameplayEntity> Units = new List<GameplayEntity>();

		World _world;

		public Squad(World w, string name)
		{
			_world = w;
			Name = name;
		}
	}
}
