/*
 * Sets up a custom match on a pre-built level by handing each level slot's entities to the faction
 * chosen for that slot, then giving every playing faction its commander. StartOnce first applies
 * the shared rules: no starvation for key -2, water healing and the hidden destroy-HQ objective.
 * It then builds a slot-to-faction table and groups entities by their old player index. Next it
 * reassigns them and rebuilds the buildable queues from the new owners, and last it reuses or
 * spawns commanders through StandardScript.SpawnCommander.
 */
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using ArmadaData.Entities;

namespace Armada.Scripts
{
    public class CustomMatch : StandardScript
    {
        public CustomMatch()
        {
        }

        public override bool HasNeutralFaction
        {
            get { return true; }
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);
            if (World.Factions.TryGetValue(-2, out Faction neutral))
            {
                neutral.StarvationEnabled = false;
            }
            this.WaterHeals = true;

            foreach (Faction faction in _session.World.Factions.Values)
            {
                faction.WaterHeals = true;
            }

            AddHiddenObjective(Eval_DestroyHQs, Exec_DestroyHQs, true);

            // index[n] holds the faction key that slot n becomes. Example: players choosing data
            // factions X then Y, with world factions 0:Y and 1:X, give index = [1, 0], so the
            // entities of 0 and 1 swap owners.
            List<int> index = new List<int>();
            if (description.Players.Count > 0)
            {
                // Find the index of each faction
                int count = 0;
                foreach (var player in description.Players)
                {
                    // index[n] is the first faction key not already taken whose data faction matches
                    // player n. The lookup throws when no faction matches.
                    int i = World.Factions.First(f => f.Value.Data.Faction == player.Faction.Data.Faction && !index.Contains(f.Key)).Key;
                    index.Add(i);
                    count++;
                }
            }
            else
            {
                // Supporting legacy maps: use the team indexes to determine player numbers
                int count = 0;
                // Without player entries, each team key of 0 or more adds the keys of its factions
                // in enumeration order.
                foreach (var t in this.World.Teams.Keys)
                {
                    if(t >= 0)
                    {
                        foreach (var faction in World.Factions)
                        {
                            if (faction.Value.Team == t)
                            {
                                index.Add(faction.Key);
                                count++;
                            }
                        }
                    }
                }
            }

            // Sort entities by player index
            var entityMap = new Dictionary<int, List<GameplayEntity>>();
            // Every faction key gets a list first; entities with a negative player index are not
            // grouped and keep their owner.
            foreach (var f in World.Factions)
            {
                entityMap.Add(f.Key, new List<GameplayEntity>());
            }
            foreach (var e in World.Entities)
            {
                if (e is GameplayEntity && ((GameplayEntity)e).PlayerIndex >= 0)
                {
                    entityMap[((GameplayEntity) e).PlayerIndex].Add(((GameplayEntity) e));
                }
            }
            foreach (var t in World.Teams)
            {
                if(t.Key >= 0)
                {
                    foreach (var ghost in t.Value.GhostStructures.Values)
                    {
                        entityMap[ghost.PlayerIndex].Add(ghost);
                    }
                }
            }

            // All grouping is done before any SetPlayerIndex call, so an entity moved from 0 to 1
            // is not found again under 1 and moved twice. index is read by faction key, so each
            // non-negative key must be a position in it.
            foreach (var f in World.Factions.Keys)
            {
                if(f >= 0)
                {
                    int newPlayerIndex = index[f];
                    var entities = entityMap[f];
                    foreach (var e in entities)
                    {
                        e.SetPlayerIndex(newPlayerIndex);
                    }
                }
            }

            // Rebuild the buildable queues
            {
                // The queues are refilled from current ownership, each Buildable under its
                // BehaviorGroup, and every gameplay entity has SetPlayerIndex applied again with
                // its own index.
                foreach (Queue<Buildable> q in World.EntityBuildable)
                {
                    q.Clear();
                }
                foreach (var e in World.Entities)
                {
                    if (e is GameplayEntity)
                    {
                        ((GameplayEntity) e).SetPlayerIndex(((GameplayEntity)e).PlayerIndex);
                        if(e is Buildable)
                        {
                            World.EntityBuildable[((Buildable) e).BehaviorGroup].Enqueue((Buildable) e);
                        }
                    }
                }
            }

            foreach (var f in World.Factions)
            {
                // Ignore the neutral faction
                if (f.Value.IsNeutral)
                {
                    continue;
                }
                // A commander already in the level keeps its actor and only gets the faction's
                // commander data; SpawnCommander then finds that actor by player index and
                // registers it instead of creating one.
                Actor commander = this.World.EntityActors.Find((x) => x.PlayerIndex == f.Key && x.GetData().IsCommander);
                if (commander != null)
                {
                    // This is a commander we put into the world in the level.
                    // Since it interpolates, it will start at the last position, so just change the data on it so we clean up it's attacks/buildables
                    commander.SetData(ActorData.GetData(f.Value.Data.Commander));
                }
                commander = SpawnCommander(f.Key);

                World.Cameras[f.Key].SetPlayerIndex(f.Key);
            }
        }
    }
}
