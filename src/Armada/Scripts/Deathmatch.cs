/*
 * Starts a deathmatch by giving each active playing faction a fully leveled gristmill, farms with
 * pigs and a commander at the map's spawn positions, then covering every campsite mineral with a
 * finished cabin owned by player index -2. Factions are sorted by team size before spawn positions
 * are handed out in that order. EndSession awards arena achievements when one local human wins
 * against AI opponents of a given difficulty, and always passes the result on to
 * StandardScript.EndSession.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArmadaData;
using Armada.Behaviors;
using ArmadaData.Entities;

namespace Armada.Scripts
{
    public class Deathmatch : StandardScript
    {
        public Deathmatch()
        {
        }

        public override bool HasNeutralFaction
        {
            get { return true; }
        }

        public override void StartOnce(SessionDescription description)
        {
            base.StartOnce(description);
            if(World.Factions.TryGetValue(-2, out Faction neutral))
            {
                neutral.StarvationEnabled = false;
            }
            this.WaterHeals = true;

            foreach (Faction faction in this._session.World.Factions.Values)
            {
                faction.WaterHeals = true;
            }

            AddHiddenObjective(Eval_DestroyHQs, Exec_DestroyHQs, true);

            // Order the factions by team size, then by team
            List<KeyValuePair<int, Faction>> teams = this.World.Factions.Where(f => !f.Value.IsNeutral).ToList();
            // Larger teams sort first; equal sizes put the higher team number first. Sizes count
            // every faction in World.Factions, the neutral one included. Example: teams {1,1,2,3}
            // sort both team 1 factions first, then team 3, then team 2.
            teams.Sort((a, b) =>
            {
                int bTeamSize = World.Factions.Values.Count(f => f.Team == b.Value.Team);
                int aTeamSize = World.Factions.Values.Count(f => f.Team == a.Value.Team);
                if ( bTeamSize - aTeamSize == 0)
                {
                    return b.Value.Team - a.Value.Team;
                }
                else { 
                    return bTeamSize - aTeamSize;
                }
            });
            // A random layout is replaced once, for all factions, by a random enum value below 3
            // for RandomShape or below 2 for RandomCross.
            BalanceData.SpawnFarmLayouts layout = DataSet.Active.BalanceData.SpawnFarmLayout;
            if (layout == BalanceData.SpawnFarmLayouts.RandomShape)
            {
                layout = (BalanceData.SpawnFarmLayouts) World.Random.Next(3);
            }
            else if (layout == BalanceData.SpawnFarmLayouts.RandomCross)
            {
                layout = (BalanceData.SpawnFarmLayouts)World.Random.Next(2);
            }
            // Spawn position i belongs to the i-th sorted faction even when it is inactive and
            // skipped, so that position stays empty.
            for (int i = 0; i < teams.Count; ++i)
            {
                KeyValuePair<int, Faction> t = teams[i];
                if (!t.Value.Active)
                {
                    continue;
                }
                int playerIndex = t.Key;
                Mineral spawnPoint = this.World.GetMineral(this.World.SpawnPositions.GetValueOrDefault(i));
                // Each HQ gets four farms plus the faction's FarmBonus.
                SpawnHQAndFarms(playerIndex, spawnPoint, t.Value.FarmBonus + 4, true, layout);
                Actor commander = SpawnCommander(playerIndex);
            }

            // Hide the campsites
            foreach (Mineral mineralSite in this.World.EntityMinerals)
            {
                // Each cabin is built complete and registered before Spawn, the same order
                // SpawnHQAndFarms uses for the gristmill.
                if (mineralSite.GetData() == DataSet.Active.CampsiteData)
                {
                    Structure cabin = new Structure();
                    cabin.OnCreate(World, DataSet.Active.CabinData, -2, mineralSite.GridPosition);
                    cabin.ExecuteEvent(EventType.OnBuildComplete, null);
                    World.AddAndRemoveEntities();
                    cabin.Spawn();
                }
            }
        }

        public override void EndSession(GameResult result)
        {
            // Achievements need exactly one winner, no cheating and a deck size of at least 6.
            if (result.GetWinners().Count == 1 && !this._session.Rules.HasCheated && this._session.Description.DeckSize >= 6)
            {
                int winner = result.GetWinners()[0];
                Faction f = World.Factions[winner];
                if (f.IsLocal && f.PlayerControlled)
                {
                    List<string> levels = new List<string>();
                    // Only AI, non-neutral losers add their personality name, in loser order, so
                    // levels[0] and levels[1] are the first two AI opponents.
                    foreach(int loser in result.GetLosers())
                    {
                        Faction l = World.Factions[loser];
                        if (l != null && l.PlayerControlled == false && l.IsNeutral == false)
                        {
                            levels.Add(l.Personality.Name);
                        }
                    }
                    if (_session.Description.TeamConfig == WorldGenData.TeamConfig.FFA_2P && levels.Count > 0)
                    {
                        if(levels[0].Equals("medium"))
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaCheckpoint1);
                        }
                        else if (levels[0].Equals("hard"))
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaCheckpoint2);
                        }
                        else if (levels[0].Equals("brutal"))
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaCheckpoint3);
                        }
                        else if (levels[0].Equals("ruthless") && _session.MatchTime < 300)
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaWin100);
                        }
                    }
                    else if (_session.Description.TeamConfig == WorldGenData.TeamConfig.Team_2v1 && levels.Count > 1)
                    {
                        if (levels[0].Equals("medium") && levels[1].Equals("medium"))
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaCheckpoint4);
                        }
                        else if (levels[0].Equals("hard") && levels[1].Equals("hard"))
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaCheckpoint5);
                        }
                        else if (levels[0].Equals("brutal") && levels[1].Equals("brutal"))
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaCheckpoint6);
                        }
                        else if (levels[0].Equals("ruthless") && levels[1].Equals("ruthless"))
                        {
                            AchievementsManager.Use.CompleteAchievement(AchievementsManager.AchievementType.ArenaCheckpoint7);
                        }
                    }
                }
            }
            // The base end-of-session handling runs whether or not an achievement was given.
            base.EndSession(result);
        }
    }
}
