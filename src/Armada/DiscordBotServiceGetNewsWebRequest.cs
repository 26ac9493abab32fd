/*
 * Fetches news from the bot service's /get_news/v1 endpoint with a GET and deserializes the JSON
 * reply into a Response holding one result string.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System.Threading.Tasks;

namespace Armada
{
  /// <summary>
  /// Discord Bot Service GET: Get News
  /// </summary>
  public sealed class DiscordBotServiceGetNewsWebRequest : DiscordBotServiceWebRequestGET<DiscordBotServiceGetNewsWebRequest>
  {
    #region Public API
    public DiscordBotServiceGetNewsWebRequest() : base("/get_news/v1")
    {
    }

    public static async Task<Response> Execute()
    {
      // Sends no query arguments, and the continuation is not tied to the caller's synchronization
      // context.
      string responseString = await DiscordBotServiceGetNewsWebRequest.instance.HTTPGET(
        new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>()
      ).ConfigureAwait(continueOnCapturedContext: false);

      var responseObject = JsonConvert.DeserializeObject<Response>(responseString);
      return responseObject;
    }

    #endregion

    #region Structs

    public struct Response
    {
      /// <summary>
      /// Null when the reply has no result key.
      /// </summary>
      public string result;
    }

    #endregion
  }
}
