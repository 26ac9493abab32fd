/*
 * Fetches match history from the bot service's /get_match_history/v1 endpoint with a GET and turns
 * the JSON reply into a Response.
 */
using static DiscordGameBridge;
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;

namespace Armada
{
  /// <summary>
  /// Discord Bot Service GET: Get Match History
  /// </summary>
  public sealed class DiscordBotServiceGetMatchHistoryWebRequest : DiscordBotServiceWebRequestGET<DiscordBotServiceGetMatchHistoryWebRequest>
  {
    #region Public API
    public DiscordBotServiceGetMatchHistoryWebRequest() : base("/get_match_history/v1")
    {
    }

    public static async Task<Response> Execute()
    {
      // The empty argument list leaves the URL as built from the base address and method name.
      // ConfigureAwait(false) lets the rest of the method run off the caller's synchronization
      // context.
      string responseString = await DiscordBotServiceGetMatchHistoryWebRequest.instance.HTTPGET(
        new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>()
      ).ConfigureAwait(continueOnCapturedContext: false);

      var responseObject = JsonConvert.DeserializeObject<Response>(responseString);
      return responseObject;
    }

    #endregion

    #region Structs

    /// <summary>
    /// Fields are filled from JSON keys of the same names; absent keys leave 0 or a null history.
    /// </summary>
    public struct Response
    {
      public int count;
      public int event_counter;
      public MatchHistory[] history;
    }

    #endregion
  }
}
