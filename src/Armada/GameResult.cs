using System.Collections.Generic;
using System.Xml.Serialization;
using ArmadaData;

namespace Armada
{
    /// <summary>
    /// How a match ended: the winning team and each faction's team at the end. It is kept in
    /// Session.Results and in replays, so it serialises to XML; the live Faction of each result is
    /// not written.
    /// </summary>
    public class GameResult
    {
        /// <summary>
        /// The outcome for the local player. A match ended locally passes (int)WinState as the
        /// winning team, so the values that can stand in for a team are negative and never clash
        /// with a team index: -1 is a draw and -99 a desync.
        /// </summary>
        public enum WinState
        {
            WIN = -2,
            LOSE = -3,
            DRAW = -1,
            OBSERVER = -4,
            DESYNC = -99,
            SERVICE_UNAVAILABLE = -100,
        }

        public class FactionResult
        {
            [XmlIgnore]
            public Faction Faction;
            public int Team;
        }

        public int WinningTeam;
        public bool HeroicAchieved;
        public SerializableDictionary<int, FactionResult> FactionResults = new SerializableDictionary<int, FactionResult>();

        public GameResult()
        {
        }

        public GameResult(int winningTeam, SerializableDictionary<int, Faction> factions)
        {
            WinningTeam = winningTeam;
            if (factions != null)
            {
                foreach (KeyValuePair<int, Faction> pair in factions)
                {
                    FactionResults[pair.Key] = new FactionResult { Faction = pair.Value, Team = pair.Value.Team };
                }
            }
        }

        public WinState GetLocalWinState()
        {
            if (WinningTeam == (int)WinState.DESYNC || WinningTeam == (int)WinState.SERVICE_UNAVAILABLE || WinningTeam == (int)WinState.DRAW)
            {
                return (WinState)WinningTeam;
            }

            bool anyLocal = false;
            foreach (FactionResult result in FactionResults.Values)
            {
                if (result.Faction != null && result.Faction.IsLocal && result.Faction.PlayerControlled)
                {
                    if (result.Team == WinningTeam)
                    {
                        return WinState.WIN;
                    }
                    anyLocal = true;
                }
            }

            return anyLocal ? WinState.LOSE : WinState.OBSERVER;
        }

        /// <summary>
        /// The faction indices on the winning team, in index order.
        /// </summary>
        public List<int> GetWinners()
        {
            List<int> winners = new List<int>();
            foreach (KeyValuePair<int, FactionResult> pair in FactionResults)
            {
                if (pair.Value.Team == WinningTeam)
                {
                    winners.Add(pair.Key);
                }
            }
            winners.Sort();
            return winners;
        }

        public List<int> GetLosers()
        {
            List<int> losers = new List<int>();
            foreach (KeyValuePair<int, FactionResult> pair in FactionResults)
            {
                if (pair.Value.Team != WinningTeam)
                {
                    losers.Add(pair.Key);
                }
            }
            losers.Sort();
            return losers;
        }
    }
}
