using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Armada;
using ArmadaDebug;
using DiscordRPC;

/// <summary>
/// The game's link to Discord: it shows what the player is doing as Discord rich presence, and
/// talks to the game's Discord bot service, which announces matches and keeps the match history
/// the arena screen shows. Without a running Discord client the presence simply never connects;
/// failed bot calls are logged and otherwise ignored.
/// </summary>
public class DiscordGameBridge : Singleton<DiscordGameBridge>
{
    /// <summary>
    /// The Discord application id is not known; this placeholder stands where it goes.
    /// </summary>
    const string DISCORD_APPLICATION_ID_PLACEHOLDER = "DISCORD_APPLICATION_ID_PLACEHOLDER";

    /// <summary>
    /// Time between two match-history requests to the bot service.
    /// </summary>
    static readonly TimeSpan MatchHistoryPollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// One entry of the bot service's match history; the field names are the JSON keys.
    /// </summary>
    public class MatchHistory
    {
        public string winner;
        public string loser;
    }

    DiscordRpcClient _client;
    volatile MatchHistory[] _matchHistory = new MatchHistory[0];
    Task _matchHistoryRequest;
    DateTime _lastMatchHistoryPoll = DateTime.MinValue;

    public DiscordGameBridge()
    {
    }

    public void Init()
    {
        if (_client != null)
        {
            return;
        }
        _client = new DiscordRpcClient(DISCORD_APPLICATION_ID_PLACEHOLDER);
        _client.Initialize();
        SetStateMenus();
    }

    #region Rich presence

    public void SetStateMenus()
    {
        SetPresence("In the menus", null, false);
    }

    public void SetStateSearching()
    {
        SetPresence("Searching for a match", null, true);
    }

    public void SetStateSearching(int rank)
    {
        SetPresence("Searching for a ranked match", "Rank " + rank, true);
    }

    /// <summary>
    /// A tier and streak of -1 mean a lobby that is not ranked.
    /// </summary>
    public void SetStateOnlineLobby(int tier, int streak)
    {
        if (tier == -1 && streak == -1)
        {
            SetPresence("In an online lobby", null, false);
        }
        else
        {
            SetPresence("In a ranked lobby", "Tier " + tier + ", streak " + streak, false);
        }
    }

    public void SetStateOfflineLobby()
    {
        SetPresence("In an offline lobby", null, false);
    }

    public void SetStateFromSession(Session session, List<Player> localPlayers, bool ranked)
    {
        string details = ranked ? "Playing a ranked match" : "Playing a match";
        if (localPlayers.Count > 1)
        {
            details += " (" + localPlayers.Count + " local players)";
        }
        SetPresence(details, session.Description.Name, true);
    }

    public void SetStateReplay()
    {
        SetPresence("Watching a replay", null, true);
    }

    void SetPresence(string details, string state, bool timed)
    {
        if (_client == null)
        {
            return;
        }
        _client.SetPresence(new RichPresence
        {
            Details = details,
            State = string.IsNullOrEmpty(state) ? null : state,
            Timestamps = timed ? Timestamps.Now : null
        });
    }

    #endregion

    #region Bot service

    /// <summary>
    /// Shows a starting ranked match and its two players in the rich presence.
    /// </summary>
    public void BroadcastMatchBegin(string player1, string player2)
    {
        SetPresence("Playing a ranked match", player1 + " vs " + player2, true);
    }

    /// <summary>
    /// Posts the local player's result of a finished match to the bot service.
    /// </summary>
    public void BroadcastMatchEnd(string lobbyId, bool ranked, int tier, DiscordBotServicePostMatchEndWebRequest.MatchEndPlayer_t player, bool won, int matchSeconds)
    {
        LogFailure("BroadcastMatchEnd", DiscordBotServicePostMatchEndWebRequest.Execute(lobbyId, ranked, tier, player, won, matchSeconds));
    }

    /// <summary>
    /// The match history last received from the bot service, oldest first; count is its length.
    /// Called every frame by the arena screen, it asks the service again once the poll interval
    /// has passed and no request is under way; the answer replaces the history when it arrives.
    /// </summary>
    public MatchHistory[] PollMatchHistory(out int count)
    {
        if ((_matchHistoryRequest == null || _matchHistoryRequest.IsCompleted) && DateTime.UtcNow - _lastMatchHistoryPoll >= MatchHistoryPollInterval)
        {
            _lastMatchHistoryPoll = DateTime.UtcNow;
            _matchHistoryRequest = DiscordBotServiceGetMatchHistoryWebRequest.Execute().ContinueWith(task =>
            {
                if (task.Status == TaskStatus.RanToCompletion && task.Result.history != null)
                {
                    _matchHistory = task.Result.history;
                }
                else if (task.Exception != null)
                {
                    DebugTools.Warn("DiscordGameBridge.PollMatchHistory failed: " + task.Exception.InnerException.Message);
                }
            });
        }

        MatchHistory[] history = _matchHistory;
        count = history.Length;
        return history;
    }

    static void LogFailure(string call, Task<bool> request)
    {
        request.ContinueWith(task =>
        {
            if (task.Exception != null)
            {
                DebugTools.Warn("DiscordGameBridge." + call + " failed: " + task.Exception.InnerException.Message);
            }
            else if (!task.Result)
            {
                DebugTools.Warn("DiscordGameBridge." + call + ": the bot service refused the post.");
            }
        });
    }

    #endregion
}
