using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Armada
{
  /// <summary>
  /// Discord Bot Service POST: Post Match End
  /// </summary>
  public sealed class DiscordBotServicePostMatchEndWebRequest : DiscordBotServiceWebRequestPOST<DiscordBotServicePostMatchEndWebRequest>
  {
    #region Public API
    public DiscordBotServicePostMatchEndWebRequest() : base("/post_match_end/v1")
    {
    }

    /// <summary>
    /// Posts the result of a match as form fields. Continues off the captured context; the result
    /// tells whether the service accepted the post.
    /// </summary>
    public static async Task<bool> Execute(string lobbyId, bool ranked, int tier, MatchEndPlayer_t player, bool won, int matchSeconds)
    {
      var arguments = new List<KeyValuePair<string, string>>
      {
        new KeyValuePair<string, string>("lobby_id", lobbyId),
        new KeyValuePair<string, string>("ranked", ranked ? "1" : "0"),
        new KeyValuePair<string, string>("tier", tier.ToString()),
        new KeyValuePair<string, string>("player_id", player.id),
        new KeyValuePair<string, string>("player_faction", player.faction.ToString()),
        new KeyValuePair<string, string>("player_rank", player.rank.ToString()),
        new KeyValuePair<string, string>("player_name", player.name),
        new KeyValuePair<string, string>("won", won ? "1" : "0"),
        new KeyValuePair<string, string>("match_seconds", matchSeconds.ToString())
      };

      using (HttpResponseMessage response = await DiscordBotServicePostMatchEndWebRequest.instance.HTTPPOST(arguments).ConfigureAwait(continueOnCapturedContext: false))
      {
        return response.IsSuccessStatusCode;
      }
    }

    #endregion

    #region Structs

    /// <summary>
    /// The local player the match result is posted for.
    /// </summary>
    public struct MatchEndPlayer_t
    {
      public string id;
      public int faction;
      public int rank;
      public string name;
    }

    #endregion
  }
}
